/*
 * Computes a bar width from the quota fields of a UserInfoModel, scaled to a total width passed in
 * the converter parameter. The parameter has the form "type,total", for example "0,200", and the
 * type picks which quota share is drawn. A non-model value, a malformed parameter or a quota_total
 * of zero or less gives 0.
 */
using ObroLio.Resources.Models;
using System;
using System.Globalization;
using System.Windows.Data;

namespace ObroLio.Resources.Converter
{
    public class ProgressToWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double wt = 0;
            //按比例取速度条子宽度
            if (value is UserInfoModel item)
            {
                if (parameter is string param)
                {
                    string[] prms = param.Split(',');
                    if (prms.Length == 2)
                    {
                        string type = prms[0];
                        // If the total does not parse, it stays 0, and every width computes to 0.
                        double.TryParse(prms[1], out double total); 

                        if (item.quota_total <= 0)
                            return 0;

                        // Once usage meets or exceeds the quota, types 0 and 5 both divide by
                        // quota_used, so the two bars together fill the whole width.
                        bool isOverflow = item.quota_used >= item.quota_total;
                        // 0：总用量（包括免费、付费） quota_used
                        switch (type)
                        {
                            case "0":
                                if (isOverflow)
                                    wt = Math.Round((double)item.quota_total / item.quota_used, 6) * total;
                                else wt = Math.Round((double)item.quota_used / item.quota_total, 6) * total;
                                break;
                            // 2：免费用量 quota_free
                            case "2":
                                wt = Math.Round((double)item.quota_free / item.quota_total, 6) * total;
                                break;
                            // 3：VIP2用量 quota_vip_2
                            case "3":
                                wt = Math.Round((double)item.quota_vip_2 / item.quota_total, 6) * total;
                                break;
                            // 4：额外用量 quota_extra
                            case "4":
                                wt = Math.Round((double)item.quota_extra / item.quota_total, 6) * total;
                                break;
                            // Type 5 draws only the part beyond the quota, so it stays 0 while
                            // usage is under the quota.
                            case "5":
                                if (isOverflow)
                                    wt = Math.Round((double)(item.quota_used - item.quota_total) / item.quota_used, 6) * total;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            // Negative results, such as from a negative quota field, are clamped to 0.
            return wt > 0 ? wt : 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => 0;
    }
}
