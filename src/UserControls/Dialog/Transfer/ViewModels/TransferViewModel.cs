/*
 * Backs the outer transfer dialog. When opened, it takes a unique region name, publishes it so
 * that TransferView names its content control, and navigates TransferUseView into that control.
 * Other code can close the dialog by publishing "RequestClose" to this view model's key. On close,
 * it navigates the region to the ask-about view and tells TransferView to stop listening.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Downloader;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.UserControls.Dialog.Transfer.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.Transfer.ViewModels;

internal class TransferViewModel : BindableBase, IDialogAware
{
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    private string _title = string.Empty;
    public TransferViewModel(IEventAggregator eventAggregator,IRegionManager regionManager, IDialogService dialog)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
            msg => msg.Key.Equals(PrismManager.TransferViewModel));
        StateSwitchCommand = new DelegateCommand<object>(p =>
        {
            if (p.Equals("Close"))
            {
                // The close button returns No with no parameters.
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            }
        });
    }
    
    public DelegateCommand<object> StateSwitchCommand { get; set; }
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }
    public event Action<IDialogResult>? RequestClose;
    public bool CanCloseDialog() => true;
    public void OnDialogClosed()
    {
        // Navigating away before the unsubscribe message makes the non-kept-alive TransferUseView
        // page receive OnNavigatedFrom, where it unsubscribes itself.
        _regionManager.RequestNavigate(RegionName, PrismManager.AskAboutView);
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TransferView,
            new Dictionary<string, object>
            {
                { "Unsubscribe",null }
            })); 
    }

    private string? RegionName { get; set; }
    public void OnDialogOpened(IDialogParameters parameters)
    {
        // This shares its counter with TransferUseViewModel, so the dialog's region and the nested
        // one get different names.
        RegionName = $"Region{++App.GlobalVariable.RegionCount}";
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TransferView,
            new Dictionary<string, object>
            {
                { "RegionName",RegionName }
            }));
        _regionManager.RequestNavigate(RegionName, PrismManager.TransferUseView);
    }
    
    private void OnMessageReceived(KeyDictionary message)//接收消息
    {
        if (message.Value is { } param)
        {
            // Every message entry, including "RequestClose" itself, is copied into the dialog
            // result so that the code that opened the dialog can read them.
            if (param.GetValueOrDefault("RequestClose") is ButtonResult rs)
            {
                var dialogParams = new DialogParameters();
                foreach (var kv in param)
                    dialogParams.Add(kv.Key, kv.Value);
                RequestClose?.Invoke(new DialogResult(rs, dialogParams));
            }

        }
    }
}
