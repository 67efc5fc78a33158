namespace ObroLio.Resources.Models;

/// <summary>
/// 统一影院卡片布局类型。
/// </summary>
public enum TheaterCardLayout
{
    /// <summary>
    /// Shares its first three names with TheaterMediaListGridLayoutMode and adds Compilation; enum
    /// conversions by name rely on this overlap.
    /// </summary>
    CoverOnly,

    RecentPlay,

    Genre,

    Compilation
}

public enum TheaterDisplayItemKind
{
    Media,
    Genre,
    Compilation
}

public enum TheaterSectionType
{
    Recent,
    Genre,
    Festival,
    Streaming,
    WatchAgain,
    Favorite,
    Offline,
    General
}

public enum TheaterFolderViewMode
{
    /// <summary>
    /// Values are explicit, so a stored number keeps its meaning if members are reordered.
    /// </summary>
    List = 0,   // 列表模式
    TitleThumb = 1,   // 标题加图模式
    PureThumb = 2,   // 纯缩略图模式
    Waterfall = 3,   // 瀑布流模式
}

/// <summary>
/// 影院媒体列表「按电影名称」分组。
/// </summary>
public enum TheaterMovieListGroupType
{
    /// <summary>自己创建的 list_id</summary>
    Mine,
    /// <summary>收藏的 list_id</summary>
    Collection
}

/// <summary>
/// Theater 媒体列表排序。
/// </summary>
public enum TheaterMovieListDetailSort
{
    /// <summary>后端默认</summary>
    Default,
    /// <summary>
    /// Default stays 0 and so is the value of an unset sort.
    /// </summary>
    NameAsc,
    NameDesc,
    /// <summary>发行日新→旧</summary>
    ReleasedDesc,
    /// <summary>发行日旧→新</summary>
    ReleasedAsc
}

/// <summary>
/// 网盘输入框 ignoreRegNames / 文件重命名 IgnoredFile 的约定取值。
/// </summary>
internal static class TheaterIgnoredNavigationKeys
{
    public const string Action = "TheaterIgnoredAction";
    public const string File = "TheaterIgnoredFile";
    /// <summary>
    /// nameof gives the literal "OpenFolder" and OpenFile gives "OpenFile", without the Theater
    /// prefix used by the two keys above.
    /// </summary>
    public const string OpenFolder = nameof(OpenFolder);
    public const string OpenFile = nameof(OpenFile);
}
