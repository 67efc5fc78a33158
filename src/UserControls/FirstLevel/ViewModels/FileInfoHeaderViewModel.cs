/*
 * Drives the header bar above the file view: a search box with a suggestion popup, counters for
 * unread messages, activity and transfers, and the window buttons. Search input reaches
 * SearchOperationCommand as a string tag, a key or text-change event, or a picked history item.
 * The command fills HistoryLst from the search-history or file-search endpoints, or navigates the
 * content region to the search view with a copy of FileInfoSearch marked as a search. Other parts
 * of the app reach this view model through MessageSentEvent messages keyed to it, which
 * OnMessageReceived uses to refresh counters and search state. OnNavigatedTo makes sure the shared
 * TransferFile exists, which the Close button later reads.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObroLio.Resources.UserControls.FirstLevel.ViewModels
{
    class FileInfoHeaderViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Nullable so the IsIconStyle getter can tell "never read" apart from false, and load the
        /// global setting on first access.
        /// </summary>
        private bool? _isIconStyle;
        private string _searchContent;
		/// <summary>
		/// Folder scope for searches: its fid, fid_share and uid_original are passed to
		/// File_searchAsync.
		/// </summary>
		private FileInfoModel _fileInfoSearch;
		private ObservableCollection<SearchHistoryModel> _historyLst;
		private int _statusMessage;
		private int _countActivity;
        private int _countTransfer;
		/// <summary>
		/// Plain auto-property with no change notification; filled from a TorrentTaskLstModel and
		/// used as a fallback only when no TransferFile exists.
		/// </summary>
		public int CountCloudDownload { get; set; }
        private int _countTransferError;
		public int CountCloudDownloadError { get; set; }
		private TorrentTaskLstModel _torrentTask;
        readonly IDialogService _dialog;
        readonly IRegionManager _regionManager;
        readonly IContainerExtension _container;
		readonly IEventAggregator _eventAggregator;
		/// <summary>
		/// Held in a field so ColorValuesChanged keeps firing and the handler can read the current
		/// background color from it.
		/// </summary>
		Windows.UI.ViewManagement.UISettings UiSettings;

		public FileInfoHeaderViewModel(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
			_eventAggregator = eventAggregator;
			// The filter lets only messages keyed to this view model reach OnMessageReceived,
			// which runs on the publishing thread; passing false keeps only a weak reference to
			// the subscriber.
			_eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.FileInfoHeaderViewModel));
            WindowOperationCommand = new DelegateCommand<object>(OnWindowOperation);
            SearchOperationCommand = new DelegateCommand<object>(p =>
            {
                // "Checked" refreshes the popup: it sends TxtSearch to the header view, takes the
                // search scope from the folder shown in the content region, then loads history or
                // suggestions.
                if (p.Equals("Checked"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView, new Dictionary<string, object> { { "TxtSearch", null } }));
					bool assigned = false;
					var view = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].ActiveViews.FirstOrDefault() as Views.FileInfoContentView;
					if (view != null)
					{
						var vm = view.DataContext as ViewModels.FileInfoContentViewModel;
						if (vm != null)
						{
							var model = vm.FileInfo;
							if (model != null)
							{
								// The JSON round trip yields an independent copy, so later edits
								// to FileInfoSearch leave the content view's model untouched.
								var info = JsonConvert.DeserializeObject<FileInfoModel>(JsonConvert.SerializeObject(model));
								if (info != null)
								{
									FileInfoSearch = info;
									assigned = true;
								}
							}
						}
					}
					// If no folder could be copied and the search view isn't showing, the scope
					// resets to an empty model; while the search view is active the previous scope
					// is kept.
					if (!assigned && !(_regionManager.Regions[PrismManager.FileInfoContentViewRegionName].ActiveViews.FirstOrDefault() is FileInfoDirectory.Views.FileInfoSearchView))
					{
						FileInfoSearch = new FileInfoModel();
					}
                    // Blank text shows the saved search history; otherwise it asks for
                    // suggestions, page 1 with 20 items, within the current scope.
                    if (string.IsNullOrWhiteSpace(SearchContent))
                    {
                        FbInterface.User_search_history_listAsync().ContinueWith(t =>
                        {
                            // Analyze reads the "history_list" field; a null result leaves the
                            // existing list as it is.
                            var lst = IFHandle.Analyze<List<SearchHistoryModel>>(t.Result, out _, "history_list");
                            if (lst != null)
                            {
                                HistoryLst = new ObservableCollection<SearchHistoryModel>(lst);
                            }
                        });
                    }
                    else
                    {
						FbInterface.File_searchAsync(SearchContent, FileInfoSearch.fid, 1, 20, FileInfoSearch.fid_share, FileInfoSearch.uid_original).ContinueWith(t =>
						{
							var lstStr = IFHandle.Analyze<string[]>(t.Result, out _, "list");
							if (lstStr != null)
							{
								// Each suggestion string is wrapped as a SearchHistoryModel with
								// only word set.
								HistoryLst = new ObservableCollection<SearchHistoryModel>(lstStr.Select(item => new SearchHistoryModel { word = item }).ToList());
							}
							else
							{
								// A null result replaces the list with an empty one, so
								// suggestions for earlier text don't stay visible.
								HistoryLst = new ObservableCollection<SearchHistoryModel>();
							}
						});
					}
                }
                else if (p.Equals("Clear"))
                {
                    SearchContent = string.Empty;
                }
                else if (p.Equals("ClearHistory"))
                {
                    // If no list was ever assigned, the getter returns a new unbound collection,
                    // so this Clear changes nothing visible; "all" then deletes every saved entry
                    // on the server without awaiting.
                    HistoryLst.Clear();
                    FbInterface.User_search_history_deleteAsync("all");
                }
				else if (p.Equals("GlobalSearch"))
				{
					// Closes the popup, clears the scope so the search is not limited to a folder,
					// and opens the search view with a pseudo-folder: for SearchContent abc the
					// file_name is search"abc".
					_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView, new Dictionary<string, object> { { "PopSearch", null } }));
					FileInfoSearch = new FileInfoModel();
					_regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoSearchView, args =>
					{
						// Once navigation completes, the region's navigation journal is sent to
						// the main window view model.
						_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
					}, new NavigationParameters { { "value", new FileInfoModel { is_dir = 1, IsSearch = 1, file_name = "search\"" + SearchContent + "\"" } } });
				}
				else if (p is KeyEventArgs e)
				{
					if (e.Key == Key.Enter)
					{
						// Only non-blank box text triggers a search; the text is read from the
						// TextBox itself, not from SearchContent.
						if (e.OriginalSource is TextBox txtSearch && !string.IsNullOrWhiteSpace(txtSearch.Text))
						{
							_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView, new Dictionary<string, object> { { "PopSearch", null } }));
							// A copy, so setting is_dir, IsSearch and file_name doesn't turn the
							// stored scope into a search entry.
							var info = JsonConvert.DeserializeObject<FileInfoModel>(JsonConvert.SerializeObject(FileInfoSearch));
							if (info != null)
							{
								info.is_dir = 1;
								info.IsSearch = 1;
								info.file_name = "search\"" + txtSearch.Text + "\"";
								_regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoSearchView, args =>
								{
									_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
								}, new NavigationParameters { { "value", info } });
							}
						}
					}
					else if (e.Key == Key.Down)
					{
						// The Down key only sends a LstSearchHistory message to the header view.
						_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView, new Dictionary<string, object> { { "LstSearchHistory", null } }));
					}
				}
				else if (p is SearchHistoryModel model)
				{
					// Picking an entry fills the box, sends TxtSearch and PopSearch to the view,
					// then searches that word within the current scope.
					SearchContent = model.word;
					_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView, new Dictionary<string, object> { { "TxtSearch", null } }));
					_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView, new Dictionary<string, object> { { "PopSearch", null } }));
					var info = JsonConvert.DeserializeObject<FileInfoModel>(JsonConvert.SerializeObject(FileInfoSearch));
					if (info != null)
					{
						info.is_dir = 1;
						info.IsSearch = 1;
						info.file_name = "search\"" + model.word + "\"";
						_regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoSearchView, args =>
						{
							_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
						}, new NavigationParameters { { "value", info } });
					}
				}
				else if (p is TextChangedEventArgs change)
				{
					// Repeats the "Checked" lookup with the live text; every change sends its own
					// request and leaves the scope as it is.
					if (change.OriginalSource is TextBox txtSearch)
					{
						string text = txtSearch.Text;
						if (text != null)
						{
							if (string.IsNullOrWhiteSpace(text))
							{
								FbInterface.User_search_history_listAsync().ContinueWith(t =>
								{
									var lst = IFHandle.Analyze<List<SearchHistoryModel>>(t.Result, out _, "history_list");
									if (lst != null)
									{
										HistoryLst = new ObservableCollection<SearchHistoryModel>(lst);
									}
								});
							}
							else
							{
								FbInterface.File_searchAsync(text, FileInfoSearch.fid, 1, 20, FileInfoSearch.fid_share, FileInfoSearch.uid_original).ContinueWith(t =>
								{
									var lstStr = IFHandle.Analyze<string[]>(t.Result, out _, "list");
									if (lstStr != null)
									{
										HistoryLst = new ObservableCollection<SearchHistoryModel>(lstStr.Select(item => new SearchHistoryModel { word = item }).ToList());
									}
									else
									{
										HistoryLst = new ObservableCollection<SearchHistoryModel>();
									}
								});
							}
						}
					}
				}
			});
            // Removes the entry locally and then deletes it on the server by its id; the delete
            // isn't awaited.
            SearchHistoryRemoveCommand = new DelegateCommand<object>(p =>
            {
                if (p is SearchHistoryModel model)
                {
                    HistoryLst.Remove(model);
                    FbInterface.User_search_history_deleteAsync(model.id);
                }
            });

        }

        public bool IsIconStyle
        {
            // The first read casts the global setting to bool and caches it; later reads and sets
            // use the field.
            get => _isIconStyle ??= (bool)App.GlobalVariable.SettingConstant.IsIconStyle;
            set => SetProperty(ref _isIconStyle, value);
        }
        public string SearchContent
        {
            get => _searchContent;
            set => SetProperty(ref _searchContent, value);
        }
        /// <summary>
        /// The getter creates and stores an empty model on first read without raising a change
        /// notification, so the fid reads in the search calls always have an object.
        /// </summary>
        public FileInfoModel FileInfoSearch { get => _fileInfoSearch ?? (_fileInfoSearch = new FileInfoModel()); set => SetProperty(ref _fileInfoSearch, value); }
		public ObservableCollection<SearchHistoryModel> HistoryLst
		{
			// A null field is not replaced: each read returns a different new empty collection
			// until a list is assigned.
			get => _historyLst ?? new ObservableCollection<SearchHistoryModel>();
			set => SetProperty(ref _historyLst, value);
		}
		public int StatusMessage
		{
			get => _statusMessage;
			set => SetProperty(ref _statusMessage, value);
		}
		public int CountActivity
		{
			get => _countActivity;
			set => SetProperty(ref _countActivity, value);
		}
		public int CountTransfer
        {
            get => _countTransfer;
            set => SetProperty(ref _countTransfer, value);
        }
        public int CountTransferError
        {
            get => _countTransferError;
            set => SetProperty(ref _countTransferError, value);
        }
        public TorrentTaskLstModel TorrentTask { get => _torrentTask; set => SetProperty(ref _torrentTask, value); }
        public DelegateCommand<object> WindowOperationCommand { get; set; }
        public DelegateCommand<object> SearchOperationCommand { get; set; }
        public DelegateCommand<object> SearchHistoryRemoveCommand { get; set; }

        /// <summary>
        /// Returning true makes the region reuse this instance for every navigation to the header.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            
        }

        /// <summary>
        /// Creates the shared TransferFile only once; each call still makes a new UISettings and
        /// attaches the handler, and any exception, such as WinRT settings being unavailable, is
        /// ignored.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            GlobalVariableModel globalVariable = App.GlobalVariable;
            if (globalVariable.TransferFile == null)
            {
                globalVariable.TransferFile = new TransferFileModel(_dialog, _container, _regionManager, _eventAggregator);
            }
            try
            {
                UiSettings = new Windows.UI.ViewManagement.UISettings();
                UiSettings.ColorValuesChanged += UiSettings_ColorValuesChanged;
            }
            catch
            {

            }
        }

        private void UiSettings_ColorValuesChanged(Windows.UI.ViewManagement.UISettings sender, object args)
        {
            try
            {
                var color = UiSettings.GetColorValue(Windows.UI.ViewManagement.UIColorType.Background);
                // Weighted brightness: white gives 8 × 255 = 2040 (light), black gives 0 (dark),
                // and mid gray 128 gives exactly 1024, which counts as dark because the test is
                // strictly greater.
                var nowcolorB = 5 * color.G + 2 * color.R + color.B > 1024;
                // Toggles only when the system background disagrees with the dictionary in use,
                // since "Mode" flips the stored mode instead of setting it.
                if (nowcolorB != UIHelper.IsUsingLightColorDictionary())
                {
                    WindowOperationCommand?.Execute("Mode");
                }
            }
            catch
            {

            }
        }
        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> dic)
            {
                // The UserInfo message loads the search history, fills the channel and transfer
                // regions, and fetches the unread-message status and the activity counts.
                if (dic.ContainsKey("UserInfo"))
                {
                    FbInterface.User_search_history_listAsync().ContinueWith(t =>
                    {
                        var lst = IFHandle.Analyze<List<SearchHistoryModel>>(t.Result, out _, "history_list");
                        if (lst != null)
                        {
                            HistoryLst = new ObservableCollection<SearchHistoryModel>(lst);
                        }
                    });
					_regionManager.RequestNavigate(PrismManager.ChannelRegionName, PrismManager.ChannelMessageLstView);
                    FbInterface.Channel_message_unread_statusAsync().ContinueWith(t =>
                    {
                        var unread_message_status = IFHandle.Analyze<int>(t.Result, out _, "unread_message_status");
						StatusMessage = unread_message_status;
                    });
					FbInterface.User_activity_unread_countAsync("all").ContinueWith(t =>
					{
						var share_activity_count = IFHandle.Analyze<int>(t.Result, out _, "share_activity_count");
						// Both counts come from the same response and are shown as one number.
						var user_activity_count = IFHandle.Analyze<int>(t.Result, out _, "user_activity_count");
						CountActivity = share_activity_count + user_activity_count;
                    });
                    _regionManager.RequestNavigate(PrismManager.TransferRegionName, PrismManager.TransferUseView);
                }
                else if (dic.GetValueOrDefault("IsIconStyle") is bool isIconStyle)
                {
                    IsIconStyle = isIconStyle;
                }
                else if (dic.GetValueOrDefault("SearchContent") is string searchContent)
                {
                    SearchContent = searchContent;
                }
                else if (dic.GetValueOrDefault("SearchHistory") is SearchHistoryModel model)
                {
					// Same steps as picking an entry in SearchOperationCommand, for history chosen
					// elsewhere.
					SearchContent = model.word;
					_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView, new Dictionary<string, object> { { "TxtSearch", null } }));
					_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoHeaderView, new Dictionary<string, object> { { "PopSearch", null } }));
					var info = JsonConvert.DeserializeObject<FileInfoModel>(JsonConvert.SerializeObject(FileInfoSearch));
					if (info != null)
					{
						info.is_dir = 1;
						info.IsSearch = 1;
						info.file_name = "search\"" + model.word + "\"";
						_regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoSearchView, args =>
						{
							_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "Journal", args.Context.NavigationService.Journal } }));
						}, new NavigationParameters { { "value", info } });
					}
				}
                else if(dic.ContainsKey("UnreadCount"))
                {
					FbInterface.User_activity_unread_countAsync("all").ContinueWith(t =>
					{
						var share_activity_count = IFHandle.Analyze<int>(t.Result, out _, "share_activity_count");
						var user_activity_count = IFHandle.Analyze<int>(t.Result, out _, "user_activity_count");
						CountActivity = share_activity_count + user_activity_count;
					});

				}
				else if (dic.ContainsKey("CountTransfer"))
				{
					// The payload is optional; without it the previous cloud counts stay. Tasks
					// whose status equals 3 are counted into CountCloudDownloadError.
					if (dic.GetValueOrDefault("CountTransfer") is TorrentTaskLstModel lstModel)
					{
                        CountCloudDownload = lstModel.downloading_count;
						CountCloudDownloadError = lstModel.task_list.Count(x => x.status == 3);
					}
					// TransferFile counts win whenever it exists; the cloud values are used only
					// while it is null.
					CountTransfer = App.GlobalVariable.TransferFile?.CountTransfer ?? CountCloudDownload;
					CountTransferError = App.GlobalVariable.TransferFile?.CountTransferFailed ?? CountCloudDownloadError;
                }
			}
        }
		private void OnWindowOperation(object p)
		{
			// Interpolation turns a null parameter into an empty string, which falls through to
			// default.
			switch ($"{p}")
			{
				case "Mini":
					_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "WindowState", WindowState.Minimized } }));
					break;
				case "Max":
					// Sends null instead of a WindowState, so the main window view model decides
					// the new state.
					_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> { { "WindowState", null } }));
					break;
				case "Close":
					// A confirmation is shown if any download, transfer or upload is running; Kill
					// ends the process at once, so no shutdown handlers run.
					if (App.GlobalVariable.TransferFile.CountDownloading > 0 || App.GlobalVariable.TransferFile.CountTransfer > 0 || App.GlobalVariable.TransferFile.CountUploading > 0)
					{
						_dialog.ShowDialog(PrismManager.CloseConfirm, new DialogParameters { { "ConfirmMessage", "There are running download or upload tasks. Closing the program will interrupt these tasks. Do you want to continue closing?" } }, args =>
						{
							if (args.Result == ButtonResult.Yes)
							{
								System.Diagnostics.Process.GetCurrentProcess().Kill();
								Environment.Exit(0);
							}
						});
					}
					else
					{
						System.Diagnostics.Process.GetCurrentProcess().Kill();
						Environment.Exit(0);
					}
					break;
				case "Mode":
					// A stored mode containing "Dark" in any case becomes "Light"; anything else,
					// including a missing value, becomes "Dark".
					string mode = (UserInfoDatabase.GetItem("Mode") ?? string.Empty).Contains("Dark", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";
					UserInfoDatabase.SetItem("Mode", mode);
					UIHelper.UpdateSkin(_eventAggregator);
					break;
				case "Channel":
					// Opening the channel clears the unread indicator locally; no request is sent
					// to the server.
					StatusMessage = 0;
					_regionManager.RequestNavigate(PrismManager.ChannelRegionName, PrismManager.ChannelMessageLstView);
					break;
				case "Activity":
					_regionManager.RequestNavigate(PrismManager.ActivityRegionName, PrismManager.ActivityLstView);
					break;
				case "ActivityWindow":
					_dialog.ShowDialog(PrismManager.ActivityView, new DialogParameters { { "value", PrismManager.ActivityLstView } }, null);
					break;
				case "Transfer":
					_regionManager.RequestNavigate(PrismManager.TransferRegionName, PrismManager.TransferUseView);
					break;
				case "TransferWindow":
					_dialog.ShowDialog(PrismManager.TransferView);
					break;
				default:
					break;
			}
		}
	}
}
