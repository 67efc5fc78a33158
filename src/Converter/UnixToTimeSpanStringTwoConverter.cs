/*
 * Gives a short remaining-time label for a Unix timestamp in seconds, such as "03d", "05h" or
 * "12m". It parses and converts the epoch the same way as the longer converter. Input that does
 * not parse, or that is zero, returns the current DateTime.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ObroLio.Resources.Converter
{
    public class UnixToTimeSpanStringTwoConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double unixTimeStamp = 0;
            try
            {
                unixTimeStamp = double.Parse($"{value}");
            }
            catch { }
            if (unixTimeStamp == 0)
                return DateTime.Now;

            TimeSpan remainTime;

            DateTime dtDateTime = new DateTime(1970, 1, 1);
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp);
            // Example: 90 minutes ahead is more than one hour, so "hh" gives "01h". A past time
            // gives a negative span, which fails every check and returns "0s".
            remainTime = dtDateTime.ToLocalTime() - DateTime.Now;

            //d 天
            //h 小时
            //m 分
            //s 秒

            if (remainTime > new TimeSpan(24, 0, 0))
                return remainTime.ToString("dd") + "d";
            else if (remainTime > new TimeSpan(1, 0, 0))
                return remainTime.ToString("hh") + "h";
            else if (remainTime > new TimeSpan(0, 1, 0))
                return remainTime.ToString("mm") + "m";
            else return "0s";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
