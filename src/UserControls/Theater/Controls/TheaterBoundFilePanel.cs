/*
 * Lays children out in a grid of equal-width cells, with the column count and cell width both
 * taken from TheaterMacBoundFileLayout for the current width. Rows and columns are separated by 20
 * units. The measure and arrange passes repeat the same row walk. Arrange reuses the DesiredSize
 * values set during measure, so measure must run first.
 */
namespace ObroLio.Resources.UserControls.Theater.Controls
{
    using ObroLio.Resources.Helper;
    using System;
    using System.Windows;
    using System.Windows.Controls;

public class TheaterBoundFilePanel : Panel
{
    /// <summary>
    /// A row holds up to the column count of children and is as tall as its tallest child. For 5
    /// children in 2 columns with heights 30,50 / 40,10 / 20, the height is 50+20+40+20+20 = 150.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var width = ResolveAvailableWidth(availableSize.Width);
        if (InternalChildren.Count == 0)
        {
            return new Size(width, 0);
        }

        var columns = TheaterMacBoundFileLayout.CalculateColumnCount(width);
        var itemWidth = TheaterMacBoundFileLayout.CalculateItemWidth(width);
        double totalHeight = 0;
        var index = 0;

        while (index < InternalChildren.Count)
        {
            var cellsInRow = Math.Min(columns, InternalChildren.Count - index);
            double rowHeight = 0;
            for (var i = 0; i < cellsInRow; i++)
            {
                var child = InternalChildren[index + i];
                child.Measure(new Size(itemWidth, availableSize.Height));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }

            totalHeight += rowHeight;
            index += cellsInRow;
            if (index < InternalChildren.Count)
            {
                totalHeight += 20d;
            }
        }

        // The returned width spans every column plus the gaps between them, even when the last row
        // is short.
        return new Size((columns * itemWidth) + ((columns - 1) * 20d), totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = ResolveAvailableWidth(finalSize.Width);
        if (InternalChildren.Count == 0)
        {
            return finalSize;
        }

        var columns = TheaterMacBoundFileLayout.CalculateColumnCount(width);
        var itemWidth = TheaterMacBoundFileLayout.CalculateItemWidth(width);
        var y = 0d;
        var index = 0;

        while (index < InternalChildren.Count)
        {
            var cellsInRow = Math.Min(columns, InternalChildren.Count - index);
            double rowHeight = 0;
            for (var i = 0; i < cellsInRow; i++)
            {
                var child = InternalChildren[index + i];
                // Row height comes from each child's DesiredSize from the measure pass, and every
                // cell in the row is given that full height.
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }

            for (var i = 0; i < cellsInRow; i++)
            {
                var child = InternalChildren[index + i];
                // Each column moves x by one cell width plus the 20-unit gap.
                var x = i * (itemWidth + 20d);
                child.Arrange(new Rect(x, y, itemWidth, rowHeight));
            }

            y += rowHeight;
            index += cellsInRow;
            if (index < InternalChildren.Count)
            {
                y += 20d;
            }
        }

        return finalSize;
    }

    /// <summary>
    /// When the offered width is NaN, infinite or not positive, as under an unconstrained parent,
    /// this falls back to the current ActualWidth and then to 1080.
    /// </summary>
    private double ResolveAvailableWidth(double width)
    {
        if (!double.IsNaN(width) && !double.IsPositiveInfinity(width) && width > 0)
        {
            return width;
        }

        if (ActualWidth > 0)
        {
            return ActualWidth;
        }

        return 1080d;
    }
}
}
