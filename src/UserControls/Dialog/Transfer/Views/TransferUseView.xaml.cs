/*
 * Code-behind for the transfer list page. It attaches the region manager and reacts to messages on
 * its key to name its nested region, refresh the download or upload list, or stop listening. It
 * also turns a double-click on a download row into the view model's open command.
 */
using System.Collections.Generic;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Dialog.Transfer.ViewModels;
using Prism.Events;
using Prism.Regions;

namespace ObroLio.Resources.UserControls.Dialog.Transfer.Views;

public partial class TransferUseView
{
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;

    public TransferUseView(IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        // Attaching the manager here lets the nested region, named later, register with the same
        // manager the view model navigates with.
        RegionManager.SetRegionManager(this, _regionManager);
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
            msg => msg.Key.Equals(Extensions.PrismManager.TransferUseView));
    }

    private string? RegionName { get; set; }

    private void OnMessageReceived(KeyDictionary message)//接收消息
    {
        var param = message.Value;
        if(param is null) return;
        if (param.ContainsKey("Unsubscribe"))
        {
            var viewName = param.GetValueOrDefault("ViewName") as string;
            // Several pages can be subscribed to this key at once, so only the page whose region
            // name matches unsubscribes; the others ignore the message.
            if (viewName != null && viewName.Equals(RegionName))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                return;
            }
        }
        if (param.GetValueOrDefault("RegionName") is string regionName)
        {
            // Every live page receives each new region name, but only a page that has none yet
            // takes it, so earlier pages keep theirs.
            if (RegionName is null)
            {
                RegionName = regionName;
                RegionManager.SetRegionName(Ctr, regionName);
            }
        }
        else if (param.ContainsKey("CollectionViewSourceDownload"))
        {
            // Handlers run on the publisher's thread, so the refresh is marshalled to the UI
            // thread that owns the collection view.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (FindResource("CollectionViewSourceDownload") is CollectionViewSource viewSource)
                {
                    viewSource.View.Refresh();
                }
            });
        }else if (param.ContainsKey("CollectionViewSourceUpload"))
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (FindResource("CollectionViewSourceUpload") is CollectionViewSource viewSource)
                {
                    viewSource.View.Refresh();
                }
            });
        }
    }
    
    private void DownloadListView_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListView listView)
            return;

        // 1) 双击源不是可视元素，或命中按钮及按钮内部任何可视元素时，直接返回
        if (e.OriginalSource is not DependencyObject dep || FindAncestor<ButtonBase>(dep) is not null)
            return;

        // 2) 找到被双击的 ListViewItem
        if (listView.ContainerFromElement(dep) is not ListViewItem lvi)
            return;

        // Rows that hold anything other than a DownloadModel are ignored, and clicks on buttons
        // were skipped above, so row buttons keep their own behaviour.
        if (lvi.DataContext is not DownloadModel dm)
            return;

        // 3) 执行业务逻辑
        if (DataContext is TransferUseViewModel vm && vm.DownloadOpenCommand.CanExecute(dm))
        {
            vm.DownloadOpenCommand.Execute(dm);
            e.Handled = true; // 防止继续冒泡到别的控件
        }
    }

    /// 向上追溯查找指定类型的祖先元素
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        // Walks up the visual parents from the clicked element and returns the first of type T, or
        // null once the root is passed.
        while (current != null)
        {
            if (current is T match) return match;
            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

}
