/*
 * Backs a channel chat dialog whose shared state is MessageLst. On open it loads the newest 10
 * messages through a loading dialog and starts a 5-second timer. The timer polls "forward" from
 * the newest message that has a server id. Scrolling to the top pages 10 older messages "backward"
 * from the first message's id. Sending adds a local message first, then posts it, and removes the
 * local copy if the server reply code is not 1. Each incoming batch gets the same 60-second time
 * grouping. The view is driven through MessageSentEvent messages keyed to the channel message
 * view, carrying this view model as DataContext plus an action key.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using HandyControl.Data;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ObroLio.Resources.UserControls.Dialog.Channel.ViewModels
{
    /// <summary>
    /// 频道消息模型
    /// </summary>
    internal class ChannelMessageViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        #region 字段
        private string _title = null!;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private ObservableCollection<ChannelMessageModel> _messageLst = null!;
        public ObservableCollection<ChannelMessageModel> MessageLst
        {
            // Created lazily so Count, Add and Insert never run on a null collection.
            get { return _messageLst ?? (_messageLst = new ObservableCollection<ChannelMessageModel>()); }
            set { SetProperty(ref _messageLst, value); }
        }
        /// <summary>
        /// Its interval and Tick handler are set in OnDialogOpened, and it is disabled in
        /// OnDialogClosed.
        /// </summary>
        private readonly DispatcherTimer Timer = new();
        #endregion

        #region 构造函数
        public ChannelMessageViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            #region 视图状态切换
            // The parameter is a string coming from the view: "Loaded" or "Close".
            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("Loaded"))
                {
                    // Asks the view to handle its "Owner" action once it has loaded.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelMessageView, new Dictionary<string, object>() { { "DataContext", this }, { "Owner", null! } }));
                }
                else if (p.Equals("Close"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }
            });
            #endregion
            #region 列表滚动事件
            // Captured by the scroll command below. It becomes true once a backward page comes
            // back empty, and from then on no further older pages are requested.
            bool hasMore = false;
            LstScrollChangedCommand = new DelegateCommand<object>(p =>
            {
                // Only loads when the list is already non-empty, because the cursor is the first
                // message's id.
                if (!hasMore && MessageLst.Count > 0 && UIHelper.IsScrollToTop(p)) 
                {
                    // LoadingView runs the task and, on ButtonResult.Yes, returns the raw response
                    // under "request". The result is up to 10 messages older than the current
                    // first one.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.Channel_message_listAsync(Uid, MessageLst.First().id, "backward", 10) } }, (args) =>
                    {
                        if (args.Result == ButtonResult.Yes) 
                        {
                            var message_list = IFHandle.Analyze<List<ChannelMessageModel>>(args.Parameters.GetValue<string>("request"), out CodeMsgModel _codemsg, "message_list");
                            if (message_list != null) 
                            {
                                if (message_list.Count > 0)
                                {
                                    // Groups timestamps: each message within 60 seconds of the
                                    // current group start takes that start time. For example, 100,
                                    // 130, 170, 200 become 100, 100, 170, 170.
                                    int most = message_list.First().add_time;
                                    foreach (var item in message_list) 
                                    {
                                        if (item.add_time - most > 60)
                                        {
                                            most = item.add_time;
                                        }
                                        else 
                                        {
                                            item.add_time = most;
                                        }
                                        // The message counts as ours when from_uid matches the
                                        // logged-in user's uid_org. Ours dock right as Sender,
                                        // others dock left as Receiver.
                                        item.DockType = item.from_uid == App.GlobalVariable.UserInfo!.uid_org ? Dock.Right : Dock.Left;
                                        item.ChatRoleType = item.from_uid == App.GlobalVariable.UserInfo!.uid_org ? ChatRoleType.Sender : ChatRoleType.Receiver;
                                        item.ChatMessageType = (ChatMessageType)item.message_type;
                                        // message_type 0 is text with padding 10. Any other type
                                        // is treated as an image whose URI is in message.
                                        item.Padding = item.message_type == 0 ? 10 : 0;
                                        // If the URI cannot be parsed or loaded, the exception is
                                        // swallowed and ChatContent is left unset.
                                        try { item.ChatContent = item.message_type != 0 ? new BitmapImage(new Uri(item.message)) : item.message; } catch { }
                                        // Inserting at the item's own index in the page puts the
                                        // whole page ahead of the existing messages, keeping page
                                        // order. For example, items 0, 1, 2 go to positions 0, 1,
                                        // 2.
                                        MessageLst.Insert(message_list.IndexOf(item), item);
                                    }
                                    // Passes the loaded page to the view under "LstMessage".
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelMessageView, new Dictionary<string, object>() { { "DataContext", this }, { "LstMessage", message_list } }));
                                }
                                else
                                {
                                    hasMore = true;
                                }
                            }
                        }
                    });
                }
            });
            #endregion
            #region 发送消息
            SendMessageCommand = new DelegateCommand<object>(p =>
            {
                // A string parameter is the text to send. Anything else opens an image picker.
                if (p is string)
                {
                    string message = (p as string)!;
                    // Current time as Unix seconds in UTC, truncated to int.
                    int timestamp = (int)(TimeZoneInfo.ConvertTimeToUtc(DateTime.Now) - new DateTime(1970, 1, 1)).TotalSeconds;
                    ChannelMessageModel model = new()
                    {
                        avatar = App.GlobalVariable.UserInfo!.avatar,
                        username = App.GlobalVariable.UserInfo.username,
                        add_time = MessageLst.Count > 0 && timestamp - MessageLst.Last().add_time <= 60 ? MessageLst.Last().add_time : timestamp,
                        DockType = Dock.Right,
                        ChatRoleType = ChatRoleType.Sender,
                        ChatMessageType = ChatMessageType.String,
                        Padding = 10,
                        ChatContent = message
                    };
                    // Shown immediately without a server id. Timer_Tick removes entries with id 0
                    // when new server messages arrive.
                    MessageLst.Add(model);
                    // Tells the view to handle "TxtMessage" first and then "LstMessage".
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelMessageView, new Dictionary<string, object>() { { "DataContext", this }, { "TxtMessage", null! } }));
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelMessageView, new Dictionary<string, object>() { { "DataContext", this }, { "LstMessage", null! } }));
                    // Fire-and-forget. The continuation runs off the UI thread, and a reply code
                    // other than 1 counts as failure.
                    _ = FbInterface.Channel_send_messageAsync(Uid, "text", message).ContinueWith(t =>
                    {
                        _ = IFHandle.Analyze<object>(t.Result, out CodeMsgModel code);
                        if (code.code != 1)
                        {
                            // Marshalled to the UI thread because MessageLst is bound to the view
                            // and the dialog is UI.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel() { code = -1, msg = "Message sending failed." + code.msg} } });
                                // Removes the optimistic local copy so the failed message
                                // disappears.
                                MessageLst.Remove(model);
                            });
                        }
                    });
                }
                else 
                {
                    Microsoft.Win32.OpenFileDialog dialog = new() 
                    { 
                        Multiselect = false, 
                        Title = "Select image to send.", 
                        Filter = "All Image Files|*.bmp;*.ico;*.gif;*.jpeg;*.jpg;*.png;*.tif;*.tiff"
                    };
                    // Nothing happens if the picker is cancelled or the file no longer exists.
                    if (dialog.ShowDialog() == true) 
                    {
                        string filepath = dialog.FileName;
                        if (File.Exists(filepath)) 
                        {
                            int timestamp = (int)(TimeZoneInfo.ConvertTimeToUtc(DateTime.Now) - new DateTime(1970, 1, 1)).TotalSeconds;
                            ChannelMessageModel model = new()
                            {
                                avatar = App.GlobalVariable.UserInfo!.avatar,
                                username = App.GlobalVariable.UserInfo.username,
                                add_time = MessageLst.Count > 0 && timestamp - MessageLst.Last().add_time <= 60 ? MessageLst.Last().add_time : timestamp,
                                DockType = Dock.Right,
                                Padding = 0,
                                ChatRoleType = ChatRoleType.Sender,
                                ChatMessageType = ChatMessageType.Image,
                                message = filepath,
                                ChatContent = new BitmapImage(new Uri(filepath))
                            };
                            MessageLst.Add(model);
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelMessageView, new Dictionary<string, object>() { { "DataContext", this }, { "TxtMessage", null! } }));
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelMessageView, new Dictionary<string, object>() { { "DataContext", this }, { "LstMessage", null! } }));
                            // Sent as type "image" with empty text and the file attached. The
                            // failure handling matches the text path.
                            _ = FbInterface.Channel_send_messageAsync(Uid, "image", string.Empty, new FileInfo(filepath)).ContinueWith(t =>
                            {
                                _ = IFHandle.Analyze<object>(t.Result, out CodeMsgModel code);
                                if (code.code != 1)
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel() { code = -1, msg = "Message sending failed." + code.msg } } });
                                        MessageLst.Remove(model);
                                    });
                                }
                            });
                        }
                    }
                }
            });
            #endregion
            #region 打开作者作品列表
            ArticleListCommand = new DelegateCommand<object>(p =>
            {
                if (p is ChannelMessageModel model)
                {
                    // Opens the sender's channel, its article list, by from_uid.
                    _dialog.Show(PrismManager.ChannelArticleListView, new DialogParameters { { "value", model.from_uid } }, null);
                }
            });
            #endregion
            #region 消息事件处理
            MessageHandleCommand = new DelegateCommand<object>(p =>
            {
                if (p is ChannelMessageModel model)
                {
                    if (model.ChatMessageType == ChatMessageType.Image)
                    {
                        // Opens the browser at the clicked image, with every image message's path
                        // in list order so it can step between them.
                        _dialog.Show(PrismManager.ImageBrowserView, new DialogParameters { { "value", model.message }, { "Paths", MessageLst.Where(x => x.ChatMessageType == ChatMessageType.Image).Cast<ChannelMessageModel>().Select(item => item.message).ToList() } });
                    }
                }
            });
            #endregion
        }
        #endregion

        #region 命令
        public DelegateCommand<object> StateSwitchCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }
        public DelegateCommand<object> SendMessageCommand { get; set; }
        public DelegateCommand<object> ArticleListCommand { get; set; }
        public DelegateCommand<object> MessageHandleCommand { get; set; }
        #endregion

        public event Action<IDialogResult>? RequestClose;

        public bool CanCloseDialog() { return true; }

        /// <summary>
        /// Stops polling and asks the view to unsubscribe from its messages.
        /// </summary>
        public void OnDialogClosed() { Timer.IsEnabled = false; _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelMessageView, new Dictionary<string, object>() { { "DataContext", this }, { "Unsubscribe", null! } })); }

        /// <summary>
        /// Channel id from the "value" parameter. Every load, poll and send uses it.
        /// </summary>
        public int Uid;
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // Nothing is set up unless "value" is an int.
            if (parameters.GetValue<object>("value") is int uid)
            {
                Uid = uid;
                if (parameters.GetValue<string>("username") is string username) { Title = username; }
                Timer.Interval = TimeSpan.FromSeconds(5);
                Timer.Tick += Timer_Tick;
                Timer.IsEnabled = true;
                // Waits half a second before showing the loading dialog for the first page.
                await Task.Delay(500);
                // Cursor 0 with "backward" requests the newest 10 messages.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.Channel_message_listAsync(uid, 0, "backward", 10) } }, (args) =>
                {
                    if (args.Result == ButtonResult.Yes) 
                    {
                        var message_list = IFHandle.Analyze<List<ChannelMessageModel>>(args.Parameters.GetValue<string>("request"), out CodeMsgModel _codemsg, "message_list");
                        if (message_list != null && message_list.Count > 0)
                        {
                            int most = message_list.First().add_time;
                            foreach (var item in message_list)
                            {
                                if (item.add_time - most > 60)
                                {
                                    most = item.add_time;
                                }
                                else
                                {
                                    item.add_time = most;
                                }
                                item.DockType = item.from_uid == App.GlobalVariable.UserInfo!.uid_org ? Dock.Right : Dock.Left;
                                item.ChatRoleType = item.from_uid == App.GlobalVariable.UserInfo!.uid_org ? ChatRoleType.Sender : ChatRoleType.Receiver;
                                item.ChatMessageType = (ChatMessageType)item.message_type;
                                item.Padding = item.message_type == 0 ? 10 : 0;
                                try { item.ChatContent = item.message_type != 0 ? new BitmapImage(new Uri(item.message)) : item.message; } catch { }
                            }
                            // Replaces the whole collection; the setter raises the change
                            // notification for the binding.
                            MessageLst = new ObservableCollection<ChannelMessageModel>(message_list);
                        }

                        // Published after any successful load, even an empty one.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ChannelMessageView, new Dictionary<string, object>() { { "DataContext", this }, { "LstMessage", null! } }));
                    }
                });
            }
        }

        /// <summary>
        /// Set while a poll is in flight so ticks arriving every 5 seconds don't start overlapping
        /// requests. The continuation clears it when the request finishes.
        /// </summary>
        bool IsRefresh { get; set; }
        readonly object monitor = new();
        private void Timer_Tick(object? sender, EventArgs e)
        {
            // The lock covers only the check and set of IsRefresh; the request itself runs outside
            // it.
            lock (monitor) 
            {
                if (!IsRefresh)
                {
                    IsRefresh = true;
                    // The newest message that came from the server is the "forward" cursor; with
                    // an empty list there is nothing to poll from.
                    var message = MessageLst.LastOrDefault(x => x.id != 0) ?? MessageLst.LastOrDefault();
                    if (message != null) 
                    {
                        _ = FbInterface.Channel_message_listAsync(Uid, message.id, "forward", 10).ContinueWith(t =>
                        {
                            var lst = IFHandle.Analyze<List<ChannelMessageModel>>(t.Result, out CodeMsgModel _codemsg, "message_list");
                            if (lst != null && lst.Count > 0)
                            {
                                // Grouping continues from the cursor message's time, so new
                                // messages within 60 seconds of it share its time.
                                int most = message.add_time;
                                foreach (var item in lst)
                                {
                                    if (item.add_time - most > 60)
                                    {
                                        most = item.add_time;
                                    }
                                    else
                                    {
                                        item.add_time = most;
                                    }
                                    item.DockType = item.from_uid == App.GlobalVariable.UserInfo!.uid_org ? Dock.Right : Dock.Left;
                                    item.ChatRoleType = item.from_uid == App.GlobalVariable.UserInfo!.uid_org ? ChatRoleType.Sender : ChatRoleType.Receiver;
                                    item.ChatMessageType = (ChatMessageType)item.message_type;
                                    item.Padding = item.message_type == 0 ? 10 : 0;
                                    try { item.ChatContent = item.message_type != 0 ? new BitmapImage(new Uri(item.message)) : item.message; } catch { }
                                }

                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    // Local entries with id 0 are dropped before the fetched
                                    // messages are appended.
                                    foreach (var local in MessageLst.Where(x => x.id == 0).ToList()) { MessageLst.Remove(local); }
                                    MessageLst.AddRange(lst);
                                });
                            }
                            // Cleared whether or not new messages arrived, so the next tick can
                            // poll again.
                            IsRefresh = false;
                        });
                    }
                    else
                    {
                        IsRefresh = false;
                    }
                }
            }
        }
    }
}
