/*
 * Fixed decisions for local-file playback: whether a path goes to the filesystem rather than a
 * protocol handler, and when the buffering indicator is shown or republished against a caller-held
 * last published value.
 */
namespace ObroLio.Resources.Helper;

/// <summary>
/// 本地视频播放判定规则。
/// </summary>
public static class PlayerLocalPlaybackRules
{
    public static bool ShouldStartPlaybackBeforeEpisodeContext()
    {
        // Constant true; no input changes this decision.
        return true;
    }

    /// <summary>
    /// 判定 path 是否为本地文件系统路径（而非 http/rtsp/file: 等协议路径）。
    /// </summary>
    public static bool ShouldUseFilesystemPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        // 排除所有协议路径，剩余的就是本地文件系统路径
        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("rtspt://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("rtp://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("udp://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("mms://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("mmsh://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // 绝对 Windows 路径（如 D:\视频\xxx.mp4）
        return true;
    }

    /// <summary>
    /// 根据缓存百分比判定是否展示缓冲 UI。
    /// cachePercent ≥ 100 → 隐藏（已缓冲完成）；否则（0～99，含未知 0）→ 展示。
    /// </summary>
    public static bool ShouldShowBufferingForCache(float cachePercent)
    {
        // Example: 99.5 still shows buffering, exactly 100 or more hides it, and negative values
        // show it.
        return cachePercent < 100f;
    }

    /// <summary>
    /// 根据缓存百分比判定是否需要更新当前缓冲状态。
    /// 避免相同状态被连续刷新，降低 UI 和日志噪音。
    /// </summary>
    public static bool ShouldPublishBufferingState(bool? lastPublishedIsBuffering, float cachePercent, out bool isBuffering)
    {
        isBuffering = ShouldShowBufferingForCache(cachePercent);
        // Reports true only on a change; a null last value means nothing was published yet, so the
        // first call always reports one.
        return lastPublishedIsBuffering != isBuffering;
    }

    /// <summary>
    /// 进度上报时不清除缓冲状态。
    /// </summary>
    public static bool ShouldClearBufferingOnPlaybackTime(bool isMpv, double timeSeconds)
    {
        return false;
    }

    /// <summary>
    /// 某些内核在本地文件上可能出现“未确认缓存进度”的缓冲事件。
    /// 此时不应凭空标记为缓冲中。
    /// </summary>
    public static bool ShouldShowBufferingForUnspecifiedCacheEvent(bool isPlaying)
    {
        return false;
    }
}
