/*
 * Drives a panel that converts one subtitle into a chosen text encoding and hands the result to
 * other parts of the player over Prism's event aggregator. Messages addressed to this view model
 * deliver either the SubtitlePropertyModel to fill or a new SubtitleItemModel. A new item cancels
 * any running load and starts LoadEncodingAsync, which fetches the encoding list, picks the
 * remembered or first encoding and converts the subtitle into it. SubtitleEncodeCommand converts
 * again when the user picks another encoding. SubtitleFunctionSwitchCommand either goes back to
 * the preview or copies the selected encoding's text into SubtitleProperty and publishes the item.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels
{
    /// <summary>
    /// 字幕转码接口
    /// </summary>
    class SubtitleTranscodeViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private SubtitleEncodingModel _encoding;
        private bool _isLoading;

        /// <summary>
        /// 字幕属性模型
        /// </summary>
        public SubtitlePropertyModel SubtitleProperty { get; set; }

        /// <summary>
        /// 字幕信息模型
        /// </summary>
        public SubtitleItemModel SubtitleItem { get; set; }

        /// <summary>
        /// 字幕编码列表属性
        /// </summary>
        public SubtitleEncodingModel Encoding 
        {
            get => _encoding;
            set => SetProperty(ref _encoding, value);
        }

        /// <summary>
        /// 是否在加载中（用于展示 loading 动画）
        /// </summary>
        public bool IsLoading
		{
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
		}

        /// <summary>
        /// Replaced by CancelLoad each time a new subtitle item arrives; a load captures the token
        /// of the current source, so replacing the source flags every earlier load as cancelled at
        /// its next check.
        /// </summary>
        private CancellationTokenSource _loadCts = new();

        public SubtitleTranscodeViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            // 订阅事件总线中的字幕相关消息（<PrismManager.SubtitleTranscodeViewModel>）
            // OnMessageReceived 将根据消息更新属性
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.SubtitleTranscodeViewModel));
            // 页面卸载时的取消订阅，避免泄漏
            UnloadedCommand = new DelegateCommand<object>((p) =>
            {
                CancelLoad();
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            });

            // Does nothing until a SubtitleProperty message has arrived. "Return" sends the
            // current SubtitleItem back to the content view model with the preview view as the
            // switch target; any other parameter applies the selected encoding.
            SubtitleFunctionSwitchCommand = new DelegateCommand<object>(async (p) =>
            {
                if (SubtitleProperty is not null)
                {
                    if (p.Equals("Return"))
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new()
                        {
                            { "SubtitleSwitch", PrismManager.SubtitlePreviewView },
                            { "SubtitleItem", SubtitleItem },
                        }));
                        return;
                    }
                    // 取当前选择项中的列表（选中编码）
                    var encode = Encoding?.list?.FirstOrDefault(x => x.IsSelected)?.list.FirstOrDefault(x => x.IsSelected);
                    // The null-lifted comparison is false when no group or item is selected or
                    // Content is null, so only an encoding with at least one parsed line is
                    // applied.
                    if (encode?.Content?.Count > 0)
                    {
                        // Only the language is stored, and LoadEncodingAsync reads it back to
                        // preselect that encoding on the next load.
                        UserInfoDatabase.SetItem("SubtitleEncode", JsonConvert.SerializeObject(new SubtitleEncodingItemModel()
                        {
                            language = encode.language,
                        }));
                        // The item is kept, so a subtitle selected during the request below does
                        // not receive this one's srt_name and cached path.
                        var item = SubtitleItem;
                        SubtitleProperty.Item = item;
                        SubtitleProperty.ContentText = encode.ContentText;
                        SubtitleProperty.Content = encode.Content;
                        if (item is not null && !string.IsNullOrWhiteSpace(encode.ContentText))
                        {
                            // A conversion request is made here only to obtain an srt_name; an
                            // item that already has one reuses it, and the text written comes from
                            // the selected encoding, not from this response.
                            if (string.IsNullOrWhiteSpace(item.srt_name))
                            {
                                // OpenSubtitle items are resolved to their locally cached file
                                // through CacheSubtitlePathFind; other types send their url
                                // unchanged.
                                var sourceDownloadFilePath = item.Type == SubtitleType.OpenSubtitle ? FileHelper.CacheSubtitlePathFind(item.url) : item.url;
                                var json = await FbInterface.Subtitle_convert_encodingAsync(encode.language, "zip_file", sourceDownloadFilePath);
                                var convert = IFHandle.Analyze<SubtitleConvertModel>(json, out _);
                                if (convert is not null && !string.IsNullOrWhiteSpace(convert.srt_name))
                                {
                                    item.srt_name = convert.srt_name;
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(item.srt_name))
                            {
                                // The temp cache file is named by srt_name and filled with the
                                // selected encoding's text; the path it returns becomes the item's
                                // upload path.
                                item.upload_file_path = FileHelper.WriteSubtitleTmpCache(item.srt_name, encode.ContentText);
                            }
                        }
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoSubtitleLstViewModel, new()
                        {
                            { "SubtitleItem", SubtitleProperty.Item },
                        }));
                    }
                    else
                    {
                        SubtitleProperty.Content = SubtitleProperty.Content;
                    }
                }
            });

            // Only a SelectionChangedEventArgs with at least one added SubtitleEncodingItemModel
            // triggers a conversion; any other parameter is ignored.
            SubtitleEncodeCommand = new DelegateCommand<object>(async (p) =>
            {
                if (SubtitleItem is not null)
                {
                    // WPF 触发的 SelectionChangedEventArgs
                    if (p is System.Windows.Controls.SelectionChangedEventArgs args && args.AddedItems.Count > 0)
                    {
                        // 使用事件参数中的选择项
                        var selectedValue = args.AddedItems[0]!;
                        if (selectedValue is SubtitleEncodingItemModel subtitleEncodingItem)
                        {
                            var sourceDownloadFilePath = SubtitleItem.Type == SubtitleType.OpenSubtitle ? FileHelper.CacheSubtitlePathFind(SubtitleItem.url) : SubtitleItem.url;
                            // 调用后端接口将下载的 zip 文件转换为指定编码的字幕内容
                            var requestItem = SubtitleItem;
                            // Uses the same "zip_file" conversion as the initial load, so choosing
                            // an encoding re-downloads the converted text for the current item.
                            var convert = TryParseConvert(await FbInterface.Subtitle_convert_encodingAsync(subtitleEncodingItem.language, "zip_file", sourceDownloadFilePath));
                            // A subtitle selected while the request ran now owns the panel, so this
                            // result is dropped.
                            if (!ReferenceEquals(requestItem, SubtitleItem)) return;
                            // On failure the item's Content becomes an empty list while its
                            // ContentText is left as it was, so the switch command later treats
                            // this encoding as empty.
                            if (convert is not null)
                            {
                                // 成功：将返回的字幕文本写入模型（ContentText 与 Content（Srt 模型列表））
                                ApplyEncodingContent(subtitleEncodingItem, convert);
                                // 返回的 srt_name 用于本地保存和上传元数据
                                if (!string.IsNullOrWhiteSpace(convert.srt_name))
                                {
                                    // srt_name and upload_file_path change only when the response
                                    // names a file; otherwise the item keeps its earlier values.
                                    SubtitleItem.srt_name = convert.srt_name;
                                    SubtitleItem.upload_file_path = FileHelper.WriteSubtitleTmpCache(convert.srt_name, convert.srt_content);
                                }
                            }
                            else
                            {
                                // 转换失败：置为空列表
                                ApplyEncodingContent(subtitleEncodingItem, null);
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// 页面卸载命令
        /// </summary>
        public DelegateCommand<object> UnloadedCommand { get; set; }
        /// <summary>
        /// 字幕功能切换命令
        /// </summary>
        public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }
        /// <summary>
        /// 字幕编码请求命令
        /// </summary>
        public DelegateCommand<object> SubtitleEncodeCommand { get; set; }

        /// <summary>
        /// 处理事件总线消息（初始化与选择显示状态）
        /// 当接收到当前页面的词典消息时执行初始化
        /// </summary>
        /// <param name="message">包含 Key 与 Dictionary 的消息体</param>
        void OnMessageReceived(KeyDictionary message)
        {
            // A message without a payload is ignored.
            var payload = message.Value;
            if (payload is not null)
            {
                // The property check returns early, so a payload carrying both keys sets
                // SubtitleProperty and starts no load.
                if (payload.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitleProperty)
                {
                    SubtitleProperty = subtitleProperty;
                    return;
                }

                // 字幕项初始化（仅切换字幕时触发）
                if (payload.GetValueOrDefault("SubtitleItem") is SubtitleItemModel subtitleItem)
                {
                    SubtitleItem = subtitleItem;
                    // Cancelling before the new load starts makes the previous load stop at its
                    // next token check instead of overwriting this item's data.
                    CancelLoad();
                    // The task is discarded; LoadEncodingAsync catches its own exceptions, so
                    // nothing reaches this caller.
                    _ = LoadEncodingAsync(_loadCts.Token);
                }
            }
        }

        /// <summary>
        /// 异步从接口加载支持编码列表，并设置初始选中
        /// </summary>
        private async Task LoadEncodingAsync(CancellationToken token)
        {
            // Set before the first request; the finally block clears it whether the load
            // completes, returns early or throws.
            await SetLoadingAsync(true);
            try
            {
                var json = await FbInterface.Subtitle_encoding_listAsync();
                // Token checks follow each network await, so a superseded load stops before
                // touching Encoding or SubtitleItem.
                if (token.IsCancellationRequested) return;
                var subtitleEncoding = IFHandle.Analyze<SubtitleEncodingModel>(json, out _);
                 if (subtitleEncoding is not null)
                 {
                     SubtitleEncodingItemModel selected = null!;
                     // Encoding and the IsSelected flags are changed on the dispatcher thread
                     // because the view binds to them.
                     await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                     {
                         Encoding = subtitleEncoding;
                         // 优先使用用户上次选择的编码
                         var encodeJson = UserInfoDatabase.GetItem("SubtitleEncode");
                         if (encodeJson is not null)
                         {
                             var encode = JsonOperation.DeserializeObject<SubtitleEncodingItemModel>(encodeJson);
                             // Finds the first group holding an item with the saved language, then
                             // selects both that group and the matching item. If the saved
                             // language is in no group, nothing is selected and the load ends at
                             // the check below without converting.
                             if (encode is not null && Encoding.list.FirstOrDefault(x => x.list.Any(y => y.language.Equals(encode.language))) is SubtitleEncodingItemModel encodeItem)
                             {
                                 if (encodeItem.list.FirstOrDefault(x => x.language.Equals(encode.language)) is SubtitleEncodingItemModel encoder)
                                 {
                                     encodeItem.IsSelected = encoder.IsSelected = true;
                                 }
                             }
                         }
                         else
                         {
                             // With no saved choice, the first group and its first item are
                             // selected; an empty list makes First throw, which the catch below
                             // absorbs.
                             Encoding.list.First().IsSelected = Encoding.list.First().list.First().IsSelected = true;
                         }
                         selected = Encoding.list.FirstOrDefault(x => x.IsSelected)?.list.FirstOrDefault(x => x.IsSelected)!;
                     });
                     // Returns when the load was superseded or no encoding ended up selected.
                     if (token.IsCancellationRequested || selected is null) return;

                     var sourceDownloadFilePath = SubtitleItem.Type == SubtitleType.OpenSubtitle ? FileHelper.CacheSubtitlePathFind(SubtitleItem.url) : SubtitleItem.url;
                    var convertJson = await FbInterface.Subtitle_convert_encodingAsync(selected.language, "zip_file", sourceDownloadFilePath);
                    if (token.IsCancellationRequested) return;
                    var convert = TryParseConvert(convertJson);
                    if (convert is not null)
                    {
                        // Fills the selected encoding with the converted text so the view shows
                        // its parsed lines.
                        ApplyEncodingContent(selected, convert);
                        if (!string.IsNullOrWhiteSpace(convert.srt_name))
                        {
                            SubtitleItem.srt_name = convert.srt_name;
                            SubtitleItem.upload_file_path = FileHelper.WriteSubtitleTmpCache(convert.srt_name, convert.srt_content);
                        }
                    }
                    else
                    {
                        ApplyEncodingContent(selected, null);
                    }
                }
            }
            catch
            {
                // 忽略取消或网络异常，保持界面稳定
            }
            finally
            {
                await SetLoadingAsync(false);
            }
        }

        /// <summary>
        /// 取消当前加载（切换字幕时快速取消）
        /// </summary>
        private void CancelLoad()
        {
            // The fresh source is swapped in before the old one is cancelled, so a load started
            // right after this call gets an uncancelled token.
            var old = Interlocked.Exchange(ref _loadCts, new CancellationTokenSource());
            try
            {
                old.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            old.Dispose();
        }

        /// <summary>
        /// 设置加载状态（若无 UI 线程则直接赋值）
        /// </summary>
        private Task SetLoadingAsync(bool value)
        {
            // Without a WPF Application the flag is set at once on the calling thread.
            if (System.Windows.Application.Current is null)
            {
                IsLoading = value;
                return Task.CompletedTask;
            }
            // Returns the dispatcher operation's task, so awaiting it waits until IsLoading has
            // actually changed.
            return System.Windows.Application.Current.Dispatcher.InvokeAsync(() => IsLoading = value).Task;
        }

        /// <summary>
        /// 将转换结果写入编码条目（支持跨线程修改 UI 模型）
        /// </summary>
        /// <param name="item">编码条目（包含 SrtModel 列表）</param>
        /// <param name="convert">转换结果 payload（可能为 null）</param>
        private static void ApplyEncodingContent(SubtitleEncodingItemModel item, SubtitleConvertModel convert)
        {
            var application = System.Windows.Application.Current;
            // On the UI thread the update runs inline; from another thread Invoke blocks until the
            // dispatcher has run it. With no Application at all, neither branch runs and the item
            // stays unchanged.
            if (application?.Dispatcher?.CheckAccess() == true)
            {
                // Whitespace-only srt_content counts as no result: Content becomes an empty list
                // and ContentText keeps its previous value.
                if (convert is not null && !string.IsNullOrWhiteSpace(convert.srt_content))
                {
                    item.ContentText = convert.srt_content;
                    item.Content = SubtitleOperation.ParseSrtLine(convert.srt_content);
                }
                else
                {
                    item.Content = new List<SrtModel>();
                }
                return;
            }

            application?.Dispatcher?.Invoke(() =>
            {
                if (convert is not null && !string.IsNullOrWhiteSpace(convert.srt_content))
                {
                    item.ContentText = convert.srt_content;
                    item.Content = SubtitleOperation.ParseSrtLine(convert.srt_content);
                }
                else
                {
                    item.Content = new List<SrtModel>();
                }
            });
        }

        private static SubtitleConvertModel TryParseConvert(string? json)
		{
            // The typed parse is accepted only when it yields non-blank srt_content; otherwise the
            // raw JSON is read directly below.
            var convert = IFHandle.Analyze<SubtitleConvertModel>(json, out _);
            if (convert is not null && !string.IsNullOrWhiteSpace(convert.srt_content))
            {
                return convert;
            }
			try
			{
                // A null or malformed json makes Parse throw, which the catch turns into null.
                var root = JObject.Parse(json!);
                // Reads from "data" when present, else from the root. Example:
                // {"data":{"srt_content":"1…","srt_name":"a.srt"}} and {"srt_content":"1…"} both
                // give content, the second with an empty srt_name. If "data" is a plain value
                // rather than an object, the cast yields null and the method returns null.
                var data = (root["data"] ?? root) as JObject;
                var srtContent = data?["srt_content"]?.ToString();
                if (string.IsNullOrWhiteSpace(srtContent))
                {
                    return null!;
                }

                return new SubtitleConvertModel()
                {
                    srt_content = srtContent,
                    srt_name = data?["srt_name"]?.ToString() ?? string.Empty,
                };
			}
			catch
			{
                return null!;
            }
		}
    }
}
