/*
 * Drives the sidebar menu. It shows the signed-in user, their starred files and their device
 * count, and sends each menu command to a dialog, an external page or a region navigation. User
 * data arrives in one of two ways: a MessageSentEvent keyed to this view model, or the global user
 * when the view is navigated to. UserInfoUpdate applies it at once, then asks for plan and family
 * quota data and applies the same object again through ApplyMenuUserInfo, which moves the update
 * onto the UI thread. Sidebar selections pass through NavigateCatalogueAsync into NavigateContent.
 * NavigateContent defers RequestNavigate to the dispatcher and keeps at most one waiting request.
 * Idle-time warm-up reads the same in-flight flag, so it never overlaps a region change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using Prism.Mvvm;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Prism.Commands;
using Prism.Services.Dialogs;
using Application = System.Windows.Application;
using Prism.Events;
using ObroLio.Resources.Commands;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using System.Collections.ObjectModel;
using System.IO;
using Prism.Ioc;
using ObroLio.Resources.Extensions;
using Image = System.Drawing.Image;
using DataFormats = System.Windows.DataFormats;
using ObroLio.Resources.Models;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;

namespace ObroLio.Resources.UserControls.FirstLevel.ViewModels;

/// <summary>
/// Prism reuses this single instance for every navigation to the menu, because IsNavigationTarget
/// always returns true. Its state therefore lives across navigations: the starred list, the user
/// and the queued navigation.
/// </summary>
internal class FileInfoMenuViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// The constructor subscribes to messages, builds the four commands and posts the first sidebar
    /// warm-up step at ApplicationIdle priority. The warm-up then runs after startup work has
    /// drained.
    /// </summary>
    public FileInfoMenuViewModel(IContainerExtension container, IRegionManager regionManager,IEventAggregator eventAggregator, IDialogService dialog)
    {
        _dialog = dialog;
        // The static copy is overwritten by each new instance, so it holds the dialog service of
        // the last menu constructed.
        _dialog2 = dialog;
        _container = container;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        // The handler runs on whichever thread publishes, and that may not be the UI thread; this
        // is why ApplyMenuUserInfo marshals. Passing false keeps only a weak reference to this
        // subscriber. The filter drops messages meant for other view models.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false
            , msg => msg.Key.Equals(PrismManager.FileInfoMenuViewModel));

        // The parameter is matched against fixed key strings in order. A string that matches none
        // of them does nothing.
        StateSwitchCommand = new DelegateCommand<object>(p =>
        {
            if (p.Equals("UserInfoUpdate"))
            {
                // A refresh is requested only once some user info is already shown. The
                // continuation runs off the UI thread, and the fetched model is applied only if it
                // parses.
                if (UserInfo != null)
                    FbInterface.User_infoAsync().ContinueWith(t =>
                    {
                        var userInfo = IFHandle.Analyze<UserInfoModel>(t.Result, out _, "info");
                        if (userInfo != null)
                        {
                            // The helper receives the freshly fetched model and the current one
                            // before the fetched model replaces the current one.
                            TokenRefreshHelper.PreserveSessionFields(userInfo, UserInfo);
                            UserInfoUpdate(userInfo);
                        }
                    });
            }
            else if (p.Equals("MyAccount"))
            {
                _dialog.ShowDialog(PrismManager.SettingView, new DialogParameters { { "value", PrismManager.SettingAccountMyView } });
            }
            else if (p.Equals("ChannelFollowing"))
            {
                // If UserInfo is null, the interpolated id is empty. The Follower branch differs
                // from this one only in the query value.
                ControlCommands.ProcessStartCommand.Execute($"https://www.obrolio.com/channel/{UserInfo?.uid_org}?following=1");
            }
            else if (p.Equals("ChannelFollower"))
            {
                ControlCommands.ProcessStartCommand.Execute($"https://www.obrolio.com/channel/{UserInfo?.uid_org}?following=2");
            }
            else if (p.Equals("Space"))
            {
                _dialog.ShowDialog(PrismManager.SettingView, new DialogParameters { { "value", PrismManager.SettingSpaceHomeView } });
            }
            else if (p.Equals("MyPlan"))
            {
                _dialog.ShowDialog(PrismManager.SettingView, new DialogParameters { { "value", PrismManager.SettingSpaceMyPlanView } });
            }
            else if (p.Equals("Quit"))
            {
                // LogoutCurrentAccountAsync is called only after the user confirms, when the
                // dialog parameters are built. Logout is therefore already running when the
                // loading dialog opens, and that dialog waits on it with cancel disabled.
                SignOutConfirmHelper.ConfirmThen(_dialog, () =>
                   _dialog.ShowDialog(
                       PrismManager.LoadingView,
                       new DialogParameters
                       {
                           { "task", LogoutCurrentAccountAsync() },
                           { "cancelable", false }
                       }));
            }
            else if (p.Equals("My Channel"))
            {
                // This view opens with Show, which is modeless, unlike the other menu entries that
                // block with ShowDialog.
                _dialog.Show(PrismManager.ChannelArticleListView);
            }
            else if (p.Equals("Devices"))
            {
                _dialog.ShowDialog(PrismManager.DevicesView);
            }
            else if (p.Equals("Links"))
            {
                _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters { { "value", PrismManager.ShareFilesView } });
            }
            else if (p.Equals("Hidden Files"))
            {
                //用户是会员才去判断跳转到哪个页面
                if (UserInfo?.is_vip == 1)
                {
                    // For members, a four-character private_pwd means a password is already set.
                    // They then go to password entry if NeedPassword is set, or straight to the
                    // files otherwise; with no such password they go to the setup view.
                    // Non-members get a tooltip instead.
                    string strShow;
                    //情况1、填过隐藏文件密码就进入隐藏文件页面 2、填过密码应用记住就直接进入隐藏文件 3、没填过密码进入更改密码界面
                    if (UserInfo?.private_pwd?.Length == 4)
                    {
                        strShow = App.GlobalVariable.NeedPassword
                            ? PrismManager.HiddenPasswordEnterView
                            : PrismManager.HiddenFilesView;
                    }
                    else
                        strShow = PrismManager.HiddenPasswordSetView;
                    _dialog.ShowDialog(PrismManager.HiddenView, new DialogParameters { { "value", strShow } });
                }
                else
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                        { "Msg", new CodeMsgModel{ code = -1, msg = "Please upgrade to a member to use this feature." } } });
            }
            else if (p.Equals("FebCoins"))
            {
                ControlCommands.ProcessStartCommand.Execute("https://www.obrolio.com/pay/charge");
            }
            else if (p.Equals("Help"))
            {
                ControlCommands.ProcessStartCommand.Execute("https://www.obrolio.com/faq");
            }
            else if (p.Equals("About"))
            {
                _dialog.ShowDialog(PrismManager.AboutView);
            }
            else if (p.Equals("News Center"))
            {
                _regionManager.RequestNavigate(PrismManager.MainViewRegionName, PrismManager.NewsCenterView);
            }
            else if (p.Equals("Settings"))
            {
                _dialog.ShowDialog(PrismManager.SettingView, new DialogParameters { { "value", PrismManager.SettingHomeView } });
            }
        });
        // Three parameter shapes are accepted. SelectionChangedEventArgs comes from the sidebar
        // ListBox, and its first added item must be an int index. A bare int means the current
        // entry was clicked again. A string is a view name used as is.
        FileNavigateCommand = new DelegateCommand<object>(async p =>
        {
            if (p is SelectionChangedEventArgs item)
            {
                // 侧栏 ListBox 切换
                if (item.AddedItems.Count > 0 && item.AddedItems[0] is int index)
                    await NavigateCatalogueAsync(index, false);
            }
            else if (p is int idx)
            {
                // Passing true lets a click on the already selected entry return a sub-page to
                // that entry's root view.
                await NavigateCatalogueAsync(idx, true);
            }
            else if (p is string str)
            {
                // 传入 View 名时直接切换区域内容
                CancelPendingCatalogueNavigation();
                // This path navigates without the "already current" check, so naming the view on
                // screen still replaces it.
                NavigateContent(str, false);
            }
        });

        // The item is removed from the list first. The server cancel request is then fired without
        // awaiting it.
        CollectCancelCommand = new DelegateCommand<object>(p =>
        {
            if (p is FileInfoModel model)
            {
                FilesCollected.Remove(model);
                _ = FbInterface.File_collect_cancelAsync(new[] { model.fid });
            }
        });
        // These captured locals persist between calls of StarredFileOperateCommand and link its
        // cases. A press records the start point and the item. A move measures the distance from
        // that point. Both the click case and the drop case rely on the recorded item.
        var pre = new System.Windows.Point();
        FileInfoModel? ItemDrag = null;
        StarredFileOperateCommand = new DelegateCommand<object>(p =>
        {
            switch (p)
            {
                case FileInfoModel model:
                    // A click opens the file only if it is the same item recorded on mouse press.
                    // A model passed without a prior press on it is ignored.
                    if (model == ItemDrag)
                        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                        {
                            Journal = args.Context.NavigationService.Journal;
                        }, new NavigationParameters { { "Known", model } });
                    break;
                //点击
                case MouseButtonEventArgs mouse:
                    if (mouse.Source is FrameworkElement {DataContext: FileInfoModel file})
                    {
                        // Marking the press handled stops handlers further along the routed event
                        // from acting on it.
                        mouse.Handled = true;
                        pre = mouse.GetPosition(null);
                        ItemDrag = file;
                    }
                    break;
                //拖动开始
                case MouseEventArgs moveMouse:
                    if (moveMouse.OriginalSource is FrameworkElement dataSource && dataSource.DataContext is FileInfoModel &&
                        moveMouse.LeftButton == MouseButtonState.Pressed)
                    {
                        // Suppose the horizontal minimum is 4 and the press was at (100,50). A
                        // move to (105,50) gives a diff of -5, so the drag starts; a move to
                        // (104,50) does not.
                        var diff = pre - moveMouse.GetPosition(null);
                        if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                            Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                        {
                            // DoDragDrop does not return until the drop completes. Until then the
                            // drag shows the starred-folder image as its preview.
                            System.Runtime.InteropServices.ComTypes.IDataObject data = DataObjectUtilities.GetFileDataObject("");
                            DataObjectUtilities.AddPreviewImage(data, Image.FromStream(Application.GetResourceStream(
                                new Uri("pack://application:,,,/Resources/Images/Files/FolderStarred.png")).Stream));
                            DragDrop.DoDragDrop(dataSource, data, DragDropEffects.Move);
                        }
                    }
                    break;
                //拖动结束
                case DragEventArgs dragMouse:
                    // A file list's drag allows only Copy; reordering the starred list drags with Move.
                    if (dragMouse.Effects is DragDropEffects.Move or DragDropEffects.Copy)
                    {
                        //拖动到Mini如果检测到临时文件被拖动就释放窗口
                        if (dragMouse.Data.GetData(DataFormats.FileDrop) is string[] files &&
                            files.ToList().Count == 1 && files.First().Equals(Path.Combine(Path.GetTempPath(), "ObroLio", "febboxtemp.febboxdownload")))
                        {
                            // This matches only a single dropped file whose path equals the
                            // combined temp path exactly, compared case-sensitively. The match
                            // only sets a global flag.
                            App.GlobalVariable.IsDropCollect = true;
                        }
                        else if (ItemDrag != null)
                        {
                            if (dragMouse.OriginalSource is FrameworkElement e)
                            {
                                if (e.DataContext is FileInfoModel f && FilesCollected.Contains(ItemDrag))
                                {
                                    // The target's index is read before the dragged item is
                                    // removed, so the item lands before the target when moved up
                                    // and after it when moved down, and dropping onto itself
                                    // leaves it in place. A target outside the list puts it at the
                                    // front. The full new order of collect_ids is then sent to the
                                    // server.
                                    var to = FilesCollected.IndexOf(f);
                                    // Start with [A,B,C,D]. Dropping A on C gives to=2; removing A
                                    // leaves [B,C,D], and inserting at 2 gives [B,C,A,D]. Dropping
                                    // D on B gives to=1, and the result is [A,D,B,C].
                                    FilesCollected.Remove(ItemDrag);
                                    FilesCollected.Insert(Math.Max(to, 0), ItemDrag);
                                    // The server receives collect_id values, not fid, and the
                                    // request is not awaited.
                                    _ = FbInterface.File_collect_custom_sortAsync(FilesCollected.Select(file => file.collect_id).ToArray());
                                }
                            }
                        }
                    }
                    break;
            }
        });

        ((System.Windows.Threading.DispatcherObject?)Application.Current)?.Dispatcher.BeginInvoke(
            new Action(WarmNextSidebarView), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    #region 参数
    /// <summary>
    /// This is the selected sidebar index. NavigateCatalogueAsync compares clicked indices against
    /// it to tell a re-click from a new selection.
    /// </summary>
    private int _indexCatalogue;
    public int IndexCatalogue
    {
        get => _indexCatalogue;
        set => SetProperty(ref _indexCatalogue, value);
    }

    private UserInfoModel? _userInfo;
    public UserInfoModel? UserInfo
    {
        get => _userInfo;
        set => SetProperty(ref _userInfo, value);
    }

    private int _deviceCount;
    public int DeviceCount
    {
        get => _deviceCount;
        set => SetProperty(ref _deviceCount, value);
    }

    private bool _isDrag;
    public bool IsDrag
    {
        get => _isDrag;
        set => SetProperty(ref _isDrag, value);
    }

    private ObservableCollection<FileInfoModel>? _filesCollected;

    /// <summary>
    /// The getter creates an empty collection on first read, so bindings never see null. A whole
    /// new collection is assigned through the setter so the change is announced.
    /// </summary>
    public ObservableCollection<FileInfoModel> FilesCollected
    {
        get => _filesCollected ??= [];
        set => SetProperty(ref _filesCollected, value);
    }


    public static IDialogService? _dialog2;
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IContainerExtension _container;
    private readonly IEventAggregator _eventAggregator;

    private System.Threading.CancellationTokenSource? _catalogueNavCts;
    /// <summary>
    /// CancelPendingCatalogueNavigation increments this counter each time it runs.
    /// </summary>
    private int _catalogueNavGeneration;
    /// <summary>
    /// This flag is set from the moment a navigation is posted to the dispatcher until that posted
    /// callback finishes. While it is set, new requests go to the single queued slot and warm-up
    /// waits.
    /// </summary>
    private bool _contentNavInFlight;
    /// <summary>
    /// This single slot means that, of several requests made during one in-flight navigation, only
    /// the last is kept.
    /// </summary>
    private string? _queuedContentView;
    private bool _queuedSkipIfCurrent;
    #endregion


    #region Command
    public DelegateCommand<object> StateSwitchCommand { get; set; }
    public DelegateCommand<object> FileNavigateCommand { get; set; }
    public DelegateCommand<object> CollectCancelCommand { get; set; }
    public DelegateCommand<object> StarredFileOperateCommand { get; set; }
    #endregion

    #region 导航
    private IRegionNavigationJournal? _journal;

    /// <summary>
    /// The setter publishes on every assignment, even when the journal is unchanged. This keeps the
    /// main window's back and forward state tied to whichever region last navigated.
    /// </summary>
    public IRegionNavigationJournal? Journal
    {
        get => _journal;
        set
        {
            _journal = value;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary
            (
                PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "Journal", _journal } }
            ));
        }
    }

    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return true;
    }

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    /// <summary>侧栏 ListBox 序号对应的内容页面。</summary>
    private static string? ViewForCatalogueIndex(int index)
    {
        // Any other index maps to null, and NavigateCatalogueAsync then does nothing.
        return index switch
        {
            0 => PrismManager.FileInfoRecentView,
            1 => PrismManager.FileInfoContentView,
            2 => PrismManager.TheaterHomeView,
            3 => PrismManager.FileInfoSharedView,
            4 => PrismManager.FileInfoOfflineView,
            5 => PrismManager.FileInfoRecycleBinView,
            _ => null,
        };
    }

    /// <summary>
    /// This is null until the content region is registered or while its journal has no entry. The
    /// value is compared with plain view names, so it matches only navigations that used the bare
    /// name as the URI.
    /// </summary>
    private string? CurrentContentView =>
        _regionManager.Regions.ContainsRegionWithName(PrismManager.FileInfoContentViewRegionName)
            ? _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal
                ?.CurrentEntry?.Uri.OriginalString
            : null;

    /// <summary>
    /// The field is taken and cleared before Cancel is called, so a later call finds nothing left
    /// to cancel.
    /// </summary>
    private void CancelPendingCatalogueNavigation()
    {
        _catalogueNavGeneration++;
        var cts = _catalogueNavCts;
        _catalogueNavCts = null;
        cts?.Cancel();
    }

    /// <summary>
    /// No step in this method awaits anything. The real region change happens later, on the
    /// dispatcher, through NavigateContent.
    /// </summary>
    private async Task NavigateCatalogueAsync(int index, bool resetToRootIfSame)
    {
        var view = ViewForCatalogueIndex(index);
        if (view == null) return;

        // Take a Recycle Bin sub-page with parameters and IndexCatalogue 5. An int 5 matches the
        // index, finds parameters and navigates to the bin root. If the entry has no parameters,
        // the view is already at the root and nothing happens. If there is no journal entry, the
        // Count comparison is false and the method still navigates.
        if (resetToRootIfSame)
        {
            // 已知子页跳转会先切 IndexCatalogue 再传内部 View 名；此时序号已是目标，不得再当成「点侧栏」否则 RecycleBin 返回会被改到最近。
            if (index != IndexCatalogue) return;
            var journal = _regionManager.Regions.ContainsRegionWithName(PrismManager.FileInfoContentViewRegionName)
                ? _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal
                    ?.CurrentEntry
                : null;
            if (journal?.Parameters.Count == 0)
                return;

            CancelPendingCatalogueNavigation();
            NavigateContent(view, false);
            return;
        }

        CancelPendingCatalogueNavigation();
        // A selection change that lands on the view already shown is skipped, which avoids
        // replacing the region for nothing.
        NavigateContent(view, true);
    }

    // 同一帧内侧栏 ListBox_Tap 会收到多次 SelectionChanged；若每次都 RequestNavigate，Region 会被替换多次导致闪/白屏。
    private void NavigateContent(string strView, bool skipIfCurrent)
    {
        // The current view is checked here and again in the posted callback, because another
        // navigation may run in between.
        if (skipIfCurrent && string.Equals(CurrentContentView, strView, StringComparison.Ordinal))
            return;

        // Say three SelectionChanged events arrive in one frame. The first posts a navigation, the
        // second and third overwrite the queue, and only the third runs once the first finishes.
        if (_contentNavInFlight)
        {
            _queuedContentView = strView;
            _queuedSkipIfCurrent = skipIfCurrent;
            return;
        }

        // Without a running WPF Application, the request is dropped and nothing is queued.
        var dispatcher = ((System.Windows.Threading.DispatcherObject?)Application.Current)?.Dispatcher;
        if (dispatcher == null) return;

        _contentNavInFlight = true;
        _queuedContentView = null;
        // 与侧栏派发拉开一帧，避免点击路径上的 SelectionChanged 与 Region 替换叠在同一拍。
        dispatcher.InvokeAsync(() =>
        {
            try
            {
                if (skipIfCurrent && string.Equals(CurrentContentView, strView, StringComparison.Ordinal))
                    return;

                // The callback stores the region's journal, which also publishes it to the main
                // window.
                _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, strView, args =>
                {
                    Journal = args.Context.NavigationService.Journal;
                });
            }
            finally
            {
                _contentNavInFlight = false;
                // The flag is cleared before flushing, so the queued request runs instead of being
                // queued again.
                FlushQueuedContentNavigation();
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void FlushQueuedContentNavigation()
    {
        // The slot is cleared before re-entry, so a queued request that turns out to be skipped
        // does not stay queued.
        var view = _queuedContentView;
        if (view == null) return;

        _queuedContentView = null;
        NavigateContent(view, _queuedSkipIfCurrent);
    }
    #endregion

    /// <summary>主壳启动后在空闲时逐个预加载侧栏页面。</summary>
    private static readonly string[] SidebarWarmupViews =
    [
        PrismManager.FileInfoContentView,
        PrismManager.FileInfoSharedView,
        PrismManager.FileInfoRecycleBinView,
        PrismManager.FileInfoOfflineView,
        PrismManager.TheaterHomeView
    ];

    /// <summary>
    /// This index advances before each attempt. Every view is therefore tried once, even if warming
    /// it fails.
    /// </summary>
    private int _sidebarWarmupIndex;

    /// <summary>
    /// Each call warms at most one view and then posts itself again at idle priority. While the
    /// region is missing or a navigation is in flight, it only re-posts. After the five views, the
    /// final post hits the length check and the chain ends.
    /// </summary>
    private void WarmNextSidebarView()
    {
        var dispatcher = ((System.Windows.Threading.DispatcherObject?)Application.Current)?.Dispatcher;
        if (dispatcher == null) return;

        if (!_regionManager.Regions.ContainsRegionWithName(PrismManager.FileInfoContentViewRegionName))
        {
            dispatcher.BeginInvoke(new Action(WarmNextSidebarView), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            return;
        }

        if (_sidebarWarmupIndex >= SidebarWarmupViews.Length) return;

        // 内容区导航进行中时推迟预加载，避免与 Region 替换叠在同一拍。
        if (_contentNavInFlight)
        {
            dispatcher.BeginInvoke(new Action(WarmNextSidebarView), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            return;
        }

        var view = SidebarWarmupViews[_sidebarWarmupIndex++];
        TryWarmSidebarView(view);

        dispatcher.BeginInvoke(new Action(WarmNextSidebarView), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Views are resolved from the container under their navigation name and added under that name.
    /// A later RequestNavigate can then find them in the region instead of creating new ones. Any
    /// exception is swallowed, so warm-up never interrupts the shell.
    /// </summary>
    private void TryWarmSidebarView(string name)
    {
        try
        {
            var region = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName];
            if (region.GetView(name) != null) return;

            var view = _container.Resolve<object>(name);
            if (view is DependencyObject dep)
                ViewModelLocator.SetAutoWireViewModel(dep, true);

            // The active view is read before Add, so it can be restored if adding activates the
            // new view.
            var busy = region.ActiveViews.Cast<object?>().FirstOrDefault();
            region.Add(view, name);

            // Add 可能激活新视图；此时恢复原先的活动视图。
            if (busy != null && region.ActiveViews.Contains(view) && !ReferenceEquals(busy, view))
                region.Activate(busy);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Each navigation here reloads the starred list from the cached raw response stored by
    /// OnMessageReceived, so the list appears before any server call.
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        var collectDir = FileListDatabase.GetItem(Lang.FileStarred + "Dir");
        if (collectDir != null)
        {
            var files = IFHandle.Analyze<List<FileInfoModel>>(collectDir, out _, "file_list");
            if (files != null) FilesCollected = new ObservableCollection<FileInfoModel>(files);
        }

        // 尚未收到用户信息时，用全局已登录的用户信息补一次
        if (UserInfo == null)
        {
            var ui = App.GlobalVariable.UserInfo;
            if (ui != null && ui.uid_org > 0)
                UserInfoUpdate(ui);
        }
    }

    /// <summary>
    /// The dictionary keys are checked in order, and only the first key found acts. A message
    /// carrying both UserInfo and Collect applies only the user.
    /// </summary>
    private void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is Dictionary<string, object> dic)
        {
            if (dic.GetValueOrDefault("UserInfo") is UserInfoModel userInfo)
            {
                UserInfoUpdate(userInfo);
                // The list is parsed and filtered on a thread-pool continuation. The raw response
                // is cached only when it parses, and items with a nonzero error are dropped.
                FbInterface.File_collect_listAsync(1, 100, 1, "custom").ContinueWith(t =>
                {
                    var files = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out _, "file_list");
                    if (files != null)
                    {
                        FileListDatabase.SetItem(Lang.FileStarred + "Dir", t.Result);
                        FilesCollected = new ObservableCollection<FileInfoModel>(files.Where(x => x.error == 0));
                    }
                });
                // DeviceCount changes only when both device lists parse. It is then the sum of the
                // two counts, for example 2 + 1 = 3.
                Task.WhenAll(new[] { FbInterface.Device_listAsync(), FbInterface.Device_list_webAsync() }).ContinueWith(t =>
                {
                    var deviceLst = IFHandle.Analyze<DevicesLstModel>(t.Result[0], out _);
                    if (deviceLst != null)
                    {
                        var deviceWeb = IFHandle.Analyze<DevicesLstModel>(t.Result[1], out _);
                        if (deviceWeb != null)
                        {
                            DeviceCount = deviceLst.device_list.Count + deviceWeb.device_list.Count;
                        }
                    }
                });
            }
            else if (dic.GetValueOrDefault("IsDrag") is bool e)
            {
                IsDrag = e;
            }
            else if (dic.GetValueOrDefault("Collect") is FileInfoModel collect)
            {
                FilesCollected.Insert(0, collect);
            }
            else if (dic.GetValueOrDefault("CollectCancel") is FileInfoModel fileCancel)
            {
                // The file is matched by fid, not by reference, because the incoming model may be
                // a different instance.
                if (FilesCollected.FirstOrDefault(x => x.fid == fileCancel.fid) is { } item)
                    FilesCollected.Remove(item);
            }
            else if (dic.GetValueOrDefault("KeyDown") is FileInfoModel fileInfo)
            {
                // A key press opens the file the same way a click does, passing it as the Known
                // parameter.
                _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                {
                    Journal = args.Context.NavigationService.Journal;
                }, new NavigationParameters { { "Known", fileInfo } });
            }
        }
    }

    // UserInfo 属性的 setter 里不写业务；唯一的赋值点是 ApplyMenuUserInfo。
    private void UserInfoUpdate(UserInfoModel userInfo)
    {
        // Basic info is shown at once. The plan and family continuations then change this same
        // object and apply it again, and they finish in no fixed order.
        ApplyMenuUserInfo(userInfo);

        FbInterface.User_current_planAsync().ContinueWith(t =>
        {
            //请求未成功完成时不解析
            if (t.Status != TaskStatus.RanToCompletion)
                return;
            var plan = IFHandle.Analyze<UserPlanInfoModel>(t.Result, out _);
            if (plan != null)
            {
                // family is used as a number. Any value above zero loads the family member list,
                // and the value 2 switches to family quotas below.
                userInfo.family = plan.family;
                userInfo.package_name = plan.package_name;
                if (plan.family > 0)
                {
                    FbInterface.Family_user_listAsync().ContinueWith(t =>
                    {
                        if (t.Status != TaskStatus.RanToCompletion)
                            return;
                        var familyUser = IFHandle.Analyze<FamilyInfoModel>(t.Result, out _);
                        if (familyUser != null)
                        {
                            // quota_used is rebuilt from scratch over members with status 1 only.
                            // For example, status-1 members using 3 and 5 plus an invited member
                            // using 7 give 8.
                            userInfo.quota_used = 0;
                            foreach (var user in familyUser.user_list)
                            {
                                //status=1正常 2邀请中
                                if (user.status == 1)
                                    userInfo.quota_used += user.quota_used;
                            }
                            ApplyMenuUserInfo(userInfo);
                        }
                    });
                }

                // On a family plan with value 2, the expiry comes from the family plan and is_vip
                // is forced to 1. The quota is the master quota plus each master extra, for
                // example 100 + 20 + 30 = 150.
                if (plan.family == 2)
                {
                    userInfo.expire_time = plan.family_plan_expire;
                    userInfo.is_vip = 1;
                    if (plan.family_quota_list != null)
                        userInfo.quota = plan.family_quota_list.master_quota;
                    var extra = plan.family_quota_list?.master_extra_quota;
                    if (extra != null && extra.Count > 0)
                        foreach (var quota in extra)
                            userInfo.quota += quota.quota;
                }
                else
                {
                    // The expiry changes only if the plan's string parses as a long; otherwise the
                    // previous value stays. The quota is the plan quota plus each extra.
                    if (long.TryParse(plan.current_plan_expire, out var expireTime))
                        userInfo.expire_time = expireTime;
                    userInfo.quota = plan.quota;
                    if (plan.quota_extra_list?.Count > 0)
                        foreach (var quota in plan.quota_extra_list)
                            userInfo.quota += quota.quota;
                }

                ApplyMenuUserInfo(userInfo);
            }
        });
    }

    private void ApplyMenuUserInfo(UserInfoModel userInfo)
    {
        /* 同步全局用户信息，并在 UI 线程上更新 UserInfo；调用方不一定在 UI 线程。 */
        static void ApplyCore(UserInfoModel userInfo, FileInfoMenuViewModel vm)
        {
            // The global user and the sync ids are updated alongside the menu's own property.
            App.GlobalVariable.UserInfo = userInfo;
            App.GlobalVariable.SettingConstant.Sync_uid = userInfo.uid_v2;
            App.GlobalVariable.SettingConstant.Sync_uid_org = userInfo.uid_org.ToString();
            //同一实例时 SetProperty 不会触发通知
            if (vm._userInfo != userInfo)
                vm.UserInfo = userInfo;
            else
                vm.RaisePropertyChanged(nameof(UserInfo));
        }

        var disp = ((System.Windows.Threading.DispatcherObject?)System.Windows.Application.Current)?.Dispatcher;
        // With no application dispatcher, the update runs inline. Off the UI thread, Invoke blocks
        // the calling continuation until the UI thread has applied it.
        if (disp == null || disp.CheckAccess())
            ApplyCore(userInfo, this);
        else
            disp.Invoke(() => ApplyCore(userInfo, this));
    }

    /// <summary>侧栏「退出账号」提示确认后执行；设备登出与停止云端同步并行，完成后收尾登出。</summary>
    private async Task LogoutCurrentAccountAsync()
    {
        // The current user and the next account are captured before anything logs out, and both
        // are handed to the final step.
        var cur = App.GlobalVariable.UserInfo;
        var next = TokenRefreshHelper.PeekNextLoggedInAccount();
        var quitTask = QuitDeviceBestEffortAsync();
        var stopTask = AppPipe.TryStopCloudAsync(60000);
        // Both tasks must finish before the final step runs. ConfigureAwait(true) resumes on the
        // captured context, so that step runs on the UI thread when logout started there.
        await Task.WhenAll(quitTask, stopTask).ConfigureAwait(true);
        TokenRefreshHelper.CompleteLogoutAfterCloudStopped(cur, next);
    }

    /// <summary>
    /// This does nothing when there is no device udid, and it swallows any failure, so it never
    /// makes the logout fail.
    /// </summary>
    private static async Task QuitDeviceBestEffortAsync()
    {
        try
        {
            var uid = App.GlobalVariable.Device?.open_udid;
            if (!String.IsNullOrWhiteSpace(uid))
                await FbInterface.Device_quitAsync(uid).ConfigureAwait(false);
        }
        catch
        {
            // 登出接口失败（无网/过期 token）不妨碍后续本地善后
        }
    }
}
