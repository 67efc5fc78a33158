using ObroLio.Resources.Helper;

namespace ObroLio.Tests;

public class HelperRulesTests
{
    [Fact]
    public void Reduce_MovesSignAndDropsUnitDenominator()
    {
        // "6/-8" divides by 2 to -3/4 with the sign moved to the numerator; "4/2" reduces to 2/1,
        // so the denominator is dropped.
        Assert.Equal((-3, (int?)4), MathHelper.Reduce("6/-8"));
        Assert.Equal((2, (int?)null), MathHelper.Reduce("4/2"));
        Assert.Equal((0, (int?)5), MathHelper.Reduce("0/5"));
        // A zero denominator, an extra slash and blank input all throw.
        Assert.Throws<InvalidOperationException>(() => MathHelper.Reduce("1/0"));
        Assert.Throws<InvalidOperationException>(() => MathHelper.Reduce("1/2/3"));
        Assert.Throws<InvalidOperationException>(() => MathHelper.Reduce(" "));
    }

    [Fact]
    public void AccountMigration_NeedsUidAndSession()
    {
        Assert.True(AccountMigrationRules.SqliteLoginShouldReplaceProtectedStore(3, true));
        Assert.False(AccountMigrationRules.SqliteLoginShouldReplaceProtectedStore(0, true));
        Assert.False(AccountMigrationRules.SqliteLoginShouldReplaceProtectedStore(3, false));
        // A legacy login is found from the second value even when the uid is 0.
        Assert.True(AccountMigrationRules.SqliteHasLegacyLogin(0, 1));
        Assert.False(AccountMigrationRules.SqliteHasLegacyLogin(0, 0));
    }

    [Fact]
    public void RequestWrap_WithSessionSendsItsIdAndKeyVersion()
    {
        var wrapped = ObroLioRequestCrypto.Wrap(new() { { "module", "user_info" } }, "windows", "1.0", "udid", "session-key", "3", "u2", "app-key");

        // A session adds sk_ver and uid, and the payload's own keys such as "module" stay hidden
        // inside the wrapped data.
        Assert.Equal(["app_version", "crypto", "data", "open_udid", "platform", "sk_ver", "uid"], wrapped.Keys.Order());
    }

    [Fact]
    public void StringRules_EmailAndChineseText()
    {
        Assert.True("someone@mail.com".IsEmail());
        Assert.False("someone@mail".IsEmail());
        Assert.True("名字".IsChineseCharacter());
        Assert.False("name".IsChineseCharacter());
    }
}
