/*
 * Drives a LibVLC media player for a playback window and connects it to the rest of the app
 * through Prism event messages. Window lifecycle and key presses arrive through
 * StateSwitchCommand, and playback requests arrive as keyed dictionaries in OnMessageReceived.
 * Native player events flow back as published messages after being marshalled to the UI
 * dispatcher. The LibVLC instance and player are created lazily, through one shared load task,
 * once the window reports Loaded; a Play request waits for that load and for the video surface
 * before it assigns media. A one-slot semaphore serializes play, pause and final disposal, and
 * IsEnd is rechecked after awaits so that work begun before Closing backs out.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Gma.System.MouseKeyHook;
using LibVLCSharp.Shared;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;

namespace ObroLio.ViewModels;

#pragma warning disable CA1416 // Validate platform compatibility
/// <summary>
/// Bindable view model for the playback window; replacing the player through the MediaPlayer
/// property raises change notification, so bindings see the new instance or null.
/// </summary>
class PlayerVlcWindowViewModel : BindableBase
{
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// Bound to the window's state; the Full Screen shortcuts switch it between Normal and
    /// Maximized, and the StateChanged command forwards it to the main player view model.
    /// </summary>
    private WindowState _windowState;
    public WindowState WindowState
    {
        get => _windowState;
        set => SetProperty(ref _windowState, value);
    }

    /// <summary>
    /// Set when playback ends and when the window closes; play, load and brightness steps check it
    /// and stop early, and a new Play request may clear it again.
    /// </summary>
    private bool _isEnd;
    public bool IsEnd
    {
        get => _isEnd;
        set => SetProperty(ref _isEnd, value);
    }

    /// <summary>
    /// Set by the Loaded command; the load task polls it before it creates LibVLC.
    /// </summary>
    private bool IsLoaded { get; set; }

    /// <summary>
    /// Owned here together with the player, and disposed with it on Closing.
    /// </summary>
    private LibVLC _libVlc;
    /// <summary>
    /// Guards creation and reset of the shared load task in EnsureMediaPlayerAsync.
    /// </summary>
    private readonly object _mediaPlayerLoadLock = new();
    /// <summary>
    /// Single-slot gate held by play, pause and the final native disposal, so a close waits for a
    /// running play to finish before the player is disposed.
    /// </summary>
    private readonly SemaphoreSlim _playGate = new(1, 1);

    private MediaPlayer _mediaPlayer;
    public MediaPlayer MediaPlayer
    {
        get => _mediaPlayer;
        set => SetProperty(ref _mediaPlayer, value);
    }

    /// <summary>
    /// Native handle of the playback window; the emergency-close hotkey uses it for its foreground
    /// and topmost checks and to post the close.
    /// </summary>
    public nint PlayerWindowHandle { get; set; }

    /// <summary>
    /// Whether the track list has been sent for the current media; each play resets it, so the
    /// first Playing event for each media publishes the tracks.
    /// </summary>
    private bool _tracksPublished;
    /// <summary>
    /// Last buffering state sent to the UI; null after a load means nothing has been sent yet, and
    /// Play sets it to true because it publishes Buffering=true itself.
    /// </summary>
    private bool? _lastPublishedBuffering;
    /// <summary>
    /// Inputs to the buffering decision: whether a video output exists, and the latest cache
    /// percentage reported by LibVLC.
    /// </summary>
    private bool _isVoutReady;
    private float _lastBufferingCachePercent;

    /// <summary>
    /// Lock around seeks that read Time and then write it, so two relative jumps cannot both start
    /// from the same old position.
    /// </summary>
    protected object monitor = new object();

    /// <summary>
    /// Set once the view reports its video surface ready; the completion source wakes a play that
    /// is waiting for the surface.
    /// </summary>
    private bool _videoViewReady;
    private TaskCompletionSource<bool> _videoViewReadyTcs;

    /// <summary>
    /// Media length in seconds as last published; each play resets it to 0, so the first
    /// LengthChanged for new media is always sent.
    /// </summary>
    public double duration = 0;

    /// <summary>
    /// Shared load task. It is kept after a successful load and cleared on any failure or early
    /// exit, so a later call starts a new load.
    /// </summary>
    private Task _mediaPlayerLoadTask;

    /// <summary>
    /// Newest requested brightness, read by the timer tick.
    /// </summary>
    private float _pendingBrightness = 1f;
    /// <summary>
    /// NaN means the player's current brightness is unknown, which forces the next apply to go
    /// through.
    /// </summary>
    private float _appliedBrightness = float.NaN;
    private bool _videoAdjustEnabled;
    private DispatcherTimer _brightnessApplyTimer;

    /// <summary>
    /// System-wide keyboard hook, live from Loaded until Closing, used only for the emergency close
    /// chord.
    /// </summary>
    private IKeyboardMouseEvents m_GlobalHook;

    public PlayerVlcWindowViewModel(IEventAggregator eventAggregator)
    {
        _eventAggregator = eventAggregator;
        // Only messages keyed to this view model are delivered, always on the UI thread, so the
        // handlers can touch bound properties directly.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(
            OnMessageReceived,
            ThreadOption.UIThread,
            false,
            msg => msg.Key.Equals(PrismManager.PlayerVlcWindowViewModel));

        // The parameter is either a lifecycle string from the window or a WPF KeyEventArgs from
        // the window's key handling.
        StateSwitchCommand = new DelegateCommand<object>(p =>
        {
            switch (p)
            {
                case string s:
                    switch (s)
                    {
                        case "Loaded":
                            // IsLoaded must be set before the load starts because the load task
                            // polls it; the load runs in the background and is not awaited here.
                            IsLoaded = true;
                            Subscribe();
                            _ = EnsureMediaPlayerAsync();
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerVlcWindow, new Dictionary<string, object>()
                            {
                                { "CtrPlayerView", null }
                            }));
                            break;
                        case "Closing":
                        {
                            // Teardown order matters. The hook goes first and IsEnd is set, so
                            // in-flight play and load steps abort. Adjustments are disabled and
                            // handlers detached while MediaPlayer is still non-null, because both
                            // helpers return early on null.
                            Unsubscribe();
                            IsEnd = true;
                            StopBrightnessTimer();
                            DisableVideoAdjustSafe();
                            DetachMediaPlayerEventHandlers();
                            Mouse.OverrideCursor = null;
                            // Stops further messages, so no new play can start against the cleared
                            // player.
                            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerVlcWindow, new Dictionary<string, object>()
                            {
                                { "Closing", null }
                            }));

                            // References are taken and the fields cleared on the UI thread. The
                            // native objects are then disposed on the thread pool after waiting on
                            // the play gate, so a PlayMediaAsync still running keeps them until it
                            // releases the gate.
                            var playerToDispose = MediaPlayer;
                            var libToDispose = _libVlc;
                            MediaPlayer = null;
                            _libVlc = null;

                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await _playGate.WaitAsync().ConfigureAwait(false);
                                    try
                                    {
                                        StopAndDisposeNative(playerToDispose, libToDispose);
                                    }
                                    finally
                                    {
                                        _playGate.Release();
                                    }
                                }
                                catch
                                {
                                }
                            });
                            break;
                        }
                        case "StateChanged":
                            // Reports the current window state, such as Normal or Maximized, to
                            // the main player view model.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                            {
                                { "WindowState", WindowState }
                            }));
                            break;
                    }

                    break;
                case System.Windows.Input.KeyEventArgs e:
                    // Key handling needs a player and the key setting enabled; otherwise the event
                    // is ignored.
                    if (e is not null && MediaPlayer is not null && App.GlobalVariable.SettingConstant.IsEnableKeys)
                    {
                        // While Alt is held WPF reports Key.System and puts the real key in
                        // SystemKey, so Alt+Enter yields Enter here.
                        var key = e.SystemKey == Key.None ? e.Key : e.SystemKey;
                        // A modifier pressed on its own forms no shortcut; the range LeftShift
                        // through RightAlt covers the six Shift, Ctrl and Alt keys.
                        if (key is >= Key.LeftShift and <= Key.RightAlt)
                        {
                            break;
                        }

                        // Builds the chord in a fixed order, Ctrl, Alt, Shift, then the key, with
                        // left and right modifiers folded together, so Ctrl+Shift+Right becomes
                        // [LeftCtrl, LeftShift, Right]. A stored shortcut must list its keys in
                        // the same order to match.
                        var keys = new List<Key>();
                        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                            keys.Add(Key.LeftCtrl);
                        if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                            keys.Add(Key.LeftAlt);
                        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                            keys.Add(Key.LeftShift);
                        keys.Add(key);
                        var shortcutKeys = App.GlobalVariable.SettingConstant.ShortcutKeys;
                        if (shortcutKeys is not null)
                        {
                            // Matching compares the JSON text of the pressed list with each named
                            // shortcut's Keys. A title that is not found serializes to null, which
                            // never equals an array, so that shortcut does not match.
                            var str = Newtonsoft.Json.JsonConvert.SerializeObject(keys);
                            if (str == Newtonsoft.Json.JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Play/Pause")?.Keys))
                            {
                                // Pause with no argument switches between playing and paused.
                                MediaPlayer.Pause();
                            }
                            else if (str == Newtonsoft.Json.JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Volume Up")?.Keys))
                            {
                                // Steps by 10 up to 200, so 195 becomes 200. The new volume is
                                // then pushed to the UI because the VolumeChanged handler
                                // publishes nothing.
                                MediaPlayer.Volume = Math.Min(MediaPlayer.Volume + 10, 200);
                                SyncVolumeToUi();
                            }
                            else if (str == Newtonsoft.Json.JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Volume Down")?.Keys))
                            {
                                // Floor at 0, so 5 becomes 0.
                                MediaPlayer.Volume = Math.Max(MediaPlayer.Volume - 10, 0);
                                SyncVolumeToUi();
                            }
                            else if (str == Newtonsoft.Json.JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Fast Forward")?.Keys))
                            {
                                lock (monitor)
                                {
                                    if (MediaPlayer is not null)
                                    {
                                        // Jumps 10 s, clamped to the length when it is known: Time
                                        // 55000 with Length 60000 gives 60000. When the length is
                                        // 0 or less there is no clamp.
                                        var len = MediaPlayer.Length;
                                        MediaPlayer.Time = len > 0L
                                            ? Math.Min(MediaPlayer.Time + 10000, len)
                                            : MediaPlayer.Time + 10000;
                                        SyncPlaybackTimeToUi();
                                    }
                                }
                            }
                            else if (str == Newtonsoft.Json.JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Rewind")?.Keys))
                            {
                                lock (monitor)
                                {
                                    if (MediaPlayer is not null)
                                    {
                                        // 4000 ms minus 10000 would be negative, so the result is
                                        // 0.
                                        MediaPlayer.Time = Math.Max(0L, MediaPlayer.Time - 10000L);
                                        SyncPlaybackTimeToUi();
                                    }
                                }
                            }
                            else if (str == Newtonsoft.Json.JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Full Screen")?.Keys))
                            {
                                // Full Screen only maximizes from Normal and Exit Full Screen only
                                // restores from Maximized, so repeated presses change nothing.
                                if (WindowState == WindowState.Normal)
                                {
                                    WindowState = WindowState.Maximized;
                                }
                            }
                            else if (str == Newtonsoft.Json.JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Exit Full Screen")?.Keys) &&
                                WindowState == WindowState.Maximized)
                            {
                                WindowState = WindowState.Normal;
                            }
                            // Sent for every key that reaches this point while shortcuts exist,
                            // whether or not it matched, to leave focus mode.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                            {
                                { "IsFocusMode", false }
                            }));
                        }
                    }
                    break;
                default:
                    break;
            }
        });
    }
    public DelegateCommand<object> StateSwitchCommand { get; set; }

    /// <summary>
    /// async void because it is an event callback. Each branch reads its arguments from the
    /// dictionary by key and ignores values of the wrong type.
    /// </summary>
    private async void OnMessageReceived(KeyDictionary message)
    {
        var parameters = message.Value;
        if (parameters is null)
            return;

        // Surface readiness arrives through the same channel; it is latched, and any play waiting
        // in EnsureVideoViewReadyAsync resumes.
        if (parameters.ContainsKey("VideoViewReady"))
        {
            _videoViewReady = true;
            _videoViewReadyTcs?.TrySetResult(true);
            FlyleafHlsDiagnostics.Log("LIBVLC", "SURFACE", "VideoView ready");
            return;
        }

        if (!parameters.ContainsKey("MediaPlayer"))
            return;

        // Play is handled before the null-player check because it starts the load itself.
        if (parameters["MediaPlayer"]?.Equals("Play") == true)
        {
            // Whether a fresh play clears the ended flag is decided by the playback-end rule.
            if (PlayerPlaybackEndRules.ShouldResetEndedStateForNewPlay(IsEnd, false))
                IsEnd = false;

            // Without a string Uri the request is dropped, even though the ended flag may already
            // have been cleared.
            if (parameters.GetValueOrDefault("Uri") is not string path)
                return;

            // Start offset and rate travel as LibVLC media options; seconds 12.5 with rate "1.5"
            // gives start-time=12.5 and rate=1.5. A missing or blank rate falls back to "1".
            double seconds = parameters.GetValueOrDefault("seconds") is double s ? s : 0;
            var rate = parameters.GetValueOrDefault("rate") is string r && !string.IsNullOrWhiteSpace(r) ? r : "1";
            var options = new[]
            {
                $"start-time={seconds}",
                $"rate={rate}",
            };
            FlyleafHlsDiagnostics.Log("LIBVLC", "PLAY", $"Url={path}; start-time={seconds}; rate={rate}");
            // Resets the buffering inputs and records buffering as already published, matching the
            // Buffering=true message sent next, so later changes from the rule are compared
            // against true.
            _isVoutReady = false;
            _lastBufferingCachePercent = 0f;
            _lastPublishedBuffering = true;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
            {
                { "VlcMediaPlayer", "Buffering" },
                { "Buffering", true }
            }));
            // Yielding at Render priority lets the buffering indicator draw before the play work
            // starts.
            await System.Windows.Application.Current!.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            await PlayMediaAsync(path, options);
            return;
        }

        if (MediaPlayer is null)
            return;

        if (parameters["MediaPlayer"]?.Equals("Pause") == true)
        {
            // Captures the current player and applies the pause on the thread pool under the play
            // gate, so it cannot run in the middle of a media swap. An explicit Pause value sets
            // that state; otherwise the state toggles.
            var player = MediaPlayer;
            var setPause = parameters.GetValueOrDefault("Pause") is bool pb ? pb : (bool?)null;
            _ = Task.Run(async () =>
            {
                await _playGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (setPause.HasValue)
                        player?.SetPause(setPause.Value);
                    else
                        player?.Pause();
                }
                catch (Exception ex)
                {
                    FlyleafHlsDiagnostics.Log("LIBVLC", "PAUSE", "Pause failed: " + ex.Message);
                }
                finally
                {
                    _playGate.Release();
                }
            });
        }
        else if (parameters["MediaPlayer"]?.Equals("Time") == true)
        {
            // Seeks in priority order: an absolute Time in ms, then a Percent of the length (0.25
            // of 120000 gives 30000), then 10 s forward or back with the same clamps as the
            // shortcuts.
            lock (monitor)
            {
                if (parameters.GetValueOrDefault("Time") is long t)
                    MediaPlayer.Time = t;
                else if (parameters.GetValueOrDefault("Percent") is double p)
                    MediaPlayer.Time = (long)(MediaPlayer.Length * p);
                else if (parameters.ContainsKey("Forward"))
                    MediaPlayer.Time = MediaPlayer.Length > 0L ? Math.Min(MediaPlayer.Time + 10000L, MediaPlayer.Length) : MediaPlayer.Time + 10000L;
                else if (parameters.ContainsKey("Backward"))
                    MediaPlayer.Time = Math.Max(0L, MediaPlayer.Time - 10000L);
            }
            SyncPlaybackTimeToUi();
        }
        else if (parameters["MediaPlayer"]?.Equals("Mute") == true)
        {
            // An explicit bool sets mute; anything else toggles it.
            if (parameters.GetValueOrDefault("Mute") is bool m)
                MediaPlayer.Mute = m;
            else
                MediaPlayer.ToggleMute();
        }
        else if (parameters["MediaPlayer"]?.Equals("Volume") == true)
        {
            // A value that is not an int keeps the current volume, and values above 200 are capped
            // at 200.
            var volume = parameters.GetValueOrDefault("Volume") is int v ? v : MediaPlayer.Volume;
            MediaPlayer.Volume = volume > 200 ? 200 : volume;
        }
        else if (parameters["MediaPlayer"]?.Equals("AudioDelay") == true)
        {
            var audioDelay = parameters.GetValueOrDefault("AudioDelay") is int d ? d : 0;
            // The value in seconds is negated and converted to microseconds, so 2 becomes
            // -2000000.
            MediaPlayer.SetAudioDelay(audioDelay * -1000000);
        }
        else if (parameters["MediaPlayer"]?.Equals("AddSlave") == true)
        {
            if (parameters.GetValueOrDefault("Uri") is string uri)
                MediaPlayer.AddSlave(MediaSlaveType.Audio, PlayerLocalPlaybackRules.ShouldUseFilesystemPath(uri) ? new Uri(uri).AbsoluteUri : uri, true);
        }
        else if (parameters["MediaPlayer"]?.Equals("SetAudioTrack") == true)
        {
            if (parameters.GetValueOrDefault("ID") is int id)
            {
                // Clearing slaves before an embedded track is chosen drops any external audio
                // added through AddSlave.
                MediaPlayer.Media?.ClearSlaves();
                MediaPlayer.SetAudioTrack(id);
            }
        }
        else if (parameters["MediaPlayer"]?.Equals("AspectRatio") == true)
        {
            if (parameters.GetValueOrDefault("AspectRatio") is string aspectRatio)
                MediaPlayer.AspectRatio = aspectRatio;
        }
        else if (parameters["MediaPlayer"]?.Equals("EnableHardwareDecoding") == true)
        {
            if (parameters.GetValueOrDefault("EnableHardwareDecoding") is bool b)
                MediaPlayer.EnableHardwareDecoding = b;
        }
        else if (parameters["MediaPlayer"]?.Equals("Brightness") == true)
        {
            // Accepts float, double or int; anything else becomes NaN and is ignored.
            float brightness = parameters.GetValueOrDefault("Brightness") switch
            {
                float f => f,
                double d => (float)d,
                int i => i,
                _ => float.NaN
            };
            if (!float.IsNaN(brightness))
                ScheduleBrightnessApply(brightness);
        }
        else if (parameters["MediaPlayer"]?.Equals("CropGeometry") == true)
        {
            if (parameters.GetValueOrDefault("CropGeometry") is string g)
                MediaPlayer.CropGeometry = g;
        }
        else if (parameters["MediaPlayer"]?.Equals("SetChannel") == true)
        {
            if (parameters.GetValueOrDefault("SetChannel") is AudioOutputChannel ch)
                MediaPlayer.SetChannel(ch);
        }
        else if (parameters["MediaPlayer"]?.Equals("NetworkCaching") == true)
        {
            // Only a uint is accepted, and it is scaled by 1000, so 3 becomes 3000.
            if (parameters.GetValueOrDefault("NetworkCaching") is uint v)
                MediaPlayer.NetworkCaching = v * 1000;
        }
    }

    /// <summary>
    /// Throttles brightness changes. The first request starts a one-shot 50 ms timer, later
    /// requests only overwrite the pending value, and the tick applies the newest one; 1.1, 1.2 and
    /// 1.3 sent within 50 ms apply only 1.3. Values are clamped to 0..2, so 2.5 becomes 2.
    /// </summary>
    private void ScheduleBrightnessApply(float brightness)
    {
        if (IsEnd || MediaPlayer is null)
            return;
        _pendingBrightness = Math.Clamp(brightness, 0f, 2f);
        if (_brightnessApplyTimer == null)
        {
            _brightnessApplyTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            // The tick stops the timer, which makes it one-shot; the next request starts it again.
            _brightnessApplyTimer.Tick += (_, _) =>
            {
                _brightnessApplyTimer?.Stop();
                if (!IsEnd)
                    ApplyBrightnessCore(_pendingBrightness);
            };
        }
        if (!_brightnessApplyTimer.IsEnabled)
            _brightnessApplyTimer.Start();
    }

    /// <summary>
    /// Skips changes smaller than 0.01 from the last applied value, so 1.004 after 1.0 does
    /// nothing. The adjust filter is enabled once per player before any brightness is set, IsEnd
    /// and the player are rechecked before each native call, and native errors are ignored.
    /// </summary>
    private void ApplyBrightnessCore(float brightness)
    {
        if (MediaPlayer is null || IsEnd)
            return;
        if (!float.IsNaN(_appliedBrightness) && Math.Abs(_appliedBrightness - brightness) < 0.01f)
            return;
        try
        {
            if (!_videoAdjustEnabled)
            {
                MediaPlayer.SetAdjustInt(VideoAdjustOption.Enable, 1);
                if (IsEnd)
                    return;
                _videoAdjustEnabled = true;
            }
            if (IsEnd || MediaPlayer is null)
                return;
            MediaPlayer.SetAdjustFloat(VideoAdjustOption.Brightness, brightness);
            _appliedBrightness = brightness;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Stops and drops the timer so a pending tick cannot apply brightness after closing; a later
    /// request would create a new one.
    /// </summary>
    private void StopBrightnessTimer()
    {
        try
        {
            if (_brightnessApplyTimer != null)
            {
                _brightnessApplyTimer.Stop();
                _brightnessApplyTimer = null;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turns the adjust filter off and forgets the applied brightness, so the next apply starts
    /// from scratch. With no player, or with the filter already off, it only clears the flag.
    /// </summary>
    private void DisableVideoAdjustSafe()
    {
        if (!_videoAdjustEnabled || MediaPlayer is null)
        {
            _videoAdjustEnabled = false;
            return;
        }
        try
        {
            MediaPlayer.SetAdjustInt(VideoAdjustOption.Enable, 0);
        }
        catch (Exception)
        {
        }
        finally
        {
            _videoAdjustEnabled = false;
            _appliedBrightness = float.NaN;
        }
    }

    /// <summary>
    /// Removes each handler attached in MediaPlayerLoadCoreAsync so later native events no longer
    /// reach this object; it must run before MediaPlayer is set to null.
    /// </summary>
    private void DetachMediaPlayerEventHandlers()
    {
        if (MediaPlayer is null)
            return;
        try
        {
            MediaPlayer.Buffering -= MediaPlayer_Buffering;
            MediaPlayer.EndReached -= MediaPlayer_EndReached;
            MediaPlayer.Playing -= MediaPlayer_Playing;
            MediaPlayer.Paused -= MediaPlayer_Paused;
            MediaPlayer.TimeChanged -= MediaPlayer_TimeChanged;
            MediaPlayer.LengthChanged -= MediaPlayer_LengthChanged;
            MediaPlayer.Muted -= MediaPlayer_MutedUnmuted;
            MediaPlayer.Unmuted -= MediaPlayer_MutedUnmuted;
            MediaPlayer.VolumeChanged -= MediaPlayer_VolumeChanged;
            MediaPlayer.Corked -= MediaPlayer_Corked;
            MediaPlayer.Uncorked -= MediaPlayer_Uncorked;
            MediaPlayer.EncounteredError -= MediaPlayer_EncounteredError;
            MediaPlayer.Vout -= MediaPlayer_Vout;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stops playback, releases the media, then the player, and finally the LibVLC instance. Each
    /// step has its own try so that one failure does not skip the rest.
    /// </summary>
    private static void StopAndDisposeNative(MediaPlayer player, LibVLC lib)
    {
        if (player != null)
        {
            try
            {
                player.Stop();
            }
            catch (Exception)
            {
            }
            try
            {
                player.Media?.Dispose();
            }
            catch
            {
            }
            try
            {
                player.Media = null;
            }
            catch
            {
            }
            try
            {
                player.Dispose();
            }
            catch
            {
            }
        }
        try
        {
            lib?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Waits at most 5 s for the view to report its surface, and play proceeds even on timeout. The
    /// completion source runs continuations asynchronously, so completing it on the UI thread does
    /// not run the rest of the play inline there.
    /// </summary>
    private async Task EnsureVideoViewReadyAsync()
    {
        if (_videoViewReady)
            return;
        _videoViewReadyTcs ??= new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        await Task.WhenAny(_videoViewReadyTcs.Task, Task.Delay(TimeSpan.FromSeconds(5)));
    }

    /// <summary>
    /// LibVLC raises events on its own threads. This runs the action inline when already on the UI
    /// thread; otherwise it queues the action without waiting, at the given priority. It throws
    /// when there is no application dispatcher.
    /// </summary>
    private void PostFromNative(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher
            ?? throw new InvalidOperationException("Application dispatcher is not available.");
        if (dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action, priority);
    }

    private void MediaPlayer_TimeChanged(object? sender, MediaPlayerTimeChangedEventArgs e)
    {
        // Converts ms to seconds before posting, so 90500 becomes 90.5. Background priority lets
        // frequent ticks yield to input and rendering.
        var curSeconds = TimeSpan.FromMilliseconds(e.Time).TotalSeconds;
        PostFromNative(() => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
        {
            { "VlcMediaPlayer", "TimeChanged" },
            { "CurTime", curSeconds }
        })), DispatcherPriority.Background);
    }

    private void MediaPlayer_LengthChanged(object? sender, MediaPlayerLengthChangedEventArgs e)
    {
        var lengthSeconds = TimeSpan.FromMilliseconds(e.Length).TotalSeconds;
        PostFromNative(() =>
        {
            // Publishes the length only when it differs from the stored duration by at least 0.001
            // s, so repeated identical reports are dropped.
            if (Math.Abs(duration - lengthSeconds) < 0.001)
            {
                return;
            }

            duration = lengthSeconds;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
            {
                { "VlcMediaPlayer", "TimeChanged" },
                { "Duration", duration }
            }));
        });
    }

    /// <summary>
    /// Every Playing event reports the playing state. The track list is sent once per media, on the
    /// first Playing event after PlayMediaAsync resets the flag; the flag is set even when no
    /// tracks are known, so an empty list is not retried.
    /// </summary>
    private void MediaPlayer_Playing(object? sender, EventArgs e)
    {
        PostFromNative(() =>
        {
            if (MediaPlayer is null)
                return;
            FlyleafHlsDiagnostics.Log("LIBVLC", "EVENT", "Playing");
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
            {
                { "VlcMediaPlayer", "PlayingPaused" },
                { "PlayingPaused", true }
            }));

            if (_tracksPublished)
                return;

            _tracksPublished = true;
            var tracks = MediaPlayer.Media?.Tracks;
            if (tracks is null || tracks.Length == 0)
                return;

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new System.Collections.Generic.Dictionary<string, object>()
            {
                { "VlcMediaPlayer", "TimeChanged" },
                { "Tracks", tracks }
            }));
        });
    }

    private void MediaPlayer_Paused(object? sender, EventArgs e)
    {
        PostFromNative(() =>
        {
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
        {
            { "VlcMediaPlayer", "PlayingPaused" },
            { "PlayingPaused", false }
        }));
        });
    }

    /// <summary>
    /// Marks playback ended, which stops pending brightness applies and later play steps until the
    /// flag is cleared again.
    /// </summary>
    private void MediaPlayer_EndReached(object? sender, EventArgs e)
    {
        PostFromNative(() =>
        {
            IsEnd = true;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
        {
            { "VlcMediaPlayer", "EndReached" },
            { "EndReached", null }
        }));
        });
    }

    /// <summary>
    /// Runs on a LibVLC thread: it records the cache percentage and lets the shared check decide
    /// whether to publish.
    /// </summary>
    private void MediaPlayer_Buffering(object? sender, MediaPlayerBufferingEventArgs e)
    {
        _lastBufferingCachePercent = e.Cache;
        PublishBufferingIfChanged();
    }

    private void MediaPlayer_Vout(object? sender, MediaPlayerVoutEventArgs e)
    {
        // A video output count above zero marks the surface as producing video.
        _isVoutReady = e.Count > 0;
        PublishBufferingIfChanged();
    }

    /// <summary>
    /// The buffering rule compares the last published state with the current inputs and outputs the
    /// new state. Only a change is recorded and posted, so repeated buffering events do not flood
    /// the UI.
    /// </summary>
    private void PublishBufferingIfChanged()
    {
        if (!PlayerVlcBufferingRules.ShouldPublishBufferingState(
                _lastPublishedBuffering, _isVoutReady, _lastBufferingCachePercent, out var isBuffering))
        {
            return;
        }

        _lastPublishedBuffering = isBuffering;
        PostFromNative(() =>
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
            {
                { "VlcMediaPlayer", "Buffering" },
                { "Buffering", isBuffering }
            }));
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Reads Mute on the UI thread when the post runs, so the value sent is the state at that
    /// moment.
    /// </summary>
    private void MediaPlayer_MutedUnmuted(object? sender, EventArgs e)
    {
        PostFromNative(() =>
        {
            if (MediaPlayer is null)
                return;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
            {
                { "VlcMediaPlayer", "MutedUnmuted" },
                { "MutedUnmuted", MediaPlayer.Mute }
            }));
        });
    }

    /// <summary>
    /// Publishes the position right after a local seek instead of waiting for the next TimeChanged.
    /// It is clamped to 0..Length, so a Time of -1 gives 0.
    /// </summary>
    private void SyncPlaybackTimeToUi()
    {
        if (MediaPlayer is null)
            return;
        var ms = Math.Max(0L, MediaPlayer.Time);
        if (MediaPlayer.Length > 0L)
            ms = Math.Min(ms, MediaPlayer.Length);
        var sec = TimeSpan.FromMilliseconds(ms).TotalSeconds;
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
        {
            { "VlcMediaPlayer", "TimeChanged" },
            { "CurTime", sec }
        }));
    }

    /// <summary>
    /// Reports the volume after a keyboard change, using a key separate from the VlcMediaPlayer
    /// messages.
    /// </summary>
    private void SyncVolumeToUi()
    {
        if (MediaPlayer is null)
            return;
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
        {
            { "SyncPlayerVolume", MediaPlayer.Volume }
        }));
    }

    private void MediaPlayer_VolumeChanged(object? sender, MediaPlayerVolumeChangedEventArgs e)
    {
    }

    /// <summary>
    /// Logs playback errors and forwards them; the same message shape is used when LibVLC cannot be
    /// created.
    /// </summary>
    private void MediaPlayer_EncounteredError(object? sender, EventArgs e)
    {
        PostFromNative(() =>
        {
            FlyleafHlsDiagnostics.Log("LIBVLC", "ERROR", "EncounteredError");
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
        {
            { "VlcMediaPlayer", "EncounteredError" },
            { "EncounteredError", null }
        }));
        });
    }

    private void MediaPlayer_Corked(object? sender, EventArgs e)
    {
    }

    private void MediaPlayer_Uncorked(object? sender, EventArgs e)
    {
    }

    /// <summary>
    /// Holds the play gate from start to finish, so plays queue one after another and the
    /// close-time disposal waits. It ensures the player, waits for the surface, builds media on the
    /// thread pool, stops the old playback, swaps media on the UI thread, disposes the old media
    /// and calls Play. Each early exit disposes the new media it owns.
    /// </summary>
    private async Task PlayMediaAsync(string path, string[] options)
    {
        await _playGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureMediaPlayerAsync().ConfigureAwait(false);
            if (MediaPlayer is null || _libVlc is null || IsEnd)
            {
                FlyleafHlsDiagnostics.Log("LIBVLC", "PLAY", "MediaPlayer is null after load");
                return;
            }

            await EnsureVideoViewReadyAsync().ConfigureAwait(false);

            // Cleared for each media so the next Playing event resends the tracks and the first
            // LengthChanged is published.
            _tracksPublished = false;
            duration = 0;

            // Snapshots the LibVLC instance because Closing may null the field while the media is
            // built.
            var lib = _libVlc;
            var media = await Task.Run(() => CreatePlaybackMedia(lib, path, options)).ConfigureAwait(false);
            if (IsEnd)
            {
                try { media.Dispose(); } catch { }
                return;
            }

            var player = MediaPlayer;
            if (player is null)
            {
                try { media.Dispose(); } catch { }
                return;
            }

            await Task.Run(() =>
            {
                try
                {
                    player.Stop();
                }
                catch (Exception ex)
                {
                    FlyleafHlsDiagnostics.Log("LIBVLC", "STOP", "Stop before play failed: " + ex.Message);
                }
            }).ConfigureAwait(false);

            if (IsEnd)
            {
                try { media.Dispose(); } catch { }
                return;
            }

            Media? previous = null;
            var assigned = false;
            // Media is assigned on the UI thread; previous and assigned carry back what happened
            // inside the dispatcher call.
            await System.Windows.Application.Current!.Dispatcher.InvokeAsync(() =>
            {
                if (IsEnd || MediaPlayer is null)
                {
                    try { media.Dispose(); } catch { }
                    return;
                }
                previous = MediaPlayer.Media;
                MediaPlayer.Media = media;
                player = MediaPlayer;
                assigned = true;
            }, DispatcherPriority.Normal);

            // The replaced media is disposed off the UI thread once the player no longer holds it.
            if (previous is not null && !ReferenceEquals(previous, media))
            {
                await Task.Run(() =>
                {
                    try { previous.Dispose(); } catch { }
                }).ConfigureAwait(false);
            }

            // No Play call if the swap did not happen or a close began in the meantime.
            if (!assigned || player is null || IsEnd)
                return;

            await Task.Run(() =>
            {
                try
                {
                    player.Play();
                }
                catch (Exception ex)
                {
                    FlyleafHlsDiagnostics.Log("LIBVLC", "PLAY", "MediaPlayer.Play() failed: " + ex.Message);
                }
            }).ConfigureAwait(false);

            FlyleafHlsDiagnostics.Log("LIBVLC", "PLAY", "MediaPlayer.Play() called");
            // After Play is issued, the window is told to drop topmost.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerVlcWindow, new Dictionary<string, object>()
            {
                { "Topmost", false }
            }));
        }
        catch (Exception ex)
        {
            FlyleafHlsDiagnostics.Log("LIBVLC", "PLAY", "PlayMediaAsync failed: " + ex.Message);
        }
        finally
        {
            _playGate.Release();
        }
    }

    private static Media CreatePlaybackMedia(LibVLC lib, string path, string[] options)
    {
        // Local filesystem paths are opened as files. Anything else goes through Uri, which throws
        // on malformed text; the throw ends the play in PlayMediaAsync's catch.
        if (PlayerLocalPlaybackRules.ShouldUseFilesystemPath(path))
        {
            FlyleafHlsDiagnostics.Log("LIBVLC", "PLAY", "Media FromPath=" + path);
            return new Media(lib, path, FromType.FromPath, options);
        }

        FlyleafHlsDiagnostics.Log("LIBVLC", "PLAY", "Media FromLocation=" + path);
        return new Media(lib, new Uri(path), options);
    }

    /// <summary>
    /// Double-checked: a lock-free fast path when both objects exist; otherwise all callers share
    /// one load task under the lock, so LibVLC is created once even when Loaded and a Play request
    /// race.
    /// </summary>
    private Task EnsureMediaPlayerAsync()
    {
        if (MediaPlayer is not null && _libVlc is not null)
            return Task.CompletedTask;

        lock (_mediaPlayerLoadLock)
        {
            if (MediaPlayer is not null && _libVlc is not null)
                return Task.CompletedTask;
            _mediaPlayerLoadTask ??= MediaPlayerLoadCoreAsync();
            return _mediaPlayerLoadTask;
        }
    }

    /// <summary>
    /// Polls every 50 ms for up to 15 s (300 checks) until the window is loaded; closing or a
    /// timeout clears the load task and returns. LibVLC and the player are built on the thread
    /// pool, and then the handlers are attached and the player published on the UI thread. Each
    /// failure disposes what was made and clears the load task so a later call can retry.
    /// </summary>
    private async Task MediaPlayerLoadCoreAsync()
    {
        try
        {
            var deadline = TimeSpan.FromSeconds(15);
            var step = TimeSpan.FromMilliseconds(50);
            for (var elapsed = TimeSpan.Zero; !IsLoaded && !IsEnd && elapsed < deadline; elapsed += step)
            {
                await Task.Delay(step).ConfigureAwait(false);
            }

            if (!IsLoaded || IsEnd)
            {
                lock (_mediaPlayerLoadLock)
                {
                    _mediaPlayerLoadTask = null;
                }
                return;
            }

            if (MediaPlayer is not null && _libVlc is not null)
                return;

            var initialVolume = 50;
            try
            {
                // The saved volume is stored as text. Text that does not parse falls back to 50,
                // and the result is clamped to 0..200, so "250" gives 200 and "-5" gives 0.
                initialVolume = int.TryParse(UserInfoDatabase.GetItem("Volume"), out var v) ? v : 50;
            }
            catch
            {
            }
            if (initialVolume > 200)
                initialVolume = 200;
            else if (initialVolume < 0)
                initialVolume = 0;

            LibVLC? lib = null;
            MediaPlayer? createdPlayer = null;
            try
            {
                (lib, createdPlayer) = await Task.Run(() =>
                {
                    var l = LibVlcHelper.Create();
                    var p = new MediaPlayer(l) { Mute = false, Volume = initialVolume };
                    return (l, p);
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                FlyleafHlsDiagnostics.Log("LIBVLC", "LOAD", "LibVLC create failed: " + ex.Message);
                try { createdPlayer?.Dispose(); } catch { }
                try { lib?.Dispose(); } catch { }
                lock (_mediaPlayerLoadLock)
                {
                    _mediaPlayerLoadTask = null;
                }
                await System.Windows.Application.Current!.Dispatcher.InvokeAsync(() =>
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                    {
                        { "VlcMediaPlayer", "EncounteredError" },
                        { "EncounteredError", null }
                    })));
                return;
            }

            await System.Windows.Application.Current!.Dispatcher.InvokeAsync(() =>
            {
                // If closing began or another player appeared during creation, the new objects are
                // discarded.
                if (IsEnd || MediaPlayer is not null)
                {
                    try { createdPlayer?.Dispose(); } catch { }
                    try { lib?.Dispose(); } catch { }
                    return;
                }

                _libVlc = lib;
                // A new player starts brightness and buffering tracking from scratch; a null
                // last-buffering state means nothing has been published yet.
                _videoAdjustEnabled = false;
                _appliedBrightness = float.NaN;
                _lastPublishedBuffering = null;
                _isVoutReady = false;
                _lastBufferingCachePercent = 0f;
                createdPlayer!.Buffering += MediaPlayer_Buffering;
                createdPlayer.EndReached += MediaPlayer_EndReached;
                createdPlayer.Playing += MediaPlayer_Playing;
                createdPlayer.Paused += MediaPlayer_Paused;
                createdPlayer.TimeChanged += MediaPlayer_TimeChanged;
                createdPlayer.LengthChanged += MediaPlayer_LengthChanged;
                createdPlayer.Muted += MediaPlayer_MutedUnmuted;
                createdPlayer.Unmuted += MediaPlayer_MutedUnmuted;
                createdPlayer.VolumeChanged += MediaPlayer_VolumeChanged;
                createdPlayer.Corked += MediaPlayer_Corked;
                createdPlayer.Uncorked += MediaPlayer_Uncorked;
                createdPlayer.EncounteredError += MediaPlayer_EncounteredError;
                createdPlayer.Vout += MediaPlayer_Vout;
                // Assigned last, after the handlers are attached, so observers of MediaPlayer
                // never see a player without them.
                MediaPlayer = createdPlayer;
                FlyleafHlsDiagnostics.Log("LIBVLC", "LOAD", "MediaPlayer created");
            }, DispatcherPriority.Background);

            // A discarded player leaves MediaPlayer null; clearing the task lets a later call try
            // again.
            if (MediaPlayer is null)
            {
                lock (_mediaPlayerLoadLock)
                {
                    _mediaPlayerLoadTask = null;
                }
            }
        }
        catch (Exception ex)
        {
            _isVoutReady = false;
            _lastBufferingCachePercent = 0f;
            FlyleafHlsDiagnostics.Log("LIBVLC", "LOAD", "MediaPlayerLoadCoreAsync failed: " + ex.Message);
            lock (_mediaPlayerLoadLock)
            {
                _mediaPlayerLoadTask = null;
            }
        }
    }

    /// <summary>
    /// Installs the system-wide hook only once, so a repeated Loaded does not add a second handler.
    /// </summary>
    void Subscribe()
    {
        if (m_GlobalHook == null)
        {
            m_GlobalHook = Hook.GlobalEvents();
            m_GlobalHook.KeyDownTxt += M_GlobalHook_KeyDownTxt;
        }
    }

    /// <summary>
    /// Detaches and disposes the hook so no key events arrive after closing.
    /// </summary>
    void Unsubscribe()
    {
        if (m_GlobalHook != null)
        {
            m_GlobalHook.KeyDownTxt -= M_GlobalHook_KeyDownTxt;
            m_GlobalHook.Dispose();
            m_GlobalHook = null;
        }
    }

    private void M_GlobalHook_KeyDownTxt(object sender, KeyDownTxtEventArgs e)
    {
        TryHandleEmergencyClose(e);
    }

    /// <summary>
    /// Handles Ctrl+Shift+W without Alt from the system-wide hook, even while another application
    /// has focus. It acts only when global keys are enabled or when the foreground or topmost check
    /// on PlayerWindowHandle passes. It returns true when it closed the window and false on any
    /// other outcome, errors included.
    /// </summary>
    private bool TryHandleEmergencyClose(KeyDownTxtEventArgs e)
    {
        try
        {
            var keyEvent = e.KeyEvent;
            if (!keyEvent.Control || !keyEvent.Shift || keyEvent.Alt || keyEvent.KeyCode != Keys.W)
            {
                return false;
            }

            var foregroundRelated = User32Class.IsForegroundUnderTopLevelWindow(PlayerWindowHandle);
            var topMost = User32Class.IsWindowTopMost(PlayerWindowHandle);
            var global = App.GlobalVariable.SettingConstant.IsGlobalKeyboard;
            if (!global && !foregroundRelated && !topMost)
            {
                return false;
            }

            // Topmost is cleared first; then the window is told this is a forced close, and a
            // close is posted to its handle.
            User32Class.ClearWindowTopMost(PlayerWindowHandle);
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerVlcWindow, new Dictionary<string, object>()
            {
                { "ForceClose", null }
            }));
            User32Class.PostClose(PlayerWindowHandle);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
#pragma warning restore CA1416 // Validate platform compatibility
