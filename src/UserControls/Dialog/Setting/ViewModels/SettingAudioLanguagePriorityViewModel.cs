/*
 * Edits the order of audio download languages and can be shown two ways: as a modal dialog through
 * IDialogAware, or as a page navigated to inside the settings region. Both entry points set
 * IsDialogMode and reload the list from AudioLanguagePriorityHelper, and that flag decides how
 * Save and Close end. The list order is the priority, and Save writes the entries back in their
 * current order.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{
    internal class SettingAudioLanguagePriorityViewModel : BindableBase, INavigationAware, IDialogAware, IRegionMemberLifetime
    {
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// True only while opened as a dialog. OnDialogOpened sets it and OnNavigatedTo clears it,
        /// and both the command and SaveAndClose read it.
        /// </summary>
        private bool _isDialogMode;
        public bool IsDialogMode
        {
            get => _isDialogMode;
            private set => SetProperty(ref _isDialogMode, value);
        }

        private ObservableCollection<AudioLanguagePriorityItem> _languages = new ObservableCollection<AudioLanguagePriorityItem>();
        public ObservableCollection<AudioLanguagePriorityItem> Languages
        {
            get => _languages;
            set => SetProperty(ref _languages, value);
        }

        public string Title { get; set; } = "Audio Download Language Priority";
        public DelegateCommand<object> ActionCommand { get; }

        public bool KeepAlive => false;

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            IsDialogMode = true;
            LoadLanguages();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext) { return false; }

        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            IsDialogMode = false;
            // In page mode the settings host shows Title as its heading; dialog mode does not
            // publish it.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new Dictionary<string, object>() { { "Title", Title } }));
            LoadLanguages();
        }

        public SettingAudioLanguagePriorityViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            ActionCommand = new DelegateCommand<object>((p) =>
            {
                // Parameters other than "Save" and "Close" are ignored, and "Close" does nothing
                // in page mode.
                if (p.Equals("Save"))
                {
                    SaveAndClose();
                }
                else if (p.Equals("Close") && IsDialogMode)
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                }
            });
        }

        private void LoadLanguages()
        {
            // Each pair from the helper becomes one item, with the key as Name and the value as
            // Code, keeping the helper's order. A new collection is assigned so SetProperty
            // notifies the view.
            Languages = new ObservableCollection<AudioLanguagePriorityItem>(AudioLanguagePriorityHelper.GetCurrentPriority().Select(x => new AudioLanguagePriorityItem
            {
                Name = x.Key,
                Code = x.Value
            }));
        }

        private void SaveAndClose()
        {
            // Maps items back to pairs in the list's current order, so any reordering the view
            // made to Languages is what gets saved.
            AudioLanguagePriorityHelper.SavePriority(Languages.Select(x => new KeyValuePair<string, string>(x.Name, x.Code)));

            if (IsDialogMode)
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            else
            {
                // In page mode there is no dialog to close, so the settings host is asked to go
                // back in its journal.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new Dictionary<string, object>() { { "Journal", "GoBack" } }));
            }
        }
    }
}
