namespace ObroLio.Resources.Models;

/// <summary>
/// Names are lowercase and values follow declaration order from 0.
/// </summary>
public enum ShowTypeEnum
{
    file,
    dir,
    img_video,
    imdb_bind
}

/// <summary>
/// 音频显示方式
/// </summary>
public enum AudioDisplayEnum
{
    /// <summary>
    /// 折叠
    /// </summary>
    Collapsed,
    /// <summary>
    /// 迷你播放界面
    /// </summary>
    MiniPage,
    /// <summary>
    /// 音频播放全屏界面
    /// </summary>
    FullPage,
    /// <summary>
    /// 播放列表界面
    /// </summary>
    MusicList,
    /// <summary>
    /// 迷你播放窗口（窗口外）
    /// </summary>
    MiniWindow
}

/// <summary>
/// 音频播放循环顺序
/// </summary>
public enum AudioPlayOrderEnum
{
    /// <summary>
    /// 列表循环
    /// </summary>
    ListLoop,
    /// <summary>
    /// 单曲循环
    /// </summary>
    ListSingle,
    /// <summary>
    /// 重复播放当前音频
    /// </summary>
    SingleLoop,
    /// <summary>
    /// 随机播放
    /// </summary>
    ListRandom
}
