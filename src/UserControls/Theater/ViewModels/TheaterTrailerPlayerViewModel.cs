/*
 * Plays a trailer through LibVLC inside a native window handle and exposes play state, a 0–100
 * progress value and formatted times for binding. StartPlayback creates the LibVLC instance and
 * player once. It wires player events that post state changes to the WPF dispatcher and starts a
 * 500 ms timer that also refreshes progress. SeekBeginCommand pauses progress updates while the
 * bound Position is dragged, and SeekCommand resumes them and jumps to the dragged percentage.
 * StopPlaybackAsync detaches the window, clears the fields so StartPlayback can run again, and
 * disposes the native objects on a background task.
 */
using LibVLCSharp.Shared;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

internal class TheaterTrailerPlayerViewModel : BindableBase
{
    private LibVLC? _libVlc;
    private MediaPlayer? _mediaPlayer;
    /// <summary>
    /// While true, UpdateProgressFromPlayer returns early, so timer ticks and TimeChanged events
    /// don't overwrite Position mid-drag.
    /// </summary>
    private bool _isSeeking;
    /// <summary>
    /// Blocks a second StartPlayback until StopPlaybackAsync resets it.
    /// </summary>
    private bool _isStarted;
    private DispatcherTimer? _progressTimer;
    private string _title = "Trailer";
    private bool _isPlaying;
    /// <summary>
    /// Percentage of the media length, from 0 to 100, with a public setter so the view's slider can
    /// write it.
    /// </summary>
    private double _position;
    private string _currentTimeText = "0:00";
    private string _durationText = "0:00";

    public TheaterTrailerPlayerViewModel()
    {
        PlayPauseCommand = new DelegateCommand(TogglePlayPause);
        ToggleFullScreenCommand = new DelegateCommand(() => RequestToggleFullScreen?.Invoke());
        SeekBeginCommand = new DelegateCommand(() => _isSeeking = true);
        SeekCommand = new DelegateCommand(() =>
        {
            _isSeeking = false;
            SeekToProgress(Position);
        });
    }

    public Action? RequestToggleFullScreen { get; set; }

    public DelegateCommand PlayPauseCommand { get; }
    public DelegateCommand ToggleFullScreenCommand { get; }
    public DelegateCommand SeekBeginCommand { get; }
    public DelegateCommand SeekCommand { get; }

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        private set => SetProperty(ref _isPlaying, value);
    }

    public double Position
    {
        get => _position;
        set => SetProperty(ref _position, value);
    }

    public string CurrentTimeText
    {
        get => _currentTimeText;
        private set => SetProperty(ref _currentTimeText, value);
    }

    public string DurationText
    {
        get => _durationText;
        private set => SetProperty(ref _durationText, value);
    }

    public void StartPlayback(string title, string streamUrl, IntPtr windowHandle)
    {
        // A repeated start, a blank URL or a missing host window leaves all state unchanged.
        if (_isStarted || string.IsNullOrWhiteSpace(streamUrl) || windowHandle == IntPtr.Zero)
            return;

        _isStarted = true;
        Title = string.IsNullOrWhiteSpace(title) ? "Trailer" : title;

        _libVlc = new LibVLC("--network-caching=3000");
        _mediaPlayer = new MediaPlayer(_libVlc)
        {
            Mute = false,
            Hwnd = windowHandle
        };

        // LibVLC raises these events off the UI thread, so each handler posts its property change
        // to the dispatcher.
        _mediaPlayer.Playing += (_, _) => Application.Current.Dispatcher.BeginInvoke(() => IsPlaying = true);
        _mediaPlayer.Paused += (_, _) => Application.Current.Dispatcher.BeginInvoke(() => IsPlaying = false);
        _mediaPlayer.Stopped += (_, _) => Application.Current.Dispatcher.BeginInvoke(() => IsPlaying = false);
        _mediaPlayer.EndReached += (_, _) => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            IsPlaying = false;
            // StopPlaybackAsync may have cleared the player before this queued callback runs.
            if (_mediaPlayer != null && _mediaPlayer.Length > 0)
            {
                Position = 100;
                CurrentTimeText = FormatTime(_mediaPlayer.Length);
            }
        });
        _mediaPlayer.TimeChanged += (_, _) => Application.Current.Dispatcher.BeginInvoke(UpdateProgressFromPlayer);
        _mediaPlayer.EncounteredError += (_, _) => Application.Current.Dispatcher.BeginInvoke(() => IsPlaying = false);

        Media media = new Media(_libVlc, streamUrl, FromType.FromLocation);
        media.AddOption(":http-referrer=https://www.youtube.com/");
        _mediaPlayer.Media = media;
        _mediaPlayer.Play();

        // Set at once rather than waiting for the Playing event to confirm it.
        IsPlaying = true;

        _progressTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _progressTimer.Tick += (_, _) => UpdateProgressFromPlayer();
        _progressTimer.Start();
    }

    public void DetachFromHost()
    {
        if (_mediaPlayer != null)
            _mediaPlayer.Hwnd = IntPtr.Zero;
    }

    /// <summary>
    /// The window is detached and the fields are cleared synchronously, so a new StartPlayback can
    /// proceed. Stop and Dispose run on the thread pool, each in its own try so one failure doesn't
    /// skip the rest.
    /// </summary>
    public void StopPlaybackAsync()
    {
        _progressTimer?.Stop();
        _progressTimer = null;

        if (_mediaPlayer != null)
            _mediaPlayer.Hwnd = IntPtr.Zero;

        var player = _mediaPlayer;
        var libVlc = _libVlc;
        _mediaPlayer = null;
        _libVlc = null;
        _isStarted = false;

        if (player == null)
        {
            libVlc?.Dispose();
            return;
        }

        _ = Task.Run(() =>
        {
            try { player.Stop(); } catch { }

            try { player.Media?.Dispose(); } catch { }
            try { player.Dispose(); } catch { }
            try { libVlc?.Dispose(); } catch { }
        });
    }

    private void TogglePlayPause()
    {
        if (_mediaPlayer == null)
            return;

        // Decides from the player's own state, because the bound IsPlaying can lag behind queued
        // dispatcher updates.
        if (_mediaPlayer.IsPlaying)
        {
            _mediaPlayer.Pause();
            IsPlaying = false;
        }
        else
        {
            _mediaPlayer.Play();
            IsPlaying = true;
        }
    }

    private void SeekToProgress(double progress)
    {
        if (_mediaPlayer == null || _mediaPlayer.Length <= 0)
            return;

        double clamp = Math.Clamp(progress, 0, 100);
        // A 120000 ms trailer at progress 25 seeks to 30000 ms, and values outside 0–100 are
        // clamped first.
        long seekPosition = (long)(_mediaPlayer.Length * clamp / 100);
        _mediaPlayer.Time = seekPosition;
        // SeekCommand cleared _isSeeking before calling here, so this refresh is not skipped.
        UpdateProgressFromPlayer();
    }

    private void UpdateProgressFromPlayer()
    {
        if (_isSeeking || _mediaPlayer == null)
            return;

        long duration = _mediaPlayer.Length;
        // Time can be negative before playback starts, so it is floored at zero.
        long time = Math.Max(0, _mediaPlayer.Time);

        CurrentTimeText = FormatTime(time);
        DurationText = FormatTime(duration);

        // Until the length is known, Position keeps its last value instead of dividing by zero.
        if (duration > 0)
            Position = time * 100d / duration;
    }

    private static string FormatTime(long milliseconds)
    {
        TimeSpan ts = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        // Hours show only when present: 75000 ms gives "1:15", and 3725000 ms gives "1:02:05".
        return ts.Hours > 0 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss");
    }
}
