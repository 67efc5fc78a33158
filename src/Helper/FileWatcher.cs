/*
 * Lets a file be dragged out of the window and detects where it was dropped. A placeholder
 * .febboxdownload file is created under the temp folder and dragged as a copy, while the shared
 * FileWatcherModel records the paths of new files of that type during the drag.
 */
using ObroLio.Resources.Models;
using System.IO;
using System.Windows;
using DragDropEffects = System.Windows.DragDropEffects;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace ObroLio.Resources.Helper;

public static class FileWatcher
{
    //多线程锁
    private static readonly object monitor = new object();

    private static FileWatcherModel _watcher;

    public static FileWatcherModel Watcher
    {
        get
        {
            lock (monitor)
            {
                // Created lazily under the lock, so concurrent callers share one instance.
                return _watcher ??= new FileWatcherModel();
            }
        }
    }

    public static OfflineWatcherModel WatcherOffline { get; set; }

    internal static DragDropEffects BeginDropFile(FrameworkElement element, System.Drawing.Image image)
    {
        Watcher.StartWatcher();
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ObroLio", "febboxtemp.febboxdownload");
        FileHelper.FileCreate(path);
        IDataObject files = DataObjectUtilities.GetFileDataObject(path);
        if (image != null)
        {
            DataObjectUtilities.AddPreviewImage(files, image);
        }
        // DoDragDrop returns only when the drag ends, so the watchers run for the whole drag.
        var effect = DragDrop.DoDragDrop(element, files, DragDropEffects.Copy);
        Watcher.StopWatcher();
        return effect;
    }
}
