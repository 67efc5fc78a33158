/*
 * Shows the files and folders under the configured download path that belong to completed
 * downloads, and lets the user browse, switch layouts, open, inspect and delete them.
 * OnNavigatedTo either takes a folder and a breadcrumb list from the navigation parameters or
 * builds a root entry from the download path. It then defers PageLoad, which scans one directory
 * level on a worker thread and applies the result on the dispatcher by replacing Files and
 * navigating the inner layout region. The commands route clicks and menu choices back into that
 * same navigation and load path. Epoch and generation counters discard loads that a later
 * navigation or refresh has superseded.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using HandyControl.Data;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoDirectory.ViewModels
{
    /// <summary>
    /// 目录信息视图-离线
    /// </summary>
    internal class FileInfoOfflineViewModel : Prism.Mvvm.BindableBase, INavigationAware
    {
        #region
        /// <summary>
        /// Services are injected by the container. _dialog is used for the delete confirmation and
        /// the cloud download dialog, and it is also passed on to local playback.
        /// </summary>
        readonly IDialogService _dialog;
        readonly IRegionManager _regionManager;
        readonly IContainerExtension _container;
        readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Journal of the inner layout region, captured in PageLoad's navigation callback. It stays
        /// null until the first load has been applied, and until then "ViewSwitch" does nothing.
        /// </summary>
        private IRegionNavigationJournal _journal;
        #endregion
        /// <summary>
        /// Subscribes to MessageSentEvent on the publisher thread with a weak reference. The filter
        /// lets through only messages keyed to this view model, so OnMessageReceived never sees
        /// other traffic.
        /// </summary>
        public FileInfoOfflineViewModel(IDialogService dialog, IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            this._dialog = dialog;
            this._container = container;
            this._regionManager = regionManager;
            this._eventAggregator = eventAggregator;

            // 订阅消息事件
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, Prism.Events.ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.FileInfoOfflineViewModel));

            #region 双击文件打开
            // A folder is entered by navigating the content region to this same view with the
            // folder and an extended breadcrumb. The JSON round trip builds a new list of new
            // FileInfoModel objects, so appending never touches the current Catalog. If Catalog is
            // null, the serialized text is "null", deserialization yields null and nothing
            // happens. A non-folder item is handed to VideoQualityHelper for local playback,
            // together with the current Files.
            FileOpenCommand = new(p =>
            {
                if (p is FileInfoModel model)
                {
                    // 处理目录
                    if (model.is_dir == 1)
                    {
                        if (JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(Catalog)) is { } src)
                        {
                            src.Add(model);
                            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoOfflineView, result =>
                            {
                                // The new content journal is published to the main window view
                                // model, so its back and forward handling follows this navigation.
                                var journal = result.Context.NavigationService.Journal;
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "Journal", journal } }));
                            }, new NavigationParameters { { "value", model }, { "Catalog", src } });
                        }
                    }
                    else
                    {
                        // 处理文件
                        VideoQualityHelper.PlayOfflineLocalFile(model, _dialog, _container, _regionManager, _eventAggregator, Files);
                    }
                }
            });
            #endregion
            #region 右侧文件动作
            // The parameter is either a SelectionChangedEventArgs from the list or an action
            // string. Most action strings are the Lang texts that are also used as context menu
            // headers.
            FileActionCommand = new(async p =>
            {
                // A real selection event first mirrors its delta into the IsSelected flags and
                // awaits that. The plain string "SelectionChanged", which is sent after loads,
                // skips the flag update and only refreshes the metadata panel.
                if (p is SelectionChangedEventArgs || p.Equals("SelectionChanged"))
                {
                    if (p is SelectionChangedEventArgs arg)
                    {
                        await Task.Run(() =>
                        {
                            //判断是否有元素被添加进来
                            if (arg.AddedItems.Count > 0)
                            {
                                foreach (var item in arg.AddedItems)
                                {
                                    var fitem = (FileInfoModel)item;
                                    fitem.IsSelected = true;
                                }
                            }
                            if (arg.RemovedItems.Count > 0)
                            {
                                foreach (var item in arg.RemovedItems)
                                {
                                    var fitem = (FileInfoModel)item;
                                    fitem.IsSelected = false;
                                }
                            }
                        });
                    }

                    // Only selected items with StatusUpload 0 go to the metadata view. If none
                    // qualify, the current folder itself is sent, so the panel always receives at
                    // least one item. For example, three selected items of which one has
                    // StatusUpload 1 send two.
                    var src = Files.Where(x => x.IsSelected && x.StatusUpload == 0).ToList();
                    if (src.Count == 0)
                    {
                        src.Add(FileInfo);
                    }
                    #region 显示文件元数据视图
                    _regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView, new NavigationParameters { { "value", src } });
                    #endregion
                }
                // 标签页
                else if (p.Equals("ViewSwitch"))
                {
                    // 查询当前视图
                    if (_journal is not null)
                    {
                        // The current layout URI is mapped to 0 through 3, advanced by one and
                        // wrapped. For example, FileWaterfallView gives 3, then 4 % 4 = 0, which
                        // the switch turns into FileDetailsView. An unrecognised URI keeps 0 and
                        // so moves to FileMediumView.
                        int index = 0;
                        if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileDetailsView))
                        {
                            index = 0;
                        }
                        else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileMediumView))
                        {
                            index = 1;
                        }
                        else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileTilesView))
                        {
                            index = 2;
                        }
                        else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileWaterfallView))
                        {
                            index = 3;
                        }
                        ++index;
                        // The new mode is stored on FileInfo, so later PageLoad calls and
                        // subfolder navigations (see OnNavigatedTo) keep using it.
                        FileInfo.show_type = (ShowTypeEnum)(index % 4);
                        var viewValue = FileInfo.show_type switch
                        {
                            ShowTypeEnum.file => PrismManager.FileDetailsView,
                            ShowTypeEnum.dir => PrismManager.FileMediumView,
                            ShowTypeEnum.img_video => PrismManager.FileTilesView,
                            ShowTypeEnum.imdb_bind => PrismManager.FileWaterfallView,
                            _ => null
                        };
                        // Only the layout changes here, and the existing Files instance is handed
                        // over. No rescan takes place.
                        _regionManager.RequestNavigate(PrismManager.FileViewOfflineRegionName, viewValue, new NavigationParameters
                        {
                            { "value",Files}
                        });
                    }
                }
                // 打开更多文件行为
                else if (p.Equals("MoreFileInfo"))
                {
                    // 模拟鼠标右键点击
                    User32Class.mouse_event((int)(MouseEvent.MOUSEEVENTF_RIGHTDOWN | MouseEvent.MOUSEEVENTF_RIGHTUP), 0, 0, 0, 0);
                }
                else if (p.Equals(Lang.CloudDownload))
                {
                    // 云下载
                    _dialog.ShowDialog(PrismManager.CloudDownloadView);
                }
                // 刷新
                else if (p.Equals(Lang.Refresh))
                {
                    // Reloads the current folder. PageLoad's generation counter makes any load
                    // already in flight discard its result.
                    PageLoad(FileInfo);
                }
                // 清空
                else if (p.Equals(Lang.Empty))
                {
                    // The current folder's contents are removed through FileHelper, and the list
                    // is then cleared locally without a rescan.
                    FileHelper.DirectoryFileFolderDeleteTraversal(new DirectoryInfo(FileInfo.path));
                    Files.Clear();
                }
                else
                {
                    // 右侧视图动作
                    var files = Files.Where(x => x.IsSelected).ToList();
                    // Without a selection the action applies to the current folder. Open and
                    // OpenFolder use only the first item, while Delete uses all of them.
                    if (files.Count == 0)
                    {
                        files.Add(FileInfo);
                    }
                    var file = files.First();
                    // 打开
                    if (p.Equals(Lang.Open))
                    {
                        // Reuses FileOpenCommand, so a folder is entered and a file is played.
                        FileOpenCommand.Execute(file);
                    }
                    // 打开所在文件夹
                    else if (p.Equals(Lang.OpenFolder))
                    {
                        try
                        {
                            // The shell opens the parent directory of the item's path. For a
                            // folder item that is its parent, not the folder itself. Any failure
                            // is swallowed.
                            var fileInfo = new System.IO.FileInfo(file.path);
                            Process.Start(new ProcessStartInfo(fileInfo.DirectoryName ?? "") { UseShellExecute = true });
                        }
                        catch { }
                    }
                    // 删除
                    else if (p.Equals(Lang.Delete))
                    {
                        // Builds the confirmation wording. A single item uses its name. Otherwise
                        // files and folders are counted separately, with singular or plural, and
                        // joined by a space. For example, two files and one folder give "2 Files 1
                        // Folder".
                        string text = string.Empty;
                        // 如果只有一个文件
                        if (files.Count == 1)
                        {
                            text = files.First().file_name;
                        }
                        else
                        {
                            if (files.Any(x => x.is_dir == 0))
                            {
                                if (files.Count(x => x.is_dir == 0) > 1)
                                {
                                    text = $"{files.Count(x => x.is_dir == 0)} Files";
                                }
                                else
                                {
                                    text = $"{files.Count(x => x.is_dir == 0)} File";
                                }
                            }
                            if (files.Any(x => x.is_dir == 1))
                            {
                                if (!string.IsNullOrWhiteSpace(text))
                                {
                                    text += " ";
                                }
                                if (files.Count(x => x.is_dir == 1) > 1)
                                {
                                    text += $"{files.Count(x => x.is_dir == 1)} Folders";
                                }
                                else
                                {
                                    text += $"{files.Count(x => x.is_dir == 1)} Folder";
                                }
                            }
                        }

                        // Deletion happens only when the dialog returns Yes.
                        _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters { { "value", $"Are you sure delete {text}?" } }, args =>
                        {
                            if (args.Result != ButtonResult.Yes)
                            {
                                return;
                            }

                            // The try surrounds the whole loop, so an exception on one item skips
                            // all remaining items. The refresh after the catch runs either way, so
                            // the list reflects whatever was actually deleted.
                            try
                            {
                                files.ForEach(x =>
                                {
                                    if (x.is_dir == 1)
                                    {
                                        // The contents are removed first because Directory.Delete
                                        // without the recursive flag fails on a non-empty
                                        // directory.
                                        FileHelper.DirectoryFileDeleteTraversal(new DirectoryInfo(x.path));
                                        Directory.Delete(x.path);
                                    }
                                    else
                                    {
                                        File.Delete(x.path);
                                    }
                                });
                            }
                            catch { }

                            // 刷新列表数据
                            FileActionCommand?.Execute(Lang.Refresh);
                        });
                    }
                }
            });
            #endregion
            #region 鼠标事件
            // Rebuilds the context menu only on a right click over an element bound to a
            // FileInfoModel. More than one selected item offers only Delete, and exactly one
            // offers Open, OpenFolder and Delete. With none selected, the previous menu stays as
            // it was.
            MouseActionCommand = new(p =>
            {
                if (p is MouseButtonEventArgs e)
                {
                    if (e.Source is System.Windows.FrameworkElement fe && fe.DataContext is FileInfoModel && e.ChangedButton == MouseButton.Right)
                    {
                        if (Files.Count(x => x.IsSelected) > 1)
                        {
                            MenuSelection = new()
                            {
                                new(){ Header=Lang.Delete}
                            };
                        }
                        else if (Files.Count(x => x.IsSelected) == 1)
                        {
                            MenuSelection = new()
                            {
                                new(){ Header=Lang.Open},
                                new(){ Header=Lang.OpenFolder},
                                new(){ Header=Lang.Delete},
                            };
                        }
                    }
                }
            });
            #endregion
            #region 文件目录跳转
            // Breadcrumb jump: the entries up to and including the clicked one are kept by index,
            // copied through JSON, and the view is navigated to that folder. For example, [root,
            // A, B] with A clicked gives [root, A]. An entry not found in Catalog has IndexOf -1,
            // which leaves an empty breadcrumb.
            CatalogNavigateCommand = new(p =>
            {
                if (p is FileInfoModel file)
                {
                    if (JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(Catalog?.Where(x => Catalog?.IndexOf(x) <= Catalog?.IndexOf(file)))) is { } src)
                    {
                        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoOfflineView, result =>
                        {
                            var journal = result.Context.NavigationService.Journal;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "Journal", journal } }));
                        }, new NavigationParameters { { "value", file }, { "Catalog", src } });
                    }
                }
            });
            #endregion
        }

        #region 变量区域

        /// <summary>
        /// 当前选中的文件信息
        /// </summary>
        public FileInfoModel FileInfo
        {
            // The folder currently shown. Its show_type also holds the active layout mode.
            get => (_fileInfo);
            set => SetProperty(ref _fileInfo, value);
        }
        FileInfoModel _fileInfo;

        /// <summary>
        /// 右侧视图容器
        /// </summary>
        public ObservableCollection<FileInfoModel> Files
        {
            // Created lazily. PageLoad replaces the whole collection rather than editing it, and
            // only "Empty" clears it in place.
            get => _files ?? (_files = new());
            set => SetProperty(ref _files, value);
        }
        ObservableCollection<FileInfoModel> _files;

        /// <summary>
        /// 加载动画
        /// </summary>
        public LoadingMoreModel Loading
        {
            // Set to loading before each deferred load. It is cleared in the layout navigation
            // callback or, after a failed scan, only by the newest load.
            get => _loading ?? (_loading = new LoadingMoreModel());
            set => SetProperty(ref _loading, value);
        }
        LoadingMoreModel _loading;

        /// <summary>
        /// A fresh list is assigned on every rebuild. List raises no change events, so only a new
        /// instance makes SetProperty notify the bound menu.
        /// </summary>
        public List<MenuItemModel> MenuSelection
        {
            get => _menuSelection ?? (_menuSelection = new());
            set => SetProperty(ref _menuSelection, value);
        }
        List<MenuItemModel> _menuSelection;

        /// <summary>
        /// Breadcrumb from the offline root down to the current folder. A root-only list is built
        /// when arriving without a folder parameter.
        /// </summary>
        public List<FileInfoModel> Catalog
        {
            get => _catalog;
            set => SetProperty(ref _catalog, value);
        }
        List<FileInfoModel> _catalog;

        #endregion

        #region 命令区域
        /// <summary>
        /// All four commands are assigned in the constructor and take the raw parameter as object.
        /// </summary>
        public DelegateCommand<object> FileOpenCommand { get; set; }
        public DelegateCommand<object> FileActionCommand { get; set; }
        public DelegateCommand<object> MouseActionCommand { get; set; }
        public DelegateCommand<object> CatalogNavigateCommand { get; set; }
        #endregion

        #region 导出区域
        /// <summary>
        /// Returning true lets Prism reuse this instance whenever the region navigates to this view
        /// again. Entering a folder or jumping in the breadcrumb therefore arrives here as a new
        /// OnNavigatedTo on the same object.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// 页面活动状态
        /// </summary>
        bool IsActive { get; set; }
        /// <summary>
        /// Deferred loads and dispatcher callbacks check IsActive, so no work is applied while the
        /// view is hidden.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            IsActive = false;
        }

        /// <summary>
        /// Each arrival bumps _navEpoch and captures it. A deferred load runs only if the view is
        /// still active and no later navigation has taken place. The shared ContextMenuFileInfo
        /// resource is pointed at this instance, so its items reach these commands.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            IsActive = true;
            var navEpoch = ++_navEpoch;
            if (Application.Current.FindResource("ContextMenuFileInfo") is ContextMenu contextMenu)
            {
                contextMenu.DataContext = this;
            }
            #region 处理目录跳转
            FileInfoModel model = navigationContext.Parameters.GetValue<FileInfoModel>("value");
            if (model is not null)
            {
                // The folder from the parameters inherits the current layout mode, so entering a
                // subfolder keeps the layout. On the first arrival, with no FileInfo yet, the mode
                // falls back to file.
                var _showtype = FileInfo?.show_type ?? ShowTypeEnum.file;
                FileInfo = model;
                FileInfo.show_type = _showtype;
                // Catalog is replaced only when the navigation supplies one. Otherwise the
                // previous breadcrumb stays.
                if (navigationContext.Parameters.GetValue<object>("Catalog") is List<FileInfoModel> list)
                {
                    Catalog = list;
                }

                Loading.IsLoading = true;
                // The load is queued through UIHelper.RunAfterRender and dropped if the view has
                // left or been navigated again in the meantime.
                UIHelper.RunAfterRender(() =>
                {
                    if (!IsActive || _navEpoch != navEpoch) return;
                    PageLoad(FileInfo);
                    FileActionCommand.Execute("SelectionChanged");
                });
                return;
            }
            #endregion

            #region  处理离线下载
            // Arriving at the root skips rebuilding when the offline root for the same download
            // path (compared case-insensitively) is already loaded with items and no result was
            // dropped while hidden. In that case only the metadata panel is refreshed.
            var path = App.GlobalVariable.SettingConstant.DownloadPath;
            // 仅在已是离线根目录且路径未变时跳过重建
            if (_fileInfo is { IsOffline: 1 }
                && !string.IsNullOrEmpty(_fileInfo.path)
                && !string.IsNullOrEmpty(path)
                && string.Equals(_fileInfo.path, path, StringComparison.OrdinalIgnoreCase)
                && _files is { Count: > 0 }
                && !_reloadOnReturn)
            {
                FileActionCommand.Execute("SelectionChanged");
                return;
            }

            // Otherwise a new root entry is built for the download path, and the breadcrumb is
            // reset to that entry alone.
            FileInfo = new FileInfoModel
            {
                is_dir = 1,
                IsOffline = 1,
                file_name = Lang.FileOffline,
                path = path
            };
            Catalog = new()
            {
                FileInfo
            };

            Loading.IsLoading = true;
            UIHelper.RunAfterRender(() =>
            {
                if (!IsActive || _navEpoch != navEpoch) return;
                PageLoad(FileInfo);
                FileActionCommand.Execute("SelectionChanged");
            });
            return;
            #endregion
        }

        /// <summary>
        /// _navEpoch counts arrivals and _pageLoadGeneration counts loads; both are used to discard
        /// stale work. _reloadOnReturn is set when a finished load arrives while the view is
        /// inactive, which forces a rescan on the next return to the root.
        /// </summary>
        private int _navEpoch;
        private int _pageLoadGeneration;
        private bool _reloadOnReturn;

        /// <summary>
        /// 页面数据获取处理
        /// (只展示目录文件夹，目录文件夹里面需要包含有，下载文件)
        /// </summary>
        /// <param name="fileInfo"></param>
        void PageLoad(FileInfoModel fileInfo)
        {
            // Completed downloads are read once on the calling thread before the worker starts.
            // The generation is captured so that only the newest load applies its result.
            var path = fileInfo.path;
            var downloads = App.GlobalVariable.TransferFile.DownloadLst.Where(x => x.Status == Downloader.DownloadStatus.Completed).ToList();
            var generation = ++_pageLoadGeneration;
            _reloadOnReturn = false;

            // Only the folder's direct children are scanned. A subfolder is listed if any
            // completed download's full path contains the subfolder's full path. A file is listed
            // only on an exact full-path match. update_time is whole seconds from 1970 to the
            // local last-write time. ext drops the leading dot, so ".mp4" gives "mp4". thumb is
            // the file path when the extension is classified as an image.
            _ = Task.Run(() =>
            {
                var offlineList = new List<FileInfoModel>();
                try
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        DirectoryInfo directory = new(path);
                        if (directory.Exists)
                        {
                            foreach (var folder in directory.GetDirectories())
                            {
                                if (downloads.Any(x => new System.IO.FileInfo(x.PathFileInfo).FullName.Contains(folder.FullName)))
                                {
                                    offlineList.Add(new()
                                    {
                                        is_dir = 1,
                                        IsOffline = 1,
                                        path = folder.FullName,
                                        file_name = folder.Name,
                                        update_time = (int)(folder.LastWriteTime - new System.DateTime(1970, 1, 1)).TotalSeconds
                                    });
                                }
                            }
                            foreach (var file in directory.GetFiles())
                            {
                                if (downloads.Any(x => new System.IO.FileInfo(x.PathFileInfo).FullName.Equals(file.FullName)))
                                {
                                    offlineList.Add(new()
                                    {
                                        IsOffline = 1,
                                        ext = file.Extension.Length < 1 ? file.Extension : (file.Extension[1..]),
                                        thumb = file.Extension.Split('.').LastOrDefault() is { } v1 && FileHelper.ExtensionDistinguish(v1) == FileExtension.Image ? file.FullName : string.Empty,
                                        path = file.FullName,
                                        file_name = file.Name,
                                        file_size = file.Length,
                                        update_time = (int)(file.LastWriteTime - new System.DateTime(1970, 1, 1)).TotalSeconds
                                    });
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // A failed scan leaves Files untouched and only stops the loading indicator,
                    // and only if this is still the newest load.
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (generation == _pageLoadGeneration)
                            Loading.IsLoading = false;
                    });
                    return;
                }

                // Applied at Background priority. The result is dropped if a newer load started or
                // the shown folder object changed. If the view is hidden, the result is not
                // applied and a reload is flagged instead. Otherwise Files is replaced, and the
                // layout region is navigated to the view matching show_type, whose callback
                // captures the journal.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (generation != _pageLoadGeneration || FileInfo != fileInfo)
                        return;
                    if (!IsActive)
                    {
                        _reloadOnReturn = true;
                        return;
                    }
                    Files = new ObservableCollection<FileInfoModel>(offlineList);
                    var viewValue = FileInfo?.show_type switch
                    {
                        ShowTypeEnum.file => PrismManager.FileDetailsView,
                        ShowTypeEnum.dir => PrismManager.FileMediumView,
                        ShowTypeEnum.img_video => PrismManager.FileTilesView,
                        ShowTypeEnum.imdb_bind => PrismManager.FileWaterfallView,
                        _ => null
                    };
                    _regionManager.RequestNavigate(PrismManager.FileViewOfflineRegionName, viewValue, args =>
                    {
                        _journal = args.Context.NavigationService.Journal;
                        Loading.IsLoading = false;
                    }, new NavigationParameters
                    {
                        { "value", Files }
                    });
                }, System.Windows.Threading.DispatcherPriority.Background);
            });
        }
        #endregion


        // 处理消息
        private void OnMessageReceived(KeyDictionary message)
        {
            // Any message payload carrying a DownloadStatusChanged key triggers a refresh of the
            // current folder, and the value itself is ignored. If the view is hidden when the scan
            // finishes, the refresh result is deferred through _reloadOnReturn.
            var kd = message.Value;
            // 当有离线视图要求刷新时
            if (kd is not null && kd.ContainsKey("DownloadStatusChanged"))
            {
                FileActionCommand.Execute(Lang.Refresh);
            }
        }
    }
}
