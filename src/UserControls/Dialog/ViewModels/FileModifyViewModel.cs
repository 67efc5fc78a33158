/*
 * Backs one dialog that either creates a folder or renames a file, chosen by ActionType from the
 * open parameters. OnDialogOpened stores the file and publishes the starting text to listeners
 * keyed by FileModifyView. PerformCommand then takes the entered text, sends the matching request
 * through the loading dialog and reads its "request" result. Code 1 closes the dialog: after
 * creating a folder, the current content page is renavigated and its journal published to the main
 * window view model; after a rename, the new name is written into FileInfo. Other codes show the
 * tooltip and keep this dialog open.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    internal class FileModifyViewModel : BindableBase, IDialogAware
    { 
        public string Title { get; set; } = string.Empty;
        public FileModifyViewModel(IEventAggregator eventAggregator,IRegionManager regionManager, IDialogService dialog)
        {
            this._dialog = dialog;
            this._regionManager = regionManager;
            this._eventAggregator = eventAggregator;
     
            // Only the "Close" parameter acts; other values are ignored and the dialog stays open.
            StateSwitchCommand = new DelegateCommand<object>((p) =>
            {
                if (p.Equals("Close"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                }
            });
            PerformCommand = new DelegateCommand<object>((p)=>
            {
                // A non-string parameter, including null, does nothing.
                var text = p as string;
                if (text != null)
                {
                    // ActionType values other than 0 and 1 match no case, so the entered text is
                    // ignored.
                    switch (ActionType)
                    {
                        case 0:
                            // The entered text goes to Create_dirAsync together with FileInfo's
                            // original fid, share fid and original uid.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                            {
                                { "task", FbInterface.Create_dirAsync(FileInfo.fid_original,text,FileInfo.fid_share,FileInfo.uid_original)}
                            },
                             args =>
                             {
                                 if (args.Result == ButtonResult.Yes)
                                 {
                                     var model=IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"),out CodeMsgModel code);
                                     if (code.code == 1)
                                     {
                                         // The dialog closes first. The region's current journal
                                         // entry is then requested again so the page reloads; when
                                         // the region has no current entry, no reload happens.
                                         RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                                         var entry = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal.CurrentEntry;
                                         if (entry != null)
                                         {
                                             _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, entry.Uri.ToString(),
                                             (g) =>
                                             {
                                                 // After navigation, the region's journal is
                                                 // published to the main window view model under the
                                                 // "Journal" key.
                                                 _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", g.Context.NavigationService.Journal } }));
                                             }
                                            ,entry.Parameters);
                                         }
                                     }
                                     else
                                     {
                                         _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                        {
                                            { "Msg",code}
                                        });
                                     }
                                 }
                             }
                             );
                            break;
                        case 1:
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                            {
                                { "task", FbInterface.File_renameAsync(FileInfo.fid,text,FileInfo.fid_subscribe,FileInfo.uid_original)}
                            },
                             args =>
                             {
                                 if (args.Result == ButtonResult.Yes)
                                 {
                                     var model = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel code);
                                     if (code.code == 1)
                                     {
                                         RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                                         // The name is written locally only after the server
                                         // returns code 1, so a failed rename leaves file_name
                                         // unchanged.
                                         FileInfo.file_name = text; 
                                     }
                                     else
                                     {
                                         _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                        {
                                            { "Msg",code}
                                        });
                                     }
                                 }
                             }
                             );
                            break;
                    }
                }
            });
        } 
        /// <summary>
        /// FileInfo and ActionType are both set in OnDialogOpened, and PerformCommand reads them.
        /// </summary>
        FileInfoModel _fileInfo;
        public FileInfoModel FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }
        /// <summary>
        /// 0 selects folder creation and 1 selects rename. A new instance opened without an int
        /// "ActionType" keeps 0, so it creates a folder.
        /// </summary>
        int _actionType;
        public int ActionType
        {
            get { return _actionType; }
            set { SetProperty(ref _actionType, value); }
        }

        public DelegateCommand<object> StateSwitchCommand {  get; set; }
        public DelegateCommand<object> PerformCommand {  get; set; }
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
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
            // Nothing is set unless "value" is a FileInfoModel, and ActionType is read only in
            // that case.
            if (parameters.GetValue<object>("value") is FileInfoModel model)
            {
                FileInfo = model;
                var type = parameters.GetValue<object>("ActionType");
                // Only a boxed int is accepted; any other type keeps the previous ActionType and
                // publishes no starting text.
                if (type is int t)
                {
                    ActionType = t;
                    if (ActionType == 0)
                    {
                        // For folder creation, the starting text sent is the literal "Undefined".
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileModifyView, new Dictionary<string, object>() { { "Txt","Undefined"}}));
                    }
                    else if (ActionType == 1)
                    {
                        // For a rename, the current file name is sent as the starting text.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileModifyView, new Dictionary<string, object>() { { "Txt", FileInfo.file_name } }));
                    }
                }
            }
        }
    }
}
