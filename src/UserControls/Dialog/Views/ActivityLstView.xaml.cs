/*
 * Hosts a Prism region inside a dialog view and configures it through messages on the shared
 * MessageSentEvent. The constructor attaches the injected region manager to the control and
 * subscribes to messages keyed for this view. A message carrying a RegionName assigns that name to
 * Ctr once, and one carrying Unsubscribe detaches the handler.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// ActivityLstView.xaml 的交互逻辑
    /// </summary>
    public partial class ActivityLstView : UserControl
    {
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        public ActivityLstView(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            RegionManager.SetRegionManager(this, _regionManager);
            // Prism holds this subscription by weak reference (keepSubscriberReferenceAlive is
            // false) and runs the handler on the publisher's thread.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived,
                 ThreadOption.PublisherThread, false,
                //只监听指定Key值的
                (msg) => msg.Key.Equals(PrismManager.ActivityLstView));
        }
        string RegionName { get; set; }
        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> dicParams)
            {
                if (dicParams.ContainsKey("Unsubscribe"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                    return;
                }
                if (dicParams.GetValueOrDefault("RegionName") is string regionName)
                {
                    // Only the first name is applied; once RegionName is set, later RegionName
                    // messages are ignored.
                    if (RegionName == null)
                    {
                        RegionName = regionName;
                        RegionManager.SetRegionName(Ctr, regionName);
                    }
                }
            }
        }
    }
}
