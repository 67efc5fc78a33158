/*
 * Backs the home page of a cloud-download dialog, where the user picks a destination folder and
 * then pastes links or supplies a torrent file to turn into a remote download task or a torrent
 * preview. MagnetParseCommand and TorrentParseCommand branch on the runtime type of their argument
 * and call themselves again with a narrower one. Raw text becomes an array of links, and a file
 * dialog, a drop or a remote torrent becomes a local FileInfo. Each remote call or download is
 * passed as a task to a LoadingView dialog, whose callback acts only on a Yes result. Results
 * reach the parent view model as MessageSentEvent messages, and FileInfo is the shared destination
 * that both commands read.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace ObroLio.Resources.UserControls.Dialog.CloudDownload.ViewModels
{
    /// <summary>
    /// Kept alive in its region, so the chosen folder and recent list survive navigating away, and
    /// OnNavigatedTo sets them up only once.
    /// </summary>
    class CloudDownloadHomeViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Backing field for FileInfo, the destination folder; it stays null until the first
        /// OnNavigatedTo, and that null is what marks first arrival.
        /// </summary>
        private FileInfoModel _fileInfo;
        private List<FileInfoModel> _files;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public CloudDownloadHomeViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            // Opens the files dialog in folder-select mode; only a Yes result replaces FileInfo
            // with the returned folder, so cancelling keeps the current destination.
            PathChooseCommand = new DelegateCommand<object>(delegate (object p)
            {
                _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters
                {
                    { "value", PrismManager.FolderSelectView },
                    { "Title", "Select" },
                    { "IsShare", true }
                }, (IDialogResult args) =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        FileInfoModel file = args.Parameters.GetValue<FileInfoModel>("value");
                        FileInfo = file;
                    }
                });
            });

            // Takes either raw text (string) or an array of links to submit (string[]); any other
            // argument does nothing.
            MagnetParseCommand = new DelegateCommand<object>(delegate (object p)
            {
                if (p is string str)
                {
                    // Splits only on CRLF, so text separated by bare "\n" stays one line, and
                    // blank lines are dropped: "a\r\n\r\nb" gives two lines.
                    string[] lines = str.Split("\r\n", System.StringSplitOptions.RemoveEmptyEntries);
                    // Only a single pasted line is tried as a magnet; several lines skip parsing
                    // and are submitted together as plain links.
                    if (lines.Length == 1)
                    {
                        // 通过正则匹配磁力链接地址
                        string strMagnet = Regex.Match(lines[0], @"magnet:\?xt=urn:btih:[0-9a-fA-F]{40,}.*").Value;
                        // Regex.Match gives an empty Value rather than null when nothing matches,
                        // so the whitespace test is what rejects non-magnet text.
                        if (strMagnet is not null && !string.IsNullOrWhiteSpace(strMagnet))
                        {
                            // Parse_magnetAsync is called while the parameters are built, so the
                            // request is already running when the loading dialog opens.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                            {
                                { "task", FbInterface.Parse_magnetAsync(strMagnet) }
                            }, (args) =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    string info = args.Parameters.GetValue<string>("request");

                                    // Interpolating the result to text lets either a number 1 or
                                    // the string "1" pass; a null result becomes "" and fails.
                                    if ($"{IFHandle.Analyze<object>(info, out CodeMsgModel msg, "parse_magnet")}".Equals("1"))
                                    {
                                        // 获取种子接口地址
                                        if (IFHandle.Analyze<object>(info, out msg, "torrent") as string is string url)
                                        {
                                            // 磁力信息
                                            TorrentInfoModel? _value = IFHandle.Analyze<TorrentInfoModel>(info, out msg, "info");
                                            if (_value is not null)
                                            {
                                                // GetFileName keeps only the last segment of the
                                                // torrent name, so "dir/movie" is saved as
                                                // "movie.torrent" inside the roaming Torrent folder.
                                                string _path = Path.Combine(App.GlobalVariable.RoamingPath, "Torrent", Path.GetFileName(_value.name + ".torrent"));
                                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                                {
                                                    { "task", FileHelper.FileDownload(url, _path) }
                                                }, (downloadArgs) =>
                                                {
                                                    if (downloadArgs.Result == ButtonResult.Yes)
                                                    {
                                                        // The magnet is taken, so the kept-alive page shows an empty box on return.
                                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CloudDownloadHomeView, new Dictionary<string, object> { { "TxtUrl", null } }));
                                                        // Hands the destination, parsed torrent info and
                                                        // local file to the parent, which navigates to the
                                                        // selection view.
                                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CloudDownloadViewModel, new Dictionary<string, object>
                                                        {
                                                            { "CloudDownloadNavigation", PrismManager.CloudDownloadSelectView },
                                                            { "path", FileInfo },
                                                            { "value", _value },
                                                            { "file", new FileInfo(_path) }
                                                        }));
                                                    }
                                                });

                                                // Once a torrent URL and info are found, the
                                                // plain-link fallback below is skipped, even if the
                                                // later download is not confirmed.
                                                return;
                                            }
                                        }
                                    }

                                    // If parsing fails or gives no torrent, the magnet is
                                    // submitted as an ordinary link by calling the command again
                                    // with a one-element array.
                                    MagnetParseCommand?.Execute(new string[] { strMagnet });
                                }
                            });

                            // Stops here so a magnet line is not also passed on to the plain-link
                            // submission below.
                            return;
                        }
                    }

                    // Whitespace-free empty text or text of only CRLFs yields no lines and is
                    // ignored.
                    if (lines.Length > 0)
                    {
                        // 非磁力链接
                        MagnetParseCommand?.Execute(lines);
                    }
                }
                else if (p is string[] files)
                {
                    // The root (fid 0) is sent as an empty path. Otherwise the path is the parent
                    // path joined to the name, e.g. path "Media" and name "Films" give
                    // "Media/Films", or just the name when path is blank.
                    string _path = FileInfo.fid == 0 ? "" : (string.IsNullOrWhiteSpace(FileInfo.path) ? FileInfo.file_name : $"{FileInfo.path}/{FileInfo.file_name}");
                    // 添加任务
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        { "task", FbInterface.Add_taskAsync(_path, files, null, "") }
                    }, (args) =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // The empty key makes Analyze fill msg from the response itself; code
                            // 1 means the task was accepted.
                            IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "");
                            if (msg.code == 1)
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                {
                                    { "Msg", new CodeMsgModel { code = 1, msg = "Start downloading." } }
                                });

                                // After the success tooltip, asks the parent dialog to close with
                                // an Abort result.
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CloudDownloadViewModel, new Dictionary<string, object>
                                {
                                    { "RequestClose", ButtonResult.Abort },
                                }));
                            }
                            else
                            {
                                if (string.IsNullOrWhiteSpace(msg.msg))
                                {
                                    // Supplies a default message so the failure tooltip is never
                                    // blank.
                                    msg.msg = "Failed to add task.";
                                }

                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                {
                                    { "Msg", msg },
                                });
                            }
                        }
                    });
                }
            });

            // Takes "File" (pick from disk), a drop, a remote FileInfoModel or a local FileInfo;
            // the first three each end by calling the command again with a FileInfo.
            TorrentParseCommand = new DelegateCommand<object>(delegate (object p)
            {
                if (p is not null && p.Equals("File"))
                {
                    OpenFileDialog dialog = new OpenFileDialog
                    {
                        // 设置多选为false
                        Multiselect = false,
                        Title = "Select a BT seed file.",
                        Filter = "BT Seed File|*.torrent"
                    };

                    // ShowDialog returns a nullable bool, so comparing with true treats both
                    // cancel and null as no choice.
                    if (dialog.ShowDialog() == true)
                    {
                        TorrentParseCommand.Execute(new FileInfo(dialog.FileNames[0]));
                    }
                }
                else if (p is DragEventArgs e)
                {
                    // A drop that carries no FileDrop data gives an empty list here and is
                    // ignored by the count check.
                    List<string> files = (e.Data.GetData(DataFormats.FileDrop) as string[] ?? new string[0]).ToList();
                    // A drop of several files is ignored; only a single file is considered.
                    if (files.Count == 1)
                    {
                        FileInfo file = new FileInfo(files.First());
                        // The extension check is case-sensitive, so ".TORRENT" is not accepted.
                        if (file is not null && file.Exists && file.Extension.Equals(".torrent"))
                        {
                            TorrentParseCommand.Execute(file);
                        }
                    }
                }
                else if (p is FileInfoModel fileTorrent)
                {
                    // Requests a download link for the remote torrent using its original fid,
                    // share id and original uid.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        { "task", FbInterface.File_downloadAsync(new int[] { fileTorrent.fid_original }, fileTorrent.fid_share, fileTorrent.uid_original) }
                    }, (Prism.Services.Dialogs.IDialogResult args) =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            List<FileInfoDownloadModel>? fids = IFHandle.Analyze<List<FileInfoDownloadModel>>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "");
                            // Only the first returned entry's download_url is used; an empty list
                            // or missing URL ends the flow silently.
                            if (fids is not null && fids.FirstOrDefault()?.download_url is string url)
                            {
                                // The remote torrent is saved under the roaming Torrent folder,
                                // keeping only the file-name part of its name.
                                string path = Path.Combine(App.GlobalVariable.RoamingPath, "Torrent", Path.GetFileName(fileTorrent.file_name));

                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                {
                                    { "task", FileHelper.FileDownload(url, path) }
                                }, (d) =>
                                {
                                    if (d.Result == ButtonResult.Yes)
                                    {
                                        // When the download completes, the saved copy is parsed as
                                        // a local file through the FileInfo branch.
                                        TorrentParseCommand.Execute(new FileInfo(path));
                                    }
                                });
                            }
                        }
                    });
                }
                else if (p is FileInfo file)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        { "task", FbInterface.Parse_torrentAsync(file, 0) }
                    }, (Prism.Services.Dialogs.IDialogResult args) =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // 显示详细信息
                            TorrentInfoModel? _value = IFHandle.Analyze<TorrentInfoModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg, "info");
                            // A response without "info" shows whatever message Analyze gave back
                            // instead of navigating.
                            if (_value is not null)
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CloudDownloadViewModel, new Dictionary<string, object>
                                {
                                    { "CloudDownloadNavigation", PrismManager.CloudDownloadSelectView },
                                    { "path", FileInfo },
                                    { "value", _value },
                                    { "file", file }
                                }));
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                {
                                    { "Msg", msg }
                                });
                            }
                        }
                    });
                }
            });
        }

        /// <summary>
        /// 当前所在的路径
        /// </summary>
        public FileInfoModel FileInfo
        {
            get => _fileInfo;
            // SetProperty raises the change notification only when the new value differs from the
            // stored one.
            set => SetProperty(ref _fileInfo, value);
        }

        /// <summary>
        /// 最近任务列表
        /// </summary>
        public List<FileInfoModel> Files
        {
            get => _files;
            set => SetProperty(ref _files, value);
        }

        /// <summary>
        /// 路径选择命令
        /// </summary>
        public DelegateCommand<object> PathChooseCommand
        {
            get;
            set;
        }

        /// <summary>
        /// 解析磁力链接命令
        /// </summary>
        public DelegateCommand<object> MagnetParseCommand
        {
            get;
            set;
        }

        /// <summary>
        /// 解析Torrent命令
        /// </summary>
        public DelegateCommand<object> TorrentParseCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Returning true keeps this instance when the region navigates away, which is why
        /// OnNavigatedTo guards on FileInfo.
        /// </summary>
        public bool KeepAlive => true;

        /// <summary>
        /// 确定此实例是否可以处理指定的导航请求
        /// </summary>
        /// <param name="navigationContext">导航上下文</param>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        /// <summary>
        /// 从当前实例导航
        /// </summary>
        /// <param name="navigationContext">导航上下文</param>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        /// <summary>
        /// 导航到此实例
        /// </summary>
        /// <param name="navigationContext">导航上下文</param>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Setup runs only while FileInfo is null; a kept-alive instance that returns with a
            // folder set skips it, including the "fileInfo" parameter.
            if (FileInfo is null)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CloudDownloadViewModel, new Dictionary<string, object>
                {
                    { "Title", "Add Cloud Download" }
                }));

                // 设置父级文件夹
                FileInfoModel? path = navigationContext.Parameters.GetValue<FileInfoModel>("path");
                if (path is not null)
                {
                    FileInfo = path;
                }
                else
                {
                    // Without a "path" parameter, a directory entry named after the app is used as
                    // the destination.
                    FileInfo = new FileInfoModel { file_name = Lang.AppName, is_dir = 1 };
                }

                // The recent-torrent list loads without holding up navigation, and Files is
                // assigned in the continuation when the request finishes.
                FbInterface.Recent_torrent_listAsync(1).ContinueWith(t =>
                {
                    List<FileInfoModel>? files = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out CodeMsgModel msg, "torrent_list");
                    if (files is not null)
                    {
                        Files = files;
                    }
                });

                // An optional "fileInfo" parameter opens the page straight into parsing that
                // remote torrent.
                FileInfoModel? fileInfo = navigationContext.Parameters.GetValue<FileInfoModel>("fileInfo");
                if (fileInfo is not null)
                {
                    TorrentParseCommand.Execute(fileInfo);
                }
            }
        }
    }
}
