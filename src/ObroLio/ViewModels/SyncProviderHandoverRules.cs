using System;
using System.Collections.Generic;
using System.IO;

namespace ObroLio.ViewModels;

/// <summary>
/// Decides whether a packaged host must first ask the running sync engine to hand over, so that
/// the packaged provider takes its place.
/// </summary>
internal static class SyncProviderHandoverRules
{
    /// <summary>
    /// Only a packaged host hands over, and only while an engine runs. Two engines at once always
    /// hand over. A single engine hands over when it is not the packaged provider, or is another
    /// copy than the preferred executable. A single engine whose path cannot be read is left
    /// alone, so a healthy engine is not restarted on every send.
    /// </summary>
    public static bool ShouldHandover(bool inPackage, string executablePath, IReadOnlyList<string> runningExecutables)
    {
        if (!inPackage || runningExecutables is null || runningExecutables.Count == 0)
            return false;

        if (runningExecutables.Count > 1)
            return true;

        var running = runningExecutables[0];
        if (string.IsNullOrWhiteSpace(running))
            return false;

        if (!SyncCloudExecutableRules.IsPackagedProviderPath(running))
            return true;

        return !string.IsNullOrWhiteSpace(executablePath)
               && !string.Equals(Path.GetFullPath(running), Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase);
    }
}
