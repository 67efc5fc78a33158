using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// Low-noise diagnostics written to a log file under LocalApplicationData.
    /// The log left by earlier versions is deleted once; a marker records that
    /// this privacy purge has completed.
    /// </summary>
    public static class ApiV2Diagnostics
    {
        private static readonly object Gate = new object();
        private static string _logPath;

        public static string LogPath
        {
            get
            {
                // Cached after the first successful resolve, so the purge check runs at most once
                // per process.
                if (_logPath != null) return _logPath;

                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObroLio", "logs");
                Directory.CreateDirectory(dir);
                PurgeLegacyLogOnce(dir);
                _logPath = Path.Combine(dir, "api_v2.log");
                return _logPath;
            }
        }

        private static void PurgeLegacyLogOnce(string dir)
        {
            string marker = Path.Combine(dir, ".privacy-v1");
            // The marker makes the purge one-time across runs.
            if (File.Exists(marker)) return;
            try
            {
                string old = Path.Combine(dir, "api_v2.log");
                if (File.Exists(old)) File.Delete(old);
                // Written only after the delete succeeds, so a failed delete is retried on the
                // next start.
                File.WriteAllText(marker, "1");
            }
            catch { /* Privacy cleanup must not block startup. */ }
        }

        /// <summary>
        /// Resolve the log path during early startup so the one-time purge runs.
        /// </summary>
        public static void ApplyPrivacyUpgrade()
        {
            _ = LogPath;
        }

        /// <summary>
        /// Append a timestamped message. Never throws: any IO failure is swallowed
        /// so logging can't break the request flow.
        /// </summary>
        public static void Write(string message)
        {
            try
            {
                // Local time plus the managed thread id, so interleaved requests can be told
                // apart.
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [T{System.Environment.CurrentManagedThreadId}] {message}";
                lock (Gate)
                    File.AppendAllText(LogPath, line + System.Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>Format-args convenience overload for Write().</summary>
        public static void Write(string format, params object[] args)
        {
            // If the placeholders don't match the arguments, the raw format string is logged
            // without them.
            try { Write(string.Format(CultureInfo.InvariantCulture, format, args)); }
            catch { Write(format); }
        }
    }
}
