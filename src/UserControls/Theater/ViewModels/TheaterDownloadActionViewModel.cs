/*
 * Dialog view model that lists the action strings passed in under "Actions" and lets the user pick
 * one. Picking a non-blank action closes the dialog with Yes and returns it under "Action".
 * Closing, or picking a blank action, closes with Cancel and no parameters.
 */
using System.Collections.Generic;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    internal sealed class TheaterDownloadActionViewModel : BindableBase, IDialogAware
    {
        public List<string> Actions { get; private set; } = new();
        public string Title { get; private set; } = string.Empty;

        public TheaterDownloadActionViewModel()
        {
            SelectActionCommand = new DelegateCommand<string>(action =>
            {
                // A blank or missing action is reported as Cancel, so the caller only sees Yes with
                // a non-empty action.
                if (string.IsNullOrWhiteSpace(action))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                    return;
                }

                RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters
                {
                    { "Action", action }
                }));
            });

            // Closes with Cancel and no parameters, the same result as a blank selection.
            CloseCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
        }

        public DelegateCommand<string> SelectActionCommand { get; }
        public DelegateCommand CloseCommand { get; }

        public event System.Action<IDialogResult>? RequestClose;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed() { }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // A missing "Actions" parameter gives an empty list rather than null. Actions has a
            // private setter that raises no notification, so the change is announced here by hand.
            Actions = parameters.GetValue<List<string>>("Actions") ?? new List<string>();
            RaisePropertyChanged(nameof(Actions));
        }
    }
}
