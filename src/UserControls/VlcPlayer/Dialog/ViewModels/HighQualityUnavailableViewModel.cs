/*
 * Closes a notice dialog in one of three ways. Close returns No, while Details and Upgrade both
 * return Yes and tell the caller which was pressed through an "Action" parameter.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.VlcPlayer.Dialog.ViewModels;

internal class HighQualityUnavailableViewModel : BindableBase, IDialogAware
{
    public string Title { get; set; } = string.Empty;

    public HighQualityUnavailableViewModel()
    {
        CloseCommand = new DelegateCommand<object?>(_ =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        });
        DetailsCommand = new DelegateCommand<object?>(_ =>
        {
            // Because both buttons give Yes, the caller must read "Action" ("Details" or
            // "Upgrade") to tell them apart.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters
            {
                { "Action", "Details" }
            }));
        });
        UpgradeCommand = new DelegateCommand<object?>(_ =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters
            {
                { "Action", "Upgrade" }
            }));
        });
    }

    /// <summary>
    /// No CanExecute delegate is supplied, so these commands are always enabled.
    /// </summary>
    public DelegateCommand<object?> CloseCommand { get; }
    public DelegateCommand<object?> DetailsCommand { get; }
    public DelegateCommand<object?> UpgradeCommand { get; }

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
    }

    /// <summary>
    /// Opening parameters are ignored, so Title stays empty.
    /// </summary>
    public void OnDialogOpened(IDialogParameters parameters)
    {

    }
}
