/*
 * Lays out a grid inside 40-unit side padding. The column count is how many 120 + 8 slots fit the
 * content width. The card width spreads that content over those columns, up to 200. The card
 * height keeps a 60:135 proportion to the width.
 */
namespace ObroLio.Resources.Helper;

/// <summary>类型详情页的 macOS 135×60 / 120-200 自适应网格策略。</summary>
internal static class TheaterMacGenreGridLayout
{
    public const double SidePadding = 40;
    public const double TopPadding = 16;
    public const double BottomPadding = 24;
    public const double Gap = 8;
    public const double LineSpacing = 8;
    public const double MinItemWidth = 120;
    public const double MaxItemWidth = 200;
    public const double ItemAspectWidth = 135;
    public const double ItemAspectHeight = 60;

    public static int CalculateColumnCount(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return 1;

        double contentWidth = availableWidth - SidePadding * 2;
        if (contentWidth <= MinItemWidth)
        {
            return 1;
        }

        double columnSlot = MinItemWidth + Gap;
        // The gap is not added back to the content width before dividing. For 1000 wide, the
        // content is 920 and floor(920/128) = 7 columns.
        return (int)Math.Max(1, Math.Floor(contentWidth / columnSlot));
    }

    public static double CalculateItemWidth(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return MinItemWidth;

        double contentWidth = availableWidth - SidePadding * 2;
        if (contentWidth <= MinItemWidth)
        {
            // Content of 120 or less is returned unchanged as the single card's width; for
            // example, 150 wide gives 70.
            return contentWidth;
        }

        int columnCount = CalculateColumnCount(availableWidth);
        double width = (contentWidth - (columnCount - 1) * Gap) / columnCount;
        // Seven columns across 920 give (920 − 48)/7 ≈ 124.6. A single column with 240 of content
        // would be clamped to 200.
        return Math.Min(MaxItemWidth, width);
    }

    public static double CalculateItemHeight(double itemWidth)
    {
        if (!IsFinitePositive(itemWidth)) return MinItemWidth * ItemAspectHeight / ItemAspectWidth;
        // A card 124.6 wide gets a height of about 55.4.
        return itemWidth * (ItemAspectHeight / ItemAspectWidth);
    }

    private static bool IsFinitePositive(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
    }
}
