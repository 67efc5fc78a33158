/*
 * Decides whether a progress callback may dismiss the opening tip, based on how long ago it was
 * shown.
 */
namespace ObroLio.Resources.Helper;

/// <summary>
/// 播放期提示条生命周期规则。
/// 规则：继续播放这类开场提示一旦已经显示给用户过了 5 秒，就要随着播放中的进度回调自动消失，
/// 避免用户已经开始观看后仍误以为需要按键续播。
/// </summary>
public static class PlayerTipLifecycleRules
{
    private static readonly TimeSpan OpeningTipDuration = TimeSpan.FromSeconds(5);

    /// <summary>
    /// 判断是否应因为播放进度继续向前推进而把开场提示条自动隐藏。
    /// </summary>
    public static bool ShouldDismissOnPlaybackProgress(bool isOpeningTip, DateTime shownAt, DateTime now)
    {
        // A shownAt of DateTime.MinValue means no show time was recorded and blocks dismissal;
        // otherwise exactly 5 s elapsed already qualifies.
        return isOpeningTip && shownAt != DateTime.MinValue && now - shownAt >= OpeningTipDuration;
    }
}
