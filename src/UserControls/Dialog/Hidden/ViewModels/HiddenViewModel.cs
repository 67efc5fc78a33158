/*
 * Hosts the hidden-area dialog. On opening it picks a new region name, passes it to HiddenView,
 * and navigates that region to the page named in the "value" parameter. Child pages then steer it
 * through MessageSentEvent messages keyed to this view model, which either set the header title or
 * name the next page. On close it drops its own subscription and tells HiddenView to drop its
 * subscription too.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using HandyControl.Data;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;

namespace ObroLio.Resources.UserControls.Dialog.Hidden.ViewModels;

class HiddenViewModel : BindableBase, IDialogAware
{
    IDialogService _dialog;
    IRegionManager _regionManager;
    IEventAggregator _eventAggregator;
    public HiddenViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, IDialogService dialog)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;

        // PublisherThread runs the handler synchronously on the sender's thread, and false keeps
        // only a weak reference to this subscriber.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread,
          false, msg => msg.Key.Equals(PrismManager.HiddenViewModel));

        StateSwitchCommand = new DelegateCommand<object>(p =>
        {
            if(p.Equals("Close"))
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
        });

    }

    public DelegateCommand<object> StateSwitchCommand { get; set; }

    public string Title
    {
        get { return _title; }
        set { SetProperty(ref _title, value); }
    }

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
        _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.HiddenView,
                   new() { { "Unsubscribe", null }, }));
    }

    string RegionName { get; set; }
    string? _title = string.Empty;
    public void OnDialogOpened(IDialogParameters parameters)
    {
        // The global counter is raised before it is used, so a count of 2 gives "Region3". Each
        // opening therefore gets a name that earlier openings did not use.
        RegionName = $"Region{++App.GlobalVariable.RegionCount}";
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.HiddenView,
            new() { { "RegionName", RegionName }}));

        // HiddenView handles the publish above synchronously, so its Ctr control already carries
        // the region name when this navigation runs.
        if (parameters.GetValue<string>("value") is string targetString)
        {
            _regionManager.RequestNavigate(RegionName, targetString);
        }
    }

    void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is null) return;

        //// 检查 message.Value 中是否包含键 "Title"
        if (message.Value.GetValueOrDefault("Title") is string Title)
        {
            // Because this returns, a message that carries both Title and HiddenNavigation only
            // changes the title.
            this.Title = Title;
            return;
        }

        //// 检查 message.Value 中是否包含键 "HiddenNavigation"
        if (message.Value.GetValueOrDefault("HiddenNavigation") is string targetString)
        {
            // Every entry is copied, including the HiddenNavigation key itself. This is how the
            // Email value reaches HiddenEmailViewModel.
            var bb = new NavigationParameters();
            foreach (var item in message.Value)
            {
                bb.Add(item.Key, item.Value);
            }
            _regionManager.RequestNavigate(RegionName, targetString, bb);
        }
    }
}
