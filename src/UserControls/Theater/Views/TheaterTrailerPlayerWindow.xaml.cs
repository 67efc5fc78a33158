/*
 * Hosts a WinForms panel inside a WPF window and passes the panel's native handle to a view model
 * that plays a stream into it. Open only creates the view model and stores the title and URL;
 * playback starts after the window first renders, and waits longer if the panel's handle does not
 * exist yet. Full screen saves the window's style, resize mode, bounds and state, then maximizes
 * it without a border, and leaving full screen puts those values back. The _isRestoringLayout flag
 * keeps OnStateChanged from reacting to the state changes these methods make themselves.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views;

/// <summary>
/// Interaction logic for TheaterTrailerPlayerWindow.xaml
/// </summary>
public partial class TheaterTrailerPlayerWindow : System.Windows.Window
{
    private TheaterTrailerPlayerViewModel? _viewModel;
    private System.Windows.Forms.Panel? _videoPanel;
    private bool _isFullScreen;
    /// <summary>
    /// True only while EnterFullScreen or ExitFullScreen are changing window properties, so
    /// OnStateChanged ignores the StateChanged events those changes raise.
    /// </summary>
    private bool _isRestoringLayout;
    /// <summary>
    /// Saved on entering full screen; a maximized window is stored as Normal, so leaving full
    /// screen never returns to a maximized window.
    /// </summary>
    private WindowState _restoredWindowState;
    private ResizeMode _restoredResizeMode = ResizeMode.CanResize;
    private WindowStyle _restoredWindowStyle = WindowStyle.SingleBorderWindow;
    private double _restoredWidth;
    private double _restoredHeight;
    private double _restoredTop;
    private double _restoredLeft;
    private string _pendingTitle = string.Empty;
    private string _pendingStreamUrl = string.Empty;

    public TheaterTrailerPlayerWindow()
    {
        InitializeComponent();
        PreviewKeyDown += OnPreviewKeyDown;
        StateChanged += OnStateChanged;
        ContentRendered += OnContentRenderedForPlayback;
        Closing += OnWindowClosing;
        Closed += OnWindowClosed;
    }

    /// <summary>
    /// Must run before the window renders, because the stored title and URL are read only by the
    /// ContentRendered handler, which unsubscribes after its first call. Dispatcher.Invoke runs
    /// toggle requests from the view model on the window's UI thread.
    /// </summary>
    public void Open(string title, string streamUrl)
    {
        _viewModel = new TheaterTrailerPlayerViewModel
        {
            RequestToggleFullScreen = () => Dispatcher.Invoke(ToggleFullScreen)
        };
        DataContext = _viewModel;
        _pendingTitle = title;
        _pendingStreamUrl = streamUrl;
    }

    private void OnContentRenderedForPlayback(object? sender, System.EventArgs e)
    {
        // Unsubscribes first so that playback is attempted at most once for this window.
        ContentRendered -= OnContentRenderedForPlayback;

        if (_viewModel == null || string.IsNullOrWhiteSpace(_pendingStreamUrl))
        {
            return;
        }

        // The panel is created only here, so a missing view model or an empty or whitespace URL
        // leaves the host with no panel.
        EnsureVideoPanel();
        StartPlaybackWhenHandleReady();
    }

    private void EnsureVideoPanel()
    {
        if (_videoPanel != null)
        {
            return;
        }

        _videoPanel = new System.Windows.Forms.Panel
        {
            BackColor = System.Drawing.Color.Black,
            Dock = DockStyle.Fill
        };

        // Double-clicks on the video surface arrive as the panel's own WinForms event, so the
        // panel toggles full screen itself.
        _videoPanel.DoubleClick += (_, _) => Dispatcher.Invoke(ToggleFullScreen);
        VideoHost.Child = _videoPanel;
    }

    private void StartPlaybackWhenHandleReady()
    {
        if (_viewModel == null || _videoPanel == null)
        {
            return;
        }

        // The native handle may not exist yet; the handler below retries once it is created and
        // then passes the handle to StartPlayback.
        if (!_videoPanel.IsHandleCreated)
        {
            _videoPanel.HandleCreated += OnVideoPanelHandleCreated;
            return;
        }

        _viewModel.StartPlayback(_pendingTitle, _pendingStreamUrl, _videoPanel.Handle);
    }

    private void OnVideoPanelHandleCreated(object? sender, System.EventArgs e)
    {
        if (_videoPanel != null)
        {
            // Detaching before the retry means a later re-creation of the handle does not start
            // playback again.
            _videoPanel.HandleCreated -= OnVideoPanelHandleCreated;
        }

        StartPlaybackWhenHandleReady();
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // Runs while the window still exists, so the view model detaches from the panel's handle
        // before the panel is removed from the host and dropped.
        _viewModel?.DetachFromHost();
        VideoHost.Child = null;
        _videoPanel = null;
    }

    private void OnWindowClosed(object? sender, System.EventArgs e)
    {
        // Not awaited: the returned task is discarded and the reference cleared at once.
        _viewModel?.StopPlaybackAsync();
        _viewModel = null;
    }

    private void OnControlBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && e.ChangedButton == MouseButton.Left)
        {
            ToggleFullScreen();
            e.Handled = true;
        }
    }

    private void ToggleFullScreen()
    {
        if (_isFullScreen)
        {
            ExitFullScreen();
            return;
        }

        EnterFullScreen();
    }

    private void EnterFullScreen()
    {
        if (_isFullScreen)
        {
            return;
        }

        // Example: going to full screen from a maximized window saves Normal, so Escape later
        // brings back a Normal window with the saved size and position.
        _restoredWindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState;
        _restoredResizeMode = ResizeMode;
        _restoredWindowStyle = WindowStyle;
        _restoredWidth = Width;
        _restoredHeight = Height;
        _restoredTop = Top;
        _restoredLeft = Left;

        _isRestoringLayout = true;
        try
        {
            // Dropping to Normal first makes the final switch to Maximized a fresh state change
            // applied after the border is removed.
            if (WindowState != WindowState.Normal)
            {
                WindowState = WindowState.Normal;
            }

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            _isFullScreen = true;
        }
        finally
        {
            _isRestoringLayout = false;
        }
    }

    private void ExitFullScreen()
    {
        if (_isFullScreen)
        {
            _isRestoringLayout = true;
            try
            {
                // Normal comes first so the saved Width, Height, Top and Left apply to the
                // restored bounds; the saved state is applied last.
                WindowState = WindowState.Normal;
                WindowStyle = _restoredWindowStyle;
                ResizeMode = _restoredResizeMode;
                Width = _restoredWidth;
                Height = _restoredHeight;
                Top = _restoredTop;
                Left = _restoredLeft;
                WindowState = _restoredWindowState;
                _isFullScreen = false;
            }
            finally
            {
                _isRestoringLayout = false;
            }

            return;
        }

        // Outside full screen only a plainly maximized window is restored to Normal; no saved
        // values are used.
        if (WindowState == WindowState.Maximized)
        {
            WindowState = WindowState.Normal;
        }
    }

    private void OnStateChanged(object? sender, System.EventArgs e)
    {
        if (_isRestoringLayout || _isFullScreen)
        {
            return;
        }

        // When the user returns the window to Normal, resizing is always re-enabled, whatever
        // ResizeMode was before.
        if (WindowState == WindowState.Normal)
        {
            ResizeMode = ResizeMode.CanResize;
        }
    }

    private void OnPreviewKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        if (_viewModel == null)
        {
            return;
        }

        // Space plays or pauses, F toggles full screen, and Escape leaves full screen or a
        // maximized window or else closes; each key is marked handled. All keys are ignored before
        // Open and after Closed, while the view model is null.
        if (e.Key == Key.Space)
        {
            _viewModel.PlayPauseCommand.Execute();
            e.Handled = true;
        }
        else if (e.Key == Key.F)
        {
            ToggleFullScreen();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            if (_isFullScreen || WindowState == WindowState.Maximized)
            {
                ExitFullScreen();
            }
            else
            {
                Close();
            }
            e.Handled = true;
        }
    }
}
