/*
 * Encrypts strings with Windows DPAPI under the current user and prefixes the Base64 ciphertext
 * with a marker, so protected values can be told apart from plain ones. Each purpose becomes
 * distinct entropy, so a value only unprotects for the same Windows user and the same purpose.
 */
using System.Security.Cryptography;
using System.Text;

namespace ObroLio.Resources.Helper;

/// <summary>
/// DPAPI (current user) protection for local secret strings.
/// </summary>
internal static class LocalDataProtector
{
    /// <summary>
    /// The prefix is part of the stored format; IsProtected checks only this prefix, not whether
    /// the rest decrypts.
    /// </summary>
    public const string Prefix = "feb.dpapi.v1:";
    public const string AccountPurpose = "AccountState";
    public const string LocalKvPurpose = "LocalKv";
    public const string HostSnapshotPurpose = "HostSnapshot";

    public static bool IsProtected(string? value) =>
        value?.StartsWith(Prefix, StringComparison.Ordinal) == true;

    public static string ProtectString(string value, string purpose)
    {
        ArgumentNullException.ThrowIfNull(value);
        var plainBytes = Encoding.UTF8.GetBytes(value);
        var cipherBytes = ProtectedData.Protect(plainBytes, GetEntropy(purpose), DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(cipherBytes);
    }

    /// <summary>
    /// Returns false with an empty result for unprefixed input, bad Base64, a different purpose or
    /// user, or any other failure. Callers cannot tell these cases apart.
    /// </summary>
    public static bool TryUnprotectString(string? value, string purpose, out string plainText)
    {
        plainText = string.Empty;
        if (!IsProtected(value))
            return false;

        try
        {
            // IsProtected has already ruled out null, and the slice drops the prefix before
            // decoding.
            var cipherBytes = Convert.FromBase64String(value![Prefix.Length..]);
            var plainBytes = ProtectedData.Unprotect(cipherBytes, GetEntropy(purpose), DataProtectionScope.CurrentUser);
            plainText = Encoding.UTF8.GetString(plainBytes);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Example: LocalKv gives "ObroLio:LocalKv:v1". Changing this format breaks values already
    /// stored.
    /// </summary>
    private static byte[] GetEntropy(string purpose) =>
        Encoding.UTF8.GetBytes($"ObroLio:{purpose}:v1");
}
