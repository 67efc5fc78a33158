/*
 * Holds string constants used as return keys by the media list editor and the favorites editor.
 * Every key text is distinct, so the two classes never share a value.
 */
namespace ObroLio.Resources.UserControls.Theater.Services;

/// <summary>
/// 媒体列表编辑子页返回帮助类（收藏列表、影视列表）。
/// </summary>
internal static class TheaterMovieListEditorKeys
{
    public const string AddMedias = "TheaterMovieListEditorAddMedias";
    public const string CoverSelected = "TheaterMovieListEditorCoverSelected";
    /// <summary>
    /// This text lacks the Editor segment that its siblings carry.
    /// </summary>
    public const string Changed = "TheaterMovieListChanged";
}

/// <summary>
/// 我的收藏列表编辑子页返回键（与 <see cref="TheaterMovieListEditorKeys"/> 类似）。
/// </summary>
internal static class TheaterFavoriteEditorKeys
{
    public const string CoverSelected = "TheaterFavoriteEditorCoverSelected";
    public const string Changed = "TheaterFavoriteEditorChanged";
}
