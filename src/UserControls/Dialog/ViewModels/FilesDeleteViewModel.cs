/*
 * Holds the folder name shown in a delete confirmation. DeleteCommand closes with Yes and
 * CloseCommand closes with Cancel; the view model deletes nothing itself, so the caller acts on
 * the result.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    /// <summary>
    /// Confirmation prompt. Yes means delete, and Cancel means keep.
    /// </summary>
    internal class FilesDeleteViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Null until a string "FolderName" parameter arrives.
        /// </summary>
        string _folderName;
        public string Title { get; set; } = string.Empty;
        public FilesDeleteViewModel()
        {
            CloseCommand = new DelegateCommand(() =>
            {

                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            });
            DeleteCommand = new DelegateCommand(() =>
            {

                RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
            });

        }
        public string FolderName
        {
            get { return _folderName; }
            set { SetProperty(ref _folderName, value); }
        }

        public DelegateCommand CloseCommand {  get; set; }
        public DelegateCommand DeleteCommand {  get; set; }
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
            // A missing or non-string "FolderName" parameter leaves the previous name in place,
            // which is null for a new instance.
            if(parameters.GetValue<object>("FolderName") is string name) {
                FolderName = name;
            }
        }
    }
}
