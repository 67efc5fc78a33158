/*
 * Remembers, for each imdbId, whether the user last picked a season or a year and which one. The
 * map is kept as one JSON string under a single key in UserInfoDatabase. Values of -1 or above
 * 1000 are treated as years, and positive values below that as seasons. ResolveInitialSelection
 * combines the stored choice with the caller's preferences and hands the decision to
 * TheaterSeasonSelectionRules.
 */
namespace ObroLio.Resources.UserControls.Theater.Services
{
    using ObroLio.Resources.Helper;
    using ObroLio.Resources.Langs;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;

internal static class TheaterSeasonSelectionStore
{
    private const string StoreKey = "TheaterSeasonSelection";

    /// <summary>
    /// -1 marks an unreleased entry, which FormatChipLabel labels as such. Values above 1000 count
    /// as years; anything else is a season number.
    /// </summary>
    public static bool IsYearValue(int value)
    {
        return value == -1 || value > 1000;
    }

    public static List<int> NormalizeSeasonList(IEnumerable<int> seasons)
    {
        return seasons?
            .Where(season => season > 0)
            .Distinct()
            .OrderBy(season => season)
            .ToList() ?? new List<int>();
    }

    /// <summary>
    /// -1 sorts last by using int.MaxValue as its key, so {2021, -1, 2019, 2019} gives [2019, 2021,
    /// -1].
    /// </summary>
    public static List<int> NormalizeYearList(IEnumerable<int> years)
    {
        return years?
            .Where(IsYearValue)
            .Distinct()
            .OrderBy(year => year == -1 ? int.MaxValue : year)
            .ToList() ?? new List<int>();
    }

    public static string FormatChipLabel(int value)
    {
        return value == -1 ? Lang.TheaterDetailUnreleased : value.ToString();
    }

    /// <summary>
    /// Returns false, with isYear false and value 0, for a blank id or an id with no stored entry.
    /// </summary>
    public static bool TryLoad(string imdbId, out bool isYear, out int value)
    {
        isYear = false;
        value = 0;
        if (string.IsNullOrWhiteSpace(imdbId))
        {
            return false;
        }

        var map = LoadMap();
        if (!map.TryGetValue(imdbId, out var item) || item == null)
        {
            return false;
        }

        isYear = item.IsYear;
        value = item.Value;
        return true;
    }

    public static void Save(string imdbId, bool isYear, int value)
    {
        // A season value of 0 is not stored, but a year entry of 0 would be.
        if (string.IsNullOrWhiteSpace(imdbId) || (!isYear && value == 0))
        {
            return;
        }

        // Reads the whole map, replaces this id's entry and writes the whole map back as JSON.
        var map = LoadMap();
        map[imdbId] = new TheaterSeasonSelectionItem
        {
            IsYear = isYear,
            Value = value
        };
        UserInfoDatabase.SetItem(StoreKey, JsonConvert.SerializeObject(map));
    }

    public static void ResolveInitialSelection(string imdbId, IReadOnlyList<int> seasons, IReadOnlyList<int> years, int preferredValue, out bool isYear, out int value)
    {
        ResolveInitialSelection(imdbId, seasons, years, preferredValue, 0, out isYear, out value);
    }

    public static void ResolveInitialSelection(string imdbId, IReadOnlyList<int> seasons, IReadOnlyList<int> years, int preferredSeason, int preferredYear, out bool isYear, out int value)
    {
        var hasStoredSelection = TryLoad(imdbId, out var storedIsYear, out var storedValue);
        // A year-like preferredSeason moves into the year slot when preferredYear is not positive.
        // For example, preferredSeason 2019 with preferredYear 0 passes season 0 and year 2019,
        // while preferredSeason 3 passes season 3 and year 0.
        var decision = TheaterSeasonSelectionRules.Resolve(
            seasons,
            years,
            IsYearValue(preferredSeason) ? 0 : preferredSeason,
            preferredYear > 0 ? preferredYear : IsYearValue(preferredSeason) ? preferredSeason : 0,
            hasStoredSelection,
            storedIsYear,
            storedValue);
        isYear = decision.IsYear;
        value = decision.Value;
    }

    /// <summary>
    /// Blank or unreadable stored data yields an empty map, so the next Save replaces it with only
    /// the new entry.
    /// </summary>
    private static Dictionary<string, TheaterSeasonSelectionItem> LoadMap()
    {
        var raw = UserInfoDatabase.GetItem(StoreKey);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new Dictionary<string, TheaterSeasonSelectionItem>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            return JsonOperation.DeserializeObject<Dictionary<string, TheaterSeasonSelectionItem>>(raw)
                ?? new Dictionary<string, TheaterSeasonSelectionItem>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, TheaterSeasonSelectionItem>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private sealed class TheaterSeasonSelectionItem
    {
        public bool IsYear { get; set; }

        public int Value { get; set; }
    }
}
}
