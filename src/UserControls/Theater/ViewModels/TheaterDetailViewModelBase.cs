/*
 * Drives the detail page for one title identified by its IMDb id. Navigation hands in a media
 * model, and LoadDetailAsync fetches the detail bundle and the actor preview, then fills the
 * header properties, the trailer, related and cast lists, and the preferred play file that the
 * view binds to. A load counter ensures that only the newest request writes results. A silent mode
 * refreshes content without the loading overlay and without touching the error text. Starting
 * playback arms a pending flag, so progress messages from player windows can update the cached
 * progress and trigger one silent reload. Subclasses supply library texts, the add type, the back
 * target and the downloadable files, and can hook into language changes, episode binding and
 * download-state refresh.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObroLio.Resources.UserControls.Theater.Services;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

/// <summary>
/// Theater detail ViewModel base class.
/// </summary>
abstract class TheaterDetailViewModelBase : BindableBase, INavigationAware
{
    /// <summary>
    /// Protected so subclasses show their own dialogs through the same service; every tooltip,
    /// loading and picker dialog in this class goes through it.
    /// </summary>
    protected readonly IDialogService                    _dialog;
    /// <summary>
    /// Only passed on to the playback helper when a file is played; nothing else here resolves from
    /// it.
    /// </summary>
    private readonly   IContainerExtension               _container;
    private readonly   IRegionManager                    _regionManager;
    private readonly   IEventAggregator                  _eventAggregator;
    /// <summary>
    /// Library membership as last reported by the server. Each non-silent load resets it to false;
    /// PrepareMoreMenuAsync or a successful add sets it. It selects both the toggle text and which
    /// request the toggle sends.
    /// </summary>
    private            bool                              _isInMediaLibrary;
    /// <summary>
    /// One more actor is requested than is shown, so a full extra result tells the page more actors
    /// exist. For example, 31 returned actors become 30 entries plus a synthetic "more" item, while
    /// 12 returned stay 12 with no extra item.
    /// </summary>
    private const      int                               ActorPreviewPageLimit    = 31;
    private const      int                               ActorPreviewDisplayCount = 30;
    /// <summary>
    /// Filled only by LoadActorsAsync and cleared by ClearDetailCollections; its last entry may be
    /// the synthetic "more" item that OpenActor turns into navigation to the full actor list.
    /// </summary>
    public             ObservableCollection<TheaterDetailActorItem> Actors { get; } = [];

    /// <summary>
    /// Trailer list.
    /// </summary>
    public ObservableCollection<TheaterTrailerModel> Trailers { get; } = [];

    /// <summary>
    /// Appended to by ApplyDetailModel without clearing first, so it relies on
    /// ClearDetailCollections having run earlier in the same load; items feed OpenRelatedMedia.
    /// </summary>
    public ObservableCollection<TheaterMediaModel> RelatedMedia { get; } = [];

    /// <summary>
    /// Subclass provides the search media type when adding to library.
    /// </summary>
    protected abstract int    MediaLibraryAddType { get; }

    /// <summary>
    /// Add-to-library button text
    /// </summary>
    protected abstract string AddToLibraryText    { get; }

    /// <summary>
    /// Remove-from-library button text
    /// </summary>
    protected abstract string RemoveFromLibraryText { get; }

    /// <summary>
    /// Library added success text
    /// </summary>
    protected abstract string AddedToLibraryText  { get; }

    /// <summary>
    /// Target view when saving / adding to library succeeds and back navigation occurs
    /// </summary>
    protected abstract string BackTargetView      { get; }

    /// <summary>
    /// Collect downloadable files list
    /// </summary>
    protected abstract IEnumerable<FileInfoModel> GetDownloadableFiles();

    /// <summary>
    /// Builds every command and registers three message subscriptions. Commands whose predicates
    /// read Media or IsLoading are re-evaluated only when the IsLoading setter or
    /// NotifyAllPropertiesChanged raises CanExecuteChanged, so adding a predicate over new state
    /// also needs a raise at the point where that state changes.
    /// </summary>
    protected TheaterDetailViewModelBase(IDialogService      dialog,
                                         IContainerExtension container,
                                         IRegionManager      regionManager,
                                         IEventAggregator    eventAggregator)
    {
        // The injected services are only stored here and used later by commands and helpers.
        _dialog          = dialog;
        _container       = container;
        _regionManager   = regionManager;
        _eventAggregator = eventAggregator;

        BackCommand = new DelegateCommand(GoBack);
        // Disabled while a load is running or before any media exists; when enabled it still falls
        // back to the no-files search dialog if no playable file was found.
        PlayCommand = new DelegateCommand(async () => await PlayPreferredAsync(),
                                          () => Media != null && !IsLoading);
        // The parameter arrives untyped from the view; anything that is not a file model is
        // silently ignored.
        PlayFileCommand = new DelegateCommand<object>(async file =>
                                                          {
                                                              if (file is FileInfoModel fileInfo)
                                                                  await PlayFileAsync(fileInfo);
                                                          });
        // Same type filter as PlayFileCommand; a valid file opens the properties dialog with that
        // file.
        OpenBoundFileDetailCommand = new DelegateCommand<object>(file =>
                                                                     {
                                                                         if (file is FileInfoModel fileInfo)
                                                                             OpenBoundFileDetail(fileInfo);
                                                                     });
        // Enabled only when the media exposes a non-blank IMDb URL; it is re-evaluated through
        // NotifyAllPropertiesChanged after a load finishes.
        OpenImdbCommand       = new DelegateCommand(OpenImdb, () => !string.IsNullOrWhiteSpace(ImdbUrl));
        // Accepts a trailer model, a plain URL string or anything else, in which case the first
        // trailer of the list is used; see ResolveTrailerUrl.
        PlayTrailerCommand    = new DelegateCommand<object>(async trailer => await PlayTrailerAsync(trailer));
        OpenTrailerWebCommand = new DelegateCommand<object>(OpenTrailerInBrowser);
        OpenRelatedCommand    = new DelegateCommand<object>(OpenRelatedMedia);
        // Language switching needs a language list on the media (through ShowLangCode) and no load
        // in progress, because the choice immediately starts a silent reload.
        SelectLanguageCommand = new DelegateCommand(ShowLanguageSelectDialog, () => CanSelectLanguage && !IsLoading);
        ShowDescriptionCommand = new DelegateCommand(ShowDescriptionDialog, () => HasDescription);
        // No predicate: the button is always enabled and only shows the placeholder text.
        CommentCommand = new DelegateCommand(() => ShowComingSoon(Lang.TheaterDetailFeatureComingSoon));
        // Also blocked while a favorite request is in flight; the IsFavoriteLoading setter raises
        // CanExecuteChanged, so double clicks cannot send two opposite requests.
        FavoriteCommand = new DelegateCommand(async () => await ToggleFavoriteAsync(),
                                              () => Media != null && !IsLoading && !IsFavoriteLoading);
        MovieListCommand = new DelegateCommand(async () => await ShowAddToMovieListDialogAsync(),
                                               () => Media != null && !IsLoading);
        // No predicate; HandleDownloadButton itself returns early when no media is loaded. It
        // passes false here, unlike the automatic call made after navigation.
        DownloadCommand  = new DelegateCommand(() => HandleDownloadButton(false));
        OpenActorCommand = new DelegateCommand<object>(OpenActor);
        // Sharing and the library toggle share the same guard as the movie list: a loaded media
        // and no active load.
        ShareWithFriendsCommand = new DelegateCommand(async () => await ShareWithFriendsAsync(),
                                                      () => Media != null && !IsLoading);
        ToggleMediaLibraryCommand = new DelegateCommand(async () => await ToggleMediaLibraryAsync(),
                                                        () => Media != null && !IsLoading);

        // Reacts only to close messages from the three player window keys that carry a "Closed"
        // entry. Handlers run on the UI thread, and passing false keeps only a weak reference to
        // the subscriber, so the view model is not kept alive by the event.
        _eventAggregator.GetEvent<MessageSentEvent>()
                        .Subscribe(OnPlayerWindowClosed, ThreadOption.UIThread, false,
                                   msg => (msg.Key.Equals(PrismManager.PlayerVlcWindow)
                                           || msg.Key.Equals(PrismManager.PlayerFFmpegWindow)
                                           || msg.Key.Equals(PrismManager.PlayerMpvWindow))
                                          && msg.Value != null
                                          && msg.Value.ContainsKey("Closed"));
        // Progress messages are matched by key alone, from any sender; OnPlayProgressChanged then
        // drops them unless playback was started from this page.
        _eventAggregator.GetEvent<MessageSentEvent>()
                        .Subscribe(OnPlayProgressChanged, ThreadOption.UIThread, false,
                                   msg => msg.Value.ContainsKey(PrismManager.PlayProgressChanged));
        // Any message carrying the download status key triggers a refresh of per-file download
        // states, which only subclasses implement.
        _eventAggregator.GetEvent<MessageSentEvent>()
                        .Subscribe(OnDownloadStatusChanged, ThreadOption.UIThread, false,
                                   msg => msg.Value.ContainsKey("DownloadStatusChanged"));
    }

    /// <summary>
    /// Refresh download states of listed files; the base class does nothing.
    /// </summary>
    protected virtual void RefreshFileDownloadStates()
    {
    }

    /// <summary>
    /// The message content is ignored; it only signals that download states should be re-read.
    /// </summary>
    void OnDownloadStatusChanged(KeyDictionary message)
    {
        RefreshFileDownloadStates();
    }

    /// <summary>
    /// Handles progress reports only while a playback started here is pending. Each report updates
    /// the cached progress and the episode context first. The detail is reloaded from the server
    /// only once no player window is visible any more, so reports sent during playback do not cause
    /// repeated reloads.
    /// </summary>
    void OnPlayProgressChanged(KeyDictionary message)
    {
        if (!_playbackRefreshPending || _sourceMedia == null)
            return;

        ApplyPlaybackProgressLocally(message);
        ApplyPlaybackEpisodeContext(message);
        if (!IsTheaterPlayerWindowOpen())
            RequestDetailRefreshAfterPlayback();
    }

    /// <summary>
    /// A close message does not reload at once; it defers to
    /// FinalizeDetailRefreshAfterPlaybackAsync. Its task is discarded, so any exception inside it
    /// is not observed here.
    /// </summary>
    void OnPlayerWindowClosed(KeyDictionary message)
    {
        if (!_playbackRefreshPending || _sourceMedia == null)
            return;

        _ = FinalizeDetailRefreshAfterPlaybackAsync();
    }

    /// <summary>
    /// Apply episode information from a playback progress message; the base class does nothing.
    /// </summary>
    protected virtual void ApplyPlaybackEpisodeContext(KeyDictionary message)
    {
    }

    /// <summary>
    /// Scans every application window and counts only visible ones whose runtime type name the
    /// player rules accept. Without a running WPF application it reports false, which lets the
    /// progress handler reload at once.
    /// </summary>
    static bool IsTheaterPlayerWindowOpen()
    {
        if (Application.Current?.Windows == null)
            return false;

        foreach (Window window in Application.Current.Windows)
            {
            if (window.IsVisible && PlayerWindowOpenRules.IsPlayerWindowType(window.GetType().Name))
                return true;
            }

        return false;
    }

    /// <summary>
    /// Copies the reported position into the loaded media, so the play button and progress bar
    /// update before the server reload arrives. The seconds and duration keys are both required;
    /// the fid and over keys are optional.
    /// </summary>
    void ApplyPlaybackProgressLocally(KeyDictionary message)
    {
        var values = message.Value;
        if (values == null)
            return;

        if (!values.TryGetValue("seconds", out var secondsValue) || !values.TryGetValue("duration", out var durationValue))
            return;

        // Convert.ToInt32 accepts boxed numbers and numeric strings; a value it cannot convert
        // throws out of the event handler.
        var seconds  = Convert.ToInt32(secondsValue);
        var duration = Convert.ToInt32(durationValue);
        // A missing "over" key counts as 0, so the position is treated as unfinished and the
        // continue text can appear.
        var over     = values.TryGetValue("over", out var overValue) ? Convert.ToInt32(overValue) : 0;
        // The check comes after the parsing, so a message is still read even when no media is
        // loaded; nothing is written in that case.
        if (Media == null)
            return;

        // Creates the progress model on first playback of a title that had none, so the
        // assignments below cannot hit null.
        Media.movie_progress ??= new TheaterPlayProgressModel();
        Media.movie_progress.seconds = seconds;
        Media.movie_progress.runtime = duration;
        Media.movie_progress.over    = over;
        // The last played file id is updated only when the player reports one; otherwise the
        // previous id is kept.
        if (values.TryGetValue("fid", out var fidValue))
            Media.movie_progress.last_play_fid = Convert.ToInt32(fidValue);
        // Stored as Unix seconds in UTC, truncated to int; for example, a time 1.7e9 seconds after
        // the epoch is stored as 1700000000.
        Media.movie_progress.last_play_time = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

        // Mirrors the same values onto the preferred file, because TryResolveContinueRatio reads
        // file progress before movie progress and would otherwise keep showing the old position.
        if (PreferredPlayFile != null)
            PreferredPlayFile.video_progress = new ProgressFileInfoModel
                                                   {
                                                       seconds   = seconds,
                                                       runtime   = duration,
                                                       last_time = Media.movie_progress.last_play_time,
                                                       over      = over
                                                   };

        // Play button text, progress and duration are computed properties, so they need this
        // notification to redraw.
        NotifyHeaderPropertiesChanged();
    }

    /// <summary>
    /// Clears the pending flag before starting the reload, so a later close message or further
    /// progress reports cannot start a second reload for the same playback. The reload keeps the
    /// chosen language and runs silently.
    /// </summary>
    void RequestDetailRefreshAfterPlayback()
    {
        if (!_playbackRefreshPending || _sourceMedia == null)
            return;

        _playbackRefreshPending = false;
        _ = LoadDetailAsync(_sourceMedia, preserveLanguage: true, silent: true);
    }

    /// <summary>
    /// Waits 800 ms on the captured UI context and then checks the flag again. If a progress report
    /// has already triggered the reload in the meantime, the flag is false and nothing more
    /// happens.
    /// </summary>
    async Task FinalizeDetailRefreshAfterPlaybackAsync()
    {
        await Task.Delay(800).ConfigureAwait(true);
        if (!_playbackRefreshPending || _sourceMedia == null)
            return;

        RequestDetailRefreshAfterPlayback();
    }

    /// <summary>
    /// Back command.
    /// </summary>
    public DelegateCommand BackCommand { get; }

    /// <summary>
    /// Play command.
    /// </summary>
    public DelegateCommand PlayCommand { get; }

    /// <summary>
    /// Play file command.
    /// </summary>
    public DelegateCommand<object> PlayFileCommand { get; }

    /// <summary>
    /// Bound file detail click command.
    /// </summary>
    public DelegateCommand<object> OpenBoundFileDetailCommand { get; }

    /// <summary>
    /// IMDB click command.
    /// </summary>
    public DelegateCommand OpenImdbCommand { get; }

    /// <summary>
    /// Trailer play command.
    /// </summary>
    public DelegateCommand<object> PlayTrailerCommand { get; }

    /// <summary>
    /// Trailer website open command.
    /// </summary>
    public DelegateCommand<object> OpenTrailerWebCommand { get; }

    /// <summary>
    /// Related data open command.
    /// </summary>
    public DelegateCommand<object> OpenRelatedCommand { get; }

    /// <summary>
    /// Select language command
    /// </summary>
    public DelegateCommand SelectLanguageCommand { get; }

    /// <summary>
    /// Show description command.
    /// </summary>
    public DelegateCommand ShowDescriptionCommand { get; }

    /// <summary>
    /// Comment command.
    /// </summary>
    public DelegateCommand CommentCommand { get; }

    /// <summary>
    /// Favorite toggle command.
    /// </summary>
    public DelegateCommand FavoriteCommand { get; }

    /// <summary>
    /// Add-to-movie list.
    /// </summary>
    public DelegateCommand MovieListCommand { get; }

    /// <summary>
    /// Download command.
    /// </summary>
    public DelegateCommand DownloadCommand { get; }

    /// <summary>
    /// Actor detail click command.
    /// </summary>
    public DelegateCommand<object> OpenActorCommand { get; }

    /// <summary>
    /// Share with friends command.
    /// </summary>
    public DelegateCommand ShareWithFriendsCommand { get; }

    /// <summary>
    /// Add-to-media library command
    /// </summary>
    public DelegateCommand ToggleMediaLibraryCommand { get; }

    /// <summary>
    /// Fixed localized text; unlike the library text it does not change with state.
    /// </summary>
    public string ShareWithFriendsText => Lang.TheaterDetailShareWithFriends;

    /// <summary>
    /// Read-only view of the backing field; writers raise this property by name because no setter
    /// exists.
    /// </summary>
    public bool IsInMediaLibrary => _isInMediaLibrary;

    /// <summary>
    /// Example: after PrepareMoreMenuAsync reports the title as present, the subclass's remove text
    /// is shown; after any non-silent load the flag is false again, so the add text is shown.
    /// </summary>
    public string ToggleMediaLibraryText =>
        _isInMediaLibrary ? RemoveFromLibraryText : AddToLibraryText;

    /// <summary>
    /// Tied to ShowContent, so the more menu is hidden during loads and on errors.
    /// </summary>
    public bool ShowMoreButton => ShowContent;

    bool       _isFavoriteLoading;
    /// <summary>
    /// True only while ToggleFavoriteAsync awaits the server; the private setter raises
    /// FavoriteCommand's CanExecuteChanged so the button locks for that time.
    /// </summary>
    public bool IsFavoriteLoading
    {
        get => _isFavoriteLoading;
        private set
            {
            if (SetProperty(ref _isFavoriteLoading, value))
                FavoriteCommand.RaiseCanExecuteChanged();
            }
    }

    /// <summary>
    /// Detail request: user-selected language takes precedence; otherwise use current UI language.
    /// </summary>
    protected string GetDetailLanguage() =>
        string.IsNullOrWhiteSpace(_selectedLanguage)
            ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            : _selectedLanguage;

    /// <summary>
    /// Empty means "follow the UI culture" in GetDetailLanguage. It is set by
    /// ResolveInitialLanguage on a non-preserving load or by the language dialog, and kept on
    /// silent reloads.
    /// </summary>
    string     _selectedLanguage = string.Empty;
    /// <summary>
    /// Set only after a load fully succeeds, so a failed load leaves the previous id in place for
    /// ResolveLoadMode and for the error fallback in OnNavigatedTo.
    /// </summary>
    string     _loadedImdbId     = string.Empty;
    /// <summary>
    /// Incremented atomically at the start of each load. Every later step compares its captured
    /// value against the current one and stops writing once a newer load has started.
    /// </summary>
    int        _loadSequence;

    /// <summary>
    /// The model that navigation handed in, kept apart from Media, which becomes the parsed server
    /// model; reloads after playback or a language change request the detail for this one.
    /// </summary>
    TheaterMediaModel? _sourceMedia;
    /// <summary>
    /// Raised only by non-silent loads, so silent refreshes never show the page-wide overlay even
    /// though they run the same code.
    /// </summary>
    bool               _showLoadingOverlay;
    /// <summary>
    /// Set when a play request is issued and cleared once a reload is requested or the player was
    /// not started; progress and close messages are ignored while it is false.
    /// </summary>
    bool               _playbackRefreshPending;

    /// <summary>
    /// Media details
    /// </summary>
    public TheaterMediaModel? Media
    {
        // The setter raises the visibility properties but not the header texts; callers follow up
        // with NotifyHeaderPropertiesChanged or NotifyAllPropertiesChanged.
        get => _media;
        protected set
            {
            if (SetProperty(ref _media, value))
                {
                RaisePropertyChanged(nameof(ShowContent));
                RaisePropertyChanged(nameof(ShowDetailSections));
                RaisePropertyChanged(nameof(ShowDetailLoading));
                RaisePropertyChanged(nameof(ShowBackButton));
                RaisePropertyChanged(nameof(ShowMoreButton));
                }
            }
    }

    /// <summary>
    /// Preferred playable file from API detail bundle.
    /// </summary>
    protected FileInfoModel? PreferredPlayFile { get; set; }

    TheaterMediaModel? _media;

    /// <summary>
    /// Besides the visibility properties, the setter re-evaluates every command whose predicate
    /// reads IsLoading, so the buttons lock and unlock with the load.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
            {
            if (SetProperty(ref _isLoading, value))
                {
                RaisePropertyChanged(nameof(ShowContent));
                RaisePropertyChanged(nameof(ShowDetailSections));
                RaisePropertyChanged(nameof(ShowDetailLoading));
                RaisePropertyChanged(nameof(ShowBackButton));
                RaisePropertyChanged(nameof(ShowMoreButton));
                PlayCommand.RaiseCanExecuteChanged();
                SelectLanguageCommand.RaiseCanExecuteChanged();
                FavoriteCommand.RaiseCanExecuteChanged();
                ShareWithFriendsCommand.RaiseCanExecuteChanged();
                ToggleMediaLibraryCommand.RaiseCanExecuteChanged();
                MovieListCommand.RaiseCanExecuteChanged();
                }
            }
    }

    bool _isLoading;

    /// <summary>
    /// Only non-silent loads set or clear it; a failed silent refresh leaves whatever message or
    /// content was there before.
    /// </summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
            {
            if (SetProperty(ref _errorMessage, value))
                {
                RaisePropertyChanged(nameof(ShowContent));
                RaisePropertyChanged(nameof(ShowBackButton));
                }
            }
    }

    string? _errorMessage;

    /// <summary>
    /// Content shows only for a loaded media, no active load and no error; every section flag below
    /// derives from this value.
    /// </summary>
    public bool ShowContent => Media != null && !IsLoading && string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// A silent load sets IsLoading without the overlay flag, so this stays false during background
    /// refreshes.
    /// </summary>
    public bool ShowDetailLoading => IsLoading && _showLoadingOverlay;

    public bool ShowDetailSections => ShowContent;

    /// <summary>
    /// The back button stays visible during loading and on errors, so the user is never stranded on
    /// an empty page.
    /// </summary>
    public bool ShowBackButton => IsLoading || Media != null || !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// These counts are not observed automatically; NotifySectionPropertiesChanged raises them
    /// after the collections change.
    /// </summary>
    public bool HasCastItems => Actors.Count > 0;

    public bool HasTrailerItems => Trailers.Count > 0;

    public bool HasRelatedItems => RelatedMedia.Count > 0;

    public bool ShowCastSection => ShowDetailSections && HasCastItems;

    /// <summary>
    /// Virtual so a subclass can hide or extend the trailer section on other conditions.
    /// </summary>
    public virtual bool ShowTrailersSection => ShowDetailSections && HasTrailerItems;

    public bool ShowRelatedSection => ShowDetailSections && HasRelatedItems;

    public string Title => Media?.title ?? string.Empty;

    public string BannerUrl => Media?.BannerUrl ?? string.Empty;

    public string PosterUrl => Media?.PosterUrl ?? string.Empty;

    /// <summary>
    /// With no media the type falls back to 0 before the cover helper picks an image.
    /// </summary>
    public string DefaultCoverSource => TheaterDefaultCoverHelper.ForMediaType(Media?.type ?? 0);

    public string Description => Media?.desc ?? string.Empty;

    public string RatingText => TheaterMediaTextHelper.FormatRating(Media?.rating);

    /// <summary>
    /// A blank rating or the literal "0" counts as no rating; for example, "7.8" is shown and "0"
    /// is hidden.
    /// </summary>
    public bool HasRating => !string.IsNullOrWhiteSpace(Media?.rating) && Media?.rating != "0";

    public string MetaText => BuildMetaText();

    public string ImdbUrl => Media?.ImdbUrl ?? string.Empty;

    public bool IsCollected => Media?.IsCollected ?? false;

    public string CommentCountText => Media?.CommentCountText ?? string.Empty;

    public bool HasCommentCount => !string.IsNullOrWhiteSpace(CommentCountText);

    /// <summary>
    /// Current detail ISO language code: user-selected > resolved from lang_list
    /// </summary>
    public string LangCodeText => !string.IsNullOrWhiteSpace(_selectedLanguage) ?
        _selectedLanguage : Media?.LangCodeText ?? string.Empty;

    /// <summary>
    /// Visibility comes from the media model, while LangCodeText prefers the user's own choice.
    /// </summary>
    public bool ShowLangCode => Media?.ShowLangCode ?? false;

    /// <summary>
    /// The language picker is offered exactly when the language code badge is shown.
    /// </summary>
    public bool CanSelectLanguage => ShowLangCode;

    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    /// <summary>
    /// Depends only on whether a preferred file was resolved, not on the media being loaded.
    /// </summary>
    public bool CanPlay => PreferredPlayFile != null;

    /// <summary>
    /// Each of these three is recomputed on every read through a virtual builder, so subclasses can
    /// change them, and NotifyHeaderPropertiesChanged must be raised after the inputs change.
    /// </summary>
    public double PlayProgress => GetPlayProgress();

    public string PlayButtonText => BuildPlayButtonText();

    public string PlayDurationText => BuildPlayDurationText();

    /// <seealso cref="INavigationAware"/>
    public int NavigationToken { get; private set; }

    /// <seealso cref="INavigationAware"/>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Bumped on entry and again when a non-silent load finishes, so anything watching the
        // token sees both the arrival and the completion of a navigation.
        BumpNavigationToken();

        // Read on every navigation; a missing parameter resets it to false. It is consumed once in
        // LoadDetailAsync's finally block.
        _shouldAutoShowDownload = navigationContext.Parameters.GetValue<bool>("ShouldAutoShowDownload");

        // Asks the main window to hide its metadata panel; OnNavigatedFrom shows it again unless
        // the next view is another detail view.
        _eventAggregator.GetEvent<MessageSentEvent>()
                        .Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,
                             new Dictionary<string, object?>
                                 {
                                     { "HideMetadataPanel", null }
                                 }));

        // A parameter without an IMDb id counts as missing and falls through to the error branch.
        var media = navigationContext.Parameters.GetValue<TheaterMediaModel>("Media");
        if (media != null && !string.IsNullOrWhiteSpace(media.imdb_id))
        {
            // The mode depends on the id already loaded, the incoming id, whether media is shown
            // and whether an error is shown; the rules decide whether the visible page may stay
            // while it is refreshed.
            var mode = TheaterDetailNavigationRules.ResolveLoadMode(
                _loadedImdbId,
                media.imdb_id,
                Media != null,
                !string.IsNullOrEmpty(ErrorMessage));

            if (mode == TheaterDetailLoadMode.SilentRefresh)
            {
                // Refresh in the background instead of flashing a page-wide loading overlay.
                _ = LoadDetailAsync(media, preserveLanguage: true, silent: true);
            }
            else
            {
                // A full load clears the page, shows the overlay and picks the initial language
                // again from the new media.
                _ = LoadDetailAsync(media);
            }
        }
        else if (Media == null || string.IsNullOrWhiteSpace(_loadedImdbId))
        {
            // Reached only without a usable parameter when nothing has been loaded yet; if a
            // previous title loaded successfully, the page is left as it is.
            ErrorMessage = Lang.TheaterLoadFailed;
            RaisePropertyChanged(nameof(ShowContent));
        }
    }

    /// <summary>
    /// The picker receives the media's language list and returns the chosen code under "value". A
    /// blank choice, or one equal to the current language ignoring case, ends the flow without a
    /// reload.
    /// </summary>
    void ShowLanguageSelectDialog()
    {
        if (Media?.lang_list == null || Media.lang_list.Count == 0)
            return;

        _dialog.ShowDialog(PrismManager.TheaterLanguageSelectView, new DialogParameters
        {
            { "value", Media.lang_list }
        }, args =>
        {
            if (args.Result != ButtonResult.Yes)
                return;

            var chosen = args.Parameters.GetValue<string>("value");
            if (string.IsNullOrWhiteSpace(chosen) || string.Equals(chosen, _selectedLanguage, StringComparison.OrdinalIgnoreCase))
                return;

            // The language is stored before the reload so GetDetailLanguage sends it; the header
            // is notified first so the badge changes immediately, and the subclass hook runs
            // before the silent reload starts.
            _selectedLanguage = chosen;
            NotifyHeaderPropertiesChanged();
            OnLanguageChanged();
            if (_sourceMedia != null)
                _ = LoadDetailAsync(_sourceMedia, preserveLanguage: true, silent: true);
        }
        );
    }

    /// <summary>
    /// Refresh detail content when switching language; do not clear library flags.
    /// </summary>
    protected virtual void OnLanguageChanged()
    {
    }

    /// <summary>
    /// Shows the full description in a tooltip dialog with a success code of 1; the dialog result
    /// is not used.
    /// </summary>
    void ShowDescriptionDialog()
    {
        if (string.IsNullOrWhiteSpace(Description))
            return;

        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                {
                                    { "Msg", new CodeMsgModel { code = 1, msg = Description } },
                                    { "IsConfirm", true }
                                },
                           args =>
                           {
                           });
    }

    /// <summary>
    /// Captures the state before the request so both the endpoint and the final flag agree even if
    /// Media changes meanwhile. A success flips is_collect locally and tells the favorite editor to
    /// refresh, with no reload. A failure code or an exception is shown in a tooltip.
    /// </summary>
    async Task ToggleFavoriteAsync()
    {
        if (Media == null || string.IsNullOrWhiteSpace(Media.imdb_id) || IsFavoriteLoading)
            return;

        var wasCollected = Media.IsCollected;
        // Set before the first await so the command locks for the whole request; the finally block
        // guarantees it is released on every path.
        IsFavoriteLoading = true;
        try
        {
            string json;
            if (wasCollected)
                json = await FbInterface.Movie_movie_collect_deleteAsync([Media.imdb_id]);
            else
                json = await FbInterface.Movie_movie_collectAsync(Media.imdb_id);

            IFHandle.Analyze<object>(json, out CodeMsgModel codeMsg, "");
            // Code 1 is the only success value accepted; any other code is shown as returned and
            // the local flag stays unchanged.
            if (codeMsg.code != 1)
            {
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                                                {
                                                                    { "Msg", codeMsg },
                                                                    { "IsConfirm", true }
                                                                },
                                   args =>
                                       {
                                       });
                return;
            }

            // The flag is set from the captured state rather than toggled, e.g. wasCollected true
            // gives 0.
            Media.is_collect = wasCollected ? 0 : 1;
            RaisePropertyChanged(nameof(IsCollected));

            _eventAggregator.GetEvent<MessageSentEvent>()
                            .Publish(new KeyDictionary(PrismManager.TheaterFavoriteEditorViewModel,
                                 new Dictionary<string, object?>
                                     {
                                         { "TheaterFavoriteEditorChanged", true }
                                     }));
        }
        catch (Exception ex)
        {
            // Exceptions are shown with code -1 and the exception message; the collected flag is
            // not changed.
            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                                            {
                                                                { "Msg", new CodeMsgModel { code = -1, msg = ex.Message } },
                                                                { "IsConfirm", true }
                                                            },
                               args =>
                                   {
                                   });
        }
        finally
        {
            IsFavoriteLoading = false;
        }
    }

    /// <seealso cref="INavigationAware"/>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    /// <seealso cref="INavigationAware"/>
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        // Compared with ordinal equality; moving to another movie or TV detail view keeps the
        // panel hidden, while any other target publishes the show-panel message.
        var uri = navigationContext.Uri?.OriginalString;
        if (!string.Equals(uri, PrismManager.TheaterMovieDetailView, StringComparison.Ordinal)
            && !string.Equals(uri, PrismManager.TheaterTvDetailView, StringComparison.Ordinal))
            _eventAggregator.GetEvent<MessageSentEvent>()
                            .Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,
                                 new Dictionary<string, object?>
                                     {
                                         { "ShowMetadataPanel", null }
                                     }));
    }

    /// <summary>
    /// Load media details
    /// </summary>
    protected async Task LoadDetailAsync(TheaterMediaModel media, bool preserveLanguage = false, bool silent = false)
    {
        // Captures this load's ticket; every later check against _loadSequence lets only the
        // newest overlapping load write results.
        var sequence = Interlocked.Increment(ref _loadSequence);

        // A visible load resets the page. The overlay is shown, the error cleared, the lists
        // emptied and the library flag reset, and Media is set to the navigation model so the
        // header has the known fields while the server answers.
        if (!silent)
            {
            _showLoadingOverlay = true;
            IsLoading           = true;
            ErrorMessage      = null;
            ClearDetailCollections();
            _isInMediaLibrary = false;
            _sourceMedia      = media;
            Media             = media;
            // Without preserveLanguage the language is picked again from the new media's list;
            // silent reloads always keep the current one.
            if (!preserveLanguage)
                _selectedLanguage = ResolveInitialLanguage(media);
            NotifyHeaderPropertiesChanged();
            }
        else
            _sourceMedia = media;

        try
        {
            // The language is read here, after any dialog change, so the request matches the badge
            // shown.
            var langForDetail = GetDetailLanguage();
            var json          = await FbInterface.Imdb_imdb_info_v2Async(media.imdb_id, langForDetail);
            // A newer load started while this request was pending; this one drops its result
            // entirely.
            if (sequence != _loadSequence) return;

            // On a parse failure or a missing media in the detail, a silent load leaves the
            // current page untouched, while a visible load shows the server message or the generic
            // failure text.
            if (!TheaterMediaDetailParser.TryParseResponse(json, out var codeMsg, out var detail) || detail?.Media == null)
            {
                if (!silent)
                    ErrorMessage = string.IsNullOrWhiteSpace(codeMsg.msg) ? Lang.TheaterLoadFailed : codeMsg.msg;
                return;
            }

            // Silent loads clear the lists only now, after a valid response arrived, so the old
            // lists stay visible during the request.
            if (silent)
                ClearDetailCollections();

            // Runs before Media is replaced, so newer progress from the navigation model overrides
            // older server progress in the detail.
            ApplyNewerNavigationProgress(detail, media);
            Media             = detail.Media;
            // The detail's last played file wins; only without one does the selection helper pick
            // from the file list.
            PreferredPlayFile = detail.LastPlayFile ?? SelectPreferredFile(detail.Files);
            // Copies the title's progress onto the chosen file when the helper decides it belongs
            // to that file, so the file-first ratio check sees it.
            if (PreferredPlayFile is not null
                && TheaterPlaybackHelper.ShouldApplyTheaterProgress(PreferredPlayFile, Media?.movie_progress))
            {
                TheaterPlaybackHelper.ApplyTheaterProgressForFile(
                    PreferredPlayFile,
                    Media!.movie_progress!,
                    Media);
            }

            // Virtual, so subclasses can add their own fields; the base adds trailers and related
            // media.
            ApplyDetailModel(detail);
            // Awaited inside the same try block with the same ticket, so the actor list also
            // respects the newest-load rule.
            await LoadActorsAsync(media.imdb_id, sequence);
            // Written last, only after every step above succeeded.
            _loadedImdbId = detail.Media.imdb_id;
        }
        catch (Exception ex)
        {
            // Errors from stale loads and from silent loads are swallowed, so a background refresh
            // never replaces visible content with an error.
            if (sequence == _loadSequence && !silent)
                ErrorMessage = ex.Message;
        }
        finally
        {
            // Only the newest load finishes the UI. A visible load drops the overlay, notifies
            // everything and bumps the token, a silent one only notifies, and a stale one does
            // nothing here.
            if (sequence == _loadSequence && !silent)
                {
                IsLoading           = false;
                _showLoadingOverlay = false;
                NotifyAllPropertiesChanged();
                BumpNavigationToken();
                }
            else if (sequence == _loadSequence && silent)
                NotifyAllPropertiesChanged();

            // Runs after success and failure alike, but only for the newest load. The flag is
            // cleared before the call, so the download dialog opens at most once per navigation.
            if (sequence == _loadSequence && _shouldAutoShowDownload)
                {
                _shouldAutoShowDownload = false;
                HandleDownloadButton(true);
                }
        }
    }

    /// <summary>
    /// The API can return stale last_play_fid even when we have a newer continue entry. When the incoming time is newer, promote it.
    /// </summary>
    static void ApplyNewerNavigationProgress(TheaterMediaDetailModel detail, TheaterMediaModel navigationMedia)
    {
        // Uses the progress the navigation model carried, for example from a continue-watching
        // list.
        var incoming = navigationMedia.movie_progress;
        var current  = detail.Media?.movie_progress;
        // Nothing changes without a detail media, without incoming progress, or when the incoming
        // progress is not newer.
        if (detail.Media == null || incoming == null || !IsIncomingProgressNewer(incoming, current))
            return;

        detail.Media.movie_progress = incoming;
        // Progress without a file id replaces only the progress; the last played file is left as
        // the server sent it.
        if (incoming.last_play_fid <= 0)
            return;

        // A real file from the detail list that matches the incoming progress is preferred over a
        // synthesized one.
        var matched = detail.Files.FirstOrDefault(file => TheaterPlaybackHelper.ShouldApplyTheaterProgress(file, incoming));
        // Failing a match, a minimal file model is built from the incoming ids, unless the
        // existing last file already matches this progress.
        if (matched != null)
            detail.LastPlayFile = matched;
        else if (detail.LastPlayFile == null
                 || !TheaterPlaybackHelper.ShouldApplyTheaterProgress(detail.LastPlayFile, incoming))
            detail.LastPlayFile = new FileInfoModel
                                      {
                                          fid           = incoming.last_play_fid,
                                          fid_org       = incoming.last_play_fid,
                                          fid_subscribe = incoming.share_fid,
                                          from_uid      = incoming.from_uid
                                      };
    }

    /// <summary>
    /// Compares the later of the two timestamps on each side. For example, incoming (100, 0)
    /// against current (90, 95) gives 100 against 95, so incoming wins. With equal times it counts
    /// as newer only when the file, season or episode differs; identical progress is not newer.
    /// </summary>
    static bool IsIncomingProgressNewer(TheaterPlayProgressModel incoming, TheaterPlayProgressModel? current)
    {
        if (current == null)
            return true;

        var incomingTime = Math.Max(incoming.last_play_time, incoming.last_time);
        var currentTime  = Math.Max(current.last_play_time, current.last_time);
        if (incomingTime != currentTime)
            return incomingTime > currentTime;

        return incoming.last_play_fid != current.last_play_fid
               || incoming.season     != current.season
               || incoming.episode    != current.episode;
    }

    /// <summary>
    /// Set from the navigation parameter and consumed once by the newest finished load.
    /// </summary>
    bool       _shouldAutoShowDownload;

    /// <summary>
    /// Download button click
    /// </summary>
    protected virtual void HandleDownloadButton(bool isAutoShow = false)
    {
        // Without media there is nothing to download, so a click before loading does nothing.
        if (Media == null)
            return;

        // The subclass supplies the file list, and the helper receives every service it needs to
        // show dialogs or navigate; isAutoShow marks the call made after navigation.
        TheaterDownloadHelper.HandleDownloadButton(
            Media,
            GetDownloadableFiles(),
            _dialog,
            _regionManager,
            _eventAggregator,
            isAutoShow);
    }

    /// <summary>
    /// Apply common extended fields to ViewModel after parsing detail response.
    /// </summary>
    protected virtual void ApplyDetailModel(TheaterMediaDetailModel detail)
    {
        // Each trailer takes its cover from the parsed media before it is added, so trailers
        // without their own image still show one.
        foreach (var trailer in detail.Trailers)
            {
            trailer.ApplyCoverFromMedia(detail.Media);
            Trailers.Add(trailer);
            }

        // The order is kept as the detail returned it.
        foreach (var media in detail.RelatedMedia)
            {
            RelatedMedia.Add(media);
            }
    }

    /// <summary>
    /// Clear extended collections before loading new media details.
    /// </summary>
    protected virtual void ClearDetailCollections()
    {
        // Subclasses that override this must call the base or clear these three lists themselves,
        // because ApplyDetailModel and LoadActorsAsync only append.
        Actors.Clear();
        Trailers.Clear();
        RelatedMedia.Clear();
    }

    /// <summary>
    /// Select preferred playable file.
    /// </summary>
    protected FileInfoModel? SelectPreferredFile(IEnumerable<FileInfoModel> files) =>
        TheaterPlaybackHelper.SelectPreferredFile(files);

    /// <summary>
    /// Fetches the first page of actors for the preview. It receives the caller's load ticket so a
    /// slower actor request cannot overwrite a newer title's cast.
    /// </summary>
    async Task LoadActorsAsync(string imdbId, int sequence)
    {
        try
        {
            // Page 1 with the limit of 31, one above the display count, so an overflow can be
            // detected.
            var json = await FbInterface.Imdb_actor_listAsync(imdbId, 1, ActorPreviewPageLimit);
            if (sequence != _loadSequence) return;

            // A parse failure or an empty list leaves the cast empty, so the cast section hides.
            if (!TheaterMediaDetailParser.TryParseActorList(json, out var codeMsg, out var actors)
                || actors.Count == 0)
                {
                Actors.Clear();
                return;
                }

            Actors.Clear();
            // Example: 31 parsed actors give hasMore true, 30 are added and then the "more" item;
            // exactly 30 give 30 with no extra item.
            var hasMore = actors.Count > ActorPreviewDisplayCount;
            var displayCount = hasMore ? ActorPreviewDisplayCount : actors.Count;
            for (var i = 0; i < displayCount; i++)
                Actors.Add(actors[i]);
            if (hasMore)
                Actors.Add(TheaterDetailActorItem.CreateMoreItem());
        }
        catch
        {
            // Exceptions are swallowed; the list is emptied only for the newest load, so a stale
            // failure cannot wipe a newer cast.
            if (sequence == _loadSequence)
                Actors.Clear();
        }
    }

    /// <summary>
    /// Play preferred file.
    /// </summary>
    protected async Task PlayPreferredAsync()
    {
        // Without a playable file the user gets the no-files search dialog instead of playback.
        if (PreferredPlayFile == null)
            {
            ShowNoBindedFilesDialog();
            return;
            }

        await PlayFileAsync(PreferredPlayFile);
    }

    /// <summary>
    /// Uses the English search title; if it is blank no dialog opens at all.
    /// </summary>
    protected void ShowNoBindedFilesDialog()
    {
        var searchTitle = Media?.EnglishSearchTitle ?? string.Empty;
        if (string.IsNullOrWhiteSpace(searchTitle))
            return;

        _dialog.ShowDialog(PrismManager.TheaterNoFilesSearchView, new DialogParameters
                                                                      {
                                                                          { "SearchTitle", searchTitle }
                                                                      },
                           _ =>
                               {
                               });
    }

    /// <summary>
    /// The playlist request for page 1, with up to 100 entries, starts as soon as the parameters
    /// are built, and the loading dialog returns its text under "request". The completion is
    /// resolved on every branch, so the returned task finishes when the callback does.
    /// </summary>
    protected async Task ShowAddToMovieListDialogAsync()
    {
        if (Media == null || string.IsNullOrWhiteSpace(Media.imdb_id))
            return;

        var completion = new TaskCompletionSource<bool>();
        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                                         {
                                                             { "task", FbInterface.Movie_playlist_listAsync(1, 100) }
                                                         },
                           args =>
                               {
                                   // A cancelled or failed loading dialog ends the flow with
                                   // false.
                                   if (args.Result != ButtonResult.Yes)
                                   {
                                       completion.TrySetResult(false);
                                       return;
                                   }

                                   var request = args.Parameters.GetValue<string>("request") ?? string.Empty;
                                   // A list that cannot be parsed shows the server message and
                                   // ends with false.
                                   if (!TheaterMovieListParser.TryParseListResponse(request, out var codeMsg, out var list, out _))
                                   {
                                       _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                                                                        {
                                                                                            { "Msg", codeMsg },
                                                                                            { "IsConfirm", true }
                                                                                        },
                                                          _ =>
                                                              {
                                                              });
                                       completion.TrySetResult(false);
                                       return;
                                   }

                                   // The picker receives the IMDb id, the movie or TV flag and the
                                   // parsed lists; its own result is not used.
                                   _dialog.ShowDialog(PrismManager.TheaterAddToMovieListView, new DialogParameters
                                                                                                  {
                                                                                                      { "ImdbId", Media.imdb_id },
                                                                                                      { "IsMovie", Media.IsMovie },
                                                                                                      { "MovieLists", list }
                                                                                                  },
                                                      _ =>
                                                          {
                                                          });
                                   completion.TrySetResult(true);
                               });
        await completion.Task;
    }

    /// <summary>
    /// Provides additional bound information for episodes (tvseries/s1e2), etc.
    /// </summary>
    protected virtual void ApplyEpisodePlaybackBinding(FileInfoModel? fileInfo)
    {
    }

    /// <summary>
    /// Hook for subclasses before playback starts; the base class does nothing.
    /// </summary>
    protected virtual void OnBeforeTheaterPlay(FileInfoModel? fileInfo)
    {
    }

    /// <summary>
    /// Play or continue playing the specified file.
    /// </summary>
    protected async Task PlayFileAsync(FileInfoModel? fileInfo)
    {
        // The IMDb binding, the subclass episode binding and the pre-play hook run first, so the
        // progress resolved next sees their changes to the file.
        TheaterPlaybackHelper.EnsureTheaterImdbBinding(fileInfo, Media);
        ApplyEpisodePlaybackBinding(fileInfo);
        OnBeforeTheaterPlay(fileInfo);

        var progress = TheaterPlaybackHelper.ResolveTheaterProgressForPlay(fileInfo, Media);

        // Armed before the await, so progress messages sent while the player runs are accepted; if
        // the helper reports that nothing started, it is disarmed again so stray messages cannot
        // trigger a reload.
        _playbackRefreshPending = true;
        var pressed = await TheaterPlaybackHelper.PlayTheaterFileAsync(
                  fileInfo,
                  progress,
                  Media,
                  _dialog,
                  _container,
                  _regionManager,
                  _eventAggregator).ConfigureAwait(true);
        if (!pressed)
            _playbackRefreshPending = false;
    }

    /// <summary>
    /// Opens the properties dialog for the given file; the result is ignored.
    /// </summary>
    protected void OpenBoundFileDetail(FileInfoModel fileInfo)
    {
        _dialog.ShowDialog(PrismManager.PropertiesView, new DialogParameters
        {
            { "value", fileInfo }
        },
        _ =>
        {
        });
    }

    /// <summary>
    /// Ignores anything without an IMDb id. Movies go to the movie detail view and everything else
    /// to the TV view, both in the same region.
    /// </summary>
    protected void OpenRelatedMedia(object? parameter)
    {
        if (parameter is not TheaterMediaModel media || string.IsNullOrWhiteSpace(media.imdb_id))
            return;

        var targetView = media.IsMovie
                             ? PrismManager.TheaterMovieDetailView
                             : PrismManager.TheaterTvDetailView;
        NavigateInTheater(targetView, new NavigationParameters
                                         {
                                             { "Media", media }
                                         });
    }

    /// <summary>
    /// Open actor detail command.
    /// </summary>
    protected void OpenActor(object? parameter)
    {
        if (parameter is not TheaterDetailActorItem actor)
            return;

        // The synthetic "more" entry opens the full actor list for the current title instead of an
        // actor page.
        if (actor.IsMoreItem)
        {
            OpenActorList();
            return;
        }

        // Entries without a positive actor id have no detail page, so a click does nothing.
        if (actor.actor_id <= 0)
            return;

        NavigateInTheater(PrismManager.TheaterActorDetailView, new NavigationParameters
                                                                   {
                                                                       { "Actor", actor }
                                                                   });
    }

    /// <summary>
    /// Open full actor references for current media.
    /// </summary>
    protected void OpenActorList()
    {
        // Needs the current title's IMDb id, because the list view takes only that id.
        if (Media == null || string.IsNullOrWhiteSpace(Media.imdb_id))
            return;

        NavigateInTheater(PrismManager.TheaterActorListView, new NavigationParameters
                                                                 {
                                                                     { "ImdbId", Media.imdb_id }
                                                                 });
    }

    /// <summary>
    /// Navigates inside the file info region; afterwards it hands the region's journal to the main
    /// window view model so its back navigation uses this history.
    /// </summary>
    protected void NavigateInTheater(string targetView, NavigationParameters parameters)
    {
        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName,
                                       targetView,
                                       args =>
                                           {
                                               _eventAggregator.GetEvent<MessageSentEvent>()
                                                               .Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,
                                                                    new Dictionary<string, object?>
                                                                        {
                                                                            { "Journal", args.Context.NavigationService.Journal }
                                                                        }));
                                           },
                                       parameters);
    }

    protected void OpenTrailerInBrowser(object? parameter)
    {
        // A blank URL, for example when there are no trailers, means nothing opens.
        var url = ResolveTrailerUrl(parameter);
        if (string.IsNullOrWhiteSpace(url))
            return;

        OpenWebUrl(url);
    }

    /// <summary>
    /// Only absolute http and https URLs pass; other schemes or relative text are dropped. Shell
    /// execute hands the URL to the system default handler.
    /// </summary>
    static void OpenWebUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;

        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    protected async Task PlayTrailerAsync(object? parameter)
    {
        // Example: title "Heat" gives "Heat - Trailer"; a blank title gives "Trailer".
        var title = string.IsNullOrWhiteSpace(Title) ? "Trailer" : $"{Title} - Trailer";
        await TheaterTrailerPlaybackHelper.PlayTrailerAsync(ResolveTrailerUrl(parameter), title, _dialog);
    }

    /// <summary>
    /// A trailer model gives its URL and a string is taken as a URL. Any other parameter, including
    /// null, falls back to the first trailer, and then to an empty string.
    /// </summary>
    string ResolveTrailerUrl(object? parameter)
    {
        return parameter is TheaterTrailerModel trailer
                   ? trailer.url
                   : parameter as string
                     ?? Trailers.FirstOrDefault()?.url
                     ?? string.Empty;
    }

    /// <summary>
    /// Resolve the default language code based on the current UI language and media language list.
    /// </summary>
    static string ResolveInitialLanguage(TheaterMediaModel media)
    {
        // Without a language list the UI language is used as it is.
        if (media.lang_list.Count == 0)
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        // The match is case-insensitive and also accepts the part before a hyphen. For example, UI
        // "en" with a list ["zh-CN", "en-US"] gives "en-US". With no match the first entry is
        // used, and if that has no code the lowercase UI language is used.
        var current = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        return media.lang_list.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.lang)
                                                      && (item.lang.ToLowerInvariant().Equals(current)
                                                          || item.lang.ToLowerInvariant().Split('-')[0].Equals(current)))?.lang
           ?? media.lang_list.FirstOrDefault()?.lang
           ?? current;
    }

    /// <summary>
    /// Uses the same scheme filter as every other external link.
    /// </summary>
    protected void OpenImdb()
    {
        if (string.IsNullOrWhiteSpace(ImdbUrl))
            return;

        OpenWebUrl(ImdbUrl);
    }

    /// <summary>
    /// Uses the region's own history first. Only when there is nothing to go back to does it
    /// navigate to the subclass's target view and publish the new journal to the main window view
    /// model.
    /// </summary>
    protected void GoBack()
    {
        var journal = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName]
                                    .NavigationService.Journal;
        if (journal != null && journal.CanGoBack)
            {
            journal.GoBack();
            return;
            }

        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName,
                                       BackTargetView,
                                       args =>
                                           {
                                               _eventAggregator.GetEvent<MessageSentEvent>()
                                                               .Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,
                                                                    new Dictionary<string, object?>
                                                                        {
                                                                            { "Journal", args.Context.NavigationService.Journal }
                                                                        }));
                                           });
    }

    /// <summary>
    /// A plain counter; views only react to it changing.
    /// </summary>
    void BumpNavigationToken()
    {
        NavigationToken++;
        RaisePropertyChanged(nameof(NavigationToken));
    }

    /// <summary>
    /// Query the media library state before opening the more menu; return whether it's ready to open.
    /// </summary>
    public Task<bool> PrepareMoreMenuAsync()
    {
        // Without an id the menu is refused at once, with no request.
        if (Media == null || string.IsNullOrWhiteSpace(Media.imdb_id))
            return Task.FromResult(false);

        var completion = new TaskCompletionSource<bool>();
        // The query request starts when the parameters are built; the loading dialog passes its
        // result back as "request".
        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                                        {
                                                            { "task", FbInterface.Movie_queryAsync(Media.imdb_id) }
                                                        },
                           args =>
                               {
                                   // A cancelled query keeps the menu closed and the library flag
                                   // unchanged.
                                   if (args.Result != ButtonResult.Yes)
                                       {
                                       completion.TrySetResult(false);
                                       return;
                                       }

                                   var request = args.Parameters.GetValue<string>("request") ?? string.Empty;
                                   IFHandle.Analyze<object>(request, out CodeMsgModel codeMsg, "");
                                   // A non-success code is shown to the user and the menu stays
                                   // closed.
                                   if (codeMsg.code != 1)
                                       {
                                       _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                                                                       {
                                                                                           { "Msg", codeMsg },
                                                                                           { "IsConfirm", true }
                                                                                       },
                                                          d2 =>
                                                              {
                                                              });
                                       completion.TrySetResult(false);
                                       return;
                                       }

                                   // Membership is read from several possible response shapes by
                                   // TryGetExistsFlag; both dependent properties are raised so the
                                   // menu shows the right text.
                                   _isInMediaLibrary = TryGetExistsFlag(request, codeMsg.data);
                                   RaisePropertyChanged(nameof(IsInMediaLibrary));
                                   RaisePropertyChanged(nameof(ToggleMediaLibraryText));
                                   completion.TrySetResult(true);
                               });
        return completion.Task;
    }

    async Task ShareWithFriendsAsync()
    {
        if (Media == null || string.IsNullOrWhiteSpace(Media.imdb_id))
            return;

        // The share request runs inside the loading dialog; its response decides between an error,
        // opening a shared folder and opening a link.
        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                                        {
                                                            { "task", FbInterface.Movie_shareAsync(Media.imdb_id) }
                                                        },
                           args =>
                               {
                                   if (args.Result != ButtonResult.Yes)
                                       return;

                                   var json = args.Parameters.GetValue<string>("request") ?? string.Empty;
                                   IFHandle.Analyze<object>(json, out CodeMsgModel codeMsg, "");
                                   // Code -1 is shown with the fixed no-files message rather than
                                   // the server text.
                                   if (codeMsg.code == -1)
                                       {
                                       _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                                                                       {
                                                                                           { "Msg", new CodeMsgModel { code = -1, msg = Lang.TheaterDetailNoFilesToShare } },
                                                                                           { "IsConfirm", true }
                                                                                       },
                                                          d5 =>
                                                              {
                                                              });
                                       return;
                                       }

                                   // Any other non-success code is shown as the server returned
                                   // it.
                                   if (codeMsg.code != 1)
                                       {
                                       _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                                                                       {
                                                                                           { "Msg", codeMsg },
                                                                                           { "IsConfirm", true }
                                                                                       },
                                                          d6 =>
                                                              {
                                                              });
                                       return;
                                       }

                                   // A directory payload is tried first, then a link; if neither
                                   // parses, the share ends with no visible action.
                                   if (TryParseShareDirectory(GetPayloadObject(json, codeMsg.data), out var shareFolder))
                                       NavigateToShareFolder(shareFolder);
                                   else if (TryParseShareLink(GetPayloadObject(json, codeMsg.data), out var shareUrl))
                                       OpenWebUrl(shareUrl);
                               });

        await Task.CompletedTask;
    }

    /// <summary>
    /// Sends removal or addition depending on the last known membership, which stays false until
    /// PrepareMoreMenuAsync has queried it.
    /// </summary>
    async Task ToggleMediaLibraryAsync()
    {
        if (Media == null || string.IsNullOrWhiteSpace(Media.imdb_id))
            return;

        if (_isInMediaLibrary)
            {
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                                            {
                                                                { "task", FbInterface.Movie_deleteAsync(Media.imdb_id) }
                                                            },
                               args =>
                                   {
                                       // A cancelled or failed loading dialog leaves the state as
                                       // it is.
                                       if (args.Result != ButtonResult.Yes)
                                           return;

                                       var request = args.Parameters.GetValue<string>("request") ?? string.Empty;
                                       IFHandle.Analyze<object>(request, out CodeMsgModel codeMsg, "");
                                       if (codeMsg.code != 1)
                                           {
                                           _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                                                                           {
                                                                                               { "Msg", codeMsg },
                                                                                               { "IsConfirm", true }
                                                                                           },
                                                              d3 =>
                                                                  {
                                                                  });
                                           return;
                                           }

                                       // After a successful removal the page leaves through GoBack
                                       // without changing the local flag.
                                       GoBack();
                                   });
            }
        else
            {
            // The add request uses the subclass's media type.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                                            {
                                                                { "task", FbInterface.Movie_addAsync(Media.imdb_id, MediaLibraryAddType) }
                                                            },
                               args =>
                                   {
                                       if (args.Result != ButtonResult.Yes)
                                           return;

                                       var request = args.Parameters.GetValue<string>("request") ?? string.Empty;
                                       IFHandle.Analyze<object>(request, out CodeMsgModel codeMsg, "");
                                       if (codeMsg.code != 1)
                                           {
                                           _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                                                                           {
                                                                                               { "Msg", codeMsg },
                                                                                               { "IsConfirm", true }
                                                                                           },
                                                              d4 =>
                                                                  {
                                                                  });
                                           return;
                                           }

                                       // After a successful add, the flag and text are updated
                                       // locally without a new query, and the subclass's success
                                       // text is shown.
                                       _isInMediaLibrary = true;
                                       RaisePropertyChanged(nameof(IsInMediaLibrary));
                                       RaisePropertyChanged(nameof(ToggleMediaLibraryText));
                                       _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                                                                       {
                                                                                           { "Msg", new CodeMsgModel { code = 1, msg = AddedToLibraryText } },
                                                                                           { "IsConfirm", true }
                                                                                       },
                                                          d7 =>
                                                              {
                                                              });
                                   });
            }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Hides the metadata panel, then opens the file content view with the shared folder. The flag
    /// passed with it asks that view to show file details, and the new journal is published to the
    /// main window view model.
    /// </summary>
    void NavigateToShareFolder(FileInfoModel folder)
    {
        _eventAggregator.GetEvent<MessageSentEvent>()
                        .Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,
                             new Dictionary<string, object?>
                                 {
                                     { "HideMetadataPanel", null }
                                 }));

        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName,
                                       PrismManager.FileInfoContentView,
                                       args =>
                                           {
                                               _eventAggregator.GetEvent<MessageSentEvent>()
                                                               .Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,
                                                                    new Dictionary<string, object?>
                                                                        {
                                                                            { "Journal", args.Context.NavigationService.Journal }
                                                                        }));
                                           },
                                       new NavigationParameters
                                           {
                                               { "Unknown", folder },
                                               { "ForceFileDetailsView", true }
                                           });
    }

    /// <summary>
    /// Checks four shapes in order: a data object with "exists" equal to 1, a data integer 1, a
    /// top-level "exists" in the raw response, and "data.exists" in the raw response. For example,
    /// data 1 gives true. A raw response that is not valid JSON gives false.
    /// </summary>
    static bool TryGetExistsFlag(string request, object? data)
    {
        if (data is JObject result && result["exists"]?.Value<int>() == 1)
            return true;

        if (data is JValue value && value.Type == JTokenType.Integer && value.Value<int>() == 1)
            return true;

        if (string.IsNullOrWhiteSpace(request))
            return false;

        try
        {
            var requestObject = Newtonsoft.Json.Linq.JObject.Parse(request);
            if (requestObject["exists"]?.Value<int>() == 1)
                return true;

            return requestObject["data"]?["exists"]?.Value<int?>() == 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prefers a data object, then a data string parsed as JSON, then the raw response's "data"
    /// object. A data string that is not valid JSON yields null without trying the raw response.
    /// </summary>
    static JObject? GetPayloadObject(string request, object? data)
    {
        if (data is JObject result)
            return result;

        if (data is string json && !string.IsNullOrWhiteSpace(json))
        {
            try
            {
                return Newtonsoft.Json.Linq.JObject.Parse(json);
            }
            catch
            {
                return null;
            }
        }

        if (string.IsNullOrWhiteSpace(request))
            return null;

        try
        {
            return Newtonsoft.Json.Linq.JObject.Parse(request)["data"] as JObject;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts only a "dir" payload, matched ignoring case, with positive fid and uid. fid_org and
    /// from_uid are copied only when positive and different from fid or uid; for example, fid 10
    /// with fid_org 10 leaves fid_org unset.
    /// </summary>
    static bool TryParseShareDirectory(JObject? dataObject, out FileInfoModel file)
    {
        file = new FileInfoModel();
        if (dataObject == null || !string.Equals(dataObject["type"]?.Value<string>(), "dir", StringComparison.OrdinalIgnoreCase))
            return false;

        var fid = dataObject["fid"]?.Value<int>() ?? 0;
        var uid = dataObject["uid"]?.Value<int>() ?? 0;
        if (fid <= 0 || uid <= 0)
            return false;

        file.fid     = fid;
        file.uid     = uid;
        file.is_dir  = 1;

        var fidOrg = dataObject["fid_org"]?.Value<int>() ?? 0;
        // When the integer read gives no positive value, the token is also tried as text, so a
        // numeric string can still supply the id.
        if (fidOrg <= 0 && int.TryParse(dataObject["fid_org"]?.Value<string>(), out var parsedFidOrg))
            fidOrg = parsedFidOrg;
        if (fidOrg > 0 && fidOrg != fid)
            file.fid_org = fidOrg;

        var fromUid = dataObject["from_uid"]?.Value<int>() ?? 0;
        if (fromUid > 0 && fromUid != uid)
            file.from_uid = fromUid;

        return true;
    }

    /// <summary>
    /// Accepts only a "link" payload, matched ignoring case, and reports success only when
    /// "link.url" is non-blank; the URL still passes through OpenWebUrl's scheme check.
    /// </summary>
    static bool TryParseShareLink(JObject? dataObject, out string shareUrl)
    {
        shareUrl = string.Empty;
        if (dataObject == null || !string.Equals(dataObject["type"]?.Value<string>(), "link", StringComparison.OrdinalIgnoreCase))
            return false;

        shareUrl = dataObject["link"]?["url"]?.Value<string>() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(shareUrl);
    }

    /// <summary>
    /// General placeholder message.
    /// </summary>
    protected void ShowComingSoon(string message) =>
        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                                        {
                                                            { "Msg", new CodeMsgModel { code = -1, msg = message } }
                                                        },
                           _ =>
                               {
                               });

    /// <summary>
    /// Play button text.
    /// </summary>
    protected virtual string BuildPlayButtonText()
    {
        // Without a playable file the plain play text is shown; otherwise a continue percentage
        // above 0 replaces it. The result is upper-cased with invariant rules.
        if (!CanPlay)
            return Lang.TheaterPlay.ToUpperInvariant();

        if (TryResolveContinuePercent(out var percent))
            return string.Format(Lang.TheaterDetailContinuePercent, percent).ToUpperInvariant();

        return Lang.TheaterPlay.ToUpperInvariant();
    }

    /// <summary>
    /// The total length comes from the file's progress runtime, then the file's own runtime, capped
    /// at int.MaxValue, then the media runtime in minutes. For example, a media runtime of 120
    /// gives 7200 seconds.
    /// </summary>
    protected virtual string BuildPlayDurationText()
    {
        if (!CanPlay)
            return string.Empty;

        // The ?? only falls back when there is no progress object; a progress runtime of 0 gives
        // 0, and the media runtime check below then applies.
        var totalSeconds = PreferredPlayFile?.video_progress?.runtime
                       ?? (PreferredPlayFile?.runtime > 0 ? (int)Math.Min(int.MaxValue, PreferredPlayFile.runtime) : 0);
        if (totalSeconds <= 0 && Media?.runtime > 0)
            totalSeconds = Media.runtime * 60;

        if (totalSeconds <= 0)
            return string.Empty;

        // Returned with a leading space and parentheses, as a suffix for the play button.
        return " (" + TheaterMediaTextHelper.FormatDurationSeconds(totalSeconds) + ")";
    }

    /// <summary>
    /// Play timeline progress (0–1).
    /// </summary>
    protected virtual double GetPlayProgress()
    {
        // Reuses the continue ratio, so a finished or unstarted title shows an empty bar.
        if (TryResolveContinueRatio(out var progress))
            return progress;

        return 0;
    }

    /// <summary>
    /// Try to obtain the continue-playing percentage.
    /// </summary>
    protected bool TryResolveContinuePercent(out int percent)
    {
        // Succeeds only when a ratio exists and the formatted percentage is above 0; if the
        // formatter turns a very small ratio into 0, the plain play text is kept.
        percent = 0;
        if (!TryResolveContinueRatio(out var progress))
            return false;

        percent = TheaterMediaTextHelper.FormatPlayProgressPercent(progress);
        return percent > 0;
    }

    /// <summary>
    /// File progress wins over title progress. Each counts only with positive runtime and seconds
    /// and an over flag other than 1. For example, 1800 of 3600 seconds gives 0.5, and the file
    /// ratio is clamped to 0 to 1.
    /// </summary>
    protected bool TryResolveContinueRatio(out double progress)
    {
        progress = 0;

        var fileProgress = PreferredPlayFile?.video_progress;
        if (fileProgress != null
            && fileProgress.runtime > 0
            && fileProgress.seconds > 0
            && fileProgress.over != 1)
            {
            progress = Math.Clamp((double)fileProgress.seconds / fileProgress.runtime, 0, 1);
            return progress > 0;
            }

        // The title-level fallback uses the model's own Progress value instead of dividing here.
        var movieProgress = Media?.movie_progress;
        if (movieProgress != null
            && movieProgress.runtime > 0
            && movieProgress.seconds > 0
            && movieProgress.over != 1)
            {
            progress = movieProgress.Progress;
            return progress > 0;
            }

        return false;
    }

    /// <summary>
    /// Joins the year, the formatted runtime (stored in minutes, hence the factor 60), the
    /// categories and the content rating, skipping empty parts, with " · " between them. A media
    /// with no usable fields gives an empty string.
    /// </summary>
    string BuildMetaText()
    {
        if (Media == null)
            return string.Empty;

        var items = new List<string>();
        if (Media.year > 0)
            items.Add(Media.year.ToString());
        if (Media.runtime > 0)
            items.Add(TheaterMediaTextHelper.FormatDurationSeconds(Media.runtime * 60));
        if (!string.IsNullOrWhiteSpace(Media.cats))
            items.Add(Media.cats);
        if (!string.IsNullOrWhiteSpace(Media.content_rating))
            items.Add(Media.content_rating);

        return string.Join(" · ", items);
    }

    /// <summary>
    /// Every header property is computed from Media, PreferredPlayFile or the chosen language, so
    /// this must run after any of them changes; Media's setter alone does not raise these.
    /// </summary>
    protected void NotifyHeaderPropertiesChanged()
    {
        RaisePropertyChanged(nameof(Title));
        RaisePropertyChanged(nameof(BannerUrl));
        RaisePropertyChanged(nameof(PosterUrl));
        RaisePropertyChanged(nameof(DefaultCoverSource));
        RaisePropertyChanged(nameof(Description));
        RaisePropertyChanged(nameof(RatingText));
        RaisePropertyChanged(nameof(HasRating));
        RaisePropertyChanged(nameof(MetaText));
        RaisePropertyChanged(nameof(ImdbUrl));
        RaisePropertyChanged(nameof(IsCollected));
        RaisePropertyChanged(nameof(CommentCountText));
        RaisePropertyChanged(nameof(HasCommentCount));
        RaisePropertyChanged(nameof(LangCodeText));
        RaisePropertyChanged(nameof(ShowLangCode));
        RaisePropertyChanged(nameof(CanSelectLanguage));
        RaisePropertyChanged(nameof(HasDescription));
        RaisePropertyChanged(nameof(CanPlay));
        RaisePropertyChanged(nameof(PlayProgress));
        RaisePropertyChanged(nameof(PlayButtonText));
        RaisePropertyChanged(nameof(PlayDurationText));
        RaisePropertyChanged(nameof(ShowContent));
        RaisePropertyChanged(nameof(ShowMoreButton));
        RaisePropertyChanged(nameof(ToggleMediaLibraryText));
    }

    /// <summary>
    /// Virtual so subclasses can raise their own properties too. It re-evaluates every predicated
    /// command; DownloadCommand and the other commands without a predicate need no raise.
    /// </summary>
    protected virtual void NotifyAllPropertiesChanged()
    {
        NotifyHeaderPropertiesChanged();
        NotifySectionPropertiesChanged();
        PlayCommand.RaiseCanExecuteChanged();
        ShareWithFriendsCommand.RaiseCanExecuteChanged();
        ToggleMediaLibraryCommand.RaiseCanExecuteChanged();
        MovieListCommand.RaiseCanExecuteChanged();
        OpenImdbCommand.RaiseCanExecuteChanged();
        SelectLanguageCommand.RaiseCanExecuteChanged();
        ShowDescriptionCommand.RaiseCanExecuteChanged();
        FavoriteCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The collections' counts are not observed automatically, so this must run after the lists
    /// change for the sections to appear or hide.
    /// </summary>
    protected void NotifySectionPropertiesChanged()
    {
        RaisePropertyChanged(nameof(ShowDetailSections));
        RaisePropertyChanged(nameof(ShowCastSection));
        RaisePropertyChanged(nameof(ShowTrailersSection));
        RaisePropertyChanged(nameof(ShowRelatedSection));
        RaisePropertyChanged(nameof(HasCastItems));
        RaisePropertyChanged(nameof(HasTrailerItems));
        RaisePropertyChanged(nameof(HasRelatedItems));
    }
}
