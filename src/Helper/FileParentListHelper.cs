/*
 * Looks up a file's ancestor chain through the file/parent_list API and turns it into the share
 * and uploader identifiers needed to download that file. ResolveFileDownloadContextAsync first
 * tries fields already on the file. Only when those fall short does it call GetParentListAsync,
 * after which PrepareDownloadFile merges the fetched record with the caller's copy.
 * ApplySubscribeContext copies those subscribe fields onto another model, and no state is kept
 * between calls.
 */
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObroLio.Resources.Helper;

/// <summary>
/// Centralized helper for file parent-list API calls and download context preparation.
/// </summary>
public static class FileParentListHelper
{
    /// <summary>
    /// Calls file/parent_list API and returns the list of ancestor FileInfoModels.
    /// </summary>
    public static async Task<FileParentListResult> GetParentListAsync(FileInfoModel file)
    {
        // Prefers fid and falls back to fid_original; for example fid 0 with fid_original 57
        // queries 57, while a non-positive result fails without calling the API.
        int fileId = file.fid > 0 ? file.fid : file.fid_original;
        if (fileId <= 0)
        {
            return new FileParentListResult
            {
                Success = false,
                Error = new CodeMsgModel { code = -1, msg = "Invalid file id" },
                CurrentFile = file,
            };
        }

        var response = await FbInterface.File_parent_listAsync(fileId);
        // Analyze reads the list under the "list" key and reports code and message through result,
        // which becomes Error when nothing usable comes back.
        var parentList = IFHandle.Analyze<List<FileInfoModel>>(response, out CodeMsgModel result, "list");

        // An empty list also counts as failure, since the code below needs at least the entry at
        // index 0.
        if (parentList == null || parentList.Count == 0)
        {
            return new FileParentListResult
            {
                Success = false,
                Error = result,
                CurrentFile = file,
            };
        }

        FileInfoModel currentFile = null;
        FileInfoModel parentFile = null;
        FileInfoModel sharedFile = null;
        FileInfoModel subscribeFile = null;
        List<FileInfoModel> ancestors;

        // Element 0 is treated as the file itself and element 1 as its direct parent, so
        // ParentList holds everything after the file.
        if (parentList.Count > 1)
        {
            currentFile = parentList[0];
            ancestors = parentList.Skip(1).ToList();
            parentFile = parentList[1];

            // The scan includes the file itself and stops at the first entry that is shared or has
            // fid_org, so at most one of SharedFile and SubscribeFile is set; within one entry
            // is_shared wins.
            foreach (var item in parentList)
            {
                if (item.is_shared == 1)
                {
                    sharedFile = item;
                    break;
                }

                if (item.fid_org > 0)
                {
                    subscribeFile = item;
                    break;
                }
            }
        }
        else
        {
            // With a single entry, ParentFile stays null and only the file's own flags decide the
            // shared or subscribe case.
            var current = parentList[0];
            currentFile = current;
            ancestors = [];

            if (current.is_shared == 1)
            {
                sharedFile = current;
            }
            else if (current.fid_org > 0)
            {
                subscribeFile = current;
            }
        }

        return new FileParentListResult
        {
            Success = true,
            ParentList = ancestors,
            CurrentFile = currentFile,
            ParentFile = parentFile,
            SharedFile = sharedFile,
            SubscribeFile = subscribeFile,
        };
    }

    /// <summary>
    /// Merges parent-list context (metadata, video progress, subscribe info, shared flag)
    /// into the original file for download/playback use.
    /// </summary>
    public static FileInfoModel PrepareDownloadFile(FileInfoModel source, FileParentListResult result)
    {
        // The fetched record is the base and is changed in place; when CurrentFile is null, the
        // caller's source object itself is modified. Fields below come from source only where the
        // base lacks them, so API values win.
        var file = result.CurrentFile ?? source;

        if (file.video_progress == null && source.video_progress != null)
            file.video_progress = source.video_progress;

        if (file.bind_imdb_info == null && source.bind_imdb_info != null)
            file.bind_imdb_info = source.bind_imdb_info;

        if (string.IsNullOrWhiteSpace(file.TheaterSaveImdbId)
            && !string.IsNullOrWhiteSpace(source.TheaterSaveImdbId))
        {
            file.TheaterSaveImdbId = source.TheaterSaveImdbId;
        }

        if (file.runtime <= 0 && source.runtime > 0)
            file.runtime = source.runtime;

        if (result.SubscribeFile != null)
        {
            // Prefers fid_org; for example fid_org 0 and fid_original 88 gives fid_subscribe 88.
            int subscribeFid = result.SubscribeFile.fid_org > 0
                ? result.SubscribeFile.fid_org
                : result.SubscribeFile.fid_original;
            file.fid_subscribe = subscribeFid;

            // from_uid wins over uid; when both are zero the file keeps its existing from_uid.
            if (result.SubscribeFile.from_uid > 0)
                file.from_uid = result.SubscribeFile.from_uid;
            else if (result.SubscribeFile.uid > 0)
                file.from_uid = result.SubscribeFile.uid;
        }

        // Only ever sets the flag and never clears an is_shared_sub the file already has.
        if (result.SharedFile != null)
            file.is_shared_sub = 1;

        return file;
    }

    /// <summary>
    /// Applies critical subscribe metadata (from_uid, fid_subscribe, is_shared_sub) from source onto target.
    /// </summary>
    public static void ApplySubscribeContext(FileInfoModel target, FileInfoModel source)
    {
        // Only positive values are copied, so zeros on source never wipe values on target.
        if (source.from_uid > 0)
            target.from_uid = source.from_uid;
        if (source.fid_subscribe > 0)
            target.fid_subscribe = source.fid_subscribe;
        if (source.is_shared_sub > 0)
            target.is_shared_sub = source.is_shared_sub;
    }

    /// <summary>
    /// Resolves file/subscribe endpoint context without eagerly calling file/parent_list.
    /// </summary>
    public static async Task<FileDownloadContext> ResolveFileDownloadContextAsync(
        FileInfoModel file,
        bool isTheaterDownload = false,
        bool forceParentList = false)
    {
        if (!forceParentList)
        {
            if (file.fid_org > 0)
            {
                int shareFidFromOrg = file.fid_org;
                // Falls back to uid; if neither is positive, the next check runs.
                int fromUidFromOrg = file.from_uid > 0 ? file.from_uid : file.uid;
                if (shareFidFromOrg > 0 && fromUidFromOrg > 0)
                {
                    return new FileDownloadContext
                    {
                        ShareFid = shareFidFromOrg,
                        FromUid = fromUidFromOrg,
                        File = file,
                    };
                }
            }

            if (file.fid_share > 0 && file.uid_original > 0)
            {
                return new FileDownloadContext
                {
                    ShareFid = file.fid_share,
                    FromUid = file.uid_original,
                    File = file,
                };
            }

            // When no lookup is needed, fid_share and uid_original are returned as they are, even
            // if zero.
            if (!NeedsSubscribeContextResolution(file, isTheaterDownload))
            {
                return new FileDownloadContext
                {
                    ShareFid = file.fid_share,
                    FromUid = file.uid_original,
                    File = file,
                };
            }
        }

        var result = await GetParentListAsync(file).ConfigureAwait(false);
        // A failed lookup still yields a context from the file's own fields, with the API error
        // attached.
        if (!result.Success)
        {
            return new FileDownloadContext
            {
                ShareFid = file.fid_share,
                FromUid = file.uid_original,
                File = file,
                ParentListError = result.Error,
            };
        }

        // The merged file carries the subscribe and shared fields set by PrepareDownloadFile, and
        // ResolvedFromParentList marks that the lookup ran.
        var resolvedFile = PrepareDownloadFile(file, result);
        return new FileDownloadContext
        {
            ShareFid = resolvedFile.fid_share,
            FromUid = resolvedFile.uid_original,
            File = resolvedFile,
            ResolvedFromParentList = true,
        };
    }

    /// <summary>
    /// Checked in order: a share id, or fid_org together with from_uid, means no lookup; a theater
    /// download otherwise always needs one; any other file needs one only when uid_original and
    /// fid_org are both zero. For example, a non-theater file with fid_share 0, fid_org 0 and
    /// uid_original 5 returns false.
    /// </summary>
    private static bool NeedsSubscribeContextResolution(FileInfoModel file, bool isTheaterDownload)
    {
        if (file.fid_share > 0)
        {
            return false;
        }

        if (file.fid_org > 0 && file.from_uid > 0)
        {
            return false;
        }

        if (isTheaterDownload)
        {
            return true;
        }

        return file.uid_original == 0 && file.fid_org == 0;
    }
}
