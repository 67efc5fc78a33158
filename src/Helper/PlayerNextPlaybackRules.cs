namespace ObroLio.Resources.Helper;

/// <summary>
/// 「下一集」切换链路裁决规则。
/// </summary>
public static class PlayerNextPlaybackRules
{
    /// <summary>
    /// 是否应跳过 IMDb 兜底查询（有集号且已有集级 IMDb）。
    /// </summary>
    public static bool ShouldSkipImdbLookup(bool hasEpisodeNumber, string episodeImdbId, bool isOffline)
    {
        // isOffline does not affect the result; both an episode number and a non-blank episode
        // IMDb id are needed to skip the lookup.
        return hasEpisodeNumber && !string.IsNullOrWhiteSpace(episodeImdbId);
    }

    /// <summary>
    /// FileImdbInfoV2 的 OssFid 回退条件：OssFid 不大于 0 时返回 true。
    /// </summary>
    public static bool ShouldUseFileImdbInfoV2(int ossFid)
    {
        // Zero and negative ids both fall back to FileImdbInfoV2.
        return ossFid <= 0;
    }

    /// <summary>
    /// 电视剧是否应走集级导航。
    /// 只看当前 <c>episodeImdbId</c>：只要有集级 IMDb，就按集切换链路处理。
    /// </summary>
    public static bool ShouldUseEpisodeNavigation(string episodeImdbId)
    {
        // A blank or whitespace id counts as no episode IMDb.
        return !string.IsNullOrWhiteSpace(episodeImdbId);
    }

    /// <summary>
    /// 裁决是否要将下一集按钮显示为启用。
    /// 规则：
    /// 1. 当前位置未知时，按是否有集级 IMDb 裁决；
    /// 2. 已加载集合中还有后续项时，由该项是否有可播放文件决定；
    /// 3. 已到最后一项但尚未加载完，且有集级 IMDb 时显示；否则隐藏。
    /// </summary>
    public static bool HasNextEpisode(int currentIndex, int loadedCount, bool nextHasPlayableFile, bool lastLoaded, string episodeImdbId)
    {
        // A negative index or an empty list means the position is unknown.
        if (currentIndex < 0 || loadedCount <= 0)
        {
            return ShouldUseEpisodeNavigation(episodeImdbId);
        }

        // There is a loaded item after this one, so only its playability matters, not the IMDb id.
        if (currentIndex < loadedCount - 1)
        {
            return nextHasPlayableFile;
        }

        // At or past the last loaded item: more may still load, and only episode navigation can
        // reach them.
        return !lastLoaded && ShouldUseEpisodeNavigation(episodeImdbId);
    }

    /// <summary>
    /// 通过集数选择器切集后，有集级 IMDb 时重载新集的相邻兄弟文件。
    /// </summary>
    public static bool ShouldReloadSurroundingEpisodesAfterPickerSelect(string episodeImdbId)
    {
        return ShouldUseEpisodeNavigation(episodeImdbId);
    }

    /// <summary>
    /// 给集数选择器消费的裁决结果：目标集是否已经有直接可播放文件。
    /// </summary>
    public static bool EpisodeHasPlayableFile(int fileCount)
    {
        // Zero or negative counts mean no direct file, so the target must be resolved another way.
        return fileCount > 0;
    }

    /// <summary>
    /// 当前已加载集合里是否还有下一条兄弟文件。
    /// </summary>
    public static bool HasNextSiblingFile(int currentIndex, int loadedCount)
    {
        // Example: index 2 of 3 loaded is the last item, so false; an empty list is always false.
        return currentIndex >= 0 && currentIndex < loadedCount - 1;
    }

    /// <summary>
    /// 下一集切换进行中时直接忽略新的下一集请求。
    /// </summary>
    public static bool ShouldIgnoreNextRequest(bool switchInFlight)
    {
        // Requests are dropped, not queued, while a switch is running.
        return switchInFlight;
    }

    /// <summary>
    /// 下一集切换失败且尚未发出播放命令时，释放切换锁，避免界面卡死。
    /// </summary>
    public static bool ShouldClearNextSwitchBusy(bool playCommandIssued)
    {
        // Once play has been issued the lock is kept so a second switch cannot overlap the one
        // already started.
        return !playCommandIssued;
    }
}
