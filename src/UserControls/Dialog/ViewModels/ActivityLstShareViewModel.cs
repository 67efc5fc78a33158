/*
 * Backs a list of activity entries that loads a first page when navigated to and more pages each
 * time the bound scroll view reaches the bottom. With an "activity" navigation parameter it lists
 * that activity's shares through Share_activity_listAsync. Otherwise it lists the activities of
 * FileInfo.fid_original through Share_activity_list_v2Async, and the first response also supplies
 * ids that are sent back with later pages. Responses are parsed on continuation threads, and new
 * items reach ActivityShareLst through the application dispatcher. Opening an entry asks the
 * surrounding activity view model to close and, for the listed activity types, navigates the file
 * info content region to that entry's file.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    internal class ActivityLstShareViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        public ActivityLstShareViewModel(
            IEventAggregator eventAggregator,
            IRegionManager regionManager,
            IDialogService dialog)
        {
            _dialog = dialog;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            // Runs on every scroll change, but a page is requested only while Loading allows
            // updates and the view sits at the bottom.
            ScrollChangedCommand = new DelegateCommand<Object>(t =>
            {
                if (Loading.CanUpdateData)
                {
                    if (UIHelper.IsScrollToBottom(t))
                    {
                        // Set before the request and cleared at the end of the continuation,
                        // whether or not the page held items.
                        Loading.IsLoadingMore = true;
                        // Activity is set only when navigation passed an "activity" parameter, so
                        // this picks the same source that filled the first page.
                        if (Activity != null)
                        {
                            // IndexPage is pre-incremented before the call, so each bottom hit
                            // advances it by one even if the request then fails.
                            Task<string> tk = FbInterface.Share_activity_listAsync(Activity, ++this.Loading.IndexPage, this.Loading.Pagelimit);
                            // ContinueWith runs this on a pool thread, which is why the bound
                            // collection is changed through the dispatcher below.
                            tk.ContinueWith(t =>
                            {
                                // A failed request comes back as a string, so t.Result does not
                                // throw here.
                                List<ActivityShareModel> activityShareModelLst = IFHandle.Analyze<List<ActivityShareModel>>(t.Result, out CodeMsgModel model, "list");
                                // A null parse result and an empty page both end paging by setting
                                // IsLastPage.
                                if (activityShareModelLst?.Count > 0)
                                {
                                    // Invoke blocks this continuation until the items are added,
                                    // so IsLoadingMore is cleared only after the list has grown.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        ActivityShareLst.AddRange(activityShareModelLst);
                                    });
                                }
                                else
                                {
                                    Loading.IsLastPage = true;
                                }
                                Loading.IsLoadingMore = false;
                            });
                        }
                        else
                        {
                            // File activity mode sends back the ids taken from the first
                            // response's ignore_ids field; the 0 matches the argument used for the
                            // first page.
                            Task<string> tk = FbInterface.Share_activity_list_v2Async(FileInfo.fid_original, 0, ++this.Loading.IndexPage, this.Loading.Pagelimit, Ignore_ids);
                            tk.ContinueWith(t =>
                            {
                                List<ActivityShareModel> activityShareModelLst = IFHandle.Analyze<List<ActivityShareModel>>(t.Result, out CodeMsgModel model, "list");
                                if (activityShareModelLst?.Count > 0)
                                {
                                    Application.Current.Dispatcher.Invoke(()=> 
                                    {
                                        ActivityShareLst.AddRange(activityShareModelLst);
                                    });
                                }
                                else
                                {
                                    Loading.IsLastPage = true;
                                }
                                Loading.IsLoadingMore = false;
                            });
                        }
                    }
                }
            });
            //订阅双击打开列表文件
            ActivityFileEnterCommand = new DelegateCommand<Object>(p =>
            {
                // Both messages are published before the type check, so an entry of an unhandled
                // type still sends RequestClose with ButtonResult.No and resets PopActivity.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ActivityViewModel, new Dictionary<string, object>()
                {
                    {"RequestClose",ButtonResult.No }
                }));
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView, new Dictionary<string, object>()
                {
                    { "PopActivity",false }
                }));
                if (p is ActivityShareModel activity)
                {
                    switch (activity.type)
                    {
                        case ActivityType.add:
                        case ActivityType.link_invite:
                        case ActivityType.invite:
                        case ActivityType.rename:
                        case ActivityType.transfer:
                        case ActivityType.move:
                        case ActivityType.file_comment:
                        case ActivityType.at:
                            // These types open the file named by the entry's fid; the callback
                            // forwards the region's navigation journal to the main window view
                            // model.
                            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>()
                                {
                                    { "Journal",args.Context.NavigationService.Journal}
                                }));
                            }, new NavigationParameters { { "Unknown", new FileInfoModel() { fid = activity.fid } } });
                            break;
                        case ActivityType.delete:
                            // A delete entry opens share_fid instead of fid.
                            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>()
                                {
                                    { "Journal", args.Context.NavigationService.Journal }
                                }));
                            }, new NavigationParameters { { "Unknown", new FileInfoModel() { fid = activity.share_fid } } });
                            break;
                        // Other types get nothing beyond the two messages above.
                        default:
                            break;
                    }
                }
            });
        }

        #region 绑定属性
        private LoadingMoreModel _loading;
        /// <summary>
        /// Created on first read, so the commands and navigation can use it before assignment;
        /// OnNavigatedTo replaces it with a fresh instance when a load starts.
        /// </summary>
        public LoadingMoreModel Loading
        {
            get { return _loading ?? (_loading = new LoadingMoreModel()); }
            set { SetProperty(ref _loading, value); }
        }
        private FileInfoModel _fileInfo;
        public FileInfoModel FileInfo
        {
            get { return _fileInfo ?? (_fileInfo = new FileInfoModel()); }
            set { SetProperty(ref _fileInfo, value); }
        }

        private List<int> _ignore_ids;
        /// <summary>
        /// Empty until the first file activity response fills it, then sent with every later page
        /// in file mode.
        /// </summary>
        public List<int> Ignore_ids
        {
            get { return _ignore_ids ?? (_ignore_ids = new List<int>()); }
            set { SetProperty(ref _ignore_ids, value); }
        }

		private ActivityShareModel _activity;
		/// <summary>
		/// Null unless navigation passed an "activity" parameter; being non-null selects the share
		/// list source when scrolling.
		/// </summary>
		public ActivityShareModel Activity
		{
			get { return _activity; }
			set { SetProperty(ref _activity, value); }
		}

        private ObservableCollection<ActivityShareModel> _activityShareLst;
        /// <summary>
        /// Null until OnNavigatedTo sets it; in share mode it is assigned at once, and that is what
        /// keeps the file activity block below from running.
        /// </summary>
        public ObservableCollection<ActivityShareModel> ActivityShareLst
        {
            get { return _activityShareLst; }
            set { SetProperty(ref _activityShareLst, value); }
        }

        #endregion

        #region 绑定命令
        //滑动滚轮加载数据
        public DelegateCommand<Object> ScrollChangedCommand { get; set; }
        //双击打开文件
        public DelegateCommand<Object> ActivityFileEnterCommand { get; set; }
        #endregion

        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// KeepAlive false lets the region remove the view on navigation away, and
        /// IsNavigationTarget false makes Prism build a new instance for each navigation, so no
        /// state carries over.
        /// </summary>
        public bool KeepAlive => false;
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
           
        }
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters.GetValue<Object>("activity") is ActivityShareModel activityShad)
            {
                //分享记录
				this.Activity = activityShad;
				ActivityShareLst = new ObservableCollection<ActivityShareModel>();
                Loading = new LoadingMoreModel() { IsLoading = true };
				// If the response does not parse, the empty collection stays and IsLoading is left
				// true.
				Task<string> tkShare = FbInterface.Share_activity_listAsync(this.Activity, ++this.Loading.IndexPage, this.Loading.Pagelimit);
                tkShare.ContinueWith(t =>
                {
                    var activityShareModelLst = IFHandle.Analyze<List<ActivityShareModel>>(t.Result, out CodeMsgModel model, "list");
                    if (activityShareModelLst is not null)
                    {
						// The list is replaced with a new collection from the pool thread, and the
						// setter raises the change notification for the binding.
						ActivityShareLst = new ObservableCollection<ActivityShareModel>(activityShareModelLst);
						Loading.IsLoading = false;
					}
				});
            }else if (navigationContext.Parameters.GetValue<Object>("fileInfo") is FileInfoModel fileInfo)
            {
                //文件详情
                this.FileInfo = fileInfo;
                // Sends the file name as the title of the surrounding activity view.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ActivityViewModel, new Dictionary<string, object>()
                {
                    { "Title",FileInfo.file_name},
                }));
            }
            // True whenever no "activity" parameter was given; with neither parameter, FileInfo is
            // the empty model made by its getter.
            if(ActivityShareLst is null)
            {
				//文件动态
                Loading = new LoadingMoreModel() { IsLoading = true };
                // Requests page 1 directly and leaves Loading.IndexPage unchanged.
                Task tkFileInfo = FbInterface.Share_activity_list_v2Async(FileInfo.fid_original, 0, 1, Loading.Pagelimit).ContinueWith(t =>
                {
                    var activityShareModelLst = IFHandle.Analyze<List<ActivityShareModel>>(t.Result, out CodeMsgModel model, "list");
                    if (activityShareModelLst is not null)
                    {
                        ActivityShareLst = new ObservableCollection<ActivityShareModel>(activityShareModelLst);
						Loading.IsLoading = false;
					}
                    // The same response string is parsed a second time, this time for its
                    // ignore_ids field.
                    var ignore_ids = IFHandle.Analyze<List<int>>(t.Result, out CodeMsgModel model2, "ignore_ids");
                    if (ignore_ids is not null)
                    {
                        Ignore_ids = ignore_ids;
                    }
                });
            }
        }

    }
}
