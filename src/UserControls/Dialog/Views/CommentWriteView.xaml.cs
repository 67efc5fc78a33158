/*
 * Carries out UI actions for the comment editor when messages keyed for this view ask for them.
 * Each message is handled by the first key it contains, checked in the order Loaded, PopAt,
 * TxtComment, BtnSend, At. In that order, they focus the editor, open the mention popup, hand the
 * TxtComment rich text box to the view model, briefly show a success animation on the send button,
 * or insert a chosen user as an @mention.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using HandyControl.Controls;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// CommentWriteView.xaml 的交互逻辑
    /// </summary>
    public partial class CommentWriteView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public CommentWriteView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived,
                 ThreadOption.PublisherThread, false,
                //只监听指定Key值的
                (msg) => msg.Key.Equals(PrismManager.CommentWriteView));
        }
        private async void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> dicParams)
            {
                if (dicParams.ContainsKey("Loaded"))
                {
                    TxtComment.Focus();
                    return;
                }
                if (dicParams.ContainsKey("PopAt"))
                {
                    PopAt.IsOpen = true;
                    return;
                }
                if (dicParams.ContainsKey("TxtComment"))
                {
                    // The control object itself is published, not its text.
                    _eventAggregator.GetEvent<MessageSentEvent>()
                     .Publish(new KeyDictionary(PrismManager.CommentWriteViewModel,
                         new Dictionary<string, object>
                         {
                            { "TxtComment", TxtComment },
                         }));
                    return;
                }
                if (dicParams.ContainsKey("BtnSend"))
                {
                    // The animation shows for 500 ms, and the label then becomes the fixed text
                    // Send, whatever it was before.
                    BtnSend.Content = new GifImage { Uri = new Uri("/Resources/Images/Comment/SendSuccess.gif", UriKind.Relative) };
                    await Task.Delay(500);
                    BtnSend.Content = "Send";
                    return;
                }
                if (dicParams.ContainsKey("At"))
                {
                    // A value under At that is not a UserInfoShareModel is ignored, and the popup
                    // stays as it is.
                    if (dicParams["At"] is UserInfoShareModel userInfo)
                    {
                        PopAt.IsOpen = false;
                        // The mention is an inline TextBlock rather than plain text. Spaces pad
                        // the username, and Tag holds "all" when uid_org is 0, else the id as
                        // text.
                        var item = new InlineUIContainer
                        {
                            Child = new TextBlock
                            {
                                Text = $" @{userInfo.username} ",
                                Tag = userInfo.uid_org == 0 ? "all" : userInfo.uid_org.ToString(),
                                Foreground = new SolidColorBrush(Color.FromRgb((byte)33, (byte)139, (byte)254)),
                            },
                        };

                        if (TxtComment.Document.Blocks.LastBlock is Paragraph paragraph)
                        {
                            if (paragraph.Inlines.LastOrDefault() is Run run)
                            {
                                // A trailing '@' is removed before the mention is added, so "hi @"
                                // becomes "hi " followed by " @name "; an empty run yields '\0'
                                // and is left as is.
                                if (run.Text.LastOrDefault().Equals('@'))
                                {
                                    run.Text = run.Text.Remove(run.Text.Length - 1, 1);
                                }
                            }
                            paragraph.Inlines.Add(item);
                        }
                        else
                        {
                            // When the document does not end in a paragraph, the mention starts a
                            // new paragraph at the end.
                            paragraph = new Paragraph();
                            paragraph.Inlines.Add(item);
                            TxtComment.Document.Blocks.Add(paragraph);
                        }
                        // After the pause, focus returns to the editor with the caret at the end
                        // of the document, just after the mention.
                        await Task.Delay(500);
                        TxtComment.Focus();
                        TxtComment.CaretPosition = TxtComment.CaretPosition.DocumentEnd;
                    }
                }
            }
        }
    }
}
