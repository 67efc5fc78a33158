/*
 * Shows a news article list: on navigation it requests the first 100 articles and, if the response
 * parses, replaces the list. The detail command opens an article's web page through a
 * process-start command, and any other parameter clears the main region.
 */
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using ObroLio.Resources.Extensions;
using static ObroLio.Resources.Commands.ControlCommands;

namespace ObroLio.Resources.UserControls.SecondLevel.ViewModels;

internal class NewsCenterViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    public NewsCenterViewModel(IRegionManager regionManager)
    {
        _regionManager = regionManager;
        // A null or non-article parameter removes every view from the main region, closing this
        // page.
        NavigateDetailCommand = new ((p) =>
        {
            if (p is ArticleModel article)
                ProcessStartCommand.Execute($"https://www.obrolio.com/article/{article.id}");
            else
                _regionManager.Regions[PrismManager.MainViewRegionName].RemoveAll();
        });
    }

    private readonly IRegionManager _regionManager;
    private List<ArticleModel> _articleLst;

    public List<ArticleModel> ArticleLst
    {
        get => _articleLst;
        set => SetProperty(ref _articleLst , value);
    }

    public DelegateCommand<object> NavigateDetailCommand { get; set; }

    public bool KeepAlive => false;

    public bool IsNavigationTarget(NavigationContext navigationContext) => false;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {}

    /// <summary>
    /// Requests page 1 with up to 100 articles; a parse failure leaves ArticleLst unchanged and the
    /// error code is not shown.
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext) => FbInterface.Article_news_listAsync(1, 100).ContinueWith((t) =>
    {
        List<ArticleModel> List = IFHandle.Analyze<List<ArticleModel>>(t.Result, out CodeMsgModel Code, "news_list");
        if (List != null)
            ArticleLst = List;
    });
}
