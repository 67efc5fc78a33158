/*
 * Maps two bound integers to one level number for a WPF multi-binding, and splits that number back
 * into the two inputs. If any input is unset, or the first value is 1, the result is 0. Otherwise
 * the result is the second value plus one.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace ObroLio.Resources.Converter
{
    public class ArticleLevelConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Any(x => x == DependencyProperty.UnsetValue))
                return 0;

            object item = values[0];
            if (item is int)
            {
                int value = (int)item;
                if (value == 1)
                    return 0;
            }
            item = values[1];
            if (item is int)
            {
                int value = (int)item;
                // Example: values {0, 2} give 3, and ConvertBack turns 3 back into {0, 2}.
                return value += 1;
            }
            return 0;
        }

        public object[]? ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The value 0 becomes {1, 0}, and any other int n becomes {0, n-1}. A non-int value
            // returns null.
            if (value is int)
            {
                int value_i = (int)value;
                if (value_i == 0)
                    return new object[] { 1, 0 };
                else
                    return new object[] { 0, --value_i };
            }
            return null;
        }
    }    
}
