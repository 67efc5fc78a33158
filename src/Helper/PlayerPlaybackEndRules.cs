/*
 * Guards playback sessions with a generation counter: an in-flight start or end-reached event
 * whose generation no longer matches the current one is dropped, and end-reached counts only once
 * the session is ready. The remaining members return fixed choices about pausing, stopping and
 * saving progress around episode switches.
 */
namespace ObroLio.Resources.Helper;

/// <summary>
/// 播放结束事件的代次防护规则。
/// 防止 LibVLC / MPV 延后回调关闭全新的下一集播放会话。
/// </summary>
public static class PlayerPlaybackEndRules
{
    public static bool ShouldResetEndedStateForNewPlay(bool isEnded, bool windowClosing)
    {
        return isEnded && !windowClosing;
    }

    public static bool ShouldAbortInFlightPlay(int playGeneration, int currentPlayGeneration, bool windowClosing)
    {
        // Closing aborts regardless of generation; generation 3 against current 4 aborts even
        // while the window stays open.
        return windowClosing || playGeneration != currentPlayGeneration;
    }

    public static bool ShouldIgnoreEndReached(int eventPlayGeneration, int currentPlayGeneration)
    {
        return eventPlayGeneration != currentPlayGeneration;
    }

    public static bool ShouldWaitForProgressSaveBeforeNextEpisode()
    {
        return false;
    }

    public static bool ShouldSendExplicitPauseBeforeEpisodeSwitch()
    {
        return true;
    }

    public static bool ShouldStopOnUiThreadDuringClose()
    {
        return false;
    }

    public static bool ShouldPauseOnUiThreadDuringEpisodeSwitch() => false;

    public static bool ShouldSendSeparatePauseBeforeVlcEpisodeSwitch() => false;

    /// <summary>
    /// 某些内核（尤其绝对路径本地文件）会在真正开始输出前就上报 EndReached，
    /// 这种事件不能再直接被当成“播放完成”。
    /// </summary>
    public static bool ShouldAcceptEndReached(bool playbackSessionReady)
    {
        return playbackSessionReady;
    }
}
