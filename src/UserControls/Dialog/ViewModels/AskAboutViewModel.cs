/*
 * Drives a confirm-or-cancel prompt. OnDialogOpened fills the title and an optional message from
 * the dialog parameters. The confirm command closes with Yes for the "OK" parameter and with
 * Cancel for any other value. HasMessage follows Message, so the view can react when there is no
 * message text.
 */
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using DialogResult = System.Windows.Forms.DialogResult;
using Version = System.Version;
namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    internal class AskAboutViewModel : BindableBase, IDialogAware
    {
        string? _message;
        string _title = string.Empty;
        public AskAboutViewModel()
        {
            ComfirmCommand = new DelegateCommand<object>((p) =>
            { 
                // Only the exact string "OK" confirms; any other parameter value, such as another
                // button's tag, ends as Cancel.
                if(p.Equals("OK"))
                {
                    RequestClose?.Invoke(new Prism.Services.Dialogs.DialogResult(ButtonResult.Yes));
                }
                else
                {
                    RequestClose?.Invoke(new Prism.Services.Dialogs.DialogResult(ButtonResult.Cancel));
                }
            });
        }
         
        public DelegateCommand<object> ComfirmCommand { get; set; }
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        public string? Message
        {
            get { return _message; }
            set {
                // HasMessage is computed and cannot notify by itself, so its change is raised
                // here, and only when Message actually changed.
                if (SetProperty(ref _message, value))
                {
                    RaisePropertyChanged(nameof(this.HasMessage));
                }
            }
        }
        public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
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
            // A missing or null "value" parameter becomes an empty title.
            Title = parameters.GetValue<string>("value") ?? string.Empty;
            // Message is reset to null when the key is absent, so a reused instance drops its
            // earlier message and HasMessage turns false.
            if (parameters.ContainsKey("message"))
            {
                Message = parameters.GetValue<string>("message");
            }
            else
            {
                Message = null;
            }
        }
    }
}
