namespace ObroLio.Resources.Helper;

/// <summary>
/// Whether the sync disk (sync folders, conflicts and the sync engine) is offered on this machine.
/// </summary>
internal static class SyncDiskChannelRules
{
    /// <summary>
    /// The engine registers the sync folders as a Windows sync root (the cloud files API), which
    /// Windows offers from Windows 10 version 1709, build 16299.
    /// </summary>
    public static bool IsEnabled => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 16299);
}
