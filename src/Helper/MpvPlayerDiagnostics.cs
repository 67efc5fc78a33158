/*
 * Appends timestamped diagnostic lines about the mpv playback path to a per-user log file, and
 * moves the file to a single ".prev" copy once it reaches 2 MiB. Every public writer ends up in
 * Write(string), which appends under a shared lock and swallows all I/O errors, so logging never
 * fails a caller. The higher-level helpers collect environment, native library, play-target and
 * exception details, format them through MpvPlayerLogRules, and write one line per fact.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ObroLio.Resources.Helper.Mpv;

namespace ObroLio.Resources.Helper;

/// <summary>
/// 持久化日志。
/// 路径：%LocalAppData%\FEB\Logs\MpvPlayer.log
/// </summary>
internal static class MpvPlayerDiagnostics
{
    /// <summary>
    /// Serializes rotation and appends across threads, so no line is written to a file while it is
    /// being moved.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _logPath;
    /// <summary>
    /// 2_097_152 bytes is 2 MiB; RotateIfNeeded compares the current file size against it before
    /// each append.
    /// </summary>
    private const long MaxLogBytes = 2_097_152;

    /// <summary>
    /// The path is computed and its directory created on first access only, then cached; a failure
    /// here throws, but Write catches it.
    /// </summary>
    public static string LogPath
    {
        get
        {
            if (_logPath is not null)
            {
                return _logPath;
            }

            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FEB",
                "Logs");
            Directory.CreateDirectory(dir);
            _logPath = Path.Combine(dir, "MpvPlayer.log");
            return _logPath;
        }
    }

    public static void Write(string message)
    {
        try
        {
            // Each line carries local time with offset, process id and managed thread id, so
            // interleaved entries from several threads or processes can be told apart.
            string line =
                $"{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:ss.fffzzz} pid={Environment.ProcessId} T{Environment.CurrentManagedThreadId} {message}";
            lock (Gate)
            {
                // Rotation runs inside the lock right before the append, so the size check and the
                // write see the same file.
                RotateIfNeeded(LogPath);
                File.AppendAllText(LogPath, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // 日志落盘绝不能反过来把播放链路搞挂。
        }
    }

    public static void Write(string format, params object?[] args)
    {
        try
        {
            // If the arguments don't fit the placeholders, string.Format throws and the catch logs
            // the raw format string instead, so the message is not lost entirely.
            Write(string.Format(CultureInfo.InvariantCulture, format, args));
        }
        catch
        {
            Write(format);
        }
    }

    /// <summary>
    /// Logs one summary line for the runtime environment, then one line per probe: each libmpv
    /// candidate under the base directory, the bundled Vulkan loader, and each critical runtime
    /// DLL, both as a file in the system directory and as an actual load attempt.
    /// </summary>
    public static void WriteEnvironment(string phase, nint hwnd)
    {
        var sb = new StringBuilder();
        sb.Append(phase).Append(" baseDir=").Append(AppDomain.CurrentDomain.BaseDirectory);
        sb.Append("; process=").Append(Environment.ProcessPath ?? "<null>");
        sb.Append("; hwnd=0x").Append(hwnd.ToString("X"));
        sb.Append("; packaged=").Append(IsPackaged());
        sb.Append("; os=").Append(Environment.OSVersion);
        sb.Append("; x64=").Append(Environment.Is64BitProcess);
        Write(sb.ToString());

        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        foreach (string rel in MpvPlayerLogRules.DllRelativeCandidates)
        {
            string full = Path.Combine(baseDir, rel);
            long size = 0;
            bool exists = false;
            // A stat failure leaves exists false and size 0, so the candidate is reported as
            // missing and the probe loop continues.
            try
            {
                var info = new FileInfo(full);
                exists = info.Exists;
                if (exists)
                {
                    size = info.Length;
                }
            }
            catch
            {
            }

            Write(MpvPlayerLogRules.DescribeDllCandidate(full, exists, size));
        }

        string bundledVulkan = Path.Combine(baseDir, MpvNativeLoadRules.BundledVulkanLoaderRelativePath);
        try
        {
            var vkInfo = new FileInfo(bundledVulkan);
            Write("bundled " + MpvPlayerLogRules.DescribeDllCandidate(bundledVulkan, vkInfo.Exists, vkInfo.Exists ? vkInfo.Length : 0));
        }
        catch
        {
            Write("bundled vulkan probe failed");
        }

        string sys32 = Environment.SystemDirectory;
        foreach (string dep in MpvPlayerLogRules.CriticalRuntimeDlls)
        {
            bool found = false;
            try
            {
                found = File.Exists(Path.Combine(sys32, dep));
            }
            catch
            {
            }

            Write("runtime " + MpvPlayerLogRules.DescribeRuntimeDependency(dep, found) + " search=" + Path.Combine(sys32, dep));

            // The real load attempt can succeed or fail independently of the File.Exists check
            // above, which looks only in the system directory; the module is freed at once because
            // only the outcome is logged.
            nint lib = MpvNative.LoadLibrary(dep);
            if (lib != nint.Zero)
            {
                MpvNative.FreeLibrary(lib);
                Write($"LoadLibrary probe {dep}=ok");
            }
            else
            {
                // Read right after the failed load, before any other call can replace the thread's
                // last error code.
                int err = Marshal.GetLastWin32Error();
                Write($"LoadLibrary probe {dep}=FAIL {MpvPlayerLogRules.DescribeWin32LoadError(err)}");
            }
        }
    }

    public static void WritePlayTarget(string phase, string? path)
    {
        Write(phase + " " + MpvPlayerLogRules.DescribePlayTarget(path));
        // Only non-blank, non-HTTP targets are then stat'ed as local files; the redacted target
        // line above is always written.
        if (string.IsNullOrWhiteSpace(path) || MpvPlayerLogRules.LooksLikeHttp(path))
        {
            return;
        }

        try
        {
            var info = new FileInfo(path);
            bool exists = info.Exists;
            // For a missing file the attributes stay 0 and the size is reported as -1, so both
            // flags read false.
            FileAttributes attrs = exists ? info.Attributes : 0;
            Write(phase + " " + MpvPlayerLogRules.DescribeLocalFileState(
                      exists,
                      exists ? info.Length : -1,
                      exists && attrs.HasFlag(FileAttributes.ReparsePoint),
                      exists && attrs.HasFlag(FileAttributes.Offline)));
        }
        catch (Exception ex)
        {
            Write($"{phase} local-stat-failed {ex.GetType().Name}: {ex.Message}");
        }
    }

    public static void WriteException(string phase, Exception ex)
    {
        Write($"{phase} {ex.GetType().Name}: {ex.Message}");
        if (!string.IsNullOrWhiteSpace(ex.StackTrace))
        {
            // Stack lines are joined with " | " so each log entry stays on one line.
            Write(phase + " stack " + ex.StackTrace.Replace(Environment.NewLine, " | "));
        }
    }

    public static void WriteWin32LoadFailure(string dllPath, int win32)
    {
        string code = MpvPlayerLogRules.DescribeWin32LoadError(win32);
        string msg;
        try
        {
            // Win32Exception(int) supplies the system's message text for the code; if that fails,
            // the symbolic name is reused.
            msg = new Win32Exception(win32).Message;
        }
        catch
        {
            msg = code;
        }

        Write($"LoadLibrary failed path={dllPath} {code} message={msg}");
    }

    /// <summary>
    /// Null text becomes empty and trailing whitespace, such as a native newline, is trimmed. E.g.
    /// ("vo", "warn", "x\n") gives "vo/warn: x". If only one of prefix or level is blank, the slash
    /// is still written, as in "/error: x".
    /// </summary>
    public static string FormatNativeLog(string prefix, string level, string text)
    {
        string body = (text ?? string.Empty).TrimEnd();
        if (string.IsNullOrWhiteSpace(prefix) && string.IsNullOrWhiteSpace(level))
        {
            return body;
        }

        return $"{prefix}/{level}: {body}";
    }

    /// <summary>
    /// Keeps exactly one previous generation: a file at or above the limit replaces any existing
    /// ".prev", so disk use stays near two files. Any failure leaves the current file in place, and
    /// the append goes onto it.
    /// </summary>
    private static void RotateIfNeeded(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < MaxLogBytes)
            {
                return;
            }

            string prev = path + ".prev";
            if (File.Exists(prev))
            {
                File.Delete(prev);
            }

            File.Move(path, prev);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reading the package identity throws when the process has none, so the catch turns that case
    /// into false.
    /// </summary>
    private static bool IsPackaged()
    {
        try
        {
            _ = Windows.ApplicationModel.Package.Current.Id.FamilyName;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
