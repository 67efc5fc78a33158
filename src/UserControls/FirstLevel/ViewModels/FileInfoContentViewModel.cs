/*
 * Drives the folder browser page: it loads a folder's listing, keeps the breadcrumb catalog, and
 * runs every file action the views bind to as a command. Navigation enters through OnNavigatedTo,
 * which picks the target folder, builds Catalog, and shows any cached listing first. It then
 * fetches the live listing and, if it differs from the cache, rebuilds Files in PageLoad. Later
 * pages are appended by the "ScrollChanged" action, while FileSynchronization re-downloads stale
 * local copies in the background. Requests that run asynchronously compare FileInfo, Files or
 * _navEpoch with the values they captured and drop their result if the page has moved on.
 * IsActive, set by the navigation callbacks, gates the work that touches regions.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using HandyControl.Themes;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Prism.Events;
using Prism.Mvvm;
using ObroLio.Resources.Langs;
using System.Windows.Controls;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.UserControls.SecondLevel.Views;
using Downloader;
using System.Runtime.InteropServices;
using ObroLio.Resources.Commands;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using static ObroLio.Resources.Commands.ControlCommands;
using ObroLio.Resources.Interface;
using System.Text.Json;

namespace ObroLio.Resources.UserControls.FirstLevel.ViewModels
{
	/// <summary>
	/// The page stays a navigation target for every request, so one instance is reused and its
	/// fields carry over between folders; OnNavigatedTo must reset whatever the new target needs.
	/// </summary>
	class FileInfoContentViewModel : BindableBase, INavigationAware
	{
		private FileInfoModel _fileInfo;
		private ObservableCollection<FileInfoModel> _files;
		private LoadingMoreModel _loading;
		/// <summary>
		/// Items for the context menu. A new list is assigned instead of mutating the old one, so
		/// SetProperty raises change notification.
		/// </summary>
		private List<MenuItemModel> _menuSelection;
		/// <summary>
		/// Breadcrumb path: index 0 is a root entry named after the app and the current folder is
		/// last. It can be null while a "Known" parent lookup is still pending.
		/// </summary>
		private List<FileInfoModel> _catalog;
		private FileInfoSortModel _sort;
		private FileInfoMetadataViewModel _shareInfo;
		private readonly IDialogService _dialog;
		private readonly IRegionManager _regionManager;
		private readonly IContainerExtension _container;
		private readonly IEventAggregator _eventAggregator;
		/// <summary>
		/// Journal of the inner file-view region, captured in PageLoad's navigation callback; the
		/// "ViewSwitch" action reads its current entry to find the active layout.
		/// </summary>
		private IRegionNavigationJournal _journal;
		/// <summary>
		/// Set from the "ForceFileDetailsView" navigation parameter. PageLoad consumes it once and
		/// then clears it.
		/// </summary>
		private bool _forceFileDetailsView;
		/// <summary>
		/// True once the root folder's view has been navigated while the page was active. It lets a
		/// later parameterless navigation skip the reload; any navigation that has a target clears
		/// it.
		/// </summary>
		private bool _rootContentReady;
		/// <summary>
		/// 递增导航世代：每次 OnNavigatedTo 自增；让出 UI 线程后世代已变化则放弃本次导航。
		/// </summary>
		private int _navEpoch;

		/// <summary>
		/// All commands are lambdas built here. The mouse and open commands share the captured
		/// locals upHandled, downHandled and pre, so their order of calls matters.
		/// </summary>
		public FileInfoContentViewModel(IDialogService dialog, IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator)
		{
			_dialog = dialog;
			_container = container;
			_regionManager = regionManager;
			_eventAggregator = eventAggregator;
			// Only messages keyed for this view model reach OnMessageReceived, and they run on the
			// publisher's thread, which may not be the UI thread.
			_eventAggregator.GetEvent<MessageSentEvent>().Subscribe((message) => OnMessageReceived(message), ThreadOption.PublisherThread, false, (msg) => msg.Key.Equals(PrismManager.FileInfoContentViewModel));
			// Sends a ShareInfo entry with a null value to the metadata view model. A reply
			// carrying a FileInfoMetadataViewModel under "ShareInfo" is stored by
			// OnMessageReceived.
			_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMetadataViewModel, new Dictionary<string, object>() { { "ShareInfo", null} }));

			// One-shot flag shared with MouseActionCommand and MouseActionLeaveCommand. Whichever
			// of FileOpenCommand or a left press runs next consumes it and returns without acting.
			bool upHandled = false;
			FileOpenCommand = new DelegateCommand<object>((p) =>
			{
				if (upHandled)
				{
					upHandled = false;
					return;
				}
				if (p is FileInfoModel fileInfo)
				{
					/** 文件夹 */
					if (fileInfo.is_dir == 1)
					{
						// A JSON round trip gives the child page its own copies of the catalog
						// entries, with the opened folder appended as the new last entry. A null
						// Catalog serializes to "null", deserializes back to null, and blocks the
						// navigation.
						var itemLst = JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(Catalog));
						if (itemLst != null)
						{
							itemLst.Add(fileInfo);
							// After the page navigates to itself with the child folder, the
							// region's journal is published to the main window view model.
							_regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, (args) =>
							{
								_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", args.Context.NavigationService.Journal} }));
							}, new NavigationParameters() {
							{ "FileInfo", fileInfo },
							{ "Catalog", itemLst }});
						}
					}
					/** 视频 */
					else if (fileInfo.Extension == FileExtension.Video)
					{
						VideoQualityHelper.PlayVideo(fileInfo, _dialog, _container, _regionManager, _eventAggregator);
					}
					/** 图片 */
					else if (fileInfo.Extension == FileExtension.Image)
					{
						// The image browser receives only the image items of the currently loaded
						// list, not every image in the folder.
						_dialog.Show(PrismManager.ImageBrowserView, new DialogParameters() {
						{ "value", fileInfo },
						{ "Files", new List<FileInfoModel>(Files.Where(x => x.Extension == FileExtension.Image))}});
					}
					/** BT */
					else if (fileInfo.Extension == FileExtension.Torrent)
					{
						// The current folder goes in as the download destination ("path") and the
						// torrent item as "fileInfo".
						_dialog.ShowDialog(PrismManager.CloudDownloadView, new DialogParameters() {
						{ "path", FileInfo },
						{ "fileInfo", fileInfo }});
					}
					/** MusicList */
					else if (fileInfo.Extension == FileExtension.Musiclist)
					{
						_dialog.ShowDialog(PrismManager.AudioPlayerMusiclistView, new DialogParameters()
						{
							{ "value", PrismManager.MusiclistView },
							{ "fileInfo", fileInfo }
						});
					}
					/** 音频 */
					else if (fileInfo.Extension == FileExtension.Audio)
					{
						// Clears any music list, then replaces the player's queue with the audio
						// items of this list before switching to the clicked track and showing the
						// mini page.
						App.GlobalVariable.AudioPlayer.FileInfoML = null;
						App.GlobalVariable.AudioPlayer.Files = new ObservableCollection<FileInfoModel>(Files.Where(x => x.Extension == FileExtension.Audio));
						App.GlobalVariable.AudioPlayer.AudioSwitchCommand.Execute(fileInfo);
						App.GlobalVariable.AudioPlayer.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.MiniPage);
					}
					/** Epub */
					else if (fileInfo.Extension == FileExtension.Epub)
					{
						// The expiry is Unix seconds in UTC plus 43200, which is 12 hours ahead.
						// The dictionary is serialized to JSON, encrypted, and passed as the query
						// value of the reader link.
						var token = JsonEncryption.BoxEncryption(JsonConvert.SerializeObject(new Dictionary<string, object>() {
						{ "fid", fileInfo.fid_original },
						{ "uid", App.GlobalVariable.UserInfo?.uid_v2 },
						{ "mobi", 1 },
						{ "expired_date", (int)(TimeZoneInfo.ConvertTimeToUtc(DateTime.Now) - new DateTime(1970, 1, 1)).TotalSeconds + 43200 }
						}), "YOUR_EPUB_ENCRYPTION_KEY");
						ProcessStartCommand.Execute($"https://www.cloudfiles.example/file/read_epub?data={token}&sort=1");
					}
					/** 下载后打开 */
					else if (fileInfo.StatusDownload == DownloadStatus.None || fileInfo.StatusDownload == DownloadStatus.Stopped)
					{
						// Only text, Word, Excel, PowerPoint and PDF files under 10485760 bytes
						// (10 MiB) are downloaded at once. Everything else first asks the user.
						if (fileInfo.file_size < 10485760 && (fileInfo.Extension == FileExtension.Txt || fileInfo.Extension == FileExtension.Word || fileInfo.Extension == FileExtension.Excel || fileInfo.Extension == FileExtension.PPT || fileInfo.Extension == FileExtension.Pdf))
						{
							// Passes true as the third argument where the prompted download below
							// passes false; the remaining arguments are the same.
							App.GlobalVariable.TransferFile.DownLoadFiles(new List<FileInfoModel>() { fileInfo}, null, true, null);
                        }
                        else {
							_dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters() { 
							{ "value", $"This file does not support online preview. Would you like to view it offline?"} }, (args) =>
							{
								if (args.Result == ButtonResult.Yes)
								{
									App.GlobalVariable.TransferFile.DownLoadFiles(new List<FileInfoModel>() { fileInfo }, null, false, null);
								}
							});
						}
					}
					else if (fileInfo.StatusDownload == DownloadStatus.Completed)
					{
						// Searches a snapshot of the download list for the record with the same
						// fid_original. Nothing happens if there is no record or its local file no
						// longer exists.
						var pathFileInfo = App.GlobalVariable.TransferFile.DownloadLst.ToList().FirstOrDefault(x => x.FileInfo?.fid_original == fileInfo.fid_original)?.PathFileInfo;
						if (pathFileInfo != null)
						{
							if (File.Exists(pathFileInfo))
							{
								ProcessStartCommand.Execute(pathFileInfo);
							}
						}
					}
					else
					{
						// Any download state other than None, Stopped or Completed counts as in
						// progress, and the user only gets a tooltip.
						_dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() {
						{ "Msg", new CodeMsgModel() {
						code = 0,
						msg = "File is loading" }} });
					}
					// Every non-folder open, whatever branch ran above, is also reported to the
					// server without awaiting the result.
					if (fileInfo.is_dir == 0)
					{
						FbInterface.File_openAsync(fileInfo.fid);
					}
				}
			});
			FileShareCommand = new DelegateCommand<object>((p) =>
			{
				if (p is FileInfoModel fileInfo)
				{
					// Items inside a shared or subscribed folder first show the limit dialog. On
					// OK, it jumps to the subscription root in the breadcrumb before opening the
					// share view.
					if (fileInfo.is_shared_sub == 1 || fileInfo.fid_subscribe > 0)
					{
						// The dialog title is the name of the first catalog entry flagged as share
						// or subscribe. On OK, the breadcrumb is first moved to that entry, which
						// throws if no such entry exists.
						_dialog.ShowDialog(PrismManager.ShareLimitInviteView, new DialogParameters() {
						{ "value", fileInfo },
						{ "title", Catalog?.FirstOrDefault(x => x.IsShareSubscribe)?.file_name }},(args) =>
						{
							if (args.Result == ButtonResult.OK)
							{
								/** 动态链接 */
								CatalogNavigateCommand?.Execute(Catalog?.First(x => x.IsShareSubscribe));
								_dialog.ShowDialog(PrismManager.ShareView, new DialogParameters() {
								{ "value", PrismManager.ShareHomeView },
								{ "fileInfo", fileInfo }});
							}
						});
					}
					/** 共享文件、订阅文件 */
					else if (fileInfo.IsShareSubscribe || fileInfo.is_dir == 0)
					{
						// Shared or subscribed items, and plain files, open the share view
						// directly. Only a folder that is not shared reaches the server check
						// below.
						_dialog.ShowDialog(PrismManager.ShareView, new DialogParameters() {
						{ "value", PrismManager.ShareHomeView },
						{ "fileInfo", fileInfo }});
					}
					else
					{
						// LoadingView runs the share request and closes with Yes and the raw
						// response under "request". Code 1 means the folder may be shared.
						_dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() {
						{ "task", FbInterface.File_shareAsync(new [] { fileInfo.fid_original }, fileInfo.uid_original, password: 0, expire: 0, shareType: 1, readOnly: 0, check: 1) } }, (args) =>
						{
							if (args.Result == ButtonResult.Yes)
							{
								var path = IFHandle.Analyze<string>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg, "path");
								if (codeMsg.code == 1)
								{
									_dialog.ShowDialog(PrismManager.ShareView, new DialogParameters() {
									{ "value", PrismManager.ShareHomeView },
									{ "fileInfo", fileInfo }});
								}
								else
								{
									// For these two error codes, the server message is joined with
									// the returned path. Otherwise the message alone becomes the
									// dialog title.
									if (codeMsg.code == -12001 || codeMsg.code == -12002)
									{
										path = $"{codeMsg.msg}The location of the subscription file is {path}";
									}
									else {
										path = codeMsg.msg;
									}
									_dialog.ShowDialog(PrismManager.ShareLimitCopyView, new DialogParameters()
									{
										{ "value", fileInfo},
										{ "title", path }
									});
								}
							}
						});
					}
				}
			});
			FileDownloadCommand = new DelegateCommand<object>((p) =>
			{
				// Accepts either a list or a single model. Any other argument leaves the list
				// empty, so no item blocks and an empty download request is made.
				List<FileInfoModel> files = new List<FileInfoModel>();
				if (p is List<FileInfoModel> fileInfos)
				{
					files = fileInfos;
				}
				else if (p is FileInfoModel fileInfo)
				{
					files = new List<FileInfoModel>() { fileInfo };
				}
				// If even one item is queued, running or done, the transfer view opens instead and
				// nothing is queued.
				if (files.Any(x => x.StatusDownload != DownloadStatus.None && x.StatusDownload != DownloadStatus.Stopped))
				{
					_dialog?.ShowDialog(PrismManager.TransferView);
					return;
				}
				// Without the default download folder setting, the user confirms a folder dialog
				// first, and the download only starts on Yes.
				if(!App.GlobalVariable.SettingConstant.IsDefault)
				{
					_dialog?.ShowDialog(PrismManager.TransferDownloadFolderView,null,(args)=>
					{
						if (args.Result == ButtonResult.Yes)
						{
							App.GlobalVariable.TransferFile.DownLoadFiles(files,null,false,null);
						}
					});
				}
				else
				{
					App.GlobalVariable.TransferFile.DownLoadFiles(files);
				}
			});
			FileUploadCommand = new DelegateCommand<object>((p) =>
			{
				// Receives local paths from the file picker, the folder picker or a drop.
				if (p is List<string> filePath)
				{
					// Uploads are allowed into the root folder (fid 0), into folders the user
					// owns, or into folders that are not read-only.
					if (FileInfo.fid == 0 || FileInfo.IsOwner || FileInfo.read_only == 0)
					{
						FileInfo.path = string.Empty;
						// Builds the remote relative path from the breadcrumb, skipping the root
						// entry at index 0. For example, catalog [root, Docs, Work] gives
						// "Docs/Work/". The result is written into FileInfo.path before the upload
						// starts.
						for (int i = 1; i < Catalog?.Count; i++)
						{
							FileInfo.path += $"{Catalog[i].file_name}/";
						}
						App.GlobalVariable.TransferFile.UploadFiles(FileInfo, filePath);
					}
					else
					{
						_dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() {
						{ "Msg", new CodeMsgModel() {
						code = 0,
						msg = "you have no permission to upload file." }} });
					}
				}
			});
			FileActionCommand = new DelegateCommand<object>(async (p) =>
			{
				// The "ScrollChanged" string comes from the delayed calls in this file, which may
				// run off the UI thread. Event args come from the view's scroll event.
				if (p.Equals("ScrollChanged") || p is ScrollChangedEventArgs)
				{
					if (Loading.CanUpdateData)
					{
						#region device
						bool isScroll = false;
						// Visual tree and layout checks must run on the UI thread, so they are
						// marshalled here. A page is fetched only when the list still has empty
						// space or is scrolled near the bottom.
						Application.Current.Dispatcher.Invoke(() =>
						{
							/** 滚动条 */
							if (p.Equals("ScrollChanged"))
							{
								var listView = Application.Current.MainWindow!.FindChildren<System.Windows.Controls.ListView>()?.FirstOrDefault(x => x.Name.Equals("LstFiles"));
								if (listView != null)
								{
									if (listView.IsListViewHasSpace())
									{
										isScroll = true;
									}
								}
							}
							/** 滚轮 */
							else if (p.IsScrollNearBottomOrHasSpace())
							{
								isScroll = true;
							}
						});
						if (isScroll is false)
						{
							return;
						}
						#endregion
						Loading.IsLoadingMore = true;
						// Captures the folder and the collection instance. A reload assigns a new
						// Files collection, so the identity check below discards pages meant for
						// an older listing.
						var fileInfo = FileInfo;
						var files = Files;
						// Pre-increments IndexPage, so each call asks for the next page. The page
						// counter advances even when the result is later discarded.
						FbInterface.File_listAsync(fileInfo.fid_original, fileInfo.fid_share, fileInfo.uid_original, ++Loading.IndexPage, Loading.Pagelimit, Sort.Order).ContinueWith((t) =>
						{
							// The page is also dropped while a full reload (IsLoading) is running,
							// because that reload replaces Files.
							if (FileInfo == fileInfo && Files == files && !Loading.IsLoading)
							{
								var lst = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out CodeMsgModel codeMsg, "file_list");
								if (lst?.Count > 0)
								{
									// Items inside a subscription inherit the first subscribed
									// catalog entry's fid_org and rules. If any catalog entry is
									// read-only, so is every item on the new page.
									var fileSubscribe = Catalog?.FirstOrDefault(x => x.fid_org != 0);
									if (fileSubscribe != null)
									{
										lst.ToList().ForEach(x =>
										{
											x.fid_subscribe = fileSubscribe.fid_org;
											x.rules = fileSubscribe.rules;
										});
										if (Catalog.Any(x => x.read_only == 1))
										{
											lst.ToList().ForEach(x =>
											{
												x.read_only = 1;
											});
										}
									}
									if (Catalog?.Any(x => x.is_shared == 1) ?? false)
									{
										lst.ToList().ForEach(x =>
										{
											x.is_shared_sub = 1;
										});
									}
									lst.ToList().ForEach(x =>
									{
										// Each new item takes the status of a matching download
										// record, so its download badge is correct on arrival.
										var download = App.GlobalVariable.TransferFile.DownloadLst.FirstOrDefault(y => y.FileInfo?.fid_original == x.fid_original);
										if (download != null)
										{
											x.StatusDownload = download.Status;
										}
									});
									// Files is bound to the UI, so items are appended on the
									// dispatcher.
									Application.Current.Dispatcher.Invoke(() =>
									{
										Files.AddRange(lst);
									});
									// Runs only on the new page, so stale local copies of these
									// items can be queued for re-download.
									FileSynchronization(lst);
								}
								else
								{
									// An empty or unparsable page marks the listing as finished.
									Loading.IsLastPage = true;
								}
							}
							// Cleared in every case, including a discarded stale page, so the next
							// scroll can load again.
							Loading.IsLoadingMore = false;
						});
					}
				}
				else if (p.Equals("SelectionChanged") || p is SelectionChangedEventArgs)
				{
					if (p is SelectionChangedEventArgs e)
					{
						// Copies the list control's selection into each model's IsSelected,
						// because the commands below read selection from the models.
						await Task.Run(() =>
						{
							if (e.AddedItems.Count > 0)
							{
								foreach (FileInfoModel added in e.AddedItems)
								{
									added.IsSelected = true;
								}
							}
							if (e.RemovedItems.Count > 0)
							{
								foreach (FileInfoModel removed in e.RemovedItems)
								{
									removed.IsSelected = false;
								}
							}
						});
					}
					// The metadata pane shows the selected items that are not uploading. With none
					// selected, it shows the current folder.
					var files = Files.Where((x) => x.IsSelected && x.StatusUpload == DownloadStatus.None).ToList();
					if (files.Count == 0)
					{
						files.Add(FileInfo);
					}
					_regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView, new NavigationParameters() {
							{ "value", files } });
				}
				else if (p.Equals("More"))
				{
					// Clears the list selection so the folder-level "More" menu applies to the
					// current folder.
					var lstFiles = Application.Current.MainWindow!.FindChildren<System.Windows.Controls.ListView>()?.FirstOrDefault(x => x.Name.Equals("LstFiles"));
					lstFiles?.UnselectAll();
					// The action flags passed to mouse_event are the same as in "MoreFileInfo"
					// below.
					User32Class.mouse_event(8 | 16, 0, 0, 0, 0);
					#region fileInfo
					var menu = new List<MenuItemModel>
					{
						new MenuItemModel() {
							// Restricted actions are hidden only when the user is not the owner
							// and the rule is explicitly 0. With null rules the comparison is
							// false, so the item stays visible.
							Header = Lang.Download,
							Visibility = !FileInfo.IsOwner && FileInfo.rules?.allow_download == 0 ? Visibility.Collapsed : Visibility.Visible
						},
						new MenuItemModel() {
							Header = Lang.Share
						},
						new MenuItemModel() {
							Header = Lang.SendCopy,
							Visibility = !FileInfo.IsOwner && FileInfo.rules?.allow_copy == 0 ? Visibility.Collapsed : Visibility.Visible
						},
						new MenuItemModel() {
							Header = FileInfo.is_collect == 0 ? Lang.AddToStarred : Lang.Unstarred
						},
						new MenuItemModel() {
							Header = Lang.Move,
							Visibility = !FileInfo.IsOwner && FileInfo.fid_org == 0 && FileInfo.rules?.allow_delete == 0 ? Visibility.Collapsed : Visibility.Visible
						},
						new MenuItemModel() {
							Header = Lang.Rename
						},
						new MenuItemModel() {
							Header = Lang.Details
						},
						new MenuItemModel() {
							Header = Lang.Copy,
							Visibility = !FileInfo.IsOwner && FileInfo.rules?.allow_copy == 0 ? Visibility.Collapsed : Visibility.Visible
						},
						new MenuItemModel() {
							Header = Lang.Hidden
						},
						new MenuItemModel() {
							Header = Lang.Delete,
							Visibility = !FileInfo.IsOwner && FileInfo.rules?.allow_delete == 0 ? Visibility.Collapsed : Visibility.Visible
						}
					};
					MenuSelection = menu;
					#endregion
				}
				else if (p.Equals("ViewSwitch"))
				{
					// Does nothing until PageLoad has captured the file view's journal.
					if (_journal != null)
					{
						// Maps the current layout view to 0 to 3. An unmatched view keeps 0, so
						// the next layout will be 1.
						var key = 0;
						if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileDetailsView))
						{
							key = 0;
						}
						else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileMediumView))
						{
							key = 1;
						}
						else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileTilesView))
						{
							key = 2;
						}
						else if (_journal.CurrentEntry.Uri.OriginalString.Equals(PrismManager.FileWaterfallView))
						{
							key = 3;
						}
						// Steps to the next layout and wraps: current key 3 becomes 4 % 4 = 0. The
						// same number is saved per folder and read back as show_type on the next
						// visit.
						FileInfo.show_type = (ShowTypeEnum)(++key % 4);
						_regionManager.RequestNavigate(PrismManager.FileViewRegionName, FileInfo.show_type switch
						{
							ShowTypeEnum.file => PrismManager.FileDetailsView,
							ShowTypeEnum.dir => PrismManager.FileMediumView,
							ShowTypeEnum.img_video => PrismManager.FileTilesView,
							ShowTypeEnum.imdb_bind => PrismManager.FileWaterfallView,
							_ => null
						}, new NavigationParameters() {
							{ "value", Files}});
						var fid = $"{FileInfo.fid}";
						FileViewDatabase.SetItem(fid, $"{key % 4}");
						// After the new layout has had time to render, a fill check runs, because
						// a denser layout may leave space that needs more pages.
						Task.Delay(1000).ContinueWith((t) =>
						{
							FileActionCommand?.Execute("ScrollChanged");
						});
					}
				}
				else if (p.Equals("MoreFileInfo"))
				{
					User32Class.mouse_event(8 | 16, 0, 0, 0, 0);
				}
				else if (p.Equals(Lang.UploadFiles))
				{
					/** 文件选择器 */
					OpenFileDialog openFileDialog = new()
					{
						Multiselect = true,
						Title = "Select the file you want to upload.",
						Filter = "All Files(*.*)|*.*"
					};
					if (openFileDialog.ShowDialog() == true)
					{
						// The chosen files go through FileUploadCommand, so the same permission
						// check applies.
						FileUploadCommand.Execute(openFileDialog.FileNames.ToList());
					}
				}
				else if (p.Equals(Lang.UploadFolder))
				{
					/** 文件夹选择器 */
					var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
					if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
						&& !string.IsNullOrEmpty(folderBrowserDialog.SelectedPath))
					{
						FileUploadCommand.Execute(new List<string>() { folderBrowserDialog.SelectedPath });
					}
				}
				else if (p.Equals(Lang.NewFolder))
				{
					// ActionType 0 opens the modify dialog for creating a folder in the current
					// one; Rename passes 1 with the item.
					_dialog.ShowDialog(PrismManager.FileModifyView, new DialogParameters()
					{
						{ "value", FileInfo },
						{ "ActionType", 0 }
					});
				}
				else if (p.Equals(Lang.CloudDownload))
				{
					_dialog.ShowDialog(PrismManager.CloudDownloadView, new DialogParameters()
					{
						{ "path", FileInfo }
					});
				}
				else if (p.Equals(Lang.Refresh))
				{
					FileSortCommand?.Execute(string.Empty);
				}
				else
				{
					// Item actions apply to the selected items that are not uploading. With
					// nothing selected, they fall back to the current folder. Most branches use
					// only the first item, while Download, Move, Copy and Delete use the whole
					// list.
					var files = Files.Where((x) => x.IsSelected && x.StatusUpload == DownloadStatus.None).ToList();
					if (files.Count == 0)
					{
						files.Add(FileInfo);
					}
					var fileInfo = files.First();
					if (p.Equals(Lang.Open))
					{
						FileOpenCommand?.Execute(fileInfo);
					}
					else if (p.Equals(Lang.Share))
					{
						FileShareCommand?.Execute(fileInfo);
					}
					else if (p.Equals(Lang.SendCopy))
					{
						// A folder needs a server check (shareType 0) before the link list opens.
						// A file opens the link list directly.
						if (fileInfo.is_dir == 1)
						{
							_dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.File_shareAsync(new[] { fileInfo.fid_original }, fileInfo.uid_original, password: 0, expire: 0, shareType: 0, readOnly: 0, check: 1) } }, (args) =>
							{
								if (args.Result == ButtonResult.Yes)
								{
									var path = IFHandle.Analyze<string>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg, "path");
									if (codeMsg.code == 1)
									{
										_dialog.ShowDialog(PrismManager.ShareView, new DialogParameters()
										{
											{ "value", PrismManager.ShareLinkLstView },
											{ "fileInfo", fileInfo }
										});
									}
									else
									{
										if (codeMsg.code == -12001 || codeMsg.code == -12002)
										{
											path = $"{codeMsg.msg}The location of the subscription file is {path}";
										}
										else
										{
											path = codeMsg.msg;
										}
										_dialog.ShowDialog(PrismManager.ShareLimitCopyView, new DialogParameters()
										{
											{ "value", fileInfo },
											{ "title", path }
										});
									}
								}
							});
						}
						else
						{
							_dialog.ShowDialog(PrismManager.ShareView, new DialogParameters() {
							{ "value", PrismManager.ShareLinkLstView },
							{ "fileInfo", fileInfo }});
						}
					}
					else if (p.Equals(Lang.Rename))
					{
						_dialog.ShowDialog(PrismManager.FileModifyView, new DialogParameters()
						{
							{ "value", fileInfo },
							{ "ActionType", 1 }
						});
					}
					else if (p.Equals(Lang.Details))
					{
						_dialog.ShowDialog(PrismManager.PropertiesView, new DialogParameters()
						{
							{ "value", fileInfo }
						});
					}
					else if (p.Equals(Lang.History))
					{
						_dialog.ShowDialog(PrismManager.FileHistoryView, new DialogParameters()
						{
							{ "value", fileInfo }
						});
					}
					else if (p.Equals(Lang.Hidden))
					{
						// Hiding runs only if a 4-character private password exists. Otherwise the
						// user is sent to set one first.
						if (App.GlobalVariable.UserInfo?.private_pwd?.Length == 4)
						{
							/** 加载动画 */
							_dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() {
							{ "task", FbInterface.File_hideAsync(fileInfo.fid, fileInfo.fid_share, fileInfo.uid_original) } }, (args) =>
							{
								if (args.Result == ButtonResult.Yes)
								{
									IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg, "");
									if (codeMsg.code == 1)
									{
										FileActionCommand?.Execute(Lang.Refresh);
									}
									else
									{
										_dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { 
										{ "Msg", codeMsg} });
									}
								}
							});
						}
						else
						{
							_dialog.ShowDialog(PrismManager.HiddenView, new DialogParameters() {
							{ "value", PrismManager.HiddenPasswordSetView} });
						}
					}
					else if (p.Equals(Lang.AddToStarred) || p.Equals(Lang.Unstarred))
					{
						if (p.Equals(Lang.AddToStarred))
						{
							_dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
							{
								{ "task", FbInterface.File_collectAsync(fileInfo.fid, fileInfo.uid_original, fileInfo.fid_share) }
							}, (args) =>
							{
								if (args.Result == ButtonResult.Yes)
								{
									IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg, "");
									if (codeMsg.code == 1)
									{
										// The star flag is flipped locally only after the server
										// confirms. Folders are also sent to the side menu so its
										// starred list updates.
										fileInfo.is_collect = 1;
										if (fileInfo.is_dir == 1)
										{
											/** 刷新侧边栏 */
											_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object>() {
										{"Collect", fileInfo } }));
										}
									} else {
										_dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
										{
											{ "Msg", codeMsg}
										});
									}
								}
							});
						}
						else
						{
							_dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
							{
								{"task", FbInterface.File_collect_cancelAsync(new [] { fileInfo.fid }) }
							}, (args) =>
							{
								if (args.Result == ButtonResult.Yes)
								{
									IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg, "");
									if (codeMsg.code == 1)
									{
										fileInfo.is_collect = 0;
										if (fileInfo.is_dir == 1)
										{
											/** 刷新侧边栏 */
											_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object>() {
										{"CollectCancel", fileInfo } }));
										}
									}
									else
									{
										_dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
										{
											{ "Msg", codeMsg}
										});
									}
								}
							});
						}
					}
					else if (p.Equals(Lang.PlayAsAudio))
					{
						App.GlobalVariable.AudioPlayer.FileInfoML = null;
						App.GlobalVariable.AudioPlayer.Files = new ObservableCollection<FileInfoModel>(Files.Where(x => x.Extension == FileExtension.Video));
						App.GlobalVariable.AudioPlayer.AudioSwitchCommand.Execute(fileInfo);
						App.GlobalVariable.AudioPlayer.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.MiniPage);
					}
					else if (p.Equals(Lang.MarkAsWatched) || p.Equals(Lang.MarkAsUnwatched))
					{
						// Sends the opposite of the current watched flag: over == 1 sends 0, and
						// anything else, including no progress data, sends 1. The list then
						// reloads.
						int reverseValue = fileInfo.video_progress?.over == 1 ? 0 : 1;
						_dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
						{
							{ "task", FbInterface.Video_overAsync(new [] { fileInfo.fid_original }, reverseValue) }
						}, (args) =>
						{
							if (args.Result == ButtonResult.Yes)
							{
								IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg, "");
								if (codeMsg.code == 1)
								{
									FileSortCommand?.Execute(string.Empty);
								}
								else
								{
									_dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
									{
										{ "Msg", codeMsg}
									});
								}
							}
						});
					}
					else if (p.Equals(Lang.Activity))
					{
						/** 打开动态 */
						_dialog.ShowDialog(PrismManager.ActivityView, new DialogParameters() {
						{ "value", PrismManager.ActivityLstShareView},
						{ "fileInfo", fileInfo } });
					}
					else if (p.Equals(Lang.Comments))
					{
						/** 打开评论 */
						_regionManager.RequestNavigate(PrismManager.MainViewRegionName, PrismManager.CommentLstView, new NavigationParameters() { { "value", fileInfo }, { "FileItem", fileInfo } });
					}
					else if (p.Equals(Lang.Download) || p.Equals(Lang.Remove))
					{
						if (p.Equals(Lang.Download))
						{
							// A single item is passed as a model and several as a list;
							// FileDownloadCommand accepts both.
							FileDownloadCommand?.Execute(files.Count == 1 ? fileInfo : files);
						}
						else if (p.Equals(Lang.Remove))
						{
							// Stops every download record of this file rather than deleting the
							// local copy.
							var downloads = App.GlobalVariable.TransferFile.DownloadLst.Where(x => x.FileInfo?.fid_original == fileInfo.fid_original).ToList();
							downloads.ForEach(x =>
							{
								x.StatusSwitchCommand.Execute(DownloadStatus.Stopped);
							});
						}
					}
					else if (p.Equals(Lang.Move))
					{
						/** 选择移动目的地 */
						_dialog.ShowDialog(PrismManager.FilesView, new DialogParameters() {
						{ "value", PrismManager.FolderSelectView },
						{ "Title", "Move to" },
						{ "IsShare", files.Any(x => x.IsShareSubscribe)} }, (args) =>
						{
							if (args.Result == ButtonResult.Yes)
							{
								var toFileInfo = args.Parameters.GetValue<FileInfoModel>("value");
								// Move sends each item's fid, with the source identified by the
								// first item's fid_subscribe and uid_original.
								var fileIds = files.Cast<FileInfoModel>().Select(fileInfo => fileInfo.fid).ToArray();
								/** 加载动画 */
								_dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() {
								{ "task", FbInterface.File_moveAsync(fileIds, toFileInfo.fid_original, from_fid: files.First().fid_subscribe, files.First().uid_original, to_fid: toFileInfo.fid_share, to_uid: toFileInfo.uid_original)}}, (args) =>
								{
									if (args.Result == ButtonResult.Yes)
									{
										IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg, "");
										if (codeMsg.code == 1)
										{
											// After a successful move or copy, the page navigates
											// to the destination with "Unknown", which rebuilds
											// its breadcrumb from the server.
											_regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, (args) =>
											{
												_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() {
												{ "Journal", args.Context.NavigationService.Journal} }));
											}, new NavigationParameters() {
											{ "Unknown", toFileInfo } });
										}
										else
										{
											_dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() {
												{ "Msg", codeMsg },
												{ "IsConfirm",true }});
										}
									}
								});
							}
						});
					}
					else if (p.Equals(Lang.Copy))
					{
						_dialog.ShowDialog(PrismManager.FilesView, new DialogParameters() {
						{ "value", PrismManager.FolderSelectView },
						{ "Title", "Copy to" } }, (args) =>
						{
							if (args.Result == ButtonResult.Yes)
							{
								var toFileInfo = args.Parameters.GetValue<FileInfoModel>("value");
								// Copy sends fid_original values and the first item's fid_share,
								// unlike Move.
								var fileIds = files.Cast<FileInfoModel>().Select(fileInfo => fileInfo.fid_original).ToArray();
								/** 加载动画 */
								_dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() {
								{ "task", FbInterface.File_copyAsync(fileIds, toFileInfo.fid_original, files.First().fid_share, files.First().uid_original, to_fid: toFileInfo.fid_share, to_uid: toFileInfo.uid_original)}}, (args) =>
								{
									if (args.Result == ButtonResult.Yes)
									{
										IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg, "");
										if (codeMsg.code == 1)
										{
											_regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, (args) =>
											{
												_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() {
												{ "Journal", args.Context.NavigationService.Journal} }));
											}, new NavigationParameters() {
											{ "Unknown", toFileInfo } });
										}
										else
										{
											_dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() {
												{ "Msg", codeMsg },
												{ "IsConfirm",true }});
										}
									}
								});
							}
						});
					}
					else if (p.Equals(Lang.Delete))
					{
						// Builds the confirmation label. One item shows its name. Otherwise files
						// come before folders: 3 files and 2 folders give "3 Files 2 Folders", and
						// 1 file with 1 folder gives "1 File 1 Folder".
						var folderName = string.Empty;
						if (files.Count == 1)
						{
							folderName = files.First().file_name;
						}
						else
						{
							if (files.Any(x => x.is_dir == 0))
							{
								if (files.Count(x => x.is_dir == 0) > 1)
								{
									folderName += $"{files.Count(x => x.is_dir == 0)} Files";
								}
								else
								{
									folderName += $"{files.Count(x => x.is_dir == 0)} File";
								}
							}
							if (files.Any(x => x.is_dir == 1))
							{
								if (!string.IsNullOrWhiteSpace(folderName))
								{
									folderName += " ";
								}
								if (files.Count(x => x.is_dir == 1) > 1)
								{
									folderName += $"{files.Count(x => x.is_dir == 1)} Folders";
								}
								else
								{
									folderName += $"{files.Count(x => x.is_dir == 1)} Folder";
								}
							}
						}
						_dialog.ShowDialog(PrismManager.FilesDeleteView, new DialogParameters() {
						{ "FolderName", folderName} }, (args) =>
						{
							if (args.Result == ButtonResult.Yes)
							{
								Task<string> task = null;
								// Removing a single shared or subscribed item leaves the
								// subscription or share instead of deleting it. Several items
								// always go through the delete call.
								if (files.Count == 1 && fileInfo.IsShareSubscribe)
								{
									if (fileInfo.fid_org != 0)
									{
										/** 退出订阅 */
										task = FbInterface.User_receive_exitAsync(fileInfo.fid_org);
									}
									else if (fileInfo.is_shared == 1)
									{
										/** 退出共享 */
										task = FbInterface.User_share_file_deleteAsync(1, fileInfo.fid);
									}
								}
								else
								{
									task = FbInterface.File_deleteAsync(files.Cast<FileInfoModel>().Select(item => item.fid).ToArray(), fileInfo.fid_share, fileInfo.uid_original);
								}
								/** 加载动画 */
								_dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", task } }, (args) =>
								{
									if (args.Result == ButtonResult.Yes)
									{
										IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg, "");
										if (codeMsg.code == 1)
										{
											// The parent whose contents changed is the last
											// breadcrumb entry, then the first item's parent_id,
											// then 0.
											var parent_id = Catalog?.LastOrDefault()?.fid ?? files.FirstOrDefault()?.parent_id ?? 0;
											AppPipe.NotifySyncDiskParentChanged(parent_id);
											// If the deleted item was the current folder (nothing
											// was selected), the page moves to the breadcrumb
											// entry before it, which is the parent. Otherwise the
											// deleted items are just removed from the list.
											if (fileInfo == FileInfo)
											{
												CatalogNavigateCommand?.Execute(Catalog?[Catalog.Count - 2]);
											}
											else
											{
												files.ForEach(x =>
												{
													Files.Remove(x);
												});
											}
										}
										else
										{
											_dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() {
												{ "Msg", codeMsg } });
										}
									}
								});
							}
						});
					}
				}
			});

			// Position of the last left press; the drag check compares mouse moves against it.
			Point pre = new Point();
			// Set when a left press on an already-selected item was swallowed to keep a
			// multi-selection for dragging. MouseActionLeaveCommand consumes it on release.
			bool downHandled = false;
			#region MouseAction
			MouseActionCommand = new DelegateCommand<object>((p) =>
			{
				if (p is MouseButtonEventArgs e)
				{
					if ((e.Source as FrameworkElement)?.DataContext is FileInfoModel fileInfo)
					{
						/** L */
						if (e.ChangedButton == MouseButton.Left)
						{
							if (upHandled)
							{
								upHandled = false;
								return;
							}
							// Only a plain left press, with no Ctrl or Shift held, on one of
							// several selected items is swallowed. The list then keeps the whole
							// selection for a drag.
							if (Keyboard.IsKeyDown(Key.LeftCtrl) is false &&
								Keyboard.IsKeyDown(Key.RightCtrl) is false &&
								Keyboard.IsKeyDown(Key.LeftShift) is false &&
								Keyboard.IsKeyDown(Key.RightShift) is false)
							{
								if (fileInfo.IsSelected)
								{
									if (Files.Count(x => x.IsSelected) > 1)
									{
										// Marking the press handled stops the list from collapsing
										// the selection to this item.
										e.Handled = downHandled = true;
									}
								}
							}
							// The position relative to the window is recorded on every left press,
							// including swallowed ones, as the drag origin.
							pre = e.GetPosition(null);
						}
						/** R */
						else if (e.ChangedButton == MouseButton.Right)
						{
							/** 外部菜单 */
							if (Files.Count(x => x.IsSelected) > 1)
							{
								// With several items selected, the right-click menu holds only the
								// actions that act on the whole selection.
								MenuSelection = new List<MenuItemModel>() {
								new MenuItemModel() {Header = Lang.Download },
								new MenuItemModel() {Header = Lang.Move },
								new MenuItemModel() {Header = Lang.Copy },
								new MenuItemModel() {Header = Lang.Delete },
								};
							}
							else if (Files.Count(x => x.IsSelected) == 1)
							{
								#region fileInfo
								// Here restricted actions stay visible but are disabled. They are
								// enabled for the owner or when the rule is not 0, and null rules
								// count as allowed.
								var menu = new List<MenuItemModel>
								{
									new MenuItemModel() {
										Header = Lang.Open
									},
									new MenuItemModel() {
										Header = fileInfo.StatusDownload == DownloadStatus.Completed ? Lang.Remove : Lang.Download,
										IsEnabled = fileInfo.IsOwner || fileInfo.rules?.allow_download != 0 ? true : false
									},
									new MenuItemModel() {
										Header = Lang.Share
									},
									new MenuItemModel() {
										Header = Lang.SendCopy,
										IsEnabled = fileInfo.IsOwner || fileInfo.rules?.allow_copy != 0 ? true : false
									},
									new MenuItemModel() {
										Header = fileInfo.is_collect == 0 ? Lang.AddToStarred : Lang.Unstarred
									},
									new MenuItemModel() {
										Header = Lang.Move,
										IsEnabled = fileInfo.IsOwner || fileInfo.fid_org != 0 || fileInfo.rules?.allow_delete != 0 ? true : false
									},
									new MenuItemModel() {
										Header = Lang.Rename
									},
									new MenuItemModel() {
										Header = Lang.Details
									},
									new MenuItemModel() {
										Header = Lang.Activity
									},
									new MenuItemModel() {
										Header = Lang.Comments
									},
									new MenuItemModel() {
										Header = Lang.PlayAsAudio,
										Visibility = fileInfo.Extension == FileExtension.Video ? Visibility.Visible : Visibility.Collapsed
									},
									new MenuItemModel() {
										Header = fileInfo.video_progress?.over == 1 ? Lang.MarkAsUnwatched : Lang.MarkAsWatched,
										Visibility = fileInfo.Extension == FileExtension.Video ? Visibility.Visible : Visibility.Collapsed
									},
									new MenuItemModel() {
										Header = Lang.Copy,
										IsEnabled = fileInfo.IsOwner || fileInfo.rules?.allow_copy != 0 ? true : false
									},
									new MenuItemModel() {
										Header = Lang.History,
										Visibility = fileInfo.is_dir == 0 ? Visibility.Visible : Visibility.Collapsed
									},
									new MenuItemModel() {
										Header = Lang.Hidden
									},
									new MenuItemModel() {
										Header = Lang.Delete,
										IsEnabled = fileInfo.IsOwner || fileInfo.rules?.allow_delete != 0 ? true : false
									},
								};
								MenuSelection = menu;
								#endregion
							}
						}
					}
				}
				else if (p is MouseEventArgs f)
				{
					// A move counts as a drag only if the helper reports the button held and the
					// pointer past its threshold from pre.
					if (UIHelper.IsPressedMouseMove(f, pre))
					{
						f.Handled = true;
						// Cleared before the drag. If a drop target sets it during the drag, the
						// selection is starred instead of downloaded.
						App.GlobalVariable.IsDropCollect = false;
						// The side menu is told a drag is active only when folders are selected,
						// and is always told it ended afterwards.
						if (Files.Any(x => x.IsSelected && x.is_dir == 1))
						{
							_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object>() { { "IsDrag", true } }));
						}
						// The drag image is built from the selected items, and the effect the drop
						// reports comes back to decide what follows.
						var effects = FileWatcher.BeginDropFile(f.OriginalSource as FrameworkElement, FileHelper.FilesDragImageGet(Files.Where(x => x.IsSelected).ToList()));
						_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMenuViewModel, new Dictionary<string, object>() { { "IsDrag", false } }));
						if (App.GlobalVariable.IsDropCollect)
						{
							FileActionCommand.Execute(Lang.AddToStarred);
						}
						/** 鼠标释放 */
						else if (effects == DragDropEffects.Copy)
						{
							// A Copy drop to the desktop or Explorer is resolved through a
							// temporary file the watcher saw created. Its directory becomes the
							// download destination.
							var lstFilePath = FileWatcher.Watcher.GetTempFilePath();
							if (lstFilePath != null)
							{
								if (lstFilePath.Any())
								{
									// Only the last reported temp path is used.
									var file = new FileInfo(lstFilePath.Last());
									if (file != null)
									{
										if (file?.Directory?.Exists == true)
										{
											/** 下载文件 */
											App.GlobalVariable.TransferFile.DownLoadFiles(Files.Where(x => x.IsSelected).ToList(), file.Directory.FullName);
											// The selected items are downloaded into that
											// directory, and the temporary marker file is deleted
											// in the background.
											Task.Run(() =>
											{
												/** 删除临时文件 */
												System.IO.File.Delete(file.FullName);
											});
										}
									}
								}
							}
						}
					}
				}
			});
			MouseActionLeaveCommand = new DelegateCommand<object>((p) =>
			{
				if (p is MouseButtonEventArgs e)
				{
					// Runs on release. If the press was swallowed, a mouse_event is issued and
					// upHandled is set, so the next left press or open is ignored once.
					if (downHandled)
					{
						downHandled = false;
						if (e.Source is FrameworkElement element && element.DataContext is FileInfoModel)
						{
							upHandled = true;
							User32Class.mouse_event(2 | 4, 0, 0, 0, 0);
						}
					}
				}
				else if (p is MouseEventArgs)
				{
					// A mouse leave or other plain mouse event cancels a swallowed press without
					// issuing anything.
					downHandled = false;
				}
			});
			#endregion
			CatalogNavigateCommand = new DelegateCommand<object>((p) =>
			{
				// Clicking the entry for the current folder does nothing.
				if (p is FileInfoModel fileInfo && fileInfo != FileInfo)
				{
					// Keeps the breadcrumb up to and including the chosen entry, deep-copied via
					// JSON. For example, picking index 1 of [root, A, B] navigates to A with
					// [root, A]. A null Catalog yields null and no navigation.
					var v = JsonConvert.DeserializeObject<List<FileInfoModel>>(JsonConvert.SerializeObject(Catalog?.Where(x => Catalog?.IndexOf(x) <= Catalog?.IndexOf(fileInfo))));
					if (v != null)
					{
						_regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, (args) =>
						{
							_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() {
							{ "Journal", args.Context.NavigationService.Journal} }));
						}, new NavigationParameters() {
							{ "FileInfo", fileInfo },
							{ "Catalog", v }
						});
					}
				}
			});
			FileSortCommand = new DelegateCommand<object>((p) =>
			{
				// Does nothing while there is no current folder. Any argument that is not a listed
				// string, such as the empty string Refresh sends, just reloads with the current
				// sort.
				if (FileInfo is FileInfoModel fileInfo)
				{
					if (p is string s)
					{
						// Choosing the active column flips Scending between 0 and 1. Choosing
						// another column changes Type and keeps the direction. For example, from
						// Type 3 Scending 1, "Modified" gives Scending 0 and "Name" gives Type 0
						// with Scending still 1.
						switch (s)
						{
							case "Name":
								if (Sort.Type == 0)
								{
									Sort.Scending = Sort.Scending == 0 ? 1 : 0;
									break;
								}
								Sort.Type = 0;
								break;
							case "Size":
								if (Sort.Type == 1)
								{
									Sort.Scending = Sort.Scending == 0 ? 1 : 0;
                                    break;
                                }
								Sort.Type = 1;
								break;
							case "Type":
								if (Sort.Type == 2)
								{
									Sort.Scending = Sort.Scending == 0 ? 1 : 0;
                                    break;
                                }
								Sort.Type = 2;
								break;
							case "Modified":
								if (Sort.Type == 3)
								{
									Sort.Scending = Sort.Scending == 0 ? 1 : 0;
									break;
								}
								Sort.Type = 3;
								break;
							case "Ascending":
								Sort.Scending = 0;
								break;
							case "Descending":
								Sort.Scending = 1;
								break;
						}
					}
					// The sort is saved either under one global key or per folder fid, matching
					// how OnNavigatedTo reads it back.
					if (App.GlobalVariable.SettingConstant.IsGlobalSort)
					{
						FileSortDatabase.SetItem("Global", JsonConvert.SerializeObject(Sort));
					}
					else
					{
						FileSortDatabase.SetItem($"{fileInfo.fid}", JsonConvert.SerializeObject(Sort));
					}
					// A fresh loading model resets paging to its start and flags a full load. This
					// also makes in-flight "ScrollChanged" pages be discarded.
					Loading = new LoadingMoreModel() { IsLoading = true };
					FbInterface.File_listAsync(fileInfo.fid_original, fileInfo.fid_share, fileInfo.uid_original, ++Loading.IndexPage, Loading.Pagelimit, Sort.Order).ContinueWith((t) =>
					{
						// Results for a folder the page has already left are dropped, and
						// IsLoading is then never cleared on this model.
						if (FileInfo == fileInfo)
						{
							var @file = IFHandle.Analyze<FileInfoModel>(t.Result, out _, "");
							if (@file != null)
							{
								// The raw response is cached per fid, and OnNavigatedTo shows it
								// first on the next visit.
								FileListDatabase.SetItem($"{fileInfo.fid}", t.Result);
								PageLoad(@file);
								if (@file.file_list?.Count > 0)
								{
									FileSynchronization(@file.file_list.ToList());
								}
							}
							Loading.IsLoading = false;
						}
					});
				}
			});
			DragEnterCommand = new DelegateCommand<object>((p) =>
			{
				if (p is DragEventArgs e)
				{
					// Dragged local files show the Link effect. Anything else is refused.
					e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Link : DragDropEffects.None;
				}
			});
			DropCommand = new DelegateCommand<object>((p) =>
			{
				if (p is DragEventArgs e)
				{
                    // A Copy drop whose only path is that fixed file under the temp folder is
                    // ignored, so it is not uploaded back.
                    if (e.Effects == DragDropEffects.Copy)
					{
                        if (e.Data.GetData(DataFormats.FileDrop) is string[] source &&
                            source.ToList().Count == 1 &&
                            source.First().Equals(Path.Combine(Path.GetTempPath(), "ObroLio", "febboxtemp.febboxdownload")))
						{
							return;
                        }
					}
					// Every other dropped path list is sent to FileUploadCommand.
					var dropFiles = (e.Data.GetData(DataFormats.FileDrop) as string[])?.ToList();
					if (dropFiles != null)
					{
						FileUploadCommand.Execute(dropFiles);
					}
				}
			});
		}
		/// <summary>
		/// FileInfo, Files, Loading, MenuSelection and Sort create an empty instance on first read,
		/// so bindings never see null. Catalog and ShareInfo can be null.
		/// </summary>
		public FileInfoModel FileInfo { get => _fileInfo ?? (_fileInfo = new()); set => SetProperty(ref _fileInfo, value); }
		public ObservableCollection<FileInfoModel> Files { get => _files ?? (_files = new()); set => SetProperty(ref _files, value); }
		public LoadingMoreModel Loading { get => _loading ?? (_loading = new()); set => SetProperty(ref _loading, value); }
		public List<MenuItemModel> MenuSelection { get => _menuSelection ?? (_menuSelection = new List<MenuItemModel>()); set => SetProperty(ref _menuSelection, value); }
		public List<FileInfoModel> Catalog { get => _catalog; set => SetProperty(ref _catalog, value); }
		public FileInfoSortModel Sort { get => _sort ?? (_sort = new FileInfoSortModel()); set => SetProperty(ref _sort, value); }
		public FileInfoMetadataViewModel ShareInfo { get => _shareInfo; set => SetProperty(ref _shareInfo, value); }

		public DelegateCommand<object> FileOpenCommand { get; set; }
		public DelegateCommand<object> FileShareCommand { get; set; }
		public DelegateCommand<object> FileDownloadCommand { get; set; }
		public DelegateCommand<object> FileUploadCommand { get; set; }
		public DelegateCommand<object> FileActionCommand { get; set; }
		public DelegateCommand<object> MouseActionCommand { get; set; }
		public DelegateCommand<object> MouseActionLeaveCommand { get; set; }
		public DelegateCommand<object> CatalogNavigateCommand { get; set; }
		public DelegateCommand<object> FileSortCommand { get; set; }
		public DelegateCommand<object> DragEnterCommand { get; set; }
		public DelegateCommand<object> DropCommand { get; set; }

		/// <summary>
		/// True between OnNavigatedTo and OnNavigatedFrom. Deferred UI work and upload messages
		/// check it before touching regions or Files.
		/// </summary>
		bool IsActive { get; set; }
		/// <summary>
		/// Always reusing this instance is what lets _rootContentReady and the cached Files skip
		/// work on a return to the root.
		/// </summary>
		public bool IsNavigationTarget(NavigationContext navigationContext) => true;
		/** 离开页面 */
		public void OnNavigatedFrom(NavigationContext navigationContext)
		{
			IsActive = false;
		}
		/** 进入页面 */
		public async void OnNavigatedTo(NavigationContext navigationContext)
		{
			IsActive = true;
			// The shared context menu resource is pointed at this instance so its commands reach
			// the page now shown.
			if (Application.Current.FindResource("ContextMenuFileInfo") is ContextMenu ctxMenu)
			{
				ctxMenu.DataContext = this;
			}
			_forceFileDetailsView = navigationContext.Parameters.GetValue<bool>("ForceFileDetailsView");
			// A target is any of "Known" (breadcrumb fetched), "Unknown" (item located by the
			// server), or "FileInfo" (child folder with the catalog passed in).
			bool navHasTarget = navigationContext.Parameters.ContainsKey("Known") ||
				navigationContext.Parameters.ContainsKey("Unknown") ||
				navigationContext.Parameters.ContainsKey("FileInfo");
			/** 无导航目标且根目录内容已就绪时跳过重新请求列表 */
			if (!navHasTarget && !_forceFileDetailsView && _rootContentReady &&
				_fileInfo is { fid: 0, is_dir: 1 } && _files is { Count: > 0 })
			{
				// A return to an already loaded root only refreshes the metadata pane and keeps
				// the current list and view.
				_regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView, new NavigationParameters() {
						{ "value", new List<FileInfoModel>() { FileInfo } } });
				return;
			}
			if (navHasTarget)
			{
				// A targeted navigation invalidates the root shortcut until the root's view is
				// navigated again while active.
				_rootContentReady = false;
			}
			// Each entry takes a new epoch. After the yield below, an older call sees a different
			// value and stops.
			var navEpoch = ++_navEpoch;
			/** 无导航目标时先让出 UI 线程，期间已离开或再次导航则放弃 */
			if (!navHasTarget)
			{
				// Untargeted entries yield the UI thread first. If the page was left or entered
				// again meanwhile, this call stops.
				await UIHelper.YieldBackgroundAsync();
				if (!IsActive || navEpoch != _navEpoch) return;
			}
			/** 已知文件 */
			if (navigationContext.Parameters.TryGetValue("Known", out FileInfoModel fileParam))
			{
				FileInfo = fileParam;
				Catalog = null;
				// The breadcrumb is fetched without awaiting, so the listing below loads in
				// parallel. Subscription and share data are then applied to whatever Files holds
				// when the parents arrive.
				FbInterface.File_parent_listAsync(fileParam.fid).ContinueWith((t) =>
				{
					if (FileInfo == fileParam)
					{
						var lst = IFHandle.Analyze<List<FileInfoModel>>(t.Result, out _, "list");
						if (lst != null)
						{
							var index = lst.FindIndex(x => x.fid == FileInfo.fid);
							/** 排除子目录 parentlist */
							lst = lst.Where(x => lst.IndexOf(x) >= index).Reverse().ToList();
							// Trims and flips the parent list. For example, [X, B, C] with current
							// B keeps [B, C], reverses it to [C, B], and adds the root entry:
							// [root, C, B].
							lst.Insert(0, new FileInfoModel() { file_name = Lang.AppName });
							Catalog = lst;
							var fileSubscribe = Catalog?.FirstOrDefault(x => x.fid_org != 0);
							if (fileSubscribe != null)
							{
								// Unlike PageLoad's root branch, this also copies read_only from
								// the subscribed entry onto each loaded item.
								Files.ToList().ForEach(x =>
								{
									x.fid_subscribe = fileSubscribe.fid_org;
									x.rules = fileSubscribe.rules;
									x.read_only = fileSubscribe.read_only;
								});
							}
							if (Catalog?.Any(x => x.is_shared == 1) ?? false)
							{
								Files.ToList().ForEach(x =>
								{
									x.is_shared_sub = 1;
								});
							}
						}
					}
				});
			}
			/** 未知文件 */
			else if (navigationContext.Parameters.TryGetValue("Unknown", out FileInfoModel fileUnknown))
			{
				FileInfo = fileUnknown;
				Catalog = null;
				// Awaited here, so the listing request below uses the resolved folder rather than
				// the raw target.
				Loading.IsLoading = true;
				var request = await FbInterface.File_parent_listAsync(fileUnknown.fid);
				// Stops if another navigation replaced FileInfo during the await.
				if (FileInfo != fileUnknown)
				{
					return;
				}
				var lst = IFHandle.Analyze<List<FileInfoModel>>(request, out _, "list");
				if (lst != null)
				{
					var indexFile = lst.FindIndex(x => x.fid_original == fileUnknown.fid_original);
					// The target item's index is found first. The first folder at or after it
					// becomes the page, so a file target opens a folder that holds it. With no
					// folder found, the page falls back to the root.
					var index = lst.FindIndex(x => lst.IndexOf(x) >= indexFile && x.is_dir == 1);
					if (index > -1)
					{
						FileInfo = lst[index];
						/** 排除子目录 parentlist */
						lst = lst.Where(x => lst.IndexOf(x) >= index).Reverse().ToList();
					}
					else
					{
						FileInfo = new FileInfoModel() { file_name = Lang.AppName, is_dir = 1 };
						lst = new List<FileInfoModel>();
					}
				}
				else
				{
					FileInfo = new FileInfoModel() { file_name = Lang.AppName, is_dir = 1 };
					lst = new List<FileInfoModel>();
				}
				// The root entry is always inserted at index 0, including the fallback case with
				// an empty list.
				lst.Insert(0, new FileInfoModel() { file_name = Lang.AppName, is_dir = 1 });
				Catalog = lst;
				// Marks the folder as inside a subscription when any breadcrumb entry has a
				// nonzero fid_org, and uses 0 otherwise.
				FileInfo.fid_subscribe = Catalog?.FirstOrDefault(x => x.fid_org != 0)?.fid_org ?? 0;
			}
			/** Nested 文件子页面 */
			else if (navigationContext.Parameters.TryGetValue("FileInfo", out FileInfoModel fileChild))
			{
				FileInfo = fileChild;
				// A missing catalog parameter keeps the catalog from the previous visit.
				var catalog = navigationContext.Parameters.GetValue<object>("Catalog") as List<FileInfoModel>;
				if (catalog != null)
				{
					Catalog = catalog;
				}
				FileInfo.fid_subscribe = Catalog?.FirstOrDefault(x => x.fid_org != 0)?.fid_org ?? 0;
			}
			else
			{
				// With no target, the page shows the root folder, and the catalog holds only that
				// folder.
				FileInfo = new FileInfoModel() { file_name = Lang.AppName, is_dir = 1 };
				Catalog = new List<FileInfoModel>() { FileInfo };
			}
			// The metadata pane shows the folder itself until a selection changes it.
			_regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView, new NavigationParameters() {
						{ "value", new List<FileInfoModel>() { FileInfo } } });
			var fileInfo = FileInfo;
			if (fileInfo != null)
			{
				// A new loading model is created per visit, so paging and flags start fresh and
				// pending pages for the previous listing are dropped.
				Loading = new LoadingMoreModel();
				/** 列表排序方式 */
				if (App.GlobalVariable.SettingConstant.IsGlobalSort)
				{
					var sort = JsonOperation.DeserializeObject<FileInfoSortModel>(FileSortDatabase.GetItem("Global"));
					if (sort != null)
					{
						Sort = sort;
					}
					else
					{
						// With nothing saved, the sort falls back to Type 3 with Scending 1. The
						// same fallback is used per folder below.
						Sort = new FileInfoSortModel()
						{
							Type = 3,
							Scending = 1
						};
					}
				}
				else
				{
					var sort = JsonOperation.DeserializeObject<FileInfoSortModel>(FileSortDatabase.GetItem($"{FileInfo.fid}"));
					if (sort != null)
					{
						Sort = sort;
					}
					else
					{
						Sort = new FileInfoSortModel()
						{
							Type = 3,
							Scending = 1
						};
					}
				}
				#region cache
				// A cached response for this fid is shown at once, then compared with the live
				// one.
				var item = FileListDatabase.GetItem($"{FileInfo.fid}");
				var file = IFHandle.Analyze<FileInfoModel>(item, out _, "");
				if (file != null)
				{
					// IsLoadingCache marks that the page shows cached data and that the view type
					// was already chosen.
					Loading.IsLoadingCache = true;
					/** 修改了ShowType隐藏文件夹后会导致缓存下来只有一个文件夹 */
					if (int.TryParse(FileViewDatabase.GetItem($"{FileInfo.fid}"), out int value))
					{
						FileInfo.show_type = (ShowTypeEnum)value;
					}
					else
					{
						FileInfo.show_type = file.show_type;
					}
					// Checked because FileInfo may have changed since the epoch check.
					if (FileInfo == fileInfo)
					{
						PageLoad(file);
					}
				}
				/** loading网络未拉到数据之前 */
				else
				{
					// With no cache, the page shows the loading state until the response arrives.
					Loading.IsLoading = true;
				}
				#endregion | cache
				// The first page of the live listing. Later pages come from "ScrollChanged".
				FbInterface.File_listAsync(fileInfo.fid_original, fileInfo.fid_share, fileInfo.uid_original, ++Loading.IndexPage, Loading.Pagelimit, Sort.Order).ContinueWith((t) =>
				{
					if (FileInfo == fileInfo)
					{
						/** 对比缓存 */
						var responseStr = $"{IFHandle.Analyze<object>(t.Result, out _, "file_list")}";
						// Compares the file_list sections of the cache and the response as
						// strings. If they are equal, the cached page stays and nothing is
						// rebuilt.
						var cacheStr = $"{IFHandle.Analyze<object>(item, out _, "file_list")}";
						if (!string.Equals(responseStr, cacheStr))
						{
							var @file = IFHandle.Analyze<FileInfoModel>(t.Result, out _, "");
							if (@file != null)
							{
								FileListDatabase.SetItem($"{FileInfo.fid}", t.Result);
								// The server's view type is used only when no cache was shown.
								// After a cached load, the stored or cached type is kept.
								if (!Loading.IsLoadingCache)
								{
									FileInfo.show_type = @file.show_type;
								}
								PageLoad(@file);
								if (@file.file_list?.Count > 0)
								{
									FileSynchronization(@file.file_list.ToList());
								}
							}
						}
						// Clears whichever loading flag this visit set. Both are not expected to
						// be set together.
						if (Loading.IsLoading)
						{
							Loading.IsLoading = false;
						}
						else if (Loading.IsLoadingCache)
						{
							Loading.IsLoadingCache = false;
						}
						// After the first page, a fill check loads more pages if the list does not
						// yet fill its area.
						FileActionCommand?.Execute("ScrollChanged");
					}
				});
			}
		}
		/** files内部请使用Invoke调用 */
		private void PageLoad(FileInfoModel file)
		{
			// Rebuilds Files from a listing, with pending uploads first. It may run off the UI
			// thread, so the view switch is dispatched.
			var fileList = file.file_list?.ToList() ?? new List<FileInfoModel>();
			var uploadFiles = new List<FileInfoModel>();
			// Collects each distinct DirectoryInfo of the unfinished uploads that target this
			// folder and puts them at the top of the list.
			App.GlobalVariable.TransferFile.UploadLst.Where(x => x.Status != DownloadStatus.Completed && x.DirectoryInfo.fid_original == FileInfo.fid_original).ToList().ForEach(x => {
				if (!uploadFiles.Contains(x.DirectoryInfo))
				{
					uploadFiles.Add(x.DirectoryInfo);
				}
			});
			fileList.InsertRange(0, uploadFiles);
			// Assigning a new collection, rather than clearing the old one, is what lets the
			// load-more check detect that a reload happened.
			Files = new ObservableCollection<FileInfoModel>(fileList);
			// Inside a breadcrumb, subscription data comes from the first subscribed catalog
			// entry. Without a catalog, it comes from the current folder's own fields.
			if (Catalog != null)
			{
				var fileSubscribe = Catalog?.FirstOrDefault(x => x.fid_org != 0);
				if (fileSubscribe != null)
				{
					Files.ToList().ForEach(x =>
					{
						x.fid_subscribe = fileSubscribe.fid_org;
						x.rules = fileSubscribe.rules;
						x.read_only = fileSubscribe.read_only;
					});
				}
				if (Catalog?.Any(x => x.is_shared == 1) ?? false)
				{
					Files.ToList().ForEach(x =>
					{
						x.is_shared_sub = 1;
					});
				}
			}
			/** 根目录 */
			else
			{
				// At the root, fid_share becomes each item's fid_subscribe, while rules and
				// read_only are copied only when the folder itself has a nonzero fid_org.
				if (FileInfo.fid_share != 0)
				{
					Files.ToList().ForEach(x =>
					{
						x.fid_subscribe = FileInfo.fid_share;
					});
				}
				if (FileInfo.fid_org != 0)
				{
					Files.ToList().ForEach(x =>
					{
						x.rules = FileInfo.rules;
						x.read_only = FileInfo.read_only;
					});
				}
				if (FileInfo.is_shared == 1)
				{
					Files.ToList().ForEach(x =>
					{
						x.is_shared_sub = 1;
					});
				}
			}
			// Download badges are restored from the transfer list by fid_original.
			Files.ToList().ForEach(x =>
			{
				var download = App.GlobalVariable.TransferFile.DownloadLst.FirstOrDefault(y => y.FileInfo?.fid_original == x.fid_original);
				if (download != null)
				{
					x.StatusDownload = download.Status;
				}
			});
			// The values are captured before dispatching, so the deferred navigation uses this
			// load's list and layout even if fields change first. The force flag is cleared so it
			// affects only one load.
			var filesToShow = Files;
			var forceFileDetailsView = _forceFileDetailsView;
			_forceFileDetailsView = false;
			var showType = FileInfo.show_type;
			/** 列表显示方式 */
			Application.Current.Dispatcher.InvokeAsync(() =>
			{
				// A page the user has already left does not navigate its file-view region.
				if (!IsActive)
				{
					return;
				}
				var view = forceFileDetailsView
					? PrismManager.FileDetailsView
					: showType switch
					{
						ShowTypeEnum.file => PrismManager.FileDetailsView,
						ShowTypeEnum.dir => PrismManager.FileMediumView,
						ShowTypeEnum.img_video => PrismManager.FileTilesView,
						ShowTypeEnum.imdb_bind => PrismManager.FileWaterfallView,
						_ => null
					};
				_regionManager.RequestNavigate(PrismManager.FileViewRegionName, view, (args) =>
				{
					// The journal is saved for "ViewSwitch". Root readiness is set only if the
					// page is still active and on fid 0 when navigation completes.
					_journal = args.Context.NavigationService.Journal;
					if (IsActive && FileInfo.fid == 0)
						_rootContentReady = true;
				}, new NavigationParameters() {
					{ "value", filesToShow}});
			});
		}
		/// <summary>
		/// Runs in the background and only reads the list passed in. It queues re-downloads through
		/// the dispatcher when local copies are outdated.
		/// </summary>
		private static void FileSynchronization(List<FileInfoModel> files)
		{
			Task.Run(() =>
			{
				// Download records whose file appears in this listing get the listing's hash, so
				// later comparisons use the server's current value.
				var downloads = App.GlobalVariable.TransferFile.DownloadLst
					.Where(download => files.Any(file => file.fid_original == download.FileInfo.fid_original)).ToList();
				downloads.ForEach(download =>
				{
					var @file = files.FirstOrDefault(file => file.fid_original == download.FileInfo.fid_original);
					if (@file != null && !@file.hash.Equals(download.FileInfo.hash))
					{
						/** 更新 file hash */
						download.FileInfo.hash = @file.hash;
					}
				});
				// Keeps completed records, except those whose local path is shared with another
				// record that is not complete.
				downloads = downloads.Where(download => download.Status == DownloadStatus.Completed && !downloads.Any(x => x.PathFileInfo.Equals(download.PathFileInfo) && x.Status != DownloadStatus.Completed)).ToList();
				/** 批量同步下载 */
				var localFiles = FileHelper.DirectoryFileTraversal(new DirectoryInfo(App.GlobalVariable.SettingConstant.DownloadPath))
					.Where(fileInfo => downloads.Any(download => new FileInfo(download.PathFileInfo).FullName.Equals(fileInfo.FullName))).ToList();
				// Walks the download folder and keeps only the files that match a remaining
				// record's full path.
				var filesDownload = new List<FileInfoModel>();
				localFiles.ForEach(fileInfo =>
				{
					var download = downloads.FirstOrDefault(a => new FileInfo(a.PathFileInfo).FullName.Equals(fileInfo.FullName));
					if (download != null)
					{
						var fileInfoModel = files.FirstOrDefault(file => file.fid_original == download.FileInfo.fid_original);
						if (fileInfoModel != null)
						{
							var hash = JsonEncryption.ComputeHashFile(fileInfo);
							// The listing hash is checked against two local hash functions. A
							// match with the second one means the copy is current. Otherwise a
							// mismatch with the first one marks it as changed.
							if (fileInfoModel.hash.Equals(JsonEncryption.Oss2ComputeHashFile(fileInfo)))
							{
								return;
							}
							if (!hash.Equals(fileInfoModel.hash))
							{
								// A changed copy is re-downloaded only if its last write is older
								// than the server's update_time, which is read as Unix seconds and
								// converted to local time. Newer local edits are left alone.
								if (fileInfo.LastWriteTime < new DateTime(1970, 1, 1).AddSeconds(fileInfoModel.update_time).ToLocalTime())
								{
									filesDownload.Add(fileInfoModel);
								}
							}
						}
					}
				});
				// Re-downloads are queued only when the synchronous setting is on, and on the UI
				// thread.
				if (filesDownload.Count > 0 && App.GlobalVariable.SettingConstant.IsSynchronous)
				{
					Application.Current.Dispatcher.Invoke(() =>
					{
						App.GlobalVariable.TransferFile.DownLoadFiles(filesDownload);
					});
				}
			});
		}
		/// <summary>
		/// Handles the keyed messages this page subscribed to. A message matches at most one of the
		/// keys, checked in order.
		/// </summary>
		private void OnMessageReceived(KeyDictionary message)
		{
			if (message.Value != null)
			{
				// Stores the metadata view model that answers the constructor's ShareInfo request.
				if (message.Value.GetValueOrDefault("ShareInfo") is FileInfoMetadataViewModel metadata)
				{
					ShareInfo = metadata;
				}
				else if (message.Value.ContainsKey("DownloadStatusChanged"))
				{
					var obj = message.Value.GetValueOrDefault("DownloadStatusChanged");
					if (obj is DownloadModel download)
					{
						var file = Files.FirstOrDefault(x => x.fid_original == download.FileInfo?.fid_original);
						if (file != null)
						{
							file.StatusDownload = download.Status;
						}
					}
					else
					{
						// A status message without a DownloadModel resets every download badge on
						// the page, including the current folder's.
						FileInfo.StatusDownload = DownloadStatus.None;
						Files.Where(x => x.StatusDownload != DownloadStatus.None).ToList().ForEach(x => {
							x.StatusDownload = DownloadStatus.None;
						});
					}
				}
				else if (message.Value.ContainsKey("UploadStatusChanged"))
				{
					// Upload updates are ignored while the page is not shown.
					if (IsActive)
					{
						if (message.Value.GetValueOrDefault("UploadStatusChanged") is UploadModel upload)
						{
							if (upload.DirectoryInfo?.fid_original == FileInfo.fid_original)
							{
								FileActionCommand?.Execute(Lang.Refresh);
							}
						}
						else if (message.Value.GetValueOrDefault("UploadStatusChanged") is List<FileInfoModel> filesUpload)
						{
							// Each new upload is inserted at index 0, which reverses the batch:
							// [a, b] ends up as b, a at the top.
							Application.Current.Dispatcher.Invoke(() => {
								filesUpload.ForEach(x => {
									Files.Insert(0, x);
								});
							});
						}
						else
						{
							// Any other upload signal removes every item that is still marked as
							// uploading.
							var uploads = Files.Where(x => x.StatusUpload != DownloadStatus.None).ToList();
							Application.Current.Dispatcher.Invoke(() => {
								uploads.ForEach(x => {
									Files.Remove(x);
								});
							});
						}
					}
				}
				else if (message.Value.GetValueOrDefault("KeyDown") is FileInfoModel fileInfo)
				{
					// A FileInfoModel sent with "KeyDown" is treated as a breadcrumb click.
					CatalogNavigateCommand?.Execute(fileInfo);
				}
			}
		}
	}
}
