/*
 * Scrolls the comment list past a given set of root comments once they are laid out. A message
 * keyed for this view with a CommentParent list of CommentModel items starts the work. After a
 * short pause, the heights of their list containers are summed on the UI thread and used as the
 * vertical scroll offset.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// CommentView.xaml 的交互逻辑
    /// </summary>
    public partial class CommentView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public CommentView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived,
                 ThreadOption.PublisherThread, false,
                //只监听指定Key值的
                (msg) => msg.Key.Equals(PrismManager.CommentView));
        }
        private async void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> dicParams)
            {
                if (dicParams.GetValueOrDefault("CommentParent") is List<CommentModel> commentLst)
                {
                    // ContainerFromItem returns null for containers not yet generated, and those
                    // add no height, so the pause lets the list create them first.
                    await Task.Delay(200);
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        //获取所有根评论的总高度和滚动到最后
                        double totalHeight = 0;
                        // For example, three roots of heights 80, 120 and 60 give an offset of
                        // 260, and a root without a container counts as 0.
                        foreach (var item in commentLst)
                        {
                            var listItem = LstComment.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                            if (listItem is not null)
                            {
                                totalHeight += listItem.ActualHeight;
                            }
                        }
                        // The first ScrollViewer found under LstComment is the one scrolled.
                        var scrollViewer = UIHelper.FindChildren<ScrollViewer>(LstComment).FirstOrDefault();
                        if (scrollViewer is not null)
                        {
                            scrollViewer.ScrollToVerticalOffset(totalHeight);
                        }
                    }));
                }
            }
        }
    }
}
