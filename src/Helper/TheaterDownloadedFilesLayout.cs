namespace ObroLio.Resources.Helper;

/// <summary>已下载文件页的 300-400 自适应多列策略（列间距 16）。</summary>
internal static class TheaterDownloadedFilesLayout
{
    public const double Gap = 16;
    public const double MinItemWidth = 300;
    public const double MaxItemWidth = 400;

    public static int CalculateColumnCount(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return 1;

        // Width 900 gives floor(916 / 316) = 2 columns.
        return (int)Math.Max(1, Math.Floor((availableWidth + Gap) / (MinItemWidth + Gap)));
    }

    public static double CalculateItemWidth(double availableWidth)
    {
        if (!IsFinitePositive(availableWidth)) return MinItemWidth;
        if (availableWidth <= MinItemWidth) return availableWidth;

        // Width 900 with 2 columns gives (900 - 16) / 2 = 442, capped at 400, so a short row
        // leaves room on the right.
        int columnCount = CalculateColumnCount(availableWidth);
        double width = (availableWidth - (columnCount - 1) * Gap) / columnCount;
        return Math.Min(MaxItemWidth, width);
    }

    private static bool IsFinitePositive(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
    }
}
