using System;
using System.IO;

namespace ObroLio.Resources.Helper
{
    public static class AppPathHelper
    {
        /// <summary>
        /// 获取应用程序安装目录
        /// </summary>
        public static string GetAppDirectory()
        {
            // Order matters: the first candidate that passes LooksLikeInstallRoot wins.
            foreach (string candidate in new[]
            {
                AppDomain.CurrentDomain.BaseDirectory,
                Environment.CurrentDirectory,
                Path.GetDirectoryName(Environment.ProcessPath),
                Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath),
            })
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                // Trailing separators are trimmed and relative paths resolved before probing.
                string dir = Path.GetFullPath(candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // A copied EXE in a temp/source directory must not redirect bundled resources.
                // Prefer the first candidate that actually looks like the application root.
                if (LooksLikeInstallRoot(dir)) return dir;
            }
            // When no candidate has any marker, the base directory is used anyway.
            return Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// One marker is enough to count as the install root.
        /// </summary>
        private static bool LooksLikeInstallRoot(string dir)
        {
            return File.Exists(Path.Combine(dir, "ObroLio.dll"))
                || File.Exists(Path.Combine(dir, "ObroLio.exe"))
                || Directory.Exists(Path.Combine(dir, "FFmpeg"))
                || Directory.Exists(Path.Combine(dir, "libvlc"));
        }

        /// <summary>
        /// 获取子目录的完整路径
        /// </summary>
        public static string GetSubdirectory(string relativePath)
        {
            return Path.Combine(GetAppDirectory(), relativePath);
        }

        /// <summary>
        /// 获取 LibVLC 目录
        /// </summary>
        public static string GetLibVlcDirectory()
        {
            string libvlcPath = GetSubdirectory(Path.Combine("libvlc", "win-x64"));
            // Null means LibVLC is unavailable; callers must handle it.
            if (!Directory.Exists(libvlcPath)) return null;

            // A directory without the native libraries is treated as missing.
            if (!File.Exists(Path.Combine(libvlcPath, "libvlc.dll"))
                || !File.Exists(Path.Combine(libvlcPath, "libvlccore.dll"))) return null;
            return libvlcPath;
        }

        /// <summary>
        /// 获取 FFmpeg 目录
        /// </summary>
        public static string GetFfmpegDirectory()
        {
            // Unlike the LibVLC lookup, this path is not checked for existence.
            return GetSubdirectory(@"FFmpeg");
        }
    }
}
