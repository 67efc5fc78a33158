/*
 * Settings container that attaches the injected region manager and names its inner control Ctr as
 * a region from MessageSentEvent messages keyed to PrismManager.SettingView. A message with an
 * "Unsubscribe" entry ends the subscription.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IEventAggregator = Prism.Events.IEventAggregator;

namespace ObroLio.Resources.UserControls.Dialog.Setting.Views
{
    /// <summary>
    /// SettingView.xaml 的交互逻辑
    /// </summary>
    public partial class SettingView : UserControl
    {
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        public SettingView(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            RegionManager.SetRegionManager(this, _regionManager);
            // Weak-reference subscription run on the publisher's thread; since the handler touches
            // Ctr, publishers must be on the UI thread.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived,ThreadOption.PublisherThread, false, message => message.Key.Equals(PrismManager.SettingView));
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            var dic = message.Value;
            if (dic is null) return;
            // Checked before RegionName, so a message with both keys only unsubscribes.
            if (dic.ContainsKey("Unsubscribe"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                return;
            }
            // A missing or non-string RegionName value is ignored.
            if (dic.GetValueOrDefault("RegionName") is string regionName)
            {
                RegionManager.SetRegionName(Ctr, regionName);
            }
        }
    }
}
