/*
 * Backs the "My Space" settings page. It shows the signed-in user's plan, storage quota and family
 * members, and lets the user change the avatar, ask about the family plan, or remove or leave
 * members. Each visit republishes the page title and requests the current plan. When the account
 * is in a family, a second request loads the member list, merges it with email invites, and marks
 * each row with a usage percentage and remove or quit flags. Results are written straight onto
 * UserInfo, and the member commands call OnNavigatedTo again once their request's loading dialog
 * closes.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{

    class SettingSpaceHomeViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {

        private UserInfoModel _userInfo;
        /// <summary>
        /// Reads App.GlobalVariable.UserInfo lazily on first access and caches that reference, so
        /// every edit below changes the shared object; while the global is still null the getter
        /// returns null and tries again on the next read.
        /// </summary>
        public UserInfoModel UserInfo
        {
            get { return _userInfo == null ? _userInfo = App.GlobalVariable.UserInfo : _userInfo; }
            set { SetProperty(ref _userInfo, value); }
        }

        private List<UserInfoFamilyModel> _familyUserLst;
        /// <summary>
        /// OnNavigatedTo assigns a freshly built list each time, because SetProperty only raises a
        /// change when the new value differs from the stored one.
        /// </summary>
        public List<UserInfoFamilyModel> FamilyUserLst
        {
            get { return _familyUserLst; }
            set { SetProperty(ref _familyUserLst, value); }
        }

        public DelegateCommand<object> ActionCommand { get; set; }
        public DelegateCommand<object> RemoveFamilyUserCommmand { get; set; }

        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public SettingSpaceHomeViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            this._dialog = dialog;
            this._eventAggregator = eventAggregator;
            // The command parameter picks the action, "UpdateAvatar" or "FamilyPlan"; any other
            // value does nothing.
            ActionCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("UpdateAvatar"))
                {
                    OpenFileDialog openFileDialog = new OpenFileDialog()
                    {
                        Multiselect = false,
                        Title = "Choose avatar to upload.",
                        Filter = "All Image Files|*.bmp;*.ico;*.gif;*.jpeg;*.jpg;*.png;*.tif;*.tiff",
                    };
                    // ShowDialog returns a nullable bool, so only an explicit true result goes on
                    // to the upload.
                    if (openFileDialog.ShowDialog() == true)
                    {
                        // Only the first selected file is uploaded; the avatar is copied onto
                        // UserInfo only when the response parses to a user and UserInfo is set, so
                        // a failed upload keeps the old avatar.
                        FbInterface.User_update_avatarAsync(new FileInfo(openFileDialog.FileNames[0])).ContinueWith(t =>
                        {
                            UserInfoModel user = IFHandle.Analyze<UserInfoModel>(t.Result, out CodeMsgModel msgmodel);
                            if (user != null && UserInfo != null)
                            {
                                UserInfo.avatar = user.avatar;
                            }
                        });
                    }
                }
                else if (p.Equals("FamilyPlan"))
                {
                    // Asks for confirmation first; only a Yes result runs ProcessStartCommand with
                    // the plan page, and any other result closes without action.
                    _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters { { "value", "You need to buy family plan to invite friends &amp; family members" } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            Commands.ControlCommands.ProcessStartCommand.Execute("https://www.cloud-drive.example/plan");
                        }
                    });
                }
            });
            // Handles a member row's button: canQuit is checked before canRemove, so a row with
            // both flags leaves the family instead of deleting a member, and a row with neither
            // flag does nothing.
            RemoveFamilyUserCommmand = new DelegateCommand<object>(p =>
            {
                if (p is UserInfoFamilyModel model)
                {
                    if (model.canQuit)
                    {
                        // The quit request starts while the parameters are built and its task is
                        // handed to the loading dialog; when the dialog closes,
                        // OnNavigatedTo(null) reloads plan and members, which works because that
                        // method never reads its argument.
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.Family_quitAsync() } }, args =>
                        {
                            OnNavigatedTo(null);
                        });
                    }
                    else if (model.canRemove)
                    {
                        // Same flow as quitting, but deletes the member by its uid and then
                        // reloads the page data.
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.Family_user_deleteAsync(model.uid) } }, args =>
                        {
                            OnNavigatedTo(null);
                        });
                    }
                }
            });
        }

        /// <summary>
        /// With KeepAlive and IsNavigationTarget both true the region keeps and reuses this one
        /// instance, so OnNavigatedTo runs again on every visit and refreshes the data.
        /// </summary>
        public bool KeepAlive => true;
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The title is published before the UserInfo check, so it updates even when no user is
            // cached.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new Dictionary<string, object>()
            {
                {"Title","My Space" }
            }));
            // Without a cached user no request is made and the page keeps whatever it showed
            // before.
            if (UserInfo != null)
            {
                FbInterface.User_current_planAsync().ContinueWith(t =>
                {
                    // A null parse result leaves UserInfo untouched, so a failed plan request
                    // changes nothing on the page.
                    var user = IFHandle.Analyze<UserPlanInfoModel>(t.Result, out CodeMsgModel msgmodel);
                    if (user != null)
                    {
                        UserInfo.family = user.family;
                        UserInfo.package_name = user.package_name;
                        // A family value of 0 skips the member list; 1 and 2 both load it, and the
                        // row flags set later differ between those two values.
                        if (user.family > 0)
                        {
                            // This request starts before the quota updates further down, so the
                            // progress figures use whatever UserInfo.quota holds when this
                            // continuation runs.
                            FbInterface.Family_user_listAsync().ContinueWith(nn =>
                            {
                                FamilyInfoModel family = IFHandle.Analyze<FamilyInfoModel>(nn.Result, out CodeMsgModel msg);
                                if (family != null)
                                {
                                    // quota_used is rebuilt from zero as the sum over user_list
                                    // entries with status 1 only. For example, two such members
                                    // using 300 and 200 plus one with another status using 100
                                    // give 500; email invites are not counted.
                                    UserInfo.quota_used = 0;
                                    foreach (var i in family.user_list ?? Enumerable.Empty<UserInfoFamilyModel>())
                                    {
                                        if (i.status == 1)
                                        {
                                            UserInfo.quota_used += i.quota_used;
                                        }
                                    }
                                    List<UserInfoFamilyModel> lstFamily = new List<UserInfoFamilyModel>();
                                    if (family.user_list?.Count > 0)
                                    {
                                        lstFamily.AddRange(family.user_list);
                                    }
                                    if (family.email_list?.Count > 0)
                                    {
                                        // Invite entries take their email as username, so the list
                                        // displays the address.
                                        family.email_list.ForEach(x =>
                                        {
                                            x.username = x.email;
                                        });
                                        lstFamily.AddRange(family.email_list);
                                    }
                                    if (UserInfo.family == 1)
                                    {
                                        // When family is 1, an empty entry with status 2 is
                                        // appended at the end of the list.
                                        lstFamily.Add(new UserInfoFamilyModel() { status = 2 });
                                    }
                                    lstFamily.ForEach(x =>
                                    {
                                        // Percentage of the account quota rounded to two places;
                                        // for example, 512 used of 2048 gives 25. The cast makes
                                        // this floating division, so a quota of 0 yields infinity
                                        // or NaN rather than an exception.
                                        x.progress = Math.Round((double)x.quota_used / UserInfo.quota * 100, 2);
                                    });
                                    if (UserInfo.family == 1)
                                    {
                                        // With family 1, every entry whose is_master is 0 is
                                        // marked removable.
                                        lstFamily.ForEach(x =>
                                        {
                                            if (x.is_master == 0)
                                            {
                                                x.canRemove = true;
                                            }
                                        });
                                    }
                                    else if (UserInfo.family == 2)
                                    {
                                        // With family 2, only the entry whose uid equals
                                        // UserInfo.uid_org is marked as able to quit.
                                        lstFamily.ForEach(x =>
                                        {
                                            if (x.uid == UserInfo.uid_org)
                                            {
                                                x.canQuit = true;
                                            }
                                        });
                                    }
                                    FamilyUserLst = lstFamily;
                                }
                            });
                        }
                        // Quota and expiry come from different fields: family 2 uses the family
                        // plan values and also sets is_vip to 1, while any other value uses the
                        // user's own plan.
                        if (user.family == 2)
                        {
                            UserInfo.expire_time = user.family_plan_expire;
                            UserInfo.is_vip = 1;
                            if (user.family_quota_list != null)
                            {
                                UserInfo.quota = user.family_quota_list.master_quota;
                            }
                            // Extras are added on top of the base quota; for example, base 100
                            // with extras 20 and 30 gives quota_extra 50 and quota 150. With no
                            // extras, quota_extra and quota_extra_list keep their earlier values.
                            var extra_quota_list = user.family_quota_list?.master_extra_quota;
                            if (extra_quota_list != null && extra_quota_list.Count > 0)
                            {
                                UserInfo.quota_extra = 0;
                                UserInfo.quota_extra_list = extra_quota_list;
                                foreach (var i in extra_quota_list)
                                {
                                    UserInfo.quota_extra += i.quota;
                                    UserInfo.quota += i.quota;
                                }
                            }
                        }
                        else
                        {
                            // current_plan_expire arrives as a string; when it does not parse as a
                            // long, expire_time keeps its previous value.
                            if (long.TryParse(user.current_plan_expire, out long expire_time))
                            {
                                UserInfo.expire_time = expire_time;
                            }
                            UserInfo.quota = user.quota;
                            if (user.quota_extra_list?.Count > 0)
                            {
                                UserInfo.quota_extra = 0;
                                UserInfo.quota_extra_list = user.quota_extra_list;
                                foreach (var i in user.quota_extra_list)
                                {
                                    UserInfo.quota_extra += i.quota;
                                    UserInfo.quota += i.quota;
                                }
                            }
                        }
                    }
                });
            }
        }
    }
}
