/*
 * Hosts the share dialog. On opening it picks a unique region name, tells ShareView about it, and
 * navigates that region to the view named by the "value" parameter. Child pages talk to it through
 * MessageSentEvent messages keyed to ShareViewModel, which set the title, close the dialog, or
 * navigate the region to another share page. Each navigation stores the region's journal so the
 * Return action can go back. On close it unsubscribes and asks ShareView to unsubscribe as well.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels;

internal class ShareViewModel : BindableBase, IDialogAware
{
	private readonly IDialogService _dialog;
	private readonly IRegionManager _regionManager;
	private readonly IEventAggregator _eventAggregator;
	private string RegionName { get; set; }
	public FileInfoModel FileInfo { get => _fileInfo; set => SetProperty(ref _fileInfo, value); }
	private FileInfoModel _fileInfo;
	public DelegateCommand<object> StateSwitchCommand { get; set; }
	public DelegateCommand<object> PageNavigateCommand { get; set; }
	public event Action<IDialogResult> RequestClose;
	public IRegionNavigationJournal Journal
	{
		get => _journal;
		// Assigning the same journal still raises PropertyChanged, because GoBack changes the
		// journal's state without changing the reference and bindings need to re-read it.
		set { if (_journal == value) { RaisePropertyChanged(); } else { SetProperty(ref _journal, value); } }
	}
	private IRegionNavigationJournal _journal;
	public string Title { get => _title; set => SetProperty(ref _title, value); }
	private string _title = string.Empty;
	public ShareViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, IDialogService dialog)
	{
		_dialog = dialog;
		_regionManager = regionManager;
		_eventAggregator = eventAggregator;
		// The filter keeps only messages whose key is ShareViewModel.
		_eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, msg => msg.Key.Equals(PrismManager.ShareViewModel));
		StateSwitchCommand = new(p =>
		{
			if (p.Equals("Close"))
			{
				RequestClose?.Invoke(new DialogResult(ButtonResult.No));
			}
			else if (p.Equals("Return"))
			{
				Journal?.GoBack();
				// The self-assignment relies on the setter above to raise a change notification
				// after going back.
				Journal = Journal;
			}
		});
		PageNavigateCommand = new(p =>
		{
			// The command parameter is the view name, and the current FileInfo is passed along
			// with it.
			_regionManager.RequestNavigate(RegionName, $"{p}", arg => Journal = arg.Context.NavigationService?.Journal, new() { { "fileInfo", FileInfo } });
		});
	}

	public bool CanCloseDialog() => true;

	public void OnDialogClosed()
	{
		_eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
		_eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.ShareView, new() { { "Unsubscribe", null } }));
	}

	public void OnDialogOpened(IDialogParameters parameters)
	{
		// A global counter makes the name unique per opening; for example, with the count at 3 the
		// region is named Region4.
		RegionName = $"Region{++App.GlobalVariable.RegionCount}";
		_eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.ShareView, new() { { "RegionName", RegionName } }));
		if (parameters.GetValue<object>("fileInfo") is FileInfoModel info)
		{
			FileInfo = info;
		}
		if (parameters.GetValue<string>("value") is string value)
		{
			// Every dialog parameter, including fileInfo and value itself, is forwarded to the
			// first page.
			NavigationParameters pms = [];
			foreach (string item in parameters.Keys)
			{
				pms.Add(item, parameters.GetValue<object>(item));
			}
			_regionManager.RequestNavigate(RegionName, value, arg => Journal = arg.Context.NavigationService?.Journal, pms);
		}
	}

	private void OnMessageReceived(KeyDictionary message)
	{
		if (message.Value is Dictionary<string, object> dic)
		{
			// Title is checked first, so a message carrying Title is not also read for
			// RequestClose or ShareNavigation.
			if (dic.GetValueOrDefault("Title") is string title)
			{
				Title = title;
			}
			else
			{
				if (dic.ContainsKey("RequestClose"))
				{
					RequestClose?.Invoke(new DialogResult(ButtonResult.No));
				}
				else if (dic.GetValueOrDefault("ShareNavigation") is string view)
				{
					if (dic.GetValueOrDefault("fileInfo") is FileInfoModel info)
					{
						FileInfo = info;
					}
					// The whole message, including the ShareNavigation entry, becomes the
					// navigation parameters.
					NavigationParameters pms = [];
					foreach (var item in dic)
					{
						pms.Add(item.Key, item.Value);
					}
					_regionManager.RequestNavigate(RegionName, view, arg => Journal = arg.Context.NavigationService?.Journal, pms);
				}
			}
		}
	}
}
