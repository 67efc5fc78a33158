/*
 * Manages the list of saved accounts in the settings area. On each navigation it rebuilds the list
 * from the stored user table, with the signed-in user first and marked selected. Its commands add
 * an account through the login dialog, delete one from both the list and the table, or switch to
 * another. Switching runs inside the loading dialog, stores the chosen user as "UserInfo" and
 * restarts the application. The add command reads the VIP flag of the first entry, so it relies on
 * OnNavigatedTo having put the current user at the front.
 */
using ObroLio.Resources.Commands;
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
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{
    internal class SettingAccountSwitchViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private ObservableCollection<UserInfoModel> _accountLst;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public SettingAccountSwitchViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            AddAccountCommand = new DelegateCommand<object>((p) =>
            {
                // With an empty list FirstOrDefault gives null, and null == 0 is false, so the
                // login dialog still opens; only an entry whose is_vip is exactly 0 blocks the
                // action.
                if (AccountLst?.FirstOrDefault()?.is_vip == 0)
                {
                    _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters { { "value", "This feature can only be used if you are a VIP account" } }, null);
                    return;
                }
                _dialog.ShowDialog(PrismManager.LoginView, arg =>
                {
                    if (arg.Result == ButtonResult.Yes)
                    {
                        // The login dialog hands back the new user under "value" with a Yes
                        // result, and any other result adds nothing; this line adds it to the
                        // displayed list only, with no table write here.
                        var userInfo = arg.Parameters.GetValue<UserInfoModel>("value");
                        AccountLst.Add(userInfo);
                    }
                });
            });

            DeleteAccountCommand = new DelegateCommand<object>((p) =>
            {
                if (p is UserInfoModel userInfo)
                {
                    AccountLst.Remove(userInfo);
                    // The table row is keyed by uid_org as text, so the same user object drives
                    // both the list removal and the stored delete.
                    UserListDatabase.DeleteItem($"{userInfo.uid_org}");
                }
            });

            SwitchAccountCommand = new DelegateCommand<object>((p) =>
            {
                // Clicking the already selected account does nothing.
                if (p is UserInfoModel userInfo && !userInfo.IsSelected)
                {
                    // SwitchAccountAsync is called while the parameters are built, so the task is
                    // already running when the loading dialog receives it, together with
                    // "cancelable" set to false.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        { "task", SwitchAccountAsync(userInfo) },
                        { "cancelable", false }
                    }, null);
                }
            });
        }

        /// <summary>
        /// Order matters: cloud work is stopped before the new user is written, the write happens
        /// before a new instance is launched with the "Restart" argument, and the current process
        /// is killed last.
        /// </summary>
        private static async Task SwitchAccountAsync(UserInfoModel user)
        {
            // ConfigureAwait(true) resumes on the captured context, which is the UI thread when
            // started from the command.
            await AppPipe.TryStopCloudAsync(60000).ConfigureAwait(true);

            UserInfoDatabase.SetItem("UserInfo", IFHandle.Standard(user));

            Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, "Restart") { UseShellExecute = true });
            Process.GetCurrentProcess().Kill();
            Environment.Exit(0);
        }

        public ObservableCollection<UserInfoModel> AccountLst
        {
            // Created on first read so bindings and the add command never see null before
            // OnNavigatedTo assigns a list.
            get => _accountLst ?? (_accountLst = new ObservableCollection<UserInfoModel>());
            set => SetProperty(ref _accountLst, value);
        }
        public DelegateCommand<object> AddAccountCommand { get; set; }
        public DelegateCommand<object> DeleteAccountCommand { get; set; }
        public DelegateCommand<object> SwitchAccountCommand { get; set; }

        /// <summary>
        /// False lets the region drop this view when navigating away, and IsNavigationTarget
        /// returning false makes each visit use a new instance, so the list is rebuilt in
        /// OnNavigatedTo every time.
        /// </summary>
        public bool KeepAlive => false;

        public bool IsNavigationTarget(NavigationContext navigationContext) { return false; }

        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Sends the page title to the settings host through the event aggregator, addressed by
            // PrismManager.SettingViewModel.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new Dictionary<string, object>() { { "Title", "Switch Account" } }));


            var users = new List<UserInfoModel>();
            UserListDatabase.GetTable().ForEach(x =>
            {
                // Rows that fail to parse come back null and are skipped.
                var userInfo = IFHandle.Analyze<UserInfoModel>(x, out _, "");
                if (userInfo != null)
                {
                    users.Add(userInfo);
                }
            });

            // Example: stored [B, A] with A signed in gives [A, B] with A selected. If the
            // signed-in user is not in the table, that global object is put in front and selected
            // instead.
            var user = users.FirstOrDefault(x => x.uid_org == App.GlobalVariable.UserInfo?.uid_org);
            if (user != null)
            {
                users.Remove(user);
                users.Insert(0, user);
                user.IsSelected = true;
            }
            else if (App.GlobalVariable.UserInfo != null)
            {
                users.Insert(0, App.GlobalVariable.UserInfo);
                App.GlobalVariable.UserInfo.IsSelected = true;
            }

            AccountLst = new ObservableCollection<UserInfoModel>(users);
        }
    }
}
