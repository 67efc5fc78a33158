/*
 * Drives the main window. When the window loads it runs the app initialization, restores the
 * stored user or asks for a login, fills the menu, header and content regions, and then replays
 * queued startup events. It talks to other views through MessageSentEvent messages, each a keyed
 * dictionary. It publishes layout flags such as the column visibility and the catalogue index, and
 * it receives window state, journal, panel and skin-loading messages aimed at its own key. Shared
 * state lives in App.GlobalVariable: the signed-in user, the sync flags and the startup events.
 * The two side-drag commands share one pair of captured points, and the four drag-and-drop
 * commands share one COM drop helper.
 */
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Dialog.Channel.ViewModels;
using ObroLio.Views;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace ObroLio.ViewModels
{
    internal class FebMainWindowViewModel : BindableBase
    {
        /// <summary>
        /// Every command is built here as a lambda. The side-drag commands capture the local points
        /// pre and cur, and the drag commands capture the local ddHelper, so that state lives only
        /// in these closures.
        /// </summary>
        public FebMainWindowViewModel(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            // The filter lets only messages keyed to this view model reach OnMessageReceived.
            // PublisherThread runs the handler on whatever thread published, and passing false
            // keeps only a weak reference to the subscriber.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                msg => { return msg.Key.Equals(PrismManager.FebMainWindowViewModel); });
            // The parameter chooses the action: "Loaded" runs startup, "GoBack" and "GoForward"
            // move through the content journal, and any other value is only acted on when it is a
            // width change of the window.
            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("Loaded"))
                {
                    // Startup is queued on the UI dispatcher, so the dialogs, the region
                    // navigation and the global state below are all touched from the UI thread.
                    Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        // When the local cache needs an upgrade, InitializationTask is started
                        // while the parameters are built and is handed to the modal loading
                        // dialog, which shows the migration message. ShowDialog blocks until that
                        // dialog closes. Otherwise the task is simply awaited.
                        if (DataBaseHelper.NeedsLocalCacheSecurityUpgrade())
                        {
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                            {
                                { "task", InitializationTask() },
                                { "cancelable", false },
                                { "message", Lang.LocalDataMigrating }
                            }, null);
                        }
                        else
                        {
                            await InitializationTask();
                        }

                        // Opens the modal login dialog. Prism calls the callback when the dialog
                        // closes, so any login result is applied before the session check further
                        // down runs.
                        Action loginViewOpen = () =>
                        {
                            _dialog.ShowDialog(PrismManager.LoginView, arg =>
                            {
                                // Any result other than Yes, including closing the dialog, exits
                                // the application.
                                if (arg.Result != ButtonResult.Yes)
                                {
                                    ControlCommands.ExitCommand.Execute();
                                    return;
                                }

                                var loggedInUser = arg.Parameters.GetValue<UserInfoModel>("value");
                                // A login without a session_key is rejected with a tooltip, and
                                // UserInfo is left unset. The later session check then skips
                                // region navigation and cloud setup.
                                if (string.IsNullOrEmpty(loggedInUser?.session_key))
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                    {
                                        { "Msg", new CodeMsgModel { code = -1, msg = "Login succeeded but session_key is missing. Please try again." } }
                                    }, null);
                                    return;
                                }

                                App.GlobalVariable.UserInfo = loggedInUser;
                                // Both region flags use exact, case-sensitive string matches. A
                                // region value that matches neither leaves both IsChina and IsTest
                                // false.
                                App.GlobalVariable.IsChina =
                                    App.GlobalVariable.UserInfo.region.Equals("china");
                                App.GlobalVariable.IsTest =
                                    App.GlobalVariable.UserInfo.region.Equals("snowtop");
                                App.GlobalVariable.SettingConstant.Sync_uid = App.GlobalVariable.UserInfo.uid_v2;
                                App.GlobalVariable.SettingConstant.Sync_uid_org = App.GlobalVariable.UserInfo.uid_org.ToString();
                                // The user is saved under the "UserInfo" key, which is the same
                                // key read back on the next start. That lets the next launch skip
                                // the login dialog.
                                UserInfoDatabase.SetItem("UserInfo",
                                    ObroLio.Resources.Interface.IFHandle.Standard(App.GlobalVariable.UserInfo));
                                // Sets VIP and sync state and sets up the cloud for the account
                                // that just signed in.
                                ApplyLogin();
                            });
                        };

                        // A stored user is accepted only if it is present, not blank, parses, and
                        // has a uid_org greater than zero. In every other case the login dialog
                        // opens.
                        var item = UserInfoDatabase.GetItem("UserInfo");
                        UserInfoModel userInfoModel;
                        if (item != null && !string.IsNullOrWhiteSpace(item))
                        {
                            userInfoModel = ObroLio.Resources.Interface.IFHandle.Analyze<UserInfoModel>(item, out var codeMsgModel);
                            if (userInfoModel != null && userInfoModel.uid_org > 0)
                            {
                                App.GlobalVariable.UserInfo = userInfoModel;
                                App.GlobalVariable.SettingConstant.Sync_uid =
                                    App.GlobalVariable.UserInfo.uid_v2;
                                App.GlobalVariable.SettingConstant.Sync_uid_org =
                                    App.GlobalVariable.UserInfo.uid_org.ToString();
                                // When CheckSessionOnStartup returns true, ForceReLogin runs and
                                // the server refresh is skipped. Otherwise the user record is
                                // fetched again from the server.
                                if (TokenRefreshHelper.CheckSessionOnStartup())
                                {
                                    TokenRefreshHelper.ForceReLogin();
                                }
                                else
                                {
                                    var userInfoResponse = await FbInterface.User_infoAsync();
                                    var refreshedInfo = ObroLio.Resources.Interface.IFHandle.Analyze<UserInfoModel>(userInfoResponse, out _, "info");
                                    // A refreshed record is passed to PreserveSessionFields
                                    // together with the stored record, then replaces the global
                                    // user and is saved. If the response does not parse and
                                    // IsDeviceLoggedOut matches it, a re-login is forced. If
                                    // neither holds, the stored user stays in place.
                                    if (refreshedInfo != null)
                                    {
                                        TokenRefreshHelper.PreserveSessionFields(refreshedInfo, userInfoModel);
                                        App.GlobalVariable.UserInfo = refreshedInfo;
                                        App.GlobalVariable.SettingConstant.Sync_uid = App.GlobalVariable.UserInfo.uid_v2;
                                        App.GlobalVariable.SettingConstant.Sync_uid_org =
                                            App.GlobalVariable.UserInfo.uid_org.ToString();
                                        UserInfoDatabase.SetItem("UserInfo", ObroLio.Resources.Interface.IFHandle.Standard(refreshedInfo));
                                    }
                                    else if (TokenRefreshHelper.IsDeviceLoggedOut(userInfoResponse))
                                    {
                                        TokenRefreshHelper.ForceReLogin();
                                    }
                                }

                                // The null-conditional makes IsVip false when no user is set at
                                // this point. IsSyncStart is derived from IsSyncStop so that the
                                // two flags stay opposite.
                                IsVip = App.GlobalVariable.UserInfo?.is_vip == 1;
                                IsSyncStop = App.GlobalVariable.SettingConstant.IsSyncStop;
                                IsSyncStart = !IsSyncStop;
                            }
                            else
                            {
                                loginViewOpen();
                            }
                        }
                        else
                        {
                            loginViewOpen();
                        }

                        // Navigation happens only for a user with a session_key, whether that user
                        // was restored, refreshed or has just logged in. Each region receives that
                        // same user object through a message once its navigation completes.
                        if (App.GlobalVariable.UserInfo != null && !string.IsNullOrEmpty(App.GlobalVariable.UserInfo.session_key))
                        {
                            var signedIn = App.GlobalVariable.UserInfo;
                            _regionManager.RequestNavigate(PrismManager.FileInfoMenuViewRegionName, PrismManager.FileInfoMenuView, _ =>
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel,
                                    new Dictionary<string, object>
                                    {
                                        { "UserInfo", signedIn }
                                    }));
                            });

                            _regionManager.RequestNavigate(PrismManager.FileInfoHeaderViewRegionName, PrismManager.FileInfoHeaderView, _ =>
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderViewModel,
                                    new Dictionary<string, object>
                                    {
                                        { "UserInfo", signedIn }
                                    }));
                            });

                            _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoRecentView, args =>
                            {
                                // The content region's journal is kept. Its setter also publishes
                                // the catalogue index for the recent view to the menu.
                                Journal = args.Context.NavigationService.Journal;
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoRecentViewModel,
                                    new Dictionary<string, object>
                                    {
                                        { "UserInfo", signedIn }
                                    }));
                            });

                            // The device call is started and not awaited, so startup goes on
                            // without its result.
                            FbInterface.DeviceAsync();
                            AppPipe.EnsureCloudForCurrentAccount();
                        }

                        // IsLoaded is set before the queued startup events are handled. Those
                        // events are then dispatched in list order; types other than "Browser" and
                        // "Notification" are ignored.
                        App.GlobalVariable.IsLoaded = true;
                        if (App.GlobalVariable.StartEvent.Any())
                        {
                            foreach (var startEvent in App.GlobalVariable.StartEvent)
                            {
                                if (startEvent.type.Equals("Browser"))
                                {
                                    StartupEventArgsHandle(startEvent.parameter);
                                }
                                else if (startEvent.type.Equals("Notification"))
                                {
                                    NotificationHandle(startEvent.parameter);
                                }
                            }
                        }
                        else
                        {
                            if (Assembly.GetExecutingAssembly().GetName().Version <
                                new Version(App.GlobalVariable.ServerVariable.new_version))
                                _dialog.ShowDialog(PrismManager.UpdateView);
                        }
                    });
                }
                else if (p.Equals("GoBack"))
                {
                    Journal?.GoBack();
                    // The value is assigned to itself on purpose. The setter raises
                    // PropertyChanged even for the same reference and publishes the catalogue
                    // index again for the entry just reached.
                    Journal = Journal;
                }
                else if (p.Equals("GoForward"))
                {
                    Journal?.GoForward();
                    Journal = Journal;
                }
                else
                {
                    // The metadata panel collapses automatically only when the width changed, no
                    // manual drag has set IsManual, and no panel suppression is active. For
                    // example, a new width of 1000 gives IsInRight true, and a width of 1200 gives
                    // false.
                    if (p is SizeChangedEventArgs { WidthChanged: true } e && !IsManual && !_metadataPanelSuppressed)
                    {
                        IsInRight = e.NewSize.Width < 1080;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindow,
                            new Dictionary<string, object>
                            {
                                { "ColumnDefinitionMetadata", IsInRight }
                            }));
                    }
                }
            });

            // These two points are shared by both side-drag commands. pre holds the last position
            // seen, and cur holds the current position while the left button is held down.
            var pre = new Point();
            var cur = new Point();
            RetractSideLeftCommand = new DelegateCommand<object>(p =>
            {
                if (p is MouseEventArgs e)
                {
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        cur = e.GetPosition(null);
                        // Moving left while pressed gives true. For example, pre.X 300 and cur.X
                        // 280 give IsInLeft true. A move to the right or no move at all gives
                        // false.
                        IsInLeft = pre.X > cur.X;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindow,
                            new Dictionary<string, object>
                            {
                                { "ColumnDefinitionMenu", IsInLeft }
                            }));
                        // pre follows every pressed move, so each step is compared with the
                        // previous event. When the button is not pressed, pre is reset to the
                        // pointer position so that the next press starts from that point.
                        pre = cur;
                    }
                    else
                    {
                        pre = e.GetPosition(null);
                    }
                }
            });
            RetractSideRightCommand = new DelegateCommand<object>(p =>
            {
                if (p is MouseEventArgs e)
                {
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        // A manual drag sets IsManual. From then on, window width changes no
                        // longer recompute IsInRight unless something else clears IsManual.
                        IsManual = true;
                        cur = e.GetPosition(null);
                        // Moving right while pressed gives true. For example, pre.X 500 and cur.X
                        // 520 give IsInRight true.
                        IsInRight = pre.X < cur.X;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindow,
                            new Dictionary<string, object>
                            {
                                { "ColumnDefinitionMetadata", IsInRight }
                            }));
                        pre = cur;
                    }
                    else
                    {
                        pre = e.GetPosition(null);
                    }
                }
                else
                {
                    // Any parameter that is not a mouse event resets the metadata column to its
                    // open state and publishes that change.
                    IsInRight = false;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindow,
                        new Dictionary<string, object>
                        {
                            { "ColumnDefinitionMetadata", IsInRight }
                        }));
                }
            });

            // One drop-target helper is shared by all four drag commands, so DragEnter, DragOver,
            // DragLeave and Drop go to the same instance in that order during a drag.
            IDropTargetHelper ddHelper = new DragDropHelper();
            DragEnterCommand = new DelegateCommand<object>(p =>
            {
                if (p is DragEventArgs e)
                {
                    try
                    {
                        e.Effects = DragDropEffects.Copy;
                        e.Handled = true;

                        // WPF positions are in device-independent units relative to the window.
                        // The helper needs integer screen pixels, so each position is converted
                        // with PointToScreen and then truncated.
                        var screenPt = (Point)((Visual)Application.Current.MainWindow)
                            .PointToScreen(e.GetPosition(Application.Current.MainWindow));
                        var pt = new DataObjectUtilities.POINT { x = (int)screenPt.X, y = (int)screenPt.Y };

                        // The COM helper gets the window handle and the drag data cast to the COM
                        // IDataObject interface. Any exception at this point is swallowed, so the
                        // drag still shows the Copy effect.
                        ddHelper.DragEnter(new WindowInteropHelper(Application.Current.MainWindow).Handle,
                            (IDataObject)e.Data, ref pt, (int)e.Effects);
                    }
                    catch
                    {
                        /* not supported, ignore */
                    }
                }
            });
            DragLeaveCommand = new DelegateCommand<object>(p =>
            {
                // Leave only tells the helper to end its drag feedback. The effects are not
                // changed.
                if (p is DragEventArgs) ddHelper.DragLeave();
            });
            DragOverCommand = new DelegateCommand<object>(p =>
            {
                if (p is DragEventArgs e)
                {
                    e.Effects = DragDropEffects.Copy;
                    var screenPt = (Point)((Visual)Application.Current.MainWindow)
                        .PointToScreen(e.GetPosition(Application.Current.MainWindow));
                    var pt = new DataObjectUtilities.POINT { x = (int)screenPt.X, y = (int)screenPt.Y };
                    // Over reports each position to the helper with the Copy effect.
                    ddHelper.DragOver(ref pt, (int)e.Effects);
                }
            });
            DropCommand = new DelegateCommand<object>(p =>
            {
                if (p is DragEventArgs e)
                {
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;

                    var screenPt = (Point)((Visual)Application.Current.MainWindow)
                        .PointToScreen(e.GetPosition(Application.Current.MainWindow));
                    var pt = new DataObjectUtilities.POINT { x = (int)screenPt.X, y = (int)screenPt.Y };

                    // Drop hands the final position and data to the helper. Like DragOver, it has
                    // no exception handler.
                    ddHelper.Drop((IDataObject)e.Data, ref pt, (int)e.Effects);
                }
            });
        }

        // After a login, fresh or forced (TokenRefreshHelper): the account's VIP and sync state, and its cloud.
        internal void ApplyLogin()
        {
            // UserInfo is read without a null check, so callers must set
            // App.GlobalVariable.UserInfo before calling this method.
            IsVip = App.GlobalVariable.UserInfo.is_vip == 1;
            IsSyncStop = App.GlobalVariable.SettingConstant.IsSyncStop;
            IsSyncStart = !IsSyncStop;
            AppPipe.EnsureCloudForCurrentAccount();
        }

        public IRegionNavigationJournal Journal
        {
            get => _journal;
            set
            {
                // SetProperty raises nothing when the value is unchanged, so the same journal
                // raises PropertyChanged explicitly. That refreshes bindings after GoBack or
                // GoForward, which move through the same journal object.
                if (_journal == value)
                    RaisePropertyChanged(nameof(Journal));
                else
                    SetProperty(ref _journal, value, nameof(Journal));
                // The current entry's original URI string is compared with the view member names
                // to pick the menu's catalogue index. Recent is 0, content is 1, every theater
                // view is 2, shared is 3, offline is 4 and recycle bin is 5. Starred is -1, search
                // is -2, and a null journal or any other view gives 0.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuView,
                    new Dictionary<string, object>
                    {
                        { "LstCatalogue", _journal?.CurrentEntry.Uri.OriginalString switch
                        {
                            nameof(PrismManager.FileInfoRecentView) => 0,
                            nameof(PrismManager.FileInfoContentView) => 1,
                            nameof(PrismManager.TheaterHomeView) or
                                nameof(PrismManager.TheaterMovieDetailView) or
                                nameof(PrismManager.TheaterTvDetailView) or
                                nameof(PrismManager.TheaterActorListView) or
                                nameof(PrismManager.TheaterActorDetailView) or
                                nameof(PrismManager.TheaterMediaListView) or
                                nameof(PrismManager.TheaterFavoriteView) or
                                nameof(PrismManager.TheaterFavoriteEditorView) or
                                nameof(PrismManager.TheaterMovieListListView) or
                                nameof(PrismManager.TheaterMovieListDetailView) or
                                nameof(PrismManager.TheaterMovieListRecommendView) or
                                nameof(PrismManager.TheaterMovieListEditorView) or
                                nameof(PrismManager.TheaterMovieListCoverView) or
                                nameof(PrismManager.TheaterMovieListMediaPickerView) or
                                nameof(PrismManager.TheaterMovieListCompilationListView) or
                                nameof(PrismManager.TheaterMovieListCompilationDetailView) or
                                nameof(PrismManager.TheaterMediaOfflineView) or
                                nameof(PrismManager.TheaterDownloadedFilesView) => 2,
                            nameof(PrismManager.FileInfoSharedView) => 3,
                            nameof(PrismManager.FileInfoOfflineView) => 4,
                            nameof(PrismManager.FileInfoRecycleBinView) => 5,
                            nameof(PrismManager.FileInfoStarredView) => -1,
                            nameof(PrismManager.FileInfoSearchView) => -2,
                            _ => 0
                        }
                        }
                    }));
            }
        }

        public WindowState WindowState
        {
            get => _windowState;
            set => SetProperty(ref _windowState, value, nameof(WindowState));
        }

        public bool IsInLeft
        {
            get => _isInLeft;
            set => SetProperty(ref _isInLeft, value, nameof(IsInLeft));
        }

        public bool IsInRight
        {
            get => _isInRight;
            set => SetProperty(ref _isInRight, value, nameof(IsInRight));
        }

        public bool IsVip
        {
            get => _is_vip;
            set => SetProperty(ref _is_vip, value, nameof(IsVip));
        }

        public bool IsSyncStart
        {
            get => _isSyncStart;
            set
            {
                SetProperty(ref _isSyncStart, value, nameof(IsSyncStart));
                // Both sync setters write the global IsSyncStop flag. Whichever setter runs last
                // decides the flag, so callers keep the two properties opposite.
                App.GlobalVariable.SettingConstant.IsSyncStop = !value;
            }
        }

        public bool IsSyncStop
        {
            get => _isSyncStop;
            set
            {
                SetProperty(ref _isSyncStop, value, nameof(IsSyncStop));
                App.GlobalVariable.SettingConstant.IsSyncStop = value;
            }
        }

        public bool IsSkinLoading
        {
            get => _isSkinLoading;
            set => SetProperty(ref _isSkinLoading, value, nameof(IsSkinLoading));
        }

        /// <summary>
        /// Set by a right-side drag and read by the width and panel logic, which leave IsInRight
        /// alone while it is true.
        /// </summary>
        public bool IsManual { get; set; }
        public DelegateCommand<object> StateSwitchCommand { get; set; }
        public DelegateCommand<object> RetractSideLeftCommand { get; set; }
        public DelegateCommand<object> RetractSideRightCommand { get; set; }

        public DelegateCommand<object> DragEnterCommand { get; set; }
        public DelegateCommand<object> DragLeaveCommand { get; set; }
        public DelegateCommand<object> DragOverCommand { get; set; }
        public DelegateCommand<object> DropCommand { get; set; }

        /// <summary>
        /// Only the first matching key in this order is handled: WindowState, BrowserActive, the
        /// main region name, Journal, WindowHide, HideMetadataPanel, ShowMetadataPanel,
        /// SkinLoading. Any other keys in the same message are ignored.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            var value = message.Value;
            if (value != null)
            {
                if (value.ContainsKey("WindowState"))
                {
                    var windowValue = value.GetValueOrDefault("WindowState");
                    // A WindowState value minimizes the window. Any other value toggles: Normal
                    // becomes Maximized, and both Maximized and Minimized become Normal.
                    if (windowValue is WindowState ws)
                    {
                        var _ = ws;
                        WindowState = WindowState.Minimized;
                    }
                    else
                        WindowState = WindowState == WindowState.Normal
                            ? WindowState.Maximized
                            : WindowState.Normal;
                }
                else if (value.ContainsKey("BrowserActive"))
                {
                    // Browser activation replays the parameters stored under "BrowserParameters".
                    // A missing or blank entry does nothing.
                    var strStartup = UserInfoDatabase.GetItem("BrowserParameters");
                    if (strStartup != null && !string.IsNullOrWhiteSpace(strStartup))
                    {
                        StartupEventArgsHandle(strStartup);
                    }
                }
                else
                {
                    // Under the main region key, only the string "Close" clears that region, and
                    // any other string does nothing. A value that is not a string, or no value,
                    // falls through to the journal and later checks.
                    var close = value.GetValueOrDefault(PrismManager.MainViewRegionName) as string;
                    if (close != null)
                    {
                        if (close.Equals("Close"))
                        {
                            _regionManager.Regions[PrismManager.MainViewRegionName].RemoveAll();
                        }
                    }
                    else
                    {
                        if (value.GetValueOrDefault("Journal") is IRegionNavigationJournal journal)
                        {
                            Journal = journal;
                        }
                        else
                        {
                            // The window is hidden, not closed, and only when the main window is a
                            // FebMainWindow.
                            if (value.ContainsKey("WindowHide"))
                            {
                                if (Application.Current.MainWindow is FebMainWindow window)
                                {
                                    window.Visibility = Visibility.Hidden;
                                }
                            }
                            else
                            {
                                if (value.ContainsKey("HideMetadataPanel"))
                                {
                                    SetMetadataPanelSuppressed(true);
                                }
                                else if (value.ContainsKey("ShowMetadataPanel"))
                                {
                                    SetMetadataPanelSuppressed(false);
                                }
                                else
                                {
                                    // A SkinLoading value that is not a bool, or no value, is
                                    // ignored.
                                    var loading = value.GetValueOrDefault("SkinLoading");
                                    if (loading is bool b)
                                    {
                                        IsSkinLoading = b;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void SetMetadataPanelSuppressed(bool suppressed)
        {
            // While suppression is active, width changes leave IsInRight alone. Suppressing always
            // sets IsInRight to true.
            _metadataPanelSuppressed = suppressed;
            if (suppressed)
            {
                IsInRight = true;
            }
            else if (!IsManual)
            {
                // Lifting suppression recomputes the state from the width only when there has been
                // no manual drag. Without a main window the width falls back to 1200, which gives
                // false. The state is published in every case, even when it is unchanged.
                var width = Application.Current.MainWindow?.ActualWidth ?? 1200;
                IsInRight = width < 1080;
            }

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindow,
                new Dictionary<string, object>
                {
                    { "ColumnDefinitionMetadata", IsInRight }
                }));
        }

        public void DialogWindowOpen(string view, DialogParameters parameters, Action<IDialogResult>? callback = null)
        {
            // The three channel views open modeless, so they can stay open next to the main
            // window. Upload-replace and article-edit open modal. Any other view name is ignored.
            if (view.Equals(PrismManager.ChannelMessageView) || view.Equals(PrismManager.ChannelArticleListView) || view.Equals(PrismManager.ChannelArticleDetailView))
            {
                _dialog.Show(view, parameters, callback);
                return;
            }

            if (view.Equals(PrismManager.TransferUploadReplaceView) || view.Equals(PrismManager.ChannelArticleEditView))
            {
                _dialog.ShowDialog(view, parameters, callback);
            }
        }

        public void StartupEventArgsHandle(string param)
        {
            // The parameter is split on both '&' and '?', and each piece on '='. The first part
            // becomes the key and the last part the value. For example, a string ending
            // "?shareid=abc&pwd=12" gives shareid→abc and pwd→12. A piece with no '=' maps to
            // itself, and "a=b=c" maps a→c.
            var values = param.Split(new[] { '&', '?' }).Select(
                x => x.Split('=')).ToDictionary(
                x => x.First(), x => x.Last());
            // Only share parameters are handled; anything else does nothing. The scheme marker
            // must match the test build flag, and the region marker must match the region flag. If
            // either does not match, a tooltip explains the mismatch and no request is sent.
            if (param.Contains("//share/?"))
            {
                if (param.Contains("rallatec://") != App.GlobalVariable.IsTest)
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        { "Msg", new CodeMsgModel { code = -1, msg = App.GlobalVariable.IsTest ? "You are using the Test version and cannot receive this linked file. Please switch the version and receive it." : "You are using the Official version and cannot receive this linked file. Please switch the version and receive it.", } }
                    }, null);
                }
                else if (param.Contains("china") != App.GlobalVariable.IsChina)
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        {
                            "Msg", new CodeMsgModel
                            {
                                code = -1, msg = App.GlobalVariable.IsChina ? "您正在使用中文版本，无法接收此链接文件。请切换版本并接收。" : "You are using the international version and cannot receive this linked file. Please switch the version and receive it."
                            }
                        }
                    }, null);
                }

                else if (values.TryGetValue("shareid", out var shareId))
                {
                    // pwd is optional and stays null when it is missing from the parameter.
                    values.TryGetValue("pwd", out var pwd);

                    // The query finishes off the UI thread. Its continuation returns to the
                    // dispatcher before showing any dialog.
                    FbInterface.File_share_queryAsync(shareId, pwd).ContinueWith(t => Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Share, user and first file are parsed in turn, and each step needs
                            // the one before it. codeMsgModel is reused, so the tooltip at the end
                            // shows the message from whichever parse ran last.
                            var shareLink = ObroLio.Resources.Interface.IFHandle.Analyze<ShareLinkModel>(t.Result, out var codeMsgModel, "share");
                            if (shareLink != null)
                            {
                                var user = ObroLio.Resources.Interface.IFHandle.Analyze<UserInfoModel>(t.Result, out codeMsgModel, "user");
                                if (user != null)
                                {
                                    var file = ObroLio.Resources.Interface.IFHandle.Analyze<List<FileInfoModel>>(t.Result, out codeMsgModel, "file_list")?.FirstOrDefault();
                                    if (file != null)
                                    {
                                        // Every open dialog window is closed before the receive
                                        // dialog opens, so only one modal dialog is shown.
                                        foreach (var window in Application.Current.Windows)
                                        {
                                            if (window is DialogWindow dialogWindow)
                                            {
                                                dialogWindow.Close();
                                            }
                                        }

                                        _dialog.ShowDialog(PrismManager.FilesReceiveView, new DialogParameters
                                        {
                                            { "link", shareLink },
                                            { "user", user },
                                            { "file", file }
                                        }, null);

                                        return;
                                    }
                                }
                            }

                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                            {
                                { "Msg", codeMsgModel }
                            }, null);
                        }));
                }
            }
        }

        public void NotificationHandle(string strNotification)
        {
            // Only a JSON object with a string "type" is acted on. Unknown types, and input that
            // is not an object, are ignored.
            if (JsonOperation.DeserializeObject<object>(strNotification) is
                JObject { Type: JTokenType.Object } jobject)
            {
                if (jobject.GetValue("type") is
                    JValue { Type: JTokenType.String, Value: string str })
                {
                    switch (str)
                    {
                        case "article":
                        case "article_comment":
                        {
                            // The article id token is read back as an int and placed in the
                            // article address that ProcessStartCommand opens.
                            if (jobject.GetValue("article_id") is { } jtoken)
                                ControlCommands.ProcessStartCommand.Execute(
                                    $"https://www.cloudbox.example/channel/article/{JsonOperation.DeserializeObject<int>($"{jtoken}")}");
                            break;
                        }
                        case "channel_message":
                        {
                            var notification =
                                JsonOperation.DeserializeObject<ChannelMessageModel>(strNotification);
                            if (notification != null)
                            {
                                // An existing chat dialog is reused only when its title equals the
                                // sender's username and its view model's Uid equals from_uid.
                                // Otherwise a new modeless chat opens.
                                foreach (var window in Application.Current.Windows)
                                {
                                    if (window is DialogWindow dialogWindow)
                                    {
                                        if (dialogWindow.Title.Equals(notification.username))
                                        {
                                            if (dialogWindow.DataContext is ChannelMessageViewModel { Uid: { } uid } &&
                                                uid == notification.from_uid)
                                            {
                                                dialogWindow.Activate();
                                                return;
                                            }
                                        }
                                    }
                                }
                                _dialog.Show(PrismManager.ChannelMessageView, new DialogParameters
                                {
                                    { "value", notification.from_uid },
                                    { "username", notification.username }
                                }, null);
                            }

                            break;
                        }
                        case "offline_download":
                        case "invite":
                        case "reply":
                        case "family_invite":
                        case "transcoding_complete":
                        {
                            // The same JSON is read twice, as an activity and as file data, and
                            // the file data is attached as notification.data. Both reads must
                            // succeed before anything is shown.
                            var notification =
                                JsonOperation.DeserializeObject<ActivityUserModel>(strNotification);
                            if (notification != null &&
                                JsonOperation.DeserializeObject<FileInfoNotificationModel>(
                                    strNotification) is { } fileData)
                            {
                                notification.data = fileData;
                                if (str.Equals("invite"))
                                {
                                    // For invites, the time, username and avatar are copied into
                                    // the fields read by the receive dialog before it opens.
                                    fileData.add_time = fileData.time;
                                    fileData.from_username = fileData.username;
                                    fileData.from_user_avatar = fileData.avatar;
                                    _dialog.ShowDialog(PrismManager.FilesReceiveView, new DialogParameters
                                    {
                                        { "value", notification }
                                    }, null);
                                }
                                else if (str.Equals("reply"))
                                {
                                    _dialog.ShowDialog(PrismManager.CommentView, new DialogParameters
                                    {
                                        { "Detail", notification }
                                    }, null);
                                }
                                else if (str.Equals("family_invite"))
                                {
                                    _dialog.ShowDialog(PrismManager.ActivityFamilyInviteView, new DialogParameters
                                    {
                                        { "value", notification }
                                    }, null);
                                }
                                else if (str.Equals("transcoding_complete") ||
                                         str.Equals("offline_download"))
                                {
                                    // Opens the file in the content region by fid. The completed
                                    // navigation then publishes the journal to this view model's
                                    // own key, and OnMessageReceived sets Journal from it.
                                    _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName,
                                        PrismManager.FileInfoContentView, (args) =>
                                        {
                                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                                                new KeyDictionary(PrismManager.FebMainWindowViewModel,
                                                    new Dictionary<string, object>
                                                    {
                                                        { "Journal", args.Context.NavigationService.Journal }
                                                    }));
                                        }, new NavigationParameters
                                        {
                                            { "Unknown", new FileInfoModel { fid = notification.data.fid } },
                                        });
                                }
                            }

                            break;
                        }
                        case "webpage":
                        {
                            // Only absolute http or https URLs are opened. Other schemes, relative
                            // URLs and tokens that are not strings are ignored.
                            if (jobject.GetValue("url") is
                                { Type: JTokenType.String } jtoken &&
                                Uri.TryCreate($"{jtoken}", UriKind.Absolute, out var uri) &&
                                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                                ControlCommands.ProcessStartCommand.Execute($"{jtoken}");
                            break;
                        }
                    }
                }
            }
        }

        public DelegateCommand SyncStartCommand => new(() =>
        {
            // Both properties are set, and then the flag is saved as JSON under "SettingConstant"
            // so it survives a restart. After that the start command is sent to the sync provider
            // over a new pipe client.
            IsSyncStart = true;
            IsSyncStop = false;
            App.GlobalVariable.SettingConstant.IsSyncStop = IsSyncStop;
            UserInfoDatabase.SetItem("SettingConstant", JsonConvert.SerializeObject(App.GlobalVariable.SettingConstant));
            AppPipe appPipe = new AppPipe();
            appPipe.StartPipeClient(new List<string>()
            {
                "StartSync:SyncRootProvider"
            });
        });

        public DelegateCommand SyncStopCommand => new(() =>
        {
            // This mirrors the start command: the stop flag is saved first, and then the stop
            // command is sent to the sync provider.
            IsSyncStart = false;
            IsSyncStop = true;
            App.GlobalVariable.SettingConstant.IsSyncStop = IsSyncStop;
            UserInfoDatabase.SetItem("SettingConstant", JsonConvert.SerializeObject(App.GlobalVariable.SettingConstant));
            AppPipe appPipe = new AppPipe();
            appPipe.StartPipeClient(new List<string>()
            {
                "StopSync:SyncRootProvider"
            });
        });

        public DelegateCommand ViewLogCommand => new(() =>
        {
            if (Application.Current.MainWindow is FebMainWindow { DataContext: FebMainWindowViewModel })
            {
                // The log is read from a relative path, so it resolves against the process's
                // current working directory. It opens only when the main window is a FebMainWindow
                // bound to this view model type.
                var logText = File.ReadAllText("p.txt");
                _dialog.ShowDialog(PrismManager.SyncLogView, new DialogParameters { { "message", logText } },
                    (args) => { });
            }
        });

        /// <summary>
        /// Every call starts a new thread-pool task. GlobalVariableLoad runs before the audio
        /// player, the transfer model and the offline watcher are assigned to the global state.
        /// </summary>
        private Task InitializationTask() => Task.Run(() =>
        {
            App.GlobalVariableLoad();
            App.GlobalVariable.AudioPlayer = new PlayerAudioModel(_container, _dialog, _regionManager, _eventAggregator);
            App.GlobalVariable.TransferFile = new TransferFileModel(_dialog, _container, _regionManager, _eventAggregator);
            FileWatcher.WatcherOffline = new OfflineWatcherModel(_regionManager, _eventAggregator);
        });
        private IRegionNavigationJournal _journal;
        private WindowState _windowState;
        private bool _isInLeft;
        private bool _isInRight;
        /// <summary>
        /// Set only through SetMetadataPanelSuppressed. While it is true, window width changes no
        /// longer change IsInRight.
        /// </summary>
        private bool _metadataPanelSuppressed;
        private bool _is_vip;
        private bool _isSyncStart;
        private bool _isSyncStop;
        private bool _isSkinLoading;
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
    }
}
