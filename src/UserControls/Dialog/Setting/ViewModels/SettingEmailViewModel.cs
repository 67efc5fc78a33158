/*
 * Shows the signed-in user's email on a settings page and changes its verification state through
 * one command. The command parameter chooses the request: "UnVerified" sends an unbind request,
 * and "verified" sends an activation email to UserInfo.email. Each request runs inside the loading
 * dialog. On a code 1 response, email_verified is updated on UserInfo, and any message is shown as
 * a tooltip.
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
using System.Windows;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{
    internal class SettingEmailViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private UserInfoModel _userInfo;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public SettingEmailViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            EmailVerifyCommand = new DelegateCommand<object>((p) =>
            {
                // Nothing happens when no user is available. Parameters other than the two exact,
                // case-sensitive strings are ignored; a null parameter formats to an empty string
                // and matches neither.
                if (UserInfo is not null)
                {
                    if ($"{p}".Equals("UnVerified"))
                    {
                        // The task starts as the parameters are built, and a Yes result from the
                        // loading dialog carries the raw response under "request".
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                        {
                            { "task", FbInterface.User_email_unbindAsync() }
                        }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out var msgModel, "");
                                // Analyze always sets msgModel: a response that cannot be parsed
                                // gives code -1.
                                if (msgModel.code == 1)
                                {
                                    // Only a code 1 response changes email_verified; any other
                                    // code leaves it as it was, while a message is still shown
                                    // below.
                                    UserInfo.email_verified = 0;
                                }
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
                    else if ($"{p}".Equals("verified"))
                    {
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                        {
                            { "task", FbInterface.User_send_active_emailAsync(UserInfo.email) }
                        }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out var msgModel, "");
                                // Same handling as the unbind branch: code 1 sets email_verified
                                // to 1 on the user object, and other codes leave it unchanged.
                                if (msgModel.code == 1)
                                {
                                    UserInfo.email_verified = 1;
                                }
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
        }

        public UserInfoModel UserInfo
        {
            // Falls back to App.GlobalVariable.UserInfo on first read, so the page works on that
            // object unless another UserInfo is assigned. If the global is null, the next read
            // tries again.
            get => _userInfo ?? (_userInfo = App.GlobalVariable.UserInfo);
            set => SetProperty(ref _userInfo, value);
        }
        public DelegateCommand<object> EmailVerifyCommand { get; set; }

        /// <summary>
        /// False lets the region discard this view when leaving it, so the next visit reads
        /// UserInfo afresh.
        /// </summary>
        public bool KeepAlive => false;

        public bool IsNavigationTarget(NavigationContext navigationContext) { return false; }

        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Only sets the host's heading; the data comes from UserInfo, not from navigation
            // parameters.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new Dictionary<string, object>() { { "Title", "Email" } }));
        }
    }
}
