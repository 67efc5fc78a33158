using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.UserControls.Dialog.Channel.ViewModels;
using Prism.Events;
using Prism.Services.Dialogs;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Channel.Views;
/// <summary>
/// ChannelArticleEditView.xaml 的互動邏輯
/// </summary>
public partial class ChannelArticleEditView : System.Windows.Controls.UserControl
{
    #region 初始設定
    private readonly IDialogService _dialog;
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelArticleEditView"/> class.
    /// </summary>
    /// <param name="dialog">對話服務</param>
    public ChannelArticleEditView(IDialogService dialog, IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _dialog = dialog;
        _eventAggregator = eventAggregator;
        // Receives only messages whose Key matches this view; the event is subscribed for the
        // view's lifetime.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.ChannelArticleEditView));
    }

    /// <summary>
    /// Called when message received.
    /// </summary>
    /// <param name="message">The message.</param>
    private async void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is Dictionary<string, object> dic)
        {
            // Only the editor whose DataContext sent the message acts on it.
            if (dic.GetValueOrDefault("DataContext") is ChannelArticleEditViewModel viewModel && viewModel == DataContext)
            {
                if (dic.ContainsKey("Unsubscribe"))
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                else if (dic.GetValueOrDefault("webView") is "NavigateToString")
                {
                    await webView.EnsureCoreWebView2Async();
                    webView.NavigateToString((string)dic["value"]);
                }
                else if (dic.GetValueOrDefault("webView") is "ExecuteScriptAsync")
                {
                    // The script's result comes back as JSON. A "Selection" script gets the selected
                    // text in place of 0000_0000, still escaped for its JavaScript string literal;
                    // "Publish" hands the editor's text back to the view model.
                    await webView.EnsureCoreWebView2Async();
                    var result = await webView.ExecuteScriptAsync((string)dic["value"]);
                    if (dic.GetValueOrDefault("Selection") is string selection)
                        await webView.ExecuteScriptAsync(selection.Replace("0000_0000", result[1..^1]));
                    else if (dic.ContainsKey("Publish"))
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditViewModel, new Dictionary<string, object> { { "Publish", JsonSerializer.Deserialize<string>(result) } }));
                }
            }
        }
    }
    #endregion
}
