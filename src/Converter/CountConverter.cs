/*
 * Three WPF value converters compare a bound count with the integer in the converter parameter,
 * using the helper's EqualConvert and GreaterConvert. Each one returns Visibility or bool,
 * depending on the target type the binding asks for. Convert returns null for any other target
 * type.
 */
using ObroLio.Resources.Helper;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ObroLio.Resources.Converter
{
    /// <summary>
    /// count转换器,相等转化为True,否则转化为False
    /// </summary>
    public class CountToTFConverter : IValueConverter
    {
      
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == typeof(Visibility) || targetType == typeof(Visibility?))
            {
                // The parameter is turned into text and parsed on every call. A parameter that is
                // not integer text makes int.Parse throw FormatException.
                return CountConverterHelper.EqualConvert(value, int.Parse($"{parameter}")) ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (targetType == typeof(bool) || targetType == typeof(bool?))
            {
                return CountConverterHelper.EqualConvert(value, int.Parse($"{parameter}"));
            }
            return null;
        }

        /// <summary>
        /// Only a true value is mapped back, and it writes the parameter back as the count. A false
        /// value, or a target type that is not int, returns null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == typeof(int) || targetType == typeof(int?))
            {
                if ((bool)value == true)
                    return int.Parse($"{parameter}");

            }
            return null;
        }
    }

    /// <summary>
    /// count转换器,相等转化为False,否则转化为True
    /// </summary>
    public class CountToFTConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == typeof(Visibility) || targetType == typeof(Visibility?))
            {
                // This inverts the EqualConvert result, so the case EqualConvert reports as true
                // becomes Collapsed and every other case becomes Visible.
                return CountConverterHelper.EqualConvert(value, int.Parse($"{parameter}")) ? Visibility.Collapsed : Visibility.Visible;
            }
            else if (targetType == typeof(bool) || targetType == typeof(bool?))
            {
                return !CountConverterHelper.EqualConvert(value, int.Parse($"{parameter}"));
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == typeof(int) || targetType == typeof(int?))
            {
                // Only a false value writes the parameter back. A true value, or any target type
                // other than int, falls through to the constant 1 instead of null.
                if ((bool)value == false)
                    return int.Parse($"{parameter}");
 
                
            }
            return 1;
        }
    }

    /// <summary>
    /// count转换器,小于转化为True,否则转化为False
    /// </summary>
    public class CountLessToTFConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == typeof(Visibility) || targetType == typeof(Visibility?))
            {
                // The result is Visible only when GreaterConvert and EqualConvert both return
                // false. The parameter is parsed once for each helper call.
                return !CountConverterHelper.GreaterConvert(value, int.Parse($"{parameter}"))  && !CountConverterHelper.EqualConvert(value, int.Parse($"{parameter}")) ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (targetType == typeof(bool) || targetType == typeof(bool?))
            {
                return !CountConverterHelper.GreaterConvert(value, int.Parse($"{parameter}")) && !CountConverterHelper.EqualConvert(value, int.Parse($"{parameter}"));
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any two-way binding through this converter throws when the target writes back, so
            // bindings must use it one way only.
            throw new NotSupportedException();
        }
    }
}
