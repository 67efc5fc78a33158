using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.UserControls.Dialog.Channel.ViewModels;
using Prism.Events;
using Prism.Services.Dialogs;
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
    private void OnMessageReceived(KeyDictionary message)
    {
        // Non-dictionary payloads are ignored; dictionary payloads currently cause no action.
        if (message.Value is Dictionary<string, object> dic)
        {
        }
    }
    #endregion
}
