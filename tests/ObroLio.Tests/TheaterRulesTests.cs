using ObroLio.Resources.Helper;

namespace ObroLio.Tests;

public class TheaterRulesTests
{
    [Fact]
    public void SeasonSelection_SavedYearThenPreferredSeasonThenFirst()
    {
        // Three seasons and two years; the expected values below are picked from these lists.
        int[] seasons = [1, 2, 3], years = [2019, 2020];
        Assert.Equal(new TheaterSeasonSelectionDecision(true, 2020),
            TheaterSeasonSelectionRules.Resolve(seasons, years, 2, 2020, true, true, 2019));
        // With no chosen year, the last argument 2019 is taken as the saved year.
        Assert.Equal(new TheaterSeasonSelectionDecision(true, 2019),
            TheaterSeasonSelectionRules.Resolve(seasons, years, 2, 0, true, true, 2019));
        Assert.Equal(new TheaterSeasonSelectionDecision(false, 2),
            TheaterSeasonSelectionRules.Resolve(seasons, years, 2, 0, true, false, 3));
        // Preferred season 9 is not in the list, so the last argument 3 is used.
        Assert.Equal(new TheaterSeasonSelectionDecision(false, 3),
            TheaterSeasonSelectionRules.Resolve(seasons, years, 9, 0, true, false, 3));
        Assert.Equal(new TheaterSeasonSelectionDecision(true, 2019),
            TheaterSeasonSelectionRules.Resolve([], years, 0, 0, false, false, 0));
        // Nothing to choose from falls back to season 1.
        Assert.Equal(new TheaterSeasonSelectionDecision(false, 1),
            TheaterSeasonSelectionRules.Resolve([], [], 0, 0, false, false, 0));
    }

    [Fact]
    public void ReleaseYear_FromUnixTimeElseDateElseZero()
    {
        // The Unix time plus one day (86400 s) wins over the date string and reads as 2021.
        Assert.Equal(2021, TheaterSeasonSelectionRules.ResolveReleaseYear(1609459200 + 86400, "1999-01-01"));
        // A time too large to convert falls back to the date string.
        Assert.Equal(1999, TheaterSeasonSelectionRules.ResolveReleaseYear(long.MaxValue, "1999-01-01"));
        Assert.Equal(0, TheaterSeasonSelectionRules.ResolveReleaseYear(0, "not a date"));
    }

    [Fact]
    public void Layouts_ColumnAndWidthMath()
    {
        Assert.Equal(5, TheaterMacOfflineLayout.CalculateColumnCount(1000));
        Assert.Equal(176.6, TheaterMacOfflineLayout.CalculateItemWidth(1000), 6);
        // A NaN width still gives at least one column.
        Assert.Equal(1, TheaterMacOfflineLayout.CalculateColumnCount(double.NaN));
        Assert.Equal(100, TheaterMacOfflineLayout.CalculateItemWidth(180));

        Assert.Equal(3, TheaterMacEpisodeLayout.CalculateColumnCount(1000));
        Assert.Equal(319, TheaterMacEpisodeLayout.CalculateItemWidth(1000), 6);
        Assert.Equal(380, TheaterMacEpisodeLayout.CalculateItemWidth(-5));
        Assert.Equal(213.75, TheaterMacEpisodeLayout.CalculatePosterHeight(0), 6);
    }
}
