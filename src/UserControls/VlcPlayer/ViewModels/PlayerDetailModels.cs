/*
 * Display models for the player's season chips, episode rows and episode file rows. The episode
 * and file models add a playing flag that raises change notifications through SetProperty. The
 * episode model also builds its episode code, rating visibility and date/duration line from values
 * its base class exposes.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels;

internal class PlayerSeasonChip
{
    public int Number { get; set; }

    public string Label { get; set; } = string.Empty;

    public bool IsSelected { get; set; }
}

internal class PlayerEpisodeDisplayModel : TheaterEpisodeDisplayModel
{
    private bool _isPlaying;

    public PlayerEpisodeDisplayModel(Episode_listItem source, int fallbackSeason)
        : base(source, fallbackSeason)
    {
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        set => SetProperty(ref _isPlaying, value);
    }

    public string CodeText
    {
        get
        {
            // The episode's own season wins when positive, otherwise the fallback is used. For
            // example, season 0 with fallback 2 and episode 5 gives "S2E5", and with both zero the
            // result is just "E5".
            var seasonNo = Source.season > 0 ? Source.season : FallbackSeason;
            return seasonNo > 0 ? $"S{seasonNo}E{Episode}" : $"E{Episode}";
        }
    }

    public bool ShowRating
    {
        get
        {
            var rating = RatingText;
            // The rating is hidden when it is blank or equals the "-.-" placeholder.
            return !string.IsNullOrWhiteSpace(rating) && rating != "-.-";
        }
    }

    public string MetaText
    {
        get
        {
            // Empty or whitespace parts are left out, so no separator appears next to a blank
            // value.
            var hasDate = !string.IsNullOrWhiteSpace(AirDateText);
            var hasDuration = !string.IsNullOrWhiteSpace(DurationText);
            if (hasDate && hasDuration)
            {
                return AirDateText + " | " + DurationText;
            }

            // With only one part present, that part is returned. With neither present,
            // DurationText itself comes back, which may be blank or null.
            return hasDate ? AirDateText : DurationText;
        }
    }
}

internal class PlayerEpisodeFileItem : TheaterBoundFileDisplayModel
{
    private bool _isPlaying;

    public bool IsPlaying
    {
        get => _isPlaying;
        set => SetProperty(ref _isPlaying, value);
    }
}
