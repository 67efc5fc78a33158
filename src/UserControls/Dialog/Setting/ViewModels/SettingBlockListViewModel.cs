/*
 * Shows the users blocked from commenting as a paged list and lets the user unblock them.
 * OnNavigatedTo fetches the first page and creates UserLst, and scrolling fetches later pages and
 * appends them. Both paths share LoadingMoreModel for the page index, page size and loading flags.
 * Unblocking sends a delete request through the loading dialog and removes the row only when the
 * response reports code 1.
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
using System.Windows;
using System.Windows.Threading;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{
    internal class SettingBlockListViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private LoadingMoreModel _loading;
        private ObservableCollection<UserInfoModel> _userLst;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public SettingBlockListViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            UnBlockUserCommand = new DelegateCommand<object>((p) =>
            {
                // UserLst stays null until the first page parses, so unblocking before then does
                // nothing.
                if (UserLst is not null)
                {
                    if (p is UserInfoModel userInfo)
                    {
                        // The request starts as the parameters are built. The loading dialog waits
                        // on it and, on a Yes result, hands back the raw response as "request".
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                        {
                            { "task", FbInterface.File_comment_blockAsync(userInfo.uid, "delete") }
                        }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out var msgModel, "");
                                // Analyze always sets msgModel: a response that cannot be parsed
                                // gives code -1.
                                if (msgModel.code == 1)
                                {
                                    UserLst.Remove(userInfo);
                                }
                                // Any non-empty message, on success or failure, is shown in a
                                // tooltip.
                                if (!string.IsNullOrWhiteSpace(msgModel?.msg))
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                {
                                    { "Msg", msgModel }
                                }, null);
                                }
                            }
                        });
                    }
                }

            });

            LstScrollChangedCommand = new DelegateCommand<object>((p) =>
            {
                // Further pages are fetched only when Loading.CanUpdateData allows it and the list
                // is scrolled to the bottom or still has free space.
                if (Loading.CanUpdateData)
                {
                    if (UIHelper.IsScrollToBottomOrHasSpace(p))
                    {
                        Loading.IsLoadingMore = true;
                        // ++IndexPage advances the shared page counter before the call, so each
                        // request asks for the page after the last one requested, including the
                        // one made by OnNavigatedTo.
                        FbInterface.File_comment_block_user_listAsync(++Loading.IndexPage, Loading.Pagelimit).ContinueWith(t =>
                        {
                            // The continuation is not tied to the UI thread, so adding to the
                            // bound collection goes through the dispatcher.
                            var lst = IFHandle.Analyze<List<UserInfoModel>>(t.Result, out _, "user_list");
                            if (lst?.Count > 0)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    UserLst.AddRange(lst);
                                });
                            }
                            // A short page ends paging. With Pagelimit 20, a page of 12 users sets
                            // IsLastPage, and a null result does too, since null != 20.
                            if (lst?.Count != Loading.Pagelimit)
                            {
                                Loading.IsLastPage = true;
                            }
                            Loading.IsLoadingMore = false;
                        });
                    }
                }
            });
        }

        public LoadingMoreModel Loading
        {
            // Created on first read so the commands and OnNavigatedTo share one paging state.
            get => _loading ?? (_loading = new LoadingMoreModel());
            set => SetProperty(ref _loading, value);
        }

        public ObservableCollection<UserInfoModel> UserLst
        {
            get => _userLst;
            set => SetProperty(ref _userLst, value);
        }
        public DelegateCommand<object> UnBlockUserCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }

        public bool KeepAlive => false;

        public bool IsNavigationTarget(NavigationContext navigationContext) { return false; }

        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new Dictionary<string, object>() { { "Title", "Comment block list" } }));
            Loading.IsLoading = true;
            // If the first page does not parse, UserLst stays null and IsLoading is still cleared.
            FbInterface.File_comment_block_user_listAsync(++Loading.IndexPage, Loading.Pagelimit).ContinueWith(t =>
            {
                var lst = IFHandle.Analyze<List<UserInfoModel>>(t.Result, out _, "user_list");
                if (lst is not null)
                {
                    UserLst = new ObservableCollection<UserInfoModel>(lst);
                }
                Loading.IsLoading = false;
            });
        }
    }
}
