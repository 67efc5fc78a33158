/*
 * Holds the fixed string keys used across the app for regions, views and view models. Region keys
 * are literal texts ending in "Region". View keys come from nameof, so each text equals its own
 * field name. View-model keys append "ViewModel" to a view key. The first view-model keys join two
 * nameof results and are compile-time constants. The later ones interpolate the view field and
 * read it during type initialization, so they depend on declaration order. Most view-model texts
 * therefore end in "ViewViewModel".
 */
using System;

namespace ObroLio.Resources.Extensions
{
    /// <summary>
    /// 一些固定静态名称的集合
    /// </summary>
    public static class PrismManager
    {
        /// <summary>Suffix that nameof(ViewModel) names in the view-model keys below</summary>
        private const string ViewModel = nameof(ViewModel);
        #region 视图
        /// <summary>右侧菜单</summary>
        public static readonly string FileInfoMenuViewRegionName = "FileInfoMenuViewRegion";
        /// <summary>right顶部</summary>
        public static readonly string FileInfoHeaderViewRegionName = "FileInfoHeaderViewRegion";
        /// <summary>视频详情，音频详情</summary>
        public static readonly string FileInfoMetadataViewRegionName = "FileInfoMetadataViewRegion";
        /// <summary>right内容区域</summary>
        public static readonly string FileInfoContentViewRegionName = "FileInfoContentViewRegion";
        /// <summary>我的资料(我的视频，我的音乐，我的图片，我的文件)</summary>
        public static readonly string FileViewRegionName = "FileViewRegion";
        /// <summary>离线视频</summary>
        public static readonly string FileViewOfflineRegionName = "FileViewOfflineRegion";
        /// <summary>最近上传</summary>
        public static readonly string FileViewRecentRegionName = "FileViewRecentRegion";
        /// <summary>废纸篓</summary>
        public static readonly string FileViewRecycleBinRegionName = "FileViewRecycleBinRegion";
        /// <summary>搜索结果</summary>
        public static readonly string FileViewSearchRegionName = "FileViewSearchRegion";
        /// <summary>共享看片</summary>
        public static readonly string FileViewSharedRegionName = "FileViewSharedRegion";
        /// <summary>收藏  VIP</summary>
        public static readonly string FileViewStarredRegionName = "FileViewStarredRegion";
        /// <summary>主视图</summary>
        public static readonly string MainViewRegionName = "MainViewRegion";
        /// <summary>音频播放器</summary>
        public static readonly string AudioRegionName = "AudioRegion";
        /// <summary>活动视图区</summary>
        public static readonly string ActivityRegionName = "ActivityRegion";
        /// <summary>FebBox号视图</summary>
        public static readonly string ChannelRegionName = "ChannelRegion";
        /// <summary>下载区域</summary>
        public static readonly string TransferRegionName = "TransferRegion";
        /// <summary>FebBox主窗</summary>
        public static readonly string FebMainWindow = nameof(FebMainWindow);
        /// <summary>
        /// nameof(ViewModel) names the private constant and yields the text "ViewModel", so this
        /// key is "FebMainWindowViewModel". Because nameof is resolved at compile time, this line
        /// does not depend on where the FebMainWindow field sits.
        /// </summary>
        public static readonly string FebMainWindowViewModel = nameof(FebMainWindow) + nameof(ViewModel);
        /// <summary>播放窗口VLC</summary>
        public static readonly string PlayerVlcWindow = nameof(PlayerVlcWindow);
        /// <summary>
        /// This evaluates to "PlayerVlcWindowViewModel". Renaming the PlayerVlcWindow field changes
        /// both this text and the window key at once. Any literal elsewhere that spells the old
        /// name stops matching.
        /// </summary>
        public static readonly string PlayerVlcWindowViewModel = nameof(PlayerVlcWindow) + nameof(ViewModel);
        /// <summary>播放窗口FFmpeg</summary>
        public static readonly string PlayerFFmpegWindow = nameof(PlayerFFmpegWindow);
        /// <summary>
        /// The key is "PlayerFFmpegWindow" plus "ViewModel". Because nameof copies the identifier
        /// exactly, the casing of FFmpeg is part of the key and must be matched exactly wherever
        /// the key is compared.
        /// </summary>
        public static readonly string PlayerFFmpegWindowViewModel = nameof(PlayerFFmpegWindow) + nameof(ViewModel);
        /// <summary>播放窗口MPV</summary>
        public static readonly string PlayerMpvWindow = nameof(PlayerMpvWindow);
        /// <summary>
        /// This gives "PlayerMpvWindowViewModel". Each of the three player window pairs follows the
        /// same pattern: a field name plus a single suffix.
        /// </summary>
        public static readonly string PlayerMpvWindowViewModel = nameof(PlayerMpvWindow) + nameof(ViewModel);
        /// <summary>右侧菜单</summary>
        public static readonly string FileInfoMenuView = nameof(FileInfoMenuView);
        /// <summary>
        /// The view name already ends in "View", so the text is "FileInfoMenuViewViewModel", not
        /// the field's own name "FileInfoMenuViewModel". A lookup by literal text must use the
        /// doubled form.
        /// </summary>
        public static readonly string FileInfoMenuViewModel = nameof(FileInfoMenuView) + nameof(ViewModel);
        /// <summary>right顶部</summary>
        public static readonly string FileInfoHeaderView = nameof(FileInfoHeaderView);
        /// <summary>
        /// This evaluates to "FileInfoHeaderViewViewModel". The field name and its value differ, so
        /// code should reference this field rather than retype its name.
        /// </summary>
        public static readonly string FileInfoHeaderViewModel = nameof(FileInfoHeaderView) + nameof(ViewModel);
        /// <summary>视频详情，音频详情</summary>
        public static readonly string FileInfoMetadataView = nameof(FileInfoMetadataView);
        /// <summary>
        /// The key text is "FileInfoMetadataViewViewModel". The region key for the same area is the
        /// separate literal "FileInfoMetadataViewRegion", so the view key and the region key never
        /// share a text.
        /// </summary>
        public static readonly string FileInfoMetadataViewModel = nameof(FileInfoMetadataView) + nameof(ViewModel);
        /// <summary>right内容区域</summary>
        public static readonly string FileInfoContentView = nameof(FileInfoContentView);
        /// <summary>
        /// This yields "FileInfoContentViewViewModel". The view key "FileInfoContentView" and the
        /// region literal "FileInfoContentViewRegion" differ only by the trailing "Region".
        /// </summary>
        public static readonly string FileInfoContentViewModel = nameof(FileInfoContentView) + nameof(ViewModel);
        /// <summary>离线视频播放器右侧内容容器</summary>
        public static readonly string FileInfoOfflineView = nameof(FileInfoOfflineView);
        /// <summary>
        /// No region key is named FileInfoOfflineViewRegion; the closest one,
        /// "FileViewOfflineRegion", uses different words. The view-model text here is
        /// "FileInfoOfflineViewViewModel".
        /// </summary>
        public static readonly string FileInfoOfflineViewModel = nameof(FileInfoOfflineView) + nameof(ViewModel);
        /// <summary>最近上传</summary>
        public static readonly string FileInfoRecentView = nameof(FileInfoRecentView);
        /// <summary>
        /// The key is "FileInfoRecentViewViewModel". Its related region literal is
        /// "FileViewRecentRegion", whose word order differs, so neither text can be derived from
        /// the other by adding a suffix.
        /// </summary>
        public static readonly string FileInfoRecentViewModel = nameof(FileInfoRecentView) + nameof(ViewModel);
        /// <summary>废纸篓</summary>
        public static readonly string FileInfoRecycleBinView = nameof(FileInfoRecycleBinView);
        /// <summary>
        /// These keys are static readonly rather than const, so their values are set when the class
        /// is first used. They cannot appear in switch case labels or attribute arguments. Only a
        /// static constructor of this class could assign them.
        /// </summary>
        public static readonly string FileInfoRecycleBinViewModel = nameof(FileInfoRecycleBinView) + nameof(ViewModel);
        /// <summary>搜索结果</summary>
        public static readonly string FileInfoSearchView = nameof(FileInfoSearchView);
        /// <summary>
        /// This evaluates to "FileInfoSearchViewViewModel". It pairs with the region literal
        /// "FileViewSearchRegion", not with a region built from the view name.
        /// </summary>
        public static readonly string FileInfoSearchViewModel = nameof(FileInfoSearchView) + nameof(ViewModel);
        /// <summary>共享看片</summary>
        public static readonly string FileInfoSharedView = nameof(FileInfoSharedView);
        /// <summary>
        /// The text is "FileInfoSharedViewViewModel", which pairs by meaning with the region
        /// literal "FileViewSharedRegion".
        /// </summary>
        public static readonly string FileInfoSharedViewModel = nameof(FileInfoSharedView) + nameof(ViewModel);
        /// <summary>收藏  VIP</summary>
        public static readonly string FileInfoStarredView = nameof(FileInfoStarredView);
        /// <summary>
        /// This yields "FileInfoStarredViewViewModel". The matching region literal is
        /// "FileViewStarredRegion".
        /// </summary>
        public static readonly string FileInfoStarredViewModel = nameof(FileInfoStarredView) + nameof(ViewModel);
        /// <summary>文件内容详情</summary>
        public static readonly string FileContentDetailsView = nameof(FileContentDetailsView);
        /// <summary>
        /// The key is "FileContentDetailsViewViewModel". It is a different text from
        /// "FileDetailsViewViewModel" a few fields below, although both name details views.
        /// </summary>
        public static readonly string FileContentDetailsViewModel = nameof(FileContentDetailsView) + nameof(ViewModel);
        /// <summary>文件内容_视频_大方块格式</summary>
        public static readonly string FileContentTilesView = nameof(FileContentTilesView);
        /// <summary>
        /// This evaluates to "FileContentTilesViewViewModel", which is distinct from
        /// "FileTilesViewViewModel" further down; only the "Content" word separates them.
        /// </summary>
        public static readonly string FileContentTilesViewModel = nameof(FileContentTilesView) + nameof(ViewModel);
        /// <summary>文件详情</summary>
        public static readonly string FileDetailsView = nameof(FileDetailsView);
        /// <summary>
        /// The text is "FileDetailsViewViewModel", built from nameof(FileDetailsView) and
        /// nameof(ViewModel).
        /// </summary>
        public static readonly string FileDetailsViewModel = nameof(FileDetailsView) + nameof(ViewModel);
        /// <summary>文件中格式</summary>
        public static readonly string FileMediumView = nameof(FileMediumView);
        /// <summary>
        /// This yields "FileMediumViewViewModel". It is one of four file layout view keys: details,
        /// medium, tiles and waterfall.
        /// </summary>
        public static readonly string FileMediumViewModel = nameof(FileMediumView) + nameof(ViewModel);
        /// <summary>文件大格式</summary>
        public static readonly string FileTilesView = nameof(FileTilesView);
        /// <summary>
        /// The key is "FileTilesViewViewModel". Renaming FileTilesView changes both texts at once,
        /// because both come from the identifier.
        /// </summary>
        public static readonly string FileTilesViewModel = nameof(FileTilesView) + nameof(ViewModel);
        /// <summary>文件瀑布流格式</summary>
        public static readonly string FileWaterfallView = nameof(FileWaterfallView);
        /// <summary>
        /// This gives "FileWaterfallViewViewModel". It is the last view-model key built by joining
        /// nameof results; later keys use string interpolation instead.
        /// </summary>
        public static readonly string FileWaterfallViewModel = nameof(FileWaterfallView) + nameof(ViewModel);
        /// <summary>文件目录(面包屑)</summary>
        public static readonly string FileCatalogueViewRegionName = "FileCatalogueViewRegion";

        /// <summary>
        /// This field must stay above FileCatalogueViewModel. Static field initializers run in text
        /// order, and the interpolation on the next line reads this field's value at that moment.
        /// </summary>
        public static readonly string FileCatalogueView = nameof(FileCatalogueView);
        /// <summary>
        /// At type initialization this produces "FileCatalogueViewViewModel". Unlike the nameof
        /// form, the value is read at run time, so declaring it above FileCatalogueView would read
        /// that field before it is assigned.
        /// </summary>
        public static readonly string FileCatalogueViewModel = $"{FileCatalogueView}ViewModel";

        public static readonly string SubtitleContentView = nameof(SubtitleContentView);
        /// <summary>
        /// This evaluates to "SubtitleContentViewViewModel". The interpolated pairs from here on
        /// keep the same order rule: the view field first, then its view-model field.
        /// </summary>
        public static readonly string SubtitleContentViewModel = $"{SubtitleContentView}ViewModel";

        public static readonly string SubtitleControlView = nameof(SubtitleControlView);
        /// <summary>
        /// The key is "SubtitleControlViewViewModel". The subtitle keys form eleven view and
        /// view-model pairs, from content to vote.
        /// </summary>
        public static readonly string SubtitleControlViewModel = $"{SubtitleControlView}ViewModel";

        public static readonly string SubtitleDelayListView = nameof(SubtitleDelayListView);
        /// <summary>
        /// The text is "SubtitleDelayListViewViewModel". It is distinct from the recommend key next
        /// to it only by the words "List" and "Recommend".
        /// </summary>
        public static readonly string SubtitleDelayListViewModel = $"{SubtitleDelayListView}ViewModel";

        public static readonly string SubtitleDelayRecommendView = nameof(SubtitleDelayRecommendView);
        public static readonly string SubtitleDelayRecommendViewModel = $"{SubtitleDelayRecommendView}ViewModel";

        public static readonly string SubtitleFontFamilyView = nameof(SubtitleFontFamilyView);
        /// <summary>
        /// This yields "SubtitleFontFamilyViewViewModel". The three font keys (family, settings,
        /// size) each carry their own full text.
        /// </summary>
        public static readonly string SubtitleFontFamilyViewModel = $"{SubtitleFontFamilyView}ViewModel";

        public static readonly string SubtitleFontSettingsView = nameof(SubtitleFontSettingsView);
        public static readonly string SubtitleFontSettingsViewModel = $"{SubtitleFontSettingsView}ViewModel";

        public static readonly string SubtitleFontSizeView = nameof(SubtitleFontSizeView);
        public static readonly string SubtitleFontSizeViewModel = $"{SubtitleFontSizeView}ViewModel";

        public static readonly string SubtitlePreviewView = nameof(SubtitlePreviewView);
        /// <summary>
        /// The text is "SubtitlePreviewViewViewModel". It is a different key from
        /// "TransferSubtitlePreviewViewViewModel", which is declared with the transfer keys.
        /// </summary>
        public static readonly string SubtitlePreviewViewModel = $"{SubtitlePreviewView}ViewModel";

        public static readonly string SubtitleTranscodeView = nameof(SubtitleTranscodeView);
        public static readonly string SubtitleTranscodeViewModel = $"{SubtitleTranscodeView}ViewModel";

        public static readonly string SubtitleTranslateView = nameof(SubtitleTranslateView);
        public static readonly string SubtitleTranslateViewModel = $"{SubtitleTranslateView}ViewModel";

        public static readonly string SubtitleVoteView = nameof(SubtitleVoteView);
        /// <summary>
        /// This evaluates to "SubtitleVoteViewViewModel" and is the last of the eleven subtitle
        /// pairs.
        /// </summary>
        public static readonly string SubtitleVoteViewModel = $"{SubtitleVoteView}ViewModel";

        /// <summary>播放器控制条</summary>
        public static readonly string PlayerView = nameof(PlayerView);
        /// <summary>
        /// The field named PlayerViewModel holds "PlayerViewViewModel". Code that spells the text
        /// "PlayerViewModel" by hand would not match this key.
        /// </summary>
        public static readonly string PlayerViewModel = $"{PlayerView}ViewModel";

        public static readonly string VideoQualityLstView = nameof(VideoQualityLstView);
        /// <summary>
        /// "Lst" is kept exactly as spelled, so the key is "VideoQualityLstViewViewModel"; writing
        /// "List" instead would not match.
        /// </summary>
        public static readonly string VideoQualityLstViewModel = $"{VideoQualityLstView}ViewModel";

        public static readonly string VideoAudioLstView = nameof(VideoAudioLstView);
        public static readonly string VideoAudioLstViewModel = $"{VideoAudioLstView}ViewModel";

        public static readonly string VideoSubtitleLstView = nameof(VideoSubtitleLstView);
        /// <summary>
        /// This yields "VideoSubtitleLstViewViewModel". The four video list keys (quality, audio,
        /// subtitle, episode) all use the "Lst" spelling.
        /// </summary>
        public static readonly string VideoSubtitleLstViewModel = $"{VideoSubtitleLstView}ViewModel";

        public static readonly string VideoEpisodeLstView = nameof(VideoEpisodeLstView);
        public static readonly string VideoEpisodeLstViewModel = $"{VideoEpisodeLstView}ViewModel";

        public static readonly string ColorPickerView = nameof(ColorPickerView);
        /// <summary>
        /// The text is "ColorPickerViewViewModel". As with every interpolated key, it is fixed once
        /// the class is initialized and does not change afterwards.
        /// </summary>
        public static readonly string ColorPickerViewModel = $"{ColorPickerView}ViewModel";

        public static readonly string PlayerAudioDelayView = nameof(PlayerAudioDelayView);
        /// <summary>
        /// This evaluates to "PlayerAudioDelayViewViewModel", which is a separate key from the
        /// subtitle delay keys above.
        /// </summary>
        public static readonly string PlayerAudioDelayViewModel = $"{PlayerAudioDelayView}ViewModel";

        public static readonly string PlayerBrightnessView = nameof(PlayerBrightnessView);
        public static readonly string PlayerBrightnessViewModel = $"{PlayerBrightnessView}ViewModel";

        public static readonly string PlayerNetworkCachingView = nameof(PlayerNetworkCachingView);
        public static readonly string PlayerNetworkCachingViewModel = $"{PlayerNetworkCachingView}ViewModel";

        public static readonly string HighQualityUnavailableView = nameof(HighQualityUnavailableView);
        /// <summary>
        /// The key is "HighQualityUnavailableViewViewModel". Its view field is declared directly
        /// above it, as the order rule requires.
        /// </summary>
        public static readonly string HighQualityUnavailableViewModel = $"{HighQualityUnavailableView}ViewModel";

        public static readonly string DevicesView = nameof(DevicesView);
        public static readonly string DevicesViewModel = $"{DevicesView}ViewModel";

        public static readonly string FilesDeleteView = nameof(FilesDeleteView);
        /// <summary>
        /// This yields "FilesDeleteViewViewModel". It is distinct from
        /// "PropertiesDeleteViewViewModel" and "ShareRemoveViewViewModel" further down.
        /// </summary>
        public static readonly string FilesDeleteViewModel = $"{FilesDeleteView}ViewModel";

        public static readonly string LoginView = nameof(LoginView);
        /// <summary>
        /// The text is "LoginViewViewModel", taken from the LoginView field one line up.
        /// </summary>
        public static readonly string LoginViewModel = $"{LoginView}ViewModel";

        public static readonly string TooltipView = nameof(TooltipView);
        public static readonly string TooltipViewModel = $"{TooltipView}ViewModel";

        public static readonly string LoadingView = nameof(LoadingView);
        /// <summary>
        /// This evaluates to "LoadingViewViewModel". The Tooltip, Loading and AskAbout pairs use
        /// the same view-then-view-model layout.
        /// </summary>
        public static readonly string LoadingViewModel = $"{LoadingView}ViewModel";

        public static readonly string AskAboutView = nameof(AskAboutView);
        /// <summary>
        /// The key is "AskAboutViewViewModel". It is not the same as
        /// "TransferAskAboutViewViewModel" declared later.
        /// </summary>
        public static readonly string AskAboutViewModel = $"{AskAboutView}ViewModel";

        public static readonly string SpeedTestView = nameof(SpeedTestView);
        public static readonly string SpeedTestViewModel = $"{SpeedTestView}ViewModel";

        public static readonly string ImageBrowserView = nameof(ImageBrowserView);
        public static readonly string ImageBrowserViewModel = $"{ImageBrowserView}ViewModel";

        public static readonly string UpdateView = nameof(UpdateView);
        /// <summary>
        /// This yields "UpdateViewViewModel". The nearby pairs for speed test, image browser,
        /// update and about views follow the same pattern.
        /// </summary>
        public static readonly string UpdateViewModel = $"{UpdateView}ViewModel";

        public static readonly string AboutView = nameof(AboutView);
        public static readonly string AboutViewModel = $"{AboutView}ViewModel";

        public static readonly string NewsCenterView = nameof(NewsCenterView);
        public static readonly string NewsCenterViewModel = $"{NewsCenterView}ViewModel";

        public static readonly string ActivityFamilyInviteView = nameof(ActivityFamilyInviteView);
        /// <summary>
        /// The text is "ActivityFamilyInviteViewViewModel". The region literal "ActivityRegion" is
        /// a separate key that no view text equals.
        /// </summary>
        public static readonly string ActivityFamilyInviteViewModel = $"{ActivityFamilyInviteView}ViewModel";

        public static readonly string ActivityLstShareView = nameof(ActivityLstShareView);
        public static readonly string ActivityLstShareViewModel = $"{ActivityLstShareView}ViewModel";

        public static readonly string ActivityLstView = nameof(ActivityLstView);
        public static readonly string ActivityLstViewModel = $"{ActivityLstView}ViewModel";

        public static readonly string ActivityView = nameof(ActivityView);
        /// <summary>
        /// This evaluates to "ActivityViewViewModel". It is a different key from
        /// "ActivityLstViewViewModel", although both begin with "Activity".
        /// </summary>
        public static readonly string ActivityViewModel = $"{ActivityView}ViewModel";

        public static readonly string AudioPlayerFullView = nameof(AudioPlayerFullView);
        public static readonly string AudioPlayerFullViewModel = $"{AudioPlayerFullView}ViewModel";

        public static readonly string AudioPlayerLyricsView = nameof(AudioPlayerLyricsView);
        public static readonly string AudioPlayerLyricsViewModel = $"{AudioPlayerLyricsView}ViewModel";

        public static readonly string AudioPlayerMiniView = nameof(AudioPlayerMiniView);
        public static readonly string AudioPlayerMiniViewModel = $"{AudioPlayerMiniView}ViewModel";

        public static readonly string AudioPlayerMusiclistView = nameof(AudioPlayerMusiclistView);
        public static readonly string AudioPlayerMusiclistViewModel = $"{AudioPlayerMusiclistView}ViewModel";

        public static readonly string AudioPlayerView = nameof(AudioPlayerView);
        /// <summary>
        /// The key is "AudioPlayerViewViewModel". The region literal "AudioRegion" stays a separate
        /// text from the five audio player view keys.
        /// </summary>
        public static readonly string AudioPlayerViewModel = $"{AudioPlayerView}ViewModel";

        public static readonly string MuscilistCoverView = nameof(MuscilistCoverView);
        /// <summary>
        /// "Muscilist" is used exactly as written, so the key is "MuscilistCoverViewViewModel".
        /// Only the same letters will match it, and it does not share a prefix with the "Musiclist"
        /// keys.
        /// </summary>
        public static readonly string MuscilistCoverViewModel = $"{MuscilistCoverView}ViewModel";

        public static readonly string MusiclistEditView = nameof(MusiclistEditView);
        public static readonly string MusiclistEditViewModel = $"{MusiclistEditView}ViewModel";

        public static readonly string MusiclistView = nameof(MusiclistView);
        /// <summary>
        /// This yields "MusiclistViewViewModel". It differs from
        /// "AudioPlayerMusiclistViewViewModel" by the "AudioPlayer" prefix.
        /// </summary>
        public static readonly string MusiclistViewModel = $"{MusiclistView}ViewModel";

        public static readonly string ChannelFollowView = nameof(ChannelFollowView);
        public static readonly string ChannelFollowViewModel = $"{ChannelFollowView}ViewModel";

        public static readonly string ChannelMessageView = nameof(ChannelMessageView);
        /// <summary>
        /// The text is "ChannelMessageViewViewModel". It is distinct from
        /// "ChannelMessageLstViewViewModel" declared a few pairs later.
        /// </summary>
        public static readonly string ChannelMessageViewModel = $"{ChannelMessageView}ViewModel";

        public static readonly string ChannelArticleListView = nameof(ChannelArticleListView);
        public static readonly string ChannelArticleListViewModel = $"{ChannelArticleListView}ViewModel";

        public static readonly string ChannelArticleEditView = nameof(ChannelArticleEditView);
        public static readonly string ChannelArticleEditViewModel = $"{ChannelArticleEditView}ViewModel";

        public static readonly string ChannelArticleDetailView = nameof(ChannelArticleDetailView);
        public static readonly string ChannelArticleDetailViewModel = $"{ChannelArticleDetailView}ViewModel";

        public static readonly string ChannelMessageLstView = nameof(ChannelMessageLstView);
        /// <summary>
        /// This evaluates to "ChannelMessageLstViewViewModel". The region literal "ChannelRegion"
        /// remains separate from all six channel view keys.
        /// </summary>
        public static readonly string ChannelMessageLstViewModel = $"{ChannelMessageLstView}ViewModel";

        public static readonly string CloudDownloadHomeView = nameof(CloudDownloadHomeView);
        public static readonly string CloudDownloadHomeViewModel = $"{CloudDownloadHomeView}ViewModel";

        public static readonly string CloudDownloadSelectView = nameof(CloudDownloadSelectView);
        public static readonly string CloudDownloadSelectViewModel = $"{CloudDownloadSelectView}ViewModel";

        public static readonly string CloudDownloadView = nameof(CloudDownloadView);
        /// <summary>
        /// The key is "CloudDownloadViewViewModel". Each of the six cloud download pairs declares
        /// its view field before the interpolation that reads it.
        /// </summary>
        public static readonly string CloudDownloadViewModel = $"{CloudDownloadView}ViewModel";

        public static readonly string CloudDownloadTaskActiveView = nameof(CloudDownloadTaskActiveView);
        public static readonly string CloudDownloadTaskActiveViewModel = $"{CloudDownloadTaskActiveView}ViewModel";

        public static readonly string CloudDownloadTaskCompleteView = nameof(CloudDownloadTaskCompleteView);
        public static readonly string CloudDownloadTaskCompleteViewModel = $"{CloudDownloadTaskCompleteView}ViewModel";

        public static readonly string CloudDownloadTaskFilesView = nameof(CloudDownloadTaskFilesView);
        /// <summary>
        /// This yields "CloudDownloadTaskFilesViewViewModel". It differs from the active and
        /// complete task keys by its last word.
        /// </summary>
        public static readonly string CloudDownloadTaskFilesViewModel = $"{CloudDownloadTaskFilesView}ViewModel";

        public static readonly string CommentLstView = nameof(CommentLstView);
        public static readonly string CommentLstViewModel = $"{CommentLstView}ViewModel";

        public static readonly string CommentView = nameof(CommentView);
        public static readonly string CommentViewModel = $"{CommentView}ViewModel";

        public static readonly string CommentWriteView = nameof(CommentWriteView);
        /// <summary>
        /// The text is "CommentWriteViewViewModel", the third of the three comment pairs.
        /// </summary>
        public static readonly string CommentWriteViewModel = $"{CommentWriteView}ViewModel";

        public static readonly string FileHistoryView = nameof(FileHistoryView);
        public static readonly string FileHistoryViewModel = $"{FileHistoryView}ViewModel";

        public static readonly string FileModifyView = nameof(FileModifyView);
        public static readonly string FileModifyViewModel = $"{FileModifyView}ViewModel";

        public static readonly string FolderSelectView = nameof(FolderSelectView);
        /// <summary>
        /// This evaluates to "FolderSelectViewViewModel". It is distinct from
        /// "FilesSelectViewViewModel", which sits just below.
        /// </summary>
        public static readonly string FolderSelectViewModel = $"{FolderSelectView}ViewModel";

        public static readonly string FilesSelectView = nameof(FilesSelectView);
        public static readonly string FilesSelectViewModel = $"{FilesSelectView}ViewModel";

        public static readonly string FilesReceiveView = nameof(FilesReceiveView);
        public static readonly string FilesReceiveViewModel = $"{FilesReceiveView}ViewModel";

        public static readonly string FilesPreviewView = nameof(FilesPreviewView);
        /// <summary>
        /// The key is "FilesPreviewViewViewModel". It is separate from "FilesViewViewModel",
        /// although one text begins with the other's view name.
        /// </summary>
        public static readonly string FilesPreviewViewModel = $"{FilesPreviewView}ViewModel";

        public static readonly string FilesView = nameof(FilesView);
        public static readonly string FilesViewModel = $"{FilesView}ViewModel";

        public static readonly string HiddenEmailView = nameof(HiddenEmailView);
        public static readonly string HiddenEmailViewModel = $"{HiddenEmailView}ViewModel";

        public static readonly string HiddenFilesView = nameof(HiddenFilesView);
        public static readonly string HiddenFilesViewModel = $"{HiddenFilesView}ViewModel";

        public static readonly string HiddenPasswordEnterView = nameof(HiddenPasswordEnterView);
        /// <summary>
        /// This yields "HiddenPasswordEnterViewViewModel". The enter and set password keys differ
        /// only in their middle word.
        /// </summary>
        public static readonly string HiddenPasswordEnterViewModel = $"{HiddenPasswordEnterView}ViewModel";

        public static readonly string HiddenPasswordSetView = nameof(HiddenPasswordSetView);
        public static readonly string HiddenPasswordSetViewModel = $"{HiddenPasswordSetView}ViewModel";

        public static readonly string HiddenView = nameof(HiddenView);
        /// <summary>
        /// The text is "HiddenViewViewModel". Every hidden-area key starts with "Hidden", so the
        /// shortest one is a prefix of the others.
        /// </summary>
        public static readonly string HiddenViewModel = $"{HiddenView}ViewModel";

        public static readonly string PropertiesDeleteView = nameof(PropertiesDeleteView);
        public static readonly string PropertiesDeleteViewModel = $"{PropertiesDeleteView}ViewModel";

        public static readonly string PropertiesImdbBindView = nameof(PropertiesImdbBindView);
        /// <summary>
        /// "Imdb" is kept as written, giving "PropertiesImdbBindViewViewModel".
        /// </summary>
        public static readonly string PropertiesImdbBindViewModel = $"{PropertiesImdbBindView}ViewModel";

        public static readonly string PropertiesScreenshotView = nameof(PropertiesScreenshotView);
        public static readonly string PropertiesScreenshotViewModel = $"{PropertiesScreenshotView}ViewModel";

        public static readonly string PropertiesView = nameof(PropertiesView);
        public static readonly string PropertiesViewModel = $"{PropertiesView}ViewModel";

        public static readonly string SyncLogView = nameof(SyncLogView);
        /// <summary>
        /// This evaluates to "SyncLogViewViewModel". It stays apart from the setting keys for sync
        /// folders and conflicts.
        /// </summary>
        public static readonly string SyncLogViewModel = $"{SyncLogView}ViewModel";

        public static readonly string SettingView = nameof(SettingView);
        /// <summary>
        /// The key is "SettingViewViewModel". It is a prefix of every other "Setting…" view text,
        /// so code comparing these keys must compare whole strings, not prefixes.
        /// </summary>
        public static readonly string SettingViewModel = $"{SettingView}ViewModel";

        public static readonly string SettingAccountMyView = nameof(SettingAccountMyView);
        public static readonly string SettingAccountMyViewModel = $"{SettingAccountMyView}ViewModel";

        public static readonly string SettingAccountSecurityView = nameof(SettingAccountSecurityView);
        public static readonly string SettingAccountSecurityViewModel = $"{SettingAccountSecurityView}ViewModel";

        public static readonly string SettingAccountSwitchView = nameof(SettingAccountSwitchView);
        public static readonly string SettingAccountSwitchViewModel = $"{SettingAccountSwitchView}ViewModel";

        public static readonly string SettingBlockListView = nameof(SettingBlockListView);
        public static readonly string SettingBlockListViewModel = $"{SettingBlockListView}ViewModel";

        public static readonly string SettingEmailView = nameof(SettingEmailView);
        public static readonly string SettingEmailViewModel = $"{SettingEmailView}ViewModel";

        public static readonly string SettingHomeView = nameof(SettingHomeView);
        /// <summary>
        /// This yields "SettingHomeViewViewModel", which is distinct from
        /// "SettingSpaceHomeViewViewModel" by the word "Space".
        /// </summary>
        public static readonly string SettingHomeViewModel = $"{SettingHomeView}ViewModel";

        public static readonly string SettingSyncFoldersView = nameof(SettingSyncFoldersView);
        public static readonly string SettingSyncFoldersViewModel = $"{SettingSyncFoldersView}ViewModel";

        public static readonly string SettingSyncConflictsView = nameof(SettingSyncConflictsView);
        public static readonly string SettingSyncConflictsViewModel = $"{SettingSyncConflictsView}ViewModel";

        public static readonly string SettingQualityView = nameof(SettingQualityView);
        public static readonly string SettingQualityViewModel = $"{SettingQualityView}ViewModel";

        public static readonly string SettingAudioLanguagePriorityView = nameof(SettingAudioLanguagePriorityView);
        /// <summary>
        /// The text is "SettingAudioLanguagePriorityViewViewModel", one of the longest keys here,
        /// built the same way as the others.
        /// </summary>
        public static readonly string SettingAudioLanguagePriorityViewModel = $"{SettingAudioLanguagePriorityView}ViewModel";

        public static readonly string SettingSpaceAddMemberView = nameof(SettingSpaceAddMemberView);
        public static readonly string SettingSpaceAddMemberViewModel = $"{SettingSpaceAddMemberView}ViewModel";

        public static readonly string SettingSpaceHomeView = nameof(SettingSpaceHomeView);
        public static readonly string SettingSpaceHomeViewModel = $"{SettingSpaceHomeView}ViewModel";

        public static readonly string SettingSpaceMyPlanView = nameof(SettingSpaceMyPlanView);
        public static readonly string SettingSpaceMyPlanViewModel = $"{SettingSpaceMyPlanView}ViewModel";

        public static readonly string SettingSpacePlanHistoryView = nameof(SettingSpacePlanHistoryView);
        public static readonly string SettingSpacePlanHistoryViewModel = $"{SettingSpacePlanHistoryView}ViewModel";

        public static readonly string SettingSpaceSpeedFlowView = nameof(SettingSpaceSpeedFlowView);
        /// <summary>
        /// This evaluates to "SettingSpaceSpeedFlowViewViewModel", the last of the five
        /// "SettingSpace" pairs.
        /// </summary>
        public static readonly string SettingSpaceSpeedFlowViewModel = $"{SettingSpaceSpeedFlowView}ViewModel";

        public static readonly string ShareView = nameof(ShareView);
        public static readonly string ShareViewModel = $"{ShareView}ViewModel";

        public static readonly string ShareLimitCopyView = nameof(ShareLimitCopyView);
        /// <summary>
        /// The key is "ShareLimitCopyViewViewModel". It is easy to confuse with
        /// "ShareLinkCopyViewViewModel", since the two differ only by "Limit" against "Link".
        /// </summary>
        public static readonly string ShareLimitCopyViewModel = $"{ShareLimitCopyView}ViewModel";

        public static readonly string ShareLimitInviteView = nameof(ShareLimitInviteView);
        public static readonly string ShareLimitInviteViewModel = $"{ShareLimitInviteView}ViewModel";

        public static readonly string ShareFilesView = nameof(ShareFilesView);
        public static readonly string ShareFilesViewModel = $"{ShareFilesView}ViewModel";

        public static readonly string ShareLinkLstView = nameof(ShareLinkLstView);
        public static readonly string ShareLinkLstViewModel = $"{ShareLinkLstView}ViewModel";

        public static readonly string ShareLinkCopyView = nameof(ShareLinkCopyView);
        /// <summary>
        /// This yields "ShareLinkCopyViewViewModel". The invite pair follows the same "Limit" and
        /// "Link" split: "ShareLimitInviteView" against "ShareLinkInviteView".
        /// </summary>
        public static readonly string ShareLinkCopyViewModel = $"{ShareLinkCopyView}ViewModel";

        public static readonly string ShareLinkInviteView = nameof(ShareLinkInviteView);
        public static readonly string ShareLinkInviteViewModel = $"{ShareLinkInviteView}ViewModel";

        public static readonly string ShareLinkSuccessView = nameof(ShareLinkSuccessView);
        public static readonly string ShareLinkSuccessViewModel = $"{ShareLinkSuccessView}ViewModel";

        public static readonly string ShareHomeView = nameof(ShareHomeView);
        public static readonly string ShareHomeViewModel = $"{ShareHomeView}ViewModel";

        public static readonly string ShareInviteView = nameof(ShareInviteView);
        public static readonly string ShareInviteViewModel = $"{ShareInviteView}ViewModel";

        public static readonly string SharePropertiesView = nameof(SharePropertiesView);
        public static readonly string SharePropertiesViewModel = $"{SharePropertiesView}ViewModel";

        public static readonly string ShareRemoveView = nameof(ShareRemoveView);
        public static readonly string ShareRemoveViewModel = $"{ShareRemoveView}ViewModel";

        public static readonly string ShareRulesView = nameof(ShareRulesView);
        /// <summary>
        /// The text is "ShareRulesViewViewModel", which closes the fifteen share pairs.
        /// </summary>
        public static readonly string ShareRulesViewModel = $"{ShareRulesView}ViewModel";

        public static readonly string TransferAskAboutView = nameof(TransferAskAboutView);
        public static readonly string TransferAskAboutViewModel = $"{TransferAskAboutView}ViewModel";

        public static readonly string TransferDownloadFolderView = nameof(TransferDownloadFolderView);
        public static readonly string TransferDownloadFolderViewModel = $"{TransferDownloadFolderView}ViewModel";

        public static readonly string TransferDownloadQualityView = nameof(TransferDownloadQualityView);
        public static readonly string TransferDownloadQualityViewModel = $"{TransferDownloadQualityView}ViewModel";

        public static readonly string TransferSubtitlesDownloadView = nameof(TransferSubtitlesDownloadView);
        /// <summary>
        /// This evaluates to "TransferSubtitlesDownloadViewViewModel", with "Subtitles" in the
        /// plural. It differs from "TransferSubtitlePreviewViewViewModel", which uses the singular.
        /// </summary>
        public static readonly string TransferSubtitlesDownloadViewModel = $"{TransferSubtitlesDownloadView}ViewModel";

        public static readonly string TransferSubtitlePreviewView = nameof(TransferSubtitlePreviewView);
        public static readonly string TransferSubtitlePreviewViewModel = $"{TransferSubtitlePreviewView}ViewModel";

        public static readonly string TransferUploadReplaceView = nameof(TransferUploadReplaceView);
        public static readonly string TransferUploadReplaceViewModel = $"{TransferUploadReplaceView}ViewModel";

        public static readonly string TransferUseView = nameof(TransferUseView);
        public static readonly string TransferUseViewModel = $"{TransferUseView}ViewModel";

        public static readonly string TransferView = nameof(TransferView);
        /// <summary>
        /// The key is "TransferViewViewModel". The region literal "TransferRegion" is a separate
        /// text.
        /// </summary>
        public static readonly string TransferViewModel = $"{TransferView}ViewModel";

        public static readonly string CloseConfirm = nameof(CloseConfirm);
        /// <summary>
        /// CloseConfirm does not end in "View", so this key is "CloseConfirmViewModel". It is the
        /// only interpolated key here without a doubled "View".
        /// </summary>
        public static readonly string CloseConfirmViewModel = $"{CloseConfirm}ViewModel";

        /// <summary>
        /// This key has no view-model partner; its text is simply "PlayProgressChanged".
        /// </summary>
        public static readonly string PlayProgressChanged = nameof(PlayProgressChanged);

        public static readonly string TheaterHomeView = nameof(TheaterHomeView);
        /// <summary>
        /// This yields "TheaterHomeViewViewModel". The theater keys that follow keep the same
        /// view-first order.
        /// </summary>
        public static readonly string TheaterHomeViewModel = $"{TheaterHomeView}ViewModel";

        public static readonly string TheaterMovieDetailView = nameof(TheaterMovieDetailView);
        public static readonly string TheaterMovieDetailViewModel = $"{TheaterMovieDetailView}ViewModel";

        public static readonly string TheaterTvDetailView = nameof(TheaterTvDetailView);
        public static readonly string TheaterTvDetailViewModel = $"{TheaterTvDetailView}ViewModel";

        public static readonly string TheaterLanguageSelectView = nameof(TheaterLanguageSelectView);
        public static readonly string TheaterLanguageSelectViewModel = $"{TheaterLanguageSelectView}ViewModel";

        public static readonly string TheaterEpisodeDetailView = nameof(TheaterEpisodeDetailView);
        public static readonly string TheaterEpisodeDetailViewModel = $"{TheaterEpisodeDetailView}ViewModel";

        public static readonly string TheaterNoFilesSearchView = nameof(TheaterNoFilesSearchView);
        /// <summary>
        /// The text is "TheaterNoFilesSearchViewViewModel". It is unrelated to the search region
        /// literal "FileViewSearchRegion".
        /// </summary>
        public static readonly string TheaterNoFilesSearchViewModel = $"{TheaterNoFilesSearchView}ViewModel";

        public static readonly string TheaterMediaFilterView = nameof(TheaterMediaFilterView);
        public static readonly string TheaterMediaFilterViewModel = $"{TheaterMediaFilterView}ViewModel";

        public static readonly string TheaterFilterCountrySelectView = nameof(TheaterFilterCountrySelectView);
        public static readonly string TheaterFilterCountrySelectViewModel = $"{TheaterFilterCountrySelectView}ViewModel";

        public static readonly string TheaterAddToMovieListView = nameof(TheaterAddToMovieListView);
        public static readonly string TheaterAddToMovieListViewModel = $"{TheaterAddToMovieListView}ViewModel";

        public static readonly string TheaterCreateMovieListView = nameof(TheaterCreateMovieListView);
        /// <summary>
        /// This evaluates to "TheaterCreateMovieListViewViewModel", which is distinct from
        /// "TheaterAddToMovieListViewViewModel" above it.
        /// </summary>
        public static readonly string TheaterCreateMovieListViewModel = $"{TheaterCreateMovieListView}ViewModel";

        public static readonly string TheaterActorListView = nameof(TheaterActorListView);
        public static readonly string TheaterActorListViewModel = $"{TheaterActorListView}ViewModel";

        public static readonly string TheaterActorDetailView = nameof(TheaterActorDetailView);
        public static readonly string TheaterActorDetailViewModel = $"{TheaterActorDetailView}ViewModel";

        public static readonly string TheaterMediaListView = nameof(TheaterMediaListView);
        public static readonly string TheaterMediaListViewModel = $"{TheaterMediaListView}ViewModel";

        public static readonly string TheaterIgnoredFilesView = nameof(TheaterIgnoredFilesView);
        public static readonly string TheaterIgnoredFilesViewModel = $"{TheaterIgnoredFilesView}ViewModel";

        public static readonly string TheaterMovieListListView = nameof(TheaterMovieListListView);
        /// <summary>
        /// The identifier repeats "List", so the key is "TheaterMovieListListViewViewModel", with
        /// "List" written twice.
        /// </summary>
        public static readonly string TheaterMovieListListViewModel = $"{TheaterMovieListListView}ViewModel";

        public static readonly string TheaterMovieListDetailView = nameof(TheaterMovieListDetailView);
        public static readonly string TheaterMovieListDetailViewModel = $"{TheaterMovieListDetailView}ViewModel";

        public static readonly string TheaterMovieListEditView = nameof(TheaterMovieListEditView);
        /// <summary>
        /// The key is "TheaterMovieListEditViewViewModel". It differs from
        /// "TheaterMovieListEditorViewViewModel" on the next pair only by "Edit" against "Editor".
        /// </summary>
        public static readonly string TheaterMovieListEditViewModel = $"{TheaterMovieListEditView}ViewModel";

        public static readonly string TheaterMovieListEditorView = nameof(TheaterMovieListEditorView);
        public static readonly string TheaterMovieListEditorViewModel = $"{TheaterMovieListEditorView}ViewModel";

        public static readonly string TheaterMovieListCoverView = nameof(TheaterMovieListCoverView);
        public static readonly string TheaterMovieListCoverViewModel = $"{TheaterMovieListCoverView}ViewModel";

        public static readonly string TheaterMovieListMediaPickerView = nameof(TheaterMovieListMediaPickerView);
        public static readonly string TheaterMovieListMediaPickerViewModel = $"{TheaterMovieListMediaPickerView}ViewModel";

        public static readonly string TheaterMovieListRecommendView = nameof(TheaterMovieListRecommendView);
        public static readonly string TheaterMovieListRecommendViewModel = $"{TheaterMovieListRecommendView}ViewModel";

        public static readonly string TheaterMovieListCompilationListView = nameof(TheaterMovieListCompilationListView);
        public static readonly string TheaterMovieListCompilationListViewModel = $"{TheaterMovieListCompilationListView}ViewModel";

        public static readonly string TheaterMovieListCompilationDetailView = nameof(TheaterMovieListCompilationDetailView);
        /// <summary>
        /// This yields "TheaterMovieListCompilationDetailViewViewModel", the longest key in the
        /// class.
        /// </summary>
        public static readonly string TheaterMovieListCompilationDetailViewModel = $"{TheaterMovieListCompilationDetailView}ViewModel";

        public static readonly string TheaterFavoriteView = nameof(TheaterFavoriteView);
        public static readonly string TheaterFavoriteViewModel = $"{TheaterFavoriteView}ViewModel";

        public static readonly string TheaterFavoriteEditorView = nameof(TheaterFavoriteEditorView);
        public static readonly string TheaterFavoriteEditorViewModel = $"{TheaterFavoriteEditorView}ViewModel";

        public static readonly string TheaterMediaOfflineView = nameof(TheaterMediaOfflineView);
        public static readonly string TheaterMediaOfflineViewModel = $"{TheaterMediaOfflineView}ViewModel";

        public static readonly string TheaterDownloadedFilesView = nameof(TheaterDownloadedFilesView);
        /// <summary>
        /// The text is "TheaterDownloadedFilesViewViewModel". It is distinct from
        /// "TheaterDownloadActionViewViewModel" by its second word.
        /// </summary>
        public static readonly string TheaterDownloadedFilesViewModel = $"{TheaterDownloadedFilesView}ViewModel";

        public static readonly string TheaterDownloadActionView = nameof(TheaterDownloadActionView);
        public static readonly string TheaterDownloadActionViewModel = $"{TheaterDownloadActionView}ViewModel";

        public static readonly string TheaterFileDownloadView = nameof(TheaterFileDownloadView);
        public static readonly string TheaterFileDownloadViewModel = $"{TheaterFileDownloadView}ViewModel";

        public static readonly string TheaterTvFileDownloadView = nameof(TheaterTvFileDownloadView);
        /// <summary>
        /// This evaluates to "TheaterTvFileDownloadViewViewModel". It differs from
        /// "TheaterFileDownloadViewViewModel" by the "Tv" segment, so the two keys never match each
        /// other.
        /// </summary>
        public static readonly string TheaterTvFileDownloadViewModel = $"{TheaterTvFileDownloadView}ViewModel";
        #endregion
    }
}
