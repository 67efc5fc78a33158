using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ObroLio.Resources.Helper;

/// <summary>
/// Publishes the host's current account and settings for the sync engine, which reads them when
/// it handles a pipe message. The file is DPAPI-protected under the HostSnapshot purpose.
/// </summary>
internal static class SyncHostSnapshotWriter
{
    private const int CurrentVersion = 1;

    /// <summary>
    /// Beside the engine's own files, under FEB in the local application data folder.
    /// </summary>
    public static string SnapshotPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FEB",
            "SyncProvider",
            "host-v1.dat");

    /// <summary>
    /// False on any failure; callers send their message to the engine either way.
    /// </summary>
    public static bool TryWrite()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SnapshotPath)!);
            string plain = JsonConvert.SerializeObject(new
            {
                version = CurrentVersion,
                exportedAtUtc = DateTimeOffset.UtcNow,
                user = App.GlobalVariable.UserInfo,
                setting = App.GlobalVariable.SettingConstant,
            });
            File.WriteAllText(SnapshotPath, LocalDataProtector.ProtectString(plain, LocalDataProtector.HostSnapshotPurpose), Encoding.UTF8);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the snapshot when sync is stopped on purpose, so a restarted engine finds no host
    /// state to resume. A missing file counts as deleted.
    /// </summary>
    public static bool TryDelete()
    {
        try
        {
            if (File.Exists(SnapshotPath))
                File.Delete(SnapshotPath);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
