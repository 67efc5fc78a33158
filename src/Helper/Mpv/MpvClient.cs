/*
 * Loads a libmpv DLL, binds its C API to delegates, and creates one embedded player core that
 * renders into a given window handle. It exposes playback, audio, display and track queries as
 * managed calls. Every native call runs under _apiLock: setters and Command return early once the
 * handle is zero, while getters ask MpvClientApiGuard.CanCall and return null, 0 or false when it
 * refuses. A background thread, woken by mpv's wakeup callback, drains the event queue under the
 * same lock and raises .NET events. Dispose stops playback, detaches the callback, joins the
 * thread, destroys the core on a timed thread and only then frees the DLL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ObroLio.Resources.Models;
using Newtonsoft.Json.Linq;
using static ObroLio.Resources.Helper.Mpv.MpvNative;

namespace ObroLio.Resources.Helper.Mpv;

/// <summary>
/// Managed wrapper around a libmpv handle: create, initialize, send commands, read properties and
/// deliver events on a background event loop. Embedded into a WPF <see cref="System.Windows.Forms.Panel"/>
/// through the <c>wid</c> option so mpv renders straight into the control's HWND.
/// </summary>
internal sealed class MpvClient : IDisposable
{
    /// <summary>
    /// Native mpv core handle, set once in the constructor. Only Dispose clears it, and only inside
    /// _apiLock; every setter and Command checks it before calling in.
    /// </summary>
    private IntPtr _handle;
    /// <summary>
    /// Module handle from LoadLibraryEx. It is freed at the end of Dispose only when core
    /// destruction finished within its timeout.
    /// </summary>
    private IntPtr _dll;
    // API delegates resolved per instance from the module this instance loaded.
    private readonly MpvTerminateDestroy _terminateDestroy;
    private readonly MpvCommand _command;
    private readonly MpvSetPropertyString _setPropertyString;
    private readonly MpvSetProperty _setProperty;
    private readonly MpvGetPropertyString _getPropertyString;
    private readonly MpvGetProperty _getProperty;
    private readonly MpvFree _free;
    private readonly MpvWaitEvent _waitEvent;
    private readonly MpvObserveProperty _observeProperty;
    private readonly MpvSetWakeupCallback _setWakeupCallback;
    private readonly MpvErrorString _errorString;
    private readonly MpvWakeupCallback _wakeupCallback;
    /// <summary>
    /// Signalled by mpv's wakeup callback and by Dispose. EventLoop waits on it with a 200 ms
    /// timeout, so the queue is also polled when no signal arrives.
    /// </summary>
    private readonly AutoResetEvent _wakeup = new(false);
    /// <summary>
    /// Serializes every call into the handle, including mpv_wait_event on the event thread. Monitor
    /// locks are reentrant, so event handlers that read properties on the event thread do not
    /// deadlock.
    /// </summary>
    private readonly object _apiLock = new();
    private readonly Thread _eventThread;
    /// <summary>
    /// Cleared by Dispose and by the Shutdown event; both loops in EventLoop test it.
    /// </summary>
    private volatile bool _running = true;
    /// <summary>
    /// Set first in Dispose so a second call returns at once. It is also passed to
    /// MpvClientApiGuard.CanCall by the getters and EventLoop.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>Callbacks are raised on the mpv event thread; marshal to WPF Dispatcher as needed.</summary>
    public event Action? FileLoaded;
    /// <summary>
    /// EndReached fires only for an EndFile event with reason Eof, and EncounteredError only for
    /// reason Error. Other end reasons are logged without raising any event.
    /// </summary>
    public event Action? EndReached;
    public event Action? EncounteredError;
    /// <summary>
    /// PauseChanged, PausedForCacheChanged, MuteChanged, VolumeChanged and TrackListChanged come
    /// from the observers registered with ids 1 to 5 in the constructor. Handlers run on the event
    /// thread while _apiLock is held, so other threads calling into this client wait until they
    /// return.
    /// </summary>
    public event Action<bool>? PauseChanged;
    public event Action<bool>? PausedForCacheChanged;
    public event Action<bool>? MuteChanged;
    public event Action<double>? VolumeChanged;
    /// <summary>
    /// Receives each non-blank native log line as formatted by FormatNativeLog, whether or not that
    /// line was written to the diagnostics log.
    /// </summary>
    public event Action<string>? LogMessage;
    public event Action? TrackListChanged;

    /// <summary>
    /// A zero hwnd means no wid option is set, and a null dllPath falls back to ResolveDllPath.
    /// Throws FileNotFoundException when the DLL is absent. Throws InvalidOperationException when
    /// the load, an export lookup, mpv_create, a checked option or mpv_initialize fails.
    /// </summary>
    public MpvClient(IntPtr hwnd, string? dllPath = null)
    {
        dllPath ??= ResolveDllPath();
        MpvPlayerDiagnostics.WriteEnvironment("MpvClient.ctor", hwnd);
        if (!File.Exists(dllPath))
        {
            MpvPlayerDiagnostics.Write($"libmpv missing path={dllPath}");
            throw new FileNotFoundException("libmpv-2.dll not found. Place LGPL build under ObroLio/libmpv/.", dllPath);
        }
        // The bundled Vulkan path is probed only to write a diagnostic line; a failing probe is
        // caught and never stops construction.
        var bundledVk = MpvNativeLoadRules.ResolveBundledVulkanPath(dllPath);
        try
        {
            var vkInfo = new FileInfo(bundledVk);
            MpvPlayerDiagnostics.Write($"bundled {MpvPlayerLogRules.DescribeDllCandidate(bundledVk, vkInfo.Exists, vkInfo.Exists ? vkInfo.Length : 0)}");
        }
        catch (Exception ex)
        {
            MpvPlayerDiagnostics.Write($"bundled vulkan probe failed {ex.Message}");
        }
        // Search only the DLL's own folder and System32 (LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR | LOAD_LIBRARY_SEARCH_SYSTEM32).
        _dll = LoadLibraryEx(dllPath, IntPtr.Zero, 0x900u);
        if (_dll == IntPtr.Zero)
        {
            // Read immediately after the failed load so that no later interop call can replace the
            // thread's last error code.
            var win32 = Marshal.GetLastWin32Error();
            MpvPlayerDiagnostics.WriteWin32LoadFailure(dllPath, win32);
            throw new InvalidOperationException($"LoadLibrary failed: {dllPath} {MpvPlayerLogRules.DescribeWin32LoadError(win32)}");
        }
        MpvPlayerDiagnostics.Write($"LoadLibrary ok path={dllPath} handle=0x{_dll.ToString("X")}");

        // Resolve every delegate from THIS module; a missing export throws InvalidOperationException.
        var create = Load<MpvCreate>("mpv_create");
        var initialize = Load<MpvInitialize>("mpv_initialize");
        var setOptionString = Load<MpvSetOptionString>("mpv_set_option_string");
        _terminateDestroy = Load<MpvTerminateDestroy>("mpv_terminate_destroy");
        _command = Load<MpvCommand>("mpv_command");
        _setPropertyString = Load<MpvSetPropertyString>("mpv_set_property_string");
        _setProperty = Load<MpvSetProperty>("mpv_set_property");
        _getPropertyString = Load<MpvGetPropertyString>("mpv_get_property_string");
        _getProperty = Load<MpvGetProperty>("mpv_get_property");
        _free = Load<MpvFree>("mpv_free");
        _waitEvent = Load<MpvWaitEvent>("mpv_wait_event");
        _observeProperty = Load<MpvObserveProperty>("mpv_observe_property");
        _setWakeupCallback = Load<MpvSetWakeupCallback>("mpv_set_wakeup_callback");
        _errorString = Load<MpvErrorString>("mpv_error_string");
        // create, initialize, setOptionString and requestLogMessages stay locals because only
        // construction uses them.
        var requestLogMessages = Load<MpvRequestLogMessages>("mpv_request_log_messages");

        _handle = create();
        if (_handle == IntPtr.Zero)
        {
            MpvPlayerDiagnostics.Write("mpv_create failed");
            throw new InvalidOperationException("mpv_create failed");
        }

        // Video output target HWND. MUST be set before initialize, otherwise VO opens its own window.
        if (hwnd != IntPtr.Zero)
        {
            // wid is passed as the HWND's decimal value, formatted with the invariant culture so
            // no locale-specific characters enter the number.
            Check(setOptionString(_handle, "wid", hwnd.ToInt64().ToString(CultureInfo.InvariantCulture)), "set wid");
        }

        // Pure embedded playback: never open an OSD/control window, never grab keyboard focus, never
        // log to the console. All of these are set BEFORE initialize.
        Check(setOptionString(_handle, "vo", "gpu"), "set vo");
        // Only the wid and vo results go through Check; the remaining option results are ignored,
        // so an option this build rejects is skipped instead of aborting construction.
        setOptionString(_handle, "input-default-bindings", "no");
        setOptionString(_handle, "input-vo-keyboard", "no");
        setOptionString(_handle, "input-cursor", "no");
        setOptionString(_handle, "osc", "no");
        setOptionString(_handle, "osd-level", "0");
        setOptionString(_handle, "terminal", "no");
        setOptionString(_handle, "cursor-autohide", "no");
        setOptionString(_handle, "idle", "yes");        // keep the player open after EOF (we loop manually)
        setOptionString(_handle, "keep-open", "no");
        setOptionString(_handle, "resume-playback", "no");
        setOptionString(_handle, "save-position-on-quit", "no");

        // Network / loopback tuning.
        setOptionString(_handle, "force-seekable", "yes");
        setOptionString(_handle, "hr-seek", "yes");
        // Matches the upper bound that SetVolume clamps to.
        setOptionString(_handle, "volume-max", "200");
        setOptionString(_handle, "hwdec", "auto");
        setOptionString(_handle, "audio-display", "no");
        // Demuxer cache.
        // Pre-roll tuned for fast first frame on loopback + slow audio/video progression.
        setOptionString(_handle, "cache", "yes");
        setOptionString(_handle, "cache-pause", "yes");
        setOptionString(_handle, "audio-exclusive", "no");      // shared mode audio out
        setOptionString(_handle, "audio-buffer", "0.2");        // small buffer for responsive control
        setOptionString(_handle, "cache-secs", "10");           // 10s pre-roll, not 30s (avoids long initial buffering)
        setOptionString(_handle, "demuxer-readahead-secs", "10");
        // Fast probing for loopback HLS
        setOptionString(_handle, "demuxer-lavf-probesize", "2000000");     // 2MB probe (fast)
        setOptionString(_handle, "demuxer-lavf-analyzeduration", "1.5");   // 1.5s metadata analysis
        setOptionString(_handle, "load-unsafe-playlists", "yes");
        // The same protocol list is handed to both the demuxer and the stream layer through their
        // libavformat option strings.
        setOptionString(_handle, "demuxer-lavf-o", "protocol_whitelist=file,http,https,tcp,tls,crypto,data,httpproxy");
        setOptionString(_handle, "stream-lavf-o", "protocol_whitelist=file,http,https,tcp,tls,crypto,data,httpproxy");
        // After initialization these options behave as runtime properties; later changes go
        // through SetProperty, as SetNetworkCaching and SetHardwareDecoding do.
        Check(initialize(_handle), "mpv_initialize");
        MpvPlayerDiagnostics.Write("mpv_initialize ok");
        // A failed log request is swallowed; no LogMessage events arrive then, but playback is
        // unaffected.
        try { requestLogMessages(_handle, "warn"); } catch { }

        // Observe the handful of properties we actually drive the UI with. Everything else is polled.
        _observeProperty(_handle, 1, "pause", MpvFormat.Flag);
        _observeProperty(_handle, 2, "paused-for-cache", MpvFormat.Flag);
        _observeProperty(_handle, 3, "mute", MpvFormat.Flag);
        _observeProperty(_handle, 4, "volume", MpvFormat.Double);
        // The count is observed as Int64, but HandlePropertyChange raises TrackListChanged for it
        // without checking the format or reading the value.
        _observeProperty(_handle, 5, "track-list/count", MpvFormat.Int64);

        // Kept in a field so the GC can never collect the delegate native code calls into.
        _wakeupCallback = _ =>
        {
            try { _wakeup.Set(); } catch { /* post-teardown late callback */ }
        };
        // mpv calls this from its own threads whenever new events are queued; the callback only
        // signals _wakeup and never calls back into mpv.
        _setWakeupCallback(_handle, _wakeupCallback, IntPtr.Zero);

        // A background thread cannot keep the process alive on exit; Dispose still joins it
        // briefly before destroying the core.
        _eventThread = new Thread(EventLoop) { IsBackground = true, Name = "mpv-event-loop" };
        _eventThread.Start();

        try
        {
            // The snapshot runs after the event thread has started, so its property reads already
            // share _apiLock with EventLoop.
            LogCoreSnapshot("init");
        }
        catch (Exception ex)
        {
            MpvPlayerDiagnostics.Write($"init snapshot-failed {ex.Message}");
        }
    }

    /// <summary>Default probe base directory: <c>AppDomain.BaseDirectory</c> (plugin/app root).</summary>
    public static string ResolveDllPath()
    {
        // Tries three fixed locations in order and returns the first that exists. When none exists
        // it returns the first candidate, so the constructor's File.Exists check reports that
        // path.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        return new[]
            {
                Path.Combine(baseDir, "libmpv", "libmpv-2.dll"),
                Path.Combine(baseDir, "libmpv-2.dll"),
                Path.Combine(baseDir, "Mpv", "libmpv-2.dll")
            }
            .FirstOrDefault(File.Exists)
            ?? Path.Combine(baseDir, "libmpv", "libmpv-2.dll");
    }

    /// <summary>
    /// Sets a property in string form. It returns silently once Dispose has cleared the handle;
    /// otherwise a negative mpv result becomes an InvalidOperationException through Check.
    /// </summary>
    public void SetProperty(string name, string value)
    {
        lock (_apiLock)
        {
            if (_handle == IntPtr.Zero) return;
            Check(_setPropertyString(_handle, name, value), $"set {name}");
        }
    }

    /// <summary>
    /// A Flag property takes a pointer to an int holding 1 or 0. The buffer is freed in finally,
    /// even on the early return after disposal.
    /// </summary>
    public void SetPropertyFlag(string name, bool value)
    {
        var flag = value ? 1 : 0;
        var ptr = Marshal.AllocHGlobal(sizeof(int));   // must live across the call: copy semantics
        try
        {
            Marshal.WriteInt32(ptr, flag);
            lock (_apiLock)
            {
                if (_handle == IntPtr.Zero) return;
                Check(_setProperty(_handle, name, MpvFormat.Flag, ptr), $"set {name}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>Null when the core was disposed concurrently (EventLoop racing teardown/close); never throws.</summary>
    public string? GetPropertyString(string name)
    {
        IntPtr ptr;
        lock (_apiLock)
        {
            if (!MpvClientApiGuard.CanCall(_disposed, _handle)) return null;
            // Only the native call needs the lock. The returned string belongs to the caller, so
            // it is copied and released with mpv_free outside the lock.
            ptr = _getPropertyString(_handle, name);
        }
        // A zero pointer means the property is unavailable or the call failed; callers get null,
        // just as after disposal.
        if (ptr == IntPtr.Zero) return null;
        try
        {
            return Marshal.PtrToStringUTF8(ptr);
        }
        finally
        {
            _free(ptr);
        }
    }

    /// <summary>
    /// Returns 0 both for a real zero and for any failure, so callers cannot tell them apart; for
    /// example, time-pos before a file loads reads as 0.
    /// </summary>
    public double GetPropertyDouble(string name)
    {
        var ptr = Marshal.AllocHGlobal(sizeof(double));
        try
        {
            int err;
            lock (_apiLock)
            {
                if (!MpvClientApiGuard.CanCall(_disposed, _handle)) return 0;
                err = _getProperty(_handle, name, MpvFormat.Double, ptr);
            }
            return err == 0 ? Marshal.PtrToStructure<double>(ptr) : 0;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Gives false on any error as well as for a false value; a nonzero int means true.
    /// </summary>
    public bool GetPropertyFlag(string name)
    {
        var ptr = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            int err;
            lock (_apiLock)
            {
                if (!MpvClientApiGuard.CanCall(_disposed, _handle)) return false;
                err = _getProperty(_handle, name, MpvFormat.Flag, ptr);
            }
            return err == 0 && Marshal.ReadInt32(ptr) != 0;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Returns 0 on failure. GetTracksByIndex relies on this to fall back to a double read of
    /// track-list/count.
    /// </summary>
    public long GetPropertyLong(string name)
    {
        var ptr = Marshal.AllocHGlobal(sizeof(long));
        try
        {
            int err;
            lock (_apiLock)
            {
                if (!MpvClientApiGuard.CanCall(_disposed, _handle)) return 0;
                err = _getProperty(_handle, name, MpvFormat.Int64, ptr);
            }
            return err == 0 ? Marshal.ReadInt64(ptr) : 0;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    // ---------------------------------------------------------------- playback control

    public void Load(string url, double? startSeconds = null, double? rate = null)
    {
        // start and speed are set before loadfile so they apply to the new file. A start of
        // 12.3456 is sent as "12.346" by the 0.### format. A null, zero or negative start resets
        // it with "none".
        if (startSeconds is > 0)
        {
            SetProperty("start", startSeconds.Value.ToString("0.###", CultureInfo.InvariantCulture));
        }
        else
        {
            try { SetProperty("start", "none"); } catch { /* older libmpv may reject; load anyway */ }
        }

        // Rates within 0.001 of 1.0 (such as 1.0004), and null or non-positive rates, reset speed
        // to 1. Any other rate, such as 1.5, is sent as "1.5".
        if (rate is > 0 && Math.Abs(rate.Value - 1.0) > 0.001)
        {
            SetProperty("speed", rate.Value.ToString("0.###", CultureInfo.InvariantCulture));
        }
        else
        {
            try { SetProperty("speed", "1"); } catch { /* libmpv <0.36 may reject */ }
        }

        MpvPlayerDiagnostics.WritePlayTarget("loadfile", url);
        // With "replace", the new file takes over from whatever is playing now.
        Command("loadfile", url, "replace");
        // Never inherit a paused flag from the previous file.
        SetPropertyFlag("pause", false);
    }

    public void SetPause(bool pause) => SetPropertyFlag("pause", pause);

    /// <summary>
    /// Reads the current pause flag first, then writes its inverse in a second locked call.
    /// </summary>
    public void TogglePause() => SetPropertyFlag("pause", !IsPaused);

    public bool IsPaused => GetPropertyFlag("pause");

    public void Stop()
    {
        // Any error from stop is swallowed, so Stop never throws.
        try { Command("stop"); } catch { /* best effort */ }
    }

    public void SeekRelative(double seconds)
    {
        // Seeks by a signed offset: -10 goes back ten seconds. The exact flag asks for a precise
        // rather than keyframe position. Failures propagate to the caller.
        Command("seek", seconds.ToString("0.###", CultureInfo.InvariantCulture), "relative+exact");
    }

    public void SeekAbsolute(double seconds)
    {
        // Negative targets clamp to 0. The seek is tried exact first, then as a plain absolute
        // seek, then by writing time-pos; only a failure of the last step reaches the caller.
        if (seconds < 0) seconds = 0;
        var value = seconds.ToString("0.###", CultureInfo.InvariantCulture);
        try
        {
            Command("seek", value, "absolute+exact");
        }
        catch
        {
            // Some libmpv builds reject +exact until demuxer is fully settled; fall back without waiting.
            try
            {
                Command("seek", value, "absolute");
            }
            catch
            {
                SetProperty("time-pos", value);
            }
        }
    }

    /// <summary>Absolute seek that swallows failures (resume path must never throw on a bad file).</summary>
    public bool TrySeekAbsolute(double seconds)
    {
        try
        {
            SeekAbsolute(seconds);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void SeekPercent(double percent)
    {
        // Takes a fraction from 0 to 1. For example, 0.25 becomes "25" for absolute-percent, and
        // 1.7 clamps to 1 and seeks to 100.
        percent = Math.Clamp(percent, 0, 1);
        Command("seek", (percent * 100).ToString("0.###", CultureInfo.InvariantCulture), "absolute-percent");
    }

    public double PositionSeconds => GetPropertyDouble("time-pos");

    public double DurationSeconds => GetPropertyDouble("duration");

    /// <summary>
    /// Any reply other than yes, including null after disposal, counts as not seekable.
    /// </summary>
    public bool IsSeekable => string.Equals(GetPropertyString("seekable"), "yes", StringComparison.OrdinalIgnoreCase);

    public bool IsSeeking => GetPropertyFlag("seeking");

    public bool IsPausedForCache => GetPropertyFlag("paused-for-cache");

    public bool IsVoConfigured => GetPropertyFlag("vo-configured");

    public bool IsCoreIdle => GetPropertyFlag("core-idle");

    /// <summary>
    /// Checks the selected audio track's external flag first, then whether it has a non-blank
    /// external file name. A failure in either step counts as false for that step.
    /// </summary>
    public bool HasSelectedExternalAudio()
    {
        try
        {
            if (GetPropertyFlag("current-tracks/audio/external"))
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            return !string.IsNullOrWhiteSpace(GetPropertyString("current-tracks/audio/external-filename"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Decoder pipeline position (after mpv sync/stream-start), not demuxer <c>time-pos</c>.</summary>
    public double AudioPtsSeconds => GetPropertyDouble("audio-pts");

    /// <summary>
    /// Clamped to 0 to 200, matching the volume-max option set at construction.
    /// </summary>
    public void SetVolume(double volume)
    {
        volume = Math.Clamp(volume, 0, 200);
        SetProperty("volume", volume.ToString("0.###", CultureInfo.InvariantCulture));
    }

    public double Volume => GetPropertyDouble("volume");

    public void SetMute(bool mute) => SetPropertyFlag("mute", mute);

    public void ToggleMute() => SetPropertyFlag("mute", !GetPropertyFlag("mute"));

    public bool IsMuted => GetPropertyFlag("mute");

    /// <summary>
    /// Accepts positive or negative seconds with three decimals; -0.25 is sent as "-0.25".
    /// </summary>
    public void SetAudioDelay(double seconds)
    {
        SetProperty("audio-delay", seconds.ToString("0.###", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// id is the mpv track id, as carried in PlayerTrackInfo.Id, not a list position.
    /// </summary>
    public void SetAudioTrack(int id)
    {
        SetProperty("aid", id.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// audio-add takes its arguments by position. A language therefore forces a title slot, filled
    /// with an empty title when none is given; otherwise the list stops at the last argument
    /// supplied.
    /// </summary>
    public void AddAudio(string url, string? title = null, string? lang = null)
    {
        if (!string.IsNullOrWhiteSpace(lang))
        {
            Command("audio-add", url, "select", title ?? string.Empty, lang);
        }
        else if (!string.IsNullOrWhiteSpace(title))
        {
            Command("audio-add", url, "select", title);
        }
        else
        {
            Command("audio-add", url, "select");
        }
    }

    /// <summary>
    /// Returns the first external audio track, in list order, whose file name equals url (ignoring
    /// case) or, failing that, contains qualityToken. The per-index view is searched first, then
    /// the JSON view. Exceptions in either pass are swallowed, and null means no match.
    /// </summary>
    public int? FindExternalAudioId(string url, string? qualityToken = null)
    {
        try
        {
            foreach (var track in GetTracksByIndex())
            {
                if (!track.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase)) continue;
                if (!track.IsExternal) continue;
                if (!string.IsNullOrWhiteSpace(url)
                    && string.Equals(track.ExternalUrl, url, StringComparison.OrdinalIgnoreCase))
                {
                    return track.Id;
                }

                if (!string.IsNullOrWhiteSpace(qualityToken)
                    && !string.IsNullOrWhiteSpace(track.ExternalUrl)
                    && track.ExternalUrl.Contains(qualityToken, StringComparison.OrdinalIgnoreCase))
                {
                    return track.Id;
                }
            }
        }
        catch
        {
            // ignore
        }

        // Reached when the index pass found nothing or threw; the matching rules are the same.
        try
        {
            foreach (var track in GetTracksByJson())
            {
                if (!track.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase)) continue;
                if (!track.IsExternal) continue;
                if (!string.IsNullOrWhiteSpace(url)
                    && string.Equals(track.ExternalUrl, url, StringComparison.OrdinalIgnoreCase))
                {
                    return track.Id;
                }

                if (!string.IsNullOrWhiteSpace(qualityToken)
                    && !string.IsNullOrWhiteSpace(track.ExternalUrl)
                    && track.ExternalUrl.Contains(qualityToken, StringComparison.OrdinalIgnoreCase))
                {
                    return track.Id;
                }
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    // ---------------------------------------------------------------- display options

    public void SetAspectRatio(string ratio)
    {
        // "Default" = let mpv decide; anything else ("16:9", "4:3", "1.85") is an explicit override.
        if (string.IsNullOrWhiteSpace(ratio) || ratio.Equals("Default", StringComparison.OrdinalIgnoreCase))
        {
            SetProperty("video-aspect-override", "no");
        }
        else
        {
            SetProperty("video-aspect-override", ratio);
        }
    }

    /// <summary>
    /// Toggles only between auto and no; auto is also the value chosen at construction.
    /// </summary>
    public void SetHardwareDecoding(bool enable) => SetProperty("hwdec", enable ? "auto" : "no");

    /// <summary>
    /// For example, an input of 1.25 maps to 25 and 0.4 maps to -60. An input of 2.5 would map to
    /// 150 and is clamped to 100.
    /// </summary>
    public void SetBrightness(float vlcBrightness)
    {
        // Monitor.Brightness is stored as VLC's 0-2 "VideoEffects" value with 1 = 100%.
        // mpv's brightness property is -100..100 with 0 = 100%.
        var mpvValue = Math.Clamp((vlcBrightness - 1f) * 100d, -100, 100);
        SetProperty("brightness", mpvValue.ToString("0.###", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A blank value or Default writes an empty video-crop value; anything else is passed to mpv
    /// unchanged.
    /// </summary>
    public void SetCrop(string crop)
    {
        if (string.IsNullOrWhiteSpace(crop) || crop.Equals("Default", StringComparison.OrdinalIgnoreCase))
        {
            SetProperty("video-crop", "");
        }
        else
        {
            SetProperty("video-crop", crop);
        }
    }

    /// <summary>
    /// Sets both the cache duration and the demuxer read-ahead to the same whole seconds, replacing
    /// the 10-second values from construction.
    /// </summary>
    public void SetNetworkCaching(uint seconds)
    {
        SetProperty("cache-secs", seconds.ToString(CultureInfo.InvariantCulture));
        SetProperty("demuxer-readahead-secs", seconds.ToString(CultureInfo.InvariantCulture));
    }

    public void SetChannelMode(string channel)
    {
        // Channel modes map to libavfilter pan filters; plain stereo clears the audio filter chain.
        string? filter = channel?.ToLowerInvariant() switch
        {
            "stereo" => "",                                                  // normal stereo
            "rstereo" => "lavfi=[pan=stereo|c0=c1|c1=c0]",                   // swap L/R
            "left" => "lavfi=[pan=stereo|c0=c0|c1=c0]",                      // left to both
            "right" => "lavfi=[pan=stereo|c0=c1|c1=c1]",                     // right to both
            "dolbys" => "lavfi=[pan=stereo|c0=0.5*c0+0.5*c1|c1=0.5*c0+0.5*c1]", // sum/mix to stereo
            _ => null
        };
        // Unknown or null channel names leave the current audio filter chain untouched.
        if (filter is null) return;
        if (string.IsNullOrEmpty(filter))
        {
            // Stereo clears filters with the af clr command. If mpv rejects that command, setting
            // af to an empty string is the fallback, and its failure propagates.
            try { Command("af", "clr", ""); }
            catch { SetProperty("af", ""); }
        }
        else
        {
            SetProperty("af", filter);
        }
    }

    // ---------------------------------------------------------------- track introspection

    public List<PlayerTrackInfo> GetTracks()
    {
        // Both views are built on every call. The index view issues one property read per field
        // per track.
        var indexTracks = GetTracksByIndex();
        var jsonTracks = GetTracksByJson();

        // Prefer the representation with more audio tracks; ties go to track-list/N/*.
        var idxAudio = indexTracks.Count(t => t.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase));
        var jsonAudio = jsonTracks.Count(t => t.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase));
        if (jsonAudio > idxAudio)
        {
            return jsonTracks;
        }
        // When neither view holds any audio track, the JSON list is returned; for example, a
        // video-only file yields the JSON list.
        return idxAudio > 0 ? indexTracks : jsonTracks;
    }

    /// <summary>
    /// Parses the whole track-list property as a JSON array. A missing or blank property gives an
    /// empty list, and a parse failure keeps whatever tracks were already added.
    /// </summary>
    private List<PlayerTrackInfo> GetTracksByJson()
    {
        var list = new List<PlayerTrackInfo>();
        var json = GetPropertyString("track-list");
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            foreach (var token in JArray.Parse(json))
            {
                list.Add(ParseTrackToken(token));
            }
        }
        catch (Exception)
        {
        }
        return list;
    }

    /// <summary>
    /// Reads each field through track-list/N/ sub-properties. Missing sub-properties come back from
    /// the getters as null, 0 or false, so those fields take default values. An exception clears
    /// the list, so no partial result is returned.
    /// </summary>
    private List<PlayerTrackInfo> GetTracksByIndex()
    {
        var list = new List<PlayerTrackInfo>();
        try
        {
            var count = GetPropertyLong("track-list/count");
            // A zero or failed Int64 read is retried as a double and truncated, so either number
            // format yields the count.
            if (count <= 0) count = (long)GetPropertyDouble("track-list/count");
            for (var i = 0; i < count; i++)
            {
                var prefix = $"track-list/{i}/";
                var type = GetPropertyString(prefix + "type") ?? "";
                // Entries without a type are skipped, so the result can hold fewer items than
                // count.
                if (string.IsNullOrWhiteSpace(type)) continue;
                var channelLayout = GetPropertyString(prefix + "audio-channels")
                                    ?? GetPropertyString(prefix + "demux-channels");
                // Prefers demux-channel-count and otherwise derives the count from the layout
                // string; for example, "5.1(side)" gives 6.
                var channels = (int)GetPropertyLong(prefix + "demux-channel-count");
                if (channels <= 0) channels = ParseChannelCount(channelLayout);
                list.Add(new PlayerTrackInfo
                {
                    Id = (int)GetPropertyLong(prefix + "id"),
                    Kind = type,
                    Codec = GetPropertyString(prefix + "codec"),
                    Language = GetPropertyString(prefix + "lang"),
                    Title = GetPropertyString(prefix + "title"),
                    Channels = channels,
                    ChannelLayout = channelLayout,
                    SampleRate = (int)GetPropertyLong(prefix + "demux-samplerate"),
                    Bitrate = GetPropertyLong(prefix + "demux-bitrate"),
                    Width = (int)GetPropertyLong(prefix + "demux-w"),
                    Height = (int)GetPropertyLong(prefix + "demux-h"),
                    IsDefault = GetPropertyFlag(prefix + "default"),
                    IsSelected = GetPropertyFlag(prefix + "selected"),
                    IsExternal = GetPropertyFlag(prefix + "external"),
                    ExternalUrl = GetPropertyString(prefix + "external-filename")
                });
            }
        }
        catch (Exception)
        {
            list.Clear();
        }
        return list;
    }

    /// <summary>
    /// Each numeric field falls through alternative keys and finally to 0. Bitrate also tries
    /// bitrate, and width and height also try src-w and src-h. Conversion errors propagate to
    /// GetTracksByJson, which catches them.
    /// </summary>
    private static PlayerTrackInfo ParseTrackToken(JToken token)
    {
        var channelLayout = token.Value<string>("audio-channels") ?? token.Value<string>("demux-channels");
        var channels = token.Value<int?>("demux-channel-count") ?? 0;
        if (channels <= 0)
        {
            channels = ParseChannelCount(channelLayout);
        }

        return new PlayerTrackInfo
        {
            Id = token.Value<int?>("id") ?? 0,
            Kind = token.Value<string>("type") ?? "",
            Codec = token.Value<string>("codec"),
            Language = token.Value<string>("lang"),
            Title = token.Value<string>("title"),
            Channels = channels,
            ChannelLayout = channelLayout,
            SampleRate = token.Value<int?>("demux-samplerate") ?? 0,
            Bitrate = token.Value<long?>("demux-bitrate") ?? token.Value<long?>("bitrate") ?? 0,
            Width = token.Value<int?>("demux-w") ?? token.Value<int?>("src-w") ?? 0,
            Height = token.Value<int?>("demux-h") ?? token.Value<int?>("src-h") ?? 0,
            IsDefault = token.Value<bool?>("default") ?? false,
            IsSelected = token.Value<bool?>("selected") ?? false,
            IsExternal = token.Value<bool?>("external") ?? false,
            ExternalUrl = token.Value<string>("external-filename")
        };
    }

    /// <summary>
    /// Maps mono to 1 and stereo to 2. Names containing 7.1, 6.1, 5.1 or 5.0 give 8, 7, 6 or 5,
    /// checked in that order. A bare integer such as "4" parses directly; anything else, such as
    /// "quad" or "4.0", gives 0.
    /// </summary>
    private static int ParseChannelCount(string? layout)
    {
        if (string.IsNullOrWhiteSpace(layout)) return 0;
        var value = layout.Trim().ToLowerInvariant();
        if (value is "mono" or "1") return 1;
        if (value is "stereo" or "2") return 2;
        if (value.Contains("7.1")) return 8;
        if (value.Contains("6.1")) return 7;
        if (value.Contains("5.1")) return 6;
        if (value.Contains("5.0")) return 5;
        return int.TryParse(value, out var n) ? n : 0;
    }

    // ---------------------------------------------------------------- internals

    /// <summary>Build a NULL-terminated native argv and execute it. Arguments may be empty strings but NEVER null.</summary>
    public void Command(params string[] args)
    {
        // Holds one slot more than args, for the terminating null pointer that mpv_command
        // expects.
        var strings = new IntPtr[args.Length + 1];
        try
        {
            // Each argument is copied into its own zero-terminated UTF-8 native buffer. If an
            // allocation throws, the outer finally frees those already made, because unfilled
            // slots stay zero.
            for (var i = 0; i < args.Length; i++) strings[i] = StringToUtf8HGlobal(args[i]);
            strings[args.Length] = IntPtr.Zero;

            var argv = Marshal.AllocHGlobal(IntPtr.Size * strings.Length);
            try
            {
                // Each pointer is written at offset i times IntPtr.Size, so the layout matches
                // both 32-bit and 64-bit processes.
                for (var i = 0; i < strings.Length; i++) Marshal.WriteIntPtr(argv, i * IntPtr.Size, strings[i]);
                lock (_apiLock)
                {
                    // After disposal the command is dropped silently; the finally blocks still
                    // free both native buffers.
                    if (_handle == IntPtr.Zero) return;
                    Check(_command(_handle, argv), $"mpv_command");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(argv);
            }
        }
        finally
        {
            foreach (var s in strings)
                if (s != IntPtr.Zero) Marshal.FreeHGlobal(s);
        }
    }

    /// <summary>
    /// Waits up to 200 ms for a wakeup, then drains events with zero-timeout mpv_wait_event calls,
    /// taking _apiLock once per event so other threads can interleave calls. It returns when the
    /// guard rejects the handle and exits when _running clears. An exception from a handler is
    /// logged, and the outer loop carries on.
    /// </summary>
    private void EventLoop()
    {
        while (_running)
        {
            try
            {
                _wakeup.WaitOne(200);
                while (_running)
                {
                    lock (_apiLock)
                    {
                        if (!MpvClientApiGuard.CanCall(_disposed, _handle))
                            return;
                        var eventPtr = _waitEvent(_handle, 0);
                        // A null pointer or a None event means the queue is empty, so control
                        // returns to waiting on _wakeup.
                        if (eventPtr == IntPtr.Zero) break;
                        // The event is copied out while the lock is held. Its data pointers stay
                        // valid only until the next mpv_wait_event, which cannot run before
                        // HandleEvent returns.
                        var ev = Marshal.PtrToStructure<MpvEvent>(eventPtr);
                        if (ev.event_id == MpvEventId.None) break;
                        HandleEvent(ev);
                    }
                }
            }
            catch (Exception ex)
            {
                MpvPlayerDiagnostics.WriteException("EventLoop", ex);
            }
        }
    }

    /// <summary>
    /// Acts only on Shutdown, EndFile, FileLoaded, PropertyChange and LogMessage; every other event
    /// id is ignored.
    /// </summary>
    private void HandleEvent(MpvEvent ev)
    {
        switch (ev.event_id)
        {
            case MpvEventId.Shutdown:
                // Both loops in EventLoop end once this event's handling returns.
                _running = false;
                break;

            case MpvEventId.EndFile:
                if (ev.data != IntPtr.Zero)
                {
                    var end = Marshal.PtrToStructure<MpvEventEndFile>(ev.data);
                    var reasonLabel = MpvPlayerLogRules.DescribeEndFile((int)end.reason, end.error);
                    if (end.reason == MpvEndFileReason.Error)
                    {
                        // The native error code is turned into text with mpv_error_string; the
                        // numeric code is used when that text is null.
                        var err = Marshal.PtrToStringUTF8(_errorString(end.error)) ?? end.error.ToString();
                        MpvPlayerDiagnostics.Write($"{reasonLabel} mpv={err}");
                        EncounteredError?.Invoke();
                    }
                    else if (end.reason == MpvEndFileReason.Eof)
                    {
                        MpvPlayerDiagnostics.Write(reasonLabel);
                        EndReached?.Invoke();
                    }
                    else
                    {
                        MpvPlayerDiagnostics.Write(reasonLabel);
                    }
                }
                break;

            case MpvEventId.FileLoaded:
                MpvPlayerDiagnostics.Write("FILE_LOADED");
                FileLoaded?.Invoke();
                break;

            case MpvEventId.PropertyChange:
                if (ev.data != IntPtr.Zero)
                {
                    var prop = Marshal.PtrToStructure<MpvEventProperty>(ev.data);
                    HandlePropertyChange(prop);
                }
                break;

            case MpvEventId.LogMessage:
                if (ev.data != IntPtr.Zero)
                {
                    var message = Marshal.PtrToStructure<MpvEventLogMessage>(ev.data);
                    var prefix = Marshal.PtrToStringUTF8(message.prefix);
                    var level = Marshal.PtrToStringUTF8(message.level);
                    var text = Marshal.PtrToStringUTF8(message.text);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        var formatted = MpvPlayerDiagnostics.FormatNativeLog(prefix, level, text);
                        // Only levels accepted by the log rules are written to the diagnostics log.
                        if (MpvPlayerLogRules.ShouldPersistNativeLog(level))
                        {
                            MpvPlayerDiagnostics.Write($"mpv {formatted}");
                        }

                        LogMessage?.Invoke(formatted);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Dispatches on the property name and on the format mpv delivered. A change with null data,
    /// such as a property that became unavailable, raises nothing. Flags are read as a 32-bit int,
    /// where nonzero means true.
    /// </summary>
    private void HandlePropertyChange(MpvEventProperty prop)
    {
        var name = Marshal.PtrToStringUTF8(prop.name);
        if (string.IsNullOrEmpty(name) || prop.data == IntPtr.Zero) return;

        switch (name)
        {
            case "pause" when prop.format == MpvFormat.Flag:
                PauseChanged?.Invoke(Marshal.ReadInt32(prop.data) != 0);
                break;
            case "paused-for-cache" when prop.format == MpvFormat.Flag:
                PausedForCacheChanged?.Invoke(Marshal.ReadInt32(prop.data) != 0);
                break;
            case "mute" when prop.format == MpvFormat.Flag:
                MuteChanged?.Invoke(Marshal.ReadInt32(prop.data) != 0);
                break;
            case "volume" when prop.format == MpvFormat.Double:
                VolumeChanged?.Invoke(Marshal.PtrToStructure<double>(prop.data));
                break;
            // Fires for any format, and the count itself is not passed on; listeners must query
            // the tracks themselves.
            case "track-list/count":
                TrackListChanged?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Resolves one export from the module this instance loaded and wraps it in a delegate of type
    /// T. A missing export is logged and thrown, which aborts construction.
    /// </summary>
    private T Load<T>(string name) where T : Delegate
    {
        var procAddress = MpvNative.GetProcAddress(_dll, name);
        if (procAddress == IntPtr.Zero)
        {
            MpvPlayerDiagnostics.Write($"GetProcAddress failed name={name}");
            throw new InvalidOperationException($"Failed to load mpv function '{name}'.");
        }

        return Marshal.GetDelegateForFunctionPointer<T>(procAddress);
    }

    public void WriteCoreSnapshot(string phase) => LogCoreSnapshot(phase);

    /// <summary>
    /// Each value falls back to a second property when the first is null, such as current-vo to vo.
    /// The whole read is wrapped, so a snapshot failure is only logged.
    /// </summary>
    private void LogCoreSnapshot(string phase)
    {
        try
        {
            var version = GetPropertyString("mpv-version");
            var vo = GetPropertyString("current-vo") ?? GetPropertyString("vo");
            var hwdec = GetPropertyString("hwdec-current") ?? GetPropertyString("hwdec");
            var gpuApi = GetPropertyString("gpu-api");
            var path = GetPropertyString("path") ?? GetPropertyString("stream-open-filename");
            MpvPlayerDiagnostics.Write(
                $"{phase} mpv-version={version} vo={vo} hwdec={hwdec} gpu-api={gpuApi} media={MpvPlayerLogRules.DescribePlayTarget(path)}");
        }
        catch (Exception ex)
        {
            MpvPlayerDiagnostics.Write($"{phase} snapshot-failed {ex.Message}");
        }
    }

    /// <summary>
    /// mpv reports errors as negative codes, so 0 and positive results pass. A result such as -5 is
    /// looked up with mpv_error_string, logged, and thrown together with its number.
    /// </summary>
    private void Check(int error, string what)
    {
        if (error >= 0) return;
        var err = Marshal.PtrToStringUTF8(_errorString(error)) ?? error.ToString();
        MpvPlayerDiagnostics.Write($"{what} failed: {err} ({error})");
        throw new InvalidOperationException($"{what} failed: {err} ({error})");
    }

    /// <summary>
    /// Appending "\0" before encoding places the terminator in the buffer. The caller owns this
    /// memory and frees it with FreeHGlobal.
    /// </summary>
    private static IntPtr StringToUtf8HGlobal(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value + "\0");
        var ptr = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        return ptr;
    }

    /// <summary>
    /// A second call returns at once because _disposed is already set. Stop and pause still reach
    /// mpv, because Command and SetPropertyFlag test only _handle, which is still set at that
    /// point.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _running = false;

        // Full unload path: stop -> pause -> detach callback -> destroy.
        try { Command("stop"); } catch { }
        try { SetPropertyFlag("pause", true); } catch { }

        try
        {
            lock (_apiLock)
            {
                if (_handle != IntPtr.Zero)
                {
                    // Unset wakeup callback while handle is still valid. Ordering under lock
                    // prevents a mid-rundown WaitOne from touching a torn-down wakeup delegate.
                    _setWakeupCallback(_handle, null!, IntPtr.Zero);
                }
            }
        }
        catch { }

        // Wakes EventLoop so it sees _running cleared instead of sitting out its 200 ms wait.
        try { _wakeup.Set(); } catch { }

        try
        {
            // Joins for at most 300 ms; teardown continues even if the thread is still alive.
            if (_eventThread.IsAlive)
                _eventThread.Join(300);
        }
        catch { }

        IntPtr handleCopy;
        lock (_apiLock)
        {
            // The handle is swapped to zero under the lock, so no other thread can start a call on
            // it once destruction begins.
            handleCopy = _handle;
            _handle = IntPtr.Zero;
        }

        if (handleCopy != IntPtr.Zero)
        {
            // teardown on a background thread with a timeout, so mpv's vo/shutdown never
            // blocks the WPF UI thread when the user closes the window.
            Exception? destroyEx = null;
            // destroyEx is written by the teardown thread and read only after a successful Join,
            // which orders the write before the read.
            var teardown = new Thread(() =>
            {
                try { _terminateDestroy(handleCopy); }
                catch (Exception ex) { destroyEx = ex; }
            })
            {
                IsBackground = true,
                Name = "mpv-terminate-destroy",
            };
            teardown.Start();
            if (!teardown.Join(2000))
            {
                MpvPlayerDiagnostics.Write("mpv_terminate_destroy timed out after 2s; abandoning handle to unblock UI");
                // Leak the native handle and keep the DLL loaded rather than freeze the app.
                try { _wakeup.Dispose(); } catch { }
                return;
            }
            if (destroyEx != null)
                MpvPlayerDiagnostics.WriteException("mpv_terminate_destroy", destroyEx);
        }

        // The DLL is freed only after mpv_terminate_destroy has returned within the timeout.
        try { _wakeup.Dispose(); } catch { }
        if (_dll != IntPtr.Zero)
        {
            FreeLibrary(_dll);
            _dll = IntPtr.Zero;
        }
    }
}
