/*
 * Hosts the settings dialog, whose pages are shown in a navigation region that gets a fresh name
 * on each opening. Opening publishes the region name to the view and optionally navigates to a
 * requested page. Page navigations store the region's journal so Return can go back. Pages talk to
 * it through MessageSentEvent messages keyed to this view model, which set the title or ask for a
 * back step. Closing unsubscribes, saves the settings, writes the sync host snapshot and asks the
 * cloud process to reload its configuration.
 */
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Windows;


namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{
    class SettingViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        private IRegionNavigationJournal _journal;
        private string _title;              // 窗口标题
        public event Action<IDialogResult> RequestClose;


        public SettingViewModel(IEventAggregator eventAggregator, IRegionManager regionManager,IDialogService dialog)
        {
            _dialog = dialog;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            // Only messages keyed to this view model reach the handler, which is called on the
            // publisher's thread. The false argument keeps a weak reference to the subscriber, and
            // OnDialogClosed removes it.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived,ThreadOption.PublisherThread,false, d => d.Key.Equals(PrismManager.SettingViewModel));
            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("Close")) RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                if (p.Equals("Return")) 
                { 
                    Journal?.GoBack();
                    // Re-assigning the same journal raises PropertyChanged anyway (see the
                    // setter), so bindings re-read the journal after GoBack has changed it.
                    Journal = Journal;
                }
            });

            PageNavigateCommand = new DelegateCommand<object>(o =>
            {
                _regionManager.RequestNavigate(RegionName, $"{o}", arg =>
                {
                    Journal = arg.Context.NavigationService?.Journal;
                });
            });

        }

        public DelegateCommand<object> StateSwitchCommand { get; set; }
        public DelegateCommand<object> PageNavigateCommand { get; set; }
        public IRegionNavigationJournal Journal
        {
            get => _journal;
            set
            {
                // SetProperty raises nothing when the value is unchanged, so this branch raises
                // the notification explicitly.
                if (_journal == value)
                {
                    RaisePropertyChanged("Journal");
                }
                else
                {
                    SetProperty(ref _journal, value);
                }
            }
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
            
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingView, new Dictionary<string, object>()
            {
                { "Unsubscribe", null}
            }));

            // Stores this device's open_udid in the settings before they are serialized and saved
            // below.
            App.GlobalVariable.SettingConstant.Sync_open_udid = App.GlobalVariable.Device.open_udid;


            UserInfoDatabase.SetItem(nameof(App.GlobalVariable.SettingConstant), JsonConvert.SerializeObject(App.GlobalVariable.SettingConstant));
            SyncHostSnapshotWriter.TryWrite();
            // 关闭设置面板时，触发 Cloud 重新加载配置
            try
            {
                // Any failure to reach the cloud process is swallowed, so closing the dialog still
                // completes.
                new AppPipe().EnsureCloudRunningAndSend(new List<string> { "FoxBoxConfig:Reload" }, true);
            }
            catch { }
        }

        private string RegionName { get; set; }
        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Increments the shared counter first, so each opening gets a new name: a count of 3
            // yields "Region4".
            RegionName = $"Region{++App.GlobalVariable.RegionCount}";
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingView, new Dictionary<string, object>()
            {
                { "RegionName", RegionName}
            }));

            // Without a "value" parameter no page is navigated to, and Journal keeps its previous
            // value.
            var viewName = parameters.GetValue<string>("value");

            if (viewName != null)
            {
                _regionManager.RequestNavigate(RegionName, viewName, arg =>
                {
                    Journal = arg.Context.NavigationService?.Journal;
                });
            }

        }

        private void OnMessageReceived(KeyDictionary message)
        {
            var dictionary = message.Value;

            if (dictionary is null)
                return;

            // A Title entry takes priority: the message is not checked for "Journal" afterwards.
            if (dictionary.GetValueOrDefault("Title") is string title)
            {
                Title = title;
                return;
            }

            if (dictionary.ContainsKey("Journal"))
            {
                StateSwitchCommand?.Execute("Return");
            }

        }
    }
}
