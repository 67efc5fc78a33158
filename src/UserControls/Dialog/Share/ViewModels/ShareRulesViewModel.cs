/*
 * Backs the rules page of the share dialog. On arrival it sets the title and takes the file and
 * its rules from the navigation parameters; on leaving it sends the rule flags for that file to
 * the server. Edits made through bindings are saved only when the page is navigated away from.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels;

internal class ShareRulesViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
	private readonly IDialogService _dialog;
	private readonly IEventAggregator _eventAggregator;
	public FileInfoModel FileInfo { get => _fileInfo; set => SetProperty(ref _fileInfo, value); }
	private FileInfoModel _fileInfo;
	public RulesFileInfoModel Rules { get => _rules; set => SetProperty(ref _rules, value); }
	private RulesFileInfoModel _rules;

	public ShareRulesViewModel(IEventAggregator eventAggregator, IDialogService dialog)
	{
		_dialog = dialog;
		_eventAggregator = eventAggregator;
	}

	/// <summary>
	/// Each navigation builds a fresh instance, so rules never carry over between visits.
	/// </summary>
	public bool KeepAlive => false;
	public bool IsNavigationTarget(NavigationContext navigationContext) => false;

	public void OnNavigatedFrom(NavigationContext navigationContext)
	{
		if (Rules is not null)
		{
			// Saving happens on departure, such as going back through the journal; the call is not
			// awaited.
			FbInterface.File_share_rules_setAsync(FileInfo.fid, Rules.allow_copy, Rules.allow_delete, Rules.allow_download, Rules.allow_comment, Rules.hide_location);
		}
	}

	public void OnNavigatedTo(NavigationContext navigationContext)
	{
		_eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.ShareViewModel, new() { { "Title", "Rules" } }));
		if (navigationContext.Parameters.GetValue<object>("fileInfo") is FileInfoModel info)
		{
			// Both parameters must be present; otherwise Rules stays null and nothing is saved on
			// leaving.
			if (navigationContext.Parameters.GetValue<object>("rules") is RulesFileInfoModel rules)
			{
				FileInfo = info;
				Rules = rules;
			}
		}
	}
}
