using FlyleafLib.MediaPlayer;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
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

        public static string LogPath
        {
            get
            {
                if (_logPath != null) return _logPath;

                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObroLio", "logs");
                Directory.CreateDirectory(dir);
                _logPath = Path.Combine(dir, "flyleaf_hls.log");
                return _logPath;
            }
        }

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
        /// Fetches the playlist and logs status, size and what it holds; for a master the first
        /// variant is probed too.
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
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var lines = text.Split('\n').Select(x => x.Trim()).ToList();

                int variants = lines.Count(x => x.StartsWith("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase));
                int audios = lines.Count(x => x.StartsWith("#EXT-X-MEDIA:", StringComparison.OrdinalIgnoreCase) && x.Contains("TYPE=AUDIO", StringComparison.OrdinalIgnoreCase));
                int segments = lines.Count(x => x.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase));
                string targetDuration = lines.FirstOrDefault(x => x.StartsWith("#EXT-X-TARGETDURATION:", StringComparison.OrdinalIgnoreCase))?.Split(':')[1];
                Log(session, "PROBE_" + label.ToUpperInvariant(),
                    $"Status={(int)response.StatusCode} {response.StatusCode}, ContentType={response.Content.Headers.ContentType?.MediaType ?? "null"}, " +
                    $"Bytes={text.Length}, ExtM3u={text.TrimStart().StartsWith("#EXTM3U", StringComparison.Ordinal)}, Variants={variants}, Audios={audios}, " +
                    $"Segments={segments}, TargetDuration={targetDuration ?? "null"}, EndList={lines.Contains("#EXT-X-ENDLIST")}, " +
                    $"Elapsed={(DateTime.UtcNow - started).TotalMilliseconds:0}ms, Url={url}");

                if (label == "master" && variants > 0 && response.IsSuccessStatusCode)
                {
                    // The URI line follows its #EXT-X-STREAM-INF tag.
                    int tag = lines.FindIndex(x => x.StartsWith("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase));
                    string variant = lines.Skip(tag + 1).FirstOrDefault(x => x.Length > 0 && !x.StartsWith("#"));
                    if (variant != null)
                        await ProbeM3u8Async(session, new Uri(response.RequestMessage?.RequestUri ?? new Uri(url), variant).ToString(), "variant").ConfigureAwait(false);
                }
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
