/*
 * Code-behind for the player overlay. It turns keyed messages from a Prism event aggregator into
 * changes on its toggle buttons and popups. A message addressed to the player view is handled by
 * the first branch whose key it carries. That branch checks or unchecks a toggle, or builds a list
 * view (quality, audio, subtitles, episodes, subtitle content, subtitle tool widgets) and sends
 * the payload on to the matching view model by another keyed message. Idle ticks decide whether
 * the control bar and cursor may hide, using the open state of the four player popups and of the
 * subtitle tool panel. While the episode popup is open, a hook on the host window closes it on
 * outside clicks and swallows the matching mouse-up. The subscription is made in the constructor,
 * renewed on each Loaded and dropped on Unloaded together with the episode view.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Prism.Events;
using Prism.Services.Dialogs;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.VlcPlayer.ViewModels;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views;

public partial class PlayerView
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IDialogService _dialog;
    /// <summary>
    /// Shared subtitle list view model, set by EnsureSubtitleListView. Until it is set, the
    /// subtitle popup's Opened handler asks for a rebind by message instead of calling it directly.
    /// </summary>
    private VideoSubtitleLstViewModel? _subtitleListViewModel;
    /// <summary>
    /// Host window that currently carries the episode outside-click handlers, or null when none are
    /// attached. AttachEpisodeOutsideClickHook replaces it only when the window changes, so the
    /// same window never gets the handlers twice.
    /// </summary>
    private Window? _episodeOutsideClickWindow;
    /// <summary>
    /// Armed when an outside click closed the episode popup or its filter. The next left-button
    /// release on the host window is then marked handled and the flag is cleared, so that release
    /// does not carry on to handlers further along the route.
    /// </summary>
    private bool _suppressPlayerClickPause;

    public PlayerView(IEventAggregator eventAggregator, IDialogService dialog)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;
        _dialog = dialog;

        // PublisherThread runs the handler on whichever thread published, which is why most
        // branches below marshal onto the dispatcher. The filter admits only messages keyed to
        // this view.
        _eventAggregator.GetEvent<MessageSentEvent>()
            .Subscribe(OnMessageReceived, ThreadOption.PublisherThread,
                false, msg => msg.Key.Equals(PrismManager.PlayerView));

        // Checking the quality toggle asks the player view model to refresh its quality list. The
        // null value only marks the command key.
        BtnQuality.Checked += (_, _) =>
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.PlayerViewModel,
                new Dictionary<string, object> { { "RefreshQualityList", null! } }));
        };

        // Unchecks the toggle on any close, including a light-dismiss click, so the button state
        // follows the popup.
        PopSubtitle.Closed += (_, _) => BtnCC.IsChecked = false;
        // With a known shared subtitle view model, the list is rebound directly. Otherwise a
        // message asks whichever subtitle list view model is listening to rebind.
        PopSubtitle.Opened += (_, _) =>
        {
            if (_subtitleListViewModel != null)
            {
                _subtitleListViewModel.ForceRebindSubtitleList("popup-opened");
            }
            else
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.VideoSubtitleLstViewModel,
                    new Dictionary<string, object>
                    {
                        { "ForceRebindUi", true }
                    }));
            }
        };

        PopAudio.Closed += (_, _) => BtnAudio.IsChecked = false;

        // The preview press fires before the toggle flips, so the episode content and popup height
        // are ready before the popup shows. Checked repeats the preparation for checks that do not
        // come from a mouse press, then refreshes the list.
        BtnEpisodes.PreviewMouseLeftButtonDown += (_, _) => PrepareEpisodePopupShell();
        BtnEpisodes.Checked += (_, _) =>
        {
            PrepareEpisodePopupShell();
            if (DataContext is PlayerViewModel playerViewModel)
            {
                playerViewModel.RefreshEpisodeList();
            }
        };
        // All four popups share one Opened/Closed pair that pins the controls visible while any of
        // them is open.
        HookPlayerPopupKeepAlive(PopVideoQuality);
        HookPlayerPopupKeepAlive(PopSubtitle);
        HookPlayerPopupKeepAlive(PopAudio);
        HookPlayerPopupKeepAlive(PopEpisodes);

        // Each load subscribes again after an unload. The outside-click hook needs the host
        // window, which only exists once the control is loaded.
        Loaded += (_, _) =>
        {
            var messageEvent = _eventAggregator.GetEvent<MessageSentEvent>();
            // On the first load the constructor's subscription is still live, so Contains prevents
            // a duplicate. After an Unloaded has removed it, this adds it back.
            if (!messageEvent.Contains(OnMessageReceived))
            {
                messageEvent.Subscribe(OnMessageReceived, ThreadOption.PublisherThread,
                    false, msg => msg.Key.Equals(PrismManager.PlayerView));
            }

            AttachEpisodeOutsideClickHook();
        };
        Unloaded += PlayerView_Unloaded;
    }

    /// <summary>
    /// Branches are tested in order and only the first matching key is acted on, so a payload with
    /// several of these keys is handled by the earliest one.
    /// </summary>
    private void OnMessageReceived(KeyDictionary message)
    {
        var dic = message.Value;

        if (dic is not null)
        {
            // Replies with the slider control itself rather than its value.
            if (dic.ContainsKey("SliderProgress"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.PlayerViewModel,
                    new Dictionary<string, object>
                    {
                        { "SliderProgress", SliderProgress }
                    }));
            }
            else if (dic.ContainsKey("PopVideoQuality"))
            {
                // bool.Parse reads the interpolated text, so a bool or a "True"/"False" string
                // works. Any other value, including null (which interpolates to an empty string),
                // throws FormatException. Send priority puts the queued update ahead of other
                // pending dispatcher work.
                bool isOpen = bool.Parse($"{dic["PopVideoQuality"]}");
                Application.Current.Dispatcher.BeginInvoke(() => BtnQuality.IsChecked = isOpen, DispatcherPriority.Send);
            }
            else if (dic.ContainsKey("PopAudio"))
            {
                bool isOpen = bool.Parse($"{dic["PopAudio"]}");
                Application.Current.Dispatcher.BeginInvoke(() => BtnAudio.IsChecked = isOpen, DispatcherPriority.Send);
            }
            else if (dic.ContainsKey("PopEpisodes"))
            {
                bool isOpen = bool.Parse($"{dic["PopEpisodes"]}");
                // Opening the episode popup by message also reattaches the outside-click hook,
                // which Unloaded may have removed or which may point at another window.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    BtnEpisodes.IsChecked = isOpen;
                    if (isOpen)
                    {
                        AttachEpisodeOutsideClickHook();
                    }
                }, DispatcherPriority.Send);
            }
            else if (dic.ContainsKey("PopSubtitle"))
            {
                bool isOpen = bool.Parse($"{dic["PopSubtitle"]}");
                // Unlike the other popup branches, this sets IsChecked on the publishing thread.
                // WPF controls throw when touched from another thread, so this message must be
                // published from the UI thread.
                BtnCC.IsChecked = isOpen;
            }
            else if (dic.ContainsKey("TimeSpan"))
            {
                // 仅用户确实在看自己时才启动/维持计时器，否则态的背景页（Loaded 但 !IsVisible）会被偶发事件重新唤醒 timer。
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!PlayerOverlayVisibilityRules.ShouldHandleIdleHide(IsLoaded, IsVisible)) return;
                    // A popup counts as open when either the popup itself or its toggle reports
                    // open (see HasBlockingPlayerPopup).
                    var popupOpen = HasBlockingPlayerPopup();
                    // 字幕工具面板（对齐/字体/翻译/搜索/样式…）挂在 CtrSubtitleWidgets 上且点击后仍停留；用户正在编辑时
                    // 禁止空闲自动隐藏，避免一边编辑一边被隐藏底栏。
                    var isToolPanelActive = CtrSubtitleWidgets.Content is not null
                                            && CtrSubtitleWidgets.Content is not SubtitleControlView;
                    // The one autoHide value drives both IsFocusMode on the view model and cursor
                    // hiding in the render windows, so the control bar and cursor decisions stay
                    // the same.
                    var autoHide = PlayerOverlayVisibilityRules.ShouldAutoHide(popupOpen, isToolPanelActive);
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.PlayerViewModel,
                        new Dictionary<string, object>
                        {
                            { "IsFocusMode", autoHide }
                        }));
                    PublishCursorAutoHide(autoHide);
                });
            }
            else if (dic.TryGetValue("CtrVideoQuality", out var qualityObj) && qualityObj is QualityLstModel qualityLst)
            {
                _ = Dispatcher.InvokeAsync(() =>
                {
                    EnsureVideoQualityView(qualityLst);
                });
            }
            else if (dic.TryGetValue("CtrVideoAudio", out var audioObj) && audioObj is List<AudioInfoModel> audioLst)
            {
                // The list is assigned to the view's own view model and also published to whatever
                // audio list view model is subscribed under that key.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    EnsureVideoAudioView(audioLst);
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.VideoAudioLstViewModel,
                        new Dictionary<string, object>
                        {
                            { "AudioLst", audioLst }
                        }));
                });
            }
            else if (dic.ContainsKey("CtrVideoSubtitle"))
            {
                // The indexer throws KeyNotFoundException when FileInfo or VideoInfo is missing.
                // Both are read on the publisher thread before the dispatch.
                var fileInfo = dic["FileInfo"];
                var videoInfo = dic["VideoInfo"];
                _ = Dispatcher.InvokeAsync(() =>
                {
                    // The view is created first, which also sets _subtitleListViewModel, and the
                    // file and video info are sent afterwards.
                    EnsureSubtitleListView();
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.VideoSubtitleLstViewModel,
                        new Dictionary<string, object>
                        {
                            { "FileInfo", fileInfo },
                            { "VideoInfo", videoInfo }
                        }));
                });
            }
            else if (dic.TryGetValue("CtrVideoEpisode", out var episodeMessage))
            {
                // The PlayerOwner entry is checked against this view's DataContext. A message the
                // rule rejects is dropped before any UI work.
                if (!PlayerEpisodeHighlightRules.IsMessageForPlayer(
                        dic.GetValueOrDefault("PlayerOwner"),
                        DataContext)) return;

                // Missing entries become null, and the as-casts below also pass null when a value
                // has the wrong type.
                var fileInfo = dic.GetValueOrDefault("FileInfo");
                var episode = dic.GetValueOrDefault("Episode");
                _ = Dispatcher.InvokeAsync(() =>
                {
                    EnsureVideoEpisodeView();
                    if (CtrVideoEpisode.Content is FrameworkElement host &&
                        host.DataContext is VideoEpisodeLstViewModel room)
                    {
                        // 切播放：头部「播放中：…」与右侧选中/滚动须指当前剧页；下拉未点集时 episode 可能为上次 record_num。
                        room.ApplyPlaybackContext(fileInfo as FileInfoModel, episode as Episode_listItem);
                    }
                });
            }
            else if (dic.TryGetValue("CtrSubtitleContent", out var contentCtl))
            {
                var fileInfo = dic["FileInfo"];
                var videoInfo = dic["VideoInfo"];
                _ = Dispatcher.InvokeAsync(() =>
                {
                    // The content view is built once and then kept. Later messages only republish
                    // FileInfo and VideoInfo to its view model.
                    if (CtrSubtitleContent.Content is null)
                    {
                        CtrSubtitleContent.Content = new SubtitleContentView(_eventAggregator)
                        {
                            DataContext = new SubtitleContentViewModel(_eventAggregator, _dialog)
                        };
                    }

                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "FileInfo", fileInfo },
                            { "VideoInfo", videoInfo }
                        }));
                });
            }
            else if (dic.TryGetValue("CtrSubtitleWidgets", out var widgetsCtl))
            {
                var subtitleProperty = dic.GetValueOrDefault("SubtitleProperty");
                var subtitleItem = dic.GetValueOrDefault("SubtitleItem");
                // Whether the key exists is recorded apart from its value, so an explicit null
                // IsTranslated is still forwarded, while an absent key is not.
                bool hasIsTranslated = dic.ContainsKey("IsTranslated");
                var isTranslated = hasIsTranslated ? dic.GetValueOrDefault("IsTranslated") : null;
                _ = Dispatcher.InvokeAsync(() =>
                {
                    // While the view is unloaded or hidden the message is ignored and the current
                    // widget stays.
                    if (!PlayerOverlayVisibilityRules.ShouldHandleIdleHide(IsLoaded, IsVisible)) return;

                    // Each message swaps in a newly built view and view model. An unrecognised
                    // name or a non-string value leaves subtitleWidget null, which clears the
                    // panel below.
                    UserControl? subtitleWidget = null;
                    string? widgetViewModelMessageName = null;
                    SubtitleVoteViewModel? subtitleVoteViewModel = null;
                    if (widgetsCtl is string subtitleView)
                    {
                        if (subtitleView == PrismManager.SubtitleControlView)
                        {
                            subtitleWidget = new SubtitleControlView
                            {
                                DataContext = new SubtitleControlViewModel(_eventAggregator, _dialog)
                            };
                            widgetViewModelMessageName = PrismManager.SubtitleControlViewModel;
                        }
                        else if (subtitleView == PrismManager.SubtitleDelayListView)
                        {
                            subtitleWidget = new SubtitleDelayListView
                            {
                                DataContext = new SubtitleDelayListViewModel(_eventAggregator, _dialog)
                            };
                            widgetViewModelMessageName = PrismManager.SubtitleDelayListViewModel;
                        }
                        else if (subtitleView == PrismManager.SubtitleDelayRecommendView)
                        {
                            subtitleWidget = new SubtitleDelayRecommendView
                            {
                                DataContext = new SubtitleDelayRecommendViewModel(_eventAggregator, _dialog)
                            };
                            widgetViewModelMessageName = PrismManager.SubtitleDelayRecommendViewModel;
                        }
                        else if (subtitleView == PrismManager.SubtitleFontFamilyView)
                        {
                            subtitleWidget = new SubtitleFontFamilyView
                            {
                                DataContext = new SubtitleFontFamilyViewModel(_eventAggregator, _dialog)
                            };
                            widgetViewModelMessageName = PrismManager.SubtitleFontFamilyViewModel;
                        }
                        else if (subtitleView == PrismManager.SubtitleFontSettingsView)
                        {
                            subtitleWidget = new SubtitleFontSettingsView
                            {
                                DataContext = new SubtitleFontSettingsViewModel(_eventAggregator, _dialog)
                            };
                            widgetViewModelMessageName = PrismManager.SubtitleFontSettingsViewModel;
                        }
                        else if (subtitleView == PrismManager.SubtitleFontSizeView)
                        {
                            subtitleWidget = new SubtitleFontSizeView
                            {
                                DataContext = new SubtitleFontSizeViewModel(_eventAggregator, _dialog)
                            };
                            widgetViewModelMessageName = PrismManager.SubtitleFontSizeViewModel;
                        }
                        else if (subtitleView == PrismManager.SubtitlePreviewView)
                        {
                            subtitleWidget = new SubtitlePreviewView
                            {
                                DataContext = new SubtitlePreviewViewModel(_eventAggregator, _dialog)
                            };
                            widgetViewModelMessageName = PrismManager.SubtitlePreviewViewModel;
                        }
                        else if (subtitleView == PrismManager.SubtitleTranscodeView)
                        {
                            subtitleWidget = new SubtitleTranscodeView
                            {
                                DataContext = new SubtitleTranscodeViewModel(_eventAggregator, _dialog)
                            };
                            widgetViewModelMessageName = PrismManager.SubtitleTranscodeViewModel;
                        }
                        else if (subtitleView == PrismManager.SubtitleTranslateView)
                        {
                            // The currently subscribed translate view model is told to unsubscribe
                            // before a new one is created for the widget.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                                new KeyDictionary(
                                    PrismManager.SubtitleTranslateViewModel,
                                    new Dictionary<string, object>
                                    {
                                        { "Unsubscribe", null! }
                                    }));

                            subtitleWidget = new SubtitleTranslateView
                            {
                                DataContext = new SubtitleTranslateViewModel(_eventAggregator, _dialog)
                            };
                            widgetViewModelMessageName = PrismManager.SubtitleTranslateViewModel;
                        }
                        else if (subtitleView == PrismManager.SubtitleVoteView)
                        {
                            // Kept in a local because its preview is started by a direct call
                            // rather than by message.
                            subtitleVoteViewModel = new SubtitleVoteViewModel(_eventAggregator, _dialog);
                            subtitleWidget = new SubtitleVoteView
                            {
                                DataContext = subtitleVoteViewModel
                            };
                            widgetViewModelMessageName = PrismManager.SubtitleVoteViewModel;
                        }
                    }

                    // The outgoing vote widget's preview is cancelled before its content is
                    // replaced.
                    if (CtrSubtitleWidgets.Content is FrameworkElement previousWidget &&
                        previousWidget.DataContext is SubtitleVoteViewModel previousVoteViewModel)
                    {
                        previousVoteViewModel.CancelPreview();
                    }

                    // This content also feeds the idle branch: any widget other than
                    // SubtitleControlView blocks auto hide, and null allows it.
                    CtrSubtitleWidgets.Content = subtitleWidget;

                    // Data goes out only when a widget was built and SubtitleProperty was
                    // supplied. Without SubtitleProperty the new widget receives no SubtitleItem
                    // either.
                    if (subtitleWidget is not null &&
                        widgetViewModelMessageName is not null &&
                        subtitleProperty is not null)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                            widgetViewModelMessageName,
                            new Dictionary<string, object>
                            {
                                { "SubtitleProperty", subtitleProperty }
                            }));

                        if (subtitleVoteViewModel is not null)
                        {
                            if (subtitleItem is SubtitleItemModel subtitleItemModel)
                            {
                                subtitleVoteViewModel.StartPreview(
                                    subtitleItemModel,
                                    isTranslated is bool translated && translated);
                            }
                        }
                        else if (subtitleItem is not null)
                        {
                            var payload = new Dictionary<string, object>
                            {
                                { "SubtitleItem", subtitleItem }
                            };
                            // Copied whenever the key was present, even when its value is null.
                            if (hasIsTranslated)
                            {
                                payload["IsTranslated"] = isTranslated!;
                            }

                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                                widgetViewModelMessageName,
                                payload));
                        }
                    }
                });
            }
        }
    }

    private void PlayerView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Releases the keep-visible pin, so an unloaded view does not leave the controls pinned by
        // a popup that was still open.
        SetOverlayKeepControlsVisible(false);
        // This view stops receiving messages until it loads again. The episode view model is
        // told to unsubscribe, and the content is dropped so the next load builds a fresh one.
        _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.VideoEpisodeLstViewModel,
            new Dictionary<string, object>
            {
                { "Unsubscribe", null! }
            }));
        // Dropping the content makes the next EnsureVideoEpisodeView build a new view and view
        // model.
        CtrVideoEpisode.Content = null;
        // Also clears any pending click suppression.
        DetachEpisodeOutsideClickHook();
    }

    /// <summary>
    /// Called once per popup from the constructor, so the handlers stay for the control's lifetime.
    /// </summary>
    private void HookPlayerPopupKeepAlive(Popup popup)
    {
        popup.Opened += PlayerPopup_Opened;
        popup.Closed += PlayerPopup_Closed;
    }

    private void PlayerPopup_Opened(object? sender, EventArgs e)
    {
        // 弹层渲染在独立窗口里（Popup 默认 Topmost），鼠标进入弹层区域时
        // 外层 PlayerView 不再收到 MouseMove，会触发控制栏 3 秒后渐隐。
        // 这里把弹层 Child 上的 MouseMove 主动 forward 给外层 PlayerView，
        // PlayerViewModel.IsFocusMode 重置为 false 保持控制栏可见。
        if (sender is Popup popup)
        {
            AttachPopupMouseMove(popup);
        }
        // Any of the four popups opening pins the controls. Closing recomputes across all four.
        SetOverlayKeepControlsVisible(true);
    }

    private void PlayerPopup_Closed(object? sender, EventArgs e)
    {
        if (sender is Popup popup)
        {
            DetachPopupMouseMove(popup);
        }
        // 此刻 IsOpen 仍可能为 true（关事件之后再置 false），故用延后一拍的重算
        Dispatcher.BeginInvoke(() =>
        {
            // The pin stays true while another of the four popups is open or its toggle is
            // checked.
            SetOverlayKeepControlsVisible(HasBlockingPlayerPopup());
        });
    }

    private void AttachPopupMouseMove(Popup popup)
    {
        var child = popup.Child;
        if (child is null)
        {
            return;
        }

        // Removing before adding keeps at most one handler per child across repeated Opened
        // events.
        child.PreviewMouseMove -= PlayerPopup_PreviewMouseMove;
        child.PreviewMouseMove += PlayerPopup_PreviewMouseMove;
    }

    private void DetachPopupMouseMove(Popup popup)
    {
        var child = popup.Child;
        if (child is not null)
        {
            child.PreviewMouseMove -= PlayerPopup_PreviewMouseMove;
        }
    }

    private void PlayerPopup_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        ForwardOverlayMouseMove(e);
    }

    /// <summary>
    /// Runs for every mouse move inside a popup child. It does nothing when DataContext is not a
    /// PlayerViewModel.
    /// </summary>
    internal void ForwardOverlayMouseMove(MouseEventArgs e)
    {
        // 让外层 PlayerView 也收到鼠标移动信号：把 IsFocusMode 重置为 false，
        // 保证控制栏仍然可见（鼠标已经在弹层里，不触发 MouseMove 自身）。
        if (DataContext is PlayerViewModel viewModel)
        {
            viewModel.KeepControlsVisibleFromOverlay();
        }
    }

    /// <summary>弹层视图或背后对应的原生按钮是否可见（画质/字幕/音频/剧集，排除 EQ）。</summary>
    private bool HasBlockingPlayerPopup()
    {
        // Passes both the popup IsOpen flag and the toggle state for each of the four popups.
        // GetValueOrDefault turns an indeterminate toggle into false.
        return PlayerOverlayVisibilityRules.HasOpenPlayerPopup(
            PopVideoQuality.IsOpen,
            BtnQuality.IsChecked.GetValueOrDefault(),
            PopSubtitle.IsOpen,
            BtnCC.IsChecked.GetValueOrDefault(),
            PopAudio.IsOpen,
            BtnAudio.IsChecked.GetValueOrDefault(),
            PopEpisodes.IsOpen,
            BtnEpisodes.IsChecked.GetValueOrDefault());
    }

    /// <summary>
    /// 字幕列表 DataContext 在控制栏/视频渲染链里钉有 OverlayKeepControlsVisible。
    /// 除真弹层顶栏（画质/字幕/音频/剧集）外，字幕列表里任何能把画质/字幕/音频/剧集弹层顶出来的消息源（含轨道异步刷新）
    /// 在同一段时间内都要把本值钉住，否则渲染线程一定会被当成 ShouldAutoHide 把遮罩冲掉。
    /// </summary>
    private void SetOverlayKeepControlsVisible(bool keep)
    {
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.PlayerViewModel,
            new Dictionary<string, object>
            {
                { "OverlayKeepControlsVisible", keep }
            }));
    }

    /// <summary>把光标隐藏决策一次性推给各渲染窗口，避免弹层/阅读等场景各写一份规则而渐生不同步。</summary>
    private void PublishCursorAutoHide(bool shouldHide)
    {
        // The same decision goes to the keys of the three render windows. Each one receives it
        // only if it is subscribed under its key.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.PlayerFFmpegWindow,
            new Dictionary<string, object>
            {
                { "TimeSpan", null! },
                { "HideCursor", shouldHide }
            }));
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.PlayerVlcWindow,
            new Dictionary<string, object>
            {
                { "TimeSpan", null! },
                { "HideCursor", shouldHide }
            }));
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.PlayerMpvWindow,
            new Dictionary<string, object>
            {
                { "TimeSpan", null! },
                { "HideCursor", shouldHide }
            }));
    }

    /// <summary>创建并缓存画质列表视图；让 ContentControl 与 VM 的生命周期绑定，避免在 Container 缓存后再重复创建。</summary>
    private void EnsureVideoQualityView(QualityLstModel qualityLst)
    {
        // A null list is replaced with an empty one before PrepareQualityListForDisplay runs on
        // the model. The same model object is then handed to the view model.
        qualityLst.list ??= new List<QualityItemModel>();
        VideoQualityHelper.PrepareQualityListForDisplay(qualityLst);

        // An existing view only gets the new model. Otherwise a view and view model are created
        // together.
        if (CtrVideoQuality.Content is VideoQualityLstView existing &&
            existing.DataContext is VideoQualityLstViewModel existingVm)
        {
            existingVm.QualityLst = qualityLst;
        }
        else
        {
            var vm = new VideoQualityLstViewModel(_eventAggregator, _dialog)
            {
                QualityLst = qualityLst
            };
            CtrVideoQuality.Content = new VideoQualityLstView
            {
                DataContext = vm
            };
        }
    }

    private void EnsureVideoAudioView(List<AudioInfoModel> audioLst)
    {
        // A null list becomes an empty list.
        var list = audioLst ?? [];
        if (CtrVideoAudio.Content is VideoAudioLstView existing &&
            existing.DataContext is VideoAudioLstViewModel existingVm)
        {
            existingVm.AudioLst = list;
            return;
        }

        var vm = new VideoAudioLstViewModel(_eventAggregator, _dialog)
        {
            AudioLst = list
        };
        CtrVideoAudio.Content = new VideoAudioLstView
        {
            DataContext = vm
        };
    }

    private void EnsureSubtitleListView()
    {
        // GetOrCreate supplies the shared instance, which is remembered for the subtitle popup's
        // Opened handler.
        var vm = VideoSubtitleLstViewModel.GetOrCreate(_eventAggregator, _dialog);
        _subtitleListViewModel = vm;
        if (CtrVideoSubtitle.Content is VideoSubtitleLstView existing)
        {
            // 若 ContentControl 还握着旧 VM（小概率），与共享实例对齐
            if (!ReferenceEquals(existing.DataContext, vm))
            {
                // A view holding a different DataContext is pointed at the shared instance instead
                // of being rebuilt.
                existing.DataContext = vm;
            }
            return;
        }

        CtrVideoSubtitle.Content = new VideoSubtitleLstView
        {
            DataContext = vm
        };
    }

    /// <summary>
    /// 在打开下拉前挂好 ContentControl Content（及 VM 头部状态与列表 fallback），
    /// 避免首次打开 Popup 时整块空白等待 CtrVideoEpisode.Content 异步绑定。
    /// </summary>
    private void PrepareEpisodePopupShell()
    {
        // Content must exist first, because UpdateEpisodePopupHeight returns early without a
        // VideoEpisodeLstView.
        EnsureVideoEpisodeView();
        if (CtrVideoEpisode.Content is FrameworkElement host &&
            host.DataContext is VideoEpisodeLstViewModel vm)
        {
            vm.ShowLoadingIfListNotReady();
        }

        UpdateEpisodePopupHeight();
    }

    /// <summary>空的剧集 ViewModel 才订阅，避免 ForceRebind 与 EnsureVideoEpisodeView 同时建 VM 后第二表再次 Unsubscribe 抹掉数据。</summary>
    private void EnsureVideoEpisodeView()
    {
        // Returns early only when the view exists and its DataContext is an episode view model. A
        // view with any other DataContext is replaced.
        if (CtrVideoEpisode.Content is VideoEpisodeLstView { DataContext: VideoEpisodeLstViewModel } existing)
        {
            return;
        }

        // Published before the new view model is constructed, so the unsubscribe request cannot
        // reach the new instance.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.VideoEpisodeLstViewModel,
            new Dictionary<string, object>
            {
                { "Unsubscribe", null! }
            }));
        var vm = new VideoEpisodeLstViewModel(_eventAggregator, _dialog);
        vm.ShowLoadingIfListNotReady();
        CtrVideoEpisode.Content = new VideoEpisodeLstView { DataContext = vm };
    }

    private void PopEpisodes_Opened(object? sender, EventArgs e)
    {
        // Height is recomputed on every open because the button may have moved to another position
        // or screen.
        UpdateEpisodePopupHeight();
        AttachEpisodeOutsideClickHook();
    }

    private void UpdateEpisodePopupHeight()
    {
        if (CtrVideoEpisode.Content is not VideoEpisodeLstView view)
        {
            return;
        }

        var source = PresentationSource.FromVisual(BtnEpisodes);
        var compositionTarget = source?.CompositionTarget;
        // PointToScreen gives device pixels, and Screen.FromPoint picks the monitor containing the
        // button's top-left corner.
        var buttonTopLeft = BtnEpisodes.PointToScreen(new Point(0, 0));
        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(
            (int)Math.Round(buttonTopLeft.X),
            (int)Math.Round(buttonTopLeft.Y)));
        // The space above the button, up to the top of that monitor's working area, is clamped at
        // 0 when the button sits above it.
        var availableDeviceHeight = Math.Max(0d, buttonTopLeft.Y - screen.WorkingArea.Top);
        var availableDipHeight = availableDeviceHeight;
        if (compositionTarget is not null)
        {
            // Converts device pixels to DIPs. Without a composition target the device value is
            // used unchanged.
            availableDipHeight = compositionTarget.TransformFromDevice.Transform(
                new Point(0, availableDeviceHeight)).Y;
        }

        // 110 DIPs are reserved and the result is floored at 191. Example: a button at Y=1000
        // device pixels at 150% scaling gives 666.7 DIPs, so 556.7 is passed; at Y=200 and 100%
        // scaling, 200 - 110 = 90 is raised to 191.
        view.UpdateEpisodeListAvailableHeight(Math.Max(191, availableDipHeight - 110));
    }

    private void PopEpisodes_Closed(object? sender, EventArgs e)
    {
        // The filter flag is reset so the next open starts with the filter closed.
        if (CtrVideoEpisode?.Content is FrameworkElement { DataContext: VideoEpisodeLstViewModel vm })
        {
            vm.IsFilterPopupOpen = false;
        }

        // Guarded so an already unchecked toggle is not set again.
        if (BtnEpisodes.IsChecked == true)
        {
            BtnEpisodes.IsChecked = false;
        }
    }

    /// <summary>下拉未打开时不挂监听；Opened 后挂宿主窗口，不改播放控制栏逻辑。</summary>
    private void AttachEpisodeOutsideClickHook()
    {
        // Before the view is placed in a window there is nothing to hook, so the call does
        // nothing.
        var window = Window.GetWindow(this);
        if (window is null)
        {
            return;
        }

        if (!ReferenceEquals(_episodeOutsideClickWindow, window))
        {
            // Moving to another window first removes the handlers from the old one.
            DetachEpisodeOutsideClickHook();
            _episodeOutsideClickWindow = window;
            window.PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDownForEpisodes;
            window.PreviewMouseLeftButtonUp += Window_PreviewMouseLeftButtonUpForEpisodes;
        }
    }

    private void DetachEpisodeOutsideClickHook()
    {
        if (_episodeOutsideClickWindow is not null)
        {
            _episodeOutsideClickWindow.PreviewMouseLeftButtonDown -= Window_PreviewMouseLeftButtonDownForEpisodes;
            _episodeOutsideClickWindow.PreviewMouseLeftButtonUp -= Window_PreviewMouseLeftButtonUpForEpisodes;
            _episodeOutsideClickWindow = null;
        }

        // The suppression flag is reset even when no window was hooked.
        _suppressPlayerClickPause = false;
    }

    /// <summary>点击空白关闭气泡时不经过视频/窗口单击暂停（仅关闭阶段，不拦截气泡内点击）。</summary>
    private void Window_PreviewMouseLeftButtonDownForEpisodes(object sender, MouseButtonEventArgs e)
    {
        // The window handlers stay attached while the popup is closed, and return here at once.
        if (!PopEpisodes.IsOpen)
        {
            return;
        }

        // Clicks inside the episode popup, its season/year filter popup or its file picker popup
        // pass through untouched.
        if (IsClickInsideEpisodesPopup(e) || IsClickInsideFilterPopup(e) || IsClickInsideFilePickerPopup(e))
        {
            return;
        }

        // Clicks on the toggle are left to the button, which closes the popup itself.
        if (IsClickOnEpisodesButton(e))
        {
            return;
        }

        // Two stages: an outside click with the filter open closes only the filter, and a further
        // outside click closes the episode popup. Both mark the press handled and arm suppression
        // of the release.
        if (TryCloseEpisodeFilterOnly())
        {
            SuppressPlayerClickPause();
            e.Handled = true;
            return;
        }

        BtnEpisodes.IsChecked = false;
        SuppressPlayerClickPause();
        e.Handled = true;
    }

    private void Window_PreviewMouseLeftButtonUpForEpisodes(object sender, MouseButtonEventArgs e)
    {
        // Only the release that follows a handled outside click is swallowed, and only once.
        if (!_suppressPlayerClickPause)
        {
            return;
        }

        _suppressPlayerClickPause = false;
        e.Handled = true;
    }

    private void SuppressPlayerClickPause()
    {
        _suppressPlayerClickPause = true;
    }

    private bool IsClickOnEpisodesButton(MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            // With no DependencyObject source, only the button's IsMouseOver decides.
            return BtnEpisodes.IsMouseOver;
        }

        return IsDescendantOf(source, BtnEpisodes) || BtnEpisodes.IsMouseOver;
    }

    private bool TryCloseEpisodeFilterOnly()
    {
        if (CtrVideoEpisode?.Content is FrameworkElement { DataContext: VideoEpisodeLstViewModel vm } &&
            vm.IsFilterPopupOpen)
        {
            vm.CloseFilterPopupCommand.Execute();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Popup.IsOpen 是「打开意图」，即使气泡被 Windows 强制隐藏也可能仍为 true；
    /// 必须结合 Child 可视性 + 命中测试，避免把视频区当成气泡区而拦截 Pause。
    /// </summary>
    private bool IsClickInsideEpisodesPopup(MouseButtonEventArgs e)
    {
        // Uses the shared visibility and hit-test check below.
        return IsClickInsidePopupChild(PopEpisodes.Child, e);
    }

    private bool IsClickInsideFilterPopup(MouseButtonEventArgs e)
    {
        if (CtrVideoEpisode?.Content is not VideoEpisodeLstView view)
        {
            return false;
        }

        return IsClickInsidePopupChild(view.PopSeasonYearFilter?.Child, e);
    }

    private bool IsClickInsideFilePickerPopup(MouseButtonEventArgs e)
    {
        if (CtrVideoEpisode?.Content is not VideoEpisodeLstView view)
        {
            return false;
        }

        return IsClickInsidePopupChild(view.PopEpisodeFilePicker?.Child, e);
    }

    private static bool IsClickInsidePopupChild(UIElement? child, MouseButtonEventArgs e)
    {
        // A missing or hidden child never counts as a hit.
        if (child is null || !child.IsVisible)
        {
            return false;
        }

        // IsMouseOver is the fast path; otherwise the click is bounds-checked in screen
        // coordinates.
        if (child.IsMouseOver)
        {
            return true;
        }

        try
        {
            // A child with no rendered size is treated as outside.
            if (child.RenderSize.Width <= 0 || child.RenderSize.Height <= 0)
            {
                return false;
            }

            // PointToScreen throws for a visual with no presentation source, so such a click
            // counts as outside.
            if (e.OriginalSource is not Visual originalVisual ||
                PresentationSource.FromVisual(originalVisual) is null)
            {
                return false;
            }

            // Both the mouse and the child corners are in screen pixels, and the bounds are
            // inclusive. Example: corners (100,200) and (400,500) make a click at (400,350) count
            // as inside.
            var mouse = originalVisual.PointToScreen(e.GetPosition((IInputElement)originalVisual));
            var topLeft = child.PointToScreen(new Point(0, 0));
            var bottomRight = child.PointToScreen(new Point(child.RenderSize.Width, child.RenderSize.Height));
            return mouse.X >= topLeft.X && mouse.X <= bottomRight.X &&
                   mouse.Y >= topLeft.Y && mouse.Y <= bottomRight.Y;
        }
        catch
        {
            // Any failure during the conversion counts as outside.
            return false;
        }
    }

    private static bool IsDescendantOf(DependencyObject? source, DependencyObject ancestor)
    {
        if (source is null || ancestor is null)
        {
            return false;
        }

        // Climbs to the root and returns false if the ancestor is never met.
        for (DependencyObject? current = source; current is not null; current = GetVisualOrLogicalParent(current))
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    private static DependencyObject? GetVisualOrLogicalParent(DependencyObject element)
    {
        // Visuals use the visual parent and other elements use the logical parent, so content
        // elements inside the button can still reach it.
        return element is Visual
            ? VisualTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);
    }

    private void BtnNextEpisode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled before any check, so the press goes no further even when the button is
        // disabled.
        e.Handled = true;

        if (DataContext is not PlayerViewModel viewModel ||
            !viewModel.IsNextEpisodeButtonEnabled)
        {
            return;
        }

        // The command is checked with the same parameter before it runs.
        if (viewModel.MediaPlayerOperationCommand.CanExecute("PlayNextEpisode"))
        {
            viewModel.MediaPlayerOperationCommand.Execute("PlayNextEpisode");
        }
    }
}
