/*
 * Holds a file's transcode queue status as returned by the API. Every property except fid raises
 * change notification through SetProperty, so bindings refresh when new values are written into
 * the same instance.
 */
using Prism.Mvvm;

namespace ObroLio.Resources.Models;

public class TranscodeModel : BindableBase
{
    /******** api 返回属性 ********/
    private int _ffmpeg_status;
    private int _queue_count;
    private int _wait_time;
    private int _notify_me_status;
    private int _vip_ranking;
    #region api 返回属性

    /// <summary>
    /// fid is a plain auto-property and raises no notification.
    /// </summary>
    public int fid { get; set; }

    public int ffmpeg_status {
        get {
            return _ffmpeg_status;
        }
        set {
            SetProperty(ref _ffmpeg_status, value);
        }
    }

    public int queue_count {
        get {
            return _queue_count;
        }
        set {
            SetProperty(ref _queue_count, value);
        }
    }

    public int wait_time {
        get {
            return _wait_time;
        }
        set {
            SetProperty(ref _wait_time, value);
        }
    }

    public int notify_me_status {
        get {
            return _notify_me_status;
        }
        set {
            SetProperty(ref _notify_me_status, value);
        }
    }

    public int vip_ranking {
        get {
            return _vip_ranking;
        }
        set {
            SetProperty(ref _vip_ranking, value);
        }
    }
    #endregion
}
