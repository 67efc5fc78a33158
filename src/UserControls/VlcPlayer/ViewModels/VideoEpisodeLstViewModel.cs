/*
 * Drives the in-player episode panel. It takes a playback context (the file and episode being
 * played) and resolves the parent title id from it. It then fetches the season and year lists,
 * loads the chosen season's episodes page by page, and exposes them as display rows with a playing
 * highlight. Contexts arrive through ApplyPlaybackContext or through MessageSentEvent messages
 * keyed to this view model, and each async step checks a generation counter so that newer work
 * wins. Fetched episode lists are cached per season or year number. An episode with one video
 * plays at once, several videos open a file picker, and playing publishes the choice to the player
 * view model.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels
{
    /// <summary>
    /// Seasons and years share one selection slot: SelectedSeason holds either a season number or a
    /// year, and _isYearSeason says which list that number belongs to.
    /// </summary>
    internal class VideoEpisodeLstViewModel : BindableBase
    {
        /// <summary>
        /// Page size requested from the episode list endpoint; a page shorter than this ends paging
        /// in LoadSeasonAsync.
        /// </summary>
        private const int EpisodePageLimit = 50;

        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        private bool _isYearSeason;
        private FileInfoModel _fileInfo;
        private string _parentImdbId;
        private int _shareFid;
        private int _fromUid;
        /// <summary>
        /// Fetched episodes keyed by season or year number; cleared when the parent id changes or
        /// on Unsubscribe, and an empty fetch removes its key, so HasSeasonCache only finds
        /// non-empty lists.
        /// </summary>
        private readonly Dictionary<int, List<Episode_listItem>> _episodesBySeason = new Dictionary<int, List<Episode_listItem>>();
        private List<int> _seasonList = new List<int>();
        private List<int> _yearList = new List<int>();
        /// <summary>
        /// Copy of whichever list is active (years or seasons), rebuilt by ApplyActiveSeasonValues.
        /// </summary>
        private List<int> _seasons = new List<int>();
        private string _lang = "en";
        /// <summary>
        /// Season or year of the playing episode, falling back to the bound info season and then to
        /// 1.
        /// </summary>
        private int _playingSeason = 1;
        private int _selectedSeason = 1;
        /// <summary>
        /// Bumped by each LoadSeasonAsync; a load whose captured value no longer matches stops
        /// writing the list, cache or loading flag.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// Bumped by each ApplyContextAsync; checked after every await so only the newest context
        /// applies its selection.
        /// </summary>
        private int _contextGeneration;
        private Episode_listItem _playingEpisode;
        private List<PlayerEpisodeDisplayModel> _episodeLst = new List<PlayerEpisodeDisplayModel>();
        private bool _isFilterPopupOpen;
        private bool _isLoading;
        private bool _showFilePicker;
        private string _filePickerTitle = string.Empty;
        private Episode_listItem _filePickerEpisode;
        private List<PlayerEpisodeFileItem> _filePickerFiles = new List<PlayerEpisodeFileItem>();
        /// <summary>
        /// Tick before which file picker clicks are dropped; reset to 0 when the picker closes.
        /// </summary>
        private long _filePickerReadyAtTick;
        /// <summary>
        /// Set after an overlay close so the same mouse click cannot also start an episode.
        /// </summary>
        private long _ignoreEpisodeClickUntilTick;
        /// <summary>
        /// Session counter that lets CloseFilePicker cancel a deferred show queued by
        /// OpenFilePicker.
        /// </summary>
        private int _filePickerSession;

        public VideoEpisodeLstViewModel(
            IEventAggregator eventAggregator,
            IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            // Starts in the loading state so the view shows the loading indicator rather than the
            // empty message before the first context arrives.
            IsLoading = true;

            // Publishes Unsubscribe to its own key before subscribing, so any instance already
            // listening on this key drops its handler and clears its cache; this instance is not
            // yet subscribed and does not receive it.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new Helper.KeyDictionary(Extensions.PrismManager.VideoEpisodeLstViewModel, new Dictionary<string, object>
                {
                    { "Unsubscribe", null }
                }));

            // The handler runs on the publisher's thread and is held weakly
            // (keepSubscriberReferenceAlive is false); the filter passes only messages keyed to
            // this view model.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived,
                ThreadOption.PublisherThread, false,
                msg => msg.Key.Equals(Extensions.PrismManager.VideoEpisodeLstViewModel));

            UnloadedCommand = new DelegateCommand<object>(_ => { });

            // Opening the filter closes the file picker first, so the two overlays are not shown
            // at the same time.
            ToggleFilterPopupCommand = new DelegateCommand(() =>
            {
                if (!CanOpenFilter || IsFilterPopupOpen)
                    return;
                if (ShowFilePicker)
                    CloseFilePicker();
                IsFilterPopupOpen = true;
            }, () => CanOpenFilter);

            CloseFilterPopupCommand = new DelegateCommand(() => IsFilterPopupOpen = false);
            // Closes both overlays and tells the player view to hide the episode popup.
            CloseEpisodePopupCommand = new DelegateCommand(() =>
            {
                IsFilterPopupOpen = false;
                if (ShowFilePicker)
                    CloseFilePicker();
                PublishPopEpisodes(false);
            });
            SelectSeasonChipCommand = new DelegateCommand<object>(p =>
            {
                // Accepts a raw int or a chip; anything else gives 0, which the guard rejects, as
                // it does numbers not in the season list.
                int n = p is int i ? i : (p as PlayerSeasonChip)?.Number ?? 0;
                if (n <= 0 || !_seasonList.Contains(n))
                    return;

                IsFilterPopupOpen = false;
                if (ShowFilePicker)
                    CloseFilePicker();
                SelectSeasonFilter(n);
            });

            SelectYearChipCommand = new DelegateCommand<object>(p =>
            {
                int year = p is int i ? i : (p as PlayerSeasonChip)?.Number ?? 0;
                if (year == 0 || !_yearList.Contains(year))
                    return;

                IsFilterPopupOpen = false;
                if (ShowFilePicker)
                    CloseFilePicker();
                SelectYearFilter(year);
            });

            CloseFilePickerCommand = new DelegateCommand(CloseFilePicker);
            // Dropped for 300 ms after CloseFilePickerFromOverlay, so the click that closed the
            // picker cannot land on an episode tile.
            EpisodePlayCommand = new DelegateCommand<object>(p =>
            {
                if (Environment.TickCount64 < _ignoreEpisodeClickUntilTick)
                    return;

                var item = p is PlayerEpisodeDisplayModel d
                    ? d.Source
                    : p as Episode_listItem;
                if (item == null)
                    return;

                // With no video files, a tooltip dialog is shown. With one, it plays directly.
                // With several, the episode is marked as playing and the picker opens to choose.
                List<FileInfoModel> videos = GetVideoFiles(item);
                if (videos.Count == 0)
                {
                    _dialog.ShowDialog(Extensions.PrismManager.TooltipView,
                        new DialogParameters { { "Msg", new CodeMsgModel { code = 0, msg = Lang.TheaterDetailNoFiles } } }, null);
                    return;
                }

                if (videos.Count == 1)
                {
                    PlayEpisodeFile(item, videos[0]);
                    return;
                }

                PlayingEpisode = item;
                RefreshPlayingHighlight();
                OpenFilePicker(item, videos);
            });

            EpisodeFilePlayCommand = new DelegateCommand<object>(p =>
            {
                // Clicks in the first 250 ms after the picker becomes visible are ignored.
                if (Environment.TickCount64 < _filePickerReadyAtTick)
                    return;

                var file = p is PlayerEpisodeFileItem item
                    ? item.File
                    : p as FileInfoModel;
                // _filePickerEpisode is null once the picker closes, so late clicks do nothing.
                if (file == null || _filePickerEpisode == null)
                    return;
                PlayEpisodeFile(_filePickerEpisode, file);
            });
        }

        /// <summary>
        /// 当前正在播放的剧集
        /// </summary>
        public Episode_listItem PlayingEpisode
        {
            get => _playingEpisode;
            set => SetProperty(ref _playingEpisode, value);
        }

        /// <summary>选季年下拉</summary>
        public bool IsFilterPopupOpen
        {
            get => _isFilterPopupOpen;
            set => SetProperty(ref _isFilterPopupOpen, value);
        }

        /// <summary>当前选中季或年</summary>
        public int SelectedSeason
        {
            get => _selectedSeason;
            set
            {
                // A real change refreshes the title and chips and starts loading that number's
                // episodes; setting 0 changes the value without loading. SelectSeasonFilter and
                // ApplyContextAsync rely on this setter to start the load.
                if (SetProperty(ref _selectedSeason, value))
                {
                    RaiseFilterUi();
                    if (value != 0)
                        _ = LoadSeasonAsync(value);
                }
            }
        }

        /// <summary>筛选按钮：S3 或 2026 年</summary>
        public string FilterTitle
        {
            get
            {
                // In year mode the title is the year's chip label. Otherwise one or no season uses
                // the single format, and for example season 2 of 3 passes 2 and 3 to
                // PlayerSeasonTitleFormat.
                if (_isYearSeason)
                    return TheaterSeasonSelectionStore.FormatChipLabel(SelectedSeason);

                int total = _seasonList.Count;
                return total <= 1
                    ? string.Format(Lang.PlayerSeasonTitleSingleFormat, SelectedSeason)
                    : string.Format(Lang.PlayerSeasonTitleFormat, SelectedSeason, total);
            }
        }

        public bool HasYears => _yearList.Count > 0;
        public bool HasSeasons => _seasonList.Count > 0;
        public bool HasMultipleSeasons => _seasonList.Count > 1;
        /// <summary>
        /// The filter is usable with two or more seasons or with any year at all.
        /// </summary>
        public bool CanOpenFilter => HasMultipleSeasons || HasYears;

        /// <summary>
        /// Rebuilt on every read, so a selection change only shows after RaiseFilterUi raises
        /// SeasonChips and YearChips; only the list of the active mode marks a chip as selected.
        /// </summary>
        public List<PlayerSeasonChip> SeasonChips => _seasonList
            .Select(n => new PlayerSeasonChip
            {
                Number = n,
                Label = n.ToString(CultureInfo.InvariantCulture),
                IsSelected = !_isYearSeason && n == SelectedSeason
            })
            .ToList();

        public List<PlayerSeasonChip> YearChips => _yearList
            .Select(y => new PlayerSeasonChip
            {
                Number = y,
                Label = TheaterSeasonSelectionStore.FormatChipLabel(y),
                IsSelected = _isYearSeason && y == SelectedSeason
            })
            .ToList();

        public List<PlayerEpisodeDisplayModel> EpisodeLst
        {
            get => _episodeLst;
            private set => SetProperty(ref _episodeLst, value);
        }

        /// <summary>列表接口请求中（首屏或换季尚未有数据时）</summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                // ShowEpisodeGrid is derived from IsLoading, so its change is raised alongside.
                if (SetProperty(ref _isLoading, value))
                    RaisePropertyChanged(nameof(ShowEpisodeGrid));
            }
        }

        public DelegateCommand<object> UnloadedCommand { get; }
        public DelegateCommand ToggleFilterPopupCommand { get; }
        public DelegateCommand CloseFilterPopupCommand { get; }
        public DelegateCommand CloseEpisodePopupCommand { get; }
        public DelegateCommand<object> SelectSeasonChipCommand { get; }
        public DelegateCommand<object> SelectYearChipCommand { get; }
        public DelegateCommand<object> EpisodePlayCommand { get; }
        public DelegateCommand CloseFilePickerCommand { get; }
        public DelegateCommand<object> EpisodeFilePlayCommand { get; }

        /// <summary>同一剧集下仍有多个视频时，选片后再播</summary>
        public bool ShowFilePicker
        {
            get => _showFilePicker;
            private set
            {
                if (SetProperty(ref _showFilePicker, value))
                    RaisePropertyChanged(nameof(ShowEpisodeGrid));
            }
        }

        /// <summary>首屏请求中显示 loading，无数据/已出结果显示空提示或列表（对齐 FilmListEpPopup）</summary>
        public bool ShowEpisodeGrid => !IsLoading;

        /// <summary>在读取剧集接口前调用，避免先闪「No episodes found」再显示列表。</summary>
        public void ShowLoadingIfListNotReady()
        {
            // Can only switch loading on, as judged by the rule from the current row count; it
            // never clears it.
            if (Helper.PlayerEpisodeContextRules.ShouldShowEpisodeListLoading(EpisodeLst.Count))
                IsLoading = true;
        }

        public string FilePickerTitle
        {
            get => _filePickerTitle;
            private set => SetProperty(ref _filePickerTitle, value);
        }

        public string FilePickerHint => Lang.PlayerSelectFile;
        public string RelatedFilesHeader => Lang.TheaterDetailRelatedFilesInFeb;

        public List<PlayerEpisodeFileItem> FilePickerFiles
        {
            get => _filePickerFiles;
            private set => SetProperty(ref _filePickerFiles, value);
        }

        private void OnMessageReceived(Helper.KeyDictionary message)
        {
            // A message without a dictionary is ignored. Unsubscribe removes the handler and
            // empties the cache and the list. Any other dictionary is treated as a playback
            // context.
            var dic = message.Value;
            if (dic == null)
                return;

            if (dic.ContainsKey("Unsubscribe"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                _episodesBySeason.Clear();
                EpisodeLst = new List<PlayerEpisodeDisplayModel>();
                return;
            }

            _ = ApplyContextAsync(dic);
        }

        /// <summary>内置播放：按当前 fid / 指定 episode 初始化季与剧集</summary>
        public void ApplyPlaybackContext(FileInfoModel fileInfo, Episode_listItem episode)
        {
            // Not awaited: the call returns before the context is applied.
            _ = ApplyContextAsync(new Dictionary<string, object>
            {
                { "FileInfo", fileInfo },
                { "Episode", episode }
            });
        }

        private async Task ApplyContextAsync(Dictionary<string, object> dic)
        {
            // A later call bumps the counter, and each checkpoint below abandons this run once a
            // newer one has started.
            int generation = ++_contextGeneration;

            // The playing identity is set on the UI thread because it raises property changes and
            // can rebuild the episode list.
            await RunOnUi(() =>
            {
                if (generation != _contextGeneration)
                    return;
                ApplyPlayingIdentity(dic);
            }).ConfigureAwait(false);

            if (generation != _contextGeneration)
                return;

            // After ConfigureAwait(false) the code from here on may run off the UI thread.
            FileInfoModel fileInfo = _fileInfo;
            _lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            string resolvedParentId = ResolveParentImdbId(PlayingEpisode, fileInfo);
            // A different parent title, compared case-insensitively, drops everything cached for
            // the previous one, so EnsureSeasonListAsync fetches the lists again.
            if (!string.Equals(_parentImdbId, resolvedParentId, StringComparison.OrdinalIgnoreCase))
            {
                _episodesBySeason.Clear();
                _seasons.Clear();
                _seasonList.Clear();
                _yearList.Clear();
                _isYearSeason = false;
                _parentImdbId = resolvedParentId;
            }

            // An episode season of 0 falls back to the bound season, and if that is also 0, to 1.
            _playingSeason = PlayingEpisode?.season ?? 0;
            if (_playingSeason == 0)
            {
                int bindSeason = fileInfo?.bind_imdb_info?.season ?? 0;
                _playingSeason = bindSeason != 0 ? bindSeason : 1;
            }

            if (generation != _contextGeneration)
                return;

            await RunOnUi(() =>
            {
                if (generation == _contextGeneration)
                    ShowLoadingIfListNotReady();
            }).ConfigureAwait(false);

            // Fills _seasonList and _yearList, calling the network only when both are empty.
            await EnsureSeasonListAsync().ConfigureAwait(false);

            if (generation != _contextGeneration)
                return;

            int playingYear = 0;
            // The playing episode's year is looked up only when a stored selection exists and was
            // in year mode.
            if (TheaterSeasonSelectionStore.TryLoad(_parentImdbId, out bool wasYearSelected, out _) && wasYearSelected)
            {
                playingYear = await ResolvePlayingEpisodeYearAsync().ConfigureAwait(false);
            }

            // Combines the stored selection, both lists and the playing season and year into the
            // mode and number to show.
            TheaterSeasonSelectionStore.ResolveInitialSelection(
                _parentImdbId,
                _seasonList,
                _yearList,
                _playingSeason,
                playingYear,
                out bool isYear,
                out int season);

            await RunOnUi(() =>
            {
                if (generation != _contextGeneration)
                    return;
                CloseFilePicker();
                IsFilterPopupOpen = false;
                _isYearSeason = isYear;
                ApplyActiveSeasonValues();
                RaiseFilterUi();
                ToggleFilterPopupCommand.RaiseCanExecuteChanged();

                // Three cases. Cached episodes show at once, with the backing field set directly
                // so the setter does not start a load. If the number is already selected, a load
                // runs, forced only when the list is empty. Otherwise the setter starts the load.
                if (HasSeasonCache(season))
                {
                    if (_selectedSeason != season)
                    {
                        _selectedSeason = season;
                        RaisePropertyChanged(nameof(SelectedSeason));
                    }
                    RaiseFilterUi();
                    EpisodeLst = WrapEpisodes(_episodesBySeason[season], season);
                    IsLoading = false;
                }
                else if (SelectedSeason == season)
                {
                    RaiseFilterUi();
                    RefreshPlayingHighlight();
                    _ = LoadSeasonAsync(season, forceReload: EpisodeLst.Count == 0);
                }
                else
                {
                    SelectedSeason = season;
                }
            }).ConfigureAwait(false);
        }

        private void ApplyPlayingIdentity(Dictionary<string, object> dic)
        {
            // Missing or mistyped keys give null, which leaves the earlier values in place.
            var fileInfo = dic.GetValueOrDefault("FileInfo") as FileInfoModel;
            var episode = dic.GetValueOrDefault("Episode") as Episode_listItem;

            if (fileInfo != null)
            {
                _fileInfo = fileInfo;
                _shareFid = fileInfo.fid_subscribe;
                _fromUid = fileInfo.from_uid;
            }

            if (episode != null)
            {
                // Prefers the equal episode already in the cache or list, so the playing episode
                // carries the loaded data rather than the instance passed in.
                Episode_listItem resolved = TryFindCachedEpisode(episode);
                PlayingEpisode = resolved ?? episode;
            }
            else if (fileInfo?.bind_imdb_info != null && fileInfo.bind_imdb_info.episode > 0)
            {
                Episode_listItem fromBind = CreateEpisodeFromBind(fileInfo.bind_imdb_info);
                Episode_listItem resolved = TryFindCachedEpisode(fromBind);
                PlayingEpisode = resolved ?? fromBind;
            }

            // Episode season first, then the bound season if positive, then 1.
            _playingSeason = PlayingEpisode?.season > 0
                ? PlayingEpisode.season
                : (_fileInfo?.bind_imdb_info?.season > 0 ? _fileInfo.bind_imdb_info.season : 1);

            RefreshPlayingHighlight();
        }

        private void RaiseFilterUi()
        {
            RaisePropertyChanged(nameof(FilterTitle));
            RaisePropertyChanged(nameof(HasYears));
            RaisePropertyChanged(nameof(HasSeasons));
            RaisePropertyChanged(nameof(HasMultipleSeasons));
            RaisePropertyChanged(nameof(CanOpenFilter));
            RaisePropertyChanged(nameof(SeasonChips));
            RaisePropertyChanged(nameof(YearChips));
        }

        private void SelectSeasonFilter(int season)
        {
            // Leaving year mode rebuilds the active list before the number is selected.
            if (_isYearSeason)
            {
                _isYearSeason = false;
                ApplyActiveSeasonValues();
            }

            // Choosing the number already selected would not fire the setter, so it reloads
            // explicitly and bypasses the cache.
            if (SelectedSeason == season)
            {
                RaiseFilterUi();
                _ = LoadSeasonAsync(season, forceReload: true);
            }
            else
            {
                SelectedSeason = season;
            }
        }

        private void SelectYearFilter(int year)
        {
            if (!_isYearSeason)
            {
                _isYearSeason = true;
                ApplyActiveSeasonValues();
            }

            if (SelectedSeason == year)
            {
                RaiseFilterUi();
                _ = LoadSeasonAsync(year, forceReload: true);
            }
            else
            {
                SelectedSeason = year;
            }
        }

        private async Task EnsureSeasonListAsync()
        {
            // When lists are already known, only the playing number is merged in.
            if (_seasonList.Count > 0 || _yearList.Count > 0)
            {
                EnsurePlayingSeasonInList();
                ApplyActiveSeasonValues();
                return;
            }

            // Without a parent id nothing can be fetched, so the playing number alone becomes a
            // one-item year or season list, chosen by IsYearValue.
            if (string.IsNullOrWhiteSpace(_parentImdbId))
            {
                if (_playingSeason != 0)
                {
                    if (TheaterSeasonSelectionStore.IsYearValue(_playingSeason))
                    {
                        _yearList = new List<int> { _playingSeason };
                        _isYearSeason = true;
                    }
                    else
                    {
                        _seasonList = new List<int> { _playingSeason };
                        _isYearSeason = false;
                    }
                    ApplyActiveSeasonValues();
                }
                return;
            }

            try
            {
                // A parse failure or any exception leaves both lists empty, which the fallback
                // below handles.
                string detailResult = await FbInterface.Imdb_imdb_info_v2Async(_parentImdbId, _lang).ConfigureAwait(false);
                if (Models.TheaterMediaDetailParser.TryParseResponse(detailResult, out _, out Models.TheaterMediaDetailModel detail))
                {
                    var media = detail?.Media;
                    if (media != null)
                    {
                        _seasonList = TheaterSeasonSelectionStore.NormalizeSeasonList(media.season_list);
                        _yearList = TheaterSeasonSelectionStore.NormalizeYearList(media.year_list);
                    }
                }
            }
            catch { }

            // If nothing came back, the playing number is used as the only entry of the matching
            // list.
            if (_seasonList.Count == 0 && _yearList.Count == 0 && _playingSeason != 0)
            {
                if (TheaterSeasonSelectionStore.IsYearValue(_playingSeason))
                    _yearList = new List<int> { _playingSeason };
                else
                    _seasonList = new List<int> { _playingSeason };
            }

            EnsurePlayingSeasonInList();
            ApplyActiveSeasonValues();
        }

        /// <summary>无储存默认年时，按正在播放的剧集上映时间从年份列表匹配</summary>
        private async Task<int> ResolvePlayingEpisodeYearAsync()
        {
            // First tries the release time or date already on the playing episode; a year counts
            // only if it is in the year list.
            int fromCache = Helper.TheaterSeasonSelectionRules.ResolveReleaseYear(
                PlayingEpisode?.release_time ?? 0,
                PlayingEpisode?.release_date);
            if (fromCache > 0 && _yearList.Contains(fromCache))
                return fromCache;

            // The lookup needs a parent id, a positive playing season and a positive episode
            // number; otherwise it returns 0.
            if (string.IsNullOrWhiteSpace(_parentImdbId) || _playingSeason <= 0 || !(PlayingEpisode?.episode > 0))
                return 0;

            try
            {
                // Requests page 1 of the playing season with up to 1000 items and no share fid or
                // uid.
                string result = await FbInterface.Imdb_episode_listAsync(
                    0, _parentImdbId, _playingSeason, 1, 0, 0, _lang, 1000).ConfigureAwait(false);

                if (!Models.TheaterMediaDetailParser.TryParseEpisodeList(result, out _, out List<Episode_listItem> episodes))
                    return 0;

                // Matches by episode number; items with no season are taken to be in the playing
                // season.
                Episode_listItem match = episodes.FirstOrDefault(item =>
                    item.episode == PlayingEpisode.episode
                    && (item.season <= 0 || item.season == _playingSeason));
                int year = Helper.TheaterSeasonSelectionRules.ResolveReleaseYear(
                    match?.release_time ?? 0,
                    match?.release_date);
                // A year not in the list gives 0, as do parse failures and exceptions.
                return _yearList.Contains(year) ? year : 0;
            }
            catch
            {
                return 0;
            }
        }

        private void ApplyActiveSeasonValues()
        {
            // Copies the active list. If it is empty, the playing number is used only when its
            // kind, year or season, matches the current mode.
            _seasons = _isYearSeason ? new List<int>(_yearList) : new List<int>(_seasonList);
            if (_seasons.Count == 0 && _playingSeason != 0
                && TheaterSeasonSelectionStore.IsYearValue(_playingSeason) == _isYearSeason)
            {
                _seasons = new List<int> { _playingSeason };
            }
        }

        private void EnsurePlayingSeasonInList()
        {
            if (_playingSeason == 0)
                return;

            // Years and seasons go to separate lists, each normalized again after adding; a
            // non-year value of 0 or below is not added.
            if (TheaterSeasonSelectionStore.IsYearValue(_playingSeason))
            {
                if (!_yearList.Contains(_playingSeason))
                {
                    _yearList.Add(_playingSeason);
                    _yearList = TheaterSeasonSelectionStore.NormalizeYearList(_yearList);
                }
            }
            else if (_playingSeason > 0 && !_seasonList.Contains(_playingSeason))
            {
                _seasonList.Add(_playingSeason);
                _seasonList = TheaterSeasonSelectionStore.NormalizeSeasonList(_seasonList);
            }
        }

        private bool HasSeasonCache(int season)
        {
            // A missing, null or empty list counts as not cached.
            return _episodesBySeason.TryGetValue(season, out var cached) && cached is { Count: > 0 };
        }

        private async Task LoadSeasonAsync(int season, bool forceReload = false)
        {
            // A newer load, including a re-select of the same number, makes this one stop writing
            // the list, cache and loading state.
            int generation = ++_loadGeneration;

            // The cache path shows the stored episodes without a request, unless another number
            // has been selected in the meantime.
            if (!forceReload && HasSeasonCache(season))
            {
                await RunOnUi(() =>
                {
                    if (generation != _loadGeneration || SelectedSeason != season)
                        return;
                    EpisodeLst = WrapEpisodes(_episodesBySeason[season], season);
                    IsLoading = false;
                }).ConfigureAwait(false);
                return;
            }

            // Without a parent id there is nothing to request, so loading is cleared and the empty
            // state shows.
            if (string.IsNullOrWhiteSpace(_parentImdbId))
            {
                await RunOnUi(() =>
                {
                    if (generation == _loadGeneration)
                        IsLoading = false;
                }).ConfigureAwait(false);
                return;
            }

            // Clears the list while fetching so another season's episodes are not shown under the
            // new selection.
            await RunOnUi(() =>
            {
                IsLoading = true;
                EpisodeLst = new List<PlayerEpisodeDisplayModel>();
            }).ConfigureAwait(false);

            try
            {
                var all = new List<Episode_listItem>();
                int page = 1;

                // With 50 per page, 120 episodes take pages of 50, 50 and 20, and the short page
                // ends the loop. With exactly 100, page 3 returns empty and breaks.
                while (true)
                {
                    string result = await FbInterface.Imdb_episode_listAsync(
                        0, _parentImdbId, season, page, _shareFid, _fromUid, _lang, EpisodePageLimit).ConfigureAwait(false);

                    // Checked after each page, so a superseded load stops requesting further
                    // pages.
                    if (generation != _loadGeneration)
                        return;

                    if (!Models.TheaterMediaDetailParser.TryParseEpisodeList(result, out _, out var list) || list.Count == 0)
                        break;

                    foreach (var item in list)
                    {
                        // Items without a season take the requested number, so cache lookups and
                        // highlight comparisons see a season.
                        if (item.season <= 0)
                            item.season = season;
                    }

                    all.AddRange(list);
                    if (list.Count < EpisodePageLimit)
                        break;

                    page++;
                }

                // Results are kept only if this load is still current and its number is still
                // selected.
                if (generation == _loadGeneration && SelectedSeason == season)
                {
                    // The cache is written on the UI thread, where every reader of it runs.
                    if (all.Count == 0)
                    {
                        // An empty result removes the key rather than caching an empty list.
                        await RunOnUi(() => _episodesBySeason.Remove(season)).ConfigureAwait(false);
                    }
                    else
                    {
                        await RunOnUi(() =>
                        {
                            // Cached before the second check, so the data stays available even if
                            // a newer load or selection arrives before this runs.
                            _episodesBySeason[season] = all;
                            if (generation != _loadGeneration || SelectedSeason != season)
                                return;
                            EpisodeLst = WrapEpisodes(all, season);
                        }).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Only the current load clears loading, checked again on the UI thread; a
                // superseded load leaves the flag to the newer one.
                if (generation == _loadGeneration)
                {
                    await RunOnUi(() =>
                    {
                        if (generation == _loadGeneration)
                            IsLoading = false;
                    }).ConfigureAwait(false);
                }
            }
        }

        private static List<FileInfoModel> GetVideoFiles(Episode_listItem item)
        {
            // Keeps non-null files classed as video; a null file list gives an empty list.
            return item.file_list?
                .Where(f => f != null && f.Extension == Helper.FileExtension.Video)
                .ToList() ?? new List<FileInfoModel>();
        }

        private void OpenFilePicker(Episode_listItem item, List<FileInfoModel> videos)
        {
            IsFilterPopupOpen = false;
            _filePickerEpisode = item;
            // Each open takes a new session; CloseFilePicker also bumps it, which cancels a
            // deferred show still queued below.
            int session = ++_filePickerSession;

            // Title example: season 2, episode 5, title "Pilot" gives "S2E5  Pilot". With no
            // season the code is just "E5", and a blank title leaves the code alone.
            int season = item.season > 0 ? item.season : SelectedSeason;
            string code = season > 0 ? $"S{season}E{item.episode}" : $"E{item.episode}";
            FilePickerTitle = string.IsNullOrWhiteSpace(item.title) ? code : $"{code}  {item.title}";

            // IsPlaying marks the file that matches the one being played.
            FilePickerFiles = videos
                .Select(file => new PlayerEpisodeFileItem
                {
                    File = file,
                    IsPlaying = IsSamePlayingFile(file)
                })
                .ToList();

            // Without a dispatcher the picker shows immediately, with the same 250 ms click guard.
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                ShowFilePicker = true;
                _filePickerReadyAtTick = Environment.TickCount64 + 250;
                return;
            }

            // 等 Grid 先塌缩为小按钮 + overlay 挂载后，再以真实布局渲染文件面板
            dispatcher.BeginInvoke(() =>
            {
                if (session != _filePickerSession)
                    return;
                ShowFilePicker = true;
                // 让出输入队列，避免仍落在遮罩上的收起鼠标命中选片项
                _filePickerReadyAtTick = Environment.TickCount64 + 250;
            }, DispatcherPriority.Background);
        }

        private void CloseFilePicker()
        {
            // The session is bumped even when the picker is hidden, so a queued deferred show is
            // still cancelled.
            _filePickerSession++;
            _filePickerReadyAtTick = 0;
            if (!ShowFilePicker)
                return;
            ShowFilePicker = false;
            _filePickerEpisode = null;
            FilePickerFiles = new List<PlayerEpisodeFileItem>();
        }

        /// <summary>从主界面透明遮罩点击收起</summary>
        public void CloseFilePickerFromOverlay()
        {
            if (!ShowFilePicker)
                return;
            // Episode clicks are ignored for the next 300 ms.
            _ignoreEpisodeClickUntilTick = Environment.TickCount64 + 300;
            CloseFilePicker();
        }

        private void PlayEpisodeFile(Episode_listItem episode, FileInfoModel playFile)
        {
            // Choosing the file already playing only closes the popup and publishes no play
            // request.
            if (IsSamePlayingFile(playFile))
            {
                PublishPopEpisodes(false);
                return;
            }

            PlayingEpisode = episode;
            _playingSeason = episode.season > 0 ? episode.season : SelectedSeason;
            // Remembers the mode and number for this parent id, which ApplyContextAsync reads on
            // the next context.
            TheaterSeasonSelectionStore.Save(_parentImdbId, _isYearSeason, SelectedSeason);
            RefreshPlayingHighlight();
            CloseFilePicker();
            PublishPopEpisodes(false);

            // Hands the episode and file to the player view model.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new Helper.KeyDictionary(Extensions.PrismManager.PlayerViewModel, new Dictionary<string, object>
                {
                    { "PlaySelectedEpisode", episode },
                    { "PlayFile", playFile }
                }));
        }

        private bool IsSamePlayingFile(FileInfoModel playFile)
        {
            if (_fileInfo == null)
                return false;

            // Files are compared by fid and fid_original through the shared rule.
            return Helper.PlayerEpisodeHighlightRules.IsSamePlayingFile(
                _fileInfo.fid,
                _fileInfo.fid_original,
                playFile.fid,
                playFile.fid_original);
        }

        private List<PlayerEpisodeDisplayModel> WrapEpisodes(IEnumerable<Episode_listItem> list, int season)
        {
            // A row with no season shows the season the list was loaded for.
            return list.Select(ep => new PlayerEpisodeDisplayModel(
                    ep,
                    ep.season > 0 ? ep.season : season)
                {
                    IsPlaying = IsCurrentPlayingEpisode(ep)
                })
                .ToList();
        }

        /// <summary>切集/切季时只更新当前页选中态（不关选片面板）</summary>
        private void RefreshPlayingHighlight()
        {
            // With cached episodes the rows are rebuilt as new objects; otherwise the existing
            // rows' IsPlaying is updated in place.
            if (_episodesBySeason.TryGetValue(SelectedSeason, out var cached) && cached.Count > 0)
            {
                EpisodeLst = WrapEpisodes(cached, SelectedSeason);
                return;
            }

            foreach (var display in EpisodeLst)
                display.IsPlaying = IsCurrentPlayingEpisode(display.Source);
        }

        private bool IsCurrentPlayingEpisode(Episode_listItem item)
        {
            // With a known playing episode the comparison is by id, season and episode; otherwise
            // a row counts as playing if any of its files is the file being played.
            if (PlayingEpisode != null)
                return IsSameEpisode(item, PlayingEpisode);

            return item.file_list?.Any(file => file != null && IsSamePlayingFile(file)) == true;
        }

        private Episode_listItem TryFindCachedEpisode(Episode_listItem episode)
        {
            return FindCachedEpisode(item => IsSameEpisode(item, episode));
        }

        private Episode_listItem FindCachedEpisode(Func<Episode_listItem, bool> predicate)
        {
            // Searches every cached season first, then the rows currently shown.
            foreach (var list in _episodesBySeason.Values)
            {
                var match = list.FirstOrDefault(predicate);
                if (match != null)
                    return match;
            }

            return EpisodeLst.Select(display => display.Source).FirstOrDefault(predicate);
        }

        private static Episode_listItem CreateEpisodeFromBind(ImdbInfoModel bind)
        {
            return new Episode_listItem
            {
                imdb_id = bind.imdb_id,
                parent_imdb_id = bind.parent_imdb_id,
                title = bind.title,
                season = bind.season,
                episode = bind.episode,
                poster = bind.poster,
                description = bind.description,
                rating = bind.rating
            };
        }

        private bool IsSameEpisode(Episode_listItem item, Episode_listItem playing)
        {
            // A season of 0 is filled in on both sides: the item with the selected number, the
            // playing episode with _playingSeason.
            int itemSeason = item.season > 0 ? item.season : SelectedSeason;
            int playingSeason = playing.season > 0 ? playing.season : _playingSeason;
            return Helper.PlayerEpisodeHighlightRules.IsSameEpisode(
                item.imdb_id,
                itemSeason,
                item.episode,
                playing.imdb_id,
                playingSeason,
                playing.episode);
        }

        /// <summary>
        /// Sources are tried in order: the episode's parent id, the bind info's parent id, the bind
        /// info's parent info id, then the theater save id. Blank strings are skipped, and null is
        /// returned if none is set.
        /// </summary>
        private static string ResolveParentImdbId(Episode_listItem episode, FileInfoModel fileInfo)
        {
            if (!string.IsNullOrWhiteSpace(episode?.parent_imdb_id))
                return episode.parent_imdb_id;

            if (!string.IsNullOrWhiteSpace(fileInfo?.bind_imdb_info?.parent_imdb_id))
                return fileInfo.bind_imdb_info.parent_imdb_id;

            if (!string.IsNullOrWhiteSpace(fileInfo?.bind_imdb_info?.parent_imdb_info?.imdb_id))
                return fileInfo.bind_imdb_info.parent_imdb_info.imdb_id;

            if (!string.IsNullOrWhiteSpace(fileInfo?.TheaterSaveImdbId))
                return fileInfo.TheaterSaveImdbId;

            return null;
        }

        private void PublishPopEpisodes(bool isOpen)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new Helper.KeyDictionary(Extensions.PrismManager.PlayerView, new Dictionary<string, object>
                {
                    { "PopEpisodes", isOpen }
                }));
        }

        /// <summary>
        /// Runs inline when already on the UI thread or when there is no application; otherwise it
        /// queues the action on the dispatcher and returns a task that completes after it runs.
        /// </summary>
        private static Task RunOnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            return dispatcher.InvokeAsync(action).Task;
        }
    }
}
