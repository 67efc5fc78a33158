/*
 * Lets this dialog view's Ctr element be named as a Prism region through messages sent on
 * MessageSentEvent under this view's key. The constructor attaches the injected region manager and
 * subscribes. Each message with a RegionName string renames the region, and a message containing
 * Unsubscribe removes the handler so later messages are not received.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;
using Prism.Regions;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// AudioPlayerMusiclistView.xaml 的交互逻辑
    /// </summary>
    public partial class AudioPlayerMusiclistView : UserControl
    {
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        public AudioPlayerMusiclistView(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            RegionManager.SetRegionManager(this, _regionManager);
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived,
                 ThreadOption.PublisherThread, false,
                //只监听指定Key值的
                (msg) => msg.Key.Equals(PrismManager.AudioPlayerMusiclistView));
        }
        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> dicParams)
            {
                // The presence of the key is enough; its value is not read.
                if (dicParams.ContainsKey("Unsubscribe"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                    return;
                }
                if (dicParams.GetValueOrDefault("RegionName") is string regionName)
                {
                    // Every RegionName message is applied, so a later name replaces the one set
                    // before.
                    RegionManager.SetRegionName(Ctr, regionName);
                }
            }
        }
    }
}
