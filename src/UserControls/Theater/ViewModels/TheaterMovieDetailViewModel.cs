/*
 * Movie-specific detail page built on TheaterDetailViewModelBase. It supplies the back target, the
 * library add type and the library button texts, and keeps a BoundFiles collection of the files
 * attached to the detail. When the base applies a detail model, the override rebuilds BoundFiles,
 * skipping null files and refreshing each file's download state. The base's clear, notify,
 * downloadable-file and download-state hooks are extended to cover the same collection.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

internal sealed class TheaterMovieDetailViewModel : TheaterDetailViewModelBase
{
    public ObservableCollection<TheaterBoundFileDisplayModel> BoundFiles { get; } = new();

    public TheaterMovieDetailViewModel(
        IDialogService dialog,
        IContainerExtension container,
        IRegionManager regionManager,
        IEventAggregator eventAggregator)
        : base(dialog, container, regionManager, eventAggregator)
    {
    }

    /// <summary>
    /// The files section and the empty-files placeholder are mutually exclusive, and both stay
    /// hidden while ShowDetailSections is false.
    /// </summary>
    public bool ShowFilesSection => ShowDetailSections && HasBoundFiles;

    public bool HasBoundFiles => BoundFiles.Count > 0;

    public bool ShowEmptyFiles => ShowDetailSections && !HasBoundFiles;

    protected override string BackTargetView => PrismManager.TheaterHomeView;

    protected override int MediaLibraryAddType => 1;

    protected override string AddToLibraryText => Lang.TheaterDetailAddToMovies;

    protected override string RemoveFromLibraryText => Lang.TheaterDetailRemoveFromMovies;

    protected override string AddedToLibraryText => Lang.TheaterDetailAddedToMovies;

    protected override void ApplyDetailModel(TheaterMediaDetailModel detail)
    {
        // The base runs first, and only then is the file list rebuilt from the same detail.
        base.ApplyDetailModel(detail);

        BoundFiles.Clear();
        // Null entries in detail.Files are skipped, so BoundFiles can be shorter than
        // detail.Files.
        foreach (FileInfoModel file in detail.Files.Where(file => file is not null))
        {
            TheaterBoundFileDisplayModel boundFile = new() { File = file };
            boundFile.RefreshDownloadState();
            BoundFiles.Add(boundFile);
        }
    }

    protected override void ClearDetailCollections()
    {
        base.ClearDetailCollections();
        BoundFiles.Clear();
    }

    protected override void NotifyAllPropertiesChanged()
    {
        base.NotifyAllPropertiesChanged();
        RaisePropertyChanged(nameof(ShowFilesSection));
        RaisePropertyChanged(nameof(HasBoundFiles));
        RaisePropertyChanged(nameof(ShowEmptyFiles));
    }

    protected override IEnumerable<FileInfoModel> GetDownloadableFiles()
    {
        // Select is deferred, so the result reflects BoundFiles as it is when the caller
        // enumerates it, not when this method returns.
        return BoundFiles.Select(item => item.File);
    }

    protected override void RefreshFileDownloadStates()
    {
        foreach (TheaterBoundFileDisplayModel item in BoundFiles)
        {
            item.RefreshDownloadState();
        }
    }
}
