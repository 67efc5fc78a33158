/*
 * Dialog view model that shows parsed subtitle lines under a title, both passed in by the caller
 * as "Title" and "Content"; its only command closes with OK.
 */
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using ButtonResult = Prism.Services.Dialogs.ButtonResult;

namespace ObroLio.Resources.UserControls.Dialog.Download.ViewModels
{
    internal sealed class TransferSubtitlePreviewViewModel : BindableBase, IDialogAware
    {
        public string Title { get; private set; } = "Preview";

        public List<SrtModel> Content { get; private set; } = new();

        public DelegateCommand CloseCommand { get; }

        public TransferSubtitlePreviewViewModel()
        {
            CloseCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.OK)));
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
            // Missing parameters fall back to "Preview" and an empty list. Both properties have
            // private setters that raise no notices, so change notices are raised by hand below to
            // update any bindings that read them before opening.
            Title = parameters.GetValue<string>("Title") ?? "Preview";
            Content = parameters.GetValue<List<SrtModel>>("Content") ?? new List<SrtModel>();
            RaisePropertyChanged(nameof(Title));
            RaisePropertyChanged(nameof(Content));
        }
    }
}
