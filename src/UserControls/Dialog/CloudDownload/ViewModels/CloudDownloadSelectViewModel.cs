/*
 * Lets the user choose which files of a torrent to download and where to save them in the cloud,
 * then submits the download task. OnNavigatedTo takes the torrent tree, the target folder and the
 * local file from the navigation parameters, then sets the free quota (Left) and the starting
 * total size (Length). FilesChooseCommand handles a checkbox change in three steps: it copies the
 * state down to the clicked node's descendants, recomputes every folder's tri-state from the root,
 * and sums the sizes of checked files again. DownloadCommand checks space, builds the list of
 * selected file numbers and the target path, and runs the add-task request inside a loading
 * dialog. On success it closes the host dialog through the event aggregator.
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
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObroLio.Resources.UserControls.Dialog.CloudDownload.ViewModels
{
    internal class CloudDownloadSelectViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private FileInfoModel _fileInfo;
        public FileInfoModel FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }

        private List<TorrentInfoModel> _torrentInfo;
        public List<TorrentInfoModel> TorrentInfo
        {
            get { return _torrentInfo; }
            set { SetProperty(ref _torrentInfo, value); }
        }

        /// <summary>
        /// Free quota, in the same units as the entries' length values; it is set only in
        /// OnNavigatedTo and is compared against Length before any download.
        /// </summary>
        private long _left;
        public long Left
        {
            get { return _left; }
            set { SetProperty(ref _left, value); }
        }

        /// <summary>
        /// Total length of the checked file entries; it starts as the root's full length and is
        /// rebuilt by FilesChooseCommand after every change.
        /// </summary>
        private long _length;
        public long Length
        {
            get { return _length; }
            set { SetProperty(ref _length, value); }
        }

        public DelegateCommand<object> PathChooseCommand { get; set; }
        public DelegateCommand<object> FilesChooseCommand { get; set; }
        public DelegateCommand<object> DownloadCommand { get; set; }

        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Local file received as the "file" navigation parameter and passed unchanged to the
        /// add-task request.
        /// </summary>
        public FileInfo File { get; set; }

        public CloudDownloadSelectViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            // Opens the folder picker; only a Yes result replaces FileInfo, so cancelling keeps
            // the folder passed in on navigation.
            PathChooseCommand = new DelegateCommand<object>(p =>
            {
                _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters { { "value", PrismManager.FolderSelectView }, { "Title", "Select" }, { "IsShare", true } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        var res = args.Parameters.GetValue<FileInfoModel>("value");
                        FileInfo = res;
                    }
                });
            });

            // Shared by every call of FilesChooseCommand through the closure; a call that arrives
            // while a previous one is still updating the tree returns without doing anything.
            bool isLoading = false;
            FilesChooseCommand = new DelegateCommand<object>(p =>
            {
                if (isLoading == false)
                {
                    isLoading = true;
                    // A parameter that is not a tree node skips the downward pass, but parent
                    // states and Length are still recomputed from the root.
                    if (p is TorrentInfoModel)
                    {
                        //子对象的遍历设定状态
                        CheckTraverseDown(p as TorrentInfoModel);
                    }
                    //反向对父对象设置状态
                    IsCheckedTraverse(TorrentInfo.First());
                    // Reset before summing, or the old total would be added to. For example,
                    // checked files of 100 and 250 give a Length of 350, and unchecked files add
                    // nothing.
                    Length = 0;
                    CheckedSearch(TorrentInfo).ForEach(x =>
                    {
                        Length += x.length;
                    });
                    isLoading = false;
                }
            });

            DownloadCommand = new DelegateCommand<object>(p =>
            {
                // Equal values are allowed, so 500 free with 500 selected proceeds; anything
                // larger than Left shows the space tooltip instead.
                if (Left >= Length)
                {
                    var info = CheckedSearch(TorrentInfo);
                    if (info.Count > 0)
                    {
                        // The selected numbers are joined with a trailing comma that is then cut
                        // off: files 3 and 5 give "3,5," and then "3,5". The Count check above
                        // keeps Remove from running on an empty string.
                        string select_file = string.Empty;
                        info.ForEach(x =>
                        {
                            select_file += $"{x.num},";
                        });
                        select_file = select_file.Remove(select_file.Length - 1);
                        // A fid of 0 sends an empty path. Otherwise the folder name is used alone
                        // when path is blank, or is joined with a slash: path "a" and file_name
                        // "b" give "a/b".
                        var path = FileInfo.fid == 0 ? "" : string.IsNullOrWhiteSpace(FileInfo.path) ? FileInfo.file_name : FileInfo.path + "/" + FileInfo.file_name;

                        // Add_taskAsync is called while the parameters are built, so the request
                        // is already running when the loading dialog opens; the dialog hands back
                        // the raw reply as "request".
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.Add_taskAsync(path, [], File, select_file) } }, res =>
                        {
                            if (res.Result == ButtonResult.Yes)
                            {
                                // Code 1 is the only success value; any other code shows the
                                // server message, or a default text when that message is blank.
                                _ = res.Parameters.GetValue<string>("request").Analyze<CodeMsgModel>(out var rec);
                                if (rec.code == 1)
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel() { code = 1, msg = "Start downloading." } } });
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CloudDownloadViewModel, new Dictionary<string, object>() { { "RequestClose", ButtonResult.No } }));
                                }
                                else
                                {
                                    if (string.IsNullOrWhiteSpace(rec.msg))
                                    {
                                        rec.msg = "Failed to add task.";
                                    }
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", rec } });
                                }
                            }
                        });
                    }
                }
                else
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel() { code = -1, msg = "NOT ENOUGH SPACE" } } });
                }
            });
        }

        /// <summary>
        /// KeepAlive and IsNavigationTarget both return false, so each navigation gets a new
        /// instance with fresh state, including isLoading.
        /// </summary>
        public bool KeepAlive => false;

        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CloudDownloadViewModel, new Dictionary<string, object>() { { "Title", "Choose Files" } }));

            var path = navigationContext.Parameters.GetValue<FileInfoModel>("path");
            if (path != null)
            {
                FileInfo = path;
            }
            var file = navigationContext.Parameters.GetValue<object>("file") as FileInfo;
            if (file != null)
            {
                File = file;
            }

            var t = navigationContext.Parameters.GetValue<TorrentInfoModel>("value");
            if (t != null)
            {
                t.Thumb = "pack://application:,,,/Resources/Images/CloudDownload/FolderBT.png";
                TorrentInfo = new List<TorrentInfoModel>() { t };
                // A missing UserInfo or quota counts as 0; for example, a quota of 1000 with 300
                // used gives 700.
                Left = (App.GlobalVariable.UserInfo?.quota ?? 0) - (App.GlobalVariable.UserInfo?.quota_used ?? 0);
                // The root's length is the starting total, which matches every file being selected
                // on open.
                Length = t.length;
                // The view expands the whole tree once its items are laid out.
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CloudDownloadSelectView, new Dictionary<string, object>() { { "TreeFile", null } })), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Copies the node's state, including null, to every descendant depth-first, so checking a
        /// folder checks everything beneath it.
        /// </summary>
        private void CheckTraverseDown(TorrentInfoModel info)
        {
            if (info.son?.Count > 0)
            {
                info.son.ForEach(x =>
                {
                    x.IsChecked = info.IsChecked;
                    CheckTraverseDown(x);
                });
            }
        }

        /// <summary>
        /// Sets a folder to true when all children are checked, false when all are unchecked, and
        /// null otherwise. Children [true, null] give null, because a null child fails both the
        /// true test (null counts as false) and the false test (null is not false).
        /// </summary>
        private void IsCheckedTraverse(TorrentInfoModel info)
        {
            if (info.son?.Count > 0)
            {
                //没有文件下的同级目录，不做处理
                if (info.son.All(x => x.num != 0))
                {
                    // When every child is a file, the state is taken from the children directly,
                    // without recursion.
                    switch (true)
                    {
                        case bool _ when info.son.All(x => x.IsChecked ?? false):
                            info.IsChecked = true;
                            break;
                        case bool _ when info.son.All(x => x.IsChecked == false):
                            info.IsChecked = false;
                            break;
                        default:
                            info.IsChecked = null;
                            break;
                    }
                }
                else
                {
                    // Child folders are resolved first, so this node reads up-to-date values from
                    // them, which makes the whole pass bottom-up.
                    info.son.ForEach(x =>
                    {
                        if (x.num == 0)
                        {
                            IsCheckedTraverse(x);
                        }
                    });
                    switch (true)
                    {
                        case bool _ when info.son.All(x => x.IsChecked ?? false):
                            info.IsChecked = true;
                            break;
                        case bool _ when info.son.All(x => x.IsChecked == false):
                            info.IsChecked = false;
                            break;
                        default:
                            info.IsChecked = null;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Collects checked file entries, recursing into every folder. A checked file is added and
        /// its own children are skipped; an unchecked file is still searched for checked children.
        /// </summary>
        private List<TorrentInfoModel> CheckedSearch(List<TorrentInfoModel> infoLst)
        {
            var res = new List<TorrentInfoModel>();
            foreach (var item in infoLst)
            {
                if (item.num != 0)
                {
                    if (item.IsChecked ?? false)
                    {
                        res.Add(item);
                        continue;
                    }
                }

                if (item.son?.Count > 0)
                {
                    res.AddRange(CheckedSearch(item.son));
                }
            }
            return res;
        }
    }
}
