/*
 * Sends slider brightness changes to the player view model while throttling them. Each
 * ValueChanged stores the newest value and starts a 50 ms timer if it is not already running. The
 * tick publishes that latest value under "Brightness" unless it is within 0.01 of the last value
 * sent. Closing through CloseCommand flushes a pending value first, while opening or
 * OnDialogClosed drops it.
 */
using System.Windows;
using System.Windows.Threading;

using ObroLio.Resources.Helper;
using ObroLio.Resources.Extensions;

using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.VlcPlayer.Dialog.ViewModels;

internal class PlayerBrightnessViewModel : BindableBase, IDialogAware
{
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Holds the last value sent, or the opening value, and is used to skip near-duplicates.
    /// </summary>
    private double? _lastPublished;
    /// <summary>
    /// True only while OnDialogOpened assigns the opening value, so a change raised by that
    /// assignment is not published.
    /// </summary>
    private bool _suppressValueChanged;
    private double? _pendingPublish;
    private DispatcherTimer? _publishTimer;
    private double _brightness;

    public PlayerBrightnessViewModel(IEventAggregator eventAggregator)
    {
        _eventAggregator = eventAggregator;

        CloseCommand = new DelegateCommand<object?>(p =>
        {
            FlushPendingPublish();
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        });

        ValueChangedCommand = new DelegateCommand<object?>(p =>
        {
            if (_suppressValueChanged) return;
            if (p is RoutedPropertyChangedEventArgs<double> args)
            {
                SchedulePublish(args.NewValue);
            }
        });
    }

    public double Brightness
    {
        get => _brightness;
        set => SetProperty(ref _brightness, value);
    }

    public string Title { get; set; } = string.Empty;

    public DelegateCommand<object?> CloseCommand { get; set; }
    public DelegateCommand<object?> ValueChangedCommand { get; set; }

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
        StopPublishTimer();
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        StopPublishTimer();
        _suppressValueChanged = true;
        try
        {
            // The parameter is read as float and widened to double.
            Brightness = parameters.GetValue<float>("value");
            _lastPublished = Brightness;
            _pendingPublish = null;
        }
        finally
        {
            _suppressValueChanged = false;
        }
    }

    private void SchedulePublish(double value)
    {
        _pendingPublish = value;
        if (_publishTimer == null)
        {
            _publishTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _publishTimer.Tick += (_, _) =>
            {
                _publishTimer?.Stop();
                FlushPendingPublish();
            };
        }
        // A running timer is not restarted, so during a drag the value goes out about every 50 ms
        // instead of waiting for the drag to stop.
        if (!_publishTimer.IsEnabled)
            _publishTimer.Start();
    }

    private void FlushPendingPublish()
    {
        if (_pendingPublish == null) return;
        var value = _pendingPublish.Value;
        _pendingPublish = null;
        // For example, a last sent value of 0.50 and a pending 0.505 differ by 0.005, so the
        // pending value is dropped; 0.52 would be published and become the new last value.
        if (_lastPublished != null && Math.Abs(_lastPublished.Value - value) < 0.01) return;
        _lastPublished = value;
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
            new KeyDictionary(PrismManager.PlayerViewModel, new(1)
            {
                { "Brightness", value }
            }));
    }

    private void StopPublishTimer()
    {
        try
        {
            _publishTimer?.Stop();
            // Clearing the field makes the next SchedulePublish build a fresh timer.
            _publishTimer = null;
        }
        catch
        {
            // ignored
        }

        _pendingPublish = null;
    }
}
