/*
 * Receives MessageSentEvent messages keyed to this view and acts only when the message carries
 * this control's own view model as DataContext. It can unsubscribe, detach the hosting
 * DialogWindow from its owner, or load an HTML string into the WebView2 control. The view model
 * drives the control only through these dictionary keys, which are checked in that order, so only
 * the first key present takes effect.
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
/// ChannelArticleDetailView.xaml 的互動邏輯
/// </summary>
public partial class ChannelArticleDetailView : System.Windows.Controls.UserControl
{
    #region 初始設定
    private readonly IDialogService _dialog;
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelArticleDetailView"/> class.
    /// </summary>
    /// <param name="dialog">對話服務</param>
    public ChannelArticleDetailView(IDialogService dialog, IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _dialog = dialog;
        _eventAggregator = eventAggregator;
        // The filter passes every message with this key, so every open instance of the view
        // receives it, and the DataContext check in the handler picks one. With
        // keepSubscriberReferenceAlive set to false, Prism holds the handler by a weak reference.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.ChannelArticleDetailView));
    }

    /// <summary>
    /// Called when message received.
    /// </summary>
    /// <param name="message">The message.</param>
    private void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is Dictionary<string, object> dic)
        {
            if (dic.GetValueOrDefault("DataContext") is ChannelArticleDetailViewModel viewModel && viewModel == DataContext)
            {
                if (dic.ContainsKey("Unsubscribe"))
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                else if (dic.ContainsKey("Owner"))
                {
                    var dialog = this.FindParent<DialogWindow>();
                    if (dialog != null)
                        dialog.Owner = null;
                }
                else if (dic.GetValueOrDefault("webView") is string webView && webView.Equals("NavigateToString") && dic.GetValueOrDefault("value") is string)
                {
                    // The handler runs on the publisher's thread, so the WebView2 calls are
                    // marshalled to the UI dispatcher. Invoke returns at the first await, so
                    // navigation may finish after this handler has returned.
                    Application.Current.Dispatcher.Invoke(async delegate
                    {
                        // webView in the condition above is the request's text; this.webView is the control.
                        await this.webView.EnsureCoreWebView2Async();
                        this.webView.NavigateToString((string)dic["value"]);
                    });
                }
            }
        }
    }
    #endregion

    private void DockPanel_SizeChanged(object sender, SizeChangedEventArgs e)
    {
    }
}
