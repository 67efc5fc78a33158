/*
 * Acts on MessageSentEvent messages keyed to this list view that carry its own view model as
 * DataContext, and turns dictionary keys into UI actions. These actions are unsubscribing,
 * detaching the hosting DialogWindow from its owner, focusing the description or name edit box,
 * closing the matching popups, or clearing the search box. Only the first matching key in the
 * if/else chain is applied.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.UserControls.Dialog.Channel.ViewModels;
using Prism.Events;
using Prism.Services.Dialogs;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Channel.Views;
/// <summary>
/// ChannelArticleListView.xaml 的互動邏輯
/// </summary>
public partial class ChannelArticleListView : System.Windows.Controls.UserControl
{
    #region 初始設定
    private readonly IEventAggregator _eventAggregator;
    
    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelArticleListView"/> class.
    /// </summary>
    /// <param name="eventAggregator">The event aggregator.</param>
    public ChannelArticleListView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.ChannelArticleListView));
    }

    /// <summary>
    /// Called when message received.
    /// </summary>
    /// <param name="message">The message.</param>
    private async void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is Dictionary<string, object> dic)
        {
            // DataContext is compared by reference, so another open list view bound to a different
            // view model ignores the message.
            if (dic.GetValueOrDefault("DataContext") is ChannelArticleListViewModel viewModel && viewModel == DataContext)
            {
                if (dic.ContainsKey("Unsubscribe"))
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                else if (dic.ContainsKey("Owner"))
                {
                    var dialog = this.FindParent<DialogWindow>();
                    if (dialog != null)
                        dialog.Owner = null;
                }
                else if (dic.ContainsKey("TxtDescEdit"))
                {
                    // The await hands control back to the publisher, and focus is set 200 ms later
                    // on the synchronization context the publisher was on. With Text "abc",
                    // SelectionStart becomes 3, which puts the caret after the last character.
                    await Task.Delay(200);
                    TxtDescEdit.Focus();
                    TxtDescEdit.SelectionStart = TxtDescEdit.Text.Length;
                }
                else if (dic.ContainsKey("PopDescEdit"))
                    PopDescEdit.IsOpen = false;
                else if (dic.ContainsKey("TxtNameEdit"))
                {
                    // This works like the delayed focus of the description box: after 200 ms the
                    // caret lands at Text.Length, so typing appends to the existing name.
                    await Task.Delay(200);
                    TxtNameEdit.Focus();
                    TxtNameEdit.SelectionStart = TxtNameEdit.Text.Length;
                }
                else if (dic.ContainsKey("PopNameEdit"))
                    PopNameEdit.IsOpen = false;
                else if (dic.ContainsKey("TxtSearch"))
                    TxtSearch.Clear();
                else if (dic.ContainsKey("PopFollow"))
                    PopFollow.IsOpen = false;
            }
        }
    }
    #endregion
}
