/*
 * Shows the running download tasks in pages and keeps header views informed of the list.
 * OnNavigatedTo starts a new paging state, loads the first page and publishes the whole list to
 * both the header and the usage view models. ScrollChangedCommand appends the next page when the
 * list is scrolled to the bottom and republishes the list to the header. DeleteCommand removes a
 * task locally and sends the delete request.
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
    internal class CloudDownloadTaskActiveViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private LoadingMoreModel _loading;
        public LoadingMoreModel Loading
        {
            // Created lazily so the scroll command can read it before the first navigation.
            get => _loading ?? (_loading = new LoadingMoreModel());
            set => SetProperty(ref _loading, value);
        }

        private TorrentTaskLstModel _torrentTaskLst;
        public TorrentTaskLstModel TorrentTaskLst
        {
            get { return _torrentTaskLst; }
            set { SetProperty(ref _torrentTaskLst, value); }
        }

        public DelegateCommand<object> OpenCommand { get; set; }

        public DelegateCommand<object> DeleteCommand { get; set; }

        public DelegateCommand<object> ScrollChangedCommand { get; set; }

        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public CloudDownloadTaskActiveViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            OpenCommand = new DelegateCommand<object>(p =>
            {
                _dialog.ShowDialog(PrismManager.CloudDownloadView);
            });

            DeleteCommand = new DelegateCommand<object>(p =>
            {
                if (p is TorrentTaskModel t)
                {
                    // The task leaves the list before the request is sent; the request is not
                    // awaited, so its result never changes the list.
                    TorrentTaskLst?.task_list.Remove(t);
                    _ = FbInterface.Delete_taskAsync(t.id);
                }
            });

            ScrollChangedCommand = new DelegateCommand<object>(p =>
            {
                // Paging continues only when the loading state allows it and the scroll has
                // reached the bottom; IsLoadingMore is raised before the request starts.
                if (Loading.CanUpdateData && UIHelper.IsScrollToBottom(p))
                {
                    Loading.IsLoadingMore = true;
                    // The page index is incremented before it is sent, so each scroll asks for the
                    // page after the last one requested.
                    _ = FbInterface.Task_listAsync("active", ++Loading.IndexPage, Loading.Pagelimit).ContinueWith(t =>
                    {
                        if (t.Result.Analyze<List<TorrentTaskModel>>(out var rec, "task_list") is List<TorrentTaskModel> lst)
                        {
                            // The continuation can run off the UI thread, so the append is
                            // marshalled to the dispatcher.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                TorrentTaskLst?.task_list.AddRange(lst);
                            });
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderViewModel, new Dictionary<string, object>() { { "CountTransfer", TorrentTaskLst } }));
                        }
                        Loading.IsLoadingMore = false;
                    });
                }
            });
        }

        /// <summary>
        /// The same instance is reused when the region navigates back to it, so OnNavigatedTo must
        /// reset paging itself.
        /// </summary>
        public bool KeepAlive => true;

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Replacing Loading restarts the page index, so the first request after each
            // navigation gets the first page again.
            Loading = new LoadingMoreModel() { IsLoading = true };
            _ = FbInterface.Task_listAsync("active", ++Loading.IndexPage, Loading.Pagelimit).ContinueWith(t =>
            {
                if (t.Result.Analyze<TorrentTaskLstModel>(out var rec) is TorrentTaskLstModel res)
                {
                    TorrentTaskLst = res;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderViewModel, new Dictionary<string, object>() { { "CountTransfer", TorrentTaskLst } }));
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TransferUseViewModel, new Dictionary<string, object>() { { "CountTransfer", TorrentTaskLst } }));
                }
                Loading.IsLoading = false;
            });
        }
    }
}
