/*
 * Runs a dialog that shows one comment on a file or an article with three parts in a single flat
 * list: the chain of comments above it, the comment itself, and a paged list of replies below it.
 * OnDialogOpened picks the target from the "Detail" parameter. For activity entries it first
 * fetches the file and the comment, then hands the comment to CommentDetailCommand, which pushes
 * it onto the Comments stack and calls CommentLoad. CommentLoad rebuilds CommentLst from two
 * requests, tagging the chain entries CommentType 1, the shown comment 2 and the replies 3.
 * Scrolling, sorting, liking, deleting, blocking and replying each run their request through a
 * LoadingView dialog and then edit CommentLst or the affected CommentModel in the dialog callback.
 * LoadingParent and LoadingSon hold the page number and last-page flag for the upward and downward
 * loaders; CommentLoad replaces both, and sorting replaces LoadingSon.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels;

/// <summary>
/// Implements IDialogAware so Prism's dialog service can open it. No request is awaited here; each
/// task is given to a LoadingView dialog, and its result is handled in that dialog's callback.
/// </summary>
internal class CommentViewModel : BindableBase, IDialogAware
{
    /// <summary>
    /// Used for every request (through LoadingView) and also for the write, tooltip and image
    /// dialogs.
    /// </summary>
    private readonly IDialogService _dialog;
    /// <summary>
    /// Sends "CommentParent" messages addressed to CommentView whenever the chain of upper comments
    /// is loaded or re-sent.
    /// </summary>
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Set when the thread belongs to a file. Every request branch checks FileInfo before
    /// ArticleDetail, so the file endpoints are used whenever this is set.
    /// </summary>
    private FileInfoModel _fileInfo;
    /// <summary>
    /// Used for article endpoints only while FileInfo is null.
    /// </summary>
    private ArticleModel _articleDetail;
    /// <summary>
    /// Backing field of Comment, whose comment_id anchors both the upward and the reply queries.
    /// </summary>
    private CommentModel _comment;
    /// <summary>
    /// Backing field of Comments, a stack of visited comments: detail navigation pushes onto it,
    /// and Return pops it and reloads the new top.
    /// </summary>
    private ObservableCollection<CommentModel> _comments;
    /// <summary>
    /// False sends "update_time_desc" and true sends "dateline_asc" as the sort key of every list
    /// request.
    /// </summary>
    private bool _isAsc;
    /// <summary>
    /// True only while a CommentWriteView dialog opened from TypeCommentCommand is showing;
    /// ShowDialog is modal, so the flag is cleared right after it returns.
    /// </summary>
    private bool _isCover;
    /// <summary>
    /// Paging state for the upper chain, which loads when the list is scrolled to the top.
    /// </summary>
    private LoadingMoreModel _loadingParent;
    /// <summary>
    /// Paging state for replies, which load when the list is scrolled to the bottom or re-sorted.
    /// </summary>
    private LoadingMoreModel _loadingSon;
    /// <summary>
    /// Backing field of CommentLst, the list the view shows: type 1 entries first, then the type 2
    /// entry, then type 3 replies.
    /// </summary>
    private CommentLstModel _commentLst;

    public CommentViewModel(IDialogService dialog, IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _eventAggregator = eventAggregator;

        CommentDetailCommand = new DelegateCommand<object>(p =>
        {
            // Type 2 is the copy of the focused comment already shown in the middle of the list,
            // so selecting it does not navigate again.
            if (p is CommentModel comment && comment.CommentType != 2)
            {
                Comment = comment;
                // Pushing before loading is what lets Return step back to the previous comment
                // later.
                Comments.Add(comment);
                CommentLoad();
            }
        });
        CommentImageCommand = new DelegateCommand<object>(p =>
        {
            if (p is ImglistItem imgItem)
            {
                // Only images already present in the local cache can be opened; if the cached path
                // does not exist, nothing is shown.
                var fileInfo = new FileInfo(FileHelper.CacheImagePathFind(imgItem.url));
                if (fileInfo is { Exists: true })
                    _dialog.Show(PrismManager.ImageBrowserView,
                        new DialogParameters { { "value", fileInfo.FullName } }, null);
            }
            else if (p is CommentTxtItem ctItem)
            {
                // A clicked text fragment is looked up with Contains in each top-level comment's
                // comment collection, and the first match is opened.
                foreach (var item in CommentLst.list)
                    if (item.comment.Contains(ctItem))
                    {
                        CommentDetailCommand.Execute(item);
                        break;
                    }

                // Replies are searched too. The break ends only the scan of one parent's son_reply
                // list, so the outer loop continues with the next parent.
                foreach (var commentModel in CommentLst.list)
                    if (commentModel.son_reply?.Count > 0)
                        foreach (var item in commentModel.son_reply)
                            if (item.comment.Contains(ctItem))
                            {
                                CommentDetailCommand.Execute(item);
                                break;
                            }
            }
        });
        // Lock object shared by every run of the reply loader below; it lives as long as this
        // command.
        var monitor = new object();
        LstScrollChangedCommand = new DelegateCommand<object>(p =>
        {
            // Top edge: fetch the next page of upper comments while more may exist. The page
            // number is raised before the request, so the first scroll after CommentLoad asks for
            // page 2.
            if (!LoadingParent.IsLastPage)
                if (UIHelper.IsScrollToTop(p))
                {
                    // Both branches ask for the list with 0, the current sort key and
                    // Comment.comment_id as anchor, matching the upper request in CommentLoad.
                    Task<string> task = null;
                    if (FileInfo != null)
                        task = FbInterface.File_comment_list_by_idAsync(FileInfo.fid_original,
                            FileInfo.uid_original, Comment.comment_id, 0,
                            IsAsc ? "dateline_asc" : "update_time_desc", ++LoadingParent.IndexPage);
                    else if (ArticleDetail != null)
                        task = FbInterface.Channel_article_comment_list_by_idAsync(ArticleDetail.id,
                            Comment.comment_id, 0, IsAsc ? "dateline_asc" : "update_time_desc",
                            ++LoadingParent.IndexPage);

                    _dialog.ShowDialog(PrismManager.LoadingView,
                        new DialogParameters { { "task", task } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                var list =
                                    IFHandle.Analyze<CommentLstModel>(
                                        args.Parameters.GetValue<string>("request"), out _);
                                if (list is { list.Count: > 0 })
                                {
                                    // A page with fewer than 10 entries is taken as the last one
                                    // and stops further top-edge requests; an empty page sets the
                                    // same flag in the else branch.
                                    if (list.list.Count < 10) LoadingParent.IsLastPage = true;

                                    // Striping continues from the current first entry. If the top
                                    // is marked true, inserted items P1, P2, P3 get false, true,
                                    // false and end up ordered P3(false), P2(true), P1(false)
                                    // above it, so the alternation stays unbroken.
                                    var mark = CommentLst.list.First().IsMark;
                                    foreach (var item in list.list)
                                    {
                                        item.CommentType = 1;
                                        item.HasSon = true;
                                        item.HasParent = true;
                                        item.IsMark = mark = !mark;
                                        // Inserting each item at index 0 reverses the page, which
                                        // matches the reversed order CommentLoad uses for the
                                        // upper chain.
                                        CommentLst.list.Insert(0, item);
                                    }

                                    // Only the entry now at index 0 gets HasParent false. The
                                    // previous top entry now has one above it, so it switches to
                                    // true.
                                    foreach (var item in CommentLst.list.Where(x => x.CommentType == 1))
                                        item.HasParent = CommentLst.list.IndexOf(item) != 0;
                                }
                                else
                                {
                                    LoadingParent.IsLastPage = true;
                                }
                            }
                        });
                }

            // Bottom edge: IsLoadingMore keeps a second request from starting while one is already
            // running.
            if (!LoadingSon.IsLastPage && !LoadingSon.IsLoadingMore)
            {
                if (p is ScrollChangedEventArgs args)
                    if (args.OriginalSource is ScrollViewer scrollViewer)
                    {
                        var itemsPresenters = UIHelper.FindChildren<ItemsPresenter>(scrollViewer);
                        var itemsPresenter = itemsPresenters.FirstOrDefault();
                        // Fires when the presenter height minus the viewport height is below the
                        // offset and the user scrolls down. For example, ActualHeight 2000 and
                        // ViewportHeight 600 give 1400, so an offset of 1450 loads and 1300 does
                        // not.
                        if (itemsPresenter is { ActualHeight: > 0 } && itemsPresenter.ActualHeight -
                            scrollViewer.ViewportHeight <
                            scrollViewer.VerticalOffset &&
                            args.VerticalChange > 0)
                            lock (monitor)
                            {
                                // Set inside the lock and cleared after the modal ShowDialog
                                // returns, so scroll events arriving during the load fail the
                                // check above.
                                LoadingSon.IsLoadingMore = true;
                                Task<string> task = null;
                                if (FileInfo != null)
                                    task = FbInterface.File_comment_list_by_idAsync(FileInfo.fid_original,
                                        FileInfo.uid_original, Comment.comment_id, 2,
                                        IsAsc ? "dateline_asc" : "update_time_desc", ++LoadingSon.IndexPage);
                                else if (ArticleDetail != null)
                                    task = FbInterface.Channel_article_comment_list_by_idAsync(ArticleDetail.id,
                                        Comment.comment_id, 2, IsAsc ? "dateline_asc" : "update_time_desc",
                                        ++LoadingSon.IndexPage);

                                _dialog.ShowDialog(PrismManager.LoadingView,
                                    new DialogParameters { { "task", task } }, args =>
                                    {
                                        if (args.Result == ButtonResult.Yes)
                                        {
                                            var list =
                                                IFHandle.Analyze<CommentLstModel>(
                                                    args.Parameters.GetValue<string>("request"), out _);
                                            if (list is { list.Count: > 0 })
                                            {
                                                if (list.list.Count < 10) LoadingSon.IsLastPage = true;

                                                // Striping resumes from the last visible row: the
                                                // last entry's first son reply if it has one,
                                                // otherwise the entry itself.
                                                var mark = CommentLst.list.Last().son_reply?.Count > 0
                                                    ? CommentLst.list.Last().son_reply[0].IsMark
                                                    : CommentLst.list.Last().IsMark;
                                                foreach (var item in list.list)
                                                {
                                                    // Each reply takes the next mark, and its first son
                                                    // reply, if any, takes the one after that. Starting
                                                    // from true, replies R1 (with son S1) and R2 become
                                                    // R1 false, S1 true, R2 false.
                                                    item.CommentType = 3;
                                                    item.IsMark = mark = !mark;
                                                    if (item.son_reply?.Count > 0)
                                                        item.son_reply[0].IsMark = mark = !mark;
                                                }

                                                // New replies are appended after the existing ones;
                                                // the upper entries and the focused comment are
                                                // untouched.
                                                CommentLst.list.AddRange(list.list);
                                            }
                                            else
                                            {
                                                LoadingSon.IsLastPage = true;
                                            }
                                        }
                                    });
                                LoadingSon.IsLoadingMore = false;
                            }
                    }
            }
        });
        CommentSortCommand = new DelegateCommand<object>(p =>
        {
            // A fresh tracker makes the request below ask for page 1 and clears any earlier
            // last-page flag.
            LoadingSon = new LoadingMoreModel();
            // The order flips before the request and stays flipped even if the request fails or
            // returns nothing.
            IsAsc = !IsAsc;
            Task<string> task = null;
            if (FileInfo != null)
                task = FbInterface.File_comment_list_by_idAsync(FileInfo.fid_original,
                    FileInfo.uid_original, Comment.comment_id, 2,
                    IsAsc ? "dateline_asc" : "update_time_desc", ++LoadingSon.IndexPage);
            else if (ArticleDetail != null)
                task = FbInterface.Channel_article_comment_list_by_idAsync(ArticleDetail.id,
                    Comment.comment_id, 2, IsAsc ? "dateline_asc" : "update_time_desc",
                    ++LoadingSon.IndexPage);

            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", task } }, args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    var list = IFHandle.Analyze<CommentLstModel>(args.Parameters.GetValue<string>("request"), out _);
                    if (list is { list.Count: > 0 })
                    {
                        // The current type 1 entries are re-sent to CommentView as they stand;
                        // sorting does not re-fetch the upper chain.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                            PrismManager.CommentView, new Dictionary<string, object>
                            {
                                {
                                    "CommentParent",
                                    CommentLst.list.Where(x => x.CommentType == 1).ToList() as
                                        object
                                }
                            }));
                        // ToList takes a snapshot of the matches first, so the removals do not
                        // change the sequence being enumerated.
                        foreach (var item in CommentLst.list.Where(x => x.CommentType == 3).ToList())
                            CommentLst.list.Remove(item);
                        if (list.list.Count < 10) LoadingSon.IsLastPage = true;

                        // Marks restart from false as in CommentLoad, so the first reply is marked
                        // true.
                        var mark = false;
                        foreach (var item in list.list)
                        {
                            item.CommentType = 3;
                            item.IsMark = mark = !mark;
                            if (item.son_reply?.Count > 0) item.son_reply[0].IsMark = mark = !mark;
                        }

                        CommentLst.list.AddRange(list.list);
                    }
                    else
                    {
                        LoadingSon.IsLastPage = true;
                    }
                }
            });
        });
        TypeCommentCommand = new DelegateCommand<object>(p =>
        {
            // "Close" closes with Yes; it is tested on its own, and the following branches do not
            // match that string.
            if (p.Equals("Close")) RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
            if (p.Equals("Return"))
            {
                // Return drops the current comment and reloads the one beneath it, so it needs at
                // least two entries on the stack for Last to find one.
                Comments.Remove(Comments.Last());
                Comment = Comments.Last();
                CommentLoad();
            }
            else if (p.Equals("Type"))
            {
                // The cover stays on for the whole time the modal write dialog is open.
                IsCover = true;
                object detail = null;
                if (FileInfo != null)
                    detail = FileInfo;
                else if (ArticleDetail != null)
                    detail = ArticleDetail;
                // The write dialog receives the target and the focused comment. Yes reloads the
                // thread; any other result that carries a non-null "value" closes this dialog with
                // No.
                _dialog.ShowDialog(PrismManager.CommentWriteView,
                    new DialogParameters { { "Detail", detail }, { "Comment", Comment } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                            CommentLoad();
                        else if (args.Parameters.GetValue<string>("value") != null)
                            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                    });
                IsCover = false;
            }
            else if (p is CommentModel comment)
            {
                // Clicking an upper entry or a reply navigates to it; clicking the focused copy
                // (type 2) opens a reply to it instead.
                if (comment.CommentType != 2)
                {
                    Comment = comment;
                    Comments.Add(comment);
                    CommentLoad();
                }
                else
                {
                    IsCover = true;
                    // After a successful reply the thread is reloaded around the clicked type 2
                    // copy itself, while Comment and the stack stay as they are.
                    _dialog.ShowDialog(PrismManager.CommentWriteView,
                        new DialogParameters { { "Detail", (object)FileInfo ?? ArticleDetail }, { "Comment", comment } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                                CommentLoad(comment);
                            else if (args.Parameters.GetValue<string>("value") != null)
                                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                        });
                    IsCover = false;
                }
            }
        });
        LikeCommentCommand = new DelegateCommand<object>(p =>
        {
            // Sends 1 when the comment is not yet supported and 0 otherwise. The local count
            // changes only after a response with code 1, so a refused request leaves the view
            // unchanged.
            if (p is CommentModel comment)
            {
                Task<string> task = null;
                if (FileInfo != null)
                    task = FbInterface.File_comment_supportAsync(FileInfo.fid_original,
                        FileInfo.uid_original, comment.comment_id, comment.support_status == 0 ? 1 : 0);
                else if (ArticleDetail != null)
                    task = FbInterface.Channel_article_comment_supportAsync(comment.comment_id,
                        comment.support_status == 0 ? 1 : 0);

                _dialog.ShowDialog(PrismManager.LoadingView,
                    new DialogParameters { { "task", task } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // Only the status code is used here; the parsed body is discarded.
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var code);
                            if (code.code == 1)
                            {
                                // For example, support_status 0 with support 4 becomes 1 and 5,
                                // and a second successful click turns them back to 0 and 4.
                                if (comment.support_status == 0)
                                {
                                    comment.support_status = 1;
                                    comment.support++;
                                }
                                else
                                {
                                    comment.support_status = 0;
                                    comment.support--;
                                }
                            }
                            else
                            {
                                // Any other code is shown to the user and the counts stay as they
                                // were.
                                _dialog.ShowDialog(PrismManager.TooltipView,
                                    new DialogParameters { { "Msg", code } }, null);
                            }
                        }
                    });
            }
        });
        DeleteCommentCommand = new DelegateCommand<object>(p =>
        {
            // On success the comment is flagged is_delete = 1 in place rather than removed, so it
            // keeps its position in CommentLst.
            if (p is CommentModel comment)
            {
                Task<string> task = null;
                if (FileInfo != null)
                    task = FbInterface.File_comment_deleteAsync(FileInfo.fid_original, FileInfo.uid_original,
                        comment.comment_id);
                else if (ArticleDetail != null)
                    task = FbInterface.Channel_article_comment_deleteAsync(ArticleDetail.id,
                        comment.comment_id);

                _dialog.ShowDialog(PrismManager.LoadingView,
                    new DialogParameters { { "task", task } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var code);
                            if (code.code == 1)
                                comment.is_delete = 1;
                            else
                                _dialog.ShowDialog(PrismManager.TooltipView,
                                    new DialogParameters { { "Msg", code } }, null);
                        }
                    });
            }
        });
        BlockCommentCommand = new DelegateCommand<object>(p =>
        {
            // Toggles the block on the comment's author: blocked == 1 sends "delete", otherwise
            // "add". A successful change reloads the whole thread so the new state is fetched
            // again.
            if (p is CommentModel comment)
                _dialog.ShowDialog(PrismManager.LoadingView,
                    new DialogParameters
                    {
                        {
                            "task",
                            FbInterface.File_comment_blockAsync(comment.uid,
                                comment.blocked == 1 ? "delete" : "add")
                        }
                    }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var code);
                            if (code.code == 1)
                                CommentLoad();
                            else
                                _dialog.ShowDialog(PrismManager.TooltipView,
                                    new DialogParameters { { "Msg", code } }, null);
                        }
                    });
        });
    }

    /// <summary>
    /// Part of IDialogAware; left empty.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    public FileInfoModel FileInfo
    {
        get => _fileInfo;
        set => SetProperty(ref _fileInfo, value);
    }

    public ArticleModel ArticleDetail
    {
        get => _articleDetail;
        set => SetProperty(ref _articleDetail, value);
    }

    public CommentModel Comment
    {
        // Created on first read, so code that reads comment_id before any comment is chosen gets
        // an empty model rather than null.
        get => _comment ??= new CommentModel();
        set => SetProperty(ref _comment, value);
    }

    public ObservableCollection<CommentModel> Comments
    {
        // Created on first read, so the Add, Remove and Last calls in the commands always have a
        // collection.
        get => _comments ??= new ObservableCollection<CommentModel>();
        set => SetProperty(ref _comments, value);
    }

    public bool IsAsc
    {
        get => _isAsc;
        set => SetProperty(ref _isAsc, value);
    }

    public bool IsCover
    {
        get => _isCover;
        set => SetProperty(ref _isCover, value);
    }

    public LoadingMoreModel LoadingParent
    {
        // Both trackers are created on first read and are later replaced as whole objects, so
        // bindings see a new instance rather than changed fields.
        get => _loadingParent ??= new LoadingMoreModel();
        set => SetProperty(ref _loadingParent, value);
    }

    public LoadingMoreModel LoadingSon
    {
        get => _loadingSon ??= new LoadingMoreModel();
        set => SetProperty(ref _loadingSon, value);
    }

    public CommentLstModel CommentLst
    {
        // Not created lazily: it stays null until the first CommentLoad result is assigned.
        get => _commentLst;
        set => SetProperty(ref _commentLst, value);
    }

    public DelegateCommand<object> CommentDetailCommand { get; set; }

    public DelegateCommand<object> CommentImageCommand { get; set; }

    public DelegateCommand<object> LstScrollChangedCommand { get; set; }

    public DelegateCommand<object> CommentSortCommand { get; set; }

    public DelegateCommand<object> TypeCommentCommand { get; set; }

    public DelegateCommand<object> LikeCommentCommand { get; set; }

    public DelegateCommand<object> BlockCommentCommand { get; set; }

    public DelegateCommand<object> DeleteCommentCommand { get; set; }

    /// <summary>
    /// Rebuilds the whole thread around the given comment from two requests that run together in
    /// one LoadingView, then replaces CommentLst in a single assignment.
    /// </summary>
    private void CommentLoad(CommentModel comment = null)
    {
        // An explicit argument lets a reply reload around the clicked item without changing
        // Comment or the stack.
        if (comment == null) comment = Comment;

        // Both trackers are replaced before the page numbers are taken, so this load asks for
        // the first page and paging state from the previously shown comment does not carry over.
        LoadingParent = new LoadingMoreModel();
        LoadingSon = new LoadingMoreModel();
        // Both requests use the same anchor and sort key and ask for page 1; the call with 0 fills
        // the type 1 entries and the call with 2 fills the replies.
        Task<string> task = null;
        Task<string> sonTask = null;
        if (FileInfo != null)
        {
            task = FbInterface.File_comment_list_by_idAsync(FileInfo.fid_original,
                FileInfo.uid_original, comment.comment_id, 0,
                IsAsc ? "dateline_asc" : "update_time_desc", ++LoadingParent.IndexPage);
            sonTask = FbInterface.File_comment_list_by_idAsync(FileInfo.fid_original,
                FileInfo.uid_original, comment.comment_id, 2,
                IsAsc ? "dateline_asc" : "update_time_desc", ++LoadingSon.IndexPage);
        }
        else if (ArticleDetail != null)
        {
            task = FbInterface.Channel_article_comment_list_by_idAsync(ArticleDetail.id,
                comment.comment_id, 0, IsAsc ? "dateline_asc" : "update_time_desc",
                ++LoadingParent.IndexPage);
            sonTask = FbInterface.Channel_article_comment_list_by_idAsync(ArticleDetail.id,
                comment.comment_id, 2, IsAsc ? "dateline_asc" : "update_time_desc",
                ++LoadingSon.IndexPage);
        }

        // An array of tasks goes in, and the responses come back as "requests" in the same order:
        // index 0 holds the upper chain, index 1 the replies.
        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", new[] { task, sonTask } } },
            args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    var result = args.Parameters.GetValue<string[]>("requests");
                    var commentlst = new ObservableCollection<CommentModel>();
                    var commentParent = IFHandle.Analyze<CommentLstModel>(result[0], out _);
                    if (commentParent is { list.Count: > 0 })
                    {
                        if (commentParent.list.Count < 10) LoadingParent.IsLastPage = true;

                        // Marks alternate in server order before the reversal, so A, B, C get
                        // true, false, true and are shown as C, B, A.
                        var mark = false;
                        foreach (var item in commentParent.list)
                            item.IsMark = mark = !mark;
                        // After reversing, the server's last item is on top. Only that entry gets
                        // HasParent false, and every upper entry gets HasSon true.
                        var mList = commentParent.list.Reverse().ToList();
                        foreach (var item in mList)
                        {
                            item.CommentType = 1;
                            item.HasSon = true;
                            item.HasParent = mList.IndexOf(item) != 0;
                        }

                        commentlst.AddRange(mList);
                        // CommentView receives the upper chain in the order it is displayed.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                            PrismManager.CommentView, new Dictionary<string, object> { { "CommentParent", mList } }));
                    }
                    else
                    {
                        LoadingParent.IsLastPage = true;
                    }

                    // A JSON round trip produces a separate copy, so setting CommentType 2 and the
                    // flags here leaves the instance in Comments unchanged.
                    var commentItem = JsonConvert.DeserializeObject<CommentModel>(JsonConvert.SerializeObject(comment));
                    if (commentItem != null)
                    {
                        commentItem.CommentType = 2;
                        commentItem.HasSon = false;
                        // The focused copy gets HasParent only when at least one upper entry was
                        // loaded.
                        commentItem.HasParent = commentlst.Count > 0;
                        commentlst.Add(commentItem);
                    }

                    // Replies are processed even when the upper request returned nothing.
                    var commentSon = IFHandle.Analyze<CommentLstModel>(result[1], out _);
                    if (commentSon is { list.Count: > 0 })
                    {
                        if (commentSon.list.Count < 10) LoadingSon.IsLastPage = true;

                        // Same striping as the scroll loader, restarted from false: each reply
                        // takes the next mark, then its first son reply takes the following one.
                        var mark = false;
                        foreach (var item in commentSon.list)
                        {
                            item.CommentType = 3;
                            item.IsMark = mark = !mark;
                            if (item.son_reply?.Count > 0) item.son_reply[0].IsMark = mark = !mark;
                        }

                        commentlst.AddRange(commentSon.list);
                    }
                    else
                    {
                        LoadingSon.IsLastPage = true;
                    }

                    // Assigning a new model gives the view one property change for the whole
                    // rebuilt list.
                    CommentLst = new CommentLstModel { list = commentlst };
                }
            });
    }

    #region 对话框

    /// <summary>
    /// Raised with Yes from "Close", and with No when a write dialog reports a value or a lookup
    /// while opening fails.
    /// </summary>
    public event Action<IDialogResult> RequestClose;

    /// <summary>
    /// Closing is never blocked.
    /// </summary>
    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
    }

    /// <summary>
    /// A file or article "Detail" opens the passed comment directly. The two activity types first
    /// fetch the file and then the single comment by id.
    /// </summary>
    public void OnDialogOpened(IDialogParameters parameters)
    {
        if (parameters.GetValue<object>("Detail") is FileInfoModel file)
        {
            FileInfo = file;
            // Without a "Comment" parameter nothing is loaded and CommentLst stays null.
            if (parameters.GetValue<object>("Comment") is CommentModel comment)
                CommentDetailCommand.Execute(comment);
        }
        else
        {
            // Two nested LoadingView dialogs: the file info is read from the "file" field of the
            // first response, then the comment is requested by id.
            if (parameters.GetValue<object>("Detail") is ActivityShareModel activity)
                _dialog.ShowDialog(PrismManager.LoadingView,
                    new DialogParameters { { "task", FbInterface.File_infoAsync(activity.fid) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            var fileInfo =
                                IFHandle.Analyze<FileInfoModel>(args.Parameters.GetValue<string>("request"), out var code,
                                    "file");
                            if (fileInfo != null)
                            {
                                FileInfo = fileInfo;
                                // The share's comment_id is converted with int.Parse, so a
                                // non-numeric value throws while the parameters are being built.
                                _dialog.ShowDialog(PrismManager.LoadingView,
                                    new DialogParameters
                                    {
                                        {
                                            "task",
                                            FbInterface.File_comment_getAsync(activity.fid, activity.uid,
                                                new[] { int.Parse(activity.data.comment_id) })
                                        }
                                    }, args =>
                                    {
                                        if (args.Result == ButtonResult.Yes)
                                        {
                                            var commentInfo =
                                                IFHandle.Analyze<CommentLstModel>(
                                                        args.Parameters.GetValue<string>("request"), out code)
                                                    ?.list.FirstOrDefault();
                                            // Only the first returned comment is used. If none
                                            // comes back, the code is shown and the dialog closes
                                            // with No.
                                            if (commentInfo != null)
                                            {
                                                CommentDetailCommand.Execute(commentInfo);
                                            }
                                            else
                                            {
                                                _dialog.ShowDialog(PrismManager.TooltipView,
                                                    new DialogParameters { { "Msg", code } }, null);
                                                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                                            }
                                        }
                                    });
                            }
                            else
                            {
                                // A failed file lookup is reported the same way and also closes
                                // the dialog with No.
                                _dialog.ShowDialog(PrismManager.TooltipView,
                                    new DialogParameters { { "Msg", code } }, null);
                                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                            }
                        }
                    });
            else if (parameters.GetValue<object>("Detail") is ActivityUserModel notification)
                _dialog.ShowDialog(PrismManager.LoadingView,
                    new DialogParameters { { "task", FbInterface.File_infoAsync(notification.data.fid) } }, args =>
                    {
                        // Same two-step flow as for shares, except the notification's comment_id
                        // is passed as it is, without parsing.
                        if (args.Result == ButtonResult.Yes)
                        {
                            var fileInfo =
                                IFHandle.Analyze<FileInfoModel>(args.Parameters.GetValue<string>("request"), out var code,
                                    "file");
                            if (fileInfo != null)
                            {
                                FileInfo = fileInfo;
                                _dialog.ShowDialog(PrismManager.LoadingView,
                                    new DialogParameters
                                    {
                                        {
                                            "task",
                                            FbInterface.File_comment_getAsync(notification.data.fid,
                                                notification.data.uid, new[] { notification.data.comment_id })
                                        }
                                    }, args =>
                                    {
                                        if (args.Result == ButtonResult.Yes)
                                        {
                                            var commentInfo =
                                                IFHandle.Analyze<CommentLstModel>(
                                                        args.Parameters.GetValue<string>("request"), out code)
                                                    ?.list.FirstOrDefault();
                                            if (commentInfo != null)
                                            {
                                                CommentDetailCommand.Execute(commentInfo);
                                            }
                                            else
                                            {
                                                _dialog.ShowDialog(PrismManager.TooltipView,
                                                    new DialogParameters { { "Msg", code } }, null);
                                                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                                            }
                                        }
                                    });
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView,
                                    new DialogParameters { { "Msg", code } }, null);
                                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                            }
                        }
                    });
            else if (parameters.GetValue<object>("Detail") is ArticleModel article)
            {
                // Articles need no lookup; while FileInfo is unset, later requests go to the
                // article endpoints.
                ArticleDetail = article;
                if (parameters.GetValue<object>("Comment") is CommentModel comment)
                    CommentDetailCommand.Execute(comment);
            }
        }
    }

    #endregion
}
