namespace ObroLio.Resources.Helper;

/// <summary>影视卡片无海报时按媒体类型使用的默认封面。</summary>
internal static class TheaterDefaultCoverHelper
{
    public const string MovieCover = "/Resources/Images/Theater/Detail/ImdbDetailMovieIcon.png";
    public const string TvCover = "/Resources/Images/Theater/Detail/ImdbDetailTvIcon.png";

    public static string ForMediaType(int type)
    {
        // Type 2 (TV show) and 3 (episode) take the TV icon; movies and unknown types the movie
        // icon, as cards without media do.
        return type is 2 or 3 ? TvCover : MovieCover;
    }
}
