/*
 * Code-behind for the music-list edit view. It subscribes to MessageSentEvent messages keyed
 * MusiclistEditView and uses them to close its popups. A message with "PopAudioMore" closes only
 * that popup, even if it also holds "PopAudioOrder". Otherwise "PopAudioOrder" closes the order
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

public partial class MusiclistEditView : UserControl
{
    private readonly IEventAggregator _eventAggregator;

    public MusiclistEditView(IEventAggregator eventAggregator)
    {
        InitializeComponent();

        _eventAggregator = eventAggregator;
        // keepSubscriberReferenceAlive false holds the handler weakly, and the filter drops
        // messages keyed to other receivers.
        _eventAggregator.GetEvent<MessageSentEvent>()
            .Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.MusiclistEditView));
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        var msg = message.Value;
        // A message whose dictionary is null is ignored.
        if (msg is null) return;

        if (msg.ContainsKey("PopAudioMore"))
        {
            PopAudioMore.IsOpen = false;
            // This return keeps a message carrying both keys from closing the order popup.
            return;
        }

        if (msg.ContainsKey("PopAudioOrder"))
        {
            PopAudioOrder.IsOpen = false;
        }
    }
}
