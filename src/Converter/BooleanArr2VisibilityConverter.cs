/*
 * Combines several bound values into a Visibility for a multi-binding. The result is Visible only
 * when every value is a bool and all of them are true. A null array, or any non-bool value such as
 * DependencyProperty.UnsetValue, gives Collapsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace ObroLio.Resources.Converter
{
    public class BooleanArr2VisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null)
            {
                return System.Windows.Visibility.Collapsed;
            }

            List<bool> boolArr = new List<bool>();
            foreach (var item in values)
            {
                if (item is bool)
                {
                    var itemB = (bool)item;
                    boolArr.Add(itemB);
                }
                else
                {
                    return System.Windows.Visibility.Collapsed;
                }
            }

            // An empty values array leaves the list empty, and All is true on an empty list, so
            // the result is Visible.
            return boolArr.All(item => item) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
