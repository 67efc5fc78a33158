/*
 * Builds and normalizes download quality choices for a file from file_download_v3 responses,
 * keeping an original-quality (ORG) direct file apart from transcoded HLS .m3u8 streams.
 * EnrichDownloadsFromResponse copies hls_quality_list, org_file and quality_list from the raw JSON
 * onto the parsed models. BuildDownloadQualityChoices and MergeOrgChoiceFromDownload then turn
 * those into cloned choices with ORG first, and the URL resolvers pick an HLS or direct URL from
 * the chosen item. The two Refresh methods run this chain again to get fresh URLs for a saved
 * download: resolve the share context, request file_download, enrich, build and merge the choices,
 * then match the earlier selection.
 */
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace ObroLio.Resources.Helper
{
    internal static class HlsDownloadHelper
    {
        /// <summary>
        /// Null and ORG items return false even when a URL contains .m3u8. Otherwise an explicit
        /// m3u8_url is enough, and only then is download_url sniffed.
        /// </summary>
        public static bool IsHlsQualityItem(QualityItemModel? item)
        {
            if (item == null || IsOrgChoice(item))
                return false;

            if (!string.IsNullOrWhiteSpace(item.m3u8_url))
                return true;

            return IsHlsStreamUrl(item.download_url);
        }

        /// <summary>
        /// The check is a case-insensitive substring test anywhere in the URL, so a query string
        /// holding ".m3u8" also counts. A null or whitespace URL gives false.
        /// </summary>
        public static bool IsHlsStreamUrl(string? url)
        {
            return !string.IsNullOrWhiteSpace(url)
                && url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// HLS 分支用于选中画质的 m3u8。原画（ORG）禁止把 download_url 当 .m3u8 用——
        /// 否则会把 ~700MB 的 MP4 当 HLS 下载，导致完成后文件只有几 MB，视频无法播放。
        /// </summary>
        public static string? ResolveM3u8Url(QualityItemModel? item)
        {
            if (item == null)
                return null;

            if (IsOrgChoice(item))
                return null;

            // An explicit m3u8_url takes precedence over download_url.
            if (!string.IsNullOrWhiteSpace(item.m3u8_url))
                return item.m3u8_url;

            // A non-HLS download_url, such as a plain MP4 link, yields null, so callers treat the
            // item as having no HLS stream.
            if (!IsHlsStreamUrl(item.download_url))
                return null;

            return item.download_url;
        }

        /// <summary>
        /// 克隆 quality_list 条目并归一化为实际下载字段，避免 download_url 与 m3u8_url 不一致。
        /// </summary>
        public static QualityItemModel CloneSelectedQuality(QualityItemModel source, string fileName)
        {
            // CloneForDownload already fills download_url from m3u8_url when download_url is
            // blank, so the ORG branch below only has to clear m3u8_url.
            var target = CloneForDownload(source, fileName);

            if (IsOrgChoice(target))
            {
                // Clearing m3u8_url stops IsHlsQualityItem and ResolveItemStreamUrl from steering
                // an ORG item into the HLS path.
                target.m3u8_url = string.Empty;
                return target;
            }

            var m3u8 = ResolveM3u8Url(target);
            if (!string.IsNullOrWhiteSpace(m3u8))
            {
                target.m3u8_url = m3u8;
                // download_url is set only when it is null, so an existing direct link is kept.
                target.download_url ??= m3u8;
            }

            return target;
        }

        public static bool HasHlsDownloadOptions(FileInfoDownloadModel download)
        {
            // The result is true only if at least one hls_quality_list entry is a video stream
            // with a usable URL. A null list gives null, which the == true comparison turns into
            // false.
            return download.hls_quality_list?.Any(x => IsVideoStreamItem(x) && !string.IsNullOrWhiteSpace(ResolveItemStreamUrl(x))) == true;
        }

        /// <summary>
        /// 视频：始终弹出选择界面（避免默认直接用最高画质）。
        /// 非视频：仅在多画质时弹出。
        /// </summary>
        public static bool ShouldShowQualityDialog(FileInfoDownloadModel download, IReadOnlyList<QualityItemModel> choices)
        {
            // More than one choice always shows the dialog, whatever the file type.
            if (choices.Count > 1)
                return true;

            if (!IsVideoFile(download))
                return false;

            // Without usable HLS URLs, a video still shows the dialog if hls_quality_list holds
            // any video entry, even one with no URL. A null or empty list returns false.
            if (!HasHlsDownloadOptions(download))
                return download.hls_quality_list?.Any(IsVideoStreamItem) == true;

            // 即使只有单一 ORG 也弹窗（上传 API 未返回转码画质时）
            return true;
        }

        /// <summary>
        /// Maps the download back to a source file by comparing fid_original with the download's
        /// fid_original or fid, fid with fid, or fid_original with a positive fid_org. The first
        /// match wins; with no match the download itself is returned as the context file.
        /// </summary>
        public static FileInfoModel ResolveDownloadContextFile(FileInfoDownloadModel download, IList<FileInfoModel> sourceFiles)
        {
            foreach (var file in sourceFiles)
            {
                if (file.fid_original == download.fid_original
                    || file.fid_original == download.fid
                    || file.fid == download.fid
                    || (download.fid_org > 0 && file.fid_original == download.fid_org))
                {
                    return file;
                }
            }

            return download;
        }

        public static void EnrichDownloadsFromResponse(string rawJson, IList<FileInfoDownloadModel> downloads)
        {
            // Fills fields the typed parse leaves out by reading the raw JSON's "data" array and
            // changing each download in place. Empty JSON or an empty download list does nothing.
            if (string.IsNullOrWhiteSpace(rawJson) || downloads.Count == 0)
                return;

            try
            {
                var root = JsonConvert.DeserializeObject<JObject>(rawJson);
                // Anything other than an object with a "data" array leaves every download
                // untouched.
                if (root?["data"] is not JArray dataArray)
                    return;

                // Entries of data that are not objects are dropped, so the positions
                // FindResponseItem falls back on refer to this filtered list.
                var items = dataArray.OfType<JObject>().ToList();
                for (var index = 0; index < downloads.Count; index++)
                {
                    var download = downloads[index];
                    var responseItem = FindResponseItem(items, download, index);
                    if (responseItem == null)
                        continue;

                    // A missing or empty hls_quality_list keeps the model's existing value instead
                    // of clearing it.
                    if (responseItem["hls_quality_list"] is JArray hlsArray && hlsArray.Count > 0)
                        download.hls_quality_list = ParseQualityItems(hlsArray);

                    if (responseItem["org_file"] is JObject orgObj)
                        download.org_file = ParseOrgFile(orgObj);

                    if (responseItem["quality_list"] is JArray qualityArray && qualityArray.Count > 0)
                    {
                        // The response's quality_list only fills a missing or empty list; a list
                        // from the typed parse is kept.
                        if (download.quality_list == null || download.quality_list.Count == 0)
                        {
                            download.quality_list = ParseQualityItems(qualityArray);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 解析失败时保留模型原有字段
            }
        }

        /// <summary>
        /// 组装下载画质列表：官方 Org(ORG ~0.7GB) + hls_quality_list(720p/1080p 等 .m3u8)。
        /// </summary>
        public static List<QualityItemModel> BuildDownloadQualityChoices(FileInfoDownloadModel download)
        {
            // HLS streams come first when any are usable: ORG, then each HLS video stream.
            // Otherwise the choices come from quality_list, or fall back to a lone ORG built from
            // org_file or download_url. Example: org_file with a URL plus 720p and 1080p HLS
            // entries yields [ORG, 720p, 1080p].
            var choices = new List<QualityItemModel>();

            if (HasHlsDownloadOptions(download))
            {
                var org = TryBuildOrgChoice(download);
                if (org != null)
                    choices.Add(org);

                foreach (var q in download.hls_quality_list!.Where(x => IsVideoStreamItem(x) && !string.IsNullOrWhiteSpace(ResolveItemStreamUrl(x))))
                {
                    // Each HLS clone gets both URL fields set to the resolved stream, so its
                    // download_url never points at a separate MP4.
                    var clone = CloneForDownload(q, download.file_name);
                    var stream = ResolveItemStreamUrl(q)!;
                    clone.download_url = stream;
                    clone.m3u8_url = stream;
                    choices.Add(clone);
                }

                if (choices.Count > 0)
                    return choices;
            }

            if (download.quality_list?.Count > 0)
            {
                // quality_list entries are kept even without a URL. When a URL exists,
                // download_url is replaced by the resolved stream, which prefers m3u8_url.
                foreach (var item in download.quality_list)
                {
                    var clone = CloneForDownload(item, download.file_name);
                    var stream = ResolveItemStreamUrl(clone);
                    if (!string.IsNullOrWhiteSpace(stream))
                        clone.download_url = stream;
                    choices.Add(clone);
                }
            }
            else
            {
                // With no quality_list, the result is the ORG choice alone, or an empty list when
                // no ORG can be built.
                var org = TryBuildOrgChoice(download);
                if (org != null)
                    choices.Add(org);
            }

            return choices;
        }

        /// <summary>
        /// file_download_v3 常只返回 hls_quality_list（原画呈 MP4 URL）；
        /// Org 必须用 download_url 下载，否则视频端降级为 720p HLS。
        /// </summary>
        public static List<QualityItemModel> MergeOrgChoiceFromDownload(FileInfoDownloadModel download, List<QualityItemModel> choices)
        {
            // ORG is put at the front only when it can be built and no ORG choice is already
            // present. Otherwise the same list instance is returned, not a copy.
            var org = TryBuildOrgChoice(download);
            if (org == null)
                return choices;

            if (choices.Any(IsOrgChoice))
                return choices;

            var merged = new List<QualityItemModel> { org };
            merged.AddRange(choices);
            return merged;
        }

        /// <summary>
        /// 用 play/file/qualitylist 结果构建下载选项（与视频端弹窗一致，含 Org 原画）。
        /// </summary>
        public static List<QualityItemModel> BuildChoicesFromPlaybackList(QualityLstModel qualityLst, string fileName)
        {
            // Entries with no URL are skipped. ORG entries have their flags forced and m3u8_url
            // cleared; other entries get an m3u8_url when the list is HLS or the entry already had
            // one.
            var choices = new List<QualityItemModel>();
            // A null list gives an empty result.
            foreach (var item in qualityLst.list ?? new List<QualityItemModel>())
            {
                var clone = CloneForDownload(item, fileName);
                // isOrg is read from the source item, before the clone's flags are changed below.
                var isOrg = IsOrgChoice(item);
                var stream = ResolveItemStreamUrl(clone);
                if (string.IsNullOrWhiteSpace(stream))
                    continue;

                clone.download_url = stream;
                // Example: in an HLS list, an entry whose only URL is a download_url ending in
                // 720.m3u8 ends with both fields set to that URL.
                if (!isOrg && (qualityLst.IsHls || !string.IsNullOrWhiteSpace(item.m3u8_url)))
                    clone.m3u8_url = !string.IsNullOrWhiteSpace(item.m3u8_url) ? item.m3u8_url : stream;
                if (isOrg)
                {
                    clone.org = 1;
                    clone.final_org = 1;
                    clone.m3u8_url = string.Empty;
                }

                choices.Add(clone);
            }

            return choices;
        }

        public static string ResolveOutputPath(FileInfoDownloadModel download, QualityItemModel quality, string downloadRoot)
        {
            // Builds root/path/file_name, running each part through FileHelper; a missing path
            // puts the file directly under the root.
            var fileName = FileHelper.FilePathSwitch(download.file_name);
            var relativeDir = FileHelper.SanitizeRelativePath(download.path ?? string.Empty);
            var baseDir = FileHelper.SanitizeDirectoryPath(downloadRoot);
            var dir = string.IsNullOrWhiteSpace(relativeDir)
                ? baseDir
                : Path.Combine(baseDir, relativeDir);

            // HLS qualities other than ORG are saved as .mp4 whatever the source extension, so
            // "movie.mkv" at 720p becomes "movie.mp4" in the same folder. ORG keeps its own name.
            if (IsHlsQualityItem(quality) && quality.org != 1 && quality.final_org != 1)
            {
                var baseName = Path.GetFileNameWithoutExtension(fileName);
                return Path.Combine(dir, baseName + ".mp4");
            }

            return Path.Combine(dir, fileName);
        }

        public static string BuildHlsWorkKey(FileInfoDownloadModel fileInfo)
        {
            // The key joins the switched file name with fid_original, so files with the same name
            // but different ids get different keys; for fid_original 42 the key ends in "_42".
            return $"{FileHelper.FilePathSwitch(fileInfo.file_name)}_{fileInfo.fid_original}";
        }

        public static List<string> GetAudioLanguagePriority()
        {
            return AudioLanguagePriorityHelper.GetPriorityCodes();
        }

        public static bool IsVideoFile(FileInfoModel fileInfo)
        {
            return fileInfo.Extension == FileExtension.Video;
        }

        /// <summary>
        /// m3u8_url is preferred over download_url, so an item holding both yields its HLS stream.
        /// With neither URL set the result is null.
        /// </summary>
        public static string? ResolveItemStreamUrl(QualityItemModel? item)
        {
            if (item == null)
                return null;

            if (!string.IsNullOrWhiteSpace(item.m3u8_url))
                return item.m3u8_url;

            if (!string.IsNullOrWhiteSpace(item.download_url))
                return item.download_url;

            return null;
        }

        internal static bool IsOrgChoice(QualityItemModel item)
        {
            // Any one of three signals marks an ORG item, and the quality text is compared
            // ignoring case.
            return item.org == 1
                || item.final_org == 1
                || string.Equals(item.quality, "ORG", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Org 优先用 org_file（file_size 水印≈0.7GB），禁止把同列表 MP4 当原画下载。
        /// </summary>
        private static QualityItemModel? TryBuildOrgChoice(FileInfoDownloadModel download)
        {
            // org_file is used only when it has a URL. Its clone is forced to ORG flags, has
            // m3u8_url cleared and gets "ORG" as its quality when that is blank.
            if (download.org_file != null)
            {
                var orgUrl = ResolveItemStreamUrl(download.org_file);
                if (!string.IsNullOrWhiteSpace(orgUrl))
                {
                    var clone = CloneForDownload(download.org_file, download.file_name);
                    clone.org = 1;
                    clone.final_org = 1;
                    clone.download_url = orgUrl;
                    clone.m3u8_url = string.Empty;
                    if (string.IsNullOrWhiteSpace(clone.quality))
                        clone.quality = "ORG";
                    return clone;
                }
            }

            // Otherwise the download's own download_url becomes the ORG link, with the download's
            // name and size. With neither source the result is null.
            if (!string.IsNullOrWhiteSpace(download.download_url))
            {
                return new QualityItemModel
                {
                    quality = "ORG",
                    org = 1,
                    final_org = 1,
                    download_url = download.download_url,
                    file_name = download.file_name,
                    file_size = download.file_size
                };
            }

            return null;
        }

        private static bool IsVideoStreamItem(QualityItemModel item)
        {
            // Items without a type count as video when they name a quality. Otherwise the type
            // must equal "video", ignoring case, so entries of any other type are excluded.
            if (string.IsNullOrWhiteSpace(item.type))
                return !string.IsNullOrWhiteSpace(item.quality);

            return string.Equals(item.type, "video", StringComparison.OrdinalIgnoreCase);
        }

        private static List<QualityItemModel> ParseQualityItems(JArray array)
        {
            // Each object is deserialized, then its missing URL fields are filled from the first
            // usable JSON URL key, and is_265 comes from is_h265 or an "h265" format. Non-object
            // tokens and failed conversions are skipped.
            var result = new List<QualityItemModel>();
            foreach (var token in array)
            {
                if (token is not JObject obj)
                    continue;

                var item = obj.ToObject<QualityItemModel>();
                if (item == null)
                    continue;

                var streamUrl = ResolveStreamUrlFromJson(obj);
                if (!string.IsNullOrWhiteSpace(streamUrl))
                {
                    // Only video-stream items get m3u8_url filled in; every item with a found URL
                    // gets download_url when it was blank.
                    if (IsVideoStreamItem(item) && string.IsNullOrWhiteSpace(item.m3u8_url))
                        item.m3u8_url = streamUrl;
                    if (string.IsNullOrWhiteSpace(item.download_url))
                        item.download_url = streamUrl;
                }

                // An integer is_h265 wins; any other token type falls through to the format check.
                if (obj["is_h265"]?.Type == JTokenType.Integer)
                    item.is_265 = obj["is_h265"]!.Value<int>();
                else if (string.Equals(item.format, "h265", StringComparison.OrdinalIgnoreCase))
                    item.is_265 = 1;

                result.Add(item);
            }
            return result;
        }

        private static QualityItemModel ParseOrgFile(JObject orgObj)
        {
            // Unlike ParseQualityItems, download_url is always replaced by the found URL and the
            // item is forced to ORG. A null conversion starts from an empty model.
            var item = orgObj.ToObject<QualityItemModel>() ?? new QualityItemModel();
            var streamUrl = ResolveStreamUrlFromJson(orgObj);
            if (!string.IsNullOrWhiteSpace(streamUrl))
                item.download_url = streamUrl;

            item.org = 1;
            item.final_org = 1;
            if (string.IsNullOrWhiteSpace(item.quality))
                item.quality = "ORG";

            // An integer file_size in the JSON is read explicitly and stored as a long.
            if (orgObj["file_size"]?.Type == JTokenType.Integer)
                item.file_size = orgObj["file_size"]!.Value<long>();

            // bitstream can be a string or a number; FormatBitstream turns it into the bitrate
            // text.
            if (orgObj["bitstream"] != null)
                item.bitrate = FormatBitstream(orgObj["bitstream"]!);

            return item;
        }

        private static JObject? FindResponseItem(
            IReadOnlyList<JObject> items,
            FileInfoDownloadModel download,
            int index)
        {
            // Lookup order: an id match of fid or fid_org against any positive id of the download,
            // then the same position in the response, then a case-insensitive file name match,
            // then the only item if there is just one. Example: download 2 of 3 with no id match
            // gets response item 2.
            var downloadIds = new HashSet<int>();
            if (download.fid > 0) downloadIds.Add(download.fid);
            if (download.fid_org > 0) downloadIds.Add(download.fid_org);
            if (download.fid_original > 0) downloadIds.Add(download.fid_original);

            foreach (var obj in items)
            {
                var fid = obj["fid"]?.Value<int>() ?? 0;
                var fidOrg = obj["fid_org"]?.Value<int>() ?? 0;
                if ((fid > 0 && downloadIds.Contains(fid))
                    || (fidOrg > 0 && downloadIds.Contains(fidOrg)))
                {
                    return obj;
                }
            }

            // Any index inside the list returns here, so the name match below is reached only when
            // the response has fewer items than the download's position.
            if (index >= 0 && index < items.Count)
                return items[index];

            // 嵌套视频/单文件：按文件名匹配
            if (!string.IsNullOrWhiteSpace(download.file_name))
            {
                foreach (var obj in items)
                {
                    var name = obj["file_name"]?.ToString();
                    if (string.Equals(name, download.file_name, StringComparison.OrdinalIgnoreCase))
                        return obj;
                }
            }

            return items.Count == 1 ? items[0] : null;
        }

        private static string? ResolveStreamUrlFromJson(JObject obj)
        {
            // The first key in this order whose text is longer than ten characters wins; shorter
            // values count as absent. "path" and "url" are also tried.
            foreach (var key in new[] { "m3u8_url", "download_url", "video_url", "path", "url" })
            {
                var value = obj[key]?.ToString();
                if (!string.IsNullOrWhiteSpace(value) && value.Length > 10)
                    return value;
            }
            return null;
        }

        private static string FormatBitstream(JToken token)
        {
            // Integers are taken as KB/s: 512 gives "512.0KB/s" and 2048 gives "2.0MB/s". String
            // tokens and other types use their raw text.
            if (token.Type == JTokenType.String)
                return token.ToString();

            if (token.Type == JTokenType.Integer)
            {
                var v = token.Value<int>();
                return v >= 1024 ? $"{v / 1024.0:0.0}MB/s" : $"{v:0.0}KB/s";
            }

            return token.ToString();
        }

        /// <summary>
        /// URL 可能来自早于补丁的旧 state.json（仅 720p/1080p），需重新 file_download 取 hls_quality_list。
        /// </summary>
        public static async Task<(bool Success, string? Error, QualityItemModel? Item, string? M3u8Url)>
            RefreshHlsDownloadUrlsAsync(DownloadModel download)
        {
            try
            {
                // Theater downloads resolve their context in theater mode. A parent-list error
                // stops the refresh only for a theater download that has no share fid.
                bool isTheaterDownload = download.TheaterMetadata != null;
                var file = download.FileInfo;
                FileDownloadContext context = await FileParentListHelper.ResolveFileDownloadContextAsync(file, isTheaterDownload, false).ConfigureAwait(false);
                if (context.ParentListError != null && context.ShareFid == 0 && isTheaterDownload)
                {
                    var err = $"file_parent_list failed: code={context.ParentListError.code} msg={context.ParentListError.msg}";
                    return (false, err, null, null);
                }

                // When the context came from the parent list, its file data is applied to the
                // download's FileInfo before the request.
                if (context.ResolvedFromParentList)
                    FileParentListHelper.ApplySubscribeContext(file, context.File);

                var rawJson = await RequestFileDownloadAsync(file.fid_original, context.ShareFid, context.FromUid, file).ConfigureAwait(false);
                if (rawJson == null)
                    return (false, "file_download_v3 failed", null, null);

                // The typed parse decides success; the raw JSON is still needed afterwards for the
                // fields that parse leaves out.
                var list = IFHandle.Analyze<List<FileInfoDownloadModel>>(rawJson, out var code);
                if (list == null || list.Count == 0)
                {
                    var err = $"file_download_v3 failed: code={code?.code} msg={code?.msg ?? "(empty)"}";
                    return (false, err, null, null);
                }

                EnrichDownloadsFromResponse(rawJson, list);
                // The entry with the same fid_original is preferred, otherwise the first one.
                var refreshed = list.FirstOrDefault(x => x.fid_original == file.fid_original) ?? list[0];
                var choices = BuildDownloadQualityChoices(refreshed);
                // When the download response alone would not show the dialog for a video, the
                // playback quality list is fetched, merged and used if it offers more choices.
                if (!ShouldShowQualityDialog(refreshed, choices) && IsVideoFile(file))
                {
                    var (playbackList, _) = await VideoQualityHelper.FetchQualityListAsync(file).ConfigureAwait(false);
                    if (playbackList != null)
                    {
                        playbackList = VideoQualityHelper.MergeWithOfflineDownloads(playbackList, file);
                        var playbackChoices = BuildChoicesFromPlaybackList(playbackList, refreshed.file_name);
                        if (playbackChoices.Count > choices.Count)
                            choices = playbackChoices;
                    }
                }

                // ORG is merged in before matching, so a saved ORG selection can still be found.
                choices = MergeOrgChoiceFromDownload(refreshed, choices);
                // With no matching saved selection, the first HLS choice is used.
                var quality = DownloadQualityMatcher.FindMatchingListItemForDownload(choices, download)
                              ?? choices.FirstOrDefault(IsHlsQualityItem);

                var m3u8 = ResolveM3u8Url(quality);
                // This fails when the match is ORG or lacks an HLS URL, because ResolveM3u8Url
                // returns null for both.
                if (quality == null || string.IsNullOrWhiteSpace(m3u8))
                {
                    var err = $"no matching HLS quality (choices={choices.Count} selected={download.SelectedQuality} snapshot={download.QualitySnapshot?.quality})";
                    return (false, err, null, null);
                }

                return (true, null, quality, m3u8);
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result carrying its message instead of being
                // thrown to the caller.
                return (false, ex.Message, null, null);
            }
        }

        /// <summary>
        /// 刷新下载签名 URL。视频优先选匹配当前画质选择的 MP4 直链（避免被转码 HLS 替代）。
        /// </summary>
        public static async Task<(bool Success, string? Error, QualityItemModel? Item, string? DirectUrl)>
            RefreshDirectDownloadUrlAsync(DownloadModel download)
        {
            try
            {
                bool isTheaterDownload = download.TheaterMetadata != null;
                var file = download.FileInfo;
                FileDownloadContext context = await FileParentListHelper.ResolveFileDownloadContextAsync(file, isTheaterDownload, false).ConfigureAwait(false);
                if (context.ParentListError != null && context.ShareFid == 0 && isTheaterDownload)
                {
                    var err = $"file_parent_list failed: code={context.ParentListError.code} msg={context.ParentListError.msg}";
                    return (false, err, null, null);
                }

                if (context.ResolvedFromParentList)
                    FileParentListHelper.ApplySubscribeContext(file, context.File);

                var rawJson = await RequestFileDownloadAsync(file.fid_original, context.ShareFid, context.FromUid, file).ConfigureAwait(false);
                if (rawJson == null)
                    return (false, "file_download_v3 failed", null, null);

                var list = IFHandle.Analyze<List<FileInfoDownloadModel>>(rawJson, out var code);
                if (list == null || list.Count == 0)
                {
                    var err = $"file_download_v3 failed: code={code?.code} msg={code?.msg ?? "(empty)"}";
                    return (false, err, null, null);
                }

                EnrichDownloadsFromResponse(rawJson, list);
                var refreshed = list.FirstOrDefault(x => x.fid_original == file.fid_original) ?? list[0];
                var choices = BuildDownloadQualityChoices(refreshed);
                choices = MergeOrgChoiceFromDownload(refreshed, choices);

                // A saved selection that matches an HLS item is swapped for the ORG choice, or
                // else the first non-HLS choice, which may be null.
                var quality = DownloadQualityMatcher.FindMatchingListItemForDownload(choices, download);
                if (quality != null && IsHlsQualityItem(quality))
                {
                    var directMatch = choices.FirstOrDefault(IsOrgChoice)
                                      ?? choices.FirstOrDefault(x => !IsHlsQualityItem(x));
                    quality = directMatch;
                }

                // With no match at all, the same ORG-then-non-HLS fallback applies.
                quality ??= choices.FirstOrDefault(IsOrgChoice)
                            ?? choices.FirstOrDefault(x => !IsHlsQualityItem(x));

                var url = ResolveItemStreamUrl(quality);
                // A URL containing .m3u8 is rejected even when the item itself is not flagged as
                // HLS.
                if (quality == null || string.IsNullOrWhiteSpace(url) || IsHlsStreamUrl(url))
                {
                    var err = $"no direct download url (choices={choices.Count} selected={download.SelectedQuality})";
                    return (false, err, null, null);
                }

                return (true, null, quality, url);
            }
            catch (Exception ex)
            {
                return (false, ex.Message, null, null);
            }
        }

        private static async Task<string?> RequestFileDownloadAsync(int fidOriginal, int shareFid, int fromUid, FileInfoModel file)
        {
            // At most two requests are made. The first uses the given share context; if it returns
            // no items with code -5, the context is resolved again from the parent list and the
            // request is retried once. Null means that second context could not be resolved.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var shareFidToUse = shareFid;
                var fromUidToUse = fromUid;
                if (attempt == 1)
                {
                    var context = await FileParentListHelper.ResolveFileDownloadContextAsync(file, false, true).ConfigureAwait(false);
                    if (!context.ResolvedFromParentList)
                        return null;

                    shareFidToUse = context.ShareFid;
                    fromUidToUse = context.FromUid;
                    FileParentListHelper.ApplySubscribeContext(file, context.File);
                }

                var rawJson = await FbInterface.File_downloadAsync(new[] { fidOriginal }, shareFidToUse, fromUidToUse).ConfigureAwait(false);
                var list = IFHandle.Analyze<List<FileInfoDownloadModel>>(rawJson, out var code);
                if (list is { Count: > 0 })
                    return rawJson;

                // Other failure codes return the raw JSON unchanged so callers can report the
                // code.
                if (code?.code != -5 || attempt == 1)
                    return rawJson;
            }

            return null;
        }

        internal static string SummarizeUrlForDiagnostics(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return "(empty)";

            var question = url.IndexOf('?', StringComparison.Ordinal);
            if (question < 0)
                return url.Length <= 96 ? url : url.Substring(0, 96) + "...";

            var host = url.Substring(0, Math.Min(question + 24, url.Length));
            return host.EndsWith("...", StringComparison.Ordinal) ? host : host + "...";
        }

        private static QualityItemModel CloneForDownload(QualityItemModel source, string fileName)
        {
            // Copies the listed fields, replaces file_name with the given name and fills
            // download_url from m3u8_url when download_url is blank, so the clone has a
            // download_url whenever the source had either URL.
            return new QualityItemModel
            {
                sort = source.sort,
                quality = source.quality,
                label = source.label,
                type = source.type,
                m3u8_url = source.m3u8_url,
                download_url = !string.IsNullOrWhiteSpace(source.download_url) ? source.download_url : source.m3u8_url,
                bitrate = source.bitrate,
                file_name = fileName,
                file_size = source.file_size,
                vip_only = source.vip_only,
                hdr = source.hdr,
                fps = source.fps,
                format = source.format,
                org = source.org,
                final_org = source.final_org,
                is_265 = source.is_265
            };
        }
    }
}
