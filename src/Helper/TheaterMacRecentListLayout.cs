/*
 * Sizes cards inside 40-unit side padding. The column count is how many 180 + 8 slots fit the
 * content width. The card width shares the content among those columns, up to 280. The card height
 * is the image height, width/RecentRatio rounded to a whole number, plus a 52-unit text area.
 */
namespace ObroLio.Resources.Helper;

/// <summary>最近/最爱列表页的 macOS 16:9 / 180-280 自适应网格策略。</summary>
internal static class TheaterMacRecentListLayout
{
    public const double SidePadding = 40;
    public const double TopPadding = 16;
    public const double BottomPadding = 24;
    public const double Gap = 8;
    public const double LineSpacing = 8;
    public const double MinItemWidth = 180;
    public const double MaxItemWidth = 280;
    public const double RecentRatio = 1.7777777777777777;
    public const double TextAreaHeight = 52;

    public static int CalculateColumnCount(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return 1;

        double contentWidth = availableWidth - SidePadding * 2;
        if (contentWidth <= MinItemWidth)
        {
            return 1;
        }

        double columnSlot = MinItemWidth + Gap;
        // For 1000 wide: the content is 920, floor(920/188) = 4 columns, and each card is (920 −
        // 24)/4 = 224 wide.
        return (int)Math.Max(1, Math.Floor(contentWidth / columnSlot));
    }

    public static double CalculateItemWidth(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return MinItemWidth;

        double contentWidth = availableWidth - SidePadding * 2;
        if (contentWidth <= MinItemWidth)
        {
            return contentWidth;
        }

        int columnCount = CalculateColumnCount(availableWidth);
        double width = (contentWidth - (columnCount - 1) * Gap) / columnCount;
        return Math.Min(MaxItemWidth, width);
    }

    public static double CalculateItemHeight(double itemWidth)
    {
        // For 224 wide: 224/RecentRatio = 126, and adding 52 gives 178. By default, Math.Round
        // rounds a midpoint to the nearest even number.
        return Math.Round(itemWidth / RecentRatio) + TextAreaHeight;
    }

    private static bool IsFinitePositive(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
    }
}
