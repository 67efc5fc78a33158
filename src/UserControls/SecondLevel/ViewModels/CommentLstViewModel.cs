/*
 * Backs a paged comment list for one file: navigation supplies the file, then the first page of
 * comments and the total count are requested. Each server call is started as a task and handed to
 * a modal loading dialog, and the callback parses the returned "request" string to either update
 * the list or show the error code in a tooltip dialog. Loading tracks the current page and whether
 * the last page was reached. CommentLoad resets it for a fresh load after sorting, writing or
 * blocking, while scrolling appends further pages. Like and delete update the affected comment in
 * place instead of reloading.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Animation;
using Downloader;
using static ObroLio.Resources.Commands.ControlCommands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.SecondLevel.ViewModels;

/// <summary>
/// Not kept alive and never reused as a navigation target, so each navigation builds a fresh
/// instance with empty paging state.
/// </summary>
internal class CommentLstViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    public CommentLstViewModel(IDialogService dialog, IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _eventAggregator = eventAggregator;
        CommentDetailCommand = new DelegateCommand<object>(p =>
        {
            if (p is CommentModel comment)
            {
                // ShowDialog is modal, so IsCover stays true exactly while the detail dialog is
                // open and is cleared once it returns.
                IsCover = true;
                _dialog.ShowDialog(PrismManager.CommentView, new DialogParameters { { "Detail", FileInfo }, { "Comment", comment } }, args =>
                {
                    // The list is reloaded only when the dialog closes with Yes, so a cancelled
                    // dialog keeps the current page and scroll position.
                    if (args.Result == ButtonResult.Yes)
                        CommentLoad();
                });
                IsCover = false;
            }
        });

        CommentImageCommand = new DelegateCommand<object>(p =>
        {
            if (p is ImglistItem image)
            {
                // Opens the image only when a cached copy exists on disk; otherwise execution
                // falls through to the text-item check below.
                FileInfo fileInfo = new(FileHelper.CacheImagePathFind(image.url));
                if (fileInfo != null && fileInfo.Exists)
                {
                    // Show is non-modal, so the image browser does not block the comment list.
                    _dialog.Show(PrismManager.ImageBrowserView, new DialogParameters { { "value", fileInfo.FullName } });
                    return;
                }
            }
            // A clicked text fragment opens the detail of the first loaded comment whose comment
            // collection contains it, reusing CommentDetailCommand.
            if (p is CommentTxtItem commentTxt)
            {
                foreach (CommentModel item in this.CommentLst)
                {
                    if (item.comment.Contains(commentTxt))
                    {
                        CommentDetailCommand.Execute(item);
                        return;
                    }
                }
            }
        });

        LstScrollChangedCommand = new DelegateCommand<object>(p =>
        {
            // Loads the next page only while more pages remain and the list is scrolled to the
            // bottom or does not fill its space.
            if (!Loading.IsLastPage && UIHelper.IsScrollToBottomOrHasSpace(p))
            {
                // The page index is incremented before the request so it names the page being
                // fetched; the task starts here and its response string comes back through the
                // dialog's "request" parameter.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_comment_listAsync(FileInfo.fid_original, FileInfo.uid_original, ++Loading.IndexPage, IsAsc ? "dateline_asc" : "update_time_desc") } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        CodeMsgModel Code;
                        List<CommentModel> list = IFHandle.Analyze<List<CommentModel>>(args.Parameters.GetValue<string>("request"), out Code, "list");
                        if (list != null)
                        {
                            // Pages hold up to 20 comments, so a short page ends paging: if page 3
                            // returns 12 comments, IsLastPage becomes true and later scrolls
                            // request nothing.
                            Loading.IsLastPage = list.Count < 20;
                            this.CommentLst.AddRange(list);
                        }
                        else
                        {
                            // Undoes the earlier increment so the next scroll retries the same
                            // page instead of skipping it.
                            Loading.IndexPage--;
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", Code } });
                        }
                    }
                });
            }
        });

        CommentSortCommand = new DelegateCommand<object>(delegate (object p) {
            // Flipping the order invalidates every loaded page, so the list is reloaded from the
            // start with "dateline_asc" when ascending and "update_time_desc" otherwise.
            IsAsc = !IsAsc;
            CommentLoad();
        });

        TypeCommentCommand = new DelegateCommand<object>(delegate (object p) {
            // The "Close" request is passed to the main window view model as an event, keyed by
            // the main region name, instead of being handled here.
            if (p.Equals("Close"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object> {
                    { PrismManager.MainViewRegionName, "Close" }
                }));
                return;
            }
            // "Type" opens the writer for a new comment on the file; a CommentModel parameter
            // below opens it with that comment passed as well.
            if (p.Equals("Type"))
            {
                IsCover = true;
                _dialog.ShowDialog(PrismManager.CommentWriteView, new DialogParameters { { "Detail", FileInfo } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                        CommentLoad();
                });
                IsCover = false;
                return;
            }
            if (p is CommentModel comment)
            {
                IsCover = true;
                _dialog.ShowDialog(PrismManager.CommentWriteView, new DialogParameters { { "Detail", FileInfo }, { "Comment", comment } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                        CommentLoad();
                });
                IsCover = false;
            }
        });

        LikeCommentCommand = new DelegateCommand<object>(delegate (object p) {
            if (p is CommentModel comment)
            {
                // Sends 1 to support a comment that is not yet supported and 0 to withdraw
                // existing support.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_comment_supportAsync(FileInfo.fid_original, FileInfo.uid_original, comment.comment_id, ((comment.support_status == 0) ? 1 : 0)) } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel Code);
                        // On success the local state is toggled instead of reloading: status 0
                        // with 5 supports becomes status 1 with 6, and status 1 with 6 returns to
                        // 0 with 5.
                        if (Code.code == 1)
                        {
                            if (comment.support_status == 0)
                            {
                                comment.support_status = 1;
                                comment.support++;
                                return;
                            }
                            comment.support_status = 0;
                            comment.support--;
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", Code } });
                        }
                    }
                });
            }
        });

        DeleteCommentCommand = new DelegateCommand<object>(delegate (object p) {
            if (p is CommentModel comment)
            {
                // Uses the comment's own fid and uid rather than those of FileInfo.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_comment_deleteAsync(comment.fid, comment.uid, comment.comment_id) } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel Code);
                        // A deleted comment stays in the list and is only flagged with is_delete =
                        // 1.
                        if (Code.code == 1)
                            comment.is_delete = 1;
                        else
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", Code } });
                    }
                });
            }
        });

        BlockCommentCommand = new DelegateCommand<object>(delegate (object p) {
            if (p is CommentModel comment)
            {
                // A comment whose author is blocked (blocked == 1) sends "delete" to unblock; any
                // other value sends "add".
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_comment_blockAsync(comment.uid, comment.blocked == 1 ? "delete" : "add") } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel Code);
                        // The block targets a user id rather than one comment, so the whole list
                        // is reloaded on success.
                        if (Code.code == 1)
                            CommentLoad();
                        else
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", Code } });
                    }
                });
            }
        });
    }


    private readonly IDialogService _dialog;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Null until OnNavigatedTo receives a FileInfoModel; the commands read the file and owner ids
    /// from it.
    /// </summary>
    private FileInfoModel _fileInfo;

    public FileInfoModel FileInfo
    {
        get => _fileInfo;
        set => SetProperty(ref _fileInfo, value);
    }

    private bool _isCover;

    /// <summary>
    /// True while a modal comment detail or comment writing dialog is open.
    /// </summary>
    public bool IsCover
    {
        get => _isCover;
        set => SetProperty(ref _isCover, value);
    }

    private long? _count;

    /// <summary>
    /// Total comment count, left null until the separate count request completes.
    /// </summary>
    public long? Count
    {
        get => _count;
        set => SetProperty(ref _count, value);
    }

    /// <summary>
    /// False sorts by update time descending, true by date ascending; starts false.
    /// </summary>
    private bool _isAsc;

    public bool IsAsc
    {
        get => _isAsc;
        set => SetProperty(ref _isAsc, value);

    }

    private LoadingMoreModel _loading;

    public LoadingMoreModel Loading
    {
        // Created lazily so paging state exists before the first request increments IndexPage.
        get => _loading ?? (_loading = new LoadingMoreModel());
        set => SetProperty(ref _loading, value);
    }

    private ObservableCollection<CommentModel> _commentLst;

    public ObservableCollection<CommentModel> CommentLst
    {
        // Null until the first page arrives; loads from the start replace the whole collection,
        // while scrolling appends to it.
        get => _commentLst;
        set => SetProperty(ref _commentLst, value);
    }

    #region Command Setting

    public DelegateCommand<object> CommentDetailCommand { get; set; }

    public DelegateCommand<object> CommentImageCommand { get; set; }

    public DelegateCommand<object> LstScrollChangedCommand { get; set; }

    public DelegateCommand<object> CommentSortCommand { get; set; }

    public DelegateCommand<object> TypeCommentCommand { get; set; }

    public DelegateCommand<object> LikeCommentCommand { get; set; }

    public DelegateCommand<object> BlockCommentCommand { get; set; }

    public DelegateCommand<object> DeleteCommentCommand { get; set; }

    #endregion

    public bool KeepAlive => false;

    private void CommentLoad()
    {
        // Tells the list view to reset its scroll offset to the top before the contents are
        // replaced.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CommentLstView, new Dictionary<string, object> {
                    { "LstCommentOffset", 0 }
                }));
        // A new LoadingMoreModel discards the old page index and last-page flag, so the increment
        // below starts paging over.
        Loading = new LoadingMoreModel();
        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_comment_listAsync(FileInfo.fid_original, FileInfo.uid_original, ++Loading.IndexPage, IsAsc ? "dateline_asc" : "update_time_desc") } }, args =>
        {
            if (args.Result == ButtonResult.Yes)
            {
                CodeMsgModel Code;
                List<CommentModel> list = IFHandle.Analyze<List<CommentModel>>(args.Parameters.GetValue<string>("request"), out Code, "list");
                if (list != null)
                {
                    Loading.IsLastPage = list.Count < 20;
                    // Replaces rather than appends, since this load starts paging over.
                    CommentLst = new ObservableCollection<CommentModel>(list);
                }
                else
                {
                    Loading.IndexPage--;
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", Code } });
                }
            }
        });
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Nothing is loaded when the "value" parameter is missing or is not a FileInfoModel.
        if (navigationContext.Parameters.GetValue<object>("value") is FileInfoModel fileInfo)
        {
            FileInfo = fileInfo;
            // The count request runs alongside the first page load and is not awaited; its
            // continuation sets Count when it finishes.
            FbInterface.File_comment_countAsync(FileInfo.fid_original, FileInfo.uid_original).ContinueWith(x =>
            {
                Count = IFHandle.Analyze<long>(x.Result, out _, "count");
            });
            // Same first-page load as CommentLoad, but without resetting the scroll offset or
            // replacing Loading, since this instance is new.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_comment_listAsync(FileInfo.fid_original, FileInfo.uid_original, ++Loading.IndexPage, IsAsc ? "dateline_asc" : "update_time_desc") } }, args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    CodeMsgModel Code;
                    List<CommentModel> list = IFHandle.Analyze<List<CommentModel>>(args.Parameters.GetValue<string>("request"), out Code, "list");
                    if (list != null)
                    {
                        Loading.IsLastPage = list.Count < 20;
                        CommentLst = new ObservableCollection<CommentModel>(list);
                    }
                    else
                    {
                        Loading.IndexPage--;
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", Code } });
                    }
                }
            });
        }
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => false;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    { 
    }
}
