namespace ObroLio.Resources.Langs;

[System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
public class Lang {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Lang() {
    }
    
    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Resources.ResourceManager ResourceManager {
        get {
            if ((resourceMan == null)) {
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ObroLio.Resources.Langs.Lang", typeof(Lang).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
    }
    
    /// <summary>
    ///   Overrides the current thread's CurrentUICulture property for all
    ///   resource lookups using this strongly typed resource class.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Globalization.CultureInfo Culture {
        get {
            return resourceCulture;
        }
        set {
            resourceCulture = value;
        }
    }
    
    public static string _1TBExtraSapce {
        get {
            return ResourceManager.GetString("1TBExtraSapce", resourceCulture);
        }
    }
    
    public static string About {
        get {
            return ResourceManager.GetString("About", resourceCulture);
        }
    }
    
    public static string Activity {
        get {
            return ResourceManager.GetString("Activity", resourceCulture);
        }
    }
    
    public static string AddToStarred {
        get {
            return ResourceManager.GetString("AddToStarred", resourceCulture);
        }
    }
    
    public static string AppName {
        get {
            return ResourceManager.GetString("AppName", resourceCulture);
        }
    }
    
    public static string AppSignInTip {
        get {
            return ResourceManager.GetString("AppSignInTip", resourceCulture);
        }
    }
    
    public static string Ascending {
        get {
            return ResourceManager.GetString("Ascending", resourceCulture);
        }
    }
    
    public static string CloudDownload {
        get {
            return ResourceManager.GetString("CloudDownload", resourceCulture);
        }
    }
    
    public static string CloudDownloads {
        get {
            return ResourceManager.GetString("CloudDownloads", resourceCulture);
        }
    }
    
    public static string Comments {
        get {
            return ResourceManager.GetString("Comments", resourceCulture);
        }
    }
    
    public static string Completed {
        get {
            return ResourceManager.GetString("Completed", resourceCulture);
        }
    }
    
    public static string CompletedTasks {
        get {
            return ResourceManager.GetString("CompletedTasks", resourceCulture);
        }
    }
    
    public static string Copy {
        get {
            return ResourceManager.GetString("Copy", resourceCulture);
        }
    }
    
    public static string Create {
        get {
            return ResourceManager.GetString("Create", resourceCulture);
        }
    }
    
    public static string Delete {
        get {
            return ResourceManager.GetString("Delete", resourceCulture);
        }
    }
    
    public static string Descending {
        get {
            return ResourceManager.GetString("Descending", resourceCulture);
        }
    }
    
    public static string Details {
        get {
            return ResourceManager.GetString("Details", resourceCulture);
        }
    }
    
    public static string Devices {
        get {
            return ResourceManager.GetString("Devices", resourceCulture);
        }
    }
    
    public static string DeviceTip {
        get {
            return ResourceManager.GetString("DeviceTip", resourceCulture);
        }
    }
    
    public static string Download {
        get {
            return ResourceManager.GetString("Download", resourceCulture);
        }
    }
    
    public static string Downloads {
        get {
            return ResourceManager.GetString("Downloads", resourceCulture);
        }
    }
    
    public static string Empty {
        get {
            return ResourceManager.GetString("Empty", resourceCulture);
        }
    }
    
    public static string FamilyMember {
        get {
            return ResourceManager.GetString("FamilyMember", resourceCulture);
        }
    }
    
    public static string FamilyOrganizer {
        get {
            return ResourceManager.GetString("FamilyOrganizer", resourceCulture);
        }
    }
    
    public static string FebCoins {
        get {
            return ResourceManager.GetString("FebCoins", resourceCulture);
        }
    }
    
    public static string FileFiles {
        get {
            return ResourceManager.GetString("FileFiles", resourceCulture);
        }
    }
    
    public static string FileManage {
        get {
            return ResourceManager.GetString("FileManage", resourceCulture);
        }
    }
    
    public static string FileOffline {
        get {
            return ResourceManager.GetString("FileOffline", resourceCulture);
        }
    }
    
    public static string FileLoading {
        get {
            return ResourceManager.GetString("FileLoading", resourceCulture);
        }
    }
    
    public static string FileRecent {
        get {
            return ResourceManager.GetString("FileRecent", resourceCulture);
        }
    }
    
    public static string FileRecycle {
        get {
            return ResourceManager.GetString("FileRecycle", resourceCulture);
        }
    }
    
    public static string FileShared {
        get {
            return ResourceManager.GetString("FileShared", resourceCulture);
        }
    }
    
    public static string FileStarred {
        get {
            return ResourceManager.GetString("FileStarred", resourceCulture);
        }
    }
    
    public static string General {
        get {
            return ResourceManager.GetString("General", resourceCulture);
        }
    }
    
    public static string GoPremium {
        get {
            return ResourceManager.GetString("GoPremium", resourceCulture);
        }
    }
    
    public static string Help {
        get {
            return ResourceManager.GetString("Help", resourceCulture);
        }
    }
    
    public static string Hidden {
        get {
            return ResourceManager.GetString("Hidden", resourceCulture);
        }
    }
    
    public static string HiddenFile {
        get {
            return ResourceManager.GetString("HiddenFile", resourceCulture);
        }
    }
    
    public static string History {
        get {
            return ResourceManager.GetString("History", resourceCulture);
        }
    }
    
    public static string Links {
        get {
            return ResourceManager.GetString("Links", resourceCulture);
        }
    }
    
    public static string MarkAsUnwatched {
        get {
            return ResourceManager.GetString("MarkAsUnwatched", resourceCulture);
        }
    }
    
    public static string MarkAsWatched {
        get {
            return ResourceManager.GetString("MarkAsWatched", resourceCulture);
        }
    }
    
    public static string Members {
        get {
            return ResourceManager.GetString("Members", resourceCulture);
        }
    }
    
    public static string MoreInfo {
        get {
            return ResourceManager.GetString("MoreInfo", resourceCulture);
        }
    }
    
    public static string Move {
        get {
            return ResourceManager.GetString("Move", resourceCulture);
        }
    }
    
    public static string MyChannel {
        get {
            return ResourceManager.GetString("MyChannel", resourceCulture);
        }
    }
    
    public static string Name {
        get {
            return ResourceManager.GetString("Name", resourceCulture);
        }
    }
    
    public static string NewFolder {
        get {
            return ResourceManager.GetString("NewFolder", resourceCulture);
        }
    }
    
    public static string NewMusiclist {
        get {
            return ResourceManager.GetString("NewMusiclist", resourceCulture);
        }
    }
    
    public static string NotEnough_ {
        get {
            return ResourceManager.GetString("NotEnough?", resourceCulture);
        }
    }
    
    public static string Notifications {
        get {
            return ResourceManager.GetString("Notifications", resourceCulture);
        }
    }
    
    public static string Open {
        get {
            return ResourceManager.GetString("Open", resourceCulture);
        }
    }
    
    public static string OpenFolder {
        get {
            return ResourceManager.GetString("OpenFolder", resourceCulture);
        }
    }

    public static string PlayAsAudio {
        get {
            return ResourceManager.GetString("PlayAsAudio", resourceCulture);
        }
    }

    public static string PremiumSingle {
        get {
            return ResourceManager.GetString("PremiumSingle", resourceCulture);
        }
    }
    
    public static string PrivacyPolicy {
        get {
            return ResourceManager.GetString("PrivacyPolicy", resourceCulture);
        }
    }
    
    public static string Recovery {
        get {
            return ResourceManager.GetString("Recovery", resourceCulture);
        }
    }
    
    public static string Refresh {
        get {
            return ResourceManager.GetString("Refresh", resourceCulture);
        }
    }
    
    public static string Remove {
        get {
            return ResourceManager.GetString("Remove", resourceCulture);
        }
    }
    
    public static string RemoveFromRecent {
        get {
            return ResourceManager.GetString("RemoveFromRecent", resourceCulture);
        }
    }
    
    public static string Rename {
        get {
            return ResourceManager.GetString("Rename", resourceCulture);
        }
    }
    
    public static string SearchFiles {
        get {
            return ResourceManager.GetString("SearchFiles", resourceCulture);
        }
    }
    
    public static string SendCopy {
        get {
            return ResourceManager.GetString("SendCopy", resourceCulture);
        }
    }
    
    public static string Setting {
        get {
            return ResourceManager.GetString("Setting", resourceCulture);
        }
    }
    
    public static string Share {
        get {
            return ResourceManager.GetString("Share", resourceCulture);
        }
    }
    
    public static string ShareWithFriends {
        get {
            return ResourceManager.GetString("ShareWithFriends", resourceCulture);
        }
    }
    
    public static string ShareWithMoreFriends {
        get {
            return ResourceManager.GetString("ShareWithMoreFriends", resourceCulture);
        }
    }

    public static string LocalDataMigrating {
        get {
            return ResourceManager.GetString("LocalDataMigrating", resourceCulture);
        }
    }
    
    public static string SignOut {
        get {
            return ResourceManager.GetString("SignOut", resourceCulture);
        }
    }

    public static string SignOutConfirmTitle {
        get {
            return ResourceManager.GetString("SignOutConfirmTitle", resourceCulture);
        }
    }

    public static string SignOutMainNotes {
        get {
            return ResourceManager.GetString("SignOutMainNotes", resourceCulture);
        }
    }

    public static string SignOutSubAccountNotes {
        get {
            return ResourceManager.GetString("SignOutSubAccountNotes", resourceCulture);
        }
    }
    
    public static string Size {
        get {
            return ResourceManager.GetString("Size", resourceCulture);
        }
    }
    
    public static string StarredFoldersHereForQuickAccess {
        get {
            return ResourceManager.GetString("StarredFoldersHereForQuickAccess", resourceCulture);
        }
    }
    
    public static string TeamActivity {
        get {
            return ResourceManager.GetString("TeamActivity", resourceCulture);
        }
    }
    
    public static string Theater {
        get {
            return ResourceManager.GetString("Theater", resourceCulture);
        }
    }
    
    public static string TheaterBack {
        get {
            return ResourceManager.GetString("TheaterBack", resourceCulture);
        }
    }

    public static string TheaterContinuePlayComingSoon {
        get {
            return ResourceManager.GetString("TheaterContinuePlayComingSoon", resourceCulture);
        }
    }

    public static string TheaterDetailComingSoon {
        get {
            return ResourceManager.GetString("TheaterDetailComingSoon", resourceCulture);
        }
    }

    public static string TheaterDetailBindedFiles {
        get {
            return ResourceManager.GetString("TheaterDetailBindedFiles", resourceCulture);
        }
    }

    public static string TheaterDetailCastCrew {
        get {
            return ResourceManager.GetString("TheaterDetailCastCrew", resourceCulture);
        }
    }

    public static string TheaterDetailCasts {
        get {
            return ResourceManager.GetString("TheaterDetailCasts", resourceCulture);
        }
    }

    public static string TheaterDetailFullBio {
        get {
            return ResourceManager.GetString("TheaterDetailFullBio", resourceCulture);
        }
    }

    public static string TheaterDetailMovies {
        get {
            return ResourceManager.GetString("TheaterDetailMovies", resourceCulture);
        }
    }

    public static string TheaterDetailTvShows {
        get {
            return ResourceManager.GetString("TheaterDetailTvShows", resourceCulture);
        }
    }

    public static string TheaterDetailComments {
        get {
            return ResourceManager.GetString("TheaterDetailComments", resourceCulture);
        }
    }

    public static string TheaterDetailDirector {
        get {
            return ResourceManager.GetString("TheaterDetailDirector", resourceCulture);
        }
    }

    public static string TheaterDetailDownload {
        get {
            return ResourceManager.GetString("TheaterDetailDownload", resourceCulture);
        }
    }

    public static string TheaterDetailEpisodes {
        get {
            return ResourceManager.GetString("TheaterDetailEpisodes", resourceCulture);
        }
    }

    public static string TheaterDetailFavorite {
        get {
            return ResourceManager.GetString("TheaterDetailFavorite", resourceCulture);
        }
    }

    public static string TheaterDetailShareWithFriends {
        get {
            return ResourceManager.GetString("TheaterDetailShareWithFriends", resourceCulture);
        }
    }

    public static string TheaterDetailAddToMovies {
        get {
            return ResourceManager.GetString("TheaterDetailAddToMovies", resourceCulture);
        }
    }

    public static string TheaterDetailAddedToMovies {
        get {
            return ResourceManager.GetString("TheaterDetailAddedToMovies", resourceCulture);
        }
    }

    public static string TheaterDetailRemoveFromMovies {
        get {
            return ResourceManager.GetString("TheaterDetailRemoveFromMovies", resourceCulture);
        }
    }

    public static string TheaterDetailAddToTvShows {
        get {
            return ResourceManager.GetString("TheaterDetailAddToTvShows", resourceCulture);
        }
    }

    public static string TheaterDetailAddedToTvShows {
        get {
            return ResourceManager.GetString("TheaterDetailAddedToTvShows", resourceCulture);
        }
    }

    public static string TheaterDetailRemoveFromTvShows {
        get {
            return ResourceManager.GetString("TheaterDetailRemoveFromTvShows", resourceCulture);
        }
    }

    public static string TheaterDetailNoFilesToShare {
        get {
            return ResourceManager.GetString("TheaterDetailNoFilesToShare", resourceCulture);
        }
    }

    public static string TheaterDetailFeatureComingSoon {
        get {
            return ResourceManager.GetString("TheaterDetailFeatureComingSoon", resourceCulture);
        }
    }

    public static string TheaterDetailLoadMoreEpisodes {
        get {
            return ResourceManager.GetString("TheaterDetailLoadMoreEpisodes", resourceCulture);
        }
    }

    public static string TheaterDetailMovieList {
        get {
            return ResourceManager.GetString("TheaterDetailMovieList", resourceCulture);
        }
    }

    public static string TheaterDetailNoBindedFiles {
        get {
            return ResourceManager.GetString("TheaterDetailNoBindedFiles", resourceCulture);
        }
    }

    public static string TheaterDetailRelatedFilesInFeb {
        get {
            return ResourceManager.GetString("TheaterDetailRelatedFilesInFeb", resourceCulture);
        }
    }

    public static string TheaterDetailNoRelatedFiles {
        get {
            return ResourceManager.GetString("TheaterDetailNoRelatedFiles", resourceCulture);
        }
    }

    public static string TheaterDetailNoFiles {
        get {
            return ResourceManager.GetString("TheaterDetailNoFiles", resourceCulture);
        }
    }

    public static string TheaterDetailSearchOnFormat {
        get {
            return ResourceManager.GetString("TheaterDetailSearchOnFormat", resourceCulture);
        }
    }

    public static string TheaterDetailEpisodeComingSoon {
        get {
            return ResourceManager.GetString("TheaterDetailEpisodeComingSoon", resourceCulture);
        }
    }

    public static string TheaterDetailEpisodeWillReleaseFormat {
        get {
            return ResourceManager.GetString("TheaterDetailEpisodeWillReleaseFormat", resourceCulture);
        }
    }

    public static string TheaterDetailPlayEpisodeFormat {
        get {
            return ResourceManager.GetString("TheaterDetailPlayEpisodeFormat", resourceCulture);
        }
    }

    public static string TheaterDetailPlayEpisodeOnlyFormat {
        get {
            return ResourceManager.GetString("TheaterDetailPlayEpisodeOnlyFormat", resourceCulture);
        }
    }

    public static string TheaterDetailContinueEpisodeFormat {
        get {
            return ResourceManager.GetString("TheaterDetailContinueEpisodeFormat", resourceCulture);
        }
    }

    public static string TheaterDetailContinueEpisodeOnlyFormat {
        get {
            return ResourceManager.GetString("TheaterDetailContinueEpisodeOnlyFormat", resourceCulture);
        }
    }

    public static string TheaterDetailRelated {
        get {
            return ResourceManager.GetString("TheaterDetailRelated", resourceCulture);
        }
    }

    public static string TheaterDetailResume {
        get {
            return ResourceManager.GetString("TheaterDetailResume", resourceCulture);
        }
    }

    public static string TheaterDetailContinuePercent {
        get {
            return ResourceManager.GetString("TheaterDetailContinuePercent", resourceCulture);
        }
    }

    public static string TheaterDetailSeasons {
        get {
            return ResourceManager.GetString("TheaterDetailSeasons", resourceCulture);
        }
    }

    public static string TheaterDetailYears {
        get {
            return ResourceManager.GetString("TheaterDetailYears", resourceCulture);
        }
    }

    public static string TheaterDetailUnreleased {
        get {
            return ResourceManager.GetString("TheaterDetailUnreleased", resourceCulture);
        }
    }

    public static string TheaterDetailRelativeToday {
        get {
            return ResourceManager.GetString("TheaterDetailRelativeToday", resourceCulture);
        }
    }

    public static string TheaterDetailRelativeDay {
        get {
            return ResourceManager.GetString("TheaterDetailRelativeDay", resourceCulture);
        }
    }

    public static string TheaterDetailRelativeDays {
        get {
            return ResourceManager.GetString("TheaterDetailRelativeDays", resourceCulture);
        }
    }

    public static string TheaterDetailRelativeMonth {
        get {
            return ResourceManager.GetString("TheaterDetailRelativeMonth", resourceCulture);
        }
    }

    public static string TheaterDetailRelativeMonths {
        get {
            return ResourceManager.GetString("TheaterDetailRelativeMonths", resourceCulture);
        }
    }

    public static string TheaterDetailRelativeYear {
        get {
            return ResourceManager.GetString("TheaterDetailRelativeYear", resourceCulture);
        }
    }

    public static string TheaterDetailRelativeYears {
        get {
            return ResourceManager.GetString("TheaterDetailRelativeYears", resourceCulture);
        }
    }

    public static string TheaterDetailTrailers {
        get {
            return ResourceManager.GetString("TheaterDetailTrailers", resourceCulture);
        }
    }

    public static string TheaterLoadFailed {
        get {
            return ResourceManager.GetString("TheaterLoadFailed", resourceCulture);
        }
    }

    public static string TheaterLoading {
        get {
            return ResourceManager.GetString("TheaterLoading", resourceCulture);
        }
    }

    public static string TheaterMoreComingSoon {
        get {
            return ResourceManager.GetString("TheaterMoreComingSoon", resourceCulture);
        }
    }

    public static string TheaterClear {
        get {
            return ResourceManager.GetString("TheaterClear", resourceCulture);
        }
    }

    public static string TheaterClearContinuePlayTitle {
        get {
            return ResourceManager.GetString("TheaterClearContinuePlayTitle", resourceCulture);
        }
    }

    public static string TheaterClearContinuePlayMessage {
        get {
            return ResourceManager.GetString("TheaterClearContinuePlayMessage", resourceCulture);
        }
    }

    public static string TheaterClearWatchAgainTitle {
        get {
            return ResourceManager.GetString("TheaterClearWatchAgainTitle", resourceCulture);
        }
    }

    public static string TheaterClearWatchAgainMessage {
        get {
            return ResourceManager.GetString("TheaterClearWatchAgainMessage", resourceCulture);
        }
    }

    public static string TheaterNoContent {
        get {
            return ResourceManager.GetString("TheaterNoContent", resourceCulture);
        }
    }

    public static string TheaterNoPlayableFiles {
        get {
            return ResourceManager.GetString("TheaterNoPlayableFiles", resourceCulture);
        }
    }

    public static string TheaterPlay {
        get {
            return ResourceManager.GetString("TheaterPlay", resourceCulture);
        }
    }

    public static string TheaterPlayableFiles {
        get {
            return ResourceManager.GetString("TheaterPlayableFiles", resourceCulture);
        }
    }

    public static string TheaterSubtitle {
        get {
            return ResourceManager.GetString("TheaterSubtitle", resourceCulture);
        }
    }

    public static string TheaterTabHome {
        get {
            return ResourceManager.GetString("TheaterTabHome", resourceCulture);
        }
    }

    public static string TheaterTabMovies {
        get {
            return ResourceManager.GetString("TheaterTabMovies", resourceCulture);
        }
    }

    public static string TheaterTabTVShows {
        get {
            return ResourceManager.GetString("TheaterTabTVShows", resourceCulture);
        }
    }

    public static string TheaterTabMovieLists {
        get {
            return ResourceManager.GetString("TheaterTabMovieLists", resourceCulture);
        }
    }

    public static string TheaterTabFolders {
        get {
            return ResourceManager.GetString("TheaterTabFolders", resourceCulture);
        }
    }

    public static string TheaterMovieListsComingSoon {
        get {
            return ResourceManager.GetString("TheaterMovieListsComingSoon", resourceCulture);
        }
    }

    public static string TheaterMovieListRecommend {
        get {
            return ResourceManager.GetString("TheaterMovieListRecommend", resourceCulture);
        }
    }

    public static string TheaterMovieListRecommendSubtitle {
        get {
            return ResourceManager.GetString("TheaterMovieListRecommendSubtitle", resourceCulture);
        }
    }

    public static string TheaterMovieListMy {
        get {
            return ResourceManager.GetString("TheaterMovieListMy", resourceCulture);
        }
    }

    public static string TheaterMovieListCollection {
        get {
            return ResourceManager.GetString("TheaterMovieListCollection", resourceCulture);
        }
    }

    public static string TheaterMovieListNoContent {
        get {
            return ResourceManager.GetString("TheaterMovieListNoContent", resourceCulture);
        }
    }

    public static string TheaterMovieListSortDefault {
        get {
            return ResourceManager.GetString("TheaterMovieListSortDefault", resourceCulture);
        }
    }

    public static string TheaterMovieListSortNameAsc {
        get {
            return ResourceManager.GetString("TheaterMovieListSortNameAsc", resourceCulture);
        }
    }

    public static string TheaterMovieListSortNameDesc {
        get {
            return ResourceManager.GetString("TheaterMovieListSortNameDesc", resourceCulture);
        }
    }

    public static string TheaterMovieListSortReleasedDesc {
        get {
            return ResourceManager.GetString("TheaterMovieListSortReleasedDesc", resourceCulture);
        }
    }

    public static string TheaterMovieListSortReleasedAsc {
        get {
            return ResourceManager.GetString("TheaterMovieListSortReleasedAsc", resourceCulture);
        }
    }

    public static string TheaterMovieListEdit {
        get {
            return ResourceManager.GetString("TheaterMovieListEdit", resourceCulture);
        }
    }

    public static string TheaterMovieListDelete {
        get {
            return ResourceManager.GetString("TheaterMovieListDelete", resourceCulture);
        }
    }

    public static string TheaterMovieListDeleteTitle {
        get {
            return ResourceManager.GetString("TheaterMovieListDeleteTitle", resourceCulture);
        }
    }

    public static string TheaterMovieListDeleteMessage {
        get {
            return ResourceManager.GetString("TheaterMovieListDeleteMessage", resourceCulture);
        }
    }

    public static string TheaterMovieListNoMedias {
        get {
            return ResourceManager.GetString("TheaterMovieListNoMedias", resourceCulture);
        }
    }

    public static string TheaterMovieListName {
        get {
            return ResourceManager.GetString("TheaterMovieListName", resourceCulture);
        }
    }

    public static string TheaterMovieListDescription {
        get {
            return ResourceManager.GetString("TheaterMovieListDescription", resourceCulture);
        }
    }

    public static string TheaterMovieListMedias {
        get {
            return ResourceManager.GetString("TheaterMovieListMedias", resourceCulture);
        }
    }

    public static string TheaterMovieListEditorTitle {
        get {
            return ResourceManager.GetString("TheaterMovieListEditorTitle", resourceCulture);
        }
    }

    public static string TheaterMovieListEditorTitleLabel {
        get {
            return ResourceManager.GetString("TheaterMovieListEditorTitleLabel", resourceCulture);
        }
    }

    public static string TheaterMovieListCover {
        get {
            return ResourceManager.GetString("TheaterMovieListCover", resourceCulture);
        }
    }

    public static string TheaterMovieListCoverTitle {
        get {
            return ResourceManager.GetString("TheaterMovieListCoverTitle", resourceCulture);
        }
    }

    public static string TheaterMovieListCoverLocal {
        get {
            return ResourceManager.GetString("TheaterMovieListCoverLocal", resourceCulture);
        }
    }

    public static string TheaterMovieListCoverMyFeb {
        get {
            return ResourceManager.GetString("TheaterMovieListCoverMyFeb", resourceCulture);
        }
    }

    public static string TheaterMovieListCoverPhotos {
        get {
            return ResourceManager.GetString("TheaterMovieListCoverPhotos", resourceCulture);
        }
    }

    public static string TheaterMovieListCoverFromList {
        get {
            return ResourceManager.GetString("TheaterMovieListCoverFromList", resourceCulture);
        }
    }

    public static string TheaterMovieListTitleRequired {
        get {
            return ResourceManager.GetString("TheaterMovieListTitleRequired", resourceCulture);
        }
    }

    public static string TheaterMovieListMediaRequired {
        get {
            return ResourceManager.GetString("TheaterMovieListMediaRequired", resourceCulture);
        }
    }

    public static string TheaterMovieListCreateSuccess {
        get {
            return ResourceManager.GetString("TheaterMovieListCreateSuccess", resourceCulture);
        }
    }

    public static string TheaterMovieListSaveSuccess {
        get {
            return ResourceManager.GetString("TheaterMovieListSaveSuccess", resourceCulture);
        }
    }

    public static string TheaterMovieListSelectItems {
        get {
            return ResourceManager.GetString("TheaterMovieListSelectItems", resourceCulture);
        }
    }

    public static string TheaterMovieListSelectedCount {
        get {
            return ResourceManager.GetString("TheaterMovieListSelectedCount", resourceCulture);
        }
    }

    public static string Done {
        get {
            return ResourceManager.GetString("Done", resourceCulture);
        }
    }

    public static string TheaterDetailNewMovieList {
        get {
            return ResourceManager.GetString("TheaterDetailNewMovieList", resourceCulture);
        }
    }

    public static string TheaterDetailNewMovieListTitle {
        get {
            return ResourceManager.GetString("TheaterDetailNewMovieListTitle", resourceCulture);
        }
    }

    public static string TheaterDetailNewMovieListMessage {
        get {
            return ResourceManager.GetString("TheaterDetailNewMovieListMessage", resourceCulture);
        }
    }

    public static string TheaterDetailNewMovieListNamePlaceholder {
        get {
            return ResourceManager.GetString("TheaterDetailNewMovieListNamePlaceholder", resourceCulture);
        }
    }

    public static string TheaterDetailAddToMovieListSuccess {
        get {
            return ResourceManager.GetString("TheaterDetailAddToMovieListSuccess", resourceCulture);
        }
    }

    public static string TheaterDetailMovieListCreatedMovie {
        get {
            return ResourceManager.GetString("TheaterDetailMovieListCreatedMovie", resourceCulture);
        }
    }

    public static string TheaterDetailMovieListCreatedTv {
        get {
            return ResourceManager.GetString("TheaterDetailMovieListCreatedTv", resourceCulture);
        }
    }

    public static string Cancel {
        get {
            return ResourceManager.GetString("Cancel", resourceCulture);
        }
    }

    public static string OK {
        get {
            return ResourceManager.GetString("OK", resourceCulture);
        }
    }

    public static string Save {
        get {
            return ResourceManager.GetString("Save", resourceCulture);
        }
    }

    public static string TheaterFoldersComingSoon {
        get {
            return ResourceManager.GetString("TheaterFoldersComingSoon", resourceCulture);
        }
    }

    public static string TheaterNoFolders {
        get {
            return ResourceManager.GetString("TheaterNoFolders", resourceCulture);
        }
    }

    public static string TheaterIgnoreInTheater {
        get {
            return ResourceManager.GetString("TheaterIgnoreInTheater", resourceCulture);
        }
    }

    public static string TheaterIgnoredFoldersTitle {
        get {
            return ResourceManager.GetString("TheaterIgnoredFoldersTitle", resourceCulture);
        }
    }

    public static string TheaterIgnoredTopHint {
        get {
            return ResourceManager.GetString("TheaterIgnoredTopHint", resourceCulture);
        }
    }

    public static string TheaterNoIgnoredFiles {
        get {
            return ResourceManager.GetString("TheaterNoIgnoredFiles", resourceCulture);
        }
    }

    public static string TheaterFavorites {
        get {
            return ResourceManager.GetString("TheaterFavorites", resourceCulture);
        }
    }

    public static string TheaterMyFavorites {
        get {
            return ResourceManager.GetString("TheaterMyFavorites", resourceCulture);
        }
    }

    public static string TheaterFavoritesListDescription {
        get {
            return ResourceManager.GetString("TheaterFavoritesListDescription", resourceCulture);
        }
    }

    public static string TheaterFavoritesCover {
        get {
            return ResourceManager.GetString("TheaterFavoritesCover", resourceCulture);
        }
    }

    public static string TheaterFromMyFavorites {
        get {
            return ResourceManager.GetString("TheaterFromMyFavorites", resourceCulture);
        }
    }

    public static string TheaterNoFavorites {
        get {
            return ResourceManager.GetString("TheaterNoFavorites", resourceCulture);
        }
    }

    public static string TheaterFavoriteMoveHint {
        get {
            return ResourceManager.GetString("TheaterFavoriteMoveHint", resourceCulture);
        }
    }

    public static string TheaterSelectAll {
        get {
            return ResourceManager.GetString("TheaterSelectAll", resourceCulture);
        }
    }

    public static string TheaterDeselectAll {
        get {
            return ResourceManager.GetString("TheaterDeselectAll", resourceCulture);
        }
    }

    public static string TheaterDeleteWithCount {
        get {
            return ResourceManager.GetString("TheaterDeleteWithCount", resourceCulture);
        }
    }

    public static string TheaterOffline {
        get {
            return ResourceManager.GetString("TheaterOffline", resourceCulture);
        }
    }

    public static string TheaterDownloadViewDownloadedFiles {
        get {
            return ResourceManager.GetString("TheaterDownloadViewDownloadedFiles", resourceCulture);
        }
    }

    public static string TheaterDownloadMoreFiles {
        get {
            return ResourceManager.GetString("TheaterDownloadMoreFiles", resourceCulture);
        }
    }

    public static string TheaterDownloadGotoList {
        get {
            return ResourceManager.GetString("TheaterDownloadGotoList", resourceCulture);
        }
    }

    public static string TheaterDownloadPause {
        get {
            return ResourceManager.GetString("TheaterDownloadPause", resourceCulture);
        }
    }

    public static string TheaterDownloadResume {
        get {
            return ResourceManager.GetString("TheaterDownloadResume", resourceCulture);
        }
    }

    public static string TheaterDownloadCancel {
        get {
            return ResourceManager.GetString("TheaterDownloadCancel", resourceCulture);
        }
    }

    public static string TheaterDownloadClose {
        get {
            return ResourceManager.GetString("TheaterDownloadClose", resourceCulture);
        }
    }

    public static string TheaterDownloadMoreButton {
        get {
            return ResourceManager.GetString("TheaterDownloadMoreButton", resourceCulture);
        }
    }

    public static string TheaterOfflineFileCountSingle {
        get {
            return ResourceManager.GetString("TheaterOfflineFileCountSingle", resourceCulture);
        }
    }

    public static string TheaterOfflineFileCountPlural {
        get {
            return ResourceManager.GetString("TheaterOfflineFileCountPlural", resourceCulture);
        }
    }

    public static string TheaterUnignoreInTheater {
        get {
            return ResourceManager.GetString("TheaterUnignoreInTheater", resourceCulture);
        }
    }
    
    public static string TermsOfService {
        get {
            return ResourceManager.GetString("TermsOfService", resourceCulture);
        }
    }
    
    public static string Time {
        get {
            return ResourceManager.GetString("Time", resourceCulture);
        }
    }
    
    public static string Type {
        get {
            return ResourceManager.GetString("Type", resourceCulture);
        }
    }
    
    public static string TypeAComment {
        get {
            return ResourceManager.GetString("TypeAComment", resourceCulture);
        }
    }
    
    public static string Unstarred {
        get {
            return ResourceManager.GetString("Unstarred", resourceCulture);
        }
    }
    
    public static string Upgrade {
        get {
            return ResourceManager.GetString("Upgrade", resourceCulture);
        }
    }
    
    public static string Upload {
        get {
            return ResourceManager.GetString("Upload", resourceCulture);
        }
    }
    
    public static string UploadFiles {
        get {
            return ResourceManager.GetString("UploadFiles", resourceCulture);
        }
    }
    
    public static string UploadFolder {
        get {
            return ResourceManager.GetString("UploadFolder", resourceCulture);
        }
    }
    
    public static string WatchOver {
        get {
            return ResourceManager.GetString("WatchOver", resourceCulture);
        }
    }

    public static string TheaterFilterAll {
        get {
            return ResourceManager.GetString("TheaterFilterAll", resourceCulture);
        }
    }

    public static string TheaterFilterMore {
        get {
            return ResourceManager.GetString("TheaterFilterMore", resourceCulture);
        }
    }

    public static string TheaterFilterReset {
        get {
            return ResourceManager.GetString("TheaterFilterReset", resourceCulture);
        }
    }

    public static string TheaterFilterSortBy {
        get {
            return ResourceManager.GetString("TheaterFilterSortBy", resourceCulture);
        }
    }

    public static string TheaterFilterMovieRatings {
        get {
            return ResourceManager.GetString("TheaterFilterMovieRatings", resourceCulture);
        }
    }

    public static string TheaterFilterTvRatings {
        get {
            return ResourceManager.GetString("TheaterFilterTvRatings", resourceCulture);
        }
    }

    public static string TheaterFilterResolution {
        get {
            return ResourceManager.GetString("TheaterFilterResolution", resourceCulture);
        }
    }

    public static string TheaterFilterYear {
        get {
            return ResourceManager.GetString("TheaterFilterYear", resourceCulture);
        }
    }

    public static string TheaterFilterGenre {
        get {
            return ResourceManager.GetString("TheaterFilterGenre", resourceCulture);
        }
    }

    public static string TheaterFilterCountry {
        get {
            return ResourceManager.GetString("TheaterFilterCountry", resourceCulture);
        }
    }

    public static string TheaterFilterCountries {
        get {
            return ResourceManager.GetString("TheaterFilterCountries", resourceCulture);
        }
    }

    public static string TheaterFilterSortNameAsc {
        get {
            return ResourceManager.GetString("TheaterFilterSortNameAsc", resourceCulture);
        }
    }

    public static string TheaterFilterSortNameDesc {
        get {
            return ResourceManager.GetString("TheaterFilterSortNameDesc", resourceCulture);
        }
    }

    public static string TheaterFilterSortAdded {
        get {
            return ResourceManager.GetString("TheaterFilterSortAdded", resourceCulture);
        }
    }

    public static string TheaterFilterNotRated {
        get {
            return ResourceManager.GetString("TheaterFilterNotRated", resourceCulture);
        }
    }

    public static string TheaterFilterBefore1970 {
        get {
            return ResourceManager.GetString("TheaterFilterBefore1970", resourceCulture);
        }
    }

    public static string SyncDisk {
        get {
            return ResourceManager.GetString("SyncDisk", resourceCulture);
        }
    }

    public static string SyncFolders {
        get {
            return ResourceManager.GetString("SyncFolders", resourceCulture);
        }
    }

    public static string SyncFoldersCountFormat {
        get {
            return ResourceManager.GetString("SyncFoldersCountFormat", resourceCulture);
        }
    }

    public static string SyncFoldersManage {
        get {
            return ResourceManager.GetString("SyncFoldersManage", resourceCulture);
        }
    }

    public static string SyncFoldersAdd {
        get {
            return ResourceManager.GetString("SyncFoldersAdd", resourceCulture);
        }
    }

    public static string SyncFoldersAddTooltip {
        get {
            return ResourceManager.GetString("SyncFoldersAddTooltip", resourceCulture);
        }
    }

    public static string SyncFoldersNoSelection {
        get {
            return ResourceManager.GetString("SyncFoldersNoSelection", resourceCulture);
        }
    }

    public static string SyncFoldersEmptyDescription {
        get {
            return ResourceManager.GetString("SyncFoldersEmptyDescription", resourceCulture);
        }
    }

    public static string SyncFoldersLocalLocation {
        get {
            return ResourceManager.GetString("SyncFoldersLocalLocation", resourceCulture);
        }
    }

    public static string SyncFoldersModify {
        get {
            return ResourceManager.GetString("SyncFoldersModify", resourceCulture);
        }
    }

    public static string SyncFoldersSaveLog {
        get {
            return ResourceManager.GetString("SyncFoldersSaveLog", resourceCulture);
        }
    }

    public static string SyncFoldersSaveLogHint {
        get {
            return ResourceManager.GetString("SyncFoldersSaveLogHint", resourceCulture);
        }
    }

    public static string SyncFoldersOnDemand {
        get {
            return ResourceManager.GetString("SyncFoldersOnDemand", resourceCulture);
        }
    }

    public static string SyncFoldersSelectionHint {
        get {
            return ResourceManager.GetString("SyncFoldersSelectionHint", resourceCulture);
        }
    }

    public static string SyncFoldersSettingsDescription {
        get {
            return ResourceManager.GetString("SyncFoldersSettingsDescription", resourceCulture);
        }
    }

    public static string SyncFoldersChoose {
        get {
            return ResourceManager.GetString("SyncFoldersChoose", resourceCulture);
        }
    }

    public static string SyncFoldersAlreadySyncing {
        get {
            return ResourceManager.GetString("SyncFoldersAlreadySyncing", resourceCulture);
        }
    }

    public static string SyncFoldersSelectPrompt {
        get {
            return ResourceManager.GetString("SyncFoldersSelectPrompt", resourceCulture);
        }
    }

    public static string SyncFoldersAddCountFormat {
        get {
            return ResourceManager.GetString("SyncFoldersAddCountFormat", resourceCulture);
        }
    }

    public static string SyncFoldersMaxFormat {
        get {
            return ResourceManager.GetString("SyncFoldersMaxFormat", resourceCulture);
        }
    }

    public static string SyncFoldersAlreadySelected {
        get {
            return ResourceManager.GetString("SyncFoldersAlreadySelected", resourceCulture);
        }
    }

    public static string SyncFoldersAlreadySelectedSubfolders {
        get {
            return ResourceManager.GetString("SyncFoldersAlreadySelectedSubfolders", resourceCulture);
        }
    }

    public static string SyncFoldersRemoveParentFirst {
        get {
            return ResourceManager.GetString("SyncFoldersRemoveParentFirst", resourceCulture);
        }
    }

    public static string SyncFoldersSelectEmptyLocal {
        get {
            return ResourceManager.GetString("SyncFoldersSelectEmptyLocal", resourceCulture);
        }
    }

    public static string SyncFoldersForceRemoveThisFolder {
        get {
            return ResourceManager.GetString("SyncFoldersForceRemoveThisFolder", resourceCulture);
        }
    }

    public static string SyncFoldersForceRemoveConfirmFormat {
        get {
            return ResourceManager.GetString("SyncFoldersForceRemoveConfirmFormat", resourceCulture);
        }
    }

    public static string SyncFoldersRemoveBlockedPending {
        get {
            return ResourceManager.GetString("SyncFoldersRemoveBlockedPending", resourceCulture);
        }
    }

    public static string SyncFoldersRemoveEngineUnavailable {
        get {
            return ResourceManager.GetString("SyncFoldersRemoveEngineUnavailable", resourceCulture);
        }
    }

    public static string SyncFoldersRemoveFailed {
        get {
            return ResourceManager.GetString("SyncFoldersRemoveFailed", resourceCulture);
        }
    }

    public static string SyncFoldersRemoveFailedFormat {
        get {
            return ResourceManager.GetString("SyncFoldersRemoveFailedFormat", resourceCulture);
        }
    }

    public static string SyncConflicts {
        get {
            return ResourceManager.GetString("SyncConflicts", resourceCulture);
        }
    }

    public static string SyncConflictsCountFormat {
        get {
            return ResourceManager.GetString("SyncConflictsCountFormat", resourceCulture);
        }
    }

    public static string SyncConflictsView {
        get {
            return ResourceManager.GetString("SyncConflictsView", resourceCulture);
        }
    }

    public static string SyncConflictsOpenLocation {
        get {
            return ResourceManager.GetString("SyncConflictsOpenLocation", resourceCulture);
        }
    }

    public static string SyncConflictsKeepLocal {
        get {
            return ResourceManager.GetString("SyncConflictsKeepLocal", resourceCulture);
        }
    }

    public static string SyncConflictsEmpty {
        get {
            return ResourceManager.GetString("SyncConflictsEmpty", resourceCulture);
        }
    }

    public static string SyncConflictsReasonCloudDeletedLocalPresent {
        get {
            return ResourceManager.GetString("SyncConflictsReasonCloudDeletedLocalPresent", resourceCulture);
        }
    }

    public static string SyncConflictsReasonCloudDeletedLocalFilePresent {
        get {
            return ResourceManager.GetString("SyncConflictsReasonCloudDeletedLocalFilePresent", resourceCulture);
        }
    }

    public static string SyncConflictsKeepLocalFolderHint {
        get {
            return ResourceManager.GetString("SyncConflictsKeepLocalFolderHint", resourceCulture);
        }
    }

    public static string SyncConflictsKeepLocalConfirmFormat {
        get {
            return ResourceManager.GetString("SyncConflictsKeepLocalConfirmFormat", resourceCulture);
        }
    }

    public static string SyncConflictsEngineUnavailable {
        get {
            return ResourceManager.GetString("SyncConflictsEngineUnavailable", resourceCulture);
        }
    }

    public static string SyncConflictsInvalidSnapshot {
        get {
            return ResourceManager.GetString("SyncConflictsInvalidSnapshot", resourceCulture);
        }
    }

    public static string SyncConflictsUnsafeDestination {
        get {
            return ResourceManager.GetString("SyncConflictsUnsafeDestination", resourceCulture);
        }
    }

    public static string SyncConflictsDestinationExists {
        get {
            return ResourceManager.GetString("SyncConflictsDestinationExists", resourceCulture);
        }
    }

    public static string SyncConflictsMoveFailed {
        get {
            return ResourceManager.GetString("SyncConflictsMoveFailed", resourceCulture);
        }
    }

    public static string SyncConflictsMoveFailedFormat {
        get {
            return ResourceManager.GetString("SyncConflictsMoveFailedFormat", resourceCulture);
        }
    }

    public static string SyncConflictsPathAbsent {
        get {
            return ResourceManager.GetString("SyncConflictsPathAbsent", resourceCulture);
        }
    }

    public static string SyncConflictsKeepLocalSuccess {
        get {
            return ResourceManager.GetString("SyncConflictsKeepLocalSuccess", resourceCulture);
        }
    }

    public static string SyncConflictsUnknownReason {
        get {
            return ResourceManager.GetString("SyncConflictsUnknownReason", resourceCulture);
        }
    }

    public static string TranslateFailed {
        get {
            return ResourceManager.GetString("TranslateFailed", resourceCulture);
        }
    }

    public static string SubtitlePreviewFailed {
        get {
            return ResourceManager.GetString("SubtitlePreviewFailed", resourceCulture);
        }
    }

    public static string SubtitleContentBlank {
        get {
            return ResourceManager.GetString("SubtitleContentBlank", resourceCulture);
        }
    }

    public static string SubtitleTranslate {
        get {
            return ResourceManager.GetString("SubtitleTranslate", resourceCulture);
        }
    }

    public static string SubtitleLanguage {
        get {
            return ResourceManager.GetString("SubtitleLanguage", resourceCulture);
        }
    }

    public static string SubtitleUsersSelected {
        get {
            return ResourceManager.GetString("SubtitleUsersSelected", resourceCulture);
        }
    }

    public static string SubtitleSelect {
        get {
            return ResourceManager.GetString("SubtitleSelect", resourceCulture);
        }
    }

    public static string MySubtitles {
        get {
            return ResourceManager.GetString("MySubtitles", resourceCulture);
        }
    }

    public static string PlayerEpisodes {
        get {
            return ResourceManager.GetString("PlayerEpisodes", resourceCulture);
        }
    }

    public static string PlayerSeasonTitleFormat {
        get {
            return ResourceManager.GetString("PlayerSeasonTitleFormat", resourceCulture);
        }
    }

    public static string PlayerSeasonTitleSingleFormat {
        get {
            return ResourceManager.GetString("PlayerSeasonTitleSingleFormat", resourceCulture);
        }
    }

    public static string PlayerYearTitleFormat {
        get {
            return ResourceManager.GetString("PlayerYearTitleFormat", resourceCulture);
        }
    }

    public static string PlayerFilterSeasonSection {
        get {
            return ResourceManager.GetString("PlayerFilterSeasonSection", resourceCulture);
        }
    }

    public static string PlayerFilterYearSection {
        get {
            return ResourceManager.GetString("PlayerFilterYearSection", resourceCulture);
        }
    }

    public static string PlayerBack {
        get {
            return ResourceManager.GetString("PlayerBack", resourceCulture);
        }
    }

    public static string PlayerSelectFile {
        get {
            return ResourceManager.GetString("PlayerSelectFile", resourceCulture);
        }
    }

    public static string HighQualityUnavailableTitle {
        get {
            return ResourceManager.GetString("HighQualityUnavailableTitle", resourceCulture);
        }
    }

    public static string HighQualityUnavailableMessage {
        get {
            return ResourceManager.GetString("HighQualityUnavailableMessage", resourceCulture);
        }
    }

    public static string HighQualityQuotaDetail {
        get {
            return ResourceManager.GetString("HighQualityQuotaDetail", resourceCulture);
        }
    }
    
    public static string SyncLog {
        get {
            var localized = ResourceManager.GetString("SyncLog", resourceCulture);

            return string.IsNullOrWhiteSpace(localized) ? "SyncLog" : localized;
        }
    }
}
