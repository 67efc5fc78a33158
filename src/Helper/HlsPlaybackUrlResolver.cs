/*
 * Fetches an HLS master playlist, picks one video variant and writes a local master playlist with
 * only that variant, so the player plays one fixed quality and starts on the chosen audio track.
 * ResolveAsync drives the flow: FetchTextAsync, then ParseMaster, then PickVariant, then audio
 * selection through FindPreferredAudio and ResolveVariantAudioGroup, then BuildSyntheticMaster,
 * then a temp-file write. Each failure along the way returns the original URL with IsSynthesized
 * false instead of throwing. Nothing here deletes the temp file; TryDeleteTempFile takes the
 * returned TempMasterPath for that. ParseMasterAudiosAsync and FindMasterAudioUri read only the
 * audio renditions, so a remembered dub can be matched without writing a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// HLS playback URL resolver with audio and quality (resolution) support.
    /// </summary>
    internal static class HlsPlaybackUrlResolver
    {
        /// <summary>
        /// Result of ResolveAsync. On every fallback path PlayUrl is the master URL itself, and
        /// TempMasterPath, SourceMasterUrl and MasterAudios keep their defaults.
        /// </summary>
        public sealed class ResolvedPlayback
        {
            public string PlayUrl { get; init; } = string.Empty;
            /// <summary>
            /// Set only when a synthetic master was written, and then equal to PlayUrl; pass it to
            /// TryDeleteTempFile when playback ends.
            /// </summary>
            public string? TempMasterPath { get; init; }
            public string Description { get; init; } = string.Empty;
            public bool IsSynthesized { get; init; }

            /// <summary>
            /// Original master playlist URL used to resolve PlayUrl.
            /// </summary>
            public string? SourceMasterUrl { get; init; }

            /// <summary>
            /// EXT-X-MEDIA AUDIO renditions parsed from the master.
            /// </summary>
            public IReadOnlyList<MasterAudioTrack> MasterAudios { get; init; } = Array.Empty<MasterAudioTrack>();

            public override string ToString() => Description;
        }

        /// <summary>
        /// Describes a remembered audio track. A rendition matches if any one of Url, Map or Name
        /// matches (see MatchesPreferredAudio); a Map of zero or less turns the map test off.
        /// </summary>
        public sealed class PreferredAudioSpec
        {
            public string? Url { get; init; }
            public int Map { get; init; }
            public string? Name { get; init; }
        }

        /// <summary>
        /// Fetch the master playlist text, then build a one-variant master for the player.
        /// </summary>
        public static Task<ResolvedPlayback> ResolveAsync(string masterUrl) =>
            ResolveAsync(masterUrl, null);

        /// <summary>
        /// <paramref name="preferredAudio"/> selects the default audio rendition and its group.
        /// null keeps the master's own DEFAULT/AUTOSELECT flags.
        /// </summary>
        public static async Task<ResolvedPlayback> ResolveAsync(string masterUrl, PreferredAudioSpec? preferredAudio)
        {
            string text;
            // Any fetch error is caught here, whether an HTTP status error, the 15 second timeout
            // or a network failure, and playback falls back to the untouched master URL.
            try
            {
                text = await FetchTextAsync(masterUrl).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new ResolvedPlayback { PlayUrl = masterUrl, IsSynthesized = false, Description = $"Fetch failed, fallback original. Reason={ex.Message}" };
            }

            // A plain substring test: text without a variant tag is taken to be a media playlist
            // and is played as is.
            if (!text.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
            {
                return new ResolvedPlayback { PlayUrl = masterUrl, IsSynthesized = false, Description = "Not a master playlist, use original url" };
            }

            ParseMaster(text, masterUrl, out var variants, out var audios);
            // This list can still be empty when no STREAM-INF tag was followed by a URI line,
            // which ParseMaster skips.
            if (variants.Count == 0)
            {
                return new ResolvedPlayback { PlayUrl = masterUrl, IsSynthesized = false, Description = "Master has no variants, use original url" };
            }

            var variant = PickVariant(variants, masterUrl);

            // Renditions without a URI are dropped, so every later step sees only audio with a
            // playlist of its own.
            var playableAudios = audios.Where(a => !string.IsNullOrEmpty(a.Uri)).ToList();
            var chosenAudio = FindPreferredAudio(playableAudios, preferredAudio);
            // The chosen track's group wins over the variant's own AUDIO group. Example: the
            // variant says AUDIO="aac-lo" and the preferred track sits in "aac-hi", so the written
            // variant points at "aac-hi" and the player can actually select that track.
            string? variantAudioGroup = ResolveVariantAudioGroup(chosenAudio?.GroupId ?? variant.AudioGroupId, playableAudios);

            string syntheticMaster = BuildSyntheticMaster(variant, playableAudios, variantAudioGroup, chosenAudio);
            string tempPath;
            try
            {
                // The "N" format gives 32 hex digits with no hyphens, so each call writes a new
                // uniquely named file.
                tempPath = Path.Combine(Path.GetTempPath(), $"mbpro_hls_{Guid.NewGuid():N}.m3u8");
                // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with
                // the #EXTM3U header.
                await File.WriteAllTextAsync(tempPath, syntheticMaster, new UTF8Encoding(false)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new ResolvedPlayback { PlayUrl = masterUrl, IsSynthesized = false, Description = $"Write synthetic master failed, fallback. Reason={ex.Message}" };
            }

            string variantInfo = variant.ResolutionHeight > 0
                ? $"{variant.ResolutionWidth}x{variant.ResolutionHeight}"
                : "unknown";
            string availableLangs = playableAudios.Count > 0
                ? playableAudios.Count + " tracks: " + string.Join(" / ", playableAudios.Select(a => a.Name ?? a.Language ?? a.GroupId ?? "audio"))
                : "none";
            // PlayUrl is now a local file path; the variant and audio URIs inside the file are
            // absolute.
            return new ResolvedPlayback
            {
                PlayUrl = tempPath,
                TempMasterPath = tempPath,
                IsSynthesized = true,
                SourceMasterUrl = masterUrl,
                MasterAudios = ToMasterAudioTracks(playableAudios),
                Description = $"Synthesized master at {tempPath}. Variant={variantInfo} BW={variant.Bandwidth} Codecs={variant.Codecs ?? "?"} VariantAudioGroup={variantAudioGroup ?? "none"} Audio=[{availableLangs}]"
            };
        }

        /// <summary>
        /// Parse the master playlist's audio renditions without building a synthetic local master.
        /// </summary>
        public static async Task<IReadOnlyList<MasterAudioTrack>> ParseMasterAudiosAsync(string masterUrl)
        {
            // Every failure, including a fetch error, yields an empty list, the same result as a
            // master with no separate audio renditions.
            try
            {
                string text = await FetchTextAsync(masterUrl).ConfigureAwait(false);
                if (!text.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
                    return Array.Empty<MasterAudioTrack>();
                ParseMaster(text, masterUrl, out _, out var audios);
                return ToMasterAudioTracks(audios.Where(a => !string.IsNullOrEmpty(a.Uri)));
            }
            catch
            {
                return Array.Empty<MasterAudioTrack>();
            }
        }

        /// <summary>
        /// Playlist URL of the audio rendition matching <paramref name="preferredAudio"/>,
        /// or null if the master does not list that rendition.
        /// </summary>
        public static string? FindMasterAudioUri(
            IReadOnlyList<MasterAudioTrack> audios,
            PreferredAudioSpec preferredAudio)
        {
            if (audios == null || audios.Count == 0 || preferredAudio == null)
                return null;
            // Tests are made in list order and the first matching rendition wins.
            var hit = audios.FirstOrDefault(a => MatchesPreferredAudio(a.Uri, a.Name, preferredAudio));
            return hit?.Uri;
        }

        /// <summary>
        /// Public copy of a parsed audio rendition; a missing URI becomes an empty string.
        /// </summary>
        public sealed class MasterAudioTrack
        {
            public string Uri { get; init; } = string.Empty;
            public string? Name { get; init; }
            public string? GroupId { get; init; }
            public string? Language { get; init; }
            public string? Channels { get; init; }
        }

        private static IReadOnlyList<MasterAudioTrack> ToMasterAudioTracks(IEnumerable<MediaInfo> audios) =>
            audios.Select(a => new MasterAudioTrack
            {
                Uri = a.Uri ?? string.Empty,
                Name = a.Name,
                GroupId = a.GroupId,
                Language = a.Language,
                Channels = a.Channels
            }).ToList();

        /// <summary>
        /// Audio rendition group for the active video variant (unknown or empty group → first non-empty group).
        /// </summary>
        private static string? ResolveVariantAudioGroup(string? wantedGroupId, List<MediaInfo> audios)
        {
            // Null here means the written variant gets no AUDIO attribute.
            if (audios.Count == 0)
                return null;
            // The group ID comparison is ordinal and case-sensitive, unlike the tag and attribute
            // matching in ParseMaster.
            if (!string.IsNullOrEmpty(wantedGroupId) &&
                audios.Any(a => string.Equals(a.GroupId, wantedGroupId, StringComparison.Ordinal)))
                return wantedGroupId;
            // Falls back to the first rendition that has a group; null when no rendition has one.
            return audios.Select(a => a.GroupId).FirstOrDefault(g => !string.IsNullOrEmpty(g));
        }

        public static void TryDeleteTempFile(string? path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Errors are swallowed, so a file that is locked or already gone leaves no trace.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // ----------------------------------------------------------------------------------
        // Internals
        // ----------------------------------------------------------------------------------
        private static async Task<string> FetchTextAsync(string url)
        {
            // A handler and client are built per call and disposed when the method returns;
            // redirects are followed and the whole request is limited to 15 seconds.
            using var handler = new HttpClientHandler { AllowAutoRedirect = true };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(ObroLio.App.GlobalVariable.UserAgent);
            client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.apple.mpegurl, application/x-mpegURL, */*");
            using var response = await client.GetAsync(url).ConfigureAwait(false);
            // Throws on any non-success status; both public callers catch this.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Parse EXT-X-STREAM-INF and EXT-X-MEDIA:TYPE=AUDIO from a master playlist.
        /// </summary>
        internal static void ParseMaster(string text, string baseUrl, out List<StreamInf> variants, out List<MediaInfo> audios)
        {
            variants = new List<StreamInf>();
            audios = new List<MediaInfo>();

            // Splitting on '\n' alone still handles CRLF files, because Trim below removes the
            // trailing '\r'.
            var lines = text.Split('\n');
            StreamInf? current = null;
            foreach (var raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;

                // EXT-X-MEDIA tags of other types, such as subtitles, are parsed and then skipped.
                if (line.StartsWith("#EXT-X-MEDIA:", StringComparison.OrdinalIgnoreCase))
                {
                    var attrs = ParseAttributes(line.Substring("#EXT-X-MEDIA:".Length));
                    var type = Attr(attrs, "TYPE") ?? string.Empty;
                    if (!string.Equals(type, "AUDIO", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // URI is resolved against the master URL; a rendition without a URI gets a
                    // null Uri.
                    audios.Add(new MediaInfo
                    {
                        Type = type,
                        GroupId = Attr(attrs, "GROUP-ID"),
                        Name = Attr(attrs, "NAME"),
                        Language = Attr(attrs, "LANGUAGE"),
                        Channels = Attr(attrs, "CHANNELS"),
                        Default = string.Equals(Attr(attrs, "DEFAULT"), "YES", StringComparison.OrdinalIgnoreCase),
                        AutoSelect = string.Equals(Attr(attrs, "AUTOSELECT"), "YES", StringComparison.OrdinalIgnoreCase),
                        Uri = ResolveUrl(baseUrl, Attr(attrs, "URI"))
                    });
                }
                else if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase))
                {
                    var attrs = ParseAttributes(line.Substring("#EXT-X-STREAM-INF:".Length));
                    // current holds a pending variant until its URI line arrives; a second
                    // STREAM-INF tag before that line replaces it.
                    current = new StreamInf
                    {
                        Bandwidth = ParseLong(Attr(attrs, "BANDWIDTH"), 0),
                        Codecs = Attr(attrs, "CODECS"),
                        AudioGroupId = Attr(attrs, "AUDIO")
                    };
                    var res = Attr(attrs, "RESOLUTION");
                    if (!string.IsNullOrEmpty(res))
                    {
                        // Only the form "1920x1080" is accepted; anything else leaves width and
                        // height at 0, which PickVariant treats as unknown resolution.
                        var m = Regex.Match(res, @"^(\d+)x(\d+)$", RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            current.ResolutionWidth = int.Parse(m.Groups[1].Value);
                            current.ResolutionHeight = int.Parse(m.Groups[2].Value);
                        }
                    }
                }
                else if (!line.StartsWith("#", StringComparison.Ordinal) && current != null)
                {
                    current.Url = ResolveUrl(baseUrl, line);
                    if (!string.IsNullOrEmpty(current.Url))
                        variants.Add(current);
                    current = null;
                }
            }
        }

        /// <summary>
        /// Prefer variant matching ?quality=1080p style query, else tallest resolution, then largest BANDWIDTH.
        /// </summary>
        internal static StreamInf PickVariant(List<StreamInf> variants, string masterUrl)
        {
            int? targetHeight = TryGetQualityHeight(masterUrl);
            if (targetHeight.HasValue)
            {
                // With a quality hint, an exact height match comes first, the highest bandwidth
                // among equal heights.
                var exact = variants.Where(v => v.ResolutionHeight == targetHeight.Value)
                                    .OrderByDescending(v => v.Bandwidth)
                                    .FirstOrDefault();
                if (exact != null) return exact;

                // Otherwise the nearest known height wins. Example: target 720 with variants of
                // 480 and 1080 gives distances 240 and 360, so 480 is picked.
                var close = variants.Where(v => v.ResolutionHeight > 0)
                                    .OrderBy(v => Math.Abs(v.ResolutionHeight - targetHeight.Value))
                                    .ThenByDescending(v => v.Bandwidth)
                                    .FirstOrDefault();
                if (close != null) return close;
            }

            // Default: tallest resolution first, then bitrate
            return variants.OrderByDescending(v => v.ResolutionHeight)
                           .ThenByDescending(v => v.Bandwidth)
                           .First();
        }

        /// <summary>
        /// Select an audio MEDIA rendition for the given remembered/preferred language.
        /// </summary>
        internal static MediaInfo? FindPreferredAudio(List<MediaInfo> audios, PreferredAudioSpec? preferredAudio)
        {
            if (preferredAudio == null || audios.Count == 0)
                return null;

            var match = audios.FirstOrDefault(a => MatchesPreferredAudio(a.Uri, a.Name, preferredAudio));

            return match;
        }

        /// <summary>
        /// Match a master AUDIO rendition against the user's remembered dub,
        /// by URL, by audio map index in the URL, or by name.
        /// </summary>
        private static bool MatchesPreferredAudio(string? uri, string? name, PreferredAudioSpec preferredAudio)
        {
            // A rendition without a URI never matches, even by name.
            if (string.IsNullOrEmpty(uri))
                return false;

            // URLs count as equal when they match as a whole or when they match once query and
            // fragment are removed (see UriEquals).
            if (!string.IsNullOrWhiteSpace(preferredAudio.Url) && UriEquals(uri, preferredAudio.Url!))
                return true;
            // A substring test: Map 2 matches any URI containing "audio_2", for example
            // ".../audio_2/index.m3u8".
            if (preferredAudio.Map > 0 && uri.Contains($"audio_{preferredAudio.Map}", StringComparison.OrdinalIgnoreCase))
                return true;
            // Names match case-insensitively, and only when both sides are non-blank.
            if (!string.IsNullOrWhiteSpace(preferredAudio.Name) && !string.IsNullOrWhiteSpace(name) &&
                string.Equals(name, preferredAudio.Name, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        private static bool MatchesPreferredAudio(MediaInfo audio, PreferredAudioSpec preferredAudio) =>
            MatchesPreferredAudio(audio.Uri, audio.Name, preferredAudio);

        private static bool UriEquals(string left, string right)
        {
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                return true;
            return string.Equals(
                NormalizeAudioUrlKey(left),
                NormalizeAudioUrlKey(right),
                StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeAudioUrlKey(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return string.Empty;
            // Split always returns at least one element, so index 0 is always present and holds
            // the text before the first '?' or '#'.
            var path = url.Split('?', '#')[0];
            return path;
        }

        private static string BuildSyntheticMaster(StreamInf variant, List<MediaInfo> audios, string? variantAudioGroup, MediaInfo? preferredAudio)
        {
            var sb = new StringBuilder();
            sb.Append("#EXTM3U\n");
            sb.Append("#EXT-X-VERSION:7\n");
            sb.Append("#EXT-X-INDEPENDENT-SEGMENTS\n");

            // Records which groups already have DEFAULT=YES, so each written group gets at most
            // one default.
            var defaultApplied = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var a in audios)
            {
                if (string.IsNullOrEmpty(a.Uri)) continue;

                // Renditions without a group are all written into the group "aud".
                string group = string.IsNullOrEmpty(a.GroupId) ? "aud" : a.GroupId!;
                // With a preferred track, only that exact object, compared by reference, is the
                // default; without one, the master's own DEFAULT flag is kept.
                bool isDefault = preferredAudio != null
                    ? ReferenceEquals(a, preferredAudio)
                    : a.Default;

                if (isDefault)
                {
                    if (defaultApplied.TryGetValue(group, out var applied) && applied)
                        isDefault = false;
                    else
                        defaultApplied[group] = true;
                }

                // Both branches give the same result: a default rendition is always written with
                // AUTOSELECT=YES as well.
                bool autoSelect = preferredAudio != null
                    ? isDefault || a.AutoSelect
                    : a.AutoSelect || isDefault;

                sb.Append("#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"").Append(EscapeAttr(group)).Append('"');
                sb.Append(",NAME=\"").Append(EscapeAttr(a.Name ?? a.Language ?? "audio")).Append('"');
                if (!string.IsNullOrEmpty(a.Language))
                    sb.Append(",LANGUAGE=\"").Append(EscapeAttr(a.Language!)).Append('"');
                if (!string.IsNullOrEmpty(a.Channels))
                    sb.Append(",CHANNELS=\"").Append(EscapeAttr(a.Channels!)).Append('"');
                sb.Append(",DEFAULT=").Append(isDefault ? "YES" : "NO");
                sb.Append(",AUTOSELECT=").Append(autoSelect ? "YES" : "NO");
                sb.Append(",URI=\"").Append(a.Uri).Append("\"\n");
            }

            // BANDWIDTH is always written; 5000000 stands in when the master gave none, a zero or
            // a value that did not parse.
            sb.Append("#EXT-X-STREAM-INF:BANDWIDTH=").Append(variant.Bandwidth > 0 ? variant.Bandwidth : 5000000);
            if (!string.IsNullOrEmpty(variant.Codecs))
                sb.Append(",CODECS=\"").Append(EscapeAttr(variant.Codecs!)).Append('"');
            if (variant.ResolutionWidth > 0 && variant.ResolutionHeight > 0)
                sb.Append(",RESOLUTION=").Append(variant.ResolutionWidth).Append('x').Append(variant.ResolutionHeight);
            // This ties the single variant to the audio group chosen in ResolveAsync.
            if (!string.IsNullOrEmpty(variantAudioGroup))
                sb.Append(",AUDIO=\"").Append(EscapeAttr(variantAudioGroup!)).Append('"');
            sb.Append('\n');
            // The variant URL was resolved against the master URL during parsing, which matters
            // because relative URIs in a temp file would resolve against the temp folder.
            sb.Append(variant.Url).Append('\n');

            return sb.ToString();
        }

        private static int? TryGetQualityHeight(string url)
        {
            try
            {
                // A relative or malformed URL throws here; the catch below turns that into null.
                var uri = new Uri(url);
                var query = uri.Query;
                if (string.IsNullOrEmpty(query)) return null;
                // Accepts "quality=1080p" or "quality=720"; a number too large for int fails
                // TryParse and gives null.
                var m = Regex.Match(query, @"[?&]quality=(\d+)p?", RegexOptions.IgnoreCase);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int h))
                    return h;
            }
            catch { }
            return null;
        }

        private static string? ResolveUrl(string baseUrl, string? rel)
        {
            if (string.IsNullOrEmpty(rel)) return null;
            if (rel.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                rel.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return rel;
            }
            try
            {
                var baseUri = new Uri(baseUrl);
                return new Uri(baseUri, rel).ToString();
            }
            catch { return rel; }
        }

        /// <summary>
        /// Missing or malformed text yields the fallback instead of an exception.
        /// </summary>
        private static long ParseLong(string? s, long fallback) =>
            long.TryParse(s, out var v) ? v : fallback;

        private static string? Attr(Dictionary<string, string> attrs, string key) =>
            attrs.TryGetValue(key, out var v) ? v : null;

        private static string EscapeAttr(string s) =>
            s.Replace("\"", ""); // strip quotes so attribute values stay well-formed

        /// <summary>
        /// Parse an M3U attribute list. Values may be quoted and contain commas.
        /// </summary>
        internal static Dictionary<string, string> ParseAttributes(string input)
        {
            // Keys are case-insensitive, and a repeated key keeps its last value.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int i = 0;
            int n = input.Length;
            while (i < n)
            {
                while (i < n && (input[i] == ',' || char.IsWhiteSpace(input[i]))) i++;
                if (i >= n) break;
                int keyStart = i;
                while (i < n && input[i] != '=') i++;
                // A trailing key without '=' ends parsing and is dropped.
                if (i >= n) break;
                string key = input.Substring(keyStart, i - keyStart).Trim();
                i++; // skip '='

                string value;
                // Quoted values may contain commas: NAME="English, 5.1",DEFAULT=YES gives NAME =
                // "English, 5.1". An unclosed quote takes the rest of the line.
                if (i < n && input[i] == '"')
                {
                    i++;
                    int valStart = i;
                    while (i < n && input[i] != '"') i++;
                    value = input.Substring(valStart, i - valStart);
                    if (i < n) i++; // skip closing quote
                }
                else
                {
                    int valStart = i;
                    while (i < n && input[i] != ',') i++;
                    value = input.Substring(valStart, i - valStart).Trim();
                }
                dict[key] = value;
            }
            return dict;
        }

        /// <summary>
        /// Mutable fields, because ParseMaster fills a variant first from its tag and then from the
        /// URI line that follows it.
        /// </summary>
        internal sealed class StreamInf
        {
            public long Bandwidth;
            public string? Codecs;
            public int ResolutionWidth;
            public int ResolutionHeight;
            public string? AudioGroupId;
            public string? Url;
        }

        /// <summary>
        /// One EXT-X-MEDIA AUDIO rendition as parsed; Default and AutoSelect are true only for the
        /// literal YES, in any case.
        /// </summary>
        internal sealed class MediaInfo
        {
            public string? Type;
            public string? GroupId;
            public string? Name;
            public string? Language;
            public string? Channels;
            public bool Default;
            public bool AutoSelect;
            public string? Uri;
        }
    }
}
