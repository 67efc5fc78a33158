/*
 * Hosts a navigable cloud download dialog in a region whose name is unique per opening. On open,
 * it sends that name to the view, copies every dialog parameter into navigation parameters and
 * navigates to the home view, then keeps the region's journal. Messages addressed to it can set
 * the title, close the dialog or navigate the region. StateSwitchCommand handles "Close", which
 * clears the view's URL, and "Return", which goes back in the journal. On close it drops its own
 * subscription and tells the view to unsubscribe.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels;

internal class CloudDownloadViewModel : BindableBase, IDialogAware
{
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;

    private IRegionNavigationJournal _journal;
    private string _title = string.Empty;

    public DelegateCommand<object> StateSwitchCommand { get; set; }

    public CloudDownloadViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, IDialogService dialog)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        // The filter delivers only messages keyed to this view model, on the publisher's thread.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.CloudDownloadViewModel));

        StateSwitchCommand = new DelegateCommand<object>((p) =>
        {
            if (p.Equals("Close"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CloudDownloadView, new Dictionary<string, object>() { { "TxtUrl", null } }));
                return;
            }

            if (p.Equals("Return"))
            {
                Journal?.GoBack();
                // Assigning the same journal hits the setter's equal-value branch, which raises
                // PropertyChanged so bindings re-read the journal after GoBack.
                Journal = Journal;
                return;
            }
        });
    }

    public IRegionNavigationJournal Journal
    {
        get => _journal;
        set
        {
            // SetProperty raises nothing for an equal value, so this branch forces a notification.
            if (_journal == value)
            {
                RaisePropertyChanged(nameof(Journal));
                return;
            }

            SetProperty(ref _journal, value);
        }
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public event Action<IDialogResult> RequestClose;

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
        _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CloudDownloadView, new Dictionary<string, object>() { { "Unsubscribe", null } }));
    }

    private string RegionName { get; set; }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Pre-increment: a count of 5 gives "Region6", so each opening gets a fresh region.
        RegionName = $"Region{++App.GlobalVariable.RegionCount}";

        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CloudDownloadView, new Dictionary<string, object>() { { "RegionName", RegionName } }));

        NavigationParameters navigationParameters = new();
        // Every dialog parameter is forwarded unchanged, so the home view receives whatever the
        // caller passed.
        foreach (var key in parameters.Keys)
        {
            navigationParameters.Add(key, parameters.GetValue<object>(key));
        }

        // The callback stores the region's journal, which is null if the navigation result has no
        // NavigationService.
        _regionManager.RequestNavigate(RegionName, PrismManager.CloudDownloadHomeView,
                                       (arg) => { Journal = arg.Context.NavigationService?.Journal; }, navigationParameters);
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        Dictionary<string, object> value = message.Value;

        if (value is not null)
        {
            // Checks run in order Title, RequestClose, CloudDownloadNavigation, and the first
            // match returns, so a message with both Title and RequestClose only sets the title.
            if (value.GetValueOrDefault("Title") is string title)
            {
                Title = title;
                return;
            }

            // RequestClose must hold a ButtonResult to match. The entire message, including the
            // RequestClose entry, becomes the dialog result parameters.
            if (value.GetValueOrDefault("RequestClose") is Prism.Services.Dialogs.ButtonResult buttonResult)
            {
                DialogParameters parameters = new();
                foreach (var keyValuePair in value)
                {
                    parameters.Add(keyValuePair.Key, keyValuePair.Value);
                }

                RequestClose?.Invoke(new DialogResult(buttonResult, parameters));
                return;
            }

            // The value names the target view. Every entry, including this key, is passed as
            // navigation parameters, and the journal is refreshed from the result.
            if (value.GetValueOrDefault("CloudDownloadNavigation") is string navigation)
            {
                NavigationParameters navigationParameters = new();
                foreach (var keyValuePair in value)
                {
                    navigationParameters.Add(keyValuePair.Key, keyValuePair.Value);
                }

                _regionManager.RequestNavigate(RegionName, navigation,
                                               (arg) => { Journal = arg.Context.NavigationService?.Journal; }, navigationParameters);
                return;
            }
        }
    }
}
