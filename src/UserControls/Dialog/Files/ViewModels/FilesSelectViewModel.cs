/*
 * Backs a navigable folder browser for picking files filtered by one Extension. OnNavigatedTo sets
 * the current folder and breadcrumb Catalog from navigation parameters, then loads the first
 * listing page. Scrolling appends further pages, and a search replaces the list with search
 * results that page the same way. Entering a folder or clicking a breadcrumb changes no state
 * here; each publishes a FilesNavigation message to FilesViewModel with the target folder and a
 * copied Catalog. Selection is reported to FilesViewModel in the same way. Each request captures
 * the current Loading object, so a response that arrives after a newer load is discarded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.Files.ViewModels
{
    class FilesSelectViewModel : BindableBase, INavigationAware
    {
        private FileInfoModel _fileInfo;
        private ObservableCollection<FileInfoModel> _files;
        private LoadingMoreModel _loading;
        /// <summary>
        /// Breadcrumb chain from the root to the current folder; the commands here keep the current
        /// folder as its last entry.
        /// </summary>
        private List<FileInfoModel>? _catalog;
        private FileExtension _extension;
        private SelectionMode _mode;

        // IOC和事件监听
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public FilesSelectViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            StateSwitchCommand = new DelegateCommand<object>((p) =>
            {
                if(p.Equals("Select"))
                {
                    // Only items that are selected and have a non-zero Extension are returned; a
                    // selected entry with Extension 0 is left out.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new Dictionary<string, object>() 
                    { 
                        { "RequestClose", ButtonResult.Yes },
                        { "value", Files.Where(x => x.IsSelected && (FileExtension)x.Extension != 0).ToList() }
                    }));
                }
            });

            CatalogNavigateCommand = new DelegateCommand<object>((p) =>
            {
                if (p is FileInfoModel item && item != FileInfo)
                {
                    // Keeps the entries up to and including the clicked one: with Catalog [root,
                    // A, B] and A clicked, the new chain is [root, A].
                    var jsonTemp = Catalog?.Where(x => Catalog?.IndexOf(x) <= Catalog?.IndexOf(item)).ToList();
                    // The JSON round trip gives the next page new FileInfoModel instances, so
                    // changes made there do not touch this Catalog.
                    var cloneTemp = JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(jsonTemp));
                    if (cloneTemp is not null)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new Dictionary<string, object>()
                        {
                            { "FilesNavigation", PrismManager.FilesSelectView },
                            { "FileInfo", item },
                            { "Catalog", cloneTemp }
                        }));
                    }
                }
            });

            FileEnterCommand = new DelegateCommand<object>((p) =>
            {
                // Only a double click on an element bound to a folder (is_dir 1) enters it.
                if (p is MouseButtonEventArgs e && e.ClickCount == 2)
                {
                    if (e.Source is FrameworkElement element && element.DataContext is FileInfoModel item && item.is_dir == 1)
                    {
                        // If Catalog is null, the round trip yields null and nothing happens;
                        // otherwise the folder is appended, so [root, A] becomes [root, A, B].
                        var lstTemp = JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(Catalog));

                        if (lstTemp is not null)
                        {
                            lstTemp.Add(item);
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new Dictionary<string, object>()
                            {
                                { "FilesNavigation", PrismManager.FilesSelectView },
                                { "FileInfo", item },
                                { "Catalog", lstTemp }
                            }));
                        }
                    }
                }
            });

            LstScrollChangedCommand = new DelegateCommand<object>((p) =>
            {

                // Fetches the next page only when a folder is set, Loading allows an update and
                // UIHelper reports the scroll near the bottom.
                if (FileInfo is not null && Loading.CanUpdateData && UIHelper.IsScrollNearBottomOrHasSpace(p))
                {
                    Loading.IsLoadingMore = true;
                    // Loading and the search flag are captured now because a new navigation or
                    // search can replace them before the response arrives.
                    var loading = Loading;
                    var isSearch = IsSeach;
                    Task<string> task;
                    if (IsSeach)
                    {
                        var typeString = string.Empty;
                        // The type filter is a fixed extension list for Image or Audio; any other
                        // Extension searches with an empty filter.
                        if (Extension == FileExtension.Image)
                        {
                            typeString = "png,jpg,jpeg,gif";
                        }
                        else if (Extension == FileExtension.Audio)
                        {
                            typeString = "wav,mp3,wma,vqf,m4a,flac";
                        }
                        task = FbInterface.File_searchAsync(typeString, FileInfo.fid, ++Loading.IndexPage, Loading.Pagelimit,FileInfo.fid_share, FileInfo.uid_original, 0, 1 , 1);
                    }
                    else
                    {
                        // Listing uses fid_original and a page size of 20, matching the first page
                        // in OnNavigatedTo, while search uses fid and Pagelimit.
                        task = FbInterface.File_listAsync(FileInfo.fid_original,FileInfo.fid_share, FileInfo.uid_original, ++Loading.IndexPage, 20, "update_desc", 0);
                    }


                    task.ContinueWith((t) =>
                    {
                        // A response for a replaced Loading is dropped, here and again on the UI
                        // thread just before appending.
                        if (!ReferenceEquals(loading, Loading)) return;
                        var jsonKey = isSearch ? "list" : "file_list";
                        var lst = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out CodeMsgModel msg, jsonKey);
                        // Search and listing responses hold items under different JSON keys; a
                        // null or empty page sets IsLastPage on the captured Loading.
                        if (lst?.Count > 0)
                        {
                            // An item is enabled when its Extension is 0 or equals the requested
                            // one and its rules allow download. For example, with Image requested,
                            // a downloadable Audio file stays disabled.
                            lst.ForEach(x => { x.IsEnabled = (x.Extension == 0 || x.Extension == Extension) && (x.rules is not null && x.rules.allow_download == 1);});
                            Application.Current.Dispatcher.Invoke(() => { if (ReferenceEquals(loading, Loading)) Files.AddRange(lst); });
                        }
                        else
                            loading.IsLastPage = true;

                        // Cleared on the captured object, even if Loading has since been replaced.
                        loading.IsLoadingMore = false;
                    });

                }

            });

            FileSearchCommand = new DelegateCommand<object>((p) =>
            {
                // IsSeach switches later scroll pages to the search request until the next
                // OnNavigatedTo resets it.
                IsSeach = true;
                var typeString = string.Empty;
                if (Extension == FileExtension.Image)
                {
                    typeString = "png,jpg,jpeg,gif";
                }
                else if (Extension == FileExtension.Audio)
                {
                    typeString = "wav,mp3,wma,vqf,m4a,flac";
                }
                // A fresh LoadingMoreModel restarts paging for the search and makes the responses
                // of earlier requests stale.
                Loading = new LoadingMoreModel() { IsLoading = true };
                var loading = Loading;

                // Searches within FileInfo.fid, and the results replace Files instead of being
                // appended.
                FbInterface.File_searchAsync(typeString, FileInfo.fid, ++Loading.IndexPage, Loading.Pagelimit, FileInfo.fid_share, FileInfo.uid_original, 0, 1, 1).ContinueWith((t) =>
                {
                    if (!ReferenceEquals(loading, Loading)) return;
                    var lst = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out CodeMsgModel msg, "list");
                    if (lst is not null)
                    {
                        lst.ForEach(x => { x.IsEnabled = (x.Extension == 0 || x.Extension == Extension) &&(x.rules is not null && x.rules.allow_download == 1);});
                        Files = new ObservableCollection<FileInfoModel>(lst);
                    }

                    Loading.IsLoading = false;
                });
            });
        }
        
        public FileInfoModel FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }
        // 目录
        public ObservableCollection<FileInfoModel> Files
        {
            // Created lazily, so bindings never see a null list.
            get { return _files ?? (_files = new()); }
            set { SetProperty(ref _files, value); }
        }
        // 加载中标识
        public LoadingMoreModel Loading
        {
            get { return _loading ?? (_loading = new()); }
            set { SetProperty(ref _loading, value); }
        }
        public List<FileInfoModel>? Catalog
        {
            get { return _catalog; }
            set { SetProperty(ref _catalog, value); }
        }

        public FileExtension Extension
        {
            get { return _extension; }
            set { SetProperty(ref _extension, value); }
        }

        public SelectionMode Mode
        {
            get { return _mode; }
            set { SetProperty(ref _mode, value); }
        }

        public DelegateCommand<object> StateSwitchCommand { get; set; }
        public DelegateCommand<object> FileEnterCommand { get; set; }
        public DelegateCommand<object> CatalogNavigateCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }
        public DelegateCommand<object> FileSearchCommand { get; set; }

        /// <summary>
        /// Returning true lets Prism reuse this instance when the view is already in the region, so
        /// state from the previous folder carries into OnNavigatedTo.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            
        }

        bool IsSeach { get; set; }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            if(navigationContext.Parameters.GetValue<object>("Title") is string title)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new Dictionary<string, object>() { { "Title", title } }));
            }

            // Because the instance may be reused, search mode and Loading are reset here;
            // Extension and Mode keep their earlier values when they are not passed.
            IsSeach = false;
            if (navigationContext.Parameters.GetValue<object>("Extension") is FileExtension fileExtension)
            {
                Extension = fileExtension;
            }
            if (navigationContext.Parameters.GetValue<object>("Mode") is SelectionMode mode)
            {
                Mode = mode;
            }

            if (navigationContext.Parameters.GetValue<object>("FileInfo") is FileInfoModel fileInfo)
            {
                FileInfo = fileInfo;
                // Without a Catalog parameter, the previous Catalog is kept.
                if (navigationContext.Parameters.GetValue<object>("Catalog") is List<FileInfoModel> catalog)
                    Catalog = catalog;
                // Takes the fid_org of the first Catalog entry with a non-zero fid_org, or 0 when
                // there is none or Catalog is null.
                FileInfo.fid_subscribe = Catalog?.FirstOrDefault(x => x.fid_org != 0)?.fid_org ?? 0;
            }
            else
            {
                // Without a FileInfo parameter the view starts at a root entry named after the
                // app, and Catalog holds only that entry.
                FileInfo = new FileInfoModel() { file_name = Lang.AppName, is_dir = 1 };
                Catalog = new List<FileInfoModel>() { FileInfo };
            }

            Loading = new LoadingMoreModel() { IsLoading = true };
            var loading = Loading;
            // The page counter of the fresh Loading is advanced before the call, the same way the
            // scroll handler requests later pages.
            FbInterface.File_listAsync(FileInfo.fid_original,FileInfo.fid_share, FileInfo.uid_original, ++Loading.IndexPage, 20, "update_desc", 0).ContinueWith(t =>
            {
                if (!ReferenceEquals(loading, Loading)) return;
                var lst = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out CodeMsgModel msg, "file_list");
                if (lst is not null)
                {
                    lst.ForEach(x => { x.IsEnabled = (x.Extension == 0 || x.Extension == Extension) &&(x.rules is not null && x.rules.allow_download == 1);});
                    Files = new ObservableCollection<FileInfoModel>(lst);
                }

                Loading.IsLoading = false;
            });
        }
    }
}
