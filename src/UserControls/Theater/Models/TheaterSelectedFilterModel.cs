/*
 * Holds the user's current media filter selection and translates between localized titles shown in
 * filter lists and the values sent to the API. The Resolve methods turn a chosen title into an API
 * value, and the ResolveDisplay methods turn a stored value back into a title. The Build methods
 * then turn the selection into request strings, using empty strings for unset fields.
 */
namespace ObroLio.Resources.UserControls.Theater.Models
{
    using ObroLio.Resources.Langs;
    using System;

internal sealed class TheaterSelectedFilterModel
{
    /// <summary>
    /// Genre ALL, compared case-insensitively, means no genre filter; the other fields use null or
    /// blank to mean unset.
    /// </summary>
    public string Genre { get; set; } = "ALL";
    public string SortType { get; set; }
    public string MovieRating { get; set; }
    public string TvRating { get; set; }
    public string Resolution { get; set; }
    public string Year { get; set; }
    public TheaterFilterCountryModel Country { get; set; }

    /// <summary>
    /// The country is copied into a new TheaterFilterCountryModel so the clone's country can be
    /// edited without changing this instance's.
    /// </summary>
    public TheaterSelectedFilterModel Clone()
    {
        return new TheaterSelectedFilterModel
        {
            Genre = Genre,
            SortType = SortType,
            MovieRating = MovieRating,
            TvRating = TvRating,
            Resolution = Resolution,
            Year = Year,
            Country = Country == null
                ? null
                : new TheaterFilterCountryModel
                {
                    country = Country.country,
                    icon = Country.icon
                }
        };
    }

    /// <summary>
    /// A null model counts as default. A null Genre does not, because it fails the comparison with
    /// ALL.
    /// </summary>
    public static bool IsDefault(TheaterSelectedFilterModel model)
    {
        if (model == null)
        {
            return true;
        }

        return string.IsNullOrWhiteSpace(model.SortType) &&
               string.IsNullOrWhiteSpace(model.MovieRating) &&
               string.IsNullOrWhiteSpace(model.TvRating) &&
               string.IsNullOrWhiteSpace(model.Resolution) &&
               string.IsNullOrWhiteSpace(model.Year) &&
               string.Equals(model.Genre, "ALL", StringComparison.OrdinalIgnoreCase) &&
               model.Country == null;
    }
}

internal static class TheaterMediaFilterCatalog
{
    /// <summary>
    /// API sort values produced by ResolveSortType and mapped back to titles by ResolveSortTitle.
    /// </summary>
    public const string SortTitleAsc = "title asc";
    public const string SortTitleDesc = "title desc";
    public const string SortAddTimeDesc = "add_time desc";

    public static System.Collections.Generic.IReadOnlyList<string> SortTitles { get; } = new[]
    {
        Lang.TheaterFilterSortNameAsc,
        Lang.TheaterFilterSortNameDesc,
        Lang.TheaterFilterSortAdded
    };

    /// <summary>
    /// The first entry means no filter, and the last is sent as empty through ResolveMovieRating.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> MovieRatingTitles { get; } = new[]
    {
        Lang.TheaterFilterAll,
        "G",
        "PG",
        "PG-13",
        "R",
        "NC-17",
        Lang.TheaterFilterNotRated
    };

    public static System.Collections.Generic.IReadOnlyList<string> TvRatingTitles { get; } = new[]
    {
        Lang.TheaterFilterAll,
        "TV-Y",
        "TV-Y7",
        "TV-G",
        "TV-PG",
        "TV-14",
        "TV-MA",
        Lang.TheaterFilterNotRated
    };

    public static System.Collections.Generic.IReadOnlyList<string> ResolutionTitles { get; } = new[]
    {
        Lang.TheaterFilterAll,
        "1080P",
        "4K",
        "8K"
    };

    /// <summary>
    /// Produces All, then each year from the current one down to 2016, then fixed ranges and the
    /// before-1970 title, which ResolveYearApiValue sends as 1970-. The list is rebuilt on each
    /// call, so its first years follow the clock.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> BuildYearTitles()
    {
        var years = new System.Collections.Generic.List<string> { Lang.TheaterFilterAll };
        var currentYear = DateTime.Now.Year;
        for (var year = currentYear; year >= 2016; year--)
        {
            years.Add(year.ToString());
        }

        years.AddRange(new[]
        {
            "2010-2015",
            "2000-2009",
            "1990-1999",
            "1980-1989",
            "1970-1979",
            Lang.TheaterFilterBefore1970
        });
        return years;
    }

    /// <summary>
    /// Uses when guards with ordinal comparison because localized Lang strings cannot be case
    /// labels. Any other title, including null, yields null.
    /// </summary>
    public static string ResolveSortType(string title) => title switch
    {
        _ when string.Equals(title, Lang.TheaterFilterSortNameAsc, StringComparison.Ordinal) => SortTitleAsc,
        _ when string.Equals(title, Lang.TheaterFilterSortNameDesc, StringComparison.Ordinal) => SortTitleDesc,
        _ when string.Equals(title, Lang.TheaterFilterSortAdded, StringComparison.Ordinal) => SortAddTimeDesc,
        _ => null
    };

    public static string ResolveSortTitle(string sortType) => sortType switch
    {
        SortTitleAsc => Lang.TheaterFilterSortNameAsc,
        SortTitleDesc => Lang.TheaterFilterSortNameDesc,
        SortAddTimeDesc => Lang.TheaterFilterSortAdded,
        _ => null
    };

    /// <summary>
    /// A blank or All title gives null, meaning no filter. The not-rated title gives empty, and any
    /// other title such as PG-13 passes through unchanged.
    /// </summary>
    public static string ResolveMovieRating(string title)
    {
        if (string.IsNullOrWhiteSpace(title) || string.Equals(title, Lang.TheaterFilterAll, StringComparison.Ordinal))
        {
            return null;
        }

        return string.Equals(title, Lang.TheaterFilterNotRated, StringComparison.Ordinal)
            ? "empty"
            : title;
    }

    public static string ResolveTvRating(string title)
    {
        if (string.IsNullOrWhiteSpace(title) || string.Equals(title, Lang.TheaterFilterAll, StringComparison.Ordinal))
        {
            return null;
        }

        return string.Equals(title, Lang.TheaterFilterNotRated, StringComparison.Ordinal)
            ? "empty"
            : title;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so only the upper-case titles map; All or anything
    /// else gives null.
    /// </summary>
    public static string ResolveResolution(string title) => title switch
    {
        "1080P" => "1080p",
        "4K" => "4k",
        "8K" => "8k",
        _ => null
    };

    public static string ResolveYearApiValue(string title)
    {
        if (string.IsNullOrWhiteSpace(title) || string.Equals(title, Lang.TheaterFilterAll, StringComparison.Ordinal))
        {
            return null;
        }

        return string.Equals(title, Lang.TheaterFilterBefore1970, StringComparison.Ordinal)
            ? "1970-"
            : title;
    }

    /// <summary>
    /// Reverses ResolveYearApiValue: a blank value shows All, and 1970- shows the before-1970
    /// title.
    /// </summary>
    public static string ResolveYearDisplay(string year)
    {
        if (string.IsNullOrWhiteSpace(year))
        {
            return Lang.TheaterFilterAll;
        }

        return string.Equals(year, "1970-", StringComparison.Ordinal)
            ? Lang.TheaterFilterBefore1970
            : year;
    }

    /// <summary>
    /// Compares empty case-insensitively, unlike the ordinal match used on the way in.
    /// </summary>
    public static string ResolveMovieRatingDisplay(string rating)
    {
        if (string.IsNullOrWhiteSpace(rating))
        {
            return Lang.TheaterFilterAll;
        }

        return string.Equals(rating, "empty", StringComparison.OrdinalIgnoreCase)
            ? Lang.TheaterFilterNotRated
            : rating;
    }

    public static string ResolveTvRatingDisplay(string rating)
    {
        if (string.IsNullOrWhiteSpace(rating))
        {
            return Lang.TheaterFilterAll;
        }

        return string.Equals(rating, "empty", StringComparison.OrdinalIgnoreCase)
            ? Lang.TheaterFilterNotRated
            : rating;
    }

    public static string ResolveResolutionDisplay(string resolution) => resolution switch
    {
        "1080p" => "1080P",
        "4k" => "4K",
        "8k" => "8K",
        _ => null
    };

    /// <summary>
    /// Null ratings become empty strings; filter itself must not be null.
    /// </summary>
    public static string BuildContentRating(TheaterSelectedFilterModel filter, bool isMovie)
    {
        return isMovie ? (filter.MovieRating ?? string.Empty) : (filter.TvRating ?? string.Empty);
    }

    /// <summary>
    /// Any casing of ALL becomes an empty string, while a null genre is returned as null.
    /// </summary>
    public static string BuildGenre(TheaterSelectedFilterModel filter)
    {
        return string.Equals(filter.Genre, "ALL", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : filter.Genre;
    }

    public static string BuildSort(TheaterSelectedFilterModel filter)
    {
        return filter.SortType ?? string.Empty;
    }
}
}
