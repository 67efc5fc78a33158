/*
 * Supplies bindable items for an episode-picking download dialog and the downloaded list, plus a
 * record describing a prepared download. Each item wraps a file record. It derives its text and
 * flags from that file, from the file's playback record, and from the shared download state, which
 * is looked up by fid_original on every read. Nothing reaches the UI until RefreshDownloadState
 * raises notifications. AttachDownloadTracking hooks the current download so that progress, status
 * and HLS-merge changes trigger that refresh, and DetachDownloadTracking removes the hook.
 */
using System;
using System.Collections.Generic;
using Downloader;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Mvvm;

namespace ObroLio.Resources.Models;

/// <summary>
/// Every object and list property starts as a new empty instance, so readers need no null checks;
/// Choices holds the quality items that go with the RequireQualitySelection flag.
/// </summary>
public sealed class TheaterDownloadPrepareResult
{
    public bool RequireQualitySelection { get; init; }
    public FileInfoDownloadModel DownloadFile { get; init; } = new();
    public FileInfoModel ContextFile { get; init; } = new();
    public List<QualityItemModel> Choices { get; init; } = [];
}

/// <summary>
/// 离线视频选集弹窗内的文件项。
/// </summary>
public class TheaterDownloadFileItemModel : BindableBase
{
    private bool _isSelected;
    /// <summary>
    /// The download whose PropertyChanged this item is subscribed to, or null; it is kept so the
    /// handler can be removed from the same instance it was added to.
    /// </summary>
    private DownloadModel? _trackedDownload;

    public FileInfoModel File { get; init; } = new();
    public int EpisodeNumber { get; init; }
    public string EpisodeTitle { get; init; } = string.Empty;
    public Episode_listItem? EpisodeSource { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string FileName => File.file_name ?? string.Empty;

    /// <summary>
    /// The episode number is prefixed only when it is positive: episode 3 of "a.mp4" gives "3.
    /// a.mp4", while 0 leaves the bare name.
    /// </summary>
    public string DisplayFileName =>
        EpisodeNumber > 0
            ? $"{EpisodeNumber}. {FileName}"
            : FileName;

    /// <summary>已下载区：大小 · 更新时间。</summary>
    public string DownloadedMetaText {
        // Joins the size and the relative update time with " · ", and skips the time when
        // update_time is not positive. If the size text is blank, the result is the time alone,
        // which may be empty.
        get {
            var metaText = TheaterMediaTextHelper.FormatFileSize(File.file_size);
            var updateTimeText = File.update_time > 0
                ? TheaterMediaTextHelper.FormatRelativeTime(File.update_time)
                : string.Empty;
            if (string.IsNullOrWhiteSpace(metaText))
                return updateTimeText;
            if (!string.IsNullOrWhiteSpace(updateTimeText))
                return metaText + " · " + updateTimeText;
            return metaText;
        }
    }

    /// <summary>已下载区清晰度（从文件名/下载记录解析）。</summary>
    public string QualityText {
        get {
            // The file's own quality is used unless it is blank or "ORG" in any case; otherwise
            // the active download's selected quality is used. Either one is upper-cased, so
            // "1080p" shows as "1080P".
            if (!string.IsNullOrWhiteSpace(File.quality) &&
                !string.Equals(File.quality, "ORG", StringComparison.OrdinalIgnoreCase))
                return File.quality.ToUpperInvariant();

            var sel = ActiveDownload?.SelectedQuality;
            if (!string.IsNullOrWhiteSpace(sel))
                return sel.ToUpperInvariant();
            return string.Empty;
        }
    }

    /// <summary>已下载区清晰度与 HLS 标记。</summary>
    public bool ShowQualityText => !string.IsNullOrWhiteSpace(QualityText);
    /// <summary>
    /// The badge shows when the tracked download is an m3u8 download or the file URL is recognised
    /// as an HLS stream, so it can appear with no download at all.
    /// </summary>
    public bool ShowHlsBadge => ActiveDownload?.IsM3u8Download == true || HlsDownloadHelper.IsHlsStreamUrl(File.download_url);

    /// <summary>已下载卡片 HLS 角标。</summary>
    public string HlsLabelText => "HLS";

    /// <summary>已下载区第二行（清晰度 / HLS / 时长）。</summary>
    public bool ShowDownloadedMetadataRow => ShowQualityText || ShowHlsBadge || ShowDurationText;

    /// <summary>离线小卡片元信息（日期 · 大小）。</summary>
    public string MetaText {
        get {
            var date = TheaterMediaTextHelper.FormatShortDate(null, File.update_time);
            var size = TheaterMediaTextHelper.FormatFileSize(File.file_size);
            if (string.IsNullOrWhiteSpace(date))
                return size;
            if (!string.IsNullOrWhiteSpace(size))
                return date + " · " + size;
            return date;
        }
    }

    public string DurationText {
        get {
            // The playback record's runtime is used whenever that record exists, even if it is 0.
            // Only a missing record falls back to the file runtime, which is capped at
            // int.MaxValue before the cast.
            var seconds = File.video_progress?.runtime ?? (int)Math.Min(int.MaxValue, File.runtime);
            if (seconds <= 0)
                return string.Empty;
            return TheaterMediaTextHelper.FormatDurationSeconds(seconds);
        }
    }

    /// <summary>
    /// The result is seconds over runtime clamped to 0..1, so 300 of 1200 gives 0.25. A missing
    /// record or a non-positive runtime gives 0.
    /// </summary>
    public double Progress {
        get {
            // 已看完统一以满进度展示。
            if (File.video_progress == null || File.video_progress.runtime <= 0)
                return 0;
            if (File.video_progress.over == 1)
                return 1;
            return Math.Clamp((double)File.video_progress.seconds / File.video_progress.runtime, 0, 1);
        }
    }

    /// <summary>
    /// Text appears only strictly inside 1%..99%. Outside that band, including the watched case
    /// where Progress is 1, the text is empty, and the running icon is hidden with it.
    /// </summary>
    public string ProgressText {
        get {
            if (File.video_progress == null || File.video_progress.runtime <= 0 || File.video_progress.seconds <= 0 || Progress <= 0)
                return string.Empty;
            if (Progress >= 0.99 || Progress <= 0.01)
                return string.Empty;
            return $"{TheaterMediaTextHelper.FormatPlayProgressPercent(Progress)}%";
        }
    }

    public string LastPlayText {
        get {
            var seconds = File.video_progress?.last_time ?? 0;
            if (seconds <= 0)
                return string.Empty;
            return TheaterMediaTextHelper.FormatRelativeTime(seconds);
        }
    }

    public bool HasVideoProgress => File.video_progress != null;
    public bool ShowWatchedIcon => File.video_progress?.over == 1;
    /// <summary>
    /// The play icon marks a record that is not flagged as watched and is at or below 1%.
    /// </summary>
    public bool ShowPlayIcon => HasVideoProgress && !ShowWatchedIcon && Progress <= 0.01;
    public bool ShowRunningIcon => !string.IsNullOrWhiteSpace(ProgressText);
    public bool ShowProgressText => ShowRunningIcon;
    public bool ShowLastPlayText => !string.IsNullOrWhiteSpace(LastPlayText);
    public bool ShowDurationText => !string.IsNullOrWhiteSpace(DurationText);
    public bool ShowPlaybackRow => ShowWatchedIcon || ShowPlayIcon || ShowRunningIcon || ShowLastPlayText || ShowDurationText;

    /// <summary>
    /// These download members query the shared state on each read instead of caching it, so
    /// bindings learn of changes only through RefreshDownloadState.
    /// </summary>
    public DownloadModel? ActiveDownload => TheaterFileDownloadState.GetActiveDownload(File.fid_original);

    public DownloadStatus DownloadStatus => TheaterFileDownloadState.GetStatus(File.fid_original);

    public double DownloadProgress => TheaterFileDownloadState.GetProgress(File.fid_original);

    public bool ShowDownloadingProgress => TheaterFileDownloadState.IsDownloading(DownloadStatus);

    public bool ShowDownloadedCloud => TheaterFileDownloadState.IsDownloaded(ActiveDownload);

    public bool ShowSubtitleButton => File.Extension == FileExtension.Video;

    public int LocalSubtitleCount {
        get {
            // The offline service's record for this file is preferred, with the active download as
            // fallback; with neither, the count is 0.
            var download = TheaterOfflineService.FindDownloadForFile(File) ?? ActiveDownload;
            if (download == null)
                return 0;
            return DownloadSubtitleHelper.GetLocalSubtitleCount(download);
        }
    }

    public bool HasLocalSubtitles => LocalSubtitleCount > 0;

    public bool ShowDownloadButton => TheaterFileDownloadState.ShowDownloadButton(ActiveDownload);

    public bool ShowPauseIconInProgress => TheaterFileDownloadState.ShowPauseIconInProgress(DownloadStatus);

    public bool ShowResumeIconInProgress => TheaterFileDownloadState.ShowResumeIconInProgress(DownloadStatus);

    public bool ShowStartIconInProgress => TheaterFileDownloadState.ShowStartIconInProgress(DownloadStatus);

    /// <summary>
    /// Does nothing if the active download is the same instance. Otherwise it unsubscribes from the
    /// old download before subscribing to the new one, so this item never has more than one handler
    /// attached.
    /// </summary>
    public void AttachDownloadTracking()
    {
        var current = ActiveDownload;
        if (ReferenceEquals(_trackedDownload, current))
            return;

        if (_trackedDownload != null)
            _trackedDownload.PropertyChanged -= OnTrackedDownloadPropertyChanged;
        _trackedDownload = current;
        if (_trackedDownload != null)
            _trackedDownload.PropertyChanged += OnTrackedDownloadPropertyChanged;
    }

    public void DetachDownloadTracking()
    {
        if (_trackedDownload != null) {
            _trackedDownload.PropertyChanged -= OnTrackedDownloadPropertyChanged;
            _trackedDownload = null;
        }
    }

    private void OnTrackedDownloadPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DownloadModel.ProgressPercentage)
            or nameof(DownloadModel.Status)
            or nameof(DownloadModel.IsHlsMerging))
            RefreshDownloadState();
    }

    public void RefreshDownloadState()
    {
        // Tracking is re-attached first so that a download newly started for this file is
        // followed, and then the derived properties are raised, since they do not notify on their
        // own.
        AttachDownloadTracking();
        RaisePropertyChanged(nameof(ActiveDownload));
        RaisePropertyChanged(nameof(DownloadStatus));
        RaisePropertyChanged(nameof(DownloadProgress));
        RaisePropertyChanged(nameof(ShowDownloadingProgress));
        RaisePropertyChanged(nameof(ShowDownloadedCloud));
        RaisePropertyChanged(nameof(ShowSubtitleButton));
        RaisePropertyChanged(nameof(LocalSubtitleCount));
        RaisePropertyChanged(nameof(HasLocalSubtitles));
        RaisePropertyChanged(nameof(ShowDownloadButton));
        RaisePropertyChanged(nameof(ShowPauseIconInProgress));
        RaisePropertyChanged(nameof(ShowResumeIconInProgress));
        RaisePropertyChanged(nameof(ShowStartIconInProgress));
        RaisePropertyChanged(nameof(DisplayFileName));
        RaisePropertyChanged(nameof(DownloadedMetaText));
        RaisePropertyChanged(nameof(QualityText));
        RaisePropertyChanged(nameof(ShowQualityText));
        RaisePropertyChanged(nameof(ShowHlsBadge));
        RaisePropertyChanged(nameof(ShowDownloadedMetadataRow));
        RaisePropertyChanged(nameof(Progress));
        RaisePropertyChanged(nameof(ProgressText));
        RaisePropertyChanged(nameof(LastPlayText));
        RaisePropertyChanged(nameof(ShowWatchedIcon));
        RaisePropertyChanged(nameof(ShowPlayIcon));
        RaisePropertyChanged(nameof(ShowRunningIcon));
        RaisePropertyChanged(nameof(ShowProgressText));
        RaisePropertyChanged(nameof(ShowLastPlayText));
        RaisePropertyChanged(nameof(ShowDurationText));
        RaisePropertyChanged(nameof(ShowPlaybackRow));
    }
}
