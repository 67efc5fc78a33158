/*
 * Sizes a poster grid with no side padding. The column count is how many 140-wide cards with
 * 8-unit gaps fit. The card width divides the whole width among those columns, up to 220. The
 * height is the width divided by PosterRatio.
 */
namespace ObroLio.Resources.Helper;

/// <summary>类型详情页的 macOS 2/3/4 列海报网格策略。</summary>
internal static class TheaterMacMovieListDetailLayout
{
    public const double MinItemWidth = 140;
    public const double MaxItemWidth = 220;
    public const double Gap = 8;
    public const double LineSpacing = 8;
    private const double PosterRatio = 0.6757142857142857;

    public static int CalculateColumnCount(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return 1;

        double columnSlot = MinItemWidth + Gap;
        // For 600 wide: floor(608/148) = 4 columns, so each card is (600 − 24)/4 = 144 wide and
        // about 213.1 tall.
        return (int)Math.Max(1, Math.Floor((availableWidth + Gap) / columnSlot));
    }

    public static double CalculateItemWidth(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return MaxItemWidth;

        int columnCount = CalculateColumnCount(availableWidth);
        double width = (availableWidth - (columnCount - 1) * Gap) / columnCount;
        return Math.Min(MaxItemWidth, width);
    }

    public static double CalculateItemHeight(double itemWidth)
    {
        return itemWidth / PosterRatio;
    }

    private static bool IsFinitePositive(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
    }
}
