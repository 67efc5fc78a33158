/*
 * HasOpenPlayerPopup folds the four panel states through IsPopupBlocking into one flag, which
 * ShouldAutoHide combines with a separate blocking-widget flag, while ShouldHandleIdleHide decides
 * whether the check runs at all.
 */
namespace ObroLio.Resources.Helper;

/// <summary>
/// 播放器控件显示逻辑：
/// 鼠标未动时自动隐藏进度条/按钮/标题等控件；但当「画质 / 字幕 / 音轨 / 选集」任一子面板处于展开或固定状态时
/// 保留控件常显，避免用户在选择面板交互过程中被自动隐藏打断。
/// </summary>
public static class PlayerOverlayVisibilityRules
{
    public static bool ShouldAutoHide(bool hasOpenPopup, bool hasBlockingWidget)
    {
        // Hiding needs both flags false; a closed popup alongside a blocking widget still keeps
        // the controls shown.
        return !hasOpenPopup && !hasBlockingWidget;
    }

    /// <summary>
    /// 判定某个子面板状态是否应当保留控件常显。
    /// 取「弹窗展开」与「控制条按钮仍点亮（已固定）」的并集，任一成立都会阻止自动隐藏。
    /// </summary>
    public static bool IsPopupBlocking(bool isOpen, bool isToggleChecked)
    {
        return isOpen || isToggleChecked;
    }

    /// <summary>
    /// 主播放窗（VLC/MPV/FFmpeg）共用的「是否任何选择面板处于固定/展开」判断。
    /// </summary>
    public static bool HasOpenPlayerPopup(bool qualityOpen, bool qualityChecked,
        bool subtitleOpen, bool subtitleChecked,
        bool audioOpen, bool audioChecked,
        bool episodesOpen, bool episodesChecked)
    {
        // Stops at the first blocking panel, so later pairs are not evaluated.
        return IsPopupBlocking(qualityOpen, qualityChecked)
            || IsPopupBlocking(subtitleOpen, subtitleChecked)
            || IsPopupBlocking(audioOpen, audioChecked)
            || IsPopupBlocking(episodesOpen, episodesChecked);
    }

    /// <summary>
    /// 控件已加载且可见时，才处理空闲隐藏检查。
    /// </summary>
    public static bool ShouldHandleIdleHide(bool isLoaded, bool isVisible)
    {
        return isLoaded && isVisible;
    }
}
