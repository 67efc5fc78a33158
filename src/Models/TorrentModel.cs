/*
 * Models for torrent content and offline-download tasks. They include a checkable tree of torrent
 * entries whose icons are picked lazily and a list wrapper that notifies bindings of the task
 * collection and counts. They also include per-file and per-task records that derive a truncated
 * integer percentage from completed and total sizes.
 */
using Downloader;
using ObroLio.Resources.Helper;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Linq;

namespace ObroLio.Resources.Models;

public class TorrentInfoModel : BindableBase
{
    private string _thumb;
    public string name { get; set; }
    public long length { get; set; }
    public List<TorrentInfoModel> son { get; set; }
    public string hash { get; set; }
    public int is_dir { get; set; }
    /// <summary>
    /// Entries start checked; null is a third value besides true and false.
    /// </summary>
    private System.Nullable<bool> _isChecked = true;

    public int select { get; set; }
    public int num { get; set; }

    public System.Nullable<bool> IsChecked {
        get {
            return _isChecked;
        }
        set {
            SetProperty(ref _isChecked, value);
        }
    }

    /// <summary>
    /// 文件/文件夹图片
    /// </summary>
    public string Thumb {
        get {
            // The icon is picked once and cached. Entries with is_dir of 1 get the folder image,
            // and other entries use the text after the last dot, so "movie.mkv" gives "mkv"; a
            // name with no dot is passed whole.
            if (_thumb == null) {
                if (is_dir == 1)
                    _thumb = "pack://application:,,,/Resources/Images/Files/Folder.png";
                else
                    _thumb = FileHelper.FileExtensionToImage(FileHelper.ExtensionDistinguish(name?.Split('.').LastOrDefault(), is_dir, -1));
            }
            return _thumb;
        }
        set {
            SetProperty(ref _thumb, value);
        }
    }
}


public class FileInfoTorrentModel
{
    /// <summary>
    /// 已完成
    /// </summary>
    public long completedLength { get; set; }

    /// <summary>
    /// 总大小
    /// </summary>
    public long length { get; set; }

    public string progress {
        get {
            if (length == 0)
                return "0%";
            // Integer division truncates, so 511 of 1024 gives "49%"; a zero length gives "0%".
            var a = completedLength * 100 / length;
            return $"{a}%";
        }
        // The setter discards any assigned value, so the text always follows the two lengths.
        set {

        }
    }

    public string path { get; set; }
    public string img => FileHelper.FileExtensionToImage(FileHelper.ExtensionDistinguish(path?.Split('.').LastOrDefault(), 0, -1));
}


public class TorrentTaskModel
{
    /// <summary>
    /// api 返回属性
    /// </summary>
    public int id { get; set; }
    public int uid { get; set; }
    public int server_id { get; set; }
    public string gid { get; set; }
    public string url { get; set; }
    public int torrent_oss_fid { get; set; }
    public int add_time { get; set; }
    public int status { get; set; }
    public long total_size { get; set; }
    public long complate_size { get; set; }
    public string file_name { get; set; }
    public long download_speed { get; set; }
    public int is_dir { get; set; }
    public string hash { get; set; }
    public int success_time { get; set; }
    public int path_fid { get; set; }
    public string path { get; set; }
    public string reason { get; set; }
    public List<FileInfoTorrentModel> files { get; set; }


    #region 自定义属性
    public string progress {
        get {
            if (total_size == 0)
                return "0%";
            // The same truncated percentage, taken from complate_size over total_size, so 3 of 4
            // gives "75%".
            var a = complate_size * 100 / total_size;
            return $"{a}%";
        }
    }

    /// <summary>
    /// The numeric form of progress on a 0..100 scale, and 0 when total_size is 0.
    /// </summary>
    public long progressValue {
        get {
            if (total_size == 0)
                return 0;
            else
                return complate_size * 100 / total_size;
        }
    }
    #endregion
}

public class TorrentTaskLstModel : BindableBase
{
    /******** api 返回属性 ********/
    private System.Collections.ObjectModel.ObservableCollection<TorrentTaskModel> _task_list;
    private int _downloading_count;
    private int _completed_count;
    #region api 返回属性

    /// <summary>
    /// Replacing the collection raises change notification; additions and removals inside it are
    /// reported by the ObservableCollection itself.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<TorrentTaskModel> task_list {
        get {
            return _task_list;
        }
        set {
            SetProperty(ref _task_list, value);
        }
    }

    public int downloading_count {
        get {
            return _downloading_count;
        }
        set {
            SetProperty(ref _downloading_count, value);
        }
    }

    public int completed_count {
        get {
            return _completed_count;
        }
        set {
            SetProperty(ref _completed_count, value);
        }
    }
    #endregion
}
