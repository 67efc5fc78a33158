/*
 * Code-behind for a WPF window that hosts a VLC-backed player view and is driven mostly by Prism
 * MessageSentEvent messages keyed to PrismManager.PlayerVlcWindow, each carrying a dictionary
 * whose first recognised key picks one action. When SourceInitialized fires, it captures the
 * native handle, passes it to the view model and starts a background watchdog. While the window is
 * topmost, the watchdog checks every two seconds that the UI dispatcher still answers, and clears
 * topmost through User32Class if it does not. Closing and a Ctrl+Alt+B chord release topmost.
 * Repeated force-close requests fall back to native close calls that bypass WPF.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.UserControls.VlcPlayer.ViewModels;
using ObroLio.Resources.UserControls.VlcPlayer.Views;
using ObroLio.ViewModels;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace ObroLio.Views;

public partial class PlayerVlcWindow : Window
{
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IContainerExtension _container;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Cancels the running watchdog loop; it is null when no loop runs and is replaced on each
    /// start.
    /// </summary>
    private CancellationTokenSource? _topmostWatchdogCts;
    /// <summary>
    /// Set by the first ForceClosePlayer call so that a second request skips WPF Close and goes
    /// straight to native calls.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Stays zero until SourceInitialized, so native calls made earlier receive a zero handle.
    /// </summary>
    private IntPtr _hwnd = IntPtr.Zero;
    public PlayerVlcWindow(IContainerExtension container,IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
    {
        InitializeComponent();

        // AllowsTransparency can only be changed before the window is shown, so it is switched off
        // here in the constructor.
        if (App.GlobalVariable.SettingConstant.IsSolveBlackScreen)
        {
            AllowsTransparency = false;
        }

        _container = container;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        _dialog = dialog;
        // The filter passes only messages addressed to this window, and the handler runs on
        // whatever thread published, which is why some branches marshal through the Dispatcher.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.PlayerVlcWindow));

        SourceInitialized += (_, _) =>
        {
            // The native handle exists only from SourceInitialized onward, so the watchdog starts
            // here rather than in the constructor.
            _hwnd = new WindowInteropHelper(this).Handle;
            if (DataContext is PlayerVlcWindowViewModel vm)
            {
                vm.PlayerWindowHandle = _hwnd;
            }

            StartTopmostHangWatchdog();
        };
        Closing += PlayerVlcWindow_Closing;

        Closed += (_, _) =>
        {
            StopTopmostHangWatchdog();
            // The handler below has no branch for "Closed", so this window ignores its own notice
            // even if it is still subscribed.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerVlcWindow, new Dictionary<string, object>() { { "Closed", null } }));
        };

        PreviewKeyDown += PlayerVlcWindow_PreviewKeyDown;

        videoView.Background = Brushes.Black;
        // If the view has already loaded, waiting for Loaded would never publish the ready notice,
        // so it is sent at once.
        if (videoView.IsLoaded)
        {
            NotifyVideoViewReady();
        }
        else
        {
            videoView.Loaded += (_, _) => NotifyVideoViewReady();
        }

        EnsurePlayerView();
    }

    private void EnsurePlayerView()
    {
        if (!PlayerWindowOpenRules.ShouldCreatePlayerView(CtrPlayerView.Content != null))
            return;

        // Also reached through the "CtrPlayerView" message; the rules call is given whether
        // content already exists.
        CtrPlayerView.Content = new PlayerView(_eventAggregator, _dialog)
        {
            DataContext = new PlayerViewModel(
                _container, _regionManager, _eventAggregator, _dialog,
                ObroLio.Resources.Models.PlayerEngine.Vlc)
        };
    }

    private void PlayerVlcWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Topmost is released before closing so the closing window no longer sits above others,
        // then the watchdog is cancelled.
        ReleaseTopmost();
        StopTopmostHangWatchdog();
    }

    private void PlayerVlcWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The emergency chord is checked before anything else and is consumed so no other handler
        // sees it.
        if (IsEmergencyCloseChord(e))
        {
            ForceClosePlayer();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            if (App.GlobalVariable.SettingConstant.IsEnableKeys)
            {
                // Enter only restores a maximized window; in any other state the key passes
                // through unhandled.
                if (WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                    if (DataContext is PlayerVlcWindowViewModel vm)
                    {
                        vm.WindowState = WindowState.Normal;
                    }

                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "IsFocusMode", false }, { "WindowState", WindowState.Normal } }));

                    e.Handled = true;
                }
            }
        }
    }

    private static bool IsEmergencyCloseChord(System.Windows.Input.KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System with the real key in SystemKey. For example,
        // Ctrl+Alt+B arrives as System/B with modifiers Control|Alt, which returns true, while
        // Ctrl+Alt+Win+B returns false.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        return key == Key.B
            && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
            && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt
            && (Keyboard.Modifiers & ModifierKeys.Windows) == 0;
    }

    private void ForceClosePlayer()
    {
        // A second request means Close did not finish, so topmost is cleared and WM-level close is
        // posted directly.
        if (_forceClose)
        {
            User32Class.ClearWindowTopMost(_hwnd);
            User32Class.PostClose(_hwnd);
            return;
        }

        // The flag is set before Close so that a re-entrant call during closing takes the native
        // path.
        _forceClose = true;
        ReleaseTopmost();

        try
        {
            Close();
        }
        catch
        {
            // If Close throws, for example when it is called while already closing, a native close
            // is posted instead.
            User32Class.PostClose(_hwnd);
        }
    }

    private void ReleaseTopmost()
    {
        try
        {
            // Any exception from setting Topmost is swallowed so the native clear below still
            // runs.
            Topmost = false;
        }
        catch
        {
        }

        // Falls back to a freshly read handle when SourceInitialized has not stored one.
        User32Class.ClearWindowTopMost(_hwnd != IntPtr.Zero ? _hwnd : new WindowInteropHelper(this).Handle);
    }

    private void StartTopmostHangWatchdog()
    {
        // Cancels any earlier loop so only one watchdog runs per window.
        StopTopmostHangWatchdog();
        _topmostWatchdogCts = new CancellationTokenSource();
        var token = _topmostWatchdogCts.Token;
        // The handle is copied so the loop never reads the field from another thread.
        var hwnd = _hwnd;

        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token makes this delay throw OperationCanceledException,
                    // which ends the loop.
                    await Task.Delay(2000, token).ConfigureAwait(false);

                    if (!User32Class.IsWindowTopMost(hwnd))
                        continue;

                    // RunContinuationsAsynchronously keeps the UI thread from running this loop's
                    // continuation inline when it completes the task.
                    var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    try
                    {
                        // Posts a no-op to the UI queue, which completes only if the dispatcher is
                        // processing messages. If Application.Current is null, nothing is posted
                        // and the check times out.
                        Application.Current?.Dispatcher?.BeginInvoke(new Action(() => tcs.TrySetResult(true)));
                    }
                    catch
                    {
                        // Failing to post counts the same as an unresponsive dispatcher.
                        tcs.TrySetResult(false);
                    }

                    // For example, if the UI thread is blocked for 3 s, the 1.5 s delay wins the
                    // race and topmost is cleared.
                    var completed = await Task.WhenAny(tcs.Task, Task.Delay(1500, token)).ConfigureAwait(false);
                    if (completed != tcs.Task || tcs.Task.Status != TaskStatus.RanToCompletion || !tcs.Task.Result)
                    {
                        // Topmost is re-checked because it may have been turned off during the
                        // wait.
                        if (User32Class.IsWindowTopMost(hwnd))
                            User32Class.ClearWindowTopMost(hwnd);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                }
            }
        }, token);
    }

    private void StopTopmostHangWatchdog()
    {
        try
        {
            // Exceptions such as an already disposed source are ignored, and the field is always
            // nulled afterwards.
            _topmostWatchdogCts?.Cancel();
            _topmostWatchdogCts?.Dispose();
        }
        catch
        {
        }

        _topmostWatchdogCts = null;
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        // Only the first matching key is acted on, in this order, so a dictionary carrying both
        // "ForceClose" and "Close" only force-closes.
        var dic = message.Value;
        if (dic != null)
        {
            if (dic.ContainsKey("ForceClose"))
            {
                // The WPF close is queued, then topmost is cleared and a native close is posted
                // from the current thread, so closing proceeds even when the dispatcher is stuck.
                Application.Current.Dispatcher.BeginInvoke(ForceClosePlayer);
                ReleaseTopmost();
                User32Class.PostClose(_hwnd);
                return;
            }

            if (dic.ContainsKey("Close"))
            {
                Close();
                return;
            }

            if (dic.ContainsKey("Closing"))
            {
                // Unsubscribes so that messages arriving while the window shuts down are no longer
                // handled.
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                ReleaseTopmost();
                StopTopmostHangWatchdog();
                return;
            }

            if (dic.ContainsKey("Focus"))
            {
                Activate();
                var hwnd =new WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    User32Class.SetForegroundWindow(hwnd);
                }
                Focus();
                return;
            }

            if (dic.ContainsKey("DragMove"))
            {
                TryDragMove();
                return;
            }

            if (dic.GetValueOrDefault("WindowState") is WindowState windowState)
            {
                WindowState = windowState;
                if (WindowState == WindowState.Maximized)
                {
                    Activate();
                    Focus();
                }

                return;
            }

            if (dic.GetValueOrDefault("Title") is String title)
            {
                Title = title;
                return;
            }

            if (dic.GetValueOrDefault("Topmost") is bool topmost)
            {
                // Invoke is used because this handler may run off the UI thread.
                Application.Current.Dispatcher.Invoke(() => Topmost= topmost);
                return;
            }

            if (dic.GetValueOrDefault("TrackWidth") is WindowState trackWidthWindowState)
            {
                // Limits a later maximize to the system's maximum tracking size before the state
                // is applied.
                MaxWidth = SystemParameters.MaximumWindowTrackWidth;
                MaxHeight = SystemParameters.MaximumWindowTrackHeight;

                WindowState = trackWidthWindowState;
                if (WindowState == WindowState.Maximized)
                {
                    Activate();
                    Focus();
                }
                return;
            }

            if (dic.GetValueOrDefault("PrimaryScreenWidth") is WindowState primaryScreenWidthWindowState)
            {
                // Caps the maximized size to the primary screen's maximized-window dimensions.
                MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;

                WindowState = primaryScreenWidthWindowState;
                return;
            }

            if (dic.ContainsKey("Hardware"))
            {
                // Switches this window's render mode between Default and SoftwareOnly; it does
                // nothing before the window has a presentation source.
                if (PresentationSource.FromVisual(this) is HwndSource source && source.CompositionTarget is { } target)
                {
                    target.RenderMode = System.Windows.Interop.RenderMode.Default;
                }
                return;
            }

            if (dic.ContainsKey("Software"))
            {
                if (PresentationSource.FromVisual(this) is HwndSource source && source.CompositionTarget is { } target)
                {
                    target.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                }
                return;
            }

            if (dic.GetValueOrDefault("WidthHeightRatio") is double ratio)
            {
                 Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Ratio is width over height. A 1600x900 window with ratio 2.0 gets height
                    // 800, while ratio 1.5 gets width 1350.
                    if (ratio > ActualWidth / ActualHeight)
                    {
                        Height = ActualWidth / ratio;
                    }
                    else
                    {
                        Width = ActualHeight * ratio;
                    }
                });
                return;
            }

            if (dic.ContainsKey("CtrPlayerView"))
            {
                EnsurePlayerView();
                return;
            }

            if (dic.ContainsKey("TimeSpan"))
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var value = dic.GetValueOrDefault("HideCursor");
                    // A missing or non-bool HideCursor counts as true.
                    var hideCursor = value is not bool bHideCursor ? true : bHideCursor;
                    if (hideCursor && WindowState.Equals(WindowState.Maximized) && IsActive)
                    {
                        Mouse.OverrideCursor = Cursors.None;
                    }
                    else
                    {
                        // The override is cleared only when it is the hidden cursor, so other
                        // override cursors are left alone.
                        if (Mouse.OverrideCursor == Cursors.None)
                        {
                            Mouse.OverrideCursor = null;
                        }
                    }
                },System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            if (dic.GetValueOrDefault("HasTip") is TipType tip)
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The tip is forwarded to the player view model only while this window is
                    // active.
                    if (IsActive)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "HasTip", tip } }));
                    }
                }, System.Windows.Threading.DispatcherPriority.Normal);
                return;
            }
        }
    }

    /// <summary>
    /// 仅在调用方正持有左键时调用，避免对已抬起的按钮繁忙等待。
    /// </summary>
    private void TryDragMove()
    {
        if (Mouse.LeftButton != MouseButtonState.Pressed)
            return;

        try
        {
            // DragMove throws InvalidOperationException if the button is released in the meantime,
            // and that exception is ignored.
            DragMove();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void NotifyVideoViewReady()
    {
        // The window view model waits for this notice before using the video surface.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerVlcWindowViewModel, new Dictionary<string, object>() { { "VideoViewReady", null } }));
    }
}
