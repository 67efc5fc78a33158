/*
 * Lets the user pick a cover image for a movie list or, in favorites mode, for a favorites
 * collection. The sources are a local file, a single-image file-selection dialog, a photo picker
 * view, or a poster copied from the active editor session. OnNavigatedTo reads the
 * "IsFavoritesMode" parameter, and that flag decides the titles, which editor session fills
 * PosterItems and which editor view model receives the result. The local, dialog and poster picks
 * all go through ApplyCover, which adds pixel size for local files, publishes the selection as a
 * MessageSentEvent and then steps back in the FileInfoContentView region journal. The photo route
 * instead navigates on to a picker view and passes the same mode flag along.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater;
using ObroLio.Resources.UserControls.Theater.Services;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

internal sealed class TheaterMovieListCoverViewModel : BindableBase, INavigationAware
{
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Set only in OnNavigatedTo. It switches the titles, the poster source, which editor receives
    /// the message, and whether GoBack and ApplyCover clear the favorites picker flag.
    /// </summary>
    private bool _isFavoritesMode;

    public ObservableCollection<TheaterDisplayItemModel> PosterItems { get; } = new();

    public TheaterMovieListCoverViewModel(IDialogService dialog, IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        CancelCommand = new DelegateCommand(GoBack);
        ChooseLocalCommand = new DelegateCommand(ChooseLocalImage);
        ChooseObroLioCommand = new DelegateCommand(ChooseFromObroLio);
        // ChooseFromPhotosAsync only requests navigation and returns a completed task, so
        // discarding it here loses nothing.
        ChoosePhotosCommand = new DelegateCommand(() => _ = ChooseFromPhotosAsync());
        SelectPosterCommand = new DelegateCommand<TheaterDisplayItemModel>(SelectPoster);
    }

    public DelegateCommand CancelCommand { get; }
    public DelegateCommand ChooseLocalCommand { get; }
    public DelegateCommand ChooseObroLioCommand { get; }
    public DelegateCommand ChoosePhotosCommand { get; }
    public DelegateCommand<TheaterDisplayItemModel> SelectPosterCommand { get; }

    public string Title => _isFavoritesMode ? Lang.TheaterFavoritesCover : Lang.TheaterMovieListCoverTitle;
    public string FromListTitle => _isFavoritesMode ? Lang.TheaterFromMyFavorites : Lang.TheaterMovieListCoverFromList;
    /// <summary>
    /// Adding to or clearing PosterItems does not notify this property, so OnNavigatedTo raises it
    /// by hand after refilling.
    /// </summary>
    public bool ShowPosterSection => PosterItems.Count > 0;

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // A missing key gives false, so a navigation without the parameter opens in movie-list
        // mode.
        _isFavoritesMode = navigationContext.Parameters.ContainsKey("IsFavoritesMode") && navigationContext.Parameters.GetValue<bool>("IsFavoritesMode");
        RaisePropertyChanged(nameof(Title));
        RaisePropertyChanged(nameof(FromListTitle));
        PosterItems.Clear();
        if (_isFavoritesMode)
        {
            // Favorites editor items wrap their display model in Display. With no active session
            // the list stays empty and ShowPosterSection is false.
            var editor = TheaterFavoriteEditorSession.ActiveEditor;
            if (editor is not null)
                foreach (var part in editor.Items)
                    PosterItems.Add(ClonePosterItem(part.Display));
        }
        else
        {
            var editor = TheaterMovieListEditorSession.ActiveEditor;
            if (editor is not null)
                foreach (var item in editor.Items)
                    PosterItems.Add(ClonePosterItem(item));
        }
        RaisePropertyChanged(nameof(ShowPosterSection));
    }

    /// <summary>
    /// Builds a fresh model from the source's display fields so the layout helpers change the copy
    /// rather than the editor's item, although Media is still shared by reference. A null Media
    /// counts as a movie. ApplyGridLayout gets the inverse flag (true for non-movies), and the item
    /// returned by ApplyMovieListDetailLayout is the result.
    /// </summary>
    private static TheaterDisplayItemModel ClonePosterItem(TheaterDisplayItemModel source)
    {
        var isMovie = source.Media?.IsMovie ?? true;
        var clone = new TheaterDisplayItemModel
        {
            Kind = source.Kind,
            Title = source.Title,
            ImageUrl = source.ImageUrl,
            Subtitle = source.Subtitle,
            Media = source.Media,
            RatingText = source.RatingText,
            DurationText = source.DurationText
        };
        TheaterDisplayItemBuilder.ApplyGridLayout(clone, !isMovie);
        return TheaterDisplayItemBuilder.ApplyMovieListDetailLayout(clone, isMovie);
    }

    /// <summary>
    /// Returning false makes Prism build a new view and view model for each navigation to this page
    /// instead of reusing this one.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => false;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    private void ChooseLocalImage()
    {
        // The dialog caption reuses the mode-dependent page title, and only one file can be
        // picked.
        var dialog = new OpenFileDialog
        {
            Title = Title,
            Filter = "All Image Files|*.png;*.jpg;*.jpeg;*.gif;*.webp",
            Multiselect = false
        };
        if (dialog.ShowDialog() != true)
            return;
        // A local pick sets no fid. The file path serves as both the source and the preview.
        ApplyCover(new TheaterMovieListCoverSelection
        {
            LocalFilePath = dialog.FileName,
            PreviewUrl = dialog.FileName
        });
    }

    private void ChooseFromObroLio()
    {
        _dialog.ShowDialog(
            PrismManager.FilesView,
            new DialogParameters
            {
                { "value", PrismManager.FilesSelectView },
                { "Title", Lang.TheaterMovieListCoverMyFeb },
                { "Extension", FileExtension.Image },
                { "Mode", SelectionMode.Single }
            },
            args =>
            {
                // Only a Yes result applies a cover. A null or empty list returns without changes,
                // and only the first file is used.
                if (args.Result != ButtonResult.Yes)
                    return;
                var result = args.Parameters.GetValue<List<FileInfoModel>>("value");
                var file = result?.FirstOrDefault();
                if (file is null)
                    return;
                // The original fid identifies the cover and the online thumbnail serves as the
                // preview.
                ApplyCover(new TheaterMovieListCoverSelection
                {
                    CoverFid = file.fid_original,
                    PreviewUrl = file.ThumbOnline
                });
            });
    }

    private Task ChooseFromPhotosAsync()
    {
        // The picker view gets the cover-photo purpose and the current mode. The callback
        // publishes the region's new journal through the helper.
        _regionManager.RequestNavigate(
            PrismManager.FileInfoContentViewRegionName,
            PrismManager.TheaterMovieListMediaPickerView,
            args =>
            {
                TheaterMovieListNavigationHelper.PublishJournal(_eventAggregator, args.Context.NavigationService.Journal);
            },
            new NavigationParameters
            {
                { "Purpose", TheaterMovieListMediaPickerPurpose.CoverPhoto },
                { "IsFavoritesMode", _isFavoritesMode }
            });
        return Task.CompletedTask;
    }

    private void SelectPoster(TheaterDisplayItemModel item)
    {
        if (item is null)
            return;
        // A poster pick carries only the image URL, with no local path or fid.
        ApplyCover(new TheaterMovieListCoverSelection
        {
            PreviewUrl = item.ImageUrl
        });
    }

    /// <summary>
    /// Shared by the local, file-dialog and poster picks. The selection is published to whichever
    /// editor view model matches the mode, and then the page navigates back.
    /// </summary>
    private void ApplyCover(TheaterMovieListCoverSelection cover)
    {
        // Pixel size is read only for local files. Dialog and poster picks keep their Width and
        // Height unset.
        if (!string.IsNullOrWhiteSpace(cover.LocalFilePath))
            TryPopulateImageSize(cover);
        if (_isFavoritesMode)
        {
            // GoBack below clears this flag again.
            TheaterFavoriteEditorSession.IsCoverPickerActive = false;
            // The message is keyed to the favorites editor's view model, and the entry name tells
            // that editor a cover was chosen.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.TheaterFavoriteEditorViewModel,
                new Dictionary<string, object>
                {
                    { "TheaterFavoriteEditorCoverSelected", cover }
                }));
        }
        else
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.TheaterMovieListEditorViewModel,
                new Dictionary<string, object>
                {
                    { "TheaterMovieListEditorCoverSelected", cover }
                }));
        }
        // If the journal cannot go back, the picker view stays shown even though the selection was
        // already published.
        GoBack();
    }

    /// <summary>
    /// Decodes the file with System.Drawing to read its width and height. The using releases the
    /// image and its file handle. A missing file or any decode error leaves the size unset without
    /// stopping the selection.
    /// </summary>
    private static void TryPopulateImageSize(TheaterMovieListCoverSelection cover)
    {
        if (string.IsNullOrWhiteSpace(cover.LocalFilePath) || !File.Exists(cover.LocalFilePath))
            return;
        try
        {
            using var image = System.Drawing.Image.FromFile(cover.LocalFilePath);
            cover.Width = image.Width;
            cover.Height = image.Height;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the favorites picker flag, then steps back in the content region's journal only when
    /// there is history to return to.
    /// </summary>
    private void GoBack()
    {
        if (_isFavoritesMode)
            TheaterFavoriteEditorSession.IsCoverPickerActive = false;
        var journal = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
        if (journal is not null && journal.CanGoBack)
            journal.GoBack();
    }

    private void ShowMessage(string message)
    {
        // Blank messages are ignored. Others are shown as a tooltip dialog with code -1.
        if (string.IsNullOrWhiteSpace(message))
            return;
        _dialog.ShowDialog(
            PrismManager.TooltipView,
            new DialogParameters { { "Msg", new CodeMsgModel { code = -1, msg = message } } },
            null!);
    }
}
