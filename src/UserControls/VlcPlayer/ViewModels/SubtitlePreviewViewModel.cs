/*
 * Loads a text preview for each subtitle the user picks and hands the chosen, possibly edited,
 * subtitle back to other views through Prism messages. A message carrying SubtitleProperty stores
 * the shared model that a later send writes into. A message carrying SubtitleItem cancels any
 * running load, then either reads the file directly or, for OpenSubtitle items, fetches a download
 * link, downloads the file and converts it to SRT text remotely. The send command copies Property
 * into SubtitleProperty, rewrites the temporary upload file and publishes the item to the subtitle
 * list. _loadCts is swapped on every selection, and the load checks its token after each await, so
 * a superseded load stops before writing results.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels
{
    class SubtitlePreviewViewModel : Prism.Mvvm.BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private int _countryIndex = 21;
        /// <summary>
        /// Backing field for Property, created on first read so the getter never returns null.
        /// </summary>
        private SubtitlePropertyModel _property;
        private bool _isLoading;
        /// <summary>
        /// Filled only from an incoming message, with no change notification; the send command does
        /// nothing while it is still null.
        /// </summary>
        public SubtitlePropertyModel SubtitleProperty { get; set; }
        /// <summary>
        /// Index into Country; the commands read Country[CountryIndex], so it must stay within that
        /// list's range.
        /// </summary>
        public int CountryIndex { get => _countryIndex; set => SetProperty(ref _countryIndex, value); }
        public SubtitlePropertyModel Property { get => _property ??= new SubtitlePropertyModel(); set => SetProperty(ref _property, value); }
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        /// <summary>
        /// Each pair's Key is written to an item's language and its Value to its lang.
        /// </summary>
        public List<KeyValuePair<string, string>> Country { get; set; } = App.GlobalVariable.SettingConstant.Country;
        /// <summary>
        /// Replaced by CancelLoad on each new selection; a load keeps the token of the instance
        /// current when it started.
        /// </summary>
        private CancellationTokenSource _loadCts = new CancellationTokenSource();

        public SubtitlePreviewViewModel(IEventAggregator eventAggregator, Prism.Services.Dialogs.IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            // Only messages whose key is this view model's key reach the handler, which runs on
            // the publisher's thread; passing false keeps a weak reference to the subscriber.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.SubtitlePreviewViewModel));
            // On unload, the running preview load is cancelled and the handler stops receiving
            // messages.
            UnloadedCommand = new DelegateCommand<object>(p =>
            {
                CancelLoad();
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            });
            SubtitleFunctionSwitchCommand = new DelegateCommand<object>(async p =>
            {
                if (SubtitleProperty != null)
                {
                // "Return" asks the player view to pop the subtitle panel and leaves the shared
                // data unchanged.
                if (p.Equals("Return"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>() { { "PopSubtitle", true } }));
                    SubtitleProperty.Content = SubtitleProperty.Content;
                }
                else if (Property.Content?.Count > 0)
                {
                    // A local subtitle takes its language from the picker, while OpenSubtitle
                    // items keep the language they came with.
                    if (Property.Item?.Type == SubtitleType.LocalSubtitle)
                    {
                        Property.Item.lang = Country[CountryIndex].Value;
                        Property.Item.language = Country[CountryIndex].Key;
                    }
                    // The shared model is updated before the temporary file is written, so
                    // listeners see the edited text and item.
                    SubtitleProperty.Item = Property.Item;
                    SubtitleProperty.ContentText = Property.ContentText;
                    SubtitleProperty.Content = Property.Content;
                    // The upload file is rewritten only when there is an item and the text is not
                    // blank.
                    if (Property.Item != null && !string.IsNullOrWhiteSpace(Property.ContentText))
                    {
                        await EnsureUploadTempFromContentAsync(Property.Item, Property.ContentText);
                    }
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoSubtitleLstViewModel, new Dictionary<string, object>() { { "SubtitleItem", SubtitleProperty.Item } }));
                }
                else
                {
                    SubtitleProperty.Content = SubtitleProperty.Content;
                }
                }
            });
            SubtitleTranscodeCommand = new DelegateCommand<object>(p =>
            {
                if (Property.Item?.Type == SubtitleType.LocalSubtitle)
                {
                    Property.Item.lang = Country[CountryIndex].Value;
                    Property.Item.language = Country[CountryIndex].Key;
                }
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>() { { "SubtitleSwitch", PrismManager.SubtitleTranscodeView }, { "SubtitleItem", Property.Item } }));
            });
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            var dictionary = message.Value;
            if (dictionary != null)
            {
                // If a message holds both keys, SubtitleProperty wins and the item is ignored.
                if (dictionary.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel renderView)
                {
                    SubtitleProperty = renderView;
                }
                else if (dictionary.GetValueOrDefault("SubtitleItem") is SubtitleItemModel item)
                {
                    // Cancel any preview still downloading, so an earlier selection cannot
                    // finish later and overwrite the item or the content of this one.
                    CancelLoad();
                    Property.Item = item;
                    if (Property.Item.Type == SubtitleType.OpenSubtitle)
                    {
                        // Started without awaiting; the token is read after CancelLoad has
                        // installed a fresh source.
                        _ = LoadOpenSubtitlePreviewAsync(_loadCts.Token);
                    }
                    else
                    {
                        // Any non-OpenSubtitle item is treated as a local file whose url is a
                        // path, read synchronously on the publisher's thread.
                        string text = File.ReadAllText(Property.Item.url);
                        ApplyPreviewContent(text);
                    }
                }
            }
        }

        /// <summary>
        /// Steps: fetch the download JSON, extract a link, download to the cache, convert with the
        /// user's chosen encoding, then apply the name, upload path and preview text.
        /// </summary>
        private async Task LoadOpenSubtitlePreviewAsync(CancellationToken token)
        {
            await SetLoadingAsync(true);
            try
            {
                if (token.IsCancellationRequested) return;

                // 使用 opensubtitles_download 下载并解压得到 srt 文本
                string downloadJson = await FbInterface.Opensubtitles_downloadAsync(Property.Item.sid);
                if (token.IsCancellationRequested) return;

                string link = TryParseDownloadLink(downloadJson);
                // Without a usable link the preview is left as it was.
                if (string.IsNullOrWhiteSpace(link)) return;

                Property.Item.url = link;
                // EnsureUploadTempFromContentAsync uses the same cache-path lookup to find this
                // download again.
                string localPath = FileHelper.CacheSubtitlePathFind(link);
                await FileHelper.FileDownload(link, localPath);
                if (token.IsCancellationRequested || !File.Exists(localPath)) return;

                // Defaults to UTF-8 unless the stored SubtitleEncode setting parses to a model.
                var encoding = "UTF-8";
                var lang = UserInfoDatabase.GetItem("SubtitleEncode");
                if (lang != null)
                {
                    var model = JsonOperation.DeserializeObject<SubtitleEncodingItemModel>(lang);
                    if (model != null)
                        encoding = model.language;
                }
                string convertJson = await FbInterface.Subtitle_convert_encodingAsync(encoding, "zip_file", localPath);
                if (token.IsCancellationRequested) return;

                var convert = TryParseConvert(convertJson);
                if (convert != null)
                {
                    ApplyConvertResult(Property.Item, convert);
                    ApplyPreviewContent(convert.srt_content);
                }
            }
            catch
            {
                // 静默失败，防止预览崩溃
            }
            finally
            {
                // Runs on every path, including early returns and swallowed exceptions, so the
                // spinner is always cleared.
                await SetLoadingAsync(false);
            }
        }

        private void CancelLoad()
        {
            // The new source is installed before the old one is cancelled and disposed, and a
            // second cancel of an already disposed source is ignored.
            var old = Interlocked.Exchange(ref _loadCts, new CancellationTokenSource());
            try { old.Cancel(); } catch (ObjectDisposedException) { }
            old.Dispose();
        }

        private Task SetLoadingAsync(bool value)
        {
            // Without a WPF application there is no dispatcher, so the flag is set directly.
            if (Application.Current == null)
            {
                IsLoading = value;
                return Task.CompletedTask;
            }
            return Application.Current.Dispatcher.InvokeAsync(() => IsLoading = value).Task;
        }

        /// <summary>
        /// 解析 Opensubtitles_download 的返回以获取真实可下载文件 url。
        /// 支持两种结构：
        ///  1) { "link": "https://..." }
        ///  2) { "code":..., "data": { "link": "https://...", ... } }
        /// </summary>
        private static string TryParseDownloadLink(string json)
        {
            // The helper's value is accepted only if it starts with "http", ignoring case;
            // otherwise the JSON is read by hand.
            var model = IFHandle.Analyze<string>(json, out _, "link");
            if (!string.IsNullOrWhiteSpace(model) && model.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return model;

            try
            {
                var root = JObject.Parse(json);
                var data = root["data"] ?? root;
                var link = data?["link"]?.ToString() ?? data?["url"]?.ToString();
                if (!string.IsNullOrWhiteSpace(link) && link.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    return link;
            }
            catch { }
            return null;
        }

        private void ApplyPreviewContent(string contentText)
        {
            // Null text is parsed as empty, but ContentText keeps the original value.
            var parsed = contentText ?? string.Empty;
            var stParsed = SubtitleOperation.ParseSrtLine(parsed);
            // Parsing runs on the calling thread; only the assignments are sent to the UI thread,
            // and Invoke waits for them to finish.
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                Property.ContentText = contentText;
                Property.Content = stParsed;
                RaisePropertyChanged(nameof(Property));
                return;
            }
            // When no application exists, nothing is assigned.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                Property.ContentText = contentText;
                Property.Content = stParsed;
                RaisePropertyChanged(nameof(Property));
            });
        }

        /// <summary>
        /// 解析 subtitle_convert_encoding 的返回以获取解压后的 SRT 文本与名称。
        /// 支持两种结构：
        ///  1) { "code":..., "data": { "srt_content": "...", "srt_name": "...", ... } }
        ///  2) 直接是对象 { "srt_content": "...", "srt_name": "..." }
        /// </summary>
        private static SubtitleConvertModel TryParseConvert(string json)
        {
            // The helper's result is accepted only when srt_content is not blank; otherwise the
            // JSON is parsed by hand from data or the root.
            var model = IFHandle.Analyze<SubtitleConvertModel>(json, out _, "");
            if (model != null && !string.IsNullOrWhiteSpace(model.srt_content))
                return model;

            try
            {
                var root = JObject.Parse(json);
                var data = root["data"] ?? root;
                var content = data?["srt_content"]?.ToString();
                if (string.IsNullOrWhiteSpace(content)) return null;
                return new SubtitleConvertModel
                {
                    srt_content = content,
                    srt_name = data?["srt_name"]?.ToString() ?? string.Empty
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// 写入临时 srt 供「发送」上载
        /// </summary>
        private static void ApplyConvertResult(SubtitleItemModel item, SubtitleConvertModel convert)
        {
            // Without a name neither srt_name nor upload_file_path is set, so the send path has to
            // work out the name itself.
            if (string.IsNullOrWhiteSpace(convert.srt_name)) return;

            item.srt_name = convert.srt_name;
            item.upload_file_path = FileHelper.WriteSubtitleTmpCache(convert.srt_name, convert.srt_content);
        }

        /// <summary>
        /// 发送按钮 → 确保上载临时文件为编辑后的 .srt
        /// </summary>
        private static async Task EnsureUploadTempFromContentAsync(SubtitleItemModel item, string content)
        {
            // With a known name, the edited content simply replaces the temporary file.
            string fileName = item.srt_name;

            if (string.IsNullOrWhiteSpace(fileName))
            {
                // For OpenSubtitle items the source is the cached download for the url; for others
                // the url itself is the path.
                string sourcePath = item.Type == SubtitleType.OpenSubtitle
                    ? (!string.IsNullOrWhiteSpace(item.url) ? FileHelper.CacheSubtitlePathFind(item.url) : null)
                    : item.url;
                if (!string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath))
                {
                    // This conversion always uses UTF-8 and serves only to learn srt_name; its
                    // text is discarded in favour of the edited content.
                    var convert = IFHandle.Analyze<SubtitleConvertModel>(
                        await FbInterface.Subtitle_convert_encodingAsync("UTF-8", "zip_file", sourcePath), out _, "");
                    if (convert != null && !string.IsNullOrWhiteSpace(convert.srt_name))
                    {
                        item.srt_name = convert.srt_name;
                        item.upload_file_path = FileHelper.WriteSubtitleTmpCache(convert.srt_name, content);
                    }
                }
                // If no name could be found, no upload file is written.
                return;
            }

            item.upload_file_path = FileHelper.WriteSubtitleTmpCache(fileName, content);
        }

        /// <summary>
        /// Bound by the view; created in the constructor.
        /// </summary>
        public DelegateCommand<object> UnloadedCommand { get; set; }
        public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }
        public DelegateCommand<object> SubtitleTranscodeCommand { get; set; }
    }
}
