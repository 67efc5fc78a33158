namespace ObroLio.Resources.UserControls.Theater.Controls;

/// <summary>
/// 影视区列表/网格布局是否共用同一套绑定。
/// </summary>
public enum TheaterMediaListGridLayoutMode
{
    /// <summary>
    /// 仅展示封面图（点击打开，无标题/副标题）。
    /// </summary>
    CoverOnly,
    /// <summary>
    /// 播放角标 + 标题，副标题为最近播放时间。
    /// </summary>
    RecentPlay,
    /// <summary>
    /// 收藏徽章 + 标题，副标题为媒体类型。
    /// </summary>
    Genre
}
