/*
 * Lets the metadata view model reset two controls by message: "SVFileDetail" scrolls the detail
 * viewer back to the top, otherwise "TxtComment" empties the comment box.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.FirstLevel.Views
{
    public partial class FileInfoMetadataView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public FileInfoMetadataView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<MessageSentEvent>()
                       .Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                       msg => msg.Key.Equals(PrismManager.FileInfoMetadataView));


        }

        private void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object> dic = message.Value;
            if (dic == null) return;
            // When both keys are present, only the scroll happens, because this branch returns
            // before the comment check.
            if (dic.ContainsKey("SVFileDetail"))
            {
                SVFileDetail.ScrollToTop();
                return;
            }
            else if (dic.ContainsKey("TxtComment"))
            {
                TxtComment.Clear();
            }
        }
    }
}
