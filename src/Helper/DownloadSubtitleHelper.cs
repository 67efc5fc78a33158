using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ObroLio.Resources.Helper;

/// <summary>
/// Subtitles of downloaded videos: listed by file_subtitle_list, fetched from their download URLs
/// and saved beside the video as "video.lang.sid.ext", so players find them next to the file. The
/// subtitle files beside a video are its offline subtitles.
/// </summary>
internal static class DownloadSubtitleHelper
{
    private static readonly string[] SubtitleExtensions = { ".srt", ".ass", ".ssa", ".vtt", ".sub" };

    public static string NormalizeLangCode(string? lang) =>
        string.IsNullOrWhiteSpace(lang) ? string.Empty : lang.Trim().Replace('_', '-').ToLowerInvariant();

    public static async Task<SubtitleLstModel?> FetchSubtitleListAsync(DownloadModel download) =>
        IFHandle.Analyze<SubtitleLstModel>(await FbInterface.File_subtitle_listAsync(download.FileInfo.fid_original, download.FileInfo.uid_original), out _);

    public static string BuildSubtitleFilePath(DownloadModel download, SubtitleItemModel subtitle)
    {
        var extension = Path.GetExtension(subtitle.url?.Split('?')[0]);
        var lang = NormalizeLangCode(subtitle.lang ?? subtitle.language);
        return Path.Combine(Path.GetDirectoryName(download.PathFileInfo) ?? string.Empty,
            $"{Path.GetFileNameWithoutExtension(download.PathFileInfo)}.{(lang.Length > 0 ? lang : "und")}.{subtitle.sid}{(string.IsNullOrWhiteSpace(extension) ? ".srt" : extension)}");
    }

    /// <summary>
    /// The subtitle files beside the video whose names start with the video's own name.
    /// </summary>
    private static List<string> GetLocalSubtitleFiles(DownloadModel download)
    {
        var directory = Path.GetDirectoryName(download.PathFileInfo);
        if (string.IsNullOrWhiteSpace(download.PathFileInfo) || !Directory.Exists(directory))
            return new List<string>();

        var prefix = Path.GetFileNameWithoutExtension(download.PathFileInfo) + ".";
        return Directory.EnumerateFiles(directory)
            .Where(x => Path.GetFileName(x).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        && SubtitleExtensions.Contains(Path.GetExtension(x), StringComparer.OrdinalIgnoreCase))
            .ToList();
    }

    public static int GetLocalSubtitleCount(DownloadModel download) => GetLocalSubtitleFiles(download).Count;

    public static void DeleteSubtitleCache(DownloadModel download)
    {
        foreach (var file in GetLocalSubtitleFiles(download))
        {
            try { File.Delete(file); } catch { }
        }
    }

    public static async Task SaveSubtitlesAsync(DownloadModel download, List<SubtitleItemModel> subtitles)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(download.PathFileInfo)!);
        foreach (var subtitle in subtitles.Where(x => !string.IsNullOrWhiteSpace(x.url)))
        {
            // A subtitle that cannot be saved is skipped, so one bad file does not stop the rest.
            try
            {
                await File.WriteAllTextAsync(BuildSubtitleFilePath(download, subtitle), await IFHandle.ApiGetRequestAsync(subtitle.url));
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Saves one subtitle for a video that has none beside it yet: the one the list names for the
    /// file, else the first of the download's subtitle language, else the first listed.
    /// </summary>
    public static async Task TryAutoDownloadSubtitlesAsync(DownloadModel download)
    {
        if (!download.IsVideoDownload || GetLocalSubtitleCount(download) > 0)
            return;

        try
        {
            var list = await FetchSubtitleListAsync(download);
            var subtitles = list?.srt_list?.Where(x => x.subtitles != null).SelectMany(x => x.subtitles).ToList() ?? new List<SubtitleItemModel>();
            var subtitle = !string.IsNullOrWhiteSpace(list?.subtitle?.url) ? list!.subtitle
                : subtitles.FirstOrDefault(x => !string.IsNullOrWhiteSpace(download.SubtitleLanguage) && NormalizeLangCode(x.lang ?? x.language) == download.SubtitleLanguage)
                  ?? subtitles.FirstOrDefault();
            if (subtitle == null)
                return;

            await SaveSubtitlesAsync(download, new List<SubtitleItemModel> { subtitle });
            System.Windows.Application.Current?.Dispatcher.Invoke(download.NotifySubtitleStateChanged);
        }
        catch (Exception) { }
    }

    public static void ShowSubtitleDownloadDialog(DownloadModel download, IDialogService dialog, Action? onClosed) =>
        dialog.ShowDialog(PrismManager.TransferSubtitlesDownloadView, new DialogParameters { { "Download", download } }, _ => onClosed?.Invoke());

    /// <summary>
    /// The completed download whose file is the quality being played, if it plays from disk.
    /// </summary>
    public static DownloadModel? ResolveOfflineDownload(FileInfoModel fileInfo, QualityItemModel videoInfo) =>
        videoInfo?.IsDownloaded == true
            ? VideoQualityHelper.FindCompletedDownloadByPath(string.IsNullOrWhiteSpace(videoInfo.LocalFilePath) ? videoInfo.download_url : videoInfo.LocalFilePath)
            : null;

    /// <summary>
    /// Adds the subtitle files beside the video as an "Offline" group of local subtitles.
    /// </summary>
    public static void AppendOfflineSubtitleGroup(SubtitleLstModel list, DownloadModel download)
    {
        var files = GetLocalSubtitleFiles(download);
        if (files.Count == 0)
            return;

        list.srt_list ??= new ObservableCollection<SubtitleLangItemModel>();
        list.srt_list.Add(new SubtitleLangItemModel
        {
            language = "Offline",
            subtitles = new ObservableCollection<SubtitleItemModel>(files.Select(x => new SubtitleItemModel
            {
                Type = SubtitleType.LocalSubtitle,
                url = x,
                name = Path.GetFileName(x),
                lang = GetOfflineSubtitleLang(download.PathFileInfo, x)
            }))
        });
    }

    /// <summary>
    /// The part of a subtitle's name right after the video's own name: "Movie.en.srt" and
    /// "Movie.en.7.srt" beside "Movie.mp4" give "en".
    /// </summary>
    public static string? GetOfflineSubtitleLang(string videoPath, string subtitlePath) =>
        Path.GetFileNameWithoutExtension(subtitlePath)[Path.GetFileNameWithoutExtension(videoPath).Length..].Split('.', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

    /// <summary>
    /// Marks the stored offline choice (its file name, else its language) in the "Offline" group.
    /// </summary>
    public static void ApplySelectedOfflineSubtitle(SubtitleLstModel list, DownloadModel download)
    {
        var subtitles = list.srt_list?.LastOrDefault(x => string.Equals(x.language, "Offline", StringComparison.OrdinalIgnoreCase))?.subtitles;
        if (subtitles == null)
            return;

        var selected = subtitles.FirstOrDefault(x => !string.IsNullOrWhiteSpace(download.SubtitleFilename) && string.Equals(Path.GetFileName(x.url), download.SubtitleFilename, StringComparison.OrdinalIgnoreCase))
                       ?? subtitles.FirstOrDefault(x => !string.IsNullOrWhiteSpace(download.SubtitleLanguage) && NormalizeLangCode(x.lang) == download.SubtitleLanguage);
        foreach (var subtitle in subtitles)
            subtitle.IsSelected = ReferenceEquals(subtitle, selected);
    }
}
