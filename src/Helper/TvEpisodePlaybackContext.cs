/*
 * Keeps an ordered window of a series' episodes around the current one so the player's next action
 * can move to the following episode. InitializeAsync resolves the playing file's bound episode
 * info, records the current episode and parent id, then loads neighbours with "both".
 * TryResolveNextEpisodeFileAsync steps to the next list entry, extending the list with "next"
 * loads at the end, picks a preferred file and resolves it through ResolvePlayableFileAsync, which
 * the sibling-file context also calls. SyncCurrentEpisodeFromPlayingFile re-points the current
 * episode from the file actually playing. Loads are serialised by _loadLock and raise
 * EpisodeListChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;

namespace ObroLio.Resources.Helper;

/// <summary>
/// 播放器 next 切集上下文。
/// </summary>
internal sealed class TvEpisodePlaybackContext
{
    /// <summary>
    /// After a successful load it holds only episodes with at least one file; otherwise the current
    /// episode alone may be added as a fallback.
    /// </summary>
    private readonly List<Episode_listItem> _episodeList = new();
    /// <summary>
    /// Serialises list loads so loads started from different paths never mutate the list at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    /// <summary>
    /// May be an item that is not in the list, e.g. one built from bind info or parsed numbers, in
    /// which case FindCurrentEpisodeIndex returns -1.
    /// </summary>
    private Episode_listItem? _currentEpisode;
    private Episode_listItem? _firstEpisode;
    private Episode_listItem? _lastEpisode;
    private string? _parentImdbId;
    /// <summary>
    /// Set when a "next" load reports "no episode"; RelocateToEpisodeAsync and Reset clear it.
    /// </summary>
    private bool _lastLoaded;

    public bool HasEpisodeContext => _currentEpisode != null;

    public bool HasEpisodeImdbId => PlayerNextPlaybackRules.ShouldUseEpisodeNavigation(_currentEpisode?.imdb_id);

    public Episode_listItem? CurrentEpisode => _currentEpisode;

    public string? ParentImdbId => _parentImdbId;

    /// <summary>
    /// Raised after list loads and after relocation; because awaits use ConfigureAwait(false) it
    /// may run off the calling thread.
    /// </summary>
    public Action? EpisodeListChanged { get; set; }

    public bool HasNextEpisode()
    {
        if (_currentEpisode is null)
            return false;

        var idx = FindCurrentEpisodeIndex();
        // The entry after the current one must also have files for the list alone to offer a next
        // episode; the final decision is made by PlayerNextPlaybackRules.
        var hasNextFile = idx >= 0
                          && idx < _episodeList.Count - 1
                          && HasPlayableFile(_episodeList[idx + 1]);
        return PlayerNextPlaybackRules.HasNextEpisode(
            idx,
            _episodeList.Count,
            hasNextFile,
            _lastLoaded,
            _currentEpisode.imdb_id);
    }

    /// <summary>
    /// The EpisodeListChanged handler survives a reset.
    /// </summary>
    public void Reset()
    {
        _episodeList.Clear();
        _currentEpisode = null;
        _firstEpisode = null;
        _lastEpisode = null;
        _parentImdbId = null;
        _lastLoaded = false;
    }

    public void SetCurrentEpisode(Episode_listItem episode)
    {
        _currentEpisode = episode;
        // A blank parent id on the new episode keeps the previously known one.
        if (!string.IsNullOrWhiteSpace(episode.parent_imdb_id))
            _parentImdbId = episode.parent_imdb_id;
    }

    public async Task RelocateToEpisodeAsync(Episode_listItem episode)
    {
        SetCurrentEpisode(episode);
        if (!PlayerNextPlaybackRules.ShouldReloadSurroundingEpisodesAfterPickerSelect(episode.imdb_id))
            return;

        // The reloaded window replaces the old one, so an earlier end-of-list mark no longer
        // applies.
        _lastLoaded = false;
        await LoadEpisodeListAsync(episode, "both").ConfigureAwait(false);
        if (_episodeList.Count == 0)
        {
            _episodeList.Add(episode);
            _firstEpisode = episode;
            _lastEpisode = episode;
        }

        EpisodeListChanged?.Invoke();
    }

    public async Task InitializeAsync(FileInfoModel fileInfo, Action? onIdentityReady = null)
    {
        Reset();

        var imdbInfo = await ResolveEpisodeImdbInfoAsync(fileInfo).ConfigureAwait(false);
        // Needs an episode number above zero and at least one of the three ids; otherwise the
        // context stays empty and HasEpisodeContext is false.
        if (imdbInfo is not { episode: > 0 } ||
            (string.IsNullOrWhiteSpace(imdbInfo.imdb_id)
             && string.IsNullOrWhiteSpace(imdbInfo.parent_imdb_id)
             && string.IsNullOrWhiteSpace(imdbInfo.parent_imdb_info?.imdb_id)))
            return;

        _currentEpisode = ToEpisodeItem(imdbInfo);
        _parentImdbId = ResolveParentImdbId(imdbInfo, fileInfo);
        if (!string.IsNullOrWhiteSpace(_parentImdbId))
            _currentEpisode.parent_imdb_id = _parentImdbId;

        // Called after the current episode and parent id are set but before the network load, so
        // callers can use the identity without waiting for the list.
        onIdentityReady?.Invoke();

        await LoadEpisodeListAsync(_currentEpisode, "both").ConfigureAwait(false);
        if (_episodeList.Count == 0)
        {
            _episodeList.Add(_currentEpisode);
            _firstEpisode = _currentEpisode;
            _lastEpisode = _currentEpisode;
        }
    }

    public async Task<FileInfoModel?> TryResolveNextEpisodeFileAsync(FileInfoModel currentFile)
    {
        if (_currentEpisode is null)
            return null;

        var currentIndex = FindCurrentEpisodeIndex();
        if (currentIndex < 0)
            return null;

        if (currentIndex >= _episodeList.Count - 1)
        {
            // Extending past the end needs both the last and the current episode to have ids that
            // qualify for episode navigation.
            if (_lastLoaded || _lastEpisode is null ||
                !PlayerNextPlaybackRules.ShouldUseEpisodeNavigation(_lastEpisode.imdb_id) ||
                !PlayerNextPlaybackRules.ShouldUseEpisodeNavigation(_currentEpisode.imdb_id))
                return null;

            await LoadEpisodeListAsync(_lastEpisode, "next").ConfigureAwait(false);
            currentIndex = FindCurrentEpisodeIndex();
            if (currentIndex < 0 || currentIndex >= _episodeList.Count - 1)
                return null;
        }

        // Entries without files are normally filtered out, but a fallback entry can have none,
        // hence the check.
        var nextEpisode = _episodeList[currentIndex + 1];
        if (nextEpisode.file_list is not { Count: > 0 })
            return null;

        var nextEpisodeFile = TheaterPlaybackHelper.SelectPreferredFile(nextEpisode.file_list);
        if (nextEpisodeFile is null)
            return null;

        var resolvedFile = await ResolvePlayableFileAsync(nextEpisodeFile, currentFile).ConfigureAwait(false);
        if (resolvedFile is null)
            return null;

        // The current episode advances only after the file resolves, so a failed resolve leaves
        // the position unchanged.
        _currentEpisode = nextEpisode;
        await PreloadMoreEpisodesIfNeededAsync(currentIndex + 1).ConfigureAwait(false);
        return resolvedFile;
    }

    /// <summary>
    /// The current episode is taken from, in order, the list episode owning the playing file, the
    /// file's bound info, then season and episode parsed from the name or path. The first two are
    /// skipped when ShouldIgnoreStalePublishedEpisode says the parsed numbers contradict them.
    /// </summary>
    public void SyncCurrentEpisodeFromPlayingFile(FileInfoModel? playingFile)
    {
        if (playingFile is null)
            return;

        var parsedSeasonEpisode = PlayerEpisodeHighlightRules.TryResolvePlayingSeasonEpisode(
            playingFile.file_name,
            playingFile.path,
            out var parsedSeason,
            out var parsedEpisode);
        var episodeMatchesFile = _episodeList.FirstOrDefault(episode =>
            episode.file_list != null &&
            episode.file_list.Any(file =>
                file != null &&
                PlayerEpisodeHighlightRules.IsSamePlayingFile(
                    playingFile.fid,
                    playingFile.fid_original,
                    file.fid,
                    file.fid_original)));

        if (episodeMatchesFile != null &&
            !PlayerEpisodeHighlightRules.ShouldIgnoreStalePublishedEpisode(
                parsedSeasonEpisode,
                parsedSeason,
                parsedEpisode,
                episodeMatchesFile.season,
                episodeMatchesFile.episode))
        {
            _currentEpisode = episodeMatchesFile;
            return;
        }

        if (playingFile.bind_imdb_info is { episode: > 0 } bindOpt &&
            !PlayerEpisodeHighlightRules.ShouldIgnoreStalePublishedEpisode(
                parsedSeasonEpisode,
                parsedSeason,
                parsedEpisode,
                bindOpt.season,
                bindOpt.episode))
        {
            SetCurrentEpisode(ToEpisodeItem(bindOpt));
            return;
        }

        if (!parsedSeasonEpisode)
            return;

        // An item season of zero or less is treated as matching, e.g. parsed S2E5 matches {season
        // 0, episode 5} and {season 2, episode 5} but not {season 1, episode 5}.
        var sameSeasonEpisodeItem = _episodeList.FirstOrDefault(item =>
            item.episode == parsedEpisode
            && (item.season > 0 ? item.season : parsedSeason) == parsedSeason);

        // Without a list match, a bare item carrying only the numbers and the known parent id
        // becomes current.
        SetCurrentEpisode(sameSeasonEpisodeItem ?? new Episode_listItem
        {
            season = parsedSeason,
            episode = parsedEpisode,
            parent_imdb_id = _parentImdbId,
        });
    }

    private int FindCurrentEpisodeIndex()
    {
        if (_currentEpisode is null)
            return -1;

        // First entry matching under IsSameEpisode on imdb id, season and episode.
        return _episodeList.FindIndex(episode =>
            PlayerEpisodeHighlightRules.IsSameEpisode(
                episode.imdb_id,
                episode.season,
                episode.episode,
                _currentEpisode.imdb_id,
                _currentEpisode.season,
                _currentEpisode.episode));
    }

    private static bool HasPlayableFile(Episode_listItem episode) =>
        PlayerNextPlaybackRules.EpisodeHasPlayableFile(episode.file_list?.Count ?? 0);

    /// <summary>
    /// Unlike the sibling-file preload, this one is awaited, so a next-episode resolve also waits
    /// for the extra load.
    /// </summary>
    private async Task PreloadMoreEpisodesIfNeededAsync(int nextIndex)
    {
        if (_lastLoaded || _lastEpisode is null)
            return;

        // Loads more when three or fewer entries remain past the next one, e.g. next index 6 in a
        // list of 10 triggers it. The load is awaited, so the list does not change while callers
        // read it.
        if (nextIndex + 3 >= _episodeList.Count - 1)
            await LoadEpisodeListAsync(_lastEpisode, "next").ConfigureAwait(false);
    }

    private async Task LoadEpisodeListAsync(Episode_listItem episode, string slideType)
    {
        // Episodes without an imdb id cannot anchor a load, so nothing changes.
        if (string.IsNullOrWhiteSpace(episode.imdb_id))
            return;

        await _loadLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var result = await FbInterface.Imdb_episode_prev_nextAsync(episode.imdb_id, slideType).ConfigureAwait(false);
            if (!TheaterMediaDetailParser.TryParseEpisodeList(result, out var codeMsg, out var list))
            {
                // A "no episode" reply on a "next" load marks the end; other failures seed an
                // empty list with the current episode.
                if (codeMsg.msg == "no episode")
                {
                    if (slideType == "next")
                        _lastLoaded = true;
                }
                else if (_episodeList.Count == 0 && _currentEpisode != null)
                {
                    _episodeList.Add(_currentEpisode);
                    _firstEpisode = _currentEpisode;
                    _lastEpisode = _currentEpisode;
                }
                return;
            }

            list = list.Where(item => item.file_list is { Count: > 0 }).ToList();
            // When no returned entry has files, the list and _lastLoaded stay untouched, so a
            // later "next" load may be tried again.
            if (list.Count == 0)
                return;

            if (slideType == "both")
            {
                _episodeList.Clear();
                _episodeList.AddRange(list);
                _firstEpisode = _episodeList.FirstOrDefault();
                _lastEpisode = _episodeList.LastOrDefault();
            }
            else if (slideType == "next")
            {
                _episodeList.AddRange(list);
                _lastEpisode = _episodeList.LastOrDefault();
            }
            else
            {
                _episodeList.InsertRange(0, list);
                _firstEpisode = _episodeList.FirstOrDefault();
            }

            // Invoked while the load lock is still held.
            EpisodeListChanged?.Invoke();
        }
        finally
        {
            _loadLock.Release();
        }
    }

    private static async Task<ImdbInfoModel?> ResolveEpisodeImdbInfoAsync(FileInfoModel fileInfo)
    {
        // After enrichment the bound info is read from fileInfo; null is returned unless its
        // episode is above zero and HasLocalTvEpisodeHint accepts it.
        await TvEpisodeBindHelper.EnrichEpisodeBindAsync(fileInfo).ConfigureAwait(false);

        var bind = fileInfo.bind_imdb_info;
        if (bind is null || bind.episode <= 0)
            return null;

        var parentId = bind.parent_imdb_id ?? bind.parent_imdb_info?.imdb_id;
        if (!PlayerEpisodeContextRules.HasLocalTvEpisodeHint(
                bind.episode,
                bind.imdb_id,
                parentId,
                bind.type))
            return null;

        return bind;
    }

    private static Episode_listItem ToEpisodeItem(ImdbInfoModel imdbInfo) => new()
    {
        imdb_id = imdbInfo.imdb_id,
        parent_imdb_id = imdbInfo.parent_imdb_id,
        title = imdbInfo.title,
        season = imdbInfo.season,
        episode = imdbInfo.episode,
        poster = imdbInfo.poster,
        description = imdbInfo.description,
        rating = imdbInfo.rating
    };

    /// <summary>
    /// The first non-blank value wins: the info's own parent id, its parent info's id, the same two
    /// from the file's bound info, then TheaterSaveImdbId.
    /// </summary>
    private static string? ResolveParentImdbId(ImdbInfoModel imdbInfo, FileInfoModel fileInfo)
    {
        if (!string.IsNullOrWhiteSpace(imdbInfo.parent_imdb_id))
            return imdbInfo.parent_imdb_id;

        if (!string.IsNullOrWhiteSpace(imdbInfo.parent_imdb_info?.imdb_id))
            return imdbInfo.parent_imdb_info!.imdb_id;

        if (!string.IsNullOrWhiteSpace(fileInfo.bind_imdb_info?.parent_imdb_id))
            return fileInfo.bind_imdb_info!.parent_imdb_id;

        if (!string.IsNullOrWhiteSpace(fileInfo.bind_imdb_info?.parent_imdb_info?.imdb_id))
            return fileInfo.bind_imdb_info!.parent_imdb_info!.imdb_id;

        if (!string.IsNullOrWhiteSpace(fileInfo.TheaterSaveImdbId))
            return fileInfo.TheaterSaveImdbId;

        return null;
    }

    /// <summary>
    /// Only positive ids and non-blank strings are copied, so target keeps its own values
    /// otherwise.
    /// </summary>
    internal static void ApplySubscribeContext(FileInfoModel target, FileInfoModel source)
    {
        if (source.fid_subscribe > 0)
            target.fid_subscribe = source.fid_subscribe;
        if (source.from_uid > 0)
            target.from_uid = source.from_uid;
        if (!string.IsNullOrWhiteSpace(source.TheaterSaveImdbId))
            target.TheaterSaveImdbId = source.TheaterSaveImdbId;
    }

    internal static async Task<FileInfoModel?> ResolvePlayableFileAsync(FileInfoModel nextFile, FileInfoModel currentFile)
    {
        // fid_original is preferred here, with fid used when it is not positive; the fresh record
        // comes from the "file" key of the info reply and takes the current file's subscribe
        // context.
        var numberId = nextFile.fid_original > 0 ? nextFile.fid_original : nextFile.fid;
        if (numberId <= 0)
            return null;

        var info = await FbInterface.File_infoAsync(numberId)
                                    .ConfigureAwait(false);
        var resolved = IFHandle.Analyze<FileInfoModel>(info, out _, "file");
        if (resolved is null)
            return null;

        ApplySubscribeContext(resolved, currentFile);
        return resolved;
    }
}
