/*
 * Eight internal filter section kinds, numbered zero to seven in declaration order.
 */
namespace ObroLio.Resources.UserControls.Theater.Models;

internal enum TheaterMediaFilterSectionKind
{
    SortBy,
    MovieRating,
    TvRating,
    Resolution,
    Year,
    Genre,
    Country,
    CountryMore
}
