/*
 * Hosts the audio player dialog and talks to its view only through MessageSentEvent messages keyed
 * by destination. When the dialog opens, it takes a new region name, sends it to the view and
 * navigates the mini player view into that region. Half a second later it sends the requested Top
 * and Left position. It closes when a message addressed to it holds a "RequestClose" key. On close
 * it tells the view to unsubscribe.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels;

internal class AudioPlayerViewModel : BindableBase, IDialogAware
{
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;

    public string Title { get; set; } = string.Empty;

    public AudioPlayerViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, IDialogService dialog)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        // The filter passes only messages keyed to this view model, and the handler runs on the
        // publisher's thread.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.AudioPlayerViewModel));
    }

    public event Action<IDialogResult> RequestClose;

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerView, new Dictionary<string, object>() { { "Unsubscribe", null } }));
    }

    private string RegionName { get; set; }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Pre-increment gives each opened dialog a distinct name: a count of 3 becomes 4 and
        // yields "Region4".
        RegionName = $"Region{++App.GlobalVariable.RegionCount}";

        // The view receives the region name before RequestNavigate targets it.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerView, new Dictionary<string, object>() { { "RegionName", RegionName } }));
        _regionManager.RequestNavigate(RegionName, PrismManager.AudioPlayerMiniView);

        double top = parameters.GetValue<double>("Top");
        double left = parameters.GetValue<double>("Left");

        // Top and Left are read into locals first, and the delayed publish runs on a continuation
        // thread rather than the dialog's caller.
        Task.Delay(500).ContinueWith(t => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerView, new Dictionary<string, object>() { { "Top", top }, { "Left", left } })));
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        Dictionary<string, object> value = message.Value;

        if (value is not null)
        {
            // Only the key's presence counts; its value is ignored and the result is always No.
            if (value.ContainsKey("RequestClose"))
            {
                RequestClose?.Invoke(new DialogResult(Prism.Services.Dialogs.ButtonResult.No));
            }
        }
    }
}
