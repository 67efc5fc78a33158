/*
 * Small decisions for building a subtitle list: matching a subtitle name against the video name,
 * choosing whose list to load, what to insert, and when to reload again.
 */
using System;

namespace ObroLio.Resources.Helper;

public static class SubtitleListAlignRules
{
    public static bool IsHighlyMatched(string subtitleName, string videoName)
    {
        if (string.IsNullOrWhiteSpace(subtitleName) || string.IsNullOrWhiteSpace(videoName))
            return false;

        // Uses the text before the last hyphen of the video name, so "ABC-123" gives the prefix
        // "ABC". A hyphen that is first or last gives no match.
        var hasHyphen = videoName.LastIndexOf('-');
        if (hasHyphen <= 0 || hasHyphen >= videoName.Length - 1)
            return false;

        var prefix = videoName[..hasHyphen];
        return subtitleName.Contains(prefix, StringComparison.OrdinalIgnoreCase);
    }

    public static int ResolveSubtitleListOwnerUid(int fileOwnerUid, int currentUserUid)
    {
        // Owner uid 0 falls back to the current user.
        return fileOwnerUid == 0 ? currentUserUid : fileOwnerUid;
    }

    public static bool ShouldInsertMySubtitles(int itemCount)
    {
        return itemCount > 0;
    }

    public static bool ShouldInsertTranslatedSubtitle(bool existsInList)
    {
        return !existsInList;
    }

    public static bool ShouldFallbackToServerSelection(bool preferSidSpecified, bool preferSidFound)
    {
        return !preferSidSpecified || preferSidFound;
    }

    public static bool ShouldRetrySubtitleListReload(bool found, int attempt, int maxAttempts)
    {
        return !found && attempt < maxAttempts;
    }
}
