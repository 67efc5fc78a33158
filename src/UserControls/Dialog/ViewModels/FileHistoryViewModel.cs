/*
 * Shows the version history of one file and runs actions on a chosen version. OnDialogOpened takes
 * the file from the "value" parameter, keeps it in FileInfo and loads the history list in the
 * background into FileHistory. Preview, restore, save-to and delete each start a server request,
 * pass the running task to the loading dialog and parse the "request" string it returns on Yes;
 * returned codes are shown in the tooltip dialog. Restore and save-to also close this dialog,
 * renavigate the file content region and publish its navigation journal to the main window view
 * model.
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
using System.Linq;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    internal class FileHistoryViewModel : BindableBase, IDialogAware
    { 
        public string Title { get; set; } = string.Empty;
        public FileHistoryViewModel(IEventAggregator eventAggregator,IRegionManager regionManager, IDialogService dialog)
        {
            this._dialog = dialog;
            this._regionManager = regionManager;
            this._eventAggregator = eventAggregator;
    
            // Closing reports Cancel, the same result the restore and save-to paths send when they
            // close this dialog.
            CloseCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            });
            // This and the commands below take the clicked row as parameter and do nothing unless
            // it is a FileInfoHistoryModel. Each request combines the row's id with identifiers
            // read from FileInfo.
            PreviewCommand = new DelegateCommand<object>((p) =>
            {
                if(p is FileInfoHistoryModel fileHistory)
                {
                    // The request task is started here, before the loading dialog opens, and the
                    // loading dialog reports the raw response under "request" when it closes with
                    // Yes.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        { "task", FbInterface.File_history_downloadAsync(FileInfo.fid,fileHistory.id,FileInfo.fid_share,FileInfo.uid_original)}
                    },
                     args =>
                     {
                         if (args.Result == ButtonResult.Yes)
                         {
                             // The response is parsed as a list of download entries. When Analyze
                             // returns null, the CodeMsgModel it filled is shown in the tooltip
                             // instead.
                             var model = IFHandle.Analyze<List<FileInfoDownloadModel>>(args.Parameters.GetValue<string>("request"), out CodeMsgModel code);
                             if (model != null)
                             {
                                 // Only the first entry is previewed; an empty list opens nothing
                                 // and shows no message.
                                 var fileModel = model?.FirstOrDefault();
                                 if (fileModel != null)
                                 {
                                     // Show, unlike ShowDialog, opens the image browser without
                                     // blocking, so this history dialog stays usable while the
                                     // preview is open.
                                     _dialog.Show(PrismManager.ImageBrowserView, new DialogParameters
                                    {
                                        { "value",fileModel.download_url}
                                     });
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
                }
            });
            RestoreCommand = new DelegateCommand<object>((p) =>
            {
                if (p is FileInfoHistoryModel fileHistory)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        { "task", FbInterface.File_history_recoveryAsync(FileInfo.fid,fileHistory.id,FileInfo.fid_share,FileInfo.uid_original)}
                    },
                     args =>
                     {
                         if (args.Result == ButtonResult.Yes)
                         {
                             // The parsed result is discarded and only the filled code is used.
                             // The tooltip shows that code for any Yes result, and the steps below
                             // run after it.
                             IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel code);
                             _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                            {
                                { "Msg",code}
                            });
                             // This dialog closes before the content region reloads.
                             RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                             // The current journal entry of the file content region is requested
                             // again with its own URI and parameters, which reloads the page the
                             // user was on. When there is no entry, nothing is reloaded.
                             var entry = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal.CurrentEntry;
                             if (entry != null)
                             {
                                 _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, entry.Uri.ToString(),
                                 (g) =>
                                 {
                                     // Once navigation completes, the region's journal is
                                     // published to the main window view model under the "Journal"
                                     // key.
                                     _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", g.Context.NavigationService.Journal } }));
                                 }
                                ,entry.Parameters);
                             }
                         }
                     }
                     );
                }
            });
            DownloadCommand = new DelegateCommand<object>((p) =>
            {
                if (p is FileInfoHistoryModel fileHistory)
                {
                    // FileInfo is changed in place: its id and update time become those of the
                    // chosen version before it is queued. The object passed in as "value"
                    // therefore keeps these values after the dialog closes.
                    FileInfo.id = fileHistory.id;
                    FileInfo.update_time = fileHistory.dateline;
                    fileHistory.update_time = fileHistory.dateline;
                    // The file is queued with the global transfer handler, and the transfer dialog
                    // is then opened modally.
                    App.GlobalVariable.TransferFile.DownLoadFiles(new List<FileInfoModel>() { FileInfo });
                    _dialog.ShowDialog(PrismManager.TransferView);
                }
            });
            SavetoCommand = new DelegateCommand<object>((p) =>
            {
                if (p is FileInfoHistoryModel history)
                {
                    // The folder picker returns the chosen target folder as a FileInfoModel under
                    // "value" when it closes with Yes.
                    _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters
                    {
                        { "value", PrismManager.FolderSelectView},
                        { "Title","Save to" }
                    },
                     args =>
                     {
                         if (args.Result == ButtonResult.Yes)
                         {
                             var file=args.Parameters.GetValue<FileInfoModel>("value");
                             // The version is saved into the chosen folder's fid. This call also
                             // passes the client IP info and FileInfo.share_fid.
                             _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                             {
                                 { "task", FbInterface.File_history_saveAsync(FileInfo.fid,history.id,file.fid,ObroLioIp.IpInfo,FileInfo.share_fid,FileInfo.uid_original)}
                             },
                             args =>
                             {
                                 if (args.Result == ButtonResult.Yes)
                                 {
                                     var model=IFHandle.Analyze<FileInfoModel>(args.Parameters.GetValue<string>("request"),out CodeMsgModel code);

                                     // A code of 1 is treated as success. Any other code is shown
                                     // with IsConfirm set and leaves this dialog open.
                                     if (code.code == 1)
                                     {
                                         RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));

                                         // On success the content region navigates to the file
                                         // content view with the chosen folder passed as the
                                         // "Unknown" parameter, and the new journal is then
                                         // published as in restore.
                                         _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView,
                                       (g) =>
                                       {
                                           _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", g.Context.NavigationService.Journal } }));
                                       }
                                       ,new NavigationParameters { 
                                           { "Unknown",file} });
                                     }
                                     else
                                     {
                                         _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                        {
                                            { "Msg",code},
                                            { "IsConfirm",true}
                                        });
                                     }
                                 }
                             }
                             ); 
                         }
                     }
                     );
                }
            });
            DeleteCommand = new DelegateCommand<object>((p) =>
            {
                if (p is FileInfoHistoryModel history)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        { "task", FbInterface.File_history_deleteAsync(FileInfo.fid,history.id,FileInfo.fid_share,FileInfo.uid_original)}
                    },
                     args =>
                     {
                         if (args.Result == ButtonResult.Yes)
                         {
                             // Success is judged only by code 1; the parsed model is not used.
                             var model = IFHandle.Analyze<FileInfoModel>(args.Parameters.GetValue<string>("request"),out CodeMsgModel code);
                             if(code.code == 1)
                             {
                                 // The row is removed from FileHistory.list in place, and the list
                                 // is not reloaded from the server.
                                 FileHistory.list.Remove(history);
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
                } 
            });
        }
        /// <summary>
        /// Set only by OnDialogOpened and read by every command, so the commands rely on a
        /// FileInfoModel having been passed when the dialog opened.
        /// </summary>
        FileInfoModel? _fileInfo;
        public FileInfoModel FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }
        /// <summary>
        /// Stays null until the background load returns a parsable response.
        /// </summary>
        FileHistoryModel? _fileHistory;
        public FileHistoryModel FileHistory
        {
            get { return _fileHistory; }
            set { SetProperty(ref _fileHistory, value); }
        }

        public DelegateCommand CloseCommand {  get; set; }

        public DelegateCommand<object> PreviewCommand {  get; set; }
        public DelegateCommand<object> RestoreCommand {  get; set; }
        public DelegateCommand<object> DownloadCommand {  get; set; }
        public DelegateCommand<object> SavetoCommand {  get; set; }
        public DelegateCommand<object> DeleteCommand {  get; set; }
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
            // A "value" parameter of any other type leaves FileInfo and FileHistory unchanged and
            // loads nothing.
            if (parameters.GetValue<object>("value") is FileInfoModel model)
            {
                FileInfo = model;
                // The returned task is discarded, and the continuation reads t.Result after the
                // request has completed. It passes 1 and 20 along with the file identifiers.
                _ = FbInterface.File_history_listAsync(FileInfo.fid,1,20,FileInfo.fid_share, FileInfo.uid_original).ContinueWith(t =>
                  {
                      // The code is not used here, so a failed load shows no message and
                      // FileHistory keeps its previous value.
                      var model=IFHandle.Analyze<FileHistoryModel>(t.Result,out CodeMsgModel code);
                      if (model != null)
                      {
                          this.FileHistory = model;
                      }
                  });
            }
        }
    }
}
