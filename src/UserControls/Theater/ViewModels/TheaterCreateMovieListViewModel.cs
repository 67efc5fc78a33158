/*
 * Dialog view model that asks for a name for a new movie list. Each Name change re-checks
 * ConfirmCommand, so confirming is only possible for non-blank text. Confirm closes with OK and
 * the trimmed name under "Name", and Cancel closes with No.
 */
using ObroLio.Resources.Langs;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    internal sealed class TheaterCreateMovieListViewModel : BindableBase, IDialogAware
    {
        private string _name = string.Empty;

        public TheaterCreateMovieListViewModel()
        {
            ConfirmCommand = new DelegateCommand(Confirm, CanConfirm);
            CancelCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
        }

        public DelegateCommand ConfirmCommand { get; }

        public DelegateCommand CancelCommand { get; }

        public string Title => Lang.TheaterDetailNewMovieListTitle;

        public string Message => Lang.TheaterDetailNewMovieListMessage;

        public string NamePlaceholder => Lang.TheaterDetailNewMovieListNamePlaceholder;

        public string CancelText => Lang.Cancel;

        public string OkText => Lang.OK;

        public string Name
        {
            get => _name;
            set
            {
                if (SetProperty(ref _name, value))
                    ConfirmCommand.RaiseCanExecuteChanged();
            }
        }

        public event Action<IDialogResult>? RequestClose;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed() { }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Clears any name left from an earlier opening, which also disables ConfirmCommand
            // again.
            Name = string.Empty;
        }

        private bool CanConfirm() => !string.IsNullOrWhiteSpace(Name);

        private void Confirm()
        {
            // Trimmed here, so the caller gets a name without outer spaces.
            var value = Name.Trim();
            if (string.IsNullOrWhiteSpace(value)) return;

            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
            {
                { "Name", value }
            }));
        }
    }
}
