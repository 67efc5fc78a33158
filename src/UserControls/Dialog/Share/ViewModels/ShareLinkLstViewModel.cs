/*
 * Manages a file's existing share links, held in two lists that are loaded by two
 * File_share_listAsync calls. The call with argument 1 fills ShareLinks, the call with 0 fills
 * CopyLinks, and CountLinks is their combined size after a load. Index selects the list that
 * delete and clear act on (0 for CopyLinks, otherwise ShareLinks) and the create view to open. The
 * instance is kept and reused by the region, so the first navigation loads through the loading
 * dialog and later ones reload in the background.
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
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels
{
    internal class ShareLinkLstViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private FileInfoModel _fileInfo;
        private int _index;
        /// <summary>
        /// Set only after a list load, as the sum of both list counts.
        /// </summary>
        private int _countLinks;
        private ObservableCollection<ShareLinkModel> _shareLinks;
        private ObservableCollection<ShareLinkModel> _copyLinks;

        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public ShareLinkLstViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            ShareLinkCopyCommand = new DelegateCommand<object>(p =>
            {
                // Any parameter that is not a ShareLinkModel is ignored.
                if (p is ShareLinkModel link)
                {
                    // This view copies the url field. With a password, the text becomes two lines:
                    // "Link:<url>" followed by "Password:<password>".
                    if (link.has_password)
                    {
                        Clipboard.SetText("Link:" + link.url +
                                          "\nPassword:" + link.password);
                    }
                    else
                    {
                        Clipboard.SetText(link.url);
                    }

                    // The success tooltip uses code 1 and follows either branch.
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        {"Msg", new CodeMsgModel {code = 1, msg = "Copy to clipboard succeeded"}}
                    });
                }
            });
            // The link is deleted on the server by its key, and only a success reply removes it
            // locally.
            ShareLinkDeleteCommand = new DelegateCommand<object>(p =>
            {
                if (p is ShareLinkModel item)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        {
                            "task",
                            FbInterface.User_share_link_deleteAsync(item.key)
                        }
                    }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // The parsed value is discarded; only the message code decides the
                            // outcome, with 1 treated as success.
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "");
                            if (msg.code == 1)
                            {
                                // Index 0 removes from CopyLinks and any other Index from
                                // ShareLinks. Remove returns false if the item is not in that
                                // list.
                                if (Index == 0)
                                {
                                    CopyLinks?.Remove(item);
                                }
                                else
                                {
                                    ShareLinks?.Remove(item);
                                }
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } });
                            }
                        }
                    });
                }
            });
            ClearLinkCommand = new DelegateCommand<object>(p =>
            {
                // Runs only when a file is loaded and the parameter equals the string "ClearAll".
                if (FileInfo != null && p.Equals("ClearAll"))
                {
                    // Yes from the confirmation dialog means the user agreed, and only then does
                    // the service call start.
                    _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters
                    {
                        { "value", "Are you sure clear all links ?" }
                    }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // Index is passed to the server as the third argument, so the same
                            // value picks both the server-side list and the local collection
                            // cleared below.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                            {
                                {
                                    "task", FbInterface.User_share_link_delete_by_fidAsync(
                                        FileInfo.fid_original, FileInfo.uid_original, Index)
                                }
                            }, d =>
                            {
                                if (d.Result == ButtonResult.Yes)
                                {
                                    IFHandle.Analyze<object>(d.Parameters.GetValue<string>("request"),
                                        out CodeMsgModel msg, "");
                                    // Code 1 clears only the collection for the current Index; the
                                    // other list is left as it was.
                                    if (msg.code == 1)
                                    {
                                        if (Index == 0)
                                        {
                                            CopyLinks?.Clear();
                                        }
                                        else
                                        {
                                            ShareLinks?.Clear();
                                        }
                                    }
                                    else
                                    {
                                        _dialog.ShowDialog(PrismManager.TooltipView,
                                            new DialogParameters { { "Msg", msg } });
                                    }
                                }
                            });
                        }
                    });
                }
            });

            // Index 0 opens the copy view and 1 opens the invite view, passing FileInfo under
            // "fileInfo", which ShareLinkInviteViewModel reads. Any other Index does nothing.
            LinkCreateCommand = new DelegateCommand<object>(p =>
            {
                if (Index.Equals(0))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.ShareViewModel,
                        new Dictionary<string, object>
                        {
                            {"ShareNavigation", PrismManager.ShareLinkCopyView},
                            { "fileInfo", FileInfo }
                        }));
                }
                else if (Index.Equals(1))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.ShareViewModel,
                        new Dictionary<string, object>
                        {
                            {"ShareNavigation", PrismManager.ShareLinkInviteView},
                            { "fileInfo", FileInfo }
                        }));
                }
            });
        }

        public FileInfoModel FileInfo
        {
            get => _fileInfo;
            set => SetProperty(ref _fileInfo, value);
        }

        public int Index
        {
            get => _index;
            set => SetProperty(ref _index, value);
        }

        public int CountLinks
        {
            get => _countLinks;
            set => SetProperty(ref _countLinks, value);
        }

        public ObservableCollection<ShareLinkModel> ShareLinks
        {
            get => _shareLinks;
            set => SetProperty(ref _shareLinks, value);
        }

        public ObservableCollection<ShareLinkModel> CopyLinks
        {
            get => _copyLinks;
            set => SetProperty(ref _copyLinks, value);
        }

        public DelegateCommand<object> ShareLinkCopyCommand { get; set; }
        public DelegateCommand<object> ShareLinkDeleteCommand { get; set; }
        public DelegateCommand<object> ClearLinkCommand { get; set; }
        public DelegateCommand<object> LinkCreateCommand { get; set; }

        /// <summary>
        /// KeepAlive true together with IsNavigationTarget true make the region reuse this
        /// instance, so FileInfo survives between visits and selects the reload branch below.
        /// </summary>
        public bool KeepAlive => true;

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// The title is published on every visit, before any loading starts.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.ShareViewModel,
                new Dictionary<string, object> { { "Title", "Link Manager" } }));

            // FileInfo is null only on the first visit to this instance, because the reused
            // instance keeps the file it stored.
            if (FileInfo == null)
            {
                var file = navigationContext.Parameters.GetValue<object>("fileInfo");
                if (file is FileInfoModel fileInfo)
                {
                    // Control returns to the navigating caller at this await, so navigation
                    // finishes before FileInfo is set and the loading dialog opens.
                    await Task.Delay(100);

                    FileInfo = fileInfo;

                    // The two tasks are passed as an array and their replies come back under
                    // "requests" in the same order: index 0 holds the argument-1 list and index 1
                    // holds the argument-0 list.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        {
                            "task",
                            new[]
                            {
                                FbInterface.File_share_listAsync(FileInfo.fid_original, 1),
                                FbInterface.File_share_listAsync(FileInfo.fid_original, 0)
                            }
                        }
                    }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            string[] msg = args.Parameters.GetValue<string[]>("requests");
                            // A reply that does not parse returns null and leaves the existing
                            // collection in place, which is null on a first load.
                            var f1 = IFHandle.Analyze<List<ShareLinkModel>>(msg[0], out _, "share_list");
                            if (f1 != null)
                            {
                                ShareLinks = new ObservableCollection<ShareLinkModel>(f1);
                            }

                            var f2 = IFHandle.Analyze<List<ShareLinkModel>>(msg[1], out _, "share_list");
                            if (f2 != null)
                            {
                                CopyLinks = new ObservableCollection<ShareLinkModel>(f2);
                            }

                            // For example, three ShareLinks and a null CopyLinks give a CountLinks
                            // of 3.
                            CountLinks = (ShareLinks?.Count ?? 0) + (CopyLinks?.Count ?? 0);
                        }
                    });
                }
            }
            else
            {
                // On later visits no dialog is shown. Task.WhenAll yields the replies in argument
                // order once both calls finish, and t.Result throws an AggregateException if
                // either call faulted.
                Task.WhenAll(FbInterface.File_share_listAsync(FileInfo.fid_original, 1),
                    FbInterface.File_share_listAsync(FileInfo.fid_original, 0)).ContinueWith(t =>
                {
                    var f1 = IFHandle.Analyze<List<ShareLinkModel>>(t.Result[0], out _, "share_list");
                    if (f1 != null)
                    {
                        ShareLinks = new ObservableCollection<ShareLinkModel>(f1);
                    }

                    var f2 = IFHandle.Analyze<List<ShareLinkModel>>(t.Result[1], out _, "share_list");
                    if (f2 != null)
                    {
                        CopyLinks = new ObservableCollection<ShareLinkModel>(f2);
                    }

                    // This is the same sum as the first-load path, recomputed from whatever the
                    // two collections now hold.
                    CountLinks = (ShareLinks?.Count ?? 0) + (CopyLinks?.Count ?? 0);
                });
            }
        }
    }
}
