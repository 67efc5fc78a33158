/*
 * Drives a TV-show detail page: it shows seasons, or release years, as tabs and loads that tab's
 * episodes from the episode-list API one page at a time. When a detail model is applied, the code
 * resets the paging state, picks the first tab through TheaterSeasonSelectionStore and builds the
 * tabs. It then may switch to the year of the episode the viewer was watching before loading the
 * first page. Choosing a tab, toggling between seasons and years, and loading more all feed the
 * shared _currentSeason, _isYearSeason and _episodePage fields into LoadEpisodesAsync. A version
 * counter lets only the newest request change the list and the loading flags. Playback hooks map a
 * file id back to a loaded episode to update watch progress and the preferred play file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

internal sealed class TheaterTvDetailViewModel : TheaterDetailViewModelBase
{
    /// <summary>
    /// Page size sent to the episode-list API; a page returning fewer items than this marks the
    /// list as complete.
    /// </summary>
    private const int EpisodePageLimit = 20;

    private bool _episodeLoadCompleted;
    private bool _isLoadingEpisodes;
    private bool _isRefreshingEpisodes;
    /// <summary>
    /// Release year of the episode in movie_progress, or 0 while unknown; toggling into year mode
    /// jumps to this year's tab when it exists.
    /// </summary>
    private int _progressEpisodeYear;
    /// <summary>
    /// When true, the tabs and _currentSeason hold release years instead of season numbers.
    /// </summary>
    private bool _isYearSeason;
    /// <summary>
    /// One-based page of the current tab; load-more raises it before the request and a failed
    /// request lowers it again.
    /// </summary>
    private int _episodePage = 1;
    /// <summary>
    /// Raised by every LoadEpisodesAsync call; a request whose captured value no longer matches
    /// drops its result and leaves the loading flags to the newer request.
    /// </summary>
    private int _episodeLoadVersion;

    public ObservableCollection<TheaterSeasonTabItem> Seasons { get; } = new();

    public ObservableCollection<TheaterEpisodeDisplayModel> Episodes { get; } = new();

    /// <summary>
    /// A season number or a year, depending on _isYearSeason, and passed as the season argument of
    /// the episode-list request in both modes.
    /// </summary>
    private int _currentSeason = 1;

    public TheaterTvDetailViewModel(
        IDialogService dialog,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator)
        : base(dialog, container, regionManager, eventAggregator)
    {
        // Fire-and-forget; any parameter that is not a tab item is ignored.
        SelectSeasonCommand = new DelegateCommand<object>(season =>
        {
            if (season is TheaterSeasonTabItem item)
                _ = SelectSeasonAsync(item.Season, item.IsYear);
        });

        ToggleSeasonModeCommand = new DelegateCommand(async () => await ToggleSeasonModeAsync(), () => CanToggleSeasonMode);

        // Enablement follows HasMoreEpisodes and the loading flag, which is why the
        // IsLoadingEpisodes setter raises CanExecuteChanged.
        LoadMoreEpisodesCommand = new DelegateCommand(async () => await LoadMoreEpisodesAsync(), () => HasMoreEpisodes && !_isLoadingEpisodes);

        OpenEpisodeCommand = new DelegateCommand<object>(OpenEpisodeDetail);
    }

    /// <summary>
    /// Opens the episode dialog; if the dialog returns a PlayFile, that file becomes the preferred
    /// file and starts playing at once.
    /// </summary>
    private void OpenEpisodeDetail(object episode)
    {
        if (episode is not TheaterEpisodeDisplayModel displayModel || Media == null)
            return;

        _dialog.ShowDialog(PrismManager.TheaterEpisodeDetailView, new DialogParameters
        {
            { "Episode", displayModel },
            { "MediaTitle", Media.EnglishSearchTitle }
        }, result =>
        {
            if (result.Parameters.GetValue<FileInfoModel>("PlayFile") is { } selected)
            {
                PreferredPlayFile = selected;
                _ = PlayFileAsync(selected);
            }
        });
    }

    public DelegateCommand<object> SelectSeasonCommand { get; }

    public DelegateCommand ToggleSeasonModeCommand { get; }

    public DelegateCommand LoadMoreEpisodesCommand { get; }

    public DelegateCommand<object> OpenEpisodeCommand { get; }

    public bool ShowEpisodesSection => ShowDetailSections && Seasons.Count > 0;

    /// <summary>
    /// A null list makes the comparison false, so the toggle needs both a non-empty season list and
    /// a non-empty year list.
    /// </summary>
    public bool CanToggleSeasonMode => Media?.season_list?.Count > 0 && Media?.year_list?.Count > 0;

    public bool ShowSeasonModeToggle => ShowEpisodesSection;

    public string SeasonModeLabel => _isYearSeason
        ? ObroLio.Resources.Langs.Lang.TheaterDetailYears
        : ObroLio.Resources.Langs.Lang.TheaterDetailSeasons;

    public bool HasEpisodeItems => Episodes.Count > 0;

    /// <summary>
    /// Also false while Episodes is empty, so load-more stays hidden before the first page arrives
    /// or after an empty result.
    /// </summary>
    public bool HasMoreEpisodes => !_episodeLoadCompleted && Episodes.Count > 0;

    public bool IsLoadingEpisodes
    {
        get => _isLoadingEpisodes;
        private set
        {
            if (SetProperty(ref _isLoadingEpisodes, value))
            {
                LoadMoreEpisodesCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(IsLoadingMoreEpisodes));
            }
        }
    }

    public bool ShowEpisodesLoading => _isRefreshingEpisodes;

    /// <summary>
    /// True only for a load-more request; a reset load shows ShowEpisodesLoading instead.
    /// </summary>
    public bool IsLoadingMoreEpisodes => _isLoadingEpisodes && !_isRefreshingEpisodes;

    protected override string BackTargetView => ObroLio.Resources.Extensions.PrismManager.TheaterHomeView;

    protected override int MediaLibraryAddType => 2;

    protected override string AddToLibraryText => ObroLio.Resources.Langs.Lang.TheaterDetailAddToTvShows;

    protected override string RemoveFromLibraryText => ObroLio.Resources.Langs.Lang.TheaterDetailRemoveFromTvShows;

    protected override string AddedToLibraryText => ObroLio.Resources.Langs.Lang.TheaterDetailAddedToTvShows;

    public override bool ShowTrailersSection => false;

    /// <summary>
    /// The order matters: the selection must be resolved before RebuildSeasonTabs, which reads
    /// _isYearSeason and _currentSeason.
    /// </summary>
    protected override void ApplyDetailModel(TheaterMediaDetailModel detail)
    {
        base.ApplyDetailModel(detail);

        Seasons.Clear();
        var seasonValues = TheaterSeasonSelectionStore.NormalizeSeasonList(detail.Media?.season_list);
        var yearValues = TheaterSeasonSelectionStore.NormalizeYearList(detail.Media?.year_list);
        _progressEpisodeYear = 0;
        // For example, progress at season 3 gives 3, while a missing progress or season 0 gives 0.
        var preferredSeason = detail.Media?.movie_progress is { season: > 0 } progress ? progress.season : 0;
        TheaterSeasonSelectionStore.ResolveInitialSelection(
            detail.Media?.imdb_id,
            seasonValues,
            yearValues,
            preferredSeason,
            out _isYearSeason,
            out _currentSeason);
        RebuildSeasonTabs(seasonValues, yearValues);

        // Keeps the earlier preferred file when the detail carries no last played file.
        PreferredPlayFile = detail.LastPlayFile ?? PreferredPlayFile;

        _episodePage = 1;
        _episodeLoadCompleted = false;

        var preferredEpisode = detail.Media?.movie_progress?.episode ?? 0;
        // Not awaited, so the episodes load after this method returns.
        _ = InitializeEpisodesAsync(preferredSeason, preferredEpisode, seasonValues, yearValues);
    }

    private async Task InitializeEpisodesAsync(int preferredSeason, int preferredEpisode, IReadOnlyList<int> seasonValues, IReadOnlyList<int> yearValues)
    {
        var media = Media;
        // The year lookup runs only in year mode and only when both the progress season and the
        // progress episode are known; otherwise the first page loads at once.
        if (_isYearSeason && preferredSeason > 0 && preferredEpisode > 0)
        {
            var episodeYear = await ResolveProgressEpisodeYearAsync(media?.imdb_id, preferredSeason, preferredEpisode);
            // Media was captured before the await; if another detail was applied meanwhile, this
            // run stops without loading episodes.
            if (!ReferenceEquals(Media, media))
                return;

            // The year must be one of the year tabs, e.g. an episode released in 2019 is ignored
            // when year_list has no 2019.
            if (episodeYear > 0 && yearValues.Contains(episodeYear))
            {
                _progressEpisodeYear = episodeYear;
                TheaterSeasonSelectionStore.ResolveInitialSelection(
                    media?.imdb_id,
                    seasonValues,
                    yearValues,
                    preferredSeason,
                    episodeYear,
                    out _isYearSeason,
                    out _currentSeason);
                TheaterSeasonSelectionStore.Save(media?.imdb_id, _isYearSeason, _currentSeason);
                // Rebuilds the tabs because the re-resolved selection may differ from the one
                // ApplyDetailModel used.
                RebuildSeasonTabs(
                    TheaterSeasonSelectionStore.NormalizeSeasonList(seasonValues),
                    TheaterSeasonSelectionStore.NormalizeYearList(yearValues));
            }
        }

        // Loads the first page for whichever selection is current at this point.
        await LoadEpisodesAsync(reset: true);
    }

    /// <summary>
    /// Returns 0 for a blank id, an unparsable response, no matching episode or any exception, and
    /// callers treat 0 as an unknown year.
    /// </summary>
    private async Task<int> ResolveProgressEpisodeYearAsync(string? imdbId, int season, int episodeNumber)
    {
        if (string.IsNullOrWhiteSpace(imdbId))
            return 0;

        try
        {
            // Requests page 1 with a limit of 1000 so the whole season is searched for the
            // progress episode in one call, unlike the paged list, which passes EpisodePageLimit.
            var json = await FbInterface.Imdb_episode_listAsync(0, imdbId, season, 1, 0, 0, GetDetailLanguage(), 1000);
            if (!TheaterMediaDetailParser.TryParseEpisodeList(json, out _, out var items) || items == null)
                return 0;

            var episode = items.FirstOrDefault(item =>
                item.episode == episodeNumber && (item.season <= 0 || item.season == season));
            return episode == null ? 0 : TheaterSeasonSelectionRules.ResolveReleaseYear(episode.release_time, episode.release_date);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Never returns an empty list, so callers can read element 0; e.g. year mode with no years and
    /// _currentSeason 0 gives [-1], and season mode with no seasons and _currentSeason 0 gives [1].
    /// </summary>
    private List<int> GetActiveSeasonValues()
    {
        if (_isYearSeason)
        {
            var years = TheaterSeasonSelectionStore.NormalizeYearList(Media?.year_list);
            return years.Count > 0 ? years : new List<int> { _currentSeason != 0 ? _currentSeason : -1 };
        }

        var seasons = TheaterSeasonSelectionStore.NormalizeSeasonList(Media?.season_list);
        return seasons.Count > 0 ? seasons : new List<int> { _currentSeason > 0 ? _currentSeason : 1 };
    }

    private void RebuildSeasonTabs(List<int>? seasonValues = null, List<int>? yearValues = null)
    {
        Seasons.Clear();
        // Uses the lists passed in when given, otherwise normalizes the lists on Media for the
        // active mode.
        var values = !_isYearSeason
            ? seasonValues ?? TheaterSeasonSelectionStore.NormalizeSeasonList(Media?.season_list)
            : yearValues ?? TheaterSeasonSelectionStore.NormalizeYearList(Media?.year_list);
        if (values.Count == 0)
            values = GetActiveSeasonValues();

        // Clamps the selection to a real tab, e.g. values [1, 2, 3] with _currentSeason 5 selects
        // 1.
        if (!values.Contains(_currentSeason))
            _currentSeason = values[0];

        foreach (var value in values)
        {
            Seasons.Add(new TheaterSeasonTabItem(value, _isYearSeason)
            {
                IsSelected = value == _currentSeason
            });
        }

        // The mode and the tab count feed these computed properties, so the bindings are refreshed
        // after each rebuild.
        RaisePropertyChanged(nameof(ShowEpisodesSection));
        RaisePropertyChanged(nameof(CanToggleSeasonMode));
        RaisePropertyChanged(nameof(ShowSeasonModeToggle));
        RaisePropertyChanged(nameof(SeasonModeLabel));
        ToggleSeasonModeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// After flipping the mode, the new tab comes from the progress year (year mode only), then
    /// from a saved selection of the same mode that is still present, and otherwise from the first
    /// value.
    /// </summary>
    private async Task ToggleSeasonModeAsync()
    {
        if (!CanToggleSeasonMode)
            return;

        _isYearSeason = !_isYearSeason;
        var values = GetActiveSeasonValues();

        if (_isYearSeason && _progressEpisodeYear > 0 && values.Contains(_progressEpisodeYear))
        {
            _currentSeason = _progressEpisodeYear;
        }
        else if (TheaterSeasonSelectionStore.TryLoad(Media?.imdb_id, out var savedYear, out var savedValue) && savedYear == _isYearSeason && values.Contains(savedValue))
        {
            _currentSeason = savedValue;
        }
        else
        {
            _currentSeason = values[0];
        }

        // Rebuilt without arguments, so the tab values come from Media for the new mode.
        RebuildSeasonTabs();
        _episodePage = 1;
        _episodeLoadCompleted = false;
        await LoadEpisodesAsync(reset: true);
    }

    protected override void OnBeforeTheaterPlay(FileInfoModel fileInfo)
    {
        // Persists the current mode and tab for this imdb_id before playback starts.
        TheaterSeasonSelectionStore.Save(Media?.imdb_id, _isYearSeason, _currentSeason);
    }

    protected override void ApplyEpisodePlaybackBinding(FileInfoModel fileInfo)
    {
        // Returns for movies and also when Media is null, since a null IsMovie is not equal to
        // false.
        if (Media?.IsMovie != false)
            return;

        var (episodeItem, seasonNumber) = FindEpisodeForFile(fileInfo);
        TheaterPlaybackHelper.EnsureEpisodePlaybackBinding(
            fileInfo,
            Media,
            episodeItem,
            seasonNumber,
            Media?.movie_progress);
    }

    protected override void ApplyPlaybackEpisodeContext(KeyDictionary message)
    {
        // Needs a TV show, a payload carrying "fid" and an existing movie_progress to update.
        if (Media?.IsMovie != false ||
            message.Value is not { } payload ||
            !payload.TryGetValue("fid", out var fidValue) ||
            Media?.movie_progress == null)
        {
            return;
        }

        var fid = Convert.ToInt32(fidValue);
        // The fid from the message is wrapped in a file model so the same lookup used for playback
        // binding can find the episode.
        var (episodeItem, seasonNumber) = FindEpisodeForFile(new FileInfoModel { fid = fid, fid_org = fid });
        if (episodeItem == null)
            return;

        if (seasonNumber > 0)
            Media.movie_progress.season = seasonNumber;

        Media.movie_progress.episode = episodeItem.episode;
        if (!string.IsNullOrWhiteSpace(episodeItem.imdb_id))
            Media.movie_progress.imdb_id = episodeItem.imdb_id;

        var matchedFile = episodeItem.file_list?.FirstOrDefault(file => file.fid_original == fid || file.fid == fid);
        if (matchedFile == null)
            return;

        PreferredPlayFile = matchedFile;
        // Copies the show-level progress into the matched file so the header can show its resume
        // position.
        PreferredPlayFile!.video_progress = new ProgressFileInfoModel
        {
            seconds = Media.movie_progress.seconds,
            runtime = Media.movie_progress.runtime,
            last_time = Media.movie_progress.last_play_time,
            over = Media.movie_progress.over
        };
        NotifyHeaderPropertiesChanged();
    }

    /// <summary>
    /// Searches only the pages already loaded: first by file id, then by the progress episode
    /// number; returns (null, -1) when neither matches.
    /// </summary>
    private (Episode_listItem? Episode, int Season) FindEpisodeForFile(FileInfoModel fileInfo)
    {
        foreach (var episode in Episodes)
        {
            var files = episode.Source.file_list;
            if (files == null || files.Count == 0)
                continue;

            if (files.Any(item => item.fid_original == fileInfo.fid_original || item.fid == fileInfo.fid))
                return (episode.Source, episode.Season);
        }

        var progress = Media?.movie_progress;
        if (progress is { episode: > 0 })
        {
            var matched = Episodes.FirstOrDefault(item => item.Episode == progress.episode);
            if (matched != null)
                return (matched.Source, matched.Season);
        }

        return (null, -1);
    }

    protected override void ClearDetailCollections()
    {
        base.ClearDetailCollections();
        // Resets the tabs, episodes, paging and progress year along with the base collections, so
        // the next detail starts clean.
        Seasons.Clear();
        Episodes.Clear();
        _episodePage = 1;
        _episodeLoadCompleted = false;
        _isRefreshingEpisodes = false;
        _isLoadingEpisodes = false;
        _progressEpisodeYear = 0;
    }

    protected override IEnumerable<FileInfoModel> GetDownloadableFiles()
        => Episodes.SelectMany(episode => episode.Source.file_list ?? Enumerable.Empty<FileInfoModel>());

    protected override string BuildPlayButtonText()
    {
        if (!CanPlay)
            return ObroLio.Resources.Langs.Lang.TheaterPlay;

        var progress = Media?.movie_progress;
        // Without an episode in the progress the base text is used; otherwise the text names the
        // episode, e.g. season 2, episode 5 gives the season-and-episode format with 2 and 5.
        if (progress == null || progress.episode <= 0)
            return base.BuildPlayButtonText();

        // With a resume percentage the continue formats are used and upper-cased; without one the
        // plain play formats are used.
        if (TryResolveContinuePercent(out var percent))
        {
            return progress.season > 0
                ? string.Format(ObroLio.Resources.Langs.Lang.TheaterDetailContinueEpisodeFormat, progress.season, progress.episode, percent).ToUpperInvariant()
                : string.Format(ObroLio.Resources.Langs.Lang.TheaterDetailContinueEpisodeOnlyFormat, progress.episode, percent).ToUpperInvariant();
        }

        return progress.season > 0
            ? string.Format(ObroLio.Resources.Langs.Lang.TheaterDetailPlayEpisodeFormat, progress.season, progress.episode)
            : string.Format(ObroLio.Resources.Langs.Lang.TheaterDetailPlayEpisodeOnlyFormat, progress.episode);
    }

    private async Task SelectSeasonAsync(int season, bool isYear)
    {
        // Clicking the tab already selected in the same mode does nothing, so no reload happens.
        if (_currentSeason == season && _isYearSeason == isYear)
            return;

        _currentSeason = season;
        _isYearSeason = isYear;
        // Only the selection flags change; the tab list is not rebuilt.
        foreach (var tab in Seasons)
        {
            tab.IsSelected = tab.Season == season && tab.IsYear == isYear;
        }
        _episodePage = 1;
        _episodeLoadCompleted = false;
        await LoadEpisodesAsync(reset: true);
    }

    private async Task LoadMoreEpisodesAsync()
    {
        if (_episodeLoadCompleted || _isLoadingEpisodes || Media == null)
            return;

        // The page is raised before the request; LoadEpisodesAsync lowers it again if the request
        // fails.
        _episodePage++;
        await LoadEpisodesAsync(reset: false);
    }

    private async Task LoadEpisodesAsync(bool reset = false)
    {
        // Without an imdb_id nothing is requested and the version is left unchanged.
        if (Media == null || string.IsNullOrWhiteSpace(Media.imdb_id))
            return;
        var version = ++_episodeLoadVersion;

        if (reset)
        {
            // A reset empties the list before the request so the loading indicator replaces the
            // old season's episodes.
            _isRefreshingEpisodes = true;
            Episodes.Clear();
            RaisePropertyChanged(nameof(ShowEpisodesLoading));
            RaisePropertyChanged(nameof(HasEpisodeItems));
            RaisePropertyChanged(nameof(HasMoreEpisodes));
        }

        IsLoadingEpisodes = true;
        try
        {
            var language = GetDetailLanguage();
            var json = await FbInterface.Imdb_episode_listAsync(0, Media.imdb_id, _currentSeason, _episodePage, 0, 0, language, EpisodePageLimit);
            // A load started later, such as another season, supersedes this one.
            if (version != _episodeLoadVersion)
                return;
            if (!TheaterMediaDetailParser.TryParseEpisodeList(json, out var msg, out var items))
            {
                // On a later page the page number steps back; on the first page the server
                // message, if any, is shown; in both cases no more pages are requested.
                if (_episodePage > 1)
                    _episodePage--;
                else if (!string.IsNullOrWhiteSpace(msg.msg))
                    ShowComingSoon(msg.msg);
                _episodeLoadCompleted = true;
                return;
            }

            foreach (var item in items ?? new List<Episode_listItem>())
            {
                Episodes.Add(new TheaterEpisodeDisplayModel(item, _currentSeason));
            }

            // Each loaded page gets a chance to fill in the progress year if it is still unknown.
            CaptureProgressEpisodeYear(items ?? new List<Episode_listItem>());

            // When no file is preferred yet, the first episode with a playable file supplies one.
            if (PreferredPlayFile == null)
            {
                PreferredPlayFile = Episodes
                    .Select(item => item.PlayFile)
                    .FirstOrDefault(file => file != null);
            }

            // For example, 20 items means more may exist, while 7 items ends paging.
            _episodeLoadCompleted = (items?.Count ?? 0) < EpisodePageLimit;
        }
        catch (Exception ex)
        {
            // Unlike a parse failure, an exception leaves _episodeLoadCompleted unchanged, so
            // load-more can retry the same page.
            if (_episodePage > 1)
                _episodePage--;
            ShowComingSoon(ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early return after a failed parse, so the
            // loading indicators are always cleared, by the latest load only.
            if (version == _episodeLoadVersion)
            {
                _isRefreshingEpisodes = false;
                IsLoadingEpisodes = false;
                RaisePropertyChanged(nameof(ShowEpisodesLoading));
                RaisePropertyChanged(nameof(IsLoadingMoreEpisodes));
                NotifyAllPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Sets the progress year at most once, from the progress season and episode found in a loaded
    /// page, and only when that year is one of the year tabs.
    /// </summary>
    private void CaptureProgressEpisodeYear(IEnumerable<Episode_listItem> episodes)
    {
        if (_progressEpisodeYear > 0)
            return;

        var progress = Media?.movie_progress;
        if (progress is not { season: > 0, episode: > 0 })
            return;

        var episode = episodes.FirstOrDefault(item =>
            item.season == progress.season && item.episode == progress.episode);
        if (episode == null)
            return;

        var year = ResolveEpisodeYear(episode);
        if (year > 0 && TheaterSeasonSelectionStore.NormalizeYearList(Media.year_list).Contains(year))
            _progressEpisodeYear = year;
    }

    private static int ResolveEpisodeYear(Episode_listItem? episode)
    {
        // A null episode passes a release time of 0 and a null date.
        return TheaterSeasonSelectionRules.ResolveReleaseYear(episode?.release_time ?? 0, episode?.release_date);
    }

    /// <summary>
    /// Extends the base refresh with every episode and season property whose value is computed, and
    /// updates both commands' enablement.
    /// </summary>
    protected override void NotifyAllPropertiesChanged()
    {
        base.NotifyAllPropertiesChanged();
        RaisePropertyChanged(nameof(ShowEpisodesSection));
        RaisePropertyChanged(nameof(CanToggleSeasonMode));
        RaisePropertyChanged(nameof(ShowSeasonModeToggle));
        RaisePropertyChanged(nameof(SeasonModeLabel));
        RaisePropertyChanged(nameof(HasEpisodeItems));
        RaisePropertyChanged(nameof(HasMoreEpisodes));
        RaisePropertyChanged(nameof(ShowEpisodesLoading));
        RaisePropertyChanged(nameof(IsLoadingMoreEpisodes));
        ToggleSeasonModeCommand.RaiseCanExecuteChanged();
        LoadMoreEpisodesCommand.RaiseCanExecuteChanged();
    }
}
