/*
 * Shapes one notification entry. ActivityUserModel wraps a FileInfoNotificationModel payload,
 * whose computed Username and Useravatar each pick the first non-blank of a sender value, a master
 * value and a base value. Only is_read raises change notifications, so a view can mark an entry
 * read in place; the other fields keep whatever was first assigned.
 */
using Prism.Mvvm;
using static ObroLio.Resources.Models.SettingModel;

namespace ObroLio.Resources.Models;

public class FileInfoNotificationModel : FileInfoModel
{
    public string username { get; set; }
    public string from_username { get; set; }
    public string master_username { get; set; }
    /// <summary>
    /// The order is from_username, then master_username, then username. Blank or whitespace-only
    /// values are skipped, but username is returned even when it is null or empty.
    /// </summary>
    public string Username
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(from_username))
            {
                return from_username;
            }
            if (!string.IsNullOrWhiteSpace(master_username))
            {
                return master_username;
            }
            return username;
        }
    }

    public string avatar { get; set; }
    public string from_user_avatar { get; set; }
    public string master_avatar { get; set; }
    /// <summary>
    /// Same precedence as Username. For example, from_user_avatar " " and master_avatar "m.png"
    /// yield "m.png".
    /// </summary>
    public string Useravatar
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(from_user_avatar))
            {
                return from_user_avatar;
            }
            if (!string.IsNullOrWhiteSpace(master_avatar))
            {
                return master_avatar;
            }
            return avatar;
        }
    }
    public string master_email { get; set; }
    public int master_uid { get; set; }
    public int comment_id { get; set; }
    public int time { get; set; }
}

public class ActivityUserModel : BindableBase
{
    public FileInfoNotificationModel data { get; set; }

    public NotificationType? type { get; set; }

    public int id { get; set; }
    public int uid { get; set; }
    public int add_time { get; set; }
    public string pk { get; set; }

    private int _is_read;

    public int is_read
    {
        get => _is_read;
        set => SetProperty(ref _is_read, value);
    }
    public int invalid { get; set; }
    public string desc { get; set; }
}
