/*
 * Resolves which file to play for a theater item, prepares it, and starts playback behind a
 * loading dialog. Play requests flow through PlayTheaterFileAsync. It runs
 * PrepareTheaterPlaybackFileAsync and the quality-list fetch as a task handed to the loading
 * dialog, then plays or shows a tooltip from the dialog's result callback. Preparation copies
 * saved theater progress, share context and IMDB binding onto the FileInfoModel, which the player
 * receives. The private binding helpers fill only fields that are still empty or non-positive, so
 * values already on the file are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.Services;

internal static class TheaterPlaybackHelper {
    /// <summary>点击继续观看画像（片名标题旁「继续」）。</summary>
    public static async Task ContinuePlayAsync(
        TheaterMediaModel media,
        TheaterSectionType? sectionType,
        IDialogService dialog,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator) {
        // Only the saved movie_progress can supply a file to resume; a media item without it does
        // nothing.
        TheaterPlayProgressModel? progress = media.movie_progress;
        if (progress == null)
            return;

        int playFid = ResolvePlayFid(progress);
        if (playFid <= 0)
            return;

        await PlayFileByFidAsync(playFid, progress, media, dialog, container, regionManager, eventAggregator);
    }

    /// <summary>剧集卡「继续」按钮。</summary>
    public static async Task PlayFileByFidAsync(
        int fid,
        TheaterPlayProgressModel theaterProgress,
        TheaterMediaModel media,
        IDialogService dialog,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator) {
        // The fid is copied into fid_org as well, so preparation has an id to fall back on when
        // fid_original is unset.
        await PlayTheaterFileAsync(
            new FileInfoModel { fid = fid, fid_org = fid },
            theaterProgress,
            media,
            dialog,
            container,
            regionManager,
            eventAggregator).ConfigureAwait(true);
    }

    public static async Task<bool> PlayTheaterFileAsync(
        FileInfoModel inputFile,
        TheaterPlayProgressModel theaterProgress,
        TheaterMediaModel media,
        IDialogService dialog,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator) {
        // The session number is compared again in the dialog callback; if IsCurrent no longer
        // accepts it, that callback shows and plays nothing.
        int playSession = TheaterPlaybackStartGuard.BeginSession();
        // These locals are written by the preparation task and read later by the dialog result
        // callback, so the two communicate only through them.
        FileInfoModel? prepared = null;
        bool noPlayable = false;
        QualityLstModel? qualityLst = null;
        CodeMsgModel qualityError = new CodeMsgModel();
        Exception? error = null;
        bool played = false;

        try {
            await RunOnUiThreadAsync(() => {
                // The task is started before ShowDialog and passed to the loading view under the
                // key "task".
                Task task = PrepareAndPlayAsync();
                dialog.ShowDialog(
                    PrismManager.LoadingView,
                    new DialogParameters { { "task", task } },
                    result => {
                        ShowDialogResult(result);
                    });

                async Task PrepareAndPlayAsync() {
                    try {
                        // Yielding makes PrepareAndPlayAsync hand back its task at once, so
                        // ShowDialog is reached before any preparation work runs; the later
                        // ConfigureAwait(false) calls let the rest continue off the UI thread.
                        await Task.Yield();

                        prepared = await PrepareTheaterPlaybackFileAsync(
                            inputFile, theaterProgress, media).ConfigureAwait(false);
                        // A missing file or a non-video extension is recorded as a flag rather
                        // than an exception, so the callback can show the localized no-playable
                        // message.
                        if (prepared == null || prepared.Extension != FileExtension.Video) {
                            noPlayable = true;
                            return;
                        }

                        // A completed offline download skips the quality fetch, leaving qualityLst
                        // null and qualityError unchanged for PlayPreparedVideo.
                        if (VideoQualityHelper.HasCompletedOfflineDownload(prepared.fid_original))
                            return;

                        (qualityLst, qualityError) = await VideoQualityHelper.FetchQualityListAsync(prepared)
                            .ConfigureAwait(false);

                        if (qualityLst?.list?.Count > 0)
                            qualityLst = VideoQualityHelper.MergeWithOfflineDownloads(qualityLst, prepared);
                    }
                    catch (Exception ex) {
                        // Failures are captured instead of thrown, because nothing awaits this
                        // task here; the callback reports error.Message.
                        error = ex;
                    }
                }

                void ShowDialogResult(IDialogResult arg) {
                    if (!TheaterPlaybackStartGuard.IsCurrent(playSession))
                        return;

                    // Only a Yes result continues; any other result ends the flow with nothing
                    // shown.
                    if (arg.Result != ButtonResult.Yes)
                        return;

                    if (error != null) {
                        dialog.ShowDialog(PrismManager.TooltipView,
                            new DialogParameters {
                                { "Msg", new CodeMsgModel { code = -1, msg = error.Message } }
                            });
                        return;
                    }

                    if (noPlayable || prepared == null) {
                        dialog.ShowDialog(PrismManager.TooltipView,
                            new DialogParameters {
                                { "Msg", new CodeMsgModel { code = -1, msg = Lang.TheaterNoPlayableFiles } }
                            });
                        return;
                    }

                    // A zero qualityError code is replaced by the generic no-playable message; any
                    // other code is shown as the fetch returned it.
                    if (VideoQualityHelper.PlayPreparedVideo(prepared, qualityLst, container, regionManager, eventAggregator)) {
                        played = true;
                    } else {
                        dialog.ShowDialog(PrismManager.TooltipView,
                            new DialogParameters {
                                {
                                    "Msg",
                                    qualityError.code == 0
                                        ? new CodeMsgModel { code = -1, msg = Lang.TheaterNoPlayableFiles }
                                        : qualityError
                                }
                            });
                    }
                }
            }).ConfigureAwait(true);

            // played is true only if the callback has already run and PlayPreparedVideo succeeded
            // by the time the UI action returns.
            return played;
        }
        catch (Exception ex) {
            // Reached for exceptions thrown outside the preparation task, such as from ShowDialog
            // or the dispatcher invoke; the tooltip is marshalled back to the UI thread.
            await RunOnUiThreadAsync(() => {
                dialog.ShowDialog(PrismManager.TooltipView,
                    new DialogParameters {
                        { "Msg", new CodeMsgModel { code = -1, msg = ex.Message } }
                    });
            }).ConfigureAwait(true);
            return false;
        }
    }

    public static TheaterPlayProgressModel? ResolveTheaterProgressForPlay(FileInfoModel fileInfo, TheaterMediaModel? media) {
        // Saved progress is used as is when its last_play_fid equals the file's fid or
        // fid_original, e.g. last_play_fid 42 with fid 10 and fid_original 42.
        if (ShouldApplyTheaterProgress(fileInfo, media?.movie_progress))
            return media!.movie_progress;

        ProgressFileInfoModel? local = fileInfo.video_progress;
        // Without a matching theater record, local progress is converted only when it has a
        // positive runtime; otherwise there is nothing to resume.
        if (local == null || local.runtime <= 0)
            return null;

        return new TheaterPlayProgressModel {
            last_play_fid = fileInfo.fid_original,
            seconds = local.seconds,
            runtime = local.runtime,
            last_play_time = local.last_time,
            over = local.over,
            imdb_id = fileInfo.bind_imdb_info?.imdb_id ?? string.Empty,
            season = fileInfo.bind_imdb_info?.season ?? 0,
            episode = fileInfo.bind_imdb_info?.episode ?? 0,
            share_fid = fileInfo.fid_subscribe,
            from_uid = fileInfo.from_uid
        };
    }

    private static Task RunOnUiThreadAsync(Action action) {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application or when already on the dispatcher thread, the action runs inline
        // and any exception it throws reaches the caller directly.
        if (dispatcher == null || dispatcher.CheckAccess()) {
            action();
            return Task.CompletedTask;
        }

        // Off the UI thread the action is queued; awaiting the returned task rethrows whatever the
        // action threw.
        return dispatcher.InvokeAsync(action).Task;
    }

    public static async Task<FileInfoModel?> PrepareTheaterPlaybackFileAsync(
        FileInfoModel inputFile,
        TheaterPlayProgressModel? theaterProgress,
        TheaterMediaModel? media) {
        if (inputFile == null)
            return null;

        // fid_original wins when positive; e.g. fid_original 0 and fid 7 give 7, which is then
        // written into fid and fid_org if those are non-positive.
        int fid = inputFile.fid_original > 0 ? inputFile.fid_original : inputFile.fid;
        if (fid <= 0)
            return null;

        if (inputFile.fid <= 0)
            inputFile.fid = fid;
        if (inputFile.fid_org <= 0)
            inputFile.fid_org = fid;

        // Progress is written onto the input first, so any path that keeps this object already
        // carries it before the lookups below.
        SeedTheaterVideoProgress(inputFile, theaterProgress);

        FileParentListResult parentList = await FileParentListHelper.GetParentListAsync(inputFile).ConfigureAwait(false);
        FileInfoModel fileInfo;
        // Three sources in order: the parent-list result, the input itself when it has a name or a
        // real fid_original, or a fresh file_info lookup.
        if (parentList.Success && parentList.CurrentFile != null) {
            fileInfo = FileParentListHelper.PrepareDownloadFile(inputFile, parentList);
        } else if (!string.IsNullOrWhiteSpace(inputFile.file_name) || inputFile.fid_original > 0) {
            fileInfo = inputFile;
        } else {
            FileInfoModel? detailed = IFHandle.Analyze<FileInfoModel>(
                await FbInterface.File_infoAsync(fid).ConfigureAwait(false),
                out _, "file");
            if (detailed == null)
                return null;
            fileInfo = detailed;
            // A file_info result does not come from the input object, so the caller's binding,
            // progress and share fields are copied back onto it.
            MergeTheaterPlaybackMetadata(fileInfo, inputFile);
        }

        FileDownloadContext downloadContext = await FileParentListHelper
            .ResolveFileDownloadContextAsync(fileInfo, isTheaterDownload: true, forceParentList: false)
            .ConfigureAwait(false);
        fileInfo = downloadContext.File;
        // The download context may hand back a different object, so the caller's metadata is
        // merged again; when it is the same object this changes nothing.
        MergeTheaterPlaybackMetadata(fileInfo, inputFile);

        // Runs after both merges, so theater progress replaces any video_progress carried over
        // from the input.
        ApplyTheaterProgress(fileInfo, theaterProgress, media);

        if (media != null && !media.IsMovie)
            await TvEpisodeBindHelper.EnrichEpisodeBindAsync(fileInfo).ConfigureAwait(false);

        return fileInfo;
    }

    /// <summary>合并前台/临时读库携带的元数据，避免 file_info 覆盖后丢失集号绑定。</summary>
    private static void MergeTheaterPlaybackMetadata(FileInfoModel target, FileInfoModel source) {
        // Each field is copied only when the source has a non-empty or positive value, so a sparse
        // source never clears the target.
        if (!string.IsNullOrWhiteSpace(source.TheaterSaveImdbId))
            target.TheaterSaveImdbId = source.TheaterSaveImdbId;
        if (source.bind_imdb_info != null && !string.IsNullOrWhiteSpace(source.bind_imdb_info.imdb_id))
            target.bind_imdb_info = source.bind_imdb_info;
        if (source.video_progress != null)
            target.video_progress = source.video_progress;
        if (source.fid_subscribe > 0)
            target.fid_subscribe = source.fid_subscribe;
        if (source.from_uid > 0)
            target.from_uid = source.from_uid;
    }

    public static void PlayFile(FileInfoModel fileInfo, IDialogService dialog, IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator) {
        if (fileInfo.Extension != FileExtension.Video) {
            dialog.ShowDialog(PrismManager.TooltipView,
                new DialogParameters {
                    { "Msg", new CodeMsgModel { code = -1, msg = Lang.TheaterNoPlayableFiles } }
                });
            return;
        }

        VideoQualityHelper.PlayVideo(fileInfo, dialog, container, regionManager, eventAggregator);
    }

    /// <summary>从剧集文件列表播放视频。</summary>
    public static async Task PlayFolderFileAsync(
        FileInfoModel partialFile,
        FileInfoModel? subscribeFile,
        IDialogService dialog,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator) {
        if (partialFile == null)
            return;

        // Without a separate subscribe file, the partial file supplies its own share context, but
        // only when its fid_org is positive.
        ApplySubscribeContext(partialFile, subscribeFile ?? (partialFile.fid_org > 0 ? partialFile : null));
        // No progress or media is passed, so ApplyTheaterProgress only calls the media overload
        // with null media, which returns at once and adds no IMDB binding.
        await PlayTheaterFileAsync(
            partialFile, null, null, dialog, container, regionManager, eventAggregator).ConfigureAwait(true);
    }

    private static void ApplySubscribeContext(FileInfoModel fileInfo, FileInfoModel? subscribeFile) {
        if (subscribeFile == null)
            return;

        // from_uid prefers the subscribe file's from_uid, then its uid; with neither positive, the
        // target's from_uid is left as it was.
        fileInfo.fid_subscribe = subscribeFile.fid_original;
        if (subscribeFile.from_uid > 0)
            fileInfo.from_uid = subscribeFile.from_uid;
        else if (subscribeFile.uid > 0)
            fileInfo.from_uid = subscribeFile.uid;
    }

    public static FileInfoModel? SelectPreferredFile(IEnumerable<FileInfoModel> files) {
        List<FileInfoModel> videos = files.Where(file => file.Extension == FileExtension.Video).ToList();
        if (videos.Count == 0)
            return null;

        // The most recently watched video wins, with larger size breaking ties; e.g. two files
        // both with no progress (0) pick the larger one.
        return videos
            .OrderByDescending(file => file.video_progress?.last_time ?? 0)
            .ThenByDescending(file => file.file_size)
            .FirstOrDefault();
    }

    public static void ApplyTheaterProgressForFile(FileInfoModel fileInfo, TheaterPlayProgressModel? theaterProgress, TheaterMediaModel? media = null) {
        ApplyTheaterProgress(fileInfo, theaterProgress, media);
    }

    /// <summary>按剧场媒体补全 bind_imdb_info。</summary>
    public static void EnsureTheaterImdbBinding(FileInfoModel fileInfo, TheaterMediaModel? media) {
        if (media == null)
            return;

        // The media IMDB id takes priority over the progress id, and TheaterSaveImdbId is
        // overwritten even when both are blank and the result is null.
        string? listImdb = ResolveTheaterListImdbId(media, media.movie_progress);
        fileInfo.TheaterSaveImdbId = listImdb;
        EnsureTheaterImdbBinding(
            fileInfo,
            listImdb,
            media.parent_imdb_id,
            media.type,
            media.movie_progress?.season ?? media.season,
            media.movie_progress?.episode ?? media.episode);
    }

    /// <summary>播放剧集子项前补全 TV bind。</summary>
    public static void EnsureEpisodePlaybackBinding(
        FileInfoModel fileInfo,
        TheaterMediaModel? media,
        Episode_listItem? episode = null,
        int season = -1,
        TheaterPlayProgressModel? theaterProgress = null) {
        // The media-wide binding is applied first; the episode item or progress below then refines
        // it.
        EnsureTheaterImdbBinding(fileInfo, media);

        if (episode != null) {
            int ep = episode.episode;
            string? epImdb = string.IsNullOrWhiteSpace(episode.imdb_id) ? null : episode.imdb_id.Trim();
            if (ep > 0 || !string.IsNullOrWhiteSpace(epImdb)) {
                // Season comes from the explicit argument when positive, then progress, then
                // media, and -1 leaves the bind's season untouched.
                int s = season > 0 ? season : (media?.movie_progress?.season ?? media?.season ?? -1);
                fileInfo.bind_imdb_info ??= new ImdbInfoModel();
                if (!string.IsNullOrWhiteSpace(epImdb))
                    fileInfo.bind_imdb_info.imdb_id = epImdb!;
                if (ep > 0)
                    fileInfo.bind_imdb_info.episode = ep;
                if (s > 0)
                    fileInfo.bind_imdb_info.season = s;
                ApplySeriesImdbToEpisodeBind(fileInfo, episode.parent_imdb_id, media);
                return;
            }
        }

        if (theaterProgress == null || string.IsNullOrWhiteSpace(theaterProgress.imdb_id))
            return;
        // The progress fallback applies only to the file the progress last played, checked by fid
        // or fid_original.
        if (!ShouldApplyTheaterProgress(fileInfo, theaterProgress))
            return;

        fileInfo.bind_imdb_info ??= new ImdbInfoModel();
        fileInfo.bind_imdb_info.imdb_id = theaterProgress.imdb_id;
        if (theaterProgress.season > 0)
            fileInfo.bind_imdb_info.season = theaterProgress.season;
        if (theaterProgress.episode > 0)
            fileInfo.bind_imdb_info.episode = theaterProgress.episode;
        ApplySeriesImdbToEpisodeBind(fileInfo, media?.parent_imdb_id, media);
    }

    /// <summary>剧集文件 bind 使用剧 IMDB，不能用文件 media 列表里的集级 IMDB。</summary>
    private static void ApplySeriesImdbToEpisodeBind(
        FileInfoModel fileInfo,
        string? parentImdbId,
        TheaterMediaModel? media) {
        // The series id comes from the explicit parent id, then media.parent_imdb_id,
        // media.imdb_id and TheaterSaveImdbId; ?? skips only nulls, so an empty parent_imdb_id
        // ends the chain and nothing is written.
        string? series = !string.IsNullOrWhiteSpace(parentImdbId)
            ? parentImdbId
            : media?.parent_imdb_id ?? media?.imdb_id ?? fileInfo.TheaterSaveImdbId;
        if (!string.IsNullOrWhiteSpace(series)) {
            // Both callers create bind_imdb_info before this point, so it is non-null here.
            fileInfo.bind_imdb_info.parent_imdb_id = series;
            fileInfo.TheaterSaveImdbId = series;
        }

        // Type 3 is set every time, even when no series id was found.
        fileInfo.bind_imdb_info.type = 3;
    }

    public static bool ShouldApplyTheaterProgress(FileInfoModel fileInfo, TheaterPlayProgressModel? theaterProgress) {
        if (theaterProgress == null || theaterProgress.last_play_fid <= 0)
            return false;

        // A file can be identified by either id, so progress saved under fid_original still
        // matches a file whose fid differs.
        return theaterProgress.last_play_fid == fileInfo.fid
            || theaterProgress.last_play_fid == fileInfo.fid_original;
    }

    private static int ResolvePlayFid(TheaterPlayProgressModel progress) {
        if (progress.last_play_fid > 0)
            return progress.last_play_fid;
        return 0;
    }

    private static void ApplyTheaterProgress(FileInfoModel fileInfo, TheaterPlayProgressModel? theaterProgress, TheaterMediaModel? media = null) {
        if (theaterProgress == null) {
            EnsureTheaterImdbBinding(fileInfo, media);
            return;
        }

        // A finished title is reset to start over: over 1 with seconds 3000 and runtime 3600
        // becomes seconds 0, over 0, runtime 3600.
        bool isCompleted = theaterProgress.over == 1;

        fileInfo.video_progress = new ProgressFileInfoModel {
            seconds = isCompleted ? 0 : theaterProgress.seconds,
            runtime = theaterProgress.runtime,
            last_time = theaterProgress.last_play_time,
            over = isCompleted ? 0 : theaterProgress.over
        };

        if (theaterProgress.share_fid > 0) {
            fileInfo.fid_subscribe = theaterProgress.share_fid;
            // A positive share_fid overwrites both share fields together, including from_uid when
            // the progress holds 0 there.
            fileInfo.from_uid = theaterProgress.from_uid;
        }

        string? listImdb = ResolveTheaterListImdbId(media, theaterProgress);
        fileInfo.TheaterSaveImdbId = listImdb;
        string? parentImdb = media?.parent_imdb_id;
        int mediaType = media?.type ?? 0;
        // Progress season and episode win when positive; otherwise media values are used even if
        // zero, and -1 only when media is null.
        int season = theaterProgress.season > 0 ? theaterProgress.season : media?.season ?? -1;
        int episode = theaterProgress.episode > 0 ? theaterProgress.episode : media?.episode ?? -1;
        EnsureTheaterImdbBinding(fileInfo, listImdb, parentImdb, mediaType, season, episode);
    }

    /// <summary>先写入库进度，供前台播放器首帧使用。</summary>
    private static void SeedTheaterVideoProgress(FileInfoModel fileInfo, TheaterPlayProgressModel? theaterProgress) {
        if (theaterProgress == null)
            return;

        bool isCompleted = theaterProgress.over == 1;
        // Same mapping as ApplyTheaterProgress, so the early seed and the final progress agree for
        // the same record.
        fileInfo.video_progress = new ProgressFileInfoModel {
            seconds = isCompleted ? 0 : theaterProgress.seconds,
            runtime = theaterProgress.runtime,
            last_time = theaterProgress.last_play_time,
            over = isCompleted ? 0 : theaterProgress.over
        };
    }

    private static string? ResolveTheaterListImdbId(TheaterMediaModel? media, TheaterPlayProgressModel? theaterProgress) {
        // Whitespace ids are treated as missing, so a blank media id falls through to the progress
        // id.
        string? mediaImdb = string.IsNullOrWhiteSpace(media?.imdb_id) ? null : media!.imdb_id;
        string? progressImdb = string.IsNullOrWhiteSpace(theaterProgress?.imdb_id) ? null : theaterProgress!.imdb_id;
        return mediaImdb ?? progressImdb;
    }

    /// <summary>将剧场列表 IMDB 写入 bind。</summary>
    private static void EnsureTheaterImdbBinding(
        FileInfoModel fileInfo,
        string? listImdbId,
        string? parentImdbId = null,
        int mediaType = 0,
        int season = -1,
        int episode = -1) {
        // Without a list IMDB id there is nothing to bind, so the file is left unchanged.
        if (fileInfo == null || string.IsNullOrWhiteSpace(listImdbId))
            return;

        // A positive season or episode, or media type 3, marks this as episode playback.
        bool isEpisodePlayback = episode > 0 || season > 0
                                 || mediaType == 3;

        // An existing bound id is never replaced here; only its missing metadata is filled.
        if (fileInfo.bind_imdb_info != null && !string.IsNullOrWhiteSpace(fileInfo.bind_imdb_info.imdb_id)) {
            ApplyBindMetadata(fileInfo.bind_imdb_info, listImdbId, parentImdbId, mediaType, season, episode,
                isEpisodePlayback);
            return;
        }

        // Episode playback under media type 2 creates no bind here, so the episode-specific path
        // can supply the episode's own id.
        if (isEpisodePlayback && mediaType == 2)
            return;

        // e.g. mediaType 1 with season and episode -1 is not episode playback, giving a new bind
        // with the list id and type 1.
        fileInfo.bind_imdb_info = new ImdbInfoModel { imdb_id = listImdbId };
        ApplyBindMetadata(fileInfo.bind_imdb_info, listImdbId, parentImdbId, mediaType, season, episode,
            isEpisodePlayback);
    }

    /// <summary>补全 bind 类型与集号。</summary>
    private static void ApplyBindMetadata(
        ImdbInfoModel bind,
        string listImdbId,
        string? parentImdbId,
        int mediaType,
        int season,
        int episode,
        bool isEpisodePlayback) {
        if (isEpisodePlayback && mediaType == 2) {
            // Under type 2 the parent id falls back to the list id, and an existing parent_imdb_id
            // is kept.
            string? series = string.IsNullOrWhiteSpace(parentImdbId) ? listImdbId : parentImdbId;
            if (!string.IsNullOrWhiteSpace(series) && string.IsNullOrWhiteSpace(bind.parent_imdb_id))
                bind.parent_imdb_id = series;
            // Type 3 is chosen only if the bind already has an episode; this check runs before the
            // episode is filled below, so a bind with episode 0 gets episode 4 but keeps its unset
            // type.
            if (bind.type <= 0 && bind.episode > 0)
                bind.type = 3;
        } else if (mediaType > 0 && bind.type <= 0) {
            bind.type = mediaType;
        }

        // Outside episode playback, a supplied parent id fills an empty parent_imdb_id.
        if (!isEpisodePlayback && !string.IsNullOrWhiteSpace(parentImdbId) && string.IsNullOrWhiteSpace(bind.parent_imdb_id))
            bind.parent_imdb_id = parentImdbId;
        // Season and episode fill only non-positive slots, so values bound earlier are never
        // overwritten.
        if (season > 0 && bind.season <= 0)
            bind.season = season;
        if (episode > 0 && bind.episode <= 0)
            bind.episode = episode;
    }
}
