/*
 * Backs the "High Speed Flow" settings page: each visit publishes the title, queries the user's
 * traffic data, and exposes the parsed result through Flow.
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

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{
    class SettingSpaceSpeedFlowViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {

        private FlowLimitModel _flow;
        public FlowLimitModel Flow
        {
            get { return _flow; }
            set { SetProperty(ref _flow, value); }
        }

        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public SettingSpaceSpeedFlowViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            this._dialog = dialog;
            this._eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Both false, so every visit builds a new instance and Flow starts out null.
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
                {"Title","High Speed Flow" }
            }));
            FbInterface.User_traffic_queryAsync().ContinueWith(t =>
            {
                var model = IFHandle.Analyze<FlowLimitModel>(t.Result, out CodeMsgModel msgmodel);
                // A null parse result leaves Flow unchanged, which on a fresh page means it stays
                // null.
                if (model != null)
                {
                    Flow = model;
                }
            });
        }
    }
}
