/*
 * Region page for inviting people to a file by email. EmailAddress holds a comma-separated list
 * whose last segment is the text still being typed. The search command looks that segment up into
 * UserSearch, and two write commands put a chosen user's email into the list. The save command
 * filters the list and sends the invitation, with the permission taken from the command parameter.
 * On navigation it stores the file, loads recent users into UserRecent and publishes the dialog
 * title. KeepAlive and IsNavigationTarget both return false, so each visit gets a new instance
 * with empty state.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using HandyControl.Controls;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static ObroLio.Resources.Interface.FbInterface;

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels
{
    class ShareInviteViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public ShareInviteViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            #region Command

            ///搜索
            EmailAddressSearchCommand = new DelegateCommand<object>((p) =>
            {
                // Text changes made while the box does not have keyboard focus are ignored.
                if (p is HandyControl.Controls.TextBox textBox && textBox.IsKeyboardFocusWithin)
                {
                    EmailAddress = textBox.Text;
                    string lastText = textBox.Text.Split(',').Last();

                    if (string.IsNullOrWhiteSpace(lastText))
                    {
                        UserSearch = new List<UserInfoModel>();
                        return;
                    }

                    // The reply is assigned on a pool thread, and a null list keeps the previous
                    // suggestions.
                    Share_user_searchAsync(lastText).ContinueWith(t =>
                    {
                        List<UserInfoModel> list = IFHandle.Analyze<List<UserInfoModel>>(t.Result, out var code, "user_list");
                        if (list != null)
                        {
                            UserSearch = list;
                        }
                    });
                }
            });

            ///搜索后写入
            EmailAddressWriteCommand = new DelegateCommand<object>((p) =>
            {
                if (p is UserInfoModel model)
                {
                    if (!string.IsNullOrWhiteSpace(model.email))
                    {
                        EmailAddress = EmailAddress.Insert(0, model.email + ",");
                    }
                }
            });

            ///选择后写入
            EmailAddressSearchWriteCommand = new DelegateCommand<object>(async (p) =>
            {
                await Task.Delay(500);
                if (p is UserInfoModel model)
                {
                    if (!string.IsNullOrWhiteSpace(model.email) && EmailAddress.Split(',').Last() != "")
                    {
                        // Only the tail after the last comma is replaced; earlier entries stay.
                        EmailAddress = EmailAddress.Substring(0, EmailAddress.LastIndexOf(',') + 1) + model.email + ",";
                    }
                }
                // The suggestions are cleared even when nothing was written or the parameter was
                // not a user.
                UserSearch = new List<UserInfoModel>();
            });

            ///确认
            ShareSaveCommand = new DelegateCommand<object>((p) =>
            {
                // Spaces are removed, then the list is split and made distinct. Entries that fail
                // both checks are dropped silently, so the invitation goes out for the valid ones
                // only.
                List<string> email = EmailAddress.Replace(" ", "").Split(',').Distinct().Where(x => x.IsEmail() || x.Contains("@privaterelay.appleid.com")).ToList();

                // The invalid-email tooltip appears only when no entry at all survives the filter.
                if (email.Count == 0)
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        { "Msg", new CodeMsgModel{ code = 0, msg = "Contains invalid email" } },
                    });
                    return;
                }

                // The permission must come in as a boxed int. Otherwise nothing is sent and the
                // typed addresses stay.
                if (p is int permission)
                {
                    // FileInfo must already be set by OnNavigatedTo, because its ids are read
                    // here.
                    User_share_inviteAsync(FileInfo.uid_original, FileInfo.fid_original, permission, email).ContinueWith(t =>
                    {
                        // The field is cleared once the request finishes, whatever its outcome.
                        EmailAddress = string.Empty;
                        IFHandle.Analyze<object>(t.Result, out var code);

                        // The continuation runs off the UI thread, so the dialog is opened through
                        // the WPF dispatcher.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                            {
                                    { "Msg", code },
                            });
                        });
                    });
                }
            });

            #endregion
        }

        #region Property

        private FileInfoModel _fileInfo;
        public FileInfoModel FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }

        private List<UserInfoModel> _usersRecent;
        public List<UserInfoModel> UserRecent
        {
            get { return _usersRecent; }
            set { SetProperty(ref _usersRecent, value); }
        }

        private List<UserInfoModel> _usersSearch;
        public List<UserInfoModel> UserSearch
        {
            get { return _usersSearch; }
            set { SetProperty(ref _usersSearch, value); }
        }

        private string _emailAddress;
        public string EmailAddress
        {
            // A null backing value is replaced by an empty string on read, so Split, Insert and
            // Replace never see null.
            get { return _emailAddress ?? (_emailAddress = string.Empty); }
            set { SetProperty(ref _emailAddress, value); }
        }

        #endregion

        #region Command

        public DelegateCommand<object> EmailAddressSearchCommand { get; set; }

        public DelegateCommand<object> EmailAddressWriteCommand { get; set; }

        public DelegateCommand<object> EmailAddressSearchWriteCommand { get; set; }

        public DelegateCommand<object> ShareSaveCommand { get; set; }

        #endregion

        //不缓存
        public bool KeepAlive
        {
            get { return false; }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Without a FileInfoModel, no recent users are loaded and the title is built from a
            // null file.
            if (navigationContext.Parameters.GetValue<object>("fileInfo") is FileInfoModel model)
            {
                FileInfo = model;
                ///获取历史
                Last_share_user_listAsync(1, 20).ContinueWith(t =>
                {
                    List<UserInfoModel> list = IFHandle.Analyze<List<UserInfoModel>>(t.Result, out var code, "user_list");
                    if (list != null)
                    {
                        UserRecent = list;
                    }
                });
            }

            // Title
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ShareViewModel, new Dictionary<string, object> {
                { "Title",$"Share \"{FileInfo?.file_name}\""},
            }));
        }
    }
}
