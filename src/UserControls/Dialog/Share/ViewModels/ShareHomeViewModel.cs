/*
 * Region page that shows a file's existing share links and the users it is shared with. When the
 * page is navigated to, it takes a FileInfoModel from the "fileInfo" parameter and sets CanInvite
 * and CanSend from that file. It then starts two requests, and their continuations fill ShareLinks
 * and UserLst and recompute the flags from the user-list reply. The copy, delete and quit commands
 * all need that state; delete and quit pass their request task to LoadingView and read its string
 * result through IFHandle.Analyze. Other view models are reached only through MessageSentEvent,
 * with each message keyed by the name of the view model it targets.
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
using static ObroLio.Resources.Interface.FbInterface;

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels
{
    class ShareHomeViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Shows the loading and tooltip dialogs that report each command's progress and result.
        /// </summary>
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;

        public ShareHomeViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, IDialogService dialog)
        {
            _dialog = dialog;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            #region Command

            // Does nothing unless the parameter is a ShareLinkModel. For example, url "u" with
            // password "p" is copied as "Link:u\nPassword:p".
            ShareLinkCopyCommand = new DelegateCommand<object>((p) =>
            {
                if (p is ShareLinkModel model)
                {
                    if (model.has_password)
                    {
                        System.Windows.Forms.Clipboard.SetText("Link:" + model.url + "\nPassword:" + model.password);
                    }
                    else
                    {
                        System.Windows.Forms.Clipboard.SetText(model.url);
                    }
                    // The success tooltip always has code 1, because SetText returning is taken as
                    // success.
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                        {
                                { "Msg", new CodeMsgModel{ code = 1, msg = "Copy to clipboard succeeded" } },
                        });
                }
            });

            // User_share_link_deleteAsync is called while the parameters are being built, so the
            // request is already running when LoadingView opens and receives its task.
            ShareLinkDeleteCommand = new DelegateCommand<object>((p) =>
            {
                if (p is ShareLinkModel model)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        {
                            "task",
                            User_share_link_deleteAsync(model.key)
                        }
                    }, delegate (IDialogResult args)
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // LoadingView returns the reply text under "request", and Analyze
                            // turns it into a code and message.
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var codeMsg);
                            // Code 1 is treated as success. Any other code is shown to the user,
                            // and the link stays in the list.
                            if (codeMsg.code == 1)
                            {
                                // The same instance that was passed in is removed. ShareLinks can
                                // still be null if the list request has not returned a list.
                                ShareLinks?.Remove(model);
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                {
                                        { "Msg", codeMsg },
                                });
                            }
                        }
                    });
                }
            });

            // The parameter is ignored. FileInfo must already be set by OnNavigatedTo, because
            // fid_org is read while the dialog parameters are built.
            FileQuitShareCommand = new DelegateCommand<object>((p) =>
            {
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                {
                    {
                        "task",
                        User_receive_exitAsync(FileInfo.fid_org)
                    }
                }, delegate (IDialogResult args)
                {
                    // A result other than Yes means the loading dialog did not complete the
                    // request, so nothing else happens.
                    if (args.Result == ButtonResult.Yes)
                    {
                        // The share dialog is asked to close before the region navigates, and the
                        // "RequestClose" key carries no value.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ShareViewModel, new Dictionary<string, object> {
                            { "RequestClose", null },
                        }));

                        // Once navigation completes, the callback sends that region's navigation
                        // journal to the main window view model.
                        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoSharedView, (a) =>
                        {
                            IRegionNavigationJournal Journal = a.Context.NavigationService.Journal;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> {
                                { "Journal", Journal },
                            }));
                        });
                    }
                });
            });

            #endregion
        }

        #region Property

        /// <summary>
        /// Set only in OnNavigatedTo. It stays from the previous visit because this instance is
        /// kept alive.
        /// </summary>
        private FileInfoModel _fileInfo;
        public FileInfoModel FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }

        private bool _canInvite;
        public bool CanInvite
        {
            get { return _canInvite; }
            set { SetProperty(ref _canInvite, value); }
        }

        private bool _canSend;
        public bool CanSend
        {
            get { return _canSend; }
            set { SetProperty(ref _canSend, value); }
        }

        /// <summary>
        /// Filled by the user-list continuation. Its invite_permission and rules then override the
        /// file's own fields when the flags are computed.
        /// </summary>
        private ShareUserLstModel? _userLst;
        public ShareUserLstModel? UserLst
        {
            get { return _userLst; }
            set { SetProperty(ref _userLst, value); }
        }

        /// <summary>
        /// The list reply replaces the whole collection, and the delete command removes items from
        /// it one at a time.
        /// </summary>
        private ObservableCollection<ShareLinkModel?>? _shareLinks;
        public ObservableCollection<ShareLinkModel?>? ShareLinks
        {
            get { return _shareLinks; }
            set { SetProperty(ref _shareLinks, value); }
        }

        #endregion

        #region Command

        public DelegateCommand<object> ShareLinkCopyCommand { get; set; }

        public DelegateCommand<object> ShareLinkDeleteCommand { get; set; }

        public DelegateCommand<object> FileQuitShareCommand { get; set; }

        #endregion

        /// <summary>
        /// Together with IsNavigationTarget returning true, this makes each navigation reuse the
        /// same instance.
        /// </summary>
        public bool KeepAlive
        {
            get { return true; }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // If "fileInfo" is missing or not a FileInfoModel, the fields keep their earlier
            // values and only the title is published.
            if (navigationContext.Parameters.GetValue<object>("fileInfo") is FileInfoModel model)
            {
                FileInfo = model;

                // && binds tighter than ||. For is_shared 0, invite_permission 0 and read_only 1
                // the test is false, so CanInvite keeps its previous value instead of becoming
                // false.
                if (FileInfo.is_shared == 1 || FileInfo.invite_permission == 2 || FileInfo.invite_permission == 0 && FileInfo.read_only == 0)
                {
                    CanInvite = true;
                }

                if (FileInfo.IsOwner || FileInfo.rules?.allow_copy == 1)
                {
                    CanSend = true;
                }

                // The continuation runs on a pool thread once the reply arrives. The two requests
                // are independent and may finish in either order.
                File_share_listAsync(FileInfo.fid_original, 1).ContinueWith(t =>
                {
                    // A null result leaves the current ShareLinks untouched.
                    List<ShareLinkModel> list = IFHandle.Analyze<List<ShareLinkModel>>(t.Result, out var code, "share_list");
                    if (list != null)
                    {
                        ShareLinks = new ObservableCollection<ShareLinkModel?>(list);
                    }
                });

                User_file_receive_listAsync(FileInfo.uid_original, FileInfo.fid_original, 1, 20, "").ContinueWith(t =>
                {
                    ShareUserLstModel model = IFHandle.Analyze<ShareUserLstModel>(t.Result, out var code);
                    if (model != null)
                    {
                        UserLst = model;

                        // Same rule as above, but it takes invite_permission from UserLst and
                        // writes false explicitly, so this result decides CanInvite.
                        if (FileInfo.is_shared == 1 || UserLst.invite_permission == 2 || UserLst.invite_permission == 0 && FileInfo.read_only == 0)
                        {
                            CanInvite = true;
                        }
                        else
                        {
                            CanInvite = false;
                        }

                        // CanSend is only ever assigned true in this method.
                        if (FileInfo.IsOwner || UserLst.rules?.allow_copy == 1)
                        {
                            CanSend = true;
                        }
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
