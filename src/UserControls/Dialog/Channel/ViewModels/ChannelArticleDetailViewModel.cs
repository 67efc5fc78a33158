/*
 * Drives a Prism dialog that shows one channel article with its comments. OnDialogOpened takes the
 * article from the "value" parameter and an optional "User". When the view sends "Loaded" through
 * ArticleOperationCommand, the article is fetched again, turned from Markdown into HTML and passed
 * to the view through MessageSentEvent, and the first comment page is loaded. Comments come 20 to
 * a page: CommentLoad restarts paging and replaces CommentLst, while LstScrollChangedCommand
 * appends later pages, and both sort by IsAsc. Comment like, delete and block requests run inside
 * the loading dialog and update the comment or reload the list when they succeed.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Markdig;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace ObroLio.Resources.UserControls.Dialog.Channel.ViewModels {
    internal class ChannelArticleDetailViewModel : BindableBase, IDialogAware {
        #region //变量
        private ArticleModel _articleDetail;
        private bool _isMy;
        private ChannelUserModel _user;

        private int? _count;
        /// <summary>
        /// False requests "update_time_desc" and true requests "dateline_asc", in both CommentLoad
        /// and the scroll paging.
        /// </summary>
        private bool _isAsc;

        /// <summary>
        /// Paging state shared by CommentLoad and LstScrollChangedCommand: the page index, whether
        /// a request is running and whether the last page has been reached.
        /// </summary>
        private LoadingMoreModel _loading;
        private bool _isLoaded;
        /// <summary>
        /// Replaced as a whole by CommentLoad and appended to by the scroll handler, so bindings
        /// follow both a new collection and added items.
        /// </summary>
        private ObservableCollection<CommentModel> _commentLst;

        /// <summary>
        /// Filled only for articles the current user does not own; see OnDialogOpened.
        /// </summary>
        private List<ReportReasonModel> _reportReasons;

        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        #endregion
        #region //绑定
        public string Title { get; set; } = string.Empty;
        public ArticleModel ArticleDetail { get => _articleDetail; set => SetProperty(ref _articleDetail, value); }
        public bool IsMy { get => _isMy; set => SetProperty(ref _isMy, value); }
        public ChannelUserModel User { get => _user; set => SetProperty(ref _user, value); }

        public int? Count { get => _count; set => SetProperty(ref _count, value); }
        public bool IsAsc { get => _isAsc; set => SetProperty(ref _isAsc, value); }
        /// <summary>
        /// Created on first read, and replaced with a fresh instance each time CommentLoad restarts
        /// the list.
        /// </summary>
        public LoadingMoreModel Loading { get => _loading ??= new(); set => SetProperty(ref _loading, value); }
        public bool IsLoaded { get => _isLoaded; set => SetProperty(ref _isLoaded, value); }
        public ObservableCollection<CommentModel> CommentLst { get => _commentLst ??= new(); set => SetProperty(ref _commentLst, value); }

        public List<ReportReasonModel> ReportReasons { get => _reportReasons; set => SetProperty(ref _reportReasons, value); }
        #endregion
        #region //命令
        public DelegateCommand<object> ArticleOperationCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }
        public DelegateCommand<object> CommentDetailCommand { get; set; }
        public DelegateCommand<object> CommentImageCommand { get; set; }
        public DelegateCommand<object> CommentSortCommand { get; set; }
        public DelegateCommand<object> LikeCommentCommand { get; set; }
        public DelegateCommand<object> BlockCommentCommand { get; set; }
        public DelegateCommand<object> DeleteCommentCommand { get; set; }
        #endregion
        #region //构造
        public ChannelArticleDetailViewModel(IDialogService dialog, IRegionManager regionManager, IEventAggregator eventAggregator) {
            _dialog = dialog;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            // Checks the parameter against each string and model type in turn; the first match
            // does its work and returns.
            ArticleOperationCommand = new((p) => {
                if (p.Equals("Close")) {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                    return;
                }
                if (p.Equals("Loaded")) {
                    IsLoaded = true;
                    // Hands this view model to the ChannelArticleDetailView subscriber, with an
                    // empty Owner entry, before any content is sent.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.ChannelArticleDetailView, new Dictionary<string, object> { {
                                "DataContext",
                                this },
                                { "Owner",default}}));
                    // The continuation runs on a pool thread, so t.Result is already complete here
                    // and the UI message below goes through the dispatcher.
                    FbInterface.Channel_article_detailAsync(ArticleDetail.id).ContinueWith(t => {
                        var data = IFHandle.Analyze<ArticleModel>(t.Result, out _,"article");
                        if(data!=null) {
                            ArticleDetail = data;//创建新对象，否则无法更新数据
                            // DisableHtml stops raw HTML in the article body from reaching the
                            // output; only Markdown is rendered. The result is wrapped in a div.
                            string content = Markdown.ToHtml(ArticleDetail.content, new MarkdownPipelineBuilder().DisableHtml().Build());
                            content = $"<div>{content}</div>";

                            //主题
                            string style = "body{background-color:#ffffff; color:#333333; font-size:14px; padding:2px;}";
                            //判断主题对应预览区的色彩
                            if (Application.Current.Resources.MergedDictionaries[5].Source.ToString() == "pack://application:,,,/ObroLio;component/Resources/Dictionarys/ColorDarkDictionary.xaml") {
                                style = "body{background-color:#1d1d1b; color:#f0f0f0; font-size:14px; padding:2px;}";
                            }
                            // Doubled braces are literal CSS braces in the interpolated string.
                            // The style hides the WebKit scrollbar and scales images to the page
                            // width.
                            content = $"<style> body::-webkit-scrollbar{{display:none;}}{style}img{{width: 100%;height: auto;}}</style>{content}";


                            // The view is asked to call NavigateToString on its web view with the
                            // built HTML.
                            Application.Current.Dispatcher.Invoke(() => {
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.ChannelArticleDetailView, new Dictionary<string, object> {{
                                            "DataContext",
                                            this},
                                            {
                                                "webView",
                                                "NavigateToString"},
                                            {
                                                "value",
                                                content}}));
                                });
                        }
                    });
                    // Starts without waiting for the detail request; it uses the id of the article
                    // passed in when the dialog opened.
                    CommentLoad();
                    return;
                }
                // The count and status change at once, before the request is sent, and the
                // request's result is not checked. A status other than 0 or 1 is sent unchanged.
                if (p.Equals("Like")) {
                    if (ArticleDetail.support_status == 0) {
                        ArticleDetail.support_status = 1;
                        ArticleDetail.support++;
                    }
                    else if (ArticleDetail.support_status == 1) {
                        ArticleDetail.support_status = 0;
                        ArticleDetail.support--;
                    }
                    FbInterface.Channel_article_supportAsync(ArticleDetail.id,ArticleDetail.support_status);
                    return;
                }
                // Delete and Edit close with Yes and name the action under "value", leaving the
                // action to whoever opened the dialog.
                if (p.Equals("Delete")) {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters {
                        { "value","Delete"}
                    }));
                    return;
                }
                if (p.Equals("Edit")) {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters {
                        { "value","Edit"}
                    }));
                    return;
                }
                // Only the owner gets the jump confirmation. For others the link takes the author's
                // avatar, which needs User to have been passed in, and opens in the receive dialog.
                if (p is ShareLinkModel link) {
                    if (IsMy) {
                        _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters {
                            { "value","Are you sure jump to this file ?"}
                        }, async (args) => {
                    if (args.Result == ButtonResult.Yes) {
                        // The main window is kept topmost while the file view is navigated to,
                        // then released after 500 ms.
                        Application.Current.MainWindow.Topmost = true;
                        _regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoContentView, (a) => {
                            // After navigation the region's journal is published to
                            // FebMainWindowViewModel.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel,new Dictionary<string, object> {
                                { "Journal",a.Context.NavigationService.Journal },
                            }));
                        }, new NavigationParameters {
                            { "Unknown",new FileInfoModel { fid=link.fid}}
                        });
                        await Task.Delay(500);
                        Application.Current.MainWindow.Topmost = false;
                    }
                    });
                    }
                    else {
                        link.avatar = User.avatar;
                        _dialog.ShowDialog(PrismManager.FilesReceiveView, new DialogParameters { { "value", link } }, null);
                    }
                    return;
                }
                if (p is ReportReasonModel reason) {
                    // The report task is started here and handed to the loading dialog; with no
                    // callback, its result is not read in this class.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters {
                        { "task",FbInterface.Channel_article_reportAsync(ArticleDetail?.id,reason.id,reason.reason)}
                    });
                    return;
                }
                // Writes a new comment on the article; a Yes result reloads comments from the
                // first page.
                if (p.Equals("CommentWrite")) {
                    _dialog.ShowDialog(PrismManager.CommentWriteView, new DialogParameters {
                        { "Detail",ArticleDetail }
                    }, (args) => {
                        if (args.Result == ButtonResult.Yes) {
                            CommentLoad();
                        }
                    });
                    return;
                }
                // Same writer with a comment attached, so the write is tied to that comment; a Yes
                // result reloads the list.
                if (p is CommentModel cm) {
                    _dialog.ShowDialog(PrismManager.CommentWriteView, new DialogParameters {
                        { "Detail",ArticleDetail },
                        {"Comment",cm }
                    }, (args) => {
                        if (args.Result == ButtonResult.Yes) {
                            CommentLoad();
                        }
                    });
                    return;
                }
            });
            LstScrollChangedCommand = new((p) => {
                // CanUpdateData is expected to block a second request while one is running or
                // after the last page.
                if (Loading.CanUpdateData && UIHelper.IsScrollToBottom(p)) {
                    Loading.IsLoadingMore = true;
                    // The index is raised before the request and lowered again on failure, so a
                    // failed page can be retried. The order is the one the first page was loaded
                    // in.
                    FbInterface.Channel_article_comment_listAsync(ArticleDetail.id, ++Loading.IndexPage, IsAsc?"dateline_asc": "update_time_desc", 20).ContinueWith(t => {
                        // Analyze returns null on failure and reports the server result through
                        // code, which is shown in the tooltip.
                        var data = IFHandle.Analyze<List<CommentModel>>(t.Result, out var code,"list");
                        if (data != null) {
                            if (data.Count > 0) {
                                // Runs on a pool thread, so the page is added through the
                                // dispatcher.
                                Application.Current.Dispatcher.Invoke(() => CommentLst.AddRange(data));
                            }
                            // A short page ends paging; for example a page of 13 comments, or an
                            // empty page, sets IsLastPage.
                            Loading.IsLastPage = data.Count < 20;
                        }
                        else {
                            Loading.IndexPage--;
                            Application.Current.Dispatcher.Invoke(() => {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                    { "Msg",code}
                                });
                            });
                        }
                        // Cleared on both success and failure so scrolling can trigger the next
                        // request.
                        Loading.IsLoadingMore = false;
                    });
                }
            });
            //详情页
            CommentDetailCommand = new((p) => {
                // Opens the full view of one comment; a Yes result reloads the list, since replies
                // or deletions may have changed it.
                if (p is CommentModel c) {
                    _dialog.ShowDialog(PrismManager.CommentView, new DialogParameters {
                    { "Detail",ArticleDetail },
                    {"Comment",c }
                }, (args) => {
                    if (args.Result == ButtonResult.Yes) {
                        CommentLoad();
                    }
                });
                }
            });
            //预览图片
            CommentImageCommand = new((p) => {
                if (p is ImglistItem img) {
                    // Looks up the locally cached copy of the image; if no cached file exists,
                    // nothing is opened.
                    var file=new FileInfo(FileHelper.CacheImagePathFind(img.url));
                    if (file != null && file.Exists) {
                        _dialog.Show(PrismManager.ImageBrowserView, new DialogParameters {
                { "value", file.FullName},
        });
                        return;
                    }
                }
                if (p is CommentTxtItem txt) {
                    // A text part of a comment opens the detail of the first loaded comment whose
                    // content contains that part.
                    foreach (var item in CommentLst) {
                        if (item.comment.Contains(txt)) {
                            CommentDetailCommand.Execute(item);
                            break;
                        }
                    }
                }
            });
            CommentSortCommand = new((p) => {
                // Changing the order restarts paging from the first page in the new order.
                IsAsc = !IsAsc;
                CommentLoad();
            });
            LikeCommentCommand = new((p) => {
                if (p is CommentModel comment) {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters {
                        { "task",FbInterface.Channel_article_comment_supportAsync(comment.comment_id, comment.support_status == 0 ?1:0) }
                    }, (args) => {
                        if (args.Result == ButtonResult.Yes) {
                            // The loading dialog returns the raw response under "request".
                            var data = IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var code);
                            // Local state changes only after the server accepts; for example
                            // status 0 with 4 likes becomes status 1 with 5.
                            if (code.code == 1) {
                                if (comment.support_status == 0) {
                                    comment.support_status = 1;
                                    comment.support++;
                                }
                                else {
                                    comment.support_status = 0;
                                    comment.support--;
                                }
                            }
                            else {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                { "Msg",code}
                            });
                                return;
                            }
                        }
                    });
                }
            });
            DeleteCommentCommand = new((p) => {
                if (p is CommentModel comment) {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters {
                        { "task",FbInterface.Channel_article_comment_deleteAsync(ArticleDetail.id, comment.comment_id) }
                    }, (args) => {
                        if (args.Result == ButtonResult.Yes) {
                            var data = IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var code);
                            if (code.code == 1) {
                                // The comment stays in the list and is only flagged as deleted, so
                                // the view can show it as removed.
                                comment.is_delete = 1;
                            }
                            else {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                { "Msg",code}
                            });
                                return;
                            }
                        }
                    });
                }
            });
            BlockCommentCommand = new((p) => {
                if (p is CommentModel comment) {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters {
                        { "task",FbInterface.File_comment_blockAsync(comment.uid, comment.blocked == 1 ?"delete":"add") }
                    }, (args) => {
                        if (args.Result == ButtonResult.Yes) {
                            var data = IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var code);
                            if (code.code == 1) {
                                // The whole list is reloaded after a block change instead of
                                // updating single items.
                                CommentLoad();
                            }
                            else {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                { "Msg",code}
                            });
                                return;
                            }
                        }
                    });
                }
            });
        }
        #endregion

        #region //相关方法
        public event Action<IDialogResult>? RequestClose;
        public bool CanCloseDialog() {
            return true;
        }
        /// <summary>
        /// Tells the view subscriber to unsubscribe, keyed by this view model, once the dialog has
        /// closed.
        /// </summary>
        public void OnDialogClosed() {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.ChannelArticleDetailView, new Dictionary<string, object> {{
            "DataContext",this},{"Unsubscribe",null}}));
        }
        public void OnDialogOpened(IDialogParameters parameters) {
            // The article arrives as "value"; if it is not an ArticleModel, no article fields are
            // set.
            if (parameters.GetValue<object>("value") is ArticleModel item) {
                ArticleDetail = item;
                // Ownership compares the article's uid with the signed-in user's uid_org; it
                // decides the link behaviour and whether report reasons are loaded.
                IsMy = ArticleDetail.uid == App.GlobalVariable.UserInfo.uid_org;

                if (!IsMy) {
                    //获取举报选项
                    FbInterface.Channel_article_report_reason_listAsync().ContinueWith(t => {
                        var data = IFHandle.Analyze<List<ReportReasonModel>>(t.Result, out _, "list");
                        if (data != null) {
                            ReportReasons = data;
                        }
                    });
                }
            }
            // User is optional here; the non-owner link branch reads its avatar.
            if (parameters.GetValue<object>("User") is ChannelUserModel UserInfo) {
                User = UserInfo;
            }
        }
        #endregion

        #region //自定义方法
        /// <summary>
        /// Loads the first comment page behind the loading dialog and replaces the list. Every
        /// reload path calls it: opening, sorting, writing, viewing comments and blocking.
        /// </summary>
        private void CommentLoad() {
            // A new Loading restarts the page index, and the increment in the request below asks
            // for the page after it.
            Loading=new();
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters {
                        { "task",FbInterface.Channel_article_comment_listAsync(ArticleDetail.id, ++Loading.IndexPage, IsAsc?"dateline_asc": "update_time_desc", 20) }
                    }, (args) => {
                        if (args.Result == ButtonResult.Yes) {
                            var data = IFHandle.Analyze<List<CommentModel>>(args.Parameters.GetValue<string>("request"), out var code,"list");
                            if (data != null) {
                                if (data.Count > 0) {
                                    // The collection is replaced only when the page has items; an
                                    // empty result keeps what CommentLst held and marks the last
                                    // page.
                                    CommentLst = new(data);
                                }
                                Loading.IsLastPage = data.Count < 20;
                            }
                            else {
                                // The index is lowered again so the failed first page is the one
                                // requested next.
                                Loading.IndexPage--;
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                            { "Msg",code}
                        });
                            }
                        }
                    });
        }
        #endregion
    }
}
