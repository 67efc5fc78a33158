/*
 * A Prism dialog view model that shows the text passed under "message" and closes with OK.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.Properties.ViewModels;

internal class SyncLogViewModel : BindableBase, IDialogAware
{
    private DelegateCommand<string> _closeDialogCommand;
    private string _message = string.Empty;
    private string _title = "sync log";

    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>
    /// The command is created on first read and then reused; its string parameter is ignored.
    /// </summary>
    public DelegateCommand<string> CloseDialogCommand =>
        _closeDialogCommand ??= new DelegateCommand<string>(CloseDialog);

    protected void CloseDialog(string parameter)
    {
        RaiseRequestClose(new DialogResult(ButtonResult.OK));
    }

    public event Action<IDialogResult> RequestClose;

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        Message = parameters.GetValue<string>("message");
    }

    /// <summary>
    /// Both CloseDialog overloads raise the same OK result, and only the string overload is reached
    /// through the command.
    /// </summary>
    protected virtual void CloseDialog()
    {
        RaiseRequestClose(new DialogResult(ButtonResult.OK));
    }

    /// <summary>
    /// Callers can close the dialog with any result through this method; nothing happens when no
    /// handler is attached.
    /// </summary>
    public virtual void RaiseRequestClose(IDialogResult dialogResult)
    {
        RequestClose?.Invoke(dialogResult);
    }
}
