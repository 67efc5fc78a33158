/*
 * Hosts a dialog whose content is a navigation region, and turns messages from the views inside
 * that region into dialog actions. On opening, it creates a region name, publishes it under the
 * FilesView key, and navigates that region to the view named by the "value" parameter. After that,
 * child views publish messages keyed FilesViewModel to set the title, move the region to another
 * view, or close the dialog with a result. After each navigation, Journal holds the region's
 * journal so that the Return command can step back. Closing unsubscribes this view model and tells
 * the view side to unsubscribe as well.
 */
using System;
using System.Collections.Generic;
using ObroLio.Resources;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using ObroLio.Resources.Helper;
using Newtonsoft.Json;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;

namespace ObroLio.Resources.UserControls.Dialog.Files.ViewModels
{
    internal class FilesViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;

        public FilesViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, IDialogService dialog)
        {
            _dialog = dialog;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            // The filter passes on only messages whose key equals FilesViewModel. The handler runs
            // on the publishing thread, and passing false keeps only a weak reference to this
            // subscriber.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.FilesViewModel));


            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("Close"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }
                else if (p.Equals("Return"))
                {
                    Journal?.GoBack();
                    // Assigning the same journal again makes the setter raise PropertyChanged, so
                    // bindings that read the journal, such as whether going back is possible,
                    // re-evaluate after GoBack.
                    Journal = Journal;
                }
            });
        }

        public DelegateCommand<object> StateSwitchCommand { get; set; }

        private IRegionNavigationJournal _journal;
        public IRegionNavigationJournal Journal
        {
            get => _journal;
            set
            {
                // Assigning the same instance still notifies, because SetProperty on its own stays
                // silent when the value is unchanged.
                if (_journal == value)
                    RaisePropertyChanged(nameof(Journal));
                else
                    SetProperty(ref _journal, value, nameof(Journal));
            }
        }

        private string _title = string.Empty;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public event Action<IDialogResult> RequestClose;
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesView, new()
            {
                ["Unsubscribe"] = null
            }));

        }

        private string RegionName
        {
            get;
            set;
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Each opening takes the next number from the shared counter, e.g. a count of 3 gives
            // "Region4", so dialogs that are open at the same time get distinct region names.
            RegionName = $"Region{++App.GlobalVariable.RegionCount}";

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FilesView, new()
            {
                ["RegionName"] = RegionName,
            }));

            var value = parameters.GetValue<string>("value");
            if (value != null)
            {
                var navigationParameters = new NavigationParameters();
                // Every dialog parameter, including "value" itself, is passed on to the target
                // view as a navigation parameter.
                foreach (var key in parameters.Keys)
                {
                    navigationParameters.Add(key, parameters.GetValue<object>(key));
                }

                _regionManager.RequestNavigate(RegionName, value, (arg) =>
                {
                    // The journal comes from the navigation result and is null when the result
                    // carries no navigation service.
                    Journal = arg.Context.NavigationService?.Journal;
                }, navigationParameters);
            }
        }
        private void OnMessageReceived(KeyDictionary message)
        {
            var dict = message.Value;

            if (dict != null)
            {
                // The branches are exclusive and are checked in this order, so a message carrying
                // both "Title" and "RequestClose" only sets the title.
                if (dict.GetValueOrDefault("Title") is string currentTitle)
                {
                    Title = currentTitle;
                }
                else if (dict.GetValueOrDefault("RequestClose") is ButtonResult result)
                {
                    var navigationParameters = new DialogParameters();
                    // All entries, including the "RequestClose" key itself, become dialog result
                    // parameters, so the opener reads the chosen item from "value".
                    foreach (var key in dict)
                    {
                        navigationParameters.Add(key.Key, key.Value);
                    }

                    RequestClose?.Invoke(new DialogResult(result, navigationParameters));
                }
                else if (dict.GetValueOrDefault("FilesNavigation") is string navigationid)
                {
                    var navigationParameters = new NavigationParameters();
                    foreach (var key in dict)
                    {
                        navigationParameters.Add(key.Key, key.Value);
                    }

                    // Navigates the same region again, passing the message's entries, such as
                    // FileInfo and Catalog, as parameters. Each navigation is recorded in the
                    // journal that Return walks back through.
                    _regionManager.RequestNavigate(RegionName, navigationid, (arg) =>
                    {
                        Journal = arg.Context.NavigationService?.Journal;
                    }, navigationParameters);
                }
            }

        }
    }
}
