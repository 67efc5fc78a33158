/*
 * Dialog that is opened with a FileInfoModel under "value" and a title under "title". It closes
 * through StateSwitchCommand: "Close" gives Cancel and "Directory" gives OK, so the caller decides
 * what to do from the ButtonResult.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels
{
    class ShareLimitCopyViewModel : BindableBase, IDialogAware
    {
        private string _title = string.Empty;
        public string Title { get => _title; set => SetProperty(ref _title, value); }

        public ShareLimitCopyViewModel()
        {
            #region Command

            StateSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // p must not be null, because Equals is called on it. Any string other than the
                // two handled leaves the dialog open.
                if (p.Equals("Close"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                }
                else if (p.Equals("Directory"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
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
        /// Shown code never sets this property, so it holds whatever binding gives it.
        /// </summary>
        private CodeMsgModel _msg;
        public CodeMsgModel Msg
        {
            get { return _msg; }
            set { SetProperty(ref _msg, value); }
        }

        #endregion

        #region Command

        public DelegateCommand<Object> StateSwitchCommand { get; set; }

        #endregion

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is never refused.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        /// <summary>
        /// Fills the bound properties from the parameters that ShowDialog passes in.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            FileInfo = parameters.GetValue<FileInfoModel>("value");
            Title = parameters.GetValue<string>("title");
        }
    }
}
