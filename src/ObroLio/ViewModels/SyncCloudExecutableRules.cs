/*
 * Picks one cloud sync executable path from a set of candidates and recognizes packaged install
 * paths. Candidates are normalized to full paths and deduplicated ignoring case. The pick comes
 * from the first tier that yields a path: candidates under the host's base directory, then an
 * exact match of the packaged install path, then all candidates. Ranking prefers the file name
 * FEBCloud.exe, then paths containing the architecture segment, then the newest write time
 * reported by the supplied callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObroLio.ViewModels;

internal static class SyncCloudExecutableRules
{
    public static string ChoosePreferred(
        IEnumerable<string> candidates,
        string hostBaseDirectory,
        string packagedInstallExecutable,
        string architectureSegment,
        Func<string, DateTime> getLastWriteTimeUtc)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(getLastWriteTimeUtc);

        var paths = DistinctExisting(candidates);
        // Gives null when no non-blank candidate remains.
        if (paths.Count == 0)
            return null;

        // Rank gives null when no candidate lies under the base directory, which lets the next
        // tier run.
        var selected = Rank(
            paths.Where(path => IsUnder(path, hostBaseDirectory)),
            architectureSegment,
            getLastWriteTimeUtc);
        if (selected != null)
            return selected;

        if (!string.IsNullOrWhiteSpace(packagedInstallExecutable))
        {
            var packaged = Normalize(packagedInstallExecutable);
            var packagedCandidate = paths.FirstOrDefault(path =>
                string.Equals(path, packaged, StringComparison.OrdinalIgnoreCase));
            if (packagedCandidate != null)
                return packagedCandidate;
        }

        return Rank(paths, architectureSegment, getLastWriteTimeUtc);
    }

    public static bool IsPackagedProviderPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Forward slashes become backslashes first, so either separator style matches the
        // substring checks.
        var normalized = path.Replace('/', '\\');
        if (normalized.Contains("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase))
            return true;

        return normalized.Contains("\\AppX\\ObroLioCloud\\", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("\\AppX\\FEBCloud\\", StringComparison.OrdinalIgnoreCase)
               || (normalized.Contains("\\AppX\\", StringComparison.OrdinalIgnoreCase)
                   && normalized.EndsWith("\\FEBCloud.exe", StringComparison.OrdinalIgnoreCase));
    }

    private static List<string> DistinctExisting(IEnumerable<string> candidates)
    {
        var paths = new List<string>();
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            var normalized = Normalize(candidate);
            // Compared after normalization, so "C:\App\" and "c:\app" count as one path.
            if (paths.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                continue;

            paths.Add(normalized);
        }

        return paths;
    }

    private static string Rank(IEnumerable<string> paths, string architectureSegment, Func<string, DateTime> getLastWriteTimeUtc)
    {
        return paths
            .OrderByDescending(path => string.Equals(
                Path.GetFileName(path),
                "FEBCloud.exe",
                StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(path => !string.IsNullOrWhiteSpace(architectureSegment)
                                      && path.Contains(architectureSegment, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(getLastWriteTimeUtc)
            .FirstOrDefault();
    }

    private static bool IsUnder(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(root))
            return false;

        // The appended separator keeps "C:\App2\x.exe" from counting as under "C:\App". A path
        // equal to the root also counts.
        var normalizedRoot = Normalize(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var normalizedPath = Normalize(path);
        return normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalizedPath, Normalize(root), StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string path)
    {
        // Resolves relative paths against the current directory. Exceptions from GetFullPath reach
        // the caller.
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
