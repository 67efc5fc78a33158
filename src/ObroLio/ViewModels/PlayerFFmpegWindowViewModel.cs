/*
 * Drives a FlyleafLib player for a playback window and links it to the rest of the application
 * through Prism MessageSentEvent messages keyed by PrismManager names. Messages addressed to this
 * view model can open media, pause, seek, change volume, mute, delay or switch audio, and set the
 * aspect ratio. Player events go back to the player view model as buffering, time, duration,
 * status, volume, end and error messages. A play request creates the player through
 * MediaPlayerLoad when none exists, may resolve an HLS master through HlsPlaybackUrlResolver,
 * stops any running playback and calls OpenAsync; the open-completed handler then starts playback
 * and seeks to the resume position. Two counters and a handled flag let late open results and
 * delayed error reports see that a newer request or a close has replaced them, and a global
 * keyboard hook maps configured shortcuts to player actions.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using FlyleafLib;
using FlyleafLib.MediaPlayer;
using FlyleafLib.MediaFramework.MediaStream;
using FlyleafLib.MediaFramework.MediaDemuxer;
using Gma.System.MouseKeyHook;
using Newtonsoft.Json;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;

namespace ObroLio.ViewModels
{
    /// <summary>
    /// Exposes WindowState, IsEnd, IsFullScreen and MediaPlayer as bindable properties and
    /// StateSwitchCommand for window lifecycle events. All other control arrives as aggregator
    /// messages handled by OnMessageReceived.
    /// </summary>
    internal class PlayerFFmpegWindowViewModel : BindableBase
    {
        /// <summary>
        /// Receives commands keyed to PlayerFFmpegWindowViewModel and publishes state to
        /// PlayerViewModel and PlayerFFmpegWindow.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        private WindowState _windowState;
        /// <summary>
        /// Backing field of IsEnd. Once it is true, the property, stop and open-completed handlers,
        /// time sync, resume seeks and key handling return early. Closing, an Ended stop and
        /// CleanupMediaPlayer set it; the Loaded command and each Play message clear it.
        /// </summary>
        private bool _isEnd;
        /// <summary>
        /// Non-null only while the playback clock runs. StartTimeUpdateTimer replaces it, and
        /// StopTimeUpdateTimer stops it and drops it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _timeUpdateTimer;
        private const int TIME_UPDATE_INTERVAL_MS = 500; // 每500ms更新一次时间，更频繁以刷新字幕
        private DateTime _lastTimeUpdate = DateTime.MinValue;

        /// <summary>
        /// Resume position in seconds for the pending open. A Play message's seconds entry sets it,
        /// and the HLS watchdog description reads it. It is consumed and reset to zero when the
        /// open completes or fails.
        /// </summary>
        private double seconds;
        /// <summary>
        /// Diagnostics session for the current HLS open. It is null for non-HLS opens and is reset
        /// to null whenever the session ends. A non-empty value is also one condition for treating
        /// a Failed status as an open failure.
        /// </summary>
        private string? _hlsDiagSessionId;
        /// <summary>
        /// UTC time of the latest play request, used to measure how long the open took.
        /// </summary>
        private DateTime _openStartedAt;
        /// <summary>
        /// Whether the pending open is HLS. It chooses between a delayed resume seek and an
        /// immediate one.
        /// </summary>
        private bool _pendingIsHls;
        /// <summary>
        /// False only between the OpenAsync call and the first outcome handled for it. While it is
        /// true, open-completed events and Failed statuses are ignored, which is how results from
        /// an earlier request are dropped.
        /// </summary>
        private bool _hlsOpenResultHandled;
        /// <summary>
        /// Set when an open completes successfully, so that a later Failed stop can re-arm error
        /// reporting once.
        /// </summary>
        private bool _hlsOpenSucceeded;
        /// <summary>
        /// Local path of a synthesized master playlist returned by the resolver. It is deleted
        /// before the next open, after a failed open and during cleanup.
        /// </summary>
        private string? _currentHlsTempMasterPath;
        /// <summary>
        /// Master playlist URL that the audio switch re-parses when its cached audio list has no
        /// match.
        /// </summary>
        private string? _hlsSourceMasterUrl;
        /// <summary>
        /// Audio renditions from the last resolved or re-parsed master, searched first when
        /// switching HLS audio.
        /// </summary>
        private IReadOnlyList<HlsPlaybackUrlResolver.MasterAudioTrack> _hlsCachedMasterAudios = Array.Empty<HlsPlaybackUrlResolver.MasterAudioTrack>();
        /// <summary>
        /// Incremented by each play request, by Closing and by CleanupMediaPlayer. Async steps
        /// capture the value and stop once it has moved, so only the newest request opens media or
        /// reports an error.
        /// </summary>
        private int _playRequestSequence;
        /// <summary>
        /// Incremented for each OpenAsync call. A delayed error report must match this value as
        /// well as the request counter.
        /// </summary>
        private int _openCallId;
        /// <summary>
        /// Error reports from status changes and stops are dropped until this UTC instant.
        /// PrepareMediaPlayerForOpenAsync moves it 500 ms ahead before stopping the player.
        /// </summary>
        private DateTime _suppressPlaybackErrorsUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Wait before an error is reported, so that a newer open or resumed playback can cancel
        /// the report.
        /// </summary>
        private const int PLAYBACK_ERROR_CONFIRM_MS = 200;

        public WindowState WindowState
        {
            get => _windowState;
            set => SetProperty(ref _windowState, value);
        }

        public bool IsEnd
        {
            get => _isEnd;
            set => SetProperty(ref _isEnd, value);
        }

        /// <summary>
        /// Set by the Loaded command and never reset. MediaPlayerLoad polls it every second and
        /// creates no player until it is true.
        /// </summary>
        private bool IsLoaded
        {
            get;
            set;
        }

        private bool _isFullScreen = false;
        /// <summary>
        /// Maps true to Maximized and false to Normal and sends that value to PlayerViewModel under
        /// both TrackWidth and WindowState.
        /// </summary>
        public bool IsFullScreen
        {
            get => _isFullScreen;
            set
            {
                SetProperty(ref _isFullScreen, value);
                var isFullScreen = _isFullScreen ? WindowState.Maximized : WindowState.Normal;
                // Both messages are published on every assignment, even when SetProperty finds the
                // value unchanged.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                {
                    { "TrackWidth", isFullScreen },
                }));
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                {
                    { "WindowState", isFullScreen },
                }));
            }
        }

        private FlyleafLib.MediaPlayer.Player? _mediaPlayer;
        /// <summary>
        /// Created by MediaPlayerLoad on the dispatcher and set to null by CleanupMediaPlayer, so
        /// most handlers check it for null before use.
        /// </summary>
        public FlyleafLib.MediaPlayer.Player? MediaPlayer
        {
            get => _mediaPlayer;
            set => SetProperty(ref _mediaPlayer, value);
        }

        /// <summary>
        /// Native handle of the player window. The key hook uses it to test foreground and topmost
        /// state and to post the forced close.
        /// </summary>
        public nint PlayerWindowHandle { get; set; }

        /// <summary>
        /// Serialises the Time seek branch of OnMessageReceived.
        /// </summary>
        protected object monitor = new object();

        public PlayerFFmpegWindowViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // ThreadOption.PublisherThread runs OnMessageReceived on whichever thread published.
            // The false argument keeps no strong reference to the handler. The filter lets through
            // only messages keyed to this view model, and the subscription is removed on Closing.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, (msg) =>
            {
                return msg.Key.Equals(PrismManager.PlayerFFmpegWindowViewModel);
            });

            // Routes window lifecycle events by their string parameter; unknown parameters are
            // ignored.
            StateSwitchCommand = new DelegateCommand<object>((p) =>
            {
                switch (p as string)
                {
                    case "Loaded":
                        {
                            IsEnd = false;
                            // Asks the window for its player view before IsLoaded releases any
                            // MediaPlayerLoad that is waiting.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerFFmpegWindow, new Dictionary<string, object>
                        {
                            { "CtrPlayerView", null },
                        }));
                            IsLoaded = true;
                            Subscribe();
                        }
                        break;
                    case "Unloaded":
                        {
                            Unsubscribe();
                        }
                        break;
                    case "Closing":
                        {
                            // Bumping the request counter and marking the outcome handled makes
                            // any in-flight play request, open completion and delayed error report
                            // give up.
                            _playRequestSequence++;
                            _hlsOpenResultHandled = true;
                            FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "Window Closing");
                            _hlsDiagSessionId = null;
                            Unsubscribe();
                            IsEnd = true;
                            // Restores the normal cursor and stops the clock, so nothing keeps
                            // updating after close.
                            Mouse.OverrideCursor = null;
                            StopTimeUpdateTimer();
                            // Clears the buffering indicator, detaches this view model from the
                            // aggregator, then tells the window it may close.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                        {
                            { "VlcMediaPlayer", "Buffering" },
                            { "Buffering", false },
                        }));
                            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerFFmpegWindow, new Dictionary<string, object>
                        {
                            { "Closing", null },
                        }));
                        }
                        break;
                    case "StateChanged":
                        {
                            // Forwards the window's current WindowState to PlayerViewModel.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                        {
                            { "WindowState", WindowState },
                        }));
                        }
                        break;
                }
            });

        }

        public DelegateCommand<object> StateSwitchCommand
        {
            get;
            set;
        }

        /// <summary>
        /// 解码器失败瞬间 MediaPlayer 仍可能被旧 Play 占用；若仍在出画面，不应提示「无法播放」。
        /// </summary>
        private static bool IsMediaActivelyPlaying(FlyleafLib.MediaPlayer.Player? player)
        {
            if (player == null)
            {
                return false;
            }

            // A null player counts as not playing. Otherwise either the IsPlaying flag or a
            // Playing status is enough.
            return player.IsPlaying || player.Status == FlyleafLib.MediaPlayer.Status.Playing;
        }

        /// <summary>
        /// Compares UtcNow with the suppression deadline. With the initial MinValue it is false.
        /// </summary>
        private bool ShouldSuppressPlaybackError =>
            DateTime.UtcNow < _suppressPlaybackErrorsUntilUtc;

        /// <summary>
        /// Accepts double, float, int and long directly and parses any other non-null value from
        /// its string with double.TryParse in the current culture. The numeric arms assign the
        /// value and always succeed, so a negative number is returned as it is; the resume code
        /// ignores values at or below zero. Example: int 75 yields 75.0, and "12.5" yields 12.5. A
        /// missing key, a null value or an unparsable string returns false with a result of 0.
        /// </summary>
        private static bool TryGetSecondsFromDictionary(Dictionary<string, object> dic, out double result)
        {
            result = 0;
            if (!dic.TryGetValue("seconds", out var value) || value == null)
            {
                return false;
            }

            return value switch
            {
                double d => (result = d) >= 0 || true,
                float f => (result = f) >= 0 || true,
                int i => (result = i) >= 0 || true,
                long l => (result = l) >= 0 || true,
                _ => double.TryParse($"{value}", out result)
            };
        }

        /// <summary>
        /// HLS / Master 优先：Open 事件参数里的 seconds 已被清零，必须用 OpenAsync 前保存的值。
        /// </summary>
        private void ScheduleResumeSeek(double seekSeconds)
        {
            // Zero or negative means start from the beginning, so no seek is scheduled.
            if (seekSeconds <= 0)
            {
                return;
            }

            var seekMs = (int)TimeSpan.FromSeconds(seekSeconds).TotalMilliseconds;
            // The seek runs 1500 ms after Play for HLS, or after the 500 ms timer interval
            // otherwise. Example: 90.5 s becomes Seek(90500) about 1.5 s later.
            var delayMs = _pendingIsHls ? 1500 : TIME_UPDATE_INTERVAL_MS;

            // Fire-and-forget with no cancellation. Only IsEnd or a missing player stops the seek
            // once it is scheduled.
            _ = Task.Run(async () =>
            {
                await Task.Delay(delayMs);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (MediaPlayer == null || IsEnd)
                    {
                        return;
                    }

                    MediaPlayer.Seek(seekMs, false);
                    // Logs the player's status and current time at the moment of the seek, to show
                    // whether it landed.
                    FlyleafHlsDiagnostics.Log(_hlsDiagSessionId,
                        "RESUME_SEEK",
                        $"Seek={seekSeconds}s, DelayMs={delayMs}, Status={MediaPlayer.Status}, CurTime={MediaPlayer.CurTime}");
                }, System.Windows.Threading.DispatcherPriority.Normal);
            });
        }

        /// <summary>
        /// Async void handler for every message keyed to this view model. The MediaPlayer entry
        /// names the command. Play either changes speed, when a rate is present, or opens the Uri.
        /// Every other command is ignored while no player exists.
        /// </summary>
        private async void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object>? dic = message.Value;
            if (dic != null && dic.ContainsKey("MediaPlayer"))
            {
                if (dic["MediaPlayer"]?.Equals("Play") ?? false)
                {
                    IsEnd = false;
                    // A rate entry turns Play into a speed change only. The string is parsed with
                    // double.TryParse and ignored when it cannot be parsed; for example, "1.5"
                    // sets Speed to 1.5.
                    if (dic.ContainsKey("rate"))
                    {
                        if (MediaPlayer != null)
                        {
                            if (dic.GetValueOrDefault("rate") is string rateString && double.TryParse(rateString, out double rate))
                            {
                                MediaPlayer.Speed = rate;
                            }
                        }
                    }
                    else
                    {
                        if (dic.GetValueOrDefault("Uri") is string _path)
                        {
                            // Kept in a field because the open-completed handler consumes it
                            // later, on the dispatcher.
                            if (TryGetSecondsFromDictionary(dic, out double seconds2))
                            {
                                seconds = seconds2;
                            }
                            // The player is created on the first Uri. This waits for the window to
                            // load and for the engine to start.
                            if (MediaPlayer == null)
                            {
                                await MediaPlayerLoad();
                            }

                            var playUrl = _path;
                            // Kept as the master URL to fall back on when the resolver reports
                            // none.
                            var sourceMasterUrl = _path;
                            var isHLS = FlyleafHlsDiagnostics.IsHlsUrl(playUrl);
                            _openStartedAt = DateTime.UtcNow;
                            _pendingIsHls = isHLS;
                            // Claims a new request id, which the checks after each await compare
                            // against.
                            var playRequestId = ++_playRequestSequence;
                            // Marking the outcome handled during resolution means a completion or
                            // failure from the previous open is ignored until this request's own
                            // OpenAsync re-arms it.
                            _hlsOpenResultHandled = true;
                            _hlsOpenSucceeded = false;
                            // Deletes the previous synthesized master before the resolver may
                            // produce a new one.
                            CleanupHlsTempMasterIfAny();
                            // Shows buffering right away; the success path, the error report, an
                            // exception in the completion handler, or Closing clears it.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                            {
                                { "VlcMediaPlayer", "Buffering" },
                                { "Buffering", true },
                            }));
                            if (isHLS)
                            {
                                // Starts a diagnostics session, probes the master playlist in the
                                // background, and starts a watchdog that reads player state
                                // through a callback.
                                _hlsDiagSessionId = FlyleafHlsDiagnostics.BeginSession(playUrl, seconds);
                                _ = FlyleafHlsDiagnostics.ProbeM3u8Async(_hlsDiagSessionId, playUrl, "master");
                                FlyleafHlsDiagnostics.StartWatchdog(_hlsDiagSessionId, () =>
                                    FlyleafHlsDiagnostics.DescribePlayer(MediaPlayer, IsEnd, seconds));

                                HlsPlaybackUrlResolver.PreferredAudioSpec? preferredAudioSpec = null;
                                // The optional preferred audio rendition is built only when the
                                // caller supplies a non-blank URL; this is the same construction
                                // as BuildPreferredAudioSpec.
                                if (dic.GetValueOrDefault("PreferredHlsAudioUrl") is string preferredAudioUrlFromApi &&
                                    !string.IsNullOrWhiteSpace(preferredAudioUrlFromApi))
                                {
                                    dic.TryGetValue("PreferredHlsAudioMap", out int preferredAudioMap);
                                    dic.TryGetValue("PreferredHlsAudioName", out string? preferredAudioName);
                                    preferredAudioSpec = new HlsPlaybackUrlResolver.PreferredAudioSpec
                                    {
                                        Url = preferredAudioUrlFromApi,
                                        Map = preferredAudioMap,
                                        Name = preferredAudioName
                                    };
                                }

                                try
                                {
                                    // The resolver may return a synthesized local master. That
                                    // master replaces playUrl and is remembered for deletion,
                                    // while the resolved audio list and source master feed later
                                    // audio switches. An exception is only logged, and the
                                    // original URL is opened.
                                    var resolved = await HlsPlaybackUrlResolver.ResolveAsync(playUrl, preferredAudioSpec);
                                    if (resolved != null)
                                    {
                                        FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "HLS_RESOLVE", resolved.Description);
                                        _hlsSourceMasterUrl = resolved.SourceMasterUrl ?? sourceMasterUrl;
                                        _hlsCachedMasterAudios = resolved.MasterAudios;
                                        if (resolved.IsSynthesized && !string.IsNullOrEmpty(resolved.PlayUrl))
                                        {
                                            playUrl = resolved.PlayUrl;
                                            _currentHlsTempMasterPath = resolved.TempMasterPath;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "HLS_RESOLVE_FAIL", ex.Message);
                                }
                            }
                            else
                            {
                                _hlsDiagSessionId = null;
                                // Non-HLS opens carry no diagnostics session, so a Failed status
                                // is not treated as an open failure for them.
                                FlyleafHlsDiagnostics.CancelWatchdog();
                            }
                            // A newer play request, Closing or cleanup during resolution ends this
                            // request without opening.
                            if (playRequestId != _playRequestSequence)
                            {
                                return;
                            }
                            // Stops current playback first; the second check covers a request that
                            // arrives during that wait.
                            await PrepareMediaPlayerForOpenAsync();
                            if (playRequestId != _playRequestSequence)
                            {
                                return;
                            }
                            // From here on, the next open outcome counts, and openCallId ties any
                            // delayed error report to this exact call.
                            _hlsOpenResultHandled = false;
                            var openCallId = ++_openCallId;
                            // Only the HLS branch reapplies the demuxer options and writes the
                            // OPEN_ASYNC diagnostic. Both branches pass the same four flags to
                            // OpenAsync.
                            if (isHLS)
                            {
                                ApplyHlsPlaybackConfig();
                                FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "OPEN_ASYNC",
                                    $"调用 OpenAsync, Url={playUrl}, Synthesized={_currentHlsTempMasterPath != null}, PlayReq={playRequestId}, OpenCall={openCallId}");
                                // The outcome arrives through the OpenCompleted event; this call
                                // is not awaited.
                                MediaPlayer.OpenAsync(playUrl,
                                    true, // increasePlaybackSession
                                    true, // stopOnError
                                    true, // disableTimestampStriping (HLS/m3u8 需要)
                                    true);// restartSession
                            }
                            else
                            {
                                MediaPlayer.OpenAsync(playUrl,
                                    true, // increasePlaybackSession
                                    true, // stopOnError
                                    true, // disableTimestampStriping (HLS/m3u8 需要)
                                    true);// restartSession
                            }
                        }
                    }
                }
                else
                {
                    // Every other command needs an existing player.
                    if (MediaPlayer != null)
                    {
                        if (dic["MediaPlayer"]?.Equals("Pause") ?? false)
                        {
                            // A bool Pause entry sets the state explicitly; without it the command
                            // toggles play and pause.
                            if (dic.GetValueOrDefault("Pause") is bool Pause)
                            {
                                if (Pause)
                                {
                                    MediaPlayer?.Pause();
                                }
                                else
                                {
                                    MediaPlayer?.Play();
                                }
                            }
                            else
                            {
                                MediaPlayer?.TogglePlayPause();
                            }
                        }
                        else if (dic["MediaPlayer"]?.Equals("Time") ?? false)
                        {
                            // Time accepts one of these, checked in order: a long Time in seconds,
                            // a double Percent fraction of the duration, or a Forward or Backward
                            // key.
                            lock (monitor)
                            {
                                // Only a boxed long matches this branch. Example: Time 125 seeks
                                // to 125000 ms and tells the UI 125 s.
                                if (dic.GetValueOrDefault("Time") is long time)
                                {
                                    MediaPlayer.Seek((int)TimeSpan.FromSeconds(time).TotalMilliseconds);
                                    SyncPlaybackTimeToUi(TimeSpan.FromSeconds(time).TotalSeconds);
                                }
                                else if (dic.GetValueOrDefault("Percent") is double percent)
                                {
                                    // Percent is a fraction. With a Duration of 600 s and Percent
                                    // 0.25, the player seeks to 150000 ms and the UI is told 150
                                    // s. With an unknown duration of 0, the seek goes to 0.
                                    var seekSeconds = (MediaPlayer.Duration > 0 ? TimeSpan.FromTicks(MediaPlayer.Duration).TotalSeconds : 0) * percent;
                                    MediaPlayer.Seek((int)TimeSpan.FromTicks((long)(MediaPlayer.Duration * percent)).TotalMilliseconds);
                                    SyncPlaybackTimeToUi(seekSeconds);
                                }
                                else if (dic.ContainsKey("Forward"))
                                {
                                    // The target is computed before SeekForward so the UI can show
                                    // it at once. At 95 s with a 10 s offset and a 100 s duration
                                    // it reports 100 s; with no known duration the sum is not
                                    // capped.
                                    var currentSeconds = TimeSpan.FromTicks(Math.Max(0, MediaPlayer.CurTime)).TotalSeconds;
                                    var offsetSeconds = GetSeekOffsetSeconds();
                                    var duration = MediaPlayer.Duration > 0 ? TimeSpan.FromTicks(MediaPlayer.Duration).TotalSeconds : double.PositiveInfinity;
                                    var targetSeconds = Math.Min(currentSeconds + offsetSeconds, duration);
                                    MediaPlayer.SeekForward();
                                    SyncPlaybackTimeToUi(targetSeconds);
                                }
                                else if (dic.ContainsKey("Backward"))
                                {
                                    // The backward target is clamped at zero, so 4 s minus 10 s
                                    // reports 0.
                                    var currentSeconds = TimeSpan.FromTicks(Math.Max(0, MediaPlayer.CurTime)).TotalSeconds;
                                    var offsetSeconds = GetSeekOffsetSeconds();
                                    var targetSeconds = Math.Max(0, currentSeconds - offsetSeconds);
                                    MediaPlayer.SeekBackward();
                                    SyncPlaybackTimeToUi(targetSeconds);
                                }
                            }
                        }
                        else if (dic["MediaPlayer"]?.Equals("Mute") ?? false)
                        {
                            // An explicit bool sets mute; anything else toggles it.
                            if (dic.TryGetValue("Mute", out bool Mute))
                            {
                                MediaPlayer.Audio.Mute = Mute;
                            }
                            else
                            {
                                MediaPlayer.Audio.Mute = !MediaPlayer.Audio.Mute;
                            }
                        }
                        else if (dic["MediaPlayer"]?.Equals("Volume") ?? false)
                        {
                            object? volume = dic.GetValueOrDefault("Volume");
                            // Numeric types are rounded or cast to int, and any other value keeps
                            // the current volume. The result is clamped to 0–200: 250 becomes 200,
                            // -5 becomes 0 and 12.6 becomes 13.
                            int newVolume = volume switch
                            {
                                int v => v,
                                double d => (int)Math.Round(d),
                                float f => (int)Math.Round(f),
                                long l => (int)l,
                                _ => MediaPlayer.Audio.Volume
                            };

                            MediaPlayer.Audio.Volume = newVolume > 200 ? 200 : Math.Max(0, newVolume);
                        }
                        else if (dic["MediaPlayer"]?.Equals("AudioDelay") ?? false)
                        {
                            // AudioDelay is read as whole seconds and converted to 100 ns ticks: 2
                            // gives 2 × 1000 × 10000 = 20,000,000 ticks.
                            dic.TryGetValue("AudioDelay", out int AudioDelay);
                            MediaPlayer.Config.Audio.Delay = (long)(AudioDelay * 1000 * 10000);
                        }
                        else if (dic["MediaPlayer"]?.Equals("AddSlave") ?? false)
                        {
                            if (dic.GetValueOrDefault("Uri") is string url && !string.IsNullOrWhiteSpace(url))
                            {
                                // Position and playing state are read on the dispatcher just
                                // before the external stream opens, so audio resumes at the same
                                // point. The success result is discarded.
                                RunOnPlayerUi(() =>
                                {
                                    var positionSeconds = MediaPlayer != null ? TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds : 0;
                                    var resumePlaying = MediaPlayer?.IsPlaying ?? false;
                                    _ = TryOpenExternalAudioStream(url, positionSeconds, resumePlaying);
                                });
                            }
                        }
                        else if (dic["MediaPlayer"]?.Equals("SwitchHlsAudio") ?? false)
                        {
                            // Not awaited; the method captures and marshals its own state.
                            _ = SwitchHlsAudioFastAsync(dic);
                        }
                        else if (dic["MediaPlayer"]?.Equals("SetAudioTrack") ?? false)
                        {
                            // An ID that is missing or cannot be converted ends handling. A double
                            // is truncated, so 2.9 selects 2.
                            if (!TryGetTrackId(dic.GetValueOrDefault("ID"), out int id))
                            {
                                return;
                            }

                            // Optional external audio URL, used if the embedded track cannot be
                            // opened.
                            string? fallbackUri = dic.GetValueOrDefault("FallbackUri") as string;
                            RunOnPlayerUi(() =>
                            {
                                var positionSeconds = MediaPlayer != null ? TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds : 0;
                                var resumePlaying = MediaPlayer?.IsPlaying ?? false;
                                _ = TrySwitchEmbeddedAudioTrack(id, fallbackUri, positionSeconds, resumePlaying);
                            });
                        }
                        else if (dic["MediaPlayer"]?.Equals("AspectRatio") ?? false)
                        {
                            // A blank value resets to Custom. Otherwise the string goes through
                            // FlyleafLib's explicit AspectRatio conversion.
                            dic.TryGetValue("AspectRatio", out string? aspectRatio);
                            if (string.IsNullOrWhiteSpace(aspectRatio))
                            {
                                MediaPlayer!.Config.Video.AspectRatio = FlyleafLib.AspectRatio.Custom;
                            }
                            else
                            {
                                MediaPlayer!.Config.Video.AspectRatio = (FlyleafLib.AspectRatio)aspectRatio;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns player property changes into messages. Duration is sent in seconds, and Status
        /// drives the clock, HLS open-failure detection and a PlayingPaused flag. CurTime is
        /// ignored because the timer publishes time. The handler returns early after IsEnd, and any
        /// exception is swallowed.
        /// </summary>
        private void MediaPlayer_PropertyChanged(Object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (MediaPlayer == null || IsEnd)
                return;

            try
            {
                switch (e.PropertyName)
                {
                    case nameof(MediaPlayer.Duration):
                        {
                            if (MediaPlayer == null)
                            {
                                break;
                            }
                            ;
                            // Sends the duration alone, in seconds; for example, 36,000,000,000
                            // ticks becomes 3600.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                            {
                                { "VlcMediaPlayer", "TimeChanged" },
                                { "Duration", TimeSpan.FromTicks(MediaPlayer.Duration).TotalSeconds },
                            }));
                        }
                        break;
                    case nameof(MediaPlayer.Status):
                        {
                            if (MediaPlayer == null)
                            {
                                break;
                            }
                            ;
                            // Every status change is logged to the current HLS session, if there
                            // is one.
                            FlyleafHlsDiagnostics.LogStatusChange(_hlsDiagSessionId, MediaPlayer, e.PropertyName);
                            // 当播放状态改变时，启动或停止定时更新
                            if (MediaPlayer.IsPlaying)
                            {
                                StartTimeUpdateTimer();
                            }
                            else
                            {
                                StopTimeUpdateTimer();
                            }
                            // A Failed status counts as an open failure only when four things
                            // hold: an HLS open is still awaiting its result, a diagnostics
                            // session is present, the result is not handled, and the post-stop
                            // suppression window has passed. Other failures are left to
                            // OpenCompleted and PlaybackStopped.
                            if (MediaPlayer.Status == FlyleafLib.MediaPlayer.Status.Failed &&
                                !ShouldSuppressPlaybackError &&
                                !string.IsNullOrEmpty(_hlsDiagSessionId) &&
                                !_hlsOpenResultHandled)
                            {
                                HandleHlsOpenFailure(null);
                            }
                            // Sent on every status change, whatever the new status is.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                            {
                                { "VlcMediaPlayer", "PlayingPaused" },
                                { "PlayingPaused", MediaPlayer.IsPlaying  },
                            }));
                        }
                        break;
                    case nameof(MediaPlayer.CurTime):
                        // 时间更新现在由定时器统一处理，这里不再频繁发送消息
                        // 避免UI更新过于频繁导致界面卡顿
                        break;
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Restarts the clock from scratch, so at most one timer exists, and starts nothing unless
        /// the player is playing.
        /// </summary>
        private void StartTimeUpdateTimer()
        {
            StopTimeUpdateTimer();
            if (MediaPlayer == null || !MediaPlayer.IsPlaying)
            {
                return;
            }

            // 使用定时器定期更新时间，这样可以确保时间显示持续更新
            // 不依赖于 CurTime 属性变化事件，特别是在拖拽进度条期间
            _timeUpdateTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(TIME_UPDATE_INTERVAL_MS)
            };
            _timeUpdateTimer.Tick += (s, e) =>
            {
                // Each tick rechecks IsPlaying because the timer stops only on a status change or
                // a stop. For example, 1,234,000,000 ticks is published as 123.4 s.
                if (MediaPlayer != null && MediaPlayer.IsPlaying)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                    {
                        { "VlcMediaPlayer", "TimeChanged" },
                        { "CurTime", TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds },
                    }));
                }
            };
            _timeUpdateTimer.Start();
        }

        private void StopTimeUpdateTimer()
        {
            // Has no effect when no timer exists.
            _timeUpdateTimer?.Stop();
            _timeUpdateTimer = null;
        }

        /// <summary>
        /// Converts the configured SeekOffset ticks to seconds, so 100,000,000 ticks becomes 10 s.
        /// It falls back to 10 s when there is no player, no config or no positive offset. The
        /// value only predicts the target shown in the UI; the player seeks by its own offset.
        /// </summary>
        private double GetSeekOffsetSeconds()
        {
            if (MediaPlayer?.Config?.Player?.SeekOffset > 0)
            {
                return TimeSpan.FromTicks(MediaPlayer.Config.Player.SeekOffset).TotalSeconds;
            }

            return 10d;
        }

        /// <summary>
        /// Publishes a TimeChanged CurTime. It runs directly on the UI thread, or is queued at
        /// DataBind priority from any other thread.
        /// </summary>
        private void SyncPlaybackTimeToUi(double? secondsOverride = null)
        {
            if (MediaPlayer == null || IsEnd)
            {
                return;
            }

            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                PublishPlaybackTime();
            }
            else
            {
                Application.Current?.Dispatcher?.BeginInvoke(new Action(PublishPlaybackTime), System.Windows.Threading.DispatcherPriority.DataBind);
            }

            void PublishPlaybackTime()
            {
                // Rechecked because the queued call may run after a close or cleanup.
                if (MediaPlayer == null || IsEnd)
                {
                    return;
                }

                // Without an override it uses CurTime clamped at zero. The value is capped at a
                // known duration, so an override of 105 s on a 100 s file sends 100 s.
                var currentSeconds = secondsOverride ?? TimeSpan.FromTicks(Math.Max(0, MediaPlayer.CurTime)).TotalSeconds;
                if (MediaPlayer.Duration > 0)
                {
                    currentSeconds = Math.Min(currentSeconds, TimeSpan.FromTicks(MediaPlayer.Duration).TotalSeconds);
                }

                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                {
                    { "VlcMediaPlayer", "TimeChanged" },
                    { "CurTime", currentSeconds },
                }));
            }
        }

        private void MediaPlayer_OpenCompleted(Object? sender, OpenCompletedArgs e)
        {
            // Moves the completion onto the dispatcher, where all open-state fields are read and
            // written.
            Application.Current.Dispatcher.InvokeAsync(() => HandleMediaPlayerOpenCompleted(e), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Handles only the first outcome of the current open; a stale completion returns
        /// immediately. A failure is passed to HandleHlsOpenFailure. On success it marks the
        /// outcome handled, takes and clears the resume seconds, starts playback and seeks, then
        /// focuses the window, ends diagnostics, clears buffering and sends time, duration, video
        /// and audio streams to PlayerViewModel.
        /// </summary>
        private void HandleMediaPlayerOpenCompleted(OpenCompletedArgs e)
        {
            if (_hlsOpenResultHandled)
            {
                return;
            }
            var elapsed = DateTime.UtcNow - _openStartedAt;
            // After a close or cleanup, the event only closes the diagnostics session.
            if (MediaPlayer == null || IsEnd)
            {
                FlyleafHlsDiagnostics.LogOpenCompletedSkipped(_hlsDiagSessionId, elapsed, IsEnd, seconds);
                FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "OpenCompleted skipped (MediaPlayer null or IsEnd)");
                _hlsDiagSessionId = null;
                return;
            }
            try
            {
                FlyleafHlsDiagnostics.LogOpenCompleted(_hlsDiagSessionId, e, elapsed, MediaPlayer, IsEnd);
                if (!e.Success)
                {
                    HandleHlsOpenFailure(e);
                    return;
                }
                _hlsOpenResultHandled = true;
                _hlsOpenSucceeded = true;
                // Clearing seconds before playing keeps a later open from reusing this position.
                // Example: 42 s becomes a 42000 ms seek.
                var resumeSeconds = seconds;
                seconds = 0;
                var resumeMs = resumeSeconds > 0 ? (int)TimeSpan.FromSeconds(resumeSeconds).TotalMilliseconds : 0;
                MediaPlayer.Play();
                if (resumeMs > 0)
                {
                    // HLS seeks are delayed through ScheduleResumeSeek; other media seek
                    // immediately after Play.
                    if (_pendingIsHls)
                    {
                        ScheduleResumeSeek(resumeSeconds);
                    }
                    else
                    {
                        MediaPlayer.Seek(resumeMs, false);
                    }
                }
                // Asks the window to take focus once media is open.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerFFmpegWindow, new Dictionary<string, object>
                {
                    { "Focus", null  },
                }));
                FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "OpenCompleted success");
                _hlsDiagSessionId = null;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                    {
                        { "VlcMediaPlayer", "Buffering" },
                        { "Buffering", false },
                    }));
                if (MediaPlayer != null)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                    {
                        { "VlcMediaPlayer", "TimeChanged" },
                        { "CurTime", TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds },
                        { "Duration", TimeSpan.FromTicks(MediaPlayer.Duration).TotalSeconds },
                    }));
                }
                if (MediaPlayer != null)
                {
                    // Hands over the video stream, and the audio stream list when audio exists,
                    // for track selection.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                    {
                        { "FFMediaPlayer", "OpenCompleted" },
                        { "Video", MediaPlayer.Video },
                    }));
                    if (MediaPlayer.Audio != null)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                        {
                            { "FFMediaPlayer", "OpenCompleted" },
                            { "Streams", MediaPlayer.Audio.Streams },
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends diagnostics and clears buffering, but no error message is
                // sent.
                FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "OPEN_COMPLETED_EXCEPTION", ex.ToString());
                FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "OpenCompleted exception");
                _hlsDiagSessionId = null;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                {
                    { "VlcMediaPlayer", "Buffering" },
                    { "Buffering", false },
                }));
            }
        }

        /// <summary>
        /// Called for an unsuccessful OpenCompleted and for a Failed status during a pending HLS
        /// open. It logs both error sources, ends diagnostics, drops the resume position and the
        /// temp master, and schedules a delayed report tied to the current request and open ids.
        /// </summary>
        private void HandleHlsOpenFailure(OpenCompletedArgs? e)
        {
            if (_hlsOpenResultHandled)
            {
                return;
            }
            var error = e != null ? FlyleafHlsDiagnostics.GetOpenCompletedErrorPublic(e) : null;
            var lastError = FlyleafHlsDiagnostics.GetPlayerLastErrorPublic(MediaPlayer);
            FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "OPEN_FAILED",
                $"Error={error ?? "null"}, LastError={lastError ?? "null"}");
            FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "Open failed");
            _hlsDiagSessionId = null;
            seconds = 0;
            CleanupHlsTempMasterIfAny();
            // The handled flag stays false here, and the delayed report sets it. A success
            // arriving in the meantime therefore still wins, and a second failure call schedules a
            // report that finds the flag set and does nothing.
            var playRequestId = _playRequestSequence;
            var openCallId = _openCallId;
            _ = PublishEncounteredErrorIfStillRelevantAsync(playRequestId, openCallId);
        }

        /// <summary>
        /// 解码器可能失败后重新 Open，或用户换源；延后确认且仅对「当前那次 Open」上报，避免误杀正常播放。
        /// </summary>
        private async Task PublishEncounteredErrorIfStillRelevantAsync(int playRequestId, int openCallId)
        {
            // After 200 ms the check runs on the dispatcher, where the counters and flags are
            // changed.
            await Task.Delay(PLAYBACK_ERROR_CONFIRM_MS);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (IsEnd || MediaPlayer == null)
                {
                    return;
                }

                // A newer play request, or a newer OpenAsync within the same request, makes this
                // report stale.
                if (playRequestId != _playRequestSequence || openCallId != _openCallId)
                {
                    return;
                }

                // The report is skipped if an outcome was already handled, if errors are
                // suppressed after a stop, or if media is playing despite the failure.
                if (_hlsOpenResultHandled || ShouldSuppressPlaybackError || IsMediaActivelyPlaying(MediaPlayer))
                {
                    return;
                }

                // Marking the outcome handled first makes later reports for the same open find it
                // set and do nothing.
                _hlsOpenResultHandled = true;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                {
                    { "VlcMediaPlayer", "Buffering" },
                    { "Buffering", false },
                }));
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                {
                    { "VlcMediaPlayer", "EncounteredError" },
                    { "EncounteredError", null },
                }));
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// int, long and double convert directly, with long and double cast so 2.9 gives 2. These
        /// always succeed, including negatives. Any other non-null value is parsed from its string,
        /// and null returns false with an id of 0.
        /// </summary>
        private static bool TryGetTrackId(object? value, out int id)
        {
            id = 0;
            return value switch
            {
                int intValue => (id = intValue) >= 0 || true,
                long longValue => (id = (int)longValue) >= 0 || true,
                double doubleValue => (id = (int)doubleValue) >= 0 || true,
                _ => value != null && int.TryParse($"{value}", out id)
            };
        }

        /// <summary>
        /// Runs the action synchronously: directly on the UI thread, or through Dispatcher.Invoke,
        /// which blocks the caller until it finishes. Without an Application, nothing runs.
        /// </summary>
        private void RunOnPlayerUi(Action action)
        {
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                action();
            }
            else
            {
                Application.Current?.Dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// Returns null unless PreferredHlsAudioUrl is a non-blank string; map and name come from
        /// the typed lookups.
        /// </summary>
        private static HlsPlaybackUrlResolver.PreferredAudioSpec? BuildPreferredAudioSpec(Dictionary<string, object> dic)
        {
            if (dic.GetValueOrDefault("PreferredHlsAudioUrl") is not string playlistUrl ||
                string.IsNullOrWhiteSpace(playlistUrl))
            {
                return null;
            }

            dic.TryGetValue("PreferredHlsAudioMap", out int preferredMap);
            dic.TryGetValue("PreferredHlsAudioName", out string? preferredName);
            return new HlsPlaybackUrlResolver.PreferredAudioSpec
            {
                Url = playlistUrl,
                Map = preferredMap,
                Name = preferredName
            };
        }

        /// <summary>
        /// 不 Close：
        /// 1) 优先选 FFmpeg dump_extra External（真正的音频轨 fastswitch，华为云验证可行）
        /// 2) 失败则尝试 Embedded 索引切换
        /// 3) 再失败才用 API 外置 fallback（Media50）
        /// </summary>
        private async Task SwitchHlsAudioFastAsync(Dictionary<string, object> dic)
        {
            if (MediaPlayer == null || IsEnd)
            {
                return;
            }

            HlsPlaybackUrlResolver.PreferredAudioSpec? preferred = BuildPreferredAudioSpec(dic);
            string? apiAudioUrl = dic.GetValueOrDefault("PreferredHlsAudioUrl") as string;
            string? masterUrl = dic.GetValueOrDefault("HlsMasterUrl") as string;
            TryGetTrackId(dic.GetValueOrDefault("EmbeddedTrackId"), out int embeddedTrackId);
            // An embedded track is tried only when the key is present and the id is non-negative.
            bool hasEmbeddedTrack = dic.ContainsKey("EmbeddedTrackId") && embeddedTrackId >= 0;

            bool resumePlaying = false;
            double positionSeconds = 0;
            // Captures playing state and position on the dispatcher before switching, so the new
            // audio resumes at the same point.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (MediaPlayer == null)
                {
                    return;
                }
                resumePlaying = MediaPlayer.IsPlaying;
                positionSeconds = TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds;
            });

            // Searches the cached renditions first and re-parses the source master only on a miss,
            // refreshing the cache.
            string? masterAudioUri = HlsPlaybackUrlResolver.FindMasterAudioUri(_hlsCachedMasterAudios, preferred);
            if (masterAudioUri == null && !string.IsNullOrWhiteSpace(_hlsSourceMasterUrl))
            {
                // ConfigureAwait(false) lets the code after the parse continue off the UI thread,
                // which is why the switch attempts below are dispatched.
                var masterAudios = await HlsPlaybackUrlResolver.ParseMasterAudiosAsync(_hlsSourceMasterUrl).ConfigureAwait(false);
                _hlsCachedMasterAudios = masterAudios;
                masterAudioUri = HlsPlaybackUrlResolver.FindMasterAudioUri(_hlsCachedMasterAudios, preferred);
            }

            // All attempts run together on the dispatcher at Background priority and return
            // whether any of them succeeded.
            var switched = await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (!string.IsNullOrWhiteSpace(masterAudioUri) &&
                    TryOpenExternalAudioStream(masterAudioUri, positionSeconds, resumePlaying))
                {
                    return true;
                }

                // Skipped when it is the same URL as the master rendition, to avoid opening the
                // same stream twice.
                if (!string.IsNullOrWhiteSpace(apiAudioUrl) &&
                    !string.Equals(apiAudioUrl, masterAudioUri, StringComparison.OrdinalIgnoreCase) &&
                    TryOpenExternalAudioStream(apiAudioUrl, positionSeconds, resumePlaying))
                {
                    return true;
                }

                if (hasEmbeddedTrack &&
                    TrySwitchEmbeddedAudioTrack(embeddedTrackId, null, positionSeconds, resumePlaying))
                {
                    return true;
                }

                return false;
            }, System.Windows.Threading.DispatcherPriority.Background);

            if (switched)
            {
                return;
            }

            // Without a preferred spec or a master URL there is nothing to reopen, so a failed
            // switch ends silently.
            if (preferred == null || string.IsNullOrWhiteSpace(masterUrl))
            {
                return;
            }

            // The last resort goes through OnMessageReceived like any other Play. It bumps the
            // request counter and reopens the master at the captured position with the preferred
            // audio.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerFFmpegWindowViewModel, new Dictionary<string, object>
            {
                { "MediaPlayer", "Play" },
                { "Uri", masterUrl },
                { "seconds", positionSeconds },
                { "PreferredHlsAudioUrl", preferred.Url ?? string.Empty },
                { "PreferredHlsAudioMap", preferred.Map },
                { "PreferredHlsAudioName", preferred.Name ?? string.Empty }
            }));
        }

        /// <summary>
        /// Every caller reaches this through the dispatcher. It enables and unmutes audio, opens
        /// the URL as an external audio stream over the current media, and fails when the open
        /// fails or no audio ends up open. On success it seeks to the old position in whole
        /// milliseconds and resumes if playback was running.
        /// </summary>
        private bool TryOpenExternalAudioStream(string url, double positionSeconds, bool resumePlaying)
        {
            if (MediaPlayer == null || IsEnd)
            {
                return false;
            }

            // HLS audio playlists get the same demuxer options as HLS video.
            if (FlyleafHlsDiagnostics.IsHlsUrl(url))
            {
                ApplyHlsPlaybackConfig();
            }

            MediaPlayer.Config.Audio.Enabled = true;
            MediaPlayer.Audio.Mute = false;
            var extAudio = new ExternalAudioStream { Url = url, Enabled = true };
            var openResult = MediaPlayer.Open(extAudio, playCurrent: true, defaultStream: false);
            if (!openResult.Success || !MediaPlayer.Audio.IsOpened)
            {
                return false;
            }

            // Example: 12.345 s becomes Seek(12345); a zero position skips the seek.
            if (positionSeconds > 0)
            {
                MediaPlayer.Seek((int)(positionSeconds * 1000));
            }
            if (resumePlaying)
            {
                MediaPlayer.Play();
            }

            return true;
        }

        /// <summary>
        /// Looks up the track by stream index first, then treats the id as a list position; for
        /// example, id 1 with no stream index 1 picks Streams[1]. Opening repeats the enable,
        /// unmute, seek and resume steps of the external path. A missing list, a negative id, an
        /// unknown track, a failed open or an exception falls back to fallbackUri when one is
        /// given, and returns false otherwise.
        /// </summary>
        private bool TrySwitchEmbeddedAudioTrack(int id, string? fallbackUri, double positionSeconds, bool resumePlaying)
        {
            if (MediaPlayer?.Audio?.Streams == null || id < 0)
            {
                return !string.IsNullOrWhiteSpace(fallbackUri) &&
                       TryOpenExternalAudioStream(fallbackUri, positionSeconds, resumePlaying);
            }

            try
            {
                var stream = MediaPlayer.Audio.Streams.FirstOrDefault(s => s.StreamIndex == id);
                if (stream == null && id >= 0 && id < MediaPlayer.Audio.Streams.Count)
                {
                    stream = MediaPlayer.Audio.Streams[id];
                }

                if (stream == null)
                {
                    return !string.IsNullOrWhiteSpace(fallbackUri) &&
                           TryOpenExternalAudioStream(fallbackUri, positionSeconds, resumePlaying);
                }

                MediaPlayer.Config.Audio.Enabled = true;
                MediaPlayer.Audio.Mute = false;
                var result = MediaPlayer.Open(stream, playCurrent: true, defaultStream: false);
                if (!result.Success || !MediaPlayer.Audio.IsOpened)
                {
                    return !string.IsNullOrWhiteSpace(fallbackUri) &&
                           TryOpenExternalAudioStream(fallbackUri, positionSeconds, resumePlaying);
                }

                if (positionSeconds > 0)
                {
                    MediaPlayer.Seek((int)(positionSeconds * 1000));
                }
                if (resumePlaying)
                {
                    MediaPlayer.Play();
                }

                return true;
            }
            catch (Exception)
            {
                return !string.IsNullOrWhiteSpace(fallbackUri) &&
                       TryOpenExternalAudioStream(fallbackUri, positionSeconds, resumePlaying);
            }
        }

        /// <summary>
        /// 轻微调优：仅保留在真实 HLS 上验证过的 demuxer 选项。
        /// </summary>
        private void ApplyHlsPlaybackConfig()
        {
            if (MediaPlayer == null)
            {
                return;
            }

            var userAgent = App.GlobalVariable.UserAgent;
            // 已在 MediaPlayerLoad 全局设置，此处每次刷新以防被其他配置覆盖
            MediaPlayer.Config.Demuxer.FormatOptToUnderlying = true;
            MediaPlayer.Config.Demuxer.DefaultHTTPQueryToUnderlying = false;
            MediaPlayer.Config.Demuxer.BufferDuration = 300000000L;   // 30s
            MediaPlayer.Config.Demuxer.ReadTimeout = 600000000L;      // 60s，CDN 慢时放宽读超时
            MediaPlayer.Config.Demuxer.OpenTimeout = 3000000000L;     // 300s，慢云 / master+子 m3u8 联合初始化需要足够时间

            // As FFmpeg defines them, probesize is in bytes (52,428,800 = 50 MiB) and
            // analyzeduration is in microseconds (10,000,000 = 10 s).
            MediaPlayer.Config.Demuxer.FormatOpt["probesize"] = "52428800";
            MediaPlayer.Config.Demuxer.FormatOpt["analyzeduration"] = "10000000";
            // The reconnect options let FFmpeg's HTTP layer retry dropped connections, waiting at
            // most 7 s between attempts.
            MediaPlayer.Config.Demuxer.FormatOpt["reconnect"] = "1";
            MediaPlayer.Config.Demuxer.FormatOpt["reconnect_streamed"] = "1";
            MediaPlayer.Config.Demuxer.FormatOpt["reconnect_delay_max"] = "7";
            // http_persistent=0：服务端 reset Connection:close 时 FFmpeg 反复 reconnect，
            // 每次代价极高（昨日 227KB/s vs 今日 2250KB/s 完全因此而差）
            MediaPlayer.Config.Demuxer.FormatOpt["user_agent"] = userAgent;
            // FFmpeg's headers option expects each header line to end with CRLF. The user agent is
            // sent both through user_agent and as a raw header.
            MediaPlayer.Config.Demuxer.FormatOpt["headers"] = "User-Agent: " + userAgent + "\r\n";
            MediaPlayer.Config.Demuxer.FormatOpt["extension_picky"] = "0";
            MediaPlayer.Config.Demuxer.FormatOpt["http_persistent"] = "0";
            // Limits which protocols nested playlists, keys and segments may use.
            MediaPlayer.Config.Demuxer.FormatOpt["protocol_whitelist"] = "file,http,https,tcp,tls,crypto,data";

            MediaPlayer.Config.Decoder.AllowProfileMismatch = true;
            // Decoding for HLS opens runs without hardware acceleration.
            MediaPlayer.Config.Video.VideoAcceleration = false;
        }

        /// <summary>
        /// Clears the field before deleting, so repeated calls do nothing; deletion errors are left
        /// to TryDeleteTempFile.
        /// </summary>
        private void CleanupHlsTempMasterIfAny()
        {
            if (string.IsNullOrEmpty(_currentHlsTempMasterPath))
            {
                return;
            }
            var path = _currentHlsTempMasterPath;
            _currentHlsTempMasterPath = null;
            HlsPlaybackUrlResolver.TryDeleteTempFile(path);
        }

        /// <summary>
        /// Stops a player in any state other than Stopped, Ended or Failed, then waits 150 ms so
        /// the stop can settle before OpenAsync. Exceptions are only logged.
        /// </summary>
        private async Task PrepareMediaPlayerForOpenAsync()
        {
            if (MediaPlayer == null)
            {
                return;
            }
            try
            {
                var st = MediaPlayer.Status;
                if (st != FlyleafLib.MediaPlayer.Status.Stopped &&
                    st != FlyleafLib.MediaPlayer.Status.Ended &&
                    st != FlyleafLib.MediaPlayer.Status.Failed)
                {
                    FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "STOP_BEFORE_OPEN", $"Status={st}");
                    // Opens the 500 ms suppression window before Stop, so a Failed status or stop
                    // raised by stopping produces no error report.
                    _suppressPlaybackErrorsUntilUtc = DateTime.UtcNow.AddMilliseconds(500);
                    MediaPlayer.Stop();
                    await Task.Delay(150);
                }
            }
            catch (Exception ex)
            {
                FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "STOP_BEFORE_OPEN_FAIL", ex.Message);
            }
        }

        /// <summary>
        /// Ends diagnostics on failure and stops the time clock. A failure outside the suppression
        /// window schedules the delayed error report. Ended sets IsEnd, after which most handlers
        /// ignore the player, and tells PlayerViewModel the end was reached. Other statuses change
        /// nothing else, and exceptions are swallowed.
        /// </summary>
        private void MediaPlayer_PlaybackStopped(object? sender, PlaybackStoppedArgs e)
        {
            if (MediaPlayer == null || IsEnd)
                return;

            try
            {
                FlyleafHlsDiagnostics.LogPlaybackStopped(_hlsDiagSessionId, e, MediaPlayer);

                if (MediaPlayer.Status == FlyleafLib.MediaPlayer.Status.Failed)
                {
                    FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "PlaybackStopped Failed");
                    _hlsDiagSessionId = null;
                }
                StopTimeUpdateTimer();

                switch (MediaPlayer.Status)
                {
                    case FlyleafLib.MediaPlayer.Status.Failed:
                        if (!ShouldSuppressPlaybackError
                        )
                        {
                            // A failure after a successful open is a new playback error, so it
                            // may be reported once.
                            if (_hlsOpenSucceeded)
                            {
                                // If the current open had already succeeded, the flags are reset
                                // so this later failure can be reported once.
                                _hlsOpenSucceeded = false;
                                _hlsOpenResultHandled = false;
                            }
                            var playRequestId = _playRequestSequence;
                            var openCallId = _openCallId;
                            _ = PublishEncounteredErrorIfStillRelevantAsync(playRequestId, openCallId);
                        }
                        break;
                    case FlyleafLib.MediaPlayer.Status.Ended:
                        IsEnd = true;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                        {
                            { "VlcMediaPlayer", "EndReached" },
                            { "EndReached", null },
                        }));
                        break;
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 处理音频相关事件 (音量调整, 静音)
        /// </summary>
        private void Audio_PropertyChanged(Object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (MediaPlayer == null || MediaPlayer.Audio == null || IsEnd)
                return;

            try
            {
                switch (e.PropertyName)
                {
                    case nameof(MediaPlayer.Audio.Volume):
                        {
                            // Status 为 Stopped 时如果设置音量会报错事件，空列表时播放器可能处于 Stopped
                            if (MediaPlayer.Status == FlyleafLib.MediaPlayer.Status.Stopped)
                            {
                                return;
                            }

                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                            {
                                { "VlcMediaPlayer", "VolumeChanged" },
                                { "VolumeChanged", MediaPlayer.Audio.Volume },
                                { "VolumeSource", "FFmpeg" },
                            }));
                        }
                        break;

                    case nameof(MediaPlayer.Audio.Mute):
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                            {
                                { "VlcMediaPlayer", "MutedUnmuted" },
                                { "MutedUnmuted", MediaPlayer.Audio.Mute },
                            }));
                        }
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Creates the player once the window has loaded. It polls IsLoaded every second with no
        /// limit, then polls Engine.IsLoaded every 100 ms up to 100 times and throws if the engine
        /// never loads. The Config is built and filled on the dispatcher, and shortcut bindings are
        /// added from settings. The player is then constructed and four event handlers are
        /// attached, the same four that CleanupMediaPlayer detaches.
        /// </summary>
        private async Task MediaPlayerLoad()
        {
            while (!IsLoaded)
            {
                await Task.Delay(1000);
            }

            // 等待 Engine 完全初始化（最多等待10秒）
            int retryCount = 0;
            bool engineLoaded = false;
            while (retryCount < 100)
            {
                try
                {
                    if (Engine.IsLoaded)
                    {
                        engineLoaded = true;
                        break;
                    }
                }
                catch
                {
                    // 忽略属性访问错误
                }
                await Task.Delay(100);
                retryCount++;
            }

            if (!engineLoaded)
            {
                throw new InvalidOperationException("Flyleaf Engine is not loaded. Cannot create Config object. Please check if Engine.Start() succeeded in App.xaml.cs.");
            }

            Config? config = null;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                config = new Config();
            });

            // Guards against the dispatcher call not having produced a Config.
            if (config == null)
            {
                throw new InvalidOperationException("Failed to create Config object");
            }

            // 配置 Demuxer 属性（必须在创建 Player 之前设置才会生效）
            // 注意：这些属性必须在创建 Player 对象之前设置，否则不会生效
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Errors while setting demuxer options are swallowed, so the player is still
                // created with whatever was applied.
                try
                {
                    // 转发所有非标准选项到底层 demuxer（用于传递 User-Agent、Authorization 等）
                    config.Demuxer.FormatOptToUnderlying = true;
                    // 不启用 query 转发：避免某些服务要求 Auth 自定义 query 时发到子资源
                    config.Demuxer.DefaultHTTPQueryToUnderlying = false;
                    // 设置缓冲区时长（与播放器缓冲区一致）
                    config.Demuxer.BufferDuration = 300000000L; // 30秒
                    // 慢云场景下 CDN 偶尔响应慢，60s 读超时更稳
                    config.Demuxer.ReadTimeout = 600000000L; // 60秒
                    // 多分辨率 HLS：FFmpeg 需打开 master playlist + 所有子 playlist（slowvod/shd 等可能极多）
                    config.Demuxer.OpenTimeout = 3000000000L; // 300秒，禁止提前 EOF（OPEN_FAILED 80s 时 cancelTime）

                    // 设置 FormatOpt 参数
                    config.Demuxer.FormatOpt["probesize"] = "52428800"; // 50MB，增加探测大小以更好地检测视频格式
                    config.Demuxer.FormatOpt["analyzeduration"] = "10000000"; // 保持10秒，确保有足够时间分析流信息
                    config.Demuxer.FormatOpt["reconnect"] = "1";
                    config.Demuxer.FormatOpt["reconnect_streamed"] = "1";
                    config.Demuxer.FormatOpt["reconnect_delay_max"] = "7";
                    var userAgent = App.GlobalVariable.UserAgent;
                    config.Demuxer.FormatOpt["user_agent"] = userAgent;
                    config.Demuxer.FormatOpt["headers"] = "User-Agent: " + userAgent + "\r\n";
                    config.Demuxer.FormatOpt["extension_picky"] = "0"; // 放宽扩展限制，支持无扩展名的视频
                    config.Demuxer.FormatOpt["http_persistent"] = "0"; // keep-alive 会让 FFmpeg 反复重连 Connection:close 的服务端
                    config.Demuxer.FormatOpt["protocol_whitelist"] = "file,http,https,tcp,tls,crypto,data"; // 与 IINA FFMPEG_opts 接近
                    config.Decoder.AllowProfileMismatch = true;
                    FlyleafHlsDiagnostics.Log(null, "PLAYER_CONFIG",
                        "Demuxer defaults: FormatOptToUnderlying=true, no query forwarding, OpenTimeout=300s, protocol_whitelist enabled");
                }
                catch (Exception)
                {
                }

                // Key bindings are built only when shortcuts are enabled and configured. For each
                // named action in the settings, a modifier flag is set when either its left or
                // right key is listed, and the bound key is the first entry outside the value
                // range 116–121, the same range KeyHandle excludes.
                if (App.GlobalVariable.SettingConstant.IsEnableKeys)
                {
                    // 获取快捷键设置
                    List<ShortcutKeyModel>? shortcutKeys = App.GlobalVariable.SettingConstant.ShortcutKeys;
                    if (shortcutKeys != null)
                    {
                        List<FlyleafLib.MediaPlayer.KeyBinding> keyBindingss = new();
                        if (shortcutKeys.Any(x => x.Title == "Play/Pause"))
                        {
                            var model = shortcutKeys.First(x => x.Title == "Play/Pause");
                            keyBindingss.Add(new FlyleafLib.MediaPlayer.KeyBinding
                            {
                                Action = FlyleafLib.MediaPlayer.KeyBindingAction.TogglePlayPause,
                                Alt = (model.Keys.Contains(Key.LeftAlt) || model.Keys.Contains(Key.RightAlt)),
                                Shift = (model.Keys.Contains(Key.LeftShift) || model.Keys.Contains(Key.RightShift)),
                                Ctrl = (model.Keys.Contains(Key.LeftCtrl) || model.Keys.Contains(Key.RightCtrl)),
                                Key = model.Keys.First(x => (int)x < 116 || (int)x > 121),
                            });
                        }

                        if (shortcutKeys.Any(x => x.Title == "Volume Up"))
                        {
                            var model = shortcutKeys.First(x => x.Title == "Volume Up");
                            keyBindingss.Add(new FlyleafLib.MediaPlayer.KeyBinding
                            {
                                Action = FlyleafLib.MediaPlayer.KeyBindingAction.VolumeUp,
                                Alt = (model.Keys.Contains(Key.LeftAlt) || model.Keys.Contains(Key.RightAlt)),
                                Shift = (model.Keys.Contains(Key.LeftShift) || model.Keys.Contains(Key.RightShift)),
                                Ctrl = (model.Keys.Contains(Key.LeftCtrl) || model.Keys.Contains(Key.RightCtrl)),
                                Key = model.Keys.First(x => (int)x < 116 || (int)x > 121),
                            });
                        }
                        if (shortcutKeys.Any(x => x.Title == "Volume Down"))
                        {
                            var model = shortcutKeys.First(x => x.Title == "Volume Down");
                            keyBindingss.Add(new FlyleafLib.MediaPlayer.KeyBinding
                            {
                                Action = FlyleafLib.MediaPlayer.KeyBindingAction.VolumeDown,
                                Alt = (model.Keys.Contains(Key.LeftAlt) || model.Keys.Contains(Key.RightAlt)),
                                Shift = (model.Keys.Contains(Key.LeftShift) || model.Keys.Contains(Key.RightShift)),
                                Ctrl = (model.Keys.Contains(Key.LeftCtrl) || model.Keys.Contains(Key.RightCtrl)),
                                Key = model.Keys.First(x => (int)x < 116 || (int)x > 121),
                            });
                        }

                        if (shortcutKeys.Any(x => x.Title == "Fast Forward"))
                        {
                            // Either seek shortcut sets a 10 s SeekOffset. Without them,
                            // SeekOffset keeps the library default, which GetSeekOffsetSeconds
                            // reads when it is positive.
                            config.Player.SeekOffset = 100000000; // 10seconds
                            var model = shortcutKeys.First(x => x.Title == "Fast Forward");
                            keyBindingss.Add(new FlyleafLib.MediaPlayer.KeyBinding
                            {
                                Action = FlyleafLib.MediaPlayer.KeyBindingAction.SeekForward,
                                Alt = (model.Keys.Contains(Key.LeftAlt) || model.Keys.Contains(Key.RightAlt)),
                                Shift = (model.Keys.Contains(Key.LeftShift) || model.Keys.Contains(Key.RightShift)),
                                Ctrl = (model.Keys.Contains(Key.LeftCtrl) || model.Keys.Contains(Key.RightCtrl)),
                                Key = model.Keys.First(x => (int)x < 116 || (int)x > 121),
                            });
                        }
                        if (shortcutKeys.Any(x => x.Title == "Rewind"))
                        {
                            config.Player.SeekOffset = 100000000; // 10seconds
                            var model = shortcutKeys.First(x => x.Title == "Rewind");
                            keyBindingss.Add(new FlyleafLib.MediaPlayer.KeyBinding
                            {
                                Action = FlyleafLib.MediaPlayer.KeyBindingAction.SeekBackward,
                                Alt = (model.Keys.Contains(Key.LeftAlt) || model.Keys.Contains(Key.RightAlt)),
                                Shift = (model.Keys.Contains(Key.LeftShift) || model.Keys.Contains(Key.RightShift)),
                                Ctrl = (model.Keys.Contains(Key.LeftCtrl) || model.Keys.Contains(Key.RightCtrl)),
                                Key = model.Keys.First(x => (int)x < 116 || (int)x > 121),
                            });
                        }

                        if (shortcutKeys.Any(x => x.Title == "Full Screen"))
                        {
                            var model = shortcutKeys.First(x => x.Title == "Full Screen");
                            keyBindingss.Add(new FlyleafLib.MediaPlayer.KeyBinding
                            {
                                Action = FlyleafLib.MediaPlayer.KeyBindingAction.FullScreen,
                                Alt = (model.Keys.Contains(Key.LeftAlt) || model.Keys.Contains(Key.RightAlt)),
                                Shift = (model.Keys.Contains(Key.LeftShift) || model.Keys.Contains(Key.RightShift)),
                                Ctrl = (model.Keys.Contains(Key.LeftCtrl) || model.Keys.Contains(Key.RightCtrl)),
                                Key = model.Keys.First(x => (int)x < 116 || (int)x > 121),
                            });
                        }
                        if (shortcutKeys.Any(x => x.Title == "Exit Full Screen"))
                        {
                            var model = shortcutKeys.First(x => x.Title == "Exit Full Screen");
                            keyBindingss.Add(new FlyleafLib.MediaPlayer.KeyBinding
                            {
                                Action = FlyleafLib.MediaPlayer.KeyBindingAction.NormalScreen,
                                Alt = (model.Keys.Contains(Key.LeftAlt) || model.Keys.Contains(Key.RightAlt)),
                                Shift = (model.Keys.Contains(Key.LeftShift) || model.Keys.Contains(Key.RightShift)),
                                Ctrl = (model.Keys.Contains(Key.LeftCtrl) || model.Keys.Contains(Key.RightCtrl)),
                                Key = model.Keys.First(x => (int)x < 116 || (int)x > 121),
                            });
                        }

                        // Replaces the config's key bindings with only the collected entries; the
                        // list is empty when no titles match.
                        config.Player.KeyBindings = new KeysConfig { Keys = keyBindingss };
                    }
                }


                // Created last, after every config change, and on the dispatcher together with its
                // event hookups.
                MediaPlayer = new(config);
                MediaPlayer.PlaybackStopped += MediaPlayer_PlaybackStopped;
                MediaPlayer.PropertyChanged += MediaPlayer_PropertyChanged;
                MediaPlayer.OpenCompleted += MediaPlayer_OpenCompleted;
                MediaPlayer.Audio.PropertyChanged += Audio_PropertyChanged;
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Public teardown. It invalidates pending requests and open outcomes, ends diagnostics and
        /// deletes the temp master even when no player exists. With a player, it sets IsEnd first
        /// so events raised by Stop are ignored, then stops the clock, stops playback, detaches the
        /// four handlers and disposes. Each step swallows its own exception so later steps still
        /// run, and the cleared reference makes the next Play build a new player.
        /// </summary>
        public void CleanupMediaPlayer()
        {
            _playRequestSequence++;
            _hlsOpenResultHandled = true;
            FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "CleanupMediaPlayer");
            _hlsDiagSessionId = null;
            CleanupHlsTempMasterIfAny();
            if (MediaPlayer == null)
            {
                return;
            }

            try
            {
                IsEnd = true;

                // 停止时间更新定时器
                StopTimeUpdateTimer();

                // 停止播放并清理资源
                try
                {
                    MediaPlayer.Stop();
                }
                catch (Exception)
                {

                }

                // 移除事件处理器, 防止内存泄漏
                try
                {
                    MediaPlayer.PlaybackStopped -= MediaPlayer_PlaybackStopped;
                    MediaPlayer.PropertyChanged -= MediaPlayer_PropertyChanged;
                    MediaPlayer.OpenCompleted -= MediaPlayer_OpenCompleted;
                    if (MediaPlayer.Audio != null)
                    {
                        MediaPlayer.Audio.PropertyChanged -= Audio_PropertyChanged;
                    }
                }
                catch (Exception)
                {

                }

                // 释放播放器资源
                try
                {
                    MediaPlayer.Dispose();
                }
                catch (Exception)
                {

                }

                // 清空播放器引用
                MediaPlayer = null;
            }
            catch (Exception)
            {
            }
        }

        #region 按键监控

        /// <summary>
        /// 声明全局键鼠钩子
        /// </summary>
        private IKeyboardMouseEvents? m_GlobalHook = null;

        /// <summary>
        /// 界面加载完成启用钩子事件监听
        /// </summary>
        private void Subscribe()
        {
            // Idempotent, so a second Loaded keeps the existing hook. The hook receives key
            // presses system-wide, and the handler filters them by window.
            if (m_GlobalHook != null) return;

            // 这种方式对 UI 线程没要求
            m_GlobalHook = Hook.GlobalEvents();
            // 绑定快捷键等键盘事件
            m_GlobalHook.KeyDownTxt += M_GlobalHook_KeyDownTxt;
        }

        /// <summary>
        /// 解除绑定的钩子事件
        /// </summary>
        private void Unsubscribe()
        {
            // Detaches before disposing and clears the field, so Subscribe can create a fresh hook
            // later.
            if (m_GlobalHook == null) return;

            m_GlobalHook.KeyDownTxt -= M_GlobalHook_KeyDownTxt;
            m_GlobalHook.Dispose();
            m_GlobalHook = null;
        }

        /// <summary>
        /// 父组件能否获得焦点的原因再封装参考以下链接
        /// https://stackoverflow.com/questions/53069341/c-sharp-window-keypress-event-not-working-after-web-brower-loads-page
        /// </summary>
        private void M_GlobalHook_KeyDownTxt(object? sender, KeyDownTxtEventArgs e)
        {
            // The emergency close is checked before the shortcut switch, so it works even with
            // shortcuts disabled.
            if (TryHandleEmergencyClose(e))
            {
                return;
            }

            // 全局键盘热键是否启用了
            if (!App.GlobalVariable.SettingConstant.IsEnableKeys)
            {
                return;
            }

            // WPF 键盘热键是否为全局监听的
            if (App.GlobalVariable.SettingConstant.IsGlobalKeyboard)
            {
                // In global mode, keys are handled whatever window is active.
                KeyHandle(KeyInterop.KeyFromVirtualKey(e.KeyEvent.KeyValue));
            }
            else
            {
                // 热键事件捕捉只针对父窗体生效 
                if (!User32Class.IsForegroundUnderTopLevelWindow(PlayerWindowHandle)) { return; }

                // 文本框等 WPF 组件如果处于焦点中状态, 那么键盘抬起的热键功能也会省略
                var focusedElement = Keyboard.FocusedElement;
                if (focusedElement is System.Windows.Controls.TextBox || focusedElement is System.Windows.Controls.RichTextBox || focusedElement is System.Windows.Controls.PasswordBox)
                {
                    return;
                }

                // Reached only when the player window owns the foreground and no text input has
                // focus.
                KeyHandle(KeyInterop.KeyFromVirtualKey(e.KeyEvent.KeyValue));
            }
        }

        /// <summary>
        /// 用户直接按窗口关闭键无法关闭窗口的逃生入口（绕过播放器、快捷键映射与全局开关）。；
        /// MouseKeyHook 与配置损坏时，播放窗单库会无法关闭
        /// </summary>
        private bool TryHandleEmergencyClose(KeyDownTxtEventArgs e)
        {
            // Matches exactly Ctrl+Shift+W without Alt. Outside global mode, the player window
            // must also be in the foreground or topmost. It clears topmost, tells the window to
            // force-close and posts a close message, and returning true stops further key
            // handling. Any exception returns false.
            try
            {
                var keyEvent = e.KeyEvent;
                if (!keyEvent.Control || !keyEvent.Shift || keyEvent.Alt ||
                    keyEvent.KeyCode != System.Windows.Forms.Keys.W)
                {
                    return false;
                }

                var foreground = User32Class.IsForegroundUnderTopLevelWindow(PlayerWindowHandle);
                var topMost = User32Class.IsWindowTopMost(PlayerWindowHandle);
                if (!App.GlobalVariable.SettingConstant.IsGlobalKeyboard && !foreground && !topMost)
                {
                    return false;
                }

                User32Class.ClearWindowTopMost(PlayerWindowHandle);
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerFFmpegWindow, new Dictionary<string, object>
                {
                    { "ForceClose", null },
                }));
                User32Class.PostClose(PlayerWindowHandle);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 根据按键不同作出不同的操作
        /// </summary>
        /// <param name="key"></param>
        private void KeyHandle(Key key)
        {
            // Enter first leaves full screen or, failing that, un-maximizes, and stops there; in a
            // normal window Enter falls through to the shortcut match. Other keys outside 116–121
            // build a list of held modifiers, always in Ctrl, Alt, Shift order and as the left
            // key, plus the pressed key. That list's JSON is compared with each stored shortcut's
            // JSON, and any exception is swallowed.
            try
            {
                if (MediaPlayer == null || IsEnd)
                {
                    return;
                }
                if (key == Key.Enter)
                {
                    if (this.IsFullScreen)
                    {
                        IsFullScreen = false;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                        {
                            { "IsFocusMode", false },
                            { "WindowState", WindowState.Normal },
                        }));
                        return;
                    }
                    else
                    {
                        if (WindowState == WindowState.Maximized)
                        {
                            WindowState = WindowState.Normal;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                            {
                                { "IsFocusMode", false },
                                { "WindowState", WindowState.Normal },
                            }));
                            return;
                        }
                    }
                }

                if ((int)key < 116 || (int)key > 121)
                {
                    List<Key> keys = new List<Key>();
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        keys.Add(Key.LeftCtrl);
                    }
                    if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                    {
                        keys.Add(Key.LeftAlt);
                    }
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        keys.Add(Key.LeftShift);
                    }
                    keys.Add(key);
                    // 获取快捷键设置
                    List<ShortcutKeyModel>? shortcutKeys = App.GlobalVariable.SettingConstant.ShortcutKeys;

                    if (shortcutKeys != null)
                    {
                        // The comparison is order-sensitive: Ctrl+Right becomes [LeftCtrl, Right]
                        // and matches only a stored list in exactly that order. Titles are tried
                        // in a fixed order, and the first match wins.
                        string json = JsonConvert.SerializeObject(keys);

                        if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Play/Pause")?.Keys))
                        {
                            MediaPlayer?.TogglePlayPause();
                        }
                        else if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Volume Up")?.Keys))
                        {
                            if (MediaPlayer != null)
                            {
                                // Each press raises the volume by 10.
                                MediaPlayer.Audio.Volume += 10;
                            }
                        }
                        else if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Volume Down")?.Keys))
                        {
                            if (MediaPlayer != null)
                            {
                                MediaPlayer.Audio.Volume -= 10;
                            }
                        }
                        else if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Fast Forward")?.Keys))
                        {
                            if (MediaPlayer != null)
                            {
                                // Predicts the UI target the same way as the Forward message.
                                var currentSeconds = TimeSpan.FromTicks(Math.Max(0, MediaPlayer.CurTime)).TotalSeconds;
                                var offsetSeconds = GetSeekOffsetSeconds();
                                var duration = MediaPlayer.Duration > 0 ? TimeSpan.FromTicks(MediaPlayer.Duration).TotalSeconds : double.PositiveInfinity;
                                MediaPlayer.SeekForward();
                                SyncPlaybackTimeToUi(Math.Min(currentSeconds + offsetSeconds, duration));
                            }
                        }
                        else if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Rewind")?.Keys))
                        {
                            if (MediaPlayer != null)
                            {
                                var currentSeconds = TimeSpan.FromTicks(Math.Max(0, MediaPlayer.CurTime)).TotalSeconds;
                                var offsetSeconds = GetSeekOffsetSeconds();
                                MediaPlayer.SeekBackward();
                                SyncPlaybackTimeToUi(Math.Max(0, currentSeconds - offsetSeconds));
                            }
                        }
                        else if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Full Screen")?.Keys))
                        {
                            IsFullScreen = true;
                        }
                        else if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Exit Full Screen")?.Keys))
                        {
                            IsFullScreen = false;
                        }

                        // Sent for every key outside the excluded range once shortcuts exist,
                        // whether or not it matched.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                        {
                            { "IsFocusMode", false },
                        }));
                    }
                }
            }
            catch
            {
                return;
            }

        }
        #endregion
    }
}
