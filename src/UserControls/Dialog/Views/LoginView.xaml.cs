/*
 * Code-behind for a dialog view that reacts to Prism messages keyed to PrismManager.LoginView.
 * Such a message can open or close the PopCountry popup, put a search string in TxtInternal, or
 * mark the password box as in error and show the given text.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// LoginView.xaml 的交互逻辑
    /// </summary>
    public partial class LoginView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public LoginView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, message => message.Key.Equals(PrismManager.LoginView));
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object> dictionary = message.Value;
            if (dictionary != null)
            {
                // Only the first key that matches is handled, checked in the order PopCountry,
                // SearchText, TxtPassword. For example, a message holding both PopCountry and
                // SearchText only changes the popup. A value of the wrong type falls through to
                // the next check.
                if (dictionary.GetValueOrDefault("PopCountry") is bool isOpen)
                {
                    PopCountry.IsOpen = isOpen;
                }
                else if (dictionary.GetValueOrDefault("SearchText") is string strSearch)
                {
                    this.TxtInternal.Text = strSearch;
                }
                else if (dictionary.GetValueOrDefault("TxtPassword") is string strMsg)
                {
                    this.TxtPassword.IsError = true;
                    this.TxtPassword.ErrorStr = strMsg;
                }
            }
        }
    }
}
