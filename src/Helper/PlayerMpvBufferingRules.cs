namespace ObroLio.Resources.Helper;

/// <summary>
/// mpv 缓冲 UI 裁决。
/// </summary>
public static class PlayerMpvBufferingRules
{
    /// <param name="isVoConfigured">视频输出层已配置完成（<c>vo-configured</c>）。</param>
    /// <param name="isPausedForCache">内核报告 paused-for-cache。</param>
    public static bool CanClear(bool isVoConfigured, bool isPausedForCache)
    {
        // Clearing needs both a configured video output and no cache pause; either one alone keeps
        // the buffering UI.
        return isVoConfigured && !isPausedForCache;
    }
}
