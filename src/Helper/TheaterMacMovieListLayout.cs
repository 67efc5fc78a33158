/*
 * Sizes cards made of a cover plus a fixed text block. The column count fits 280-wide cards with
 * 16-unit gaps. The card width shares the width among those columns, up to 500. The card height is
 * width/2.45 plus TextBlockHeight, which equals the 40 + 4 + 18 of the title, margin and count
 * constants.
 */
namespace ObroLio.Resources.Helper;

/// <summary>“最近更新”页的 macOS 自适应列表/网格策略。</summary>
internal static class TheaterMacMovieListLayout
{
    public const double MinItemWidth = 280;
    public const double MaxItemWidth = 500;
    public const double Gap = 16;
    public const double LineSpacing = 16;
    public const double TitleAreaHeight = 40;
    public const double TitleTopMargin = 4;
    public const double CountAreaHeight = 18;
    public const double TextBlockHeight = 62;
    public const double CoverRatio = 2.45;

    public static int CalculateColumnCount(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return 1;
        if (availableWidth <= MinItemWidth)
        {
            return 1;
        }

        double columnSlot = MinItemWidth + Gap;
        // For 900 wide: floor(916/296) = 3 columns, each (900 − 32)/3 ≈ 289.3 wide. A card that
        // wide is 289.3/2.45 + 62 ≈ 180.1 tall.
        return (int)Math.Max(1, Math.Floor((availableWidth + Gap) / columnSlot));
    }

    public static double CalculateItemWidth(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return MinItemWidth;
        if (availableWidth <= MinItemWidth)
        {
            return availableWidth;
        }

        int columnCount = CalculateColumnCount(availableWidth);
        double width = (availableWidth - (columnCount - 1) * Gap) / columnCount;
        // The cap only takes effect when a single column is left; for example, 560 wide gives 500.
        return Math.Min(MaxItemWidth, width);
    }

    public static double CalculateCoverHeight(double itemWidth)
    {
        return itemWidth / CoverRatio;
    }

    public static double CalculateItemHeight(double itemWidth)
    {
        return CalculateCoverHeight(itemWidth) + TextBlockHeight;
    }

    private static bool IsFinitePositive(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
    }
}
