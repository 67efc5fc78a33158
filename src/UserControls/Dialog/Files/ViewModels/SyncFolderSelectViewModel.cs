/*
 * Lets the user choose several folders to sync while browsing the remote folder tree, up to 20
 * folders counting those already synced. Rows are SyncFolderSelectableItem wrappers built from
 * each fetched page. A single click toggles a row once the system double-click time has passed,
 * while a double-click opens the folder instead. Selections live in a SyncFolderSelectionSession
 * that travels with every folder navigation, so choices made in one folder survive moving to
 * another. Confirming sends the pending selections to the hosting dialog as its result. The folder
 * list is loaded and paged through the host's navigation messages, the same way for every folder.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObroLio.Resources.UserControls.Dialog.Files.ViewModels
{
    /// <summary>
    /// 订阅目录名称
    /// </summary>
    internal class SyncFolderSelectViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// 用或存储当前获取的文件信息项
        /// </summary>
        private FileInfoModel _fileInfo = new FileInfoModel();

        /// <summary>
        /// 目录列表
        /// </summary>
        private ObservableCollection<SyncFolderSelectableItem> _files;

        /// <summary>
        /// 加载更多的属性模型
        /// </summary>
        private LoadingMoreModel _loading;

        /// <summary>
        /// 面包屑目录
        /// </summary>
        private List<FileInfoModel> _catalog;

        /// <summary>
        /// 对话框
        /// </summary>
        private readonly IDialogService _dialog;

        /// <summary>
        /// 消息事件
        /// </summary>
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// 当前多选订阅目录选择会话
        /// </summary>
        private SyncFolderSelectionSession _session = new SyncFolderSelectionSession();

        /// <summary>
        /// 单击延迟定时器，等待双击确认
        /// </summary>
        private readonly DispatcherTimer _singleClickTimer = new DispatcherTimer();

        /// <summary>
        /// 等待延迟确认的单击目录
        /// </summary>
        private SyncFolderSelectableItem? _pendingClickItem;

        public SyncFolderSelectViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            // The delay equals the system double-click time, so a second click can still arrive
            // and cancel the pending toggle.
            _singleClickTimer.Interval = System.TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime);
            _singleClickTimer.Tick += (_, _) =>
            {
                _singleClickTimer.Stop();
                SyncFolderSelectableItem? item = _pendingClickItem;
                if (item != null)
                {
                    // The pending item is cleared before toggling, so one click is applied only
                    // once.
                    _pendingClickItem = null;
                    ToggleFolderCommand.Execute(item);
                }
            };

            // 确认多选
            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                // Confirming needs at least one new selection. A snapshot of the pending list is
                // sent as "value", so later changes to the session do not alter it.
                if (p.Equals("Select") && Session.PendingFolders.Count > 0)
                {
                    var pending = Session.PendingFolders.ToList();

                    _eventAggregator.GetEvent<MessageSentEvent>()
                        .Publish(new KeyDictionary(PrismManager.FilesViewModel, new Dictionary<string, object>
                        {
                            { "RequestClose", ButtonResult.Yes },
                            { "value", pending }
                        }));
                }
            });

            // 切换目录是否选中
            ToggleFolderCommand = new DelegateCommand<object>(p =>
            {
                if (p is not SyncFolderSelectableItem item) return;

                if (item.IsExisting)
                {
                    ShowMessage(Lang.SyncFoldersAlreadySelected);
                    // Re-raising IsChecked makes a checkbox the user just clicked show the
                    // computed state again, which stays checked for existing folders.
                    item.RefreshChecked();
                    return;
                }

                if (!item.IsSelectable)
                {
                    ShowMessage(Lang.SyncFoldersSelectionHint);
                    return;
                }

                // A second toggle on a folder chosen in this session simply deselects it.
                if (Session.IsPending(item.File))
                {
                    // 只取消当前会话里的新选择，已有订阅目录保持已选状态
                    Session.Remove(item.File);
                    item.IsSelected = false;
                    UpdateSelectionState();
                    return;
                }

                // The limit counts existing and new selections together, e.g. 18 existing and 2
                // pending leave no room for another.
                if (Session.ExistingFolders.Count + Session.PendingFolders.Count >= 20)
                {
                    ShowMessage(string.Format(Lang.SyncFoldersMaxFormat, 20));
                    return;
                }

                // The item's breadcrumb ends with the item itself, so dropping the last entry
                // leaves its ancestors, e.g. [Root, A, B] for B gives [Root, A]. Choosing B is
                // refused when A or Root is already selected.
                List<FileInfoModel> parentCatalog = item.Catalog.Take(System.Math.Max(0, item.Catalog.Count - 1)).ToList();
                if (Session.HasSelectedAncestor(parentCatalog))
                {
                    ShowMessage(Lang.SyncFoldersRemoveParentFirst);
                    return;
                }

                Session.Add(item.File, item.Catalog);
                // Adding can drop pending descendants of the new folder, so every visible row is
                // synced with the session, not just this one.
                RefreshVisibleSelection();
                UpdateSelectionState();
            });

            // 面包屑目录
            CatalogNavigateCommand = new DelegateCommand<object>(p =>
            {
                if (p is FileInfoModel fileInfo && fileInfo != FileInfo)
                {
                    //获取该面包屑目录之前的目录列表
                    IEnumerable<FileInfoModel>? before = Catalog?.Where(x => Catalog?.IndexOf(x) <= Catalog?.IndexOf(fileInfo));

                    //为了保证面包屑目录列表不撒谎，序列后反序列化使其独立
                    List<FileInfoModel>? clone = JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(before));
                    if (clone != null) Navigate(fileInfo, clone);
                }
            });

            // 文件进入
            FileEnterCommand = new DelegateCommand<object>(p =>
            {
                // Clicks that start inside a CheckBox are ignored here, so they neither open the
                // folder nor start the delayed toggle.
                if (p is MouseButtonEventArgs e && !IsFromCheckBox(e.OriginalSource as DependencyObject))
                {
                    if (e.Source is not FrameworkElement element || element.DataContext is not SyncFolderSelectableItem item) return;

                    if (e.ClickCount >= 2)
                    {
                        // 双击进入，取消尚未触发的单击多选
                        _singleClickTimer.Stop();
                        _pendingClickItem = null;
                        OpenFolder(item);
                        // Marking the event handled stops further handling of the double-click
                        // once the folder has been opened.
                        e.Handled = true;
                        return;
                    }

                    // 延迟处理单击，给双击进入留窗口
                    _singleClickTimer.Stop();
                    _pendingClickItem = item;
                    _singleClickTimer.Start();
                }
            });

            // 滚动到底部
            LstScrollChangedCommand = new DelegateCommand<object>(p =>
            {
                if (FileInfo != null && Loading.CanUpdateData && UIHelper.IsScrollToBottom(p))
                {
                    Loading.IsLoadingMore = true;

                    // Pages hold 20 items, and IndexPage is raised before the request, as in the
                    // first load.
                    FbInterface.File_listAsync(FileInfo.fid_original, FileInfo.fid_share, FileInfo.uid_original, ++Loading.IndexPage, 20, "update_desc", 1)
                    .ContinueWith(t =>
                    {
                        List<FileInfoModel>? fileInfos = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out CodeMsgModel temp, "file_list");
                        // A page counts as non-empty even when it holds only files.
                        // CreateSelectableItems then adds no rows, but paging continues.
                        if (fileInfos?.Count > 0)
                        {
                            List<SyncFolderSelectableItem> items = CreateSelectableItems(fileInfos);
                            // The rows are built on the continuation's thread, and only the append
                            // to the bound collection is sent to the dispatcher.
                            Application.Current.Dispatcher.Invoke(() => Files.AddRange(items));
                        }
                        else Loading.IsLastPage = true;

                        Loading.IsLoadingMore = false;
                    });
                }
            });
        }

        /// <summary>
        /// 用或存储当前获取的文件信息项
        /// </summary>
        public FileInfoModel FileInfo
        {
            get => _fileInfo;
            set => SetProperty(ref _fileInfo, value);
        }

        /// <summary>
        /// 目录列表
        /// </summary>
        public ObservableCollection<SyncFolderSelectableItem> Files
        {
            get => _files ?? (_files = new ObservableCollection<SyncFolderSelectableItem>());
            set => SetProperty(ref _files, value);
        }

        /// <summary>
        /// 加载更多的属性模型
        /// </summary>
        public LoadingMoreModel Loading
        {
            get => _loading ?? (_loading = new LoadingMoreModel());
            set => SetProperty(ref _loading, value);
        }

        /// <summary>
        /// 面包屑目录
        /// </summary>
        public List<FileInfoModel> Catalog
        {
            get => _catalog;
            set => SetProperty(ref _catalog, value);
        }

        /// <summary>
        /// 多选订阅目录选择会话
        /// </summary>
        public SyncFolderSelectionSession Session
        {
            get => _session;
            set => SetProperty(ref _session, value);
        }

        /// <summary>
        /// 当前会话中的选择提示
        /// </summary>
        public string SelectionCountText => Session.PendingFolders.Count == 0
            ? Lang.SyncFoldersSelectPrompt
            : string.Format(Lang.SyncFoldersAddCountFormat, Session.PendingFolders.Count);

        /// <summary>
        /// 是否可以确认多选
        /// </summary>
        public bool CanConfirm => Session.PendingFolders.Count > 0;

        /// <summary>
        /// 状态转换
        /// </summary>
        public DelegateCommand<object> StateSwitchCommand { get; }

        /// <summary>
        /// 切换目录选中状态
        /// </summary>
        public DelegateCommand<object> ToggleFolderCommand { get; }

        /// <summary>
        /// 文件进入
        /// </summary>
        public DelegateCommand<object> FileEnterCommand { get; }

        /// <summary>
        /// 目录导航
        /// </summary>
        public DelegateCommand<object> CatalogNavigateCommand { get; }

        /// <summary>
        /// 列表滚动触底使用事件
        /// </summary>
        public DelegateCommand<object> LstScrollChangedCommand { get; }

        /// <summary>
        /// 判断是否为导航目标
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        /// <summary>
        /// 当前视图模型即将被遗迹前触发的方法
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Stopping the timer keeps a click made just before leaving from toggling a row of the
            // folder left behind.
            _singleClickTimer.Stop();
            _pendingClickItem = null;
        }

        /// <summary>
        /// 当前视图模型被初始化前触发的方法
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            //传递标题
            if (navigationContext.Parameters.GetValue<object>("Title") is string title)
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new Dictionary<string, object>
                {
                    { "Title", title },
                }));

            // A session handed along from another folder takes precedence. Otherwise a list of
            // existing folders starts a new session, and with neither parameter the current
            // session stays.
            if (navigationContext.Parameters.GetValue<object>(nameof(Session)) is SyncFolderSelectionSession session)
            {
                Session = session;
            }
            else if (navigationContext.Parameters.GetValue<object>(nameof(Session.ExistingFolders)) is List<SyncFolderModel> existingFolders)
            {
                Session = new SyncFolderSelectionSession { ExistingFolders = existingFolders };
            }

            if (navigationContext.Parameters.GetValue<object>(nameof(FileInfo)) is FileInfoModel fileInfo)
            {
                FileInfo = fileInfo;
                // Unlike the folder parameter, the breadcrumb is assigned even when absent, which
                // leaves Catalog null; each row then gets a breadcrumb holding only itself.
                Catalog = navigationContext.Parameters.GetValue<object>(nameof(Catalog)) as List<FileInfoModel>;
                // fid_subscribe is the fid_org of the first breadcrumb entry with a non-zero
                // fid_org, or 0 when there is none.
                FileInfo.fid_subscribe = Catalog?.FirstOrDefault(x => x.fid_org != 0)?.fid_org ?? 0;
            }
            else
            {
                // Without a folder parameter, browsing starts at a root entry named after the
                // application, which is also the whole breadcrumb.
                FileInfo = new FileInfoModel { file_name = Lang.AppName, is_dir = 1 };
                Catalog = new List<FileInfoModel> { FileInfo };
            }

            Loading = new LoadingMoreModel { IsLoading = true };
            FbInterface.File_listAsync(FileInfo.fid_original, FileInfo.fid_share, FileInfo.uid_original, ++Loading.IndexPage, 20, "update_desc", 1)
            .ContinueWith(t =>
            {
                // Only a successful parse replaces the rows; a failed one keeps the previous list.
                if (IFHandle.Analyze<List<FileInfoModel>>(t.Result, out var _, "file_list") is List<FileInfoModel> fileInfos)
                    Files = new ObservableCollection<SyncFolderSelectableItem>(CreateSelectableItems(fileInfos));

                Loading.IsLoading = false;
            });

            // Runs right away, before the list arrives, so the prompt and confirm state match the
            // session taken over above.
            UpdateSelectionState();
        }

        /// <summary>
        /// 把文件列表中的订阅目录转换成可多选的列表项
        /// </summary>
        private List<SyncFolderSelectableItem> CreateSelectableItems(IEnumerable<FileInfoModel> folders)
        {
            return folders
                .Where(x => x.is_dir == 1)
                .Select(folder =>
                {
                    bool isSubscribedRoot = SyncFolderSelectionSession.IsSubscribedRoot(folder);
                    // A folder is selectable when it is not shared and is either not a share
                    // subscription or the root of a subscribed share, so shared folders are never
                    // selectable.
                    bool isSelectable = (!folder.IsShareSubscribe || isSubscribedRoot) && folder.is_shared == 0;
                    // Each row gets its own breadcrumb, made of the current one plus the folder
                    // itself, which ToggleFolderCommand later trims to find the ancestors.
                    List<FileInfoModel> catalog = new List<FileInfoModel>(Catalog ?? new List<FileInfoModel>()) { folder };

                    return new SyncFolderSelectableItem
                    {
                        File = folder,
                        Catalog = catalog,
                        IsExisting = Session.IsExisting(folder),
                        IsSelectable = isSelectable,
                        IsSelected = Session.IsPending(folder)
                    };
                })
                .ToList();
        }

        /// <summary>
        /// 文件目录切换进入
        /// </summary>
        private void Navigate(FileInfoModel file, List<FileInfoModel> catalog)
        {
            _eventAggregator.GetEvent<MessageSentEvent>()
                .Publish(new KeyDictionary(PrismManager.FilesViewModel, new Dictionary<string, object>
                {
                    { "FilesNavigation", "SyncFolderSelectView" },
                    { nameof(FileInfo), file },
                    { nameof(Catalog), catalog },
                    { nameof(Session), Session }
                }));
        }

        /// <summary>
        /// 打开目录；订阅根目录禁止打开
        /// </summary>
        private void OpenFolder(SyncFolderSelectableItem item)
        {
            // Rows that cannot be selected, including existing ones, cannot be opened either.
            if (!item.CanSelect) return;

            // A subscribed root is toggled instead of opened.
            if (SyncFolderSelectionSession.IsSubscribedRoot(item.File))
            {
                ToggleFolderCommand.Execute(item);
                return;
            }

            if (item.File.is_dir != 1) return;

            // The breadcrumb copy comes from the JSON round trip, with the opened folder appended
            // as the last entry.
            List<FileInfoModel>? clone = JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(Catalog));
            if (clone != null)
            {
                clone.Add(item.File);
                Navigate(item.File, clone);
            }
        }

        private void RefreshVisibleSelection()
        {
            foreach (SyncFolderSelectableItem item in Files)
            {
                // IsSelected raises IsChecked only when its value changes, so RefreshChecked
                // covers rows whose value stayed the same.
                item.IsSelected = Session.IsPending(item.File);
                item.RefreshChecked();
            }
        }

        private void UpdateSelectionState()
        {
            // Both properties are computed from the session and raise no notifications of their
            // own, so callers run this after each session change.
            RaisePropertyChanged(nameof(SelectionCountText));
            RaisePropertyChanged(nameof(CanConfirm));
        }

        private void ShowMessage(string message)
        {
            // The text is wrapped with code 0 in the same message model that the tooltip dialog
            // receives for request errors.
            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
            {
                { "Msg", new CodeMsgModel { code = 0, msg = message } }
            }, null);
        }

        private static bool IsFromCheckBox(DependencyObject? source)
        {
            // Walks up the visual tree from the clicked element toward the root, returning true at
            // the first CheckBox it finds.
            while (source != null)
            {
                if (source is CheckBox) return true;
                source = VisualTreeHelper.GetParent(source);
            }

            return false;
        }
    }
}
