/*
 * Drives a subtitle translation panel. Another view model publishes a MessageSentEvent keyed to
 * this one, carrying a SubtitlePropertyModel. That model is stored and used to resolve the source
 * subtitle id, the source language and the first target language, and it may start a translation
 * at once. A translation asks the service for a translated subtitle, downloads the returned SRT
 * and shows it as Content, keeping the new item pending until the panel is left without "Return".
 * SubtitleTranslateRules gates translations, and every path that begins one calls EndTranslate, as
 * unloading does.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Controls;
using static ObroLio.Resources.Extensions.PrismManager;
using static ObroLio.Resources.Interface.IFHandle;
using static System.Net.Mime.MediaTypeNames;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels
{
    internal class SubtitleTranslateViewModel : BindableBase
    {
        // SettingConstant is an instance member of App.GlobalVariable, read here unqualified
        private static SettingModel SettingConstant => App.GlobalVariable.SettingConstant;
        /// <summary>
        /// Set by each received message; ConfirmTranslatedSubtitle overwrites its Item, ContentText
        /// and Content, so after a commit it describes the translated subtitle.
        /// </summary>
        public SubtitlePropertyModel SubtitleProperty { get; set; }

        /// <summary>
        /// Pending translated item from the last successful Translate_V2; it is committed only when
        /// the panel is left with a parameter other than "Return".
        /// </summary>
        public SubtitleItemModel SubtitleItemTemp { get; set; }

        public List<SrtModel> Content
        {
            get => _content;
            set => SetProperty(ref _content, value);
        }

        /// <summary>
        /// Holds a Key of Country; Translate_V2 looks up its Value as the target code, so a value
        /// missing from Country makes First throw and ends as TranslateFailed.
        /// </summary>
        public string To
        {
            get => _to;
            set => SetProperty(ref _to, value);
        }

        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public bool IsSelecting
        {
            get => _isSelecting;
            set => SetProperty(ref _isSelecting, value);
        }

        public bool IsTranslating
        {
            get => _isTranslating;
            set => SetProperty(ref _isTranslating, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public string SourceLanguage
        {
            get => _sourceLanguage;
            set => SetProperty(ref _sourceLanguage, value);
        }

        /// <summary>
        /// Taken from settings when the view model is built; each Key is the language kept in To
        /// and in the item's language field, each Value the code sent to the translation service.
        /// </summary>
        public List<KeyValuePair<string, string>> Country { get; set; } = SettingConstant.Country;

        private readonly IEventAggregator _eventAggregator;

        private readonly IDialogService _dialog;

        public SubtitleTranslateViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            // Only messages keyed to this view model pass the filter; the false argument holds the
            // handler weakly, and PublisherThread runs it on whatever thread publishes.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                x => x.Key.Equals(ObroLio.Resources.Extensions.PrismManager.SubtitleTranslateViewModel));
            UnloadedCommand = new DelegateCommand<object>((p) =>
            {
                // Also releases the translation gate, so a translation still running at unload
                // does not leave it held.
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                SubtitleTranslateRules.EndTranslate();
            });
            SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // "Return" goes back without committing; any other parameter first commits a
                // pending translation, then switches the same way.
                if (p.Equals("Return"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(ObroLio.Resources.Extensions.PrismManager.SubtitleContentViewModel, new()
                    {
                        {"SubtitleSwitch", SubtitleControlView }
                    }));
                }
                else
                {
                    // Both a pending item and its SRT text must exist, which holds only after a
                    // Translate_V2 succeeded.
                    if (SubtitleItemTemp != null && !string.IsNullOrWhiteSpace(_translatedText))
                    {
                        if (Content?.Count > 0)
                        {
                            ConfirmTranslatedSubtitle();
                        }
                    }
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(ObroLio.Resources.Extensions.PrismManager.SubtitleContentViewModel, new()
                    {
                        {"SubtitleSwitch", SubtitleControlView }
                    }));
                }
            });
            SubtitleTranslateCommand = new DelegateCommand<object>((p) =>
            {
                // Bound to the language picker's SelectionChanged; only the first added item is
                // looked at.
                if (p is SelectionChangedEventArgs selection && selection.AddedItems.Count > 0)
                {
                    if (selection.AddedItems[0] is KeyValuePair<string, string> language &&
                        SubtitleTranslateRules.ShouldTranslateOnLanguagePicked(IsSelecting, To, language.Key))
                    {
                        IsSelecting = false;
                        // To is assigned before Translate_V2 runs, because that method reads it
                        // for the target.
                        To = language.Key;
                        Translate_V2();
                    }
                }
            });
        }

        /// <summary>
        /// 接收事件
        /// </summary>
        /// <param name="message"></param>
        private void OnMessageReceived(KeyDictionary message)
        {
            var dictionary = message.Value;
            if (dictionary == null) return;

            // A message containing "Unsubscribe" detaches this handler, whatever else it carries.
            if (dictionary.ContainsKey("Unsubscribe"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                SubtitleTranslateRules.EndTranslate();
                return;
            }

            if (dictionary.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitleProperty)
            {
                // The task is discarded; ApplySubtitlePropertyAsync contains no await, so it
                // completes on this thread before the handler returns.
                _ = ApplySubtitlePropertyAsync(subtitleProperty);
            }
        }

        public DelegateCommand<object> UnloadedCommand { get; set; }

        public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }

        public DelegateCommand<object> SubtitleTranslateCommand { get; set; }

        /// <summary>
        /// 全量转换
        /// </summary>
        private async void Translate()
        {
            string? strContent = SubtitleProperty.ContentText;
            if (strContent != null)
            {
                Progress = 0;
                IsTranslating = true;
                List<string> contents = new();
                while (strContent.Length > 0)
                {
                    // With fewer than 4500 characters left, the remainder becomes the last chunk
                    // and the loop ends.
                    if (strContent.Length < 4500)
                    {
                        contents.Add(strContent);
                        strContent = string.Empty;
                    }
                    else
                    {
                        var regStr = SubtitleOperation.ParseSrtRegular(strContent.Substring(0, 4500));
                        if (regStr.Count > 1)
                        {
                            // Takes the match before the last occurrence of the final match in the
                            // 4500-character window, so the cut falls at an earlier boundary than
                            // the last one found.
                            var marker = regStr[regStr.LastIndexOf(regStr.Last()) - 1];
                            var mark = strContent.LastIndexOf(marker) + marker.Length;
                            // Skips the line breaks after the marker so the next chunk starts on
                            // text.
                            while (strContent[mark] == '\r' || strContent[mark] == '\n')
                            {
                                mark++;
                            }
                            contents.Add(strContent.Substring(0, mark));
                            strContent = strContent.Substring(mark, strContent.Length - mark);
                        }
                    }
                }

                List<Task> tasks = new();
                double count = 0;
                for (int i = 0; i < contents.Count; i++)
                {
                    // Copied per iteration so each task writes its own slot, and results keep
                    // chunk order whatever order the tasks finish in.
                    int index = i;
                    Task t = Task.Run(async () =>
                    {
                        contents[index] = await FbInterface.Subtitle_transAsync(contents[index], SubtitleProperty.Item.lang, Country.First(x => x.Key.Equals(To)).Value);
                        // Each finished chunk adds an equal share; with 4 chunks Progress goes 25,
                        // 50, 75, 100.
                        Progress = ++count * 100 / contents.Count;
                    });
                    tasks.Add(t);
                }
                await Task.WhenAll(tasks).ContinueWith(t =>
                {
                    // strContent is empty after the splitting loop, so this rebuilds only the
                    // translated text.
                    foreach (var str in contents)
                    {
                        strContent += str;
                    }
                    Content = SubtitleOperation.ParseSrtLine(strContent);
                });
                IsTranslating = false;
            }
        }

        /// <summary>
        /// 同步字幕
        /// </summary>
        /// <param name="subtitleProperty"></param>
        private async Task ApplySubtitlePropertyAsync(SubtitlePropertyModel subtitleProperty)
        {
            SubtitleProperty = subtitleProperty;
            ErrorMessage = null;
            var item = subtitleProperty.Item;
            // Decides from the original subtitle's url and language whether the received item is
            // itself a translation; the source id and language below depend on this flag.
            _alreadyTranslated = SubtitleTranslateRules.IsTranslatedSubtitle(item?.org_subtitle?.url, item?.org_subtitle?.language);
            _sourceSid = SubtitleTranslateRules.ResolveSourceSid(item?.sid ?? 0, item?.org_subtitle?.sid ?? 0, _alreadyTranslated);
            _sourceLang = SubtitleTranslateRules.ResolveSourceLang(item?.lang, item?.org_subtitle?.lang, _alreadyTranslated);
            // For an already translated item the panel shows the original's language, falling back
            // to the item's own.
            SourceLanguage = _alreadyTranslated ? (item?.org_subtitle?.language ?? item?.language) : item?.language;
            var defaultTarget = SettingConstant.Country[SettingConstant.CountryIndex].Key;
            // When the rules return null, the target is the language chosen by CountryIndex in
            // settings.
            To = SubtitleTranslateRules.ResolveInitialTargetLanguage(_alreadyTranslated, item?.language, defaultTarget) ?? defaultTarget;
            // Prefers already parsed lines; otherwise parses ContentText, and ??= writes an empty
            // string back into the property when it was null.
            Content = subtitleProperty.Content?.Count > 0 ? subtitleProperty.Content :
                SubtitleOperation.ParseSrtLine(subtitleProperty.ContentText ??= string.Empty);
            if (SubtitleTranslateRules.ShouldAutoTranslateOnOpen(SourceLanguage, To, _sourceSid, _alreadyTranslated))
            {
                Translate_V2();
            }
        }

        private void ConfirmTranslatedSubtitle()
        {
            if (SubtitleItemTemp == null || string.IsNullOrWhiteSpace(_translatedText) || Content == null)
            {
                return;
            }
            // Must run before SubtitleProperty.Item is replaced below, since it reads the current
            // item as the original; in the other order the translated item would point at itself.
            AttachOriginalSubtitle(SubtitleItemTemp);
            SubtitleItemTemp.Type = SubtitleType.Subtitle;
            if (string.IsNullOrWhiteSpace(SubtitleItemTemp.language))
            {
                SubtitleItemTemp.language = To;
            }
            if (SubtitleProperty != null)
            {
                SubtitleProperty.Item = SubtitleItemTemp;
                SubtitleProperty.ContentText = _translatedText;
                SubtitleProperty.Content = Content;
            }
            // The content view model receives the item, the raw SRT text and the parsed lines; the
            // list view model receives only the item.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(ObroLio.Resources.Extensions.PrismManager.SubtitleContentViewModel, new()
            {
                { "Item", SubtitleItemTemp },
                { "ContentText", _translatedText },
                { "Content", Content },
            }));
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(ObroLio.Resources.Extensions.PrismManager.VideoSubtitleLstViewModel, new()
            {
                { "TranslatedSubtitle", SubtitleItemTemp },
            }));
        }

        /// <summary>
        /// Fills srt_info from the response's own fields only where it is empty; with srt_info.sid
        /// 0, a sid of "123" gives 123, while "abc" or "0" leave 0.
        /// </summary>
        private static void EnsureTranslatedItem(Srt_infoModel item, string language, string lang)
        {
            item.srt_info ??= new SubtitleItemModel();
            if (item.srt_info.sid == 0 && int.TryParse(item.sid, out var sid) && sid > 0)
            {
                item.srt_info.sid = sid;
            }
            if (string.IsNullOrWhiteSpace(item.srt_info.url))
            {
                item.srt_info.url = item.srt_url;
            }
            if (string.IsNullOrWhiteSpace(item.srt_info.language))
            {
                item.srt_info.language = language;
            }
            if (string.IsNullOrWhiteSpace(item.srt_info.lang))
            {
                item.srt_info.lang = lang;
            }
            item.srt_info.Type = SubtitleType.Subtitle;
        }

        /// <summary>
        /// An existing org_subtitle is kept, so translating a translation still points at the first
        /// original and not at the one in between.
        /// </summary>
        private void AttachOriginalSubtitle(SubtitleItemModel translated)
        {
            var original = SubtitleProperty?.Item;
            if (original == null)
            {
                return;
            }
            translated.org_subtitle = original.org_subtitle ?? new OrgSubtitleModel
            {
                sid = original.sid,
                lang = original.lang,
                language = original.language,
                url = original.url
            };
        }

        private async void Translate_V2()
        {
            if (!SubtitleTranslateRules.CanStartTranslate(IsTranslating))
            {
                return;
            }
            // From here on every exit must call EndTranslate; the early return below and the
            // finally block both do.
            if (!SubtitleTranslateRules.TryBeginTranslate())
            {
                return;
            }
            // A positive source id is required; ResolveSourceSid sets it when a message arrives.
            if (SubtitleProperty?.Item == null || string.IsNullOrWhiteSpace(To) || _sourceSid <= 0)
            {
                SubtitleTranslateRules.EndTranslate();
                return;
            }
            Progress = 0;
            IsTranslating = true;
            ErrorMessage = null;
            try
            {
                var toCode = Country.First(x => x.Key.Equals(To)).Value;
                var rsp = await FbInterface.Subtitle_trans_V2Async(_sourceSid.ToString(), _sourceLang ?? SubtitleProperty.Item.lang, toCode, To);
                var item = Analyze<Srt_infoModel>(rsp, out var rspCodeMsg);
                if (item != null && !string.IsNullOrWhiteSpace(item.srt_url))
                {
                    var rspSrt = await ApiGetRequestAsync(item.srt_url);
                    var srtText = rspSrt;
                    // Gives the item To as language and the target code as lang when the response
                    // left them empty.
                    EnsureTranslatedItem(item, To, toCode);
                    var parsed = SubtitleOperation.ParseSrtLine(srtText);
                    // Download and parsing stay off the dispatcher; only the bound state is
                    // assigned on it.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        SubtitleItemTemp = item.srt_info;
                        AttachOriginalSubtitle(SubtitleItemTemp);
                        _translatedText = srtText;
                        Content = parsed;
                        ErrorMessage = null;
                    });
                }
                else
                {
                    // A missing item or srt_url shows a message the rules pick from the server
                    // msg, with TranslateFailed as fallback; any exception shows TranslateFailed.
                    SetErrorMessage(SubtitleTranslateRules.ResolveErrorMessage(rspCodeMsg.msg, Lang.TranslateFailed));
                }
            }
            catch
            {
                SetErrorMessage(Lang.TranslateFailed);
            }
            finally
            {
                IsTranslating = false;
                SubtitleTranslateRules.EndTranslate();
            }
        }

        private void SetErrorMessage(string message)
        {
            // On the UI thread the message is set directly, otherwise it is queued without
            // waiting; with no Application.Current the null-conditional chain skips both and
            // nothing is set.
            if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == true)
            {
                ErrorMessage = message;
            }
            else
            {
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => ErrorMessage = message);
            }
        }

        private List<SrtModel> _content;

        private string _to;

        private double _progress;

        private bool _isSelecting;

        private bool _isTranslating;

        private string _errorMessage;

        private string _sourceLanguage;

        /// <summary>
        /// Source subtitle id; zero or less makes Translate_V2 return without calling the service.
        /// </summary>
        private int _sourceSid;

        private string _sourceLang;

        private bool _alreadyTranslated;

        /// <summary>
        /// Raw SRT text of the last successful translation; with SubtitleItemTemp it decides
        /// whether leaving the panel commits.
        /// </summary>
        private string _translatedText;
    }
}
