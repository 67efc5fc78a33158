// Stand-in for the Google sign-in service (browser sign-in, then the profile lookup), not the real
// service: it signs nobody in. Both calls fail with a message, which the login dialog shows.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObroLio.Resources.Helper;

public static class GoogleLogin
{
    private const string Unavailable = "Google sign-in is not available in this build.";

    /// <summary>
    /// The browser sign-in; its result would hold "id_token" and "access_token".
    /// </summary>
    public static Task<Dictionary<string, string>> HandleRedirect() =>
        Task.FromException<Dictionary<string, string>>(new InvalidOperationException(Unavailable));

    /// <summary>
    /// The profile of the account an access token belongs to.
    /// </summary>
    public static Task<GoogleUserInfo> UserinfoCall(string accessToken) =>
        Task.FromException<GoogleUserInfo>(new InvalidOperationException(Unavailable));
}

public class GoogleUserInfo
{
    public string Name { get; set; } = string.Empty;
}
