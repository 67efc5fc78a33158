/*
 * Drives an mpv-based video player from Prism event-aggregator messages. It reacts to
 * "MediaPlayer" commands addressed to this view model by calling a shared MpvClient, and it
 * reports buffering, time, tracks, pause, volume, errors and end of playback back to the player
 * view model as dictionaries. The client is created lazily once the video host handle exists and
 * is always read under a lock. Loads are serialized through a one-slot semaphore and stamped with
 * play and track-probe generations, so stale loads, end events and track lists are dropped. Three
 * dispatcher timers poll the client: one reports position, one retries the resume seek, and one
 * waits for a seek or an external audio attach to settle before unpausing.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Helper.Mpv;
using ObroLio.Resources.Models;
using Gma.System.MouseKeyHook;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ObroLio.ViewModels
{
    /// <summary>
    /// Holds all state for one player window. Most members run on the UI dispatcher, while track
    /// probes, HLS resolution and client creation waits hop through the thread pool and return via
    /// Dispatch or Dispatcher.InvokeAsync.
    /// </summary>
    internal class PlayerMpvWindowViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Set only inside EnsureClientAsync and cleared only in ShutdownClient. Readers copy it to
        /// a local under _clientLock and then work with that local outside the lock.
        /// </summary>
        private MpvClient _client;
        private readonly object _clientLock = new object();
        /// <summary>
        /// One-slot gate, so the load sections of PlayAsync and of the reload path in
        /// SwitchHlsAudioAsync never overlap, even when a second request arrives while the first is
        /// still waiting for the client.
        /// </summary>
        private readonly SemaphoreSlim _playGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Polls position and duration every 500 ms while a file plays. It also gets one more
        /// chance to drop the buffering overlay on each tick.
        /// </summary>
        private DispatcherTimer _timeTimer;
        /// <summary>
        /// Repeats the seek to _pendingStartSeconds every 500 ms until the position arrives near it
        /// or 40 tries pass.
        /// </summary>
        private DispatcherTimer _resumeSeekTimer;
        /// <summary>
        /// Non-null while a seek or external audio attach is settling. TryClearBuffering refuses to
        /// act while it is set, so only the wait's own end removes the overlay.
        /// </summary>
        private DispatcherTimer _externalAudioSeekTimer;
        /// <summary>
        /// Resume target in seconds. It is zero for a fresh start. The resume loop seeks to it, and
        /// TryClearBuffering keeps the overlay while the position is more than 8 s short of it.
        /// </summary>
        private double _pendingStartSeconds;
        private int _resumeSeekAttempts;
        private double _externalAudioSeekTarget;
        /// <summary>
        /// Whether the settle wait should unpause when it ends. It is captured from _userWantsPlay
        /// when a wait begins and cleared whenever the user pauses.
        /// </summary>
        private bool _externalAudioSeekResumePlay;
        /// <summary>
        /// Ticks counted by the current settle wait. The wait gives up after 25 ticks, or after 60
        /// ticks when waiting for audio timestamps.
        /// </summary>
        private int _externalAudioSeekAttempts;
        /// <summary>
        /// True for waits started by an external audio attach. These also require the external
        /// track's audio timestamp to line up before they count as ready.
        /// </summary>
        private bool _externalAudioWaitForPts;
        /// <summary>
        /// True after "Buffering false" was published. Every path that shows the overlay resets it,
        /// so TryClearBuffering hides the overlay at most once per episode.
        /// </summary>
        private bool _bufferingCleared;
        /// <summary>
        /// Master playlist URL whose parsed audio tracks are held in _hlsCachedMasterAudios. Play
        /// clears both fields.
        /// </summary>
        private string _hlsCachedMasterUrl;
        private IReadOnlyList<HlsPlaybackUrlResolver.MasterAudioTrack> _hlsCachedMasterAudios =
            Array.Empty<HlsPlaybackUrlResolver.MasterAudioTrack>();
        /// <summary>
        /// Starts at -1, so the first positive duration always differs by more than 0.25 and gets
        /// published.
        /// </summary>
        private double _lastDuration = -1;
        private IKeyboardMouseEvents _globalHook;
        private bool _isEnd;
        /// <summary>
        /// Together with _lastPublishedAudioCount, this lets a later probe republish tracks only
        /// when it finds more audio tracks than were last sent.
        /// </summary>
        private bool _tracksPublished;
        private int _lastPublishedAudioCount;
        /// <summary>
        /// Tick number at which the position first looked right while the audio timestamp did not
        /// yet. After 6 further ticks the attach is accepted anyway.
        /// </summary>
        private int? _externalAudioReadySinceAttempt;
        private string _currentPlayPath;
        /// <summary>
        /// Last http(s) address that was played or resolved. SwitchHlsAudioAsync falls back to it
        /// when the message carries no master URL.
        /// </summary>
        private string _hlsSourceMasterUrl;
        /// <summary>
        /// Local playlist file written by the HLS resolver for a synthesized master. It is deleted
        /// when replaced and on shutdown.
        /// </summary>
        private string _hlsTempMasterPath;
        /// <summary>
        /// The user's last play/pause intent. Pauses made internally for seeks and attaches do not
        /// change it, so it decides whether to resume afterwards and whether a reload should start
        /// paused.
        /// </summary>
        private bool _userWantsPlay = true;
        /// <summary>
        /// Incremented on every new load. Each scheduled track probe carries the value it started
        /// with and quietly stops once this has moved on.
        /// </summary>
        private int _trackProbeGeneration;
        /// <summary>
        /// Incremented on each Play and on Closing. PlayAsync and EndReached handlers compare the
        /// value they captured with it to see whether they are stale.
        /// </summary>
        private int _playGeneration;
        /// <summary>
        /// Set once a file has loaded and cleared by Play, so an end event cannot be accepted
        /// before the new file has loaded.
        /// </summary>
        private bool _endReachedArmed;
        private WindowState _windowState;

        /// <summary>
        /// Bound to the window; key handling writes it to enter or leave full screen, and
        /// "StateChanged" forwards it to the player view model.
        /// </summary>
        public WindowState WindowState
        {
            get { return _windowState; }
            set { SetProperty(ref _windowState, value); }
        }

        public bool IsEnd
        {
            get { return _isEnd; }
            set { SetProperty(ref _isEnd, value); }
        }

        /// <summary>
        /// Top-level player window, used for foreground checks, the topmost state and posting close
        /// during the emergency shortcut.
        /// </summary>
        public IntPtr PlayerWindowHandle { get; set; }
        /// <summary>
        /// Native host for mpv rendering. EnsureClientAsync cannot build a client until the view
        /// has set this to a non-zero value.
        /// </summary>
        public IntPtr VideoHwnd { get; set; }

        public PlayerMpvWindowViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            // The filter limits delivery to messages keyed for this view model; the subscription
            // is removed again on Closing, AbortPlayback and ShutdownClient.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, filter: msg => msg.Key.Equals(PrismManager.PlayerMpvWindowViewModel));
            StateSwitchCommand = new Prism.Commands.DelegateCommand<object>(OnStateSwitch);
        }

        public Prism.Commands.DelegateCommand<object> StateSwitchCommand { get; }

        /// <summary>
        /// Receives view lifecycle names as the command parameter; anything that is not one of the
        /// four known strings, including non-strings, is ignored.
        /// </summary>
        private void OnStateSwitch(object p)
        {
            if (!(p is string e))
            {
                return;
            }

            switch (e)
            {
                case "Loaded":
                    {
                        // Client creation is started without awaiting, so the window keeps loading
                        // while EnsureClientAsync waits for VideoHwnd.
                        SubscribeHooks();
                        _ = EnsureClientAsync();
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerMpvWindow, new Dictionary<string, object>()
                        {
                            { "CtrPlayerView", null },
                        }));
                        break;
                    }

                case "Unloaded":
                    {
                        UnsubscribeHooks();
                        break;
                    }

                case "Closing":
                    {
                        // Bumping the generation first makes any PlayAsync still in flight abort
                        // at its next check and makes any queued EndReached be ignored. The
                        // subscription is then removed, so no further commands reach a client that
                        // ShutdownClient is about to dispose.
                        _playGeneration++;
                        IsEnd = true;
                        Mouse.OverrideCursor = null;
                        UnsubscribeHooks();
                        StopTimeTimer();
                        StopExternalAudioSeekWait();
                        _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerMpvWindow, new Dictionary<string, object>()
                        {
                            { "Closing", null },
                        }));
                        ShutdownClient();
                        break;
                    }

                case "StateChanged":
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                        {
                            { "WindowState", WindowState },
                        }));
                        break;
                    }
            }
        }

        /// <summary>
        /// Acts only on dictionaries with a non-empty "MediaPlayer" value. "Play" resets per-file
        /// state and starts an asynchronous load. Every other command needs an existing client and
        /// is applied at once, with any exception logged by the outer catch.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            var dic = message.Value;
            if (dic == null)
            {
                return;
            }

            if (!dic.ContainsKey("MediaPlayer"))
            {
                return;
            }

            var media = dic["MediaPlayer"]?.ToString();
            if (string.IsNullOrEmpty(media))
            {
                return;
            }

            if (string.Equals(media, "Play", StringComparison.Ordinal))
            {
                // A new Play drops all state of the previous file: end flags, buffering and track
                // publishing, pending resume seeks, any settle wait and the HLS audio cache.
                IsEnd = false;
                _endReachedArmed = false;
                // Captured so that PlayAsync can tell later whether another Play or a Closing
                // happened while it waited.
                var generation = ++_playGeneration;
                _tracksPublished = false;
                _bufferingCleared = false;
                _resumeSeekAttempts = 0;
                _userWantsPlay = true;
                StopResumeSeekTimer();
                StopExternalAudioSeekWait();
                _externalAudioSeekResumePlay = false;
                _hlsCachedMasterAudios = Array.Empty<HlsPlaybackUrlResolver.MasterAudioTrack>();
                _hlsCachedMasterUrl = null;

                // When "Uri" is missing or not a string, the reset above still happens but nothing
                // is loaded.
                var uri = dic.GetValueOrDefault("Uri") as string;
                if (uri != null)
                {
                    MpvPlayerDiagnostics.WritePlayTarget("Play", uri);
                    var seconds = 0d;
                    if (dic.TryGetValue("seconds", out var secondsObj) && secondsObj != null)
                    {
                        // Any IConvertible value is accepted, for example an int 90 or the string
                        // "90.5" parsed with the invariant culture.
                        seconds = Convert.ToDouble(secondsObj, CultureInfo.InvariantCulture);
                    }

                    // The rate arrives as a string; a missing or unparseable value plays at 1,
                    // while "1.5" gives 1.5.
                    if (!double.TryParse(dic.GetValueOrDefault("rate") as string ?? "1", NumberStyles.Float, CultureInfo.InvariantCulture, out var rate))
                        rate = 1;

                    // Negative start offsets are treated as zero.
                    _pendingStartSeconds = seconds > 0 ? seconds : 0;
                    _lastPublishedAudioCount = 0;
                    _currentPlayPath = uri;
                    // Only http(s) addresses are remembered as the HLS master for later audio
                    // switching.
                    if (IsHttpUrl(uri))
                    {
                        _hlsSourceMasterUrl = uri;
                    }
                    _trackProbeGeneration++;
                    // The overlay is raised before the load starts, because client creation alone
                    // may take up to about 2 s.
                    PublishPlayer("Buffering", new Dictionary<string, object> { { "Buffering", true } });
                    _ = PlayAsync(uri, seconds, rate, generation);
                }
                return;
            }

            // Copied under the lock so the command works on one client, even if ShutdownClient
            // clears the field meanwhile.
            MpvClient client;
            lock (_clientLock)
            {
                client = _client;
            }

            if (client == null)
            {
                return;
            }

            try
            {
                switch (media)
                {
                    case "Pause":
                        {
                            // A bool "Pause" sets the state directly. Otherwise the pause state is
                            // toggled and the user's intent is read back from the result. Either
                            // way, pausing cancels the unpause a running settle wait would do.
                            var pauseObj = dic.GetValueOrDefault("Pause");
                            if (pauseObj is bool pauseBool)
                            {
                                _userWantsPlay = !pauseBool;
                                if (pauseBool)
                                {
                                    _externalAudioSeekResumePlay = false;
                                }

                                client.SetPause(pauseBool);
                            }
                            else
                            {
                                client.TogglePause();
                                _userWantsPlay = !client.IsPaused;
                                if (client.IsPaused)
                                {
                                    _externalAudioSeekResumePlay = false;
                                }
                            }

                            break;
                        }

                    case "Time":
                        HandleSeek(client, dic);
                        break;

                    case "Mute":
                        if (dic.TryGetValue("Mute", out var muteObj) && muteObj is bool muteBool)
                        {
                            client.SetMute(muteBool);
                        }
                        else
                        {
                            client.ToggleMute();
                        }
                        break;

                    case "Volume":
                        if (!dic.TryGetValue("Volume", out var volObj) || volObj == null)
                            break;
                        // Convert.ToInt32 rounds to the nearest even integer on a tie, so 75.5
                        // becomes 76 and 74.5 becomes 74.
                        client.SetVolume(Convert.ToInt32(volObj, CultureInfo.InvariantCulture));
                        break;

                    case "AudioDelay":
                        {
                            if (!dic.TryGetValue("AudioDelay", out var drObj) || drObj == null)
                                break;
                            var delay = Convert.ToInt32(drObj, CultureInfo.InvariantCulture);
                            // The sign is flipped before passing it on; a value of 200 is sent as
                            // -200.
                            client.SetAudioDelay(-delay);
                            break;
                        }

                    case "AddSlave":
                        var slaveUrl = dic.GetValueOrDefault("Uri") as string;
                        if (slaveUrl == null)
                            break;
                        // Added with no title, language or quality token, so the existing-track
                        // lookup can only match on the URL.
                        BeginExternalAudioAttach(client, slaveUrl, null, null, null);
                        break;

                    case "SetAudioTrack":
                        if (!dic.TryGetValue("ID", out var atObj) || atObj == null)
                            break;
                        var id = Convert.ToInt32(atObj, CultureInfo.InvariantCulture);
                        // Track switching runs on the thread pool. Its exceptions are logged there
                        // because the surrounding try cannot see them.
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                client.SetAudioTrack(id);
                            }
                            catch (Exception ex2)
                            {
                                LogHelper.Error(ex2);
                            }
                        });
                        break;

                    case "SwitchHlsAudio":
                        _ = SwitchHlsAudioAsync(dic);
                        break;

                    case "AspectRatio":
                        // A missing key or a non-string value passes null to the client.
                        dic.TryGetValue("AspectRatio", out var arObj);
                        client.SetAspectRatio(arObj as string);
                        break;

                    case "EnableHardwareDecoding":
                        if (!dic.TryGetValue("EnableHardwareDecoding", out var hwObj) || !(hwObj is bool hwBool))
                            break;
                        client.SetHardwareDecoding(hwBool);
                        break;

                    case "Brightness":
                        if (!dic.TryGetValue("Brightness", out var brObj) || brObj == null)
                            break;
                        client.SetBrightness(Convert.ToSingle(brObj, CultureInfo.InvariantCulture));
                        break;

                    case "CropGeometry":
                        dic.TryGetValue("CropGeometry", out var cgObj);
                        client.SetCrop(cgObj as string);
                        break;

                    case "NetworkCaching":
                        if (!dic.TryGetValue("NetworkCaching", out var ncObj) || ncObj == null)
                            break;
                        // Convert.ToUInt32 throws on negative or too-large values; the outer catch
                        // logs these.
                        client.SetNetworkCaching(Convert.ToUInt32(ncObj, CultureInfo.InvariantCulture));
                        break;

                    case "SetChannel":
                        if (!dic.TryGetValue("SetChannel", out var chObj) || chObj == null)
                            break;
                        // The value's string form is passed, for example an enum value's name.
                        client.SetChannelMode(chObj.ToString() ?? "Stereo");
                        break;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// With an external audio track selected, the seek pauses the client and shows the overlay.
        /// It then starts a short settle wait that does not check audio timestamps and unpauses at
        /// the end if the user wanted playback.
        /// </summary>
        private void HandleSeek(MpvClient client, Dictionary<string, object> dic)
        {
            var targetSeconds = ResolveSeekTargetSeconds(client, dic);
            if (!targetSeconds.HasValue)
                return;

            // Targets below zero are clamped to 0 before seeking or waiting.
            var seconds = Math.Max(0, targetSeconds.Value);
            var externalActive = false;
            try
            {
                externalActive = client.HasSelectedExternalAudio();
            }
            catch
            {
                // non-essential
            }

            if (externalActive)
            {
                // The resume intent is taken only when no wait is running. Otherwise the intent
                // from the first wait is kept, including a pause that cleared it.
                if (_externalAudioSeekTimer == null)
                {
                    _externalAudioSeekResumePlay = _userWantsPlay;
                }

                try
                {
                    client.SetPause(true);
                }
                catch
                {
                    // non-essential
                }

                _bufferingCleared = false;
                PublishPlayer("Buffering", new Dictionary<string, object> { { "Buffering", true } });
            }

            // A double "Percent" is seeked as a percentage even when "Time" also produced the
            // target; the settle wait still uses the seconds value.
            if (dic.GetValueOrDefault("Percent") is double percentDouble)
            {
                client.SeekPercent(percentDouble);
            }
            else
            {
                client.SeekAbsolute(seconds);
            }

            if (externalActive)
            {
                StartExternalAudioSeekWait(seconds, waitForAudioPts: false);
            }
        }

        /// <summary>
        /// Checks keys in a fixed order. First "Time" as TimeSpan, long, double or int. Then
        /// "Percent" as a fraction of duration clamped to 0..1, so 0.25 of 600 s gives 150. Finally
        /// "Forward" and "Backward", which step 10 s from the current position. It returns null
        /// when nothing matches, and then no seek happens.
        /// </summary>
        private static double? ResolveSeekTargetSeconds(MpvClient client, Dictionary<string, object> dic)
        {
            if (dic.GetValueOrDefault("Time") is TimeSpan ts)
            {
                return ts.TotalSeconds;
            }

            if (dic.GetValueOrDefault("Time") is long l)
            {
                return l;
            }

            if (dic.GetValueOrDefault("Time") is double dbl)
            {
                return dbl;
            }

            if (dic.GetValueOrDefault("Time") is int i)
            {
                return i;
            }

            if (dic.GetValueOrDefault("Percent") is double pct)
            {
                var d = client.DurationSeconds;
                // Without a known duration a percent seek targets 0.
                return d > 0 ? d * Math.Clamp(pct, 0, 1) : 0d;
            }

            if (dic.ContainsKey("Forward"))
            {
                var pos = client.PositionSeconds;
                // An unknown or negative position counts as 0, so Forward from an unknown position
                // goes to 10 s.
                if (double.IsNaN(pos) || pos < 0) pos = 0;
                return pos + 10;
            }

            if (dic.ContainsKey("Backward"))
            {
                var pos = client.PositionSeconds;
                if (double.IsNaN(pos) || pos < 0) pos = 0;
                // Backward never goes below zero; at 4 s it goes to 0.
                return Math.Max(0, pos - 10);
            }

            return null;
        }

        /// <summary>
        /// Replaces any running wait but keeps its resume intent, because only the timer is
        /// cleared. It then resets the counters and polls every 200 ms, giving up after about 5 s,
        /// or about 12 s when audio timestamps are awaited.
        /// </summary>
        private void StartExternalAudioSeekWait(double targetSeconds, bool waitForAudioPts)
        {
            StopExternalAudioSeekWait(clearTimerOnly: true);
            _externalAudioSeekTarget = targetSeconds;
            _externalAudioSeekAttempts = 0;
            _externalAudioWaitForPts = waitForAudioPts;
            _externalAudioReadySinceAttempt = null;
            _externalAudioSeekTimer = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(200),
            };
            _externalAudioSeekTimer.Tick += ExternalAudioSeekTimer_Tick;
            _externalAudioSeekTimer.Start();
        }

        /// <summary>
        /// With clearTimerOnly the wait's intent and timestamp state survive for a new wait. A full
        /// stop also forgets them. Nulling the timer is what lets TryClearBuffering act again.
        /// </summary>
        private void StopExternalAudioSeekWait(bool clearTimerOnly = false)
        {
            if (_externalAudioSeekTimer == null)
            {
                return;
            }

            try
            {
                _externalAudioSeekTimer.Stop();
                _externalAudioSeekTimer.Tick -= ExternalAudioSeekTimer_Tick;
            }
            catch
            {
                // non-essential
            }

            _externalAudioSeekTimer = null;
            if (!clearTimerOnly)
            {
                _externalAudioSeekResumePlay = false;
                _externalAudioWaitForPts = false;
                _externalAudioReadySinceAttempt = null;
            }
        }

        /// <summary>
        /// Never counts as ready on the first tick, about 200 ms in. It finishes once ready or once
        /// the attempt limit is reached, then unpauses if wanted and drops the overlay.
        /// </summary>
        private void ExternalAudioSeekTimer_Tick(object sender, EventArgs e)
        {
            MpvClient client;
            lock (_clientLock)
            {
                client = _client;
            }

            // A missing client or ended playback cancels the wait without unpausing or touching
            // the overlay.
            if (client == null || IsEnd)
            {
                StopExternalAudioSeekWait();
                return;
            }

            _externalAudioSeekAttempts++;
            var maxAttempts = _externalAudioWaitForPts ? 60 : 25;
            var ready = false;
            try
            {
                ready = _externalAudioSeekAttempts >= 2 &&
                        IsExternalAudioAttachReady(client, _externalAudioSeekTarget, _externalAudioWaitForPts);
            }
            catch
            {
                // non-essential
            }

            if (!ready && _externalAudioSeekAttempts < maxAttempts)
            {
                return;
            }

            // Read before the full stop below resets it to false.
            var resumePlay = _externalAudioSeekResumePlay;
            StopExternalAudioSeekWait();
            try
            {
                if (resumePlay && !IsEnd)
                {
                    client.SetPause(false);
                }
            }
            catch
            {
                // non-essential
            }

            // Forced rather than attempted, so a timed-out wait still removes the overlay even if
            // the client reports it is busy.
            ForceClearBuffering();
        }

        /// <summary>
        /// Checks in order: not seeking, a known position, and for targets of 2 s or more a
        /// position within 5 s of the target. That is enough without a timestamp wait. Otherwise
        /// the external track must be selected and its audio timestamp must fall within 3 s of the
        /// position or the target. Failing that, the tick where the position first became right is
        /// recorded, and the check passes 6 ticks later. For example, with target 120, position 119
        /// and no timestamp from tick 3, the check passes at tick 9.
        /// </summary>
        private bool IsExternalAudioAttachReady(MpvClient client, double targetSeconds, bool waitForAudioPts)
        {
            if (client.IsSeeking)
            {
                return false;
            }

            var pos = client.PositionSeconds;
            if (double.IsNaN(pos))
            {
                return false;
            }

            // Targets under 2 s skip the position check, so an attach at the very start does not
            // wait for it. Drifting away resets the grace count.
            if (targetSeconds >= 2 && Math.Abs(pos - targetSeconds) > 5)
            {
                _externalAudioReadySinceAttempt = null;
                return false;
            }

            if (!waitForAudioPts)
            {
                return true;
            }

            if (!client.HasSelectedExternalAudio())
            {
                _externalAudioReadySinceAttempt = null;
                return false;
            }

            var audioPts = client.AudioPtsSeconds;
            // With a target past 2 s, a timestamp at or below 0.25 s is treated as not yet decoded
            // from the seek point.
            if (!double.IsNaN(audioPts) && !(targetSeconds > 2 && audioPts <= 0.25))
            {
                if (Math.Abs(audioPts - pos) <= 3 || Math.Abs(audioPts - targetSeconds) <= 3)
                {
                    return true;
                }
            }

            _externalAudioReadySinceAttempt ??= _externalAudioSeekAttempts;
            return _externalAudioSeekAttempts - _externalAudioReadySinceAttempt >= 6;
        }

        /// <summary>
        /// Publishes unconditionally and marks the overlay as cleared, so TryClearBuffering does
        /// not publish it again.
        /// </summary>
        private void ForceClearBuffering()
        {
            _bufferingCleared = true;
            PublishPlayer("Buffering", new Dictionary<string, object> { { "Buffering", false } });
        }

        /// <summary>
        /// Saves the position, pauses and raises the overlay. It then selects an external track
        /// already added for this URL and quality token, or adds a new one, seeks back to the saved
        /// position and starts a settle wait that checks timestamps. If this fails, it logs, drops
        /// the overlay and unpauses when the user wanted playback, and starts no wait.
        /// </summary>
        private void BeginExternalAudioAttach(
            MpvClient client,
            string url,
            string title,
            string lang,
            string qualityToken)
        {
            var targetPos = 0d;
            try
            {
                targetPos = client.PositionSeconds;
                if (double.IsNaN(targetPos) || targetPos < 0)
                    targetPos = 0;
            }
            catch { /* non-essential */ }

            // As in HandleSeek, an ongoing wait keeps the intent it captured first.
            if (_externalAudioSeekTimer == null)
            {
                _externalAudioSeekResumePlay = _userWantsPlay;
            }

            try
            {
                client.SetPause(true);
            }
            catch
            {
                // non-essential
            }

            _bufferingCleared = false;
            PublishPlayer("Buffering", new Dictionary<string, object> { { "Buffering", true } });

            try
            {
                var existingId = client.FindExternalAudioId(url, qualityToken);

                if (existingId != null)
                {
                    client.SetAudioTrack(existingId.Value);
                }
                else
                {
                    client.AddAudio(url, title, lang);
                }

                // At position 0 no seek is issued, and the wait target of 0 also skips the
                // position check.
                if (targetPos > 0)
                {
                    client.SeekAbsolute(targetPos);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                ForceClearBuffering();
                if (_externalAudioSeekResumePlay)
                {
                    try
                    {
                        client.SetPause(false);
                    }
                    catch
                    {
                        /* non-essential */
                    }
                }
                return;
            }

            StartExternalAudioSeekWait(targetPos, waitForAudioPts: true);
        }

        /// <summary>
        /// Reuses the cached list only for the same URL, compared case-insensitively, and only when
        /// it is non-empty. An empty parse result is therefore fetched again next time. After the
        /// await, the cache fields may be written from a thread-pool thread.
        /// </summary>
        private async Task<IReadOnlyList<HlsPlaybackUrlResolver.MasterAudioTrack>>
            GetCachedMasterAudiosAsync(string masterUrl)
        {
            if (!string.IsNullOrWhiteSpace(_hlsCachedMasterUrl) &&
                string.Equals(_hlsCachedMasterUrl, masterUrl, StringComparison.OrdinalIgnoreCase) &&
                _hlsCachedMasterAudios.Count > 0)
            {
                return _hlsCachedMasterAudios;
            }

            var parsed = await HlsPlaybackUrlResolver.ParseMasterAudiosAsync(masterUrl).ConfigureAwait(false);
            _hlsCachedMasterAudios = parsed;
            _hlsCachedMasterUrl = masterUrl;
            return parsed;
        }

        /// <summary>
        /// Holds _playGate for the whole load. It makes sure a client exists, then gives up if none
        /// could be made or the Play is stale. The actual load runs on the UI dispatcher, where
        /// staleness is checked again, because another Play can arrive during the await.
        /// </summary>
        private async Task PlayAsync(string path, double startSeconds, double rate, int playGeneration)
        {
            await _playGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await EnsureClientAsync().ConfigureAwait(false);
                MpvClient client;
                lock (_clientLock)
                {
                    client = _client;
                }

                if (client == null ||
                    PlayerPlaybackEndRules.ShouldAbortInFlightPlay(playGeneration, _playGeneration, windowClosing: false))
                {
                    MpvPlayerDiagnostics.Write(
                        "Play aborted: client not ready. hwnd=0x{0:X} isEnd={1} gen={2}/{3}",
                        VideoHwnd,
                        IsEnd,
                        playGeneration,
                        _playGeneration);
                    // An error is shown only when the client is missing and this Play is still
                    // current; a stale Play leaves the UI to the newer one.
                    if (client == null &&
                        !PlayerPlaybackEndRules.ShouldAbortInFlightPlay(playGeneration, _playGeneration, windowClosing: false))
                    {
                        PublishPlayer("EncounteredError", new Dictionary<string, object> { { "EncounteredError", null } });
                    }
                    return;
                }

                if (IsHttpUrl(path))
                {
                    _hlsSourceMasterUrl = path;
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (PlayerPlaybackEndRules.ShouldAbortInFlightPlay(playGeneration, _playGeneration, windowClosing: false))
                    {
                        return;
                    }

                    try
                    {
                        try
                        {
                            // Releases the app's audio player output before video playback begins;
                            // failures there do not stop the load.
                            App.GlobalVariable.AudioPlayer?.ReleaseOutputForVideoPlayback();
                        }
                        catch
                        {
                            // non-essential
                        }

                        MpvPlayerDiagnostics.WritePlayTarget("Load", path);
                        try
                        {
                            // Takes the volume stored in the user database, clamped to 0..200. A
                            // stored "250" gives 200, and a missing or unreadable value gives 50.
                            var vol = 50;
                            if (int.TryParse(UserInfoDatabase.GetItem("Volume"), out var dbVol))
                            {
                                vol = Math.Clamp(dbVol, 0, 200);
                            }

                            client.SetVolume(vol);
                        }
                        catch
                        {
                            // non-essential
                        }

                        // A positive start is passed to the load and also starts the resume loop,
                        // which keeps seeking until the position gets within 8 s of it.
                        client.Load(path, startSeconds > 0 ? startSeconds : null, rate);
                        _currentPlayPath = path;
                        StartTimeTimer();
                        if (startSeconds > 0)
                            StartResumeSeekLoop(startSeconds);
                    }
                    catch (Exception ex)
                    {
                        MpvPlayerDiagnostics.WriteException("Load failed", ex);
                        PublishPlayer("EncounteredError", new Dictionary<string, object> { { "EncounteredError", null } });
                    }
                });
            }
            finally
            {
                // Released in finally, so an exception or early return never leaves later loads
                // blocked.
                _playGate.Release();
            }
        }

        /// <summary>
        /// Takes one of two paths. An http(s) preferred audio URL is attached as an external track
        /// to the current playback. Otherwise the master is resolved and the whole stream is
        /// reloaded at the saved position and speed under _playGate, keeping the user's pause
        /// state.
        /// </summary>
        private async Task SwitchHlsAudioAsync(Dictionary<string, object> dic)
        {
            if (IsEnd)
            {
                return;
            }

            // The master URL comes from the message, else the remembered master, else the current
            // path when it is http(s). A blank result does nothing.
            if (!(dic.GetValueOrDefault("HlsMasterUrl") is string masterUrl))
                masterUrl = _hlsSourceMasterUrl ?? (IsHttpUrl(_currentPlayPath) ? _currentPlayPath : null);

            if (string.IsNullOrWhiteSpace(masterUrl))
            {
                return;
            }

            HlsPlaybackUrlResolver.PreferredAudioSpec preferred = null;
            if (dic.GetValueOrDefault("PreferredHlsAudioUrl") is string url && !string.IsNullOrWhiteSpace(url))
            {
                // A missing or unconvertible "PreferredHlsAudioMap" leaves the map at 0.
                dic.TryGetValue("PreferredHlsAudioMap", out var mapObj);
                var map = 0;
                if (mapObj != null)
                {
                    try { map = Convert.ToInt32(mapObj, CultureInfo.InvariantCulture); }
                    catch { /* non-essential */ }
                }

                preferred = new HlsPlaybackUrlResolver.PreferredAudioSpec
                {
                    Url = url,
                    Map = map,
                    Name = dic.GetValueOrDefault("PreferredHlsAudioName") as string,
                };
            }

            MpvClient client;
            lock (_clientLock)
            {
                client = _client;
            }

            if (client == null || IsEnd)
            {
                return;
            }

            var positionSeconds = 0d;
            var rate = 1d;
            // Position and speed are read on the UI thread. An unknown position becomes 0, and a
            // non-positive or NaN speed becomes 1.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    positionSeconds = client.PositionSeconds;
                    if (double.IsNaN(positionSeconds) || positionSeconds < 0)
                        positionSeconds = 0;
                    rate = client.GetPropertyDouble("speed");
                    if (rate <= 0 || double.IsNaN(rate))
                        rate = 1;
                }
                catch { /* non-essential */ }
            });

            var preferredAudioUrl = preferred?.Url;
            if (!string.IsNullOrWhiteSpace(preferredAudioUrl) && IsHttpUrl(preferredAudioUrl))
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Runs on the UI thread, so the intent and the pause are applied where the
                    // wait timers live.
                    if (_externalAudioSeekTimer == null)
                    {
                        _externalAudioSeekResumePlay = _userWantsPlay;
                    }
                    try
                    {
                        client.SetPause(true);
                    }
                    catch
                    {
                        // non-essential
                    }

                    _bufferingCleared = false;
                    PublishPlayer("Buffering", new Dictionary<string, object> { { "Buffering", true } });
                });

                var finalUrl = preferredAudioUrl;
                // The "quality" query value, percent-decoded, so "...?quality=720p" gives "720p";
                // an empty string means no token.
                var token = ExtractQualityToken(preferredAudioUrl);
                try
                {
                    var masterTracks = await GetCachedMasterAudiosAsync(masterUrl).ConfigureAwait(false);
                    var found = HlsPlaybackUrlResolver.FindMasterAudioUri(masterTracks, preferred);
                    // When the preferred spec matches no master track, the first URI containing
                    // "720p.m3u8" is tried, then any URI containing "720p". If nothing is found,
                    // the preferred URL is added as given.
                    if (string.IsNullOrEmpty(found) && !string.IsNullOrEmpty(token))
                    {
                        found = masterTracks.FirstOrDefault(
                            a => a.Uri.Contains(token + ".m3u8", StringComparison.OrdinalIgnoreCase))?.Uri
                            ?? masterTracks.FirstOrDefault(
                                a => a.Uri.Contains(token, StringComparison.OrdinalIgnoreCase))?.Uri;
                    }

                    if (!string.IsNullOrEmpty(found))
                    {
                        finalUrl = found;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex);
                }

                var urlToAdd = finalUrl;
                var title = preferred?.Name;
                var lang = dic.GetValueOrDefault("PreferredHlsAudioLang") as string;
                // The client is fetched again on the UI thread because it may have been shut down
                // during the playlist lookup.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    lock (_clientLock)
                    {
                        client = _client;
                    }

                    if (client == null || IsEnd)
                    {
                        return;
                    }

                    BeginExternalAudioAttach(client, urlToAdd, title, lang, token);
                });
                return;
            }

            var playUrl = masterUrl;
            // Captured before the slow resolution, so the reload keeps the pause state the user
            // had when switching started.
            var wasPaused = !_userWantsPlay;

            try
            {
                var resolved = await HlsPlaybackUrlResolver.ResolveAsync(masterUrl, preferred).ConfigureAwait(false);
                if (resolved != null)
                {
                    _hlsSourceMasterUrl = resolved.SourceMasterUrl ?? masterUrl;
                    if (resolved.MasterAudios.Count > 0)
                    {
                        _hlsCachedMasterAudios = resolved.MasterAudios;
                        _hlsCachedMasterUrl = _hlsSourceMasterUrl;
                    }

                    // A temporary master file replaces the previous one only when the resolver
                    // synthesized one and returned a play URL; the old file is deleted first.
                    if (resolved.IsSynthesized && !string.IsNullOrEmpty(resolved.PlayUrl))
                    {
                        CleanupHlsTempMaster();
                        _hlsTempMasterPath = resolved.TempMasterPath;
                        playUrl = resolved.PlayUrl;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }

            await _playGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked after acquiring the gate, because the window may have closed while
                // waiting for it.
                if (IsEnd)
                {
                    return;
                }

                lock (_clientLock)
                {
                    client = _client;
                }

                if (client == null)
                {
                    return;
                }

                // Resetting these makes the reload publish its tracks afresh and show the overlay
                // until it is cleared again.
                _tracksPublished = false;
                _lastPublishedAudioCount = 0;
                _bufferingCleared = false;
                _trackProbeGeneration++;
                _pendingStartSeconds = positionSeconds;
                PublishPlayer("Buffering", new Dictionary<string, object> { { "Buffering", true } });
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        client.Load(playUrl, positionSeconds > 0 ? positionSeconds : null, rate);
                        _currentPlayPath = playUrl;
                        if (wasPaused)
                        {
                            // Re-pausing right after the load keeps a paused user paused across
                            // the reload.
                            client.SetPause(true);
                        }

                        StartTimeTimer();
                        if (positionSeconds > 0)
                            StartResumeSeekLoop(positionSeconds);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex);
                    }
                });
            }
            finally
            {
                _playGate.Release();
            }
        }

        private void CleanupHlsTempMaster()
        {
            HlsPlaybackUrlResolver.TryDeleteTempFile(_hlsTempMasterPath);
            _hlsTempMasterPath = null;
        }

        /// <summary>
        /// Example: "a.m3u8?x=1&amp;quality=1080p%2B" yields "1080p+". The match ignores case and
        /// stops at the next '&amp;'.
        /// </summary>
        private static string ExtractQualityToken(string url)
        {
            var m = System.Text.RegularExpressions.Regex.Match(
                url,
                @"[?&]quality=([^&]+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : string.Empty;
        }

        /// <summary>
        /// Case-insensitive prefix test; null or blank input gives false.
        /// </summary>
        private static bool IsHttpUrl(string path)
        {
            return !string.IsNullOrWhiteSpace(path) &&
                   (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lets the view request client creation once it has set VideoHwnd, for example after the
        /// creation started on "Loaded" gave up.
        /// </summary>
        public void EnsureClientFromView()
        {
            _ = EnsureClientAsync();
        }

        /// <summary>
        /// Stops playback but keeps the client for later use. It marks playback ended, stops all
        /// timers and the key hook, drops the subscription, then stops and pauses mpv while
        /// ignoring errors.
        /// </summary>
        public void AbortPlayback()
        {
            IsEnd = true;
            StopResumeSeekTimer();
            StopExternalAudioSeekWait();
            StopTimeTimer();
            UnsubscribeHooks();
            try
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            }
            catch { }

            MpvClient client;
            lock (_clientLock)
            {
                client = _client;
            }

            if (client == null)
            {
                return;
            }

            try
            {
                client.Stop();
            }
            catch (Exception)
            {
            }

            try
            {
                client.SetPause(true);
            }
            catch { }
        }

        /// <summary>
        /// Detaches the client under the lock and disposes it outside the lock, so other threads
        /// never see a client that is being disposed. The temporary HLS master is deleted whether
        /// or not a client existed.
        /// </summary>
        public void ShutdownClient()
        {
            StopResumeSeekTimer();
            StopExternalAudioSeekWait();
            StopTimeTimer();
            IsEnd = true;
            try
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            }
            catch { }

            MpvClient client;
            lock (_clientLock)
            {
                client = _client;
                _client = null;
            }

            if (client == null)
            {
                CleanupHlsTempMaster();
                return;
            }

            try
            {
                client.Dispose();
            }
            catch (Exception ex)
            {
                MpvPlayerDiagnostics.WriteException(nameof(ShutdownClient), ex);
            }

            CleanupHlsTempMaster();
        }

        /// <summary>
        /// Returns at once if a client exists. Otherwise it waits up to 40 × 50 ms = 2 s for
        /// VideoHwnd, then creates the client on the UI thread. The second check under the lock
        /// covers a concurrent call that finished first. A handle that is still zero only logs, so
        /// a later call can retry.
        /// </summary>
        private async Task EnsureClientAsync()
        {
            lock (_clientLock)
            {
                if (_client != null)
                    return;
            }

            for (var i = 0; i < 40 && VideoHwnd == IntPtr.Zero; i++)
            {
                await Task.Delay(50).ConfigureAwait(false);
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                lock (_clientLock)
                {
                    if (_client != null)
                        return;

                    if (VideoHwnd == IntPtr.Zero)
                    {
                        MpvPlayerDiagnostics.Write("MpvClient create delayed: VideoHwnd is zero");
                        return;
                    }

                    try
                    {
                        var client = new MpvClient(VideoHwnd);
                        // Events are wired before the client is stored, so nothing that reads the
                        // field can see a client without handlers.
                        WireClientEvents(client);
                        _client = client;
                        MpvPlayerDiagnostics.Write("MpvClient created hwnd=0x{0:X}", VideoHwnd);
                    }
                    catch (Exception ex)
                    {
                        MpvPlayerDiagnostics.WriteException("MpvClient create failed", ex);
                        PublishPlayer("EncounteredError", new Dictionary<string, object> { { "EncounteredError", null } });
                    }
                }
            });
        }

        /// <summary>
        /// Every handler moves to the UI thread through Dispatch and does nothing once IsEnd is
        /// set.
        /// </summary>
        private void WireClientEvents(MpvClient client)
        {
            client.FileLoaded += () => Dispatch(() =>
            {
                if (IsEnd) return;
                // From here an end event is accepted for this file.
                _endReachedArmed = true;
                try { client.WriteCoreSnapshot("file-loaded"); } catch { }
                try
                {
                    client.SetProperty("start", "none");
                }
                catch { /* non-essential */ }

                PublishPlayer("PlayingPaused", new Dictionary<string, object> { { "PlayingPaused", !client.IsPaused } });
                // Starts the staged track probes and tries to drop the overlay now that the file
                // is open.
                TryPublishTracksOnce(client);
                TryClearBuffering(client);
            });

            client.TrackListChanged += () => Dispatch(() =>
            {
                if (IsEnd) return;
                // A single immediate probe, tied to the current load's generation.
                ScheduleTrackPublish(client, _trackProbeGeneration, delayMs: 0);
            });

            client.EndReached += () =>
            {
                // The generation is captured on the raising thread before dispatching. An end
                // event from the previous file that runs after a new Play therefore finds a
                // different value and is ignored.
                var generation = _playGeneration;
                Dispatch(() =>
                {
                    if (PlayerPlaybackEndRules.ShouldIgnoreEndReached(generation, _playGeneration))
                    {
                        return;
                    }
                    if (!PlayerPlaybackEndRules.ShouldAcceptEndReached(_endReachedArmed))
                    {
                        return;
                    }
                    if (IsEnd) return;
                    // Setting IsEnd first makes later handlers, timers and probes stand down.
                    IsEnd = true;
                    StopResumeSeekTimer();
                    PublishPlayer("EndReached", new Dictionary<string, object> { { "EndReached", null } });
                });
            };

            client.EncounteredError += () => Dispatch(() =>
            {
                if (IsEnd) return;
                try { client.WriteCoreSnapshot("encountered-error"); } catch { }
                MpvPlayerDiagnostics.Write(
                    "EncounteredError media={0}",
                    MpvPlayerLogRules.DescribePlayTarget(_currentPlayPath));
                // Stops the resume loop so it does not keep seeking a file that failed.
                StopResumeSeekTimer();
                PublishPlayer("EncounteredError", new Dictionary<string, object> { { "EncounteredError", null } });
            });

            client.PauseChanged += paused => Dispatch(() =>
            {
                if (IsEnd) return;
                PublishPlayer("PlayingPaused", new Dictionary<string, object> { { "PlayingPaused", !paused } });
            });

            client.PausedForCacheChanged += caching => Dispatch(() =>
            {
                if (IsEnd) return;
                // Waiting for cache shows the overlay again; leaving the wait only tries to clear
                // it, subject to the usual checks.
                if (caching)
                {
                    _bufferingCleared = false;
                    PublishPlayer("Buffering", new Dictionary<string, object> { { "Buffering", true } });
                }
                else
                {
                    TryClearBuffering(client);
                }
            });

            client.MuteChanged += muted => Dispatch(() =>
            {
                if (IsEnd) return;
                PublishPlayer("MutedUnmuted", new Dictionary<string, object> { { "MutedUnmuted", muted } });
            });

            client.VolumeChanged += volume => Dispatch(() =>
            {
                if (IsEnd) return;
                // Rounded to a whole number, so 49.6 is reported as 50.
                PublishPlayer("VolumeChanged", new Dictionary<string, object> { { "VolumeChanged", (int)Math.Round(volume) } });
            });
        }

        /// <summary>
        /// Restarts the loop from zero attempts, with the given target and a 500 ms interval.
        /// </summary>
        private void StartResumeSeekLoop(double startSeconds)
        {
            StopResumeSeekTimer();
            _pendingStartSeconds = startSeconds;
            _resumeSeekAttempts = 0;
            _resumeSeekTimer = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(500),
            };
            _resumeSeekTimer.Tick += ResumeSeekTimer_Tick;
            _resumeSeekTimer.Start();
        }

        private void StopResumeSeekTimer()
        {
            if (_resumeSeekTimer == null)
                return;
            try
            {
                _resumeSeekTimer.Stop();
                _resumeSeekTimer.Tick -= ResumeSeekTimer_Tick;
            }
            catch { }
            _resumeSeekTimer = null;
        }

        /// <summary>
        /// Caps the target at duration minus 1 when the duration is known, so a 3605 s target in a
        /// 3600 s file becomes 3599. It stops once the position is within 8 s below the target, and
        /// it gives up after 40 ticks, about 20 s. In both cases it then tries to clear the
        /// overlay.
        /// </summary>
        private void ResumeSeekTimer_Tick(object sender, EventArgs e)
        {
            MpvClient client;
            lock (_clientLock)
            {
                client = _client;
            }

            if (client == null || IsEnd)
            {
                StopResumeSeekTimer();
                return;
            }

            _resumeSeekAttempts++;
            var target = _pendingStartSeconds;
            var dur = client.DurationSeconds;
            var pos = client.PositionSeconds;

            if (dur > 1)
            {
                target = Math.Min(target, Math.Max(0, dur - 1));
            }

            if (target > 0 && pos >= target - 8)
            {
                StopResumeSeekTimer();
                TryClearBuffering(client);
                return;
            }

            // Seeks only if the file looks seekable: a duration beyond the target, a seekable
            // flag, or any known duration over 1 s.
            if (dur > target || client.IsSeekable || dur > 1)
            {
                client.TrySeekAbsolute(target);
            }

            if (_resumeSeekAttempts >= 40)
            {
                StopResumeSeekTimer();
                TryClearBuffering(client);
            }
        }

        /// <summary>
        /// Drops the overlay only when several conditions hold: no settle wait is running, the
        /// buffering rules allow it, and the client is not seeking. A resume still more than 8 s
        /// short of its target must also be finished. Finally, there must be either a known
        /// duration or a position past 0.25 s.
        /// </summary>
        private void TryClearBuffering(MpvClient client)
        {
            if (_bufferingCleared || IsEnd)
                return;

            try
            {
                if (_externalAudioSeekTimer != null)
                    return;

                if (!PlayerMpvBufferingRules.CanClear(client.IsVoConfigured, client.IsPausedForCache))
                    return;

                if (client.IsSeeking)
                    return;

                var dur = client.DurationSeconds;
                var pos = client.PositionSeconds;

                // Restoring playback position: loading overlay until resume timer finishes.
                var target = _pendingStartSeconds;
                // Example: target 300, position 100 and a running resume timer keep the overlay;
                // once the timer has stopped, even after giving up, this check no longer blocks.
                if (target > 0 && pos < target - 8 && _resumeSeekTimer != null)
                {
                    return;
                }

                // VO may be configured before demux duration; accept position progress too.
                if (dur <= 0 && pos <= 0.25)
                    return;

                _bufferingCleared = true;
                PublishPlayer("Buffering", new Dictionary<string, object> { { "Buffering", false } });
            }
            catch
            {
                // non-essential
            }
        }

        /// <summary>
        /// Probes at 0, 0.8, 2 and 4 s for the same load. Later probes publish again only if more
        /// audio tracks have appeared than were last sent.
        /// </summary>
        private void TryPublishTracksOnce(MpvClient client)
        {
            var gen = _trackProbeGeneration;
            ScheduleTrackPublish(client, gen, delayMs: 0);
            ScheduleTrackPublish(client, gen, delayMs: 800);
            ScheduleTrackPublish(client, gen, delayMs: 2000);
            ScheduleTrackPublish(client, gen, delayMs: 4000);
        }

        /// <summary>
        /// Reads tracks on the thread pool and publishes on the UI thread. The generation and IsEnd
        /// are checked after the delay, after the query and again on the UI thread, so a probe from
        /// an earlier load never overwrites the current one.
        /// </summary>
        private void ScheduleTrackPublish(MpvClient client, int generation, int delayMs)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (delayMs > 0)
                    {
                        await Task.Delay(delayMs).ConfigureAwait(false);
                    }

                    if (generation != _trackProbeGeneration || IsEnd)
                        return;

                    var tracks = client.GetTracks();
                    if (generation != _trackProbeGeneration || IsEnd)
                        return;

                    Dispatch(() =>
                    {
                        if (generation != _trackProbeGeneration || IsEnd) return;
                        try
                        {
                            var audioCount = tracks.Count(t =>
                                t.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase));

                            // An empty track list is never published, so a later probe can still
                            // send the first list.
                            if (tracks.Count == 0)
                            {
                                return;
                            }

                            if (_tracksPublished && audioCount <= _lastPublishedAudioCount)
                            {
                                return;
                            }

                            _tracksPublished = true;
                            _lastPublishedAudioCount = audioCount;
                            // Tracks go out as a "TimeChanged" event carrying a "Tracks" entry.
                            PublishPlayer("TimeChanged", new Dictionary<string, object> { { "Tracks", tracks } });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error(ex);
                        }
                    });
                }
                catch
                {
                    // non-essential
                }
            });
        }

        /// <summary>
        /// Does nothing when a timer already runs, so repeated loads share one timer. Each tick
        /// publishes the duration when it changed by more than 0.25 s and the position when it is
        /// non-negative, which excludes NaN. Each tick also retries clearing the overlay.
        /// </summary>
        private void StartTimeTimer()
        {
            if (_timeTimer != null)
                return;
            _timeTimer = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(500),
            };
            _timeTimer.Tick += (_, _) =>
            {
                MpvClient c;
                lock (_clientLock) { c = _client; }
                if (c == null || IsEnd) return;
                try
                {
                    var dur = c.DurationSeconds;
                    if (dur > 0 && Math.Abs(dur - _lastDuration) > 0.25)
                    {
                        _lastDuration = dur;
                        PublishPlayer("TimeChanged", new Dictionary<string, object> { { "Duration", dur } });
                    }

                    var curSec = c.PositionSeconds;
                    if (curSec >= 0)
                    {
                        PublishPlayer("TimeChanged", new Dictionary<string, object> { { "CurTime", curSec } });
                    }

                    TryClearBuffering(c);
                }
                catch { }
            };
            _timeTimer.Start();
        }

        /// <summary>
        /// Drops the timer so the next StartTimeTimer builds a fresh one.
        /// </summary>
        private void StopTimeTimer()
        {
            try
            {
                _timeTimer?.Stop();
                _timeTimer = null;
            }
            catch { }
        }

        /// <summary>
        /// Copies the given entries into a new dictionary and adds the event name under
        /// "VlcMediaPlayer", replacing any entry with that key. The result is sent to the player
        /// view model.
        /// </summary>
        private void PublishPlayer(string eventName, Dictionary<string, object> extra)
        {
            var payload = new Dictionary<string, object>(extra)
            {
                ["VlcMediaPlayer"] = eventName,
            };
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, payload));
        }

        /// <summary>
        /// Runs the action inline on the UI thread, or queues it from other threads. Without an
        /// application dispatcher the action is dropped. Exceptions are swallowed here only for the
        /// inline case, because queued actions run later.
        /// </summary>
        private static void Dispatch(Action action)
        {
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    return;
                }

                if (dispatcher.CheckAccess())
                    action();
                else
                    dispatcher.BeginInvoke(action);
            }
            catch
            {
                // non-essential
            }
        }

        /// <summary>
        /// Installs one global key hook per instance; a second call while it exists does nothing.
        /// </summary>
        private void SubscribeHooks()
        {
            try
            {
                if (_globalHook != null)
                {
                    return;
                }

                _globalHook = Hook.GlobalEvents();
                _globalHook.KeyDownTxt += OnGlobalKeyDown;
            }
            catch (Exception e)
            {
                LogHelper.Error(e);
            }
        }

        /// <summary>
        /// Detaches and disposes the hook so a later "Loaded" can install it again.
        /// </summary>
        private void UnsubscribeHooks()
        {
            try
            {
                if (_globalHook == null)
                    return;
                _globalHook.KeyDownTxt -= OnGlobalKeyDown;
                _globalHook.Dispose();
                _globalHook = null;
            }
            catch { }
        }

        /// <summary>
        /// The emergency close shortcut is checked before anything else, even when keys are
        /// disabled. In global keyboard mode every key press is handled. Otherwise keys count only
        /// while the player's window is in the foreground and focus is not in a text input.
        /// </summary>
        private void OnGlobalKeyDown(object sender, KeyDownTxtEventArgs e)
        {
            if (TryHandleEmergencyClose(e))
            {
                return;
            }

            if (!App.GlobalVariable.SettingConstant.IsEnableKeys)
            {
                return;
            }

            if (App.GlobalVariable.SettingConstant.IsGlobalKeyboard)
            {
                Dispatch(() => KeyHandle(KeyInterop.KeyFromVirtualKey(e.KeyEvent.KeyValue)));
                return;
            }

            if (!User32Class.IsForegroundUnderTopLevelWindow(PlayerWindowHandle))
            {
                return;
            }

            if (Keyboard.FocusedElement is TextBox or RichTextBox or PasswordBox)
            {
                return;
            }

            Dispatch(() => KeyHandle(KeyInterop.KeyFromVirtualKey(e.KeyEvent.KeyValue)));
        }

        /// <summary>
        /// Fires only for exactly Ctrl+Shift+W without Alt. It acts in global keyboard mode, or
        /// when the player is in the foreground or topmost. It then drops topmost, tells the window
        /// to force close and posts a close message.
        /// </summary>
        private bool TryHandleEmergencyClose(KeyDownTxtEventArgs e)
        {
            try
            {
                var args = e.KeyEvent;
                if (!args.Control || !args.Shift || args.Alt || args.KeyCode != System.Windows.Forms.Keys.W)
                {
                    return false;
                }

                var inForeground = User32Class.IsForegroundUnderTopLevelWindow(PlayerWindowHandle);
                var windowExists = User32Class.IsWindowTopMost(PlayerWindowHandle);
                if (!App.GlobalVariable.SettingConstant.IsGlobalKeyboard && !inForeground && !windowExists)
                {
                    return false;
                }

                User32Class.ClearWindowTopMost(PlayerWindowHandle);
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerMpvWindow, new Dictionary<string, object>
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
        /// Escape only leaves full screen and focus mode. A bare modifier key, from LeftShift
        /// through RightAlt in the Key enum, does nothing. Any other key is matched against the
        /// stored shortcuts and then always leaves focus mode, even when nothing matched.
        /// </summary>
        private void KeyHandle(Key key)
        {
            try
            {
                MpvClient client;
                lock (_clientLock)
                {
                    client = _client;
                }

                if (client == null || IsEnd)
                    return;

                if (key == Key.Escape)
                {
                    if (WindowState == WindowState.Maximized)
                    {
                        WindowState = WindowState.Normal;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                        {
                            { "IsFocusMode", false },
                            { "WindowState", WindowState.Normal },
                        }));
                    }

                    return;
                }

                if (key < Key.LeftShift || key > Key.RightAlt)
                {
                    // Builds the combination with left-side modifiers in the fixed order Ctrl,
                    // Alt, Shift, then the key, so Ctrl+Right gives [LeftCtrl, Right]. It compares
                    // the JSON form with each stored shortcut's keys, so a shortcut matches only
                    // when stored in this same order. A missing shortcut title serializes as null
                    // and never matches.
                    var keys = new List<Key>();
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

                    var shortcutKeys = App.GlobalVariable.SettingConstant.ShortcutKeys;
                    if (shortcutKeys == null)
                    {
                        return;
                    }

                    var json = JsonConvert.SerializeObject(keys);
                    if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Play/Pause")?.Keys))
                    {
                        client.TogglePause();
                        // As with the "Pause" message, the toggled state becomes the user's
                        // intent, and pausing cancels the pending unpause of a settle wait.
                        _userWantsPlay = !client.IsPaused;
                        if (client.IsPaused)
                        {
                            _externalAudioSeekResumePlay = false;
                        }
                    }
                    else if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Volume Up")?.Keys) ||
                             IsVolumeUpKey(key))
                    {
                        // Plus and volume keys also raise the volume without any shortcut being
                        // configured; a configured "Volume Up" combination wins when it matches
                        // first.
                        AdjustVolume(client, 10);
                    }
                    else if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Volume Down")?.Keys) ||
                             IsVolumeDownKey(key))
                    {
                        AdjustVolume(client, -10);
                    }
                    else if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Fast Forward")?.Keys))
                    {
                        HandleSeek(client, new Dictionary<string, object>
                        {
                            { "Forward", null },
                        });
                    }
                    else if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Rewind")?.Keys))
                    {
                        HandleSeek(client, new Dictionary<string, object>
                        {
                            { "Backward", null },
                        });
                    }
                    else if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Full Screen")?.Keys))
                    {
                        if (WindowState == WindowState.Normal)
                        {
                            WindowState = WindowState.Maximized;
                        }
                    }
                    else if (json == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Exit Full Screen")?.Keys))
                    {
                        if (WindowState == WindowState.Maximized)
                        {
                            WindowState = WindowState.Normal;
                        }
                    }

                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                    {
                        { "IsFocusMode", false },
                    }));
                }
            }
            catch
            {
            }
        }

        private static bool IsVolumeUpKey(Key key)
        {
            return key is Key.VolumeUp or Key.OemPlus or Key.Add;
        }

        private static bool IsVolumeDownKey(Key key)
        {
            return key is Key.VolumeDown or Key.OemMinus or Key.Subtract;
        }

        /// <summary>
        /// An unknown or negative volume is treated as 50. The result stays within 0..200, so 195
        /// plus 10 gives 200 and 5 minus 10 gives 0.
        /// </summary>
        private static void AdjustVolume(MpvClient client, int delta)
        {
            var current = client.Volume;
            if (double.IsNaN(current) || current < 0)
            {
                current = 50;
            }

            var next = Math.Clamp(current + delta, 0d, 200d);
            client.SetVolume(next);
        }
    }
}
