/*
 * Small predicates that gate quality choice: a source is playable when a local file exists or a
 * non-blank URL is given, and the high-speed overflow prompt is wanted only without one.
 */
namespace ObroLio.Resources.Helper;

public static class PlayerHighQualityQuotaRules
{
    public static bool HasPlayableSource(string? playbackUrl, bool localFileExists)
    {
        return localFileExists || !string.IsNullOrWhiteSpace(playbackUrl);
    }

    public static bool ShouldPromptHighSpeedOverflow(bool hasPlayableSource)
    {
        return !hasPlayableSource;
    }

    public static bool CanUseQualityForPlayback(bool hasPlayableSource, bool isVipOnly, bool isVip, bool isOfflineDownload)
    {
        if (!hasPlayableSource) return false;
        if (isOfflineDownload) return true;
        return !isVipOnly || isVip;
    }
}
