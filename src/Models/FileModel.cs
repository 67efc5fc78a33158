/*
 * Defines the view models and JSON shapes for the file views: sort choices that become order
 * strings, comments with nested replies, login devices, file history, hide and download variants,
 * playback progress, and episode and actor metadata. FileInfoModel is the hub, and most other file
 * types derive from it. It derives display values such as original ids, thumbnails and file type
 * from the raw fields. Several of these values are computed on first read and then cached in a
 * nullable or null field, so the raw fields they depend on must be filled before that first read.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Downloader;
using ObroLio.Resources.Helper;
using ObroLio.Resources.UserControls.VlcPlayer.ViewModels;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace ObroLio.Resources.Models;

public class FileSortModel : BindableBase
{
    private int _sort;
    public int Sort//0:升序 1:降序
    {
        get => _sort;
        set => SetProperty(ref _sort, value);
    }
    private int _type;
    public int Type//0:名称 1:大小 2:修改日期 3:类别
    {
        get => _type;
        set => SetProperty(ref _type, value);
    }
    /// <summary>
    /// Order is computed on every read and has no backing field. A Sort of 0 picks the ascending
    /// form and any other value picks the descending one, so Type 2 with Sort 1 gives update_desc.
    /// A Type outside 0 to 3 falls back to name_asc whatever Sort is. Setting Type or Sort notifies
    /// only those names, not Order.
    /// </summary>
    public string Order
    {
        get
        {
            return Type switch
            {
                0 => Sort == 0 ? "name_asc" : "name_desc",
                1 => Sort == 0 ? "size_asc" : "size_desc",
                2 => Sort == 0 ? "update_asc" : "update_desc",
                3 => Sort == 0 ? "ext_asc" : "ext_desc",
                _ => "name_asc",
            };
        }
    }
}
/// <summary>
/// This model uses the same order strings as FileSortModel, but Type codes 2 and 3 are swapped:
/// here 2 yields ext and 3 yields update. A Type value therefore cannot be copied between the two
/// models unchanged.
/// </summary>
public class FileInfoSortModel : BindableBase
{
    private int _type;
    public int Type//0:名称 1:大小 2:类型 3:修改日期
    {
        get => _type;
        set => SetProperty(ref _type, value);
    }
    private int _scending;
    public int Scending//0:升序 1:降序
    {
        get => _scending;
        set => SetProperty(ref _scending, value);
    }
    /// <summary>
    /// For example, Type 3 with Scending 0 gives update_asc, and any unknown Type gives name_asc.
    /// </summary>
    public string Order
    {
        get
        {
            return Type switch
            {
                0 => Scending == 0 ? "name_asc" : "name_desc",
                1 => Scending == 0 ? "size_asc" : "size_desc",
                2 => Scending == 0 ? "ext_asc" : "ext_desc",
                3 => Scending == 0 ? "update_asc" : "update_desc",
                _ => "name_asc",
            };
        }
    }
}

public class AtItem
{
    public int uid { get; set; }
    public string username { get; set; }
}

public class CommentTxtItem
{
    /// <summary>
    /// Because it is typed as object, uid accepts any JSON value, such as a number or a string,
    /// with no type conversion.
    /// </summary>
    public object uid { get; set; }
    public string username { get; set; }
    public string text { get; set; }
}
public class ImglistItem
{
    public string id { get; set; }
    public int uid { get; set; }
    public int fid { get; set; }
    public string img_path { get; set; }
    public int add_time { get; set; }
    public int size { get; set; }
    public int width { get; set; }
    public int height { get; set; }
    public string ImageSource { get; set; }
    public string url { get; set; }
}

/// <summary>
/// Represents one comment, with son_reply nesting replies of the same type. Only has_img, blocked,
/// is_delete, support, support_status and HasParent raise change notices when set.
/// </summary>
public class CommentModel : BindableBase
{
    public int comment_id { get; set; }
    public int fid { get; set; }
    public int uid { get; set; }
    public int dateline { get; set; }
    public int update_time { get; set; }
    public int oppose { get; set; }
    private int _has_img;
    public int has_img
    {
        get => _has_img;
        set => SetProperty(ref _has_img, value);
    }
    public int reply { get; set; }
    public string avatar { get; set; }
    public string username { get; set; }
    private int _blocked;
    public int blocked
    {
        get => _blocked;
        set => SetProperty(ref _blocked, value);
    }
    private int _is_delete;
    public int is_delete
    {
        get => _is_delete;
        set => SetProperty(ref _is_delete, value);
    }
    private int _support;
    public int support
    {
        get => _support;
        set => SetProperty(ref _support, value);
    }
    private int _support_status;
    public int support_status
    {
        get => _support_status;
        set => SetProperty(ref _support_status, value);
    }
    /// <summary>
    /// IsOwner is recomputed on each read against the signed-in user's uid_org. UserInfo is read
    /// without a null check here, so it has to be set before this property is evaluated.
    /// </summary>
    public bool IsOwner => uid == App.GlobalVariable.UserInfo.uid_org;
    public List<CommentModel> son_reply { get; set; }
    public List<AtItem> at { get; set; }
    public List<CommentTxtItem> comment { get; set; }
    public List<ImglistItem> img_list { get; set; }

    private bool _hasParent;
    public bool HasParent
    {
        get => _hasParent;
        set => SetProperty(ref _hasParent, value);
    }
    /// <summary>
    /// HasSon, CommentType and IsMark are plain properties and, unlike HasParent, announce no
    /// change.
    /// </summary>
    public bool HasSon { get; set; }
    public int CommentType { get; set; }
    public bool IsMark { get; set; }
}
/// <summary>
/// Holds one page of comments. Replacing list raises a notice, while item changes are announced by
/// the ObservableCollection.
/// </summary>
public class CommentLstModel : BindableBase
{
    public int Page { get; set; }
    public bool LastPage { get; set; }
    private ObservableCollection<CommentModel> _list;
    public ObservableCollection<CommentModel> list
    {
        get => _list;
        set
        {
            SetProperty(ref _list, value);
        }
    }
}


public class SubdivisionsItem
{
    public string name { get; set; }
    public string iso_code { get; set; }
}

public class Location
{
    public string state { get; set; }
    public string state_code { get; set; }
    public string country { get; set; }
    public string country_code { get; set; }
    public string city { get; set; }
    public ObservableCollection<SubdivisionsItem> subdivisions { get; set; }
}

public class DeviceItem
{
    public int id { get; set; }
    public int uid { get; set; }
    public string uniqid { get; set; }
    public string browser { get; set; }
    public string os { get; set; }
    public string ua { get; set; }
    public int last_time { get; set; }
    public int status { get; set; }
    public string open_udid { get; set; }
    public int add_time { get; set; }
    public string platform { get; set; }
    public string platform_version { get; set; }
    public string token { get; set; }
    public string device_name { get; set; }
    public string device_model { get; set; }
    public string brand { get; set; }
    public string name { get; set; }
    /// <summary>
    /// self is true when this device's open_udid matches the current device's. If
    /// GlobalVariable.Device is null, the right side is null, so only a device whose open_udid is
    /// also null counts as self.
    /// </summary>
    public bool self => open_udid == App.GlobalVariable.Device?.open_udid;
    public string ip { get; set; }
    public Location location { get; set; }
}
public class DevicesLstModel
{
    public ObservableCollection<DeviceItem> device_list { get; set; }
}
public class DevicesModel : BindableBase
{
    private int _count;
    public int Count
    {
        // The getter ignores any stored value and rebuilds _count from both lists on each read, so
        // 2 local and 3 web devices give 5. A null Local or Web makes its null-conditional
        // comparison false, and that list adds nothing.
        get
        {
            _count = 0;
            if (Local?.device_list.Count > 0)
            {
                _count += Local.device_list.Count;
            }
            if (Web?.device_list.Count > 0)
            {
                _count += Web.device_list.Count;
            }
            return _count;
        }
        // Each read overwrites _count, so a set compares against the last computed total. An equal
        // value still raises a Count notice. An unequal one is stored and announced but replaced
        // by the sum on the next read, so setting Count in effect asks bindings to re-read the
        // total.
        set
        {
            if (value != _count)
            {
                SetProperty(ref _count, value);
            }
            else
            {
                RaisePropertyChanged("Count");
            }
        }
    }
    private DevicesLstModel _local;
    public DevicesLstModel Local
    {
        get => _local;
        set => SetProperty(ref _local, value);
    }
    private DevicesLstModel _web;
    public DevicesLstModel Web
    {
        get => _web;
        set => SetProperty(ref _web, value);
    }
}

/// <summary>
/// Represents one entry in a file's version history, with last_version nesting the previous entry
/// of the same type.
/// </summary>
public class FileInfoHistoryModel : FileInfoModel
{
    public int type { get; set; }
    public int dateline { get; set; }
    public string username { get; set; }
    public string avatar { get; set; }
    public string desc { get; set; }
    public FileInfoHistoryModel last_version { get; set; }
}
public class FileHistoryModel
{
    public FileInfoHistoryModel file { get; set; }
    public ObservableCollection<FileInfoHistoryModel> list { get; set; }
}
public class RulesFileInfoModel : BindableBase
{
    private int _allow_copy;
    public int allow_copy
    {
        get => _allow_copy;
        set => SetProperty(ref _allow_copy, value);
    }
    private int _allow_delete;
    public int allow_delete
    {
        get => _allow_delete;
        set => SetProperty(ref _allow_delete, value);
    }
    private int _allow_download;
    public int allow_download
    {
        get => _allow_download;
        set => SetProperty(ref _allow_download, value);
    }
    private int _allow_comment;
    public int allow_comment
    {
        get => _allow_comment;
        set => SetProperty(ref _allow_comment, value);
    }//评论
    private int _hide_location;
    public int hide_location
    {
        get => _hide_location;
        set => SetProperty(ref _hide_location, value);
    }//隐藏城市
    private int _hide_email;
    public int hide_email
    {
        get => _hide_email;
        set => SetProperty(ref _hide_email, value);
    }//隐藏邮箱
}

public class ProgressFileInfoModel : BindableBase
{
    private int _last_time;//上次观看时间,秒
    public int last_time
    {
        get => _last_time;
        set => SetProperty(ref _last_time, value);
    }
    /// <summary>
    /// seconds and runtime raise no notice, so a view bound to percent refreshes only when
    /// something announces percent.
    /// </summary>
    public int seconds { get; set; }//观看进度,秒
    public int runtime { get; set; }//视屏时长
    private int _percent;//进度条百分比
    /// <summary>
    /// The getter recomputes the value on each read from seconds and runtime through
    /// TheaterMediaTextHelper, replacing anything set before. A result below 0 or above 100 becomes
    /// 0 rather than the nearest bound, so 120 reads as 0.
    /// </summary>
    public int percent
    {
        get
        {
            _percent = TheaterMediaTextHelper.FormatPlayProgressPercent(seconds, runtime);
            if (_percent < 0 || _percent > 100)
            {
                _percent = 0;
            }
            return _percent;
        }
        set => SetProperty(ref _percent, value);
    }//进度条百分比
    private int _over;
    public int over
    {
        get => _over;
        set => SetProperty(ref _over, value);
    }
}

/// <summary>
/// When fid_org or from_uid is nonzero, it takes precedence over fid or uid in the original and
/// share values. IsShareSubscribe also treats any nonzero fid_org as shared.
/// </summary>
public class FileInfoModel : BindableBase
{
    private ObservableCollection<FileInfoModel> _file_list;
    public ObservableCollection<FileInfoModel> file_list
    {
        get => _file_list;
        set => SetProperty(ref _file_list, value);
    }
    public List<FileInfoModel> share_list { get; set; }

    public List<FileInfoModel> list { get; set; }//子文件
    public List<FileInfoModel> sub_files { get; set; }
    private ShowTypeEnum _show_type;
    public ShowTypeEnum show_type
    {
        get => _show_type;
        set => SetProperty(ref _show_type, value);
    }
    public int fid { get; set; }
    public int fid_org { get; set; }
    /// <summary>
    /// For example, fid 10 with fid_org 0 gives 10, and fid_org 4 gives 4.
    /// </summary>
    public int fid_original => fid_org == 0 ? fid : fid_org;
    private int? _fid_subscribe;
    public int fid_subscribe
    {
        // The value is chosen once, on first read, and cached: share_fid if nonzero, else
        // collect_share_fid if nonzero, else search_from_fid. With share_fid 0 and
        // collect_share_fid 7 it stays 7 even if those fields change later. Only the setter
        // replaces it, and the setter raises no notice.
        get => _fid_subscribe ?? (int)(_fid_subscribe = share_fid != 0 ? share_fid : collect_share_fid != 0 ? collect_share_fid : search_from_fid);
        set => _fid_subscribe = value;
    }
    public int fid_share => fid_org == 0 ? fid_subscribe : fid_org;
    public int uid { get; set; }
    public int from_uid { get; set; }

    public int uid_original => from_uid == 0 ? uid : from_uid;
    public int is_shared { get; set; }
    public int is_shared_sub { get; set; }
    public string ext { get; set; }
    /// <summary>
    /// The default is -1, so a record whose JSON omits this key passes -1 rather than 0 to
    /// FileHelper.ExtensionDistinguish.
    /// </summary>
    public int is_music_list { get; set; } = -1;
    public int is_dir { get; set; }
    /// <summary>
    /// 文件类型
    /// </summary>
    private FileExtension? _extension;
    /// <summary>
    /// Extension is worked out by FileHelper.ExtensionDistinguish from ext, is_dir and
    /// is_music_list on first read and then cached. Those three fields must therefore be set before
    /// Extension, Thumb or ThumbMedium is first read, and later changes to them are not reflected.
    /// </summary>
    public FileExtension Extension => _extension ?? (FileExtension)(_extension = FileHelper.ExtensionDistinguish(ext, is_dir, is_music_list));
    public long file_size { get; set; }
    private string _path;
    public string path
    {
        // A null path reads as an empty string, which is then stored without a change notice.
        get => _path ?? (_path = string.Empty);
        set => SetProperty(ref _path, value);
    }
    public string pathUpload { get; set; }
    private string _file_name;
    public string file_name
    {
        get => _file_name;
        set => SetProperty(ref _file_name, value);
    }
    public int add_time { get; set; }
    public int update_time { get; set; }
    public int last_open_time { get; set; }
    public int oss_fid { get; set; }
    public int status { get; set; }
    private string _remark;
    public string remark
    {
        get => _remark;
        set => SetProperty(ref _remark, value);
    }
    public string hash { get; set; }
    public string hash_type { get; set; }
    private int _file_count;
    public int file_count
    {
        get => _file_count;
        set => SetProperty(ref _file_count, value);
    }//文件夹内文件个数
    public int read_only { get; set; }
    public int invite_permission { get; set; }
    public int is_delete { get; set; }
    private int _is_collect;
    public int is_collect
    {
        get => _is_collect;
        set => SetProperty(ref _is_collect, value);
    }
    public int IsSearch { get; set; }//是否搜索
    public int IsOffline { get; set; }//是否离线
    public string TheaterSaveImdbId { get; set; }
    public int collect_id { get; set; }
    public int error { get; set; }
    public string reason { get; set; }
    public string quality { get; set; }
    public string ffmpeg_info { get; set; }
    public string attribute { get; set; }
    public string data { get; set; }
    public int ffmpeg_status { get; set; }
    public long runtime { get; set; }
    public string auto_delete_time { get; set; }

    public int link_total { get; set; }
    public bool IsOwner
    {
        get
        {
            // IsOwner compares the original owner (from_uid if nonzero, else uid) with the
            // signed-in user. With no UserInfo, the right side is null and the result is false.
            return uid_original == App.GlobalVariable.UserInfo?.uid_org;
        }
    }
    public bool IsShareSubscribe => is_shared == 1 || fid_org != 0;

    public string artist { get; set; }
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
    private bool _isEnabled = true;
    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }
    private double? _opacity;
    public double Opacity
    {
        // Opacity reads as 1.0 when it has never been set, and that default is stored on first
        // read.
        get => _opacity ?? (double)(_opacity = 1.0);
        set => SetProperty(ref _opacity, value);
    }
    private DownloadStatus _statusDownload;
    public DownloadStatus StatusDownload
    {
        get => _statusDownload;
        set => SetProperty(ref _statusDownload, value);
    }
    private DownloadStatus _statusUpload;
    public DownloadStatus StatusUpload
    {
        get => _statusUpload;
        set => SetProperty(ref _statusUpload, value);
    }
    private double _progressPercentage;
    public double ProgressPercentage
    {
        get => _progressPercentage;
        set => SetProperty(ref _progressPercentage, value);
    }

    public int share_fid { get; set; }
    public int parent_id { get; set; }
    public int search_from_fid { get; set; }
    public int collect_share_fid { get; set; }
    public int top_is_shared { get; set; }

    public string id { get; set; }
    public int is_custom_thumb { get; set; }
    public string thumb { get; set; }
    public string thumb_big { get; set; }
    public string thumb_small { get; set; }
    private string _thumbOnline;
    public string ThumbOnline
    {
        // ThumbOnline takes the first non-blank of thumb_big, thumb and thumb_small, else an empty
        // string, and caches it on first read. Later changes to those three fields do not update
        // it unless the setter is used.
        get => _thumbOnline ?? (_thumbOnline = !string.IsNullOrWhiteSpace(thumb_big) ? thumb_big : !string.IsNullOrWhiteSpace(thumb) ? thumb : !string.IsNullOrWhiteSpace(thumb_small) ? thumb_small : string.Empty);
        set => SetProperty(ref _thumbOnline, value);
    }

    public string Thumb
    {
        // Folder checks run in order: search, then offline, then shared or subscribed, then any
        // nonzero fid, each giving a fixed packaged icon. A folder with fid 0 gets its icon from
        // FileHelper.FileDirFileNameToImage by name, and a folder that is both searched and shared
        // shows the search icon. Files get the icon for their cached Extension.
        get
        {
            string path;
            if (is_dir == 1)
            {
                if (IsSearch == 1)
                {
                    path = "pack://application:,,,/Resources/Images/Files/FolderSearch.png";
                }
                else if (IsOffline == 1)
                {
                    path = "pack://application:,,,/Resources/Images/Files/FolderOffline.png";
                }
                else if (IsShareSubscribe)
                {
                    path = "pack://application:,,,/Resources/Images/Files/FolderShared.png";
                }
                else if (fid != 0)
                {
                    path = "pack://application:,,,/Resources/Images/Files/Folder.png";
                }
                else
                {
                    path = FileHelper.FileDirFileNameToImage(file_name);
                }
            }
            else
            {
                path = FileHelper.FileExtensionToImage(Extension);
            }
            return path;
        }
    }
    public string ThumbMedium
    {
        // Only a shared or subscribed folder gets the fixed medium icon. Every other item, folder
        // or file, is mapped from Extension.
        get
        {
            string path;
            if (is_dir == 1 && IsShareSubscribe)
            {
                path = "pack://application:,,,/Resources/Images/Files/Medium/FolderShared.png";
            }
            else
            {
                path = FileHelper.FileExtensionToImageMedium(Extension);
            }
            return path;
        }
    }

    private int _total;
    public int total
    {
        get => _total;
        set => SetProperty(ref _total, value);
    }
    public string download_url { get; set; }//文件夹批量下载链接
    public List<QualityItemModel> quality_list { get; set; }

    public Thickness Margin { get; set; }

    public int hide_at { get; set; }//上次隐藏的时间
    public RulesFileInfoModel rules { get; set; }
    public ImdbInfoModel bind_imdb_info { get; set; }

    /// <summary>
    /// Replacing video_progress raises a notice, while changes inside it are announced by
    /// ProgressFileInfoModel's own notifying properties.
    /// </summary>
    private ProgressFileInfoModel _video_progress;
    public ProgressFileInfoModel video_progress
    {
        get => _video_progress;
        set => SetProperty(ref _video_progress, value);
    }

    private MediaPlayerSwitch _audioProgress;
    public MediaPlayerSwitch AudioProgress
    {
        get => _audioProgress;
        set => SetProperty(ref _audioProgress, value);
    }
    private List<AudioInfoModel> _audioLst;
    public List<AudioInfoModel> AudioLst
    {
        get => _audioLst;
        set => SetProperty(ref _audioLst, value);
    }
}

public class FileInfoHideModel : FileInfoModel
{
    public int hide_fid { get; set; }
    private int _start_time;
    public int start_time
    {
        get => _start_time;
        set => SetProperty(ref _start_time, value);
    }//不定时隐藏状态则为0 重置则更新为0
    public int hide_time { get; set; }
    public string hide_file_name { get; set; }
    public int hide_from_uid { get; set; }
    public int hide_share_fid { get; set; }
    /// <summary>
    /// hide_state is derived from start_time on each read: 0 gives Hidden Files and any other value
    /// gives Temporarily Displayed. Setting start_time notifies only start_time, not hide_state.
    /// </summary>
    public string hide_state
    {
        get
        {
            if (start_time == 0)
            {
                return "Hidden Files";
            }
            return "Temporarily Displayed";
        }
    }
}
public class FileInfoDownloadModel : FileInfoModel
{
    public int vip_link { get; set; }
    public List<QualityItemModel> hls_quality_list { get; set; }
    public QualityItemModel org_file { get; set; }
    /// <summary>
    /// JsonIgnore makes Newtonsoft.Json skip these two selections, so they are neither read from
    /// nor written to JSON.
    /// </summary>
    [JsonIgnore]
    public QualityItemModel SelectedDownloadQuality { get; set; }
    [JsonIgnore]
    public List<string> SelectedHlsAudioValues { get; set; }
}
public class MusiclistProgress : ProgressFileInfoModel
{
    public int id { get; set; }
    public int uid { get; set; }
    public long music_list_fid { get; set; }//临时记录播放列表id
    public string music_id { get; set; }
    //over继承父类
    public long seconds { get; set; }//进度条时间
    public long runtime { get; set; }//进度条最大长度
    public long dateline { get; set; }//更新时间
}
/// <summary>
/// DeleteMusicids and the other added fields are plain properties and raise no change notice.
/// </summary>
public class FileInfoMusiclistModel : FileInfoModel
{
    public string title { get; set; }
    public string username { get; set; }
    public string avatar { get; set; }
    public string time { get; set; }//收藏时间
    public string hostname { get; set; }
    public string url { get; set; }
    public long file_size_total { get; set; }//文件夹大小
    public MusiclistProgress progress { get; set; }//音频播放记录模型
    public List<string> DeleteMusicids { get; set; }
}

/// <summary>
/// Holds an episode with its own progress and the files bound to it. Tv_listItem and Movie_listItem
/// below have identical fields but remain separate types.
/// </summary>
public class Episode_listItem
{
    public string imdb_id { get; set; }
    public string title { get; set; }
    public int season { get; set; }
    public int episode { get; set; }
    public string parent_imdb_id { get; set; }
    public string poster { get; set; }
    public string release_date { get; set; }
    public int release_time { get; set; }
    public int runtime { get; set; }
    public string description { get; set; }
    public string rating { get; set; }
    public string poster_small { get; set; }
    public TheaterPlayProgressModel movie_progress { get; set; }
    public List<FileInfoModel> file_list { get; set; }
}
public class EpisodeListModel
{
    public List<Episode_listItem> episode_list { get; set; }
}

public class Tv_listItem
{
    public string imdb_id { get; set; }
    public string poster { get; set; }
    public string title { get; set; }
    public int type { get; set; }
    public string poster_big { get; set; }
}

public class Movie_listItem
{
    public string imdb_id { get; set; }
    public string poster { get; set; }
    public string title { get; set; }
    public int type { get; set; }
    public string poster_big { get; set; }
}

/// <summary>
/// Holds an actor's details, with series in tv_list and films in movie_list. ActorDetailModel wraps
/// it under the actor key.
/// </summary>
public class Actor
{
    public int id { get; set; }
    public string name { get; set; }
    public string job { get; set; }
    public string nick_name { get; set; }
    public string birth_name { get; set; }
    public string avatar { get; set; }
    public string imdb_id { get; set; }
    public string desc { get; set; }
    public string born { get; set; }
    public string height { get; set; }
    public int weight_movie { get; set; }
    public int weight_tv { get; set; }
    public string avatar_big { get; set; }
    public List<Tv_listItem> tv_list { get; set; }
    public List<Movie_listItem> movie_list { get; set; }
}
public class ActorDetailModel
{
    public Actor actor { get; set; }
}

public class Actor_listItem
{
    public int actor_id { get; set; }
    public string role { get; set; }
    public string avatar { get; set; }
    public string name { get; set; }
    public string avatar_big { get; set; }
}

public class ActorListModel
{
    public List<Actor_listItem> actor_list { get; set; }
}
