using System.Collections.Generic;
using Newtonsoft.Json;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// Seals the fields of a main-API request into "data". With a session (session key and uid_v2)
    /// they are sealed with the session key and sent with uid and sk_ver, so the server can find that
    /// key (crypto "session"); otherwise with the app's shared key (crypto "app").
    /// </summary>
    public static class ObroLioRequestCrypto
    {
        public static Dictionary<string, object?> Wrap(Dictionary<string, object?> dic, string platform, string version,
            string openUdid, string? sessionKey, string? skVer, string? uidV2, string appSkey)
        {
            var session = !string.IsNullOrEmpty(sessionKey) && !string.IsNullOrEmpty(uidV2);
            // 3DES takes a 24-byte key, so the key is stretched through its MD5 hex digest.
            var key = JsonEncryption.Md5ComputeHashString(session ? sessionKey! : appSkey)[..24];
            var ready = new Dictionary<string, object?>
            {
                { "crypto", session ? "session" : "app" },
                { "platform", platform },
                { "app_version", version },
                { "open_udid", openUdid },
                { "data", JsonEncryption.BoxEncryption(JsonConvert.SerializeObject(dic), key) }
            };
            if (session)
            {
                ready.Add("uid", uidV2);
                ready.Add("sk_ver", skVer);
            }
            return ready;
        }
    }
}
