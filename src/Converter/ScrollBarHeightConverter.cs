/*
 * Two multi-value converters for laying out a comment list. The first subtracts the rendered
 * height of the last comment's container from a viewport height. The second turns a ratio times a
 * height into a bottom margin, with a floor of 180 when two flags are false. It keeps that height
 * so ConvertBack can recover the ratio.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObroLio.Resources.Converter
{
    public class ActualHeightItemsToHeightConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double viewport;
            // values[0] is the viewport height, values[2] is the comments collection and values[3]
            // is the ListView. values[1] is not read.
            object viewportO = values.First();
            if (viewportO is double)
            {
                viewport = (double)viewportO;
                double listbox_items_height = 0;
                ListView? lb_comment = values[3] as ListView;
                if (lb_comment is not null)
                {
                    ObservableCollection<Models.CommentModel>? comments = values[2] as ObservableCollection<Models.CommentModel>;
                    if (comments is not null && comments.Count > 0)
                    {
                        // ContainerFromItem returns null when the last item has no generated
                        // container, for example when it is virtualized out of view. In that case
                        // nothing is subtracted.
                        ListViewItem? item = lb_comment!.ItemContainerGenerator.ContainerFromItem(comments.Last()) as ListViewItem;
                        if (item is not null)
                        {
                            listbox_items_height += item.ActualHeight;
                        }
                    }
                }

                // Example: a viewport of 600 and a last item 120 high give 480.
                return viewport - listbox_items_height;
            }

            return 0;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ActualHeightToPositionConverter : IMultiValueConverter
    {
        /// <summary>
        /// Holds the last height seen by Convert, which ConvertBack divides by. It only has meaning
        /// after Convert has run.
        /// </summary>
        double actualHeight;
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Any(x => x == DependencyProperty.UnsetValue))
                return new Thickness(0);

            actualHeight = (double)values[1];

            double height = (double)values[0] * (double)values[1];
            // Example: a ratio of 0.1 and a height of 1000 give 100. This is raised to 180 when
            // both flags are false, and stays 100 if either flag is true.
            if (!(bool)values[2] && !(bool)values[3] && height < 180)
            {
                height = 180;
            }

            return new Thickness(0, 0, 0, height);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Example: a bottom of 180 with a stored height of 1000 gives back 0.18.
            return new object[] { ((Thickness)value).Bottom / actualHeight };
        }
    }
}
