/*
 * Computes a poster grid's columns and card size from the available width, after removing padding
 * on both sides. CalculateItemWidth gets its column count from CalculateColumnCount, passing the
 * same sidePadding, so both work from the same content width. CalculateItemHeight divides a width
 * by PosterRatio.
 */
namespace ObroLio.Resources.Helper;

/// <summary>“我的最爱”页与已购页共用的 macOS 2/3/4 列网格策略。</summary>
internal static class TheaterMacFavoriteLayout
{
    public const double SidePadding = 40;
    public const double TopPadding = 8;
    public const double BottomPadding = 24;
    public const double Gap = 8;
    public const double LineSpacing = 8;
    public const double MinItemWidth = 140;
    public const double MaxItemWidth = 220;
    public const double PosterRatio = 0.6757142857142857;

    public static int CalculateColumnCount(double availableWidth, double sidePadding = SidePadding)
    {
        if (!IsFinitePositive(availableWidth)) return 1;

        double contentWidth = Math.Max(0, availableWidth - sidePadding * 2);
        if (contentWidth <= MinItemWidth)
        {
            return 1;
        }

        // Adding one Gap to the content width lets n cards with n−1 gaps fit exactly. For example,
        // 1000 wide gives content 920 and floor(928/148) = 6 cards.
        int fitCount = (int)Math.Max(1, Math.Floor((contentWidth + Gap) / (MinItemWidth + Gap)));
        double width = (contentWidth - (fitCount - 1) * Gap) / fitCount;
        // If fitting by minimum width leaves cards wider than MaxItemWidth, the count is refit
        // against MaxItemWidth + Gap, and it never drops below one.
        if (width > MaxItemWidth)
        {
            fitCount = (int)Math.Max(1, Math.Floor((contentWidth + Gap) / (MaxItemWidth + Gap)));
        }

        return fitCount;
    }

    public static double CalculateItemWidth(double availableWidth, double sidePadding = SidePadding)
    {
        if (!IsFinitePositive(availableWidth)) return MinItemWidth;

        double contentWidth = Math.Max(0, availableWidth - sidePadding * 2);
        if (contentWidth <= MinItemWidth)
        {
            // When the content is 140 or less, that content width becomes the width of the single
            // card.
            return contentWidth;
        }

        int columnCount = CalculateColumnCount(availableWidth, sidePadding);
        double width = (contentWidth - (columnCount - 1) * Gap) / columnCount;
        // The result is not clamped. For the 1000-wide example it is (920 − 40)/6 ≈ 146.7, and
        // CalculateItemHeight turns that into about 217.1.
        return width;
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
