/*
 * Holds per-tab state for the theater views and implements two dialogs. The tab state classes are
 * plain holders of loading, refresh, empty and error flags, with localized empty-hint defaults and
 * get-only collections. The folder state adds paging fields, a folder stack and breadcrumbs. The
 * ignored-files dialog loads its list when opened, can force a reload, removes entries the server
 * agrees to unignore, and closes with an action telling the caller to open a folder or a file. The
 * language dialog receives a language list as a parameter and closes with the chosen language
 * code.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

/// <summary>
/// Raises no change notifications. Sections is created once and is meant to be cleared and refilled
/// in place.
/// </summary>
internal sealed class TheaterMovieListTabState
{
    public bool IsLoaded { get; set; }
    public bool IsLoading { get; set; }
    public bool IsRefreshing { get; set; }
    public bool IsEmpty { get; set; }
    public string ErrorMessage { get; set; }
    public string EmptyHint { get; set; } = Lang.TheaterMovieListNoContent;
    public ObservableCollection<TheaterMovieListSectionModel> Sections { get; } =
        new ObservableCollection<TheaterMovieListSectionModel>();
}

internal sealed class TheaterFolderTabState
{
    public bool IsLoaded { get; set; }
    public bool IsLoading { get; set; }
    public bool IsRefreshing { get; set; }
    public bool IsEmpty { get; set; }
    public string ErrorMessage { get; set; }
    public string EmptyHint { get; set; } = Lang.TheaterNoFolders;

    public int CurrentFolderId { get; set; }
    /// <summary>
    /// Paging begins at page 1. FolderStack is created once and is never replaced.
    /// </summary>
    public int CurrentPage { get; set; } = 1;
    public bool IsLastPage { get; set; }
    public bool IsLoadingMore { get; set; }
    public Stack<FileInfoModel> FolderStack { get; } = new();

    /// <summary>
    /// 整体替换文件夹条目集合。
    /// </summary>
    public void ReplaceItems(IEnumerable<TheaterFolderDisplayModel> items)
    {
        // A new collection is assigned rather than refilled. Any holder of the previous Items
        // reference keeps the old instance, and nothing is notified, so callers must read Items
        // again after this call.
        Items = new ObservableCollection<TheaterFolderDisplayModel>(items);
    }

    public ObservableCollection<TheaterFolderDisplayModel> Items { get; private set; } =
        new ObservableCollection<TheaterFolderDisplayModel>();
    public ObservableCollection<TheaterFolderBreadcrumbItem> Breadcrumbs { get; } =
        new ObservableCollection<TheaterFolderBreadcrumbItem>();
    public TheaterFolderViewMode ViewMode { get; set; } = TheaterFolderViewMode.TitleThumb;
    public FileInfoModel SubscribeFile { get; set; }
}

internal sealed class TheaterTabState
{
    public bool IsLoaded { get; set; }
    public bool IsLoading { get; set; }
    public bool IsRefreshing { get; set; }
    public bool IsEmpty { get; set; }
    public string ErrorMessage { get; set; }
    public string EmptyHint { get; set; } = Lang.TheaterNoContent;
    /// <summary>
    /// The grid pages in steps of 50 items through this loader.
    /// </summary>
    public LoadingMoreModel GridLoading { get; } = new LoadingMoreModel { Pagelimit = 50 };
    public ObservableCollection<TheaterSectionModel> Sections { get; } = new ObservableCollection<TheaterSectionModel>();

    /// <summary>
    /// 影片 Tab 单列 display 集合。
    /// </summary>
    public ObservableCollection<TheaterDisplayItemModel> GridItems { get; } = new ObservableCollection<TheaterDisplayItemModel>();
}

internal class TheaterTabItemModel : BindableBase
{
    private bool _isSelected;

    /// <summary>
    /// Index and Title are fixed at construction; only IsSelected notifies bindings.
    /// </summary>
    public TheaterTabItemModel(int index, string title)
    {
        Index = index;
        Title = title;
    }

    /// <summary>
    /// 固定使用的顶部 Tab 页码。
    /// </summary>
    public int Index { get; }

    public string Title { get; }

    /// <summary>
    /// 当前页签是否为用户选择的活动页签。
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>
/// Backs the ignored-files dialog. Its Items collection is filled by LoadAsync and shrunk by
/// UnignoreItemAsync.
/// </summary>
internal sealed class TheaterIgnoredFilesViewModel : BindableBase, IDialogAware
{
    private readonly IDialogService _dialog;
    private bool _isLoading;
    private bool _isLoaded;
    private string _errorMessage;

    public ObservableCollection<TheaterFolderDisplayModel> Items { get; } = new ObservableCollection<TheaterFolderDisplayModel>();

    public TheaterIgnoredFilesViewModel(IDialogService dialog)
    {
        _dialog = dialog;
        CloseCommand = new DelegateCommand(() =>
            RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
        // Passes forceRefresh true so the list reloads even after a successful load. The task is
        // discarded because LoadAsync catches its own exceptions.
        RefreshCommand = new DelegateCommand(() => _ = LoadAsync(true));
        ItemClickCommand = new DelegateCommand<object>(HandleItemClick);
        UnignoreCommand = new DelegateCommand<object>(item =>
        {
            if (item is TheaterFolderDisplayModel model)
            {
                _ = UnignoreItemAsync(model);
            }
        });
    }

    public DelegateCommand CloseCommand { get; }
    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand<object> ItemClickCommand { get; }
    public DelegateCommand<object> UnignoreCommand { get; }

    public string TopHint => Lang.TheaterIgnoredTopHint;

    public string Title => Lang.TheaterIgnoredFoldersTitle;

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            // ShowContent and ShowEmpty are computed from IsLoading, so they are re-announced
            // whenever it changes.
            if (SetProperty(ref _isLoading, value))
            {
                RaisePropertyChanged(nameof(ShowContent));
                RaisePropertyChanged(nameof(ShowEmpty));
            }
        }
    }

    public bool IsLoaded
    {
        get => _isLoaded;
        set
        {
            if (SetProperty(ref _isLoaded, value))
            {
                RaisePropertyChanged(nameof(ShowEmpty));
            }
        }
    }

    /// <summary>
    /// Neither value observes Items itself. Any code that changes Items must raise both
    /// notifications, as LoadAsync and UnignoreItemAsync do.
    /// </summary>
    public bool ShowContent => !IsLoading && Items.Count > 0;
    public bool ShowEmpty => IsLoaded && !IsLoading && Items.Count == 0;

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public event Action<IDialogResult> RequestClose;

    public bool CanCloseDialog() => true;
    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Loads on the first open, and again on a later open if the previous load failed, because
        // failures leave IsLoaded false.
        if (!IsLoaded)
        {
            _ = LoadAsync(false);
        }
    }

    private async Task LoadAsync(bool forceRefresh)
    {
        // A call made while a load is running is dropped. After a successful load, only a forced
        // refresh reloads.
        if (IsLoading || (IsLoaded && !forceRefresh))
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // Requests only page 1 with 50 entries of the "video" type; entries beyond that are
            // never fetched.
            var response = await FbInterface.Ignore_list_file_listAsync("video", 1, 50);
            if (!TheaterIgnoredListParser.TryParseResponse(response, out var codeMsg, out var list))
            {
                // Shows the server message, or the generic load-failed text when it is blank.
                // Clearing Items and resetting IsLoaded lets the next open retry.
                ErrorMessage = string.IsNullOrWhiteSpace(codeMsg.msg) ? Lang.TheaterLoadFailed : codeMsg.msg;
                Items.Clear();
                IsLoaded = false;
                return;
            }

            Items.Clear();
            foreach (var item in list)
            {
                Items.Add(new TheaterFolderDisplayModel(item));
            }
            IsLoaded = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            Items.Clear();
            IsLoaded = false;
        }
        finally
        {
            // The finally block runs after the early return as well, so IsLoading is always reset.
            // The extra raises cover the Items changes made above.
            IsLoading = false;
            RaisePropertyChanged(nameof(ShowContent));
            RaisePropertyChanged(nameof(ShowEmpty));
        }
    }

    private void HandleItemClick(object parameter)
    {
        if (parameter is not TheaterFolderDisplayModel item)
        {
            return;
        }

        // Closes with OK and two parameters: "TheaterIgnoredAction", which is "OpenFolder" for
        // directories and "OpenFile" otherwise, and "TheaterIgnoredFile", which holds the file
        // model. The caller reads both keys.
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
        {
            { "TheaterIgnoredAction", item.IsDirectory ? "OpenFolder" : "OpenFile" },
            { "TheaterIgnoredFile", item.File }
        }));
    }

    private async Task UnignoreItemAsync(TheaterFolderDisplayModel item)
    {
        var file = item.File;
        // IG 列表模型里仍保留 from_uid/fid_org，解除忽略必须回传原 API 所需字段。
        var fromUid = file.from_uid != 0 ? file.from_uid : file.uid;
        // Sends fid_original only when fid_org is positive; otherwise 0 is sent.
        var fidOrg = file.fid_org > 0 ? file.fid_original : 0;
        try
        {
            var response = await FbInterface.Ignore_list_deleteAsync("video", file.fid, fromUid, fidOrg);
            // If the reply does not deserialize, a code -1 result carrying the raw response text
            // is built so the tooltip still has a message.
            var codeMsg = JsonOperation.DeserializeObject<CodeMsgModel>(response) ?? new CodeMsgModel
            {
                code = -1,
                msg = response ?? string.Empty
            };
            // Only code 1 counts as success. On any other code the item stays in the list and the
            // server message is shown.
            if (codeMsg.code != 1)
            {
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", codeMsg } }, null);
                return;
            }

            // Removes the entry locally instead of reloading the whole list.
            Items.Remove(item);
            RaisePropertyChanged(nameof(ShowContent));
            RaisePropertyChanged(nameof(ShowEmpty));
        }
        catch (Exception ex)
        {
            // Exceptions are shown in the same tooltip as server failures, with code -1.
            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
            {
                { "Msg", new CodeMsgModel { code = -1, msg = ex.Message } }
            }, null);
        }
    }
}

/// <summary>
/// Backs the language picker. Languages comes in through the "value" dialog parameter, and the
/// choice goes back out under the same key.
/// </summary>
internal class TheaterLanguageSelectViewModel : BindableBase, IDialogAware
{
    public string Title { get; set; } = "Language";

    private List<TheaterLangItem> _languages = new List<TheaterLangItem>();

    public TheaterLanguageSelectViewModel()
    {
        SelectLanguageCommand = new DelegateCommand<TheaterLangItem>((item) =>
        {
            // A null item or a blank language code is ignored, and the dialog stays open.
            if (item == null || string.IsNullOrWhiteSpace(item.lang)) return;
            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters
            {
                {"value",item.lang }
            }));
        });
        CloseCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
    }

    public DelegateCommand<TheaterLangItem> SelectLanguageCommand { get; }
    public DelegateCommand CloseCommand { get; }

    public List<TheaterLangItem> Languages
    {
        get => _languages;
        set => SetProperty(ref _languages, value);
    }

    public event Action<IDialogResult> RequestClose;

    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {

    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // A null list leaves the current Languages unchanged, which is empty on a fresh dialog.
        List<TheaterLangItem> items = parameters.GetValue<List<TheaterLangItem>>("value");
        if (items != null) Languages = items;
    }
}
