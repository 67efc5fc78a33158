namespace ObroLio.Resources.Helper;

/// <summary>已下载文件页的 300 宽多列策略（列间距 16）。</summary>
internal static class TheaterDownloadedFilesLayout
{
    private const double Gap = 16;
    private const double ItemWidth = 300;

    public static int CalculateColumnCount(double availableWidth)
    {
        // Width 900 gives floor(916 / 316) = 2 columns.
        return (int)Math.Max(1, Math.Floor((availableWidth + Gap) / (ItemWidth + Gap)));
    }

    public static double CalculateItemWidth(double availableWidth)
    {
        // Cards keep 300, so 2 cards in a 900 panel span 616 and leave room on the right; a
        // narrower panel gives its one card the whole width.
        return Math.Min(ItemWidth, availableWidth);
    }
}
