using FlyleafLib.MediaPlayer;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// Player start-up diagnostics (startup, libvlc, Flyleaf HLS opens) appended to
    /// flyleaf_hls.log beside api_v2.log. Never throws: logging can't break playback.
    /// </summary>
    public static class FlyleafHlsDiagnostics
    {
        private static readonly object Gate = new object();
        private static string _logPath;

        /// <summary>Open sessions and the time each began.</summary>
        private static readonly ConcurrentDictionary<string, DateTime> Sessions = new ConcurrentDictionary<string, DateTime>();

        /// <summary>How long an HLS open may take before the watchdog reports the player state.</summary>
        private static readonly TimeSpan WatchdogDelay = TimeSpan.FromSeconds(20);
        private static Timer _watchdog;

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public static string LogPath => _logPath ??= Path.Combine(Path.GetDirectoryName(ApiV2Diagnostics.LogPath)!, "flyleaf_hls.log");

        /// <summary>
        /// One line: local time, thread, session id ("-" when none), area and message.
        /// </summary>
        public static void Log(string session, string area, string message)
        {
            try
            {
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [T{Environment.CurrentManagedThreadId}] [{session ?? "-"}] {area}: {message}";
                lock (Gate)
                    File.AppendAllText(LogPath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        public static string BeginSession(string url, double seconds)
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            Sessions[id] = DateTime.UtcNow;
            Log(id, "BEGIN", $"Url={url}, Seconds={seconds}");
            return id;
        }

        /// <summary>
        /// Ends the session once (later calls for the same id log nothing) and stops its watchdog.
        /// </summary>
        public static void EndSession(string session, string reason)
        {
            if (session == null || !Sessions.TryRemove(session, out DateTime began)) return;
            CancelWatchdog();
            Log(session, "END", $"{reason}, Elapsed={(DateTime.UtcNow - began).TotalMilliseconds:0}ms");
        }

        public static bool IsHlsUrl(string url) =>
            !string.IsNullOrWhiteSpace(url) && url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Replaces any running watchdog. If the session is still open after
        /// <see cref="WatchdogDelay"/>, the player has not started: the description is logged.
        /// </summary>
        public static void StartWatchdog(string session, Func<string> describe)
        {
            CancelWatchdog();
            var timer = new Timer(_ =>
            {
                if (session == null || !Sessions.ContainsKey(session)) return;
                string state;
                try { state = describe(); }
                catch (Exception ex) { state = "describe failed: " + ex.Message; }
                Log(session, "WATCHDOG", $"not started after {WatchdogDelay.TotalSeconds:0}s; {state}");
            });
            lock (Gate)
                _watchdog = timer;
            timer.Change(WatchdogDelay, Timeout.InfiniteTimeSpan);
        }

        public static void CancelWatchdog()
        {
            lock (Gate)
            {
                _watchdog?.Dispose();
                _watchdog = null;
            }
        }

        /// <summary>
        /// Requests the playlist and logs one line with its status.
        /// </summary>
        public static async Task ProbeM3u8Async(string session, string url, string label)
        {
            var started = DateTime.UtcNow;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                string userAgent = ObroLio.App.GlobalVariable.UserAgent;
                if (!string.IsNullOrEmpty(userAgent))
                    request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                using var response = await Http.SendAsync(request).ConfigureAwait(false);
                Log(session, "PROBE_" + label.ToUpperInvariant(),
                    $"Status={(int)response.StatusCode} {response.StatusCode}, Elapsed={(DateTime.UtcNow - started).TotalMilliseconds:0}ms, Url={url}");
            }
            catch (Exception ex)
            {
                Log(session, "PROBE_" + label.ToUpperInvariant() + "_FAIL",
                    $"{ex.GetType().Name}: {ex.Message}, Elapsed={(DateTime.UtcNow - started).TotalMilliseconds:0}ms, Url={url}");
            }
        }

        public static void LogStatusChange(string session, Player player, string propertyName) =>
            Log(session, "STATUS", $"{propertyName}: {DescribePlayer(player, false, 0)}");

        public static void LogPlaybackStopped(string session, PlaybackStoppedArgs e, Player player) =>
            Log(session, "PLAYBACK_STOPPED", $"Success={e?.Success}, Error={e?.Error ?? "null"}, {DescribePlayer(player, false, 0)}");

        public static void LogOpenCompleted(string session, OpenCompletedArgs e, TimeSpan elapsed, Player player, bool isEnd) =>
            Log(session, "OPEN_COMPLETED",
                $"Success={e?.Success}, Error={GetOpenCompletedErrorPublic(e) ?? "null"}, Elapsed={elapsed.TotalMilliseconds:0}ms, {DescribePlayer(player, isEnd, 0)}");

        public static void LogOpenCompletedSkipped(string session, TimeSpan elapsed, bool isEnd, double seconds) =>
            Log(session, "OPEN_COMPLETED_SKIPPED", $"Elapsed={elapsed.TotalMilliseconds:0}ms, IsEnd={isEnd}, Seconds={seconds}");

        public static string GetPlayerLastErrorPublic(Player player) => player?.LastError;

        public static string GetOpenCompletedErrorPublic(OpenCompletedArgs e) => e?.Error;

        public static string DescribePlayer(Player player, bool isEnd, double seconds)
        {
            if (player == null)
                return $"Player=null, IsEnd={isEnd}, Seconds={seconds}";

            return $"Status={player.Status}, CurTime={TimeSpan.FromTicks(player.CurTime)}, Duration={TimeSpan.FromTicks(player.Duration)}, " +
                   $"Video={player.Video?.Width}x{player.Video?.Height}, AudioStreams={player.Audio?.Streams.Count}, " +
                   $"LastError={player.LastError ?? "null"}, IsEnd={isEnd}, Seconds={seconds}";
        }
    }
}
