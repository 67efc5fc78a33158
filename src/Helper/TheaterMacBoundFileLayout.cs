namespace ObroLio.Resources.Helper;

/// <summary>详情页绑定文件列表的等宽多列策略（列间距 20）。</summary>
internal static class TheaterMacBoundFileLayout
{
    private const double Gap = 20;
    private const double MinItemWidth = 300;

    public static int CalculateColumnCount(double availableWidth)
    {
        // n cards share n - 1 gaps: width 940 gives floor(960 / 320) = 3 columns.
        return (int)Math.Max(1, Math.Floor((availableWidth + Gap) / (MinItemWidth + Gap)));
    }

    public static double CalculateItemWidth(double availableWidth)
    {
        // The columns fill the row: width 940 with 3 columns gives (940 - 40) / 3 = 300; below
        // 300 the single card takes the whole width.
        int columnCount = CalculateColumnCount(availableWidth);
        return (availableWidth - (columnCount - 1) * Gap) / columnCount;
    }
}
