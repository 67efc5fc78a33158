/*
 * Carries out scroll and input requests sent by its view model over MessageSentEvent, and acts
 * only when the message's DataContext is this view's own view model. Besides unsubscribing and
 * detaching the hosting DialogWindow from its owner, it can scroll the message list past a given
 * set of messages or to the bottom. It can also clear the message box.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Dialog.Channel.ViewModels;
using Prism.Events;
using Prism.Services.Dialogs;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Channel.Views;
/// <summary>
/// ChannelMessageView.xaml 的互動邏輯
/// </summary>
public partial class ChannelMessageView : System.Windows.Controls.UserControl
{
    #region 初始設定
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelMessageView"/> class.
    /// </summary>
    /// <param name="eventAggregator">The event aggregator.</param>
    public ChannelMessageView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;
        // Only messages keyed to this view reach the handler, which runs on the publisher's
        // thread.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.ChannelMessageView));
    }

    /// <summary>
    /// Called when message received.
    /// </summary>
    /// <param name="message">The message.</param>
    private async void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is Dictionary<string, object> dic)
        {
            if (dic.GetValueOrDefault("DataContext") is ChannelMessageViewModel viewModel && viewModel == DataContext)
            {
                if (dic.ContainsKey("Unsubscribe"))
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                else if (dic.ContainsKey("Owner"))
                {
                    var dialog = this.FindParent<DialogWindow>();
                    if (dialog != null)
                        dialog.Owner = null;
                }
                else if (dic.ContainsKey("LstMessage"))
                {
                    // Measuring waits 500 ms. The await returns control to the publisher, and the
                    // rest of the handler runs afterwards.
                    await Task.Delay(500);

                    if (dic.GetValueOrDefault("LstMessage") is List<ChannelMessageModel> lst)
                    {
                        Application.Current.Dispatcher.Invoke(delegate
                        {
                            // The offset is the sum of the heights of the given items' containers.
                            // With containers 40, 60 and 50 high, it scrolls to 150. An item with
                            // no generated container adds nothing.
                            double offset = 0;
                            foreach (var item in lst)
                            {
                                var container = LstMessage.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                                if (container != null)
                                    offset += container.ActualHeight;
                            }

                            // The ScrollViewer is found with FindChildren on LstMessage, taking
                            // the first one. If there is none, no scroll happens.
                            var scrollViewer = LstMessage.FindChildren<ScrollViewer>().FirstOrDefault();
                            if (scrollViewer != null)
                                scrollViewer.ScrollToVerticalOffset(offset);
                        });
                    }
                    else
                    {
                        // When "LstMessage" holds anything other than a List<ChannelMessageModel>,
                        // including null, the list scrolls to its end instead.
                        var scrollViewer = LstMessage.FindChildren<ScrollViewer>().FirstOrDefault();
                        if (scrollViewer != null)
                            scrollViewer.ScrollToBottom();
                    }
                }
                else if (dic.ContainsKey("TxtMessage"))
                    TxtMessage.Clear();
            }
        }
    }
    #endregion
}
