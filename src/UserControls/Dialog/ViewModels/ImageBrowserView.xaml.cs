/*
 * A dialog view model that shows one image at a time from a list of either local paths or cloud
 * file records, and fetches the full-size original for cloud files. OnDialogOpened builds Paths
 * and marks the opening entry as selected, and ImageBrowseCommand moves the selection with
 * wrap-around. ImageDownload first asks the server for a download URL when the entry has none
 * cached, then starts a Downloader. That downloader's events drive IsLoading and ProgressValue,
 * and on completion they drive Uri. Window commands and dialog close are published as
 * MessageSentEvent messages carrying this view model as DataContext.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    class ImageBrowserViewModel : Prism.Mvvm.BindableBase, IDialogAware
    {
        public string Title { get; set; } = "ImageBrowser";
        private readonly IDialogService _dialog;
        private readonly Prism.Events.IEventAggregator _eventAggregator;

        public ImageBrowserViewModel(IDialogService dialog, Prism.Events.IEventAggregator eventAggregator)
        {
            #region 窗口操作
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            // Accepts "Close", "Mini" and "Max". Any other string or a non-string parameter does
            // nothing.
            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                if (p is string str)
                {
                    switch (str)
                    {
                        case "Close":
                            // The lambda reads Downloader when it runs on the worker, not when it
                            // is queued. The close request is raised without waiting for the stop.
                            Task.Run(() =>
                            {
                                Downloader?.Stop();
                            });
                            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                            break;
                        case "Mini":
                            // Mini carries WindowState.Minimized, while Max carries null, so the
                            // receiver gets no explicit maximized value.
                            _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new(Resources.Extensions.PrismManager.ImageBrowserView, new()
                                {
                                    { "DataContext",this},
                                    { "WindowState",System.Windows.WindowState.Minimized}
                                }));
                            break;
                        case "Max":
                            _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new(Resources.Extensions.PrismManager.ImageBrowserView, new()
                                {
                                    { "DataContext",this},
                                    { "WindowState",null}
                                }));
                            break;
                        default:
                            break;
                    }
                }
            });
            #endregion

            // Previous and Next step the selection. Any other string keeps the index and reloads
            // the current entry. Nothing happens when no entry is selected, because FindIndex then
            // returns -1.
            ImageBrowseCommand = new(p =>
            {
                if (p is string str)
                {
                    //索引是否有效
                    var index = Paths.FindIndex(x => x.IsSelected);
                    if (index >= 0)
                    {
                        //根据枚举类型修改索引
                        if (str.Equals(nameof(Enum.BrowseType.Previous)))
                        {
                            // Adding Count before the modulo keeps the result non-negative. With 5
                            // entries at index 0, (0 - 1 + 5) % 5 = 4, which wraps to the last
                            // entry.
                            index = (index - 1 + Paths.Count) % Paths.Count;
                        }
                        else if (str.Equals(nameof(Enum.BrowseType.Next)))
                        {
                            // With 5 entries at index 4, (4 + 1) % 5 = 0, which wraps to the first
                            // entry.
                            index = (index + 1) % Paths.Count;
                        }
                        //获取新数值
                        var fileInfoUri = Paths[index];
                        //判断获取的数据是否为null
                        if (fileInfoUri != null)
                        {
                            //加载图片
                            IsLoading = null;
                            //停止未完成的下载
                            var previousDownloader = Downloader;
                            // The old downloader is captured first, so the worker stops that
                            // download even if Downloader has been replaced by the time it runs.
                            Task.Run(() =>
                            {
                                previousDownloader?.Stop();
                            });

                            //调整图片选择状态
                            Paths.ForEach(x => x.IsSelected = x == fileInfoUri);

                            // An original already on disk is shown directly with no download.
                            // Otherwise the preview is shown while the original is fetched.
                            if (File.Exists(fileInfoUri.PathOriginal))
                            {
                                //图片真实存在
                                Uri = new Uri(fileInfoUri.PathOriginal);
                            }
                            else
                            {
                                //将预览图设置为当前图片
                                Uri = string.IsNullOrEmpty(fileInfoUri.Path) ? null : new Uri(fileInfoUri.Path);
                                //获取本地图片真实地址
                                if (fileInfoUri.FileInfo != null)
                                {
                                    // Entries built from a list of local paths have no FileInfo,
                                    // so they only ever show their Path.
                                    ImageDownload(fileInfoUri);
                                }
                            }
                        }
                    }
                }
            });
        }

        #region 窗口属性
        private WindowState windowState;
        /// <summary>
        /// 窗口状态
        /// </summary>
        public WindowState WindowState
        {
            get { return windowState; }
            set { SetProperty(ref windowState, value); }
        }

        #endregion

        #region 基本属性
        private Uri? _uri;
        /// <summary>
        /// 当前显示的url图
        /// </summary>
        public Uri? Uri
        {
            get { return _uri; }
            set { SetProperty(ref _uri, value); }
        }

        /// <summary>
        /// List order is browse order, and at most one entry is expected to have IsSelected set.
        /// </summary>
        private List<FileInfoUriModel>? _paths;
        /// <summary>
        /// 图片集
        /// </summary>
        public List<FileInfoUriModel> Paths
        {
            get { return _paths ??= new(); }
            set { SetProperty(ref _paths, value); }
        }

        private Downloader.IDownload? _downloader;
        /// <summary>
        /// 当前下载进程
        /// </summary>
        public Downloader.IDownload? Downloader
        {
            get { return _downloader; }
            set { SetProperty(ref _downloader, value); }
        }

        /// <summary>
        /// Set to true while a download URL is being requested, false once the file download has
        /// started, and null when loading has finished or a new image is chosen.
        /// </summary>
        private bool? _isLoading;
        /// <summary>
        /// 图片加载状态
        /// </summary>
        public bool? IsLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        /// <summary>
        /// Copied from each progress event of the active downloader.
        /// </summary>
        private double _progressValue;
        /// <summary>
        /// 图片下载进度
        /// </summary>
        public double ProgressValue
        {
            get { return _progressValue; }
            set { SetProperty(ref _progressValue, value); }
        }

        #endregion

        #region 事件

        public DelegateCommand<object> StateSwitchCommand { get; set; }
        public DelegateCommand<object> ImageBrowseCommand { get; set; }


        #endregion

        public event Action<IDialogResult>? RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            // Published on the same event as the window-state messages, with an "Unsubscribe" key
            // instead of a state.
            _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new(Resources.Extensions.PrismManager.ImageBrowserView, new()
                                {
                                    { "DataContext",this},
                                    { "Unsubscribe",null}
                                }));
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // "value" selects the mode: a string is a local path and a FileInfoModel is a cloud
            // file. Anything else shows a "Loading Failed" tooltip and closes.
            var value = parameters.GetValue<object>("value");
            //单文件输入
            if (value is string path)
            {
                Uri = new Uri(path);

                //判断是否存在图片集索引
                if (parameters.GetValue<object>("Paths") is List<string> list)
                {
                    //加载图片集
                    Paths = list.Select(strPath => new FileInfoUriModel() { Path = strPath }).ToList();

                    //找到Path为重叠的图片进行标记改变
                    var index = Paths.FirstOrDefault(x => x.Path == path);
                    // If the opened path is not in the list, no entry is selected, so the browse
                    // commands do nothing.
                    if (index != null)
                    {
                        index.IsSelected = true;
                    }
                }
                else
                {
                    // Without a list, the single path becomes a one-entry Paths that is already
                    // selected.
                    Paths = new() { new() { Path = path, IsSelected = true } };
                }
                return;
            }

            //云文件渲染
            value = parameters.GetValue<object>("value");
            if (value is Models.FileInfoModel fileInfo)
            {
                var thumb = GetFileInfoThumb(fileInfo);
                // Shows the best thumbnail available right away. An empty result leaves Uri null.
                Uri = string.IsNullOrEmpty(thumb) ? null : new Uri(thumb);

                //判断是否存在图片集索引
                if (parameters.GetValue<object>("Files") is List<Models.FileInfoModel> list)
                {
                    //加载图片集
                    Paths = list.Cast<Models.FileInfoModel>().Select(fileTemporary => new FileInfoUriModel() { Path = GetFileInfoThumb(fileTemporary), FileInfo = fileTemporary }).ToList();

                    //找到Path为重叠的图片进行标记改变
                    var index = Paths.FirstOrDefault(x => x.FileInfo == fileInfo);
                    // Only an opened file found in Files (matched with ==) is selected and
                    // downloaded. If it is not found, nothing is selected and no download starts.
                    if (index != null)
                    {
                        index.IsSelected = true;
                        ImageDownload(index);
                    }
                }
                else
                {
                    var fileInfoUri = new FileInfoUriModel() { Path = GetFileInfoThumb(fileInfo), FileInfo = fileInfo, IsSelected = true };
                    Paths = new List<FileInfoUriModel>() { fileInfoUri };
                    ImageDownload(fileInfoUri);
                }
                return;
            }

            //加载失败
            _dialog.ShowDialog(Resources.Extensions.PrismManager.TooltipView,
                new DialogParameters()
                {
                    { "Msg",new Interface.CodeMsgModel(){ code=0,msg= "Loading Failed"}}
                }, null);

            // Reached only when value is neither a string nor a FileInfoModel.
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        }

        /// <summary>
        /// Does nothing for entries without FileInfo. With a cached UrlDownload it starts the
        /// download at once. Otherwise it requests a URL and stores it on the entry, and starts the
        /// download only if the entry is still selected when the reply arrives. Browsing away
        /// meanwhile just caches the URL for the next visit.
        /// </summary>
        private void ImageDownload(FileInfoUriModel fileInfoUri)
        {
            var FileInfo = fileInfoUri.FileInfo;
            if (FileInfo != null)
            {
                //通过照片预览获得url
                if (!string.IsNullOrWhiteSpace(fileInfoUri.UrlDownload))
                {
                    // The cache location for the original is derived from the URL, then split into
                    // the directory and file name the builder needs.
                    var fileInfo = new FileInfo(Helper.FileHelper.CacheImagePathFind(fileInfoUri.UrlDownload));

                    //下载器
                    Downloader = global::Downloader.DownloadBuilder.New().WithUrl(fileInfoUri.UrlDownload).WithDirectory(fileInfo.Directory?.FullName).WithFileName(fileInfo.Name).Build();
                    Downloader.DownloadStarted += Downloader_DownloadStarted;
                    Downloader.DownloadFileCompleted += Downloader_DownloadFileCompleted;//图片不存在会被删
                    Downloader.DownloadProgressChanged += Downloader_DownloadProgressChanged;
                    // Not awaited: progress and completion arrive only through the three handlers
                    // attached above.
                    Downloader?.StartAsync();
                }
                else
                {
                    //请求下载url
                    IsLoading = true;
                    // Requests one file by fid_original, so only the first element of the reply is
                    // used.
                    Interface.FbInterface.File_downloadAsync([FileInfo.fid_original], FileInfo.fid_share, FileInfo.uid_original).ContinueWith(t =>
                    {
                        var result = Interface.IFHandle.Analyze<List<Models.FileInfoDownloadModel>>(t.Result, out _, "");
                        if (result != null)
                        {
                            var downloadUrl = result.FirstOrDefault()?.download_url;
                            if (downloadUrl != null)
                            {
                                fileInfoUri.UrlDownload = downloadUrl;
                                if (fileInfoUri.IsSelected)
                                {
                                    // Same download setup as the cached-URL branch, reached once
                                    // the URL has been fetched.
                                    var fileInfo = new FileInfo(Helper.FileHelper.CacheImagePathFind(fileInfoUri.UrlDownload));

                                    //下载器
                                    Downloader = global::Downloader.DownloadBuilder.New().WithUrl(fileInfoUri.UrlDownload).WithDirectory(fileInfo.Directory?.FullName).WithFileName(fileInfo.Name).Build();
                                    Downloader.DownloadStarted += Downloader_DownloadStarted;
                                    Downloader.DownloadFileCompleted += Downloader_DownloadFileCompleted;//图片不存在会被删
                                    Downloader.DownloadProgressChanged += Downloader_DownloadProgressChanged;
                                    Downloader?.StartAsync();
                                }
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Acts only when the sender is a DownloadService whose target file exists. With status
        /// Completed, the entry with a matching URL records PathOriginal and the loading state is
        /// reset. With any other status, the file on disk is deleted.
        /// </summary>
        private void Downloader_DownloadFileCompleted(object? sender, AsyncCompletedEventArgs e)
        {
            if (sender is global::Downloader.DownloadService service)
            {
                //图片地址
                if (System.IO.File.Exists(service.Package.FileName))
                {
                    if (service.Status == global::Downloader.DownloadStatus.Completed)
                    {
                        //更换图
                        var fileInfoUri = Paths.FirstOrDefault(x => service.Package.Address.Equals(x.UrlDownload));
                        if (fileInfoUri != null)
                        {
                            fileInfoUri.PathOriginal = service.Package.FileName;
                            if (fileInfoUri.IsSelected)
                            {
                                // Only the selected entry changes the displayed image, so a late
                                // completion for another entry does not replace what is on screen.
                                Uri = new Uri(fileInfoUri.PathOriginal);
                            }
                        }

                        //移除下载中的ui
                        IsLoading = null;
                        Downloader = null;
                    }
                    else
                    {
                        // Removes the file left by a download that ended with any status other
                        // than Completed.
                        System.IO.File.Delete(service.Package.FileName);
                    }
                }
            }
        }

        private void Downloader_DownloadProgressChanged(object? sender, global::Downloader.DownloadProgressChangedEventArgs e)
        {
            ProgressValue = e.ProgressPercentage;
        }

        private void Downloader_DownloadStarted(object? sender, global::Downloader.DownloadStartedEventArgs e)
        {
            IsLoading = false;
        }

        /// <summary>
        /// Looks for cached local copies of thumb_big, thumb and thumb_small, in that order, and
        /// returns the first that exists. Failing that it returns ThumbOnline, or an empty string
        /// when that is blank. If only thumb_small is cached, its local path wins even when
        /// ThumbOnline is set.
        /// </summary>
        static string GetFileInfoThumb(Models.FileInfoModel file)
        {
            #region 本地图片
            var PathLocal = Helper.FileHelper.CacheImagePathFind(file.thumb_big);
            if (PathLocal != null && System.IO.File.Exists(PathLocal))
            {
                return PathLocal;
            }
            //pcgif
            PathLocal = Helper.FileHelper.CacheImagePathFind(file.thumb);
            if (PathLocal != null && System.IO.File.Exists(PathLocal))
            {
                return PathLocal;
            }
            //mob
            PathLocal = Helper.FileHelper.CacheImagePathFind(file.thumb_small);
            if (PathLocal != null && System.IO.File.Exists(PathLocal))
            {
                return PathLocal;
            }
            #endregion

            if (!string.IsNullOrWhiteSpace(file.ThumbOnline))
            {
                //网络
                return file.ThumbOnline;
            }
            else
            {
                //无图
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// One browse entry. Path is shown first, UrlDownload is kept after the first request so later
    /// visits skip it, and PathOriginal is set once the download completes.
    /// </summary>
    public class FileInfoUriModel
    {
        /// <summary>
        /// 是否当前显示
        /// </summary>
        public bool IsSelected { get; set; }
        /// <summary>
        /// 绑定的文件信息
        /// </summary>
        public Models.FileInfoModel? FileInfo { get; set; }
        /// <summary>
        /// 预览图地址
        /// </summary>
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// 本地绝对路径之原图
        /// </summary>
        public string? PathOriginal { get; set; }
        /// <summary>
        /// 原图下载地址
        /// </summary>
        public string? UrlDownload { get; set; }
    }

}//end namespace
