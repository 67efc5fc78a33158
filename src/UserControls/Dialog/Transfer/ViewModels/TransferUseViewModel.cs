/*
 * Backs the transfer list page inside the transfer dialog, which hosts a nested region for cloud
 * task pages. On navigation it takes a unique region name from a global counter and sends it to
 * its view, so the view can name its content control. It then shows the active-task page there and
 * keeps that region's journal for going back. Its commands open completed downloads, fetch
 * subtitles and switch task pages. Leaving the page unsubscribes both this view model and, by
 * region name, its view.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using LoginView = ObroLio.Resources.UserControls.Dialog.Views.LoginView;

namespace ObroLio.Resources.UserControls.Dialog.Transfer.ViewModels;

internal class TransferUseViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    private TransferFileModel? _transferFile;
    private int _indexTransfer;
    private int _countCloudDownloading;
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    private IRegionNavigationJournal? _journal;
    public TransferUseViewModel(IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        // The key filter means only messages addressed to this view model reach OnMessageReceived,
        // and they run on the publisher's thread.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
            msg => msg.Key.Equals(Extensions.PrismManager.TransferUseViewModel));
        DownloadOpenCommand = new DelegateCommand<object>(p =>
        {
            // Only finished downloads can be opened; the view's double-click handler routes here
            // too.
            if (p is DownloadModel model && model.Status == Downloader.DownloadStatus.Completed)
            {
                // 防止数据错误
                if (string.IsNullOrWhiteSpace(model.PathFileInfo)  || !File.Exists(model.PathFileInfo)) return;
                // 关闭窗口
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(Extensions.PrismManager.TransferViewModel, new Dictionary<string, object>
                {
                    { "RequestClose", ButtonResult.No }
                }));

                // The request above reaches TransferViewModel, which ends the dialog with No. The
                // header view then receives "PopTransfer", and only after both messages is the
                // file opened.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(Extensions.PrismManager.FileInfoHeaderView, new Dictionary<string, object>
                {
                    { "PopTransfer", null }
                }));
                
                TransferFile.OpenCompletedDownload(model);
            }
        });
        DownloadSubtitleCommand = new DelegateCommand<object>(p =>
        {
            if (p is DownloadModel model)
            {
                // After a successful subtitle download, every download record refreshes its
                // subtitle state, not only the one clicked.
                DownloadSubtitleHelper.ShowSubtitleDownloadDialog(model, _dialog, () =>
                {
                    // 字幕下载成功后刷新所有下载记录的按钮显示状态
                    foreach (var download in TransferFile.DownloadLst)
                    {
                        download.NotifySubtitleStateChanged();
                    }
                });
            }
        });
        TransferCloudOperationCommand = new DelegateCommand<object>(p =>  // 页面切换以及打开查看离线任务
        {
            if (p is TorrentTaskModel taskModel)
            {
                // A torrent task opens its file list, and the callback stores the region's journal
                // so that "Return" can go back.
                _regionManager.RequestNavigate(RegionName, PrismManager.CloudDownloadTaskFilesView, args => 
                { 
                    // 获取要返回的链表
                    Journal = args.Context.NavigationService?.Journal; 
                }, new NavigationParameters
                {
                    { "value", taskModel }
                });
            }
            else if (p.Equals("Transfer"))
            {
                // Only tab index 2 shows the active cloud task page. Selecting index 0, for
                // example, reaches this branch but navigates nowhere.
                if (IndexTransfer == 2)
                {
                    _regionManager.RequestNavigate(RegionName, PrismManager.CloudDownloadTaskActiveView, args => 
                    { 
                        Journal = args.Context.NavigationService?.Journal; 
                    });
                }
            }else if (p.Equals("CompletedLst"))
            {
                _regionManager.RequestNavigate(RegionName, PrismManager.CloudDownloadTaskCompleteView, args => 
                { 
                    Journal = args.Context.NavigationService?.Journal; 
                });
            }else if (p.Equals("Return"))
            {
                // If no navigation has recorded a journal yet, Return does nothing.
                Journal?.GoBack();
            }
        });
    }
    
    public TransferFileModel TransferFile
    {
        // Falls back lazily to the shared transfer model in App.GlobalVariable, so bindings see
        // the same lists that other code updates.
        get => _transferFile ??= App.GlobalVariable.TransferFile;
        set => SetProperty(ref _transferFile, value); 
    }
    public int IndexTransfer
    {
        get => _indexTransfer;
        set
        {
            SetProperty(ref _indexTransfer, value);
            // Setting the tab index runs the "Transfer" branch, so switching tabs is what triggers
            // navigation.
            TransferCloudOperationCommand.Execute("Transfer");
        }
    }
    public int CountCloudDownloading
    {
        get => _countCloudDownloading;
        set => SetProperty(ref _countCloudDownloading, value);
    }
    public DelegateCommand<object> DownloadSubtitleCommand { get; set; }
    public DelegateCommand<object> TransferCloudOperationCommand { get; set; }
    public DelegateCommand<object> DownloadOpenCommand { get; set; }
    
    public IRegionNavigationJournal? Journal
    {
        get => _journal;
        set
        {
            // Navigating within one region can hand back the same journal instance, which
            // SetProperty would ignore. Raising the notification anyway makes bindings re-read the
            // journal after each navigation.
            if (_journal == value)
            {
                RaisePropertyChanged();
                return;
            }
            SetProperty(ref _journal, value);
        }
    }
    public bool KeepAlive => false;
    public bool IsNavigationTarget(NavigationContext navigationContext) => false;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        // The Unsubscribe message carries this region name, so only the matching TransferUseView
        // instance drops its subscription.
        _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(Extensions.PrismManager.TransferUseView,
            new Dictionary<string, object>
            {
                { "Unsubscribe",null },
                { "ViewName",RegionName }
            }));
    }

    private string? RegionName { get; set; }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Pre-increment gives each page a new name: with the counter at 4, this page gets
        // "Region5". The name is published before navigating because the view must first register
        // its region under it, and it handles the message synchronously on this thread.
        RegionName = $"Region{++App.GlobalVariable.RegionCount}";
        // 将域名称传回去
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(Extensions.PrismManager.TransferUseView,
            new Dictionary<string, object>
            {
                { "RegionName",RegionName }
            }));
        _regionManager.RequestNavigate(RegionName, PrismManager.CloudDownloadTaskActiveView, args => 
        { 
            // 获取要返回的链表
            Journal = args.Context.NavigationService?.Journal; 
        });
    }
    
    private void OnMessageReceived(KeyDictionary message)//接收消息
    {
        if (message.Value is { } param)
        {
            if (param.ContainsKey("CountTransfer"))
            {
                // Only a TorrentTaskLstModel under "CountTransfer" updates the downloading count;
                // other payloads are ignored.
                if (param.GetValueOrDefault("CountTransfer") is TorrentTaskLstModel model)
                {
                    CountCloudDownloading = model.downloading_count;
                }
            }
        }
    }
}
