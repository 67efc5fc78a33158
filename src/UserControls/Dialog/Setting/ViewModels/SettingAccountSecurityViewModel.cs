/*
 * View model for a settings page that publishes its title to PrismManager.SettingViewModel
 * subscribers on each navigation to it; it keeps no state beyond its injected services.
 */
using System.Collections.Generic;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using IEventAggregator = Prism.Events.IEventAggregator;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{
    class SettingAccountSecurityViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region global
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public SettingAccountSecurityViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
        }
        #endregion

        #region IRegionMemberLifetime
        /// <summary>
        /// False makes the region drop this instance when it is navigated away from, so a fresh one
        /// is built on each visit.
        /// </summary>
        public bool KeepAlive => false;
        #endregion

        #region INavigationAware
        /// <summary>
        /// False stops navigation from reusing an existing instance.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Sends "Account Security" under the "Title" key to subscribers filtering on
        /// PrismManager.SettingViewModel.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new Dictionary<string, object>
            {
                { "Title", "Account Security"},
            }));
        }
        #endregion

    }
}
