using System;

namespace ObroLio.Resources.Extensions
{
    /// <summary>
    /// 一些固定静态名称的集合
    /// </summary>
    public static class PrismManager
    {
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
        public static readonly string FebMainWindow = nameof(Views.FebMainWindow);
        /// <summary>
        /// nameof resolves to the identifier text at compile time, so this is "FebMainWindow" +
        /// "ViewModel" = "FebMainWindowViewModel". Renaming the view class changes both names
        /// together.
        /// </summary>
        public static readonly string FebMainWindowViewModel = nameof(FebMainWindow) + nameof(ViewModel);
        /// <summary>播放窗口VLC</summary>
        public static readonly string PlayerVlcWindow = nameof(Views.PlayerVlc.PlayerVlcWindow);
        /// <summary>
        /// nameof(PlayerVlcWindow) names the field declared just above, not the class, so only its
        /// simple name is used: "PlayerVlcWindowViewModel".
        /// </summary>
        public static readonly string PlayerVlcWindowViewModel = nameof(PlayerVlcWindow) + nameof(ViewModel);
        /// <summary>播放窗口FFmpeg</summary>
        public static readonly string PlayerFFmpegWindow = nameof(Views.PlayerFFmpeg.PlayerFFmpegWindow);
        /// <summary>
        /// Same pattern: "PlayerFFmpegWindow" + "ViewModel" gives "PlayerFFmpegWindowViewModel",
        /// fixed at compile time.
        /// </summary>
        public static readonly string PlayerFFmpegWindowViewModel = nameof(PlayerFFmpegWindow) + nameof(ViewModel);
        /// <summary>播放窗口MPV</summary>
        public static readonly string PlayerMpvWindow = nameof(Views.PlayerMpv.PlayerMpvWindow);
        /// <summary>
        /// Same pattern: "PlayerMpvWindow" + "ViewModel" gives "PlayerMpvWindowViewModel".
        /// </summary>
        public static readonly string PlayerMpvWindowViewModel = nameof(PlayerMpvWindow) + nameof(ViewModel);
        /// <summary>右侧菜单</summary>
        public static readonly string FileInfoMenuView = nameof(Views.FileInfo.FileInfoMenuView);
        /// <summary>
        /// The view-model key is the view name with "ViewModel" appended. Here that is
        /// "FileInfoMenuView" + "ViewModel" = "FileInfoMenuViewViewModel", not
        /// "FileInfoMenuViewModel" as the field name suggests.
        /// </summary>
        public static readonly string FileInfoMenuViewModel = nameof(FileInfoMenuView) + nameof(ViewModel);
        /// <summary>right顶部</summary>
        public static readonly string FileInfoHeaderView = nameof(Views.FileInfo.FileInfoHeaderView);
        /// <summary>
        /// Gives "FileInfoHeaderViewViewModel"; any registration that uses this key must use the
        /// same doubled suffix.
        /// </summary>
        public static readonly string FileInfoHeaderViewModel = nameof(FileInfoHeaderView) + nameof(ViewModel);
        /// <summary>视频详情，音频详情</summary>
        public static readonly string FileInfoMetadataView = nameof(Views.FileInfo.FileInfoMetadataView);
        /// <summary>
        /// Gives "FileInfoMetadataViewViewModel".
        /// </summary>
        public static readonly string FileInfoMetadataViewModel = nameof(FileInfoMetadataView) + nameof(ViewModel);
        /// <summary>right内容区域</summary>
        public static readonly string FileInfoContentView = nameof(Views.FileInfo.FileInfoContentView);
        /// <summary>
        /// Gives "FileInfoContentViewViewModel".
        /// </summary>
        public static readonly string FileInfoContentViewModel = nameof(FileInfoContentView) + nameof(ViewModel);
        /// <summary>离线视频播放器右侧内容容器</summary>
        public static readonly string FileInfoOfflineView = nameof(Views.FileInfo.FileInfoOfflineView);
        /// <summary>
        /// Gives "FileInfoOfflineViewViewModel".
        /// </summary>
        public static readonly string FileInfoOfflineViewModel = nameof(FileInfoOfflineView) + nameof(ViewModel);
        /// <summary>最近上传</summary>
        public static readonly string FileInfoRecentView = nameof(Views.FileInfo.FileInfoRecentView);
        /// <summary>
        /// Gives "FileInfoRecentViewViewModel".
        /// </summary>
        public static readonly string FileInfoRecentViewModel = nameof(FileInfoRecentView) + nameof(ViewModel);
        /// <summary>废纸篓</summary>
        public static readonly string FileInfoRecycleBinView = nameof(Views.FileInfo.FileInfoRecycleBinView);
        /// <summary>
        /// Gives "FileInfoRecycleBinViewViewModel".
        /// </summary>
        public static readonly string FileInfoRecycleBinViewModel = nameof(FileInfoRecycleBinView) + nameof(ViewModel);
        /// <summary>搜索结果</summary>
        public static readonly string FileInfoSearchView = nameof(Views.FileInfo.FileInfoSearchView);
        /// <summary>
        /// Gives "FileInfoSearchViewViewModel".
        /// </summary>
        public static readonly string FileInfoSearchViewModel = nameof(FileInfoSearchView) + nameof(ViewModel);
        /// <summary>共享看片</summary>
        public static readonly string FileInfoSharedView = nameof(Views.FileInfo.FileInfoSharedView);
        /// <summary>
        /// Gives "FileInfoSharedViewViewModel".
        /// </summary>
        public static readonly string FileInfoSharedViewModel = nameof(FileInfoSharedView) + nameof(ViewModel);
        /// <summary>收藏  VIP</summary>
        public static readonly string FileInfoStarredView = nameof(Views.FileInfo.FileInfoStarredView);
        /// <summary>
        /// Gives "FileInfoStarredViewViewModel".
        /// </summary>
        public static readonly string FileInfoStarredViewModel = nameof(FileInfoStarredView) + nameof(ViewModel);
        /// <summary>文件内容详情</summary>
        public static readonly string FileContentDetailsView = nameof(Views.File.FileContentDetailsView);
        /// <summary>
        /// Gives "FileContentDetailsViewViewModel".
        /// </summary>
        public static readonly string FileContentDetailsViewModel = nameof(FileContentDetailsView) + nameof(ViewModel);
        /// <summary>文件内容_视频_大方块格式</summary>
        public static readonly string FileContentTilesView = nameof(Views.File.FileContentTilesView);
        /// <summary>
        /// Gives "FileContentTilesViewViewModel".
        /// </summary>
        public static readonly string FileContentTilesViewModel = nameof(FileContentTilesView) + nameof(ViewModel);
        /// <summary>文件详情</summary>
        public static readonly string FileDetailsView = nameof(Views.File.FileDetailsView);
        /// <summary>
        /// Gives "FileDetailsViewViewModel".
        /// </summary>
        public static readonly string FileDetailsViewModel = nameof(FileDetailsView) + nameof(ViewModel);
        /// <summary>文件中格式</summary>
        public static readonly string FileMediumView = nameof(Views.File.FileMediumView);
        /// <summary>
        /// Gives "FileMediumViewViewModel".
        /// </summary>
        public static readonly string FileMediumViewModel = nameof(FileMediumView) + nameof(ViewModel);
        /// <summary>文件大格式</summary>
        public static readonly string FileTilesView = nameof(Views.File.FileTilesView);
        /// <summary>
        /// Gives "FileTilesViewViewModel".
        /// </summary>
        public static readonly string FileTilesViewModel = nameof(FileTilesView) + nameof(ViewModel);
        /// <summary>文件瀑布流格式</summary>
        public static readonly string FileWaterfallView = nameof(Views.File.FileWaterfallView);
        /// <summary>
        /// Gives "FileWaterfallViewViewModel".
        /// </summary>
        public static readonly string FileWaterfallViewModel = nameof(FileWaterfallView) + nameof(ViewModel);
        /// <summary>文件目录(面包屑)</summary>
        public static readonly string FileCatalogueViewRegionName = "FileCatalogueViewRegion";

        /// <summary>
        /// Below this point, keys are built at run time by interpolation and not at compile time by
        /// nameof.
        /// </summary>
        public static readonly string FileCatalogueView = nameof(Views.File.FileCatalogueView);
        /// <summary>
        /// Static field initializers run in textual order. FileCatalogueView must stay declared
        /// above this line, or it is still null here and the key becomes just "ViewModel". The
        /// result is "FileCatalogueViewViewModel".
        /// </summary>
        public static readonly string FileCatalogueViewModel = $"{FileCatalogueView}ViewModel";

        /// <summary>
        /// The subtitle views live under the VLC player namespace, but only the simple class name
        /// is kept, so a key cannot tell them apart from a same-named class elsewhere.
        /// </summary>
        public static readonly string SubtitleContentView = nameof(Views.PlayerVlc.Subtitle.SubtitleContentView);
        /// <summary>
        /// The key depends on the field above being initialized first. Keep each view/view-model
        /// pair in this order.
        /// </summary>
        public static readonly string SubtitleContentViewModel = $"{SubtitleContentView}ViewModel";

        public static readonly string SubtitleControlView = nameof(Views.PlayerVlc.Subtitle.SubtitleControlView);
        public static readonly string SubtitleControlViewModel = $"{SubtitleControlView}ViewModel";

        public static readonly string SubtitleDelayListView = nameof(Views.PlayerVlc.Subtitle.SubtitleDelayListView);
        public static readonly string SubtitleDelayListViewModel = $"{SubtitleDelayListView}ViewModel";

        public static readonly string SubtitleDelayRecommendView = nameof(Views.PlayerVlc.Subtitle.SubtitleDelayRecommendView);
        public static readonly string SubtitleDelayRecommendViewModel = $"{SubtitleDelayRecommendView}ViewModel";

        public static readonly string SubtitleFontFamilyView = nameof(Views.PlayerVlc.Subtitle.SubtitleFontFamilyView);
        public static readonly string SubtitleFontFamilyViewModel = $"{SubtitleFontFamilyView}ViewModel";

        public static readonly string SubtitleFontSettingsView = nameof(Views.PlayerVlc.Subtitle.SubtitleFontSettingsView);
        public static readonly string SubtitleFontSettingsViewModel = $"{SubtitleFontSettingsView}ViewModel";

        public static readonly string SubtitleFontSizeView = nameof(Views.PlayerVlc.Subtitle.SubtitleFontSizeView);
        public static readonly string SubtitleFontSizeViewModel = $"{SubtitleFontSizeView}ViewModel";

        public static readonly string SubtitlePreviewView = nameof(Views.PlayerVlc.Subtitle.SubtitlePreviewView);
        public static readonly string SubtitlePreviewViewModel = $"{SubtitlePreviewView}ViewModel";

        public static readonly string SubtitleTranscodeView = nameof(Views.PlayerVlc.Subtitle.SubtitleTranscodeView);
        public static readonly string SubtitleTranscodeViewModel = $"{SubtitleTranscodeView}ViewModel";

        public static readonly string SubtitleTranslateView = nameof(Views.PlayerVlc.Subtitle.SubtitleTranslateView);
        public static readonly string SubtitleTranslateViewModel = $"{SubtitleTranslateView}ViewModel";

        public static readonly string SubtitleVoteView = nameof(Views.PlayerVlc.Subtitle.SubtitleVoteView);
        public static readonly string SubtitleVoteViewModel = $"{SubtitleVoteView}ViewModel";

        /// <summary>播放器控制条</summary>
        public static readonly string PlayerView = nameof(Views.PlayerVlc.PlayerView);
        /// <summary>
        /// Gives "PlayerViewViewModel". Like every key below, it relies on the view field being
        /// declared before it.
        /// </summary>
        public static readonly string PlayerViewModel = $"{PlayerView}ViewModel";

        public static readonly string VideoQualityLstView = nameof(Views.PlayerVlc.VideoQualityLstView);
        public static readonly string VideoQualityLstViewModel = $"{VideoQualityLstView}ViewModel";

        public static readonly string VideoAudioLstView = nameof(Views.PlayerVlc.VideoAudioLstView);
        public static readonly string VideoAudioLstViewModel = $"{VideoAudioLstView}ViewModel";

        public static readonly string VideoSubtitleLstView = nameof(Views.PlayerVlc.VideoSubtitleLstView);
        public static readonly string VideoSubtitleLstViewModel = $"{VideoSubtitleLstView}ViewModel";

        public static readonly string VideoEpisodeLstView = nameof(Views.PlayerVlc.VideoEpisodeLstView);
        public static readonly string VideoEpisodeLstViewModel = $"{VideoEpisodeLstView}ViewModel";

        public static readonly string ColorPickerView = nameof(Views.PlayerVlc.ColorPicker.ColorPickerView);
        public static readonly string ColorPickerViewModel = $"{ColorPickerView}ViewModel";

        public static readonly string PlayerAudioDelayView = nameof(Views.PlayerVlc.PlayerAudioDelayView);
        public static readonly string PlayerAudioDelayViewModel = $"{PlayerAudioDelayView}ViewModel";

        public static readonly string PlayerBrightnessView = nameof(Views.PlayerVlc.PlayerBrightnessView);
        public static readonly string PlayerBrightnessViewModel = $"{PlayerBrightnessView}ViewModel";

        public static readonly string PlayerNetworkCachingView = nameof(Views.PlayerVlc.PlayerNetworkCachingView);
        public static readonly string PlayerNetworkCachingViewModel = $"{PlayerNetworkCachingView}ViewModel";

        public static readonly string HighQualityUnavailableView = nameof(Views.PlayerVlc.HighQualityUnavailableView);
        public static readonly string HighQualityUnavailableViewModel = $"{HighQualityUnavailableView}ViewModel";

        public static readonly string DevicesView = nameof(Views.Device.DevicesView);
        /// <summary>
        /// Gives "DevicesViewViewModel". Moving the pair apart, with the view-model line first,
        /// silently yields "ViewModel".
        /// </summary>
        public static readonly string DevicesViewModel = $"{DevicesView}ViewModel";

        public static readonly string FilesDeleteView = nameof(Views.Device.FilesDeleteView);
        public static readonly string FilesDeleteViewModel = $"{FilesDeleteView}ViewModel";

        public static readonly string LoginView = nameof(Views.Login.LoginView);
        /// <summary>
        /// Gives "LoginViewViewModel".
        /// </summary>
        public static readonly string LoginViewModel = $"{LoginView}ViewModel";

        public static readonly string TooltipView = nameof(Views.Normal.TooltipView);
        public static readonly string TooltipViewModel = $"{TooltipView}ViewModel";

        public static readonly string LoadingView = nameof(Views.Normal.LoadingView);
        public static readonly string LoadingViewModel = $"{LoadingView}ViewModel";

        public static readonly string AskAboutView = nameof(Views.Normal.AskAboutView);
        public static readonly string AskAboutViewModel = $"{AskAboutView}ViewModel";

        public static readonly string SpeedTestView = nameof(Views.Normal.SpeedTestView);
        public static readonly string SpeedTestViewModel = $"{SpeedTestView}ViewModel";

        public static readonly string ImageBrowserView = nameof(Views.Normal.ImageBrowserView);
        public static readonly string ImageBrowserViewModel = $"{ImageBrowserView}ViewModel";

        public static readonly string UpdateView = nameof(Views.Normal.UpdateView);
        public static readonly string UpdateViewModel = $"{UpdateView}ViewModel";

        public static readonly string AboutView = nameof(Views.Official.AboutView);
        public static readonly string AboutViewModel = $"{AboutView}ViewModel";

        public static readonly string NewsCenterView = nameof(Views.Official.NewsCenterView);
        public static readonly string NewsCenterViewModel = $"{NewsCenterView}ViewModel";

        public static readonly string ActivityFamilyInviteView = nameof(Views.Activity.ActivityFamilyInviteView);
        public static readonly string ActivityFamilyInviteViewModel = $"{ActivityFamilyInviteView}ViewModel";

        public static readonly string ActivityLstShareView = nameof(Views.Activity.ActivityLstShareView);
        public static readonly string ActivityLstShareViewModel = $"{ActivityLstShareView}ViewModel";

        public static readonly string ActivityLstView = nameof(Views.Activity.ActivityLstView);
        public static readonly string ActivityLstViewModel = $"{ActivityLstView}ViewModel";

        public static readonly string ActivityView = nameof(Views.Activity.ActivityView);
        public static readonly string ActivityViewModel = $"{ActivityView}ViewModel";

        public static readonly string AudioPlayerFullView = nameof(Views.Audio.AudioPlayerFullView);
        public static readonly string AudioPlayerFullViewModel = $"{AudioPlayerFullView}ViewModel";

        public static readonly string AudioPlayerLyricsView = nameof(Views.Audio.AudioPlayerLyricsView);
        public static readonly string AudioPlayerLyricsViewModel = $"{AudioPlayerLyricsView}ViewModel";

        public static readonly string AudioPlayerMiniView = nameof(Views.Audio.AudioPlayerMiniView);
        public static readonly string AudioPlayerMiniViewModel = $"{AudioPlayerMiniView}ViewModel";

        public static readonly string AudioPlayerMusiclistView = nameof(Views.Audio.AudioPlayerMusiclistView);
        public static readonly string AudioPlayerMusiclistViewModel = $"{AudioPlayerMusiclistView}ViewModel";

        public static readonly string AudioPlayerView = nameof(Views.Audio.AudioPlayerView);
        public static readonly string AudioPlayerViewModel = $"{AudioPlayerView}ViewModel";

        public static readonly string MuscilistCoverView = nameof(Views.Audio.MuscilistCoverView);
        public static readonly string MuscilistCoverViewModel = $"{MuscilistCoverView}ViewModel";

        public static readonly string MusiclistEditView = nameof(Views.Audio.MusiclistEditView);
        public static readonly string MusiclistEditViewModel = $"{MusiclistEditView}ViewModel";

        public static readonly string MusiclistView = nameof(Views.Audio.MusiclistView);
        public static readonly string MusiclistViewModel = $"{MusiclistView}ViewModel";

        public static readonly string ChannelFollowView = nameof(Views.Channel.ChannelFollowView);
        public static readonly string ChannelFollowViewModel = $"{ChannelFollowView}ViewModel";

        public static readonly string ChannelMessageView = nameof(Views.Channel.ChannelMessageView);
        public static readonly string ChannelMessageViewModel = $"{ChannelMessageView}ViewModel";

        public static readonly string ChannelArticleListView = nameof(Views.Channel.ChannelArticleListView);
        public static readonly string ChannelArticleListViewModel = $"{ChannelArticleListView}ViewModel";

        public static readonly string ChannelArticleEditView = nameof(Views.Channel.ChannelArticleEditView);
        public static readonly string ChannelArticleEditViewModel = $"{ChannelArticleEditView}ViewModel";

        public static readonly string ChannelArticleDetailView = nameof(Views.Channel.ChannelArticleDetailView);
        public static readonly string ChannelArticleDetailViewModel = $"{ChannelArticleDetailView}ViewModel";

        public static readonly string ChannelMessageLstView = nameof(Views.Channel.ChannelMessageLstView);
        public static readonly string ChannelMessageLstViewModel = $"{ChannelMessageLstView}ViewModel";

        public static readonly string CloudDownloadHomeView = nameof(Views.CloudDownload.CloudDownloadHomeView);
        public static readonly string CloudDownloadHomeViewModel = $"{CloudDownloadHomeView}ViewModel";

        public static readonly string CloudDownloadSelectView = nameof(Views.CloudDownload.CloudDownloadSelectView);
        public static readonly string CloudDownloadSelectViewModel = $"{CloudDownloadSelectView}ViewModel";

        public static readonly string CloudDownloadView = nameof(Views.CloudDownload.CloudDownloadView);
        public static readonly string CloudDownloadViewModel = $"{CloudDownloadView}ViewModel";

        public static readonly string CloudDownloadTaskActiveView = nameof(Views.CloudDownload.CloudDownloadTaskActiveView);
        public static readonly string CloudDownloadTaskActiveViewModel = $"{CloudDownloadTaskActiveView}ViewModel";

        public static readonly string CloudDownloadTaskCompleteView = nameof(Views.CloudDownload.CloudDownloadTaskCompleteView);
        public static readonly string CloudDownloadTaskCompleteViewModel = $"{CloudDownloadTaskCompleteView}ViewModel";

        public static readonly string CloudDownloadTaskFilesView = nameof(Views.CloudDownload.CloudDownloadTaskFilesView);
        public static readonly string CloudDownloadTaskFilesViewModel = $"{CloudDownloadTaskFilesView}ViewModel";

        public static readonly string CommentLstView = nameof(Views.Comment.CommentLstView);
        public static readonly string CommentLstViewModel = $"{CommentLstView}ViewModel";

        public static readonly string CommentView = nameof(Views.Comment.CommentView);
        public static readonly string CommentViewModel = $"{CommentView}ViewModel";

        public static readonly string CommentWriteView = nameof(Views.Comment.CommentWriteView);
        public static readonly string CommentWriteViewModel = $"{CommentWriteView}ViewModel";

        public static readonly string FileHistoryView = nameof(Views.Files.FileHistoryView);
        public static readonly string FileHistoryViewModel = $"{FileHistoryView}ViewModel";

        public static readonly string FileModifyView = nameof(Views.Files.FileModifyView);
        public static readonly string FileModifyViewModel = $"{FileModifyView}ViewModel";

        public static readonly string FolderSelectView = nameof(Views.Files.FolderSelectView);
        public static readonly string FolderSelectViewModel = $"{FolderSelectView}ViewModel";

        public static readonly string FilesSelectView = nameof(Views.Files.FilesSelectView);
        public static readonly string FilesSelectViewModel = $"{FilesSelectView}ViewModel";

        public static readonly string FilesReceiveView = nameof(Views.Files.FilesReceiveView);
        public static readonly string FilesReceiveViewModel = $"{FilesReceiveView}ViewModel";

        public static readonly string FilesPreviewView = nameof(Views.Files.FilesPreviewView);
        public static readonly string FilesPreviewViewModel = $"{FilesPreviewView}ViewModel";

        public static readonly string FilesView = nameof(Views.Files.FilesView);
        /// <summary>
        /// Gives "FilesViewViewModel".
        /// </summary>
        public static readonly string FilesViewModel = $"{FilesView}ViewModel";

        public static readonly string HiddenEmailView = nameof(Views.Hidden.HiddenEmailView);
        public static readonly string HiddenEmailViewModel = $"{HiddenEmailView}ViewModel";

        public static readonly string HiddenFilesView = nameof(Views.Hidden.HiddenFilesView);
        public static readonly string HiddenFilesViewModel = $"{HiddenFilesView}ViewModel";

        public static readonly string HiddenPasswordEnterView = nameof(Views.Hidden.HiddenPasswordEnterView);
        public static readonly string HiddenPasswordEnterViewModel = $"{HiddenPasswordEnterView}ViewModel";

        public static readonly string HiddenPasswordSetView = nameof(Views.Hidden.HiddenPasswordSetView);
        public static readonly string HiddenPasswordSetViewModel = $"{HiddenPasswordSetView}ViewModel";

        public static readonly string HiddenView = nameof(Views.Hidden.HiddenView);
        /// <summary>
        /// Gives "HiddenViewViewModel".
        /// </summary>
        public static readonly string HiddenViewModel = $"{HiddenView}ViewModel";

        public static readonly string PropertiesDeleteView = nameof(Views.Properties.PropertiesDeleteView);
        public static readonly string PropertiesDeleteViewModel = $"{PropertiesDeleteView}ViewModel";

        public static readonly string PropertiesImdbBindView = nameof(Views.Properties.PropertiesImdbBindView);
        public static readonly string PropertiesImdbBindViewModel = $"{PropertiesImdbBindView}ViewModel";

        public static readonly string PropertiesScreenshotView = nameof(Views.Properties.PropertiesScreenshotView);
        public static readonly string PropertiesScreenshotViewModel = $"{PropertiesScreenshotView}ViewModel";

        public static readonly string PropertiesView = nameof(Views.Properties.PropertiesView);
        public static readonly string PropertiesViewModel = $"{PropertiesView}ViewModel";

        public static readonly string SyncLogView = nameof(Views.Sync.SyncLogView);
        public static readonly string SyncLogViewModel = $"{SyncLogView}ViewModel";

        public static readonly string SettingView = nameof(Views.Settings.SettingView);
        /// <summary>
        /// Gives "SettingViewViewModel".
        /// </summary>
        public static readonly string SettingViewModel = $"{SettingView}ViewModel";

        public static readonly string SettingAccountMyView = nameof(Views.Settings.SettingAccountMyView);
        public static readonly string SettingAccountMyViewModel = $"{SettingAccountMyView}ViewModel";

        public static readonly string SettingAccountSecurityView = nameof(Views.Settings.SettingAccountSecurityView);
        public static readonly string SettingAccountSecurityViewModel = $"{SettingAccountSecurityView}ViewModel";

        public static readonly string SettingAccountSwitchView = nameof(Views.Settings.SettingAccountSwitchView);
        public static readonly string SettingAccountSwitchViewModel = $"{SettingAccountSwitchView}ViewModel";

        public static readonly string SettingBlockListView = nameof(Views.Settings.SettingBlockListView);
        public static readonly string SettingBlockListViewModel = $"{SettingBlockListView}ViewModel";

        public static readonly string SettingEmailView = nameof(Views.Settings.SettingEmailView);
        public static readonly string SettingEmailViewModel = $"{SettingEmailView}ViewModel";

        public static readonly string SettingHomeView = nameof(Views.Settings.SettingHomeView);
        public static readonly string SettingHomeViewModel = $"{SettingHomeView}ViewModel";

        public static readonly string SettingSyncFoldersView = nameof(Views.Settings.SettingSyncFoldersView);
        public static readonly string SettingSyncFoldersViewModel = $"{SettingSyncFoldersView}ViewModel";

        public static readonly string SettingSyncConflictsView = nameof(Views.Settings.SettingSyncConflictsView);
        public static readonly string SettingSyncConflictsViewModel = $"{SettingSyncConflictsView}ViewModel";

        public static readonly string SettingQualityView = nameof(Views.Settings.SettingQualityView);
        public static readonly string SettingQualityViewModel = $"{SettingQualityView}ViewModel";

        public static readonly string SettingAudioLanguagePriorityView = nameof(Views.Settings.SettingAudioLanguagePriorityView);
        public static readonly string SettingAudioLanguagePriorityViewModel = $"{SettingAudioLanguagePriorityView}ViewModel";

        public static readonly string SettingSpaceAddMemberView = nameof(Views.Settings.SettingSpaceAddMemberView);
        public static readonly string SettingSpaceAddMemberViewModel = $"{SettingSpaceAddMemberView}ViewModel";

        public static readonly string SettingSpaceHomeView = nameof(Views.Settings.SettingSpaceHomeView);
        public static readonly string SettingSpaceHomeViewModel = $"{SettingSpaceHomeView}ViewModel";

        public static readonly string SettingSpaceMyPlanView = nameof(Views.Settings.SettingSpaceMyPlanView);
        public static readonly string SettingSpaceMyPlanViewModel = $"{SettingSpaceMyPlanView}ViewModel";

        public static readonly string SettingSpacePlanHistoryView = nameof(Views.Settings.SettingSpacePlanHistoryView);
        public static readonly string SettingSpacePlanHistoryViewModel = $"{SettingSpacePlanHistoryView}ViewModel";

        public static readonly string SettingSpaceSpeedFlowView = nameof(Views.Settings.SettingSpaceSpeedFlowView);
        public static readonly string SettingSpaceSpeedFlowViewModel = $"{SettingSpaceSpeedFlowView}ViewModel";

        public static readonly string ShareView = nameof(Views.Share.ShareView);
        /// <summary>
        /// Gives "ShareViewViewModel".
        /// </summary>
        public static readonly string ShareViewModel = $"{ShareView}ViewModel";

        public static readonly string ShareLimitCopyView = nameof(Views.Share.ShareLimitCopyView);
        public static readonly string ShareLimitCopyViewModel = $"{ShareLimitCopyView}ViewModel";

        public static readonly string ShareLimitInviteView = nameof(Views.Share.ShareLimitInviteView);
        public static readonly string ShareLimitInviteViewModel = $"{ShareLimitInviteView}ViewModel";

        public static readonly string ShareFilesView = nameof(Views.Share.ShareFilesView);
        public static readonly string ShareFilesViewModel = $"{ShareFilesView}ViewModel";

        public static readonly string ShareLinkLstView = nameof(Views.Share.ShareLinkLstView);
        public static readonly string ShareLinkLstViewModel = $"{ShareLinkLstView}ViewModel";

        public static readonly string ShareLinkCopyView = nameof(Views.Share.ShareLinkCopyView);
        public static readonly string ShareLinkCopyViewModel = $"{ShareLinkCopyView}ViewModel";

        public static readonly string ShareLinkInviteView = nameof(Views.Share.ShareLinkInviteView);
        public static readonly string ShareLinkInviteViewModel = $"{ShareLinkInviteView}ViewModel";

        public static readonly string ShareLinkSuccessView = nameof(Views.Share.ShareLinkSuccessView);
        public static readonly string ShareLinkSuccessViewModel = $"{ShareLinkSuccessView}ViewModel";

        public static readonly string ShareHomeView = nameof(Views.Share.ShareHomeView);
        public static readonly string ShareHomeViewModel = $"{ShareHomeView}ViewModel";

        public static readonly string ShareInviteView = nameof(Views.Share.ShareInviteView);
        public static readonly string ShareInviteViewModel = $"{ShareInviteView}ViewModel";

        public static readonly string SharePropertiesView = nameof(Views.Share.SharePropertiesView);
        public static readonly string SharePropertiesViewModel = $"{SharePropertiesView}ViewModel";

        public static readonly string ShareRemoveView = nameof(Views.Share.ShareRemoveView);
        public static readonly string ShareRemoveViewModel = $"{ShareRemoveView}ViewModel";

        public static readonly string ShareRulesView = nameof(Views.Share.ShareRulesView);
        public static readonly string ShareRulesViewModel = $"{ShareRulesView}ViewModel";

        public static readonly string TransferAskAboutView = nameof(Views.Transfer.TransferAskAboutView);
        public static readonly string TransferAskAboutViewModel = $"{TransferAskAboutView}ViewModel";

        public static readonly string TransferDownloadFolderView = nameof(Views.Transfer.TransferDownloadFolderView);
        public static readonly string TransferDownloadFolderViewModel = $"{TransferDownloadFolderView}ViewModel";

        public static readonly string TransferDownloadQualityView = nameof(Views.Transfer.TransferDownloadQualityView);
        public static readonly string TransferDownloadQualityViewModel = $"{TransferDownloadQualityView}ViewModel";

        public static readonly string TransferSubtitlesDownloadView = nameof(Views.Transfer.TransferSubtitlesDownloadView);
        public static readonly string TransferSubtitlesDownloadViewModel = $"{TransferSubtitlesDownloadView}ViewModel";

        public static readonly string TransferSubtitlePreviewView = nameof(Views.Transfer.TransferSubtitlePreviewView);
        public static readonly string TransferSubtitlePreviewViewModel = $"{TransferSubtitlePreviewView}ViewModel";

        public static readonly string TransferUploadReplaceView = nameof(Views.Transfer.TransferUploadReplaceView);
        public static readonly string TransferUploadReplaceViewModel = $"{TransferUploadReplaceView}ViewModel";

        public static readonly string TransferUseView = nameof(Views.Transfer.TransferUseView);
        public static readonly string TransferUseViewModel = $"{TransferUseView}ViewModel";

        public static readonly string TransferView = nameof(Views.Transfer.TransferView);
        /// <summary>
        /// Gives "TransferViewViewModel".
        /// </summary>
        public static readonly string TransferViewModel = $"{TransferView}ViewModel";

        /// <summary>
        /// This name has no "View" suffix, so its key is "CloseConfirm" + "ViewModel" =
        /// "CloseConfirmViewModel".
        /// </summary>
        public static readonly string CloseConfirm = nameof(Views.Player.Progress.CloseConfirm);
        public static readonly string CloseConfirmViewModel = $"{CloseConfirm}ViewModel";

        /// <summary>
        /// Only a name is defined here, with no paired view-model key.
        /// </summary>
        public static readonly string PlayProgressChanged = nameof(Views.Player.Progress.PlayProgressChanged);

        public static readonly string TheaterHomeView = nameof(Views.Theater.TheaterHomeView);
        /// <summary>
        /// Gives "TheaterHomeViewViewModel".
        /// </summary>
        public static readonly string TheaterHomeViewModel = $"{TheaterHomeView}ViewModel";

        public static readonly string TheaterMovieDetailView = nameof(Views.Theater.TheaterMovieDetailView);
        public static readonly string TheaterMovieDetailViewModel = $"{TheaterMovieDetailView}ViewModel";

        public static readonly string TheaterTvDetailView = nameof(Views.Theater.TheaterTvDetailView);
        public static readonly string TheaterTvDetailViewModel = $"{TheaterTvDetailView}ViewModel";

        public static readonly string TheaterLanguageSelectView = nameof(Views.Theater.TheaterLanguageSelectView);
        public static readonly string TheaterLanguageSelectViewModel = $"{TheaterLanguageSelectView}ViewModel";

        public static readonly string TheaterEpisodeDetailView = nameof(Views.Theater.TheaterEpisodeDetailView);
        public static readonly string TheaterEpisodeDetailViewModel = $"{TheaterEpisodeDetailView}ViewModel";

        public static readonly string TheaterNoFilesSearchView = nameof(Views.Theater.TheaterNoFilesSearchView);
        public static readonly string TheaterNoFilesSearchViewModel = $"{TheaterNoFilesSearchView}ViewModel";

        public static readonly string TheaterMediaFilterView = nameof(Views.Theater.TheaterMediaFilterView);
        public static readonly string TheaterMediaFilterViewModel = $"{TheaterMediaFilterView}ViewModel";

        public static readonly string TheaterFilterCountrySelectView = nameof(Views.Theater.TheaterFilterCountrySelectView);
        public static readonly string TheaterFilterCountrySelectViewModel = $"{TheaterFilterCountrySelectView}ViewModel";

        public static readonly string TheaterAddToMovieListView = nameof(Views.Theater.TheaterAddToMovieListView);
        public static readonly string TheaterAddToMovieListViewModel = $"{TheaterAddToMovieListView}ViewModel";

        public static readonly string TheaterCreateMovieListView = nameof(Views.Theater.TheaterCreateMovieListView);
        public static readonly string TheaterCreateMovieListViewModel = $"{TheaterCreateMovieListView}ViewModel";

        public static readonly string TheaterActorListView = nameof(Views.Theater.TheaterActorListView);
        public static readonly string TheaterActorListViewModel = $"{TheaterActorListView}ViewModel";

        public static readonly string TheaterActorDetailView = nameof(Views.Theater.TheaterActorDetailView);
        public static readonly string TheaterActorDetailViewModel = $"{TheaterActorDetailView}ViewModel";

        public static readonly string TheaterMediaListView = nameof(Views.Theater.TheaterMediaListView);
        public static readonly string TheaterMediaListViewModel = $"{TheaterMediaListView}ViewModel";

        public static readonly string TheaterIgnoredFilesView = nameof(Views.Theater.TheaterIgnoredFilesView);
        public static readonly string TheaterIgnoredFilesViewModel = $"{TheaterIgnoredFilesView}ViewModel";

        public static readonly string TheaterMovieListListView = nameof(Views.Theater.TheaterMovieListListView);
        public static readonly string TheaterMovieListListViewModel = $"{TheaterMovieListListView}ViewModel";

        public static readonly string TheaterMovieListDetailView = nameof(Views.Theater.TheaterMovieListDetailView);
        public static readonly string TheaterMovieListDetailViewModel = $"{TheaterMovieListDetailView}ViewModel";

        public static readonly string TheaterMovieListEditView = nameof(Views.Theater.TheaterMovieListEditView);
        public static readonly string TheaterMovieListEditViewModel = $"{TheaterMovieListEditView}ViewModel";

        public static readonly string TheaterMovieListEditorView = nameof(Views.Theater.TheaterMovieListEditorView);
        public static readonly string TheaterMovieListEditorViewModel = $"{TheaterMovieListEditorView}ViewModel";

        public static readonly string TheaterMovieListCoverView = nameof(Views.Theater.TheaterMovieListCoverView);
        public static readonly string TheaterMovieListCoverViewModel = $"{TheaterMovieListCoverView}ViewModel";

        public static readonly string TheaterMovieListMediaPickerView = nameof(Views.Theater.TheaterMovieListMediaPickerView);
        public static readonly string TheaterMovieListMediaPickerViewModel = $"{TheaterMovieListMediaPickerView}ViewModel";

        public static readonly string TheaterMovieListRecommendView = nameof(Views.Theater.TheaterMovieListRecommendView);
        public static readonly string TheaterMovieListRecommendViewModel = $"{TheaterMovieListRecommendView}ViewModel";

        public static readonly string TheaterMovieListCompilationListView = nameof(Views.Theater.TheaterMovieListCompilationListView);
        public static readonly string TheaterMovieListCompilationListViewModel = $"{TheaterMovieListCompilationListView}ViewModel";

        public static readonly string TheaterMovieListCompilationDetailView = nameof(Views.Theater.TheaterMovieListCompilationDetailView);
        public static readonly string TheaterMovieListCompilationDetailViewModel = $"{TheaterMovieListCompilationDetailView}ViewModel";

        public static readonly string TheaterFavoriteView = nameof(Views.Theater.TheaterFavoriteView);
        public static readonly string TheaterFavoriteViewModel = $"{TheaterFavoriteView}ViewModel";

        public static readonly string TheaterFavoriteEditorView = nameof(Views.Theater.TheaterFavoriteEditorView);
        public static readonly string TheaterFavoriteEditorViewModel = $"{TheaterFavoriteEditorView}ViewModel";

        public static readonly string TheaterMediaOfflineView = nameof(Views.Theater.TheaterMediaOfflineView);
        public static readonly string TheaterMediaOfflineViewModel = $"{TheaterMediaOfflineView}ViewModel";

        public static readonly string TheaterDownloadedFilesView = nameof(Views.Theater.TheaterDownloadedFilesView);
        public static readonly string TheaterDownloadedFilesViewModel = $"{TheaterDownloadedFilesView}ViewModel";

        public static readonly string TheaterDownloadActionView = nameof(Views.Theater.TheaterDownloadActionView);
        public static readonly string TheaterDownloadActionViewModel = $"{TheaterDownloadActionView}ViewModel";

        public static readonly string TheaterFileDownloadView = nameof(Views.Theater.TheaterFileDownloadView);
        public static readonly string TheaterFileDownloadViewModel = $"{TheaterFileDownloadView}ViewModel";

        public static readonly string TheaterTvFileDownloadView = nameof(Views.Theater.TheaterTvFileDownloadView);
        public static readonly string TheaterTvFileDownloadViewModel = $"{TheaterTvFileDownloadView}ViewModel";
        #endregion
    }
}
