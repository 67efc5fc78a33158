/*
 * Wraps one FileInfoModel for display, turning its name, thumbnails, date, size, quality, runtime
 * and watch progress into text and visibility flags. The download properties look up fid_original
 * in TheaterFileDownloadState on every read and keep no state of their own. RefreshDownloadState
 * must be called when a download changes so that bindings read them again. The file-derived
 * properties raise no change notifications, so a binding shows File as it was when the binding
 * read it.
 */
using System;
using Prism.Mvvm;
using ObroLio.Resources.Helper;
using ObroLio.Resources.UserControls.Theater.Services;

namespace ObroLio.Resources.Models {
    public class TheaterBoundFileDisplayModel : BindableBase {
        public FileInfoModel File { get; init; } = new();

        public string FileName => File.file_name ?? string.Empty;

        public string ThumbUrl => TheaterImageUrlHelper.Resolve(File.ThumbOnline, File.thumb_big, File.thumb, File.thumb_small);

        /// <summary>
        /// Joins the short date and the size with a middle dot and drops whichever is blank. If the
        /// date is blank, the size text is returned even when it is also empty.
        /// </summary>
        public string MetaText {
            get {
                var dateText = TheaterMediaTextHelper.FormatShortDate(null, File.update_time);
                var sizeText = TheaterMediaTextHelper.FormatFileSize(File.file_size);
                if (string.IsNullOrWhiteSpace(dateText)) {
                    return sizeText;
                }

                return string.IsNullOrWhiteSpace(sizeText) ? dateText : $"{dateText} · {sizeText}";
            }
        }

        public string QualityText {
            get {
                if (!string.IsNullOrWhiteSpace(File.quality)) {
                    return File.quality.ToUpperInvariant();
                }

                // Without a quality tag, a video file shows VIDEO and any other file shows its
                // extension enum name in capitals.
                return File.Extension == FileExtension.Video ? "VIDEO" : File.Extension.ToString().ToUpperInvariant();
            }
        }

        public string DurationText {
            get {
                // Prefers the progress record's runtime and uses the file's own runtime only when
                // there is no record. The file runtime is capped at int.MaxValue before the cast
                // so a large value cannot wrap to a negative number.
                var seconds = File.video_progress?.runtime ?? (int)Math.Min(int.MaxValue, File.runtime);
                if (seconds <= 0) {
                    return string.Empty;
                }

                return TheaterMediaTextHelper.FormatDurationSeconds(seconds);
            }
        }

        public string ProgressText {
            get {
                // Stays empty unless a record exists with positive runtime and seconds and
                // Progress is positive. A record marked over with zero seconds therefore shows no
                // percentage, even though Progress is 1.
                if (File.video_progress is null ||
                    File.video_progress.runtime <= 0 ||
                    File.video_progress.seconds <= 0 ||
                    Progress <= 0) {
                    return string.Empty;
                }

                return $"{TheaterMediaTextHelper.FormatPlayProgressPercent(Progress)}%";
            }
        }

        public string LastPlayText {
            get {
                var ts = File.video_progress?.last_time ?? 0;
                if (ts <= 0) {
                    return string.Empty;
                }

                return TheaterMediaTextHelper.FormatRelativeTime(ts);
            }
        }

        public bool ShowProgressText => !string.IsNullOrWhiteSpace(ProgressText);

        public bool ShowLastPlayText => !string.IsNullOrWhiteSpace(LastPlayText);

        public bool ShowDurationText => !string.IsNullOrWhiteSpace(DurationText);

        public bool ShowQualityText => !string.IsNullOrWhiteSpace(QualityText);

        /// <summary>
        /// Returns seconds watched divided by runtime, clamped to 0–1, so 1800 of 3600 gives 0.5. A
        /// record marked over counts as 1. A missing record or non-positive runtime returns 0, and
        /// this is checked before the division.
        /// </summary>
        public double Progress {
            get {
                if (File.video_progress is null || File.video_progress.runtime <= 0) {
                    return 0;
                }

                if (File.video_progress.over == 1) {
                    return 1;
                }

                return Math.Clamp((double)File.video_progress.seconds / File.video_progress.runtime, 0, 1);
            }
        }

        public bool IsCompleted => File.video_progress?.over == 1;

        /// <summary>
        /// Each download property looks up fid_original in the shared download state on every read.
        /// </summary>
        public DownloadModel? ActiveDownload => TheaterFileDownloadState.GetActiveDownload(File.fid_original);

        public Downloader.DownloadStatus DownloadStatus => TheaterFileDownloadState.GetStatus(File.fid_original);

        public double DownloadProgress => TheaterFileDownloadState.GetProgress(File.fid_original);

        public bool ShowDownloadingProgress => TheaterFileDownloadState.IsDownloading(DownloadStatus);

        public bool ShowDownloadedCloud => TheaterFileDownloadState.IsDownloaded(ActiveDownload);

        public bool ShowPauseIconInProgress => TheaterFileDownloadState.ShowPauseIconInProgress(DownloadStatus);

        public bool ShowResumeIconInProgress => TheaterFileDownloadState.ShowResumeIconInProgress(DownloadStatus);

        public bool ShowStartIconInProgress => TheaterFileDownloadState.ShowStartIconInProgress(DownloadStatus);

        /// <summary>
        /// The info button shows only while the file is neither downloading nor downloaded.
        /// </summary>
        public bool ShowFileInfoButton => !ShowDownloadingProgress && !ShowDownloadedCloud;

        /// <summary>
        /// Raises change notifications for each download-derived property, because none of them has
        /// a backing field. Call it after the shared download state changes, or bound views keep
        /// stale icons and progress.
        /// </summary>
        public void RefreshDownloadState() {
            RaisePropertyChanged(nameof(ActiveDownload));
            RaisePropertyChanged(nameof(DownloadStatus));
            RaisePropertyChanged(nameof(DownloadProgress));
            RaisePropertyChanged(nameof(ShowDownloadingProgress));
            RaisePropertyChanged(nameof(ShowDownloadedCloud));
            RaisePropertyChanged(nameof(ShowPauseIconInProgress));
            RaisePropertyChanged(nameof(ShowResumeIconInProgress));
            RaisePropertyChanged(nameof(ShowStartIconInProgress));
            RaisePropertyChanged(nameof(ShowFileInfoButton));
        }

    }
}
