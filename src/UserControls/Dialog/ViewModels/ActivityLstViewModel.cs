/*
 * Runs an activity list hosted in its own region. Each navigation to it reserves a new numbered
 * region name, publishes that name keyed to ActivityLstView, and navigates the region to the
 * share-activity view, keeping the returned journal. Setting IndexActivity to 1 loads the unread
 * count and the first page of user activities once, and ScrollChangedCommand appends later pages.
 * ActivityHandleCommand reacts to a clicked user notification or share activity by publishing
 * messages that close the activity popup, then opens a dialog or navigates to file details.
 * ActivityFileEnterCommand handles the file-opening cases and can hand an invite back to
 * ActivityHandleCommand.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels;

internal class ActivityLstViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    private IRegionNavigationJournal _journal;
    /// <summary>
    /// Tab index picked in the view; only the value 1 makes the "Activity" operation load anything.
    /// </summary>
    private int _indexActivity;
    private int _unreadCount;
    /// <summary>
    /// Reassigned on every OnNavigatedTo. ActivityHandleCommand also navigates this same region for
    /// share activities.
    /// </summary>
    private string RegionName { get; set; }
    private LoadingMoreModel _loading;
    private ObservableCollection<ActivityUserModel> _activityUserLst;
    
    public int IndexActivity
    {
        get => _indexActivity;
        set
        {
            // Every assignment runs the "Activity" operation, even when the value is unchanged.
            // That case exits unless the index is 1 and the list is still null, so picking the tab
            // again does not reload.
            SetProperty(ref _indexActivity, value);
            ActivityOperationCommand.Execute("Activity");
        }
    }

    public int UnreadCount
    {
        get => _unreadCount;
        set => SetProperty(ref _unreadCount, value);
    }
    public LoadingMoreModel Loading
    {
        // Created lazily, so the paging checks in ScrollChangedCommand never see a null model,
        // even before the first load.
        get => _loading ??= new LoadingMoreModel();
        set => SetProperty(ref _loading, value);
    }

    public ObservableCollection<ActivityUserModel> ActivityUserLst
    {
        get => _activityUserLst;
        set => SetProperty(ref _activityUserLst, value);
    }
    
    public DelegateCommand<object> ScrollChangedCommand { get; set; }
    public DelegateCommand<object> ActivityOperationCommand { get; set; }
    public DelegateCommand<object> ActivityHandleCommand { get; set; }
    public DelegateCommand<object> ActivityFileEnterCommand { get; set; }

    public IRegionNavigationJournal Journal
    {
        get => _journal;
        set
        {
            //前后地址一致无需重绘
            if (_journal == value)
            {
                // Assigning the same journal instance still raises PropertyChanged, so bindings on
                // Journal are re-read after GoBack changes the journal's state in place.
                RaisePropertyChanged();
                return;
            }
            
            SetProperty(ref _journal,value);
        }
    }
    
    /// <summary>
    /// 不缓存视图
    /// </summary>
    public bool KeepAlive => false;
    /// <summary>
    /// 视图激活触发
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => false;
    
    /// <summary>
    /// Publishes an "Unsubscribe" entry keyed to ActivityLstView when navigation leaves this view.
    /// </summary>
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        //盒子退出时移除队列信息
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ActivityLstView,new Dictionary<string, object>
        {
            {"Unsubscribe",null}
        }));
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // The global counter is incremented before use, so each navigation gets a new name (a
        // counter of 4 gives "Region5"). The name is published before the RequestNavigate below
        // targets it.
        RegionName = $"Region{++App.GlobalVariable.RegionCount}";
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ActivityLstView, new Dictionary<string, object>
        {
            {"RegionName", RegionName}
        }));
            
        _regionManager.RequestNavigate(RegionName, PrismManager.ActivityLstShareView, args =>
        {
            // The journal is only kept if the navigation result carries a navigation service;
            // otherwise Journal becomes null and "Return" does nothing.
            Journal = args.Context.NavigationService?.Journal;
        });

    }

    public ActivityLstViewModel(IDialogService dialog, IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        
        //行为操作
        ActivityOperationCommand = new DelegateCommand<object>(p =>
        {
            // The parameter is matched by its string form. A null parameter becomes "" and matches
            // no case.
            switch ($"{p}")
            {
                //活动点击
                case "Activity":
                    // Loads only on tab 1 and only while no list exists. If the first page came
                    // back null, the list stays null and the next selection tries again.
                    if(IndexActivity != 1 || ActivityUserLst is not null)
                        break;
                    
                    //当前未读数量
                    Interface.FbInterface.User_activity_unread_countAsync("all").ContinueWith(t =>
                    {
                        // Runs in a task continuation, so UnreadCount is set from whichever thread
                        // completes the request.
                        UnreadCount = IFHandle.Analyze<int>(t.Result, out _, "user_activity_count"); 
                    });
                    //活动列表
                    Loading = new LoadingMoreModel
                    {
                        IsLoading = true,
                    };
                    // Loading is replaced first, so IndexPage starts from a new model's default.
                    // The pre-increment means the request uses the incremented page, e.g. 0
                    // becomes page 1.
                    Interface.FbInterface.User_activity_listAsync(++Loading.IndexPage).ContinueWith(t =>
                    {
                        var list = IFHandle.Analyze<List<ActivityUserModel>>(t.Result, out _,"list");
                        if (list is not null)
                        {
                            ActivityUserLst = new ObservableCollection<ActivityUserModel>(list);
                            // A page shorter than Pagelimit marks the end: with a limit of 20, 13
                            // items set IsLastPage and exactly 20 leave paging open.
                            Loading.IsLastPage = list.Count != App.GlobalVariable.Pagelimit;
                        }
                        
                        // Cleared whether or not a list arrived, so a failed parse does not leave
                        // the loading state on.
                        Loading.IsLoading = false;
                    });
                    break;
                //消息点击
                case "user_activity":
                    // The unread count and local flags are cleared right away. ToList copies only
                    // the list, so setting is_read changes the shared item objects.
                    UnreadCount = 0;
                    ActivityUserLst?.ToList().FindAll(x => x.is_read == 0).ForEach(x => x.is_read = 1);
                    // The read-all request is not awaited and its result is not checked.
                    Interface.FbInterface.Activity_read_allAsync("user_activity");
                    break;
                case "Return":
                    // GoBack changes the journal in place; reassigning the same instance then goes
                    // through the Journal setter's equal-reference branch to raise
                    // PropertyChanged.
                    Journal?.GoBack();
                    Journal = Journal;
                    break;
            }
        });
        
        //滚动处理
        ScrollChangedCommand = new DelegateCommand<object>(p =>
        {
            // Paging requires a loaded first page, a Loading state that allows updates, and a
            // scroll position near the bottom (or content that does not fill the viewer).
            if (ActivityUserLst is null || !Loading.CanUpdateData || !UIHelper.IsScrollNearBottomOrHasSpace(p))
                return;
            
            Loading.IsLoadingMore = true;
            // The page index is advanced before the request, so consecutive scrolls ask for pages
            // 2, 3 and so on after the first load.
            Interface.FbInterface.User_activity_listAsync(++Loading.IndexPage).ContinueWith(t =>
            {
                var list = IFHandle.Analyze<List<ActivityUserModel>>(t.Result, out _,"list");
                // A null or empty page ends paging. A non-empty page shorter than the limit does
                // not set IsLastPage here.
                if (list?.Count > 0)
                {
                    // The bound collection is changed on the UI dispatcher. Invoke blocks this
                    // continuation until the items are added, so IsLoadingMore clears only
                    // afterwards.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ActivityUserLst.AddRange(list); 
                    });
                }
                else
                {
                    Loading.IsLastPage = true;
                }
                Loading.IsLoadingMore = false;
            });

        });
        
        //消息处理
        ActivityHandleCommand = new DelegateCommand<object>(p =>
        {
            // A user notification first publishes two messages: RequestClose with No keyed to
            // ActivityViewModel, and PopActivity false keyed to FileInfoHeaderView.
            if (p is ActivityUserModel m)
            {
                //标记已读
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ActivityViewModel,new Dictionary<string, object>()
                {
                    {"RequestClose",ButtonResult.No}
                }));
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView,new Dictionary<string, object>()
                {
                    {"PopActivity",false}
                }));
                // Marked read locally only; no request goes to the server here.
                m.is_read = 1;
                
                // "update" only closes the popup. "transcoding_complete" and
                // "offline_task_success" are forwarded to ActivityFileEnterCommand, which
                // republishes both close messages before navigating.
                switch (m.type)
                {
                    //邀请消息
                    case NotificationType.invite:
                        _dialog.ShowDialog(PrismManager.FilesReceiveView, new DialogParameters()
                        {
                            {
                                "value",m
                            }
                        });
                        break;
                    //系统通知
                    case NotificationType.update:
                        break;
                    //文件评论
                    case NotificationType.at:
                        _dialog.ShowDialog(PrismManager.CommentView, new DialogParameters()
                        {
                            {"Detail",m}
                        });
                        break;
                    case NotificationType.transcoding_complete:
                        ActivityFileEnterCommand?.Execute(m);
                        break;
                    case NotificationType.family_invite:
                        _dialog.ShowDialog(PrismManager.ActivityFamilyInviteView, new DialogParameters()
                        {
                            {"value",m}
                        });
                        break;
                    case NotificationType.offline_task_success:
                        ActivityFileEnterCommand?.Execute(m);
                        break;
                }
            }
            
            // The parameter cannot match both types, so at most one of the two blocks runs.
            if (p is ActivityShareModel a)
            {
                a.is_read = 1;
                //当日操作次数大于一次
                if (a.operator_today_total > 1)
                {
                    // With more than one operation on the same day, the popup stays open. This
                    // view's region navigates to the share list with the activity passed as
                    // "activity", and the command returns without closing anything.
                    _regionManager.RequestNavigate(RegionName, PrismManager.ActivityLstShareView, args =>
                    {
                        Journal = args.Context.NavigationService?.Journal;
                    },new NavigationParameters
                    {
                        {"activity",a}
                    });
                    return;
                }
                
                // From here on a single operation is handled like a notification: the popup is
                // closed first, then the type is switched on.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ActivityViewModel,new Dictionary<string, object>()
                {
                    {"RequestClose",ButtonResult.No}
                }));
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView,new Dictionary<string, object>()
                {
                    {"PopActivity",false}
                }));
                // Comments open the comment dialog. Add, link_invite, invite, rename, transfer,
                // move and at open file details by fid, delete opens it by share_fid, and any
                // other type only closes the popup.
                switch (a.type)
                {
                    //评论
                    case ActivityType.file_comment:
                        _dialog.ShowDialog(PrismManager.CommentView, new DialogParameters()
                        {
                            {"Detail",a}
                        });
                        break;
                    //添加
                    case ActivityType.add:
                    //转存到邀请链接
                    case ActivityType.link_invite:
                    //成员邀请
                    case ActivityType.invite:
                    //重命名
                    case ActivityType.rename:
                    //转让
                    case ActivityType.transfer:
                    //移动
                    case ActivityType.move:
                    //at消息
                    case ActivityType.at:
                        //跳转文件详情页面
                        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                        {
                            // Once the file-info region has navigated, its journal is sent to
                            // FebMainWindowViewModel.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,new Dictionary<string, object>
                            {
                                {"Journal",args.Context.NavigationService.Journal}
                            }));
                        },new NavigationParameters
                        {
                            {"Unknown",new FileInfoModel
                            {
                                fid = a.fid
                            } }
                        });
                        break;
                    //删除
                    case ActivityType.delete:
                        //跳转文件详情页面
                        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                        {
                            // Same navigation as the cases above, but the FileInfoModel is built
                            // from share_fid instead of fid.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,new Dictionary<string, object>
                            {
                                {"Journal",args.Context.NavigationService.Journal}
                            }));
                        },new NavigationParameters
                        {
                            {"Unknown",new FileInfoModel
                            {
                                fid = a.share_fid
                            } }
                        });
                        break;
                }
            }
        });
        
        //消息处理
        ActivityFileEnterCommand = new DelegateCommand<object>(p =>
        {
            // Publishes the same two close messages and sets is_read before choosing where to go.
            if (p is ActivityUserModel a)
            {
                //标记已读
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ActivityViewModel,new Dictionary<string, object>()
                {
                    {"RequestClose",ButtonResult.No}
                }));
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView,new Dictionary<string, object>()
                {
                    {"PopActivity",false}
                }));
                a.is_read = 1;
                switch (a.type)
                {
                    //邀请消息
                    case NotificationType.invite:
                        // The loading dialog receives the still-running "is received" request as
                        // its "task" parameter. Its close callback reads the response text from
                        // the "request" result parameter.
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
                        {
                            {
                                "task",FbInterface.User_file_is_receivedAsync(a.data.fid)
                            }
                        }, args =>
                        {
                            // When is_received parses to 1, the file opens in the file-info
                            // region. Any other value, including a failed parse, passes the
                            // notification back to ActivityHandleCommand, whose invite case shows
                            // the receive dialog.
                            if (IFHandle.Analyze<int>(args.Parameters.GetValue<string>("request"), out _, "is_received") == 1)
                            {
                                _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, arg =>
                                {
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,new Dictionary<string, object>
                                    {
                                        {"Journal",arg.Context.NavigationService.Journal}
                                    }));
                                },new NavigationParameters
                                {
                                    {"Unknown",new FileInfoModel
                                    {
                                        fid = a.data.fid
                                    } }
                                });
                            }
                            else
                            {
                                ActivityHandleCommand?.Execute(a);
                            }
                        });
                        break;
                        //跳转文件详情页面
                    case NotificationType.transcoding_complete:
                    case NotificationType.at:
                    case NotificationType.offline_task_success:
                        // These three types go straight to file details using the fid from the
                        // notification's data.
                        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,new Dictionary<string, object>
                            {
                                {"Journal",args.Context.NavigationService.Journal}
                            }));
                        },new NavigationParameters
                        {
                            {"Unknown",new FileInfoModel
                            {
                                fid = a.data.fid
                            } }
                        });
                        break;
                }
            }
        });
    }
}
