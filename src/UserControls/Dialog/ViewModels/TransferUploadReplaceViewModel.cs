/*
 * Asks whether an upload should replace or skip an existing file, and hands the answer back
 * through App.GlobalVariable.UploadReplaceState rather than through the dialog result. Opening
 * saves the current state and sets the global to -1. A Replace click writes 0, or 2 with IsAll
 * checked; a Skip click writes 1, or 3 with IsAll. Closing puts the saved state back if no choice
 * was written.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Microsoft.Windows.System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    internal class TransferUploadReplaceViewModel : BindableBase, IDialogAware
    { 
        public string Title { get; set; } = string.Empty;
        public TransferUploadReplaceViewModel()
        {
            CloseCommand = new DelegateCommand<object>((p) => 
            {
                // The parameter is formatted as a string, so a null parameter becomes empty and
                // matches neither branch.
                if($"{p}".Equals("Replace"))
                {
                    if (IsAll)
                    {
                        App.GlobalVariable.UploadReplaceState = 2;
                    }
                    else
                    {
                        App.GlobalVariable.UploadReplaceState = 0;
                    }
                }
                else if ($"{p}".Equals("Skip"))
                {
                    if (IsAll)
                    {
                        App.GlobalVariable.UploadReplaceState = 3;
                    }
                    else
                    {
                        App.GlobalVariable.UploadReplaceState = 1;
                    }
                }
                // Every path closes with Cancel, so the answer is carried only by
                // UploadReplaceState.
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            });
            
        }
        string _question;
        public string Question
        {
            get { return _question; }
            set { SetProperty(ref _question, value); }
        }
        bool _isAll;
        public bool IsAll
        {
            get { return _isAll; }
            set { SetProperty(ref _isAll, value); }
        }

        public DelegateCommand<object> CloseCommand {  get; set; }
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            // A value still at -1 means the dialog closed without Replace or Skip, for example
            // through another parameter value. In that case the state from before opening is
            // restored.
            if (App.GlobalVariable.UploadReplaceState == -1)
            {
                App.GlobalVariable.UploadReplaceState = UploadReplaceState;
            }
        }
        public int UploadReplaceState {  get; set; }
        public void OnDialogOpened(IDialogParameters parameters)
        {
            // This copy has to be taken before the -1 marker is written, or the earlier state
            // would be lost.
            UploadReplaceState = App.GlobalVariable.UploadReplaceState;
            App.GlobalVariable.UploadReplaceState = -1;

            // A missing question keeps the previous text.
            var state = parameters.GetValue<string>("value");
            if (state !=null)
            {
                Question = state;
            }
        }
    }
}
