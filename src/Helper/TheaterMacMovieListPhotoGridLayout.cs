/*
 * Picks a column count and a single size value for a grid with 8-unit gaps. It fits 100-unit cells
 * and caps the size at MaxItemSize.
 */
namespace ObroLio.Resources.Helper;

/// <summary>图集详情页的 macOS adaptive 108/160 正方形网格策略。</summary>
internal static class TheaterMacMovieListPhotoGridLayout
{
    public const double MinItemSize = 100;
    public const double MaxItemSize = 160;
    public const double Gap = 8;
    public const double LineSpacing = 8;

    public static int CalculateColumnCount(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return 1;

        double columnSlot = 100 + Gap;
        // For 500 wide: floor(508/108) = 4 columns of (500 − 24)/4 = 119. A width of 200 gives one
        // column, clamped to 160.
        return (int)Math.Max(1, Math.Floor((availableWidth + Gap) / columnSlot));
    }

    public static double CalculateItemSize(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return MaxItemSize;

        int columnCount = CalculateColumnCount(availableWidth);
        double width = (availableWidth - (columnCount - 1) * Gap) / columnCount;
        return Math.Min(MaxItemSize, width);
    }

    private static bool IsFinitePositive(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
    }
}
