/*
 * Holds the folder browser's view models and helpers: breadcrumb entries, a display wrapper for
 * one file or directory, formatting for the metadata line and the breadcrumb path, and a parser
 * for folder-list responses. The parser returns FileInfoModel items with directories before
 * videos, which is the input TheaterFolderDisplayModel wraps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using Newtonsoft.Json.Linq;
using Prism.Mvvm;

namespace ObroLio.Resources.Models {
    /// <summary>
    /// One step of the folder path; BuildPathText prints a step flagged IsRoot as FEB: instead of
    /// its title.
    /// </summary>
    public sealed class TheaterFolderBreadcrumbItem : BindableBase {
        public TheaterFolderBreadcrumbItem(int folderId, string title, bool isRoot = false) {
            FolderId = folderId;
            Title = title;
            IsRoot = isRoot;
        }

        public int FolderId { get; }

        public string Title { get; }

        public bool IsRoot { get; }
    }

    public sealed class TheaterFolderDisplayModel : BindableBase {
        public TheaterFolderDisplayModel(FileInfoModel file) {
            // A null file is rejected here because every property reads it.
            File = file ?? throw new ArgumentNullException(nameof(file));
        }

        public FileInfoModel File { get; }

        public string FileName => File.file_name ?? string.Empty;

        public bool IsDirectory => File.is_dir == 1;

        public bool ShowSharedBadge => File.is_shared == 1 || File.is_shared_sub == 1;

        /// <summary>
        /// Any positive fid_org marks the item as subscribed. read_only then picks the read-only or
        /// the writable badge, so at most one of the two is true.
        /// </summary>
        public bool ShowSubscribeBadge => File.fid_org > 0;

        public bool ShowReadonlySubscribeBadge => ShowSubscribeBadge && File.read_only == 1;

        public bool ShowWritableSubscribeBadge => ShowSubscribeBadge && File.read_only != 1;

        public double TitleThumbSize => 150;

        public double PureThumbSize => 150;

        public double WaterfallWidth => 168;

        /// <summary>
        /// A non-directory item with an online thumbnail gets an image 112 high; every other item
        /// gets 120.
        /// </summary>
        public double WaterfallImageHeight => HasOnlineThumb && !IsDirectory ? 112 : 120;

        /// <summary>
        /// True only for thumbnail addresses that start with http or //, not for local paths or
        /// icons.
        /// </summary>
        public bool HasOnlineThumb {
            get {
                var thumbUrl = ThumbUrl;
                return !string.IsNullOrWhiteSpace(thumbUrl) &&
                       (thumbUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                        thumbUrl.StartsWith("//", StringComparison.Ordinal));
            }
        }

        public string ThumbUrl => TheaterImageUrlHelper.Resolve(File.ThumbOnline, File.thumb_big, File.thumb, File.thumb_small);

        public string FallbackIcon => File.Thumb;

        public string MetaText => TheaterFolderTextHelper.FormatMetaText(File);

        public string QualityText {
            get {
                if (!string.IsNullOrWhiteSpace(File.quality)) {
                    return File.quality.ToUpperInvariant();
                }

                return string.Empty;
            }
        }

        public bool ShowQuality => !IsDirectory && !string.IsNullOrWhiteSpace(QualityText);

        public bool ShowRuntime => !IsDirectory && File.runtime > 0;

        public string RuntimeText => TheaterMediaTextHelper.FormatDurationSeconds((int)File.runtime);
    }

    internal static class TheaterFolderTextHelper {
        public static string FormatMetaText(FileInfoModel file) {
            var fileDate = FormatDateTime(file.update_time);
            var fileSize = TheaterMediaTextHelper.FormatFileSize(file.file_size);
            if (string.IsNullOrWhiteSpace(fileDate)) {
                return fileSize;
            }

            return string.IsNullOrWhiteSpace(fileSize) ? fileDate : $"{fileDate} · {fileSize}";
        }

        /// <summary>
        /// A non-positive timestamp gives empty text. Other timestamps are shown in local time as
        /// month abbreviation, day, year and 24-hour time, using the current UI culture.
        /// </summary>
        public static string FormatDateTime(int unixSeconds) {
            if (unixSeconds <= 0) {
                return string.Empty;
            }

            var value = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
            return value.ToString("MMM dd, yyyy HH:mm", CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Root entries print as FEB: and others as their title, joined by slashes with a trailing
        /// slash. For example, root, Movies, Drama gives FEB:/Movies/Drama/, and an empty list
        /// gives FEB:/.
        /// </summary>
        public static string BuildPathText(IReadOnlyList<TheaterFolderBreadcrumbItem> breadcrumbs) {
            if (breadcrumbs.Count == 0) {
                return "FEB:/";
            }

            var pathParts = new List<string>(breadcrumbs.Count);
            foreach (var item in breadcrumbs) {
                pathParts.Add(item.IsRoot ? "FEB:" : item.Title);
            }

            return string.Join("/", pathParts) + "/";
        }
    }

    internal static class TheaterFolderListParser {
        public static bool TryParseResponse(string result, out CodeMsgModel code, out List<FileInfoModel> files) {
            files = new List<FileInfoModel>();
            // A response that deserializes to null becomes code -1 with the raw text as msg, so
            // the caller always gets a non-null code; any code other than 1 fails.
            code = JsonOperation.DeserializeObject<CodeMsgModel>(result) ?? new CodeMsgModel {
                code = -1,
                msg = result ?? string.Empty
            };

            if (code.code != 1) {
                return false;
            }

            try {
                if (NormalizeDataToken(code.data) is not JObject dataObj) {
                    return false;
                }

                // Directories are added before videos, so the result keeps that order. A missing
                // or non-array key adds nothing.
                AppendFiles(dataObj["dir_list"], files);
                AppendFiles(dataObj["video_list"], files);
                return true;
            } catch (Exception ex) {
                code.msg = ex.Message;
                return false;
            }
        }

        private static void AppendFiles(JToken? token, List<FileInfoModel> files) {
            if (token is not JArray arr) {
                return;
            }

            foreach (var item in arr) {
                var file = item?.ToObject<FileInfoModel>();
                if (file == null) {
                    continue;
                }

                files.Add(file);
            }
        }

        /// <summary>
        /// Only a JObject or a non-blank JSON string is accepted. A malformed string throws, and
        /// the caller catches it and returns false.
        /// </summary>
        private static JToken? NormalizeDataToken(object? data) {
            if (data is JObject token) {
                return token;
            }

            if (data is string text && !string.IsNullOrWhiteSpace(text)) {
                return JToken.Parse(text);
            }

            return null;
        }
    }
}
