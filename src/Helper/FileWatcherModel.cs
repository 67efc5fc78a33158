/*
 * Watches every logical drive for newly created .febboxdownload files and queues their full paths
 * until a caller drains them with GetTempFilePath. StartWatcher builds one FileSystemWatcher per
 * existing drive, and StopWatcher disposes them. The queue is left untouched by a stop, so paths
 * caught during a watch can still be read afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace ObroLio.Resources.Helper;

public class FileWatcherModel
{
    private readonly Queue<string> PathQueue = new();

    private Hashtable TempWatchers;

    private void OnCreated(object source, FileSystemEventArgs e)
    {
        // Skips the placeholder's own folder under the temp path and the recycle bin, so only
        // copies placed elsewhere are queued.
        if (e.FullPath.Contains(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ObroLio")) ||
            e.FullPath.Contains(@"C:\$Recycle.Bin")) return;
        PathQueue.Enqueue(e.FullPath);
    }

    public bool StartWatcher()
    {
        try
        {
            // Watchers are built only when none exist, so repeated starts add no duplicates.
            if (TempWatchers is not { Count: > 0 })
            {
                var index = 0;
                TempWatchers = new Hashtable();
                var allDrives = System.IO.Directory.GetLogicalDrives();
                foreach (var drive in allDrives)
                {
                    if (!System.IO.Directory.Exists(drive)) continue;
                    var watcher = new FileSystemWatcher
                    {
                        Path = drive,
                        EnableRaisingEvents = true,
                        Filter = "*.febboxdownload",
                        NotifyFilter = NotifyFilters.FileName,
                        IncludeSubdirectories = true
                    };
                    watcher.Created -= OnCreated;
                    watcher.Created += OnCreated;
                    // Keys run file_watcher1, file_watcher2 and so on, which StopWatcher relies on
                    // to find each watcher.
                    TempWatchers.Add($"file_watcher{++index}", watcher);
                }
            }

            return true;
        }
        catch (Exception e)
        {
            Console.Write(e.Message);
            return false;
        }
    }

    public bool StopWatcher()
    {
        try
        {
            if (TempWatchers?.Count > 0)
            {
                // Clearing and nulling the table lets the next StartWatcher build fresh watchers.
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
            // Only the count taken at the start is dequeued; paths added meanwhile wait for the
            // next call.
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
