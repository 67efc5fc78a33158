/*
 * Holds process-wide state and display rules for the theater screens. TheaterFavoriteEditorSession
 * keeps one static favorites-editor draft together with the active editor and a cover-picker flag,
 * and Clear resets them all in place. TheaterFileDownloadState finds the last transfer in the
 * global download list that matches a file's fid_original, and turns its status into
 * download-button and progress-icon visibility.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Downloader;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.UserControls.Theater.Services;

internal sealed class TheaterFavoriteEditorDraft
{
    public bool IsActive { get; set; }
    public int TotalCount { get; set; }
    public string CoverUrl { get; set; } = string.Empty;
    public TheaterMovieListCoverSelection Cover { get; set; } = new();
    public bool CoverChanged { get; set; }
    public List<TheaterFavoriteDisplayModel> Items { get; set; } = new();
    public List<string> OriginalImdbIds { get; set; } = new();
}

internal static class TheaterFavoriteEditorSession
{
    /// <summary>
    /// Draft is get-only, so Clear mutates this same instance, and any code holding a reference to
    /// it sees the reset.
    /// </summary>
    public static TheaterFavoriteEditorDraft Draft { get; } = new();
    public static UserControls.Theater.ViewModels.TheaterFavoriteEditorViewModel ActiveEditor { get; set; }
    public static bool IsCoverPickerActive { get; set; }

    public static void Clear()
    {
        Draft.IsActive = false;
        Draft.TotalCount = 0;
        Draft.CoverUrl = string.Empty;
        Draft.Cover = new TheaterMovieListCoverSelection();
        Draft.CoverChanged = false;
        Draft.Items.Clear();
        Draft.OriginalImdbIds.Clear();
        ActiveEditor = null;
        IsCoverPickerActive = false;
    }
}

internal static class TheaterFileDownloadState
{
    public static DownloadModel GetActiveDownload(int fidOriginal)
    {
        // Entries with a null FileInfo never match. When several transfers share the same
        // fid_original, the one furthest down the list wins.
        return ObroLio.App.GlobalVariable.TransferFile.DownloadLst.LastOrDefault(x => x.FileInfo?.fid_original == fidOriginal);
    }

    public static DownloadStatus GetStatus(int fidOriginal)
    {
        // With no matching transfer the status is None and the progress is 0.
        return GetActiveDownload(fidOriginal)?.Status ?? DownloadStatus.None;
    }

    public static double GetProgress(int fidOriginal)
    {
        return GetActiveDownload(fidOriginal)?.ProgressPercentage ?? 0d;
    }

    public static bool IsDownloading(DownloadStatus status)
    {
        return status is DownloadStatus.Created or DownloadStatus.Running or DownloadStatus.Paused;
    }

    /// <summary>
    /// Completed alone is not enough, because the file must also exist on disk, so a completed
    /// download whose file was removed counts as not downloaded.
    /// </summary>
    public static bool IsDownloaded(DownloadModel download)
    {
        return download != null
               && download.Status == DownloadStatus.Completed
               && !string.IsNullOrWhiteSpace(download.PathFileInfo)
               && System.IO.File.Exists(download.PathFileInfo);
    }

    /// <summary>
    /// With no transfer the button is shown. With a finished or in-progress transfer it is hidden.
    /// Otherwise it is shown only for None, Stopped, Failed, or Completed with the file missing.
    /// </summary>
    public static bool ShowDownloadButton(DownloadModel download)
    {
        if (download == null)
        {
            return true;
        }
        if (IsDownloaded(download))
        {
            return false;
        }
        if (IsDownloading(download.Status))
        {
            return false;
        }
        // Created, Running and Paused were already excluded, so Completed reaching here means the
        // file is missing. Any status outside this set hides the button.
        return download.Status is DownloadStatus.None or DownloadStatus.Stopped or DownloadStatus.Failed or DownloadStatus.Completed;
    }

    /// <summary>
    /// These three icon checks each match a single status, so at most one of the pause, resume and
    /// start icons shows at a time.
    /// </summary>
    public static bool ShowPauseIconInProgress(DownloadStatus status)
    {
        return status == DownloadStatus.Running;
    }

    public static bool ShowResumeIconInProgress(DownloadStatus status)
    {
        return status == DownloadStatus.Paused;
    }

    public static bool ShowStartIconInProgress(DownloadStatus status)
    {
        return status == DownloadStatus.Created;
    }
}
