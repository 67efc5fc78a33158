namespace ObroLio.Resources.Helper;

/// <summary>
/// VLC 缓冲 UI 裁决。
/// </summary>
public static class PlayerVlcBufferingRules
{
    /// <param name="isVoutReady">视频输出已就绪。</param>
    /// <param name="isCacheFull">缓存进度已到 100%。</param>
    public static bool CanClear(bool isVoutReady, bool isCacheFull)
    {
        // Unlike mpv, VLC also needs the cache to reach 100% before buffering clears.
        return isVoutReady && isCacheFull;
    }

    /// <summary>
    /// 根据缓存百分比与 vout 状态判定是否需要更新当前缓冲 UI，避免重复刷新。
    /// </summary>
    public static bool ShouldPublishBufferingState(bool? lastPublishedIsBuffering, bool isVoutReady, float cachePercent, out bool isBuffering)
    {
        // Any percentage at or above 100 counts as full; an unready vout keeps buffering shown.
        isBuffering = !CanClear(isVoutReady, cachePercent >= 100);
        // With a null last state the first call always publishes.
        return lastPublishedIsBuffering != isBuffering;
    }
}
