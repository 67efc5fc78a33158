/*
 * Shows one actor's detail page inside a Prism region, starting from a cast-list item passed as
 * the "Actor" navigation parameter. Arriving publishes a message that hides the main window's
 * metadata panel. It then seeds Actor from the list item and fetches the full detail in the
 * background. When the detail arrives it replaces Actor, and any blank fields are filled from the
 * list item. A sequence counter makes only the most recently started load apply its result.
 * Commands show the full bio in a dialog, open a movie or TV detail view in the same region, or
 * step back through that region's journal.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

internal sealed class TheaterActorDetailViewModel : BindableBase, INavigationAware
{
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Incremented by every load; each load keeps its own number and drops its result once a newer
    /// load has started.
    /// </summary>
    private int _loadSequence;
    private TheaterDetailActorItem _sourceActor;
    /// <summary>
    /// Set only after a successful detail parse, so it stays 0 until the first load succeeds;
    /// ShowLoading and the same-actor check in OnNavigatedTo read it.
    /// </summary>
    private int _loadedActorId;
    private TheaterActorDetailModel _actor;
    private bool _isLoading;
    private string _errorMessage;

    public TheaterActorDetailViewModel(
        IDialogService dialog,
        IRegionManager regionManager,
        IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;

        BackCommand = new DelegateCommand(GoBack);
        CommentCommand = new DelegateCommand(() => ShowComingSoon(Lang.TheaterDetailFeatureComingSoon));
        // CanExecute reads Actor, which is why the Actor setter calls RaiseCanExecuteChanged.
        ShowFullBioCommand = new DelegateCommand(ShowFullBio, () => Actor?.ShowFullBioLink == true);
        OpenMediaCommand = new DelegateCommand<object>(OpenMedia);
    }

    public DelegateCommand BackCommand { get; }
    public DelegateCommand CommentCommand { get; }
    public DelegateCommand ShowFullBioCommand { get; }
    public DelegateCommand<object> OpenMediaCommand { get; }

    public TheaterActorDetailModel Actor
    {
        get => _actor;
        private set
        {
            // These properties are all computed from Actor, so each needs its own notification;
            // one left out would keep showing stale values.
            if (SetProperty(ref _actor, value))
            {
                RaisePropertyChanged(nameof(ShowContent));
                RaisePropertyChanged(nameof(Name));
                RaisePropertyChanged(nameof(RoleText));
                RaisePropertyChanged(nameof(AvatarUrl));
                RaisePropertyChanged(nameof(HasAvatar));
                RaisePropertyChanged(nameof(InitialsText));
                RaisePropertyChanged(nameof(BioPreviewText));
                RaisePropertyChanged(nameof(ShowFullBioLink));
                RaisePropertyChanged(nameof(HasBio));
                RaisePropertyChanged(nameof(HasMovies));
                RaisePropertyChanged(nameof(HasTvShows));
                RaisePropertyChanged(nameof(CommentCountText));
                ShowFullBioCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                RaisePropertyChanged(nameof(ShowContent));
                RaisePropertyChanged(nameof(ShowLoading));
                RaisePropertyChanged(nameof(ShowBackButton));
            }
        }
    }

    public string ErrorMessage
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

    /// <summary>
    /// False during every load, even though Actor has already been seeded, so content is hidden
    /// until the fetch finishes or fails.
    /// </summary>
    public bool ShowContent => Actor != null && !IsLoading && string.IsNullOrEmpty(ErrorMessage);
    /// <summary>
    /// The spinner only shows before any detail has loaded; later loads rely on ShowContent going
    /// false instead.
    /// </summary>
    public bool ShowLoading => IsLoading && _loadedActorId <= 0;
    public bool ShowBackButton => true;

    /// <summary>
    /// Falls back to the list item when Actor or its field is null, then to an empty string.
    /// </summary>
    public string Name => Actor?.name ?? _sourceActor?.name ?? string.Empty;
    public string RoleText => Actor?.RoleText ?? _sourceActor?.RoleText ?? string.Empty;
    public string AvatarUrl => Actor?.AvatarUrl ?? _sourceActor?.AvatarUrl ?? string.Empty;
    /// <summary>
    /// Parsed as Actor?.HasAvatar ?? (_sourceActor?.HasAvatar == true), so it is false when neither
    /// object exists.
    /// </summary>
    public bool HasAvatar => Actor?.HasAvatar ?? _sourceActor?.HasAvatar == true;
    public string InitialsText => Actor?.InitialsText ?? _sourceActor?.InitialsText ?? string.Empty;
    public string BioPreviewText => Actor?.BioPreviewText ?? string.Empty;
    public bool ShowFullBioLink => Actor?.ShowFullBioLink == true;
    public bool HasBio => Actor?.HasBio == true;
    public bool HasMovies => Actor?.HasMovies == true;
    public bool HasTvShows => Actor?.HasTvShows == true;
    public string CommentCountText => Actor?.CommentCountText ?? "0";

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Published before the parameter check, so the panel is hidden even when the parameter
        // turns out to be invalid.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.FebMainWindowViewModel,
            new Dictionary<string, object>
            {
                ["HideMetadataPanel"] = null
            }));

        var actor = navigationContext.Parameters.GetValue<TheaterDetailActorItem>("Actor");
        // Sets an error but leaves any earlier Actor in place; ShowContent turns false because of
        // the error.
        if (actor == null || actor.actor_id <= 0)
        {
            ErrorMessage = Lang.TheaterLoadFailed;
            return;
        }

        // Coming back to the same actor after a successful load, for example from a movie page,
        // skips the refetch; a prior error forces a reload.
        if (_loadedActorId == actor.actor_id && Actor != null && string.IsNullOrEmpty(ErrorMessage))
        {
            return;
        }

        _sourceActor = actor;
        // Seeds only the basic fields so the header can render at once; this model is discarded
        // when the detail arrives.
        Actor = new TheaterActorDetailModel
        {
            actor_id = actor.actor_id,
            name = actor.name,
            role = actor.role,
            avatar = actor.avatar,
            avatar_big = actor.avatar_big
        };
        // Fire-and-forget; LoadActorDetailAsync catches its own exceptions.
        _ = LoadActorDetailAsync(actor.actor_id);
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        // The panel stays hidden when moving to movie detail, TV detail or the actor list, matched
        // by exact ordinal string; any other target shows it again.
        var targetUri = navigationContext.Uri?.OriginalString;
        if (string.Equals(targetUri, PrismManager.TheaterMovieDetailView, StringComparison.Ordinal)
            || string.Equals(targetUri, PrismManager.TheaterTvDetailView, StringComparison.Ordinal)
            || string.Equals(targetUri, PrismManager.TheaterActorListView, StringComparison.Ordinal))
        {
            return;
        }

        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.FebMainWindowViewModel,
            new Dictionary<string, object>
            {
                ["ShowMetadataPanel"] = null
            }));
    }

    private async Task LoadActorDetailAsync(int actorId)
    {
        // Example: load A takes 1 and load B takes 2; when A's request returns, 1 != 2, so A
        // returns and its finally leaves IsLoading to B.
        var sequence = Interlocked.Increment(ref _loadSequence);
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var result = await FbInterface.Imdb_actor_detailAsync(actorId);
            if (sequence != _loadSequence)
            {
                return;
            }

            // A failed parse or a null detail shows the server's message if it has one, otherwise
            // the generic text; Actor stays the seeded model.
            if (!TheaterMediaDetailParser.TryParseActorDetail(result, out var status, out var detail) || detail == null)
            {
                ErrorMessage = string.IsNullOrWhiteSpace(status.msg) ? Lang.TheaterLoadFailed : status.msg;
                return;
            }

            if (string.IsNullOrWhiteSpace(detail.name) && _sourceActor != null)
            {
                detail.name = _sourceActor.name;
            }

            if (string.IsNullOrWhiteSpace(detail.role) && _sourceActor != null)
            {
                detail.role = _sourceActor.role;
            }

            // Both avatar fields are copied together, and only when the fetched avatar is blank,
            // so one pair is never mixed with the other.
            if (string.IsNullOrWhiteSpace(detail.avatar) && _sourceActor != null)
            {
                detail.avatar = _sourceActor.avatar;
                detail.avatar_big = _sourceActor.avatar_big;
            }

            Actor = detail;
            // Recorded after Actor is assigned and taken from the parsed detail, not from the
            // requested id.
            _loadedActorId = detail.actor_id;
        }
        catch (Exception ex)
        {
            // An exception from a superseded load is ignored so it cannot overwrite the current
            // page's state.
            if (sequence == _loadSequence)
            {
                ErrorMessage = ex.Message;
            }
        }
        finally
        {
            // Only the current load clears IsLoading; a stale load finishing late cannot hide a
            // newer load's spinner.
            if (sequence == _loadSequence)
            {
                IsLoading = false;
            }
        }
    }

    private void ShowFullBio()
    {
        // With no description there is nothing to show, so no dialog opens.
        if (string.IsNullOrWhiteSpace(Actor?.desc))
        {
            return;
        }

        // Shown with code 1 and IsConfirm set; ShowComingSoon uses code -1 without IsConfirm.
        _dialog.ShowDialog(
            PrismManager.TooltipView,
            new DialogParameters
            {
                { "Msg", new CodeMsgModel { code = 1, msg = Actor.desc } },
                { "IsConfirm", true }
            },
            null
        );
    }

    private void OpenMedia(object parameter)
    {
        // Ignores anything that is not a media item, and items without an imdb_id, since that id
        // identifies the target page.
        if (parameter is not TheaterActorMediaItem media || string.IsNullOrWhiteSpace(media.imdb_id))
        {
            return;
        }

        var viewName = media.IsMovie ? PrismManager.TheaterMovieDetailView : PrismManager.TheaterTvDetailView;
        // Navigates within the same region; after navigation the callback hands the region's
        // journal to the main window view model.
        _regionManager.RequestNavigate(
            PrismManager.FileInfoContentViewRegionName,
            viewName,
            args =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.FebMainWindowViewModel,
                    new Dictionary<string, object>
                    {
                        ["Journal"] = args.Context.NavigationService.Journal
                    }));
            },
            new NavigationParameters
            {
                { "Media", media.ToTheaterMediaModel() }
            }
        );
    }

    private void GoBack()
    {
        // Goes back in the content region's own journal; it does nothing when there is no earlier
        // entry.
        var journal = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
        if (journal != null && journal.CanGoBack)
        {
            journal.GoBack();
        }
    }

    private void ShowComingSoon(string message)
    {
        _dialog.ShowDialog(
            PrismManager.TooltipView,
            new DialogParameters
            {
                { "Msg", new CodeMsgModel { code = -1, msg = message } }
            },
            null
        );
    }
}
