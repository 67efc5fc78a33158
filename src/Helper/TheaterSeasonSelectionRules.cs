/*
 * Chooses which season or year a series page should select, and converts a release timestamp or
 * date string into a year, with 0 meaning unknown.
 */
namespace ObroLio.Resources.Helper;

/// <summary>剧集季/年选择决策（纯逻辑，可单测）。</summary>
public readonly record struct TheaterSeasonSelectionDecision(bool IsYear, int Value);

public static class TheaterSeasonSelectionRules
{
    /// <summary>
    /// 解析当前应选中的季/年。
    /// 已保存的是年筛选时：优先使用媒体自带年份，其次使用已保存年份。
    /// 否则依次采用首选季、已保存的季、第一季、第一年，均无时退回首选季或第 1 季。
    /// </summary>
    public static TheaterSeasonSelectionDecision Resolve(
        IReadOnlyList<int> seasons,
        IReadOnlyList<int> years,
        int preferredSeason,
        int preferredYear,
        bool hasSavedSelection,
        bool savedIsYear,
        int savedValue)
    {
        bool hasSeasons = seasons.Count > 0;
        bool hasYears = years.Count > 0;

        // If neither preferredYear nor savedValue is in years, control falls through to the season
        // rules below, and preferredYear is not consulted again.
        if (hasSavedSelection && savedIsYear && hasYears)
        {
            // 媒体年份优先，其次为已保存的年筛选
            if (preferredYear > 0 && years.Contains(preferredYear))
            {
                return new TheaterSeasonSelectionDecision(true, preferredYear);
            }

            if (years.Contains(savedValue))
            {
                return new TheaterSeasonSelectionDecision(true, savedValue);
            }
        }

        // A listed preferred season beats a saved season. For example, seasons {1,2,3} with
        // preferredSeason 2 and a saved season of 3 gives season 2.
        if (preferredSeason > 0 && hasSeasons && seasons.Contains(preferredSeason))
        {
            return new TheaterSeasonSelectionDecision(false, preferredSeason);
        }

        if (hasSavedSelection && !savedIsYear && hasSeasons && seasons.Contains(savedValue))
        {
            return new TheaterSeasonSelectionDecision(false, savedValue);
        }

        if (hasSeasons)
        {
            // This is the first element in list order, not the smallest.
            return new TheaterSeasonSelectionDecision(false, seasons[0]);
        }

        if (hasYears)
        {
            return new TheaterSeasonSelectionDecision(true, years[0]);
        }

        // This is reached only when both lists are empty; a preferredSeason of 0 then yields
        // season 1.
        return new TheaterSeasonSelectionDecision(false, preferredSeason > 0 ? preferredSeason : 1);
    }

    /// <summary>将媒体的发行时间换算为年份；无法解析时返回 0。</summary>
    public static int ResolveReleaseYear(long releaseTime, string releaseDate)
    {
        if (releaseTime > 0)
        {
            try
            {
                // FromUnixTimeSeconds throws ArgumentOutOfRangeException for values beyond its
                // range, and that case falls through to parsing releaseDate. The year is taken in
                // UTC.
                DateTimeOffset dto = DateTimeOffset.FromUnixTimeSeconds(releaseTime);
                return dto.UtcDateTime.Year;
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

        // TryParse uses the current culture and returns false for null or empty text, which gives
        // 0.
        if (!DateTime.TryParse(releaseDate, out DateTime releaseDateTime))
        {
            return 0;
        }

        return releaseDateTime.Year;
    }
}
