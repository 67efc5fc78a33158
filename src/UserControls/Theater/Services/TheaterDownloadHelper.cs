/*
 * Drives the download UI for a theater title. It picks between an action menu, a no-files search
 * prompt and the movie or TV file-download dialogs, and it drives Prism region navigation and
 * main-window messages. Each navigation method publishes HideMetadataPanel first, navigates the
 * file-info content region, then publishes the navigation journal from the navigation callback.
 * Private helpers wrap dialog close callbacks in a TaskCompletionSource, so awaiting code resumes
 * when a loading or quality dialog closes. StartDownloadAsync runs a fixed order: resolve the
 * parent list, prepare the file and its metadata, build a transfer plan under a loading dialog,
 * optionally ask for a quality, then execute.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Downloader;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Common;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.Services;

internal static class TheaterDownloadHelper
{
    /// <summary>
    /// With isAutoShow the menu is skipped entirely. A movie with no bound files goes to the search
    /// prompt instead. A TV title with no files still gets the menu, because the TV download dialog
    /// takes only the media.
    /// </summary>
    public static void HandleDownloadButton(TheaterMediaModel media, IEnumerable<FileInfoModel> boundFiles, IDialogService dialog,
        IRegionManager regionManager, IEventAggregator eventAggregator, bool isAutoShow = false)
    {
        // Null entries are dropped and a null sequence becomes an empty list, so the Count checks
        // below and the Files dialog parameter never see null.
        var files = boundFiles?.Where(file => file != null).ToList() ?? new List<FileInfoModel>();
        if (isAutoShow)
        {
            ShowDownloadMore(media, files, dialog, regionManager, eventAggregator);
            return;
        }
        if (files.Count == 0 && media.IsMovie)
        {
            ShowNoFilesSearch(media, dialog, regionManager, eventAggregator);
            return;
        }
        var downloaded = TheaterOfflineService.SelectDownloadedVideos(media);
        var actions = new List<string>();
        // The downloaded-files entry appears only when at least one downloaded video exists, so
        // the menu has three or four entries with Cancel always last.
        if (downloaded.Count > 0)
        {
            actions.Add(Lang.TheaterDownloadViewDownloadedFiles);
        }
        actions.Add(Lang.TheaterDownloadMoreFiles);
        actions.Add(Lang.TheaterDownloadGotoList);
        actions.Add(Lang.Cancel);
        // The dialog returns the chosen label under "Action". It is matched by ordinal comparison
        // against the same Lang strings that built the list. Cancel or any non-Yes result falls
        // through and does nothing.
        dialog.ShowDialog(PrismManager.TheaterDownloadActionView, new DialogParameters { { "Actions", actions } }, result =>
        {
            if (result.Result != ButtonResult.Yes)
            {
                return;
            }
            var action = result.Parameters.GetValue<string>("Action");
            if (string.Equals(action, Lang.TheaterDownloadViewDownloadedFiles, System.StringComparison.Ordinal))
            {
                NavigateToDownloadedFiles(media, regionManager, eventAggregator);
            }
            else if (string.Equals(action, Lang.TheaterDownloadMoreFiles, System.StringComparison.Ordinal))
            {
                ShowDownloadMore(media, files, dialog, regionManager, eventAggregator);
            }
            else if (string.Equals(action, Lang.TheaterDownloadGotoList, System.StringComparison.Ordinal))
            {
                dialog.ShowDialog(PrismManager.TransferView, _ => { });
            }
        });
    }

    /// <summary>
    /// A title with downloads opens its downloaded-files list. Otherwise the detail page opens with
    /// ShouldAutoShowDownload passed as true.
    /// </summary>
    public static void HandleOfflineMediaTap(TheaterMediaModel media, IDialogService dialog,
        IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        var downloaded = TheaterOfflineService.SelectDownloadedVideos(media);
        if (downloaded.Count > 0)
        {
            NavigateToDownloadedFiles(media, regionManager, eventAggregator);
            return;
        }
        NavigateToDetail(media, regionManager, eventAggregator, true);
    }

    public static void NavigateToDownloadedFiles(TheaterMediaModel media, IRegionManager regionManager,
        IEventAggregator eventAggregator)
    {
        // The metadata panel is hidden before navigation starts. The journal is published only
        // inside the callback, because the navigation context is available there.
        eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,
            new Dictionary<string, object> { { "HideMetadataPanel", null } }));
        var type = PrismManager.TheaterDownloadedFilesView;
        regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, type, args =>
        {
            eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,
                new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
        }, new NavigationParameters { { "Media", media } });
    }

    public static void NavigateToDetail(TheaterMediaModel media, IRegionManager regionManager,
        IEventAggregator eventAggregator, bool shouldAutoShowDownload = false)
    {
        // Movies and TV titles use different detail views, and both receive the same Media and
        // ShouldAutoShowDownload parameters.
        var type = media.IsMovie ? PrismManager.TheaterMovieDetailView : PrismManager.TheaterTvDetailView;
        eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,
            new Dictionary<string, object> { { "HideMetadataPanel", null } }));
        regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, type, args =>
        {
            eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,
                new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
        }, new NavigationParameters { { "Media", media }, { "ShouldAutoShowDownload", shouldAutoShowDownload } });
    }

    /// <summary>
    /// This method re-filters its input because it can be called directly as well as from
    /// HandleDownloadButton. A movie with no files falls back to the search prompt, and a movie
    /// with files gets the file dialog with that list. A TV title gets the TV dialog with only
    /// Media, and its files are ignored.
    /// </summary>
    public static void ShowDownloadMore(TheaterMediaModel media, IEnumerable<FileInfoModel> boundFiles,
        IDialogService dialog, IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        var files = boundFiles?.Where(file => file != null).ToList() ?? new List<FileInfoModel>();
        if (media.IsMovie)
        {
            if (files.Count == 0)
            {
                ShowNoFilesSearch(media, dialog, regionManager, eventAggregator);
                return;
            }
            dialog.ShowDialog(PrismManager.TheaterFileDownloadView, new DialogParameters
            {
                { "Media", media }, { "Files", files }
            }, _ => { });
            return;
        }
        dialog.ShowDialog(PrismManager.TheaterTvFileDownloadView, new DialogParameters { { "Media", media } }, _ => { });
    }

    public static async Task<List<FileInfoModel>> FetchMovieBoundFilesAsync(TheaterMediaModel media)
    {
        // With no IMDb id there is nothing to look up, so an empty list is returned without a
        // request.
        if (string.IsNullOrWhiteSpace(media.imdb_id))
        {
            return new List<FileInfoModel>();
        }
        // This is the two-letter code of the current UI culture, for example "en" for English
        // (United States).
        var language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        var responseString = await FbInterface.Imdb_imdb_info_v2Async(media.imdb_id, language).ConfigureAwait(false);
        // A failed parse or a null detail yields an empty list rather than null, so callers can
        // test Count directly.
        if (TheaterMediaDetailParser.TryParseResponse(responseString, out _, out var detail) && detail != null)
        {
            return detail.Files.Where(file => file != null).ToList();
        }
        return new List<FileInfoModel>();
    }

    /// <summary>
    /// A non-empty cache is returned as a new list copy with no loading dialog. A null or empty
    /// cache triggers a fetch shown under the loading dialog.
    /// </summary>
    public static async Task<List<FileInfoModel>> EnsureMovieBoundFilesAsync(TheaterMediaModel media, IDialogService dialog,
        IReadOnlyList<FileInfoModel> cachedFiles = null)
    {
        if (cachedFiles != null && cachedFiles.Count > 0)
        {
            return cachedFiles.ToList();
        }
        List<FileInfoModel> files = null;
        await ShowLoadingAsync(dialog, async () =>
        {
            files = await FetchMovieBoundFilesAsync(media).ConfigureAwait(false);
        }).ConfigureAwait(true);
        // The loading task completes when the dialog closes, which may happen before files is
        // assigned, so null is turned into an empty list.
        return files ?? new List<FileInfoModel>();
    }

    /// <summary>
    /// Each failure shows TooltipView with the returned error, or a fallback with code -1, and
    /// stops before any transfer starts.
    /// </summary>
    public static async Task StartDownloadAsync(TheaterMediaModel media, FileInfoModel file, IDialogService dialog, Episode_listItem episode = null, int season = -1)
    {
        var listResult = await FileParentListHelper.GetParentListAsync(file);
        if (!listResult.Success)
        {
            dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", listResult.Error ?? new CodeMsgModel { code = -1, msg = "Failed to resolve file location" } } }, null);
            return;
        }
        // Metadata from the media, episode and season is written onto the prepared file before the
        // plan is built, so the plan and the executed download carry it.
        var downloadFile = FileParentListHelper.PrepareDownloadFile(file, listResult);
        var metadata = TheaterOfflineService.BuildMetadataFromMedia(media, downloadFile, episode, season);
        TheaterOfflineService.ApplyMetadataToFile(downloadFile, metadata);
        TheaterDownloadPrepareResult plan = null;
        CodeMsgModel prepareError = null;
        await ShowLoadingAsync(dialog, async () =>
        {
            var result = await App.GlobalVariable.TransferFile.PrepareTheaterDownloadAsync(downloadFile);
            plan = result.Item1;
            prepareError = result.Item2;
        });
        // A null plan means failure. prepareError may also be null, which is why a fallback
        // message exists.
        if (plan == null)
        {
            dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", prepareError ?? new CodeMsgModel { code = -1, msg = "Failed to prepare download" } } }, null);
            return;
        }
        QualityItemModel selectedQuality = null;
        // A quality is asked for only when the plan requires one. Cancelling resets the plan's
        // context file to None and skips execution, so selectedQuality stays null only when no
        // choice was needed.
        if (plan.RequireQualitySelection)
        {
            selectedQuality = await ShowQualitySelectionAsync(dialog, plan.Choices);
            if (selectedQuality == null)
            {
                plan.ContextFile.StatusDownload = DownloadStatus.None;
                return;
            }
        }
        App.GlobalVariable.TransferFile.ExecuteTheaterDownload(plan, selectedQuality, downloadFile, metadata, null);
    }

    /// <summary>
    /// Nothing happens when there is no active download, or when it completed and its file is on
    /// disk. Created or Running offers Pause and any other status offers Resume; for example,
    /// Paused shows Resume.
    /// </summary>
    public static void ShowDownloadProgressActions(TheaterDownloadFileItemModel item, IDialogService dialog)
    {
        var download = item.ActiveDownload;
        if (download == null || TheaterFileDownloadState.IsDownloaded(download))
        {
            return;
        }
        var isRunning = download.Status is DownloadStatus.Created or DownloadStatus.Running;
        var actions = new List<string>
        {
            isRunning ? Lang.TheaterDownloadPause : Lang.TheaterDownloadResume,
            Lang.TheaterDownloadCancel,
            Lang.TheaterDownloadGotoList,
            Lang.TheaterDownloadClose
        };
        dialog.ShowDialog(PrismManager.TheaterDownloadActionView, new DialogParameters { { "Actions", actions } }, result =>
        {
            if (result.Result != ButtonResult.Yes)
            {
                return;
            }
            var action = result.Parameters.GetValue<string>("Action");
            if (string.Equals(action, Lang.TheaterDownloadPause, System.StringComparison.Ordinal))
            {
                download.StatusSwitchCommand.Execute("Paused");
            }
            else if (string.Equals(action, Lang.TheaterDownloadResume, System.StringComparison.Ordinal))
            {
                download.StatusSwitchCommand.Execute(DownloadStatus.Running);
            }
            else if (string.Equals(action, Lang.TheaterDownloadCancel, System.StringComparison.Ordinal))
            {
                download.StatusSwitchCommand.Execute(DownloadStatus.Stopped);
            }
            else if (string.Equals(action, Lang.TheaterDownloadGotoList, System.StringComparison.Ordinal))
            {
                dialog.ShowDialog(PrismManager.TransferView, _ => { });
            }
            // Runs after every Yes result, including go-to-list, so the item reflects the state
            // after the command. A non-Yes result returns earlier without a refresh.
            item.RefreshDownloadState();
        });
    }

    /// <summary>
    /// The English search title is captured once and used for both the prompt and the search
    /// started on Yes.
    /// </summary>
    public static void ShowNoFilesSearch(TheaterMediaModel media, IDialogService dialog, IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        var searchTitle = media.EnglishSearchTitle;
        dialog.ShowDialog(PrismManager.TheaterNoFilesSearchView, new DialogParameters { { "SearchTitle", searchTitle } }, result =>
        {
            if (result.Result == ButtonResult.Yes)
            {
                SearchOnFeb(searchTitle, regionManager, eventAggregator);
            }
        });
    }

    /// <summary>
    /// A null or blank title does nothing. Otherwise the header is told to pop its search and the
    /// search view opens with a directory-flagged search FileInfoModel under "value". For example,
    /// "  Heat " becomes the file_name search"Heat".
    /// </summary>
    public static void SearchOnFeb(string title, IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return;
        }
        var keyword = title.Trim();
        var type = PrismManager.FileInfoSearchView;
        eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "HideMetadataPanel", null } }));
        eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView, new Dictionary<string, object> { { "PopSearch", null } }));
        regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, type, args =>
        {
            eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,
                new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
        }, new NavigationParameters { { "value", new FileInfoModel { is_dir = 1, IsSearch = 1, file_name = $"search\"{keyword}\"" } } });
    }

    /// <summary>
    /// work() is invoked while the parameters are built, so the work starts before the dialog is
    /// shown, and its task is passed to the dialog as "task". The returned task completes when the
    /// dialog closes, not when the work finishes, and it never faults.
    /// </summary>
    private static Task ShowLoadingAsync(IDialogService dialog, System.Func<Task> work)
    {
        var tcs = new TaskCompletionSource<bool>();
        dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", work() } }, _ => tcs.TrySetResult(true));
        return tcs.Task;
    }

    /// <summary>
    /// Resolves to the chosen quality only on Yes with a non-null value, and otherwise to null.
    /// StartDownloadAsync treats null as cancellation.
    /// </summary>
    private static Task<QualityItemModel> ShowQualitySelectionAsync(IDialogService dialog, List<QualityItemModel> choices)
    {
        var tcs = new TaskCompletionSource<QualityItemModel>();
        dialog.ShowDialog(PrismManager.TransferDownloadQualityView, new DialogParameters { { "value", choices } }, args =>
        {
            if (args.Result == ButtonResult.Yes)
            {
                var quality = args.Parameters.GetValue<QualityItemModel>("value");
                if (quality != null) { tcs.TrySetResult(quality); return; }
            }
            tcs.TrySetResult(null);
        });
        return tcs.Task;
    }
}
