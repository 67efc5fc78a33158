/*
 * Hosts the dialog content and gives its Ctr control whatever region name HiddenViewModel sends,
 * until it is told to stop listening.
 */
using System.Windows.Controls;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.Dialog.Hidden.Views;

/// <summary>
/// HiddenView.xaml 的交互逻辑
/// </summary>
public partial class HiddenView : UserControl
{
    IRegionManager _regionManager;
    IEventAggregator _eventAggregator;
    public HiddenView(IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _regionManager = regionManager;
        // Attaching the region manager lets a region later named on Ctr register with it.
        RegionManager.SetRegionManager(this, _regionManager);
        _eventAggregator = eventAggregator;
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread,
          false,msg => msg.Key.Equals(PrismManager.HiddenView));
    }
    void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is null) return;

        // This is checked by key because the sent value is null, which a type test would reject.
        if (message.Value.ContainsKey("Unsubscribe"))
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            return;
        }

        //// 检查 message.Value 中是否包含键 "RegionName"
        if (message.Value.GetValueOrDefault("RegionName") is string regionName)
        {
            // Naming Ctr here lets HiddenViewModel's RequestNavigate find the region.
            RegionManager.SetRegionName(Ctr, regionName);
        }
    }
}
