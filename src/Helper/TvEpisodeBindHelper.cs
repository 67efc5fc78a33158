/*
 * Decides the episode bind (bind_imdb_info) of a file. It first drops a bind that points at a
 * series rather than an episode, then tries an offline bind, and otherwise asks the server,
 * preferring imdb_info over bind. Every return after the null check writes the earlier
 * TheaterSaveImdbId back when it was not blank. The result is true only when an episode bind was
 * found.
 */
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using System;
using System.Threading.Tasks;

namespace ObroLio.Resources.Helper
{
    internal static class TvEpisodeBindHelper
    {
        public static async Task<bool> EnrichEpisodeBindAsync(FileInfoModel fileInfo)
        {
            if (fileInfo == null)
                return false;

            string theaterListImdbId = fileInfo.TheaterSaveImdbId;

            if (HasWrongSeriesBind(fileInfo, theaterListImdbId))
                fileInfo.bind_imdb_info = null;

            VideoQualityHelper.ApplyOfflineEpisodeBind(fileInfo, null);
            var bind = fileInfo.bind_imdb_info;
            // The server is skipped only when an episode bind already exists and
            // ShouldSkipImdbLookup agrees.
            if (bind?.episode > 0 &&
                PlayerNextPlaybackRules.ShouldSkipImdbLookup(true, bind.imdb_id, fileInfo.IsOffline == 1))
            {
                RestoreTheaterListImdbId(fileInfo, theaterListImdbId);
                return true;
            }

            // oss_fid is preferred and fid_original is the fallback; if neither is positive, no
            // request is made and the result is false.
            int fid = fileInfo.oss_fid > 0 ? fileInfo.oss_fid : fileInfo.fid_original;
            if (fid <= 0)
            {
                RestoreTheaterListImdbId(fileInfo, theaterListImdbId);
                return false;
            }

            var raw = PlayerNextPlaybackRules.ShouldUseFileImdbInfoV2(fileInfo.oss_fid)
                ? await FbInterface.File_imdb_info_v2Async(fid, fileInfo.fid_subscribe, fileInfo.from_uid).ConfigureAwait(false)
                : await FbInterface.File_imdb_infoAsync(fileInfo.oss_fid).ConfigureAwait(false);
            var data = IFHandle.Analyze<ImdbBindInfoModel>(raw, out _);

            if (data == null)
            {
                RestoreTheaterListImdbId(fileInfo, theaterListImdbId);
                return false;
            }

            var imdbInfo = data.imdb_info;
            if (imdbInfo?.episode > 0 && !string.IsNullOrWhiteSpace(imdbInfo.imdb_id))
            {
                fileInfo.bind_imdb_info = imdbInfo;
                RestoreTheaterListImdbId(fileInfo, theaterListImdbId);
                return true;
            }

            var bindInfo = data.bind;
            if (bindInfo?.episode > 0 && !string.IsNullOrWhiteSpace(bindInfo.imdb_id))
            {
                fileInfo.bind_imdb_info = bindInfo;
                RestoreTheaterListImdbId(fileInfo, theaterListImdbId);
                return true;
            }

            RestoreTheaterListImdbId(fileInfo, theaterListImdbId);
            return false;
        }

        /// <summary>
        /// A bind is wrong only when it has an imdb_id but no episode, and either its type is 2 or
        /// its id equals the series id, ignoring case. For example, episode 0 with the same id as
        /// TheaterSaveImdbId gets cleared.
        /// </summary>
        private static bool HasWrongSeriesBind(FileInfoModel fileInfo, string seriesImdbId)
        {
            var bind = fileInfo.bind_imdb_info;
            if (bind == null || string.IsNullOrWhiteSpace(bind.imdb_id))
                return false;

            if (bind.episode > 0)
                return false;

            if (bind.type == 2)
                return true;

            return !string.IsNullOrWhiteSpace(seriesImdbId) &&
                   string.Equals(bind.imdb_id, seriesImdbId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank snapshot is not written back, so any value set by the calls above stays.
        /// </summary>
        private static void RestoreTheaterListImdbId(FileInfoModel fileInfo, string theaterListImdbId)
        {
            if (!string.IsNullOrWhiteSpace(theaterListImdbId))
                fileInfo.TheaterSaveImdbId = theaterListImdbId;
        }
    }
}
