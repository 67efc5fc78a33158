using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ObroLio.Resources.Helper;

namespace ObroLio.Tests;

public class SharedGapsTests
{
    [Fact]
    public void RequestWrap_SealsFieldsWithSessionKeyElseAppKey()
    {
        var fields = new Dictionary<string, object?> { { "module", "user_info" }, { "page", 2 } };

        var withSession = ObroLioRequestCrypto.Wrap(fields, "windows", "1.0", "udid", "session-key", "3", "u2", "app-key");
        Assert.Equal("session", withSession["crypto"]);
        Assert.Equal("u2", withSession["uid"]);
        Assert.Equal("3", withSession["sk_ver"]);
        var key = JsonEncryption.Md5ComputeHashString("session-key")[..24];
        var opened = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonEncryption.BoxDecrypt((string)withSession["data"]!, key))!;
        Assert.Equal("user_info", opened["module"]);
        Assert.Equal(2L, opened["page"]);

        // No uid_v2: the app key seals and no session fields are sent.
        var withoutSession = ObroLioRequestCrypto.Wrap(fields, "windows", "1.0", "udid", "session-key", "3", null, "app-key");
        Assert.Equal("app", withoutSession["crypto"]);
        Assert.False(withoutSession.ContainsKey("uid"));
        var appKey = JsonEncryption.Md5ComputeHashString("app-key")[..24];
        Assert.Contains("user_info", JsonEncryption.BoxDecrypt((string)withoutSession["data"]!, appKey));
    }

    [Fact]
    public void Extensions_CollectionAndStringForms()
    {
        var list = new ObservableCollection<int> { 1 };
        list.AddRange([2, 3]);
        Assert.Equal([1, 2, 3], list);

        var message = new Dictionary<string, object> { { "count", 5 }, { "name", "x" } };
        Assert.True(message.TryGetValue("count", out int count));
        Assert.Equal(5, count);
        Assert.False(message.TryGetValue("name", out int wrongType));
        Assert.Equal(0, wrongType);
        Assert.False(message.TryGetValue("missing", out string? missing));
        Assert.Null(missing);

        Assert.True("someone@mail.com".IsEmail());
        Assert.False("someone@mail".IsEmail());
        Assert.True("名字".IsChineseCharacter());
        Assert.False("name".IsChineseCharacter());
        Assert.Equal((3, (int?)2), "6/4".Reduce());
    }
}
