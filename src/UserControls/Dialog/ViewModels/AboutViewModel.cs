/*
 * Backs an about dialog that shows the running assembly's version for binding and closes itself
 * with Cancel through the Prism dialog RequestClose event.
 */
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Reflection;
using DialogResult = System.Windows.Forms.DialogResult;
using Version = System.Version;
namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    internal class AboutViewModel : BindableBase, IDialogAware
    { 
        public string Title { get; set; } = string.Empty;
        public AboutViewModel()
        {
            // The command parameter is ignored, so every invocation closes the dialog with Cancel
            // and no extra result data.
            CloseCommand = new DelegateCommand<object>((p) =>
            {     
                RequestClose?.Invoke(new Prism.Services.Dialogs.DialogResult(ButtonResult.Cancel));
            });
        }
         Version? _version;
        public Version Version
        {
            // The version is read from the executing assembly on first access and cached in
            // _version. Assigning Version later replaces the cached value and raises change
            // notification.
            get { return _version??=Assembly.GetExecutingAssembly().GetName().Version; }
            set { SetProperty(ref _version, value); }
        }
        public DelegateCommand<object> CloseCommand { get; set; } 
        public event Action<Prism.Services.Dialogs.IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
        }
    }
}
