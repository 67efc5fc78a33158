/*
 * Arranges movie-list items in a grid with 16-pixel gaps between columns and rows and no outer
 * padding. Both passes take column count, cell width and cell height from
 * TheaterMacMovieListLayout for the resolved width, then walk the children row by row.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.Theater.Controls
{
    public class TheaterMovieListGridPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            double availableWidth = ResolveAvailableWidth(availableSize.Width);
            if (InternalChildren.Count == 0)
            {
                return new Size(availableWidth, 0);
            }

            int columns = TheaterMacMovieListLayout.CalculateColumnCount(availableWidth);
            double itemWidth = TheaterMacMovieListLayout.CalculateItemWidth(availableWidth);
            double itemHeight = TheaterMacMovieListLayout.CalculateItemHeight(itemWidth);
            double totalHeight = 0;

            for (int index = 0; index < InternalChildren.Count; index += columns)
            {
                // The last row may be partial: 5 children in 2 columns give rows of 2, 2 and 1.
                int itemsInRow = Math.Min(columns, InternalChildren.Count - index);
                for (int column = 0; column < itemsInRow; column++)
                {
                    InternalChildren[index + column].Measure(new Size(itemWidth, itemHeight));
                }

                totalHeight += itemHeight;
                // The gap goes only between rows, so those rows add up to 3 × itemHeight + 2 × 16.
                if (index + itemsInRow < InternalChildren.Count)
                {
                    totalHeight += 16;
                }
            }

            // Width is the grid's own span: 2 columns of 250 give 500 + 16 = 516.
            return new Size(columns * itemWidth + (columns - 1) * 16, totalHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double availableWidth = ResolveAvailableWidth(finalSize.Width);
            if (InternalChildren.Count == 0)
            {
                return finalSize;
            }

            int columns = TheaterMacMovieListLayout.CalculateColumnCount(availableWidth);
            double itemWidth = TheaterMacMovieListLayout.CalculateItemWidth(availableWidth);
            double itemHeight = TheaterMacMovieListLayout.CalculateItemHeight(itemWidth);
            double y = 0;

            for (int index = 0; index < InternalChildren.Count; index += columns)
            {
                int itemsInRow = Math.Min(columns, InternalChildren.Count - index);

                for (int column = 0; column < itemsInRow; column++)
                {
                    var child = InternalChildren[index + column];
                    // Column offsets step by the cell width plus 16: 0, 266 and 532 for 250-wide
                    // cells.
                    double x = column * (itemWidth + 16);
                    child.Arrange(new Rect(x, y, itemWidth, itemHeight));
                }

                y += itemHeight;
                if (index + itemsInRow < InternalChildren.Count)
                {
                    y += 16;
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

            // Unusable offers fall back to the last rendered width, or to 1080 before the first
            // render, without looking at ancestors.
            return ActualWidth > 0 ? ActualWidth : 1080;
        }
    }
}
