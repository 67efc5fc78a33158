/*
 * Lets the user drag the hosting dialog window by this view, and reacts to messages published for
 * the lyrics view. Two keys are handled: "Unsubscribe" stops listening, and "Owner" detaches the
 * dialog window from its owner.
 */
using ObroLio.Resources.Helper;
using Prism.Events;
using Prism.Services.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObroLio.Resources.UserControls.Dialog.AudioPlayer.Views
{
    /// <summary>
    /// AudioPlayerLyricsView.xaml 的交互逻辑
    /// </summary>
    public partial class AudioPlayerLyricsView : UserControl
    {
        readonly IEventAggregator _eventAggregator;
        public AudioPlayerLyricsView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
            // Only messages whose key is the lyrics view's key reach the handler. The false
            // argument means Prism holds the subscription through a weak reference.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(Extensions.PrismManager.AudioPlayerLyricsView));
        }
        void OnMessageReceived(KeyDictionary message)
        {
            var dictionary = message.Value;
            if (dictionary != null)
            {
                // The "Unsubscribe" key is checked first, so a message carrying both keys only
                // unsubscribes.
                if (dictionary.ContainsKey("Unsubscribe"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                }
                else if (dictionary.ContainsKey("Owner")) 
                {
                    // The view sits inside a Prism DialogWindow, which is found by walking up the
                    // visual tree. Clearing Owner lets that window stand apart from the window
                    // that opened it.
                    var window = Helper.UIHelper.FindParent<DialogWindow>(this);
                    if (window != null) { window!.Owner = null!; }
                }
            }
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove must be called while the left button is held, which the check above
                // ensures. A null parent is ignored.
                var window = Helper.UIHelper.FindParent<DialogWindow>(this);
                window?.DragMove();
            }
        }
    }
}
