/*
 * Drives a dialog that saves a shared file or folder into a folder the user picks. OnDialogOpened
 * fills ShareLink, FileInfo and UserInfo from one of three parameter shapes. The notification
 * shape also records pk and fetches the share through a loading dialog. FileAcceptCommand asks for
 * a destination in a nested dialog and runs a share-save or invite-receive request behind a
 * loading dialog. On success it closes this dialog and navigates the file-info region to the
 * result. StateSwitchCommand closes the dialog, or opens a preview whose Yes result feeds back
 * into FileAcceptCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.Files.ViewModels
{
    class FilesReceiveViewModel : BindableBase, IDialogAware
    {
        private FileInfoModel _fileInfo;
        private UserInfoModel _userInfo;
        private ShareLinkModel _shareLink;
        /// <summary>
        /// Set only by the notification branch of OnDialogOpened. When it is non-blank,
        /// FileAcceptCommand uses the invite-receive request instead of saving by share key, and
        /// the parameter's file ids are ignored.
        /// </summary>
        private string pk;
        
        public string Title { get; set; } = string.Empty;

        // IOC和事件监听
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;

        public FilesReceiveViewModel(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            // The parameter is either a list of FileInfoModel returned by the preview or anything
            // else, in which case the dialog's own FileInfo is saved. Nothing happens while
            // ShareLink is still null, for example before the notification fetch has finished.
            FileAcceptCommand = new DelegateCommand<object>((p) =>
            {
                if (ShareLink != null)
                {
                    // The nested FilesView shows the folder picker; IsShare tells it whether the
                    // link has type 1.
                    _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters()
                        {
                            { "value", PrismManager.FolderSelectView },
                            { "Title", "Save to" },
                            { "IsShare", ShareLink.type == 1 },
                        },
                        (args) =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                var fileSave = args.Parameters.GetValue<FileInfoModel>("value");
                                Task<string> task = null;
                                if(string.IsNullOrWhiteSpace(pk))
                                {
                                    if (p is List<FileInfoModel> lstFile)
                                    {
                                        task = FbInterface.File_share_saveAsync(lstFile.Cast<FileInfoModel>().Select(item => item.fid).ToArray(), fileSave.fid, ShareLink.key,ShareLink.password);
                                    }
                                    else if (FileInfo is FileInfoModel file)
                                    {
                                        task = FbInterface.File_share_saveAsync(new int[] { file.fid }, fileSave.fid, ShareLink.key, ShareLink.password);
                                    }
                                }
                                else
                                {
                                    task = FbInterface.User_share_invite_receiveAsync(pk, fileSave.fid);
                                }

                                // The loading dialog runs the request and, when it returns Yes,
                                // hands back the raw response under "request"; any other result
                                // leaves this dialog open with no message.
                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", task } }, (args) =>
                                {
                                    if (args.Result == ButtonResult.Yes)
                                    {
                                        var r = IFHandle.Analyze<FileInfoModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);
                                        if (r != null)
                                        {
                                            // On success this dialog closes with Cancel rather
                                            // than Yes before the region is navigated.
                                            RequestClose?.Invoke((new DialogResult(ButtonResult.Cancel)));
                                            // "Unknown" carries the destination folder for a
                                            // multi-file save, otherwise the FileInfoModel parsed
                                            // from the response.
                                            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, (c) =>
                                            {
                                                // After navigation completes, the region's
                                                // navigation journal is sent to the main window view
                                                // model.
                                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", c.Context.NavigationService.Journal } }));
                                            }, new NavigationParameters() { { "Unknown", p is List<FileInfoModel> ? fileSave : r } });
                                        }
                                        else
                                        {
                                            // A response that does not parse into a FileInfoModel
                                            // shows its code and message in a confirm-style
                                            // tooltip.
                                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg }, { "IsConfirm", true } });
                                        }
                                    }
                                });
                            }
                        });
                }
            });

            // Expects a string: "Close" cancels the dialog and "Preview" opens the preview; other
            // values do nothing.
            StateSwitchCommand = new DelegateCommand<object>((p) =>
            {
                if(p.Equals("Close"))
                {
                    RequestClose?.Invoke((new DialogResult(ButtonResult.Cancel)));
                }
                else if (p.Equals("Preview"))
                {
                    _dialog.ShowDialog(PrismManager.FilesView,
                        new DialogParameters()
                        {
                            { "value", PrismManager.FilesPreviewView },
                            { "FileInfo",FileInfo },
                            { "ShareLink", ShareLink }
                        },
                        (args) =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                // The preview returns its selection under "value", so those items
                                // are saved through the same path as a direct accept.
                                FileAcceptCommand.Execute(args.Parameters.GetValue<object>("value"));
                            }
                        });
                }
            });
        }

        public FileInfoModel FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }
        public UserInfoModel UserInfo
        {
            // Created lazily, so bindings to UserInfo fields never see null before OnDialogOpened
            // runs.
            get { return _userInfo ?? (_userInfo = new UserInfoModel()); }
            set { SetProperty(ref _userInfo, value); }
        }
        public ShareLinkModel ShareLink
        {
            get { return _shareLink; }
            set { SetProperty(ref _shareLink, value); }
        }
        public DelegateCommand<object> StateSwitchCommand { get; set; }
        public DelegateCommand<object> FileAcceptCommand { get; set; }

        // 窗口关闭回调
        public event Action<IDialogResult>? RequestClose;
        // 窗口关闭前回调
        public bool CanCloseDialog()
        {
            return true;
        }
        // 窗口关闭后回调
        public void OnDialogClosed()
        {
        }
        // 初始化
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // First shape: link, user and file are passed ready-made. All three must have the
            // expected types, otherwise the "value" checks below are tried.
            if (parameters.GetValue<object>("link") is ShareLinkModel shareLink && parameters.GetValue<object>("user") is UserInfoModel userInfo && parameters.GetValue<object>("file") is FileInfoModel fileInfo)
            {
                ShareLink = shareLink;
                FileInfo = fileInfo;
                UserInfo = userInfo;
            }
            else if (parameters.GetValue<object>("value") is ShareLinkModel shareLink2)
            {
                // Second shape: only a share link, from which FileInfo and the sender's UserInfo
                // are built by copying its fields.
                ShareLink = shareLink2;
                FileInfo = new FileInfoModel
                {
                    fid = ShareLink.fid,
                    is_dir = ShareLink.is_dir,
                    add_time = ShareLink.add_time,
                    file_name = ShareLink.file_name,
                    read_only = ShareLink.read_only
                };
                UserInfo = new UserInfoModel()
                {
                    uid_org = ShareLink.uid,
                    avatar = ShareLink.avatar,
                    username = ShareLink.username
                };
            }
            else if (parameters.GetValue<object>("value") is ActivityUserModel noti)
            {
                // Because the method is async void, control returns to the caller here and the
                // rest runs about 100 ms later.
                await Task.Delay(100);

                pk = noti.pk;

                // Third shape: a notification. The share is fetched by pk, and the models are
                // filled only when the loading dialog returns Yes and the response parses.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.Get_share_by_pkAsync(noti.pk) } }, (args) =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        var r = IFHandle.Analyze<ShareLinkModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);
                        if (r != null)
                        {
                            // Type 1 makes FileAcceptCommand pass IsShare true to the picker, and
                            // share_key is copied into key, the field this class reads.
                            r.type = 1;
                            r.key = r.share_key;

                            ShareLink = r;
                            // The notification's own data object becomes FileInfo and is changed
                            // in place with the share's file name and the notification's time.
                            var fileInfo = noti.data;
                            fileInfo.file_name = ShareLink.file_name;
                            fileInfo.add_time = noti.add_time;
                            FileInfo = fileInfo;
                            UserInfo = new UserInfoModel()
                            {
                                uid_org = noti.data.uid,
                                avatar = noti.data.from_user_avatar,
                                username = noti.data.from_username
                            };
                        }
                    }
                    else
                    {
                        // Closes only when the loading dialog itself did not return Yes. A Yes with
                        // an unparseable response leaves the dialog open and empty.
                        RequestClose?.Invoke((new DialogResult(ButtonResult.Cancel)));
                    }
                });
            }
        }
    }
}
