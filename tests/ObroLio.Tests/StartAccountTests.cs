using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;

namespace ObroLio.Tests;

public class StartAccountTests
{
    [Fact]
    public void RestoredSession_KeepsStoredSessionWhereServerCopyLacksIt()
    {
        var stored = new UserInfoModel { uid_v2 = "u-old", session_key = "sk-old", sk_ver = "2", uid_v2_exp = 500, login_token = "lt" };
        var refreshed = new UserInfoModel { uid_v2 = "u-new" };

        // Fields the refreshed copy lacks come from the stored copy; its own uid_v2 is kept.
        TokenRefreshHelper.PreserveSessionFields(refreshed, stored);

        Assert.Equal(("u-new", "sk-old", "2", 500L, "lt"), (refreshed.uid_v2, refreshed.session_key, refreshed.sk_ver, refreshed.uid_v2_exp, refreshed.login_token));

        // A key the server sent keeps its own version, even an empty one.
        var withKey = new UserInfoModel { session_key = "sk-new" };
        TokenRefreshHelper.PreserveSessionFields(withKey, stored);
        Assert.Equal(("sk-new", null), (withKey.session_key, withKey.sk_ver));
    }

    [Fact]
    public void PasswordLogin_TakesSessionFromDataThenDataUser()
    {
        var user = new UserInfoModel();
        // data.session_key wins over data.user. The other fields come from data.user when data
        // lacks them.
        TokenRefreshHelper.ApplySessionFromResponse(user,
            """{"code":1,"data":{"session_key":"top","user":{"session_key":"nested","sk_ver":"3","uid_v2":"abcdef123","uid_v2_exp":900}}}""");

        Assert.Equal(("top", "3", "abcdef123", 900L), (user.session_key, user.sk_ver, user.uid_v2, user.uid_v2_exp));
    }

    [Fact]
    public void LoginResponse_WithoutKeyOrWithBadExpiry_AppliesOnlyWhatItCan()
    {
        var noKey = new UserInfoModel { session_key = "kept" };
        // Without a key the current one stays, but the id and expiry still apply.
        TokenRefreshHelper.ApplySessionFromResponse(noKey, """{"data":{"uid_v2":"u1","uid_v2_exp":77}}""");
        Assert.Equal(("kept", "u1", 77L), (noKey.session_key, noKey.uid_v2, noKey.uid_v2_exp));

        var badExpiry = new UserInfoModel();
        // A non-numeric expiry stops the key from being applied.
        TokenRefreshHelper.ApplySessionFromResponse(badExpiry, """{"data":{"session_key":"k","uid_v2_exp":"soon"}}""");
        Assert.Null(badExpiry.session_key);

        var notJson = new UserInfoModel();
        // A non-JSON body and an error code both leave the user untouched.
        TokenRefreshHelper.ApplySessionFromResponse(notJson, "<html>");
        TokenRefreshHelper.ApplySessionFromResponse(notJson, """{"code":-1}""");
        Assert.Null(notJson.session_key);
    }

    [Fact]
    public void SessionRefresh_SetSessionKeepsStoredIdAndExpiryUnlessGivenNew()
    {
        var user = new UserInfoModel { uid_v2 = "u", session_key = "old", sk_ver = "1", uid_v2_exp = 100 };

        // An empty sk_ver becomes null. A null id and a zero expiry keep the stored values.
        TokenRefreshHelper.SetSession(user, "new", "", null, 0);
        Assert.Equal(("u", "new", null, 100L), (user.uid_v2, user.session_key, user.sk_ver, user.uid_v2_exp));

        // An empty session key makes the whole call a no-op, new id and expiry included.
        TokenRefreshHelper.SetSession(user, "", "9", "other", 999);
        Assert.Equal(("u", "new", 100L), (user.uid_v2, user.session_key, user.uid_v2_exp));

        Assert.Equal(new SessionCredential("new", null), TokenRefreshHelper.GetCredentialSnapshot(user));
        // No session key gives no credential.
        Assert.Null(TokenRefreshHelper.GetCredentialSnapshot(new UserInfoModel()));
    }

    [Fact]
    public void ForcedReLogin_OnlyForTheTwoDeviceCodes()
    {
        // Only codes -10001 and -10022 force a re-login. A string code, non-JSON text or null does
        // not.
        Assert.True(TokenRefreshHelper.IsDeviceLoggedOut("""{"code":-10001}"""));
        Assert.True(TokenRefreshHelper.IsDeviceLoggedOut("""{"code":-10022,"msg":"x"}"""));
        Assert.False(TokenRefreshHelper.IsDeviceLoggedOut("""{"code":-1}"""));
        Assert.False(TokenRefreshHelper.IsDeviceLoggedOut("""{"code":"kicked"}"""));
        Assert.False(TokenRefreshHelper.IsDeviceLoggedOut("not json"));
        Assert.False(TokenRefreshHelper.IsDeviceLoggedOut(null!));
    }

    [Fact]
    public void SessionErrors_AreReadFromTheMessage()
    {
        // "session key" or "session_key" with "invalid", in any case, marks the session invalid.
        // "expired" does not.
        Assert.True(TokenRefreshHelper.IsSessionInvalid("""{"msg":"Session Key invalid"}"""));
        Assert.True(TokenRefreshHelper.IsSessionInvalid("""{"msg":"session_key is INVALID"}"""));
        Assert.False(TokenRefreshHelper.IsSessionInvalid("""{"msg":"session_key expired"}"""));
        Assert.False(TokenRefreshHelper.IsSessionInvalid("oops"));
        Assert.True(TokenRefreshHelper.IsCryptoModeError("""{"msg":"Crypto Mode Error"}"""));
        Assert.False(TokenRefreshHelper.IsCryptoModeError("""{"code":1}"""));
        // Without a msg field the result is null.
        Assert.Null(TokenRefreshHelper.ExtractMsgPublic("""{"code":1}"""));
    }
}
