/*
 * Hosts an mpv-based player view in a WPF window that is driven by messages sent to its own key on
 * a Prism event aggregator. The constructor subscribes to those messages and hooks the window's
 * lifetime events. Those hooks hand native handles to the view model, start a background watchdog,
 * and tear down playback on close. OnMessageReceived reads each message dictionary and acts on
 * close, focus, drag, sizing, render-mode, cursor and tip requests. The close paths stop playback
 * and clear the topmost flag before the window goes away, and a repeated forced close falls back
 * to posting a native close.
 */
using System;
using System.Windows;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using ObroLio.ViewModels;
using Prism.Regions;
using Prism.Ioc;
using Prism.Services.Dialogs;
using Prism.Events;
using System.Collections.Generic;
using System.Windows.Media;
using ObroLio.Resources.UserControls.VlcPlayer.Views;
using ObroLio.Resources.UserControls.VlcPlayer.ViewModels;
using System.Windows.Input;
using System.Windows.Interop;

namespace ObroLio.Views
{
    public partial class PlayerMpvWindow : Window
    {
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Null whenever no watchdog is running; each start replaces it with a fresh source.
        /// </summary>
        private System.Threading.CancellationTokenSource? _topmostWatchdogCts;
        /// <summary>
        /// Set by the first ForceClosePlayer call, so a repeat call skips the shutdown work and
        /// only posts a native close.
        /// </summary>
        private bool _forceClose;
        /// <summary>
        /// Stays zero until SourceInitialized; ReleaseTopmost asks WindowInteropHelper for the
        /// handle while it is still zero.
        /// </summary>
        private IntPtr _hwnd = IntPtr.Zero;

        public PlayerMpvWindow(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
        {
            InitializeComponent();
            AllowsTransparency = false;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // The filter lets only messages keyed to this window reach OnMessageReceived.
            // PublisherThread runs the handler on whatever thread published, which is why several
            // branches marshal onto the dispatcher. The false argument keeps only a weak reference
            // to the handler.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.PlayerMpvWindow));

            SourceInitialized += (_, __) =>
            {
                // The native handle exists only from here on, and the watchdog captures it when it
                // starts, so the watchdog must start after this assignment.
                _hwnd = new WindowInteropHelper(this).Handle;
                if (DataContext is PlayerMpvWindowViewModel vm)
                    vm.PlayerWindowHandle = _hwnd;
                StartTopmostHangWatchdog();
            };

            Loaded += (_, __) =>
            {
                if (DataContext is PlayerMpvWindowViewModel vm)
                {
                    vm.VideoHwnd = mpvView.Hwnd;
                    vm.EnsureClientFromView();
                }
                // Queued at Loaded priority instead of being called directly, so it runs after
                // higher-priority dispatcher work already pending, such as rendering.
                Dispatcher.BeginInvoke(new Action(BringToForeground), System.Windows.Threading.DispatcherPriority.Loaded);
            };

            Closing += (_, __) =>
            {
                // Shutdown errors are swallowed so that the view model shutdown and the topmost
                // release below still run.
                try { mpvView.Shutdown(); } catch { }
                if (DataContext is PlayerMpvWindowViewModel vm)
                    vm.ShutdownClient();
                ReleaseTopmost();
                // Calling this again in Closed is harmless, because StopTopmostHangWatchdog
                // tolerates a null source and nulls the field.
                StopTopmostHangWatchdog();
            };

            Closed += (_, __) =>
            {
                StopTopmostHangWatchdog();
                // If this window is still subscribed, OnMessageReceived also receives this
                // message, but no branch there matches the "Closed" key.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.PlayerMpvWindow,
                    new Dictionary<string, object> { { "Closed", null! } }));
            };

            PreviewKeyDown += PlayerMpvWindow_PreviewKeyDown;
            EnsurePlayerView();
        }

        private void EnsurePlayerView()
        {
            // The rules are given only whether content already exists; when they decline, an
            // existing view is kept as is.
            if (!PlayerWindowOpenRules.ShouldCreatePlayerView(CtrPlayerView.Content != null))
                return;

            CtrPlayerView.Content = new PlayerView(_eventAggregator, _dialog)
            {
                DataContext = new PlayerViewModel(_container, _regionManager, _eventAggregator, _dialog, PlayerEngine.Mpv)
            };
        }

        private void PlayerMpvWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Checked before the Escape handling, so the chord works even when IsEnableKeys is
            // off.
            if (IsEmergencyCloseChord(e))
            {
                ForceClosePlayer();
                e.Handled = true;
                return;
            }
            // Escape does something only while maximized and with keys enabled. It resets the
            // window, its view model and the PlayerViewModel (focus mode off) to Normal together,
            // so all three stay in step; other keys pass through unhandled.
            if (e.Key == Key.Escape && App.GlobalVariable.SettingConstant.IsEnableKeys && WindowState == System.Windows.WindowState.Maximized)
            {
                WindowState = System.Windows.WindowState.Normal;
                if (DataContext is PlayerMpvWindowViewModel vm) vm.WindowState = System.Windows.WindowState.Normal;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                {
                    { "IsFocusMode", false },
                    { "WindowState", System.Windows.WindowState.Normal }
                }));
                e.Handled = true;
                return;
            }
        }

        private static bool IsEmergencyCloseChord(KeyEventArgs e)
        {
            // Keys pressed with Alt or F10 arrive as Key.System with the real key in SystemKey.
            // Mapping them back makes the check look at the actual key.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Matches only Ctrl+Shift+W with Alt up; other modifiers, such as the Windows key, are
            // not checked.
            return key == Key.W
                && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
                && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
                && (Keyboard.Modifiers & ModifierKeys.Alt) == 0;
        }

        private void ForceClosePlayer()
        {
            // A repeat call means the first close has not finished, so this path only clears
            // topmost and posts a close to the native window.
            if (_forceClose)
            {
                User32Class.ClearWindowTopMost(_hwnd);
                User32Class.PostClose(_hwnd);
                return;
            }

            // The flag is set before the shutdown work, so a re-entrant call made during that work
            // takes the short path above.
            _forceClose = true;
            PrepareForReplaceClose();
            try
            {
                if (DataContext is PlayerMpvWindowViewModel vm)
                    vm.ShutdownClient();
            }
            catch { }

            try
            {
                // Close raises Closing, which runs the view and client shutdown again. If Close
                // throws, a native close message is posted instead.
                Close();
            }
            catch
            {
                User32Class.PostClose(_hwnd);
            }
        }

        /// <summary>
        /// Each step is guarded on its own, so one failure does not skip the rest. Unsubscribing
        /// stops further messages from reaching this window.
        /// </summary>
        public void PrepareForReplaceClose()
        {
            try
            {
                if (DataContext is PlayerMpvWindowViewModel vm)
                    vm.AbortPlayback();
            }
            catch (Exception) { }
            try { mpvView.Shutdown(); } catch (Exception) { }
            try { _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived); } catch { }
            ReleaseTopmost();
        }

        private void ReleaseTopmost()
        {
            try { Topmost = false; } catch { }
            // Before SourceInitialized this asks the helper for the handle, which is still zero if
            // no native window has been created.
            User32Class.ClearWindowTopMost(_hwnd != IntPtr.Zero ? _hwnd : new WindowInteropHelper(this).Handle);
        }

        /// <summary>
        /// Every 2 s, if the native window is topmost, the loop posts a no-op to the UI dispatcher
        /// and waits up to 1.5 s for it. If the no-op has not run by then, topmost is cleared from
        /// this background thread with a native call, so the flag drops while the UI thread is
        /// unresponsive.
        /// </summary>
        private void StartTopmostHangWatchdog()
        {
            // Stopping first keeps a repeated start from leaving an older loop running.
            StopTopmostHangWatchdog();
            _topmostWatchdogCts = new System.Threading.CancellationTokenSource();
            var token = _topmostWatchdogCts.Token;
            var hwnd = _hwnd;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await System.Threading.Tasks.Task.Delay(2000, token).ConfigureAwait(false);
                        if (!User32Class.IsWindowTopMost(hwnd))
                            continue;
                        // RunContinuationsAsynchronously stops the watchdog's continuation from
                        // running inline on the UI thread when the result is set there.
                        var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                        try
                        {
                            // If there is no Application or Dispatcher, nothing is posted and the
                            // task never completes, so the wait times out and the window counts as
                            // unresponsive.
                            Application.Current?.Dispatcher?.BeginInvoke(new Action(() => tcs.TrySetResult(true)));
                        }
                        catch
                        {
                            tcs.TrySetResult(false);
                        }
                        // Responsive only when the UI callback completes with true before the 1.5
                        // s delay. A cancelled delay also wins WhenAny without throwing, which
                        // gives false.
                        var responsive = (await System.Threading.Tasks.Task.WhenAny(
                            tcs.Task,
                            System.Threading.Tasks.Task.Delay(1500, token)).ConfigureAwait(false)) == tcs.Task
                            && tcs.Task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                            && tcs.Task.Result;
                        // Topmost is checked again because it may have changed during the wait.
                        if (!responsive && User32Class.IsWindowTopMost(hwnd))
                            User32Class.ClearWindowTopMost(hwnd);
                    }
                    catch (OperationCanceledException) { break; }
                    catch { }
                }
            }, token);
        }

        private void StopTopmostHangWatchdog()
        {
            try
            {
                // Cancelling makes the pending Delay throw OperationCanceledException, which ends
                // the loop.
                _topmostWatchdogCts?.Cancel();
                _topmostWatchdogCts?.Dispose();
            }
            catch { }
            _topmostWatchdogCts = null;
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            var dic = message.Value;
            if (dic == null) return;

            // The checks run in order and the first match wins, so a dictionary holding several
            // keys acts only on the earliest one.
            if (dic.ContainsKey("ForceClose"))
            {
                PrepareForReplaceClose();
                Application.Current.Dispatcher.BeginInvoke(new Action(ForceClosePlayer));
                // Also posts a native close right away instead of waiting for the queued
                // ForceClosePlayer.
                User32Class.PostClose(_hwnd);
                return;
            }

            if (dic.ContainsKey("Close"))
            {
                PrepareForReplaceClose();
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Close();
                    }
                    catch
                    {
                        User32Class.PostClose(_hwnd);
                    }
                }));
                return;
            }

            // Detaches this window from messages and the watchdog without closing it.
            if (dic.ContainsKey("Closing"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                ReleaseTopmost();
                StopTopmostHangWatchdog();
                return;
            }

            if (dic.ContainsKey("Focus"))
            {
                BringToForeground();
                return;
            }

            if (dic.ContainsKey("DragMove"))
            {
                // DragMove needs the left button held down, so without it the request is ignored.
                if (Mouse.LeftButton != MouseButtonState.Pressed) return;
                if (!IsActive) BringToForeground();
                try { DragMove(); }
                catch (System.InvalidOperationException) { /* Mouse button released mid-start */ }
            }
            else if (dic.GetValueOrDefault("WindowState") is WindowState state)
            {
                WindowState = state;
                if (WindowState == WindowState.Maximized)
                {
                    Activate();
                    Focus();
                }

            }
            else if (dic.GetValueOrDefault("Title") is string title)
            {
                Title = title;
            }
            else if (dic.GetValueOrDefault("Topmost") is bool topmost)
            {
                // Invoke runs the assignment on the UI thread, because this handler may run on the
                // publisher's thread.
                Application.Current.Dispatcher.Invoke(new Action(() => Topmost = topmost));
            }
            else if (dic.GetValueOrDefault("TrackWidth") is WindowState ws)
            {
                // The value is a WindowState. Raising the size limits to the maximum track size
                // before applying it lets a maximized window grow past the primary screen; the
                // PrimaryScreenWidth branch below limits it to the primary screen instead.
                MaxWidth = SystemParameters.MaximumWindowTrackWidth;
                MaxHeight = SystemParameters.MaximumWindowTrackHeight;
                WindowState = ws;
                if (WindowState == WindowState.Maximized)
                {
                    Activate();
                    Focus();
                }
            }
            else if (dic.GetValueOrDefault("PrimaryScreenWidth") is WindowState sw)
            {
                MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                WindowState = sw;
            }
            else if (dic.ContainsKey("Hardware"))
            {
                // Changes the render mode only for this window's composition target, and is
                // skipped if no HwndSource exists yet.
                var hwndSource = PresentationSource.FromVisual(this) as HwndSource;
                if (hwndSource?.CompositionTarget != null)
                    hwndSource.CompositionTarget.RenderMode = RenderMode.Default;
            }

            else if (dic.ContainsKey("Software"))
            {
                var hwndSource = PresentationSource.FromVisual(this) as HwndSource;
                if (hwndSource?.CompositionTarget != null)
                    hwndSource.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            }
            else if (dic.GetValueOrDefault("WidthHeightRatio") is double ratio)
            {
                Application.Current.Dispatcher.InvokeAsync(new Action(() =>
                {
                    // Only one side changes. With ratio 1.78 and an 800x600 window (1.33), Height
                    // becomes 800/1.78 ≈ 450. At 1200x500 (2.4), Width becomes 500*1.78 ≈ 889.
                    if (ratio > ActualWidth / ActualHeight) Height = ActualWidth / ratio;
                    else Width = ActualHeight * ratio;
                }));
            }
            else if (dic.ContainsKey("CtrPlayerView"))
            {
                EnsurePlayerView();
                Dispatcher.BeginInvoke(new Action(BringToForeground), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else if (dic.ContainsKey("TimeSpan"))
            {
                Application.Current.Dispatcher.InvokeAsync(new Action(() =>
                {
                    // The pattern is true for true, null, a missing key or any non-bool value.
                    // Only an explicit false leaves the cursor shown.
                    bool hideCursor = dic.GetValueOrDefault("HideCursor") is true or not false;
                    // Clears the override only when it is the hidden cursor, so any other override
                    // cursor is left alone.
                    if (hideCursor && WindowState == WindowState.Maximized && IsActive)
                        Mouse.OverrideCursor = Cursors.None;
                    else if (Mouse.OverrideCursor == Cursors.None)
                        Mouse.OverrideCursor = null;
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else if (dic.GetValueOrDefault("HasTip") is TipType hasTip)
            {
                Application.Current.Dispatcher.InvokeAsync(new Action(() =>
                {
                    // Whether the window is active is checked when the callback runs, not when the
                    // message arrives.
                    if (IsActive)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                            PrismManager.PlayerViewModel,
                            new Dictionary<string, object> { { "HasTip", hasTip } }));
                    }
                }));
            }
        }

        private void BringToForeground()
        {
            try
            {
                if (!IsVisible)
                    Show();
                Activate();
                // EnsureHandle creates the native window if it does not exist yet.
                var h = new WindowInteropHelper(this).EnsureHandle();
                if (h != IntPtr.Zero)
                    User32Class.SetForegroundWindow(h);
                // Setting Topmost on and then off lifts the window above others without leaving it
                // topmost. This is skipped when it is already topmost.
                if (!Topmost)
                {
                    Topmost = true;
                    Topmost = false;
                }
                Focus();
            }
            catch { }
        }
    }
}
