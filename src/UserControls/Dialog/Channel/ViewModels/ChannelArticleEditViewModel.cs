/*
 * Runs a Prism dialog that edits a channel article in a browser-hosted Markdown editor and then
 * adds or updates it on the server. The dialog and its view talk only through MessageSentEvent:
 * this class publishes script requests keyed to the view, and receives replies keyed to itself in
 * OnMessageReceived. OnDialogOpened may supply an existing ArticleModel, and the "Loaded" command
 * must run before the others because it sends the editor page to the view. Publishing runs in two
 * steps: the "Publish" command asks the view for the editor text, and the reply then starts the
 * add or edit request. Closing the dialog drops the subscription on both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Microsoft.Win32;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.UserControls.Dialog.Channel.ViewModels
{
    /// <summary>
    /// Acts as both the bindable state of the dialog and its IDialogAware controller; RequestClose
    /// is the only way it ends itself.
    /// </summary>
    internal class ChannelArticleEditViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        private bool _isLoaded;
        private ArticleModel _articleDetail;
        private List<ShareLinkModel> _shareLinks;
        public event Action<IDialogResult> RequestClose;
        public bool IsLoaded
        {
            get { return _isLoaded; }
            set { SetProperty(ref _isLoaded, value); }
        }
        public ArticleModel ArticleDetail
        {
            // Created lazily, so bindings and the id, title and level checks never see null before
            // OnDialogOpened or a server load sets a model.
            get { return _articleDetail ??= new ArticleModel(); }
            set { SetProperty(ref _articleDetail, value); }
        }
        public List<ShareLinkModel> ShareLinks
        {
            // Empty by default; on publish its share_link values are sent as an array, so an empty
            // list sends an empty array.
            get { return _shareLinks ??= new List<ShareLinkModel>(); }
            set { SetProperty(ref _shareLinks, value); }
        }
        public string Title { get; set; } = "Publish Article";
        public ChannelArticleEditViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            // Filters on the view model's own key, so the messages this class sends to the view
            // key never loop back here. It handles messages on the publisher's thread, and the
            // false argument keeps only a weak reference to the handler.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.ChannelArticleEditViewModel));
            // Every toolbar action arrives here as a string parameter and is matched by Equals.
            // Most branches only publish a script request to the view, which runs it in the web
            // control.
            ArticleOperationCommand = new DelegateCommand<object>(async p =>
            {
                if (p.Equals("Close"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }
                else if (p.Equals("Loaded"))
                {
                    // Marks that the view has loaded before the page is built.
                    IsLoaded = true;
                    // Loads the HTML editor template from the application resources; the
                    // placeholder token in it is replaced with the article body below.
                    var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Html/ArticleEdit.html"));
                    var reader = new StreamReader(stream.Stream).ReadToEnd();
                    // An id above zero means an existing article: its full detail, including
                    // content, is fetched before the editor is filled. A new article gets an empty
                    // body instead.
                    if (ArticleDetail.id > 0)
                    {
                        var detail = await FbInterface.Channel_article_detailAsync(ArticleDetail.id);
                        var model = IFHandle.Analyze<ArticleModel>(detail, out var msgmodel, "article");
                        if (model is not null)
                        {
                            ArticleDetail = model;
                            reader = reader.Replace("OOOO_OOOO_OOOO_OOOO", ArticleDetail.content);
                        }
                    }
                    else
                    {
                        reader = reader.Replace("OOOO_OOOO_OOOO_OOOO", string.Empty);
                    }
                    // Reads the theme from the sixth merged dictionary. When it is the dark colour
                    // dictionary, the editor's light theme call in the template is swapped for the
                    // dark one; any other source keeps the light theme.
                    if (Application.Current.Resources.MergedDictionaries[5].Source.ToString() == @"pack://application:,,,/ObroLio;component/Resources/Dictionarys/ColorDarkDictionary.xaml")
                    {
                        reader = reader.Replace("window.editor.setTheme('light', 'light', 'github');", "window.editor.setTheme('dark', 'dark', 'github');");
                    }
                    // Sends the finished HTML to the view to load with NavigateToString, passing
                    // this instance as DataContext.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditView, new() { { "DataContext", this }, { "webView", "NavigateToString" }, { "value", reader } }));
                }
                else if (p.Equals("Image"))
                {
                    OpenFileDialog ofd = new() { Multiselect = false, Title = "Select image to send.", Filter = "All Image Files|*.bmp;*.ico;*.gif;*.jpeg;*.jpg;*.png;*.tif;*.tiff" };
                    if (ofd.ShowDialog() == true)
                    {
                        var path = ofd.FileName;
                        if (File.Exists(path))
                        {
                            // Runs the upload task inside the loading dialog. Only a Yes result is
                            // handled, and the raw response comes back under "request".
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.Channel_article_image_uploadAsync(new FileInfo(path)) } }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    var model = IFHandle.Analyze<string>(args.Parameters.GetValue<string>("request"), out var msgmodel, "img_url");
                                    // Builds Markdown image syntax around the returned img_url.
                                    // JsonSerializer.Serialize turns it into a quoted JavaScript
                                    // string literal, so quotes or backslashes in the URL are
                                    // escaped before insertValue runs.
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditView, new() { { "DataContext", this }, { "webView", "ExecuteScriptAsync" }, { "value", "window.editor.insertValue(" + JsonSerializer.Serialize("![image-1](" + model + ")") + ")" } }));
                                }
                            });
                        }
                    }
                }
                else if (p.Equals("File"))
                {
                }
                else if (p.Equals("Backward"))
                {
                    // Undo and redo call the editor's undo object directly.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditView, new() { { "DataContext", this }, { "webView", "ExecuteScriptAsync" }, { "value", "window.editor.vditor.undo.undo(window.editor.vditor)" } }));
                }
                else if (p.Equals("Forward"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditView, new() { { "DataContext", this }, { "webView", "ExecuteScriptAsync" }, { "value", "window.editor.vditor.undo.redo(window.editor.vditor)" } }));
                }
                else if (p.Equals("FontBold"))
                {
                    // Sends two scripts: "value" reads the current selection, and "Selection"
                    // deletes it and inserts bold markers around the 0000_0000 token. Italic and
                    // underline below follow the same pattern with other markup.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditView, new() { { "DataContext", this }, { "webView", "ExecuteScriptAsync" }, { "value", "window.editor.getSelection()" }, { "Selection", @"window.editor.deleteValue();window.editor.insertValue(""**0000_0000**"")" } }));
                }
                else if (p.Equals("FontItalic"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditView, new() { { "DataContext", this }, { "webView", "ExecuteScriptAsync" }, { "value", "window.editor.getSelection()" }, { "Selection", @"window.editor.deleteValue();window.editor.insertValue(""*0000_0000*"")" } }));
                }
                else if (p.Equals("FontUnderline"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditView, new() { { "DataContext", this }, { "webView", "ExecuteScriptAsync" }, { "value", "window.editor.getSelection()" }, { "Selection", @"window.editor.deleteValue();window.editor.insertValue(""\$\\underline{\\text{0000_0000}}\$"")" } }));
                }
                else if (p.Equals("FontH1"))
                {
                    // Headings are applied by dispatching a Ctrl+Alt+digit keydown to the editor's
                    // wysiwyg element, with digits 1 to 3 for levels H1 to H3.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditView, new() { { "DataContext", this }, { "webView", "ExecuteScriptAsync" }, { "value", "window.editor.vditor.wysiwyg.element.dispatchEvent(new KeyboardEvent('keydown',{altKey:true,ctrlKey:true,code:'Digit1'}))" } }));
                }
                else if (p.Equals("FontH2"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditView, new() { { "DataContext", this }, { "webView", "ExecuteScriptAsync" }, { "value", "window.editor.vditor.wysiwyg.element.dispatchEvent(new KeyboardEvent('keydown',{altKey:true,ctrlKey:true,code:'Digit2'}))" } }));
                }
                else if (p.Equals("FontH3"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditView, new() { { "DataContext", this }, { "webView", "ExecuteScriptAsync" }, { "value", "window.editor.vditor.wysiwyg.element.dispatchEvent(new KeyboardEvent('keydown',{altKey:true,ctrlKey:true,code:'Digit3'}))" } }));
                }
                else if (p.Equals("Publish"))
                {
                    // Asks the view for the editor text; the "Publish" key marks the request. The
                    // returned text comes back through OnMessageReceived, which acts only when
                    // "Publish" holds a string.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditView, new() { { "DataContext", this }, { "webView", "ExecuteScriptAsync" }, { "value", "window.editor.getValue();" }, { "Publish", null } }));
                }
            });
        }
        public DelegateCommand<object> ArticleOperationCommand { get; set; }
        /// <summary>
        /// Handles replies sent to this view model. Only a dictionary whose "Publish" entry is a
        /// string starts a save, and that string is the Markdown body.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> dic)
            {
                if (dic.GetValueOrDefault("Publish") is string value)
                {
                    // A blank or whitespace-only title stops the save and shows a tooltip with
                    // code -1. The dialog stays open so the user can fix it.
                    if (string.IsNullOrWhiteSpace(ArticleDetail.title))
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", new CodeMsgModel() { code = -1, msg = "Please set a valid title." } } }, null);
                        return;
                    }
                    // Turns two-character backslash-n sequences in the returned text into real
                    // line breaks before sending.
                    value = value.Replace("\\n", "\n");

                    // Same split as on load: an id above zero updates the article through the edit
                    // call, otherwise the add call creates it. Both send level, title, body,
                    // privacy flag and share links.
                    if (ArticleDetail.id > 0)
                    {
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.Channel_article_editAsync(ArticleDetail.id, ArticleDetail.level, ArticleDetail.title, value, ArticleDetail.iprivate, ShareLinks.Cast<ShareLinkModel>().Select(item => item.share_link).ToArray()) } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                var detail = IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var msgmodel, "");
                                // A code of 1 closes the dialog with Yes. Any other code is shown
                                // to the user, and the editor stays open with its content.
                                if (msgmodel.code == 1)
                                {
                                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                                }
                                else
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msgmodel } }, null);
                                }
                            }
                        });
                    }
                    else
                    {
                        // Add path for a new article, with the same result handling as the edit
                        // path. A non-Yes result from the loading dialog does nothing.
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.Channel_article_addAsync(ArticleDetail.level, ArticleDetail.title, value, ArticleDetail.iprivate, ShareLinks.Cast<ShareLinkModel>().Select(item => item.share_link).ToArray()) } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                var detail = IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var msgmodel, "");
                                if (msgmodel.code == 1)
                                {
                                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                                }
                                else
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msgmodel } }, null);
                                }
                            }
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Closing is never blocked, so unsaved editor content is discarded on close.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }
        public void OnDialogClosed()
        {
            // Drops this handler first, then tells the view to release its own subscription for
            // this DataContext.
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelArticleEditView, new() { { "DataContext", this }, { "Unsubscribe", null } }));
        }
        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Takes an ArticleModel passed as "value" if one is present. Its id decides whether
            // "Loaded" fetches content and whether publishing edits or adds.
            if (parameters.GetValue<object>("value") is ArticleModel model)
            {
                ArticleDetail = model;
            }
        }
    }
}
