/*
 * Turns an available width into a column count, a card width, a slot width and a poster height
 * (0.5625 of card width). The width methods call CalculateColumnCount themselves, so their results
 * agree. NaN, infinite or non-positive input gets fixed fallback values.
 */
namespace ObroLio.Resources.Helper;

/// <summary>剧集/季度详情页的 16:9 竖向卡片列数策略。</summary>
internal static class TheaterMacEpisodeLayout
{
    private const double MinWidth = 280;
    private const double MaxWidth = 380;
    private const double InterItemSpacing = 20;
    private const double AspectRatio = 0.5625;

    public static int CalculateColumnCount(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return 1;
        // Example: a width of 1000 gives floor(3.33) = 3 columns, and any width under 300 still
        // gets one column.
        return Math.Max(1, (int)Math.Floor(availableWidth / 300));
    }

    public static double CalculateItemWidth(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return MaxWidth;
        int columnCount = CalculateColumnCount(availableWidth);
        double slotWidth = (availableWidth - (columnCount - 1) * InterItemSpacing) / columnCount;
        // For 1000 wide the share is (1000 − 2×20)/3 = 320, and subtracting 1 gives 319, which is
        // under the 380 cap.
        return Math.Min(MaxWidth, slotWidth - 1);
    }

    public static double CalculateSlotWidth(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return MaxWidth + InterItemSpacing;
        int columnCount = CalculateColumnCount(availableWidth);
        return availableWidth / columnCount;
    }

    public static double CalculatePosterHeight(double itemWidth)
    {
        if (!IsFinitePositive(itemWidth)) return MaxWidth * AspectRatio;
        return itemWidth * AspectRatio;
    }

    private static bool IsFinitePositive(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
    }
}
