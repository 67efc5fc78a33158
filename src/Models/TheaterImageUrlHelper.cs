/*
 * Picks the first usable absolute image URL from a list of candidates. It trims whitespace and
 * upgrades scheme-relative values to https, and it returns an empty string when nothing qualifies.
 */
using System;

namespace ObroLio.Resources.Models;

internal static class TheaterImageUrlHelper
{
    public static string Resolve(params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            // Null or blank entries are skipped. Non-blank values without an http, https or "//"
            // prefix, such as relative paths, also fall through to the next candidate.
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            var normalized = candidate.Trim();
            if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // The first candidate with a web scheme ends the search. If it fails absolute Uri
                // parsing, the result is empty and later candidates are not tried.
                if (!Uri.TryCreate(normalized, UriKind.Absolute, out _))
                {
                    return string.Empty;
                }

                return normalized;
            }

            if (normalized.StartsWith("//", StringComparison.Ordinal))
            {
                var httpsUrl = "https:" + normalized;
                if (!Uri.TryCreate(httpsUrl, UriKind.Absolute, out _))
                {
                    return string.Empty;
                }

                return httpsUrl;
            }
        }

        return string.Empty;
    }
}
