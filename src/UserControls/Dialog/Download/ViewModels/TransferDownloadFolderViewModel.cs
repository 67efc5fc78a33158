/*
 * Dialog view model where the user picks a download folder before a download starts. The single
 * ActionCommand branches on its string parameter. "Close" answers No. "SelectPath" opens a folder
 * browser and writes the chosen path into the settings model. "Download" answers Yes. Whatever the
 * answer, closing the dialog serializes the settings to JSON and stores them under
 * "SettingConstant", so a newly picked path is saved even when the user closes with No.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using HandyControl.Controls;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ButtonResult = Prism.Services.Dialogs.ButtonResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using MessageBox = HandyControl.Controls.MessageBox;

namespace ObroLio.Resources.UserControls.Dialog.Download.ViewModels
{
    internal class TransferDownloadFolderViewModel : BindableBase, IDialogAware
    {
        private SettingModel _settingConstant;

        public string Title { get; set; } = "Download";

        public TransferDownloadFolderViewModel()
        {
            ActionCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("Close"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }
                else if (p.Equals("SelectPath"))
                {
                    var dialog = new FolderBrowserDialog();
                    // A cancelled browser or an empty selection leaves the current download path
                    // unchanged.
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedPath))
                    {
                        SettingConstant.DownloadPath = dialog.SelectedPath;
                    }
                }
                else if (p.Equals("Download"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                }
            });
        }

        public SettingModel SettingConstant
        {
            // On first read the field is filled from App.GlobalVariable.SettingConstant, and later
            // reads return the stored field.
            get { return _settingConstant ??= App.GlobalVariable.SettingConstant; }
            set { SetProperty(ref _settingConstant, value); }
        }

        public DelegateCommand<object> ActionCommand { get; set; }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            // Runs on every close, after either answer, so the settings are written even when the
            // user leaves with No.
            UserInfoDatabase.SetItem("SettingConstant", JsonConvert.SerializeObject(SettingConstant));
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            
        }
    }
}
