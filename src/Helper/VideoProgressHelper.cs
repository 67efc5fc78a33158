/*
 * Works out an IMDb id for a played file and submits playback progress to the server, then tells
 * the main window view model. SavePlaybackProgressForFileAsync validates and truncates the times,
 * enriches theater saves, resolves the id and share context, then hands off to
 * SaveVideoProgressForFileAsync. Both submit paths send two concurrent requests that differ only
 * in one flag argument (0 and 1) and then call NotifyPlayProgressChanged. Awaits use
 * ConfigureAwait(false), so continuations may run off the UI thread, which is why the notification
 * marshals to the dispatcher.
 */
using Prism.Events;
using System.Threading.Tasks;
using System.Windows;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Models;
using ObroLio.Resources.Interface;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// Shared helpers to submit video playback progress (sys_progress=1) and audio history (sys_progress=0).
    /// </summary>
    public static class VideoProgressHelper
    {
        public static string ResolveImdbId(FileInfoModel fileInfo)
        {
            if (fileInfo == null)
                return null;

            // Lookup order: an episode-level bind (episode > 0), any bind id, the download's
            // TheaterMetadata id then its parent id, and finally TheaterSaveImdbId; the first
            // non-blank value wins.
            if (fileInfo.bind_imdb_info is { episode: > 0 } episodeBind && !string.IsNullOrWhiteSpace(episodeBind.imdb_id))
                return episodeBind.imdb_id;

            if (!string.IsNullOrWhiteSpace(fileInfo.bind_imdb_info?.imdb_id))
                return fileInfo.bind_imdb_info.imdb_id;

            // The preferred offline download is tried first, and the completed download matched by
            // path only when none is found.
            var download = VideoQualityHelper.FindPreferredOfflineDownload(fileInfo) ?? VideoQualityHelper.FindCompletedDownloadByPath(fileInfo.path);
            var metadata = download?.TheaterMetadata;
            if (metadata != null)
            {
                if (!string.IsNullOrWhiteSpace(metadata.imdb_id))
                    return metadata.imdb_id;

                if (!string.IsNullOrWhiteSpace(metadata.parent_imdb_id))
                    return metadata.parent_imdb_id;
            }

            if (!string.IsNullOrWhiteSpace(fileInfo.TheaterSaveImdbId))
                return fileInfo.TheaterSaveImdbId;

            return null;
        }

        public static async Task<string> ResolveImdbIdAsync(FileInfoModel fileInfo)
        {
            string imdbId = ResolveImdbId(fileInfo);
            // The network lookup runs only when no id was found locally and the file has a
            // positive oss_fid.
            if (!string.IsNullOrWhiteSpace(imdbId) || fileInfo.oss_fid <= 0)
                return imdbId;

            try
            {
                string xml = await FbInterface.File_imdb_infoAsync(fileInfo.oss_fid).ConfigureAwait(false);
                // A failed parse or a missing bind falls back to the local result, which at this
                // point is blank or null.
                return IFHandle.Analyze<ImdbBindInfoModel>(xml, out CodeMsgModel _, "")?.bind?.imdb_id ?? imdbId;
            }
            catch
            {
                return imdbId;
            }
        }

        public static async Task SavePlaybackProgressForFileAsync(FileInfoModel fileInfo, double runtimeSeconds,
            double timeSeconds, IEventAggregator eventAggregator = null, bool notifyListeners = true)
        {
            if (fileInfo == null || fileInfo.fid_original <= 0)
                return;

            // Times are truncated, so 0.9 seconds becomes 0 and nothing is saved.
            int seconds = (int)timeSeconds;
            if (seconds <= 0)
                return;

            int runtime = (int)runtimeSeconds;
            // A missing runtime is replaced by the watched position; for example 300 s played with
            // runtime 0 is sent as 300 of 300.
            if (runtime <= 0)
                runtime = seconds;

            // Runs before the id lookup so that the lookup sees whatever this changes on fileInfo.
            if (!string.IsNullOrWhiteSpace(fileInfo.TheaterSaveImdbId))
                await TvEpisodeBindHelper.EnrichEpisodeBindAsync(fileInfo).ConfigureAwait(false);

            string imdbId = await ResolveImdbIdAsync(fileInfo).ConfigureAwait(false);

            int shareFid = fileInfo.fid_share;
            int fromUid = fileInfo.uid_original;

            // The share context is looked up only for theater saves that carry neither a share fid
            // nor an origin uid.
            if (shareFid == 0 && fromUid == 0 && !string.IsNullOrWhiteSpace(fileInfo.TheaterSaveImdbId))
            {
                var context = await FileParentListHelper.ResolveFileDownloadContextAsync(fileInfo, true, false).ConfigureAwait(false);
                shareFid = context.ShareFid;
                fromUid = context.FromUid;

                if (context.ResolvedFromParentList)
                {
                    // Mutates the caller's fileInfo, copying subscribe and origin fields from the
                    // parent-list entry.
                    fileInfo.fid_subscribe = context.File.fid_subscribe;
                    fileInfo.from_uid = context.File.from_uid;
                }
            }

            await SaveVideoProgressForFileAsync(fileInfo, fileInfo.fid_original, runtime, seconds, shareFid, fromUid,
                imdbId, eventAggregator, notifyListeners).ConfigureAwait(false);
        }

        public static async Task SaveVideoProgressForFileAsync(FileInfoModel fileInfo, object fid, object runtime,
            object seconds, int shareFid, int fromUid, string imdbId, IEventAggregator eventAggregator = null, bool notifyListeners = true)
        {
            // If either submit throws, the exception propagates and no notification is sent.
            await Task.WhenAll(
                FbInterface.User_video_progress_submitAsync(fid, runtime, seconds, shareFid, fromUid, imdbId, 0, 0, null, null),
                FbInterface.User_video_progress_submitAsync(fid, runtime, seconds, shareFid, fromUid, imdbId, 0, 1, null, null)
            ).ConfigureAwait(false);

            if (eventAggregator != null && notifyListeners)
                NotifyPlayProgressChanged(eventAggregator, fid, runtime, seconds);
        }

        /// <summary>
        /// Save playback progress for audio (mp3list play) or other video clips.
        /// listId/listType are optional and are passed through to the API.
        /// </summary>
        public static async Task SaveVideoProgressAsync(object fid, object runtime, object seconds, int shareFid,
            int fromUid, string imdbId = null, int musicListFid = 0, int? listId = null, string listType = null,
            IEventAggregator eventAggregator = null, bool notifyListeners = true)
        {
            await Task.WhenAll(
                FbInterface.User_video_progress_submitAsync(fid, runtime, seconds, shareFid, fromUid, imdbId, musicListFid, 0, listId, listType),
                FbInterface.User_video_progress_submitAsync(fid, runtime, seconds, shareFid, fromUid, imdbId, musicListFid, 1, listId, listType)
            ).ConfigureAwait(false);

            if (eventAggregator != null && notifyListeners)
                NotifyPlayProgressChanged(eventAggregator, fid, runtime, seconds);
        }

        public static void NotifyPlayProgressChanged(IEventAggregator eventAggregator, object fid, object runtime, object seconds)
        {
            int duration = System.Convert.ToInt32(runtime);
            int secs = System.Convert.ToInt32(seconds);
            // over is 1 for any runtime under 420 s, or when at most 5% remains: runtime 1000 with
            // 960 watched gives 40/1000 = 0.04. A runtime of 0 takes the first branch, so the
            // division never runs.
            int over = duration < 420 || (double)(duration - secs) / duration <= 0.05 ? 1 : 0;

            void publish()
            {
                eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new()
                {
                    { PrismManager.PlayProgressChanged, null },
                    { "fid", fid },
                    { "seconds", secs },
                    { "duration", duration },
                    { "over", over }
                }));
            }

            // Publishes directly on the UI thread, otherwise blocks on a synchronous Invoke; with
            // no Application nothing is published.
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
                publish();
            else
                Application.Current?.Dispatcher?.Invoke(publish);
        }
    }
}
