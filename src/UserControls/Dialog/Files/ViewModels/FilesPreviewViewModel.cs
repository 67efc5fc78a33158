/*
 * Shows the files and folders inside a share link and lets the user browse, preview and pick them,
 * talking to the parent files view only through published MessageSentEvent messages keyed to
 * PrismManager.FilesViewModel. OnNavigatedTo reads FileInfo, ShareLink and Catalog from the
 * navigation parameters and loads the first page of 20 items into Files. The scroll command then
 * appends later pages, sharing Loading as the paging state. Folder double-clicks and catalog
 * clicks never change this instance directly: they publish a navigation request carrying a new
 * catalog list, and that request comes back through OnNavigatedTo.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObroLio.Resources.UserControls.Dialog.Files.ViewModels;

internal class FilesPreviewViewModel : BindableBase, INavigationAware
{
    public FilesPreviewViewModel(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
    {
        _dialog = dialog;
        _container = container;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        StateSwitchCommand = new DelegateCommand<object>(p =>
        {
            // Only the "Accept" parameter does anything: it asks the parent to close with
            // ButtonResult.Yes and hands over the items whose IsSelected is set.
            if (p.Equals("Accept"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new Dictionary<string, object>
                {
                    ["RequestClose"] = ButtonResult.Yes,
                    ["value"] = Files.Where(x => x.IsSelected).ToList()
                }));
            }
        });

        CatalogNavigateCommand = new DelegateCommand<object>(p =>
        {
            // Clicking the catalog entry for the folder already shown does nothing.
            if (p is FileInfoModel model && model != FileInfo)
            {
                // Keeps the catalog up to and including the clicked entry. For example, [A, B, C]
                // with B clicked gives [A, B]. An entry not in Catalog gives IndexOf -1, so the
                // result is empty.
                var catalog = Catalog?.Where(x => Catalog?.IndexOf(x) <= Catalog?.IndexOf(model));
                // The JSON round trip builds a new list of new objects, so the published catalog
                // shares no instances with this view model's Catalog. A null Catalog deserializes
                // to null and nothing is published.
                if (JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(catalog)) is { } lst)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new Dictionary<string, object>
                    {
                        ["FilesNavigation"] = PrismManager.FilesPreviewView,
                        ["FileInfo"] = model,
                        ["Catalog"] = lst,
                        ["ShareLink"] = ShareLink
                    }));
                }
            }
        });

        FileEnterCommand = new DelegateCommand<object>(p =>
        {
            if (ShareLink is not null)
            {
                // Only double clicks open an item; single clicks are left to the list's selection.
                if (p is MouseButtonEventArgs { ClickCount: 2 } e)
                {
                    if (e.Source is FrameworkElement { DataContext: FileInfoModel model })
                    {
                        // Items with is_dir equal to 1 are navigated into; anything else is
                        // previewed by extension.
                        if (model.is_dir == 1)
                        {
                            // Copies the current catalog and appends the opened folder, so [root]
                            // with folder X opened becomes [root, X].
                            if (JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(Catalog)) is { } lst)
                            {
                                lst.Add(model);
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new Dictionary<string, object>
                                {
                                    ["FilesNavigation"] = PrismManager.FilesPreviewView,
                                    ["FileInfo"] = model,
                                    ["Catalog"] = lst,
                                    ["ShareLink"] = ShareLink
                                }));
                            }
                        }
                        else
                        {
                            if (model.Extension == FileExtension.Image)
                            {
                                // The image browser gets only the images already loaded into
                                // Files, not pages that have not been fetched yet.
                                _dialog.Show(PrismManager.ImageBrowserView, new DialogParameters
                                {
                                    { "value", model },
                                    { "Files", Files.Where(x => x.Extension == FileExtension.Image).ToList() }
                                }, null);
                            }
                            else if (model.Extension == FileExtension.Video)
                            {
                                VideoQualityHelper.PlayVideo(model, _dialog, _container, _regionManager, _eventAggregator);
                            }
                        }
                    }
                }
            }
        });

        LstScrollChangedCommand = new DelegateCommand<object>(p =>
        {
            if (FileInfo is not null && ShareLink is not null)
            {
                // Loads more only when Loading allows an update and the list has been scrolled to
                // the bottom, so repeated scroll events do not start overlapping requests.
                if (Loading.CanUpdateData && UIHelper.IsScrollToBottom(p))
                {
                    Loading.IsLoadingMore = true;

                    // IndexPage is incremented before the request, so each call asks for the page
                    // after the last one requested, 20 items at a time.
                    FbInterface.File_share_file_listAsync(FileInfo.fid, ShareLink.key, ShareLink.password, ++Loading.IndexPage, 20, "update_desc")
                               .ContinueWith(t =>
                               {
                                   // An empty or unparsable "file_list" marks the listing as
                                   // finished, so further scrolling stops requesting pages.
                                   if (IFHandle.Analyze<List<FileInfoModel>>(t.Result, out _, "file_list") is { } lst && lst?.Count > 0)
                                   {
                                       // The continuation runs off the UI thread, and Files is
                                       // bound to the view, so items are added through the
                                       // dispatcher.
                                       Application.Current.Dispatcher.Invoke(() =>
                                       {
                                           Files.AddRange(lst);
                                       });
                                   }
                                   else
                                   {
                                       Loading.IsLastPage = true;
                                   }
                                   // Reset after either outcome so the next scroll can load again;
                                   // a failed request comes back as a string, so t.Result does not
                                   // throw.
                                   Loading.IsLoadingMore = false;

                               });
                }
            }
        });
    }

    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IContainerExtension _container;
    private readonly IEventAggregator _eventAggregator;
    private FileInfoModel _fileInfo;
    public FileInfoModel FileInfo
    {
        get { return _fileInfo; }
        set { SetProperty(ref _fileInfo, value); }
    }

    private ObservableCollection<FileInfoModel> _files;
    public ObservableCollection<FileInfoModel> Files
    {
        get { return _files ?? (_files = new ObservableCollection<FileInfoModel>()); }
        set { SetProperty(ref _files, value); }
    }
    private LoadingMoreModel _loading;
    public LoadingMoreModel Loading
    {
        get { return _loading ?? (_loading = new LoadingMoreModel()); }
        set { SetProperty(ref _loading, value); }
    }

    private List<FileInfoModel> _catalog;
    public List<FileInfoModel> Catalog
    {
        get { return _catalog; }
        set { SetProperty(ref _catalog, value); }
    }
    private ShareLinkModel _shareLink;
    public ShareLinkModel ShareLink
    {
        get { return _shareLink; }
        set { SetProperty(ref _shareLink, value); }
    }
    private SelectionMode _mode;
    public SelectionMode Mode
    {
        get { return _mode; }
        set { SetProperty(ref _mode, value); }
    }

    public DelegateCommand<object> StateSwitchCommand { get; set; }
    public DelegateCommand<object> FileEnterCommand { get; set; }
    public DelegateCommand<object> CatalogNavigateCommand { get; set; }
    public DelegateCommand<object> LstScrollChangedCommand { get; set; }

    /// <summary>
    /// Returning true lets the region reuse this instance, which is why the fields set by an
    /// earlier navigation can still be present below.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new Dictionary<string, object>
        {
            ["Title"] = "Preview"
        }));

        // Both FileInfo and ShareLink must be supplied; otherwise the values from the previous
        // navigation are kept.
        if (navigationContext.Parameters.GetValue<object>("FileInfo") is FileInfoModel file)
        {
            if (navigationContext.Parameters.GetValue<object>("ShareLink") is ShareLinkModel sharelink)
            {
                FileInfo = file;
                ShareLink = sharelink;
                if (navigationContext.Parameters.GetValue<object>("Catalog") is List<FileInfoModel> catalog)
                {
                    Catalog = catalog;
                }
                else
                {
                    // With no catalog passed, the path starts with just the folder being shown.
                    Catalog = new List<FileInfoModel>() { FileInfo };
                }

                // Share type 0 allows multi-selection; any other type allows one item.
                Mode = ShareLink.type == 0 ? SelectionMode.Extended : SelectionMode.Single;
            }
        }

        if (FileInfo is not null && ShareLink is not null)
        {
            // A new LoadingMoreModel resets the paging state for the newly shown folder before the
            // first page is requested.
            Loading = new LoadingMoreModel
            {
                IsLoading = true
            };
            FbInterface.File_share_file_listAsync(FileInfo.fid, ShareLink.key, ShareLink.password, ++Loading.IndexPage, 20, "update_desc")
                       .ContinueWith(t =>
                       {
                           if (IFHandle.Analyze<List<FileInfoModel>>(t.Result, out _, "file_list") is { } lst)
                           {
                               // The first page replaces Files wholesale instead of appending, so
                               // items from a previously shown folder are dropped.
                               Files = new ObservableCollection<FileInfoModel>(lst);
                           }
                           Loading.IsLoading = false;

                       });
        }
    }
}
