/*
 * Sizes the episode picker viewport in whole rows of four episodes, capped at five rows and at
 * however many 191-unit rows fit the available height.
 */
namespace ObroLio.Resources.Helper;

public static class PlayerEpisodePopupHeightRules
{
    public const double EpisodeRowHeight = 191;
    public const int Columns = 4;
    public const int MaxRows = 5;

    public static int ContentRowCount(int episodeCount)
    {
        if (episodeCount <= 0) return 1;
        // Ceiling division: 9 episodes give (9 + 3) / 4 = 3 rows, and zero or negative counts
        // still reserve one row.
        return (episodeCount + Columns - 1) / Columns;
    }

    public static int ViewportRowCount(int episodeCount, int maxRowsByScreen)
    {
        int maxRows = Math.Clamp(maxRowsByScreen, 1, MaxRows);
        return Math.Clamp(ContentRowCount(episodeCount), 1, maxRows);
    }

    public static int MaxRowsForAvailableHeight(double availableListHeight)
    {
        // A height below one row still yields 1 row, and anything from 955 upward yields 5.
        return Math.Clamp((int)Math.Floor(availableListHeight / EpisodeRowHeight), 1, MaxRows);
    }

    public static double ViewportHeight(int episodeCount, double availableListHeight)
    {
        int maxRows = MaxRowsForAvailableHeight(availableListHeight);
        return ViewportRowCount(episodeCount, maxRows) * EpisodeRowHeight;
    }
}
