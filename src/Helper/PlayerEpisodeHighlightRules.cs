/*
 * Decides whether a list entry should be highlighted as the item now playing. It compares file
 * ids, episode numbers or ids, and season/episode numbers parsed from the file name or path. A
 * season/episode pair parsed from the playing file can override a stale published one.
 */
using System.Text.RegularExpressions;

namespace ObroLio.Resources.Helper;

public static class PlayerEpisodeHighlightRules
{
    /// <summary>
    /// Matches forms like "S01E02" or "s1e2"; this pattern is tried before the alternative one.
    /// </summary>
    private static readonly Regex SeasonEpisodePattern = new(
        @"S(\d{1,2})E(\d{1,3})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches forms like "1x02"; the lookarounds reject longer digit runs, so "2021x1080" does not
    /// match.
    /// </summary>
    private static readonly Regex AltSeasonEpisodePattern = new(
        @"(?<!\d)(\d{1,2})x(\d{1,3})(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Uses reference equality only; a null owner never matches.
    /// </summary>
    public static bool IsMessageForPlayer(object? messageOwner, object? viewDataContext) =>
        messageOwner is not null && ReferenceEquals(messageOwner, viewDataContext);

    /// <summary>
    /// Ids are compared crosswise, with the original id checked first, and zero or negative playing
    /// ids never match. E.g. playing (10, 5) and candidate (7, 5) match through the original id.
    /// </summary>
    public static bool IsSamePlayingFile(
        int playingFid,
        int playingFidOriginal,
        int candidateFid,
        int candidateFidOriginal)
    {
        if (playingFidOriginal > 0)
        {
            if (candidateFidOriginal == playingFidOriginal
                || candidateFid == playingFidOriginal)
            {
                return true;
            }
        }

        return playingFid > 0
               && (candidateFid == playingFid || candidateFidOriginal == playingFid);
    }

    public static bool IsSameEpisode(
        string? itemImdbId,
        int itemSeason,
        int itemEpisode,
        string? playingImdbId,
        int playingSeason,
        int playingEpisode)
    {
        // When both episode numbers are positive, they decide alone: seasons must also be equal,
        // and the ids are ignored.
        if (itemEpisode > 0 && playingEpisode > 0)
        {
            return itemEpisode == playingEpisode && itemSeason == playingSeason;
        }

        return !string.IsNullOrWhiteSpace(itemImdbId)
               && !string.IsNullOrWhiteSpace(playingImdbId)
               && string.Equals(itemImdbId, playingImdbId, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryParseSeasonEpisode(string? text, out int season, out int episode)
    {
        season = 0;
        episode = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // The first pattern wins wherever it occurs in the text, so "Show 1x05 S02E03" yields
        // season 2, episode 3.
        Match match = SeasonEpisodePattern.Match(text);
        if (!match.Success)
        {
            match = AltSeasonEpisodePattern.Match(text);
        }

        if (!match.Success)
        {
            return false;
        }

        if (!int.TryParse(match.Groups[1].Value, out season)
            || !int.TryParse(match.Groups[2].Value, out episode))
        {
            return false;
        }

        return true;
    }

    public static bool TryResolvePlayingSeasonEpisode(string? fileName, string? filePath, out int season, out int episode)
    {
        if (TryParseSeasonEpisode(fileName, out season, out episode))
        {
            return true;
        }

        // Each attempt resets the outputs to 0, so a failed path parse leaves both at 0.
        return TryParseSeasonEpisode(filePath, out season, out episode);
    }

    /// <summary>
    /// E.g. parsed S2E3 against published S2E4 returns true, so the published value is ignored.
    /// </summary>
    public static bool ShouldIgnoreStalePublishedEpisode(
        bool hasParsedFromFile,
        int parsedSeason,
        int parsedEpisode,
        int publishedSeason,
        int publishedEpisode)
    {
        return hasParsedFromFile
               && (parsedSeason != publishedSeason || parsedEpisode != publishedEpisode);
    }
}
