/*
 * View model for an account settings page. ActionCommand takes a string parameter and either
 * uploads a new avatar or signs out. ProfileEditCommand sends a new username to the server behind
 * a loading dialog. Both write their results into UserInfo, which is lazily taken from
 * App.GlobalVariable.UserInfo. Signing out runs device quit and cloud stop together, then finishes
 * the logout through TokenRefreshHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using IEventAggregator = Prism.Events.IEventAggregator;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{
    class SettingAccountMyViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region global
        private UserInfoModel _userInfo;
        private bool _isEdit = false;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public SettingAccountMyViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            ActionCommand = new DelegateCommand<object>(p =>
            {

                // p.Equals throws if the command parameter is null, and any string other than the
                // two handled here does nothing.
                if (p.Equals("UpdateAvatar"))
                {
                    var _ = new OpenFileDialog
                    {
                        Multiselect = false,
                        Title = "Choose avatar to upload.",
                        Filter = "All Image Files|*.bmp;*.ico;*.gif;*.jpeg;*.jpg;*.png;*.tif;*.tiff"
                    };
                    if (_.ShowDialog() == true)
                    {
                        // Multiselect is off, so FileNames[0] is the only chosen file; the upload
                        // starts here and the command does not wait for it.
                        Interface.FbInterface.User_update_avatarAsync(new FileInfo(_.FileNames[0]))
                            .ContinueWith(t =>
                            {
                                // The continuation runs on a thread-pool thread by default, and
                                // t.Result rethrows if the upload task faulted; only the avatar
                                // field of the parsed model is copied.
                                var model = Interface.IFHandle.Analyze<UserInfoModel>(t.Result, out var _);
                                if (model is not null && UserInfo is not null)
                                {
                                    UserInfo.avatar = model.avatar;
                                }
                            });
                    }
                }
                else if (p.Equals("LoginOut"))
                {
                    SignOutConfirmHelper.ConfirmThen(_dialog, () =>
                    {
                        // LogoutCurrentAccountAsync() starts when this parameter list is built, so
                        // logout is already running as the non-cancelable loading dialog opens.
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                        {
                            { "task", LogoutCurrentAccountAsync() },
                            { "cancelable", false }
                        });
                    });
                }

            });

            ProfileEditCommand = new DelegateCommand<object>(p =>
            {
                if (p is not string newname) return;
                if (UserInfo != null)
                {
                    // Profile_editAsync starts here and sends the new name with the current email;
                    // the loading dialog reports back through the callback below.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
                    {
                        {"task", Interface.FbInterface.Profile_editAsync(newname,UserInfo.email)}
                    }, args =>
                    {
                        // Only a Yes result is handled, and the raw response is read from the
                        // dialog's "request" parameter.
                        if (args.Result == ButtonResult.Yes)
                        {
                            Interface.IFHandle.Analyze<Interface.CodeMsgModel>(
                                args.Parameters.GetValue<string>("request"), out var model);
                            // Code 1 updates the local username; any other code shows the parsed
                            // model in a tooltip dialog.
                            if (model.code == 1)
                            {
                                UserInfo.username = newname;
                                return;
                            }
                            _dialog.ShowDialog(PrismManager.TooltipView,
                                new DialogParameters
                                {
                                    { "Msg", model },
                                });
                        }
                    });
                }
            });
        }
        #endregion

        #region property
        public UserInfoModel UserInfo
        {
            // Caches the global user info on first read; while the global is still null, each read
            // tries again.
            get => _userInfo ?? (_userInfo = App.GlobalVariable.UserInfo);
            set => SetProperty(ref _userInfo, value);
        }

        public bool IsEdit
        {
            get => _isEdit;
            set => SetProperty(ref _isEdit, value);
        }

        public DelegateCommand<object> ActionCommand { get; set; }
        public DelegateCommand<object> ProfileEditCommand { get; set; }
        #endregion

        #region IRegionMemberLifetime
        /// <summary>
        /// The region discards this instance on leaving, so state such as IsEdit starts over on
        /// each visit.
        /// </summary>
        public bool KeepAlive => false;
        #endregion

        #region INavigationAware
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new Dictionary<string, object>
            {
                { "Title", "My Account"},
            }));
        }
        #endregion

        #region logout
        /// <summary>
        /// current and next are read before anything is stopped, and the await resumes on the
        /// captured context, so CompleteLogoutAfterCloudStopped runs there only after both tasks
        /// finish.
        /// </summary>
        private async Task LogoutCurrentAccountAsync()
        {
            var current = App.GlobalVariable.UserInfo;
            var next = TokenRefreshHelper.PeekNextLoggedInAccount();

            var deviceQuit = QuitDeviceBestEffortAsync();
            var cloudStop = AppPipe.TryStopCloudAsync();
            await Task.WhenAll(deviceQuit, cloudStop).ConfigureAwait(true);

            TokenRefreshHelper.CompleteLogoutAfterCloudStopped(current, next);
        }

        /// <summary>
        /// Swallows every exception and skips the call when no device udid is set, so Task.WhenAll
        /// in LogoutCurrentAccountAsync never faults because of this task.
        /// </summary>
        private static async Task QuitDeviceBestEffortAsync()
        {
            try
            {
                var udid = App.GlobalVariable.Device?.open_udid;
                if (!string.IsNullOrWhiteSpace(udid))
                    await Interface.FbInterface.Device_quitAsync(udid).ConfigureAwait(false);
            }
            catch { }
        }
        #endregion
    }
}
