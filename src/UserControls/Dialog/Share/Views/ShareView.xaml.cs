/*
 * Hosts a region container whose name is set by messages. The constructor attaches the injected
 * region manager to this control and subscribes to MessageSentEvent, taking only messages keyed
 * PrismManager.ShareView and handling them on the publisher's thread. A message carrying
 * "Unsubscribe" detaches the handler, and one with a string "RegionName" gives that name to the
 * Ctr element.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;
using Prism.Regions;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Share.Views
{
    /// <summary>
    /// ShareView.xaml 的交互逻辑
    /// </summary>
    public partial class ShareView : UserControl
    {
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;

        public ShareView(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            RegionManager.SetRegionManager(this, _regionManager);
            // With keepSubscriberReferenceAlive set to false the event holds only a weak reference
            // to this handler.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived,
        ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.ShareView));
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            var parameter = message.Value;
            if (parameter != null)
            {
                // Checked first and returning at once, so a message carrying both keys never sets
                // a region name.
                if (parameter.ContainsKey("Unsubscribe"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                    return;
                }

                if (parameter.GetValueOrDefault("RegionName") is string RegionName)
                {
                    RegionManager.SetRegionName(Ctr, RegionName);
                }
            }
        }
    }
}
