/*
 * Defines the theater data and view models, and the builder that sizes cards and sets their
 * visibility flags. A TheaterSectionModel derives its section type from its raw type string, then
 * its item width, item height and row height. TheaterDisplayItemBuilder copies those dimensions
 * onto each TheaterDisplayItemModel and sets overlay flags per card layout. Separate Apply methods
 * serve home sections, grids, detail pages, photo covers and list endpoints. Several of them
 * rebuild DurationText and RatingText from the attached media before deriving flags. Only
 * IsSelected and Items raise change notifications, so other item properties must be set before the
 * view first reads them.
 */
using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace ObroLio.Resources.Models;

/// <summary>
/// Lowercase property names are used as-is for JSON binding.
/// </summary>
public class TheaterCompilationModel
{
    public int id { get; set; }

    public string name { get; set; } = string.Empty;

    public string img { get; set; } = string.Empty;

    /// <summary>
    /// The JSON key "description" is read into desc.
    /// </summary>
    [JsonProperty("description")]
    public string desc { get; set; } = string.Empty;

    public int total { get; set; }

    public int dateline { get; set; }
}

/// <summary>
/// Holds one card's content, dimensions and visibility flags. Width and height start at 138 by 200
/// until a builder method overwrites them.
/// </summary>
public class TheaterDisplayItemModel : BindableBase
{
    private bool _isSelected;

    public TheaterDisplayItemKind Kind { get; set; }

    public TheaterCardLayout CardLayout { get; set; }

    public string Title { get; set; } = string.Empty;

    public string ImageUrl { get; set; } = string.Empty;

    public string Subtitle { get; set; } = string.Empty;

    public double ItemWidth { get; set; } = 138;

    public double ItemHeight { get; set; } = 200;

    public double ImageHeight { get; set; } = 200;

    public string RatingText { get; set; } = string.Empty;

    public string DurationText { get; set; } = string.Empty;

    public double Progress { get; set; }

    public bool ShowTitleBelow { get; set; }

    public bool ShowSubtitleBelow { get; set; }

    public bool ShowRatingOverlay { get; set; }

    public bool ShowRatingOnRight { get; set; }

    public bool ShowDetailButton { get; set; }

    public bool ShowCenterPlayIcon { get; set; }

    public bool ShowDurationOverlay { get; set; }

    public bool ShowProgressBar { get; set; }

    public TheaterMediaModel Media { get; set; }

    public TheaterGenreModel Genre { get; set; }

    public TheaterCompilationModel Compilation { get; set; }

    public bool IsOfflineSectionItem { get; set; }

    public int? CoverFileFid { get; set; }

    /// <summary>
    /// Stays General unless ApplySectionLayout or ApplyMediaListLayout records the section the item
    /// came from.
    /// </summary>
    public TheaterSectionType SourceSectionType { get; set; } = TheaterSectionType.General;

    /// <summary>
    /// Items without media fall back to a fixed movie icon. Otherwise the media model supplies its
    /// own default cover.
    /// </summary>
    public string DefaultImageSource =>
        Media == null
            ? "/Resources/Images/Theater/Detail/ImdbDetailMovieIcon.png"
            : Media.DefaultCoverSource;

    /// <summary>
    /// Raises PropertyChanged so selection changes reach the bound view. The surrounding plain
    /// properties do not.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

public class TheaterSectionModel : BindableBase
{
    /// <summary>
    /// Replacing the whole collection notifies the view through SetProperty. Adding items notifies
    /// through the ObservableCollection itself.
    /// </summary>
    private ObservableCollection<TheaterDisplayItemModel> _items = new();

    public string type { get; set; } = string.Empty;

    public string title { get; set; } = string.Empty;

    public int total { get; set; }

    public int is_more { get; set; }

    public ObservableCollection<TheaterDisplayItemModel> Items
    {
        get => _items;
        set => SetProperty(ref _items, value);
    }

    /// <summary>
    /// Recomputed from the raw type string on every access, so every derived size follows changes
    /// to type.
    /// </summary>
    public TheaterSectionType SectionType => TheaterSectionParser.ResolveSectionType(type);

    /// <summary>
    /// Depends only on total. The is_more field is not consulted here.
    /// </summary>
    public bool ShowMore => total > 0;

    public bool IsRecentSection => SectionType is TheaterSectionType.Recent or TheaterSectionType.WatchAgain;

    public bool IsGenreSection => SectionType == TheaterSectionType.Genre;

    public bool IsCompilationSection => SectionType is TheaterSectionType.Festival or TheaterSectionType.Streaming;

    public bool IsOfflineSection => SectionType == TheaterSectionType.Offline;

    /// <summary>
    /// A section counts as TV shows only by a case-insensitive "tv show" in its title, and never
    /// when it is a genre, compilation or offline section.
    /// </summary>
    public bool IsTvShowSection =>
        !IsGenreSection &&
        !IsCompilationSection &&
        !IsOfflineSection &&
        title.Contains("tv show", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in priority order. Offline 138, recent 267, genre 162, compilation 200, TV 159,
    /// and anything else 138.
    /// </summary>
    public double ItemWidth =>
        IsOfflineSection
            ? 138
            : IsRecentSection
                ? 267
                : IsGenreSection
                    ? 162
                    : IsCompilationSection
                        ? 200
                        : IsTvShowSection
                            ? 159
                            : 138;

    /// <summary>
    /// The offline height comes from the poster ratio: 138 / 0.6757… is about 204.2, which rounds
    /// to 204.
    /// </summary>
    public double ItemHeight =>
        IsOfflineSection
            ? Math.Round(138 / 0.6757142857142857)
            : IsRecentSection
                ? 200
                : IsGenreSection
                    ? 72
                    : IsCompilationSection
                        ? 110
                        : IsTvShowSection
                            ? 230
                            : 200;

    public string TotalText => total > 0 ? total.ToString() : string.Empty;

    /// <summary>
    /// A recent row is the 16:9 image height plus 52 for text. For 267 wide, that is 150 plus 52,
    /// giving 202. The image is capped at ItemHeight minus 44 (156), which is not reached here.
    /// Other sections add 16 to the item height, so 200 becomes 216.
    /// </summary>
    public double RowHeight
    {
        get
        {
            if (IsRecentSection)
            {
                var recentImageHeight = Math.Round(ItemWidth / (16.0 / 9.0));
                if (recentImageHeight > ItemHeight - 44)
                {
                    recentImageHeight = ItemHeight - 44;
                }

                return recentImageHeight + 52;
            }

            return ItemHeight + 16;
        }
    }
}

internal static class TheaterDisplayItemBuilder
{
    /// <summary>
    /// Width-to-height ratio of a poster, the same value used for the offline section height.
    /// </summary>
    private const double PosterRatio = 0.6757142857142857;
    private const double RecentRatio = 16.0 / 9.0;

    public static TheaterDisplayItemModel ApplySectionLayout(TheaterDisplayItemModel item, TheaterSectionModel section)
    {
        item.ItemWidth = section.ItemWidth;
        item.CardLayout = ResolveLayout(section);
        item.SourceSectionType = section.SectionType;

        // 离线区在首页 section 中按项目返回（recent_play_movie 等），需强制走封面网格布局
        if (section.SectionType == TheaterSectionType.Offline || item.IsOfflineSectionItem)
        {
            // The grid layout overrides the section width set above with 138 and recomputes height
            // from the poster ratio.
            ApplyGridLayout(item, false);
            return item;
        }

        switch (item.CardLayout)
        {
            case TheaterCardLayout.RecentPlay:
                // Mirrors the section's RowHeight calculation, so a 267 wide card gets a 150 high
                // image.
                item.ImageHeight = Math.Round(section.ItemWidth / RecentRatio);
                if (item.ImageHeight > section.ItemHeight - 44)
                {
                    item.ImageHeight = section.ItemHeight - 44;
                }

                item.ItemHeight = section.ItemHeight;
                item.ShowTitleBelow = true;
                item.ShowSubtitleBelow = true;
                item.ShowRatingOverlay = true;
                item.ShowRatingOnRight = true;
                item.ShowDetailButton = true;
                item.ShowCenterPlayIcon = true;
                // Reads DurationText as the caller left it. This path does not rebuild the text,
                // so it must be filled beforehand.
                item.ShowDurationOverlay = !string.IsNullOrWhiteSpace(item.DurationText);
                item.ShowProgressBar = false;
                break;

            case TheaterCardLayout.Genre:
                item.ImageHeight = section.ItemHeight;
                item.ItemHeight = section.ItemHeight;
                // 题材封面含中文名时底部已有文本层，避免重复显示
                item.ShowTitleBelow = ShouldShowGenreTitle(item.ImageUrl);
                item.ShowSubtitleBelow = false;
                item.ShowRatingOverlay = false;
                item.ShowRatingOnRight = false;
                item.ShowDetailButton = false;
                item.ShowCenterPlayIcon = false;
                item.ShowDurationOverlay = false;
                item.ShowProgressBar = false;
                break;

            // ShowDurationOverlay is not assigned here, so any earlier value stays.
            case TheaterCardLayout.Compilation:
                item.ImageHeight = section.ItemHeight;
                item.ItemHeight = section.ItemHeight;
                item.ShowTitleBelow = false;
                item.ShowSubtitleBelow = false;
                item.ShowRatingOverlay = false;
                item.ShowRatingOnRight = false;
                item.ShowDetailButton = false;
                item.ShowCenterPlayIcon = false;
                item.ShowProgressBar = false;
                break;

            // Plain cover cards show a rating overlay only for media items. The duration overlay
            // also needs a movie with a positive runtime and non-empty text, and progress is
            // cleared.
            default:
                item.ImageHeight = section.ItemHeight;
                item.ItemHeight = section.ItemHeight;
                item.ShowTitleBelow = false;
                item.ShowSubtitleBelow = false;
                item.ShowRatingOverlay = item.Kind == TheaterDisplayItemKind.Media;
                item.ShowRatingOnRight = false;
                item.ShowDetailButton = false;
                item.ShowCenterPlayIcon = false;
                item.ShowDurationOverlay =
                    item.Kind == TheaterDisplayItemKind.Media &&
                    (item.Media?.IsMovie ?? false) &&
                    mediaHasRuntime(item.Media) &&
                    !string.IsNullOrWhiteSpace(item.DurationText);
                item.ShowProgressBar = false;
                item.Progress = 0;
                break;
        }

        return item;
    }

    /// <summary>
    /// 影片详情「更多影片」Grid 封面：仅底部 AVER/时长叠加条。
    /// </summary>
    public static TheaterDisplayItemModel ApplyMovieListDetailLayout(TheaterDisplayItemModel item, bool isMovie)
    {
        // Width and height are left as the caller set them; only flags and texts change.
        item.CardLayout = TheaterCardLayout.CoverOnly;
        item.ShowTitleBelow = false;
        item.ShowSubtitleBelow = false;
        item.ShowRatingOverlay = true;
        item.ShowRatingOnRight = false;
        item.ShowDetailButton = false;
        item.ShowCenterPlayIcon = false;
        item.ShowProgressBar = false;
        item.Progress = 0;
        // The text is rebuilt before the overlay flag reads it, so a fresh item shows its duration.
        item.DurationText = TheaterMediaTextHelper.BuildDurationText(item.Media, TheaterCardLayout.CoverOnly);
        item.ShowDurationOverlay = isMovie && mediaHasRuntime(item.Media) && !string.IsNullOrWhiteSpace(item.DurationText);
        // A null media yields a null rating, which FormatRating turns into "-.-".
        item.RatingText = TheaterMediaTextHelper.FormatRating(item.Media?.rating);
        return item;
    }

    /// <summary>
    /// 照片封面网格：仅封面主图，无底部标题/评分叠加。
    /// </summary>
    public static TheaterDisplayItemModel ApplyPhotoCoverGridLayout(TheaterDisplayItemModel item)
    {
        // Clears every overlay but keeps the current size and text fields.
        item.CardLayout = TheaterCardLayout.CoverOnly;
        item.ShowTitleBelow = false;
        item.ShowSubtitleBelow = false;
        item.ShowRatingOverlay = false;
        item.ShowRatingOnRight = false;
        item.ShowDetailButton = false;
        item.ShowCenterPlayIcon = false;
        item.ShowDurationOverlay = false;
        item.ShowProgressBar = false;
        item.Progress = 0;
        return item;
    }

    public static TheaterDisplayItemModel ApplyGridLayout(TheaterDisplayItemModel item, bool isTvShow)
    {
        item.CardLayout = TheaterCardLayout.CoverOnly;
        item.ItemWidth = isTvShow ? 159 : 138;
        // Width 159 gives about 235.3, rounded to 235, and width 138 gives 204. ItemHeight equals
        // the image height because no text row sits below.
        item.ImageHeight = Math.Round(item.ItemWidth / PosterRatio);
        item.ItemHeight = item.ImageHeight;
        item.ShowTitleBelow = false;
        item.ShowSubtitleBelow = false;
        item.ShowRatingOverlay = true;
        item.ShowRatingOnRight = false;
        item.ShowDetailButton = false;
        item.ShowCenterPlayIcon = false;
        // Like the detail layout, this flag reads the DurationText rebuilt just before it.
        item.DurationText = TheaterMediaTextHelper.BuildDurationText(item.Media, TheaterCardLayout.CoverOnly);
        item.ShowDurationOverlay =
            (item.Media?.IsMovie ?? false) &&
            mediaHasRuntime(item.Media) &&
            !string.IsNullOrWhiteSpace(item.DurationText);
        item.ShowProgressBar = false;
        item.Progress = 0;
        item.RatingText = TheaterMediaTextHelper.FormatRating(item.Media?.rating);
        return item;
    }

    /// <summary>
    /// 列表接口（recent_play、watch-list 等）：
    /// 最近播放区始终保持横版大卡片；其他区域保持与首页/离线一致的封面网格（时长在右下角）。
    /// </summary>
    public static TheaterDisplayItemModel ApplyMediaListLayout(
        TheaterDisplayItemModel item,
        TheaterSectionType sectionType,
        bool isTvShowSection)
    {
        item.SourceSectionType = sectionType;

        // Recent and watch-again list cards are 200 wide. 200 / (16/9) is 112.5, which banker's
        // rounding turns into 112, making ItemHeight 164.
        if (sectionType is TheaterSectionType.Recent or TheaterSectionType.WatchAgain)
        {
            item.CardLayout = TheaterCardLayout.RecentPlay;
            item.ItemWidth = 200;
            item.ImageHeight = Math.Round(item.ItemWidth / RecentRatio);
            item.ItemHeight = item.ImageHeight + 52;
            item.ShowTitleBelow = true;
            item.ShowSubtitleBelow = true;
            item.ShowRatingOverlay = true;
            item.ShowRatingOnRight = true;
            item.ShowDetailButton = true;
            item.ShowCenterPlayIcon = true;
            item.DurationText = TheaterMediaTextHelper.BuildDurationText(item.Media, TheaterCardLayout.RecentPlay);
            item.ShowDurationOverlay = !string.IsNullOrWhiteSpace(item.DurationText);
            // Depends on Progress already being set by the caller, since nothing here computes it.
            item.ShowProgressBar = item.Progress > 0;
            item.RatingText = TheaterMediaTextHelper.FormatRating(item.Media?.rating);
            return item;
        }

        // Every other section type uses the poster grid, which is wider for TV show sections.
        return ApplyGridLayout(item, isTvShowSection);
    }

    /// <summary>
    /// Recent is tested before genre, and genre before compilation. Offline and TV show sections
    /// end up as CoverOnly.
    /// </summary>
    private static TheaterCardLayout ResolveLayout(TheaterSectionModel section)
    {
        if (section.IsRecentSection)
        {
            return TheaterCardLayout.RecentPlay;
        }

        if (section.IsGenreSection)
        {
            return TheaterCardLayout.Genre;
        }

        if (section.IsCompilationSection)
        {
            return TheaterCardLayout.Compilation;
        }

        return TheaterCardLayout.CoverOnly;
    }

    private static bool ShouldShowGenreTitle(string imageUrl)
    {
        // A case-insensitive "http" prefix marks a remote cover whose image already carries the
        // name. Empty or local paths show the title below instead.
        return string.IsNullOrWhiteSpace(imageUrl) || !imageUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null media counts as having no runtime, so callers can pass item.Media without their own
    /// null check.
    /// </summary>
    private static bool mediaHasRuntime(TheaterMediaModel media)
    {
        return media != null && media.runtime > 0;
    }
}
