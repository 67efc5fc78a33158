/*
 * Backs a dialog offered when a title has no related files, giving one in-app search and two web
 * searches for that title. OnDialogOpened stores the title and re-announces the button labels,
 * which all embed it. Each search closes the dialog with ButtonResult.No and then either runs the
 * in-app search through the download helper or opens the matching search page in the default
 * browser.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Langs;
using ObroLio.Resources.UserControls.Theater.Services;
using System;
using System.Diagnostics;
using System.Globalization;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

/// <summary>
/// Theater 无相关文件搜索ViewModel
/// </summary>
internal sealed class TheaterNoFilesSearchViewModel : BindableBase, IDialogAware
{
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// Empty until the dialog opens; a missing or null parameter also leaves it empty, so the
    /// labels and queries then carry no title.
    /// </summary>
    private string _searchTitle = string.Empty;

    public event Action<IDialogResult>? RequestClose;

    public TheaterNoFilesSearchViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;

        CloseCommand = new DelegateCommand(() =>
            RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
        SearchOnFebCommand = new DelegateCommand(SearchOnFeb);
        SearchOnGoogleCommand = new DelegateCommand(SearchOnGoogle);
        SearchOnBingCommand = new DelegateCommand(SearchOnBing);
    }

    public DelegateCommand CloseCommand { get; }

    public DelegateCommand SearchOnFebCommand { get; }

    public DelegateCommand SearchOnGoogleCommand { get; }

    public DelegateCommand SearchOnBingCommand { get; }

    public string Title => Lang.TheaterDetailNoFiles;

    public string Message => Lang.TheaterDetailNoRelatedFiles;

    /// <summary>
    /// The shared format gets the title first and the search target's name second.
    /// </summary>
    public string FebSearchText =>
        string.Format(CultureInfo.CurrentUICulture, Lang.TheaterDetailSearchOnFormat, _searchTitle, "FEB");

    public string GoogleSearchText =>
        string.Format(CultureInfo.CurrentUICulture, Lang.TheaterDetailSearchOnFormat, _searchTitle, "Google");

    public string BingSearchText =>
        string.Format(CultureInfo.CurrentUICulture, Lang.TheaterDetailSearchOnFormat, _searchTitle, "Bing");

    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // All labels are raised because each one is computed from _searchTitle.
        _searchTitle = parameters.GetValue<string>("SearchTitle") ?? string.Empty;
        RaisePropertyChanged(nameof(Title));
        RaisePropertyChanged(nameof(Message));
        RaisePropertyChanged(nameof(FebSearchText));
        RaisePropertyChanged(nameof(GoogleSearchText));
        RaisePropertyChanged(nameof(BingSearchText));
    }

    private void SearchOnFeb()
    {
        // The dialog is closed first, then the in-app search runs with the stored title.
        RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        TheaterDownloadHelper.SearchOnFeb(_searchTitle, _regionManager, _eventAggregator);
    }

    private void SearchOnGoogle()
    {
        // EscapeDataString percent-encodes the title for the q parameter, for example "Up & Away"
        // becomes "Up%20%26%20Away".
        OpenWebSearch("https://www.google.com/search?q=" + Uri.EscapeDataString(_searchTitle));
    }

    private void SearchOnBing()
    {
        OpenWebSearch("https://www.bing.com/search?q=" + Uri.EscapeDataString(_searchTitle));
    }

    private void OpenWebSearch(string url)
    {
        RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        // UseShellExecute = true lets the shell open the URL in the default browser; without it,
        // .NET would try to run the URL as a program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
