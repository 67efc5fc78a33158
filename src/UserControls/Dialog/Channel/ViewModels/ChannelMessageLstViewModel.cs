/*
 * Shows the private-message conversation list inside a navigation region and loads more
 * conversations as the list scrolls. It also opens a message dialog per user, or brings an
 * existing one to the front. OnNavigatedTo resets Loading, fetches the first page and replaces
 * ChannelMessageLst. The scroll command fetches later pages and appends them. Both paths share
 * Loading.IndexPage, incrementing it before each request, and both mark the last page when fewer
 * than Pagelimit items arrive. KeepAlive keeps this instance in the region.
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
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace ObroLio.Resources.UserControls.Dialog.Channel.ViewModels
{
    /// <summary>
    /// 频道-私信列表
    /// </summary>
    class ChannelMessageLstViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Read-all, delete and send-off requests are started without being awaited, so local
        /// changes stay even if a request fails.
        /// </summary>
        public ChannelMessageLstViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            //菜单命令
            ChannelMessageOperationCommand = new DelegateCommand<object>(
                (p) =>
                {
                    //一键已读
                    if (p.Equals("ReadAll"))
                    {
                        // Unread counts are cleared locally before the request is sent, so badges
                        // drop at once.
                        ChannelMessageLst?.ToList().ForEach(item => item.unread_total = 0);
                        FbInterface.Channel_message_all_readAsync();
                    }
                    //对话
                    else if (p is ChannelDialogueModel model)
                    {
                        // A window is reused only if its title matches the username and its view
                        // model has the same Uid, so two users with the same name never share a
                        // window.
                        foreach (Window window in Application.Current.Windows)
                        {
                            if (window is DialogWindow win && (win.Title.Equals(model.username)) && win.DataContext is ChannelMessageViewModel viewModel && viewModel.Uid == model.other_uid)
                            {
                                win.Activate();
                                return;
                            }
                        }
                        // Show is non-modal, so several conversations can be open side by side.
                        _dialog.Show(
                            PrismManager.ChannelMessageView,
                            new DialogParameters
                            {
                                { "value", model.other_uid },
                                { "username", model.username }
                            }, null);
                    }

                });
            //删除对话
            this.ChannelMessageRemoveCommand = new DelegateCommand<object>(
                (p) =>
                {
                    // The conversation leaves the list before the delete request is sent.
                    if (p is ChannelDialogueModel model)
                    {
                        //删除该对话
                        ChannelMessageLst?.Remove(model);
                        FbInterface.Channel_message_conversation_deleteAsync(model.other_uid);
                    }
                });
            //私信列表滚动检测
            this.ChannelMessageScrollChangedCommand = new DelegateCommand<object>(
                async (p) =>
                {

                    //下滑到底部或者底部有空余空间，预加载内容
                    if (Loading.CanUpdateData && UIHelper.IsScrollToBottomOrHasSpace(p))
                    {
                        // Marks loading before the awaited request. The flag is cleared afterwards
                        // whatever the parse result.
                        Loading.IsLoadingMore = true;//开始加载
                        // IndexPage advances before the request: if the first page was page 1, the
                        // next scroll asks for page 2.
                        int page = ++Loading.IndexPage;
                        var data = await FbInterface.Channel_message_conversation_listAsync(page);
                        var lst = IFHandle.Analyze<List<ChannelDialogueModel>>(data, out _, "conversation_list");
                        if (lst != null)
                        {
                            if (lst.Count > 0)
                            {
                                // Appends on the UI thread, because the collection is bound to the
                                // view.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ChannelMessageLst.AddRange(lst);
                                });
                            }
                            // For example, with Pagelimit 20, a reply of 7 items sets IsLastPage.
                            // A full reply of exactly 20 leaves it unset, so one more scroll may
                            // fetch an empty page.
                            if (lst.Count < App.GlobalVariable.Pagelimit)
                            {
                                Loading.IsLastPage = true;//表明已经到最后一页
                            }
                        }
                        // Runs even when parsing returns null, so scrolling can retry.
                        Loading.IsLoadingMore = false;//设置加载状态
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
            // Created on first read, so bindings and commands never see null.
            get => _loading is null ? _loading = new() : _loading;
            set => SetProperty(ref _loading, value);
        }

        private ObservableCollection<ChannelDialogueModel> _channelMessageLst = null;
        /// <summary>
        /// 私信列表
        /// </summary>
        public ObservableCollection<ChannelDialogueModel> ChannelMessageLst
        {
            // Replaced on each navigation and appended to while scrolling.
            get => _channelMessageLst;
            set => SetProperty(ref _channelMessageLst, value);
        }
        #endregion

        #region Command

        /// <summary>
        /// 私信菜单命令
        /// </summary>
        public DelegateCommand<object> ChannelMessageOperationCommand { get; set; }
        /// <summary>
        /// 删除该私信对话命令
        /// </summary>
        public DelegateCommand<object> ChannelMessageRemoveCommand { get; set; }
        /// <summary>
        /// 私信列表滚动条命令
        /// </summary>
        public DelegateCommand<object> ChannelMessageScrollChangedCommand { get; set; }
        #endregion

        #region Region

        /// <summary>
        /// 创建区域的实例将决定区域是否应该保留，或者是否为每个导航请求重新创建。
        /// </summary>
        public bool KeepAlive
        {
            // True keeps this instance and its list when navigating away.
            get { return true; }
        }

        /// <summary>
        /// 确定当前这个实例能否处理导航请求
        /// </summary>
        /// <param name="navigationContext"></param>
        /// <returns></returns>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Every navigation request reuses this instance instead of creating a new one.
            return true;
        }

        /// <summary>
        /// 导航离开时发生
        /// </summary>
        /// <param name="navigationContext"></param>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        { }

        /// <summary>
        /// 导航进入时发生
        /// </summary>
        /// <param name="navigationContext"></param>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A new Loading resets the page counter and last-page state, so each navigation starts
            // again from the first page.
            Loading = new LoadingMoreModel { IsLoading = true };
            int page = ++Loading.IndexPage;
            // The continuation replaces the whole collection rather than appending to it.
            FbInterface.Channel_message_conversation_listAsync(page).ContinueWith(t =>
            {
                var lst = IFHandle.Analyze<List<ChannelDialogueModel>>(t.Result, out _, "conversation_list");
                if (lst != null)
                {
                    ChannelMessageLst = new ObservableCollection<ChannelDialogueModel>(lst);
                    if (lst.Count < App.GlobalVariable.Pagelimit)
                    {
                        Loading.IsLastPage = true;//表明已经到最后一页
                    }
                    // If parsing returns null, IsLoading stays true.
                    Loading.IsLoading = false;
                }
            });
        }

        #endregion
    }
}
