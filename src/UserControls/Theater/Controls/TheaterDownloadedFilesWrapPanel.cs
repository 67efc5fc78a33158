/*
 * Wraps children into rows of equal-width cells, with the column count and cell width taken from
 * TheaterDownloadedFilesLayout. Cells are separated by 16 units horizontally and vertically.
 * Measure sums row heights and returns the widest row, capped at the available width. Arrange
 * places children left to right and starts a new row after each full set of columns.
 */
namespace ObroLio.Resources.UserControls.Theater.Controls
{
    using ObroLio.Resources.Helper;
    using System;
    using System.Windows;
    using System.Windows.Controls;

public class TheaterDownloadedFilesWrapPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        var width = ResolveAvailableWidth(availableSize.Width);
        if (InternalChildren.Count == 0)
        {
            return new Size(0, 0);
        }

        var columns = TheaterDownloadedFilesLayout.CalculateColumnCount(width);
        var itemWidth = TheaterDownloadedFilesLayout.CalculateItemWidth(width);
        const double spacing = 16d;
        double rowHeight = 0;
        double totalHeight = 0;
        double maxWidth = 0;
        var count = 0;

        // Each child is measured at the cell width with unbounded height. A row is closed once it
        // holds the column count of children, adding its tallest height plus 16.
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(itemWidth, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            count++;

            if (count >= columns)
            {
                maxWidth = Math.Max(maxWidth, (columns * itemWidth) + ((columns - 1) * spacing));
                totalHeight += rowHeight + spacing;
                count = 0;
                rowHeight = 0;
            }
        }

        if (count > 0)
        {
            totalHeight += rowHeight;
            maxWidth = Math.Max(maxWidth, (count * itemWidth) + ((count - 1) * spacing));
        }

        // A partial last row contributes only its own cells; for example, 2 leftover items 200
        // wide give 2*200+16 = 416.
        return new Size(Math.Min(width, maxWidth), totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = ResolveAvailableWidth(finalSize.Width);
        var columns = TheaterDownloadedFilesLayout.CalculateColumnCount(width);
        var itemWidth = TheaterDownloadedFilesLayout.CalculateItemWidth(width);
        const double spacing = 16d;
        double x = 0;
        double y = 0;
        double rowHeight = 0;
        var count = 0;

        foreach (UIElement child in InternalChildren)
        {
            // Each child is arranged at its own desired height, not the row height, so shorter
            // cells stay at the top of their row.
            var childDesired = child.DesiredSize.Height;
            rowHeight = Math.Max(rowHeight, childDesired);
            child.Arrange(new Rect(x, y, itemWidth, childDesired));
            count++;
            if (count >= columns)
            {
                x = 0;
                y += rowHeight + spacing;
                count = 0;
                rowHeight = 0;
            }
            else
            {
                x += itemWidth + spacing;
            }
        }

        return finalSize;
    }

    /// <summary>
    /// There is no ActualWidth step; an unusable width falls straight back to 900.
    /// </summary>
    private static double ResolveAvailableWidth(double width)
    {
        if (width > 0 && !double.IsNaN(width) && !double.IsPositiveInfinity(width))
        {
            return width;
        }

        return 900;
    }
}
}
