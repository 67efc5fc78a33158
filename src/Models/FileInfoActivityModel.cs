/*
 * Extends the file payload for activity entries with sender, receiver and share source or target
 * fields. It also adds computed display values for the user name and the file name.
 */
namespace ObroLio.Resources.Models;

public class FileInfoActivityModel : FileInfoModel
{
    /// <summary>
    /// 活动中具体文件动作是
    /// </summary>
    public string from_username { get; set; }
    /// <summary>
    /// 活动中具体文件动作作用
    /// </summary>
    public string receive_username { get; set; }
    /// <summary>
    /// 基础用户名
    /// </summary>
    public string username { get; set; }

    /// <summary>
    /// Each later non-blank check overwrites the earlier result, so username beats from_username,
    /// which beats receive_username. For example, receive_username "a", from_username "b" and
    /// username " " yield "b". The setter discards any value it is given.
    /// </summary>
    public string Username
    {
        get
        {
            string name = null;
            if (!string.IsNullOrWhiteSpace(receive_username))
            {
                name = receive_username;
            }
            if (!string.IsNullOrWhiteSpace(from_username))
            {
                name = from_username;
            }
            if (!string.IsNullOrWhiteSpace(username))
            {
                name = username;
            }
            return name;
        }
        set
        {

        }
    }
    /// <summary>
    /// 分享同步来源
    /// </summary>
    public string from { get; set; }
    /// <summary>
    /// 分享同步到位置
    /// </summary>
    public string to { get; set; }
    /// <summary>
    /// 分享文件名
    /// </summary>
    public string File_name
    {
        // Falls back to the share target in to when file_name is blank or whitespace.
        get
        {
            if (!string.IsNullOrWhiteSpace(file_name))
            {
                return file_name;
            }
            return to;
        }
    }

    public string comment_id { get; set; }

    public string receive_uid { get; set; }
}
