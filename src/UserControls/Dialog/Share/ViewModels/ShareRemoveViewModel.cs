/*
 * Backs the page that confirms cancelling a file's share. It takes the file from the navigation
 * parameters, sets the dialog title, and on confirm runs the delete inside the loading dialog. A
 * Yes result closes the share dialog and moves the file info region to the shared-files view.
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

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels;

internal class ShareRemoveViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
	private readonly IDialogService _dialog;
	private readonly IRegionManager _regionManager;
	private readonly IEventAggregator _eventAggregator;
	public FileInfoModel FileInfo { get => _fileInfo; set => SetProperty(ref _fileInfo, value); }
	private FileInfoModel _fileInfo;
	public DelegateCommand<object> FileCancelShareConfirmCommand { get; set; }
	public ShareRemoveViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, IDialogService dialog)
	{
		_dialog = dialog;
		_regionManager = regionManager;
		_eventAggregator = eventAggregator;
		FileCancelShareConfirmCommand = new(p =>
		{
			// The command parameter must be a bool: true sends 1 and false sends 0. The delete
			// starts as the parameters are built, and LoadingView receives the running task.
			_dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.User_share_file_deleteAsync((bool)p ? 1 : 0, FileInfo.fid) } },
			args =>
			{
				if (args.Result == ButtonResult.Yes)
				{
					_eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.ShareViewModel, new() { { "RequestClose", null } }));
					// The navigation callback passes the region's journal to the main window view
					// model.
					_regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoSharedView,
					arg => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.FebMainWindowViewModel, new() { { "Journal", arg.Context.NavigationService.Journal } })));
				}
			});
		});
	}

	/// <summary>
	/// A new instance serves each navigation, so FileInfo comes only from the current parameters.
	/// </summary>
	public bool KeepAlive => false;
	public bool IsNavigationTarget(NavigationContext navigationContext) => false;

	public void OnNavigatedFrom(NavigationContext navigationContext)
	{

	}

	public void OnNavigatedTo(NavigationContext navigationContext)
	{
		if (navigationContext.Parameters.GetValue<object>("fileInfo") is FileInfoModel fileInfo)
		{
			FileInfo = fileInfo;
		}
		_eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.ShareViewModel, new() { { "Title", $"Share \"{FileInfo?.file_name}\"" } }));
	}
}
