/*
 * Builds, reconciles and plays video quality lists. The online path asks the quality-list API
 * through FetchQualityListAsync, and Normalize reshapes the reply into one list of HLS video
 * renditions followed by the original file. MergeWithOfflineDownloads then patches in local files
 * taken from App.GlobalVariable.TransferFile.DownloadLst. The offline paths build lists only from
 * completed download records whose files still exist on disk, and EnsurePlaybackQualityList falls
 * back through these sources in order. Every playback entry point ends in OpenPlayer, which either
 * reuses an open player window or resolves a new one from SettingConstant.PlayerMode. It then
 * publishes a MediaPlay message only after the window has loaded, so the player's view model is
 * subscribed when the message arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Downloader;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using ObroLio.Views;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using ObroLio.Resources.Commands;
using HandyControl.Tools;
using MaterialDesignThemes.Wpf;

namespace ObroLio.Resources.Helper;

/// <summary>
/// 视频质量列表获取 + 启动播放器
/// </summary>
public static class VideoQualityHelper
{
    #region 网络请求 + 数据拼装

    /// <summary>
    /// 拉取视频质量列表，并把视频文件名塞到每个质量项里。
    /// </summary>
    public static async Task<(QualityLstModel qualityLst, CodeMsgModel codeMsg)> FetchQualityListAsync(
        FileInfoModel fileInfo)
    {
        // Whatever this holds is replaced by the out argument of Analyze below.
        var codeMsg = new CodeMsgModel();
        // The API takes 0 as the share id when the share id equals the original id. For example,
        // fid_share 500 with fid_original 500 sends 0, while fid_share 700 with fid_original 500
        // sends 700.
        var fid_share = fileInfo.fid_share == fileInfo.fid_original
            ? 0
            : fileInfo.fid_share;

        // Analyze turns the raw reply into QualityLstModel and reports the code and message
        // through codeMsg; a null model marks a failed or empty reply.
        var qualityLst = IFHandle.Analyze<QualityLstModel>(
            await FbInterface.Video_quality_list_v4Async(
                fileInfo.fid_original,
                fid_share,
                fileInfo.from_uid),
            out codeMsg);

        if (qualityLst is null)
        {
            // The caller still receives the code and message so it can report why no list came
            // back.
            return (null, codeMsg);
        }

        // Normalize runs before returning, so callers always get the HLS split and the file names
        // already filled in.
        Normalize(qualityLst, fileInfo.file_name);
        return (qualityLst, codeMsg);
    }

    /// <summary>
    /// 拉取质量列表 API 中的 HLS 码率列表（hls_quality_list）与原画（org_file），
    /// 规范成统一的 <see cref="QualityLstModel"/>：
    /// - IsHls=true 时将 hls_quality_list 中 type=="audio" 的条目放入 hls_audio_list，
    ///   type=="video" 的条目填入 list，并为每项补上 file_name；
    /// - 有可用流地址的原画追加到 list 末尾。
    /// </summary>
    public static void Normalize(QualityLstModel qualityLst , string fileName)
    {
        // HLS is chosen only when hls_quality_list has entries; the null-conditional Count
        // comparison is false for a null list.
        if (qualityLst.hls_quality_list?.Count > 0)
        {
            qualityLst.IsHls = true;
            // Type is compared case-insensitively. An entry whose type is neither "audio" nor
            // "video" lands in neither list.
            qualityLst.hls_audio_list = qualityLst.hls_quality_list
                .Where(x => string.Equals(x.type, "audio", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Any list the API sent is discarded and rebuilt from the video renditions, each one
            // converted by ToVideoQualityItem.
            qualityLst.list = qualityLst.hls_quality_list
                .Where(x => string.Equals(x.type, "video", StringComparison.OrdinalIgnoreCase))
                .Select(item => ToVideoQualityItem(item, fileName))
                .ToList();

            // The original file is kept only if a nonblank stream URL resolves for it. Because it
            // is added after the renditions, it is always the last entry.
            if (qualityLst.org_file is not null &&
                !string.IsNullOrWhiteSpace(HlsDownloadHelper.ResolveItemStreamUrl(qualityLst.org_file)))
            {
                qualityLst.org_file.file_name = fileName;
                if (string.IsNullOrWhiteSpace(qualityLst.org_file.quality))
                {
                    // A blank quality label is shown as "ORG" so the original still has a name in
                    // the picker.
                    qualityLst.org_file.quality = "ORG";
                }
                qualityLst.list.Add(qualityLst.org_file);
            }
        }
        else if (qualityLst.list?.Count > 0)
        {
            // Unlike EnsureQualityFileNames, this loop overwrites every item's name, even names
            // that are not blank.
            foreach (var item in qualityLst.list)
            {
                item.file_name = fileName;
            }
        }

        // Both lists are made non-null so callers can enumerate them without checks. When neither
        // list came back, they end up empty and IsHls is left unchanged.
        qualityLst.list ??= [];
        qualityLst.hls_audio_list ??= [];
        // Fills only names that are still blank; a blank fileName leaves them as an empty string.
        EnsureQualityFileNames(qualityLst.list, fileName);
    }

    #endregion

    #region 默认规则

    /// <summary>
    /// 播放默认规则：
    /// 1. 已选中（下载/缓存完成）的清晰度优先；
    /// 2. HLS——偏好为 Auto 时选 Auto，否则选偏好清晰度，再次选首个非 Auto 清晰度；
    /// 3. 非HLS——选偏好清晰度，否则选第一项。
    /// </summary>
    public static QualityItemModel SelectDefaultQuality(QualityLstModel qualityLst, bool isVip)
    {
        // The quota rules decide from four facts per item: whether a source is playable, whether
        // it is VIP-only, whether the user is VIP, and whether a local copy exists. Items the
        // rules refuse are never returned.
        var items = (qualityLst.list ?? [])
            .Where(x => PlayerHighQualityQuotaRules.CanUseQualityForPlayback(
                HasPlayableSource(x),
                x.vip_only != 0,
                isVip,
                x.IsDownloaded || HasLocalPlaybackFile(x)))
            .ToList();
        if (items.Count == 0)
        {
            // Callers must handle null, which means no quality is allowed for playback.
            return null;
        }

        // 下载/缓存完成的清晰度默认选中（下载浮出层点击已下载项即播该视频）
        var downloaded = items.FirstOrDefault(x => x.IsSelected);
        // An item already marked IsSelected wins over the saved preference.
        if (downloaded is not null)
        {
            return downloaded;
        }

        // The default preference is OneK. A saved "Quality" value replaces it only when it parses
        // as a VideoQualityEnum name or number.
        var preferred = VideoQualityEnum.OneK;
        var qualityStr = UserInfoDatabase.GetItem("Quality");
        if (qualityStr is not null && Enum.TryParse<VideoQualityEnum>(qualityStr, out var savedQuality))
        {
            preferred = savedQuality;
        }

        if (qualityLst.IsHls)
        {
            if (preferred == VideoQualityEnum.Auto)
            {
                // If several entries are labelled "auto", the last one is taken.
                var auto = items.LastOrDefault(x =>
                    string.Equals(x.quality, "auto", StringComparison.OrdinalIgnoreCase));
                if (auto is not null)
                {
                    return auto;
                }
            }

            // Fallback chain: exact preference, then the first non-Auto item, then the first item.
            // For example, with preference FourK and items whose qly values are Auto, OneK and a
            // lower quality, the OneK item is returned.
            return items.FirstOrDefault(x => x.qly == preferred) ??
                   items.FirstOrDefault(x => x.qly != VideoQualityEnum.Auto) ??
                   items.First();
        }

        // 非HLS：按偏好，否则取第一项
        return items.FirstOrDefault(x => x.qly == preferred) ??
               items.First();
    }

    #endregion

    #region 启动播放器窗口

    /// <summary>
    /// 根据播放器类型（playerMode）解析待创建的播放器窗体类型名。
    /// playerMode取值：1=VLC播放器，2=FFmpeg原生播放器 (PlayerCore)，3=MPV 原生播放器；
    /// 对未知取值/未初始化做防御，统一回退到VLC播放器。
    /// </summary>
    public static string ResolvePlayerWindowTypeName()
    {
        var mode = App.GlobalVariable.SettingConstant.PlayerMode;
        // These strings are matched against window.GetType().Name in TryReusePlayerWindow, so they
        // must equal the window class names and stay in step with ResolvePlayerWindow.
        return mode switch
        {
            1 => "PlayerVlcWindow",
            2 => "PlayerFFmpegWindow",
            3 => "PlayerMpvWindow",
            _ => "PlayerVlcWindow",
        };
    }

    /// <summary>
    /// 按当前 SettingConstant.PlayerMode 解析要打开的播放器窗口实例。
    /// playerMode取值：1=VLC，2=FFmpeg原生播放器 (PlayerCore)，3=MPV 原生播放器；
    /// 未初始化/非法值回退到VLC。
    /// qualityLst 为 API 返回的码率列表（兼容原流程，当前未使用）。
    /// </summary>
    public static Window ResolvePlayerWindow(IContainerExtension container, QualityLstModel qualityLst)
    {
        var playerMode = App.GlobalVariable.SettingConstant.PlayerMode;
        // This mapping mirrors ResolvePlayerWindowTypeName; changing one without the other makes
        // window reuse compare against the wrong type.
        if (playerMode == 1)
        {
            return container.Resolve<PlayerVlcWindow>();
        }
        if (playerMode == 2)
        {
            return container.Resolve<PlayerFFmpegWindow>();
        }
        if (playerMode == 3)
        {
            return container.Resolve<PlayerMpvWindow>();
        }
        return container.Resolve<PlayerVlcWindow>();
    }

    /// <summary>
    /// 选择播放器类型并写入 SettingConstant（playerMode取值：1=VLC，2=FFmpeg原生播放器 (PlayerCore)，3=MPV 原生播放器），随后持久化到本地。
    /// </summary>
    public static void SavePlayerMode(int playerMode)
    {
        // Values outside 1 to 3 are ignored, so the current mode stays and nothing is written.
        if (playerMode is < 1 or > 3)
        {
            return;
        }

        App.GlobalVariable.SettingConstant.PlayerMode = playerMode;
        // The whole SettingConstant object is serialized under the "SettingConstant" key, so all
        // its other settings are persisted with the mode.
        UserInfoDatabase.SetItem("SettingConstant", JsonConvert.SerializeObject(App.GlobalVariable.SettingConstant));
    }

    #endregion

    #region 弹对话框拉取质量列表

    /// <summary>
    /// 已下载则直接本地播放；否则弹出加载窗口拉取质量列表，确认后打开播放器窗口。
    /// </summary>
    public static void PlayVideo(
        FileInfoModel fileInfo,
        IDialogService dialog,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator)
    {
        // A completed local download bypasses the loading dialog and the network request entirely.
        if (TryOpenDownloadedLocalVideo(fileInfo, container, regionManager, eventAggregator))
        {
            return;
        }

        // LoadingView receives the file under the "downloadurl" key, and the callback runs when
        // the dialog closes.
        dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
        {
            { "downloadurl", fileInfo },
        }, arg =>
        {
            // Only a Yes result carries a usable "QualityLst" parameter; any other result aborts
            // playback.
            if (arg.Result != ButtonResult.Yes)
            {
                return;
            }

            var qualityLst = arg.Parameters.GetValue<QualityLstModel>("QualityLst");
            OpenPlayer(fileInfo, qualityLst, container, regionManager, eventAggregator);
        });
    }

    /// <summary>
    /// 用已拉取的视频质量列表直接启动播放器（避免二次网络请求）。
    /// </summary>
    /// <returns>true=已启动播放器（本地文件或已有质量列表）；false=质量列表为空，未启动。</returns>
    public static bool PlayPreparedVideo(
        FileInfoModel fileInfo,
        QualityLstModel qualityLst,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator)
    {
        if (TryOpenDownloadedLocalVideo(fileInfo, container, regionManager, eventAggregator))
        {
            return true;
        }

        // A null or empty list returns false, so the caller can fall back, for example to
        // PlayVideo.
        if (qualityLst?.list?.Count > 0)
        {
            OpenPlayer(fileInfo, qualityLst, container, regionManager, eventAggregator);
            return true;
        }

        return false;
    }

    /// <summary>
    /// 任意来源（IPTV/历史记录/通用文件列表）的视频本地优先播放：
    /// 网盘已下载/已缓存的视频直接用本地文件播放，不做二次网络请求。
    /// </summary>
    /// <param name="fileInfo">待播放文件</param>
    /// <param name="container">prism容器</param>
    /// <param name="regionManager">prism为区域管理器</param>
    /// <param name="eventAggregator">prism事件聚合器</param>
    /// <returns>true=命中本地缓存并已交给播放器；false=未命中，交由调用方决定是否在线播放</returns>
    public static bool TryOpenDownloadedLocalVideo(
        FileInfoModel fileInfo,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator)
    {
        // This requires a Completed record for the same fid_original whose file still exists on
        // disk.
        if (!HasCompletedOfflineDownload(fileInfo.fid_original))
        {
            return false;
        }

        var download = FindPreferredOfflineDownload(fileInfo);
        // The caller's object is changed in place: it is marked offline and points at the chosen
        // local file.
        fileInfo.IsOffline = 1;
        if (download is not null && !string.IsNullOrWhiteSpace(download.PathFileInfo))
        {
            fileInfo.path = download.PathFileInfo;
        }

        // Episode context is attached before the player opens, so the player receives it with the
        // file.
        ApplyOfflineEpisodeBind(fileInfo, download);
        // The list comes from download records only; no API call is made here.
        var qualityLst = BuildOfflineQualityList(fileInfo);
        OpenPlayer(fileInfo, qualityLst, container, regionManager, eventAggregator);
        return true;
    }

    /// <summary>
    /// 是否存在已完成的网盘离线下载
    /// </summary>
    public static bool HasCompletedOfflineDownload(int fidOriginal)
    {
        // File.Exists returns false for a null or blank path, so records without a path never
        // count.
        return App.GlobalVariable.TransferFile.DownloadLst.Any(x =>
            x.FileInfo?.fid_original == fidOriginal &&
            x.Status == DownloadStatus.Completed &&
            File.Exists(x.PathFileInfo));
    }

    /// <summary>
    /// 优先返回最后一个已完成的 HLS 下载，否则返回最后一个已完成的下载。
    /// </summary>
    public static DownloadModel FindPreferredOfflineDownload(FileInfoModel fileInfo)
    {
        var completed = App.GlobalVariable.TransferFile.DownloadLst
            .Where(x => x.FileInfo?.fid_original == fileInfo.fid_original &&
                        x.Status == DownloadStatus.Completed &&
                        File.Exists(x.PathFileInfo))
            .ToList();
        if (completed.Count == 0)
        {
            return null;
        }

        // HLS records are preferred, then list order decides. For example, with completed
        // [original mp4, HLS 1080, HLS 720] in that order, HLS 720 is returned.
        return completed.LastOrDefault(x => x.IsM3u8Download) ??
               completed.Last();
    }

    /// <summary>
    /// 按本地路径查找已完成的离线下载记录（播放/详情中用实际输出文件定位）
    /// </summary>
    public static DownloadModel FindCompletedDownloadByPath(string localPath)
    {
        if (string.IsNullOrWhiteSpace(localPath))
        {
            return null;
        }

        // FullName resolves relative segments, so different spellings of the same path compare
        // equal; the comparison also ignores case. The last matching record wins.
        var normalizedPath = new FileInfo(localPath).FullName;
        return App.GlobalVariable.TransferFile.DownloadLst.LastOrDefault(x =>
            x.Status == DownloadStatus.Completed &&
            !string.IsNullOrWhiteSpace(x.PathFileInfo) &&
            string.Equals(new FileInfo(x.PathFileInfo).FullName, normalizedPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The audio rendition an HLS download saved beside the local file being played, as
    /// "name.lang.ext"; null when the file is no such download or it saved no audio.
    /// </summary>
    public static string? FindOfflineAudioFile(string playbackUrl)
    {
        // Only an existing local path can map to a download record; URLs yield null.
        var download = File.Exists(playbackUrl) ? FindCompletedDownloadByPath(playbackUrl) : null;
        // The pattern `is not > 0` is true for a null download, a null size or a size of zero or
        // less, and each of these returns null.
        if (download?.AudioSizeBytes is not > 0)
            return null;
        // ChangeExtension replaces the video extension with the language (or "audio"). For
        // example, "movie.mp4" with language "en" gives the stem "movie.en".
        var stem = Path.GetFileName(Path.ChangeExtension(download.PathFileInfo, download.AudioLanguage ?? "audio"));
        // Lists "movie.en.*" in the same folder and keeps only names whose part before the last
        // dot equals the stem exactly. So "movie.en.m4a" matches but "movie.en.x.m4a" does not.
        return Directory.EnumerateFiles(Path.GetDirectoryName(download.PathFileInfo)!, stem + ".*").FirstOrDefault(x => Path.GetFileNameWithoutExtension(x) == stem);
    }

    /// <summary>
    /// 将下载记录中的 TMDB 剧集上下文绑定到播放列表项/搜索行（IPTV 离线等无 bind_imdb_info 的场景）。
    /// </summary>
    public static void ApplyOfflineEpisodeBind(FileInfoModel fileInfo, DownloadModel download = null)
    {
        if (fileInfo is null)
        {
            return;
        }

        // An existing episode identity on the file is kept and never overwritten.
        if (PlayerEpisodeContextRules.HasEpisodeIdentity(
                fileInfo.bind_imdb_info?.episode ?? 0,
                fileInfo.bind_imdb_info?.imdb_id))
        {
            return;
        }

        // Without a record passed in, lookup by file id comes first (only for positive ids), then
        // lookup by local path.
        if (download is null)
        {
            if (fileInfo.fid_original > 0)
            {
                download = FindPreferredOfflineDownload(fileInfo);
            }

            download ??= FindCompletedDownloadByPath(fileInfo.path);
        }

        if (download is null)
        {
            return;
        }

        // The record's own bound info is preferred over TheaterMetadata; metadata is consulted
        // only when that info is missing or not a usable TV episode.
        var download_info = download.FileInfo?.bind_imdb_info;

        // Besides the hint rule, the episode number must be positive before the binding is copied.
        if (download_info is not null &&
            PlayerEpisodeContextRules.HasLocalTvEpisodeHint(
                download_info.episode,
                download_info.imdb_id,
                download_info.parent_imdb_id ?? download_info.parent_imdb_info?.imdb_id,
                download_info.type) &&
            download_info.episode > 0)
        {
            fileInfo.bind_imdb_info = download_info;
            return;
        }

        var meta = download.TheaterMetadata;
        if (meta is not null &&
            PlayerEpisodeContextRules.HasLocalTvEpisodeHint(
                meta.episode,
                meta.imdb_id,
                meta.parent_imdb_id,
                meta.media_type))
        {
            // Theater metadata is applied through TheaterOfflineService when it describes a local
            // TV episode.
            TheaterOfflineService.ApplyMetadataToFile(fileInfo, meta);
        }
    }

    /// <summary>
    /// 播放用的文件信息：结合离线下载记录中的 TMDB 剧集绑定（如 A.Knight.s01e04.mkv）
    /// </summary>
    public static FileInfoModel ResolveOfflinePlaybackFile(FileInfoModel offlineFile)
    {
        var download = FindCompletedDownloadByPath(offlineFile.path);
        // With no record, or a record without FileInfo, the caller's object is returned, marked
        // offline and still given a chance at episode binding.
        if (download?.FileInfo == null)
        {
            offlineFile.IsOffline = 1;
            ApplyOfflineEpisodeBind(offlineFile, download);
            return offlineFile;
        }

        // The record's file info forms the base. The caller's path always wins, while name, size
        // and extension replace the base only when the caller has them set.
        var downloadFileInfo = download.FileInfo;
        downloadFileInfo.IsOffline = 1;
        downloadFileInfo.path = offlineFile.path;

        if (!string.IsNullOrWhiteSpace(offlineFile.file_name))
        {
            downloadFileInfo.file_name = offlineFile.file_name;
        }

        if (offlineFile.file_size > 0)
        {
            downloadFileInfo.file_size = offlineFile.file_size;
        }

        if (!string.IsNullOrWhiteSpace(offlineFile.ext))
        {
            downloadFileInfo.ext = offlineFile.ext;
        }

        ApplyOfflineEpisodeBind(downloadFileInfo, download);
        return downloadFileInfo;
    }

    /// <summary>
    /// 播放离线下载的本地文件（文件不存在则提示）
    /// </summary>
    public static void PlayOfflineLocalFile(
        FileInfoModel offlineFile,
        IDialogService dialog,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator,
        IEnumerable<FileInfoModel> siblingOfflineFiles = null)
    {
        // A blank or missing path shows a tooltip with code -1 instead of trying to open anything.
        if (string.IsNullOrWhiteSpace(offlineFile.path) || !File.Exists(offlineFile.path))
        {
            dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
            {
                { "Msg", new CodeMsgModel { code = -1, msg = "Offline file does not exist" } },
            });
            return;
        }

        var playbackFile = ResolveOfflinePlaybackFile(offlineFile);
        // Dispatch uses the caller's extension, not the resolved file's.
        var fileExtension = offlineFile.Extension;

        if (fileExtension == FileExtension.Video)
        {
            // Video still goes through PlayVideo, which tries the local download first and
            // otherwise fetches online qualities.
            PlayVideo(playbackFile, dialog, container, regionManager, eventAggregator);
        }
        else if (fileExtension == FileExtension.Audio)
        {
            // Siblings are narrowed to non-folder audio files and resolved like the current file.
            // The single-item fallback applies only when no siblings were passed; siblings with no
            // audio give an empty playlist.
            var audioFiles = siblingOfflineFiles?
                                 .Where(x => x.is_dir == 0 && x.Extension == FileExtension.Audio)
                                 .Select(ResolveOfflinePlaybackFile)
                                 .ToList() ??
                             [playbackFile];

            // The current item is cleared before the playlist is replaced; then the switch command
            // starts playbackFile and the player is shown as a mini page.
            App.GlobalVariable.AudioPlayer.FileInfoML = null;
            App.GlobalVariable.AudioPlayer.Files = new System.Collections.ObjectModel.ObservableCollection<FileInfoModel>(audioFiles);
            App.GlobalVariable.AudioPlayer.AudioSwitchCommand.Execute(playbackFile);
            App.GlobalVariable.AudioPlayer.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.MiniPage);
        }
        else if (fileExtension == FileExtension.Image)
        {
            // Images are passed as given, without resolving download records.
            var imageFiles = siblingOfflineFiles?
                                 .Where(x => x.is_dir == 0 && x.Extension == FileExtension.Image)
                                 .ToList() ??
                             [offlineFile];

            dialog.Show(PrismManager.ImageBrowserView, new DialogParameters
            {
                { "value", offlineFile },
                { "Files", imageFiles },
            });
        }
        else if (fileExtension == FileExtension.Epub)
        {
            // expired_date is the current UTC time in whole seconds since 1970-01-01 plus 12 ×
            // 3600 = 43200 seconds, which puts the expiry twelve hours ahead. The JSON payload is
            // then encrypted with BoxEncryption.
            var token = JsonEncryption.BoxEncryption(
                JsonConvert.SerializeObject(new Dictionary<string, object>
                {
                    { "fid", playbackFile.fid_original },
                    { "uid", App.GlobalVariable.UserInfo?.uid_v2 },
                    { "mobi", 1 },
                    { "expired_date", (int)(TimeZoneInfo.ConvertTimeToUtc(DateTime.Now) - new DateTime(1970, 1, 1)).TotalSeconds + 12 * 3600 },
                }), "YOUR_EPUB_TOKEN_KEY");

            // If ProcessStartCommand is null, nothing opens.
            ControlCommands.ProcessStartCommand?.Execute(
                $"https://www.obrolio.example/file/read_epub?data={token}&sort=1");
        }
        else
        {
            // Any other file type is handed to ProcessStartCommand with its local path.
            ControlCommands.ProcessStartCommand?.Execute(offlineFile.path);
        }
    }

    /// <summary>
    /// 播放已完成的离线下载项
    /// </summary>
    public static void PlayCompletedDownload(
        DownloadModel download,
        IDialogService dialog,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator)
    {
        // Records that are not completed, or whose file is gone, are ignored silently.
        if (download.Status != DownloadStatus.Completed ||
            string.IsNullOrWhiteSpace(download.PathFileInfo) ||
            !File.Exists(download.PathFileInfo))
        {
            return;
        }

        var fileInfo = BuildFileInfoFromDownload(download);

        if (fileInfo.Extension == FileExtension.Video)
        {
            // Resolve by path first so the episode binding and names come from the record, then
            // build the list by file id.
            var playbackFile = ResolveOfflinePlaybackFile(fileInfo);
            var qualityLst = BuildOfflineQualityList(playbackFile);
            // When the id lookup finds nothing, for example because the record has no FileInfo,
            // this one record becomes a single-item list.
            if (qualityLst.list is null || qualityLst.list.Count == 0)
            {
                qualityLst = CreateOfflineQualityListFromDownload(download);
            }

            OpenPlayer(playbackFile, qualityLst, container, regionManager, eventAggregator);
        }
        else
        {
            // Siblings are every completed download with an existing file, whatever folder it sits
            // in. A null TransferFile yields null, and PlayOfflineLocalFile then falls back to a
            // one-item list.
            var offlineFiles = App.GlobalVariable.TransferFile?.DownloadLst?
                .Where(x => x.Status == DownloadStatus.Completed && File.Exists(x.PathFileInfo))
                .Select(BuildFileInfoFromDownload);
            PlayOfflineLocalFile(fileInfo, dialog, container, regionManager, eventAggregator, offlineFiles);
        }
    }

    /// <summary>
    /// 从单条下载记录构建离线质量列表（本地文件作为唯一且选中的质量项）。
    /// </summary>
    private static QualityLstModel CreateOfflineQualityListFromDownload(DownloadModel download)
    {
        var qualityLst = new QualityLstModel
        {
            IsHls = download.IsM3u8Download,
            list = [],
            hls_audio_list = [],
        };

        // A stored snapshot is cloned so later edits leave it unchanged. Without one, direct
        // downloads default to quality "ORG" with both org flags set to 1, and HLS downloads
        // default to an empty quality with both flags set to 0.
        var item = download.QualitySnapshot is not null
            ? CloneQualityItem(download.QualitySnapshot)
            : new QualityItemModel
            {
                quality = download.SelectedQuality ?? (download.IsM3u8Download ? string.Empty : "ORG"),
                file_name = download.FileInfo?.file_name ?? Path.GetFileName(download.PathFileInfo),
                file_size = download.FileInfo?.file_size ?? 0,
                org = download.IsM3u8Download ? 0 : 1,
                final_org = download.IsM3u8Download ? 0 : 1,
            };

        // Pointing download_url and LocalFilePath at the local file and clearing m3u8_url makes
        // ResolvePlaybackUrl return the local path.
        item.download_url = download.PathFileInfo;
        item.m3u8_url = string.Empty;
        item.IsDownloaded = true;
        // Marked selected so SelectDefaultQuality returns this item first.
        item.IsSelected = true;
        item.LocalFilePath = download.PathFileInfo;
        // For HLS, the recorded SelectedQuality overrides the snapshot's label.
        if (download.IsM3u8Download && !string.IsNullOrWhiteSpace(download.SelectedQuality))
        {
            item.quality = download.SelectedQuality;
        }

        qualityLst.list.Add(item);
        return qualityLst;
    }

    /// <summary>
    /// 从下载记录构建离线文件信息（用于播放/打开本地文件）
    /// </summary>
    public static FileInfoModel BuildFileInfoFromDownload(DownloadModel download)
    {
        // A JSON round trip yields a separate object, so the fields set below do not touch the
        // stored record.
        var fileInfo = download.FileInfo is not null
            ? JsonConvert.DeserializeObject<FileInfoModel>(JsonConvert.SerializeObject(download.FileInfo))
            : new FileInfoModel();

        // The path always comes from the record, even when the stored file info has one.
        fileInfo.path = download.PathFileInfo;
        fileInfo.IsOffline = 1;

        if (string.IsNullOrWhiteSpace(fileInfo.file_name))
        {
            fileInfo.file_name = Path.GetFileName(download.PathFileInfo);
        }

        if (string.IsNullOrWhiteSpace(fileInfo.ext))
        {
            // The extension is stored without its dot, so "movie.mkv" gives "mkv" and a name
            // without an extension gives an empty string.
            fileInfo.ext = Path.GetExtension(download.PathFileInfo).TrimStart('.');
        }

        if (File.Exists(download.PathFileInfo))
        {
            // The size on disk replaces the stored size.
            fileInfo.file_size = new FileInfo(download.PathFileInfo).Length;
        }

        ApplyOfflineEpisodeBind(fileInfo, download);
        return fileInfo;
    }

    /// <summary>
    /// 播放前确保存在可用质量列表，必要时使用离线下载记录补齐。
    /// </summary>
    public static QualityLstModel EnsurePlaybackQualityList(FileInfoModel fileInfo, QualityLstModel qualityLst)
    {
        // The online list is used only if, after merging local downloads, at least one item has a
        // playable source.
        if (qualityLst?.list is { Count: > 0 })
        {
            var merged = MergeWithOfflineDownloads(qualityLst, fileInfo);
            if (merged.list is not null && merged.list.Any(HasPlayableSource))
            {
                return merged;
            }
        }

        // Next, all completed downloads for this file id are tried.
        var offlineQualityLst = BuildOfflineQualityList(fileInfo);
        if (offlineQualityLst.list is { Count: > 0 })
        {
            return offlineQualityLst;
        }

        // Then a single record found by path, or else by id, is tried.
        var offlineDownload = FindCompletedDownloadByPath(fileInfo.path) ??
                              FindPreferredOfflineDownload(fileInfo);
        if (offlineDownload is not null)
        {
            return CreateOfflineQualityListFromDownload(offlineDownload);
        }

        // As a last local resort, an existing file at fileInfo.path becomes a lone "ORG" item.
        if (!string.IsNullOrWhiteSpace(fileInfo.path) && File.Exists(fileInfo.path))
        {
            return new QualityLstModel
            {
                IsHls = false,
                list =
                [
                    new QualityItemModel
                    {
                        quality = "ORG",
                        file_name = fileInfo.file_name,
                        file_size = fileInfo.file_size,
                        org = 1,
                        final_org = 1,
                        download_url = fileInfo.path,
                        LocalFilePath = fileInfo.path,
                        IsDownloaded = true,
                        IsSelected = true,
                    },
                ],
            };
        }

        // Never returns null: it returns the original list, even if unplayable, or a new empty
        // one.
        return qualityLst ?? new QualityLstModel { list = [] };
    }

    /// <summary>
    /// 从下载记录构建本地可播放的视频质量列表（仅包含已完成文件）
    /// </summary>
    public static QualityLstModel BuildOfflineQualityList(FileInfoModel fileInfo)
    {
        if (App.GlobalVariable.TransferFile?.DownloadLst is null)
        {
            return new QualityLstModel { IsHls = false, list = [] };
        }

        // Ordering by IdCompleted means that Last picks the record with the highest IdCompleted.
        var completed = App.GlobalVariable.TransferFile.DownloadLst
            .Where(x => x.FileInfo?.fid_original == fileInfo.fid_original &&
                        x.Status == DownloadStatus.Completed &&
                        File.Exists(x.PathFileInfo))
            .OrderBy(x => x.IdCompleted)
            .ToList();

        if (completed.Count == 0)
        {
            return new QualityLstModel { IsHls = false, list = [] };
        }

        // The preferred record's snapshot decides which item is selected below.
        var fallback = completed.LastOrDefault(x => x.IsM3u8Download) ?? completed.Last();
        // IsHls is true if any record is HLS, even when direct downloads are mixed in.
        var hasHls = completed.Any(x => x.IsM3u8Download);
        var qualityLst = new QualityLstModel
        {
            IsHls = hasHls,
            list = [],
            hls_audio_list = [],
        };

        foreach (var download in completed)
        {
            // FileInfo is non-null here because a null FileInfo makes the ?. comparison with an
            // int id false in the filter.
            var item = download.QualitySnapshot is not null
                ? CloneQualityItem(download.QualitySnapshot)
                : new QualityItemModel
                {
                    quality = download.SelectedQuality ?? (download.IsM3u8Download ? string.Empty : "ORG"),
                    file_name = download.FileInfo.file_name,
                    file_size = download.FileInfo.file_size,
                    org = download.IsM3u8Download ? 0 : 1,
                    final_org = download.IsM3u8Download ? 0 : 1,
                };

            item.download_url = download.PathFileInfo;
            item.m3u8_url = string.Empty;
            // The record's name replaces any name carried in the snapshot.
            item.file_name = download.FileInfo.file_name;
            item.IsDownloaded = true;
            item.LocalFilePath = download.PathFileInfo;
            if (download.IsM3u8Download && !string.IsNullOrWhiteSpace(download.SelectedQuality))
            {
                item.quality = download.SelectedQuality;
            }

            qualityLst.list.Add(item);
        }

        // Selection comes from matching the preferred record's snapshot. Unlike
        // CreateOfflineQualityListFromDownload, no item is marked selected directly.
        DownloadQualityMatcher.ApplySelection(qualityLst.list, fallback.QualitySnapshot);
        EnsureQualityFileNames(qualityLst.list, fileInfo.file_name);
        // Original-file items come first, then higher numeric qly values. For example, an org item
        // and items with qly 2 and 5 sort as org, 5, 2.
        qualityLst.list = qualityLst.list
            .OrderByDescending(x => x.org == 1 || x.final_org == 1)
            .ThenByDescending(x => (int)x.qly)
            .ToList();
        return qualityLst;
    }

    /// <summary>
    /// 查找已完成的m3u8下载记录（最近完成的优先）
    /// </summary>
    public static DownloadModel FindCompletedHlsDownload(int fidOriginal)
    {
        var completed = GetCompletedDownloads(fidOriginal);
        // GetCompletedDownloads orders by IdCompleted, so this is the HLS record with the highest
        // IdCompleted.
        return completed.LastOrDefault(x => x.IsM3u8Download);
    }

    /// <summary>
    /// 获取指定文件的全部已完成下载记录
    /// </summary>
    public static List<DownloadModel> GetCompletedDownloads(int fidOriginal)
    {
        if (App.GlobalVariable.TransferFile?.DownloadLst is null)
        {
            return [];
        }

        // Unlike FindPreferredOfflineDownload, blank paths are excluded explicitly and the result
        // is ordered by IdCompleted.
        return App.GlobalVariable.TransferFile.DownloadLst
            .Where(x => x.FileInfo?.fid_original == fidOriginal &&
                        x.Status == DownloadStatus.Completed &&
                        !string.IsNullOrWhiteSpace(x.PathFileInfo) &&
                        File.Exists(x.PathFileInfo))
            .OrderBy(x => x.IdCompleted)
            .ToList();
    }

    /// <summary>
    /// 是否有可用网络连接
    /// </summary>
    public static bool IsNetworkAvailable()
    {
        // This reports whether any network interface is up; it does not prove the API is
        // reachable.
        return NetworkInterface.GetIsNetworkAvailable();
    }

    /// <summary>
    /// 解析实际用于拉流的地址（本地文件优先）
    /// </summary>
    public static string ResolvePlaybackUrl(QualityItemModel item)
    {
        if (item is null)
        {
            return string.Empty;
        }

        // A local file is used only when the item is marked downloaded and the file exists.
        if (item.IsDownloaded &&
            !string.IsNullOrWhiteSpace(item.LocalFilePath) &&
            File.Exists(item.LocalFilePath))
        {
            return item.LocalFilePath;
        }

        // OnlineStreamUrl, set by PatchDownloadedQualityItem, keeps the stream reachable after
        // download_url has been replaced with a local path.
        if (!string.IsNullOrWhiteSpace(item.OnlineStreamUrl))
        {
            return item.OnlineStreamUrl;
        }

        // download_url may still be a stream URL or a local path; an empty string means there is
        // no source.
        return item.download_url ?? string.Empty;
    }

    /// <summary>
    /// 是否存在可用的本地离线文件（仅本地、无网络时也应允许切换）
    /// </summary>
    public static bool HasLocalPlaybackFile(QualityItemModel item)
    {
        if (item is null)
        {
            return false;
        }

        // An existing LocalFilePath counts even if IsDownloaded is false; a download_url file
        // counts only when IsDownloaded is set.
        if (!string.IsNullOrWhiteSpace(item.LocalFilePath) && File.Exists(item.LocalFilePath))
        {
            return true;
        }

        return item.IsDownloaded &&
               !string.IsNullOrWhiteSpace(item.download_url) &&
               File.Exists(item.download_url);
    }

    /// <summary>
    /// 是否存在可用的播放源（本地离线优先，其次在线流）
    /// </summary>
    public static bool HasPlayableSource(QualityItemModel item)
    {
        // The final decision is left to the quota rules, given the resolved URL and the local-file
        // flag.
        return item is not null &&
               PlayerHighQualityQuotaRules.HasPlayableSource(ResolvePlaybackUrl(item), HasLocalPlaybackFile(item));
    }

    /// <summary>
    /// 高清不可用（离线无文件）或高清额度已用完时弹出提示
    /// </summary>
    public static void ShowHighQualityUnavailable(IDialogService dialog)
    {
        // With a null dialog service nothing is shown. Only a Yes result acts, and it is routed by
        // the "Action" parameter.
        dialog?.ShowDialog(PrismManager.HighQualityUnavailableView, null, result =>
        {
            if (result.Result != ButtonResult.Yes)
            {
                return;
            }

            var action = result.Parameters?.GetValue<string>("Action");
            if (action == "Details")
            {
                // "Details" opens settings directly at the space, speed and flow page.
                dialog.ShowDialog(PrismManager.SettingView, new DialogParameters
                {
                    { "value", PrismManager.SettingSpaceSpeedFlowView },
                });
            }
            else if (action == "Upgrade")
            {
                // UseShellExecute is required for a URL to open in the default browser, because
                // .NET Core defaults it to false.
                Process.Start(new ProcessStartInfo("https://www.obrolio.example/plan")
                {
                    UseShellExecute = true,
                });
            }
        });
    }

    /// <summary>
    /// 合并在线质量列表与本地下载记录，供播放器运行时切换
    /// </summary>
    public static QualityLstModel MergeWithOfflineDownloads(QualityLstModel onlineQualityLst, FileInfoModel fileInfo)
    {
        var completed = GetCompletedDownloads(fileInfo.fid_original);
        // With no downloads or no list, the input is returned unchanged.
        if (completed.Count == 0 || onlineQualityLst.list is null)
        {
            return onlineQualityLst;
        }

        // The selected item is captured before patching so the selection can be applied again
        // afterward.
        var selected = onlineQualityLst.list.FirstOrDefault(x => x.IsSelected);

        foreach (var download in completed)
        {
            // Each completed download patches its matching item; a download with no matching item
            // is not added.
            var item = DownloadQualityMatcher.FindMatchingListItemForDownload(onlineQualityLst.list, download);
            if (item is not null)
            {
                PatchDownloadedQualityItem(item, download);
            }
        }

        // The selection is applied again to the matching item, or to the captured item itself. The
        // list is changed in place and the same object is returned.
        if (selected is not null)
        {
            var match = DownloadQualityMatcher.FindMatchingListItem(onlineQualityLst.list, selected);
            DownloadQualityMatcher.ApplySelection(onlineQualityLst.list, match ?? selected);
        }

        EnsureQualityFileNames(onlineQualityLst.list, fileInfo.file_name);
        return onlineQualityLst;
    }

    /// <summary>
    /// The API reports success only with code 1; every other code counts as failure.
    /// </summary>
    public static bool IsApiSuccess(CodeMsgModel code)
    {
        return code.code == 1;
    }

    /// <summary>
    /// 拉取最新质量列表并合并本地下载记录；仅网络可用时返回有效 API 数据。
    /// </summary>
    public static async Task<QualityLstModel> TryFetchMergedQualityListAsync(
        FileInfoModel fileInfo,
        QualityLstModel currentList = null)
    {
        // Offline, null tells callers to keep the list they already have.
        if (!IsNetworkAvailable())
        {
            return null;
        }

        var (fetched, codeMsg) = await FetchQualityListAsync(fileInfo);
        // Either an API failure or an empty list gives null rather than a partial list.
        if (!IsApiSuccess(codeMsg) || fetched?.list is not { Count: > 0 })
        {
            return null;
        }

        // The user's current choice carries over: the selected item, or else the first item with a
        // download_url, is matched in the fresh list and marked selected.
        if (currentList?.list is not null)
        {
            var selection = currentList.list.FirstOrDefault(x => x.IsSelected) ??
                            currentList.list.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.download_url));
            if (selection is not null)
            {
                var match = DownloadQualityMatcher.FindMatchingListItem(fetched.list, selection);
                if (match is not null)
                {
                    match.IsSelected = true;
                }
            }
        }

        return MergeWithOfflineDownloads(fetched, fileInfo);
    }

    /// <summary>
    /// 从下载记录汇总已下载的音轨语言（支持双语下载）
    /// </summary>
    public static HashSet<string> GetDownloadedAudioValues(DownloadModel download)
    {
        // The set ignores case, so "EN" and "en" are stored once.
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Direct downloads carry no separate audio tracks, so the set stays empty.
        if (!download.IsM3u8Download)
        {
            return values;
        }

        // The single AudioLanguage and the list of selected HLS audio values are both collected,
        // which covers dual-audio downloads.
        if (!string.IsNullOrWhiteSpace(download.AudioLanguage))
        {
            values.Add(download.AudioLanguage.Trim());
        }

        if (download.SelectedHlsAudioValues is null)
        {
            return values;
        }

        foreach (var value in download.SelectedHlsAudioValues)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value.Trim());
            }
        }

        return values;
    }

    /// <summary>
    /// Marks which audio tracks of the current quality were saved with its download. Only a
    /// downloaded quality whose record can be found gets any marks.
    /// </summary>
    public static void ApplyDownloadedAudioMarks(
        List<AudioInfoModel> audioList,
        QualityItemModel currentQuality)
    {
        // All marks are cleared first, so marks left over from a previous quality disappear.
        foreach (var audio in audioList)
        {
            audio.IsDownloadedAudio = false;
        }

        if (audioList.Count == 0 || currentQuality?.IsDownloaded != true)
        {
            return;
        }

        // The record is looked up by LocalFilePath, or by download_url when that is blank.
        var download = FindCompletedDownloadByPath(
            !string.IsNullOrWhiteSpace(currentQuality.LocalFilePath)
                ? currentQuality.LocalFilePath
                : currentQuality.download_url);
        if (download is null)
        {
            return;
        }

        var downloadedValues = GetDownloadedAudioValues(download);
        if (downloadedValues.Count == 0)
        {
            return;
        }

        foreach (var audio in audioList)
        {
            audio.IsDownloadedAudio = MatchesDownloadedAudio(audio, downloadedValues);
        }
    }

    /// <summary>
    /// A track matches when any value matches its language, or appears case-insensitively in its
    /// description or url. For example, "en" matches a description of "English".
    /// </summary>
    private static bool MatchesDownloadedAudio(AudioInfoModel audio, HashSet<string> downloadedValues)
    {
        foreach (var value in downloadedValues)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(audio.lang) &&
                LangMatches(audio.lang, value))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(audio.description) &&
                audio.description.Contains(value, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The type pattern also covers a null url.
            if (audio.url is string url &&
                url.Contains(value, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Compares a track language with a downloaded value after trimming and lowercasing.
    /// </summary>
    private static bool LangMatches(string trackLang, string value)
    {
        var track = trackLang.Trim().ToLowerInvariant();
        var wanted = value.Trim().ToLowerInvariant();
        if (track == wanted)
        {
            return true;
        }

        // Each alias group counts as one language: en, eng and english; and zh, chi, zho and cmn.
        if ((track is "en" or "eng" or "english") &&
            (wanted is "en" or "eng" or "english"))
        {
            return true;
        }

        if ((track is "zh" or "chi" or "zho" or "cmn") &&
            (wanted is "zh" or "chi" or "zho" or "cmn"))
        {
            return true;
        }

        // A prefix in either direction matches, so "en" matches "en-us" and "pt-br" matches "pt".
        return track.StartsWith(wanted, StringComparison.OrdinalIgnoreCase) ||
               wanted.StartsWith(track, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Points an online item at its downloaded file while keeping the online source available for
    /// switching.
    /// </summary>
    private static void PatchDownloadedQualityItem(QualityItemModel item, DownloadModel download)
    {
        item.IsDownloaded = true;
        item.LocalFilePath = download.PathFileInfo;
        // An existing OnlineStreamUrl is kept. A local path is never stored as the online URL.
        if (string.IsNullOrWhiteSpace(item.OnlineStreamUrl))
        {
            var onlinePath = HlsDownloadHelper.ResolveItemStreamUrl(item) ?? item.download_url;
            if (!string.IsNullOrWhiteSpace(onlinePath) && !File.Exists(onlinePath))
            {
                item.OnlineStreamUrl = onlinePath;
            }
        }

        // From here on download_url is the local file.
        item.download_url = download.PathFileInfo;
        if (download.IsM3u8Download)
        {
            // Clearing m3u8_url for HLS downloads stops the item from being treated as a stream.
            item.m3u8_url = string.Empty;
        }

        // Size on disk first, else the record's size when positive; otherwise the item's size is
        // left unchanged.
        if (File.Exists(download.PathFileInfo))
        {
            item.file_size = new FileInfo(download.PathFileInfo).Length;
        }
        else if (download.FileInfo?.file_size > 0)
        {
            item.file_size = download.FileInfo.file_size;
        }
    }

    /// <summary>
    /// 从下载记录构建离线质量列表（用于播放完成的离线文件）
    /// </summary>
    public static QualityLstModel BuildOfflineQualityList(DownloadModel download)
    {
        // The lookup uses the record's file id, so every completed download of that file is
        // included, not only this one.
        var fileInfo = download.FileInfo;
        return BuildOfflineQualityList(fileInfo);
    }

    /// <summary>
    /// Field-by-field copy; IsSelected is not among the copied fields.
    /// </summary>
    private static QualityItemModel CloneQualityItem(QualityItemModel source)
    {
        return new QualityItemModel
        {
            sort = source.sort,
            quality = source.quality,
            label = source.label,
            type = source.type,
            m3u8_url = source.m3u8_url,
            download_url = source.download_url,
            bitrate = source.bitrate,
            file_name = source.file_name,
            file_size = source.file_size,
            vip_only = source.vip_only,
            hdr = source.hdr,
            fps = source.fps,
            format = source.format,
            org = source.org,
            final_org = source.final_org,
            is_265 = source.is_265,
            IsDownloaded = source.IsDownloaded,
            LocalFilePath = source.LocalFilePath,
            OnlineStreamUrl = source.OnlineStreamUrl,
        };
    }

    /// <summary>
    /// 把 FileInfoModel + QualityLstModel 发送给播放器，并 Show 播放器窗口。<br/>
    /// 已存在的同类型播放器窗口会被复用。
    /// </summary>
    public static void OpenPlayer(
        FileInfoModel fileInfo,
        QualityLstModel qualityLst,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator)
    {
        // 已有播放器窗口时复用：直接切换视频并激活（不到主屏另开窗口）
        if (TryReusePlayerWindow() is { } existingWindow)
        {
            // A loaded window already shows a video, so its progress is saved before the switch.
            PublishMediaPlayWhenReady(existingWindow, eventAggregator, fileInfo, qualityLst,
                existingWindow.IsLoaded);
            WindowHelper.SetWindowToForeground(existingWindow);
            return;
        }

        // The qualityLst argument does not affect which window is chosen; only PlayerMode does.
        var playerWindow = ResolvePlayerWindow(container, qualityLst);
        // The region manager is attached so the regions inside the player window resolve.
        RegionManager.SetRegionManager(playerWindow, regionManager);

        if (!playerWindow.IsVisible)
        {
            playerWindow.Show();
        }
        WindowHelper.SetWindowToForeground(playerWindow);

        // 在播放器窗口加载完成、ViewModel 已订阅事件之后再发送视频。
        PublishMediaPlayWhenReady(playerWindow, eventAggregator, fileInfo, qualityLst, false);
    }

    /// <summary>
    /// 复用已存在的、与当前播放器类型一致的播放器窗口，其余播放器窗口按规则关闭。
    /// 这样切链接、切文件都在同一个窗口里更换视频，不会重新打开新窗口。
    /// </summary>
    private static Window TryReusePlayerWindow()
    {
        // Without an Application there are no windows to reuse.
        var app = Application.Current;
        // The list is copied so that closing windows does not change it; the decision's indexes
        // refer to this copy.
        var openWindows = app?.Windows.Cast<Window>().ToList();
        if (openWindows is null)
        {
            return null;
        }

        var playerTypeName = ResolvePlayerWindowTypeName();
        // One candidate is built per window, in the same order, so the returned indexes map back
        // to openWindows.
        var decision = PlayerWindowOpenRules.Decide(
            playerTypeName,
            openWindows.Select(window => new PlayerWindowCandidate(
                window.GetType().Name,
                window.IsVisible,
                window.IsLoaded)).ToList());

        foreach (var index in decision.CloseIndexes)
        {
            ClosePlayerWindowInstance(openWindows[index]);
        }

        // Reuse happens only when the decision says so and its index is inside the copied list.
        if (decision.Kind != PlayerWindowOpenKind.ReuseExisting ||
            decision.ReuseIndex < 0 ||
            decision.ReuseIndex >= openWindows.Count)
        {
            return null;
        }

        return openWindows[decision.ReuseIndex];
    }

    /// <summary>
    /// Closes one player window; an MPV window is prepared for replacement first.
    /// </summary>
    private static void ClosePlayerWindowInstance(Window window)
    {
        try
        {
            if (window is PlayerMpvWindow mpvWindow)
            {
                mpvWindow.PrepareForReplaceClose();
            }

            window.Close();
        }
        catch (Exception)
        {
            // 播放器关闭异常不阻断新播放器窗口创建。
        }
    }

    /// <summary>
    /// 在播放器窗口ViewModel已订阅事件（或窗口已渲染可收事件）时发布 MediaPlay。
    /// saveProgressBeforeSwitch=true 时附带 SaveProgressBeforeSwitch 标记（切换链接/切换质量场景）。
    /// </summary>
    public static void PublishMediaPlayWhenReady(
        Window playerWindow,
        IEventAggregator eventAggregator,
        FileInfoModel fileInfo,
        QualityLstModel qualityLst,
        bool saveProgressBeforeSwitch = false)
    {
        // "MediaPlay" and "SaveProgressBeforeSwitch" act as flags through their keys alone; their
        // values are null.
        void PublishMediaPlay()
        {
            var parameters = new Dictionary<string, object>
            {
                { "MediaPlay", null },
                { "FileInfo", fileInfo },
                { "QualityLst", qualityLst },
            };

            if (saveProgressBeforeSwitch)
            {
                parameters["SaveProgressBeforeSwitch"] = null;
            }

            // The message is addressed to PrismManager.PlayerViewModel through MessageSentEvent.
            eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.PlayerViewModel, parameters));
        }

        // Queuing at Loaded priority delays publishing until pending loading work on the window's
        // dispatcher has run.
        if (playerWindow.IsLoaded || playerWindow.IsVisible)
        {
            // 已经渲染过的窗口：等下一次 UI 循环让 ViewModel 的事件订阅真正生效
            playerWindow.Dispatcher.BeginInvoke(PublishMediaPlay, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else
        {
            // The handler is declared first so the lambda can remove itself, which makes it run
            // once.
            RoutedEventHandler loadedHandler = null;
            loadedHandler = (_, _) =>
            {
                playerWindow.Loaded -= loadedHandler;
                playerWindow.Dispatcher.BeginInvoke(PublishMediaPlay, System.Windows.Threading.DispatcherPriority.Loaded);
            };
            playerWindow.Loaded += loadedHandler;
        }
    }

    /// <summary>
    /// 把 HLS 码率项转换为视频质量项（流地址同时写入 download_url 与 m3u8_url）。
    /// </summary>
    private static QualityItemModel ToVideoQualityItem(QualityItemModel item, string fileName)
    {
        // The same stream URL fills download_url and m3u8_url, and an "h265" format, in any case,
        // sets is_265 to 1.
        var streamUrl = HlsDownloadHelper.ResolveItemStreamUrl(item);
        return new QualityItemModel
        {
            sort = item.sort,
            quality = item.quality,
            label = item.label,
            is_265 = string.Equals(item.format, "h265", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
            download_url = streamUrl,
            m3u8_url = streamUrl,
            bitrate = item.bitrate,
            file_name = string.IsNullOrWhiteSpace(fileName) ? string.Empty : fileName,
            vip_only = item.vip_only,
            hdr = item.hdr,
            fps = item.fps,
            file_size = item.file_size,
            format = item.format,
            type = item.type,
        };
    }

    /// <summary>
    /// Fills blank item names before display; a null list is ignored.
    /// </summary>
    public static void PrepareQualityListForDisplay(QualityLstModel qualityLst, string fallbackFileName = null)
    {
        if (qualityLst is null)
        {
            return;
        }

        qualityLst.list ??= [];
        // The name comes from the fallback argument, else the first nonblank name in the list,
        // else an empty string.
        var fileName = fallbackFileName ??
                       qualityLst.list.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.file_name))?.file_name ??
                       string.Empty;

        EnsureQualityFileNames(qualityLst.list, fileName);
    }

    /// <summary>
    /// Only blank names are filled, and a blank fileName becomes an empty string; a null sequence
    /// is ignored.
    /// </summary>
    private static void EnsureQualityFileNames(IEnumerable<QualityItemModel> items, string fileName)
    {
        if (items is null)
        {
            return;
        }

        var name = string.IsNullOrWhiteSpace(fileName) ? string.Empty : fileName;
        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.file_name))
            {
                item.file_name = name;
            }
        }
    }

    #endregion
}
