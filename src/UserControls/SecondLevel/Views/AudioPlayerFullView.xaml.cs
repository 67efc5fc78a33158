/*
 * Code-behind for the full player view. It subscribes on the Prism event aggregator to messages
 * keyed to this view. A message either closes one of three popups (timer, speed or PopAudio) or,
 * when it carries an int under "LstLrc", scrolls the lyrics ScrollViewer to that offset. The
 * ScrollViewer is found by searching this control's children on first use, then cached.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prism.Events;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.SecondLevel.Views;

/// <summary>
///     AudioPlayerFullView.xaml 的交互逻辑
/// </summary>
public partial class AudioPlayerFullView
{
    /// <summary>
    /// 定义一个事件聚合器，用于处理视图之间的通信。
    /// </summary>
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// 用于处理歌词同步滚动。
    /// </summary>
    private ScrollViewer _scrollViewer;

    /// <summary>
    /// 初始化 AudioPlayerFullView 的新实例
    /// </summary>
    /// <param name="eventAggregator"></param>
    public AudioPlayerFullView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;
        // The filter drops any message whose Key is not this view's key, so the handler sees only
        // its own messages.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, message => message.Key.Equals(PrismManager.AudioPlayerFullView));
    }

    /// <summary>
    /// 在当前控件中使用 FindChildren 方法找到 ScrollViewer。
    /// </summary>
    public ScrollViewer ScrollViewer 
    {
        get
        {
            if (_scrollViewer != null) return _scrollViewer;
            // This takes the first ScrollViewer among the descendants. If none is found, nothing
            // is cached and the next read searches again.
            var scrollViewer = UIHelper.FindChildren<ScrollViewer>(this).FirstOrDefault();
            if (scrollViewer != null)
            {
                _scrollViewer = scrollViewer;
            }
            return _scrollViewer;
        }
    }
    /// <summary>
    /// 处理收到的消息：关闭弹窗或滚动歌词
    /// </summary>
    /// <param name="message"></param>
    private void OnMessageReceived(KeyDictionary message)
    {
        var param = message.Value;
        if (param == null) return;
        // Keys are checked in this order and the first match wins. Only the key's presence
        // matters, not its value.
        if (param.ContainsKey("PopAudioTimer"))
        {
            PopAudioTimer.IsOpen = false;
            return;
        }

        if (param.ContainsKey("PopAudioSpeed"))
        {
            PopAudioSpeed.IsOpen = false;
            return;
        }

        if (param.ContainsKey("PopAudio"))
        {
            PopAudio.IsOpen = false;
            return;
        }

        // A missing key or a non-int value ends handling. For example, {"LstLrc": 120} scrolls to
        // vertical offset 120.
        if (param.GetValueOrDefault("LstLrc") is not int offset) return;

        // Invoke runs the scroll on the UI thread and blocks until it finishes, because the
        // publisher may be on another thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            ScrollViewer?.ScrollToVerticalOffset(offset);
        });
    }
}
