/*
 * Backs a yes/no confirmation dialog opened through the Prism dialog service: OnDialogOpened fills
 * the message and button caption from the parameters, and the two commands close the dialog with
 * Yes or No for the caller to inspect.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.Transfer.ViewModels;

internal class CloseConfirmViewModel : BindableBase, IDialogAware
{
    private string _confirmMessage;
    private string  _confirmButtonText  = "Close";

    public string Title { get; set; } = String.Empty;

    public CloseConfirmViewModel()
    {
        CancelCommand = new DelegateCommand(() =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        });
        ConfirmCommand = new DelegateCommand(() =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
        });
    }
    public string ConfirmMessage
    {
        get => _confirmMessage;
        set => SetProperty(ref _confirmMessage, value); 
    }
    public string ConfirmButtonText
    {
        get => _confirmButtonText;
        set => SetProperty(ref _confirmButtonText, value);
    }

    public DelegateCommand CancelCommand { get; set; }
    public DelegateCommand ConfirmCommand { get; set; }


    public event Action<IDialogResult>? RequestClose;
    public bool CanCloseDialog() => true;

    public void OnDialogClosed(){}

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // The message is read as object and type-tested, so a missing or non-string value leaves
        // the previous message in place.
        if (parameters.GetValue<object>("ConfirmMessage") is string msg)
        {
            ConfirmMessage = msg;
        }
        // Unlike the message, the caption is always reset, and it falls back to "Close" when the
        // parameter is absent.
        ConfirmButtonText = parameters.GetValue<string>("ConfirmButtonText") ?? "Close";
    }
}
