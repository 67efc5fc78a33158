/*
 * Holds one activity-share record read from JSON through Newtonsoft.Json. Only is_read raises
 * change notifications, through Prism's BindableBase, so bound views can react to it; the other
 * properties are plain auto-properties.
 */
using Newtonsoft.Json;
using Prism.Mvvm;

namespace ObroLio.Resources.Models;

public class ActivityShareModel : BindableBase
{
    private int _is_read;

    public FileInfoActivityModel data { get; set; } = null!;

    public ActivityType? type { get; set; }


    public int id { get; set; }


    public int fid { get; set; }


    public int share_fid { get; set; }

    public int uid { get; set; }

    public int add_time { get; set; }

    public int is_read
    {
        get => _is_read;
        // SetProperty stores the value and raises PropertyChanged only when it differs from the
        // current one.
        set => SetProperty(ref _is_read, value);
    }

    /// <summary>
    /// Maps the JSON key "operator", a C# keyword, onto this property.
    /// </summary>
    [JsonProperty(PropertyName = "operator")]
    public int _operator { get; set; }

    public string day { get; set; } = null!;

    public int operator_today_total { get; set; }

    public string desc { get; set; } = null!;

    public int has_avatar { get; set; }

    public string operator_avatar { get; set; } = null!;
}
