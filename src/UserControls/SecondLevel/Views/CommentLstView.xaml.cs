using System.Windows.Controls;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;

namespace ObroLio.Resources.UserControls.SecondLevel.Views;

/// <summary>
/// CommentLstView.xaml 的交互逻辑
/// </summary>
public partial class CommentLstView
{
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// 初始化 CommentLstView 的新实例
    /// </summary>
    public CommentLstView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;
        // Only messages keyed to this view arrive, on the publisher's thread.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.CommentLstView));
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        // "LstCommentOffset" scrolls the comment list to that vertical offset; 0 is the top.
        if (message.Value?.GetValueOrDefault("LstCommentOffset") is int offset)
            LstComment.FindChildren<ScrollViewer>().FirstOrDefault()?.ScrollToVerticalOffset(offset);
    }
}
