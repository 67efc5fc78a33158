/*
 * Shows the completed download tasks in pages. SearchCommand closes the transfer dialog and its
 * header popup, then opens the file view at the folder that holds the chosen task, and sends the
 * resulting navigation journal to the main window. DeleteCommand either removes one task or clears
 * all of them, updating the local list before sending the request. OnNavigatedTo loads the first
 * page, and ScrollChangedCommand appends later pages.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using System.Windows;

namespace ObroLio.Resources.UserControls.Dialog.CloudDownload.ViewModels
{
    internal class CloudDownloadTaskCompleteViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private LoadingMoreModel _loading;
        public LoadingMoreModel Loading
        {
            get => _loading ?? (_loading = new LoadingMoreModel());
            set => SetProperty(ref _loading, value);
        }

        private TorrentTaskLstModel _torrentTaskLst;
        public TorrentTaskLstModel TorrentTaskLst
        {
            get { return _torrentTaskLst; }
            set { SetProperty(ref _torrentTaskLst, value); }
        }

        public DelegateCommand<object> SearchCommand { get; set; }

        public DelegateCommand<object> DeleteCommand { get; set; }

        public DelegateCommand<object> ScrollChangedCommand { get; set; }

        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;

        public CloudDownloadTaskCompleteViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            // The close messages are published even when the parameter is not a task, so the
            // dialog closes without navigating.
            SearchCommand = new DelegateCommand<object>(p =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TransferViewModel, new Dictionary<string, object>() { { "RequestClose", ButtonResult.No } }));
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView, new Dictionary<string, object>() { { "PopTransfer", null } }));

                if (p is TorrentTaskModel t)
                {
                    // The task's path_fid is passed as a FileInfoModel under "Unknown", so the
                    // content view opens that folder; the navigation callback supplies the
                    // journal.
                    _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, args =>
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", args.Context.NavigationService.Journal } }));
                    }, new NavigationParameters { { "Unknown", new FileInfoModel() { fid = t.path_fid } } });
                }
            });

            DeleteCommand = new DelegateCommand<object>(p =>
            {
                // Any parameter other than a task, including null, clears the whole list and sends
                // the request to clear all completed tasks.
                if (p is TorrentTaskModel t)
                {
                    TorrentTaskLst?.task_list.Remove(t);
                    _ = FbInterface.Delete_taskAsync(t.id);
                }
                else
                {
                    TorrentTaskLst?.task_list.Clear();
                    _ = FbInterface.Clear_complate_taskAsync();
                }
            });

            ScrollChangedCommand = new DelegateCommand<object>(p =>
            {
                if (Loading.CanUpdateData && UIHelper.IsScrollToBottom(p))
                {
                    Loading.IsLoadingMore = true;
                    // Each scroll increments the page index before the request; the new page is
                    // added on the dispatcher, because the continuation can run on another thread.
                    _ = FbInterface.Task_listAsync("complate", ++Loading.IndexPage, Loading.Pagelimit).ContinueWith(t =>
                    {
                        if (t.Result.Analyze<List<TorrentTaskModel>>(out var rec, "task_list") is List<TorrentTaskModel> lst)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                TorrentTaskLst?.task_list.AddRange(lst);
                            });
                        }
                        Loading.IsLoadingMore = false;
                    });
                }
            });
        }

        /// <summary>
        /// No instance is reused, so each navigation gets a new Loading and paging starts again.
        /// </summary>
        public bool KeepAlive => false;

        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Unlike the active list, this uses IsLoadingMore for the first load, and the page
            // index is incremented before the request as in the scroll path.
            Loading.IsLoadingMore = true;
            _ = FbInterface.Task_listAsync("complate", ++Loading.IndexPage, Loading.Pagelimit).ContinueWith(t =>
            {
                if (t.Result.Analyze<TorrentTaskLstModel>(out var rec) is TorrentTaskLstModel res)
                {
                    TorrentTaskLst = res;
                }
                Loading.IsLoadingMore = false;
            });
        }
    }
}
