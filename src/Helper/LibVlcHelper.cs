/*
 * Creates LibVLC instances from native libraries in the application's libvlc directory. Create
 * first requires libvlc.dll and libvlccore.dll to exist there, then initializes the LibVLCSharp
 * native core once per process, then builds the option list with a plugin path plus caller options
 * and logs it through FlyleafHlsDiagnostics. Missing files stop creation with a
 * FileNotFoundException before Core.Initialize is attempted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LibVLCSharp.Shared;

namespace ObroLio.Resources.Helper;

/// <summary>
/// Native libvlc loading helpers for WinUI / WindowsAppSDK packaged layout.
/// </summary>
public static class LibVlcHelper
{
    private static readonly object InitLock = new();
    /// <summary>
    /// Set only after Core.Initialize succeeds, and written only while holding InitLock.
    /// </summary>
    private static bool _coreInitialized;

    public static LibVLC Create(params string[] extraOptions)
    {
        var libVlcDir = AppPathHelper.GetLibVlcDirectory();
        EnsureNativePresent(libVlcDir);

        EnsureCoreInitialized(libVlcDir);

        var options = new List<string>();
        if (!string.IsNullOrEmpty(libVlcDir))
        {
            // plugins live next to libvlc.dll in the VideoLAN.LibVLC.Windows package / AppDir\libvlc\win-x64
            var pluginsDir = Path.Combine(libVlcDir, "plugins");
            options.Add($"--plugin-path={pluginsDir}");
        }

        if (extraOptions is { Length: > 0 })
        {
            options.AddRange(extraOptions);
        }

        FlyleafHlsDiagnostics.Log("LIBVLC", "CREATE",
            $"libVlcDir={(libVlcDir ?? "<null>")}; options=[{string.Join(", ", options)}]");

        return options.Count > 0
            ? new LibVLC(options.ToArray())
            : new LibVLC(Array.Empty<string>());
    }

    private static void EnsureNativePresent(string? libVlcDir)
    {
        if (!string.IsNullOrEmpty(libVlcDir)
            && File.Exists(Path.Combine(libVlcDir, "libvlc.dll"))
            && File.Exists(Path.Combine(libVlcDir, "libvlccore.dll")))
        {
            return;
        }

        var appDir = AppPathHelper.GetAppDirectory();
        throw new FileNotFoundException(
            $"libvlc native libraries not found under AppDir/libvlc/win-x64. "
            + $"Package/AppX builds must include VideoLAN.LibVLC.Windows output. AppDir={appDir}; libVlcDir={libVlcDir ?? "<null>"}");
    }

    private static void EnsureCoreInitialized(string? libVlcDir)
    {
        // Lock-free fast path for later calls; the second check inside the lock makes concurrent
        // first callers initialize only once.
        if (_coreInitialized)
        {
            return;
        }

        lock (InitLock)
        {
            if (_coreInitialized)
            {
                return;
            }

            try
            {
                if (!string.IsNullOrEmpty(libVlcDir))
                {
                    Core.Initialize(libVlcDir);
                }
                else
                {
                    Core.Initialize(null);
                }

                // Because the flag is set only on success, a failed initialization is logged,
                // rethrown, and tried again on the next Create.
                _coreInitialized = true;
                FlyleafHlsDiagnostics.Log("LIBVLC", "INIT",
                    $"Core.Initialize OK; libVlcDir={libVlcDir ?? "<null>"}");
            }
            catch (Exception ex)
            {
                FlyleafHlsDiagnostics.Log("LIBVLC", "INIT", $"Core.Initialize FAILED: {ex.GetType().Name}: {ex.Message}");
                throw;
            }
        }
    }
}
