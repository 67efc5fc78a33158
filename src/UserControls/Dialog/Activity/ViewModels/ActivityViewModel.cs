/*
 * Hosts activity screens inside a dialog whose content region gets a fresh name each time it
 * opens. OnDialogOpened builds that name, publishes it to ActivityView so its content control
 * registers as the region, then navigates the region to the view named by the "value" parameter,
 * forwarding every dialog parameter. Screens inside the region send MessageSentEvent messages
 * keyed to this view model to change the title or close the dialog. ActivityHandleCommand either
 * opens a share list inside the region or closes the dialog and opens a comment dialog or file
 * details elsewhere. Closing unsubscribes this view model, tells the view to unsubscribe, and
 * sends an "UnreadCount" message to the file-info header.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.Activity.ViewModels
{
    class ActivityViewModel : BindableBase, IDialogAware
    {
        #region 属性

        private readonly IDialogService _dialog;

        private readonly IRegionManager _regionManager;

        private readonly IEventAggregator _eventAggregator;

        private IRegionNavigationJournal _journal;

        public DelegateCommand<object> StateSwitchCommand { get; set; }

        public DelegateCommand<object> ActivityHandleCommand { get; set; }

        /// <summary>
        /// Journal of the region's navigation service, used by the "Return" command to go back.
        /// </summary>
        public IRegionNavigationJournal Journal
        {
            get { return _journal; }
            set
            {
                // Assigning the same instance still raises PropertyChanged, because going back
                // changes the journal's state but not its reference, and bindings must re-read it.
                if (_journal == value)
                {
                    RaisePropertyChanged();
                    return;
                }
                SetProperty(ref _journal, value);
            }
        }

        private string _title = string.Empty;

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        #endregion 属性

        public ActivityViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, IDialogService dialog)
        {
            #region 赋值

            _dialog = dialog;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            #endregion 赋值

            #region 订阅Prism全局消息

            // Only messages keyed to ActivityViewModel reach this handler, which runs
            // synchronously on the publisher's thread. With keepSubscriberReferenceAlive set to
            // false the event holds the subscriber weakly, and OnDialogClosed removes it
            // explicitly.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.ActivityViewModel));

            #endregion 订阅Prism全局消息

            #region Prism命令

            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("Close"))
                {
                    RequestClose?.Invoke(new DialogResult() { Result = ButtonResult.No });
                }
                else if (p.Equals("Return"))
                {
                    Journal?.GoBack();
                    // Self-assignment relies on the setter above to raise PropertyChanged after
                    // GoBack.
                    Journal = Journal;
                }
            });

            ActivityHandleCommand = new DelegateCommand<object>(p =>
            {
                if (p is ActivityShareModel model)
                {
                    // The share is marked read in the local model before any navigation.
                    model.is_read = 1;

                    #region 根据文件操作跳不同类型文件浏览器

                    // More than one operation today keeps the dialog open and lists them in its
                    // own region; for example, operator_today_total of 3 opens
                    // ActivityLstShareView, while 1 or 0 closes the dialog and opens the single
                    // target.
                    if (model.operator_today_total > 1)
                    {
                        _regionManager.RequestNavigate(RegionName, PrismManager.ActivityLstShareView,
                            args =>
                            {
                                // Capturing the journal here lets "Return" go back from the share
                                // list.
                                Journal = args.Context.NavigationService?.Journal;
                            },
                            new NavigationParameters { { "activity", model } });
                    }
                    else
                    {
                        // The dialog closes before the target opens, so the target appears outside
                        // it.
                        RequestClose?.Invoke(new DialogResult() { Result = ButtonResult.No });
                        switch (model.type)
                        {
                            case ActivityType.file_comment:
                                _dialog.ShowDialog(PrismManager.CommentView, new DialogParameters { { "Detail", model } });
                                break;

                            case ActivityType.at:
                            case ActivityType.add:
                            case ActivityType.transfer:
                            case ActivityType.invite:
                            case ActivityType.move:
                            case ActivityType.link_invite:
                            case ActivityType.rename:
                                // File details open in the main content region for the share's
                                // fid.
                                _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView,
                                   args =>
                                   {
                                       // Once navigation finishes, the journal of the file-info
                                       // region goes to the main window view model in a "Journal"
                                       // message.
                                       _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>
                                       {
                                           {"Journal", args.Context.NavigationService.Journal },
                                       }));
                                   },
                                  new NavigationParameters { { "Unknown", new FileInfoModel { fid = model.fid }  } });
                                break;

                            case ActivityType.delete:
                                // A deletion opens file details for share_fid instead of fid.
                                _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView,
                                    args =>
                                    {
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>
                                    {
                                        {"Journal", args.Context.NavigationService.Journal },
                                    }));
                                    },
                                    new NavigationParameters { { "Unknown", new FileInfoModel { fid = model.share_fid }  } });

                                break;

                            // Any other type only closes the dialog and opens nothing.
                            default:
                                break;
                        }
                    }

                    #endregion 根据文件操作跳不同类型文件浏览器
                }
            });

            #endregion Prism命令
        }

        #region Prism导航

        #region IDialogAware

        public event Action<IDialogResult>? RequestClose;

        public bool CanCloseDialog() => true;

        /// <summary>
        /// Set on each opening and read by ActivityHandleCommand, so it is only valid after
        /// OnDialogOpened.
        /// </summary>
        private string RegionName { get; set; }

        public void OnDialogClosed()
        {
            // Removes this handler so a closed dialog no longer reacts to title or close messages.
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);

            // The view holds its own subscription, so it is asked to drop it here.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ActivityView, new Dictionary<string, object>
            {
                {"Unsubscribe", null! }
            }));

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderViewModel, new Dictionary<string, object>
            {
                {"UnreadCount", null! }
            }));
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The prefix increment gives every opening a new name; for example, RegionCount 4
            // becomes 5 and the name is "Region5", so it cannot clash with a region already
            // registered.
            RegionName = $"Region{++App.GlobalVariable.RegionCount}";
            // The view handles this synchronously on this thread, so its control is registered
            // under the new name before RequestNavigate runs below.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ActivityView, new Dictionary<string, object>
            {
                { "RegionName",RegionName}
            }));

            // Navigation happens only when "value" is a string naming the target view; otherwise
            // the region stays empty.
            if (parameters.GetValue<string>("value") is { } data)
            {
                var param = new NavigationParameters();
                // Every dialog parameter, "value" included, is copied into the navigation
                // parameters for the target view.
                foreach (var key in parameters.Keys)
                    param.Add(key, parameters.GetValue<object>(key));

                _regionManager.RequestNavigate(RegionName, data,
                        args =>
                        {
                            Journal = args.Context.NavigationService?.Journal;
                        }, param);
            }
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            var parameters = message.Value;
            if (parameters is null)
                return;
            // "Title" is checked first, so a message that carries both keys only sets the title.
            if (parameters.GetValueOrDefault("Title") is string title)
            {
                Title = title;
            }
            else if (parameters.GetValueOrDefault("RequestClose") is ButtonResult button)
            {
                IDialogParameters? param = new DialogParameters();
                // All entries, the "RequestClose" key included, become result parameters for
                // whoever opened the dialog.
                foreach (var key in parameters)
                    param.Add(key.Key, key.Value);
                RequestClose?.Invoke(new DialogResult(button, param));
            }
        }

        #endregion IDialogAware

        #endregion Prism导航
    }
}
