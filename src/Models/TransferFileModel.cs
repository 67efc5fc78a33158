/*
 * Runs the app's download and upload queues. At startup it reloads saved tasks in the background.
 * It builds new download tasks from server responses and new upload tasks from local paths, and it
 * keeps only a limited number of tasks running at once. Each DownloadModel or UploadModel reports
 * status changes to Download_DownloadStatusChanged or Upload_UploadStatusChanged. Those handlers
 * remove stopped tasks, start queued Created tasks, recompute the bound counters, save the sender
 * to DownloadDatabase or UploadDatabase, and publish MessageSentEvent messages keyed by view or
 * view-model names. Downloads take one of two routes to AddDownloadTasks: DownLoadFiles, or
 * PrepareTheaterDownloadAsync followed by ExecuteTheaterDownload. Both routes settle a
 * QualityItemModel before any DownloadModel is created.
 */
using Downloader;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.UserControls.Theater.Services;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ObroLio.Resources.Models
{
    /// <summary>
    /// 文件模型
    /// </summary>
    public class TransferFileModel : BindableBase
    {
        /// <summary>
        /// Backing field that the DownloadLst getter creates on first read. The upload field below
        /// works the same way through UploadLst.
        /// </summary>
        private RangeObservableCollection<DownloadModel> _downloadLst;
        private RangeObservableCollection<UploadModel> _uploadLst;
        private readonly IDialogService _dialog;
        private readonly IContainerExtension _container;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Lock shared by both status handlers. Counting free slots and starting Created tasks
        /// happens as one step for each caller, even when one call comes from the constructor's
        /// background task and another from the UI thread.
        /// </summary>
        private readonly object monitor = new();

        /// <summary>
        /// Stores the Prism services and starts the background restore without awaiting it, so both
        /// lists can still be empty right after construction. It then defines the three transfer
        /// commands. Each command expects a boxed int: 0 acts on downloads and 1 on uploads, and
        /// any other value matches neither branch.
        /// </summary>
        public TransferFileModel(IDialogService dialog, IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            _ = Task.Run(() =>
            {
                #region 下载文件加载

                // Restored items are gathered in a local list so the bound collection changes
                // once, on the UI thread, rather than once per saved row.
                var lstDownloads = new List<DownloadModel>();

                DownloadDatabase.GetTable().ForEach(x =>
                {
                    var download = JsonOperation.DeserializeObject<DownloadModel>(x);
                    // Saved rows marked Stopped are skipped. Every other unfinished status is
                    // forced to Paused, so a task saved while Running comes back Paused and
                    // nothing resumes by itself at startup. Completed tasks keep their status.
                    if (download != null && download.Status != DownloadStatus.Stopped)
                    {
                        if (download.Status != DownloadStatus.Completed)
                            download.Status = DownloadStatus.Paused;
                        // The handler is subscribed before the item enters the list, so any later
                        // status change is already counted and saved.
                        download.DownloadStatusChanged += Download_DownloadStatusChanged;
                        download.TryRestoreDownloadPackageFromPersistence();
                        lstDownloads.Add(download);
                    }
                });

                // Dispatcher.Invoke is synchronous, so AddRange has finished before the counters
                // below are computed from the list.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DownloadLst.AddRange(lstDownloads);
                });

                // Called with no sender and no status, so it skips the status branch and only
                // recomputes the counters and notifies the header.
                Download_DownloadStatusChanged();

                #endregion 下载文件加载

                #region 上传文件加载

                // Collects the distinct folder objects seen so far. Uploads that came from one
                // folder can then point at the same DirectoryInfo instance again after
                // deserialisation.
                var lstUploads = new List<UploadModel>();
                var directories = new List<FileInfoModel>();

                UploadDatabase.GetTable().ForEach(x =>
                {
                    var upload = JsonOperation.DeserializeObject<UploadModel>(x);
                    if (upload != null && upload.Status != DownloadStatus.Stopped)
                    {
                        if (upload.Status != DownloadStatus.Completed)
                            upload.Status = DownloadStatus.Paused;

                        // Deserialisation gives every row its own objects, so identity is rebuilt
                        // by comparing JSON text. A single-file upload had DirectoryInfo and
                        // FileInfo as the same object (see UploadFiles), so identical JSON
                        // restores that sharing. Otherwise the first earlier folder with identical
                        // JSON is reused. This matters because the upload handler compares
                        // DirectoryInfo by reference when it computes folder progress.
                        if (JsonConvert.SerializeObject(upload.DirectoryInfo).Equals(JsonConvert.SerializeObject(upload.FileInfo)))
                        {
                            upload.DirectoryInfo = upload.FileInfo;
                        }
                        else
                        {
                            var directory = directories.FirstOrDefault(a => JsonConvert.SerializeObject(a).Equals(JsonConvert.SerializeObject(upload.DirectoryInfo)));
                            if (directory != null)
                                upload.DirectoryInfo = directory;
                            else
                                directories.Add(upload.DirectoryInfo);
                        }

                        // Same wiring as new uploads get in UploadFiles. It lets restored uploads
                        // drive scheduling and post-completion navigation.
                        upload.UploadStatusChanged += Upload_UploadStatusChanged;
                        upload.UploadCompletedNavigated += Upload_UploadCompletedNavigated;
                        lstUploads.Add(upload);
                    }
                });

                Application.Current.Dispatcher.Invoke(() =>
                {
                    UploadLst.AddRange(lstUploads);
                });

                // As with downloads, this only refreshes the upload counters and the header once
                // the restored list is in place.
                Upload_UploadStatusChanged();
                #endregion 上传文件加载
            });

            // A toggle. If any task of the chosen kind is Created or Running, all of those are
            // paused. Otherwise every Paused or Failed task is set back to Created and the queue
            // is refilled.
            TransferPauseCommand = new DelegateCommand<object>((p) =>
            {
                if (p.Equals(0))
                {
                    if (CountDownloading > 0)
                    {
                        // ToList takes a snapshot before executing, because each command changes
                        // the very status the Where filter reads.
                        DownloadLst.Where(x => x.Status == DownloadStatus.Created || x.Status == DownloadStatus.Running).ToList().ForEach(x =>
                        {
                            x.StatusSwitchCommand.Execute("Paused");
                        });
                        // After pausing, the handler is called only to refresh the counts; with no
                        // status it starts nothing.
                        Download_DownloadStatusChanged();
                    }
                    else
                    {
                        DownloadLst.Where(x => x.Status == DownloadStatus.Paused || x.Status == DownloadStatus.Failed).ToList().ForEach(x =>
                        {
                            x.StatusSwitchCommand.Execute("Created");
                        });
                        // Passing Created runs the scheduling branch, which starts up to the
                        // allowed number of the tasks just re-queued. The first item serves only
                        // as the sender that is saved and reported, and it is null when the list
                        // is empty.
                        Download_DownloadStatusChanged(DownloadLst.FirstOrDefault(), DownloadStatus.Created);
                    }
                }
                else if (p.Equals(1))
                {
                    // Same toggle for uploads, driven by CountUploading instead of
                    // CountDownloading.
                    if (CountUploading > 0)
                    {
                        UploadLst.Where(x => x.Status == DownloadStatus.Created || x.Status == DownloadStatus.Running).ToList().ForEach(x =>
                        {
                            x.StatusSwitchCommand.Execute("Paused");
                        });

                        Upload_UploadStatusChanged();
                    }
                    else
                    {
                        UploadLst.Where(x => x.Status == DownloadStatus.Paused || x.Status == DownloadStatus.Failed).ToList().ForEach(x =>
                        {
                            x.StatusSwitchCommand.Execute("Created");
                        });

                        Upload_UploadStatusChanged(UploadLst.FirstOrDefault(), DownloadStatus.Created);
                    }
                }
            });

            // Re-queues only Failed tasks and leaves Paused ones alone, then triggers scheduling
            // the same way the resume path does.
            TransferRetryCommand = new DelegateCommand<object>((p) =>
            {
                if (p.Equals(0))
                {
                    DownloadLst.Where(x => x.Status == DownloadStatus.Failed).ToList().ForEach(x =>
                    {
                        x.StatusSwitchCommand.Execute("Created");
                    });

                    Download_DownloadStatusChanged(DownloadLst.FirstOrDefault(), DownloadStatus.Created);
                }
                else if (p.Equals(1))
                {
                    UploadLst.Where(x => x.Status == DownloadStatus.Failed).ToList().ForEach(x =>
                    {
                        x.StatusSwitchCommand.Execute("Created");
                    });

                    Upload_UploadStatusChanged(UploadLst.FirstOrDefault(), DownloadStatus.Created);
                }
            });

            // Empties the chosen list at once for the UI, then stops the tasks in the background.
            // Because the tasks are already out of the list, the Stopped handler finds no match
            // and removes nothing a second time.
            TransferClearCommand = new DelegateCommand<object>((p) =>
            {
                if (p.Equals(0))
                {
                    // The snapshot keeps the tasks reachable so they can be stopped after the
                    // bound list is cleared.
                    var lst = DownloadLst.ToList();

                    DownloadLst.Clear();

                    Download_DownloadStatusChanged();

                    // The event name is the current content view's URI plus "ViewModel" (the
                    // PrismManager key form), so the message reaches whichever view is on screen.
                    var eventName = $"{_regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal.CurrentEntry.Uri}ViewModel";

                    // Tells whichever content view is on screen that downloads changed. The null
                    // payload means there is no single task to report.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(eventName, new()
                    {
                        { "DownloadStatusChanged", null }
                    }));

                    // Not awaited. Each task is told to stop, and only after the loop does
                    // DownloadDatabase.Clear wipe the saved rows.
                    _ = Task.Run(() =>
                    {
                        lst.ToList().ForEach(x =>
                        {
                            x.StatusSwitchCommand.Execute("Stopped");
                        });

                        DownloadDatabase.Clear();
                    });
                }
                else if (p.Equals(1))
                {
                    var lst = UploadLst.ToList();

                    UploadLst.Clear();

                    Upload_UploadStatusChanged();

                    // For uploads the message always goes to FileInfoContentViewModel, not to the
                    // current journal entry as downloads do.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoContentViewModel, new()
                    {
                        { "UploadStatusChanged", null }
                    }));

                    _ = Task.Run(() =>
                    {
                        lst.ToList().ForEach(x =>
                        {
                            x.StatusSwitchCommand.Execute("Stopped");
                        });

                        UploadDatabase.Clear();
                    });
                }
            });
        }

        #region Bindable

        /// <summary>
        /// Both getters create an empty collection on first read. The setters replace the
        /// collection without raising a property change.
        /// </summary>
        public RangeObservableCollection<DownloadModel> DownloadLst { get => _downloadLst ??= new RangeObservableCollection<DownloadModel>(); set => _downloadLst = value; }
        public RangeObservableCollection<UploadModel> UploadLst { get => _uploadLst ??= new RangeObservableCollection<UploadModel>(); set => _uploadLst = value; }

        private int _countDownloading;
        /// <summary>
        /// Counts tasks that are either queued (Created) or active (Running). Only
        /// Download_DownloadStatusChanged recomputes it, and the pause command reads it to choose
        /// between pausing and resuming.
        /// </summary>
        public int CountDownloading
        {
            get => _countDownloading;
            set
            {
                SetProperty(ref _countDownloading, value);
            }
        }

        private int _countDownloadFailed;
        public int CountDownloadFailed
        {
            get => _countDownloadFailed;
            set
            {
                SetProperty(ref _countDownloadFailed, value);
            }
        }

        private int _countDownloadNotCompleted;
        /// <summary>
        /// Counts every task that is not Completed, including Paused, Failed and Stopped ones.
        /// </summary>
        public int CountDownloadNotCompleted
        {
            get => _countDownloadNotCompleted;
            set
            {
                SetProperty(ref _countDownloadNotCompleted, value);
            }
        }

        private int _countUploading;
        /// <summary>
        /// Upload counterpart of CountDownloading; Upload_UploadStatusChanged recomputes it and the
        /// pause command reads it for p = 1.
        /// </summary>
        public int CountUploading
        {
            get => _countUploading;
            set
            {
                SetProperty(ref _countUploading, value);
            }
        }

        private int _countUploadFailed;
        public int CountUploadFailed
        {
            get => _countUploadFailed;
            set
            {
                SetProperty(ref _countUploadFailed, value);
            }
        }

        private int _countUploadNotCompleted;
        public int CountUploadNotCompleted
        {
            get => _countUploadNotCompleted;
            set
            {
                SetProperty(ref _countUploadNotCompleted, value);
            }
        }

        /// <summary>
        /// Computed on read; SetProperty on its parts does not raise a change for this name. The
        /// handlers publish a "CountTransfer" message to FileInfoHeaderViewModel after each
        /// recompute. Example: 2 downloads Running and 1 upload Created give 2 + 1 = 3.
        /// </summary>
        public int CountTransfer => CountDownloading + CountUploading;

        /// <summary>
        /// Same pattern as CountTransfer, summing Failed downloads and Failed uploads.
        /// </summary>
        public int CountTransferFailed => CountDownloadFailed + CountUploadFailed;

        #endregion Bindable

        public DelegateCommand<object> TransferPauseCommand { get; set; }

        public DelegateCommand<object> TransferRetryCommand { get; set; }

        public DelegateCommand<object> TransferClearCommand { get; set; }
        /// <summary>
        /// async void, so callers cannot await it or catch its errors. If the first file has a
        /// non-blank id, it downloads that file's history version and ignores the rest of the list.
        /// Otherwise it asks the server for download links for all files, settles a quality for
        /// each one, and queues them through AddDownloadTasks. Server errors are shown in a
        /// TooltipView dialog.
        /// </summary>
        public async void DownLoadFiles(List<FileInfoModel> files, string? path = null, bool isPreview = false, TheaterDownloadMetadata? theaterMetadata = null)
        {
            // A null path falls back to the configured download folder.
            path ??= App.GlobalVariable.SettingConstant.DownloadPath;

            var historyFile = files.FirstOrDefault();
            if (historyFile != null && !string.IsNullOrWhiteSpace(historyFile.id))
            {
                // Only the first file's identifiers are sent, so a history request always concerns
                // exactly one file.
                var info = await FbInterface.File_history_downloadAsync(
                    historyFile.fid,
                    historyFile.id,
                    historyFile.fid_share,
                    historyFile.uid_original);

                var downloadList = IFHandle.Analyze<List<FileInfoDownloadModel>>(info, out var msgP);
                if (downloadList?.FirstOrDefault() is { } downloadItem)
                {
                    // Prefixes the name with the file's update_time, read as seconds after
                    // 1970-01-01 with no time-zone conversion. Example: update_time 86400 turns
                    // report.pdf into "70-01-02 00:00:00_report.pdf" before FilePathSwitch runs.
                    downloadItem.file_name = $"{new DateTime(1970, 1, 1).AddSeconds(historyFile.update_time):yy-MM-dd HH:mm:ss}_{downloadItem.file_name}";
                    downloadItem.file_name = FileHelper.FilePathSwitch(downloadItem.file_name);

                    // The Id is one more than the largest existing Id, or 1 for an empty list.
                    // This item keeps the server's download_url and never goes through quality
                    // selection.
                    var downloadOperation = new DownloadModel
                    {
                        Id = DownloadLst.Count > 0 ? DownloadLst.Max(x => x.Id) + 1 : 1,
                        FileInfo = downloadItem,
                        UrlFileInfo = downloadItem.download_url ?? string.Empty,
                        PathFileInfo = FileHelper.NormalizeDownloadFilePath(Path.Combine(path, FileHelper.SanitizeRelativePath(downloadItem.path ?? string.Empty), downloadItem.file_name))
                    };

                    downloadOperation.DownloadStatusChanged += Download_DownloadStatusChanged;

                    DownloadLst.Add(downloadOperation);

                    TheaterOfflineService.EnsureOfflineMediaFromDownload(downloadOperation);

                    downloadOperation.StatusSwitchCommand.Execute(DownloadStatus.Created);
                }
                else
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        { "Msg", msgP }
                    });
                }

                // Returning here keeps the normal multi-file path below from also running.
                return;
            }

            // Files are marked Created while the request is pending. They go back to None on a
            // server error or when the quality dialog ends without a choice.
            files.ForEach(file => file.StatusDownload = DownloadStatus.Created);

            // fid_share and uid_original come from the first file only, so all files are sent as
            // one share and owner. The list must not be empty here, because First() is read.
            var infos = await FbInterface.File_downloadAsync(
                [.. files.Cast<FileInfoModel>().Select(item => item.fid_original)],
                files.First().fid_share,
                files.First().uid_original);

            var downloadLists = IFHandle.Analyze<List<FileInfoDownloadModel>>(infos, out var msg);
            if (downloadLists != null)
            {
                // Builds one plan per returned download, holding the download, the source file it
                // maps back to, and its quality choices.
                HlsDownloadHelper.EnrichDownloadsFromResponse(infos, downloadLists);
                var qualityPlans = new List<(FileInfoDownloadModel Download, FileInfoModel ContextFile, List<QualityItemModel> Choices)>();

                foreach (var download in downloadLists)
                {
                    var contextFile = HlsDownloadHelper.ResolveDownloadContextFile(download, files);
                    download.file_name = FileHelper.FilePathSwitch(download.file_name);

                    var choices = HlsDownloadHelper.BuildDownloadQualityChoices(download);
                    // When the server's choices do not call for a dialog and the file is a video,
                    // the playback quality list is fetched too. It replaces the server's choices
                    // only if it offers more options. Example: 1 server choice against 3 playback
                    // choices keeps the 3.
                    if (!HlsDownloadHelper.ShouldShowQualityDialog(download, choices) && HlsDownloadHelper.IsVideoFile(contextFile))
                    {
                        var quality = await VideoQualityHelper.FetchQualityListAsync(contextFile);
                        if (quality.qualityLst != null)
                        {
                            var fromPlayback = HlsDownloadHelper.BuildChoicesFromPlaybackList(quality.qualityLst, download.file_name);
                            if (fromPlayback.Count > choices.Count)
                                choices = fromPlayback;
                        }
                    }

                    choices = HlsDownloadHelper.MergeOrgChoiceFromDownload(download, choices);
                    qualityPlans.Add((download, contextFile, choices));
                }

                // The quality dialog appears only when exactly one file was requested and its
                // choices call for it. A batch of several files never prompts and gets default
                // qualities.
                if (qualityPlans.Count == 1 && HlsDownloadHelper.ShouldShowQualityDialog(qualityPlans[0].Download, qualityPlans[0].Choices))
                {
                    var singleFile = qualityPlans[0].Download;
                    var contextFile = qualityPlans[0].ContextFile;
                    var qualityList = qualityPlans[0].Choices;
                    _dialog.ShowDialog(PrismManager.TransferDownloadQualityView, 
                        new DialogParameters { { "value", qualityList } },
                        args =>
                        {
                            // Only Yes with a selected QualityItemModel queues the download. Any
                            // other result falls through and resets the source file's status to
                            // None.
                            if (args.Result == ButtonResult.Yes)
                            {
                                if (args.Parameters.GetValue<QualityItemModel>("value") is { } selectedQuality)
                                {
                                    ApplySelectedDownloadQuality(singleFile, selectedQuality);
                                    AddDownloadTasks(new List<FileInfoDownloadModel> { singleFile }, path, isPreview, files, theaterMetadata);
                                    return;
                                }
                            }

                            contextFile.StatusDownload = DownloadStatus.None;
                        });
                    // Returns at once because the download is queued later, inside the dialog
                    // callback, if at all.
                    return;
                }

                // Downloads with no choices keep the server's download_url unchanged.
                foreach (var (download, _, qualityList) in qualityPlans)
                {
                    var quality = PickDefaultDownloadQuality(qualityList);
                    if (quality != null)
                        ApplySelectedDownloadQuality(download, quality);
                }

                AddDownloadTasks(downloadLists, path, isPreview, files, theaterMetadata);
            }
            else
            {
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                {
                    { "Msg", msg }
                });

                files.ForEach(file => file.StatusDownload = DownloadStatus.None);
            }
        }

        /// <summary>
        /// Clones the chosen quality under the download's file name and points download_url at that
        /// quality's stream. file_size is replaced only when the quality reports a positive size.
        /// AddDownloadTasks later reads SelectedDownloadQuality instead of rebuilding a snapshot.
        /// </summary>
        private static void ApplySelectedDownloadQuality(FileInfoDownloadModel download, QualityItemModel quality)
        {
            var selected = HlsDownloadHelper.CloneSelectedQuality(quality, download.file_name);
            download.download_url = HlsDownloadHelper.ResolveItemStreamUrl(selected) ?? string.Empty;
            if (selected.file_size > 0)
                download.file_size = selected.file_size;
            download.SelectedDownloadQuality = selected;
        }

        /// <summary>
        /// Returns null for an empty list. The preferred quality comes from the saved "Quality"
        /// value if it parses as a VideoQualityEnum, otherwise from the first configured
        /// SettingConstant.Quality entry, otherwise OneK. It returns the first exact match, else
        /// the first HLS choice, else the first non-HLS one. Example: for [ORG non-HLS, HLS 720]
        /// with OneK preferred and absent, the HLS 720 entry wins.
        /// </summary>
        private static QualityItemModel? PickDefaultDownloadQuality(List<QualityItemModel> choices)
        {
            if (choices.Count == 0)
                return null;

            var preferred = VideoQualityEnum.OneK;
            if (UserInfoDatabase.GetItem("Quality") is { } saved && Enum.TryParse(saved, out VideoQualityEnum parsed))
                preferred = parsed;
            else if (App.GlobalVariable.SettingConstant.Quality?.FirstOrDefault() is { } preferredQuality)
                preferred = preferredQuality.Quality;

            return choices.FirstOrDefault(x => x.qly == preferred)
                ?? choices.FirstOrDefault(x => x.isHLS)
                ?? choices.FirstOrDefault(x => !x.isHLS)
                ?? choices.First();
        }

        /// <summary>
        /// Turns resolved downloads into DownloadModel tasks, marks them Created, saves them in the
        /// background, appends them to DownloadLst, and runs scheduling once for the whole batch.
        /// </summary>
        private void AddDownloadTasks(List<FileInfoDownloadModel> downloads, string path, bool isPreview, List<FileInfoModel>? sourceFiles = null, TheaterDownloadMetadata? theaterMetadata = null)
        {
            // Ids continue from the current maximum. Example: with a maximum of 7 and two
            // downloads, the pre-increment below gives 8 and 9, and an empty list starts at 1.
            var downloadId = DownloadLst.Count > 0 ? DownloadLst.Max(x => x.Id) : 0;
            var downloadLst = new List<DownloadModel>();

            foreach (var download in downloads)
            {
                var contextFile = sourceFiles == null
                    ? null
                    : HlsDownloadHelper.ResolveDownloadContextFile(download, sourceFiles);

                // Downloads that never went through ApplySelectedDownloadQuality get a snapshot
                // rebuilt from their own download_url.
                var selectedQuality = download.SelectedDownloadQuality ?? BuildQualitySnapshot(download);
                string? m3u8 = HlsDownloadHelper.ResolveM3u8Url(selectedQuality);
                bool isHls = HlsDownloadHelper.IsHlsQualityItem(selectedQuality);

                // Applied only when the download could be matched to one of the caller's source
                // files.
                if (contextFile != null)
                    FileParentListHelper.ApplySubscribeContext(download, contextFile);

                // HLS tasks download from the m3u8 URL, and other tasks from the quality's stream
                // URL. A missing URL becomes an empty string. Explicit theater metadata takes
                // priority over metadata derived from the source file, or from the download itself
                // when no source file matched.
                var downloadOperation = new DownloadModel
                {
                    Id = ++downloadId,
                    FileInfo = download,
                    IsPreview = isPreview,
                    IsM3u8Download = isHls,
                    M3u8Url = m3u8 ?? string.Empty,
                    UrlFileInfo = isHls ? m3u8 ?? string.Empty : HlsDownloadHelper.ResolveItemStreamUrl(selectedQuality) ?? string.Empty,
                    PathFileInfo = HlsDownloadHelper.ResolveOutputPath(download, selectedQuality, path),
                    SelectedQuality = selectedQuality.quality,
                    QualitySnapshot = selectedQuality,
                    HlsWorkKey = HlsDownloadHelper.BuildHlsWorkKey(download),
                    SelectedHlsAudioValues = HlsDownloadHelper.GetAudioLanguagePriority(),
                    TheaterMetadata = theaterMetadata ?? BuildTheaterMetadataFromFile(contextFile ?? download)
                };
                downloadOperation.DownloadStatusChanged += Download_DownloadStatusChanged;
                downloadLst.Add(downloadOperation);
            }

            // Statuses are set to Created before the tasks join DownloadLst, so the scheduling
            // call at the end sees them as queued.
            downloadLst.ForEach(x =>
            {
                x.StatusSwitchCommand.Execute("Created");
                TheaterOfflineService.EnsureOfflineMediaFromDownload(x);
            });

            // Not awaited; saving to the database runs alongside the UI update.
            _ = Task.Run(() =>
            {
                downloadLst.ForEach(DownloadDatabase.SetItem);
            });

            DownloadLst.AddRange(downloadLst);

            // Passing Created runs the scheduling branch once, so up to the allowed number of the
            // new tasks start. The first new task is the sender that is saved and reported.
            Download_DownloadStatusChanged(downloadLst.FirstOrDefault(), DownloadStatus.Created);
        }

        /// <summary>
        /// Returns null unless the file has bind_imdb_info with a non-blank imdb_id. When a parent
        /// entry with its own imdb_id exists, title, poster and rating switch to the parent's
        /// values, falling back to the child's where the parent's are null. media_type becomes the
        /// parent's type, or 2 if that is not positive, while season and episode always come from
        /// the child.
        /// </summary>
        private static TheaterDownloadMetadata? BuildTheaterMetadataFromFile(FileInfoModel? file)
        {
            if (file?.bind_imdb_info == null || string.IsNullOrWhiteSpace(file.bind_imdb_info.imdb_id))
                return null;

            var info = file.bind_imdb_info;
            var meta = new TheaterDownloadMetadata
            {
                imdb_id = info.imdb_id ?? string.Empty,
                parent_imdb_id = info.parent_imdb_id ?? string.Empty,
                title = info.title ?? string.Empty,
                poster = info.poster ?? string.Empty,
                rating = info.rating ?? string.Empty,
                season = info.season,
                episode = info.episode,
                media_type = info.type
            };

            if (info.parent_imdb_info != null && !string.IsNullOrWhiteSpace(info.parent_imdb_info.imdb_id))
            {
                meta.parent_imdb_id = info.parent_imdb_info.imdb_id;
                meta.title = info.parent_imdb_info.title ?? meta.title;
                meta.poster = info.parent_imdb_info.poster ?? meta.poster;
                meta.rating = info.parent_imdb_info.rating ?? meta.rating;
                meta.media_type = info.parent_imdb_info.type > 0 ? info.parent_imdb_info.type : 2;
            }

            return meta;
        }

        /// <summary>
        /// Tries three sources in order. First, the choice whose stream URL equals download_url,
        /// ignoring case. Next, the default pick from the same choices. Last, a synthesised item
        /// labelled "HLS" when download_url is an HLS stream and "ORG" otherwise. A non-HLS item
        /// also gets org and final_org set to 1, and an HLS item copies the URL into m3u8_url.
        /// Every result is cloned under the download's file name.
        /// </summary>
        private static QualityItemModel BuildQualitySnapshot(FileInfoDownloadModel fileInfo)
        {
            var choices = HlsDownloadHelper.BuildDownloadQualityChoices(fileInfo);
            var matched = choices.FirstOrDefault(x =>
            {
                var url = HlsDownloadHelper.ResolveItemStreamUrl(x);
                return !string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(fileInfo.download_url) && string.Equals(url, fileInfo.download_url, StringComparison.OrdinalIgnoreCase);
            });
            if (matched != null)
                return HlsDownloadHelper.CloneSelectedQuality(matched, fileInfo.file_name);

            var fallback = PickDefaultDownloadQuality(choices);
            if (fallback != null)
                return HlsDownloadHelper.CloneSelectedQuality(fallback, fileInfo.file_name);

            var item = new QualityItemModel
            {
                download_url = fileInfo.download_url,
                file_name = fileInfo.file_name,
                file_size = fileInfo.file_size,
                quality = HlsDownloadHelper.IsHlsStreamUrl(fileInfo.download_url) ? "HLS" : "ORG"
            };

            if (!HlsDownloadHelper.IsHlsStreamUrl(fileInfo.download_url))
            {
                item.org = 1;
                item.final_org = 1;
            }

            if (HlsDownloadHelper.IsHlsStreamUrl(fileInfo.download_url))
                item.m3u8_url = fileInfo.download_url;

            return HlsDownloadHelper.CloneSelectedQuality(item, fileInfo.file_name);
        }

        /// <summary>
        /// Serves as the event handler for each DownloadModel and is also called directly: with no
        /// arguments it only refreshes counts, and with Created it refills running slots. For a
        /// real status change it handles removal or completion first, then scheduling, then
        /// notifications. Counters, the header message and saving happen on every call.
        /// </summary>
        private void Download_DownloadStatusChanged(object? sender = null, DownloadStatus? e = null)
        {
            if (e != null)
            {
                if (e == DownloadStatus.Stopped)
                {
                    // A Stopped task is removed on the UI thread and its offline theater media
                    // cleanup is attempted. A task that is already gone, as after the clear
                    // command, is ignored.
                    var downloadStopped = DownloadLst.FirstOrDefault(x => x == sender);
                    if (downloadStopped != null)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            DownloadLst.Remove(downloadStopped);
                            TheaterOfflineService.TryCleanupOfflineMediaAfterDownloadRemoved(downloadStopped);
                        });
                    }
                }
                else if (e == DownloadStatus.Completed)
                {
                    if (sender is DownloadModel downloadModel)
                    {
                        // Numbers completions in order. Example: if the highest IdCompleted in the
                        // list is 4, this task gets 5. Subtitle fetching then starts and is not
                        // awaited.
                        downloadModel.IdCompleted = DownloadLst.Max(x => x.IdCompleted) + 1;
                        _ = DownloadSubtitleHelper.TryAutoDownloadSubtitlesAsync(downloadModel);
                    }

                    // Asks TransferUseView to refresh its download view source, but only if the
                    // task is still in the list.
                    if (DownloadLst.Any(x => x == sender))
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TransferUseView, new()
                        {
                            { "CollectionViewSourceDownload", null }
                        }));
                }

                // Every status except None and Running frees or adds work, so the queue is
                // refilled. Up to UploadCount or DownloadCount + 1 - running tasks start, capped
                // by the number of Created tasks. Example: DownloadCount 2, 1 Running and 5
                // Created gives 2 + 1 - 1 = 2 starts. A zero or negative result starts nothing.
                if (e != DownloadStatus.None && e != DownloadStatus.Running)
                {
                    lock (monitor)
                    {
                        int count = App.GlobalVariable.SettingConstant.DownloadCount + 1 - DownloadLst.Count(x => x.Status == DownloadStatus.Running);

                        if (DownloadLst.Count(x => x.Status == DownloadStatus.Created) < count)
                        {
                            count = DownloadLst.Count(x => x.Status == DownloadStatus.Created);
                        }

                        // Each pass re-queries the first Created task, so a pass starts the next
                        // task only once the previous one has left Created.
                        for (var i = 0; i < count; i++)
                        {
                            var download = DownloadLst.FirstOrDefault(x => x.Status == DownloadStatus.Created);
                            download?.StatusSwitchCommand.Execute(DownloadStatus.Running);
                        }
                    }
                }

                // The on-screen content view gets the finished or stopped task itself as the
                // payload.
                if (e == DownloadStatus.Stopped || e == DownloadStatus.Completed)
                {
                    var eventName = $"{_regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal.CurrentEntry.Uri}ViewModel";

                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(eventName, new()
                    {
                        { "DownloadStatusChanged", sender }
                    }));
                }
            }

            CountDownloading = DownloadLst.Count(x => x.Status == DownloadStatus.Created || x.Status == DownloadStatus.Running);
            CountDownloadFailed = DownloadLst.Count(x => x.Status == DownloadStatus.Failed);
            CountDownloadNotCompleted = DownloadLst.Count(x => x.Status != DownloadStatus.Completed);

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderViewModel, new()
            {
                { "CountTransfer", null }
            }));

            // Saves the sender after every call; sender is null when the call comes without one.
            DownloadDatabase.SetItem(sender as DownloadModel);

            // Any status change that has a DownloadModel sender is also broadcast under the
            // "TheaterDownload" key.
            if (sender is DownloadModel theaterDownload && e != null)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary("TheaterDownload", new()
                {
                    { "DownloadStatusChanged", theaterDownload }
                }));
            }
        }

        /// <summary>
        /// First step of the two-step theater download. It requests a link for one file and returns
        /// a plan with the choices and whether the user must pick one; no DownloadModel is created
        /// yet. An empty or failed response resets the file's status and returns a null plan with
        /// the server code.
        /// </summary>
        public async Task<(TheaterDownloadPrepareResult? Plan, CodeMsgModel Code)> PrepareTheaterDownloadAsync(FileInfoModel file)
        {
            file.StatusDownload = DownloadStatus.Created;

            var info = await FbInterface.File_downloadAsync(
                new[] { file.fid_original },
                file.fid_share,
                file.uid_original);

            var downloadList = IFHandle.Analyze<List<FileInfoDownloadModel>>(info, out var code);
            if (downloadList == null || downloadList.Count == 0)
            {
                file.StatusDownload = DownloadStatus.None;
                return (null, code);
            }

            HlsDownloadHelper.EnrichDownloadsFromResponse(info, downloadList);
            var downloadItem = downloadList[0];
            var contextFile = HlsDownloadHelper.ResolveDownloadContextFile(downloadItem, new List<FileInfoModel> { file });
            downloadItem.file_name = FileHelper.FilePathSwitch(downloadItem.file_name);

            var choices = HlsDownloadHelper.BuildDownloadQualityChoices(downloadItem);
            if (!HlsDownloadHelper.ShouldShowQualityDialog(downloadItem, choices) && HlsDownloadHelper.IsVideoFile(contextFile))
            {
                var quality = await VideoQualityHelper.FetchQualityListAsync(contextFile);
                if (quality.qualityLst != null)
                {
                    // Unlike DownLoadFiles, the playback list is merged with offline downloads
                    // before it is compared with the server's choices.
                    var qualityList = VideoQualityHelper.MergeWithOfflineDownloads(quality.qualityLst, contextFile);
                    var fromPlayback = HlsDownloadHelper.BuildChoicesFromPlaybackList(qualityList, downloadItem.file_name);
                    if (fromPlayback.Count > choices.Count)
                        choices = fromPlayback;
                }
            }

            // RequireQualitySelection is computed after this merge, so the choice list as finally
            // built decides whether a pick is needed.
            choices = HlsDownloadHelper.MergeOrgChoiceFromDownload(downloadItem, choices);

            return (new TheaterDownloadPrepareResult
            {
                DownloadFile = downloadItem,
                ContextFile = contextFile,
                Choices = choices,
                RequireQualitySelection = HlsDownloadHelper.ShouldShowQualityDialog(downloadItem, choices)
            }, code);
        }

        /// <summary>
        /// Second step of the theater flow, fed by a plan from PrepareTheaterDownloadAsync. A plan
        /// that needs a selection but receives none counts as cancelled and resets the file's
        /// status. Otherwise the quality is applied and one non-preview task is queued.
        /// </summary>
        public void ExecuteTheaterDownload(
            TheaterDownloadPrepareResult plan,
            QualityItemModel? selectedQuality,
            FileInfoModel sourceFile,
            TheaterDownloadMetadata? theaterMetadata,
            string? path = null)
        {
            path ??= App.GlobalVariable.SettingConstant.DownloadPath;

            if (plan.RequireQualitySelection)
            {
                if (selectedQuality == null)
                {
                    plan.ContextFile.StatusDownload = DownloadStatus.None;
                    return;
                }

                ApplySelectedDownloadQuality(plan.DownloadFile, selectedQuality);
            }
            else
            {
                // A plan that needs no selection gets the same default pick a multi-file batch
                // uses.
                var quality = PickDefaultDownloadQuality(plan.Choices);
                if (quality != null)
                    ApplySelectedDownloadQuality(plan.DownloadFile, quality);
            }

            AddDownloadTasks(
                new List<FileInfoDownloadModel> { plan.DownloadFile },
                path,
                false,
                new List<FileInfoModel> { sourceFile },
                theaterMetadata);
        }

        /// <summary>
        /// Builds upload tasks from local paths that exist. Each file becomes a task whose FileInfo
        /// and DirectoryInfo are the same object. A folder contributes one task per file from
        /// DirectoryFileTraversal and one per folder from DirectoryEmptyTraversal, all sharing one
        /// DirectoryUpload object. Paths that are neither a file nor a folder are skipped.
        /// </summary>
        public void UploadFiles(FileInfoModel fileParent, List<string> paths)
        {
            // Ids continue from the largest upload Id, as download Ids do in AddDownloadTasks.
            var id = 0;

            if (UploadLst.Count > 0)
            {
                id = UploadLst.Max(x => x.Id);
            }

            var filesUpload = new List<FileInfoModel>();
            var uploadLst = new List<UploadModel>();

            paths.ForEach(path =>
            {
                if (File.Exists(path))
                {
                    var fileInfo = new FileInfo(path);
                    // A JSON round trip gives each task its own copy of fileParent, so later edits
                    // never reach fileParent or sibling tasks.
                    if (JsonConvert.DeserializeObject<FileInfoModel>(JsonConvert.SerializeObject(fileParent)) is { } fileLocal)
                    {
                        fileLocal.is_dir = 0;
                        fileLocal.file_name = fileInfo.Name;
                        fileLocal.path = fileInfo.FullName;
                        fileLocal.file_size = fileInfo.Length;
                        fileLocal.ext = fileInfo.Extension.Replace(".", string.Empty);
                        // Seconds since 1970 computed from local wall-clock time; DateTime.Now is
                        // not converted to UTC first.
                        fileLocal.update_time = (int)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
                        // When uid_original is 0, uid falls back to the signed-in user's uid_org,
                        // or 0 if there is no user info.
                        if (fileLocal.uid_original == 0)
                            fileLocal.uid = App.GlobalVariable.UserInfo?.uid_org ?? 0;
                        fileLocal.StatusUpload = DownloadStatus.Created;

                        // Items whose reason is "auto" are still uploaded but left out of
                        // filesUpload, the list that is deselected and reported to the content
                        // view. A null reason counts as not "auto".
                        if (!fileLocal.reason?.Equals("auto") ?? true)
                            filesUpload.Add(fileLocal);

                        var upload = new UploadModel
                        {
                            Id = ++id,
                            DirectoryInfo = fileLocal,
                            FileInfo = fileLocal
                        };

                        upload.UploadStatusChanged += Upload_UploadStatusChanged;
                        upload.UploadCompletedNavigated += Upload_UploadCompletedNavigated;
                        uploadLst.Add(upload);
                    }
                }
                else if (Directory.Exists(path))
                {
                    var directory = new DirectoryInfo(path);
                    if (JsonConvert.DeserializeObject<FileInfoModel>(JsonConvert.SerializeObject(fileParent)) is { } DirectoryUpload)
                    {
                        DirectoryUpload.file_name = directory.Name;
                        DirectoryUpload.path = directory.FullName;
                        DirectoryUpload.update_time = (int)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
                        DirectoryUpload.StatusUpload = DownloadStatus.Created;

                        // The folder is reported to the content view, but no upload task is
                        // created for the folder entry itself.
                        filesUpload.Add(DirectoryUpload);

                        // 文件上传 - 文件
                        FileHelper.DirectoryFileTraversal(directory).ForEach(fileLocal =>
                        {
                            if (JsonConvert.DeserializeObject<FileInfoModel>(JsonConvert.SerializeObject(fileParent)) is { } fileInfoModel)
                            {
                                fileInfoModel.is_dir = 0;
                                fileInfoModel.file_name = fileLocal.Name;
                                fileInfoModel.path = fileLocal.FullName;
                                fileInfoModel.file_size = fileLocal.Length;
                                fileInfoModel.ext = fileLocal.Extension.Replace(".", string.Empty);
                                fileInfoModel.update_time = (int)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
                                // Builds the remote folder from fileParent.path plus the file's
                                // folder relative to the uploaded folder's parent, then converts
                                // backslashes and collapses "//". Example: fileParent.path
                                // "/docs", uploading C:\a\photos, file in C:\a\photos\2 gives
                                // "/docs/photos/2".
                                fileInfoModel.pathUpload = (fileParent.path + fileLocal.Directory?.FullName.Replace(directory.Parent?.FullName ?? string.Empty, string.Empty).Replace("\\", "/")).Replace("//", "/");

                                var upload = new UploadModel
                                {
                                    Id = ++id,
                                    DirectoryInfo = DirectoryUpload,
                                    FileInfo = fileInfoModel
                                };

                                upload.UploadStatusChanged += Upload_UploadStatusChanged;
                                upload.UploadCompletedNavigated += Upload_UploadCompletedNavigated;
                                uploadLst.Add(upload);
                            }
                        });

                        // 文件上传 - 目录
                        FileHelper.DirectoryEmptyTraversal(directory).ForEach(fileLocal =>
                        {
                            // These entries keep fileParent's is_dir value and use the folder's
                            // own path. Example: C:\a\photos\empty under "/docs" gives
                            // "/docs/photos/empty".
                            if (JsonConvert.DeserializeObject<FileInfoModel>(JsonConvert.SerializeObject(fileParent)) is { } fileInfoModel)
                            {
                                fileInfoModel.file_name = fileLocal.Name;
                                fileInfoModel.path = fileLocal.FullName;
                                fileInfoModel.update_time = (int)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
                                fileInfoModel.pathUpload = (fileParent.path + fileLocal.FullName.Replace(directory.Parent?.FullName ?? string.Empty, string.Empty).Replace("\\", "/")).Replace("//", "/");
                                
                                var upload = new UploadModel
                                {
                                    Id = ++id,
                                    DirectoryInfo = DirectoryUpload,
                                    FileInfo = fileInfoModel
                                };

                                upload.UploadStatusChanged += Upload_UploadStatusChanged;
                                upload.UploadCompletedNavigated += Upload_UploadCompletedNavigated;
                                uploadLst.Add(upload);
                            }
                        });
                    }
                }
            });

            // Drops file tasks whose path text after the last '.' makes IsChineseCharacter return
            // true. Folder entries (is_dir not 0) are kept.
            uploadLst.Where(x => x.FileInfo.is_dir == 0 && x.FileInfo.path.Split(".").LastOrDefault().IsChineseCharacter()).ToList().ForEach(x =>
            {
                uploadLst.Remove(x);
            });

            // Returns before any status change, saving or message when nothing is left to upload.
            if (!uploadLst.Any())
            {
                return;
            }

            // The same order as AddDownloadTasks: mark Created, save in the background, append,
            // then refill slots once for the batch.
            uploadLst.ForEach(x => x.StatusSwitchCommand.Execute("Created"));

            _ = Task.Run(() =>
            {
                uploadLst.ForEach(x =>
                {
                    UploadDatabase.SetItem(x);
                });
            });

            UploadLst.AddRange(uploadLst);

            Upload_UploadStatusChanged(uploadLst.FirstOrDefault(), DownloadStatus.Created);

            // Clears the selection on the reported items before the content view receives them.
            filesUpload.ForEach(x => x.IsSelected = false);

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoContentViewModel, new()
            {
                { "UploadStatusChanged", filesUpload }
            }));
        }

        /// <summary>
        /// Upload counterpart of the download handler: it removes Stopped tasks, numbers
        /// completions, tracks folder progress, drops failed "auto" uploads, refills slots, then
        /// updates counters, notifies the header and saves the sender. Unlike downloads, removal
        /// does no offline media cleanup and there is no theater broadcast.
        /// </summary>
        private void Upload_UploadStatusChanged(object? sender = null, DownloadStatus? e = null)
        {
            if (e != null)
            {
                if (e == DownloadStatus.Stopped)
                {
                    var uploadStopped = UploadLst.FirstOrDefault(x => x == sender);
                    if (uploadStopped != null)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            UploadLst.Remove(uploadStopped);
                        });
                    }
                }
                else if (e == DownloadStatus.Completed)
                {
                    if (sender is UploadModel uploadModel)
                        uploadModel.IdCompleted = UploadLst.Max(x => x.IdCompleted) + 1;

                    if (UploadLst.Any(x => x == sender))
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TransferUseView, new()
                        {
                            { "CollectionViewSourceUpload", null }
                        }));
                }

                if (e == DownloadStatus.Stopped || e == DownloadStatus.Completed)
                {
                    if (sender is UploadModel uploadCompleted)
                    {
                        // Applies only to files inside a shared folder object that has more than
                        // one task in the list. Progress is completed tasks times 100 divided by
                        // all of that folder's tasks. Example: 3 of 4 gives 75, which is stored on
                        // the folder. At 100 the content view is notified instead.
                        if (uploadCompleted.FileInfo != uploadCompleted.DirectoryInfo && UploadLst.Count(x => x.DirectoryInfo == uploadCompleted.DirectoryInfo) > 1)
                        {
                            var progressPercentage = UploadLst.Count(x => x.Status == DownloadStatus.Completed && x.DirectoryInfo == uploadCompleted.DirectoryInfo) * 100.0 / UploadLst.Count(x => x.DirectoryInfo == uploadCompleted.DirectoryInfo);

                            if (progressPercentage != 100)
                            {
                                uploadCompleted.DirectoryInfo.ProgressPercentage = progressPercentage;
                            }
                            else
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoContentViewModel, new()
                                {
                                    { "UploadStatusChanged", sender }
                                }));
                            }
                        }
                        else if (!uploadCompleted.FileInfo.reason?.Equals("auto") ?? true)
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoContentViewModel, new()
                            {
                                { "UploadStatusChanged", sender }
                            }));
                        }
                    }
                }

                if (e == DownloadStatus.Failed)
                {
                    if (sender is UploadModel upload)
                    {
                        // A failed upload whose reason is "auto" is removed from the list on the
                        // UI thread; other failed uploads stay for retry.
                        if (upload.FileInfo.reason?.Equals("auto") ?? false)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                UploadLst.Remove(upload);
                            });
                        }
                    }
                }

                if (e != DownloadStatus.None && e != DownloadStatus.Running)
                {
                    lock (monitor)
                    {
                        // Same slot formula as downloads, using UploadCount.
                        int count = App.GlobalVariable.SettingConstant.UploadCount + 1 - UploadLst.Count(x => x.Status == DownloadStatus.Running);

                        if (UploadLst.Count(x => x.Status == DownloadStatus.Created) < count)
                        {
                            count = UploadLst.Count(x => x.Status == DownloadStatus.Created);
                        }

                        for (var i = 0; i < count; i++)
                        {
                            var upload = UploadLst.FirstOrDefault(x => x.Status == DownloadStatus.Created);
                            upload?.StatusSwitchCommand.Execute(DownloadStatus.Running);
                        }
                    }
                }
            }

            CountUploading = UploadLst.Count(x => x.Status == DownloadStatus.Created || x.Status == DownloadStatus.Running);
            CountUploadFailed = UploadLst.Count(x => x.Status == DownloadStatus.Failed);
            CountUploadNotCompleted = UploadLst.Count(x => x.Status != DownloadStatus.Completed);

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderViewModel, new()
            {
                { "CountTransfer", null }
            }));

            UploadDatabase.SetItem(sender as UploadModel);
        }

        /// <summary>
        /// Runs when an upload asks to navigate after completing. It closes the transfer view with
        /// No, tells the header to pop the transfer panel, and opens FileInfoContentView with the
        /// int payload passed as fid of an "Unknown" FileInfoModel. After navigation it hands the
        /// region's journal to the main window.
        /// </summary>
        private void Upload_UploadCompletedNavigated(object sender, int e)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TransferViewModel, new()
            {
                { "RequestClose", ButtonResult.No }
            }));

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView, new()
            {
                { "PopTransfer", null }
            }));

            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new()
                {
                    { "Journal", args.Context.NavigationService.Journal }
                }));
            }, new()
            {
                { "Unknown", new FileInfoModel { fid = e } }
            });
        }

        /// <summary>
        /// Passes the completed download and this model's services to
        /// VideoQualityHelper.PlayCompletedDownload.
        /// </summary>
        public void OpenCompletedDownload(DownloadModel download)
        {
            VideoQualityHelper.PlayCompletedDownload(
                download,
                _dialog,
                _container,
                _regionManager,
                _eventAggregator);
        }
    }
}
