/*
 * Lets its view model, through MessageSentEvent messages keyed to this view, either end this
 * view's subscription or clear the Owner of the DialogWindow that hosts it. The message must carry
 * this view's own DataContext instance. "Unsubscribe" is checked before "Owner", so a message with
 * both keys only unsubscribes.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.UserControls.Dialog.Channel.ViewModels;
using Prism.Events;
using Prism.Services.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Channel.Views;
/// <summary>
/// ChannelFollowView.xaml 的互動邏輯
/// </summary>
public partial class ChannelFollowView : System.Windows.Controls.UserControl
{
    #region 初始設定
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelFollowView"/> class.
    /// </summary>
    /// <param name="eventAggregator">The event aggregator.</param>
    public ChannelFollowView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;
        // Handlers run on the publisher's thread. The filter lets through only messages keyed to
        // this view, and Prism keeps the handler by a weak reference.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.ChannelFollowView));
    }

    /// <summary>
    /// Called when message received.
    /// </summary>
    /// <param name="message">The message.</param>
    private void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is Dictionary<string, object> dic)
        {
            if (dic.GetValueOrDefault("DataContext") is ChannelFollowViewModel viewModel && viewModel == DataContext)
            {
                if (dic.ContainsKey("Unsubscribe"))
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                else if (dic.ContainsKey("Owner"))
                {
                    var dialog = this.FindParent<DialogWindow>();
                    // When the view is not inside a DialogWindow, nothing changes.
                    if (dialog != null)
                        dialog.Owner = null;
                }
            }
        }
    }
    #endregion
}
