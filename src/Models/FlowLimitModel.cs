/*
 * Carries traffic figures, each as display text plus a megabyte count, with descriptive text and a
 * reset time. is_limit is computed from the megabyte counts, not from the text.
 */
using Prism.Mvvm;
using System.Collections.Generic;

namespace ObroLio.Resources.Models;

public class FlowLimitModel : BindableBase
{
    public string traffic_usage { get; set; }//已使用流量
    public long traffic_usage_mb { get; set; }
    public string traffic_yesterday_usage { get; set; }//昨日使用流量
    public long traffic_yesterday_usage_mb { get; set; }
    public string traffic_today_usage { get; set; }//今日使用流量
    public long traffic_today_usage_mb { get; set; }
    public string traffic_limit { get; set; }//最大限制
    public long traffic_limit_mb { get; set; }
    public int is_vip { get; set; }//是否是三方用户
    public string reset_at { get; set; }
    public List<string> desc { get; set; }
    public string bottom_desc { get; set; }

    private bool _is_limit;
    /// <summary>
    /// Recomputed on every read: true only when traffic_usage_mb is strictly greater than
    /// traffic_limit_mb, so 1025 against 1024 is true and 1024 against 1024 is false. A value given
    /// to the setter raises change notification, but the next read replaces it.
    /// </summary>
    public bool is_limit
    {
        get
        {
            if (traffic_usage_mb > traffic_limit_mb)
            {
                _is_limit = true;
            }
            else
            {
                _is_limit = false;
            }
            return _is_limit;
        }
        set { SetProperty(ref _is_limit, value); }
    }

}
