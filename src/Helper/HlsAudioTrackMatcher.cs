/*
 * Reconciles a video's audio-track descriptions with the per-track entries of an HLS quality list.
 * Lookups try up to three matchers in turn: a name or quality suffix against the description, then
 * the numeric map id, then a language, format and channel signature. The first non-null hit wins.
 * ApplyHlsMetadata runs this for a whole track list and copies the winner's codec data back onto
 * each track. Small normalizers reduce free-text formats, channel layouts, languages, bitrates and
 * sample rates to comparable tokens. The class holds no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// 将音轨信息 AudioInfoModel 与 HLS m3u8 per-track 条目匹配。
    /// qualitylist 的 hls_audio_list 给出每条音轨的独立 m3u8 URL。
    /// </summary>
    internal static class HlsAudioTrackMatcher
    {
        public static List<QualityItemModel> GetM3u8AudioList(QualityLstModel qualityLst)
        {
            // Returns an empty list rather than null when the quality list is missing, not HLS, or
            // has no audio entries, so callers can test Count alone.
            if (qualityLst?.IsHls != true || qualityLst.hls_audio_list == null || qualityLst.hls_audio_list.Count == 0)
                return new List<QualityItemModel>();
            // Entries without a playlist URL are dropped. ToList yields a new list, so
            // ApplyHlsMetadata can remove matched items from it without changing hls_audio_list.
            return qualityLst.hls_audio_list.Where(x => !string.IsNullOrWhiteSpace(x.m3u8_url)).ToList();
        }

        /// <summary>
        /// 保留首个音轨条目，过滤后续重复项。
        /// </summary>
        public static List<AudioInfoModel> DeduplicateAudioTracks(List<AudioInfoModel> audioTracks)
        {
            if (audioTracks == null || audioTracks.Count == 0)
                return new List<AudioInfoModel>();

            var deduped = new List<AudioInfoModel>();
            foreach (var track in audioTracks)
            {
                // Each track is checked against every kept track, so input order decides which
                // copy survives, and the cost grows with the square of the count.
                if (!deduped.Any(existing => IsDuplicateTrack(track, existing)))
                    deduped.Add(track);
            }

            return deduped;
        }

        /// <summary>
        /// 使用 description 与 m3u8 item 的 name/quality 匹配，多个候选时按 format 与码率筛选。
        /// description 如 "AAC 2.0 (mp4a.40.2)" 对应 m3u8 item 的 name。
        /// </summary>
        public static QualityItemModel MatchAudioWithM3u8Item(AudioInfoModel audioItem, List<QualityItemModel> m3u8AudioList)
        {
            if (audioItem == null || m3u8AudioList.Count == 0)
                return null;

            var candidates = m3u8AudioList.Where(m3u8 => IsSameAudio(audioItem, m3u8)).ToList();
            if (candidates.Count == 0)
                return null;
            // A single candidate wins outright. With several, codec hints in the description
            // decide first, and the track's own format decides after that.
            if (candidates.Count == 1)
                return candidates[0];

            if (!string.IsNullOrWhiteSpace(audioItem.description))
            {
                var desc = audioItem.description;
                // AAC is tried first, so a description mentioning both aac and eac3 resolves to an
                // aac entry when one exists. Both ec3 and eac3 are tested because neither string
                // contains the other.
                if (desc.Contains("aac", StringComparison.OrdinalIgnoreCase))
                {
                    var match = SelectByFormatAndName(candidates, desc, "aac");
                    if (match != null)
                        return match;
                }
                if (desc.Contains("ec3", StringComparison.OrdinalIgnoreCase)
                    || desc.Contains("eac3", StringComparison.OrdinalIgnoreCase))
                {
                    var match = SelectByFormatAndName(candidates, desc, "eac3");
                    if (match != null)
                        return match;
                }
            }

            if (!string.IsNullOrWhiteSpace(audioItem.format))
            {
                // Every entry here already has the requested format, so SelectByFormatAndName
                // cannot come back empty; it returns the name match or the highest bitrate.
                var formatMatches = candidates
                    .Where(x => string.Equals(x.format, audioItem.format, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (formatMatches.Count > 0)
                    return SelectByFormatAndName(formatMatches, audioItem.description ?? string.Empty, audioItem.format);
            }

            // Ambiguous candidates with no format to split them give null, letting callers fall
            // through to map id and structural matching.
            return null;
        }

        /// <summary>
        /// 使用音轨的 map id 匹配 m3u8 条目。
        /// </summary>
        public static QualityItemModel MatchByMapId(AudioInfoModel audioItem, List<QualityItemModel> m3u8AudioList)
        {
            if (audioItem == null || m3u8AudioList.Count == 0)
                return null;

            // The map text must parse to a positive integer, so "0", "-1", blank or non-numeric
            // maps never match. For map "3", the first entry whose int map is 3 is returned.
            if (!int.TryParse(audioItem.map, out var mapId) || mapId <= 0)
                return null;

            return m3u8AudioList.FirstOrDefault(x => x.map == mapId);
        }

        /// <summary>
        /// 用结构化字段（lang/format/channel）筛选，多个候选时再用 description 进一步筛选。
        /// </summary>
        public static QualityItemModel MatchByStructuralSignature(AudioInfoModel audioItem, List<QualityItemModel> m3u8AudioList)
        {
            if (audioItem == null || m3u8AudioList.Count == 0)
                return null;

            // Format and channel are reduced to tokens such as eac3 or 5.1, falling back to the
            // description when the fields are empty or unrecognized. An empty token means unknown.
            var trackFormat = NormalizeFormat(audioItem.format, audioItem.description);
            var trackChannel = NormalizeChannel(audioItem.channel, audioItem.description);

            var matches = m3u8AudioList.Where(m3u8 =>
            {
                // Each test rejects only on a known conflict. A blank language, or a format or
                // channel that normalizes to empty on either side, lets the entry through.
                if (!LangCompatible(audioItem.lang, m3u8.lang))
                    return false;
                // This format fallback uses name when desc is blank, while the channel fallback
                // below uses name only when desc is null.
                var itemFormat = NormalizeFormat(m3u8.format, string.IsNullOrWhiteSpace(m3u8.desc) ? m3u8.name : m3u8.desc);
                if (!string.IsNullOrWhiteSpace(trackFormat) && !string.IsNullOrWhiteSpace(itemFormat)
                    && !string.Equals(trackFormat, itemFormat, StringComparison.OrdinalIgnoreCase))
                    return false;
                var itemChannel = NormalizeChannel(m3u8.channel_layout, m3u8.desc ?? m3u8.name, m3u8.channels);
                if (!string.IsNullOrWhiteSpace(trackChannel) && !string.IsNullOrWhiteSpace(itemChannel)
                    && !string.Equals(trackChannel, itemChannel, StringComparison.OrdinalIgnoreCase))
                    return false;
                return true;
            }).ToList();

            if (matches.Count == 1)
                return matches[0];

            // Several survivors are narrowed to the first one whose name ends the description. If
            // none does, the result is null, just as it is when nothing survives.
            if (matches.Count > 1 && !string.IsNullOrWhiteSpace(audioItem.description))
            {
                var exact = matches.FirstOrDefault(m3u8 =>
                    !string.IsNullOrWhiteSpace(m3u8.name)
                    && audioItem.description.EndsWith(m3u8.name, StringComparison.OrdinalIgnoreCase));
                if (exact != null)
                    return exact;
            }

            return null;
        }

        /// <summary>
        /// 将匹配到的 m3u8 item 的编码参数写回 AudioInfoModel，并装配 HLS 码率/采样率。
        /// </summary>
        public static void EnhanceAudioInfoWithM3u8(AudioInfoModel audioItem, QualityItemModel m3u8Item)
        {
            if (audioItem == null || m3u8Item == null)
                return;

            // Each field is overwritten only when the entry supplies a value, so blank entry data
            // never erases what the track already has.
            if (!string.IsNullOrWhiteSpace(m3u8Item.format))
                audioItem.format = m3u8Item.format;
            if (!string.IsNullOrWhiteSpace(m3u8Item.lang))
                audioItem.lang = m3u8Item.lang;
            // A named layout wins. Without one, a count of exactly 2 gives stereo, and any other
            // count leaves the channel unchanged.
            if (!string.IsNullOrWhiteSpace(m3u8Item.channel_layout))
                audioItem.channel = m3u8Item.channel_layout;
            else if (m3u8Item.channels == 2)
                audioItem.channel = "stereo";
            if (!string.IsNullOrWhiteSpace(m3u8Item.bitrate))
                audioItem.bitrate = FormatBitrate(m3u8Item.bitrate);
            if (!string.IsNullOrWhiteSpace(m3u8Item.sample_rate))
                audioItem.frequency = FormatSampleRate(m3u8Item.sample_rate);
            if (m3u8Item.add_time > 0)
                audioItem.add_time = m3u8Item.add_time;
            if (m3u8Item.map > 0)
                audioItem.map = $"{m3u8Item.map}";
            // Unlike the fields above, IsOrg is always reset, and it is true only when org is 1.
            audioItem.IsOrg = m3u8Item.org == 1;

            // This runs after format and channel were copied, so the track-side checks already see
            // the entry's values. Only multichannel or surround tracks receive the URL; a stereo
            // AAC match leaves HlsM3u8Url as it was.
            if (!string.IsNullOrWhiteSpace(m3u8Item.m3u8_url)
                && (IsMultichannelQualityItem(m3u8Item) || IsSurroundFormat(m3u8Item.format, (m3u8Item.desc ?? m3u8Item.name))
                    || IsMultichannelAudioItem(audioItem) || IsSurroundFormat(audioItem.format, audioItem.description)))
            {
                audioItem.HlsM3u8Url = m3u8Item.m3u8_url;
            }
        }

        public static QualityItemModel ResolveM3u8Item(AudioInfoModel audioItem, QualityLstModel qualityLst)
        {
            if (audioItem == null)
                return null;

            var m3u8AudioList = GetM3u8AudioList(qualityLst);
            if (m3u8AudioList.Count == 0)
                return null;

            // The matchers are tried from most to least specific, and each returns null rather
            // than picking among ambiguous entries.
            return MatchAudioWithM3u8Item(audioItem, m3u8AudioList)
                   ?? MatchByMapId(audioItem, m3u8AudioList)
                   ?? MatchByStructuralSignature(audioItem, m3u8AudioList);
        }

        public static bool TrySelectMatchingTrack(List<AudioInfoModel> audioList, AudioInfoModel target)
        {
            if (audioList.Count == 0 || target == null)
                return false;

            AudioInfoModel matched = null;
            // The tiers run from strongest to weakest key: numeric stream id from url, then map
            // text, then the full lang, format, channel and description signature, then
            // description alone.
            if (TryGetStreamTrackId(target.url, out var targetStreamId))
                matched = audioList.FirstOrDefault(x => TryGetStreamTrackId(x.url, out var id) && id == targetStreamId);

            if (matched == null && !string.IsNullOrWhiteSpace(target.map))
                matched = audioList.FirstOrDefault(x => string.Equals(x.map, target.map, StringComparison.OrdinalIgnoreCase));

            if (matched == null)
            {
                matched = audioList.FirstOrDefault(x =>
                    LangEquals(x.lang, target.lang)
                    && StringEquals(x.format, target.format)
                    && StringEquals(x.channel, target.channel)
                    && StringEquals(x.description, target.description));
            }

            if (matched == null && !string.IsNullOrWhiteSpace(target.description))
            {
                matched = audioList.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.description)
                    && x.description.Equals(target.description, StringComparison.OrdinalIgnoreCase));
            }

            if (matched == null)
                return false;

            // Selection is exclusive and by reference, so an item with equal fields that is a
            // different object is not flagged. When nothing matches, the existing flags are left
            // untouched.
            foreach (var item in audioList)
                item.IsSelected = ReferenceEquals(item, matched);

            return true;
        }

        private static bool TryGetStreamTrackId(object url, out int id)
        {
            id = 0;
            // Boxed int, long and double values are truncated into id and always report success;
            // for example, 3.7 gives 3. Anything else succeeds only if its text parses as an int,
            // so a web address skips the stream-id tier.
            return url switch
            {
                int i => (id = i) >= 0 || true,
                long l => (id = (int)l) != int.MinValue || true,
                double d => (id = (int)d) != int.MinValue || true,
                _ => url != null && int.TryParse($"{url}", out id)
            };
        }

        /// <summary>
        /// 为 AudioInfoModel 解析对应的 m3u8 子播放列表 URL。
        /// </summary>
        public static string ResolveM3u8Url(AudioInfoModel audioItem, QualityLstModel qualityLst)
        {
            if (audioItem == null)
                return null;

            // A URL already stored by EnhanceAudioInfoWithM3u8 is returned without rematching.
            // Otherwise the same three matchers as ResolveM3u8Item run in the same order.
            if (!string.IsNullOrWhiteSpace(audioItem.HlsM3u8Url))
                return audioItem.HlsM3u8Url;

            var m3u8AudioList = GetM3u8AudioList(qualityLst);
            if (m3u8AudioList.Count == 0)
                return null;

            var matched = MatchAudioWithM3u8Item(audioItem, m3u8AudioList);
            // Skipping map matching on a blank map does not change the outcome, since MatchByMapId
            // returns null for it anyway.
            if (matched == null && !string.IsNullOrWhiteSpace(audioItem.map))
                matched = MatchByMapId(audioItem, m3u8AudioList);
            if (matched == null)
                matched = MatchByStructuralSignature(audioItem, m3u8AudioList);

            return matched?.m3u8_url;
        }

        /// <summary>
        /// 多声道或环绕声格式的音轨，HLS 播放应优先使用 hls_audio_list 中对应 m3u8_url。
        /// </summary>
        public static bool ShouldPreferExternalHlsAudio(AudioInfoModel audioItem)
        {
            if (audioItem == null)
                return false;
            // Decided from the track's own fields only; no HLS entry is consulted.
            return IsMultichannelAudioItem(audioItem) || IsSurroundFormat(audioItem.format, audioItem.description);
        }

        public static string ExtractMapFromDescription(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
                return null;
            // Takes the digits after the first case-insensitive "audio_", so "Audio_12 eng" gives
            // "12". Descriptions without that marker give null.
            var match = Regex.Match(description, @"audio_(\d+)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        public static void ApplyHlsMetadata(List<AudioInfoModel> audioTracks, QualityLstModel qualityLst)
        {
            var m3u8AudioList = GetM3u8AudioList(qualityLst);
            if (m3u8AudioList.Count == 0)
                return;

            foreach (var audioItem in audioTracks)
            {
                var matched = MatchAudioWithM3u8Item(audioItem, m3u8AudioList);
                if (matched == null)
                    matched = MatchByMapId(audioItem, m3u8AudioList);
                if (matched == null)
                    matched = MatchByStructuralSignature(audioItem, m3u8AudioList);

                if (matched != null)
                {
                    EnhanceAudioInfoWithM3u8(audioItem, matched);
                    // Removing the claimed entry stops a later track from matching it, so earlier
                    // tracks win. Once the list is empty, the matchers return null for the
                    // remaining tracks.
                    m3u8AudioList.Remove(matched);
                }
            }
        }

        private static bool IsMultichannelQualityItem(QualityItemModel m3u8Item)
        {
            // A channel count above 2 decides at once. Otherwise the layout, or the desc or name
            // text, must name a multichannel layout.
            if (m3u8Item.channels > 2)
                return true;
            var channel = NormalizeChannel(m3u8Item.channel_layout, m3u8Item.desc ?? m3u8Item.name, m3u8Item.channels);
            return channel is "5.1" or "5.0" or "6.1" or "7.1" or "4.0" or "3.0" or "quad";
        }

        private static bool IsMultichannelAudioItem(AudioInfoModel audioItem)
        {
            var channel = NormalizeChannel(audioItem.channel, audioItem.description);
            return channel is "5.1" or "5.0" or "6.1" or "7.1" or "4.0" or "3.0" or "quad";
        }

        private static bool IsSurroundFormat(string format, string fallback)
        {
            var normalized = NormalizeFormat(format, fallback);
            // An aac, flac, opus or mp3 token, or an empty one, counts as not surround.
            return normalized is "eac3" or "ac3" or "dts" or "atmos" or "truehd";
        }

        /// <summary>
        /// 判断同音轨：两者都有 codec 时比较 codec+lang+description，
        /// 两者都无 codec 时比较 format+lang+description+channel。
        /// </summary>
        private static bool IsDuplicateTrack(AudioInfoModel track, AudioInfoModel existing)
        {
            if (track.codec != null && existing.codec != null)
                return track.codec == existing.codec && LangEquals(track.lang, existing.lang) && StringEquals(track.description, existing.description);

            if (track.codec == null && existing.codec == null)
                return StringEquals(track.format, existing.format)
                    && LangEquals(track.lang, existing.lang)
                    && StringEquals(track.description, existing.description)
                    && StringEquals(track.channel, existing.channel);

            // A track with a codec and one without never count as duplicates, so both are kept.
            return false;
        }

        private static bool IsSameAudio(AudioInfoModel audioItem, QualityItemModel m3u8)
        {
            // Both strings are lowercased and trimmed, so "AAC Stereo " and "aac stereo" compare
            // equal.
            if (!string.IsNullOrWhiteSpace(audioItem.description) && !string.IsNullOrWhiteSpace(m3u8.name))
            {
                var desc = audioItem.description.ToLowerInvariant().Trim();
                var name = m3u8.name.ToLowerInvariant().Trim();
                if (desc.EndsWith(name, StringComparison.OrdinalIgnoreCase))
                    return true;
                // Otherwise the last occurrence of name must start right after an underscore or
                // space. For example, "audio_aac stereo x" matches "aac stereo", but "aac stereo
                // x" does not match "ac stereo".
                if (name.Length > 0 && desc.Contains(name))
                {
                    var lastIdx = desc.LastIndexOf(name, StringComparison.Ordinal);
                    if (lastIdx >= 0 && (lastIdx + name.Length == desc.Length || (lastIdx > 0 && (desc[lastIdx - 1] == '_' || desc[lastIdx - 1] == ' '))))
                        return true;
                }
            }
            if (!string.IsNullOrWhiteSpace(audioItem.description) && !string.IsNullOrWhiteSpace(m3u8.quality))
            {
                // Parentheses are stripped before the suffix test, so "AAC 2.0 (mp4a.40.2)"
                // becomes "aac 2.0 mp4a.40.2" and matches a quality of "mp4a.40.2".
                var desc = Regex.Replace(audioItem.description, @"[()]", string.Empty).ToLowerInvariant().Trim();
                var quality = m3u8.quality.ToLowerInvariant().Trim();
                if (desc.EndsWith(quality, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static QualityItemModel SelectByFormatAndName(List<QualityItemModel> candidates, string desc, string format)
        {
            if (candidates.Count == 0)
                return null;

            // No entry of the requested format gives null, which lets MatchAudioWithM3u8Item move
            // on to its next check.
            var formatMatches = candidates
                .Where(x => string.Equals(x.format, format, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (formatMatches.Count == 0)
                return null;

            var nameMatches = formatMatches
                .Where(x => !string.IsNullOrWhiteSpace(x.name) && desc.EndsWith(x.name, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (nameMatches.Count == 1)
                return nameMatches[0];

            // Ties keep list order because OrderByDescending is stable. For example, two aac
            // entries with no name match and bitrates "128" and "256 kb/s" pick the 256 one.
            return (nameMatches.Count > 0 ? nameMatches : formatMatches)
                .OrderByDescending(ParseBitrateValue)
                .FirstOrDefault();
        }

        private static int ParseBitrateValue(QualityItemModel item)
        {
            if (string.IsNullOrWhiteSpace(item.bitrate))
                return 0;
            // Only the first number counts, and it must be an integer. "192 kbps" ranks 192, while
            // "192.5" fails int parsing and ranks 0, like a blank bitrate.
            var match = Regex.Match(item.bitrate, @"(\d+(?:\.\d+)?)");
            return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : 0;
        }

        private static string FormatBitrate(string bitrate)
        {
            var lower = bitrate.ToLowerInvariant();
            // Text that already carries a unit only loses its spaces, so "128 kb/s" becomes
            // "128kb/s".
            if (lower.Contains("kb/s") || lower.Contains("mb/s") || lower.Contains("kbps") || lower.Contains("mbps"))
                return bitrate.Replace(" ", string.Empty);

            // Bare integers are read as kilobits per second: 128 gives "128.0KB/s", and 1536 gives
            // 1536/1024 = "1.5MB/s".
            if (int.TryParse(bitrate, out var kbps) && kbps > 0)
            {
                return kbps < 1024
                    ? string.Format(CultureInfo.InvariantCulture, "{0:F1}KB/s", kbps)
                    : string.Format(CultureInfo.InvariantCulture, "{0:F1}MB/s", kbps / 1024.0);
            }

            // Mixed text uses its first integer the same way. A decimal or non-numeric value falls
            // through to the space-stripped original.
            var numeric = Regex.Match(bitrate, @"(\d+(?:\.\d+)?)");
            if (numeric.Success && int.TryParse(numeric.Groups[1].Value, out var parsedKbps) && parsedKbps > 0)
            {
                return parsedKbps < 1024
                    ? string.Format(CultureInfo.InvariantCulture, "{0:F1}KB/s", parsedKbps)
                    : string.Format(CultureInfo.InvariantCulture, "{0:F1}MB/s", parsedKbps / 1024.0);
            }

            return bitrate.Replace(" ", string.Empty);
        }

        private static string FormatSampleRate(string sampleRate)
        {
            // Unit suffixes are removed case-insensitively, so "48 kHz" becomes "48", which is
            // below 1000 and is returned as is.
            var normalized = sampleRate.Replace("KHz", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("kHz", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("Hz", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();

            if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var hz))
            {
                // Values of 1000 or more are taken as hertz and divided, so "44100" gives 44.1 and
                // "48000" gives 48; either input form ends in kilohertz.
                return hz >= 1000 ? $"{hz / 1000.0}" : normalized;
            }

            // If the stripped text still isn't a number, the first number in the original string
            // is used with the same rule.
            var numeric = Regex.Match(sampleRate, @"(\d+(?:\.\d+)?)");
            if (numeric.Success && double.TryParse(numeric.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedHz))
            {
                return parsedHz >= 1000 ? $"{parsedHz / 1000.0}" : numeric.Groups[1].Value;
            }

            return normalized;
        }

        private static string NormalizeFormat(string format, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(format))
            {
                // eac3 and ec3 are tested before ac3 because "eac3" contains "ac3"; testing ac3
                // first would label E-AC-3 as AC-3.
                var lower = format.Trim().ToLowerInvariant();
                if (lower.Contains("eac3") || lower.Contains("ec3"))
                    return "eac3";
                if (lower.Contains("aac"))
                    return "aac";
                if (lower.Contains("ac3"))
                    return "ac3";
                if (lower.Contains("dts"))
                    return "dts";
                // Of this list, only flac, opus, mp3 and atmos can still reach here. An
                // unrecognized format such as "pcm" falls through to the fallback text.
                if (lower is "eac3" or "flac" or "opus" or "aac" or "ac3" or "dts" or "mp3" or "atmos")
                    return lower;
            }

            // The fallback detects only eac3, aac, ac3 and dts, with the same precedence. An empty
            // result makes MatchByStructuralSignature skip its format test.
            var source = fallback ?? string.Empty;
            if (source.Contains("eac3", StringComparison.OrdinalIgnoreCase) || source.Contains("ec3", StringComparison.OrdinalIgnoreCase))
                return "eac3";
            if (source.Contains("aac", StringComparison.OrdinalIgnoreCase))
                return "aac";
            if (source.Contains("ac3", StringComparison.OrdinalIgnoreCase))
                return "ac3";
            if (source.Contains("dts", StringComparison.OrdinalIgnoreCase))
                return "dts";
            return string.Empty;
        }

        private static string NormalizeChannel(string channel, string fallback, int channels = 0)
        {
            // The field and fallback are searched as one string, larger layouts first, so channel
            // "stereo" with description "AAC 5.1" yields "5.1".
            var source = $"{channel} {fallback}";
            if (source.Contains("7.1", StringComparison.OrdinalIgnoreCase))
                return "7.1";
            if (source.Contains("6.1", StringComparison.OrdinalIgnoreCase))
                return "6.1";
            if (source.Contains("5.1", StringComparison.OrdinalIgnoreCase))
                return "5.1";
            if (source.Contains("5.0", StringComparison.OrdinalIgnoreCase))
                return "5.0";
            if (source.Contains("4.0", StringComparison.OrdinalIgnoreCase))
                return "4.0";
            if (source.Contains("3.0", StringComparison.OrdinalIgnoreCase)
                || source.Contains("3,0", StringComparison.OrdinalIgnoreCase))
                return "3.0";
            if (source.Contains("mono", StringComparison.OrdinalIgnoreCase))
                return "mono";
            if (source.Contains("quad", StringComparison.OrdinalIgnoreCase))
                return "quad";
            // The numeric count is consulted only after every text pattern fails, and only a count
            // of 2 maps to a token.
            if (source.Contains("stereo", StringComparison.OrdinalIgnoreCase) || channels == 2)
                return "stereo";
            return string.Empty;
        }

        /// <summary>
        /// en 与 eng、chi 与 zho 等常见别名视为兼容。
        /// </summary>
        private static bool LangCompatible(string trackLang, string itemLang)
        {
            // Unlike LangEquals, a blank on just one side passes, so entries with an unknown
            // language are never excluded by language.
            if (string.IsNullOrWhiteSpace(trackLang) || string.IsNullOrWhiteSpace(itemLang))
                return true;
            return LangEquals(trackLang, itemLang);
        }

        private static bool LangEquals(string left, string right)
        {
            // Two blanks count as equal but a single blank does not. Comparison ignores case, and
            // the alias groups cover en, eng and english, and zh, chi, zho and cmn.
            if (string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(right))
                return true;
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return false;

            var l1 = left.ToLowerInvariant();
            var r1 = right.ToLowerInvariant();
            if (l1 == r1)
                return true;

            if (l1 is "en" or "eng" or "english" && r1 is "en" or "eng" or "english")
                return true;
            if (l1 is "zh" or "chi" or "zho" or "cmn" && r1 is "zh" or "chi" or "zho" or "cmn")
                return true;

            return false;
        }

        private static bool StringEquals(string left, string right)
        {
            // Null, empty and whitespace are all treated as the same blank value, so null and "  "
            // are equal, but neither equals "aac".
            if (string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(right))
                return true;
            return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
                                                 && left.Equals(right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
