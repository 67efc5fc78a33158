/*
 * View model for the page that lists the downloaded files of one theater media item, with an edit
 * mode for deleting them. Navigating here with a "Media" parameter does four things in order: it
 * fills blank header fields from the offline snapshot, builds Items from the downloaded videos,
 * announces the header, and starts a background request for remote details. That request may
 * update the header and the bound file list. Messages on the event aggregator about download
 * status and play progress refresh item state on the UI thread. Selection counts are computed on
 * demand, so every handler that changes a selection raises the dependent properties and CanExecute
 * by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    internal sealed class TheaterDownloadedFilesViewModel : BindableBase, INavigationAware
    {
        private readonly IDialogService _dialog;
        private readonly IContainerExtension _container;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Current media. It stays null until a navigation brings a "Media" parameter, and the
        /// snapshot, the remote details and play progress all change it in place.
        /// </summary>
        private TheaterMediaModel? _media;
        private bool _isEditing;
        /// <summary>
        /// Bound file list for the media. It is reset on each navigation, replaced by the remote
        /// detail files, and passed to and updated from EnsureMovieBoundFilesAsync.
        /// </summary>
        private List<FileInfoModel> _boundFiles = new();

        public ObservableCollection<TheaterDownloadFileItemModel> Items { get; } = new();

        public TheaterDownloadedFilesViewModel(
            IDialogService dialog,
            IContainerExtension container,
            IRegionManager regionManager,
            IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            BackCommand = new DelegateCommand(GoBack);
            ToggleEditCommand = new DelegateCommand(ToggleEditMode);
            // Prism checks these CanExecute predicates only when RaiseCanExecuteChanged is called,
            // which is why the IsEditing setter and the selection handlers call it.
            SelectAllCommand = new DelegateCommand(ToggleSelectAll, () => IsEditing && Items.Count > 0);
            DeleteCommand = new DelegateCommand(DeleteSelected, () => IsEditing && SelectedCount > 0);
            DownloadMoreCommand = new DelegateCommand(async () => await DownloadMoreAsync());
            DownloadSubtitleCommand = new DelegateCommand<TheaterDownloadFileItemModel>(OpenSubtitleDownload);
            OpenMediaDetailCommand = new DelegateCommand(OpenMediaDetail);
            ItemClickCommand = new DelegateCommand<TheaterDownloadFileItemModel>(HandleItemClick);
            PlayFileCommand = new DelegateCommand<TheaterDownloadFileItemModel>(PlayOfflineFile);

            // The third argument (false) keeps only a weak reference to the subscriber. The filter
            // passes only messages whose dictionary contains the "DownloadStatusChanged" key.
            _eventAggregator.GetEvent<MessageSentEvent>()
                .Subscribe(
                    OnDownloadStatusChanged,
                    ThreadOption.UIThread,
                    false,
                    message => message.Value.ContainsKey("DownloadStatusChanged"));

            _eventAggregator.GetEvent<MessageSentEvent>()
                .Subscribe(
                    OnPlayProgressChanged,
                    ThreadOption.UIThread,
                    false,
                    message => message.Value.ContainsKey(PrismManager.PlayProgressChanged));
        }

        public DelegateCommand BackCommand { get; }
        public DelegateCommand ToggleEditCommand { get; }
        public DelegateCommand SelectAllCommand { get; }
        public DelegateCommand DeleteCommand { get; }
        public DelegateCommand DownloadMoreCommand { get; }
        public DelegateCommand<TheaterDownloadFileItemModel> DownloadSubtitleCommand { get; }
        public DelegateCommand OpenMediaDetailCommand { get; }
        public DelegateCommand<TheaterDownloadFileItemModel> ItemClickCommand { get; }
        public DelegateCommand<TheaterDownloadFileItemModel> PlayFileCommand { get; }

        public string Title => _media?.title ?? Lang.TheaterOffline;
        public string RatingText => TheaterMediaTextHelper.FormatRating(_media?.rating);
        /// <summary>
        /// The rating is hidden when formatting gives a blank string or the literal "-.-".
        /// </summary>
        public bool ShowRatingText => !string.IsNullOrWhiteSpace(RatingText) && RatingText != "-.-";
        public string PosterUrl => _media?.PosterUrl ?? string.Empty;
        public string DownloadMoreText => Lang.TheaterDownloadMoreButton;
        public string EditButtonText => IsEditing ? Lang.Done : Lang.TheaterMovieListEdit;
        public string SelectAllText => IsAllSelected ? Lang.TheaterDeselectAll : Lang.TheaterSelectAll;
        /// <summary>
        /// For example, 3 selected items format Lang.TheaterDeleteWithCount with 3. With none
        /// selected it shows the plain Lang.Delete.
        /// </summary>
        public string DeleteText => SelectedCount > 0
            ? string.Format(Lang.TheaterDeleteWithCount, SelectedCount)
            : Lang.Delete;

        public bool IsEditing
        {
            get => _isEditing;
            private set
            {
                // SetProperty returns false when the value does not change, so the dependent
                // notifications run only on a real transition.
                if (SetProperty(ref _isEditing, value))
                {
                    RaisePropertyChanged(nameof(ShowBottomEditBar));
                    RaisePropertyChanged(nameof(EditButtonText));
                    RaisePropertyChanged(nameof(SelectAllText));
                    SelectAllCommand.RaiseCanExecuteChanged();
                    DeleteCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool ShowBottomEditBar => IsEditing;
        /// <summary>
        /// This scans Items on every read and raises no change event of its own, so code that
        /// changes IsSelected must raise it.
        /// </summary>
        public int SelectedCount => Items.Count(item => item.IsSelected);
        /// <summary>
        /// An empty list never counts as all selected, so SelectAllText then shows the select-all
        /// label.
        /// </summary>
        public bool IsAllSelected => Items.Count > 0 && SelectedCount == Items.Count;

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A navigation without "Media" leaves the current media and items unchanged.
            if (navigationContext.Parameters.GetValue<TheaterMediaModel>("Media") is { } media)
            {
                _media = media;
                // The snapshot must fill blank fields before the header is announced. The detail
                // load is fire-and-forget, and it catches its own failures.
                _boundFiles = new List<FileInfoModel>();
                ApplyOfflineSnapshot();
                ReloadItems();
                NotifyHeaderProperties();
                _ = LoadMediaDetailAsync();
            }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        private void ReloadItems()
        {
            // Items is cleared before the null check, so a missing media always leaves an empty
            // list.
            Items.Clear();

            if (_media is null)
            {
                return;
            }

            var downloads = TheaterOfflineService.SelectDownloadedVideos(_media);
            foreach (var download in downloads)
            {
                var item = new TheaterDownloadFileItemModel
                {
                    File = download.FileInfo,
                    EpisodeNumber = download.TheaterMetadata?.episode ?? 0,
                    IsSelected = false
                };

                // Download state is computed before the item is added, so the view never shows it
                // unrefreshed.
                item.RefreshDownloadState();
                Items.Add(item);
            }
        }

        private void ApplyOfflineSnapshot()
        {
            // The offline snapshot is looked up by imdb_id, so media without one keeps its fields
            // as given.
            if (_media is null || string.IsNullOrWhiteSpace(_media.imdb_id))
            {
                return;
            }

            var snapshot = TheaterOfflineService.FindOfflineMedia(_media.imdb_id);
            if (snapshot is null)
            {
                return;
            }

            // Only blank fields are filled, so values that came with the navigation win. A rating
            // of "0" counts as missing.
            if (string.IsNullOrWhiteSpace(_media.title))
            {
                _media.title = snapshot.title;
            }

            if (string.IsNullOrWhiteSpace(_media.poster))
            {
                // The snapshot has a single poster, so it is copied into both poster fields.
                _media.poster = snapshot.poster;
                _media.poster_small = snapshot.poster;
            }

            if (string.IsNullOrWhiteSpace(_media.rating) || _media.rating == "0")
            {
                _media.rating = snapshot.rating;
            }
        }

        private async Task LoadMediaDetailAsync()
        {
            if (_media is null || string.IsNullOrWhiteSpace(_media.imdb_id))
            {
                return;
            }

            try
            {
                var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                // The instance is captured before the await. If another navigation replaced _media
                // in the meantime, the response is dropped and cannot overwrite the newer item's
                // fields.
                var requestedMedia = _media;
                var response = await FbInterface.Imdb_imdb_info_v2Async(_media.imdb_id, lang);
                if (!ReferenceEquals(requestedMedia, _media) ||
                    !TheaterMediaDetailParser.TryParseResponse(response, out _, out var detail) ||
                    detail?.Media is not { } remote)
                {
                    return;
                }

                // Each remote field replaces the local one only when it is non-blank. A remote
                // rating of "0" is ignored like a blank one.
                _media.title = string.IsNullOrWhiteSpace(remote.title) ? _media.title : remote.title;
                _media.poster = string.IsNullOrWhiteSpace(remote.poster) ? _media.poster : remote.poster;
                _media.poster_small = string.IsNullOrWhiteSpace(remote.poster_small) ? _media.poster_small : remote.poster_small;
                _media.poster_big = string.IsNullOrWhiteSpace(remote.poster_big) ? _media.poster_big : remote.poster_big;
                _media.banner = string.IsNullOrWhiteSpace(remote.banner) ? _media.banner : remote.banner;
                _media.rating = string.IsNullOrWhiteSpace(remote.rating) || remote.rating == "0" ? _media.rating : remote.rating;
                // Null entries are dropped. The list is replaced even when the remote one is
                // empty, but Items is not rebuilt, so only the header changes.
                _boundFiles = detail.Files.Where(file => file is not null).ToList();

                NotifyHeaderProperties();
            }
            catch
            {
                // Keep offline snapshot if detail refresh fails.
            }
        }

        private void NotifyHeaderProperties()
        {
            RaisePropertyChanged(nameof(Title));
            RaisePropertyChanged(nameof(RatingText));
            RaisePropertyChanged(nameof(ShowRatingText));
            RaisePropertyChanged(nameof(PosterUrl));
        }

        private void GoBack()
        {
            // Steps back through the content region's journal if it has history. Otherwise it
            // navigates to the theater home view.
            var navigationService = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService;
            if (navigationService.Journal.CanGoBack)
            {
                navigationService.Journal.GoBack();
                return;
            }

            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.TheaterHomeView);
        }

        private void ToggleEditMode()
        {
            IsEditing = !IsEditing;

            // Leaving edit mode clears every selection, so a later edit session starts empty.
            if (!IsEditing)
            {
                foreach (var item in Items)
                {
                    item.IsSelected = false;
                }
            }

            // The IsEditing setter does not raise these two, so they are raised here after the
            // selections change.
            RaisePropertyChanged(nameof(DeleteText));
            RaisePropertyChanged(nameof(SelectedCount));
        }

        private void ToggleSelectAll()
        {
            // If everything is selected, all items are deselected. Any other state selects
            // everything: with 2 of 5 selected, all 5 end up selected.
            var selectAll = !IsAllSelected;
            foreach (var item in Items)
            {
                item.IsSelected = selectAll;
            }

            RaisePropertyChanged(nameof(SelectedCount));
            RaisePropertyChanged(nameof(IsAllSelected));
            RaisePropertyChanged(nameof(SelectAllText));
            RaisePropertyChanged(nameof(DeleteText));
            DeleteCommand.RaiseCanExecuteChanged();
        }

        private void DeleteSelected()
        {
            if (_media is null)
            {
                return;
            }

            // Each selected item is mapped to its download record. Files with no record give null,
            // and OfType drops them, so they are silently skipped.
            var downloads = Items
                .Where(x => x.IsSelected)
                .Select(x => TheaterOfflineService.FindDownloadForFile(x.File))
                .OfType<DownloadModel>()
                .ToList();

            TheaterOfflineService.RemoveDownloads(downloads);
            // Items is rebuilt from what remains before the offline media entry is cleaned up if
            // nothing is left. The new items start unselected.
            ReloadItems();
            TheaterOfflineService.CleanupOfflineMediaIfEmpty(_media);
            IsEditing = false;
            RaisePropertyChanged(nameof(ShowBottomEditBar));
            RaisePropertyChanged(nameof(DeleteText));
            RaisePropertyChanged(nameof(SelectedCount));
        }

        private async Task DownloadMoreAsync()
        {
            if (_media is null)
            {
                return;
            }

            // Only movies resolve bound files, and for other media an empty list goes on to
            // ShowDownloadMore. ConfigureAwait(true) resumes on the captured context before
            // _boundFiles is written and the dialog is shown.
            var files = _media.IsMovie
                ? await TheaterDownloadHelper.EnsureMovieBoundFilesAsync(_media, _dialog, _boundFiles).ConfigureAwait(true)
                : new List<FileInfoModel>();

            // An empty result keeps the previous bound files rather than wiping them.
            if (_media.IsMovie && files.Count > 0)
            {
                _boundFiles = files;
            }

            TheaterDownloadHelper.ShowDownloadMore(_media, files, _dialog, _regionManager, _eventAggregator);
        }

        private void OpenSubtitleDownload(TheaterDownloadFileItemModel? item)
        {
            if (item?.File is null)
            {
                return;
            }

            // The download found by file is preferred, with the item's ActiveDownload as fallback.
            // If neither exists, no dialog is shown.
            var download = TheaterOfflineService.FindDownloadForFile(item.File) ?? item.ActiveDownload;
            if (download is null)
            {
                return;
            }

            DownloadSubtitleHelper.ShowSubtitleDownloadDialog(
                download,
                _dialog,
                () =>
                {
                    item.RefreshDownloadState();
                    foreach (var episode in Items)
                    {
                        episode.RefreshDownloadState();
                    }
                });
        }

        private void OpenMediaDetail()
        {
            if (_media is null)
            {
                return;
            }

            TheaterDownloadHelper.NavigateToDetail(_media, _regionManager, _eventAggregator, false);
        }

        private void HandleItemClick(TheaterDownloadFileItemModel? item)
        {
            if (item is null)
            {
                return;
            }

            // In edit mode a click toggles the item's selection instead of playing it, and the
            // counts, labels and delete command are refreshed.
            if (IsEditing)
            {
                item.IsSelected = !item.IsSelected;
                RaisePropertyChanged(nameof(SelectedCount));
                RaisePropertyChanged(nameof(IsAllSelected));
                RaisePropertyChanged(nameof(SelectAllText));
                RaisePropertyChanged(nameof(DeleteText));
                DeleteCommand.RaiseCanExecuteChanged();
                return;
            }

            if (item.File is not null)
            {
                PlayOfflineFile(item);
            }
        }

        private void PlayOfflineFile(TheaterDownloadFileItemModel? item)
        {
            if (item?.File is null)
            {
                return;
            }

            // If the media-level progress applies to this file, it is written to the file along
            // with the media binding. Otherwise only the imdb binding is ensured before playback.
            if (TheaterPlaybackHelper.ShouldApplyTheaterProgress(item.File, _media?.movie_progress))
            {
                TheaterPlaybackHelper.ApplyTheaterProgressForFile(item.File, _media!.movie_progress, _media);
            }
            else
            {
                TheaterPlaybackHelper.EnsureTheaterImdbBinding(item.File, _media);
            }

            TheaterPlaybackHelper.PlayFile(item.File, _dialog, _container, _regionManager, _eventAggregator);
        }

        private void OnPlayProgressChanged(KeyDictionary message)
        {
            // The fid must parse as a positive integer, and "seconds" and "duration" must both
            // parse, or the message is ignored. Values go through ToString, so numbers and numeric
            // strings both work. For example, fid "12", seconds 300 and duration 5400 with no
            // "over" key give over = 0.
            if (_media is null ||
                !message.Value.TryGetValue("fid", out var fidValue) ||
                !int.TryParse(fidValue?.ToString(), out var fid) ||
                fid <= 0)
            {
                return;
            }

            if (!message.Value.TryGetValue("seconds", out var secondsValue) ||
                !int.TryParse(secondsValue?.ToString(), out var seconds))
            {
                return;
            }

            if (!message.Value.TryGetValue("duration", out var durationValue) ||
                !int.TryParse(durationValue?.ToString(), out var runtime))
            {
                return;
            }

            message.Value.TryGetValue("over", out var overValue);
            var over = int.TryParse(overValue?.ToString(), out var overParsed) ? overParsed : 0;
            // Current time in Unix seconds, cast to int and stored as the last-play time on both
            // records.
            var now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // The whole media-level progress record is replaced, pointing at the file that was
            // just played.
            _media.movie_progress = new TheaterPlayProgressModel
            {
                last_play_fid = fid,
                seconds = seconds,
                runtime = runtime,
                over = over,
                last_play_time = now,
                imdb_id = _media.imdb_id
            };

            foreach (var item in Items)
            {
                // A message fid can match either fid_original or fid, so a progress report under
                // either id reaches the item.
                if (item.File.fid_original != fid && item.File.fid != fid)
                {
                    continue;
                }

                item.File.video_progress = new ProgressFileInfoModel
                {
                    seconds = seconds,
                    runtime = runtime,
                    over = over,
                    last_time = now
                };

                item.RefreshDownloadState();
            }
        }

        /// <summary>
        /// The message content is ignored, and every item recomputes its own download state.
        /// </summary>
        private void OnDownloadStatusChanged(KeyDictionary message)
        {
            foreach (var item in Items)
            {
                item.RefreshDownloadState();
            }
        }
    }
}
