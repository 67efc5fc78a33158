/*
 * Formats a Unix timestamp in seconds as a remaining-time label: "Expired", or a number of days,
 * hours or minutes left. A value that does not parse, or that parses to 0, returns the current
 * DateTime instead of a string.
 */
using ObroLio.Resources.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObroLio.Resources.Converter
{
    public class UnixToTimeSpanStringConverter : IValueConverter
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

            DateTime cvtTime;
            string timeSpan;

            // The seconds are added to the Unix epoch. Because the DateTime kind is unspecified,
            // ToLocalTime treats the result as UTC.
            DateTime dtDateTime = new DateTime(1970, 1, 1);
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp);
            cvtTime = dtDateTime.ToLocalTime();

            if ((int)value == 0)
                timeSpan = "Permanent";
            else if (cvtTime < DateTime.Now)
                timeSpan = "Expired";
            else
            {
                TimeSpan remainTime = cvtTime - DateTime.Now;
                // Each format shows only one component: "dd" is the whole days, "hh" is the hours
                // part (0 to 23), and "mm" is the minutes part. Example: 2 days and 5 hours left
                // shows "02 days left".
                if (remainTime > new TimeSpan(24, 0, 0))
                {
                    timeSpan = remainTime.ToString("dd") + " days left";
                }
                else if (remainTime > new TimeSpan(1, 0, 0))
                {
                    timeSpan = remainTime.ToString("hh") + " hours left";
                }
                else if (remainTime > new TimeSpan(0, 1, 0))
                {
                    timeSpan = remainTime.ToString("mm") + " minutes left";
                }
                else timeSpan = "Expired";
            }

            return timeSpan;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
