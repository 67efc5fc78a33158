/*
 * Computes a grid inside 40-unit side padding. The column count is how many 170 + 8 slots fit the
 * content width. The card width spreads the content over those columns, minus one unit, up to 250.
 * The card height is the poster height (width/PosterRatio) plus a 50-unit text area.
 */
namespace ObroLio.Resources.Helper;

/// <summary>离线缓存页的 macOS 170-250 自适应网格策略。</summary>
internal static class TheaterMacOfflineLayout
{
    public const double SidePadding = 40;
    public const double TopPadding = 16;
    public const double BottomPadding = 24;
    public const double Gap = 8;
    public const double LineSpacing = 8;
    public const double MinItemWidth = 170;
    public const double MaxItemWidth = 250;
    public const double PosterRatio = 0.6757142857142857;
    public const double TextAreaHeight = 50;

    public static int CalculateColumnCount(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return 1;

        double contentWidth = availableWidth - SidePadding * 2;
        if (contentWidth <= MinItemWidth)
        {
            return 1;
        }

        double columnSlot = MinItemWidth + Gap;
        // For 1000 wide: the content is 920, and floor(920/178) = 5 columns.
        return (int)Math.Max(1, Math.Floor(contentWidth / columnSlot));
    }

    public static double CalculateItemWidth(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return MinItemWidth;

        double contentWidth = availableWidth - SidePadding * 2;
        if (contentWidth <= MinItemWidth)
        {
            // Content of 170 or less becomes the single card's width, without the one-unit trim.
            return contentWidth;
        }

        int columnCount = CalculateColumnCount(availableWidth);
        double width = (contentWidth - (columnCount - 1) * Gap) / columnCount;
        // With five columns: (920 − 32)/5 = 177.6, and subtracting 1 gives 176.6. That gives a
        // poster about 261.4 tall and a card about 311.4 tall.
        return Math.Min(MaxItemWidth, width - 1);
    }

    public static double CalculatePosterHeight(double itemWidth)
    {
        return itemWidth / PosterRatio;
    }

    public static double CalculateItemHeight(double itemWidth)
    {
        return CalculatePosterHeight(itemWidth) + TextAreaHeight;
    }

    private static bool IsFinitePositive(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
    }
}
