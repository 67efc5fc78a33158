/*
 * Backs the plan history settings page as a paged order list. Navigation publishes the "History"
 * title and loads the first page into a new collection, and the scroll command then appends
 * further pages whenever the list reaches the bottom. Both paths share the page counter and
 * loading flags held in Loading.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{

    class SettingSpacePlanHistoryViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {

        private ObservableCollection<OrderHistoryModel> _planHistoryLst;
        public ObservableCollection<OrderHistoryModel> PlanHistoryLst
        {
            get { return _planHistoryLst; }
            set { SetProperty(ref _planHistoryLst, value); }
        }

        /// <summary>
        /// Created on first read, so Loading never returns null.
        /// </summary>
        private LoadingMoreModel _loading;
        public LoadingMoreModel Loading
        {
            get { return _loading == null ? _loading = new LoadingMoreModel() : _loading; }
            set { SetProperty(ref _loading, value); }
        }

        public DelegateCommand<object> HistoryScrollChangedCommand { get; set; }

        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public SettingSpacePlanHistoryViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            this._dialog = dialog;
            this._eventAggregator = eventAggregator;
            HistoryScrollChangedCommand = new DelegateCommand<object>(p =>
            {
                // Paging waits until the first load has produced a list; if that load failed,
                // PlanHistoryLst stays null and scrolling never requests more.
                if (Loading.CanUpdateData && PlanHistoryLst != null && UIHelper.IsScrollToBottom(p))
                {
                    Loading.IsLoadingMore = true;
                    // The pre-increment advances the shared page counter before the request, so
                    // each scroll asks for the page after the last one fetched.
                    FbInterface.Order_listAsync(++Loading.IndexPage, Loading.Pagelimit).ContinueWith(t =>
                    {
                        var histories = IFHandle.Analyze<List<OrderHistoryModel>>(t.Result, out CodeMsgModel msgmodel, "order_list");
                        if (histories?.Count > 0)
                        {
                            // The bound collection is changed on the dispatcher, as ContinueWith
                            // runs off the UI thread.
                            System.Windows.Application.Current.Dispatcher.Invoke(() => PlanHistoryLst.AddRange(histories));
                        }
                        else
                        {
                            // An empty or failed page sets IsLastPage; IsLoadingMore is cleared
                            // afterwards in both cases.
                            Loading.IsLastPage = true;
                        }
                        Loading.IsLoadingMore = false;
                    });
                }
            });
        }

        /// <summary>
        /// Both false, so each visit gets a fresh instance and paging restarts with a new Loading
        /// and an empty list.
        /// </summary>
        public bool KeepAlive => false;
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new Dictionary<string, object>()
            {
                {"Title","History" }
            }));
            Loading.IsLoading = true;
            // The first page also goes through ++IndexPage, so the scroll handler continues from
            // the page after this one.
            FbInterface.Order_listAsync(++Loading.IndexPage, Loading.Pagelimit).ContinueWith(t =>
            {
                List<OrderHistoryModel> lstCollectModel = IFHandle.Analyze<List<OrderHistoryModel>>(t.Result, out CodeMsgModel msgmodel, "order_list");
                // A null result leaves PlanHistoryLst unset, but IsLoading is still cleared.
                if (lstCollectModel != null)
                {
                    PlanHistoryLst = new ObservableCollection<OrderHistoryModel>(lstCollectModel);
                }
                Loading.IsLoading = false;
            });
        }
    }
}
