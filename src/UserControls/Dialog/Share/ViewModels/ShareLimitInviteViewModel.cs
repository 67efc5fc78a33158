/*
 * Dialog that keeps the passed file and title for binding. StateSwitchCommand closes it with
 * Cancel for "Close" and OK for "Directory", and the caller receives that result. No other state
 * or request is involved.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels
{
    class ShareLimitInviteViewModel : BindableBase, IDialogAware
    {
        private string _title = string.Empty;
        public string Title { get => _title; set => SetProperty(ref _title, value); }

        public ShareLimitInviteViewModel()
        {
            #region Command

            StateSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // p must not be null, because Equals is called on it. Any other value leaves the
                // dialog open.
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

        /// <summary>
        /// Nothing needs releasing, because the only state is the bound file and title.
        /// </summary>
        public void OnDialogClosed()
        {

        }

        /// <summary>
        /// Expects "value" as a FileInfoModel and "title" as a string.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            FileInfo = parameters.GetValue<FileInfoModel>("value");
            Title = parameters.GetValue<string>("title");
        }
    }
}
