/*
 * Code-behind for the activity dialog. It attaches the injected region manager to the view and
 * listens for MessageSentEvent messages keyed to ActivityView: "RegionName" registers the Ctr
 * control as a region under the given name, and "Unsubscribe" removes the listener.
 */
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;
using Prism.Regions;

namespace ObroLio.Resources.UserControls.Dialog.Activity.Views
{
    /// <summary>
    /// ActivityView.xaml 的交互逻辑
    /// </summary>
    public partial class ActivityView
    {
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;

        public ActivityView(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            InitializeComponent();

            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            // Attaching the manager to the view lets a region name assigned later register with
            // this manager.
            RegionManager.SetRegionManager(this, _regionManager);

            // The view model's OnDialogOpened publishes the region name to this subscription, and
            // its OnDialogClosed publishes the request that removes it.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.ActivityView));
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            var parameters = message.Value;
            if (parameters is null)
                return;
            // "Unsubscribe" is checked first and returns, so any other key in the same message is
            // ignored.
            if (parameters.ContainsKey("Unsubscribe"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                return;
            }

            if (parameters.GetValueOrDefault("RegionName") is string regionName)
            {
                // Makes Ctr the region that the view model then navigates by this name.
                RegionManager.SetRegionName(Ctr, regionName);
            }
        }
    }
}
