/*
 * Backs a dialog that shows a deleted file's details and offers to restore it. OnDialogOpened
 * stores the file passed under "value". RecoveryCommand then either closes with No, or runs the
 * recovery request inside the loading dialog. When the server answers with code 1 it closes with
 * Yes; otherwise it shows the returned message in a tooltip dialog.
 */
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Properties.ViewModels
{
    class PropertiesDeleteViewModel : BindableBase, IDialogAware
    {
        public string Title { get; set; } = "Details";

        /// <summary>
        /// Set only by OnDialogOpened, and Restore reads its fid, so the dialog must be opened with
        /// a "value" before that command runs.
        /// </summary>
        private FileInfoModel _fileInfo;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public event Action<IDialogResult> RequestClose;

        public PropertiesDeleteViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;


            // The parameter is a string from the view: "Close" and "Restore" are handled, and any
            // other value does nothing.
            RecoveryCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("Close"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }

                if (p.Equals("Restore"))
                {
                    // The recovery call starts while this dictionary is built, and the loading
                    // dialog receives the running task. Its callback gets Yes plus the response
                    // text under "request".
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
                    {
                        {"task" ,FbInterface.File_recoveryAsync(FileInfo.fid)}
                        
                    }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out var msg, "");
                            if (msg.code == 1)
                            {
                                RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
                                {
                                    {"Msg" ,msg }
                                }, null);
                            }

                        }
                    });
                }

            });


        }

        public FileInfoModel FileInfo
        {
            get => _fileInfo;
            set => SetProperty(ref _fileInfo, value);
        }

        public DelegateCommand<object> RecoveryCommand { get; set; }

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }
        public void OnDialogOpened(IDialogParameters parameters)
        {
            var value = parameters.GetValue<FileInfoModel>("value");

            // A missing "value" leaves the previous FileInfo in place.
            if (value is not null)
            {
                FileInfo = value;
            }

        }
    }
}
