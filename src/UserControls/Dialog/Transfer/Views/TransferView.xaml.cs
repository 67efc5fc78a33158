/*
 * Code-behind for the transfer dialog's frame. It registers with the region manager and, on
 * messages for its key, either names its content control as the region that TransferViewModel
 * navigates into or stops listening.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using ObroLio.Resources.Helper;
using Prism.Events;
using Prism.Regions;
using App = ObroLio.App;

namespace ObroLio.Resources.UserControls.Dialog.Transfer.Views;

public partial class TransferView
{
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    public TransferView(IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        RegionManager.SetRegionManager(this, _regionManager);
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
            msg => msg.Key.Equals(Extensions.PrismManager.TransferView));
    }

    private void OnMessageReceived(KeyDictionary message)//接收消息
    {
        var param = message.Value;
        if(param is null) return;
        if (param.ContainsKey("Unsubscribe"))
        {
            // No region name is compared here, so each instance subscribed to this key
            // unsubscribes on any Unsubscribe message.
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        }else if (param.GetValueOrDefault("RegionName") is string regionName)
        {
            // Naming Ctr registers it under the dialog's region name, which gives the navigation
            // to TransferUseView in OnDialogOpened its target.
            RegionManager.SetRegionName(Ctr, regionName);
        }
    }

}
