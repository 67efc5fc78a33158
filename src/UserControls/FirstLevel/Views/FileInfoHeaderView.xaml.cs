/*
 * Lets the header view model drive popups, a toggle button and the search box through messages
 * keyed to PrismManager.FileInfoHeaderView, where each dictionary key names the control to act on.
 * In the other direction, Delete on a search-history item and unchecking the activity toggle
 * publish messages to the header view model.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObroLio.Resources.UserControls.FirstLevel.Views
{
    public partial class FileInfoHeaderView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public FileInfoHeaderView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<MessageSentEvent>()
                       .Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                       msg => msg.Key.Equals(PrismManager.FileInfoHeaderView));
        }

        /// <summary>
        /// Handles one command per message: the else-if chain acts only on the first recognised
        /// key, in the order shown, and a null dictionary is ignored.
        /// </summary>
        private async void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object> dic = message.Value;
            if (dic == null) return;
            if (dic.ContainsKey("PopActivity"))
            {
                PopActivity.IsOpen = false;
            }
            else if (dic.ContainsKey("PopTransfer"))
            {
                // Delivery runs on the publisher's thread, so a publish from a background thread
                // is marshalled to the dispatcher before the toggle is touched.
                if (Dispatcher.CheckAccess())
                {
                    TBtnTransfer.IsChecked = false;
                }
                else
                {
                    Dispatcher.BeginInvoke(() => { return TBtnTransfer.IsChecked = false; });
                }
            }
            else if (dic.ContainsKey("TxtSearch"))
            {
                // Waits 200 ms, then focuses the search box and puts the caret after the last
                // character; for text "abc", SelectionStart becomes 3.
                await Task.Delay(200);
                TxtSearch.Focus();
                TxtSearch.SelectionStart = TxtSearch.Text.Length;
            }
            else if (dic.ContainsKey("PopSearch"))
            {
                PopSearch.IsOpen = false;
            }
            else if (dic.ContainsKey("LstSearchHistory"))
            {
                LstSearchHistory.Focus();
            }
        }

        private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                if (e.OriginalSource is ListViewItem item)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>()
                                    .Publish(new KeyDictionary(PrismManager.FileInfoHeaderViewModel,
                                    new Dictionary<string, object>() { { "SearchHistory", item.DataContext } }));
                    // Marking the event handled keeps the ListView from also processing the same
                    // Delete press.
                    e.Handled = true;
                }
            }
        }

        private void TBtnActivity_Unchecked(object sender, RoutedEventArgs e)
        {
            // Each uncheck of the activity toggle publishes the "UnreadCount" key with a null
            // value.
            _eventAggregator.GetEvent<MessageSentEvent>()
                            .Publish(new KeyDictionary(PrismManager.FileInfoHeaderViewModel,
                                new Dictionary<string, object>() { { "UnreadCount", null } }));
        }
    }
}
