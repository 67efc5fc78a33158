/*
 * Arranges movie-list detail items in a grid with no outer padding and 8-pixel gaps between
 * columns and rows. Column count, cell width and cell height come from
 * TheaterMacMovieListDetailLayout, using a width that both passes resolve the same way. When the
 * offer is unusable, the width is taken from ancestors in the visual tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.Theater.Controls
{
    public class TheaterMovieListDetailGridPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            double availableWidth = ResolveAvailableWidth(availableSize.Width);

            if (InternalChildren.Count == 0)
            {
                return new Size(availableWidth, 0);
            }

            int columns = TheaterMacMovieListDetailLayout.CalculateColumnCount(availableWidth);
            double itemWidth = TheaterMacMovieListDetailLayout.CalculateItemWidth(availableWidth);
            double itemHeight = TheaterMacMovieListDetailLayout.CalculateItemHeight(itemWidth);
            double totalHeight = 0;

            // Rows step by the column count: 7 children in 3 columns give rows of 3, 3 and 1, and
            // a height of 3 × itemHeight + 2 × 8.
            for (int index = 0; index < InternalChildren.Count; index += columns)
            {
                int itemsInRow = Math.Min(columns, InternalChildren.Count - index);

                for (int column = 0; column < itemsInRow; column++)
                {
                    // Children are measured at the exact cell size, so their content cannot
                    // stretch a row.
                    InternalChildren[index + column].Measure(new Size(itemWidth, itemHeight));
                }

                totalHeight += itemHeight;

                if (index + itemsInRow < InternalChildren.Count)
                {
                    totalHeight += 8;
                }
            }

            // Reports the grid's own width: 3 columns of 300 give 900 + 16 = 916, which can be
            // less than the offer.
            return new Size(columns * itemWidth + (columns - 1) * 8, totalHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double availableWidth = ResolveAvailableWidth(finalSize.Width);

            if (InternalChildren.Count == 0)
            {
                return finalSize;
            }

            int columns = TheaterMacMovieListDetailLayout.CalculateColumnCount(availableWidth);
            double itemWidth = TheaterMacMovieListDetailLayout.CalculateItemWidth(availableWidth);
            double itemHeight = TheaterMacMovieListDetailLayout.CalculateItemHeight(itemWidth);
            double y = 0;

            for (int index = 0; index < InternalChildren.Count; index += columns)
            {
                int itemsInRow = Math.Min(columns, InternalChildren.Count - index);

                for (int column = 0; column < itemsInRow; column++)
                {
                    var child = InternalChildren[index + column];
                    // Cells start at the panel's left edge; with a cell width of 300, the columns
                    // start at 0, 308 and 616.
                    double x = column * (itemWidth + 8);
                    child.Arrange(new Rect(x, y, itemWidth, itemHeight));
                }

                y += itemHeight;

                if (index + itemsInRow < InternalChildren.Count)
                {
                    y += 8;
                }
            }

            return finalSize;
        }

        private double ResolveAvailableWidth(double width)
        {
            if (!double.IsNaN(width) && !double.IsPositiveInfinity(width) && width > 0)
            {
                return width;
            }

            // Starting from the panel, the nearest ancestor with a positive width supplies the
            // width; a ScrollViewer gives its viewport width first.
            DependencyObject? parent = this;
            while (parent != null)
            {
                if (parent is ScrollViewer scrollViewer && scrollViewer.ViewportWidth > 0)
                {
                    return scrollViewer.ViewportWidth;
                }

                if (parent is FrameworkElement frameworkElement &&
                    !ReferenceEquals(frameworkElement, this) &&
                    frameworkElement.ActualWidth > 0)
                {
                    return frameworkElement.ActualWidth;
                }

                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }

            // Last resort, used only when nothing above has been rendered yet.
            return ActualWidth > 0 ? ActualWidth : 1080;
        }
    }
}
