/*
 * Code-behind for the music-list view. It subscribes to MessageSentEvent messages keyed
 * MusiclistView and uses them to close its popups. A message with "PopAudioTimer" closes only the
 * timer popup, even if it also holds "PopAudioSpeed". Otherwise "PopAudioSpeed" closes the speed
 * popup.
 */
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using System.Windows.Input;
using Downloader;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using System.Windows.Input;
using WinRT;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Prism.Events;
using Window = System.Windows.Window;

namespace ObroLio.Resources.UserControls.Dialog.AudioPlayer.Views;

public partial class MusiclistView : UserControl
{
    private readonly IEventAggregator _eventAggregator;

    public MusiclistView(IEventAggregator eventAggregator)
    {
        InitializeComponent();

        _eventAggregator = eventAggregator;
        // The handler is held weakly and runs on the publisher's thread, and it receives only
        // messages keyed MusiclistView.
        _eventAggregator.GetEvent<MessageSentEvent>()
            .Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.MusiclistView));
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        var msg = message.Value;
        // A message whose dictionary is null is ignored.
        if (msg is null) return;

        if (msg.ContainsKey("PopAudioTimer"))
        {
            PopAudioTimer.IsOpen = false;
            // Returning here keeps the speed popup open when a message carries both keys.
            return;
        }

        if (msg.ContainsKey("PopAudioSpeed"))
        {
            PopAudioSpeed.IsOpen = false;
        }
    }
}
