/*
 * Backs the "My Plan" settings page. It shows the signed-in user's plan, quota and family members,
 * and offers avatar upload plus removing or leaving members. Each visit republishes the title and
 * requests the current plan. For accounts in a family, it then requests the member list, merges it
 * with email invites, and marks every row with a usage percentage and remove or quit flags. All
 * results land on the shared UserInfo object, and the member commands rerun OnNavigatedTo after
 * their loading dialog closes.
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

    class SettingSpaceMyPlanViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {

        private UserInfoModel _userInfo;
        public UserInfoModel UserInfo
        {
            // Caches the App.GlobalVariable.UserInfo reference on first read, so later edits
            // change that shared object; a null global is looked up again on the next read.
            get { return _userInfo == null ? _userInfo = App.GlobalVariable.UserInfo : _userInfo; }
            set { SetProperty(ref _userInfo, value); }
        }

        private List<UserInfoFamilyModel> _familyUserLst;
        public List<UserInfoFamilyModel> FamilyUserLst
        {
            get { return _familyUserLst; }
            set { SetProperty(ref _familyUserLst, value); }
        }

        public DelegateCommand<object> ActionCommand { get; set; }
        public DelegateCommand<object> RemoveFamilyUserCommmand { get; set; }

        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public SettingSpaceMyPlanViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            this._dialog = dialog;
            this._eventAggregator = eventAggregator;
            // Only the "UpdateAvatar" parameter is handled; any other value leaves the command
            // without effect.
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
                    if (openFileDialog.ShowDialog() == true)
                    {
                        // Uploads just the first chosen file and copies the returned avatar onto
                        // UserInfo only when the response parses and UserInfo exists; on failure
                        // the old avatar stays.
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
            });
            // canQuit wins over canRemove when a row has both; a row with neither flag, or a
            // parameter that is not a family member, is ignored.
            RemoveFamilyUserCommmand = new DelegateCommand<object>(p =>
            {
                if (p is UserInfoFamilyModel model)
                {
                    if (model.canQuit)
                    {
                        // The quit task is created while the parameters are built and passed to
                        // the loading dialog; its close callback reloads the page through
                        // OnNavigatedTo(null), whose argument is unused.
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.Family_quitAsync() } }, args =>
                        {
                            OnNavigatedTo(null);
                        });
                    }
                    else if (model.canRemove)
                    {
                        // Deletes the member by uid under the loading dialog, then reloads plan
                        // and member data the same way.
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.Family_user_deleteAsync(model.uid) } }, args =>
                        {
                            OnNavigatedTo(null);
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Both true, so the region keeps and reuses this instance and OnNavigatedTo refreshes the
        /// data on each visit.
        /// </summary>
        public bool KeepAlive => true;
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new Dictionary<string, object>()
            {
                {"Title","My Plan" }
            }));
            // With no cached user, nothing is requested and earlier data remains.
            if (UserInfo != null)
            {
                FbInterface.User_current_planAsync().ContinueWith(t =>
                {
                    var user = IFHandle.Analyze<UserPlanInfoModel>(t.Result, out CodeMsgModel msgmodel);
                    if (user != null)
                    {
                        UserInfo.family = user.family;
                        UserInfo.package_name = user.package_name;
                        // A family value of 0 skips the member request; 1 and 2 load it and get
                        // different row flags.
                        if (user.family > 0)
                        {
                            // Started before the quota fields below are updated, so the progress
                            // values depend on UserInfo.quota at the time this continuation runs.
                            FbInterface.Family_user_listAsync().ContinueWith(nn =>
                            {
                                FamilyInfoModel family = IFHandle.Analyze<FamilyInfoModel>(nn.Result, out CodeMsgModel msg);
                                if (family != null)
                                {
                                    // Reset, then summed over user_list entries whose status is 1;
                                    // invites and other statuses add nothing.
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
                                        // Invites show their email as username.
                                        family.email_list.ForEach(x =>
                                        {
                                            x.username = x.email;
                                        });
                                        lstFamily.AddRange(family.email_list);
                                    }
                                    if (UserInfo.family == 1)
                                    {
                                        // Family 1 adds one empty status-2 entry at the end.
                                        lstFamily.Add(new UserInfoFamilyModel() { status = 2 });
                                    }
                                    lstFamily.ForEach(x =>
                                    {
                                        // Used share of UserInfo.quota in percent, rounded to two
                                        // places; e.g. 1024 of 4096 gives 25. Division is floating
                                        // point, so a zero quota gives infinity or NaN.
                                        x.progress = Math.Round((double)x.quota_used / UserInfo.quota * 100, 2);
                                    });
                                    if (UserInfo.family == 1)
                                    {
                                        // Family 1: rows with is_master 0 get canRemove.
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
                                        // Family 2: only the row matching UserInfo.uid_org gets
                                        // canQuit.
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
                        // Family 2 takes expiry and base quota from the family plan and sets
                        // is_vip to 1; other values read the user's own plan fields.
                        if (user.family == 2)
                        {
                            UserInfo.expire_time = user.family_plan_expire;
                            UserInfo.is_vip = 1;
                            if (user.family_quota_list != null)
                            {
                                UserInfo.quota = user.family_quota_list.master_quota;
                            }
                            // Each extra is added to both quota_extra and quota; e.g. base 200
                            // plus extras 50 and 25 gives quota_extra 75 and quota 275. No extras
                            // leaves the earlier extra fields as they were.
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
                            // An unparsable expiry string keeps the previous expire_time.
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
