/*
 * Code-behind whose only logic clears the URL text box when a message addressed to this view
 * arrives through the Prism event aggregator.
 */
using Prism.Events;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using HandyControl.Controls;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.CloudDownload.Views
{
    /// <summary>
    /// CloudDownloadHomeView.xaml 的交互逻辑
    /// </summary>
    public partial class CloudDownloadHomeView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public CloudDownloadHomeView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            _eventAggregator = eventAggregator;
            // The filter lets through only messages keyed to this view.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, msg => msg.Key.Equals(PrismManager.CloudDownloadHomeView));
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> value)
            {
                // Only the TxtUrl key's presence matters; its value is ignored, and non-dictionary
                // payloads do nothing.
                if (value.ContainsKey(nameof(TxtUrl))) TxtUrl.Clear();
            }
        }
    }
}
