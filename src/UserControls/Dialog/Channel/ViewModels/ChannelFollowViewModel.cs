/*
 * Backs a dialog with two lists of channel users: those the current user follows and those who
 * follow them. Each user can be followed, unfollowed, or have follow notices switched. On opening
 * it waits half a second, then hands two list requests to a loading dialog and fills both
 * collections from the returned strings. Follow and notice changes update the bound model at once
 * and pass the matching request to the loading dialog with no result callback, so the request's
 * outcome never changes the model afterwards. The view gets this view model in a published message
 * when it loads, and it gets an unsubscribe message when the dialog closes.
 */
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ObroLio.Resources.UserControls.Dialog.Channel.ViewModels
{
    /// <summary>
    /// 频道-关注
    /// </summary>
    class ChannelFollowViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Used only to show the loading dialog that runs each request.
        /// </summary>
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        #region Identification

        /// <summary>
        /// 窗体标题
        /// </summary>
        public string Title { set; get; } = "Follow";

        /// <summary>
        /// 关闭发生事件
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        #endregion

        /// <summary>
        /// All four commands take an untyped parameter and ignore any value they don't recognise.
        /// </summary>
        public ChannelFollowViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            //状态切换
            this.StateSwitchCommand = new DelegateCommand<object>(
                (p) =>
                {
                    // Publishes under the ChannelFollowView key with this view model as
                    // DataContext and a null Owner, so the receiver can attach itself to this
                    // instance.
                    if (p.Equals("Loaded"))
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                            new KeyDictionary(PrismManager.ChannelFollowView,
                                new Dictionary<string, object>
                                {
                                    { "DataContext", this },
                                    { "Owner",  null},
                                }));
                    }
                    else if (p.Equals("Close"))
                    {
                        // Closes with ButtonResult.No and no parameters, so the caller gets
                        // nothing back.
                        RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                    }
                    return;
                });
            //内容详情
            this.ArticleDetailCommand = new DelegateCommand<object>(
                (p) =>
                {
                    // Builds a web address from the article id and runs it through
                    // ProcessStartCommand; other parameter types do nothing.
                    if (p is ArticleModel model)
                    {
                        ControlCommands.ProcessStartCommand.Execute($"https://www.channelhub.example/channel/article/{model.id}");
                    }
                });
            //关注
            this.ArticleFollowCommand = new DelegateCommand<object>(
                (p) =>
                {
                    if (p is ChannelUserModel model)
                    {
                        // The followed flag is treated as 0 or 1. Following turns notices on,
                        // raises the count by one and marks the user followed before the request
                        // is shown, so the row updates immediately.
                        if (model.followed == 0)
                        {
                            model.follow_notice = 1;
                            model.follow_count++;
                            model.followed = 1;
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                            {
                                { "task", FbInterface.Channel_followAsync(model.uid) }
                            }, null);
                        }
                        else
                        {
                            // Unfollowing clears only the flag: follow_count and follow_notice
                            // keep their values.
                            model.followed = 0;
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                            {
                                { "task",  FbInterface.Channel_follow_deleteAsync(model.uid) }
                            }, null);
                            //如果在关注界面
                            if (this.FollowingLst.Contains(model))
                            {
                                // The user is removed only from FollowingLst. The same user stays
                                // in FollowerLst if they appear there too.
                                this.FollowingLst.Remove(model);
                            }
                        }
                    }
                });
            //关注通知
            this.ArticleFollowNoticeCommand = new DelegateCommand<object>(
                (p) =>
                {
                    if (p is ChannelUserModel model)
                    {
                        // Toggles between 0 and 1, and any nonzero value becomes 0. The new value
                        // is read when the request is built, so the request carries the toggled
                        // state.
                        model.follow_notice = model.follow_notice == 0 ? 1 : 0;
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                            {
                                { "task",  FbInterface.Channel_follow_notice_updateAsync(model.uid,model.follow_notice) }
                            }, null);
                    }
                });
        }

        #region ViewModel

        private LoadingMoreModel _loading = null;
        /// <summary>
        /// 加载状态
        /// </summary>
        public LoadingMoreModel Loading
        {
            // Created on first read, so bindings never see null. Setting it raises change
            // notification.
            get => _loading is null ? _loading = new() : _loading;
            set => SetProperty(ref _loading, value);
        }

        private ObservableCollection<ChannelUserModel> _followerLst = null;
        /// <summary>
        /// 关注我的人集合
        /// </summary>
        public ObservableCollection<ChannelUserModel> FollowerLst
        {
            // Stays null until OnDialogOpened parses a list successfully.
            get => _followerLst;
            set => SetProperty(ref _followerLst, value);
        }

        private ObservableCollection<ChannelUserModel> _followingLst = null;
        /// <summary>
        /// 我关注的人集合
        /// </summary>
        public ObservableCollection<ChannelUserModel> FollowingLst
        {
            // Filled from the first request result. Unfollowing removes entries from it.
            get => _followingLst;
            set => SetProperty(ref _followingLst, value);
        }
        #endregion

        #region Command
        /// <summary>
        /// 状态切换命令
        /// </summary>
        public DelegateCommand<object> StateSwitchCommand { get; set; }

        /// <summary>
        /// 用户内容详情
        /// </summary>
        public DelegateCommand<object> ArticleDetailCommand { get; set; }

        /// <summary>
        /// 用户关注命令
        /// </summary>
        public DelegateCommand<object> ArticleFollowCommand { get; set; }

        /// <summary>
        /// 关注通知命令
        /// </summary>
        public DelegateCommand<object> ArticleFollowNoticeCommand { get; set; }
        #endregion

        #region Method
        /// <summary>
        /// Closing is never refused.
        /// </summary>
        public bool CanCloseDialog() => true;


        public void OnDialogClosed()
        {
            // Uses the same key as the Loaded message, but with an Unsubscribe entry, so the
            // receiver can drop this view model.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.ChannelFollowView,
                                new Dictionary<string, object>
                                {
                                    { "DataContext", this },
                                    { "Unsubscribe", null},
                                }));
        }

        /// <summary>
        /// Declared async void, so the dialog service does not wait for the delay or the loading
        /// dialog.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            await Task.Delay(500);
            // Results come back in task order, so the request whose first argument is 0 fills
            // FollowingLst and the one with 1 fills FollowerLst.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
            {
                { "task",  new Task<string>[] { FbInterface.Channel_follow_user_listAsync(0, 1, 10, ""), FbInterface.Channel_follow_user_listAsync(1, 1, 10, "") } }
            }, args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    // Reads the "requests" array. Index 0 matches the first task and index 1
                    // matches the second.
                    string[] value = args.Parameters.GetValue<string[]>("requests");
                    var data1 = IFHandle.Analyze<List<ChannelUserModel>>(value[0], out _, "user_list");
                    // A null parse leaves the existing collection as it was, which is null on the
                    // first open.
                    if (data1 != null)
                    {
                        FollowingLst = new ObservableCollection<ChannelUserModel>(data1);
                    }
                    var data2 = IFHandle.Analyze<List<ChannelUserModel>>(value[1], out _, "user_list");
                    if (data2 != null)
                    {
                        FollowerLst = new ObservableCollection<ChannelUserModel>(data2);
                    }
                }
            });
        }
        #endregion
    }
}
