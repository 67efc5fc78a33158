/*
 * Code-behind for the mini player view. It listens for event-aggregator messages addressed to this
 * view's key and either closes the timer or speed popup, or scrolls the lyrics to an int offset
 * sent under "LstLrc". The lyrics ScrollViewer is looked up lazily among the control's children
 * and kept once found.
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
/// AudioPlayerMiniView.xaml 的交互逻辑
/// </summary>
public partial class AudioPlayerMiniView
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
    /// 初始化 AudioPlayerMiniView 的新实例
    /// </summary>
    /// <param name="eventAggregator"></param>
    public AudioPlayerMiniView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;
        // Only messages whose Key equals the mini view's key pass the filter and reach
        // OnMessageReceived.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, message => message.Key.Equals(PrismManager.AudioPlayerMiniView));
    }

    /// <summary>
    /// 在当前控件中使用 FindChildren 方法找到 ScrollViewer。
    /// </summary>
    public ScrollViewer ScrollViewer 
    {
        get
        {
            if (_scrollViewer != null) return _scrollViewer;
            // If the first search finds no ScrollViewer, the field stays null, so later reads
            // retry instead of caching a miss.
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
        // A popup key closes that popup and stops. A message with both popup keys closes only the
        // timer popup.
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

        // Messages without an int "LstLrc" value are ignored. For example, an offset of 0 scrolls
        // to the top.
        if (param.GetValueOrDefault("LstLrc") is not int offset) return;

        // The scroll is marshalled onto the UI thread with a blocking Invoke, and a null
        // ScrollViewer makes it a no-op.
        Application.Current.Dispatcher.Invoke(() =>
        {
            ScrollViewer?.ScrollToVerticalOffset(offset);
        });
    }
}
