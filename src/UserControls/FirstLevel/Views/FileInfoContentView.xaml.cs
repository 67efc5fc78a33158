/*
 * Forwards Delete presses on list items to the content view model. When a ListViewItem gets
 * Delete, a message keyed to PrismManager.FileInfoContentViewModel carries the item's DataContext
 * under "KeyDown". The view also subscribes to messages addressed to its own key.
 */
using Prism.Events;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.FirstLevel.Views
{
    public partial class FileInfoContentView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public FileInfoContentView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            _eventAggregator = eventAggregator;
            // The Prism filter delivers only messages whose Key equals this view's key, on the
            // publisher's thread; false keeps only a weak reference to this subscriber.
            _eventAggregator.GetEvent<MessageSentEvent>()
                       .Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                       msg => msg.Key.Equals(PrismManager.FileInfoContentView));
        }

        private void OnMessageReceived(KeyDictionary message)
        {

        }

        private void ListViewItem_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // The key event is left unhandled, so Delete keeps routing after the message is
                // sent.
                if (e.OriginalSource is ListViewItem item)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>()
                                    .Publish(new KeyDictionary(PrismManager.FileInfoContentViewModel,
                                    new Dictionary<string, object>() { { "KeyDown", item.DataContext } }));
                }
            }
        }
    }
}
