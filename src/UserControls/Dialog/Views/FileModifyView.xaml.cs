/*
 * Code-behind for a dialog view that listens on the shared Prism message event. When a message
 * addressed to this view carries a string under "Txt", the view focuses its Txt box, puts that
 * string in it and moves the caret to the end of the text.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// FileModifyView.xaml 的交互逻辑
    /// </summary>
    public partial class FileModifyView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public FileModifyView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
            // The subscription runs on the publisher's thread and is held weakly, since
            // keepSubscriberReferenceAlive is false; the filter passes only messages whose Key
            // equals PrismManager.FileModifyView.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, message => message.Key.Equals(PrismManager.FileModifyView));
        }

        private async void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object> dictionary = message.Value;
            if (dictionary != null)
            {
                if (dictionary.GetValueOrDefault("Txt") is string strTxt)
                {
                    // The handler pauses 200 ms before it focuses the box, then sets the text and
                    // places the caret after the last character, so typing continues at the end.
                    await Task.Delay(200);
                    Txt.Focus();

                    Txt.Text = strTxt;
                    Txt.SelectionStart = Txt.Text.Length;
                }
            }
        }
    }
}
