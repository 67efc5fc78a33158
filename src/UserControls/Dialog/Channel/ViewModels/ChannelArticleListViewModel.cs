/*
 * Runs the dialog that shows one channel's articles: the channel header, following, searching,
 * likes, reports, shared files and paging. OnDialogOpened loads the first page through a loading
 * dialog and fills ChannelArticleLst, Title and IsMy; all other commands work on that loaded
 * model. Commands change the bound model at once and then send the matching FbInterface request
 * without awaiting it. Work the view must do itself is requested by publishing a MessageSentEvent
 * keyed to ChannelArticleListView, with this view model as DataContext and a second key naming the
 * action. Scroll paging, search, clearing the search and saving an edit all share the page state
 * held in Loading, using pages of 20 articles.
 */
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
 

namespace ObroLio.Resources.UserControls.Dialog.Channel.ViewModels
{
    /// <summary>
    /// Prism dialog view model: it takes the channel uid as a dialog parameter, and its commands
    /// carry the article or report reason they act on.
    /// </summary>
    class ChannelArticleListViewModel : BindableBase, IDialogAware
    {
        #region 绑定属性
        /// <summary>
        /// Set only after a load, to whether the loaded channel's uid equals the signed-in user's
        /// uid_org; it decides following-list access, what a shared file opens, and whether report
        /// reasons are fetched.
        /// </summary>
        private bool _isMy;
        public bool IsMy
        {
            get { return _isMy; }
            set { SetProperty(ref _isMy, value); }
        }
        /// <summary>
        /// Cleared after a report is sent, closing whatever the view binds to it.
        /// </summary>
        private bool _isReportReasonsOpen;
        public bool IsReportReasonsOpen
        {
            get { return _isReportReasonsOpen; }
            set { SetProperty(ref _isReportReasonsOpen, value); }
        }
        /// <summary>
        /// Null until the first page has loaded; most commands return early or use
        /// null-conditionals until then.
        /// </summary>
        private ChannelArticleLstModel _channelArticleLst;
        public ChannelArticleLstModel ChannelArticleLst
        {
            get { return _channelArticleLst; }
            set { SetProperty(ref _channelArticleLst, value); }
        }
        /// <summary>
        /// Filled only when the channel is not the user's own.
        /// </summary>
        private List<ReportReasonModel> _reportReasons;
        public List<ReportReasonModel> ReportReasons
        {
            get { return _reportReasons; }
            set { SetProperty(ref _reportReasons, value); }
        }
        private LoadingMoreModel _loading;
        public LoadingMoreModel Loading
        {
            // Created on first read, so paging code never meets a null Loading; IndexPage and
            // IsLastPage here are the paging state every list reload and scroll load shares.
            get { return _loading ??= new LoadingMoreModel(); }
            set { SetProperty(ref _loading, value); }
        }
        #endregion

        #region 绑定命令
        /// <summary>
        /// Takes either a string key from the view or the TextChangedEventArgs of the search box.
        /// </summary>
        public DelegateCommand<object> ArticleOperationCommand { get; set; }
        public DelegateCommand<object> ArticleLikeCommand { get; set; }
        public DelegateCommand<object> ArticleDeleteCommand { get; set; }
        public DelegateCommand<object> ArticlePositioningCommand { get; set; }
        public DelegateCommand<object> ArticleReportCommand { get; set; }
        public DelegateCommand<object> ArticleFileCommand { get; set; }
        public DelegateCommand<object> ArticleDetailCommand { get; set; }
        public DelegateCommand<object> ArticleEditCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }
        #endregion

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dialog">弹窗管理器</param>
        /// <param name="regionManager">区域管理器</param>
        /// <param name="eventAggregator">事件管理器</param>
        public ChannelArticleListViewModel(IDialogService dialog, IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            #region 初始化参数
            {
                _dialog = dialog;
                _regionManager = regionManager;
                _eventAggregator = eventAggregator;
            }
            #endregion

            #region Method
            // The order of checks matters: Loaded and Close are handled before the null check, so
            // they work before any list has loaded, while every later key needs ChannelArticleLst.
            ArticleOperationCommand = new DelegateCommand<object>(async p =>
            {
                #region Loaded
                if (p.Equals("Loaded"))
                {
                    // Sends this view model to the view with the Owner key, on the view's Loaded
                    // event.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleListView, new Dictionary<string, object>() { { "DataContext", this }, { "Owner", null } }));
                }
                #endregion

                #region Close
                else if (p.Equals("Close"))
                {
                    // Closing here reports ButtonResult.No to whoever opened the dialog.
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }
                #endregion

                #region 背景编辑
                else if (ChannelArticleLst == null)
                {
                    // Keys other than Loaded and Close do nothing until the list has loaded.
                    return;
                }
                else if (p.Equals("BackgroundEdit"))
                {
                    OpenFileDialog openFileDialog = new OpenFileDialog { Multiselect = false, Title = "Select image to send.", Filter = "All Image Files|*.bmp;*.ico;*.gif;*.jpeg;*.jpg;*.png;*.tif;*.tiff" };

                    if (openFileDialog.ShowDialog() == true)
                    {
                        string filePath = openFileDialog.FileName;

                        // A path the dialog returned may be gone by now; only an existing file is
                        // uploaded.
                        if (File.Exists(filePath))
                        {
                            var fileInfo = new FileInfo(filePath);

                            // The upload is not awaited; only a response that parses to a
                            // ChannelUserModel replaces channel_bg, so a failed upload keeps the
                            // old background.
                            FbInterface.Channel_background_pic_editAsync(fileInfo).ContinueWith(t =>
                            {
                                ChannelUserModel channelUserModel = IFHandle.Analyze<ChannelUserModel>(t.Result, out _, string.Empty);

                                if (channelUserModel != null)
                                {
                                    ChannelArticleLst.channel_user.channel_bg = channelUserModel.channel_bg;
                                }
                            });
                        }
                    }
                }
                #endregion

                #region 描述属性变化
                else if (p.Equals("Checked"))
                {
                    // Asks the view for the TxtDescEdit action when editing of the description
                    // starts.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleListView, new Dictionary<string, object>() { { "DataContext", this }, { "TxtDescEdit", null } }));
                }
                else if (p.Equals("Unchecked"))
                {
                    // The wait comes before the read, so the value saved is whatever channel_desc
                    // holds 200 ms after editing ends.
                    await Task.Delay(200);

                    FbInterface.User_settingAsync("channel_desc", ChannelArticleLst.channel_user.channel_desc);
                }
                #endregion

                #region 昵称属性变化
                else if (p.Equals("NameChecked"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleListView, new Dictionary<string, object>() { { "DataContext", this }, { "TxtNameEdit", null } }));
                }
                else if (p.Equals("NameUnchecked"))
                {
                    await Task.Delay(200);
                    // Keeps the dialog title in step with the edited name before the name is
                    // saved.
                    Title = ChannelArticleLst.channel_user.channel_name;

                    FbInterface.User_settingAsync("channel_name", ChannelArticleLst.channel_user.channel_name);
                }
                else if (p.Equals("PopDescEdit"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleListView, new Dictionary<string, object>() { { "DataContext", this }, { "PopDescEdit", null } }));
                }
                else if (p.Equals("PopNameEdit"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleListView, new Dictionary<string, object>() { { "DataContext", this }, { "PopNameEdit", null } }));
                }
                #endregion

                #region 搜索控制
                else if (p.Equals("SearchClear"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleListView, new Dictionary<string, object>() { { "DataContext", this }, { "TxtSearch", null } }));
                }
                #endregion

                #region Message
                else if (p.Equals("Message"))
                {
                    // Non-modal, so the message dialog and this list stay open together.
                    _dialog.Show(PrismManager.ChannelMessageView, new DialogParameters { { "value", ChannelArticleLst?.uid }, { "username", ChannelArticleLst?.channel_user?.username } }, null);
                }
                #endregion

                #region Follow
                else if (p.Equals("Follow"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleListView, new Dictionary<string, object>() { { "DataContext", this }, { "PopFollow", null } }));

                    // Follow and unfollow are not symmetric: following turns notices on and adds
                    // one to follow_count, while unfollowing only clears follow. Example: follow
                    // 0, count 5 gives follow 1, notice 1, count 6; a second click gives follow 0
                    // with count still 6.
                    if (ChannelArticleLst.subscribe_info.follow == 0)
                    {
                        ChannelArticleLst.subscribe_info.follow_notice = 1;
                        ChannelArticleLst.channel_user.follow_count++;
                        ChannelArticleLst.subscribe_info.follow = 1;
                        FbInterface.Channel_followAsync(ChannelArticleLst.uid);
                    }
                    else
                    {
                        ChannelArticleLst.subscribe_info.follow = 0;
                        FbInterface.Channel_follow_deleteAsync(ChannelArticleLst.uid);
                    }
                }
                else if (p.Equals("FollowNotice"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleListView, new Dictionary<string, object>() { { "DataContext", this }, { "PopFollow", null } }));

                    // Flips the notice flag: 0 becomes 1 and any other value becomes 0, and the
                    // new value is sent.
                    ChannelArticleLst.subscribe_info.follow_notice = ChannelArticleLst.subscribe_info.follow_notice == 0 ? 1 : 0;
                    FbInterface.Channel_follow_notice_updateAsync(ChannelArticleLst.uid, ChannelArticleLst.subscribe_info.follow_notice);
                }
                else if (p.Equals("FollowLst"))
                {
                    // Only the owner of the channel can open its follow list.
                    if (IsMy)
                    {
                        _dialog.Show(PrismManager.ChannelFollowView);
                    }
                }
                #endregion

                #region 搜索
                else if (p is TextChangedEventArgs textChangedEventArgs && textChangedEventArgs.OriginalSource is TextBox textBox && textBox.Text is string searchText)
                {
                    if (!string.IsNullOrWhiteSpace(searchText))
                    {
                        // Search asks for page 1 with 10 results and replaces the shown list with
                        // them.
                        FbInterface.Channel_article_searchAsync(ChannelArticleLst.uid, searchText, 1, 10).ContinueWith(t =>
                        {
                            ChannelArticleLstModel channelArticleLstModel = IFHandle.Analyze<ChannelArticleLstModel>(t.Result, out _, string.Empty);

                            if (channelArticleLstModel != null)
                            {
                                ChannelArticleLst.article_list = channelArticleLstModel.article_list;
                                // Search results come as one page, so scrolling appends no list
                                // pages to them.
                                Loading.IsLastPage = true;
                            }
                        });
                    }
                    else
                    {
                        // Blank or whitespace text restores the first page of the normal list.
                        FbInterface.Channel_article_listAsync(ChannelArticleLst.uid, 1, 20).ContinueWith(t =>
                        {
                            ChannelArticleLstModel channelArticleLstModel = IFHandle.Analyze<ChannelArticleLstModel>(t.Result, out _, string.Empty);

                            if (channelArticleLstModel != null)
                            {
                                ChannelArticleLst.article_list = channelArticleLstModel.article_list;
                                // The list starts again at page 1, so scrolling goes on from there.
                                Loading.IndexPage = 1;
                                // A page under 20 items means no more pages: 13 items sets
                                // IsLastPage true, while exactly 20 leaves it false, so the next
                                // scroll asks for page 2.
                                Loading.IsLastPage = channelArticleLstModel.article_list.Count < 20;
                            }
                        });
                    }
                }
                #endregion
            });
            // Toggles the like on the model first: status 0 becomes 1 with support up by one, 1
            // becomes 0 with support down by one. Any other status is left unchanged but is still
            // sent to the server.
            ArticleLikeCommand = new DelegateCommand<object>(p =>
            {
                if (p is ArticleModel article)
                {
                    if (article.support_status == 0) //赞
                    {
                        article.support_status = 1;
                        article.support++;
                    }
                    else if (article.support_status == 1) //取消赞
                    {
                        article.support_status = 0;
                        article.support--;
                    }
                    FbInterface.Channel_article_supportAsync(article.id, article.support_status);
                }
            });
            ArticleDeleteCommand = new DelegateCommand<object>(p =>
            {
                if (p is ArticleModel article)
                {
                    // Removed from the shown list before the server call, and without error when
                    // no list is loaded.
                    ChannelArticleLst?.article_list?.Remove(article);
                    FbInterface.Channel_article_deleteAsync(article.id);
                }
            });
            // Local captured by the positioning and report lambdas: it holds the last article the
            // user positioned on, and a report sends a null id if none was.
            ArticleModel Article = null;
            ArticlePositioningCommand = new DelegateCommand<object>(p =>
            {
                if (p is ArticleModel article)
                {
                    Article = article;
                }
            });
            ArticleReportCommand = new DelegateCommand<object>(p =>
            {
                if (p is ReportReasonModel report)
                {
                    // Closes the reason list before the report request goes out.
                    IsReportReasonsOpen = false;
                    FbInterface.Channel_article_reportAsync(Article?.id, report.id, report.reason);
                }
            });
            ArticleFileCommand = new DelegateCommand<object>(p =>
            {
                if (p is ShareLinkModel link)
                {
                    // The owner is asked to confirm and then taken to the file; anyone else gets
                    // the receive dialog.
                    if (IsMy)
                    {
                        _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters { { "value", "Are you sure jump to this file ?" } }, async args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                // Brings the main window to the front for the navigation, then
                                // drops Topmost again after 500 ms so it does not stay above other
                                // windows.
                                Application.Current.MainWindow.Topmost = true;
                                _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, 
                                a =>
                                {
                                    // Once the navigation is done, the region's navigation journal
                                    // is passed to the main window view model.
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() { { "Journal", a.Context.NavigationService.Journal } }));                              
                                }, 
                                new NavigationParameters { { "Unknown", new FileInfoModel() { fid = link.fid } } });
                                await Task.Delay(500);
                                Application.Current.MainWindow.Topmost = false;
                            }
                        });
                    }
                    else
                    {
                        // The receive dialog is given the channel owner's avatar through the link
                        // itself.
                        link.avatar = ChannelArticleLst.channel_user.avatar;

                        _dialog.ShowDialog(PrismManager.FilesReceiveView, new DialogParameters { { "value", link } }, null);
                    }
                }
            });
            // Opens the detail dialog non-modally for the clicked article.
            ArticleDetailCommand = new DelegateCommand<object>(p =>
            {
                if (p is ArticleModel article)
                {
                    // The detail dialog closes with Yes and "Delete" or "Edit" when its owner asks
                    // for either; both are carried out here, where the list is.
                    _dialog.Show(PrismManager.ChannelArticleDetailView, new DialogParameters { { "value", article }, { "User", ChannelArticleLst?.channel_user } }, args =>
                    {
                        // ArticleEditCommand is assigned below this line but before any callback
                        // can run, so it is set by the time the callback executes.
                        if (args.Result == ButtonResult.Yes && args.Parameters.GetValue<string>("value") is "Delete")
                            ArticleDeleteCommand.Execute(article);
                        else if (args.Result == ButtonResult.Yes && args.Parameters.GetValue<string>("value") is "Edit")
                            ArticleEditCommand.Execute(article);
                    });
                }
            });
            // Without an article parameter this opens the editor for a new article. A saved
            // article reloads the first page of the list.
            ArticleEditCommand = new DelegateCommand<object>(p =>
            {
                // A null value tells the editor to create a new article; its result is acted on
                // only when it is Yes and a list is loaded.
                _dialog.ShowDialog(PrismManager.ChannelArticleEditView, new DialogParameters { { "value", p as ArticleModel } }, args =>
                {
                    if (args.Result == ButtonResult.Yes && ChannelArticleLst != null)
                    {
                        FbInterface.Channel_article_listAsync(ChannelArticleLst.uid, 1, 20).ContinueWith(t =>
                        {
                            // Only a response that parses replaces the list; otherwise the old
                            // list and page state stay.
                            ChannelArticleLstModel channelArticleLstModel = IFHandle.Analyze<ChannelArticleLstModel>(t.Result, out _, string.Empty);

                            if (channelArticleLstModel != null)
                            {
                                ChannelArticleLst.article_list = channelArticleLstModel.article_list;
                                // The list starts again at page 1, so scrolling goes on from there.
                                Loading.IndexPage = 1;
                                Loading.IsLastPage = channelArticleLstModel.article_list.Count < 20;
                            }
                        });
                    }
                });
            });
            // Receives the scroll event data and loads the next page when the list is scrolled to
            // the bottom.
            LstScrollChangedCommand = new DelegateCommand<object>(p =>
            {
                // No more loading once the last page is reached or while no list has loaded.
                if (!Loading.IsLastPage && UIHelper.IsScrollToBottom(p) && ChannelArticleLst != null)
                {
                    // IndexPage is raised and the request is started while the parameters are
                    // built; the loading dialog gets the running task and, on Yes, hands back the
                    // raw response under request. Example: with IndexPage 1, page 2 is asked for
                    // and IndexPage stays 2 whatever the result.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.Channel_article_listAsync(ChannelArticleLst.uid, ++Loading.IndexPage, 20) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // The page is read from the response's article_list key as a bare list
                            // of articles.
                            List<ArticleModel> articleModels = IFHandle.Analyze<List<ArticleModel>>(args.Parameters.GetValue<string>("request"), out _, "article_list");

                            if (articleModels != null)
                            {
                                if (articleModels.Count > 0)
                                {
                                    // New articles are added to the end of the existing list,
                                    // keeping the pages already shown.
                                    ChannelArticleLst.article_list.AddRange(articleModels);
                                }

                                // A short page, including an empty one, ends paging; a page of
                                // exactly 20 lets scrolling ask again.
                                if (articleModels.Count < 20)
                                {
                                    Loading.IsLastPage = true;
                                }
                            }
                        }
                    });
                }
            });
            #endregion
        }

        #region 接口实现
        /// <summary>
        /// Injected in the constructor and used by the command lambdas for dialogs, region
        /// navigation and view messages.
        /// </summary>
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// 标题
        /// </summary>
        private string _title;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        /// <summary>
        /// 请求关闭弹窗
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        /// <summary>
        /// 是否可以关闭对话框
        /// </summary>
        public bool CanCloseDialog()
        {
            // The dialog can always be closed.
            return true;
        }
        /// <summary>
        /// 弹窗已经关闭后
        /// </summary>
        public void OnDialogClosed()
        {
            // Publishes the Unsubscribe key as the dialog closes.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleListView, new Dictionary<string, object>() { { "DataContext", this }, { "Unsubscribe", null } }));
        }
        /// <summary>
        /// 弹窗已经打开后
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // With no int value parameter, the signed-in user's own channel is shown.
            int uid = App.GlobalVariable.UserInfo.uid_org; ;

            if (parameters.GetValue<object>("value") is int value)
            {
                uid = value;
            }
           
            // The first load starts 500 ms after the dialog opens.
            await Task.Delay(500);

            // Prism's ShowDialog returns only after the loading dialog has closed, so the IsMy
            // check below already reflects this load. IndexPage is raised before the request, so
            // the page asked for is the one after the stored index.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.Channel_article_listAsync(uid, ++Loading.IndexPage, 20) } }, args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    // Unlike scroll paging, the whole response is read as the list model, channel
                    // user and subscribe info included.
                    ChannelArticleLstModel channelArticleLstModel = IFHandle.Analyze<ChannelArticleLstModel>(args.Parameters.GetValue<string>("request"), out _);

                    if (channelArticleLstModel != null)
                    {
                        ChannelArticleLst = channelArticleLstModel;
                        Title = ChannelArticleLst.channel_user.channel_name;
                        // Compares the uid of the loaded channel, not the requested one, with the
                        // user's own uid.
                        IsMy = ChannelArticleLst.uid == App.GlobalVariable.UserInfo.uid_org;

                        // A first page under 20 articles already marks the list as complete, so
                        // scrolling loads nothing more.
                        if (ChannelArticleLst.article_list.Count < 20)
                        {
                            Loading.IsLastPage = true;
                        }
                    }
                }
            });

            // If the load failed, IsMy is still false, so report reasons are fetched then too.
            if (!IsMy)
            {
                FbInterface.Channel_article_report_reason_listAsync().ContinueWith(t =>
                {
                    // Reasons are read from the response's list key; a response that does not
                    // parse leaves ReportReasons as it was.
                    List<ReportReasonModel> reportReasons = IFHandle.Analyze<List<ReportReasonModel>>(t.Result, out _, "list");

                    if (reportReasons != null)
                    {
                        ReportReasons = reportReasons;
                    }
                });
            }
        }
        #endregion
    }
}
