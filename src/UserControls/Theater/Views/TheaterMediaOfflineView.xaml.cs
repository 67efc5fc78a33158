/*
 * Re-lays out the offline items list 200 ms after the view loads or its width changes. Each new
 * trigger stops the pending timer and starts a fresh one, so a burst of resizes produces a single
 * refresh.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterMediaOfflineView : UserControl
{
    private DispatcherTimer? _layoutRefreshTimer;

    public TheaterMediaOfflineView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        SizeChanged += OnSizeChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ScheduleLayoutRefresh();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Height-only changes are ignored, and so are width changes of half a pixel or less: a
        // change from 800 to 800.4 schedules nothing, while 800 to 801 does.
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5)
            ScheduleLayoutRefresh();
    }

    private void ScheduleLayoutRefresh()
    {
        _layoutRefreshTimer?.Stop();
        _layoutRefreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };

        _layoutRefreshTimer.Tick += (_, _) =>
        {
            _layoutRefreshTimer?.Stop();
            OfflineItemsControl.InvalidateMeasure();
            OfflineItemsControl.UpdateLayout();
        };

        _layoutRefreshTimer.Start();
    }
}
