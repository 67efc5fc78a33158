/*
 * Handles Prism region navigation between the theater screens. Each method requests a named view
 * in the shared FileInfoContentViewRegionName region and passes its models through
 * NavigationParameters under fixed string keys, which the target view must read by the same names.
 * Every navigation callback publishes the region's journal to the main window view model through
 * MessageSentEvent, so the main window's back button reflects the current history. Opening the
 * list editor first clears the shared editor session, and opening a media detail may first replace
 * the model with a new one built from its parent_imdb_id.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.ViewModels;
using Prism.Events;
using Prism.Regions;
using System.Collections.Generic;

namespace ObroLio.Resources.UserControls.Theater.Services
{
    /// <summary>
    /// 送播推荐、片源列表和媒体详情之间的导航集中管理，避免 ViewModel 直接依赖页面构造细节。
    /// </summary>
    internal static class TheaterMovieListNavigationHelper
    {
        /// <summary>
        /// 将导航栈同步给主窗口返回按钮。
        /// </summary>
        public static void PublishJournal(IEventAggregator eventAggregator, IRegionNavigationJournal journal)
        {
            // The message is addressed by the PrismManager.FebMainWindowViewModel key and carries
            // the journal under "Journal". The receiver must match both.
            eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "Journal", journal } }));
        }

        /// <summary>
        /// 导航到推荐页。
        /// </summary>
        public static void NavigateToRecommend(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            // The journal is read from the navigation context inside the callback, so it reflects
            // the region's history after this request is processed.
            regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMovieListRecommendView,
                (args) => PublishJournal(eventAggregator, args.Context.NavigationService.Journal));
        }

        /// <summary>
        /// 打开某个推荐分区的完整媒体列表。
        /// </summary>
        public static void NavigateToMediaListSection(IRegionManager regionManager, IEventAggregator eventAggregator, TheaterSectionModel section, bool useHomePlaylist)
        {
            // TheaterMediaListView is also opened by NavigateToGenreMediaList, but that method
            // passes GenreName; this one passes Section and UseHomePlaylist.
            regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMediaListView,
                (args) => PublishJournal(eventAggregator, args.Context.NavigationService.Journal),
                new NavigationParameters
                {
                    { "Section", section },
                    { "UseHomePlaylist", useHomePlaylist }
                });
        }

        /// <summary>
        /// 按类型打开媒体列表，类型名为空时不导航。
        /// </summary>
        public static void NavigateToGenreMediaList(IRegionManager regionManager, IEventAggregator eventAggregator, string genreName)
        {
            // For a null, empty or whitespace genre, the method returns without navigating and
            // without publishing a journal.
            if (System.String.IsNullOrWhiteSpace(genreName))
            {
                return;
            }

            regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMediaListView,
                (args) => PublishJournal(eventAggregator, args.Context.NavigationService.Journal),
                new NavigationParameters
                {
                    { "GenreName", genreName }
                });
        }

        /// <summary>
        /// 打开某个推荐分区中播单的完整列表。
        /// </summary>
        public static void NavigateToCompilationList(IRegionManager regionManager, IEventAggregator eventAggregator, TheaterSectionModel section)
        {
            // Only the section is passed; the compilation list view is given nothing else.
            regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMovieListCompilationListView,
                (args) => PublishJournal(eventAggregator, args.Context.NavigationService.Journal),
                new NavigationParameters
                {
                    { "Section", section }
                });
        }

        /// <summary>
        /// 打开一个播单，并在同一块内容区域展示该播单里的媒体列表。
        /// </summary>
        public static void NavigateToCompilationDetail(IRegionManager regionManager, IEventAggregator eventAggregator, TheaterSectionType sectionType, TheaterCompilationModel compilation)
        {
            // Both the section type and the chosen compilation are passed, under the keys
            // "SectionType" and "Compilation".
            regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMovieListCompilationDetailView,
                (args) => PublishJournal(eventAggregator, args.Context.NavigationService.Journal),
                new NavigationParameters
                {
                    { "SectionType", sectionType },
                    { "Compilation", compilation }
                });
        }

        /// <summary>
        /// 打开影单详情。
        /// </summary>
        public static void NavigateToMovieListDetail(IRegionManager regionManager, IEventAggregator eventAggregator, TheaterMovieListModel list)
        {
            // The model is passed under "MovieList", the same key NavigateToMovieListEditor uses
            // for edit mode.
            regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMovieListDetailView,
                (args) => PublishJournal(eventAggregator, args.Context.NavigationService.Journal),
                new NavigationParameters
                {
                    { "MovieList", list }
                });
        }

        /// <summary>
        /// 打开影单编辑页。传入现有影单时进入编辑模式，不传时进入创建模式。
        /// </summary>
        public static void NavigateToMovieListEditor(IRegionManager regionManager, IEventAggregator eventAggregator, TheaterMovieListModel? movieList = null)
        {
            // The session is cleared before every navigation, including edits of an existing list,
            // so any unsaved draft and the ActiveEditor reference from an earlier session are
            // dropped. Clearing after the request could wipe a draft the editor had already filled
            // during navigation.
            TheaterMovieListEditorSession.Clear();
            NavigationParameters parameters = new NavigationParameters();
            // Exactly one of the two parameters is sent: "MovieList" for editing an existing list,
            // or "CreateNew" = true when no list is given.
            if (movieList != null)
            {
                parameters.Add("MovieList", movieList);
            }
            else
            {
                parameters.Add("CreateNew", true);
            }

            regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMovieListEditorView,
                (args) => PublishJournal(eventAggregator, args.Context.NavigationService.Journal),
                parameters);
        }

        /// <summary>
        /// 打开影单封面选择页。
        /// </summary>
        public static void NavigateToMovieListCover(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            // No navigation parameters are passed to the cover page.
            regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMovieListCoverView,
                (args) => PublishJournal(eventAggregator, args.Context.NavigationService.Journal));
        }

        /// <summary>
        /// 打开编辑页添加媒体入口。
        /// </summary>
        public static void NavigateToMovieListMediaPicker(IRegionManager regionManager, IEventAggregator eventAggregator, bool isMovies)
        {
            // Purpose is always AddMedias here, and IsMovies is passed through unchanged.
            regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                PrismManager.TheaterMovieListMediaPickerView,
                (args) => PublishJournal(eventAggregator, args.Context.NavigationService.Journal),
                new NavigationParameters
                {
                    { "IsMovies", isMovies },
                    { "Purpose", TheaterMovieListMediaPickerPurpose.AddMedias }
                });
        }

        /// <summary>
        /// 打开普通媒体详情页。剧集会使用 parent_imdb_id 回到对应 TV 详情。
        /// </summary>
        public static void NavigateToMediaDetail(IRegionManager regionManager, IEventAggregator eventAggregator, TheaterDisplayItemModel item)
        {
            // Items that are not of Media kind, or that have no Media, are ignored without
            // navigating or publishing anything.
            if (item.Kind != TheaterDisplayItemKind.Media || item.Media is null)
            {
                return;
            }

            TheaterMediaModel media = item.Media;
            // For a model with type 3 and a non-blank parent_imdb_id, a new model is built with
            // imdb_id set to parent_imdb_id, type 2, and the listed display fields copied. Fields
            // not listed keep their defaults, and item.Media itself is not changed. For example,
            // an item of type 3 whose parent id is "p1" opens detail with imdb_id "p1".
            if (media.type == 3 && !System.String.IsNullOrWhiteSpace(media.parent_imdb_id))
            {
                media = new TheaterMediaModel
                {
                    imdb_id = media.parent_imdb_id,
                    type = 2,
                    title = media.title,
                    poster = media.poster,
                    poster_small = media.poster_small,
                    poster_big = media.poster_big,
                    banner = media.banner,
                    year = media.year,
                    rating = media.rating,
                    desc = media.desc,
                    runtime = media.runtime,
                    cats = media.cats,
                    movie_progress = media.movie_progress
                };
            }

            // The view is chosen from IsMovie on the model that will be sent, which is the
            // rewritten one when the replacement above ran.
            string viewName = media.IsMovie
                ? PrismManager.TheaterMovieDetailView
                : PrismManager.TheaterTvDetailView;
            // The main window is sent a "HideMetadataPanel" entry with a null value before the
            // detail navigation is requested.
            eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>{ { "HideMetadataPanel", null } }));
            // The "Media" parameter carries the same model that IsMovie was checked on.
            regionManager.RequestNavigate(
                PrismManager.FileInfoContentViewRegionName,
                viewName,
                (args) => PublishJournal(eventAggregator, args.Context.NavigationService.Journal),
                new NavigationParameters
                {
                    { "Media", media }
                });
        }
    }//class TheaterMovieListNavigationHelper
}//namespace ObroLio.Resources.UserControls.Theater.Services
