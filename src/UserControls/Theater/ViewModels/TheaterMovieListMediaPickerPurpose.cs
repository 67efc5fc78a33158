/*
 * Two picker purposes; an unset value means AddMedias, the zero member.
 */
namespace ObroLio.Resources.UserControls.Theater.ViewModels;

internal enum TheaterMovieListMediaPickerPurpose
{
    /// <summary>添加电影，按钮「添加到列表」。</summary>
    AddMedias,
    /// <summary>选封面。</summary>
    CoverPhoto
}
