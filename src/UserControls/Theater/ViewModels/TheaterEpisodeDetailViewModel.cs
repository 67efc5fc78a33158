/*
 * Backs the dialog for a single TV episode. OnDialogOpened reads the episode and media title from
 * the dialog parameters, copies the episode's bound files into Files, and then raises one blanket
 * change notification. Every display property is computed on each read from _episode and Files, so
 * that notification is the only thing that refreshes the view. Commands either close the dialog
 * with OK and a "PlayFile" parameter, close with No and start an in-app search, open a nested
 * properties dialog, or launch the default browser. When no files exist, the air date decides
 * between a "coming soon" section and a plain empty message.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

/// <summary>
/// 电视剧单集详情弹窗ViewModel
/// 展示选中剧集的信息，提供播放/查看相关视频/跳转IMDB入口
/// </summary>
internal sealed class TheaterEpisodeDetailViewModel : BindableBase, IDialogAware
{
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    private TheaterEpisodeDisplayModel? _episode;
    private string _mediaTitle = string.Empty;

    /// <summary>
    /// 绑定到弹窗的相关视频列表
    /// </summary>
    public ObservableCollection<TheaterBoundFileDisplayModel> Files { get; } = new();

    public TheaterEpisodeDetailViewModel(IDialogService dialog, IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        CloseCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
        // CanExecute depends on EpisodeImdbUrl, which changes only when the dialog opens, so
        // OnDialogOpened must re-raise CanExecuteChanged or the button keeps its first state.
        OpenImdbCommand = new DelegateCommand(OpenImdb, () => !string.IsNullOrWhiteSpace(EpisodeImdbUrl));
        // Parameters that are not a FileInfoModel, including null, are silently ignored, so
        // binding a different item type makes the command do nothing.
        PlayFileCommand = new DelegateCommand<object>(file =>
        {
            if (file is FileInfoModel fileInfo)
            {
                CloseAndPlay(fileInfo);
            }
        });
        OpenBoundFileDetailCommand = new DelegateCommand<object>(file =>
        {
            if (file is FileInfoModel fileInfo)
            {
                OpenBoundFileDetail(fileInfo);
            }
        });
        // SearchFilesCommand and SearchOnFebCommand share one handler, so both close the dialog
        // and run the same FEB search.
        SearchFilesCommand = new DelegateCommand(SearchOnFeb);
        SearchOnFebCommand = new DelegateCommand(SearchOnFeb);
        SearchOnGoogleCommand = new DelegateCommand(SearchOnGoogle);
        SearchOnBingCommand = new DelegateCommand(SearchOnBing);
    }

    // 用于关闭弹窗的命令
    public DelegateCommand CloseCommand { get; }

    // 打开IMDB页面命令
    public DelegateCommand OpenImdbCommand { get; }

    // 播放文件命令
    public DelegateCommand<object> PlayFileCommand { get; }

    public DelegateCommand<object> OpenBoundFileDetailCommand { get; }

    /// <summary>未找到相关视频时用于搜索的命令</summary>
    public DelegateCommand SearchFilesCommand { get; }
    public DelegateCommand SearchOnFebCommand { get; }
    public DelegateCommand SearchOnGoogleCommand { get; }
    public DelegateCommand SearchOnBingCommand { get; }

    /// <summary>剧集标题</summary>
    public string Title => _episode?.Title ?? string.Empty;

    /// <summary>剧情简介</summary>
    public string Description => _episode?.Description ?? string.Empty;

    /// <summary>首映日期</summary>
    public string AirDateText
    {
        get
        {
            // Falls back to an empty string for a missing episode, so WillReleaseText then formats
            // with an empty date.
            return _episode?.AirDateText ?? string.Empty;
        }
    }

    /// <summary>评分文本</summary>
    public string RatingText => _episode?.RatingText ?? "-.-";

    /// <summary>剧照URL</summary>
    public string PosterUrl => _episode?.PosterUrl ?? string.Empty;

    /// <summary>IMDB页面链接</summary>
    public string EpisodeImdbUrl => _episode?.EpisodeImdbUrl ?? string.Empty;

    /// <summary>观看进度</summary>
    public double Progress => _episode?.Progress ?? 0d;

    /// <summary>是否显示进度条</summary>
    public bool ShowProgress => _episode?.ShowProgress ?? false;

    /// <summary>是否显示完成图标</summary>
    public bool ShowCompletedIcon => _episode?.ShowCompletedIcon ?? false;

    /// <summary>是否有相关视频文件</summary>
    public bool HasFiles => Files.Count > 0;
    /// <summary>是否展示未找到视频的空状态文本</summary>
    public bool ShowEmptyFiles => !HasFiles;
    /// <summary>是否为尚未播出的即将更新剧集</summary>
    public bool ShowComingSoonSection => ShowEmptyFiles && CheckIsNotReleasedEpisode();
    /// <summary>是否显示普通未找到视频提示</summary>
    public bool ShowNoFilesMessage => ShowEmptyFiles && !ShowComingSoonSection;

    /// <summary>相关视频文件列表标题</summary>
    public string RelatedFilesHeader => Lang.TheaterDetailRelatedFilesInFeb;

    /// <summary>普通空状态文本</summary>
    public string NoFilesMessage => Lang.TheaterDetailNoRelatedFiles;

    /// <summary>即将更新标题</summary>
    public string ComingSoonText => Lang.TheaterDetailEpisodeComingSoon;
    /// <summary>上映时间提示</summary>
    public string WillReleaseText => string.Format(CultureInfo.CurrentUICulture,
        Lang.TheaterDetailEpisodeWillReleaseFormat, AirDateText);
    /// <summary>FEB 搜索按钮文本</summary>
    public string FebSearchText => string.Format(CultureInfo.CurrentUICulture,
        Lang.TheaterDetailSearchOnFormat, SearchTitle, "FEB");
    /// <summary>Google 搜索按钮文本</summary>
    public string GoogleSearchText => string.Format(CultureInfo.CurrentUICulture,
        Lang.TheaterDetailSearchOnFormat, SearchTitle, "Google");
    /// <summary>Bing 搜索按钮文本</summary>
    public string BingSearchText => string.Format(CultureInfo.CurrentUICulture,
        Lang.TheaterDetailSearchOnFormat, SearchTitle, "Bing");

    /// <summary>用于搜索的标题：原剧名 + SxxExx（如 "绝命毒师 S01E01"）</summary>
    private string SearchTitle => BuildSearchTitle(_mediaTitle, _episode?.Season ?? 1, _episode?.Episode ?? 0);

    /// <summary>弹窗关闭请求事件</summary>
    public event Action<IDialogResult>? RequestClose;

    /// <summary>
    /// 允许关闭弹窗
    /// </summary>
    /// <returns>总是返回true</returns>
    public bool CanCloseDialog()
    {
        // Closing is never vetoed, so the close, play and FEB search paths all take effect
        // immediately.
        return true;
    }

    /// <summary>
    /// 弹窗关闭时的处理
    /// </summary>
    public void OnDialogClosed()
    {
    }

    /// <summary>
    /// 弹窗打开时的初始化
    /// </summary>
    /// <param name="parameters">弹窗参数，接收 Episode 和 MediaTitle</param>
    public void OnDialogOpened(IDialogParameters parameters)
    {
        // If no episode is passed, _episode is null, Files stays empty and every derived property
        // returns its fallback ("-.-" rating, zero progress, empty strings).
        _episode = parameters.GetValue<TheaterEpisodeDisplayModel>("Episode");
        _mediaTitle = parameters.GetValue<string>("MediaTitle") ?? string.Empty;
        // Clearing before the refill keeps a reopened instance from piling up files from an
        // earlier episode.
        Files.Clear();
        if (_episode != null)
        {
            foreach (TheaterBoundFileDisplayModel file in _episode.GetBoundFiles())
            {
                Files.Add(file);
            }
        }
        // An empty property name tells WPF bindings that every property changed, which is required
        // because all of them are computed rather than stored.
        NotifyAllPropertiesChanged();
        OpenImdbCommand.RaiseCanExecuteChanged();
    }

    /// <summary>关闭弹窗并播放指定文件</summary>
    private void CloseAndPlay(FileInfoModel fileInfo)
    {
        TheaterPlayProgressModel? progress = _episode?.Source.movie_progress;
        // Saved progress is pushed onto the file only when a positive runtime exists, so a zero or
        // missing runtime never feeds a bad ratio into playback.
        if (progress != null && progress.runtime > 0)
        {
            TheaterPlaybackHelper.ApplyTheaterProgressForFile(fileInfo, progress, null);
        }
        // The caller reads "PlayFile" from the OK result to start playback, so this key must match
        // what the dialog's opener expects.
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
        {
            { "PlayFile", fileInfo }
        }));
    }

    /// <summary>打开绑定文件详情弹窗</summary>
    private void OpenBoundFileDetail(FileInfoModel fileInfo)
    {

        DialogParameters param = new()
        {
            { "value", fileInfo },
        };
        // The nested properties dialog is opened with no callback, so its result is discarded and
        // this dialog stays open behind it.
        _dialog.ShowDialog(PrismManager.PropertiesView, param, null);
    }

    /// <summary>在IMDB打开当前单集页面</summary>
    private void OpenImdb()
    {
        // This repeats the CanExecute check so that direct calls with an empty URL do nothing
        // instead of starting a process.
        if (string.IsNullOrWhiteSpace(EpisodeImdbUrl))
        {
            return;
        }
        // UseShellExecute is needed so the OS hands the URL to the default browser instead of
        // treating it as an executable path.
        _ = Process.Start(new ProcessStartInfo(EpisodeImdbUrl)
        {
            UseShellExecute = true
        });
    }

    /// <summary>关闭弹窗并触发 FEB 搜索</summary>
    private void SearchOnFeb()
    {
        // The dialog closes first, and SearchTitle is still read afterwards from the unchanged
        // fields to drive the FEB search.
        RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        TheaterDownloadHelper.SearchOnFeb(SearchTitle, _regionManager, _eventAggregator);
    }

    /// <summary>使用外部浏览器搜索 Google</summary>
    private void SearchOnGoogle()
    {
        // EscapeDataString percent-encodes spaces and non-ASCII characters in the title, so a
        // query such as "Show S01E02" stays one parameter.
        OpenWebSearch($"https://www.google.com/search?q={Uri.EscapeDataString(SearchTitle)}");
    }

    /// <summary>使用外部浏览器搜索 Bing</summary>
    private void SearchOnBing()
    {
        OpenWebSearch($"https://www.bing.com/search?q={Uri.EscapeDataString(SearchTitle)}");
    }

    /// <summary>在系统默认浏览器打开搜索 URL</summary>
    private void OpenWebSearch(string url)
    {
        _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>构建搜索标题：原剧名 + SxxExx（用于搜索相关视频）</summary>
    private static string BuildSearchTitle(string mediaTitle, int season, int episode)
    {
        string title = string.IsNullOrWhiteSpace(mediaTitle) ? string.Empty : mediaTitle.Trim();
        // Example: " Breaking Bad " with season 1 and episode 3 gives "Breaking Bad S01E03". A
        // blank title leaves a leading space, and a null episode reaches here as season 1, episode
        // 0, giving "S01E00".
        return $"{title} S{season:D2}E{episode:D2}";
    }

    private bool CheckIsNotReleasedEpisode()
    {
        // A present file always wins over the coming-soon section, even when the air date lies in
        // the future.
        if (HasFiles || _episode == null)
        {
            return false;
        }
        string? airDate = _episode.AirDateText;
        if (string.IsNullOrWhiteSpace(airDate))
        {
            return false;
        }
        // The text is parsed with the current UI culture. Any parse failure returns false, so an
        // unreadable date shows the ordinary "no files" message.
        if (DateTime.TryParse(airDate, CultureInfo.CurrentUICulture, DateTimeStyles.None, out DateTime parsedDate))
        {
            // Only calendar dates are compared: an episode airing today counts as released, and
            // one airing tomorrow shows the coming-soon section.
            return parsedDate.Date > DateTime.Now.Date;
        }
        return false;
    }

    private void NotifyAllPropertiesChanged()
    {
        // An empty name refreshes all bindings at once, so new computed properties need no extra
        // notification code.
        RaisePropertyChanged(string.Empty);
    }
}
