/*
 * Backs the share properties page. On the first navigation it loads the file's share list. It then
 * lets the user toggle email hiding and invite permission, search and page through receivers,
 * change or remove a receiver, or open the rules page. Server calls go through FbInterface and are
 * not awaited; list responses are parsed by IFHandle.Analyze inside task continuations. Messages
 * keyed to ShareViewModel set the dialog title, close the dialog, or switch its region to the
 * rules view. UserLst stays null until the first load succeeds, and every command except
 * FileReceiveUpdateCommand checks it before acting.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels;

internal class SharePropertiesViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
	private readonly IDialogService _dialog;
	private readonly IRegionManager _regionManager;
	private readonly IEventAggregator _eventAggregator;
	public FileInfoModel FileInfo { get => _fileInfo; set => SetProperty(ref _fileInfo, value); }
	private FileInfoModel _fileInfo;
	public ShareUserLstModel UserLst { get => _userLst; set => SetProperty(ref _userLst, value); }
	private ShareUserLstModel _userLst;
	public LoadingMoreModel Loading
	{
		get => _loading ?? (_loading = new());
		set => SetProperty(ref _loading, value);
	}
	private LoadingMoreModel _loading;
	public DelegateCommand<object> PropertiesChangedCommand { get; set; }
	public DelegateCommand<object> UserSearchCommand { get; set; }
	public DelegateCommand<object> FileReceiveUpdateCommand { get; set; }
	public DelegateCommand<object> FileReceiveDeleteCommand { get; set; }
	public DelegateCommand<object> LstScrollChangedCommand { get; set; }
	public SharePropertiesViewModel(IDialogService dialog, IRegionManager regionManager, IEventAggregator eventAggregator)
	{
		_dialog = dialog;
		_regionManager = regionManager;
		_eventAggregator = eventAggregator;
		// The parameter is compared against fixed setting keys; the new value is read from UserLst
		// rather than taken from the parameter.
		PropertiesChangedCommand = new(p =>
		{
			if (p.Equals("hide_email"))
			{
				if (UserLst is not null)
				{
					FbInterface.File_share_hide_email_setAsync(FileInfo.fid, UserLst.rules.hide_email);
				}
			}
			else if (p.Equals("invite_permission"))
			{
				if (UserLst is not null)
				{
					FbInterface.User_file_invite_updateAsync(FileInfo.fid, UserLst.invite_permission);
				}
			}
			else if (p.Equals("rules"))
			{
				if (UserLst is not null)
				{
					// Hands the file and its current rules to ShareViewModel, which navigates its
					// region to the rules view with these entries as parameters.
					_eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.ShareViewModel, new() { { "ShareNavigation", PrismManager.ShareRulesView }, { "fileInfo", FileInfo }, { "rules", UserLst?.rules } }));
				}
			}
		});
		UserSearchCommand = new(p =>
		{
			if (UserLst is not null)
			{
				if (p is TextChangedEventArgs args)
				{
					if (args.OriginalSource is TextBox textBox)
					{
						string txt = textBox.Text;
						if (txt is not null)
						{
							// A fresh LoadingMoreModel resets the page counter, so each search
							// restarts paging from the counter's initial value, asking for 20
							// users per page.
							Loading = new() { IsLoading = true };
							FbInterface.User_file_receive_listAsync(FileInfo.uid_original, FileInfo.fid_original, ++Loading.IndexPage, 20, txt).ContinueWith(t =>
							{
								List<UserInfoShareModel> lst = IFHandle.Analyze<List<UserInfoShareModel>>(t.Result, out _, "user_list");
								// Replaces the list only when membership by uid_org differs in
								// either direction. For example, a current list of A and B against
								// a result of A and B is left alone, while a result of only A
								// replaces it.
								if (lst is not null && (UserLst.user_list.Any(x => !lst.Any(y => y.uid_org == x.uid_org)) || lst.Any(x => !UserLst.user_list.Any(y => y.uid_org == x.uid_org))))
								{
									UserLst.user_list = new(lst);
								}
								// Search results are treated as a single page, so paging by scroll
								// stops after a search; a blank term pages as the full list does.
								Loading.IsLastPage = !string.IsNullOrWhiteSpace(txt);
								Loading.IsLoading = false;
							});
						}
					}
				}
			}
		});
		FileReceiveUpdateCommand = new(p =>
		{
			if (p is UserInfoShareModel item)
			{
				// The value 2 runs a transfer inside the loading dialog; any other read_only value
				// is sent straight as an update. The transfer call starts when the dialog
				// parameters are built, and LoadingView receives the running task.
				if (item.read_only == 2)
				{
					_dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.User_share_file_transferAsync(FileInfo.fid, item.uid_org) } },
					args =>
					{
						if (args.Result == ButtonResult.Yes)
						{
							// On Yes the share dialog is closed and the file info region is
							// reloaded with FileInfo under the "Unknown" key; the resulting
							// journal is then sent to the main window view model.
							_eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.ShareViewModel, new() { { "RequestClose", null } }));
							_regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView,
							a => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.FebMainWindowViewModel, new() { { "Journal", a.Context.NavigationService.Journal } })), new() { { "Unknown", FileInfo } });
						}
					});
				}
				else
				{
					FbInterface.User_file_receive_updateAsync(FileInfo.fid, item.uid_org, item.read_only);
				}
			}
		});
		FileReceiveDeleteCommand = new(p =>
		{
			if (UserLst is not null)
			{
				if (p is UserInfoShareModel item)
				{
					// The row leaves the bound list at once; the delete request is not awaited, so
					// the row stays removed whatever the server answers.
					UserLst.user_list.Remove(item);
					FbInterface.User_file_receive_deleteAsync(FileInfo.fid, item.uid_org, 1);
				}
			}
		});
		LstScrollChangedCommand = new(p =>
		{
			// Pages only after the first load, while Loading allows updates, and when the scroll
			// event reports the bottom.
			if (UserLst is not null && Loading.CanUpdateData && UIHelper.IsScrollToBottom(p))
			{
				Loading.IsLoadingMore = true;
				FbInterface.User_file_receive_listAsync(FileInfo.uid_original, FileInfo.fid_original, ++Loading.IndexPage, 20, "").ContinueWith(t =>
				{
					List<UserInfoShareModel> lst = IFHandle.Analyze<List<UserInfoShareModel>>(t.Result, out _, "user_list");
					if (lst?.Count > 0)
					{
						// AddRange runs on the application dispatcher because the continuation may
						// run off the UI thread.
						Application.Current.Dispatcher.Invoke(() => UserLst.user_list.AddRange(lst));
					}
					else
					{
						// An empty or unparsable page marks the end of the list.
						Loading.IsLastPage = true;
					}
					Loading.IsLoadingMore = false;
				});
			}
		});
	}

	/// <summary>
	/// With KeepAlive and IsNavigationTarget both true, the region keeps and reuses this instance,
	/// so FileInfo and UserLst survive a trip to the rules page and back.
	/// </summary>
	public bool KeepAlive => true;

	public bool IsNavigationTarget(NavigationContext navigationContext) => true;

	public void OnNavigatedFrom(NavigationContext navigationContext)
	{

	}

	public void OnNavigatedTo(NavigationContext navigationContext)
	{
		// Loads only on the first visit; coming back from another page reuses the list already
		// loaded.
		if (FileInfo is null)
		{
			if (navigationContext.Parameters.GetValue<object>("fileInfo") is FileInfoModel file)
			{
				FileInfo = file;
				Loading = new() { IsLoading = true };
				FbInterface.User_file_receive_listAsync(FileInfo.uid_original, FileInfo.fid_original, ++Loading.IndexPage, 20, "").ContinueWith(t =>
				{
					// If parsing fails UserLst stays null, which leaves every command that checks
					// it inactive.
					if (IFHandle.Analyze<ShareUserLstModel>(t.Result, out _, "") is ShareUserLstModel data)
					{
						UserLst = data;
					}
					Loading.IsLoading = false;
				});
			}
		}
		// Republished on every visit, so the title is restored when returning from the rules page.
		_eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.ShareViewModel, new() { { "Title", $"Share \"{FileInfo?.file_name}\"" } }));
	}
}
