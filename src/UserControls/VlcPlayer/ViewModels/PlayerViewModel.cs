/*
 * Runs one video-player window whose engine (VLC, MPV, or FFmpeg through Flyleaf) comes from the
 * constructor argument. It never calls the engine directly. Commands and context-menu clicks
 * publish string-keyed dictionaries through the Prism event aggregator. WindowViewModelPublish
 * sends playback orders to the engine view model, and WindowPublish sends window orders to the
 * engine window. Engine feedback comes back into OnMessageReceived as "VlcMediaPlayer" or
 * "FFMediaPlayer" dictionaries, which update the shared MediaPlayerSwitch state, the audio track
 * list and the saved progress. A "MediaPlay" message starts a file: the quality list is applied
 * and Play is published, then episode and sibling-file contexts are built to drive the
 * next-episode and episode-list buttons. Progress is written every ten minutes, on close or
 * unload, and before episode switches, while _suppressProgressSave holds periodic saves off until
 * the new media reports playback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using HandyControl.Tools;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using LibVLCSharp.Shared;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.UserControls.Theater.Services;
using System.Security.RightsManagement;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Windows.Shell;
using System.Media;
using System.Timers;
using FlyleafLib;
using FlyleafLib.MediaFramework.MediaDemuxer;
using FlyleafLib.MediaFramework.MediaStream;
using Newtonsoft.Json;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels;

/// <summary>
/// View model behind the player window. It owns the state bound to the controls, turns UI commands
/// into engine messages and turns engine messages back into state. It subscribes to messages
/// addressed to PrismManager.PlayerViewModel in the constructor and unsubscribes on Unloaded or
/// after an engine switch.
/// </summary>
internal class PlayerViewModel : BindableBase
    {
        /// <summary>
        /// Services injected by the container. The event aggregator is the only route this class
        /// uses to reach the player window, the engine view model, the subtitle view model and the
        /// view.
        /// </summary>
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Lazily created state object shared with the view. It carries the playback flags
        /// (IsStart, IsPlaying, IsBuffering, IsEnd, IsError), times, volume, window state and the
        /// tip being shown.
        /// </summary>
        MediaPlayerSwitch _mediaPlayerSwitch;
        public MediaPlayerSwitch MediaPlayerSwitch
        {
            get
            {
                // The first read creates the object with the volume read from the user database.
                // It also attaches the three handlers that tie buffering to BufferingTimer, tip
                // changes to TipText, and IsStart to the next-episode enable state.
                if (null == _mediaPlayerSwitch)
                {
                    _mediaPlayerSwitch = new()
                    {
                        Volume = GetSavedVolume(),
                    };
                    _mediaPlayerSwitch.IsBufferingChanged += MediaPlayerSwitch_IsBufferingChanged;
                    _mediaPlayerSwitch.HasTipChanged += MediaPlayerSwitch_HasTipChanged;
                    _mediaPlayerSwitch.PropertyChanged += MediaPlayerSwitch_PropertyChanged;
                }
                return _mediaPlayerSwitch;
            }
            set => SetProperty(ref _mediaPlayerSwitch, value);
        }

        /// <summary>
        /// IsNextEpisodeButtonEnabled is computed, so WPF must be told about it again whenever
        /// IsStart flips. MediaTime changes are re-raised separately from the TimeChanged handler
        /// in OnMessageReceived.
        /// </summary>
        private void MediaPlayerSwitch_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MediaPlayerSwitch.IsStart))
                RaisePropertyChanged(nameof(IsNextEpisodeButtonEnabled));
        }

        MenuItemModel _menuSelection;
        /// <summary>
        /// Context-menu tree built on first read. ContextMenuItemCommand and OnMessageReceived find
        /// items by their Header text, so a header renamed here needs the same change in those
        /// string comparisons. The Flyleaf variant has no Brightness, Crop, Soundtrack or
        /// NetworkCaching entries. The tree is built once from IsFlyleaf and Engine as they are at
        /// that first read.
        /// </summary>
        public MenuItemModel MenuSelection
        {
            get
            {
                if (null == _menuSelection)
                {
                    // The Pause and Full Screen headers carry the configured shortcut description
                    // in parentheses. The PlayingPaused and WindowState handlers later rewrite
                    // those headers, and the Contains checks match them by prefix text.
                    _menuSelection = new MenuItemModel()
                    {
                        MenuSelection = new List<MenuItemModel> {
                            new MenuItemModel() { Header = "Pause (" + App.GlobalVariable.SettingConstant.ShortcutKeys?.FirstOrDefault(_=>_.Title== "Play/Pause")?.Description + ")"},
                            new MenuItemModel() { Header = "Speed", MenuSelection = new List<MenuItemModel>(){
                                new MenuItemModel(){ Header = "Slower" },
                                new MenuItemModel(){ Header = "Slower(fine)" },
                                new MenuItemModel(){ Header = "Normal Speed",IsChecked=true },
                                new MenuItemModel(){ Header = "Faster(fine)" },
                                new MenuItemModel(){ Header = "Faster" }
                            } },
                            new MenuItemModel() { Header = "Always on top" },
                            new MenuItemModel() { Header = "Full Screen (" + App.GlobalVariable.SettingConstant.ShortcutKeys?.FirstOrDefault(_=>_.Title== "Full Screen")?.Description + ")"},
                            new MenuItemModel() { Header = "Maximize" },
                            new MenuItemModel(){Header="Video",MenuSelection=IsFlyleaf? (new List<MenuItemModel>{
                                new(){ Header="Aspect Ratio",MenuSelection=new List<MenuItemModel>(){
                                    new(){ Header = "Default",IsChecked=true },
                                    new(){ Header = "4:3" },
                                    new(){ Header = "16:9" },
                                    new(){ Header = "16:10" },
                                    new(){ Header = "21:9" }
                                } }
                            }):(new List<MenuItemModel>{
                                new() { Header="Brightness" },
                                new(){ Header="Aspect Ratio",MenuSelection=new List<MenuItemModel>(){
                                    new(){ Header = "Default",IsChecked=true },
                                    new(){ Header = "4:3" },
                                    new(){ Header = "16:9" },
                                    new(){ Header = "16:10" },
                                    new(){ Header = "21:9" }
                                } },
                                new() { Header="Crop",MenuSelection=new List<MenuItemModel>(){
                                    new(){ Header = "Default",IsChecked=true },
                                    new(){ Header = "4:3" },
                                    new(){ Header = "16:9" },
                                    new(){ Header = "16:10" },
                                    new(){ Header = "21:9" }
                                } }
                            })},
                            new(){Header="Audio",MenuSelection=IsFlyleaf? (new List<MenuItemModel>{
                                new(){ Header="Mute" },
                                new(){ Header="Audio delay" }
                            }):(new List<MenuItemModel>{
                                new(){ Header="Mute" },
                                new() { Header="Soundtrack",MenuSelection=new List<MenuItemModel>(){
                                    new(){ Header = "Stereo" },
                                    new(){ Header = "RStereo" },
                                    new(){ Header = "Left" },
                                    new(){ Header = "Right" },
                                    new(){ Header = "Dolbys" }
                                } },
                                new(){ Header="Audio delay" }
                            })},
                            new(){Header="Other Setting",MenuSelection=IsFlyleaf? (new List<MenuItemModel>{
                                new(){ Header="Switch Player",MenuSelection=new List<MenuItemModel>{
                                    new(){ Header="VLC",IsChecked=Engine==PlayerEngine.Vlc },
                                    new(){ Header="MPV",IsChecked=Engine==PlayerEngine.Mpv },
                                    new(){ Header="FFmpeg",IsChecked=Engine==PlayerEngine.FFmpeg },
                                } },
                                new(){ Header="Decoding",MenuSelection=new List<MenuItemModel>(){
                                    new(){ Header="Hardware" },
                                    new(){ Header="Software" }
                                } } 
                            }):(new List<MenuItemModel>{
                                new(){ Header="Switch Player",MenuSelection=new List<MenuItemModel>{
                                    new(){ Header="VLC",IsChecked=Engine==PlayerEngine.Vlc },
                                    new(){ Header="MPV",IsChecked=Engine==PlayerEngine.Mpv },
                                    new(){ Header="FFmpeg",IsChecked=Engine==PlayerEngine.FFmpeg },
                                } },
                                new(){ Header="NetworkCaching" },
                                new(){ Header="Decoding",MenuSelection=new List<MenuItemModel>(){
                                    new(){ Header="Hardware" },
                                    new(){ Header="Software" }
                                } }
                            })},
                            new() { Header="Exit" }
                        }
                    };
                }
                return _menuSelection;
            }
            set => SetProperty(ref _menuSelection, value);
        }

        public QualityItemModel _videoInfo;
        /// <summary>
        /// Quality item being played now. Every Play message resolves its URL from this item
        /// through VideoQualityHelper.ResolvePlaybackUrl, so it must be set before Reload, Replay
        /// or a speed change is sent.
        /// </summary>
        public QualityItemModel VideoInfo
        {
            get => _videoInfo;
            set => SetProperty(ref _videoInfo, value);
        }

        /// <summary>
        /// Quality list of the current media, stored by ApplySelectedQualityForDisplay and
        /// RefreshMergedQualityListAsync. Its IsHls flag picks the HLS or server-query path for
        /// audio tracks.
        /// </summary>
        QualityLstModel _qualityLst;
        /// <summary>
        /// Chooses the message channels in WindowViewModelPublish and WindowPublish, and the
        /// branches that differ per engine.
        /// </summary>
        public PlayerEngine Engine { get; set; }
        /// <summary>
        /// 是否使用Flyleaf内核（FFmpeg）
        /// </summary>
        public bool IsFlyleaf => Engine == PlayerEngine.FFmpeg;
        /// <summary>
        /// 是否使用MPV内核
        /// </summary>
        public bool IsMpv => Engine == PlayerEngine.Mpv;

        /// <summary>
        /// Last audio list published to the view. It is published again after a quality or device
        /// switch so the selector keeps entries until the new tracks load.
        /// </summary>
        List<AudioInfoModel> _currentAudioList;
        bool _hasNextEpisode;
        /// <summary>
        /// Set from RefreshNextEpisodeAvailability. It pushes into ShowNextEpisodeButton only when
        /// the value really changes, because SetProperty returns false for an equal value.
        /// </summary>
        public bool HasNextEpisode
        {
            get => _hasNextEpisode;
            set
            {
                if (!SetProperty(ref _hasNextEpisode, value))
                    return;
                UpdateShowNextEpisodeButton();
            }
        }

        bool _showNextEpisodeButton;
        /// <summary>
        /// Visibility of the next-episode button, mirrored from HasNextEpisode by
        /// UpdateShowNextEpisodeButton.
        /// </summary>
        public bool ShowNextEpisodeButton
        {
            get => _showNextEpisodeButton;
            private set
            {
                if (!SetProperty(ref _showNextEpisodeButton, value))
                    return;
                RaisePropertyChanged(nameof(IsNextEpisodeButtonEnabled));
            }
        }

        /// <summary>
        /// Click lock for the next-episode button. LockNextEpisodeClick clears it when a switch
        /// starts, and ReleaseNextEpisodeSwitch sets it again once playback resumes or the switch
        /// ends.
        /// </summary>
        bool _isNextEpisodeClickEnabled = true;
        public bool IsNextEpisodeClickEnabled
        {
            get => _isNextEpisodeClickEnabled;
            private set
            {
                if (!SetProperty(ref _isNextEpisodeClickEnabled, value))
                    return;
                RaisePropertyChanged(nameof(IsNextEpisodeButtonEnabled));
            }
        }

        /// <summary>
        /// The button is enabled only when it is shown, not locked, and the current media has
        /// started or reported a position. Example: shown and unlocked, but IsStart false and
        /// MediaTime 0 before the first time tick, gives disabled.
        /// </summary>
        public bool IsNextEpisodeButtonEnabled =>
            ShowNextEpisodeButton && IsNextEpisodeClickEnabled && (MediaPlayerSwitch.IsStart || MediaPlayerSwitch.MediaTime.TotalSeconds > 0);

        bool _showEpisodeListButton;
        public bool ShowEpisodeListButton
        {
            get => _showEpisodeListButton;
            private set => SetProperty(ref _showEpisodeListButton, value);
        }

        /// <summary>
        /// True while an episode switch is running. OpenCompleted, HandleTracksLoaded,
        /// TryApplyMediaPlay and the failure or end paths clear it. While it is true,
        /// ApplyEpisodeButtonsFromLocalFile skips publishing the episode list and PlayingPaused
        /// does not release the switch lock.
        /// </summary>
        bool _isSwitchingEpisode;
        public bool IsSwitchingEpisode
        {
            get => _isSwitchingEpisode;
            set => SetProperty(ref _isSwitchingEpisode, value);
        }

        FileInfoModel _fileInfo;
        public FileInfoModel FileInfo
        {
            get => _fileInfo;
            set => SetProperty(ref _fileInfo, value);
        }

        /// <summary>
        /// UTC time of the last user volume change. For Flyleaf, VolumeChanged reports that arrive
        /// within 300 ms of it are not written back into MediaPlayerSwitch.Volume.
        /// </summary>
        DateTime _lastUserVolumeChangeUtc = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between periodic progress saves made from the TimeChanged handler.
        /// </summary>
        static readonly TimeSpan ProgressSaveInterval = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Episode context (series and episode list) and sibling-file context (other files beside
        /// the current one). RefreshNextEpisodeAvailability picks one of them to decide whether a
        /// next item exists.
        /// </summary>
        readonly TvEpisodePlaybackContext _tvEpisodeContext = new();
        readonly PlayerSiblingFileContext _siblingFileContext = new();
        /// <summary>
        /// Set by the "OverlayKeepControlsVisible" message. While it is true, the 5-second
        /// auto-hide is not published and requests to enter focus mode are ignored.
        /// </summary>
        bool _overlayKeepControlsVisible;
        /// <summary>
        /// Busy flag for episode switches. It is checked through
        /// PlayerNextPlaybackRules.ShouldIgnoreNextRequest so a second next or selected-episode
        /// request is dropped while one is in flight.
        /// </summary>
        bool _isPlayingNextEpisode;
        /// <summary>
        /// Blocks the periodic save while media is being switched. It is set by
        /// SaveProgressBeforeSwitchAsync or InitializeAndPlayAsync, and cleared by
        /// MarkPlaybackReadyForProgressSave once the new media reports playback.
        /// </summary>
        bool _suppressProgressSave;
        /// <summary>
        /// At most one MediaTime/Progress update every 100 ms of wall time, however often the
        /// engine reports time.
        /// </summary>
        const int TIME_CHANGED_UPDATE_THROTTLE_MS = 100;
        /// <summary>
        /// Progress slider handed over through a "SliderProgress" message. While the left button is
        /// down over it, time updates are not written back, so a drag is not overwritten.
        /// </summary>
        Slider SliderProgress { get; set; }
        /// <summary>
        /// Time of the last user activity. When 5 s pass during playback, a "TimeSpan" message is
        /// sent to the view and this time is reset, so the message repeats at most every 5 s.
        /// </summary>
        DateTime operationTime = DateTime.Now;
        /// <summary>
        /// Starts at MinValue, so the first TimeChanged tick with a nonzero time after playback
        /// becomes ready already passes the ten-minute check and saves once.
        /// </summary>
        DateTime lastProgressSaveTime = DateTime.MinValue;
        /// <summary>
        /// Checks every 5 s whether the resume ("Opening") tip should be dismissed. It runs only
        /// while that tip is shown.
        /// </summary>
        readonly DispatcherTimer _openingTipTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        DateTime _openingTipShownAt = DateTime.MinValue;
        DateTime _lastTimeChangedUpdate = DateTime.MinValue;
        /// <summary>
        /// Starts at -1, so the first time tick (even at 0 s) differs by at least 0.5 and is
        /// published to the subtitle view.
        /// </summary>
        double _lastSubtitleUpdateTime = -1;
        /// <summary>
        /// Thread-pool timer started while buffering. Its interval and Elapsed handler are set on
        /// Loaded. If buffering lasts a whole interval, BufferingTimer_Elapsed asks the window to
        /// show the choppy-video tip.
        /// </summary>
        readonly System.Timers.Timer BufferingTimer = new();

        /// <summary>
        /// Wires every command and subscribes to messages whose Key is
        /// PrismManager.PlayerViewModel. The subscription uses ThreadOption.PublisherThread with a
        /// weak reference (keepSubscriberReferenceAlive false), so OnMessageReceived runs on
        /// whatever thread publishes, which is why many later steps go through the dispatcher.
        /// </summary>
        public PlayerViewModel(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog, PlayerEngine engine)
        {
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            Engine = engine;
            _openingTipTimer.Tick += OpeningTipTimer_Tick;
            // The episode context may raise this callback off the UI thread, so the availability
            // refresh, which sets bound properties, is posted to the dispatcher.
            _tvEpisodeContext.EpisodeListChanged = () =>
            {
                System.Windows.Application.Current?.Dispatcher?.InvokeAsync(RefreshNextEpisodeAvailability);
            };
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.PlayerViewModel));
            // View lifecycle and window-button command. Its parameter is a string naming the
            // action.
            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                switch (p as string)
                {
                    case "Loaded":
                        {
                            // Asks the view for its progress slider. If a Slider comes back, the
                            // "SliderProgress" branch of OnMessageReceived stores it.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>
                            {
                                {"SliderProgress",null }
                            }));
                            // 10 s of continuous buffering triggers the choppy tip. The handler is
                            // added here and removed on Unloaded, so each load cycle has one
                            // subscription.
                            BufferingTimer.Interval = 10000;
                            BufferingTimer.Elapsed += BufferingTimer_Elapsed;
                            // Collapses the main audio player and releases its output before video
                            // plays. Any exception is swallowed, so a missing or failing audio
                            // player does not stop the video window from loading.
                            try
                            {
                                App.GlobalVariable.AudioPlayer?.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.Collapsed);
                                // 视频播放时释放主音频输出
                                App.GlobalVariable.AudioPlayer?.ReleaseOutputForVideoPlayback();
                            }
                            catch { }
                            // Flyleaf gets its saved volume from ApplySavedVolumeToPlayer once the
                            // media opens. The other engines take it into the bound state here.
                            if (!IsFlyleaf)
                                MediaPlayerSwitch.Volume = GetSavedVolume();
                            break;
                        }
                    case "Unloaded":
                        {
                            BufferingTimer.Enabled = false;
                            BufferingTimer.Elapsed -= BufferingTimer_Elapsed;
                            _openingTipTimer.Stop();
                            // Checked first because an engine switch may already have unsubscribed
                            // this handler.
                            if (_eventAggregator.GetEvent<MessageSentEvent>().Contains(OnMessageReceived))
                                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                            // Saves progress only when a file was loaded. The save runs without
                            // waiting, so unloading goes on at once.
                            if (null != FileInfo)
                                PersistPlaybackProgressFireAndForget();
                            break;
                        }
                    case "Mini":
                        {
                            MediaPlayerSwitch.WindowState = WindowState.Minimized;
                            WindowPublish(new Dictionary<string, object> { { "WindowState", MediaPlayerSwitch.WindowState } });
                            break;
                        }
                    // Toggles Normal and Maximized. The "PrimaryScreenWidth" key tells the window
                    // this is a maximize, while "Full" sends the same state under "TrackWidth".
                    // From Minimized the toggle gives Normal.
                    case "Max":
                        {
                            MediaPlayerSwitch.WindowState = MediaPlayerSwitch.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
                            WindowPublish(new Dictionary<string, object> { { "PrimaryScreenWidth", MediaPlayerSwitch.WindowState } });
                            break;
                        }
                    case "Full":
                        {
                            MediaPlayerSwitch.WindowState = MediaPlayerSwitch.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
                            WindowPublish(new Dictionary<string, object> { { "TrackWidth", MediaPlayerSwitch.WindowState } });
                            break;
                        }
                    // The progress save starts before the close request and is not awaited.
                    case "Close":
                        {
                            PersistPlaybackProgressFireAndForget();
                            WindowPublish(new Dictionary<string, object> { { "Close", null } });
                            break;
                        }
                }
            });
            // Shared by every call of the mouse command. Point and PreTime record the last
            // MouseDown, and CurTime is stamped when that MouseDown was a double click.
            var point = new PointTime();
            // Handles window clicks (single click pauses, double click toggles maximize) and mouse
            // moves (marks activity, leaves focus mode, drags the window).
            WindowMouseEventCommand = new DelegateCommand<object>(async p =>
            {
                // While IsPosition is set, which also sent a pause with the same flag, mouse input
                // on the window is ignored.
                if (MediaPlayerSwitch.IsPosition)
                    return;

                if (p is MouseButtonEventArgs args && args.Source is FrameworkElement frame)
                {
                    if (args.RoutedEvent.Name.Equals("MouseDown"))
                    {
                        // Clicks that start on buttons, sliders, text boxes, combo boxes, list
                        // items, popups or hyperlinks belong to those controls and are not treated
                        // as window clicks.
                        if (IsInteractiveControl(args.OriginalSource))
                            return;
                        point.Point = frame.PointToScreen(Mouse.GetPosition(frame));
                        point.PreTime = DateTime.Now;
                        // Double click toggles maximize and stamps CurTime after PreTime. The
                        // single-click handler still waiting from the first click then sees no
                        // earlier CurTime and does not pause.
                        if (args.ClickCount == 2)
                        {
                            MediaPlayerSwitch.WindowState = MediaPlayerSwitch.WindowState == (WindowState.Normal) ? WindowState.Maximized : WindowState.Normal;
                            WindowPublish(new Dictionary<string, object> { { "TrackWidth", MediaPlayerSwitch.WindowState } });
                            point.CurTime = DateTime.Now;
                        }
                    }
                    else if (args.RoutedEvent.Name.Equals("PreviewMouseLeftButtonUp"))
                    {
                        if (IsInteractiveControl(args.OriginalSource))
                            return;
                        var newPoint = frame.PointToScreen(Mouse.GetPosition(frame));
                        // A release within 4 screen pixels of the press on both axes counts as a
                        // click, while larger moves are drags and do nothing here.
                        if (Math.Abs(newPoint.X - point.Point.X) < 4)
                        {
                            if (Math.Abs(newPoint.Y - point.Point.Y) < 4)
                            {
                                await Task.Delay(200);//避免与双击事件冲突
                                // After 200 ms, pause only if no double click happened since the
                                // last MouseDown. Trace: press at t0, release, second press at
                                // t0+150 stamps PreTime and then CurTime, so at t0+200 CurTime is
                                // not earlier than PreTime and the pause is skipped.
                                if (DateTime.Compare(point.CurTime, point.PreTime) < 0)
                                {
                                    WindowViewModelPublish(new Dictionary<string, object>
                                    {
                                        {"MediaPlayer","Pause" },
                                    });
                                    WindowPublish(new Dictionary<string, object>
                                    {
                                        {"Focus",null },
                                    });
                                }
                            }
                        }
                    }
                }
                else if (p is MouseEventArgs mouse)
                {
                    // Any move counts as activity, restarts the 5 s auto-hide, and brings back a
                    // cursor hidden through OverrideCursor.
                    operationTime = DateTime.Now;
                    if (Mouse.OverrideCursor == Cursors.None)
                        Mouse.OverrideCursor = null;
                    if (MediaPlayerSwitch.IsPosition)
                        return;
                    if (MediaPlayerSwitch.IsFocusMode)
                    {
                        MediaPlayerSwitch.IsFocusMode = false;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>
                        {
                            {nameof(MediaPlayerSwitch.IsFocusMode),MediaPlayerSwitch.IsFocusMode }
                        }));
                    }
                    // Both the event args and the live mouse state must report the left button
                    // pressed before a DragMove is requested, so an event queued after release
                    // does not start a drag.
                    if (mouse.LeftButton == MouseButtonState.Pressed && Mouse.LeftButton == MouseButtonState.Pressed)
                    {
                        if (IsInteractiveControl(mouse.OriginalSource))
                            return;
                        WindowPublish(new Dictionary<string, object>
                        {
                            {"DragMove",null },
                        });
                    }
                }
            });

            // Toolbar command. Each action becomes a message to the engine view model, keyed
            // "MediaPlayer".
            MediaPlayerOperationCommand = new DelegateCommand<object>(p =>
            {
                switch (p as string)
                {
                    case "PlayPause":
                        {
                            WindowViewModelPublish(new()
                            {
                                { "MediaPlayer", "Pause" }
                            });
                            break;
                        }
                    case "Forward":
                        {
                            WindowViewModelPublish(new()
                            {
                                { "MediaPlayer", "Time" },
                                { "Forward", null },
                            });
                            break;
                        }
                    case "Backward":
                        {
                            WindowViewModelPublish(new()
                            {
                                { "MediaPlayer", "Time" },
                                { "Backward", null },
                            });
                            break;
                        }
                    case "TimeChanged":
                        {
                            // Progress is kept as 0–100 and sent as a fraction: Progress 37.5 is
                            // sent as Percent 0.375.
                            WindowViewModelPublish(new()
                            {
                                { "MediaPlayer", "Time" },
                                { "Percent", MediaPlayerSwitch.Progress * 0.01 },
                            });
                            break;
                        }
                    case "Mute":
                        {
                            WindowViewModelPublish(new()
                            {
                                { "MediaPlayer", "Mute" }
                            });
                            break;
                        }
                    case "VolumeChanged":
                        {
                            // Stamps the change time so the Flyleaf volume echo of this change is
                            // ignored for 300 ms.
                            _lastUserVolumeChangeUtc = DateTime.UtcNow;
                            // Clamps to 0–200 and truncates before sending and storing. Examples:
                            // 150.7 gives 150, 250 gives 200, and -3 gives 0. The value is stored
                            // as text under "Volume", which GetSavedVolume reads back.
                            int volumePercent = (int)Math.Clamp(MediaPlayerSwitch.Volume, 0, 200);
                            MediaPlayerSwitch.Volume = volumePercent;
                            WindowViewModelPublish(new Dictionary<string, object>
                            {
                                { "MediaPlayer", "Volume" },
                                { "Volume", volumePercent },
                            });
                            UserInfoDatabase.SetItem("Volume", $"{volumePercent}");
                            break;
                        }
                    case "Reload":
                        {
                            // Restarts the same URL at the current position after an error, with
                            // the buffering flag shown until time arrives.
                            MediaPlayerSwitch.IsError = false;
                            MediaPlayerSwitch.IsBuffering = true;
                            WindowViewModelPublish(new Dictionary<string, object>
                            {
                                {"MediaPlayer","Play" },
                                {"Uri",VideoQualityHelper.ResolvePlaybackUrl(VideoInfo) },
                                {"seconds",MediaPlayerSwitch.MediaTime.TotalSeconds }
                            });
                            break;
                        }
                    case "Replay":
                        {
                            MediaPlayerSwitch.IsEnd = false;
                            MediaPlayerSwitch.IsBuffering = true;
                            WindowViewModelPublish(new Dictionary<string, object>
                            {
                                {"MediaPlayer","Play" },
                                {"Uri",VideoQualityHelper.ResolvePlaybackUrl(VideoInfo) },
                                {"seconds",0d }//右键重播 从头开始
                            });
                            break;
                        }
                    case "PlayNextEpisode":
                        {
                            // Runs only when the button is enabled and no switch is in flight. The
                            // click is locked before the async switch starts, so a second click is
                            // dropped. IsEnd is passed on, so a click after the end marks the
                            // episode completed.
                            if (!IsNextEpisodeButtonEnabled || PlayerNextPlaybackRules.ShouldIgnoreNextRequest(_isPlayingNextEpisode))
                                break;
                            LockNextEpisodeClick();
                            _ = PlayNextEpisodeAsync(MediaPlayerSwitch.IsEnd);
                            break;
                        }
                    case "PlayAsAudio":
                        {
                            // Hands the current file to the global audio player as a one-item list
                            // and shows its mini page.
                            App.GlobalVariable.AudioPlayer.FileInfoML = null;
                            App.GlobalVariable.AudioPlayer.Files = new() { FileInfo };
                            App.GlobalVariable.AudioPlayer.AudioSwitchCommand.Execute(FileInfo);
                            App.GlobalVariable.AudioPlayer.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.MiniPage);
                            break;
                        }
                }
            });

            // Context-menu command. It dispatches on the clicked item's Header text, tested in
            // this order. The first test is a substring test, so it matches the Play or Pause
            // label whatever shortcut suffix it carries.
            ContextMenuItemCommand = new DelegateCommand<object>(p =>
            {
                if (p is MenuItemModel menu)
                {
                    var header = menu.Header;
                    if (null != header)
                    {
                        if (header.Contains("Play") || header.Contains("Pause"))
                        {
                            WindowViewModelPublish(new Dictionary<string, object>
                            {
                                {"MediaPlayer",$"Pause" }
                            });
                        }
                        else if (header.Equals("Slower") || header.Equals("Slower(fine)") || header.Equals("Normal Speed") || header.Equals("Faster(fine)") || header.Equals("Faster"))
                        {
                            // Maps the label to a rate string and sends Play with the same URL,
                            // the current position and that rate. Example: "Faster(fine)" sends
                            // rate "1.5".
                            var rate = header switch
                            {
                                "Slower" => "0.5",
                                "Slower(fine)" => "0.75",
                                "Normal Speed" => "1",
                                "Faster(fine)" => "1.5",
                                "Faster" => "2",
                                _ => "1",
                            };
                            WindowViewModelPublish(new Dictionary<string, object>
                            {
                                {"MediaPlayer","Play" },
                                {"Uri",VideoQualityHelper.ResolvePlaybackUrl(VideoInfo) },
                                {"seconds",MediaPlayerSwitch.MediaTime.TotalSeconds },//倍速 不会重新播放
                                {"rate",rate }
                            });
                            (menu.IsChecked) = true;
                            // Unchecks the first other checked speed item. This keeps a single
                            // check as long as only one speed item was checked before. It expects
                            // a "Speed" item to exist.
                            var item = MenuSelection.MenuSelection?.First(x => x.Header?.Equals("Speed") ?? false).MenuSelection?.FirstOrDefault(x => ((x.Header?.Equals(header) == false) && (x.IsChecked)));
                            if (null != item)
                                item.IsChecked = false;
                        }
                        else if (header.Equals("Always on top"))
                        {
                            // Toggles the window's Topmost and keeps the menu check in step with
                            // what was sent.
                            if (menu.IsChecked)
                            {
                                WindowPublish(new Dictionary<string, object>
                                {
                                    {"Topmost",false },
                                });
                                menu.IsChecked = false;
                            }
                            else
                            {
                                WindowPublish(new Dictionary<string, object>
                                {
                                    {"Topmost",true },
                                });
                                menu.IsChecked = true;
                            }
                        }
                        else if (header.Contains("Full Screen"))
                        {
                            MediaPlayerSwitch.WindowState = MediaPlayerSwitch.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
                            WindowPublish(new Dictionary<string, object> { { "TrackWidth", MediaPlayerSwitch.WindowState } });
                        }
                        else if (header.Equals("Maximize") || header.Equals("Normal"))
                        {
                            MediaPlayerSwitch.WindowState = MediaPlayerSwitch.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
                            WindowPublish(new Dictionary<string, object> { { "PrimaryScreenWidth", MediaPlayerSwitch.WindowState } });
                        }
                        else if (header.Equals("Brightness"))
                        {
                            // Opens the brightness dialog with the current value. No result
                            // callback is used here.
                            _dialog.ShowDialog(PrismManager.PlayerBrightnessView, new DialogParameters
                            {
                                { "value",MediaPlayerSwitch.Brightness }
                            }, null);
                        }
                        else if (header.Equals("Default") || header.Equals("4:3") || header.Equals("16:9") || header.Equals("16:10") || header.Equals("21:9"))
                        {
                            if (MenuSelection.MenuSelection?.First(x => x.Header?.Equals("Video") ?? false).MenuSelection?.First(x => x.Header?.Equals("Aspect Ratio") ?? false).MenuSelection?.Contains(menu) ?? false)
                            {
                                WindowViewModelPublish(new Dictionary<string, object>
                                {
                                    { "MediaPlayer", "AspectRatio" },
                                    { "AspectRatio", header.Equals("Default")? string.Empty:header }, 
                                });
                                menu.IsChecked = true;
                                var item = MenuSelection.MenuSelection?.First(x => x.Header?.Equals("Video") ?? false).MenuSelection?.First(x => x.Header?.Equals("Aspect Ratio") ?? false).MenuSelection?.FirstOrDefault(x => ((x.Header?.Equals(header) == false) && (x.IsChecked)));
                                if (null != item)
                                    item.IsChecked = false;
                            }
                            else
                            {
                                // Only the non-Flyleaf menu has a Crop list, so this branch is
                                // reached from that menu.
                                WindowViewModelPublish(new Dictionary<string, object>
                                {
                                    { "MediaPlayer", "CropGeometry" },
                                    { "CropGeometry", header.Equals("Default")? string.Empty:header }
                                });
                                menu.IsChecked = true;
                                var item = MenuSelection.MenuSelection?.First(x => x.Header?.Equals("Video") ?? false).MenuSelection?.First(x => x.Header?.Equals("Crop") ?? false).MenuSelection?.FirstOrDefault(x => ((x.Header?.Equals(header) == false) && (x.IsChecked)));
                                if (null != item)
                                    item.IsChecked = false;
                            }
                        }
                        else if (header.Equals("Mute"))
                        {
                            // Flips the menu check first, then sends that state as the wanted mute
                            // value.
                            if (menu.IsChecked)
                                menu.IsChecked = false;
                            else
                                menu.IsChecked = true;
                            WindowViewModelPublish(new Dictionary<string, object>
                            {
                                {"MediaPlayer",$"Mute" },
                                {"Mute",menu.IsChecked }
                            });
                        }
                        else if (header.Equals("Stereo") || header.Equals("RStereo") || header.Equals("Left") || header.Equals("Right") || header.Equals("Dolbys"))
                        {
                            // The header text is parsed as an AudioOutputChannel member name, so
                            // these labels must stay identical to LibVLCSharp's enum names.
                            var channel = (AudioOutputChannel)Enum.Parse(typeof(AudioOutputChannel), header);
                            WindowViewModelPublish(new Dictionary<string, object>
                            {
                                {"MediaPlayer",$"SetChannel" },
                                {"SetChannel",channel }
                            });
                            menu.IsChecked = true;
                            var item = MenuSelection.MenuSelection?.First(x => x.Header?.Equals("Audio") ?? false).MenuSelection?.First(x => x.Header?.Equals("Soundtrack") ?? false).MenuSelection?.FirstOrDefault(x => ((x.Header?.Equals(header) == false) && (x.IsChecked)));
                            if (null != item)
                                item.IsChecked = false;
                        }
                        else if (header.Equals("Audio delay"))
                        {
                            _dialog.ShowDialog(PrismManager.PlayerAudioDelayView, new DialogParameters
                            {
                                { "value",MediaPlayerSwitch.AudioDelaySecond }
                            }, null);
                        }
                        else if (header.Equals("NetworkCaching"))
                        {
                            _dialog.ShowDialog(PrismManager.PlayerNetworkCachingView, new DialogParameters
                            {
                                { "value",MediaPlayerSwitch.NetworkCachingSecond }
                            }, null);
                        }
                        else if (header.Equals("Hardware") || header.Equals("Software"))
                        {
                            // Sends the decoding choice both to the engine view model and, as a
                            // bare "Hardware"/"Software" key, to the window.
                            if (header.Equals("Hardware"))
                            {
                                WindowViewModelPublish(new Dictionary<string, object>
                                {
                                    {"MediaPlayer","EnableHardwareDecoding" },
                                    {"EnableHardwareDecoding",true }
                                });
                                WindowPublish(new Dictionary<string, object>
                                {
                                    {"Hardware",null }
                                });
                            }
                            else
                            {
                                WindowViewModelPublish(new Dictionary<string, object>
                                {
                                    {"MediaPlayer","EnableHardwareDecoding" },
                                    {"EnableHardwareDecoding",false }
                                });
                                WindowPublish(new Dictionary<string, object>
                                {
                                    {"Software",null }
                                });
                            }
                            menu.IsChecked = true;
                            // The Decoding list holds two items, so the other item is found and
                            // unchecked whether or not it was checked.
                            var item = MenuSelection.MenuSelection?
                                                    .First(x => x.Header?.Equals("Other Setting") ?? false).MenuSelection?
                                                    .First(x => x.Header?.Equals("Decoding") ?? false).MenuSelection?
                                                    .First(x => ((x.Header?.Equals(header) == false)));
                            if (null != item)
                                item.IsChecked = false;
                        }
                        else if (header.Equals("Exit"))
                        {
                            WindowPublish(new Dictionary<string, object> { { "Close", null } });
                        }
                        else if (header.Equals("VLC") || header.Equals("FFmpeg") || header.Equals("MPV"))
                        {
                            // Maps the label to an engine. Only a different engine does anything:
                            // the mode goes into the settings object at once, and it is written to
                            // storage on a background task whose failure is only logged.
                            var mode = header.Equals("FFmpeg") ? PlayerEngine.FFmpeg : (header.Equals("MPV") ? PlayerEngine.Mpv : PlayerEngine.Vlc);
                            if (mode != Engine)
                            {
                                int playerMode = (int)mode;
                                App.GlobalVariable.SettingConstant.PlayerMode = playerMode;
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        VideoQualityHelper.SavePlayerMode(playerMode);
                                    }
                                    catch (Exception ex)
                                    {
                                        FlyleafHlsDiagnostics.Log("PLAYER", "SWITCH", "SavePlayerMode failed: " + ex.Message);
                                    }
                                });
                                // 先捕获当前状态
                                var fileInfo = FileInfo;
                                var currentQuality = VideoInfo;
                                var existingQualityLst = _qualityLst;

                                if (fileInfo == null)
                                    return;
                                // Copies the live position and length into
                                // FileInfo.video_progress, so the fileInfo handed to the new
                                // window carries them.
                                if (TryGetPlaybackPosition(out int timeSeconds, out int lengthSeconds))
                                    SyncFileVideoProgress(timeSeconds, lengthSeconds, 0);
                                var videoInfo = new DialogParameters
                                {
                                    {"downloadurl",fileInfo }
                                };
                                // The loading dialog reloads the file's quality list. The new
                                // window is opened only from its callback, and only when some
                                // non-empty list is available.
                                _dialog.ShowDialog(PrismManager.LoadingView, videoInfo, arg =>
                                {
                                    QualityLstModel qualityLst = null;
                                    if (arg.Result == ButtonResult.Yes)
                                    {
                                        if (arg.Parameters is DialogParameters result)
                                            qualityLst = result.GetValue<QualityLstModel>("QualityLst");
                                    }
                                    // 切换内核时，LoadingView 可能只返回 FileInfo 而未重新拉取清晰度列表。
                                    // 不要退回刚初始化的 _qualityLst，否则会丢弃当前画质选择（如原画变蓝光）。
                                    if (qualityLst?.list?.Count == null || qualityLst.list.Count == 0)
                                    {
                                        if (existingQualityLst?.list?.Count > 0)
                                            qualityLst = existingQualityLst;
                                    }
                                    if (qualityLst?.list == null || qualityLst.list.Count == 0)
                                        return;
                                    // Marks the item matching the quality being played now, so the
                                    // new engine starts with the same selection.
                                    PreserveCurrentQualitySelection(qualityLst, currentQuality);
                                    WindowPublish(new Dictionary<string, object>
                                    {
                                        {"Close",null }
                                    });
                                    // Stops this instance from handling further PlayerViewModel
                                    // messages before the window for the new engine is opened and
                                    // told to play.
                                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                                    var window = VideoQualityHelper.ResolvePlayerWindow(_container, qualityLst);
                                    RegionManager.SetRegionManager(window, _regionManager);
                                    WindowHelper.SetWindowToForeground(window);
                                    VideoQualityHelper.PublishMediaPlayWhenReady(window, _eventAggregator, fileInfo, qualityLst);
                                });
                            }
                        }
                    }
                }
            });

            // A tip item was clicked. The tip type is read before it is cleared, and the window is
            // focused again.
            TipOperationCommand = new DelegateCommand<object>(p =>
            {
                var type = MediaPlayerSwitch.HasTip;
                MediaPlayerSwitch.HasTip = TipType.None;
                WindowPublish(new Dictionary<string, object>
                {
                    {"Focus",null },
                });
                if (p is TipModel tip)
                {
                    if (type == TipType.Hoppy)
                    {
                        // Any click on the choppy tip stops the timer. The cross also detaches the
                        // Elapsed handler, so the tip does not return until the next Loaded
                        // attaches it again.
                        BufferingTimer.Enabled = false;
                        if (tip.Text.Equals("❌"))
                        {
                            BufferingTimer.Elapsed -= BufferingTimer_Elapsed;
                        }
                        else if (tip.Text.Equals("switch resolution"))
                        {
                            // "switch resolution" runs a speed test and then reloads the quality
                            // list. The new list is sent to the view, and playback restarts at the
                            // current position with the matching quality.
                            _dialog.ShowDialog(PrismManager.SpeedTestView, new Action<IDialogResult>(args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                    {
                                        {"downloadurl",FileInfo }
                                    }, new Action<IDialogResult>(arg =>
                                    {
                                        if (arg.Result == ButtonResult.Yes)
                                        {
                                            if (arg.Parameters is DialogParameters result)
                                            {
                                                var qualityLst = result.GetValue<QualityLstModel>("QualityLst");
                                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.PlayerView, new()
                                                {
                                                    { "CtrVideoQuality", qualityLst }
                                                }));
                                                // Finds the same quality in the new list by nonzero
                                                // id, else by nonzero sort, and otherwise keeps the
                                                // current item. Example: current id 0 and sort 3
                                                // picks the new item with sort 3.
                                                VideoInfo = qualityLst.list.FirstOrDefault(x => (x.id != 0 && x.id == VideoInfo?.id) || (x.sort != 0 && x.sort == VideoInfo?.sort)) ?? VideoInfo;
                                                WindowViewModelPublish(new Dictionary<string, object>
                                                {
                                                    {"MediaPlayer","Play" },
                                                    {"Uri",VideoQualityHelper.ResolvePlaybackUrl(VideoInfo) },
                                                    {"seconds",MediaPlayerSwitch.MediaTime.TotalSeconds }
                                                });
                                                // 播放URL发生变化（清晰度切换），需要重新加载内嵌音轨
                                                MediaPlayerSwitch.IsAudioLoaded = false;
                                                // Clears the loaded-track count together with
                                                // IsAudioLoaded, so HandleTracksLoaded treats the
                                                // next track report as a first load.
                                                _loadedAudioTrackCount = 0;
                                            }
                                        }
                                    }));
                                }
                            }));
                        }
                    }
                    else if (type == TipType.Opening)
                    {
                        if (tip.Text.Equals("Jump"))
                        {
                            // "Jump" on the resume tip restarts the current URL at 0 s.
                            WindowViewModelPublish(new Dictionary<string, object>
                            {
                                {"MediaPlayer","Play" },
                                {"Uri",VideoQualityHelper.ResolvePlaybackUrl(VideoInfo) },
                                {"seconds",0d }//带跳过片头 需要重新开始
                            });
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Lets the overlay count as user activity. It is the same logic as the mouse-move branch
        /// without the drag: it resets the auto-hide, restores the cursor and leaves focus mode.
        /// </summary>
        internal void KeepControlsVisibleFromOverlay()
        {
            operationTime = DateTime.Now;
            if (Mouse.OverrideCursor == Cursors.None)
                Mouse.OverrideCursor = null;
            if (MediaPlayerSwitch.IsPosition)
                return;
            if (MediaPlayerSwitch.IsFocusMode)
            {
                MediaPlayerSwitch.IsFocusMode = false;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>
                {
                    {nameof(MediaPlayerSwitch.IsFocusMode),false }
                }));
            }
        }

        public DelegateCommand<object> StateSwitchCommand { get; set; }

        /// <summary>
        /// 窗口鼠标事件
        /// </summary>
        public DelegateCommand<object> WindowMouseEventCommand { get; set; }

        /// <summary>
        /// 播放器操作事件
        /// </summary>
        public DelegateCommand<object> MediaPlayerOperationCommand { get; set; }
        /// <summary>
        /// 上下文菜单点击事件
        /// </summary>
        public DelegateCommand<object> ContextMenuItemCommand { get; set; }

        /// <summary>
        /// Tip操作事件
        /// </summary>
        public DelegateCommand<object> TipOperationCommand { get; set; }

        /// <summary>
        /// Single entry for every message addressed to this view model. Branches are tested in
        /// order and the first matching key wins. It runs on the publisher's thread, and as async
        /// void any exception thrown after an await is not returned to the publisher.
        /// </summary>
        async void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is { } dic)
            {
                if (dic.ContainsKey("VlcMediaPlayer"))
                {
                    // Time report from VLC or MPV. Duration and CurTime are seconds as doubles.
                    if (dic["VlcMediaPlayer"]?.Equals("TimeChanged") ?? false)
                    {
                        if (dic.GetValueOrDefault("Duration") is double duration)
                            MediaPlayerSwitch.MediaLength = TimeSpan.FromSeconds(duration);
                        if (dic.GetValueOrDefault("CurTime") is double curTime)
                        {
                            // The first positive time marks the media started and re-enables
                            // periodic progress saves.
                            if (!MediaPlayerSwitch.IsStart && curTime > 0)
                            {
                                MediaPlayerSwitch.IsStart = true;
                                MarkPlaybackReadyForProgressSave();
                            }
                            var timeNow = DateTime.Now;
                            if ((timeNow - _lastTimeChangedUpdate).TotalMilliseconds >= TIME_CHANGED_UPDATE_THROTTLE_MS)
                            {
                                _lastTimeChangedUpdate = timeNow;
                                // The displayed time and progress are left alone while the user
                                // holds the left button over the slider, so the thumb does not
                                // jump during a drag.
                                if (!(Mouse.LeftButton == MouseButtonState.Pressed && (SliderProgress?.IsMouseOver ?? false)))
                                {
                                    var timespan = TimeSpan.FromSeconds(curTime);
                                    MediaPlayerSwitch.MediaTime = timespan;
                                    MediaPlayerSwitch.MediaLeft = MediaPlayerSwitch.MediaLength - MediaPlayerSwitch.MediaTime;
                                    if (MediaPlayerSwitch.MediaLength.TotalSeconds != 0)
                                        MediaPlayerSwitch.Progress = curTime / MediaPlayerSwitch.MediaLength.TotalSeconds * 100;
                                }
                            }
                            // The subtitle view gets the time only when it has moved by 0.5 s or
                            // more in either direction, which also catches seeks backwards.
                            if (Math.Abs(curTime - _lastSubtitleUpdateTime) >= 0.5)
                            {
                                _lastSubtitleUpdateTime = curTime;
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.SubtitleContentViewModel, new()
                                {
                                    { "TimeChanged", curTime }
                                }));
                            }
                            // Keeps the in-memory resume point in step with playback, so later
                            // saves and the resume tip use it.
                            if (null != FileInfo?.video_progress)
                                FileInfo.video_progress.seconds = (int)curTime;
                            if (MediaPlayerSwitch.IsEnd)
                                MediaPlayerSwitch.IsEnd = false;
                            if (MediaPlayerSwitch.IsError)
                                MediaPlayerSwitch.IsError = false;
                            if (MediaPlayerSwitch.IsBuffering && PlayerLocalPlaybackRules.ShouldClearBufferingOnPlaybackTime(IsMpv, curTime))
                                MediaPlayerSwitch.IsBuffering = false;
                            // Dismisses the resume tip once the rule judges that playback has gone
                            // on long enough since the tip appeared.
                            if (PlayerTipLifecycleRules.ShouldDismissOnPlaybackProgress(MediaPlayerSwitch.HasTip == TipType.Opening, _openingTipShownAt, DateTime.UtcNow))
                                MediaPlayerSwitch.HasTip = TipType.None;
                            // After 5 s without user activity (and no overlay holding controls),
                            // the view is told to hide. operationTime is reset, so this repeats at
                            // most every 5 s.
                            if (!_overlayKeepControlsVisible && (DateTime.Now - operationTime) >= new TimeSpan(0, 0, 5))
                            {
                                operationTime = DateTime.Now;
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new()
                                {
                                { "TimeSpan",null }
                            }));
                            }
                            // Saves progress periodically: at least ten minutes apart, never at
                            // time 0, only with a file loaded and not while a switch suppresses
                            // saves. Listeners are not notified for these saves.
                            if ((DateTime.Now - lastProgressSaveTime) >= ProgressSaveInterval && curTime != 0 && null != FileInfo && !_suppressProgressSave)
                            {
                                lastProgressSaveTime = DateTime.Now;
                                PersistPlaybackProgressFireAndForget(false);
                            }
                            RaisePropertyChanged(nameof(IsNextEpisodeButtonEnabled));
                        }

                        // LibVLC track report. The video size gives the aspect ratio. LeftBottom
                        // and RightTop orientations are rotated by 90 degrees, so the ratio is
                        // inverted: 1920×1080 rotated gives 1080/1920 = 0.5625.
                        if (dic.GetValueOrDefault("Tracks") is MediaTrack[] tracks)
                        {
                            double? ratio = default;
                            var trackMedia = tracks.FirstOrDefault(x => x.TrackType == TrackType.Video);
                            if (trackMedia.Data.Video.Width > 0 && trackMedia.Data.Video.Height > 0)
                            {
                                var width = trackMedia.Data.Video.Width * 1d / trackMedia.Data.Video.Height;
                                var needSwap = trackMedia.Data.Video.Orientation is VideoOrientation.LeftBottom or VideoOrientation.RightTop;
                                ratio = needSwap ? 1d / width : width;
                            }

                            // Audio tracks are converted with the HLS flag, so HLS descriptions
                            // get their map extracted and non-HLS ones get a bitrate.
                            var isHls = _qualityLst?.IsHls ?? false;
                            var builtinTracks = tracks
                                .Cast<MediaTrack>()
                                .Where(media => media.TrackType == TrackType.Audio)
                                .Select(media => MediaToAudioModel(media, FileInfo.file_name, isHls))
                                .ToList();
                            HandleTracksLoaded(ratio, builtinTracks);
                        }
                        else if (dic.GetValueOrDefault("Tracks") is List<PlayerTrackInfo> playerTracks)
                        {
                            double? ratio = default;
                            // Player track-info report. The kind strings are compared without
                            // regard to case, and only a positive width and height give a ratio.
                            var videoTrack = playerTracks.FirstOrDefault(x => x.Kind.Equals("video", StringComparison.OrdinalIgnoreCase));
                            if (videoTrack?.Width > 0 && videoTrack.Height > 0)
                                ratio = videoTrack.Width * 1d / videoTrack.Height;

                            var isHls = _qualityLst?.IsHls ?? false;
                            var builtinTracks = playerTracks
                                .Where(x => x.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase))
                                .Select(x => MediaToAudioModel(x, FileInfo.file_name, isHls))
                                .ToList();
                            HandleTracksLoaded(ratio, builtinTracks);
                        }
                    }
                    else if (dic["VlcMediaPlayer"]?.Equals("Buffering") ?? false)
                    {
                        // An explicit flag wins. Otherwise a cache percentage decides through its
                        // rule. When neither is present, the rule decides from whether the player
                        // is playing.
                        if (dic.GetValueOrDefault("Buffering") is bool buffering)
                        {
                            MediaPlayerSwitch.IsBuffering = buffering;
                        }
                        else if (TryGetBufferingCachePercent(dic.GetValueOrDefault("Cache"), out float cachePercent))
                        {
                            MediaPlayerSwitch.IsBuffering = PlayerLocalPlaybackRules.ShouldShowBufferingForCache(cachePercent);
                        }
                        else
                        {
                            MediaPlayerSwitch.IsBuffering = PlayerLocalPlaybackRules.ShouldShowBufferingForUnspecifiedCacheEvent(MediaPlayerSwitch.IsPlaying);
                        }
                    }
                    else if (dic["VlcMediaPlayer"]?.Equals("MutedUnmuted") ?? false)
                    {
                        // Mirrors the engine's mute state into the bound state and into the check
                        // mark on the Audio > Mute menu item.
                        MediaPlayerSwitch.Mute = (bool)dic["MutedUnmuted"];
                        var mi = MenuSelection.MenuSelection?
                                              .First(x => x.Header?.Equals("Audio") ?? false).MenuSelection?
                                              .First(x => x.Header?.Equals("Mute") ?? false);
                        if (null != mi)
                            mi.IsChecked = MediaPlayerSwitch.Mute;
                    }
                    else if (dic["VlcMediaPlayer"]?.Equals("PlayingPaused") ?? false)
                    {
                        // Flyleaf clears buffering as soon as it plays. Reaching play outside an
                        // episode switch releases the next-episode lock.
                        MediaPlayerSwitch.IsPlaying = (bool)dic["PlayingPaused"];
                        if (IsFlyleaf && MediaPlayerSwitch.IsPlaying)
                            MediaPlayerSwitch.IsBuffering = false;
                        if (MediaPlayerSwitch.IsPlaying && !IsSwitchingEpisode)
                        {
                            ReleaseNextEpisodeSwitch();
                        }

                        var playItem = MenuSelection.MenuSelection?.FirstOrDefault(x => (x.Header?.Contains("Play") ?? false) || (x.Header?.Contains("Pause") ?? false));
                        // Relabels the Play/Pause menu item to the action a click would now take,
                        // keeping the shortcut suffix.
                        if (null != playItem)
                            playItem.Header = !MediaPlayerSwitch.IsPlaying ? $"Play (" + App.GlobalVariable.SettingConstant.ShortcutKeys?.FirstOrDefault(_ => _.Title == "Play/Pause")?.Description + ")" : $"Pause (" + App.GlobalVariable.SettingConstant.ShortcutKeys?.FirstOrDefault(_ => _.Title == "Play/Pause")?.Description + ")";
                    }
                    else if (dic["VlcMediaPlayer"]?.Equals("VolumeChanged") ?? false)
                    {
                        if (IsFlyleaf)
                        {
                            // Only Flyleaf volume reports are applied. A report is taken only when
                            // its source is not "VLC", at least 300 ms have passed since the user
                            // last changed volume, the value is numeric and it lies in 0–200.
                            var inCooldown = (dic.GetValueOrDefault("VolumeSource") as string) != "VLC"
                                && (DateTime.UtcNow - _lastUserVolumeChangeUtc).TotalMilliseconds >= 300;
                            var valueChanged = inCooldown && dic["VolumeChanged"] is int or double or float or long;
                            if (valueChanged)
                            {
                                double newVal = Convert.ToDouble(dic["VolumeChanged"]);
                                if (newVal >= 0 && newVal <= 200)
                                    MediaPlayerSwitch.Volume = newVal;
                            }
                        }
                    }
                    else if (dic["VlcMediaPlayer"]?.Equals("EndReached") ?? false)
                    {
                        // End of media clears the playing and buffering flags and tries to move on
                        // to the next episode or sibling file, treating the current one as
                        // completed.
                        MediaPlayerSwitch.IsEnd = true;
                        MediaPlayerSwitch.IsPlaying = false;
                        MediaPlayerSwitch.IsBuffering = false;
                        _ = TryAutoPlayNextEpisodeAsync();
                    }
                    else if (dic["VlcMediaPlayer"]?.Equals("EncounteredError") ?? false)
                    {
                        MediaPlayerSwitch.IsError = true;
                        MediaPlayerSwitch.IsPlaying = false;
                        MediaPlayerSwitch.IsBuffering = false;
                    }
                }
                else if (dic.ContainsKey("FFMediaPlayer"))
                {
                    // Flyleaf finished opening the media. It ends any switch, clears buffering and
                    // releases the lock. The first open of a media also marks it started, sends
                    // the video ratio when IsOptimum is set and applies the saved volume.
                    if (dic["FFMediaPlayer"]?.Equals("OpenCompleted") ?? false)
                    {
                        IsSwitchingEpisode = false;
                        MediaPlayerSwitch.IsBuffering = false;
                        ReleaseNextEpisodeSwitch();
                        if (!MediaPlayerSwitch.IsStart)
                        {
                            MediaPlayerSwitch.IsStart = true;
                            MarkPlaybackReadyForProgressSave();
                            RaisePropertyChanged(nameof(IsNextEpisodeButtonEnabled));
                            if (App.GlobalVariable.SettingConstant.IsOptimum)
                            {
                                var video = dic.GetValueOrDefault("Video") as FlyleafLib.MediaPlayer.Video;
                                if (video is not null && video.Width > 0 && video.Height > 0)
                                {
                                    var ratio = video.Width * 1d / video.Height;
                                    WindowPublish(new()
                                    {
                                        {"WidthHeightRatio", ratio }
                                    });
                                }
                            }
                            ApplySavedVolumeToPlayer();
                        }
                        // Flyleaf audio streams are loaded once per media. IsAudioLoaded is
                        // cleared again on quality and episode switches.
                        if (dic.GetValueOrDefault("Streams") is ObservableCollection<AudioStream> audioStream && !MediaPlayerSwitch.IsAudioLoaded)
                        {
                            MediaPlayerSwitch.IsAudioLoaded = true;
                            MediaPlayerSwitch.AudioDelaySecond = 0;
                            var isHls = _qualityLst?.IsHls ?? false;
                            var builtinTracks = audioStream.Cast<AudioStream>().Select(media => MediaToAudioModel(media, FileInfo.file_name, isHls)).ToList();
                            LoadAudioTracks(builtinTracks);
                        }
                    }
                }
                else if (dic.ContainsKey("MediaPlay"))
                {
                    // Media start request. When "SaveProgressBeforeSwitch" is present, the old
                    // media's progress is saved and playback paused before any state is replaced.
                    var hasSaveBeforeSwitch = dic.ContainsKey("SaveProgressBeforeSwitch");
                    if (dic.GetValueOrDefault("FileInfo") is FileInfoModel fileInfo)
                    {
                        if (dic.GetValueOrDefault("QualityLst") is QualityLstModel qualityLst)
                        {
                            if (hasSaveBeforeSwitch)
                                await SaveProgressBeforeSwitchAsync();
                            // Because the handler may be on any thread after the await, the bound
                            // state is set directly when already on the UI thread and through
                            // Dispatcher.Invoke otherwise.
                            if (Application.Current?.Dispatcher?.CheckAccess() == true)
                            {
                                FileInfo = fileInfo;
                                MediaPlayerSwitch.IsError = false;
                                MediaPlayerSwitch.IsBuffering = true;
                                ApplySelectedQualityForDisplay(qualityLst, fileInfo);
                                WindowPublish(new Dictionary<string, object> { { "Title", fileInfo.file_name } });
                            }
                            else
                            {
                                Application.Current?.Dispatcher?.Invoke(() =>
                                {
                                    FileInfo = fileInfo;
                                    MediaPlayerSwitch.IsError = false;
                                    MediaPlayerSwitch.IsBuffering = true;
                                    ApplySelectedQualityForDisplay(qualityLst, fileInfo);
                                    WindowPublish(new Dictionary<string, object> { { "Title", fileInfo.file_name } });
                                });
                            }

                            // The old progress is saved first, then window state is set on the UI
                            // thread. Starting playback then continues asynchronously.
                            _ = InitializeAndPlayAsync(fileInfo, qualityLst, hasSaveBeforeSwitch);
                        }
                    }
                }
                else if (dic.ContainsKey("SliderProgress"))
                {
                    // Stores the slider the view sent back for the drag check in the time handler.
                    if (dic["SliderProgress"] is Slider slider)
                        SliderProgress = slider;
                }
                else if (dic.GetValueOrDefault("WindowState") is WindowState obj)
                {
                    // Window state reported by the window. When Maximized, the Full Screen menu
                    // item becomes "Exit Full Screen" with that action's shortcut. Other states
                    // restore the Full Screen label.
                    MediaPlayerSwitch.WindowState = obj;
                    var mi = MenuSelection.MenuSelection?.FirstOrDefault(x => x.Header?.Contains("Full Screen") ?? false);
                    if (null != mi)
                        mi.Header = obj != WindowState.Maximized ? $"Full Screen (" + App.GlobalVariable.SettingConstant.ShortcutKeys?.FirstOrDefault(_ => _.Title == "Full Screen")?.Description + ")" : $"Exit Full Screen (" + App.GlobalVariable.SettingConstant.ShortcutKeys?.FirstOrDefault(_ => _.Title == "Exit Full Screen")?.Description + ")";
                }
                else if (dic.GetValueOrDefault("PlaySelectedEpisode") is Episode_listItem episode)
                {
                    // Episode picked from the episode list. An optional file chosen in the list
                    // overrides the automatic file choice.
                    var preferredFile = dic.GetValueOrDefault("PlayFile") as FileInfoModel;
                    _ = PlaySelectedEpisodeAsync(episode, preferredFile);
                }
                else if (dic.GetValueOrDefault("VideoInfo") is QualityItemModel videoInfo)//清晰度 设备间转换
                {
                    // Quality or device switch. The new URL is played from the current position.
                    // An audio file found beside an offline download is remembered for
                    // LoadAudioTracks, and audio loading is reset so the next track report reloads
                    // tracks.
                    VideoInfo = videoInfo;
                    var playUrl = VideoQualityHelper.ResolvePlaybackUrl(videoInfo);
                    _offlineAudioFile = VideoQualityHelper.FindOfflineAudioFile(playUrl);
                    MediaPlayerSwitch.IsBuffering = true;
                    WindowViewModelPublish(new Dictionary<string, object>
                    {
                        {"MediaPlayer","Play"},
                        {"Uri",playUrl },
                        {"seconds",MediaPlayerSwitch.MediaTime.TotalSeconds }//切换清晰度或设备 需要重新播放
                    });
                    MediaPlayerSwitch.IsAudioLoaded = false;
                    _loadedAudioTrackCount = 0;
                    // Republishes the previous audio list (a copy) so the selector keeps its
                    // entries until the new media reports tracks.
                    if (_currentAudioList?.Count > 0)
                        PublishAudioTrackList(_currentAudioList.ToList());
                    await Task.Delay(1000);
                }
                else if (dic.ContainsKey("RefreshQualityList"))
                {
                    var refreshAudioTracks = dic.ContainsKey("RefreshAudioTracks");
                    // Reloads the merged quality list of a completed offline download. The flag
                    // also republishes the audio list.
                    await RefreshMergedQualityListAsync(refreshAudioTracks);
                }
                else if (dic.GetValueOrDefault("AudioInfo") is AudioInfoModel audioInfo)
                {
                    // MPV HLS：按当前清晰度切换 HLS 音轨
                    if (IsMpv && (_qualityLst?.IsHls ?? false))
                    {
                        ApplyMpvHlsAudioSelection(audioInfo);
                        return;
                    }

                    if (IsFlyleaf && (_qualityLst?.IsHls ?? false))
                    {
                        // Looks up the playlist entry for the chosen track. Its URL is preferred,
                        // and the matcher's URL lookup is the fallback.
                        var matchedM3u8 = HlsAudioTrackMatcher.ResolveM3u8Item(audioInfo, _qualityLst);
                        var m3u8Url = matchedM3u8?.m3u8_url ?? HlsAudioTrackMatcher.ResolveM3u8Url(audioInfo, _qualityLst);
                        // When the matcher prefers external HLS audio, the engine is asked to
                        // switch HLS audio with whatever URL, map, name, master URL and embedded
                        // id could be found.
                        if (HlsAudioTrackMatcher.ShouldPreferExternalHlsAudio(audioInfo))
                        {
                            audioInfo.IsSelected = true;
                            var hlsSwitchPayload = new Dictionary<string, object>
                            {
                                {"MediaPlayer", "SwitchHlsAudio"}
                            };
                            if (!string.IsNullOrWhiteSpace(m3u8Url))
                                hlsSwitchPayload["PreferredHlsAudioUrl"] = m3u8Url;
                            if (matchedM3u8 is not null)
                            {
                                hlsSwitchPayload["PreferredHlsAudioMap"] = matchedM3u8.map;
                                hlsSwitchPayload["PreferredHlsAudioName"] = matchedM3u8.name ?? matchedM3u8.desc ?? string.Empty;
                            }
                            if (VideoInfo is not null)
                            {
                                var masterPlaybackUrl = VideoQualityHelper.ResolvePlaybackUrl(VideoInfo);
                                // Only an http(s) master URL is passed, so local file paths are
                                // not sent as the HLS master.
                                if (masterPlaybackUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                                    hlsSwitchPayload["HlsMasterUrl"] = masterPlaybackUrl;
                            }
                            if (TryGetStreamTrackId(audioInfo.url, out var embeddedTrackId))
                                hlsSwitchPayload["EmbeddedTrackId"] = embeddedTrackId;
                            WindowViewModelPublish(hlsSwitchPayload);
                            return;
                        }
                        if (TryGetStreamTrackId(audioInfo.url, out var id))
                        {
                            var switchPayload = new Dictionary<string, object>
                            {
                                {"MediaPlayer", "SetAudioTrack"},
                                {"ID", id}
                            };
                            // Embedded track switch on Flyleaf HLS. The playlist URL, when known,
                            // goes along as FallbackUri.
                            if (!string.IsNullOrWhiteSpace(m3u8Url))
                                switchPayload["FallbackUri"] = m3u8Url;
                            WindowViewModelPublish(switchPayload);
                        }
                        return;
                    }
                    if (audioInfo.url is string url)
                    {
                        WindowViewModelPublish(new Dictionary<string, object>
                        {
                            {"MediaPlayer","AddSlave" },
                            {"Uri",url }
                        });
                    }
                    else if (TryGetStreamTrackId(audioInfo.url, out int id))
                    {
                        WindowViewModelPublish(new Dictionary<string, object>
                        {
                            { "MediaPlayer", "SetAudioTrack" },
                            { "ID", id }
                        });
                    }
                }
                else
                {
                    // Messages with a single control key, handled only when none of the keys above
                    // matched.
                    if (dic.GetValueOrDefault("IsFocusMode") is bool isFocusMode)
                    {
                        // A request to enter focus mode is ignored while the overlay holds the
                        // controls visible. Leaving focus mode is still applied.
                        if (_overlayKeepControlsVisible && isFocusMode)
                            return;
                        MediaPlayerSwitch.IsFocusMode = isFocusMode;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>
                        {
                            {nameof(MediaPlayerSwitch.IsFocusMode),MediaPlayerSwitch.IsFocusMode }
                        }));
                    }
                    else if (dic.GetValueOrDefault("OverlayKeepControlsVisible") is bool overlayKeepControlsVisible)
                    {
                        _overlayKeepControlsVisible = overlayKeepControlsVisible;
                        operationTime = DateTime.Now;
                        // Holding the controls visible counts as activity and forces focus mode
                        // off, and the subtitle view is told so.
                        if (overlayKeepControlsVisible && MediaPlayerSwitch.IsFocusMode)
                        {
                            MediaPlayerSwitch.IsFocusMode = false;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>
                            {
                                {nameof(MediaPlayerSwitch.IsFocusMode),false }
                            }));
                        }
                    }
                    else if (dic.GetValueOrDefault(nameof(MediaPlayerSwitch.Brightness)) is double brightness)
                    {
                        var targetBrightness = (float)brightness;
                        // Changes smaller than 0.01 are ignored, so a slider echoing the same
                        // value does not resend brightness.
                        if (Math.Abs(MediaPlayerSwitch.Brightness - targetBrightness) < 0.01f)
                            return;
                        MediaPlayerSwitch.Brightness = targetBrightness;
                        WindowViewModelPublish(new Dictionary<string, object>
                        {
                            { "MediaPlayer",nameof(MediaPlayerSwitch.Brightness) },
                            { "Brightness",MediaPlayerSwitch.Brightness }
                        });
                    }
                    else if (dic.GetValueOrDefault("AudioDelay") is int audioDelaySecond)
                    {
                        MediaPlayerSwitch.AudioDelaySecond = audioDelaySecond;
                        WindowViewModelPublish(new Dictionary<string, object>
                        {
                            {"MediaPlayer",$"AudioDelay" },
                            {"AudioDelay",MediaPlayerSwitch.AudioDelaySecond }
                        });
                    }
                    else if (dic.GetValueOrDefault("NetworkCaching") is uint networkCachingSecond)
                    {
                        MediaPlayerSwitch.NetworkCachingSecond = networkCachingSecond;
                        WindowViewModelPublish(new Dictionary<string, object>
                        {
                            {"MediaPlayer",$"NetworkCaching" },
                            {"NetworkCaching",MediaPlayerSwitch.NetworkCachingSecond }
                        });
                    }
                    else if (dic.GetValueOrDefault(nameof(MediaPlayerSwitch.IsPosition)) is bool isPosition)
                    {
                        // Position mode pauses the engine when set and resumes it when cleared,
                        // through the "Pause" flag.
                        MediaPlayerSwitch.IsPosition = isPosition;
                        WindowViewModelPublish(new Dictionary<string, object>
                        {
                            { "MediaPlayer","Pause" },
                            { "Pause",isPosition }
                        });
                    }
                    else if (dic.ContainsKey("BorwserStart"))
                    {
                        // The "BorwserStart" key is matched as spelled. It returns the Flyleaf
                        // window to Normal and does nothing for other engines.
                        if (IsFlyleaf)
                        {
                            MediaPlayerSwitch.WindowState = WindowState.Normal;
                            WindowPublish(new Dictionary<string, object> { { "TrackWidth", MediaPlayerSwitch.WindowState } });
                        }
                    }
                    else if (dic.ContainsKey("Close"))
                    {
                        WindowPublish(new Dictionary<string, object> { { "Close", null } });
                    }
                    else if (dic.TryGetValue("SyncPlayerVolume", out var volumeVal) && TryParseVolume(volumeVal, out int syncedVolume))
                    {
                        // Volume from elsewhere in the app is applied to the bound state for
                        // non-Flyleaf engines only.
                        if (!IsFlyleaf)
                            MediaPlayerSwitch.Volume = syncedVolume;
                    }
                    else if (dic.GetValueOrDefault(nameof(MediaPlayerSwitch.HasTip)) is TipType hasTip)
                    {
                        // Setting the tip type raises HasTipChanged, which builds the matching tip
                        // text.
                        MediaPlayerSwitch.HasTip = hasTip;
                    }
                }
            }
        }

        /// <summary>
        /// 将音轨信息发布给音轨选择页（适用于内置音轨与 HLS 线路）
        /// 没有选中项时默认选中第一条
        /// </summary>
        void PublishAudioTrackList(List<AudioInfoModel> audioList)
        {
            // Nothing is published without items or a loaded file. The items are changed in place:
            // file name filled, HLS metadata applied, then offline and downloaded selection marks
            // applied.
            if (audioList is null || audioList.Count == 0 || null == FileInfo)
                return;

            var fileName = string.IsNullOrWhiteSpace(FileInfo.file_name)
                ? string.Empty
                : FileInfo.file_name;
            foreach (var item in audioList)
            {
                if (string.IsNullOrWhiteSpace(item.video_file_name))
                    item.video_file_name = fileName;
            }

            // HLS：用清晰度 hls_audio_list 补全音轨信息
            if (_qualityLst?.IsHls ?? false)
            {
                var hlsAudioList = _qualityLst.hls_audio_list;
                if (hlsAudioList is { Count: > 0 })
                    HlsAudioTrackMatcher.ApplyHlsMetadata(audioList, _qualityLst);
            }

            // 离线下载缓存播放时，优先按用户下载时选择的音轨标记选中项
            ApplyOfflineDownloadedAudioSelection(audioList);
            VideoQualityHelper.ApplyDownloadedAudioMarks(audioList, VideoInfo);

            // Runs after every other selection step, so the first item is selected only when none
            // of them selected anything.
            if (audioList.All(x => !x.IsSelected) && audioList.FirstOrDefault() is { } firstItem)
                firstItem.IsSelected = true;

            _currentAudioList = audioList;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.PlayerView, new()
            {
                { "CtrVideoAudio", audioList }
            }));
        }

        /// <summary>
        /// 将 MPV 播放器音轨信息转换为 AudioInfoModel
        /// </summary>
        static AudioInfoModel MpvTrackToAudioModel(PlayerTrackInfo mpvTrack, string file_name, bool isHls)
        {
            var codec = mpvTrack.Codec ?? string.Empty;
            string resolvedChannel = mpvTrack.Channels switch
            {
                1 => "mono",
                2 => "stereo",
                6 => "5.1",
                8 => "7.1",
                > 0 => mpvTrack.Channels.ToString(),
                _ => string.Empty
            };
            if (!string.IsNullOrWhiteSpace(mpvTrack.ChannelLayout))
            {
                var layout = mpvTrack.ChannelLayout.Trim().ToLowerInvariant();
                if (layout.Contains("7.1")) resolvedChannel = "7.1";
                else if (layout.Contains("6.1")) resolvedChannel = "6.1";
                else if (layout.Contains("5.1")) resolvedChannel = "5.1";
                else if (layout.Contains("5.0")) resolvedChannel = "5.0";
                else if (layout.Contains("stereo") || layout == "2") resolvedChannel = "stereo";
                else if (layout.Contains("mono") || layout == "1") resolvedChannel = "mono";
            }
            var title = mpvTrack.Title;
            // Without a title, one is built from codec, channel label and layout. Example: codec
            // "eac3", 6 channels, layout "5.1(side)" gives channel "5.1" and title "eac3 5.1
            // 5.1(side)".
            if (string.IsNullOrWhiteSpace(title))
                title = string.Join(" ", new[] { codec, resolvedChannel, mpvTrack.ChannelLayout }.Where(s => !string.IsNullOrWhiteSpace(s)));

            // url carries the MPV track id, which TryGetStreamTrackId later reads back for
            // SetAudioTrack. String hash codes differ between process runs in .NET, so the codec
            // value can only be compared within the running process.
            var audioInfo = new AudioInfoModel()
            {
                IsOrg = title?.ToUpper().Contains("(ORG)") ?? false,
                lang = !string.IsNullOrWhiteSpace(mpvTrack.Language) ? mpvTrack.Language : "und",
                format = codec,
                channel = resolvedChannel,
                bitrate = string.Empty,
                frequency = (mpvTrack.SampleRate / 1000) > 0 ? $"{mpvTrack.SampleRate / 1000}" : string.Empty,
                url = mpvTrack.Id,
                video_file_name = file_name,
                description = title,
                codec = string.IsNullOrWhiteSpace(codec) ? default(int?) : codec.ToLowerInvariant().GetHashCode(),
                IsSelected = mpvTrack.IsSelected,
                IsExternalTrack = mpvTrack.IsExternal,
                ExternalUrl = mpvTrack.ExternalUrl,
            };
            if (isHls)
            {
                var map = HlsAudioTrackMatcher.ExtractMapFromDescription(title);
                if (null != map)
                    audioInfo.map = map;
            }

            // 解析编码格式（从描述或codec名）
            var descLower = $"{title} {codec} {mpvTrack.ChannelLayout}".ToLowerInvariant();
            if (descLower.Contains("eac3") || descLower.Contains("ec-3") || descLower.Contains("e-ac-3"))
                audioInfo.format = "eac3";
            else if (descLower.Contains("truehd"))
                audioInfo.format = "truehd";
            else if (descLower.Contains("dts"))
                audioInfo.format = "dts";
            else if (descLower.Contains("ac3") || descLower.Contains("ac-3"))
                audioInfo.format = "ac3";
            else if (descLower.Contains("opus"))
                audioInfo.format = "opus";
            else if (descLower.Contains("flac"))
                audioInfo.format = "flac";
            else if (descLower.Contains("aac"))
                audioInfo.format = "aac";

            // 解析声道布局
            if (descLower.Contains("7.1"))
                audioInfo.channel = "7.1";
            else if (descLower.Contains("6.1"))
                audioInfo.channel = "6.1";
            else if (descLower.Contains("5.1"))
                audioInfo.channel = "5.1";
            else if (descLower.Contains("5.0"))
                audioInfo.channel = "5.0";
            else if (descLower.Contains("stereo"))
                audioInfo.channel = "stereo";
            else if (descLower.Contains("mono"))
                audioInfo.channel = "mono";

            return audioInfo;
        }

        /// <summary>
        /// MPV HLS 音轨切换：内嵌音轨按 ID 切换，否则按匹配到的 m3u8 切换 HLS 音轨。
        /// </summary>
        void ApplyMpvHlsAudioSelection(AudioInfoModel audioInfo)
        {
            // A numeric track id means an embedded MPV track, switched by id. Everything else is
            // treated as an HLS rendition.
            if (TryGetStreamTrackId(audioInfo.url, out var id))
            {
                WindowViewModelPublish(new Dictionary<string, object>
                {
                    { "MediaPlayer", "SetAudioTrack" },
                    { "ID", id }
                });
                return;
            }
            var matchedM3u8 = HlsAudioTrackMatcher.ResolveM3u8Item(audioInfo, _qualityLst);
            // The HLS URL is taken in this order: the track's own HlsM3u8Url, a string url, the
            // matched playlist entry, then the matcher's URL lookup.
            var m3u8Url = audioInfo.HlsM3u8Url ?? audioInfo.url as string
                ?? matchedM3u8?.m3u8_url
                ?? HlsAudioTrackMatcher.ResolveM3u8Url(audioInfo, _qualityLst);
            audioInfo.IsSelected = true;

            var mpvPayload = new Dictionary<string, object>
            {
                { "MediaPlayer", "SwitchHlsAudio" }
            };
            if (!string.IsNullOrWhiteSpace(m3u8Url))
                mpvPayload["PreferredHlsAudioUrl"] = m3u8Url;
            if (matchedM3u8 is not null)
            {
                mpvPayload["PreferredHlsAudioMap"] = matchedM3u8.map;
                mpvPayload["PreferredHlsAudioName"] = matchedM3u8.name ?? matchedM3u8.desc ?? string.Empty;
            }
            else if (!string.IsNullOrWhiteSpace(audioInfo.description))
            {
                mpvPayload["PreferredHlsAudioName"] = audioInfo.description;
            }
            // The language comes from the matched entry, else from the track. "und" or blank is
            // not sent, so the engine is not asked to match an undefined language.
            var targetLang = !string.IsNullOrWhiteSpace(matchedM3u8?.lang)
                ? matchedM3u8.lang
                : audioInfo.lang;
            if (!string.IsNullOrWhiteSpace(targetLang) && !targetLang.Equals("und", StringComparison.OrdinalIgnoreCase))
                mpvPayload["PreferredHlsAudioLang"] = targetLang;
            if (VideoInfo is not null)
            {
                var xplayerUrl = VideoQualityHelper.ResolvePlaybackUrl(VideoInfo);
                if (xplayerUrl?.StartsWith("http", StringComparison.OrdinalIgnoreCase) == true)
                    mpvPayload["HlsMasterUrl"] = xplayerUrl;
            }
            WindowViewModelPublish(mpvPayload);
        }

        /// <summary>
        /// 把 m3u8 中未匹配到任何已有音轨的环绕声音轨补充进音轨列表，
        /// 并与已存在的外挂音轨合并。
        /// </summary>
        void AppendMpvSurroundHlsAudioOptions(List<AudioInfoModel> tracks)
        {
            // Adds surround HLS renditions that no existing track matched. External entries are
            // removed first and merged back: each is either paired with a new rendition or
            // appended at the end, so no external entry appears twice.
            var m3u8Audios = HlsAudioTrackMatcher.GetM3u8AudioList(_qualityLst);
            if (m3u8Audios.Count == 0)
                return;

            var externalExisting = tracks.Where(x => x.IsExternalTrack).ToList();
            tracks.RemoveAll(x => x.IsExternalTrack);

            // Collects the playlist entries already represented by embedded tracks, so only
            // unmatched renditions are added.
            var matchedM3u8 = new HashSet<QualityItemModel>();
            foreach (var existing in tracks)
            {
                var m3u8 = HlsAudioTrackMatcher.MatchAudioWithM3u8Item(existing, m3u8Audios);
                if (m3u8 != null) matchedM3u8.Add(m3u8);
            }

            foreach (var m3u8 in m3u8Audios)
            {
                if (string.IsNullOrWhiteSpace(m3u8.m3u8_url))
                    continue;
                if (matchedM3u8.Contains(m3u8))
                    continue;
                // Counts as surround when more than two channels are declared, the format is a
                // surround codec, or the layout names 5.1, 6.1 or 7.1. Stereo-only renditions are
                // skipped.
                var isSurround = m3u8.channels > 2
                                 || IsSurroundFormatName(m3u8.format)
                                 || m3u8.channel_layout?.Contains("5.1") == true
                                 || m3u8.channel_layout?.Contains("6.1") == true
                                 || m3u8.channel_layout?.Contains("7.1") == true;
                if (!isSurround)
                    continue;

                var audioInfo = new AudioInfoModel()
                {
                    lang = !string.IsNullOrWhiteSpace(m3u8.lang) ? m3u8.lang : "und",
                    format = m3u8.format ?? string.Empty,
                    channel = !string.IsNullOrWhiteSpace(m3u8.channel_layout) ? m3u8.channel_layout : "5.1",
                    url = m3u8.m3u8_url,
                    HlsM3u8Url = m3u8.m3u8_url,
                    description = m3u8.name ?? m3u8.desc,
                    video_file_name = FileInfo?.file_name,
                    add_time = FileInfo?.add_time ?? 0,
                };
                HlsAudioTrackMatcher.EnhanceAudioInfoWithM3u8(audioInfo, m3u8);
                // Pairs the rendition with an existing external entry by equal URL, then by an
                // ExternalUrl containing "<quality>.m3u8", then by equal format and compatible
                // language.
                var matchedExternal = externalExisting.FirstOrDefault(e =>
                    HlsAudioUrlEquals(e.ExternalUrl, m3u8.m3u8_url))
                    ?? (!string.IsNullOrWhiteSpace(m3u8.quality)
                        ? externalExisting.FirstOrDefault(e =>
                            (e.ExternalUrl?.IndexOf(m3u8.quality + ".m3u8", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0)
                        : null)
                    ?? externalExisting.FirstOrDefault(e =>
                        string.Equals(e.format, audioInfo.format, StringComparison.OrdinalIgnoreCase)
                        && HlsLangEquals(e.lang, audioInfo.lang));
                if (matchedExternal is not null)
                {
                    // The paired entry is consumed so it cannot pair twice. Its url, external
                    // flag, URL and selection move onto the new rendition.
                    externalExisting.Remove(matchedExternal);
                    audioInfo.url = matchedExternal.url;
                    audioInfo.IsExternalTrack = true;
                    audioInfo.ExternalUrl = matchedExternal.ExternalUrl;
                    audioInfo.IsSelected = matchedExternal.IsSelected;
                }
                tracks.Add(audioInfo);
            }

            tracks.AddRange(externalExisting);
        }

        /// <summary>
        /// "eac3", "ec3", "dts", "truehd" and "atmos" match anywhere in the name, while AC-3 must
        /// be the whole name. Examples: "EAC3" gives true, "ac-3" true, "aac" false.
        /// </summary>
        static bool IsSurroundFormatName(string? format)
        {
            if (string.IsNullOrWhiteSpace(format))
                return false;
            var value = format.Trim().ToLowerInvariant();
            return value.Contains("eac3") || value.Contains("ec3")
                   || value == "ac3" || value == "ac-3"
                   || value.Contains("dts")
                   || value.Contains("truehd")
                   || value.Contains("atmos");
        }

        /// <summary>
        /// Two URLs are equal when they match as text ignoring case, or when their paths match and
        /// their "quality" query values match. Hosts are not compared. Example:
        /// "…/a.m3u8?quality=hi&amp;t=1" equals "…/a.m3u8?t=2&amp;quality=HI". A relative or
        /// malformed URL makes Uri throw, which returns false.
        /// </summary>
        static bool HlsAudioUrlEquals(string? left, string? right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return false;
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                var leftUri = new Uri(left);
                var rightUri = new Uri(right);
                if (!string.Equals(leftUri.AbsolutePath, rightUri.AbsolutePath, StringComparison.OrdinalIgnoreCase))
                    return false;
                static string QualityOf(string query) =>
                    Regex.Match(query, @"[?&]quality=([^&]+)", RegexOptions.IgnoreCase).Groups[1].Value;
                return string.Equals(QualityOf(leftUri.Query), QualityOf(rightUri.Query), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Missing languages count as "und". Beyond exact equality, codes of two or more letters
        /// match by prefix: "en" equals "eng", but "e" does not match "eng".
        /// </summary>
        static bool HlsLangEquals(string? left, string? right)
        {
            var leftLang = (left ?? "und").Trim().ToLowerInvariant();
            var rightLang = (right ?? "und").Trim().ToLowerInvariant();
            if (leftLang == rightLang)
                return true;
            return leftLang.Length >= 2 && rightLang.Length >= 2
                                        && (leftLang.StartsWith(rightLang) || rightLang.StartsWith(leftLang));
        }

        /// <summary>
        /// 音轨加载完成后，设置播放界面
        /// </summary>
        /// <param name="videoRatio">视频宽高比</param>
        /// <param name="builtinTracks">内嵌音轨列表</param>
        int _loadedAudioTrackCount;
        /// <summary>
        /// Audio file saved beside an offline HLS download. LoadAudioTracks adds it once and clears
        /// it.
        /// </summary>
        string? _offlineAudioFile;
        void HandleTracksLoaded(double? videoRatio, List<AudioInfoModel> builtinTracks)
        {
            // The first track report of a media marks it started, ends any episode switch, sends
            // the video ratio when IsOptimum is set and applies the saved volume.
            if (!MediaPlayerSwitch.IsStart)
            {
                MediaPlayerSwitch.IsStart = true;
                MarkPlaybackReadyForProgressSave();
                RaisePropertyChanged(nameof(IsNextEpisodeButtonEnabled));
                if (IsSwitchingEpisode)
                {
                    IsSwitchingEpisode = false;
                    ReleaseNextEpisodeSwitch();
                }
                if (App.GlobalVariable.SettingConstant.IsOptimum &&
                    videoRatio is { } ratio && ratio > 0)
                {
                    // Invoke is used because track reports can arrive on the publisher's thread,
                    // while the window message must come from the UI thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        WindowPublish(new()
                        {
                            { "WidthHeightRatio", ratio }
                        });
                    });
                }
                ApplySavedVolumeToPlayer();
            }

            // Audio loads on the first report of a media. Later reports reload only for MPV and
            // only when more tracks appear: MPV reporting 1 track and then 3 reloads, while a
            // second VLC report is ignored.
            var init = !MediaPlayerSwitch.IsAudioLoaded;
            // MPV：仅在解析出的音轨条数超过已加载条数时重新加载音轨
            if (!init)
            {
                if (!IsMpv)
                    return;
                if (builtinTracks.Count <= _loadedAudioTrackCount)
                    return;
            }
            MediaPlayerSwitch.IsAudioLoaded = true;
            if (init)
                MediaPlayerSwitch.AudioDelaySecond = 0;
            _loadedAudioTrackCount = builtinTracks.Count;

            LoadAudioTracks(builtinTracks);
        }

        /// <summary>
        /// 加载音轨：区分 HLS 线路（直接使用清晰度列表中的 m3u8 音轨）与普通 MP4 线路（通过服务端接口查询）
        /// </summary>
        /// <param name="internalTracks">媒体模块解析到的内嵌音轨</param>
        void LoadAudioTracks(List<AudioInfoModel> internalTracks)
        {
            // The audio an HLS download saved beside its video is added once the video has loaded.
            if (_offlineAudioFile is { } audioFile)
            {
                _offlineAudioFile = null;
                WindowViewModelPublish(new Dictionary<string, object>
                {
                    {"MediaPlayer","AddSlave" },
                    {"Uri",audioFile }
                });
            }
            if (_qualityLst?.IsHls ?? false)
            {
                // HLS tracks get the file's name and add time, are deduplicated and are ordered by
                // numeric id, with non-numeric ids last. MPV also gets the surround HLS options.
                internalTracks.ForEach(x =>
                {
                    x.add_time = FileInfo.add_time;
                    x.video_file_name = FileInfo.file_name;
                });
                var hlsTracks = HlsAudioTrackMatcher.DeduplicateAudioTracks(internalTracks)
                                                    .OrderBy(x => x.url is int id ? id : int.MaxValue)
                                                    .ToList();
                if (IsMpv)
                    AppendMpvSurroundHlsAudioOptions(hlsTracks);
                PublishAudioTrackList(hlsTracks);
            }
            else
            {
                /* 非 HLS 线路：向服务端请求视频音轨列表，与内嵌音轨合并展示 */
                FbInterface.Video_audio_listAsync(FileInfo.fid_original).ContinueWith(t =>
                {
                    var serverAudio = IFHandle.Analyze<List<AudioInfoModel>>(t.Result, out CodeMsgModel _, "list");
                    List<AudioInfoModel> audioList = new();

                    if (internalTracks.Count > 0)
                    {
                        internalTracks.ForEach(x => x.add_time = FileInfo.add_time);
                        audioList.AddRange(internalTracks);
                    }
                    if (serverAudio?.Count > 0)
                    {
                        serverAudio.ForEach(x =>
                        {
                            x.video_file_name = FileInfo.file_name;
                            // Server frequencies like "48000Hz" become kHz integers ("48", and
                            // "44100Hz" gives "44"). Unparsable or sub-kHz values become empty.
                            if (!string.IsNullOrWhiteSpace(x.frequency))
                                x.frequency = int.TryParse(x.frequency.Replace("Hz", ""), out int value) ? ((value / 1000) > 0 ? $"{value / 1000}" : string.Empty) : string.Empty;
                        });
                        audioList.AddRange(serverAudio);
                    }

                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        PublishAudioTrackList(audioList);
                    });
                });
            }
        }

        async Task RefreshMergedQualityListAsync(bool refreshAudioTracks = false)
        {
            // Runs only for files with a completed offline download, merging that download's
            // qualities into the list.
            if (null == FileInfo || !VideoQualityHelper.HasCompletedOfflineDownload(FileInfo.fid_original))
                return;

            var merged = await VideoQualityHelper.TryFetchMergedQualityListAsync(FileInfo, _qualityLst).ConfigureAwait(true);
            if (merged?.list == null || merged.list.Count == 0)
                return;

            var current = VideoInfo;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                VideoQualityHelper.PrepareQualityListForDisplay(merged, FileInfo.file_name);
                _qualityLst = merged;
                // The quality playing now is looked up in the merged list. Without one, the list's
                // own selected item is used. The match becomes the single selected item and
                // VideoInfo.
                var selected = current != null
                    ? DownloadQualityMatcher.FindMatchingListItem(merged.list, current)
                    : merged.list.FirstOrDefault(x => x.IsSelected);
                if (selected is not null)
                {
                    foreach (var item in merged.list)
                        item.IsSelected = ReferenceEquals(item, selected);
                    VideoInfo = selected;
                }
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.PlayerView, new()
                {
                    { "CtrVideoQuality", merged }
                }));
            });

            // Republishing lets ApplyDownloadedAudioMarks and the offline selection run again
            // against the refreshed VideoInfo.
            if (!refreshAudioTracks || _currentAudioList == null || _currentAudioList.Count == 0)
                return;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PublishAudioTrackList(_currentAudioList.ToList());
            });
        }

        void ApplyOfflineDownloadedAudioSelection(List<AudioInfoModel> audioList)
        {
            // Only for a downloaded quality. The download record is found by the local path, or by
            // the download URL when no local path is set.
            if (audioList.Count == 0 || null == FileInfo || VideoInfo?.IsDownloaded != true)
                return;

            var download = VideoQualityHelper.FindCompletedDownloadByPath(
                string.IsNullOrWhiteSpace(VideoInfo.LocalFilePath) ? VideoInfo.download_url : VideoInfo.LocalFilePath);
            if (null == download)
                return;

            var selectedValues = download.SelectedHlsAudioValues?
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList() ?? new List<string>();
            // The saved HLS audio choices come first, and the recorded audio language is used when
            // there are none. The first value matching a track's language or description selects
            // that track alone. Example: a saved "eng" with tracks lang "jpn" and "eng" selects
            // the second.
            if (selectedValues.Count == 0 && !string.IsNullOrWhiteSpace(download.AudioLanguage))
                selectedValues.Add(download.AudioLanguage);

            foreach (var lang in selectedValues)
            {
                var match = audioList.FirstOrDefault(x =>
                    string.Equals(x.lang, lang, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.description, lang, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                    continue;
                foreach (var item in audioList)
                    item.IsSelected = false;
                match.IsSelected = true;
                return;
            }
        }

        void MediaPlayerSwitch_IsBufferingChanged()
        {
            // The buffering timer runs only while buffering. Leaving buffering also removes a
            // choppy-video tip already shown.
            BufferingTimer.Enabled = MediaPlayerSwitch.IsBuffering;
            if (!MediaPlayerSwitch.IsBuffering && MediaPlayerSwitch.HasTip == TipType.Hoppy)
                MediaPlayerSwitch.HasTip = TipType.None;
        }

        void MediaPlayerSwitch_HasTipChanged()
        {
            // Builds the tip text for the new tip type. Items with Type 1 carry the texts
            // TipOperationCommand matches ("switch resolution", the cross, "Jump").
            switch (MediaPlayerSwitch.HasTip)
            {
                // 清空提示文本
                case TipType.None:
                    _openingTipTimer.Stop();
                    _openingTipShownAt = DateTime.MinValue;
                    MediaPlayerSwitch.TipText = new();
                    break;
                case TipType.Hoppy:
                    _openingTipTimer.Stop();
                    _openingTipShownAt = DateTime.MinValue;
                    MediaPlayerSwitch.TipText = new()
                    {
                        new(){ Text="Video choppy,"},
                        new(){ Text="switch resolution", Type=1},
                        new(){ Text="❌", Type=1}
                    };
                    break;
                case TipType.Opening:
                    // The resume tip records when it appeared and restarts the 5 s check timer. It
                    // reads FileInfo.video_progress, which TryApplyMediaPlay has set before
                    // raising this tip.
                    _openingTipShownAt = DateTime.UtcNow;
                    _openingTipTimer.Stop();
                    _openingTipTimer.Start();
                    MediaPlayerSwitch.TipText = new()
                    {
                        new(){ Text="Continue"},
                        new(){ Text=FileInfo.video_progress.seconds},
                        new(){ Text="s,"},
                        new(){ Text="Jump", Type=1},
                        new(){ Text="to Start"}
                    };
                    break;
            }
        }

        void OpeningTipTimer_Tick(object sender, EventArgs e)
        {
            // The timer stops itself once another tip replaced the resume tip.
            if (MediaPlayerSwitch.HasTip != TipType.Opening)
            {
                _openingTipTimer.Stop();
                return;
            }
            if (PlayerTipLifecycleRules.ShouldDismissOnPlaybackProgress(true, _openingTipShownAt, DateTime.UtcNow))
                MediaPlayerSwitch.HasTip = TipType.None;
        }

        void BufferingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread. The tip is requested from the window only if buffering
            // is still going on at the time the timer elapses.
            if (MediaPlayerSwitch.IsBuffering)
            {
                WindowPublish(new Dictionary<string, object>
                {
                    { "HasTip",TipType.Hoppy }
                });
            }
        }

        /// <summary>
        /// 音轨对象转音轨模型
        /// 区分 mpv、ffmpeg 与 vlc 三种来源
        /// </summary>
        /// <param name="media"></param>
        public static AudioInfoModel MediaToAudioModel(object media, string file_name, bool isHls = false)
        {
            var model = new AudioInfoModel();
            // 优先处理 MPV 轨道
            if (media is PlayerTrackInfo mpvTrack)
            {
                return MpvTrackToAudioModel(mpvTrack, file_name, isHls);
            }
            if (media is MediaTrack mediaTrack)
            {
                // format 仅从 Description 里解析
                model = new AudioInfoModel()
                {
                    IsOrg = mediaTrack.Description?.ToUpper().Contains("(ORG)") ?? false,
                    lang = !string.IsNullOrWhiteSpace(mediaTrack.Language) ? mediaTrack.Language : "und",
                    format = string.Empty,
                    channel = $"{mediaTrack.Data.Audio.Channels}",
                    bitrate = string.Empty,
                    frequency = (mediaTrack.Data.Audio.Rate / 1000) > 0 ? $"{mediaTrack.Data.Audio.Rate / 1000}" : string.Empty,
                    url = mediaTrack.Id,
                    video_file_name = file_name,
                    description = mediaTrack.Description,
                    codec = (int)mediaTrack.Codec,
                };
                if (isHls)
                {
                    var map = HlsAudioTrackMatcher.ExtractMapFromDescription(mediaTrack.Description);
                    if (null != map)
                        model.map = map;
                }
                var source = mediaTrack.Description?.ToLower();
                if (null != source)
                {
                    //解析编码格式
                    if (source.Contains("eac3"))
                        model.format = "eac3";
                    else if (source.Contains("aac"))
                        model.format = "aac";
                    else if (source.Contains("ac3"))
                        model.format = "ac3";
                    else if (source.Contains("dts"))
                        model.format = "dts";
                    else if (source.Contains("atmos"))
                        model.format = "atmos";
                    else if (source.Contains("flac"))
                        model.format = "flac";
                    else if (source.Contains("mp2"))
                        model.format = "mp2";
                    else if (source.Contains("mp3"))
                        model.format = "mp3";
                    else if (source.Contains("opus"))
                        model.format = "opus";
                    else if (source.Contains("pcm_s24le"))
                        model.format = "pcm_s24le";
                    else if (source.Contains("truehd"))
                        model.format = "truehd";
                    else if (source.Contains("vorbis"))
                        model.format = "vorbis";
                    else if (source.Contains("wmav2"))
                        model.format = "wmav2";
                    //解析声音布局
                    if (source.Contains("3,0"))
                        model.channel = "3,0";
                    else if (source.Contains("4.0"))
                        model.channel = "4.0";
                    else if (source.Contains("5.0"))
                        model.channel = "5.0";
                    else if (source.Contains("5.1"))
                        model.channel = "5.1";
                    else if (source.Contains("6.1"))
                        model.channel = "6.1";
                    else if (source.Contains("7.1"))
                        model.channel = "7.1";
                    else if (source.Contains("mono"))
                        model.channel = "mono";
                    else if (source.Contains("quad"))
                        model.channel = "quad";
                    else if (source.Contains("stereo"))
                        model.channel = "stereo";
                    //解析码率
                    if (!isHls)
                    {
                        // A numeric token just before a "b/s" token is kept as written: "English
                        // 640 kb/s" gives "640 KB/S". Otherwise the track bitrate is divided by
                        // 1024 per unit step: 192000 gives "187 KB/S".
                        var bitrateParsed = false;
                        if (mediaTrack.Description != null && mediaTrack.Description.Contains("b/s"))
                        {
                            string[] args = mediaTrack.Description.Split(" ");
                            var index = Array.FindIndex(args, x => x.Contains("b/s"));
                            if (index > 0 && double.TryParse(args[index - 1], out double num))
                            {
                                model.bitrate = args[index - 1] + " " + args[index].ToUpper();
                                bitrateParsed = true;
                            }
                        }
                        if (!bitrateParsed && mediaTrack.Bitrate > 0)
                        {
                            var units = new[] { "B/S", "KB/S", "MB/S", "GB/S" };
                            uint count = mediaTrack.Bitrate;
                            var arrayIndex = 0;
                            while (count >= 1024 && arrayIndex < (units.Length - 1))
                            {
                                arrayIndex++;
                                count /= 1024;
                            }
                            model.bitrate = $"{count} {units[arrayIndex]}";
                        }
                    }
                    //解析频率
                    if (source.Contains("khz"))
                    {
                        // A token containing "khz" with a number in it overrides the frequency:
                        // "48khz" gives "48". In "48 khz" the token "khz" alone fails to parse, so
                        // the computed value stays.
                        if (double.TryParse(source.Split(" ").First(x => x.ToLower().Contains("khz")).Replace("khz", string.Empty), out double value))
                            model.frequency = $"{value}";
                    }
                }
            }
            else if (media is AudioStream audioStream)
            {
                // The description is taken from the title metadata, then the comment, then a join
                // of codec, layout and kHz. With no metadata entries it stays null.
                string description = null;
                if (audioStream.Metadata?.Count > 0)
                {
                    var title = audioStream.Metadata.FirstOrDefault(x => x.Key.Equals("title", StringComparison.OrdinalIgnoreCase)).Value;
                    var comment = audioStream.Metadata.FirstOrDefault(x => x.Key.Equals("comment", StringComparison.OrdinalIgnoreCase)).Value;
                    if (!string.IsNullOrWhiteSpace(title))
                        description = title;
                    else if (!string.IsNullOrWhiteSpace(comment))
                        description = comment;
                    else
                    {
                        var parts = new List<string>();
                        if (!string.IsNullOrWhiteSpace(audioStream.Codec))
                            parts.Add(audioStream.Codec);
                        if (!string.IsNullOrWhiteSpace(audioStream.ChannelLayoutStr))
                            parts.Add(audioStream.ChannelLayoutStr);
                        if (audioStream.SampleRate > 0)
                            parts.Add($"{audioStream.SampleRate / 1000}kHz");
                        if (parts.Count > 0)
                            description = string.Join(" ", parts);
                    }
                }

                // channel 回退：优先使用 Metadata 中的 channel_layout，其次使用
                // audioStream.ChannelLayoutStr（真实声道布局，如 "5.1"），
                // 绝不可用 Channels 数字（如 "6"）作为声道布局字符串
                var channelLayout = audioStream.Metadata?.FirstOrDefault(x => x.Key.Equals("channel_layout", StringComparison.OrdinalIgnoreCase)).Value;
                var channelFallback = "stereo"; // 无任何信息时保底立体声
                if (!string.IsNullOrWhiteSpace(channelLayout))
                {
                    channelFallback = channelLayout;
                }
                else if (!string.IsNullOrWhiteSpace(audioStream.ChannelLayoutStr))
                {
                    // FlyLeaf 提供的标准声道布局字符串（如 "5.1"、"stereo"）
                    var layoutLower = audioStream.ChannelLayoutStr.ToLowerInvariant();
                    // A layout string that names a known multichannel, mono or quad layout is kept
                    // as given. Example: "5.1(side)" stays "5.1(side)", and a description later
                    // mentioning "5.1" turns it into "5.1".
                    if (layoutLower.Contains("5.1") || layoutLower.Contains("6.1") || layoutLower.Contains("7.1") ||
                        layoutLower.Contains("5.0") || layoutLower.Contains("4.0") || layoutLower.Contains("3.0") ||
                        layoutLower.Contains("mono")  || layoutLower.Contains("quad"))
                    {
                        channelFallback = audioStream.ChannelLayoutStr;
                    }
                    else if (audioStream.Channels == 1)
                    {
                        channelFallback = "mono";
                    }
                    else
                    {
                        channelFallback = "stereo";
                    }
                }
                else if (audioStream.Channels == 1)
                {
                    channelFallback = "mono";
                }

                // 额外从 description 文本中解析声音布局（如 Metadata 中无 channel_layout）
                var descriptionLower = description?.ToLowerInvariant();
                if (descriptionLower != null)
                {
                    if (descriptionLower.Contains("7.1"))
                        channelFallback = "7.1";
                    else if (descriptionLower.Contains("6.1"))
                        channelFallback = "6.1";
                    else if (descriptionLower.Contains("5.1"))
                        channelFallback = "5.1";
                    else if (descriptionLower.Contains("5.0"))
                        channelFallback = "5.0";
                    else if (descriptionLower.Contains("4.0"))
                        channelFallback = "4.0";
                    else if (descriptionLower.Contains("3,0") || descriptionLower.Contains("3.0"))
                        channelFallback = "3.0";
                    else if (descriptionLower.Contains("mono"))
                        channelFallback = "mono";
                    else if (descriptionLower.Contains("quad"))
                        channelFallback = "quad";
                    else if (descriptionLower.Contains("stereo"))
                        channelFallback = "stereo";
                }

                // A track counts as original when any metadata value contains "ORG". The language
                // comes from metadata, else from the stream's language. url is the stream index
                // used for SetAudioTrack.
                model = new AudioInfoModel()
                {
                    IsOrg = audioStream.Metadata?.Any(x => !string.IsNullOrWhiteSpace(x.Value) && x.Value.ToUpper().Contains("ORG")) ?? false,
                    lang = audioStream.Metadata?.FirstOrDefault(x => x.Key.Equals("language", StringComparison.OrdinalIgnoreCase)).Value is { } value
                    && !string.IsNullOrWhiteSpace(value) ? value : audioStream.Language.IdSubLanguage,
                    format = ParseFormatFromDescription(description, audioStream.Codec),
                    channel = channelFallback,
                    bitrate = string.Empty,
                    frequency = (audioStream.SampleRate / 1000) > 0 ? $"{audioStream.SampleRate / 1000}" : string.Empty,
                    url = audioStream.StreamIndex,
                    video_file_name = file_name,
                    description = description,
                    codec = default(int?),
                };
                if (isHls)
                {
                    var map = HlsAudioTrackMatcher.ExtractMapFromDescription(description);
                    if (null != map)
                        model.map = map;
                }
                if (!isHls)
                {
                    // Bitrate follows the same rule as the LibVLC branch, except that the text is
                    // the comment metadata and the fallback is the stream's BitRate.
                    var commentValue = audioStream.Metadata?.FirstOrDefault(x => x.Key.Equals("comment", StringComparison.OrdinalIgnoreCase)).Value;
                    var bitrateParsed = false;
                    if (commentValue != null && commentValue.Contains("b/s"))
                    {
                        string[] args = commentValue.Split(" ");
                        var index = Array.FindIndex(args, x => x.Contains("b/s"));
                        if (index > 0 && double.TryParse(args[index - 1], out double num))
                        {
                            model.bitrate = args[index - 1] + " " + args[index].ToUpper();
                            bitrateParsed = true;
                        }
                    }
                    if (!bitrateParsed && audioStream.BitRate > 0)
                    {
                        var units = new[] { "B/S", "KB/S", "MB/S", "GB/S" };
                        long count = audioStream.BitRate;
                        var arrayIndex = 0;
                        while (count >= 1024 && arrayIndex < (units.Length - 1))
                        {
                            arrayIndex++;
                            count /= 1024;
                        }
                        model.bitrate = $"{count} {units[arrayIndex]}";
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// 从音轨描述文本解析格式，其次使用编码名
        /// </summary>
        static string ParseFormatFromDescription(string description, string codec)
        {
            // Description text is tested first, and the codec name only when no family is found in
            // it. An unknown codec is returned lowercased as it is: codec "FLAC" with no
            // description gives "flac".
            var src = description?.ToLowerInvariant();
            if (src != null)
            {
                if (src.Contains("eac3") || src.Contains("ec3")) return "eac3";
                if (src.Contains("aac"))   return "aac";
                if (src.Contains("ac3"))   return "ac3";
                if (src.Contains("dts"))   return "dts";
                if (src.Contains("atmos")) return "atmos";
                if (src.Contains("flac"))  return "flac";
                if (src.Contains("mp3"))   return "mp3";
                if (src.Contains("opus"))  return "opus";
            }
            if (!string.IsNullOrWhiteSpace(codec))
            {
                var c = codec.ToLowerInvariant();
                if (c.Contains("eac3") || c.Contains("ec3")) return "eac3";
                if (c.Contains("aac"))  return "aac";
                if (c.Contains("ac3"))  return "ac3";
                if (c.Contains("dts"))  return "dts";
                return c;
            }
            return string.Empty;
        }

        /// <summary>
        /// Numeric ids (int, long, double) are cast to int, and a double is truncated (2.9 gives
        /// 2). Other values are parsed from their text: "3" gives 3, and an m3u8 URL gives false,
        /// which sends URL-based tracks down the URL paths.
        /// </summary>
        static bool TryGetStreamTrackId(object url, out int id)
        {
            id = 0;
            if (url is int value)
            {
                id = value;
                return true;
            }
            if (url is long longValue)
            {
                id = (int)longValue;
                return true;
            }
            if (url is double doubleValue)
            {
                id = (int)doubleValue;
                return true;
            }
            return null != url && int.TryParse($"{url}", out id);
        }

        /// <summary>
        /// Reads a cache percentage from a float, double or int. NaN and any other type, null
        /// included, report no value.
        /// </summary>
        static bool TryGetBufferingCachePercent(object value, out float cachePercent)
        {
            switch (value)
            {
                case float floatValue:
                    cachePercent = floatValue;
                    return !float.IsNaN(floatValue);
                case double doubleValue:
                    cachePercent = (float)doubleValue;
                    return !double.IsNaN(doubleValue);
                case int intValue:
                    cachePercent = intValue;
                    return true;
                default:
                    cachePercent = 0;
                    return false;
            }
        }

        /// <summary>
        /// During a switch, periodic saves stay off until the new media reports playback. The rule
        /// decides whether playback starts before or after the episode and sibling contexts load.
        /// Those loads use ConfigureAwait(false), so Play itself always goes through the
        /// dispatcher.
        /// </summary>
        async Task InitializeAndPlayAsync(FileInfoModel fileInfo, QualityLstModel qualityLst, bool isMediaSwitch = false)
        {
            if (isMediaSwitch)
                _suppressProgressSave = true;
            var playFirst = PlayerLocalPlaybackRules.ShouldStartPlaybackBeforeEpisodeContext();
            if (!playFirst)
            {
                await InitializeTvEpisodeContextAsync(fileInfo).ConfigureAwait(false);
                await InitializeSiblingFileContextAsync(fileInfo).ConfigureAwait(false);
            }
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                IsNextEpisodeClickEnabled = true;
                ApplyMediaPlay(fileInfo, qualityLst);
            });
            if (playFirst)
            {
                await InitializeTvEpisodeContextAsync(fileInfo).ConfigureAwait(false);
                await InitializeSiblingFileContextAsync(fileInfo).ConfigureAwait(false);
            }
        }

        async Task SaveProgressBeforeSwitchAsync()
        {
            // Suppresses periodic saves first, so no tick writes during the switch, then saves the
            // old media with listeners notified, then pauses it.
            _suppressProgressSave = true;
            await PersistPlaybackProgressAsync(notifyListeners: true).ConfigureAwait(false);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                WindowViewModelPublish(new Dictionary<string, object>
                {
                    {"MediaPlayer","Pause" }
                });
            });
        }

        void MarkPlaybackReadyForProgressSave()
        {
            _suppressProgressSave = false;
        }

        /// <summary>
        /// Reports a position only for a file with a positive fid_original and a positive time. An
        /// unknown length falls back to the time: time 90 and length 0 give length 90.
        /// </summary>
        bool TryGetPlaybackPosition(out int timeSeconds, out int lengthSeconds)
        {
            timeSeconds = 0;
            lengthSeconds = 0;
            if (null == FileInfo || FileInfo.fid_original <= 0)
                return false;
            timeSeconds = (int)MediaPlayerSwitch.MediaTime.TotalSeconds;
            if (timeSeconds <= 0)
                return false;
            lengthSeconds = (int)MediaPlayerSwitch.MediaLength.TotalSeconds;
            if (lengthSeconds <= 0)
                lengthSeconds = timeSeconds;
            return true;
        }

        /// <summary>
        /// A file counts as watched when marked completed or when at most five minutes remain.
        /// Example: length 3000 and time 2750 leave 250 s, which gives 1. A length that fell back
        /// to the time leaves 0 s, which also gives 1.
        /// </summary>
        static int CalculatePlaybackOver(int lengthSeconds, int timeSeconds, bool markCompleted)
        {
            if (markCompleted)
                return 1;
            return lengthSeconds - timeSeconds <= 5 * 60 ? 1 : 0;
        }

        /// <summary>
        /// The whole progress model is replaced. last_time is seconds since 1970-01-01 UTC.
        /// </summary>
        void SyncFileVideoProgress(int timeSeconds, int lengthSeconds, int over)
        {
            // 重新赋值整个进度 model
            FileInfo.video_progress = new()
            {
                seconds = timeSeconds,
                runtime = lengthSeconds,
                last_time = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds,
                over = over
            };
        }

        void PersistPlaybackProgressFireAndForget(bool notifyListeners = true, bool markCompleted = false)
        {
            _ = PersistPlaybackProgressAsync(notifyListeners, markCompleted);
        }

        /// <summary>
        /// 保存当前播放进度
        /// </summary>
        /// <param name="notifyListeners">是否通知其他页面</param>
        /// <param name="markCompleted">是否标记为已看完</param>
        Task PersistPlaybackProgressAsync(bool notifyListeners = true, bool markCompleted = false)
        {
            if (!TryGetPlaybackPosition(out var timeSeconds, out var lengthSeconds))
                return Task.CompletedTask;

            var over = CalculatePlaybackOver(lengthSeconds, timeSeconds, markCompleted);
            SyncFileVideoProgress(timeSeconds, lengthSeconds, over);

            return VideoProgressHelper.SavePlaybackProgressForFileAsync(
                FileInfo,
                lengthSeconds,
                timeSeconds,
                _eventAggregator,
                notifyListeners);
        }

        async Task InitializeTvEpisodeContextAsync(FileInfoModel fileInfo)
        {
            try
            {
                VideoQualityHelper.ApplyOfflineEpisodeBind(fileInfo);
                // The context gets ApplyEpisodeContextToUi as a callback and it is applied once
                // more on the UI thread after loading. A failure still refreshes next-item
                // availability from whatever state exists.
                await _tvEpisodeContext.InitializeAsync(fileInfo, ApplyEpisodeContextToUi).ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(ApplyEpisodeContextToUi);
            }
            catch (Exception ex)
            {
                _ = ex;
                await Application.Current.Dispatcher.InvokeAsync(RefreshNextEpisodeAvailability);
            }
        }

        void ApplyEpisodeContextToUi()
        {
            // Safe to call from any thread: it runs inline on the UI thread or when there is no
            // Application, and is posted otherwise. The episode list is published only when its
            // button is shown.
            void Apply()
            {
                RefreshNextEpisodeAvailability();
                var bind = FileInfo?.bind_imdb_info;
                var hasContext = _tvEpisodeContext.HasEpisodeContext;
                var episode = bind?.episode ?? 0;
                var bindImdbId = bind?.imdb_id;
                var bindParent = bind?.parent_imdb_id ?? bind?.parent_imdb_info?.imdb_id;
                var bindType = bind?.type ?? 0;
                ShowEpisodeListButton = PlayerEpisodeContextRules.ShouldShowEpisodeListButton(
                    hasContext,
                    episode,
                    bindImdbId,
                    bindParent,
                    bindType);
                if (ShowEpisodeListButton)
                    PublishEpisodeList();
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                Apply();
                return;
            }
            if (dispatcher.CheckAccess())
                Apply();
            else
                dispatcher.InvokeAsync(Apply);
        }

        public void RefreshEpisodeList() => PublishEpisodeList();

        void PublishEpisodeList()
        {
            // Passes this instance as PlayerOwner together with the file and the current episode,
            // for the episode list control.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.PlayerView, new()
            {
                { "CtrVideoEpisode", null },
                { "PlayerOwner", this},
                { "FileInfo", FileInfo },
                { "Episode", _tvEpisodeContext.CurrentEpisode }
            }));
        }

        async Task InitializeSiblingFileContextAsync(FileInfoModel fileInfo)
        {
            try
            {
                // Failures loading siblings are swallowed, and availability is then not refreshed
                // from this path.
                await _siblingFileContext.InitializeAsync(fileInfo).ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(RefreshNextEpisodeAvailability);
            }
            catch (Exception)
            {
            }
        }

        void RefreshNextEpisodeAvailability()
        {
            // The rule uses the current episode's imdb id to choose between episode navigation and
            // the next sibling file.
            if (PlayerNextPlaybackRules.ShouldUseEpisodeNavigation(_tvEpisodeContext.CurrentEpisode?.imdb_id))
                HasNextEpisode = _tvEpisodeContext.HasNextEpisode();
            else
                HasNextEpisode = _siblingFileContext.HasNextFile(FileInfo);
        }

        void UpdateShowNextEpisodeButton()
        {
            ShowNextEpisodeButton = HasNextEpisode;
        }

        void LockNextEpisodeClick()
        {
            // Lock and release pair: ReleaseNextEpisodeSwitch clears the busy flag and unlocks the
            // click in one step, and is used wherever a switch finishes.
            IsNextEpisodeClickEnabled = false;
        }

        void UnlockNextEpisodeClick()
        {
            if (!IsNextEpisodeClickEnabled)
                IsNextEpisodeClickEnabled = true;
        }

        void ReleaseNextEpisodeSwitch()
        {
            _isPlayingNextEpisode = false;
            UnlockNextEpisodeClick();
        }

        Task TryAutoPlayNextEpisodeAsync()
        {
            // End-of-media path. It uses the same switch as the button but always marks the
            // finished file completed.
            if (PlayerNextPlaybackRules.ShouldIgnoreNextRequest(_isPlayingNextEpisode))
                return Task.CompletedTask;
            return PlayNextEpisodeAsync(treatAsCompleted: true);
        }


        async Task PlaySelectedEpisodeAsync(Episode_listItem episode, FileInfoModel preferredFile = null)
        {
            // Ignored while another switch runs, without a current file, or for a null episode.
            // When no file can be chosen, a message dialog is shown instead.
            if (PlayerNextPlaybackRules.ShouldIgnoreNextRequest(_isPlayingNextEpisode) || null == FileInfo || null == episode)
                return;
            var playFile = preferredFile ?? TheaterPlaybackHelper.SelectPreferredFile(episode.file_list ?? Enumerable.Empty<FileInfoModel>());
            if (null == playFile)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        { "Msg", new CodeMsgModel() { code = 0, msg = Lang.TheaterDetailNoFiles } }
                    }, null);
                });
                return;
            }
            // Picking the file already playing does nothing. This check comes before the lock, so
            // nothing needs releasing.
            if (IsSamePlayingFile(playFile))
                return;

            _tvEpisodeContext.SetCurrentEpisode(episode);
            LockNextEpisodeClick();
            _isPlayingNextEpisode = true;
            IsSwitchingEpisode = true;
            // Current file, play state, position and quality are captured so any failure below can
            // restore and resume the old media.
            var currentFile = FileInfo;
            var wasPlaying = MediaPlayerSwitch.IsPlaying;
            var resumeSeconds = MediaPlayerSwitch.MediaTime.TotalSeconds;
            var resumeQuality = VideoInfo;
            var playStarted = false;
            try
            {
                await PersistPlaybackProgressAsync(notifyListeners: true).ConfigureAwait(false);
                // The server is asked about fid_original when positive, else fid. With neither
                // positive, the old media is restored.
                var fileId = playFile.fid_original > 0 ? playFile.fid_original : playFile.fid;
                if (fileId <= 0)
                {
                    await ResumePlaybackAfterFailedEpisodeSwitchAsync(currentFile, resumeQuality, resumeSeconds, wasPlaying).ConfigureAwait(false);
                    return;
                }
                var serverInfo = await FbInterface.File_infoAsync(fileId).ConfigureAwait(false);
                var resolved = IFHandle.Analyze<FileInfoModel>(serverInfo, out CodeMsgModel infoMsg, "file");
                if (null == resolved)
                {
                    await ResumePlaybackAfterFailedEpisodeSwitchAsync(currentFile, resumeQuality, resumeSeconds, wasPlaying).ConfigureAwait(false);
                    return;
                }
                TvEpisodePlaybackContext.ApplySubscribeContext(resolved, currentFile);
                var (qualityLst, qualityMsg) = await VideoQualityHelper.FetchQualityListAsync(resolved).ConfigureAwait(false);
                if (!VideoQualityHelper.IsApiSuccess(qualityMsg) || null == qualityLst)
                {
                    await ResumePlaybackAfterFailedEpisodeSwitchAsync(currentFile, resumeQuality, resumeSeconds, wasPlaying).ConfigureAwait(false);
                    return;
                }
                await PrepareEpisodeSwitchPlaybackAsync().ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    playStarted = TryApplyMediaPlay(resolved, qualityLst);
                });
                if (!playStarted)
                {
                    await ResumePlaybackAfterFailedEpisodeSwitchAsync(currentFile, resumeQuality, resumeSeconds, wasPlaying).ConfigureAwait(false);
                    return;
                }
                // After a successful start, the rule chooses between moving the episode window
                // around the picked episode and rebuilding the context from the resolved file and
                // then setting the current episode.
                if (PlayerNextPlaybackRules.ShouldReloadSurroundingEpisodesAfterPickerSelect(episode.imdb_id))
                    await _tvEpisodeContext.RelocateToEpisodeAsync(episode).ConfigureAwait(false);
                else
                {
                    await InitializeTvEpisodeContextAsync(resolved).ConfigureAwait(false);
                    _tvEpisodeContext.SetCurrentEpisode(episode);
                }
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    RefreshNextEpisodeAvailability();
                    PublishEpisodeList();
                });
            }
            catch (Exception ex)
            {
                _ = ex;
                await ResumePlaybackAfterFailedEpisodeSwitchAsync(currentFile, resumeQuality, resumeSeconds, wasPlaying).ConfigureAwait(false);
            }
            finally
            {
                // The busy flag is cleared in finally only when the rule allows it for the given
                // start result. Otherwise playback events release it later.
                if (PlayerNextPlaybackRules.ShouldClearNextSwitchBusy(playStarted))
                    await Application.Current.Dispatcher.InvokeAsync(() => _isPlayingNextEpisode = false);
            }
        }

        bool IsSamePlayingFile(FileInfoModel playFile)
        {
            if (null == FileInfo)
                return false;
            // Same file when a positive fid_original matches or a positive fid matches. Zero ids
            // never match.
            return (playFile.fid_original > 0 && playFile.fid_original == FileInfo.fid_original)
                || (playFile.fid > 0 && playFile.fid == FileInfo.fid);
        }

        async Task PlayNextEpisodeAsync(bool treatAsCompleted)
        {
            if (PlayerNextPlaybackRules.ShouldIgnoreNextRequest(_isPlayingNextEpisode) || null == FileInfo)
                return;

            LockNextEpisodeClick();
            _isPlayingNextEpisode = true;
            IsSwitchingEpisode = true;
            var currentFile = FileInfo;
            var wasPlaying = MediaPlayerSwitch.IsPlaying;
            var resumeSeconds = MediaPlayerSwitch.MediaTime.TotalSeconds;
            var resumeQuality = VideoInfo;
            var playStarted = false;
            try
            {
                // The episode context is loaded first if it has no imdb id yet, so the next
                // episode can be found.
                if (!_tvEpisodeContext.HasEpisodeImdbId)
                    await InitializeTvEpisodeContextAsync(FileInfo).ConfigureAwait(false);

                // The rule decides whether the save must finish before the next file is resolved.
                // Either way it is written with the completed flag passed in.
                if (PlayerPlaybackEndRules.ShouldWaitForProgressSaveBeforeNextEpisode())
                    await PersistPlaybackProgressAsync(notifyListeners: true, markCompleted: treatAsCompleted).ConfigureAwait(false);
                else
                    PersistPlaybackProgressFireAndForget(notifyListeners: true, markCompleted: treatAsCompleted);

                FileInfoModel nextFile = null;
                // The next episode from the episode context is tried first, then the next sibling
                // file.
                if (_tvEpisodeContext.HasEpisodeContext)
                    nextFile = await _tvEpisodeContext.TryResolveNextEpisodeFileAsync(FileInfo).ConfigureAwait(false);
                if (null == nextFile)
                    nextFile = await _siblingFileContext.TryResolveNextFileAsync(FileInfo).ConfigureAwait(false);

                // With nothing next, the old media is left as it is and only the switch state is
                // cleared.
                if (null == nextFile)
                {
                    await Application.Current.Dispatcher.InvokeAsync(RefreshNextEpisodeAvailability);
                    await EndEpisodeSwitchAsync().ConfigureAwait(false);
                    return;
                }

                var (qualityLst, qualityMsg) = await VideoQualityHelper.FetchQualityListAsync(nextFile).ConfigureAwait(false);
                if (!VideoQualityHelper.IsApiSuccess(qualityMsg) || null == qualityLst)
                {
                    await ResumePlaybackAfterFailedEpisodeSwitchAsync(currentFile, resumeQuality, resumeSeconds, wasPlaying).ConfigureAwait(false);
                    return;
                }

                await PrepareEpisodeSwitchPlaybackAsync().ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    playStarted = TryApplyMediaPlay(nextFile, qualityLst);
                });

                if (!playStarted)
                {
                    await ResumePlaybackAfterFailedEpisodeSwitchAsync(currentFile, resumeQuality, resumeSeconds, wasPlaying).ConfigureAwait(false);
                    return;
                }

                // After a successful start, the current episode follows the new file, the episode
                // list is published and sibling files reload without waiting.
                _tvEpisodeContext.SyncCurrentEpisodeFromPlayingFile(nextFile);
                await Application.Current.Dispatcher.InvokeAsync(PublishEpisodeList);
                _ = InitializeSiblingFileContextAsync(nextFile);
            }
            catch (Exception ex)
            {
                _ = ex;
                await ResumePlaybackAfterFailedEpisodeSwitchAsync(currentFile, resumeQuality, resumeSeconds, wasPlaying).ConfigureAwait(false);
            }
            finally
            {
                if (PlayerNextPlaybackRules.ShouldClearNextSwitchBusy(playStarted))
                    await Application.Current.Dispatcher.InvokeAsync(() => _isPlayingNextEpisode = false);
            }
        }

        async Task PrepareEpisodeSwitchPlaybackAsync()
        {
            // 切换剧集前重置播放状态并暂停旧视频
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Flags are reset so the new media's first time or open report goes through the
                // first-start path again.
                MediaPlayerSwitch.IsEnd = false;
                MediaPlayerSwitch.IsError = false;
                MediaPlayerSwitch.IsStart = false;
                MediaPlayerSwitch.IsAudioLoaded = false;
                _loadedAudioTrackCount = 0;
                MediaPlayerSwitch.IsPlaying = false;
                // For VLC, the separate pause is sent only when the rule asks for it. The other
                // engines always get one, as an explicit pause or a plain toggle depending on the
                // rule.
                if (Engine == PlayerEngine.Vlc && !PlayerPlaybackEndRules.ShouldSendSeparatePauseBeforeVlcEpisodeSwitch())
                    return;
                if (PlayerPlaybackEndRules.ShouldSendExplicitPauseBeforeEpisodeSwitch())
                {
                    WindowViewModelPublish(new Dictionary<string, object>
                    {
                        {"MediaPlayer","Pause" },
                        {"Pause",true }
                    });
                }
                else
                {
                    WindowViewModelPublish(new Dictionary<string, object>
                    {
                        {"MediaPlayer","Pause" }
                    });
                }
            });
        }

        async Task ResumePlaybackAfterFailedEpisodeSwitchAsync(FileInfoModel currentFile, QualityItemModel resumeQuality, double resumeSeconds, bool wasPlaying)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The old file and the unlocked button are restored in every failure. The old
                // media is played again only if it was playing and its quality has a download URL
                // that resolves to a non-blank playback URL.
                FileInfo = currentFile;
                IsSwitchingEpisode = false;
                ReleaseNextEpisodeSwitch();
            });

            if (!wasPlaying || null == resumeQuality || string.IsNullOrWhiteSpace(resumeQuality.download_url))
                return;

            var playbackUrl = VideoQualityHelper.ResolvePlaybackUrl(resumeQuality);
            if (string.IsNullOrWhiteSpace(playbackUrl))
                return;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                VideoInfo = resumeQuality;
                MediaPlayerSwitch.IsEnd = false;
                MediaPlayerSwitch.IsError = false;
                MediaPlayerSwitch.IsBuffering = true;
                // Replays the old URL from the captured position with the buffering flag shown.
                WindowViewModelPublish(new Dictionary<string, object>
                {
                    {"MediaPlayer","Play"},
                    {"Uri",playbackUrl },
                    {"seconds",resumeSeconds }
                });
            });
        }

        async Task EndEpisodeSwitchAsync()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                IsSwitchingEpisode = false;
                ReleaseNextEpisodeSwitch();
                // Clears buffering only when the old media never started, so a media that is
                // playing keeps its state.
                if (!MediaPlayerSwitch.IsStart)
                    MediaPlayerSwitch.IsBuffering = false;
            });
        }

        void ApplyMediaPlay(FileInfoModel fileInfo, QualityLstModel qualityLst)
        {
            TryApplyMediaPlay(fileInfo, qualityLst);
        }

        /// <summary>
        /// The download matcher chooses first. If nothing is selected after it, a match by nonzero
        /// id, then nonzero sort, then equivalent quality label becomes the single selected item.
        /// </summary>
        static void PreserveCurrentQualitySelection(QualityLstModel qualityLst, QualityItemModel currentQuality)
        {
            if (currentQuality is null || qualityLst.list == null || qualityLst.list.Count == 0)
                return;
            DownloadQualityMatcher.ApplySelection(qualityLst.list, currentQuality);
            if (qualityLst.list.Any(x => x.IsSelected))
                return;
            var matched = qualityLst.list.FirstOrDefault(x =>
                (currentQuality.id != 0 && x.id == currentQuality.id) ||
                (currentQuality.sort != 0 && x.sort == currentQuality.sort))
                ?? qualityLst.list.FirstOrDefault(x =>
                    DownloadQualityMatcher.QualityLabelsEquivalent(x.quality, currentQuality.quality));
            if (matched is null)
                return;
            foreach (var item in qualityLst.list)
                item.IsSelected = ReferenceEquals(item, matched);
        }

        void ApplySelectedQualityForDisplay(QualityLstModel qualityLst, FileInfoModel fileInfo)
        {
            // Makes sure there is a usable list (never a null list) and prepares it for display
            // before it becomes _qualityLst. The default pick depends on the VIP check.
            qualityLst = VideoQualityHelper.EnsurePlaybackQualityList(fileInfo, qualityLst);
            qualityLst.list ??= new List<QualityItemModel>();
            VideoQualityHelper.PrepareQualityListForDisplay(qualityLst, fileInfo.file_name);
            _qualityLst = qualityLst;
            var matched = VideoQualityHelper.SelectDefaultQuality(qualityLst, App.GlobalVariable.UserInfo?.is_vip != 0);
            if (matched is not null)
            {
                VideoInfo = matched;
                VideoInfo.IsSelected = true;
            }
        }

        /// <summary>
        /// Decides the episode-list button from the file's bind info. When no context is loaded yet
        /// and the bind has an episode number, it also seeds the current episode from that bind
        /// info.
        /// </summary>
        void ApplyEpisodeButtonsFromLocalFile(FileInfoModel fileInfo)
        {
            VideoQualityHelper.ApplyOfflineEpisodeBind(fileInfo);
            var imdb = fileInfo.bind_imdb_info;
            var hasEpisodeContext = _tvEpisodeContext.HasEpisodeContext;
            var episodeNum = imdb?.episode ?? 0;
            var imdbId = imdb?.imdb_id;
            var parentImdb = imdb?.parent_imdb_id ?? imdb?.parent_imdb_info?.imdb_id;
            var imdbType = imdb?.type ?? 0;
            ShowEpisodeListButton = PlayerEpisodeContextRules.ShouldShowEpisodeListButton(
                hasEpisodeContext,
                episodeNum,
                imdbId,
                parentImdb,
                imdbType);
            if (!ShowEpisodeListButton)
                return;
            if (!_tvEpisodeContext.HasEpisodeContext && imdb != null && imdb.episode > 0)
            {
                _tvEpisodeContext.SetCurrentEpisode(new Episode_listItem
                {
                    imdb_id = imdb.imdb_id,
                    parent_imdb_id = imdb.parent_imdb_id ?? imdb.parent_imdb_info?.imdb_id,
                    title = imdb.title,
                    season = imdb.season,
                    episode = imdb.episode,
                    poster = imdb.poster,
                    description = imdb.description,
                    rating = imdb.rating,
                });
            }
            // TryApplyMediaPlay clears IsSwitchingEpisode only after this call, so during a switch
            // the list is not published here. The switch methods publish it after playback starts.
            if (!IsSwitchingEpisode)
                PublishEpisodeList();
        }

        bool TryApplyMediaPlay(FileInfoModel fileInfo, QualityLstModel qualityLst)
        {
            // Starting a media: the file and quality are set, the buttons updated, the quality
            // list sent to the view, and then Play is sent.
            FileInfo = fileInfo;
            ApplySelectedQualityForDisplay(qualityLst, fileInfo);
            ApplyEpisodeButtonsFromLocalFile(fileInfo);
            MediaPlayerSwitch.IsError = false;
            MediaPlayerSwitch.IsBuffering = true;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.PlayerView, new()
            {
                { "CtrVideoQuality", _qualityLst }
            }));
            // Without a quality item, or when the quota rule says to prompt, buffering is cleared,
            // the high-quality-unavailable dialog is shown and false is returned, so callers can
            // resume the old media.
            if (null == VideoInfo || PlayerHighQualityQuotaRules.ShouldPromptHighSpeedOverflow(VideoQualityHelper.HasPlayableSource(VideoInfo)))
            {
                MediaPlayerSwitch.IsBuffering = false;
                VideoQualityHelper.ShowHighQualityUnavailable(_dialog);
                return false;
            }
            bool isOnline = FileInfo.fid > 0;
            // Online files (fid > 0) that were watched start over: over 1 with seconds 1400
            // becomes seconds 0, so no resume tip appears. Offline files start at 0 every time.
            if (isOnline && FileInfo.video_progress is { over: 1 })
            {
                FileInfo.video_progress.seconds = 0;
                FileInfo.video_progress.over = 0;
            }
            int record = isOnline ? (FileInfo.video_progress?.seconds ?? 0) : 0;
            // A saved position above zero shows the resume tip and starts playback at that second.
            if (record > 0)
                MediaPlayerSwitch.HasTip = TipType.Opening;
            var playbackUrl = VideoQualityHelper.ResolvePlaybackUrl(VideoInfo);
            // Looks for an audio file saved beside an offline video at this URL. LoadAudioTracks
            // adds it after the video loads.
            _offlineAudioFile = VideoQualityHelper.FindOfflineAudioFile(playbackUrl);
            IsSwitchingEpisode = false;
            WindowViewModelPublish(new Dictionary<string, object>
            {
                {"MediaPlayer","Play"},
                {"Uri",playbackUrl },
                {"seconds",(double)record }
            });
            WindowPublish(new Dictionary<string, object> { { "Title", FileInfo.file_name } });
            // Only online files get the subtitle list, the subtitle content and a merged quality
            // refresh. That refresh is started without waiting.
            if (isOnline)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.PlayerView, new()
                {
                    { "CtrVideoSubtitle", null },
                    { "FileInfo", FileInfo },
                    { "VideoInfo", VideoInfo }
                }));
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.PlayerView, new()
                {
                    { "CtrSubtitleContent", null },
                    { "FileInfo", FileInfo },
                    { "VideoInfo", VideoInfo }
                }));
                RefreshMergedQualityListAsync(refreshAudioTracks: true);
            }
            RefreshNextEpisodeAvailability();
            return true;
        }

        static int GetSavedVolume()
        {
            // A missing or unparsable stored value gives 50.
            if (!int.TryParse(UserInfoDatabase.GetItem("Volume"), out int volume))
                return 50;
            return volume;
        }

        static bool TryParseVolume(object value, out int volume)
        {
            // Accepts int, double, float or long. Fractions are rounded with Math.Round's default
            // to-even rule: 48.5 gives 48 and 49.5 gives 50.
            switch (value)
            {
                case int intValue:
                    volume = intValue;
                    return true;
                case double doubleValue:
                    volume = (int)Math.Round(doubleValue);
                    return true;
                case float floatValue:
                    volume = (int)Math.Round(floatValue);
                    return true;
                case long longValue:
                    volume = (int)longValue;
                    return true;
                default:
                    volume = 0;
                    return false;
            }
        }

        void ApplySavedVolumeToPlayer()
        {
            // Puts the stored volume both in the bound state and into the engine, so a newly
            // opened media plays at the saved level.
            var volume = GetSavedVolume();
            MediaPlayerSwitch.Volume = volume;
            WindowViewModelPublish(new Dictionary<string, object>
            {
                {"MediaPlayer","Volume" },
                {"Volume",volume }
            });
        }

        void WindowViewModelPublish(Dictionary<string, object> dic)
        {
            // Playback orders go to the engine view model channel for the current Engine, and any
            // value other than FFmpeg or MPV goes to VLC.
            var channelName = Engine switch
            {
                PlayerEngine.FFmpeg => PrismManager.PlayerFFmpegWindowViewModel,
                PlayerEngine.Mpv => PrismManager.PlayerMpvWindowViewModel,
                _ => PrismManager.PlayerVlcWindowViewModel
            };
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(channelName, dic));
        }

        void WindowPublish(Dictionary<string, object> dic)
        {
            // Window orders (close, topmost, state, title, tips) go to the window channel for the
            // current Engine, with the same VLC default.
            var channelName = Engine switch
            {
                PlayerEngine.FFmpeg => PrismManager.PlayerFFmpegWindow,
                PlayerEngine.Mpv => PrismManager.PlayerMpvWindow,
                _ => PrismManager.PlayerVlcWindow
            };
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(channelName, dic));
        }

        static bool IsInteractiveControl(object source)
        {
            // Walks up from the event source. Visual elements use the visual parent, and other
            // elements such as Hyperlink, which is a ContentElement, use the logical parent. Any
            // interactive control on the way counts.
            for (DependencyObject element = source as DependencyObject; element != null; element = GetVisualOrLogicalParent(element))
            {
                if (element is ButtonBase or Slider or TextBoxBase or ComboBox or ListBoxItem or Popup or Hyperlink)
                    return true;
            }
            return false;
        }

        static DependencyObject GetVisualOrLogicalParent(DependencyObject element)
        {
            if (element is Visual)
                return VisualTreeHelper.GetParent(element);
            return LogicalTreeHelper.GetParent(element);
        }

    }
