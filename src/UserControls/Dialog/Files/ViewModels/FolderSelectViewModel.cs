/*
 * Lets the user pick a destination folder by browsing a remote folder tree one level at a time,
 * then hands that folder to the hosting dialog. Every move to another folder, whether by
 * double-click, breadcrumb or after creating a folder, is a message keyed FilesViewModel. It asks
 * the host to navigate its region back to this view with the target folder and a copied breadcrumb
 * list. OnNavigatedTo then loads the first page of that folder, and scrolling to the bottom
 * appends further pages. Choosing the current folder or the last save folder publishes a close
 * request carrying it as "value". Loading holds the paging state, and each fetch checks that it
 * still holds the same instance before using its result.
 */
using ObroLio.Resources;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Langs;

namespace ObroLio.Resources.UserControls.Dialog.Files.ViewModels
{
    internal class FolderSelectViewModel : BindableBase, INavigationAware
    {
        public FolderSelectViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                // Both choices close the host dialog with ButtonResult.Yes. "Last" sends
                // FileInfoLast, which stays null until the last-save-folder request in
                // OnNavigatedTo has answered.
                if (p.Equals("SaveHere"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new()
                    {
                        ["RequestClose"] = ButtonResult.Yes,
                        ["value"] = FileInfo
                    }));
                }
                else if (p.Equals("Last"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new()
                    {
                        ["RequestClose"] = ButtonResult.Yes,
                        ["value"] = FileInfoLast
                    }));

                }
            });

            CatalogNavigateCommand = new DelegateCommand<object>(p =>
            {
                // Clicking the breadcrumb of the folder already shown does nothing.
                if (p is FileInfoModel fileInfo && fileInfo != FileInfo)
                {
                    // Keeps the breadcrumb entries up to and including the clicked one, e.g.
                    // [Root, A, B] with A clicked gives [Root, A]. The JSON round trip builds new
                    // instances, so the next view's list shares no entries with this one.
                    var selectCatalog =
                                JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(Catalog?.Where(x => Catalog.IndexOf(x) <= Catalog.IndexOf(fileInfo))));

                    if (selectCatalog != null)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new()
                        {
                            ["FilesNavigation"] = PrismManager.FolderSelectView,
                            ["FileInfo"] = fileInfo,
                            ["Catalog"] = selectCatalog
                        }));
                    }
                }

            });

            FileEnterCommand = new DelegateCommand<object>(p =>
            {
                // Only a double-click on a row whose item is a directory opens it; single clicks
                // and files are ignored.
                if (p is MouseButtonEventArgs e && e.ClickCount == 2)
                {
                    if (e.Source is FrameworkElement element && element.DataContext is FileInfoModel fileInfo && fileInfo.is_dir == 1)
                    {
                        // The current breadcrumb is copied the same way, and the opened folder is
                        // appended as its last entry.
                        var selectCatalog =
                                JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(Catalog));

                        if (selectCatalog != null)
                        {
                            selectCatalog.Add(fileInfo);

                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new()
                            {
                                ["FilesNavigation"] = PrismManager.FolderSelectView,
                                ["FileInfo"] = fileInfo,
                                ["Catalog"] = selectCatalog
                            }));
                        }
                    }
                }
            });

            LstScrollChangedCommand = new DelegateCommand<object>(p =>
            {

                // Loads the next page only when a current folder exists, the paging model allows
                // it and the list has been scrolled to the bottom.
                if (FileInfo != null && Loading.CanUpdateData && UIHelper.IsScrollToBottom(p))
                {
                    Loading.IsLoadingMore = true;
                    // The paging model is captured so that a reply arriving after OnNavigatedTo
                    // has replaced Loading is dropped instead of being mixed into the new folder's
                    // list.
                    var loading = Loading;
                    // IndexPage is raised before the call, so each request asks for the page after
                    // the last one requested, at 20 items per page.
                    FbInterface.File_listAsync(FileInfo.fid_original, FileInfo.fid_share, FileInfo.uid_original, ++Loading.IndexPage, 20, "update_desc", 1).ContinueWith(t =>
                    {
                        if (!ReferenceEquals(loading, Loading)) return;
                        var lst = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out var codeMsg, "file_list");

                        if (lst?.Count > 0)
                        {
                            // In a share context, entries flagged as share subscriptions are
                            // disabled. Otherwise an entry is enabled when the user owns it or it
                            // is not read-only.
                            if (IsShare)
                            {
                                lst.ForEach(x => x.IsEnabled = !x.IsShareSubscribe);
                            }
                            else
                            {
                                lst.ForEach(x => x.IsEnabled = x.IsOwner || x.read_only == 0);
                            }

                            // The continuation may run off the UI thread, so the append to the
                            // bound collection goes through the dispatcher. The instance check is
                            // repeated there because Loading may have changed in the meantime.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (ReferenceEquals(loading, Loading)) Files.AddRange(lst);
                            });
                        }
                        else
                        {
                            // An empty or unparsed page marks the captured model as having reached
                            // its last page.
                            loading.IsLastPage = true;
                        }

                        loading.IsLoadingMore = false;
                    });
                }
            });
            NewFolderCommand = new DelegateCommand<object>(p =>
            {
                if (FileInfo != null)
                {
                    // The create request starts here, while the parameters are being built, and
                    // its task is passed to the LoadingView dialog. The folder name comes from the
                    // command parameter when that is a string, and from FolderName otherwise.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        {
                            "task",
                            FbInterface.Create_dirAsync(
                                FileInfo.fid_original,
                                p as string ?? FolderName,
                                FileInfo.fid_share,
                                FileInfo.uid_original,
                                "")
                        }
                    }, (args) =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var codeMsg, "");

                            // Code 1 counts as success: the host re-navigates to the current
                            // folder with an unchanged breadcrumb copy, which reloads the list so
                            // the new folder can appear. Any other code is shown in a tooltip
                            // dialog.
                            if (codeMsg.code.Equals(1))
                            {
                                var selectCatalog =
                                        JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(Catalog));

                                if (selectCatalog != null)
                                {
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new()
                                    {
                                        ["FilesNavigation"] = PrismManager.FolderSelectView,
                                        ["FileInfo"] = FileInfo,
                                        ["Catalog"] = selectCatalog
                                    }));
                                }
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                {
                                    { "Msg", codeMsg }
                                }, null);
                            }
                        }
                    });
                    // The name field is cleared whatever the outcome of the request.
                    FolderName = string.Empty;

                }
            });
        }

        private FileInfoModel _fileInfo;
        private ObservableCollection<FileInfoModel> _files;
        private LoadingMoreModel _loading;
        private List<FileInfoModel> _catalog;
        private FileInfoModel _fileInfoLast;
        private string _folderName;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public FileInfoModel FileInfo { get => _fileInfo; set => SetProperty(ref _fileInfo, value); }
        public ObservableCollection<FileInfoModel> Files { get => _files ?? (_files = []); set => SetProperty(ref _files, value); }
        public LoadingMoreModel Loading { get => _loading ?? (_loading = new LoadingMoreModel()); set => SetProperty(ref _loading, value); }
        public List<FileInfoModel> Catalog { get => _catalog; set => SetProperty(ref _catalog, value); }
        public FileInfoModel FileInfoLast { get => _fileInfoLast; set => SetProperty(ref _fileInfoLast, value); }
        public string FolderName { get => _folderName; set => SetProperty(ref _folderName, value); }

        public DelegateCommand<object> StateSwitchCommand { get; set; }
        public DelegateCommand<object> FileEnterCommand { get; set; }
        public DelegateCommand<object> CatalogNavigateCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }
        public DelegateCommand<object> NewFolderCommand { get; set; }

        /// <summary>
        /// Returning true lets the region reuse this instance for each navigation to the view.
        /// OnNavigatedTo then runs again on the same instance, and state such as IsShare and
        /// FileInfoLast carries over.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        private bool IsShare { get; set; }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // IsShare changes only when the parameter is a bool; otherwise the value from an
            // earlier navigation stays.
            if (navigationContext.Parameters.GetValue<object>("IsShare") is bool b)
            {
                IsShare = b;
            }

            if (navigationContext.Parameters.GetValue<object>("Title") is string title)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesViewModel, new()
                {
                    ["Title"] = title
                }));

            }

            if (navigationContext.Parameters.GetValue<object>("FileInfo") is FileInfoModel fileInfo)
            {
                FileInfo = fileInfo;

                if (navigationContext.Parameters.GetValue<object>("Catalog") is List<FileInfoModel> lst)
                {
                    Catalog = lst;
                }

                // fid_subscribe becomes the fid_org of the first breadcrumb entry with a non-zero
                // fid_org, or 0 when there is no such entry or no breadcrumb.
                FileInfo.fid_subscribe = Catalog?.FirstOrDefault(x => x.fid_org != 0)?.fid_org ?? 0;
            }
            else
            {
                // Without a folder parameter, the view starts at a root entry named after the
                // application, which is also the only breadcrumb entry.
                FileInfo = new FileInfoModel()
                {
                    file_name = Langs.Lang.AppName,
                    is_dir = 1
                };

                Catalog = new List<FileInfoModel>()
                {
                    FileInfo
                };
            }

            // A fresh paging model resets paging and also makes replies still pending for the
            // previous folder fail their instance check.
            Loading = new LoadingMoreModel
            {
                IsLoading = true
            };
            var loading = Loading;



            FbInterface.File_listAsync(FileInfo.fid_original, FileInfo.fid_share, FileInfo.uid_original, ++Loading.IndexPage, 20, "update_desc", 1).ContinueWith(t =>
            {
                if (!ReferenceEquals(loading, Loading)) return;
                var lst = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out var codeMsg, "file_list");

                // Here any parsed list, even an empty one, replaces Files; on a failed parse the
                // previous list stays.
                if (lst != null)
                {
                    if (IsShare)
                    {
                        lst.ForEach(x => x.IsEnabled = !x.IsShareSubscribe);
                    }
                    else
                    {
                        lst.ForEach(x => x.IsEnabled = x.IsOwner || x.read_only == 0);
                    }

                    Files = new ObservableCollection<FileInfoModel>(lst);
                }

                Loading.IsLoading = false;
            });

            // The last save folder is requested once per instance, and later navigations reuse it
            // after it has loaded.
            if (FileInfoLast == null)
            {
                FbInterface.User_last_save_dirAsync().ContinueWith(t =>
                {
                    var fileInfo = IFHandle.Analyze<FileInfoModel>(t.Result, out var codeMsg, "");
                    if (fileInfo != null)
                    {
                        FileInfoLast = fileInfo;
                    }
                });
            }
        }
    }
}
