/*
 * Watches the configured download folder and reacts when a downloaded file changes or is renamed
 * on disk, either refreshing its stored hash or re-uploading the edited file to the folder it came
 * from. The constructor starts watching at once. StartWatcher also scans the folder in the
 * background for files that no longer match their download record, queues them and, when
 * IsSynchronous is set, asks the user through a navigation request. The scan and the change
 * handler compare ComputeHashFile with the stored hash, using Oss2ComputeHashFile to tell a
 * hash-format difference from a real edit.
 */
using Downloader;
using Prism.Events;
using Prism.Regions;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Models;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ObroLio.Resources.Helper;

public class OfflineWatcherModel
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IRegionManager _regionManager;
    /// <summary>
    /// Holds paths the background scan found modified until GetTempFilePath drains them.
    /// </summary>
    private readonly Queue<string> PathQueue = new();

    private Hashtable TempWatchers;

    public OfflineWatcherModel(IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        StartWatcher();
    }

    public bool StartWatcher()
    {
        try
        {
            // A watcher is created only when none exists and the download folder is present; a
            // missing folder leaves the table empty.
            if (TempWatchers is not { Count: > 0 })
            {
                var index = 0;
                TempWatchers = new Hashtable();
                if (Directory.Exists(App.GlobalVariable.SettingConstant.DownloadPath))
                {
                    var watcher = new FileSystemWatcher
                    {
                        Path = App.GlobalVariable.SettingConstant.DownloadPath,
                        EnableRaisingEvents = true,
                        Filter = "*.*",
                        IncludeSubdirectories = true,
                    };
                    // Removing each handler before adding it keeps any handler from being attached
                    // twice.
                    watcher.Changed -= Watcher_Chanegd;
                    watcher.Created -= Watcher_Created;
                    watcher.Deleted -= Watcher_Deleted;
                    watcher.Renamed -= Watcher_Renamed;

                    watcher.Changed += Watcher_Chanegd;
                    watcher.Created += Watcher_Created;
                    watcher.Deleted += Watcher_Deleted;
                    watcher.Renamed += Watcher_Renamed;
                    TempWatchers.Add($"file_watcher{++index}", watcher);
                }
            }

            // The scan runs on every call, even when watchers already exist, and StartWatcher
            // returns true before it finishes; exceptions inside it are not caught by the
            // surrounding try.
            Task.Run(() =>
            {
                var transferFile = App.GlobalVariable.TransferFile;
                if (transferFile is null) return;
                FileHelper.DirectoryFileTraversal(new DirectoryInfo(App.GlobalVariable.SettingConstant.DownloadPath))
                    .ForEach(file =>
                    {
                        // Files still targeted by an unfinished download are skipped; otherwise
                        // the newest record for that path is checked.
                        if (!transferFile.DownloadLst.Any(x =>
                                x.Status != DownloadStatus.Completed &&
                                new FileInfo(x.PathFileInfo).FullName.Equals(file.FullName)))
                        {
                            var download = transferFile.DownloadLst.LastOrDefault(x =>
                                new FileInfo(x.PathFileInfo).FullName.Equals(file.FullName));
                            if (download is not null)
                            {
                                // HLS downloads only refresh their stored hash and never reach the
                                // queue.
                                if (TryHandleHlsOfflineHash(download, file))
                                    return;

                                var hash = JsonEncryption.ComputeHashFile(new FileInfo(file.FullName));
                                if (!string.IsNullOrWhiteSpace(hash))
                                {
                                    if (!hash.Equals(download.FileInfo.hash))
                                    {
                                        // If the stored hash equals the Oss2 hash of the same
                                        // file, the content is unchanged and only the stored hash
                                        // is replaced; any other mismatch marks the file as
                                        // modified.
                                        if (download.FileInfo.hash.Equals(JsonEncryption.Oss2ComputeHashFile(new FileInfo(file.FullName))))
                                        {
                                            download.FileInfo.hash = hash;
                                            DownloadDatabase.SetItem(download);
                                        }
                                        else
                                        {
                                            PathQueue.Enqueue(file.FullName);
                                        }
                                    }
                                }
                            }
                        }
                    });

                // The prompt appears only when something was queued and IsSynchronous is set;
                // navigation has to run on the UI thread.
                if (PathQueue.Count > 0 && App.GlobalVariable.SettingConstant.IsSynchronous)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _regionManager.RequestNavigate(PrismManager.MainViewRegionName,
                            PrismManager.TransferAskAboutView,
                            new NavigationParameters
                            {
                                {
                                    "value",
                                    "Detected offline file has been modified, do you want to upload it?"
                                }
                            });
                    });
                }
            });
            return true;
        }
        catch (Exception e)
        {
            Console.Write(e.Message);
            return false;
        }
    }

    private void Watcher_Chanegd(object source, FileSystemEventArgs e)
    {
        if (e.FullPath.Contains(@"C:\$Recycle.Bin"))
            return;
        var transferFile = App.GlobalVariable.TransferFile;
        if (transferFile is null) return;
        // Files being uploaded and files still downloading are ignored, so writes from a running
        // download don't count as edits.
        if (transferFile.UploadLst.Any(x =>
                (x.Status == DownloadStatus.Created || x.Status == DownloadStatus.Running) &&
                x.FileInfo.path.Equals(e.FullPath)))
            return;
        if (transferFile.DownloadLst.Any(x =>
                x.Status != DownloadStatus.Completed &&
                new FileInfo(x.PathFileInfo).FullName.Equals(e.FullPath))) return;
        // Only the newest completed record for the path is checked.
        var download = transferFile.DownloadLst.LastOrDefault(x =>
            x.Status == DownloadStatus.Completed &&
            new FileInfo(x.PathFileInfo).FullName.Equals(e.FullPath));
        if (download is null) return;
        if (download.IsM3u8Download)
        {
            return;
        }
        var hash = JsonEncryption.ComputeHashFile(new FileInfo(e.FullPath));
        if (string.IsNullOrWhiteSpace(hash)) return;
        if (hash.Equals(download.FileInfo.hash)) return;
        if (download.FileInfo.hash.Equals(JsonEncryption.Oss2ComputeHashFile(new FileInfo(e.FullPath))))
        {
            download.FileInfo.hash = hash;
            DownloadDatabase.SetItem(download);
        }
        else
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The edited file is uploaded with reason "auto" into the record's parent_id
                // folder under its uid.
                transferFile.UploadFiles(
                    new FileInfoModel
                    {
                        reason = "auto",
                        fid = download.FileInfo.parent_id,
                        uid = download.FileInfo.uid
                    },
                    [e.FullPath]);
                // Every record for the path then gets the new hash, so a later change event with
                // the same content stops at the equality check.
                Task.Run(() =>
                {
                    transferFile.DownloadLst.Where(x =>
                        new FileInfo(x.PathFileInfo).FullName.Equals(e.FullPath)).ToList().ForEach(x =>
                    {
                        x.FileInfo.hash = hash;
                        DownloadDatabase.SetItem(x);
                    });
                });
            });
        }
    }

    private void Watcher_Renamed(object sender, RenamedEventArgs e)
    {
        if (e.FullPath.Contains(@"C:\$Recycle.Bin"))
            return;
        // Waits one second before checking. Unlike the change handler, any record for the new path
        // counts, not only completed ones, and there is no Oss2 comparison, so any hash difference
        // leads to an upload.
        Task.Delay(1000).ContinueWith(t =>
        {
            var transferFile = App.GlobalVariable.TransferFile;
            if (transferFile is null) return;
            if (transferFile.UploadLst.Any(x =>
                    (x.Status == DownloadStatus.Created || x.Status == DownloadStatus.Running) &&
                    x.FileInfo.path.Equals(e.FullPath))) return;
            if (transferFile.DownloadLst.Any(x =>
                    x.Status != DownloadStatus.Completed &&
                    new FileInfo(x.PathFileInfo).FullName.Equals(e.FullPath))) return;
            var download = transferFile.DownloadLst.LastOrDefault(x =>
                new FileInfo(x.PathFileInfo).FullName.Equals(e.FullPath));
            if (download is not null)
            {
                if (download.IsM3u8Download) return;
                var hash = JsonEncryption.ComputeHashFile(new FileInfo(e.FullPath));

                if (!string.IsNullOrWhiteSpace(hash))
                {
                    if (!hash.Equals(download.FileInfo.hash))
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            transferFile.UploadFiles(
                                new FileInfoModel
                                {
                                    reason = "auto",
                                    fid = download.FileInfo.parent_id,
                                    uid = download.FileInfo.uid
                                },
                                [e.FullPath]);

                            Task.Run(() =>
                            {
                                transferFile.DownloadLst.Where(x =>
                                    new FileInfo(x.PathFileInfo).FullName.Equals(e.FullPath)).ToList().ForEach(x =>
                                {
                                    x.FileInfo.hash = hash;
                                    DownloadDatabase.SetItem(x);
                                });
                            });
                        });
                    }
                }
            }
        });
    }

    /// <summary>
    /// Returns true for every HLS download, even when the file is gone, telling the caller to stop;
    /// the stored hash is replaced only by a non-empty hash that differs.
    /// </summary>
    private static bool TryHandleHlsOfflineHash(DownloadModel download, FileInfo file)
    {
        if (!download.IsM3u8Download)
            return false;

        if (file.Exists)
        {
            var hash = JsonEncryption.ComputeHashFile(file);
            if (!string.IsNullOrWhiteSpace(hash) && !hash.Equals(download.FileInfo.hash))
            {
                download.FileInfo.hash = hash;
                DownloadDatabase.SetItem(download);
            }
        }

        return true;
    }

    private void Watcher_Deleted(object sender, FileSystemEventArgs e)
    {
    }

    private void Watcher_Created(object sender, FileSystemEventArgs e)
    {
    }

    public bool StopWatcher()
    {
        try
        {
            if (TempWatchers?.Count > 0)
            {
                // Finds watchers by the file_watcher1..N keys StartWatcher created, then drops the
                // table so the next start rebuilds it.
                for (int i = 1; i <= TempWatchers.Count; i++)
                    (TempWatchers[$"file_watcher{i}"] as FileSystemWatcher)?.Dispose();

                TempWatchers.Clear();
                TempWatchers = null;
            }

            return true;
        }
        catch (Exception e)
        {
            Console.Write(e.Message);
            return false;
        }
    }

    public string[] GetTempFilePath()
    {
        try
        {
            // Drains only the paths present when called; any error yields an empty array.
            var count = PathQueue.Count;
            if (count <= 0) return [];
            var paths = new string[count];
            for (int i = 0; i < count; i++)
            {
                paths[i] = PathQueue.Dequeue();
            }

            return paths;
        }
        catch (Exception)
        {
            return [];
        }
    }
}
