namespace ObroLio.Resources.UserControls.Theater.ViewModels;

/// <summary>
/// 影院页内「媒体列表」子视图模式。
/// </summary>
internal enum TheaterMediaListMode
{
    /// <summary>
    /// 常规区块：媒体海报、<c>list/video_list</c> 合辑、<c>media/list</c> 全部影视。
    /// </summary>
    Section,
    /// <summary>
    /// 按分类浏览（<c>media/genre</c> + filter.genres）。
    /// </summary>
    GenreBrowse,
    /// <summary>
    /// 关键词搜索分类结果（<c>media/genre</c> + name）。
    /// </summary>
    GenreSearch
}
