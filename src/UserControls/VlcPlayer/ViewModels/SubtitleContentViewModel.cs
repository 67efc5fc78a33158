/*
 * Drives the subtitle overlay of the VLC player: it keeps one SubtitlePropertyModel shared by
 * every instance that reads SubtitleProperty, loads its style from the local user store on first
 * use, and picks the cue to show from the current media time plus a delay. All input arrives as
 * Prism MessageSentEvent dictionaries filtered to the SubtitleContentViewModel key, and each
 * message is handled by the first matching key branch in OnMessageReceived. Time messages refresh
 * SubtitleProperty.Text, content changes on the model show or hide the subtitle control bar
 * through messages to PlayerView, and position mode turns mouse drags into margin messages for the
 * view. On unload it unsubscribes, detaches from the shared model and saves it back to the store
 * on a background task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Downloader;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using LibVLCSharp.Shared;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels
{
    internal class SubtitleContentViewModel : BindableBase
    {
        #region 公共变量
        private readonly IEventAggregator _eventAggregator;

        private readonly IDialogService _dialog;

        private FileInfoModel _fileInfo;

        public FileInfoModel FileInfo
        {
            get => _fileInfo;
            set
            {
                SetProperty(ref _fileInfo, value);
            }
        }

        public QualityItemModel _videoInfo;

        public QualityItemModel VideoInfo
        {
            get => _videoInfo;
            set
            {
                SetProperty(ref _videoInfo, value);
            }
        }

        /// <summary>
        /// Guards creation of the static shared model so that concurrent first reads from several
        /// instances create only one model.
        /// </summary>
        private static readonly object _sharedSubtitlePropertyLock = new object();

        /// <summary>
        /// Process-wide model: instances that read SubtitleProperty before assigning it all point
        /// to this object, so style, content and delay changes made through one are seen by the
        /// others.
        /// </summary>
        private static SubtitlePropertyModel _sharedSubtitleProperty;

        private SubtitlePropertyModel? _subtitleProperty;

        public SubtitlePropertyModel? SubtitleProperty
        {
            get
            {
                // Lazy link: the first read ties this instance to the shared model and hooks its
                // events; later reads return the field directly.
                if (_subtitleProperty is null)
                {
                    lock (_sharedSubtitlePropertyLock)
                    {
                        // Checked again inside the lock so that only the first instance loads from
                        // the store and later ones reuse the result.
                        if (_sharedSubtitleProperty is null)
                        {
                            //从本地读取存储的设置
                            string value = UserInfoDatabase.GetItem("SubtitleProperty");
                            if (value is not null)
                            {
                                // Only the five style fields are copied into a fresh model; any
                                // other property present in the stored JSON is not carried over.
                                SubtitlePropertyModel subtitleProperty = JsonOperation.DeserializeObject<SubtitlePropertyModel>(value);
                                if (subtitleProperty is not null)
                                {
                                    _sharedSubtitleProperty = new SubtitlePropertyModel()
                                    {
                                        FontSize = subtitleProperty.FontSize,
                                        Foreground = subtitleProperty.Foreground,
                                        Background = subtitleProperty.Background,
                                        FontFamily = subtitleProperty.FontFamily,
                                        Position = subtitleProperty.Position,
                                    };
                                }
                                else
                                {
                                    // Stored text that deserializes to null gets a default model,
                                    // the same as a missing entry below.
                                    _sharedSubtitleProperty = new SubtitlePropertyModel();
                                }
                            }
                            else
                            {
                                _sharedSubtitleProperty = new SubtitlePropertyModel();
                            }
                        }
                    }

                    // The remove-then-add pairs below keep exactly one handler of each kind from
                    // this instance on the shared model, even if this block runs again after the
                    // field was set to null.
                    _subtitleProperty = _sharedSubtitleProperty;
                    //订阅字幕内容改变推送
                    _subtitleProperty.ContentChanged -= SubtitleContentChanged;
                    _subtitleProperty.ContentChanged += SubtitleContentChanged;
                    _subtitleProperty.PropertyChanged -= SubtitleProperty_PropertyChanged;
                    _subtitleProperty.PropertyChanged += SubtitleProperty_PropertyChanged;
                }

                return _subtitleProperty;
            }
            set
            {
                // Stores the value without hooking ContentChanged or PropertyChanged; assigning
                // null makes the next read relink to the shared model.
                SetProperty(ref _subtitleProperty, value);
            }
        }

        public bool ShowSubtitleSurface
        {
            get
            {
                // Recomputed on each read from the current cue text and position mode; bindings
                // learn to re-read it through SubtitleProperty_PropertyChanged and the IsPosition
                // setter.
                return SubtitleAppearanceRules.ShouldShowSubtitleSurface(SubtitleProperty.Text?.Sub, IsPosition);
            }
        }

        private void SubtitleProperty_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any change inside the model is re-raised as a change of SubtitleProperty so bindings
            // through it refresh, and ShowSubtitleSurface is re-raised because it depends on Text.
            RaisePropertyChanged(nameof(SubtitleProperty));
            RaisePropertyChanged(nameof(ShowSubtitleSurface));
        }

        private bool _isFocusMode;

        public bool IsFocusMode
        {
            get => _isFocusMode;
            set
            {
                SetProperty(ref _isFocusMode, value);
            }
        }

        private bool _isPosition;

        public bool IsPosition
        {
            get => _isPosition;
            set
            {
                if (SetProperty(ref _isPosition, value))
                {
                    RaisePropertyChanged(nameof(ShowSubtitleSurface));
                }
            }
        }

        /// <summary>
        /// Last media position from a TimeChanged message; added to SubtitleProperty.Delay to
        /// choose the cue, and subtracted from a target time to compute a new delay.
        /// </summary>
        private TimeSpan MediaTime { get; set; } = TimeSpan.Zero;
        #endregion
        public SubtitleContentViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // PublisherThread runs the handler on the publishing thread, false keeps only a weak
            // reference to this subscriber, and the filter passes only messages addressed to this
            // view model's key.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg =>
            {
                return msg.Key.Equals(PrismManager.SubtitleContentViewModel);
            });

            UnloadedCommand = new DelegateCommand<object>((p) =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);

                // Asks the receiver registered under the SubtitleContentView key to drop its own
                // subscription.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentView, new Dictionary<string, object>
                {
                    { "Unsubscribe", null }
                }));

                // Guarded because the getter may never have run, in which case no handlers were
                // attached.
                if (_subtitleProperty is not null)
                {
                    _subtitleProperty.ContentChanged -= SubtitleContentChanged;
                    _subtitleProperty.PropertyChanged -= SubtitleProperty_PropertyChanged;
                }

                // Runs after detaching; when the field is already set the getter returns it
                // without hooking events again. The whole shared model is serialized, but the
                // getter restores only its style fields.
                _ = Task.Run(() =>
                {
                    UserInfoDatabase.SetItem("SubtitleProperty", Newtonsoft.Json.JsonConvert.SerializeObject(SubtitleProperty));
                });
            });

            SubtitleOperationCommand = new DelegateCommand<object>((p) =>
            {
                // The interpolation turns a null or non-string parameter into text, so only a
                // parameter whose text is Position leaves position mode; PlayerViewModel is then
                // told the new false state.
                if ($"{p}" == "Position")
                {
                    IsPosition = false;

                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                    {
                        { "IsPosition", IsPosition }
                    }));
                }
            });

            // Captured by both mouse branches below, so it keeps the last point between the press
            // and the later move events of one drag.
            Point preMousePosition = new Point();
            SubtitleMouseEventCommand = new DelegateCommand<object>((p) =>
            {
                // MouseButtonEventArgs derives from MouseEventArgs, so this test must come first
                // or presses would fall into the move branch.
                if (p is MouseButtonEventArgs e)
                {
                    if (IsPosition)
                    {
                        preMousePosition = e.GetPosition(null);
                        // Handled only in position mode; otherwise the routed event goes on to
                        // other handlers.
                        e.Handled = true;
                    }
                    else
                    {
                        e.Handled = false;
                    }
                }
                else if (p is MouseEventArgs e2)
                {
                    if (IsPosition)
                    {
                        if (e2.LeftButton == MouseButtonState.Pressed)
                        {
                            // Positive when the pointer moves up: a press at Y 400 then a move to
                            // Y 390 gives 10, sent to the view as SubtitleMargin. The stored point
                            // is then updated so each move sends only its own step.
                            double height = preMousePosition.Y - e2.GetPosition(null).Y;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentView, new Dictionary<string, object>
                            {
                                { "SubtitleMargin", height }
                            }));
                            preMousePosition = e2.GetPosition(null);
                        }

                        e2.Handled = true;
                    }
                    else
                    {
                        e2.Handled = false;
                    }
                }
            });
        }

        #region 消息监听

        /// <summary>
        /// 监听来自消息系统的消息
        /// </summary>
        /// <param name="message"></param>
        private void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object>? dic = message.Value;
            // A message without a dictionary is ignored. The branches below are tested in order
            // and only the first match runs, so a dictionary holding both TimeChanged and Delay
            // only updates the time.
            if (dic is not null)
            {
                //视频变换
                if (dic.GetValueOrDefault("FileInfo") is FileInfoModel fileInfo && dic.GetValueOrDefault("VideoInfo") is QualityItemModel videoInfo)
                {
                    FileInfo = fileInfo;
                    VideoInfo = videoInfo;

                    // After a video change the control bar is shown again when subtitle content is
                    // still loaded, as SubtitleAppearanceRules decides.
                    RestoreSubtitleControlBar();
                }
                //视频播放进度改变
                else if (dic.GetValueOrDefault("TimeChanged") is double sec)
                {
                    MediaTime = TimeSpan.FromSeconds(sec);
                    RefreshCurrentText();
                }
                //字幕加载完成应用已翻译的字幕
                else if (dic.GetValueOrDefault("ApplyTranslated") is bool apply && apply)
                {
                    // Only a true value reaches here; false falls through to the later checks.
                    ApplyTranslatedSubtitle(dic);
                }
                //聚焦模式
                else if (dic.GetValueOrDefault("IsFocusMode") is bool isFocusMode)
                {
                    IsFocusMode = isFocusMode;
                }
                //字幕功能切换
                else if (dic.ContainsKey("SubtitleSwitch"))
                {
                    // A string names the widget to show and is forwarded to PlayerView with the
                    // shared model; a null or non-string value closes the subtitle instead.
                    if (dic.GetValueOrDefault("SubtitleSwitch") is string subType)
                    {
                        Dictionary<string, object> dic1 = new Dictionary<string, object>()
                        {
                            { "CtrSubtitleWidgets", subType },
                            { "SubtitleProperty", SubtitleProperty }
                        };

                        SubtitleItemModel item = dic.GetValueOrDefault("SubtitleItem") as SubtitleItemModel;
                        if (item is not null)
                        {
                            dic1["SubtitleItem"] = item;
                        }

                        if (dic.ContainsKey("IsTranslated"))
                        {
                            // Copied whenever the key exists, including when its value is null.
                            dic1["IsTranslated"] = dic.GetValueOrDefault("IsTranslated");
                        }

                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, dic1));
                    }
                    else//关闭字幕
                    {
                        SubtitleItemModel item = SubtitleProperty.Item;
                        if (item is not null)
                        {
                            item.IsSelected = false;

                            if (item.Type == SubtitleType.LocalSubtitle)
                            {
                                // Only local subtitles are reported with delete; the call is not
                                // awaited, so its result and any failure go unobserved here.
                                _ = FbInterface.User_subtitle_selectAsync(item.sid, FileInfo.oss_fid, "delete");
                            }
                        }
                        SubtitleProperty.Item = null;
                        SubtitleProperty.Content = null;
                        SubtitleProperty.ContentText = null;
                    }
                }
                //字幕同步
                else if (dic.GetValueOrDefault("Delay") is TimeSpan timeSpan)
                {
                    //根据视频当前时间和字幕同步时间计算同步的时间
                    SubtitleProperty.Delay = timeSpan - MediaTime;

                    // The delay set above is the target subtitle time minus the current media
                    // time: marking 12 s while the media is at 10 s gives 2 s, so cue lookup then
                    // uses media time plus 2 s. It is persisted only for subtitles with a positive
                    // sid.
                    SubtitleItemModel item = SubtitleProperty.Item;
                    if (item is not null && item.sid > 0)
                    {
                        SubtitleDelayHelper.PersistDelay(item.sid, SubtitleProperty.Delay.TotalSeconds);
                    }
                }
                //字幕位置调整
                else if (dic.ContainsKey("Position"))
                {
                    // Entering position mode makes the mouse command capture drags and makes
                    // ShowSubtitleSurface recompute; PlayerViewModel receives the new state.
                    IsPosition = true;

                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                    {
                        { "IsPosition", IsPosition }
                    }));
                }
                else
                {
                    //应用字幕
                    if (dic.ContainsKey("Item"))
                    {
                        // In this fallback branch a present key always overwrites: a null value or
                        // one of another type becomes null through the as cast, unlike
                        // ApplyTranslatedSubtitle, which takes only matching values.
                        SubtitleProperty.Item = dic["Item"] as SubtitleItemModel;
                    }
                    if (dic.ContainsKey("ContentText"))
                    {
                        SubtitleProperty.ContentText = dic["ContentText"] as string;
                    }
                    if (dic.ContainsKey("Content"))
                    {
                        SubtitleProperty.Content = dic["Content"] as List<SrtModel>;
                        // Picks the cue at once instead of waiting for the next TimeChanged
                        // message.
                        RefreshCurrentText();
                    }
                    //应用字幕延迟
                    if (dic.GetValueOrDefault("ApplyDelay") is double delay)
                    {
                        // Set after the refresh above, so the shown cue reflects this delay only
                        // from the next refresh.
                        SubtitleProperty.Delay = TimeSpan.FromSeconds(delay);
                    }
                }
                return;
            }
        }

        /// <summary>
        /// 应用已翻译的字幕
        /// </summary>
        /// <param name="dic"></param>
        private void ApplyTranslatedSubtitle(Dictionary<string, object> dic)
        {
            //字幕
            if (dic.GetValueOrDefault("Item") is SubtitleItemModel item)
            {
                // Each value replaces the current one only when it is present with the expected
                // type; missing or mistyped entries leave the old value in place.
                SubtitleProperty.Item = item;
            }
            if (dic.GetValueOrDefault("ContentText") is string contentText)
            {
                SubtitleProperty.ContentText = contentText;
            }
            if (dic.GetValueOrDefault("Content") is List<SrtModel> content)
            {
                SubtitleProperty.Content = content;
            }

            // The cue is picked again even when no value was replaced.
            RefreshCurrentText();

            SubtitleItemModel? translate = SubtitleProperty.Item;
            if (translate is not null)
            {
                // The subtitle list view model receives the item along with the content and text;
                // nothing is sent when no item is selected.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoSubtitleLstViewModel, new Dictionary<string, object>
                {
                    { "RefreshSubtitleList", translate },
                    { "Content", SubtitleProperty.Content },
                    { "ContentText", SubtitleProperty.ContentText }
                }));
            }
        }

        /// <summary>
        /// 刷新当前字幕
        /// </summary>
        private void RefreshCurrentText()
        {
            if (SubtitleProperty.Content is null)
            {
                // Text is not left null: an empty SrtModel means no cue.
                SubtitleProperty.Text = new SrtModel();
                return;
            }

            SrtModel srtModel = SubtitleProperty.Content.FirstOrDefault(x =>
            {
                // Each Compare yields -1, 0 or 1, and the sum is negative when Begin <= t <= End,
                // except when all three are equal. With Begin 5 s, End 8 s and no delay, t 6 s
                // gives -2 and t 8 s gives -1 (both shown), and t 9 s gives 0 (not shown). The
                // first matching cue in list order wins.
                return TimeSpan.Compare(x.BeginTime, MediaTime + SubtitleProperty.Delay)
                + TimeSpan.Compare(MediaTime + SubtitleProperty.Delay, x.EndTime) < 0;
            });

            if (srtModel is not null)
            {
                SubtitleProperty.Text = srtModel;
            }
            else
            {
                SubtitleProperty.Text = new SrtModel();
            }
        }

        private void RestoreSubtitleControlBar()
        {
            // Returns early when the rule, given whether content is loaded, says not to restore
            // the bar.
            if (!SubtitleAppearanceRules.ShouldRestoreSubtitleControlBar(SubtitleProperty.Content is not null))
            {
                return;
            }

            PublishSubtitleControlBar();
        }

        private void PublishSubtitleControlBar()
        {
            // Sends the shared model under SubtitleProperty, the same key that
            // SubtitleControlViewModel reads to attach itself.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>
            {
                { "CtrSubtitleWidgets", PrismManager.SubtitleControlView },
                { "SubtitleProperty", SubtitleProperty }
            }));
        }

        /// <summary>
        /// Handler for the model's ContentChanged event: new content shows the control bar, while
        /// null content sends a null CtrSubtitleWidgets to hide the widgets and blanks the current
        /// cue.
        /// </summary>
        private void SubtitleContentChanged(List<SrtModel>? content)
        {
            if (content is not null)
            {
                PublishSubtitleControlBar();
                return;
            }

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>
            {
                { "CtrSubtitleWidgets", null }
            }));

            SubtitleProperty.Text = new SrtModel();
        }
        #endregion
        #region 命令实现

        /// <summary>
        /// 窗体卸载命令
        /// </summary>
        public DelegateCommand<object> UnloadedCommand { get; set; }

        /// <summary>
        /// 字幕ui操作命令
        /// </summary>
        public DelegateCommand<object> SubtitleOperationCommand { get; set; }

        /// <summary>
        /// Receives both button and move events; the constructor tells them apart by type.
        /// </summary>
        public DelegateCommand<object> SubtitleMouseEventCommand { get; set; }
        #endregion
    }
}
