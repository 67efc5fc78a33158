/*
 * Lists the compilations of one theater section passed in through navigation and opens a
 * compilation's detail page on click. OnNavigatedTo shows the theater icon in the metadata region,
 * then copies the section's type, title and items. A click passes the stored section type and the
 * clicked compilation to TheaterMovieListNavigationHelper.NavigateToCompilationDetail.
 */
using System.Collections.ObjectModel;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

/// <summary>
/// 影劇院系列清單頁 ViewModel
/// </summary>
internal sealed class TheaterMovieListCompilationListViewModel : BindableBase, INavigationAware
{
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;

    public ObservableCollection<TheaterDisplayItemModel> Items { get; } = new();
    public DelegateCommand BackCommand { get; }
    public DelegateCommand<object> ItemClickCommand { get; }
    private string _title = string.Empty;
    /// <summary>
    /// Stays Streaming until a navigation supplies a section.
    /// </summary>
    private TheaterSectionType _sectionType = TheaterSectionType.Streaming;

    /// <summary>
    /// 抬頭標題
    /// </summary>
    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public TheaterMovieListCompilationListViewModel(
        IRegionManager regionManager,
        IEventAggregator eventAggregator)
    {
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        BackCommand = new DelegateCommand(GoBack);
        ItemClickCommand = new DelegateCommand<object>(item =>
        {
            // Only items of the Compilation kind that carry a non-null Compilation navigate; any
            // other click is ignored.
            if (item is TheaterDisplayItemModel compilationItem
                && compilationItem.Kind == TheaterDisplayItemKind.Compilation
                && compilationItem.Compilation is not null)
            {
                TheaterMovieListNavigationHelper.NavigateToCompilationDetail(
                    _regionManager,
                    _eventAggregator,
                    _sectionType,
                    compilationItem.Compilation);
            }
        });
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Requested before the parameters are read, so the sidebar icon is set even when no
        // section is passed.
        _regionManager.RequestNavigate(
            PrismManager.FileInfoMetadataViewRegionName,
            PrismManager.FileInfoMetadataView,
            new NavigationParameters
            {
                {"ModuleDetailIcon", "/Resources/Images/SidebarDetail/DetailTheater.png"}
            });

        TheaterSectionModel? section = navigationContext.Parameters.GetValue<TheaterSectionModel>("Section");
        // Without a section the method returns early, leaving the previous title and items on
        // screen.
        if (section is null)
        {
            return;
        }

        _sectionType = section.SectionType;
        Title = section.title;

        // The list is replaced wholesale by the section's items in their given order.
        Items.Clear();
        foreach (TheaterDisplayItemModel item in section.Items)
        {
            Items.Add(item);
        }
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    /// <summary>
    /// 返回上一頁
    /// </summary>
    private void GoBack()
    {
        // No fallback exists; with no history in the region, back does nothing.
        IRegionNavigationJournal? journal = _regionManager.Regions[PrismManager.FileInfoContentViewRegionName].NavigationService.Journal;
        if (journal is not null && journal.CanGoBack)
        {
            journal.GoBack();
        }
    }
}
