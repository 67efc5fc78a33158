/*
 * Models for the offline video page: metadata stored on each download record, one list entry per
 * title, and a bindable card. The card scans the global download list to fill a missing poster and
 * to build a size and file-count subtitle. Movies match downloads by their own id, while other
 * titles match by the downloads' parent id, so every episode of a show counts toward one card.
 */
using ObroLio.Resources.Helper;
using Prism.Mvvm;
using System;
using System.Globalization;
using System.Linq;

namespace ObroLio.Resources.Models;

/// <summary>
/// Theater 下载记录中的 IMDb 元数据（用于离线视频页展示封面与海报）。
/// </summary>
public class TheaterDownloadMetadata
{
    public string imdb_id { get; set; } = string.Empty;
    public string parent_imdb_id { get; set; } = string.Empty;
    public string title { get; set; } = string.Empty;
    public string poster { get; set; } = string.Empty;
    public string rating { get; set; } = string.Empty;
    /// <summary>
    /// season, episode and media_type start at -1 rather than 0 when not set.
    /// </summary>
    public int season { get; set; } = -1;
    public int episode { get; set; } = -1;
    public int media_type { get; set; } = -1;
}

/// <summary>
/// 离线视频列表项（按 IMDb 分组）。
/// </summary>
public class TheaterOfflineMediaModel
{
    public string imdb_id { get; set; } = string.Empty;
    public int type { get; set; }
    public int uid { get; set; }
    public string title { get; set; } = string.Empty;
    public string poster { get; set; } = string.Empty;
    public string rating { get; set; } = string.Empty;

    /// <summary>
    /// Only type 1 is a movie and only type 2 is a TV show; any other value is neither, and the
    /// card matches it the way it matches shows.
    /// </summary>
    public bool IsMovie => type == 1;
    public bool IsTvShow => type == 2;

    public string PosterUrl => TheaterImageUrlHelper.Resolve(poster);

    public string DefaultCoverSource => TheaterDefaultCoverHelper.ForMediaType(type);

    /// <summary>
    /// The single poster string fills all three poster sizes of the media model.
    /// </summary>
    public TheaterMediaModel ToMediaModel() => new()
    {
        imdb_id = imdb_id,
        type = type,
        title = title,
        poster = poster,
        poster_small = poster,
        poster_big = poster,
        rating = rating
    };
}

/// <summary>
/// 离线视频列表卡片显示模型。
/// </summary>
public class TheaterOfflineDisplayModel : BindableBase
{
    private bool _isSelected;

    public TheaterOfflineMediaModel Media { get; init; } = new();

    public string Title => Media.title;
    public string ImageUrl {
        get {
            // The title's own poster is used first. Otherwise the poster from the first matching
            // download's metadata is resolved, and null is passed to Resolve when no download
            // matches.
            if (!string.IsNullOrWhiteSpace(Media.poster))
                return Media.PosterUrl;
            var download = App.GlobalVariable.TransferFile.DownloadLst.FirstOrDefault(x =>
                Media.IsMovie
                    ? string.Equals(x.TheaterMetadata?.imdb_id, Media.imdb_id, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(x.TheaterMetadata?.parent_imdb_id, Media.imdb_id, StringComparison.OrdinalIgnoreCase));
            return TheaterImageUrlHelper.Resolve(download?.TheaterMetadata?.poster);
        }
    }
    public string DefaultImageSource => Media.DefaultCoverSource;
    public string RatingText => TheaterMediaTextHelper.FormatRating(Media.rating);
    /// <summary>
    /// The overlay is hidden for a blank rating and for the "-.-" placeholder text.
    /// </summary>
    public bool ShowRatingOverlay => !string.IsNullOrWhiteSpace(RatingText) && RatingText != "-.-";
    /// <summary>
    /// ImageUrl and Subtitle are recomputed from the global list on each read and raise no change
    /// notification.
    /// </summary>
    public string Subtitle => BuildOfflineSubtitle(Media);

    private static string BuildOfflineSubtitle(TheaterOfflineMediaModel media)
    {
        var downloads = App.GlobalVariable.TransferFile.DownloadLst.Where(x =>
            media.IsMovie
                ? string.Equals(x.TheaterMetadata?.imdb_id, media.imdb_id, StringComparison.OrdinalIgnoreCase)
                : string.Equals(x.TheaterMetadata?.parent_imdb_id, media.imdb_id, StringComparison.OrdinalIgnoreCase)).ToList();
        if (downloads.Count == 0)
            return string.Empty;

        // Sizes of the matched downloads are summed, with a missing FileInfo counted as 0. Two
        // episodes, for example, use the plural format with 2, shown as "size (count)", or as the
        // count alone when the size text is blank.
        var sizeText = TheaterMediaTextHelper.FormatFileSize(downloads.Sum(x => x.FileInfo?.file_size ?? 0L));
        var countText = downloads.Count > 1
            ? string.Format(CultureInfo.CurrentUICulture, ObroLio.Resources.Langs.Lang.TheaterOfflineFileCountPlural, downloads.Count)
            : string.Format(CultureInfo.CurrentUICulture, ObroLio.Resources.Langs.Lang.TheaterOfflineFileCountSingle, downloads.Count);
        if (!string.IsNullOrWhiteSpace(sizeText))
            return sizeText + " (" + countText + ")";
        return countText;
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
