/*
 * Places photo items in square cells with 8-pixel gaps and no outer padding. Column count and cell
 * side come from TheaterMacMovieListPhotoGridLayout. Each row is as tall as the cell side, so the
 * cell size alone sets the grid's height for a given child count.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.Theater.Controls
{
    public class TheaterMovieListPhotoGridPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            double availableWidth = ResolveAvailableWidth(availableSize.Width);

            if (InternalChildren.Count == 0)
            {
                return new Size(availableWidth, 0);
            }

            int columns = TheaterMacMovieListPhotoGridLayout.CalculateColumnCount(availableWidth);
            double itemSize = TheaterMacMovieListPhotoGridLayout.CalculateItemSize(availableWidth);
            double totalHeight = 0;

            for (int index = 0; index < InternalChildren.Count; index += columns)
            {
                int itemsInRow = Math.Min(columns, InternalChildren.Count - index);

                for (int column = 0; column < itemsInRow; column++)
                {
                    // Width and height are both itemSize, so every child is measured as a square.
                    InternalChildren[index + column].Measure(new Size(itemSize, itemSize));
                }

                totalHeight += itemSize;

                // Spacing of 8 goes only between rows: 10 children in 4 columns give rows of 4, 4
                // and 2, and a height of 3 × itemSize + 16.
                if (index + itemsInRow < InternalChildren.Count)
                {
                    totalHeight += 8;
                }
            }

            // Reports the grid's own span, not the offer: 4 cells of 120 give 480 + 24 = 504.
            return new Size(columns * itemSize + (columns - 1) * 8, totalHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double availableWidth = ResolveAvailableWidth(finalSize.Width);

            if (InternalChildren.Count == 0)
            {
                return finalSize;
            }

            int columns = TheaterMacMovieListPhotoGridLayout.CalculateColumnCount(availableWidth);
            double itemSize = TheaterMacMovieListPhotoGridLayout.CalculateItemSize(availableWidth);
            double y = 0;

            for (int index = 0; index < InternalChildren.Count; index += columns)
            {
                int itemsInRow = Math.Min(columns, InternalChildren.Count - index);

                for (int column = 0; column < itemsInRow; column++)
                {
                    var child = InternalChildren[index + column];
                    // Column offsets for 120-wide cells are 0, 128, 256 and 384.
                    double x = column * (itemSize + 8);
                    child.Arrange(new Rect(x, y, itemSize, itemSize));
                }

                y += itemSize;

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

            // Walks up from the panel to the nearest ancestor with a positive width, taking a
            // ScrollViewer's viewport width before its ActualWidth; the panel's own width is only
            // the final fallback.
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

            // 1080 applies only if nothing in the chain has been rendered yet.
            return ActualWidth > 0 ? ActualWidth : 1080;
        }
    }
}
