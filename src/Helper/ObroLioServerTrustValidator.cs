/*
 * Public-key pinning for TLS connections to one API host. ConfigurePinning installs a callback on
 * SslClientAuthenticationOptions that accepts the server only if normal validation passed and the
 * Base64 SHA-256 of a certificate's SubjectPublicKeyInfo is in a fixed set. GetPinHostFromUrl
 * picks the host to pin from a request URL and returns null for other hosts, so no callback is set
 * for them. The leaf and every chain element are checked, so a pinned intermediate or root key
 * also matches.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// 自定义 SSL 公钥 Pinning：以 SubjectPublicKeyInfo 的 SHA-256 为 pin。证书轮换时需同步更新下方哈希。
    /// </summary>
    public static class ObroLioServerTrustValidator
    {
        /// <summary>官方接口 API 域名（需匹配实际 Host，含大小写不敏感）</summary>
        public const string DefaultPinHost = "api.service.example";

        /// <summary>
        /// Ordinal comparison is needed because Base64 text is case-sensitive.
        /// </summary>
        private static readonly HashSet<string> PinnedPublicKeyHashes = new(StringComparer.Ordinal)
        {
            "xyT1lm0UxhZCG1pv0/tuE0GQHgQfaXcLUSfUyJZih1s=",
            "kIdp6NNEd8wsugYyyIYFsi1ylMCED3hZbSR8ZFsa/A4=",
            "mEflZT5enoR1FuXLgYYGqnVEoZvmf9c2bVBpiOjYQ0c=",
        };

        public static bool ShouldPin(string? host)
        {
            return !string.IsNullOrWhiteSpace(host)
                && host.Equals(DefaultPinHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null for blank, relative or unparsable URLs and for any host other than
        /// DefaultPinHost; ConfigurePinning takes null as a sign to leave default validation in
        /// place.
        /// </summary>
        public static string? GetPinHostFromUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return null;
            }

            return ShouldPin(uri.Host) ? uri.Host : null;
        }

        public static void ConfigurePinning(SslClientAuthenticationOptions sslOptions, string? pinHost)
        {
            if (string.IsNullOrWhiteSpace(pinHost))
            {
                return;
            }

            sslOptions.RemoteCertificateValidationCallback = (_, certificate, chain, sslPolicyErrors) =>
                ValidateServerCertificate(certificate, chain, sslPolicyErrors, pinHost);
        }

        public static bool ValidateServerCertificate(
            X509Certificate? certificate,
            X509Chain? chain,
            SslPolicyErrors sslPolicyErrors,
            string pinHost)
        {
            // For a host that is not pinned this keeps the platform result: accepted only without
            // policy errors.
            if (!ShouldPin(pinHost))
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            }

            // For the pinned host a matching key never overrides a failed chain, name or
            // availability check; both must pass.
            if (certificate is null || sslPolicyErrors != SslPolicyErrors.None)
            {
                return false;
            }

            using var cert = certificate as X509Certificate2 ?? new X509Certificate2(certificate);

            if (IsPinnedCertificate(cert))
            {
                return true;
            }

            // If the leaf's key is not pinned, each chain element is tried, so a renewed leaf
            // still passes when an intermediate or root key in its chain is pinned.
            var elements = chain?.ChainElements;
            if (elements is { Count: > 0 })
            {
                foreach (X509ChainElement element in elements)
                {
                    if (IsPinnedCertificate(element.Certificate))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool IsPinnedCertificate(X509Certificate2 cert)
        {
            var publicKeyHash = GetPublicKeyHash(cert);
            return publicKeyHash is not null && PinnedPublicKeyHashes.Contains(publicKeyHash);
        }

        /// <summary>
        /// An export or hash failure gives null, which IsPinnedCertificate treats as no match, so
        /// that certificate is rejected rather than an exception being thrown during the handshake.
        /// </summary>
        private static string? GetPublicKeyHash(X509Certificate2 cert)
        {
            try
            {
                var publicKeyInfo = cert.PublicKey.ExportSubjectPublicKeyInfo();
                return Convert.ToBase64String(SHA256.HashData(publicKeyInfo));
            }
            catch
            {
                return null;
            }
        }
    }
}
