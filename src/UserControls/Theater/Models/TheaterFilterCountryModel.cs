/*
 * Country filter option whose display text is the country name and whose icon URL is resolved
 * through TheaterImageUrlHelper.
 */
namespace ObroLio.Resources.UserControls.Theater.Models
{
    using ObroLio.Resources.Models;

internal sealed class TheaterFilterCountryModel
{
    public string country { get; set; } = string.Empty;
    public string icon { get; set; } = string.Empty;
    public string DisplayName => country;
    public string IconUrl => TheaterImageUrlHelper.Resolve(icon);
}
}
