/*
 * Region page that creates a share link for the current file. LinkGenerateCommand starts
 * File_shareAsync with a password flag and a value picked from Index, then passes the task to
 * LoadingView. On a Yes result it parses a ShareLinkModel and copies the link, with the password
 * if there is one, to the clipboard. It then asks the share dialog to switch to
 * ShareLinkSuccessView, carrying the model. A missing model or a clipboard error is shown in a
 * tooltip. The page is not kept alive, so Index and HasPassword start at their defaults on each
 * visit.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using HandyControl.Data;
using Microsoft.Win32;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using static ObroLio.Resources.Interface.FbInterface;

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels
{
    class ShareLinkCopyViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public ShareLinkCopyViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            #region Command

            LinkGenerateCommand = new DelegateCommand<object>((p) =>
            {
                // Without a file nothing happens, so the command is inert until OnNavigatedTo has
                // stored one.
                if (FileInfo != null)
                {
                    // Index 0 maps to 1, Index 1 maps to 7, and any other index maps to 0.
                    // HasPassword true sends 1, otherwise 0. The request starts while the
                    // parameters are being built.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        {
                            "task",
                            File_shareAsync(new int[] { FileInfo.fid_original }, FileInfo.uid_original, HasPassword ? 1 : 0, (Index == 0) ? 1 : (Index == 1) ? 7 : 0, 0, 0, 0)
                        }
                    }, delegate (IDialogResult args)
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // A null model means the reply carried no link, and the code explains
                            // why.
                            ShareLinkModel model = IFHandle.Analyze<ShareLinkModel>(args.Parameters.GetValue<string>("request"), out var code);
                            if(model != null)
                            {
                                // Clipboard.SetText can throw, for example when another process
                                // holds the clipboard. The exception's message is then shown
                                // instead of moving on.
                                try
                                {
                                    // Empty or whitespace passwords count as none, so only the
                                    // link is copied.
                                    if (string.IsNullOrWhiteSpace(model.password))
                                    {
                                        System.Windows.Forms.Clipboard.SetText(model.link);
                                    }
                                    else
                                    {
                                        System.Windows.Forms.Clipboard.SetText("Link:" + model.link + "\nPassword:" + model.password);
                                    }
                                    // Navigation happens only after the copy succeeds, so the
                                    // success page is never shown if the clipboard write failed.
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ShareViewModel, new Dictionary<string, object>
                                    {
                                        { "ShareNavigation", PrismManager.ShareLinkSuccessView },
                                        { "value",model},
                                    }));
                                }
                                catch (Exception ex)
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                    {
                                        { "Msg", new CodeMsgModel{ code = 0, msg = ex.Message } },
                                    });
                                }
                            }
                            else
                            {
                                // The failure tooltip is opened with IsConfirm set, unlike the
                                // exception tooltip.
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                {
                                    { "Msg", code },
                                    { "IsConfirm", true },
                                });
                            }
                        }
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

        /// <summary>
        /// Bound selection that chooses the value passed to File_shareAsync; see the mapping above.
        /// </summary>
        private int _index;
        public int Index
        {
            get { return _index; }
            set { SetProperty(ref _index, value); }
        }

        /// <summary>
        /// When true, the request asks for a password-protected link.
        /// </summary>
        private bool _hasPassword;
        public bool HasPassword
        {
            get { return _hasPassword; }
            set { SetProperty(ref _hasPassword, value); }
        }

        #endregion

        #region Command

        public DelegateCommand<object> LinkGenerateCommand { get; set; }

        #endregion

        /// <summary>
        /// Together with IsNavigationTarget returning false, this means each navigation builds a
        /// new instance.
        /// </summary>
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
            // Unlike the other share pages, the title is published only when a file was passed.
            if (navigationContext.Parameters.GetValue<FileInfoModel>("fileInfo") is FileInfoModel model)
            {
                FileInfo = model;

                // Title
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ShareViewModel, new Dictionary<string, object> {
                    { "Title",$"Share \"{FileInfo?.file_name}\""},
                }));
            }
        }
    }
}
