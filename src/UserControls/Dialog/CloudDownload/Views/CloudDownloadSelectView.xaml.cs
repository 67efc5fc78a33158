/*
 * Code-behind that expands the file tree when a message keyed to this view arrives through the
 * Prism event aggregator carrying a TreeFile entry.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.CloudDownload.Views
{
    /// <summary>
    /// CloudDownloadSelectView.xaml 的交互逻辑
    /// </summary>
    public partial class CloudDownloadSelectView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public CloudDownloadSelectView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            _eventAggregator = eventAggregator;
            // Messages with any other key are filtered out before the handler runs.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, msg => msg.Key.Equals(PrismManager.CloudDownloadSelectView));
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> value)
            {
                if (value.ContainsKey(nameof(TreeFile)))
                {
                    // 展开所有
                    foreach (var item in TreeFile.Items)
                    {
                        // Only top-level items are looked up; an item whose container is not
                        // generated yet yields null and is skipped, while ExpandSubtree opens
                        // every descendant of those found.
                        if (TreeFile.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem tvi)
                        {
                            tvi.ExpandSubtree();
                        }
                    }
                }
            }
        }
    }
}
