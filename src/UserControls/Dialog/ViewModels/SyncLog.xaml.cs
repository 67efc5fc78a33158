/*
 * Backs a dialog that has no state of its own; its close command ends the dialog with the No
 * result, and both dialog hooks do nothing.
 */
using System;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    /// <summary>
    /// SyncLogDialog.xaml 的交互逻辑
    /// </summary>
    public class SyncLogViewModel : BindableBase, IDialogAware
    {
        public SyncLogViewModel()
        {
            // Closing always reports No, so callers get no data back from this dialog.
            CloseCommand = new Prism.Commands.DelegateCommand<object>(p =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
        }

        public string Title { get; set; } = string.Empty;

        public Prism.Commands.DelegateCommand<object> CloseCommand { get; set; }
        public event Action<IDialogResult>? RequestClose;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
        }
    }
}
