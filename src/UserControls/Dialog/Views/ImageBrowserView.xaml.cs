/*
 * Code-behind for a dialog view that takes commands over the shared Prism message event. A message
 * must be keyed to PrismManager.ImageBrowserView and must carry, under "DataContext", the same
 * view model this view is bound to. Because of that check, several open instances can share one
 * event key while each reacts only to messages meant for it. An accepted message can end the
 * subscription or change the window state of the DialogWindow that hosts the view.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.UserControls.Dialog.ViewModels;
using Prism.Events;
using Prism.Services.Dialogs;
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// ImageBrowserView.xaml 的交互逻辑
    /// </summary>
    public partial class ImageBrowserView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;

        public ImageBrowserView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            BtnNext.Focus();
            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, message => message.Key.Equals(PrismManager.ImageBrowserView));
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object> dictionary = message.Value;
            if (dictionary != null)
            {
                if (dictionary.GetValueOrDefault("DataContext") is ImageBrowserViewModel viewModel && viewModel == this.DataContext)
                {
                    // An "Unsubscribe" key takes priority over every other key: the handler
                    // removes itself and returns, and it receives no later messages.
                    if (dictionary.ContainsKey("Unsubscribe"))
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                        return;
                    }
                    if (dictionary.ContainsKey("WindowState"))
                    {
                        // If no DialogWindow ancestor is found, a "WindowState" message has no
                        // effect.
                        if (UIHelper.FindParent<DialogWindow>(this) is DialogWindow window)
                        {
                            if (dictionary.GetValueOrDefault("WindowState") is WindowState state)
                            {
                                window.WindowState = state;
                            }
                            else
                            {
                                // When the value is not a WindowState, for example null, the
                                // window toggles: Maximized becomes Normal, and Normal or
                                // Minimized becomes Maximized.
                                window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                            }
                        }
                    }
                }
            }
        }
    }
}
