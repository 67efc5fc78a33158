/*
 * Bridges the menu view and its view model. Incoming messages set the catalogue selection and the
 * starred toggle, or close the user-info popup. Delete on a list item publishes that item's
 * DataContext under "KeyDown".
 */
using Prism.Events;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.FirstLevel.Views
{
    public partial class FileInfoMenuView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public FileInfoMenuView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<MessageSentEvent>()
                       .Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                       msg => msg.Key.Equals(PrismManager.FileInfoMenuView));
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object> dic = message.Value;
            if (dic == null) return;
            // GetValueOrDefault yields null for a missing key, so the int test also covers an
            // absent "LstCatalogue"; "PopUserInfo" is checked only when no int index arrived.
            object value = dic.GetValueOrDefault("LstCatalogue");
            if (value is int i)
            {
                // Indices below -1 clamp to -1 (no selection), but the starred toggle is checked
                // only for exactly -1: i = -5 clears the selection and unchecks it, and i = 2
                // selects the third item and unchecks it.
                LstCatalogue.SelectedIndex = i >= -1 ? i : -1;
                TBtnStarred.IsChecked = i == -1;
            }
            else if (dic.ContainsKey("PopUserInfo"))
            {
                PopUserInfo.IsOpen = false;
            }
        }

        private void ListViewItem_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                if (e.OriginalSource is ListViewItem item)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>()
                                    .Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel,
                                    new Dictionary<string, object>() { { "KeyDown", item.DataContext } }));
                }
            }
        }
    }
}
