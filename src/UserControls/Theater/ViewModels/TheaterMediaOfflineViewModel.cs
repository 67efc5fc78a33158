/*
 * Shows the downloaded (offline) theater media as a list and lets the user select and delete
 * entries. Items is rebuilt from TheaterOfflineService.GetAllOfflineMedias on each navigation to
 * the page. It is also rebuilt on each message-bus message whose dictionary contains the
 * "DownloadStatusChanged" key, and each media is wrapped in a TheaterOfflineDisplayModel. An edit
 * mode gates selection: while editing, item clicks toggle selection and the select-all and delete
 * commands can run; otherwise a click goes to TheaterDownloadHelper.HandleOfflineMediaTap.
 * SelectedCount, ShowEmpty and similar properties are computed rather than stored, so each method
 * that changes Items or selection raises their notifications itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

/// <summary>
/// 影劇離線媒體頁 ViewModel
/// </summary>
internal sealed class TheaterMediaOfflineViewModel : BindableBase, INavigationAware
{
    private readonly IDialogService _dialog;
    private readonly IContainerExtension _container;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// Backs IsEditing; write it only through the property setter so the dependent labels and
    /// command states are notified.
    /// </summary>
    private bool _isEditing;

    /// <summary>
    /// 已下載媒體列表
    /// </summary>
    public ObservableCollection<TheaterOfflineDisplayModel> Items { get; } = new();

    public TheaterMediaOfflineViewModel(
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
        RefreshCommand = new DelegateCommand(ReloadItems);
        ToggleEditCommand = new DelegateCommand(ToggleEditMode);
        // These CanExecute predicates read IsEditing, Items and selection, but are only re-queried
        // when RaiseCanExecuteChanged is called, which the IsEditing setter, ReloadItems and the
        // selection methods do.
        SelectAllCommand = new DelegateCommand(ToggleSelectAll, () => IsEditing && Items.Count > 0);
        DeleteCommand = new DelegateCommand(DeleteSelected, () => IsEditing && SelectedCount > 0);
        ItemClickCommand = new DelegateCommand<TheaterOfflineDisplayModel>(HandleItemClick);

        // 訂閱下載狀態改變事件，用於觸發 UI 刷新
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(
            OnDownloadStatusChanged,
            ThreadOption.UIThread,
            false,
            msg => msg.Value.ContainsKey("DownloadStatusChanged"));
    }

    /// <summary>
    /// 返回按鈕命令
    /// </summary>
    public DelegateCommand BackCommand { get; }

    /// <summary>
    /// 刷新命令
    /// </summary>
    public DelegateCommand RefreshCommand { get; }

    /// <summary>
    /// 進入 / 完成編輯模式命令
    /// </summary>
    public DelegateCommand ToggleEditCommand { get; }

    /// <summary>
    /// 全選 / 取消選取全部命令
    /// </summary>
    public DelegateCommand SelectAllCommand { get; }

    /// <summary>
    /// 刪除已選取項目命令
    /// </summary>
    public DelegateCommand DeleteCommand { get; }

    /// <summary>
    /// 媒體項目點擊命令
    /// </summary>
    public DelegateCommand<TheaterOfflineDisplayModel> ItemClickCommand { get; }

    /// <summary>
    /// 抬頭標題
    /// </summary>
    public string Title => Lang.TheaterOffline;

    /// <summary>
    /// 全選按鈕文字
    /// </summary>
    public string SelectAllText => IsAllSelected ? Lang.TheaterDeselectAll : Lang.TheaterSelectAll;

    /// <summary>
    /// 編輯 / 完成 按鈕文字
    /// </summary>
    public string EditButtonText => IsEditing ? Lang.Done : Lang.TheaterMovieListEdit;

    /// <summary>
    /// 刪除按鈕文字
    /// </summary>
    public string DeleteText => SelectedCount > 0
        ? string.Format(Lang.TheaterDeleteWithCount, SelectedCount)
        : Lang.Delete;

    /// <summary>
    /// 是否處於編輯模式
    /// </summary>
    public bool IsEditing
    {
        get => _isEditing;
        private set
        {
            // SetProperty returns true only when the value actually changes, so assigning the
            // current value raises nothing below.
            if (SetProperty(ref _isEditing, value))
            {
                // These properties are derived from IsEditing and have no change notification of
                // their own, so bindings would go stale without these calls.
                RaisePropertyChanged(nameof(ShowBottomEditBar));
                RaisePropertyChanged(nameof(SelectAllText));
                RaisePropertyChanged(nameof(EditButtonText));
                SelectAllCommand.RaiseCanExecuteChanged();
                DeleteCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// 是否顯示底部編輯工具列（與編輯模式同步）
    /// </summary>
    public bool ShowBottomEditBar => IsEditing;

    /// <summary>
    /// 是否有離線媒體可顯示
    /// </summary>
    public bool ShowContent => Items.Count > 0;

    /// <summary>
    /// 是否顯示空狀態
    /// </summary>
    public bool ShowEmpty => Items.Count == 0;

    /// <summary>
    /// 是否顯示右上角編輯按鈕（僅在有離線媒體時顯示）
    /// </summary>
    public bool ShowEditButton => Items.Count > 0;

    /// <summary>
    /// 已選取項目數量
    /// </summary>
    public int SelectedCount => Items.Count(item => item.IsSelected);

    /// <summary>
    /// 是否已全選
    /// </summary>
    public bool IsAllSelected => Items.Count > 0 && SelectedCount == Items.Count;

    /// <summary>
    /// 進入頁面時重新載入離線清單
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Reloads on every arrival; IsEditing is not touched here, so returning to the page while
        // in edit mode stays in edit mode over freshly created display models.
        ReloadItems();
    }

    /// <summary>
    /// 允許重複導航以刷新明細
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    /// <summary>
    /// 離開頁面時無需清理
    /// </summary>
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    #region 私有方法

    /// <summary>
    /// 從 TheaterOfflineService 重新拉取所有離線媒體
    /// </summary>
    private void ReloadItems()
    {
        // Discards the old display models, so any selection made before the reload is lost.
        Items.Clear();

        foreach (TheaterOfflineMediaModel media in TheaterOfflineService.GetAllOfflineMedias())
        {
            Items.Add(new TheaterOfflineDisplayModel
            {
                Media = media
            });
        }

        // ObservableCollection events do not refresh these count-based computed properties, so
        // they are raised explicitly after the list is rebuilt.
        RaisePropertyChanged(nameof(ShowContent));
        RaisePropertyChanged(nameof(ShowEmpty));
        RaisePropertyChanged(nameof(ShowEditButton));
        SelectAllCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
        // Adds a second, deferred ShowContent notification on top of the immediate one above.
        ScheduleLayoutRefresh();
    }

    /// <summary>
    /// 要求 UI thread 在 Loaded 優先級重新評估 ShowContent binding
    /// </summary>
    private void ScheduleLayoutRefresh()
    {
        // Application.Current is null when no WPF Application object exists; the deferred refresh
        // is then skipped.
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        // BeginInvoke queues the call instead of running it now, and Loaded priority is below
        // Render, so the notification runs after pending rendering work.
        dispatcher.BeginInvoke(new Action(() => RaisePropertyChanged(nameof(ShowContent))),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// 返回上一頁
    /// </summary>
    private void GoBack()
    {
        // Uses the region's own history when it has any, and otherwise navigates to the theater
        // home view, so the back button always leaves this page.
        if (_regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal.CanGoBack)
        {
            _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal.GoBack();
        }
        else
        {
            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.TheaterHomeView);
        }
    }

    /// <summary>
    /// 切換編輯模式
    /// </summary>
    private void ToggleEditMode()
    {
        // Goes through the setter so the edit bar, button texts and command states update.
        IsEditing = !IsEditing;

        // Leaving edit mode clears every selection, so entering it again always starts with
        // nothing selected.
        if (!IsEditing)
        {
            foreach (TheaterOfflineDisplayModel item in Items)
            {
                item.IsSelected = false;
            }
        }

        // DeleteText depends on SelectedCount, which may have just dropped to zero.
        RaisePropertyChanged(nameof(DeleteText));
    }

    /// <summary>
    /// 全選 / 取消選取全部
    /// </summary>
    private void ToggleSelectAll()
    {
        // Deselects only when everything is already selected; a partial selection selects all.
        // Example: 3 items with 1 selected gives IsAllSelected false, so all 3 become selected.
        bool newSelected = !IsAllSelected;

        foreach (TheaterOfflineDisplayModel item in Items)
        {
            item.IsSelected = newSelected;
        }

        RaisePropertyChanged(nameof(SelectedCount));
        RaisePropertyChanged(nameof(IsAllSelected));
        RaisePropertyChanged(nameof(SelectAllText));
        RaisePropertyChanged(nameof(DeleteText));
        DeleteCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// 刪除所有已選取的項目
    /// </summary>
    private void DeleteSelected()
    {
        // ToList takes a snapshot because Items is modified inside the loop, and enumerating the
        // live Where query while removing would throw.
        List<TheaterOfflineDisplayModel> toDelete = Items.Where(x => x.IsSelected).ToList();

        foreach (TheaterOfflineDisplayModel item in toDelete)
        {
            // 刪除媒體及其相關影片
            TheaterOfflineService.DeleteRelatedVideos(item.Media);

            // If the service call throws, the exception leaves the loop: items already processed
            // stay removed and edit mode is not exited.
            Items.Remove(item);
        }

        // Leaves edit mode through the setter, which refreshes the select-all and delete command
        // states.
        IsEditing = false;

        RaisePropertyChanged(nameof(ShowContent));
        RaisePropertyChanged(nameof(ShowEmpty));
        RaisePropertyChanged(nameof(ShowEditButton));
        ScheduleLayoutRefresh();
    }

    /// <summary>
    /// 處理項目點擊事件
    /// </summary>
    private void HandleItemClick(TheaterOfflineDisplayModel? item)
    {
        // A null command parameter is ignored.
        if (item is null)
        {
            return;
        }

        // 編輯模式下切換選取
        if (IsEditing)
        {
            // In edit mode a click only flips this item's selection and refreshes the
            // selection-derived values; it never opens the media.
            item.IsSelected = !item.IsSelected;

            RaisePropertyChanged(nameof(SelectedCount));
            RaisePropertyChanged(nameof(IsAllSelected));
            RaisePropertyChanged(nameof(DeleteText));
            DeleteCommand.RaiseCanExecuteChanged();
            return;
        }

        // Outside edit mode the offline record is converted to a MediaModel and handed to the
        // helper together with this page's dialog, region and event services.
        TheaterDownloadHelper.HandleOfflineMediaTap(
            item.Media.ToMediaModel(),
            _dialog,
            _regionManager,
            _eventAggregator);
    }

    /// <summary>
    /// 下載狀態改變時刷新視圖（透過訊息總線觸發）
    /// </summary>
    private void OnDownloadStatusChanged(ObroLio.Resources.Helper.KeyDictionary message)
    {
        // The message content is not read; the subscription filter has already limited calls to
        // messages carrying the download-status key.
        ReloadItems();
    }

    #endregion
}
