/*
 * Holds the constant probe lists and pure string formatters that MpvPlayerDiagnostics uses for its
 * log lines. It also decides which native mpv log levels get persisted. Nothing here touches the
 * file system; each method only maps its inputs to text or to a yes/no answer.
 */
using System.IO;

namespace ObroLio.Resources.Helper;

public static class MpvPlayerLogRules
{
    /// <summary>
    /// Probed in this order relative to the application base directory: a libmpv subfolder, then
    /// the base directory itself, then an Mpv subfolder.
    /// </summary>
    public static readonly string[] DllRelativeCandidates =
    [
        Path.Combine("libmpv", "libmpv-2.dll"),
        "libmpv-2.dll",
        Path.Combine("Mpv", "libmpv-2.dll"),
    ];

    public static readonly string[] CriticalRuntimeDlls = ["vulkan-1.dll", "OPENGL32.dll"];

    public static bool LooksLikeHttp(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    // 流式直链的 query 带有 token/签名等参数，日志只保留 ? 之前的部分。
    public static string DescribePlayTarget(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "<empty>";
        }

        if (LooksLikeHttp(path))
        {
            int q = path.IndexOf('?', StringComparison.Ordinal);
            if (q < 0)
            {
                return path;
            }

            return path[..q];
        }

        // Local paths log only the file name, extension and length, e.g. "C:\v\a.mkv" gives "local
        // name=a.mkv ext=.mkv pathLen=10"; if name extraction throws, only the length is kept.
        try
        {
            return $"local name={Path.GetFileName(path)} ext={Path.GetExtension(path)} pathLen={path.Length}";
        }
        catch
        {
            return $"local pathLen={path.Length}";
        }
    }

    public static string DescribeLocalFileState(bool exists, long sizeBytes, bool isReparsePoint, bool isOffline)
    {
        return $"exists={exists} size={sizeBytes} reparse={isReparsePoint} offline={isOffline}";
    }

    public static string DescribeDllCandidate(string path, bool exists, long sizeBytes)
    {
        if (!exists)
        {
            return "dll=" + path + " exists=False";
        }

        return $"dll={path} exists=True size={sizeBytes}";
    }

    public static string DescribeRuntimeDependency(string name, bool found)
    {
        return name + "=" + (found ? "present" : "MISSING");
    }

    /// <summary>
    /// Unlisted codes fall through as "win32=&lt;code&gt;", e.g. 87 gives "win32=87".
    /// </summary>
    public static string DescribeWin32LoadError(int code)
    {
        return code switch
        {
            0 => "ERROR_SUCCESS",
            2 => "ERROR_FILE_NOT_FOUND",
            3 => "ERROR_PATH_NOT_FOUND",
            5 => "ERROR_ACCESS_DENIED",
            126 => "ERROR_MOD_NOT_FOUND (missing dependency, often vulkan-1.dll)",
            127 => "ERROR_PROC_NOT_FOUND",
            193 => "ERROR_BAD_EXE_FORMAT (wrong architecture)",
            1114 => "ERROR_DLL_INIT_FAILED",
            _ => "win32=" + code,
        };
    }

    /// <summary>
    /// Reason 1 has no name and shows as Unknown, like any other unlisted value; e.g. (4, -2) gives
    /// "end-file reason=Error(4) error=-2".
    /// </summary>
    public static string DescribeEndFile(int reason, int error)
    {
        string name = reason switch
        {
            0 => "Eof",
            2 => "Stop",
            3 => "Quit",
            4 => "Error",
            5 => "Redirect",
            _ => "Unknown",
        };

        return $"end-file reason={name}({reason}) error={error}";
    }

    /// <summary>
    /// A blank level is persisted rather than dropped. Otherwise only fatal, error, warn and
    /// warning pass, ignoring case, so "info" or "v" returns false.
    /// </summary>
    public static bool ShouldPersistNativeLog(string? level)
    {
        if (string.IsNullOrWhiteSpace(level))
        {
            return true;
        }

        return level.Equals("fatal", StringComparison.OrdinalIgnoreCase)
               || level.Equals("error", StringComparison.OrdinalIgnoreCase)
               || level.Equals("warn", StringComparison.OrdinalIgnoreCase)
               || level.Equals("warning", StringComparison.OrdinalIgnoreCase);
    }
}
