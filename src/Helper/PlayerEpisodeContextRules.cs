/*
 * Pure predicates that decide whether the player shows its episode list button and which episode
 * identity to use. The button appears when an episode identity is known or when local hints
 * suggest a TV episode. A bound identity takes precedence over one taken from metadata.
 */
namespace ObroLio.Resources.Helper;

public static class PlayerEpisodeContextRules
{
    public static bool HasEpisodeIdentity(int episode, string? imdbId) =>
        episode > 0 && !string.IsNullOrWhiteSpace(imdbId);

    /// <summary>
    /// Three independent hints, checked in order: an episode number with its own id, mediaType 2 on
    /// its own, or an episode number with a parent id.
    /// </summary>
    public static bool HasLocalTvEpisodeHint(int episode, string? episodeImdbId, string? parentImdbId, int mediaType)
    {
        if (HasEpisodeIdentity(episode, episodeImdbId))
        {
            return true;
        }

        if (mediaType == 2)
        {
            return true;
        }

        return episode > 0 && !string.IsNullOrWhiteSpace(parentImdbId);
    }

    public static bool ShouldShowEpisodeListButton(bool hasEpisodeIdentity) => hasEpisodeIdentity;

    public static bool ShouldShowEpisodeListButton(
        bool hasEpisodeContext,
        int episode,
        string? episodeImdbId,
        string? parentImdbId,
        int mediaType)
    {
        return ShouldShowEpisodeListButton(hasEpisodeContext)
               || ShouldShowEpisodeListButtonFromLocal(episode, episodeImdbId, parentImdbId, mediaType);
    }

    public static bool ShouldShowEpisodeListButtonFromLocal(
        int episode,
        string? episodeImdbId,
        string? parentImdbId,
        int mediaType) =>
        HasLocalTvEpisodeHint(episode, episodeImdbId, parentImdbId, mediaType);

    public static bool ShouldWaitForSurroundingListBeforeShowingButton() => false;

    /// <summary>
    /// Loading is shown while no episodes are loaded, and also for a negative count.
    /// </summary>
    public static bool ShouldShowEpisodeListLoading(int loadedEpisodeCount) =>
        loadedEpisodeCount <= 0;

    /// <summary>
    /// Both candidates need a positive episode and a non-blank id. E.g. bind (0, "abc") fails, and
    /// metadata (3, "xyz") yields 3 and "xyz". If neither qualifies, the outputs are 0 and an empty
    /// string.
    /// </summary>
    public static bool TryResolveEpisodeIdentity(
        int bindEpisode,
        string? bindImdbId,
        int metadataEpisode,
        string? metadataImdbId,
        out int episode,
        out string imdbId)
    {
        if (HasEpisodeIdentity(bindEpisode, bindImdbId))
        {
            episode = bindEpisode;
            imdbId = bindImdbId!;
            return true;
        }

        if (HasEpisodeIdentity(metadataEpisode, metadataImdbId))
        {
            episode = metadataEpisode;
            imdbId = metadataImdbId!;
            return true;
        }

        episode = 0;
        imdbId = string.Empty;
        return false;
    }
}
