/*
 * Keeps a per-user list of titles saved for offline viewing in a local table and ties it to the
 * app's global download list. A download is matched to a title through ids held either in its
 * theater metadata or in the file's bound info. The offline row for a title is inserted when one
 * of its downloads is seen, and deleted once no matching download remains. The same list feeds a
 * home-screen section placed after a leading Recent section. Every database call is keyed by the
 * current user's uid, and a uid of zero or less gives empty results.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Downloader;

namespace ObroLio.Resources.UserControls.Theater.Services;

internal static class TheaterOfflineService
{
    private static string EscapeSql(string value) =>
        (value ?? string.Empty).Replace("'", "''");

    /// <summary>
    /// Returns an empty list instead of querying when no user is signed in, so callers can iterate
    /// without a null check.
    /// </summary>
    public static List<TheaterOfflineMediaModel> GetAllOfflineMedias()
    {
        var uid = CurrentUid;
        return uid <= 0 ? [] : TheaterOfflineDatabase.SelectAll(uid);
    }

    public static TheaterOfflineMediaModel FindOfflineMedia(string imdbId)
    {
        var uid = CurrentUid;
        // Returns null both for no signed-in user and for a blank id, so callers cannot tell these
        // cases from a missing row.
        if (uid <= 0 || string.IsNullOrWhiteSpace(imdbId)) return null;
        return TheaterOfflineDatabase.Select(uid, imdbId);
    }

    /// <summary>
    /// Returns null when nothing is saved offline, which SetupOfflineSection uses to skip inserting
    /// a section.
    /// </summary>
    public static TheaterSectionModel BuildOfflineHomeSection()
    {
        var offlineMedias = GetAllOfflineMedias();
        if (offlineMedias.Count == 0) return null;

        var section = new TheaterSectionModel
        {
            type = "offline",
            title = Lang.TheaterOffline,
            total = offlineMedias.Count,
            is_more = 1
        };
        foreach (var media in offlineMedias)
        {
            var mediaData = media.ToMediaModel();
            // For movies, the runtime is replaced with minutes derived from the matching
            // downloads. Other types keep whatever ToMediaModel supplies.
            if (media.IsMovie)
                mediaData.runtime = ResolveOfflineMovieRuntimeMinutes(media);

            var item = new TheaterDisplayItemModel
            {
                Kind = TheaterDisplayItemKind.Media,
                Title = media.title,
                ImageUrl = media.PosterUrl,
                Subtitle = BuildDownloadDescription(media),
                Media = mediaData,
                IsOfflineSectionItem = true,
                RatingText = TheaterMediaTextHelper.FormatRating(media.rating)
            };
            TheaterDisplayItemBuilder.ApplySectionLayout(item, section);
            section.Items.Add(item);
        }
        return section;
    }

    public static void SetupOfflineSection(IList<TheaterSectionModel> sections)
    {
        // Walks backwards so RemoveAt does not shift entries not yet visited. Removing every
        // existing Offline section first keeps repeated calls from stacking duplicates.
        for (var i = sections.Count - 1; i >= 0; i--)
        {
            if (sections[i].SectionType == TheaterSectionType.Offline)
                sections.RemoveAt(i);
        }

        var section = BuildOfflineHomeSection();
        if (section == null) return;

        // Keeps Recent first when present. For example, [Recent, A] becomes [Recent, Offline, A],
        // while [A, B] or an empty list gets Offline at index 0.
        var insertIndex = sections.Count > 0 && sections[0].SectionType == TheaterSectionType.Recent ? 1 : 0;
        sections.Insert(insertIndex, section);
    }

    public static string BuildDownloadDescription(TheaterOfflineMediaModel media)
    {
        var files = SelectDownloadVideos(media);
        if (files.Count == 0) return string.Empty;

        // Sums sizes over every matching download whatever its status. A download without FileInfo
        // adds 0.
        var totalSize = files.Sum(x => x.FileInfo?.file_size ?? 0L);
        var countText = files.Count > 1
            ? string.Format(CultureInfo.CurrentUICulture, Lang.TheaterOfflineFileCountPlural, files.Count)
            : string.Format(CultureInfo.CurrentUICulture, Lang.TheaterOfflineFileCountSingle, files.Count);
        var sizeText = TheaterMediaTextHelper.FormatFileSize(totalSize);

        // Example: two files give the plural count text, shown as "size (count)". If
        // FormatFileSize returns blank, only the count is shown.
        return string.IsNullOrWhiteSpace(sizeText) ? countText : $"{sizeText} ({countText})";
    }

    /// <summary>
    /// Wraps only imdb_id and type, because those are all the matching in SelectDownloadVideos
    /// reads.
    /// </summary>
    public static string BuildDownloadDescription(TheaterMediaModel media) => BuildDownloadDescription(new TheaterOfflineMediaModel
    {
        imdb_id = media.imdb_id,
        type = media.type
    });

    /// <summary>
    /// Returns 0 for non-movies or when no file reports a runtime. Otherwise it returns the longest
    /// runtime across the matching files.
    /// </summary>
    public static int ResolveOfflineMovieRuntimeMinutes(TheaterOfflineMediaModel media)
    {
        if (!media.IsMovie) return 0;

        var maxRuntime = 0;
        foreach (var download in SelectDownloadVideos(media))
        {
            var file = download.FileInfo;
            if (file == null) continue;

            // Prefers the playback progress runtime and falls back to the file's own runtime,
            // clamped so the cast to int cannot wrap.
            var runtime = file.video_progress?.runtime ?? 0;
            if (runtime <= 0 && file.runtime > 0)
                runtime = (int)Math.Min(int.MaxValue, file.runtime);

            maxRuntime = Math.Max(maxRuntime, runtime);
        }

        if (maxRuntime <= 0) return 0;

        // Treats the value as seconds and rounds up to whole minutes, with a floor of 1. For
        // example, 3601 gives (3601+59)/60 = 61, and 30 gives 1.
        return Math.Max(1, (maxRuntime + 59) / 60);
    }

    public static List<DownloadModel> SelectDownloadVideos(TheaterMediaModel media)
    {
        // A blank id would compare equal to downloads with no id, so it returns nothing instead.
        if (string.IsNullOrWhiteSpace(media.imdb_id)) return [];

        // Ordering by Id gives a stable order across calls, and ToList snapshots the result apart
        // from later list changes.
        return App.GlobalVariable.TransferFile.DownloadLst
            .Where(MatchesMedia(media))
            .OrderBy(x => x.Id)
            .ToList();
    }

    public static List<DownloadModel> SelectDownloadVideos(TheaterOfflineMediaModel media) => SelectDownloadVideos(media.ToMediaModel());

    /// <summary>
    /// Narrows the matches to completed downloads whose file still exists on disk.
    /// </summary>
    public static List<DownloadModel> SelectDownloadedVideos(TheaterMediaModel media) => SelectDownloadVideos(media)
        .Where(x => x.Status == DownloadStatus.Completed && File.Exists(x.PathFileInfo))
        .ToList();

    public static bool CheckHasDownloadVideos(TheaterMediaModel media) => SelectDownloadVideos(media).Count > 0;

    /// <summary>
    /// Matches on fid_original. When several downloads share it, the last one in list order wins.
    /// </summary>
    public static DownloadModel FindDownloadForFile(FileInfoModel file)
    {
        if (file == null) return null;
        return App.GlobalVariable.TransferFile.DownloadLst.LastOrDefault(x => x.FileInfo?.fid_original == file.fid_original);
    }

    /// <summary>
    /// Resolves the root title, so an episode download registers its parent. The existence check
    /// keeps a second download of the same title from adding a duplicate row.
    /// </summary>
    public static void EnsureOfflineMediaFromDownload(DownloadModel download)
    {
        var offlineMedia = ResolveRootOfflineMediaFromDownload(download);
        if (offlineMedia == null) return;
        var uid = CurrentUid;
        if (uid <= 0) return;
        if (TheaterOfflineDatabase.Select(uid, offlineMedia.imdb_id) != null) return;

        TheaterOfflineDatabase.Insert(uid, offlineMedia);
    }

    /// <summary>
    /// Removes the downloads before deleting the row. The row is deleted even if no download
    /// matched.
    /// </summary>
    public static void DeleteRelatedVideos(TheaterOfflineMediaModel media)
    {
        var downloads = SelectDownloadVideos(media.ToMediaModel());
        RemoveDownloads(downloads);
        TheaterOfflineDatabase.Delete(CurrentUid, media.imdb_id);
    }

    public static void RemoveDownloads(IEnumerable<DownloadModel> downloads)
    {
        // Iterates a copy made by ToList, so the loop runs over a fixed sequence even if the
        // source changes during removal.
        foreach (var download in downloads.ToList())
            RemoveDownload(download);
    }

    public static void RemoveDownload(DownloadModel download)
    {
        if (download == null) return;
        // A download no longer in the global list cannot go through its command. It is marked
        // Stopped and persisted here, and the offline row is cleaned up directly. Listed downloads
        // are handed to their status-switch command instead.
        if (!App.GlobalVariable.TransferFile.DownloadLst.Contains(download))
        {
            download.Status = DownloadStatus.Stopped;
            DownloadDatabase.SetItem(download);
            TryCleanupOfflineMediaAfterDownloadRemoved(download);
            return;
        }
        download.StatusSwitchCommand.Execute(DownloadStatus.Stopped);
    }

    public static void TryCleanupOfflineMediaAfterDownloadRemoved(DownloadModel download)
    {
        var offlineMedia = ResolveRootOfflineMediaFromDownload(download);
        if (offlineMedia == null) return;
        CleanupOfflineMediaIfEmpty(offlineMedia.ToMediaModel());
    }

    /// <summary>
    /// For a series, any remaining episode download keeps the row, because MatchesMedia also
    /// matches on parent ids.
    /// </summary>
    public static void CleanupOfflineMediaIfEmpty(TheaterMediaModel media)
    {
        if (!CheckHasDownloadVideos(media))
            TheaterOfflineDatabase.Delete(CurrentUid, media.imdb_id);
    }

    /// <summary>
    /// For movies, imdb_id is the movie's own id and the parent is empty. Otherwise the parent is
    /// the media's id. The episode id, season and episode fall back in turn through the episode
    /// argument, the file's bound info, the media's progress and finally -1. A season argument
    /// above 0 wins over all of these. Bound info is then overlaid by ApplyBindInfo.
    /// </summary>
    public static TheaterDownloadMetadata BuildMetadataFromMedia(TheaterMediaModel media, FileInfoModel file = null, Episode_listItem episode = null, int season = -1)
    {
        var metadata = new TheaterDownloadMetadata
        {
            media_type = media.type,
            title = media.title ?? string.Empty,
            poster = media.PosterUrl,
            rating = media.rating ?? string.Empty
        };

        if (media.IsMovie)
        {
            metadata.imdb_id = media.imdb_id;
            metadata.parent_imdb_id = string.Empty;
        }
        else
        {
            metadata.parent_imdb_id = media.imdb_id;
            metadata.imdb_id = episode?.imdb_id ?? file?.bind_imdb_info?.imdb_id ?? string.Empty;
            metadata.season = season > 0 ? season : (file?.bind_imdb_info?.season ?? media.movie_progress?.season ?? -1);
            metadata.episode = episode?.episode ?? file?.bind_imdb_info?.episode ?? media.movie_progress?.episode ?? -1;
        }

        if (file?.bind_imdb_info != null)
            ApplyBindInfo(metadata, file.bind_imdb_info, media);

        return metadata;
    }

    public static void ApplyMetadataToFile(FileInfoModel file, TheaterDownloadMetadata metadata)
    {
        // Creates bound info when missing and overwrites every field, so stale values from an
        // earlier binding do not survive.
        file.bind_imdb_info ??= new ImdbInfoModel();
        file.bind_imdb_info.imdb_id = metadata.imdb_id;
        file.bind_imdb_info.parent_imdb_id = metadata.parent_imdb_id;
        file.bind_imdb_info.title = metadata.title;
        file.bind_imdb_info.poster = metadata.poster;
        file.bind_imdb_info.rating = metadata.rating;
        file.bind_imdb_info.type = metadata.media_type;
        file.bind_imdb_info.season = metadata.season;
        file.bind_imdb_info.episode = metadata.episode;

        // Mirrors the parent id, title, poster and rating into parent_imdb_info.
        // BuildMetadataFromBindInfo and MatchesMedia read that nested record to find the root
        // title later.
        if (metadata.media_type == 2 && !string.IsNullOrWhiteSpace(metadata.parent_imdb_id))
        {
            file.bind_imdb_info.parent_imdb_info ??= new ImdbInfoModel();
            file.bind_imdb_info.parent_imdb_info.imdb_id = metadata.parent_imdb_id;
            file.bind_imdb_info.parent_imdb_info.title = metadata.title;
            file.bind_imdb_info.parent_imdb_info.poster = metadata.poster;
            file.bind_imdb_info.parent_imdb_info.rating = metadata.rating;
            file.bind_imdb_info.parent_imdb_info.type = 2;
        }
    }

    public static string FormatRelativeDownloadTime(DownloadModel download)
    {
        var updateTime = download.FileInfo?.update_time ?? 0;
        // Files without a positive update time show no relative time.
        if (updateTime <= 0) return string.Empty;
        return TheaterMediaTextHelper.FormatRelativeTime((int)updateTime);
    }

    /// <summary>
    /// Falls back to 0 when no user info is loaded. Every public entry point treats that as "no
    /// user".
    /// </summary>
    private static int CurrentUid => App.GlobalVariable.UserInfo?.uid_org ?? 0;

    private static TheaterOfflineMediaModel ResolveRootOfflineMediaFromDownload(DownloadModel download)
    {
        // Stored theater metadata takes priority. Bound info on the file is only a fallback, and
        // null results when neither carries any id.
        var metadata = download.TheaterMetadata ?? BuildMetadataFromBindInfo(download.FileInfo?.bind_imdb_info);
        if (metadata == null || (string.IsNullOrWhiteSpace(metadata.imdb_id) && string.IsNullOrWhiteSpace(metadata.parent_imdb_id))) return null;

        return ResolveRootOfflineMedia(metadata);
    }

    private static TheaterDownloadMetadata BuildMetadataFromBindInfo(ImdbInfoModel bind)
    {
        // Returns null when there is no bound info or it lacks its own imdb_id, even if a parent
        // id is present.
        if (bind == null || string.IsNullOrWhiteSpace(bind.imdb_id)) return null;

        var metadata = new TheaterDownloadMetadata
        {
            imdb_id = bind.imdb_id ?? string.Empty,
            parent_imdb_id = bind.parent_imdb_id ?? string.Empty,
            title = bind.title ?? string.Empty,
            poster = bind.poster ?? string.Empty,
            rating = bind.rating ?? string.Empty,
            season = bind.season,
            episode = bind.episode,
            media_type = bind.type
        };

        // Parent info overrides the parent id and the display fields, so the root row shows the
        // parent's title and poster. The type falls back to 2 when the parent's type is not
        // positive.
        if (bind.parent_imdb_info != null && !string.IsNullOrWhiteSpace(bind.parent_imdb_info.imdb_id))
        {
            metadata.parent_imdb_id = bind.parent_imdb_info.imdb_id;
            metadata.title = bind.parent_imdb_info.title ?? metadata.title;
            metadata.poster = bind.parent_imdb_info.poster ?? metadata.poster;
            metadata.rating = bind.parent_imdb_info.rating ?? metadata.rating;
            metadata.media_type = bind.parent_imdb_info.type > 0 ? bind.parent_imdb_info.type : 2;
        }

        return metadata;
    }

    /// <summary>
    /// Movies match only on their own id. Other types match a download whose parent id, or own
    /// metadata id, equals the media id. All comparisons ignore case. A null field never matches,
    /// because the caller has already rejected a blank media id.
    /// </summary>
    private static Func<DownloadModel, bool> MatchesMedia(TheaterMediaModel media)
    {
        if (media.IsMovie)
        {
            return download =>
                string.Equals(download.TheaterMetadata?.imdb_id, media.imdb_id, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(download.FileInfo?.bind_imdb_info?.imdb_id, media.imdb_id, StringComparison.OrdinalIgnoreCase);
        }

        return download =>
            string.Equals(download.TheaterMetadata?.parent_imdb_id, media.imdb_id, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(download.TheaterMetadata?.imdb_id, media.imdb_id, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(download.FileInfo?.bind_imdb_info?.parent_imdb_id, media.imdb_id, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(download.FileInfo?.bind_imdb_info?.parent_imdb_info?.imdb_id, media.imdb_id, StringComparison.OrdinalIgnoreCase);
    }

    private static TheaterOfflineMediaModel ResolveRootOfflineMedia(TheaterDownloadMetadata metadata)
    {
        // Example: metadata with imdb_id "e1", parent "s1" and type 2 yields a root row for "s1"
        // with type 2. Any other metadata keeps its own id, with the type defaulting to 1 when not
        // positive.
        if (metadata.media_type == 2 && !string.IsNullOrWhiteSpace(metadata.parent_imdb_id))
        {
            return new TheaterOfflineMediaModel
            {
                imdb_id = metadata.parent_imdb_id,
                title = metadata.title,
                poster = metadata.poster,
                rating = metadata.rating,
                type = 2
            };
        }

        return new TheaterOfflineMediaModel
        {
            imdb_id = metadata.imdb_id,
            title = metadata.title,
            poster = metadata.poster,
            rating = metadata.rating,
            type = metadata.media_type > 0 ? metadata.media_type : 1
        };
    }

    private static void ApplyBindInfo(TheaterDownloadMetadata metadata, ImdbInfoModel bindInfo, TheaterMediaModel media)
    {
        // A parent record sets type 2 and takes the parent's display fields, keeping current
        // values where the parent's are null.
        if (bindInfo.parent_imdb_info != null && !string.IsNullOrWhiteSpace(bindInfo.parent_imdb_info.imdb_id))
        {
            metadata.parent_imdb_id = bindInfo.parent_imdb_info.imdb_id;
            metadata.media_type = 2;
            metadata.title = bindInfo.parent_imdb_info.title ?? metadata.title;
            metadata.poster = bindInfo.parent_imdb_info.poster ?? metadata.poster;
            metadata.rating = bindInfo.parent_imdb_info.rating ?? metadata.rating;
        }

        if (!string.IsNullOrWhiteSpace(bindInfo.imdb_id)) metadata.imdb_id = bindInfo.imdb_id;
        if (bindInfo.season > 0) metadata.season = bindInfo.season;
        if (bindInfo.episode > 0) metadata.episode = bindInfo.episode;
        // Runs after the parent block, so a positive type on the bound info overrides the 2 set
        // above.
        if (bindInfo.type > 0) metadata.media_type = bindInfo.type;
        // Last-resort fallbacks fill whichever id the media kind needs from the media itself.
        if (media.IsMovie && string.IsNullOrWhiteSpace(metadata.imdb_id)) metadata.imdb_id = media.imdb_id;
        if (!media.IsMovie && string.IsNullOrWhiteSpace(metadata.parent_imdb_id)) metadata.parent_imdb_id = media.imdb_id;
    }
}

internal static class TheaterOfflineDatabase
{
    private const string TableName = "OfflineMedia";

    public static void Insert(int uid, TheaterOfflineMediaModel media)
    {
        // Text values are embedded between single quotes with each quote doubled by Escape, and
        // null becomes ''. uid and type are written as numbers.
        DataBaseHelper.ExecuteNonQuery($@"INSERT INTO {TableName} (uid, imdb_id, title, poster, rating, type) VALUES ({uid}, '{Escape(media.imdb_id)}', '{Escape(media.title)}', '{Escape(media.poster)}', '{Escape(media.rating)}', {media.type})");
    }

    public static void Delete(int uid, string imdbId) => DataBaseHelper.ExecuteNonQuery($@"DELETE FROM {TableName} WHERE imdb_id = '{Escape(imdbId)}' AND uid = {uid}");

    public static TheaterOfflineMediaModel Select(int uid, string imdbId)
    {
        // LIMIT 1 returns one row even if duplicates exist. Null means no row.
        var table = DataBaseHelper.ExecuteTableQuery($@"SELECT * FROM {TableName} WHERE imdb_id = '{Escape(imdbId)}' AND uid = {uid} LIMIT 1");
        return table.Rows.Count == 0 ? null : ReadRow(table.Rows[0]);
    }

    public static List<TheaterOfflineMediaModel> SelectAll(int uid)
    {
        var table = DataBaseHelper.ExecuteTableQuery($@"SELECT * FROM {TableName} WHERE uid = {uid}");
        var list = new List<TheaterOfflineMediaModel>();
        // Builds the list in the reverse of the order the query returns the rows.
        for (var i = table.Rows.Count - 1; i >= 0; i--)
            list.Add(ReadRow(table.Rows[i]));
        return list;
    }

    /// <summary>
    /// Interpolating the text columns turns DBNull into an empty string. Convert.ToInt32 throws if
    /// uid or type is DBNull.
    /// </summary>
    private static TheaterOfflineMediaModel ReadRow(System.Data.DataRow row) => new()
    {
        uid = Convert.ToInt32(row["uid"]),
        imdb_id = $"{row["imdb_id"]}",
        title = $"{row["title"]}",
        poster = $"{row["poster"]}",
        rating = $"{row["rating"]}",
        type = Convert.ToInt32(row["type"])
    };

    /// <summary>
    /// Doubles each single quote so a value cannot end the SQL string literal early.
    /// </summary>
    private static string Escape(string value) => (value ?? string.Empty).Replace("'", "''");
}
