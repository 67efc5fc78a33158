using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// The audio rendition a finished run saved; both stay null when the stream names none.
    /// </summary>
    public class HLSDownloadResult
    {
        public long? AudioSizeBytes { get; set; }
        public string? AudioLanguage { get; set; }
    }

    /// <summary>
    /// Downloads an HLS stream into one file: the video playlist's segments (after its EXT-X-MAP
    /// section, if any) are appended in order to the target, and the audio rendition the master
    /// playlist names, picked by the language priority, goes beside it as "name.lang.ext". Progress
    /// is kept in "target.hls.json", so a new service resumes after the last finished segment.
    /// </summary>
    public class HLSDownloadService : IDisposable
    {
        private readonly HttpClient _http = new();
        private readonly CancellationTokenSource _cts = new();
        private volatile bool _cancelledByUser;
        private volatile bool _stopped;

        public event EventHandler<HLSDownloadProgressEventArgs>? ProgressChanged;
        public event EventHandler<HLSDownloadCompletedEventArgs>? Completed;

        private class PersistedProgress
        {
            public double Percent { get; set; }
            public long Bytes { get; set; }
            public int Total { get; set; }
            public int Done { get; set; }
            public long VideoBytes { get; set; }
            public long AudioBytes { get; set; }
        }

        private static string StatePath(string path) => path + ".hls.json";

        public static bool TryReadPersistedProgress(string path, out double percent, out long bytes)
        {
            var state = ReadState(path);
            percent = state?.Percent ?? 0;
            bytes = state?.Bytes ?? 0;
            return state != null;
        }

        /// <summary>
        /// Never throws: the outcome is raised through Completed. HTTP 403 or 410 on a playlist or a
        /// segment is reported as an expired link.
        /// </summary>
        public async Task<HLSDownloadResult> StartDownloadAsync(string m3u8Url, string outputPath, string? audioM3u8Url, List<string>? audioPriority)
        {
            var result = new HLSDownloadResult();
            var token = _cts.Token;
            try
            {
                var (video, audioUri, audioLanguage) = await ReadPlaylistAsync(new Uri(m3u8Url), audioPriority, token);
                audioUri = audioM3u8Url is null ? audioUri : new Uri(audioM3u8Url);
                var audio = audioUri is null ? new List<Uri>() : (await ReadPlaylistAsync(audioUri, null, token)).Segments;
                var parts = video.Select(x => (Uri: x, IsAudio: false)).Concat(audio.Select(x => (Uri: x, IsAudio: true))).ToList();
                var audioPath = audio.Count == 0 ? null : Path.ChangeExtension(outputPath, $".{audioLanguage ?? "audio"}{Path.GetExtension(audio.Last().AbsolutePath)}");

                // Saved progress is reused only for the same segment count with the files still at
                // least as long as recorded; the files are cut back to the recorded lengths.
                var state = ReadState(outputPath);
                if (state is null || state.Total != parts.Count || FileLength(outputPath) < state.VideoBytes || (audioPath != null && FileLength(audioPath) < state.AudioBytes))
                    state = new PersistedProgress { Total = parts.Count };
                using var videoFile = OpenAt(outputPath, state.VideoBytes);
                using var audioFile = audioPath is null ? null : OpenAt(audioPath, state.AudioBytes);

                var started = DateTime.UtcNow;
                long runBytes = 0;
                for (var i = state.Done; i < parts.Count; i++)
                {
                    var data = await _http.GetByteArrayAsync(parts[i].Uri, token);
                    var file = parts[i].IsAudio ? audioFile! : videoFile;
                    await file.WriteAsync(data, token);
                    await file.FlushAsync(token);
                    if (parts[i].IsAudio) state.AudioBytes += data.Length; else state.VideoBytes += data.Length;
                    runBytes += data.Length;
                    state.Done = i + 1;
                    state.Percent = state.Done * 100.0 / parts.Count;
                    state.Bytes = state.VideoBytes + state.AudioBytes;
                    File.WriteAllText(StatePath(outputPath), JsonConvert.SerializeObject(state));
                    ProgressChanged?.Invoke(this, new HLSDownloadProgressEventArgs
                    {
                        ProgressPercentage = state.Percent,
                        TotalBytes = state.Bytes,
                        BytesPerSecond = runBytes / Math.Max(0.001, (DateTime.UtcNow - started).TotalSeconds),
                        KnownAudioBytes = state.AudioBytes > 0 ? state.AudioBytes : null
                    });
                }

                // Closed before Completed, so its handlers can read the finished files.
                videoFile.Dispose();
                audioFile?.Dispose();
                if (audioPath != null)
                {
                    result.AudioSizeBytes = state.AudioBytes;
                    result.AudioLanguage = audioLanguage;
                }
                File.Delete(StatePath(outputPath));
                Completed?.Invoke(this, new HLSDownloadCompletedEventArgs { Success = true });
            }
            catch (Exception e)
            {
                if (_stopped)
                    File.Delete(StatePath(outputPath));
                Completed?.Invoke(this, new HLSDownloadCompletedEventArgs
                {
                    Message = e.Message,
                    IsCancelledByUser = _cancelledByUser,
                    IsLinkExpired = e is HttpRequestException { StatusCode: HttpStatusCode.Forbidden or HttpStatusCode.Gone }
                });
            }
            return result;
        }

        /// <summary>
        /// A master playlist is followed to the variant HlsPlaybackUrlResolver picks (the height the
        /// URL's ?quality= names, else the tallest); its audio rendition is the first of the variant's
        /// AUDIO group matching the priority (by LANGUAGE or NAME), else the DEFAULT one, else the
        /// first.
        /// </summary>
        private async Task<(List<Uri> Segments, Uri? Audio, string? AudioLanguage)> ReadPlaylistAsync(Uri uri, List<string>? audioPriority, CancellationToken token)
        {
            var text = await _http.GetStringAsync(uri, token);
            HlsPlaybackUrlResolver.ParseMaster(text, uri.AbsoluteUri, out var variants, out var audios);
            if (variants.Count > 0)
            {
                var variant = HlsPlaybackUrlResolver.PickVariant(variants, uri.AbsoluteUri);
                var renditions = audios.Where(x => x.Uri is not null && (variant.AudioGroupId is null || x.GroupId == variant.AudioGroupId)).ToList();
                var rendition = (audioPriority ?? new List<string>()).Select(p => renditions.FirstOrDefault(x =>
                        x.Language is { } lang && (lang.Equals(p, StringComparison.OrdinalIgnoreCase) || lang.StartsWith(p + "-", StringComparison.OrdinalIgnoreCase)))
                        ?? HlsPlaybackUrlResolver.FindPreferredAudio(renditions, new() { Name = p }))
                    .FirstOrDefault(x => x != null)
                    ?? renditions.FirstOrDefault(x => x.Default) ?? renditions.FirstOrDefault();
                var media = await ReadPlaylistAsync(new Uri(variant.Url!), null, token);
                return (media.Segments, rendition is null ? null : new Uri(rendition.Uri!), rendition?.Language ?? rendition?.Name);
            }

            var lines = text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            var segments = lines.Where(x => x.StartsWith("#EXT-X-MAP:")).Select(x => HlsPlaybackUrlResolver.ParseAttributes(x["#EXT-X-MAP:".Length..]).GetValueOrDefault("URI")).Take(1)
                .Concat(lines.Where(x => !x.StartsWith('#'))).Select(x => new Uri(uri, x)).ToList();
            return (segments, null, null);
        }

        private static PersistedProgress? ReadState(string path)
        {
            try { return JsonConvert.DeserializeObject<PersistedProgress>(File.ReadAllText(StatePath(path))); }
            catch { return null; }
        }

        private static long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

        private static FileStream OpenAt(string path, long length)
        {
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            stream.SetLength(length);
            stream.Seek(length, SeekOrigin.Begin);
            return stream;
        }

        /// <summary>
        /// Cancels the run; its progress file stays for the next start.
        /// </summary>
        public void Pause()
        {
            _cancelledByUser = true;
            _cts.Cancel();
        }

        /// <summary>
        /// Cancels a running download and drops its progress file. A run that has already ended
        /// keeps it, so the restart after an expired link resumes.
        /// </summary>
        public void Stop()
        {
            _stopped = true;
            Pause();
        }

        public void Dispose()
        {
            Pause();
            _http.Dispose();
        }
    }
}
