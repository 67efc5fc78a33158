/*
 * Shows a message dialog from the "Msg" parameter. When "IsConfirm" is true it stays open until
 * the confirm command, and otherwise it closes itself after two seconds.
 */
using System;
using System.Threading.Tasks;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using ObroLio.Resources.Interface;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    /// <summary>
    /// Tooltip.xaml 的交互逻辑
    /// </summary>
    class TooltipViewModel : BindableBase, IDialogAware
    {
        public TooltipViewModel()
        {
            // Confirming reports No, the same result as the automatic close.
            ConfirmCommand = new Prism.Commands.DelegateCommand<object>(p =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
        }

        private CodeMsgModel _msg;
        private bool _isConfirm;
        public string Title { get; set; } = string.Empty;
        public CodeMsgModel Msg
        {
            get { return _msg; }
            set { SetProperty(ref _msg, value); }
        }
        public bool IsConfirm
        {
            get { return _isConfirm; }
            set { SetProperty(ref _isConfirm, value); }
        }

        public Prism.Commands.DelegateCommand<object> ConfirmCommand { get; set; }
        public event Action<IDialogResult> ?RequestClose;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// The method is async void so the two-second wait does not block the dialog service.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            var msg = parameters.GetValue<CodeMsgModel>("Msg");
            // A missing message leaves Msg at its previous value, which is null on first open.
            if (msg != null)
            {
                Msg = msg;
            }
            if (parameters.GetValue<bool>("IsConfirm"))
            {
                IsConfirm = true;
            }
            else
            {
                // Without a confirm request, the dialog waits 2000 ms and then closes with No.
                await Task.Delay(2000);
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            }
        }
    }
}
