/*
 * Backs a dialog that lists a TV title's season or year tabs and, for the chosen tab, one group
 * per episode with that episode's downloadable files. Opening the dialog reads the "Media"
 * parameter, fills in missing season or year lists from an info request keyed by imdb_id, resolves
 * the first selection, and then loads episodes. Toggling the mode or picking a tab changes
 * _currentSeason and _isYearSeason and reloads episodes; tab building, episode loading and
 * downloads all read these two fields. A version counter drops episode responses that a newer load
 * has overtaken. Download status messages refresh every file item, and closing the dialog detaches
 * each item's tracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Globalization;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    /// <summary>
    /// TV 单集文件下载 ViewModel
    /// </summary>
    internal sealed class TheaterTvFileDownloadViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        private TheaterMediaModel? _media;
        /// <summary>
        /// Holds a season number, or a year while _isYearSeason is true; it stays 1 only until
        /// InitializeSeasons resolves the real selection.
        /// </summary>
        private int _currentSeason = 1;
        private bool _isYearSeason;
        private bool _isLoading;
        /// <summary>
        /// Each LoadEpisodesAsync call increments this counter and keeps its own copy, so only the
        /// most recent request may fill EpisodeGroups or clear IsLoading.
        /// </summary>
        private int _loadVersion;
        public ObservableCollection<TheaterSeasonTabItem> Seasons { get; } = new ObservableCollection<TheaterSeasonTabItem>();
        public ObservableCollection<TheaterTvDownloadEpisodeGroupModel> EpisodeGroups { get; } = new ObservableCollection<TheaterTvDownloadEpisodeGroupModel>();
        public TheaterTvFileDownloadViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            CloseCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
            // CanExecute follows CanToggleSeasonMode, so InitializeSeasons must raise
            // CanExecuteChanged once the lists are known.
            ToggleSeasonModeCommand = new DelegateCommand(async () => await ToggleSeasonModeAsync(), () => CanToggleSeasonMode);
            SelectSeasonCommand = new DelegateCommand<object>(season =>
            {
                if (season is TheaterSeasonTabItem item)
                    SelectSeasonAsync(item.Season, item.IsYear);
            });
            DownloadFileCommand = new DelegateCommand<TheaterDownloadFileItemModel>(async item =>
            {
                // The helper needs the episode as well as the file, together with the current
                // season, so items without an episode source are skipped.
                if (_media == null || item?.EpisodeSource == null)
                    return;
                await TheaterDownloadHelper.StartDownloadAsync(_media, item.File, _dialog, item.EpisodeSource, _currentSeason);
                // Refreshing right after the helper returns updates this item without waiting for
                // a status message.
                item.RefreshDownloadState();
            });
            DownloadProgressCommand = new DelegateCommand<TheaterDownloadFileItemModel>(item =>
            {
                if (item == null)
                {
                    return;
                }
                TheaterDownloadHelper.ShowDownloadProgressActions(item, _dialog);
            });
            // The handler runs on the UI thread and is held by a weak reference
            // (keepSubscriberReferenceAlive is false). The filter passes only messages whose
            // dictionary contains the "DownloadStatusChanged" key.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnDownloadStatusChanged, ThreadOption.UIThread, false, msg => msg.Value.ContainsKey("DownloadStatusChanged"));
        }

        public DelegateCommand CloseCommand { get; }
        public DelegateCommand ToggleSeasonModeCommand { get; }
        public DelegateCommand<object> SelectSeasonCommand { get; }
        public DelegateCommand<TheaterDownloadFileItemModel> DownloadFileCommand { get; }
        public DelegateCommand<TheaterDownloadFileItemModel> DownloadProgressCommand { get; }
        public string Title => _media?.title ?? Lang.TheaterDetailDownload;
        public bool IsLoading
        {
            get { return _isLoading; }
            private set { SetProperty(ref _isLoading, value); }
        }
        /// <summary>
        /// Switching is possible only when both lists have entries. For example, three seasons and
        /// no years show the toggle (see ShowSeasonModeToggle) but leave it disabled.
        /// </summary>
        public bool CanToggleSeasonMode => (_media?.season_list?.Count ?? 0) > 0 && (_media?.year_list?.Count ?? 0) > 0;
        public bool ShowSeasonModeToggle => (_media?.season_list?.Count ?? 0) > 0 || (_media?.year_list?.Count ?? 0) > 0;
        public string SeasonModeLabel => _isYearSeason
            ? Lang.TheaterDetailYears
            : Lang.TheaterDetailSeasons;
        public event Action<IDialogResult>? RequestClose;
        public bool CanCloseDialog()
        {
            return true;
        }
        /// <summary>
        /// Detaching every file item stops download tracking from updating the items after the
        /// dialog is gone.
        /// </summary>
        public void OnDialogClosed()
        {
            foreach (var group in EpisodeGroups)
            {
                foreach (var file in group.Files)
                {
                    file.DetachDownloadTracking();
                }
            }
        }
        public void OnDialogOpened(IDialogParameters parameters)
        {
            _media = parameters.GetValue<TheaterMediaModel>("Media");
            // The open call returns at once while the lists and episodes load in the background.
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            await EnsureMediaListsAsync();
            InitializeSeasons();
            RaisePropertyChanged(nameof(Title));
            await LoadEpisodesAsync();
        }

        private async Task EnsureMediaListsAsync()
        {
            // No lookup can be made without an imdb_id, and none is needed when both lists are
            // already filled.
            if (_media == null || string.IsNullOrWhiteSpace(_media.imdb_id))
                return;
            if ((_media.season_list?.Count ?? 0) > 0 && (_media.year_list?.Count ?? 0) > 0)
                return;

            var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var response = await FbInterface.Imdb_imdb_info_v2Async(_media.imdb_id, lang);
            if (!TheaterMediaDetailParser.TryParseResponse(response, out _, out var detail) || detail?.Media == null)
                return;

            // Only non-empty lists from the response replace the media's lists, so a missing or
            // empty list in the response keeps what was there before.
            if (detail.Media.season_list?.Count > 0)
                _media.season_list = detail.Media.season_list;
            if (detail.Media.year_list?.Count > 0)
                _media.year_list = detail.Media.year_list;
        }

        private void InitializeSeasons()
        {
            if (_media == null)
            {
                Seasons.Clear();
                return;
            }

            var seasonList = TheaterSeasonSelectionStore.NormalizeSeasonList(_media.season_list);
            var yearList = TheaterSeasonSelectionStore.NormalizeYearList(_media.year_list);
            // A positive season from the viewing progress becomes the preferred tab; otherwise 0
            // is passed, which means no preference.
            var preferredSeason = _media.movie_progress?.season is > 0 and var progressSeason
                ? progressSeason
                : 0;
            // The chosen mode and value are written straight into the two fields through the out
            // parameters.
            TheaterSeasonSelectionStore.ResolveInitialSelection(
                _media.imdb_id,
                seasonList,
                yearList,
                preferredSeason,
                out _isYearSeason,
                out _currentSeason);
            RebuildSeasonTabs();
            RaisePropertyChanged(nameof(CanToggleSeasonMode));
            ToggleSeasonModeCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(ShowSeasonModeToggle));
            RaisePropertyChanged(nameof(SeasonModeLabel));
        }
        /// <summary>
        /// Returns the normalized list for the current mode. If that list is empty, it returns a
        /// single entry: the current value, or 1 when the current value is 0. Year mode with no
        /// years and _currentSeason 0 gives [1].
        /// </summary>
        private List<int> GetSeasonValues()
        {
            if (_media == null)
                return new List<int> { 1 };

            var items = _isYearSeason
                ? TheaterSeasonSelectionStore.NormalizeYearList(_media.year_list)
                : TheaterSeasonSelectionStore.NormalizeSeasonList(_media.season_list);
            if (items.Count == 0)
                items.Add(_currentSeason != 0 ? _currentSeason : 1);
            return items;
        }

        private void RebuildSeasonTabs()
        {
            Seasons.Clear();
            var items = GetSeasonValues();
            // Keeps the selection inside the tabs. With seasons [1, 2] and _currentSeason 5, the
            // selection falls back to 1.
            if (!items.Contains(_currentSeason))
                _currentSeason = items.First();
            foreach (var item in items)
            {
                Seasons.Add(new TheaterSeasonTabItem(item, _isYearSeason)
                {
                    IsSelected = item == _currentSeason
                });
            }
        }

        private async Task ToggleSeasonModeAsync()
        {
            if (!CanToggleSeasonMode)
                return;
            await EnsureMediaListsAsync();
            _isYearSeason = !_isYearSeason;
            var items = GetSeasonValues();
            // A saved selection is restored only if it was saved in the mode just switched to and
            // still appears in the new list. Otherwise the first entry is used.
            if (TheaterSeasonSelectionStore.TryLoad(_media?.imdb_id, out var savedYearSeason, out var savedSeason)
                && savedYearSeason == _isYearSeason
                && items.Contains(savedSeason))
            {
                _currentSeason = savedSeason;
            }
            else
            {
                _currentSeason = items.First();
            }
            RebuildSeasonTabs();
            RaisePropertyChanged(nameof(SeasonModeLabel));
            RaisePropertyChanged(nameof(CanToggleSeasonMode));
            await LoadEpisodesAsync();
        }

        private async Task SelectSeasonAsync(int season, bool isYear)
        {
            // Clicking the tab that is already selected does not reload the episodes.
            if (_currentSeason == season && _isYearSeason == isYear)
                return;
            _currentSeason = season;
            _isYearSeason = isYear;
            foreach (var item in Seasons)
                item.IsSelected = item.Season == season && item.IsYear == isYear;
            await LoadEpisodesAsync();
        }

        private async Task LoadEpisodesAsync()
        {
            if (_media == null || string.IsNullOrWhiteSpace(_media.imdb_id))
                return;
            var version = ++_loadVersion;
            IsLoading = true;
            // The old tab's episodes are cleared before the request, so they never sit under the
            // new tab while it loads.
            EpisodeGroups.Clear();
            try
            {
                var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                var response = await FbInterface.Imdb_episode_listAsync(0, _media.imdb_id, _currentSeason, 1, 0, 0, lang, 0);
                // A newer load has started while this one awaited its response, so this response
                // is dropped and does not overwrite the newer tab's episodes.
                if (version != _loadVersion)
                    return;
                if (!TheaterMediaDetailParser.TryParseEpisodeList(response, out _, out var episodes))
                    return;
                for (int i = 0; i < episodes.Count; i++)
                {
                    var episode = episodes[i];
                    // Null file entries are dropped. An episode with no file_list still gets a
                    // group, whose HasFiles is false.
                    var files = episode.file_list?.Where(file => file != null).ToList() ?? new List<FileInfoModel>();
                    // Passing i > 0 draws a divider above every episode group except the first.
                    var episodeGroup = new TheaterTvDownloadEpisodeGroupModel(episode, _currentSeason, i > 0);
                    foreach (var file in files)
                    {
                        var item = new TheaterDownloadFileItemModel
                        {
                            File = file,
                            EpisodeTitle = episode.title ?? string.Empty,
                            EpisodeNumber = episode.episode,
                            EpisodeSource = episode
                        };
                        item.RefreshDownloadState();
                        episodeGroup.Files.Add(item);
                    }
                    EpisodeGroups.Add(episodeGroup);
                }
            }
            finally
            {
                // Only the latest load clears the flag, so a stale load finishing late cannot hide
                // the spinner of a load that is still running.
                if (version == _loadVersion)
                    IsLoading = false;
            }
        }

        /// <summary>
        /// The message content is not read, because any status change refreshes every file item in
        /// every group.
        /// </summary>
        private void OnDownloadStatusChanged(KeyDictionary message)
        {
            foreach (var group in EpisodeGroups)
            {
                foreach (var file in group.Files)
                    file.RefreshDownloadState();
            }
        }
    }

    /// <summary>
    /// Wraps one episode and its file items, taking its header, description, poster and air date
    /// text from a TheaterEpisodeDisplayModel built from the episode.
    /// </summary>
    internal sealed class TheaterTvDownloadEpisodeGroupModel
    {
        private readonly TheaterEpisodeDisplayModel _display;
        public ObservableCollection<TheaterDownloadFileItemModel> Files { get; } = new ObservableCollection<TheaterDownloadFileItemModel>();
        /// <summary>
        /// fallbackSeason is the tab value selected when the episodes were loaded; it is handed to
        /// the display model, whose use of it is not visible here.
        /// </summary>
        public TheaterTvDownloadEpisodeGroupModel(Episode_listItem episode, int fallbackSeason, bool showTopDivider)
        {
            EpisodeSource = episode;
            ShowTopDivider = showTopDivider;
            _display = new TheaterEpisodeDisplayModel(episode, fallbackSeason);
        }
        public Episode_listItem EpisodeSource { get; }
        public bool ShowTopDivider { get; }
        /// <summary>
        /// This is computed on each read and raises no change notification. It is reliable because
        /// Files is filled before the group is added to EpisodeGroups.
        /// </summary>
        public bool HasFiles => Files.Count > 0;
        public string HeaderText => _display.TitleText;
        public string EpisodeDescription => _display.Description;
        public string PosterUrl => _display.PosterUrl;
        public string DefaultPosterSource => _display.DefaultPosterSource;
        public string AirDateText => _display.AirDateText;
    }
}
