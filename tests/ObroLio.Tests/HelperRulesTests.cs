using ObroLio.Resources.Helper;

namespace ObroLio.Tests;

public class HelperRulesTests
{
    [Fact]
    public void Reduce_MovesSignAndDropsUnitDenominator()
    {
        Assert.Equal((-3, (int?)4), MathHelper.Reduce("6/-8"));
        Assert.Equal((2, (int?)null), MathHelper.Reduce("4/2"));
        Assert.Equal((0, (int?)5), MathHelper.Reduce("0/5"));
        Assert.Throws<InvalidOperationException>(() => MathHelper.Reduce("1/0"));
        Assert.Throws<InvalidOperationException>(() => MathHelper.Reduce("1/2/3"));
        Assert.Throws<InvalidOperationException>(() => MathHelper.Reduce(" "));
    }

    [Fact]
    public void MembershipBadge_VipAndFamilyExcludeEachOther()
    {
        Assert.True(MembershipBadgeRules.ShouldShowVipBadge(1, 0));
        Assert.False(MembershipBadgeRules.ShouldShowFamilyBadge(1, 0));
        Assert.True(MembershipBadgeRules.ShouldShowFamilyBadge(1, 5));
        Assert.False(MembershipBadgeRules.ShouldShowBadge(1, -1));
        Assert.False(MembershipBadgeRules.ShouldShowBadge(0, 5));
    }

    [Fact]
    public void AccountMigration_NeedsUidAndSession()
    {
        Assert.True(AccountMigrationRules.SqliteLoginShouldReplaceProtectedStore(3, true));
        Assert.False(AccountMigrationRules.SqliteLoginShouldReplaceProtectedStore(0, true));
        Assert.False(AccountMigrationRules.SqliteLoginShouldReplaceProtectedStore(3, false));
        Assert.True(AccountMigrationRules.SqliteHasLegacyLogin(0, 1));
        Assert.False(AccountMigrationRules.SqliteHasLegacyLogin(0, 0));
    }
}
