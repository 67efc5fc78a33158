/*
 * Drives a Prism dialog for writing a comment on either a shared file or a channel article,
 * optionally as a reply to an existing comment. OnDialogOpened picks the mode from the "Detail"
 * parameter and, for a file, preloads the receivers offered in the @ mention list. The view's
 * commands turn the RichTextBox content into plain text with [@]tag[/@] mention markers, upload
 * any attached images through a loading dialog, then post the comment and close with the created
 * CommentModel. The view model and the view also exchange MessageSentEvent messages keyed by
 * PrismManager names, and a "TxtComment" message is routed back into SendCommentCommand.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    /// <summary>
    /// Prism calls OnDialogOpened with the caller's parameters and closes the window when
    /// RequestClose is raised; the caller gets Yes with the posted CommentModel under "value", or
    /// Cancel.
    /// </summary>
    internal class CommentWriteViewModel : BindableBase, IDialogAware
    {
        public event Action<IDialogResult> RequestClose;

        public string Title { get; set; } = string.Empty;

        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        #region 屬性綁定
        /// <summary>
        /// Set only when the dialog is opened with a FileInfoModel; when non-null it takes
        /// precedence over ArticleDetail in both the upload and the post branches.
        /// </summary>
        private FileInfoModel? _fileInfo;
        public FileInfoModel? FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }

        /// <summary>
        /// Set only when the dialog is opened with an ArticleModel, and consulted only when
        /// FileInfo is null.
        /// </summary>
        private ArticleModel? _articleDetail;
        public ArticleModel? ArticleDetail
        {
            get { return _articleDetail; }
            set { SetProperty(ref _articleDetail, value); }
        }

        /// <summary>
        /// The comment being replied to; its comment_id is sent as the parent id, or 0 when this is
        /// null.
        /// </summary>
        private CommentModel? _comment;
        public CommentModel? Comment
        {
            get { return _comment; }
            set { SetProperty(ref _comment, value); }
        }

        /// <summary>
        /// Local paths of the attachments, kept to at most four by AddCommentImgCommand; reset to
        /// null when the last one is removed, so null means no attachments.
        /// </summary>
        private ObservableCollection<string>? _images;
        public ObservableCollection<string>? Images
        {
            get { return _images; }
            set { SetProperty(ref _images, value); }
        }

        /// <summary>
        /// Length of the serialized text including mention markers, recomputed on every text
        /// change. Example: "hi" followed by a mention tagged 7 serializes to "hi[@]7[/@]", giving
        /// 10.
        /// </summary>
        private int _commentLenth;
        public int CommentLength
        {
            get { return _commentLenth; }
            set { SetProperty(ref _commentLenth, value); }
        }

        private ShareUserLstModel? _lastUserList;
        public ShareUserLstModel LastUserList
        {
            get
            {
                // Created lazily with a single "All" entry (uid_org 0). The receiver loads replace
                // user_list on this same instance rather than going through the setter.
                return _lastUserList ??= new ShareUserLstModel()
                {
                    user_list = new ObservableCollection<UserInfoShareModel>(){
                        new UserInfoShareModel(){ username = "All", uid_org = 0 }
                    }
                };
            }
            set { SetProperty(ref _lastUserList, value); }
        }
        #endregion

        #region 指令
        public DelegateCommand<object>? StateSwitchCommand { get; set; }
        public DelegateCommand<object>? CommentImageCommand { get; set; }
        public DelegateCommand<object>? AddCommentImgCommand { get; set; }
        public DelegateCommand<object>? SendCommentCommand { get; set; }
        public DelegateCommand<object>? CommentContentChangedCommand { get; set; }
        public DelegateCommand<object>? AtCommand { get; set; }
        #endregion

        public CommentWriteViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            this._dialog = dialog;
            this._eventAggregator = eventAggregator;
            // The filter passes only messages whose Key equals PrismManager.CommentWriteViewModel;
            // the handler runs on the publisher's thread, and passing false means the subscription
            // does not keep this view model alive.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                msg => msg.Key.Equals(PrismManager.CommentWriteViewModel));

            // A "Loaded" parameter notifies the view, a RichTextBox means a cancel request that
            // checks for unsaved text, and "Close" closes at once.
            StateSwitchCommand = new DelegateCommand<object>((p) =>
            {
                if (p.Equals("Loaded"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CommentWriteView, new Dictionary<string, object>() { { "Loaded", null } }));
                }
                else if (p is RichTextBox rich)
                {
                    // Runs are appended with a "\n" before each one unless the text so far is
                    // blank or ends with ']' (a mention marker); a TextBlock's Tag goes between
                    // [@] and [/@]. Example: runs "a" and "b" give "a\nb", while "a", a mention
                    // tagged 5, then "b" give "a[@]5[/@]b".
                    string comment = string.Empty;
                    foreach (var block in rich.Document.Blocks.ToList())
                    {
                        if (block is Paragraph paragraph)
                        {
                            foreach (var inline in paragraph.Inlines.ToList())
                            {
                                if (inline is Run run)
                                {
                                    if (string.IsNullOrWhiteSpace(comment) || comment.LastOrDefault() == ']')
                                    {
                                        comment += run.Text;
                                    }
                                    else
                                    {
                                        comment += "\n";
                                        comment += run.Text;
                                    }
                                }
                                else if (inline is InlineUIContainer container)
                                {
                                    if (container.Child is TextBlock textBlock)
                                    {
                                        comment += $"[@]{textBlock.Tag}[/@]";
                                    }
                                }
                            }
                        }
                    }

                    // Any content, even whitespace or only a mention, asks for confirmation first,
                    // and the dialog closes only if the user answers Yes.
                    if(comment.Length > 0)
                    {
                        this._dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters() { { "value", "Are you sure discard the content being edited ?" } }, (args) =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                this.RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                            }
                        });
                    }
                    else
                    {
                        this.RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                    }

                }
                else if (p.Equals("Close"))
                {
                    // The "CloseAll" value lets the caller tell this close apart from an ordinary
                    // Cancel.
                    this.RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel, new DialogParameters() { { "value", "CloseAll" } }));
                }
            });

            CommentImageCommand = new DelegateCommand<object>((p) =>
            {
                if (p is ImglistItem img)
                {
                    // The viewer opens only when the cached copy located by
                    // FileHelper.CacheImagePathFind exists on disk; otherwise the click does
                    // nothing. The pattern match merely binds the new FileInfo to info.
                    if (new System.IO.FileInfo(FileHelper.CacheImagePathFind(img.url)) is System.IO.FileInfo info && info.Exists)
                    {
                        this._dialog.Show(PrismManager.ImageBrowserView, new DialogParameters() { { "value", info.FullName } }, null);
                    }
                }
            });

            AddCommentImgCommand = new DelegateCommand<object>((p) =>
            {
                // A string parameter is the path of an attachment to remove; any other parameter
                // opens the file picker.
                if (p is string str)
                {
                    Images?.Remove(str);
                    if (Images?.Count == 0) Images = null;
                    return;
                }

                Microsoft.Win32.OpenFileDialog ofd = new() { Multiselect = true };
                ofd.Title = "Choose avatar to upload.";
                ofd.Filter = "All Image Files|*.bmp;*.ico;*.gif;*.jpeg;*.jpg;*.png;*.tif;*.tiff";
                if (ofd.ShowDialog() == true)
                {
                    // The collection is created on the first add because removal sets it back to
                    // null.
                    if (Images == null) Images = new ObservableCollection<string>();
                    foreach (var path in ofd.FileNames)
                    {
                        // The cap counts existing and newly picked files together. Example: with 3
                        // attached and 2 picked, the first is added, the second shows the tooltip
                        // and the rest of the selection is dropped.
                        if (Images.Count < 4)
                        {
                            Images.Add(path);
                        }
                        else
                        {
                            this._dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", new CodeMsgModel() { code = -1, msg = "Add up to four images." } } }, null);
                            return;
                        }
                    }

                }
            });

            // Uses the same walk as the send path, but joins runs without "\n" separators, so the
            // count can be lower than the length of the text actually posted.
            CommentContentChangedCommand = new DelegateCommand<object>((p) =>
            {
                if (p is TextChangedEventArgs args)
                {
                    if (args.OriginalSource is RichTextBox rich)
                    {
                        if (rich.Document is FlowDocument document)
                        {
                            string comment = string.Empty;
                            foreach (var block in document.Blocks.ToList())
                            {
                                if (block is Paragraph paragraph)
                                {
                                    foreach (var inline in paragraph.Inlines.ToList())
                                    {
                                        if (inline is Run run)
                                        {
                                            comment += run.Text;
                                        }
                                        else if (inline is InlineUIContainer container)
                                        {
                                            if (container.Child is TextBlock textBlock)
                                            {
                                                comment += $"[@]{textBlock.Tag}[/@]";
                                            }
                                        }
                                    }
                                }
                            }
                            CommentLength = comment.Length;
                        }
                    }
                }
            });

            // A RichTextBox parameter sends the comment; any other value is forwarded to the view
            // under "TxtComment".
            SendCommentCommand = new DelegateCommand<object>((p) =>
            {
                if (p is RichTextBox rich)
                {
                    // The view is told the send button was pressed before any upload or post work
                    // starts.
                    this._eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CommentWriteView, new Dictionary<string, object>() { { "BtnSend", null } }));

                    // Filled by the upload dialog's callback and sent with the comment as the
                    // attached image ids.
                    List<string> img_ids = new List<string>();

                    if (Images?.Count > 0)
                    {
                        // One upload task per attached path, aimed at the file or the article
                        // endpoint; it stays null when neither mode is set.
                        Task<string>[] tasks = null;

                        if (FileInfo is not null)
                        {
                            tasks = Images
                                .Select(path => FbInterface.File_comment_uploadAsync(FileInfo.fid_original, FileInfo.uid_original, new System.IO.FileInfo(path)))
                                .ToArray();
                        }
                        else if (ArticleDetail is not null)
                        {
                            tasks = Images
                                .Select(path => FbInterface.Channel_article_comment_uploadAsync(ArticleDetail.id, new System.IO.FileInfo(path)))
                                .ToArray();
                        }

                        // ShowDialog is modal, so this callback runs before the text is serialized
                        // below. On Yes, "requests" holds one response per task, each parsed as an
                        // ImglistItem under "img". The first failure shows its message and stops
                        // the loop, and posting below still goes ahead with the ids gathered so
                        // far.
                        this._dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", tasks } }, (args) =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                foreach (var request in args.Parameters.GetValue<string[]>("requests"))
                                {
                                    var img = request.Analyze<ImglistItem>(out CodeMsgModel msg, "img");
                                    if (img is not null)
                                    {
                                        img_ids.Add(img.id);
                                    }
                                    else
                                    {
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            this._dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } }, null);
                                        });
                                        // This return leaves only the callback, not the command.
                                        return;
                                    }
                                }
                            }
                        });
                    }


                    // Serialized the same way as the cancel path, so mentions and line breaks
                    // reach the server in the [@]tag[/@] and "\n" form.
                    string comment = string.Empty;
                    foreach (var block in rich.Document.Blocks.ToList())
                    {
                        if (block is Paragraph paragraph)
                        {
                            foreach (var inline in paragraph.Inlines.ToList())
                            {
                                if (inline is Run run)
                                {
                                    if (string.IsNullOrWhiteSpace(comment) || comment.LastOrDefault() == ']')
                                    {
                                        comment += run.Text;
                                    }
                                    else
                                    {
                                        comment += "\n";
                                        comment += run.Text;
                                    }
                                }
                                else if (inline is InlineUIContainer container)
                                {
                                    if (container.Child is TextBlock textBlock)
                                    {
                                        comment += $"[@]{textBlock.Tag}[/@]";
                                    }
                                }
                            }
                        }
                    }

                    // Blank text is still accepted when at least one image is attached.
                    if (!string.IsNullOrWhiteSpace(comment) || Images?.Count > 0)
                    {
                        Task<string>? task = null;
                        if (FileInfo is not null)
                        {
                            // A parent id of 0 posts a top-level comment; otherwise it posts a
                            // reply to Comment.
                            task = FbInterface.File_commentAsync(FileInfo.fid_original, FileInfo.uid_original, comment, Comment?.comment_id ?? 0, img_ids);
                        }
                        else if (ArticleDetail is not null)
                        {
                            task = FbInterface.Channel_article_commentAsync(ArticleDetail.id, comment, Comment?.comment_id ?? 0, img_ids);
                        }

                        this._dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", task } }, (args) =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                // A parsed model closes the dialog with Yes and the model under
                                // "value". A parse failure shows the server message and then
                                // closes with Cancel. If the loading dialog does not return Yes,
                                // the editor stays open.
                                var model = args.Parameters.GetValue<string>("request").Analyze<CommentModel>(out CodeMsgModel msg);
                                if (model is not null)
                                {
                                    this.RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters() { { "value", model } }));
                                    return;
                                }
                                this._dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } }, null);
                                this.RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                            }
                        });
                    }
                    else
                    {
                        // With no text and no images the editor stays open and only a tooltip is
                        // shown.
                        this._dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", new CodeMsgModel() { code = 0, msg = "Unable to send a blank comment" } } }, null);
                    }
                }
                else
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CommentWriteView, new Dictionary<string, object>() { { "TxtComment", p } }));
                }
            });

            // A UserInfoShareModel inserts a mention in the view, a string searches receivers, and
            // anything else (such as null) asks the view to pop up the mention list.
            AtCommand = new DelegateCommand<object>((p) =>
            {
                if (p is UserInfoShareModel userInfo)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CommentWriteView, new Dictionary<string, object>() { { "At", p } }));
                }
                else if (p is string str)
                {
                    // This search only reads FileInfo. An article never sets FileInfo, so in
                    // article mode the default list is kept. The first page
                    // of up to 20 receivers matching str is requested.
                    if (FileInfo is null) return;
                    // "All" is inserted at index 0 so it stays first in the list. When the
                    // response does not parse, the list is reset to just "All", so results from an
                    // earlier search do not linger.
                    FbInterface.User_file_receive_listAsync(FileInfo.uid_original, FileInfo.fid_original, 1, 20, str)
                      .ContinueWith(t =>
                      {
                          var data = t.Result.Analyze<ShareUserLstModel>(out CodeMsgModel msg);
                          if (data is not null)
                          {
                              data.user_list.Insert(0, new UserInfoShareModel() { username = "All", uid_org = 0 });
                              LastUserList.user_list = data.user_list;
                          }
                          else
                          {
                              LastUserList.user_list = new ObservableCollection<UserInfoShareModel>()
                              {
                                   new UserInfoShareModel() { username = "All", uid_org = 0 }
                              };
                          }
                      });

                }
                else
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CommentWriteView, new Dictionary<string, object>() { { "PopAt", true } }));
                }

            });
        }

        /// <summary>
        /// Only the "TxtComment" key is acted on; its value is passed to SendCommentCommand, and
        /// any other keys are ignored.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> dic)
            {
                if (dic.ContainsKey("TxtComment"))
                {
                    SendCommentCommand?.Execute(dic["TxtComment"]);
                }
            }
        }
        /// <summary>
        /// Closing is never blocked here; the discard confirmation happens only on the
        /// StateSwitchCommand path.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// "Detail" selects file or article mode, and in either mode "Comment" is an optional reply
        /// target.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.GetValue<object>("Detail") is FileInfoModel detail)
            {
                FileInfo = detail;

                if (parameters.GetValue<object>("Comment") is CommentModel comment)
                {
                    Comment = comment;
                }

                // The first page of 20 receivers with an empty search string is preloaded. Unlike
                // the search path, a failed parse leaves the default "All" list in place.
                FbInterface.User_file_receive_listAsync(FileInfo.uid_original, FileInfo.fid_original, 1, 20, "")
                       .ContinueWith(t =>
                       {
                           var data = t.Result.Analyze<ShareUserLstModel>(out CodeMsgModel msg);
                           if (data is not null)
                           {
                               data.user_list.Insert(0, new UserInfoShareModel() { username = "All", uid_org = 0 });
                               LastUserList.user_list = data.user_list;
                           }
                       });
            }
            else if (parameters.GetValue<object>("Detail") is ArticleModel detail2)
            {
                // No receiver list is loaded for an article, so LastUserList keeps only its "All"
                // entry, and AtCommand's search returns early because FileInfo is null.
                this.ArticleDetail = detail2;
                if (parameters.GetValue<object>("Comment") is CommentModel comment)
                {
                    Comment = comment;
                }
            }
        }
    }
}
