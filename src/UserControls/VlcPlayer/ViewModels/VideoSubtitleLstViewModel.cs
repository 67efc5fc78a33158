/*
 * Backs the subtitle list panel of the VLC player: it loads the current file's online subtitle
 * groups, lets the user browse and page OpenSubtitle search results, uploads external subtitle
 * files, records votes, and sends the chosen subtitle's text to SubtitleContentViewModel. It talks
 * to other view models only through Prism MessageSentEvent messages keyed by PrismManager names. A
 * FileInfo plus VideoInfo message starts ReloadOnlineSubtitlesAsync. That method fetches the
 * server list and the "my subtitles" list, adds an offline group, rebinds through
 * BindSubtitleList, and then picks a subtitle to select. Upload, translation and refresh flows all
 * end by reloading and marking one item selected. The _reloadGeneration counter and file-id checks
 * discard results from reloads that a newer file or request has overtaken.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels;

internal class VideoSubtitleLstViewModel : BindableBase
{
    /// <summary>
    /// Guards the reads and writes of _activeInstance in GetOrCreate and in the constructor.
    /// </summary>
    private static readonly object ActiveLock = new();
    /// <summary>
    /// The one instance meant to keep its event subscription. Any other instance that receives the
    /// "Unsubscribe" broadcast compares itself with this field and detaches.
    /// </summary>
    private static VideoSubtitleLstViewModel? _activeInstance;
    private readonly IEventAggregator _eventAggregator;
    private readonly IDialogService _dialog;
    /// <summary>
    /// Offline download record for the current file and quality, resolved again on every FileInfo
    /// message. When it is set, a reload appends an "Offline" group and may apply that group's
    /// selected subtitle. PersistOfflineSubtitleSelection also writes the chosen file name and
    /// language back to it.
    /// </summary>
    private DownloadModel? _offlineDownload;
    /// <summary>
    /// Subtitle that an upload, translation or refresh flow wants selected. A reload puts it at the
    /// top of My Subtitles when the server lists don't contain it yet, and uses it to find what to
    /// select. Only a change of file clears it.
    /// </summary>
    private SubtitleItemModel? _pendingTranslatedItem;
    /// <summary>
    /// Incremented for each reload started by a FileInfo message. Every reload keeps the value it
    /// began with and returns after any await once the field has moved on. Example: reload 3 is
    /// still waiting for the server list when reload 4 starts, so reload 3 returns at its first
    /// check and binds nothing.
    /// </summary>
    private int _reloadGeneration;
    /// <summary>
    /// oss_fid of the file whose FileInfo-triggered reload is still running, or 0 when none is.
    /// Repeated FileInfo messages for that file skip starting another reload. Only the reload that
    /// still owns the current generation resets it in its finally block.
    /// </summary>
    private int _reloadInFlightOssFid;
    /// <summary>
    /// True while the first OpenSubtitle sidebar is being built. The IsSelected changes made during
    /// that build must not start per-language searches in the handler attached by
    /// SubscribeOpenSubtitleLanguageSelection.
    /// </summary>
    private bool _isInitializingOpenSubtitle;
    /// <summary>
    /// Language pair last picked from the "More" list. It is passed to BuildSidebarLanguages so the
    /// sidebar built later can include it.
    /// </summary>
    private KeyValuePair<string, string>? _lastOpenSubtitleLanguage;

    /// <summary>返回当前活跃实例；若无则创建</summary>
    public static VideoSubtitleLstViewModel GetOrCreate(IEventAggregator eventAggregator, IDialogService dialog)
    {
        // The constructor takes ActiveLock again while this thread already holds it. Monitor locks
        // are reentrant on the same thread, so creating the instance here does not block. When an
        // instance already exists, the arguments are not used.
        lock (ActiveLock)
        {
            if (_activeInstance != null) return _activeInstance;
            _activeInstance = new VideoSubtitleLstViewModel(eventAggregator, dialog);
            return _activeInstance;
        }
    }

    private FileInfoModel? _fileInfo;
    /// <summary>
    /// File whose subtitles are shown. Commands and message handlers dereference it directly, so
    /// they expect a FileInfo message to have arrived before the user acts.
    /// </summary>
    public FileInfoModel? FileInfo
    {
        get => _fileInfo;
        set => SetProperty(ref _fileInfo, value);
    }

    public QualityItemModel? _videoInfo;
    /// <summary>
    /// Quality entry paired with FileInfo. The two together resolve the offline download record.
    /// </summary>
    public QualityItemModel? VideoInfo
    {
        get => _videoInfo;
        set => SetProperty(ref _videoInfo, value);
    }

    private SubtitleModel? _subtitle;
    public SubtitleModel? Subtitle
    {
        // The getter creates an empty SubtitleModel on first read, so callers never get null. It
        // assigns the field directly, so no change notification is raised for that creation.
        get => _subtitle ??= new SubtitleModel();
        set => SetProperty(ref _subtitle, value);
    }

    /// <summary>
    /// Display name to language code pairs. OpenSubtitleLstToSubtitleLst turns a result's code into
    /// a display name by taking the first pair whose code matches exactly, so list order decides
    /// the name. When nothing matches, the default pair has a null Key and the raw code is kept.
    /// ResolveCodeFromLanguageName uses the same list to go from a group name back to a code.
    /// </summary>
    public List<KeyValuePair<string, string>> Country { get; set; } = new()
    {
        new KeyValuePair<string, string>("Afrikaans", "af"),
        new KeyValuePair<string, string>("Aghem", "agq"),
        new KeyValuePair<string, string>("Akan", "ak"),
        new KeyValuePair<string, string>("Albanian", "sq"),
        new KeyValuePair<string, string>("Amharic", "am"),
        new KeyValuePair<string, string>("Arabic", "ar"),
        new KeyValuePair<string, string>("Armenian", "hy"),
        new KeyValuePair<string, string>("Assamese", "as"),
        new KeyValuePair<string, string>("Asu", "asa"),
        new KeyValuePair<string, string>("Azerbaijani", "az"),
        new KeyValuePair<string, string>("Bambara", "bm"),
        new KeyValuePair<string, string>("Basque", "eu"),
        new KeyValuePair<string, string>("Belarusian", "be"),
        new KeyValuePair<string, string>("Bemba", "bem"),
        new KeyValuePair<string, string>("Bena", "bez"),
        new KeyValuePair<string, string>("Bengali", "bn"),
        new KeyValuePair<string, string>("Bodo", "brx"),
        new KeyValuePair<string, string>("Bosnian", "bs"),
        new KeyValuePair<string, string>("Breton", "br"),
        new KeyValuePair<string, string>("Bulgarian", "bg"),
        new KeyValuePair<string, string>("Burmese", "my"),
        new KeyValuePair<string, string>("Catalan", "ca"),
        new KeyValuePair<string, string>("Central Atlas Tamazight", "tzm"),
        new KeyValuePair<string, string>("Cherokee", "chr"),
        new KeyValuePair<string, string>("Chiga", "cgg"),
        new KeyValuePair<string, string>("Chinese (Simplified)", "zh-CN"),
        new KeyValuePair<string, string>("Chinese (Traditional)", "zh-TW"),
        new KeyValuePair<string, string>("Cornish", "kw"),
        new KeyValuePair<string, string>("Croatian", "hr"),
        new KeyValuePair<string, string>("Czech", "cs"),
        new KeyValuePair<string, string>("Danish", "da"),
        new KeyValuePair<string, string>("Duala", "dua"),
        new KeyValuePair<string, string>("Dutch", "nl"),
        new KeyValuePair<string, string>("Dzongkha", "dz"),
        new KeyValuePair<string, string>("Embu", "ebu"),
        new KeyValuePair<string, string>("English", "en"),
        new KeyValuePair<string, string>("Esperanto", "eo"),
        new KeyValuePair<string, string>("Estonian", "et"),
        new KeyValuePair<string, string>("Ewe", "ee"),
        new KeyValuePair<string, string>("Ewondo", "ewo"),
        new KeyValuePair<string, string>("Faroese", "fo"),
        new KeyValuePair<string, string>("Filipino", "fil"),
        new KeyValuePair<string, string>("Finnish", "fi"),
        new KeyValuePair<string, string>("French", "fr"),
        new KeyValuePair<string, string>("Fulah", "ff"),
        new KeyValuePair<string, string>("Galician", "gl"),
        new KeyValuePair<string, string>("Ganda", "lg"),
        new KeyValuePair<string, string>("Georgian", "ka"),
        new KeyValuePair<string, string>("German", "de"),
        new KeyValuePair<string, string>("Greek", "el"),
        new KeyValuePair<string, string>("Gujarati", "gu"),
        new KeyValuePair<string, string>("Gusii", "guz"),
        new KeyValuePair<string, string>("Hausa", "ha"),
        new KeyValuePair<string, string>("Hebrew", "he"),
        new KeyValuePair<string, string>("Hindi", "hi"),
        new KeyValuePair<string, string>("Hebrew", "iw"),
        new KeyValuePair<string, string>("Hindi", "hi"),
        new KeyValuePair<string, string>("Hungarian", "hu"),
        new KeyValuePair<string, string>("Icelandic", "is"),
        new KeyValuePair<string, string>("Igbo", "ig"),
        new KeyValuePair<string, string>("Indonesian", "in"),
        new KeyValuePair<string, string>("Irish", "ga"),
        new KeyValuePair<string, string>("Italian", "it"),
        new KeyValuePair<string, string>("Jola-Fonyi", "dyo"),
        new KeyValuePair<string, string>("Kabuverdianu", "kea"),
        new KeyValuePair<string, string>("Kabyle", "kab"),
        new KeyValuePair<string, string>("Kalaallisut", "kl"),
        new KeyValuePair<string, string>("Kamba", "kam"),
        new KeyValuePair<string, string>("Kannada", "kn"),
        new KeyValuePair<string, string>("Kurdish (Kurmanji)", "ku"),
        new KeyValuePair<string, string>("Kurdish (Sorani)", "ckb"),
        new KeyValuePair<string, string>("Kashmiri", "ks"),
        new KeyValuePair<string, string>("Kazakh", "kk"),
        new KeyValuePair<string, string>("Khmer", "km"),
        new KeyValuePair<string, string>("Kikuyu", "ki"),
        new KeyValuePair<string, string>("Kinyarwanda", "rw"),
        new KeyValuePair<string, string>("Korean", "ko"),
        new KeyValuePair<string, string>("Koyra Chiini", "khq"),
        new KeyValuePair<string, string>("Kwasio", "nmg"),
        new KeyValuePair<string, string>("Lakota", "lkt"),
        new KeyValuePair<string, string>("Lao", "lo"),
        new KeyValuePair<string, string>("Latvian", "lv"),
        new KeyValuePair<string, string>("Lingala", "ln"),
        new KeyValuePair<string, string>("Lithuanian", "lt"),
        new KeyValuePair<string, string>("Luba-Katanga", "lu"),
        new KeyValuePair<string, string>("Macedonian", "mk"),
        new KeyValuePair<string, string>("Machame", "jmc"),
        new KeyValuePair<string, string>("Makonde", "kde"),
        new KeyValuePair<string, string>("Malagasy", "mg"),
        new KeyValuePair<string, string>("Malay", "ms"),
        new KeyValuePair<string, string>("Malayalam", "ml"),
        new KeyValuePair<string, string>("Maltese", "mt"),
        new KeyValuePair<string, string>("Manx", "gv"),
        new KeyValuePair<string, string>("Marathi", "mr"),
        new KeyValuePair<string, string>("Masai", "mas"),
        new KeyValuePair<string, string>("Meru", "mer"),
        new KeyValuePair<string, string>("Mongolian", "mn"),
        new KeyValuePair<string, string>("Morisyen", "mfe"),
        new KeyValuePair<string, string>("Mundang", "mua"),
        new KeyValuePair<string, string>("Nama", "naq"),
        new KeyValuePair<string, string>("Nepali", "ne"),
        new KeyValuePair<string, string>("Ngomba", "jgo"),
        new KeyValuePair<string, string>("North Ndebele", "nd"),
        new KeyValuePair<string, string>("Norwegian Bokmål", "nb"),
        new KeyValuePair<string, string>("Norwegian Nynorsk", "nn"),
        new KeyValuePair<string, string>("Nuer", "nus"),
        new KeyValuePair<string, string>("Nyankole", "nyn"),
        new KeyValuePair<string, string>("Oriya", "or"),
        new KeyValuePair<string, string>("Oromo", "om"),
        new KeyValuePair<string, string>("Pashto", "ps"),
        new KeyValuePair<string, string>("Persian", "fa"),
        new KeyValuePair<string, string>("Polish", "pl"),
        new KeyValuePair<string, string>("Portuguese", "pt"),
        new KeyValuePair<string, string>("Portuguese (BR)", "pb"),
        new KeyValuePair<string, string>("Punjabi", "pa"),
        new KeyValuePair<string, string>("Romanian", "ro"),
        new KeyValuePair<string, string>("Romansh", "rm"),
        new KeyValuePair<string, string>("Rundi", "rn"),
        new KeyValuePair<string, string>("Russian", "ru"),
        new KeyValuePair<string, string>("Samburu", "saq"),
        new KeyValuePair<string, string>("Sango", "sg"),
        new KeyValuePair<string, string>("Sangu", "sbp"),
        new KeyValuePair<string, string>("Sena", "she"),
        new KeyValuePair<string, string>("Serbian", "sr"),
        new KeyValuePair<string, string>("Shambala", "ksb"),
        new KeyValuePair<string, string>("Shona", "sn"),
        new KeyValuePair<string, string>("Sichuan Yi", "ii"),
        new KeyValuePair<string, string>("Sinhala", "si"),
        new KeyValuePair<string, string>("Slovak", "sk"),
        new KeyValuePair<string, string>("Slovenian", "sl"),
        new KeyValuePair<string, string>("Soga", "xog"),
        new KeyValuePair<string, string>("Somali", "so"),
        new KeyValuePair<string, string>("Spanish", "es"),
        new KeyValuePair<string, string>("Standard Moroccan Tamazight", "zgh"),
        new KeyValuePair<string, string>("Swahili", "sw"),
        new KeyValuePair<string, string>("Swedish", "sv"),
        new KeyValuePair<string, string>("Swiss German", "gsw"),
        new KeyValuePair<string, string>("Tachelhit", "shi"),
        new KeyValuePair<string, string>("Taita", "dav"),
        new KeyValuePair<string, string>("Tamil", "ta"),
        new KeyValuePair<string, string>("Tasawaq", "twq"),
        new KeyValuePair<string, string>("Telugu", "te"),
        new KeyValuePair<string, string>("Thai", "th"),
        new KeyValuePair<string, string>("Tibetan", "bo"),
        new KeyValuePair<string, string>("Tigrinya", "ti"),
        new KeyValuePair<string, string>("Tongan", "to"),
        new KeyValuePair<string, string>("Turkish", "tr"),
        new KeyValuePair<string, string>("Ukrainian", "uk"),
        new KeyValuePair<string, string>("Urdu", "ur"),
        new KeyValuePair<string, string>("Uyghur", "ug"),
        new KeyValuePair<string, string>("Uzbek", "uz"),
        new KeyValuePair<string, string>("Vai", "vai"),
        new KeyValuePair<string, string>("Vietnamese", "vi"),
        new KeyValuePair<string, string>("Vunjo", "vun"),
        new KeyValuePair<string, string>("Welsh", "cy"),
        new KeyValuePair<string, string>("Yangben", "yav"),
        new KeyValuePair<string, string>("Yoruba", "yo"),
        new KeyValuePair<string, string>("Zarma", "dje"),
        new KeyValuePair<string, string>("Zulu", "zu"),
        new KeyValuePair<string, string>("Japanese", "ja"),
    };

    /// <summary>
    /// Runs in this order: become the active instance, broadcast "Unsubscribe", then subscribe.
    /// Because the broadcast goes out before this instance subscribes, it never receives its own
    /// Unsubscribe message. The subscription runs handlers synchronously on the publishing thread,
    /// keeps only a weak reference to the handler, and filters on this view model's key, so only
    /// messages addressed to it arrive.
    /// </summary>
    public VideoSubtitleLstViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _eventAggregator = eventAggregator;
        _dialog = dialog;

        // The newest constructed instance always replaces the active one, even one created
        // directly rather than through GetOrCreate. It does so before Unsubscribe goes out, so
        // the older instance sees that it is no longer active and detaches.
        lock (ActiveLock)
        {
            _activeInstance = this;
        }

        //清除订阅
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
            new KeyDictionary(PrismManager.VideoSubtitleLstViewModel,
                new Dictionary<string, object> { { "Unsubscribe", null! } }));

        //订阅
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread,
            false,
            msg => msg.Key.Equals(PrismManager.VideoSubtitleLstViewModel));

        ////////////////////////////////////////////////////////////////////////////////
        // 命令初始化
        ////////////////////////////////////////////////////////////////////////////////
        UnloadedCommand = new DelegateCommand<object>(_ => { });

        //选项
        SubtitleOperationCommand = new DelegateCommand<object>(async p =>
        {
            // The first time the "OpenSubtitle" option opens, this loads the IMDb binding and the
            // page-1 search results for the language in the settings. Later opens reuse the cached
            // Subtitle.OpenSubtitle. The IMDb id is reduced to its digits by the regex, so
            // "tt1234567" becomes "1234567".
            if ($"{p}" == "OpenSubtitle")
            {
                Subtitle.IsMore = false;
                if (Subtitle.OpenSubtitle == null)
                {
                    // Set before any await so that the IsSelected assignments made while building
                    // the sidebar do not start extra language searches.
                    _isInitializingOpenSubtitle = true;
                    Subtitle.IsLoading = true;
                    //加载 imdb
                    var fileInfo = FileInfo;
                    // The binding is stored on the file so that paging, language switches and
                    // EnsureOpenSubtitleLanguageLoaded can reuse its imdb_id without fetching it
                    // again.
                    var imdbRes = await FbInterface.File_imdb_infoAsync(FileInfo.oss_fid);
                    fileInfo.bind_imdb_info = IFHandle.Analyze<ImdbBindInfoModel>(imdbRes, out var _)?.bind;

                    // Comes from the settings' language index, falling back to "en". It decides
                    // which sidebar group starts selected.
                    var langCode = GetCurrentOpenSubtitleLanguageCode();
                    var searchRes = await FbInterface.Opensubtitles_searchAsync(
                        Regex.Replace($"{FileInfo.bind_imdb_info?.imdb_id}", "[^0-9]+", ""), FileInfo.file_name, 1, 0,
                        0, langCode);
                    var openSubtitle =
                        IFHandle.Analyze<OpenSubtitleModel>(searchRes, out _);
                    // When the search result can't be parsed, OpenSubtitle stays null, so the next
                    // open retries the whole load. Meanwhile SubtitleLst is set to that null
                    // value.
                    if (openSubtitle != null)
                    {
                        // The search ran in one language, so mostly only the selected group gets
                        // items here. The other groups stay empty until they are selected and
                        // EnsureOpenSubtitleLanguageLoaded fills them.
                        var subtitlesItems = OpenSubtitleLstToSubtitleLst(openSubtitle);
                        Subtitle.OpenSubtitle = new SubtitleLstModel
                        {
                            srt_list = new ObservableCollection<SubtitleLangItemModel>(
                                BuildOpenSubtitleSidebar(subtitlesItems, langCode))
                        };
                    }

                    Subtitle.IsLoading = false;
                    _isInitializingOpenSubtitle = false;
                }

                // Only the displayed list changes. OnlineSubtitle is left intact, so
                // "OpenSubtitleBack" can restore it without another request.
                Subtitle.SubtitleLst = Subtitle.OpenSubtitle;
                Subtitle.IsOpenSubtitle = true;
            }
            else if ($"{p}" == "OpenSubtitleBack")
            {
                // Only acts while OpenSubtitle mode is showing. In online mode the back option
                // leaves the list unchanged.
                if (Subtitle.IsOpenSubtitle)
                {
                    Subtitle.SubtitleLst = Subtitle.OnlineSubtitle;
                    Subtitle.IsOpenSubtitle = false;
                }
            }
            else if ($"{p}" == "Subscene")
            {
                // Opens a web search in the default browser, using the file name up to its first
                // dot. For example, "Movie.Name.2019.mkv" gives the query "Movie". UseShellExecute
                // must be true for Process.Start to open an address on .NET Core.
                Process.Start(
                    new ProcessStartInfo(
                            $"https://subdl.com/search?query={FileInfo.file_name.Split('.')[0]}")
                        { UseShellExecute = true });
            }
            else if ($"{p}" == "GoogleSubtitle")
            {
                Process.Start(
                    new ProcessStartInfo(
                            $"https://www.google.com/search?q={FileInfo.file_name.Split('.')[0]}+filetype:srt")
                        { UseShellExecute = true });
            }
            else if ($"{p}" == "UploadSubtitle")
            {
                // Asks PlayerView to hide the subtitle popup before the modal file dialog opens.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.PlayerView,
                        new Dictionary<string, object> { { "PopSubtitle", false } }));
                OpenFileDialog fileDialog = new OpenFileDialog
                { Title = "Select subtitle file.", Filter = "Subtitle File (*.srt)|*.srt" };
                if (fileDialog.ShowDialog() == true)
                {
                    // The chosen file is not added to any list. It is only sent for preview. Its
                    // name is the text after the last backslash of the full path.
                    var itemModel = new SubtitleItemModel
                    {
                        Type = SubtitleType.LocalSubtitle, url = fileDialog.FileName,
                        name = fileDialog.FileName.Split('\\').LastOrDefault()
                    };
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                        new KeyDictionary(PrismManager.SubtitleContentViewModel,
                            new Dictionary<string, object>
                            {
                                { "SubtitleSwitch", PrismManager.SubtitlePreviewView },
                                { "SubtitleItem", itemModel }
                            }));
                }
            }
        });

        //预览
        SubtitleItemPreviewCommand = new DelegateCommand<object>(p =>
        {
            // Opens the vote view for an untranslated subtitle. OrgSubtitleItemPreviewCommand
            // sends the same message with IsTranslated set to true.
            if (p is SubtitleItemModel subtitleItemModel)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.PlayerView,
                        new Dictionary<string, object> { { "PopSubtitle", false } }));

                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "SubtitleSwitch", PrismManager.SubtitleVoteView },
                            { "SubtitleItem", subtitleItemModel },
                            { "IsTranslated", false }
                        }));
            }
        });

        //列表项点击
        ListViewItemMouseDownCommand = new DelegateCommand<object>(OnListViewItemMouseDown);

        //滚动更新
        ScrollChangedCommand = new DelegateCommand<object>(p =>
        {
            // Pages only in OpenSubtitle mode, only while no other load is running, and only when
            // the scroll position is at the bottom or the content does not fill the viewer.
            // IsLoading is the only guard against two page requests overlapping.
            if (Subtitle.IsOpenSubtitle == true && !Subtitle.IsLoading == true && p.IsScrollToBottomOrHasSpace())
            {
                if (p is ScrollChangedEventArgs args)
                {
                    if (args.OriginalSource is ScrollViewer scrollViewer)
                    {
                        #region OpenSubtitle

                        // The scrolled viewer's DataContext is the language group. Once a page
                        // comes back empty, IsLastPage stops any further requests for that group.
                        if (scrollViewer.DataContext is SubtitleLangItemModel subtitleLangItemModel &&
                            subtitleLangItemModel is { IsLastPage: false })
                        {
                            Subtitle.IsLoading = true;
                            // The page index is increased before the request goes out, so a failed
                            // or unparsed page still moves it forward. The search language comes
                            // from the group's display name, mapped back to a code through
                            // Country.
                            FbInterface.Opensubtitles_searchAsync(
                                    Regex.Replace($"{FileInfo.bind_imdb_info?.imdb_id}", "[^0-9]+", ""),
                                    FileInfo.file_name,
                                    ++subtitleLangItemModel.IndexPage, 0, 0,
                                    OpenSubtitleLanguageRules.ResolveCodeFromLanguageName(
                                        subtitleLangItemModel.language, Country))
                                .ContinueWith(t =>
                                {
                                    var openSubtitle =
                                        IFHandle.Analyze<OpenSubtitleModel>(t.Result, out var _);
                                    if (openSubtitle != null)
                                    {
                                        var subtitlesItems = OpenSubtitleLstToSubtitleLst(openSubtitle);
                                        // Results are appended on the UI thread because the
                                        // collection is bound to the list. An empty page marks the
                                        // group finished instead.
                                        if (subtitlesItems.Count > 0)
                                        {
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                subtitleLangItemModel.subtitles.AddRange(subtitlesItems);
                                            });
                                        }
                                        else
                                        {
                                            subtitleLangItemModel.IsLastPage = true;
                                        }
                                    }

                                    // Runs on the continuation's thread whether or not the page
                                    // parsed, so a failed page does not leave paging locked.
                                    Subtitle.IsLoading = false;
                                });
                        }

                        #endregion
                    }
                }
            }
        });

        //支持
        SubtitleSupportCommand = new DelegateCommand<object>(p =>
        {
            if (p is SubtitleItemModel subtitleItemModel)
            {
                // Toggles support. A subtitle the user already supports (status 1) sends 0 to
                // withdraw, and any other status sends 1. Local counters change only after the
                // server answers with code 1. Traced: status 0 becomes 1 with Support +1. Status 1
                // becomes 0 with Support −1. Status 2 (opposed) becomes 1 with Support +1 and
                // Oppose −1.
                FbInterface.File_subtitle_supportAsync(FileInfo.fid_original, FileInfo.uid_original,
                    subtitleItemModel.sid,
                    subtitleItemModel.Support_Status == 1 ? 0 : 1).ContinueWith(t =>
                {
                    var rest = IFHandle.Analyze<object>(t.Result, out var codeMsgModel);
                    if (codeMsgModel.code == 1)
                    {
                        if (subtitleItemModel.Support_Status == 0)
                        {
                            subtitleItemModel.Support_Status = 1;
                            subtitleItemModel.Support++;
                        }
                        else if (subtitleItemModel.Support_Status == 1)
                        {
                            subtitleItemModel.Support_Status = 0;
                            subtitleItemModel.Support--;
                        }
                        else
                        {
                            subtitleItemModel.Support_Status = 1;
                            subtitleItemModel.Support++;
                            subtitleItemModel.Oppose--;
                        }
                    }
                });
            }
        });

        //反对
        SubtitleOpposeCommand = new DelegateCommand<object>(p =>
        {
            if (p is SubtitleItemModel subtitleItemModel)
            {
                // Toggles opposition. Status 2 sends 0 to withdraw, and any other status sends 2.
                // After a code 1 reply: status 0 becomes 2 with Oppose +1. Status 1 becomes 2 with
                // Oppose +1 and Support −1. Status 2 becomes 0 with Oppose −1.
                FbInterface.File_subtitle_supportAsync(FileInfo.fid_original, FileInfo.uid_original,
                    subtitleItemModel.sid,
                    subtitleItemModel.Support_Status == 2 ? 0 : 2).ContinueWith(t =>
                {
                    var rest = IFHandle.Analyze<object>(t.Result, out var codeMsgModel);
                    if (codeMsgModel.code == 1)
                    {
                        if (subtitleItemModel.Support_Status == 0)
                        {
                            subtitleItemModel.Support_Status = 2;
                            subtitleItemModel.Oppose++;
                        }
                        else if (subtitleItemModel.Support_Status == 1)
                        {
                            subtitleItemModel.Support_Status = 2;
                            subtitleItemModel.Oppose++;
                            subtitleItemModel.Support--;
                        }
                        else
                        {
                            subtitleItemModel.Support_Status = 0;
                            subtitleItemModel.Oppose--;
                        }
                    }
                });
            }
        });

        //预览
        OrgSubtitleItemPreviewCommand = new DelegateCommand<object>(p =>
        {
            // Same as SubtitleItemPreviewCommand, except IsTranslated is true, so the vote view
            // treats the item as a translated subtitle.
            if (p is SubtitleItemModel subtitleItemModel)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.PlayerView,
                        new Dictionary<string, object> { { "PopSubtitle", false } }));

                //翻译预览
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "SubtitleSwitch", PrismManager.SubtitleVoteView },
                            { "SubtitleItem", subtitleItemModel },
                            { "IsTranslated", true }
                        }));
            }
        });
    }

    /// <summary>
    /// ListView 项点击处理：选中/取消选中字幕，或切换 OpenSubtitle 语言。
    /// 统一处理在线字幕、OpenSubtitle 和本地字幕三种来源。
    /// </summary>
    private void OnListViewItemMouseDown(object p)
    {
        // A SubtitleItemModel argument is a click on a subtitle row. A KeyValuePair argument is a
        // language chosen from the OpenSubtitle "More" list.
        if (p is SubtitleItemModel subtitleItem)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new KeyDictionary(PrismManager.PlayerView,
                    new Dictionary<string, object> { { "PopSubtitle", false } }));

            //SRT
            if (subtitleItem.Type == SubtitleType.Subtitle)
            {
                // Clicking the selected online subtitle again deselects it, tells
                // SubtitleContentViewModel to switch to no content, and asks the server to drop
                // it. The request is not awaited.
                if (subtitleItem.IsSelected)
                {
                    subtitleItem.IsSelected = false;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                        new KeyDictionary(PrismManager.SubtitleContentViewModel,
                            new Dictionary<string, object> { { "SubtitleSwitch", null! } }));

                    FbInterface.User_subtitle_selectAsync(subtitleItem.sid, FileInfo.oss_fid, "delete");
                }
                else
                {
                    // Selection compares items by reference. If the same subtitle appears in both
                    // My Subtitles and its language group, only the clicked copy is marked. The
                    // content download and the server "add" both start without waiting for each
                    // other.
                    if (Subtitle.OnlineSubtitle != null)
                    {
                        foreach (var subtitleLangItemModel in Subtitle.OnlineSubtitle.srt_list)
                        {
                            foreach (var itemModel in subtitleLangItemModel.subtitles)
                            {
                                itemModel.IsSelected = itemModel == subtitleItem;
                            }
                        }

                        IFHandle.ApiGetRequestAsync(subtitleItem.url).ContinueWith(t =>
                        {
                            PublishSubtitleContent(subtitleItem, t.Result);
                        });

                        FbInterface.User_subtitle_selectAsync(subtitleItem.sid, FileInfo.oss_fid, "add");
                    }
                }
            }

            //OpenSubtitle
            if (subtitleItem.Type == SubtitleType.OpenSubtitle)
            {
                // Clicking an OpenSubtitle result only opens its preview. It is selected later,
                // when a SubtitleItem message arrives and the upload flow in OnMessageReceived
                // runs.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "SubtitleSwitch", PrismManager.SubtitlePreviewView },
                            { "SubtitleItem", subtitleItem }
                        }));
            }

            //Local
            if (subtitleItem.Type == SubtitleType.LocalSubtitle)
            {
                // Deselecting a local subtitle clears the content. Unlike online subtitles, no
                // server call is made.
                if (subtitleItem.IsSelected)
                {
                    subtitleItem.IsSelected = false;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                        new KeyDictionary(PrismManager.SubtitleContentViewModel,
                            new Dictionary<string, object> { { "SubtitleSwitch", null! } }));
                }
                else
                {
                    if (Subtitle.OnlineSubtitle != null)
                    {
                        foreach (var subtitleLangItemModel in Subtitle.OnlineSubtitle.srt_list)
                        {
                            foreach (var itemModel in subtitleLangItemModel.subtitles)
                            {
                                itemModel.IsSelected = itemModel == subtitleItem;
                            }
                        }

                        // The file is read asynchronously and published when ready. The offline
                        // download record is updated right away, before the content finishes
                        // loading.
                        try
                        {
                            File.ReadAllTextAsync(subtitleItem.url).ContinueWith(t =>
                            {
                                PublishSubtitleContent(subtitleItem, t.Result);
                            });

                            PersistOfflineSubtitleSelection(subtitleItem);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        else if (p is KeyValuePair<string, string> country)
        {
            // Remembered so that the next sidebar build can include this language. An existing
            // group is matched by name, ignoring case. Setting its IsSelected also runs the
            // handler attached in SubscribeOpenSubtitleLanguageSelection.
            _lastOpenSubtitleLanguage = country;

            var hasKey = Subtitle.OpenSubtitle?.srt_list.FirstOrDefault(x =>
                x.language.Equals(country.Key, StringComparison.OrdinalIgnoreCase));
            if (hasKey is not null)
            {
                hasKey.IsSelected = true;
                // Returns at once when the group already has items. Otherwise it fetches page 1
                // for the language code.
                EnsureOpenSubtitleLanguageLoaded(hasKey, country.Value);
            }
            else
            {
                // With no group for this language, page 1 is searched and a new selected group is
                // placed before "More", after all other groups are deselected on the UI thread. If
                // the result can't be parsed, no group is added and only the loading flag is
                // cleared.
                Subtitle.IsLoading = true;
                //加载 imdb
                FbInterface.Opensubtitles_searchAsync(
                        Regex.Replace($"{FileInfo.bind_imdb_info?.imdb_id}", "[^0-9]+", ""), FileInfo.file_name, 1, 0,
                        0, OpenSubtitleLanguageRules.ResolveLanguageCode(country.Value))
                    .ContinueWith(t =>
                    {
                        var openSubtitle =
                            IFHandle.Analyze<OpenSubtitleModel>(t.Result, out _);
                        if (openSubtitle != null)
                        {
                            var subtitlesItems = OpenSubtitleLstToSubtitleLst(openSubtitle);

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (Subtitle.OpenSubtitle?.srt_list != null)
                                {
                                    foreach (var lang in Subtitle.OpenSubtitle.srt_list)
                                    {
                                        lang.IsSelected = false;
                                    }
                                }

                                var newLang = CreateOpenSubtitleLangItem(country.Key, subtitlesItems, true);
                                var insertIndex = OpenSubtitleLanguageRules.ResolveInsertIndexBeforeMore(
                                    Subtitle.OpenSubtitle?.srt_list.Select(x => x.language).ToList() ?? []);
                                Subtitle.OpenSubtitle?.srt_list.Insert(insertIndex, newLang);
                            });
                        }

                        Subtitle.IsLoading = false;
                    });
            }
        }
    }

    /// <summary>
    /// Reads the file synchronously. A blank or missing path publishes nothing.
    /// </summary>
    private void PublishLocalSubtitleContent(SubtitleItemModel subtitleItem)
    {
        if (string.IsNullOrWhiteSpace(subtitleItem.url) || !File.Exists(subtitleItem.url))
        {
            return;
        }

        var content = File.ReadAllText(subtitleItem.url);
        PublishSubtitleContent(subtitleItem, content);
    }

    /// <summary>
    /// Starts the async publish without awaiting it, so continuations and event handlers can call
    /// it as a plain method.
    /// </summary>
    private void PublishSubtitleContent(SubtitleItemModel subtitleItem, string contentText)
    {
        _ = PublishSubtitleContentAsync(subtitleItem, contentText);
    }

    /// <summary>
    /// 解析延迟秒数后再发布字幕内容到内容视图模型。
    /// </summary>
    private async Task PublishSubtitleContentAsync(SubtitleItemModel subtitleItem, string contentText)
    {
        // Because of ConfigureAwait(false), the SRT parsing below may run off the UI thread. Only
        // the publish is sent to the dispatcher. With no Application, for example during shutdown,
        // nothing is published.
        var delaySeconds = await SubtitleDelayHelper.ResolveDelaySecondsAsync(subtitleItem.sid).ConfigureAwait(false);
        var message = new Dictionary<string, object>
        {
            { "Item", subtitleItem },
            { "ContentText", contentText },
            { "Content", SubtitleOperation.ParseSrtLine(contentText) },
            { "ApplyDelay", delaySeconds }
        };

        Application.Current?.Dispatcher.Invoke(() =>
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new KeyDictionary(PrismManager.SubtitleContentViewModel, message));
        });
    }

    /// <summary>
    /// Returns false when there is no download, no online list, or an empty "Offline" group. The
    /// caller then falls back to auto-selection. When several groups are named "Offline", the last
    /// one is used.
    /// </summary>
    private bool TryApplyOfflineSubtitle(DownloadModel download)
    {
        if (download is null || Subtitle.OnlineSubtitle?.srt_list is null)
        {
            return false;
        }

        var offlineGroup = Subtitle.OnlineSubtitle.srt_list.LastOrDefault(x =>
            string.Equals(x.language, "Offline", StringComparison.OrdinalIgnoreCase));
        if (offlineGroup?.subtitles is not { Count: > 0 })
        {
            return false;
        }

        // ApplySelectedOfflineSubtitle marks the stored choice inside the online list. The first
        // item it marks in the group is the one published.
        DownloadSubtitleHelper.ApplySelectedOfflineSubtitle(Subtitle.OnlineSubtitle, download);
        var selected = offlineGroup.subtitles.FirstOrDefault(x => x.IsSelected);
        if (selected is null)
        {
            return false;
        }

        offlineGroup.IsSelected = true;
        PublishLocalSubtitleContent(selected);
        return true;
    }

    /// <summary>
    /// Prefers the record cached at the last FileInfo message. It stores only the file name, plus
    /// the language code taken from lang, or from language when lang is null, after normalization.
    /// </summary>
    private void PersistOfflineSubtitleSelection(SubtitleItemModel subtitleItem)
    {
        var download = _offlineDownload ??
                       DownloadSubtitleHelper.ResolveOfflineDownload(FileInfo, VideoInfo);
        if (download is null || string.IsNullOrWhiteSpace(subtitleItem.url))
        {
            return;
        }

        download.SubtitleFilename = Path.GetFileName(subtitleItem.url);
        download.SubtitleLanguage = DownloadSubtitleHelper.NormalizeLangCode(subtitleItem.lang ?? subtitleItem.language);
        DownloadDatabase.SetItem(download);
    }

    /// <summary>
    /// The checks run in a fixed order. A message carrying FileInfo and VideoInfo is handled as a
    /// file change and returns before any SubtitleItem, TranslatedSubtitle or refresh key in it is
    /// looked at.
    /// </summary>
    private void OnMessageReceived(KeyDictionary message)
    {
        var value = message.Value;
        if (value is null)
        {
            return;
        }

        if (value.ContainsKey("Unsubscribe"))
        {
            // Only instances that are no longer active detach. The active instance ignores the
            // broadcast it sent itself or received from a newer instance.
            if (!ReferenceEquals(_activeInstance, this))
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            return;
        }

        if (value.GetValueOrDefault("FileInfo") is FileInfoModel fileInfo &&
            value.GetValueOrDefault("VideoInfo") is QualityItemModel videoInfo)
        {
            // The file counts as changed when there was no file before, or when either oss_fid or
            // fid_original differs. The list is emptied at once and the pending subtitle dropped,
            // so nothing from the previous file stays visible or gets selected.
            var contextChanged = FileInfo == null
                || FileInfo.oss_fid != fileInfo.oss_fid
                || FileInfo.fid_original != fileInfo.fid_original;

            if (contextChanged)
            {
                _pendingTranslatedItem = null;
                Subtitle.OnlineSubtitle = new SubtitleLstModel
                {
                    srt_list = new ObservableCollection<SubtitleLangItemModel>()
                };
                Subtitle.SubtitleLst = Subtitle.OnlineSubtitle;
                RaisePropertyChanged(nameof(Subtitle));
            }

            FileInfo = fileInfo;
            VideoInfo = videoInfo;
            _offlineDownload = DownloadSubtitleHelper.ResolveOfflineDownload(fileInfo, videoInfo);

            // Skips the reload when the file is unchanged and either groups are already loaded or
            // a reload for this oss_fid is running. Example: two messages for oss_fid 42 arrive
            // close together. The first records 42 and starts a reload, and the second returns
            // here. An oss_fid of 0 never counts as in flight.
            var hasSubtitles = Subtitle.OnlineSubtitle?.srt_list?.Count > 0;
            var reloadInFlight = _reloadInFlightOssFid == fileInfo.oss_fid
                                 && fileInfo.oss_fid != 0;
            if (!contextChanged && (hasSubtitles || reloadInFlight))
            {
                return;
            }

            // With a pending subtitle, its sid (when positive) is the preferred selection and its
            // content is not republished. Without one, the reload may apply whatever it selects.
            var generation = ++_reloadGeneration;
            _reloadInFlightOssFid = fileInfo.oss_fid;
            _ = ReloadOnlineSubtitlesAsync(
                preferSelectSid: _pendingTranslatedItem?.sid > 0 ? _pendingTranslatedItem.sid : null,
                applySelectedContent: _pendingTranslatedItem is null,
                generation: generation);
            return;
        }

        // Rebinds the current groups without fetching anything.
        if (value.ContainsKey("ForceRebindUi"))
        {
            ForceRebindSubtitleList("msg-ForceRebindUi");
            return;
        }

        // Runs the translated-subtitle flow without awaiting it. The "RefreshSubtitleList" key
        // below reuses the same flow.
        if (value.GetValueOrDefault("TranslatedSubtitle") is SubtitleItemModel translatedItem)
        {
            _ = SelectTranslatedSubtitleAsync(translatedItem);
            return;
        }

        //字幕列表内点击
        if (value.GetValueOrDefault("SubtitleItem") is SubtitleItemModel subtitleItem)
        {
            // 1. 在线字幕
            if (subtitleItem.Type == SubtitleType.Subtitle)
            {
                // For an online subtitle, this only moves the selection mark to that instance. No
                // content is fetched and no server call is made.
                if (Subtitle.OnlineSubtitle != null)
                {
                    foreach (var subtitleLangItemModel in Subtitle.OnlineSubtitle.srt_list)
                    {
                        foreach (var itemModel in subtitleLangItemModel.subtitles)
                        {
                            itemModel.IsSelected = itemModel == subtitleItem;
                        }
                    }
                }
            }
            // 2. OpenSubtitle 字幕：上传后选中
            else if (subtitleItem.Type == SubtitleType.OpenSubtitle)
            {
                // An OpenSubtitle result is uploaded from its local file and then selected as a
                // server subtitle.
                var filePath = ResolveExternalUploadPath(subtitleItem);
                _ = UploadAndSelectExternalSubtitleAsync(subtitleItem, filePath);
            }
            // 3. 本地外挂字幕
            else if (subtitleItem.Type == SubtitleType.LocalSubtitle)
            {
                // When the file has an offline download, a local subtitle is only marked and saved
                // to that record. Otherwise it is uploaded like an OpenSubtitle file. This
                // resolves the record again rather than using _offlineDownload.
                if (DownloadSubtitleHelper.ResolveOfflineDownload(FileInfo, VideoInfo) is not null)
                {
                    if (Subtitle.OnlineSubtitle != null)
                    {
                        foreach (var subtitleLangItemModel in Subtitle.OnlineSubtitle.srt_list)
                        {
                            foreach (var itemModel in subtitleLangItemModel.subtitles)
                            {
                                itemModel.IsSelected = itemModel == subtitleItem;
                            }
                        }
                    }

                    PersistOfflineSubtitleSelection(subtitleItem);
                }
                else
                {
                    var filePath = ResolveExternalUploadPath(subtitleItem);
                    _ = UploadAndSelectExternalSubtitleAsync(subtitleItem, filePath);
                }
            }
        }
        // 4. 刷新云端列表（下载/上传后）
        else if (value.GetValueOrDefault("RefreshSubtitleList") is SubtitleItemModel refreshItem)
        {
            _ = SelectTranslatedSubtitleAsync(refreshItem);
        }
    }

    /// <summary>
    /// Tries candidates in order: a saved upload path that exists, then the temporary cache file
    /// named after srt_name, then the roaming "Subtitle" folder by name (OpenSubtitle items only),
    /// and finally url unchanged. That last value may not be a local file. The upload flow then
    /// returns because File.Exists fails.
    /// </summary>
    private static string ResolveExternalUploadPath(SubtitleItemModel item)
    {
        // 优先使用已经保存的临时文件路径
        if (!string.IsNullOrWhiteSpace(item.upload_file_path) && File.Exists(item.upload_file_path))
        {
            return item.upload_file_path;
        }

        // 按原名从临时目录查找
        if (!string.IsNullOrWhiteSpace(item.srt_name))
        {
            var tmpPath = Path.Combine(FileHelper.SubtitleTmpCacheDir, Path.GetFileName(item.srt_name));
            if (File.Exists(tmpPath))
            {
                return tmpPath;
            }
        }

        // OpenSubtitle 来源
        if (item.Type == SubtitleType.OpenSubtitle)
        {
            var osPath = Path.Combine(App.GlobalVariable.RoamingPath, "Subtitle", item.name ?? "");
            if (File.Exists(osPath))
            {
                return osPath;
            }
        }

        // 尝试按原始 url 作为本地路径
        return item.url;
    }

    /// <summary>
    /// Needs FileInfo and an existing file. The steps are: convert the encoding, clear all
    /// selection marks, get an imdb_id, refine the language code, upload, parse the new sid, then
    /// select and refresh. Any exception ends the flow quietly, and finally always clears
    /// IsLoading.
    /// </summary>
    private async Task UploadAndSelectExternalSubtitleAsync(SubtitleItemModel sourceItem, string filePath)
    {
        if (FileInfo is null || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return;
        }

        try
        {
            Subtitle.IsLoading = true;

            // 确保上传文件已转换为 UTF-8
            filePath = await EnsureConvertedUploadPathAsync(sourceItem, filePath);

            // 取消所有组的选中状态
            if (Subtitle.OnlineSubtitle?.srt_list != null)
            {
                // Clears every selection mark before the upload, so no old item stays marked if
                // the upload fails.
                foreach (var lang in Subtitle.OnlineSubtitle.srt_list)
                {
                    foreach (var item in lang.subtitles)
                    {
                        item.IsSelected = false;
                    }
                }
            }

            // 从 FileInfo 或 IMDB API 获取 imdb_id
            var imdbId = FileInfo.bind_imdb_info?.imdb_id;
            if (string.IsNullOrWhiteSpace(imdbId))
            {
                try
                {
                    var imdbRes = await FbInterface.File_imdb_infoAsync(FileInfo.oss_fid);
                    var imdbData = IFHandle.Analyze<ImdbBindInfoModel>(imdbRes, out _);
                    if (imdbData is not null)
                    {
                        imdbId = imdbData.bind?.imdb_id;
                        if (!string.IsNullOrWhiteSpace(imdbId))
                        {
                            FileInfo.bind_imdb_info = imdbData.bind;
                        }
                    }
                }
                catch (Exception)
                {
                    // IMDB 获取失败时忽略
                }
            }

            // A blank id becomes null, so the upload never sends whitespace as an id.
            if (string.IsNullOrWhiteSpace(imdbId))
            {
                imdbId = null;
            }

            var langCode = sourceItem.lang ?? string.Empty;
            var langName = sourceItem.language ?? string.Empty;

            // A Chinese code is refined from the display name. Code "zh" with name "Chinese
            // (Simplified)" becomes "zh-CN", and "zh-HK" with a name containing "traditional"
            // becomes "zh-TW". Names with neither word keep their code.
            if (langCode.Equals("zh", StringComparison.OrdinalIgnoreCase)
                || langCode.StartsWith("zh-", StringComparison.OrdinalIgnoreCase))
            {
                if (langName.Contains("simplified", StringComparison.OrdinalIgnoreCase))
                    langCode = "zh-CN";
                else if (langName.Contains("traditional", StringComparison.OrdinalIgnoreCase))
                    langCode = "zh-TW";
            }

            // Anything but a code 1 reply carrying a positive sid counts as a failed upload.
            var selectedItem = TryParseUploadedSubtitle(
                await FbInterface.Upload_subtitleAsync(
                    new FileInfo(filePath),
                    imdbId,
                    FileInfo.oss_fid,
                    langCode,
                    langName), out _, out _);

            if (selectedItem is not { sid: > 0 })
            {
                return;
            }

            // From here on, the uploaded item is handled as a server subtitle, so clicks and
            // selection treat it like any other online entry.
            selectedItem.Type = SubtitleType.Subtitle;
            await ExecuteSrtSelectAndRefreshAsync(selectedItem);
        }
        catch (Exception)
        {
        }
        finally
        {
            Subtitle.IsLoading = false;
        }
    }

    /// <summary>
    /// 确保上传文件位于字幕临时目录；否则转换编码后写入临时目录。
    /// </summary>
    private static async Task<string> EnsureConvertedUploadPathAsync(SubtitleItemModel sourceItem, string filePath)
    {
        // 判断是否已在字幕临时目录中（已经过转换）
        var fullPath = Path.GetFullPath(filePath);
        var tmpDir = Path.GetFullPath(FileHelper.SubtitleTmpCacheDir);
        if (fullPath.StartsWith(tmpDir, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(sourceItem.srt_name))
        {
            return filePath;
        }

        // 已有转换后的路径
        if (!string.IsNullOrWhiteSpace(sourceItem.upload_file_path) &&
            File.Exists(sourceItem.upload_file_path) &&
            Path.GetFullPath(sourceItem.upload_file_path).StartsWith(tmpDir, StringComparison.OrdinalIgnoreCase))
        {
            return sourceItem.upload_file_path;
        }

        // 对不在缓存目录中的文件执行转换
        var convertRes = await FbInterface.Subtitle_convert_encodingAsync(
            "UTF-8", "zip_file", filePath);
        var convertModel = IFHandle.Analyze<SubtitleConvertModel>(convertRes, out _);

        if (convertModel is not null &&
            !string.IsNullOrWhiteSpace(convertModel.srt_name) &&
            !string.IsNullOrWhiteSpace(convertModel.srt_content))
        {
            sourceItem.srt_name = convertModel.srt_name;
            sourceItem.upload_file_path = FileHelper.WriteSubtitleTmpCache(
                convertModel.srt_name, convertModel.srt_content);
            return sourceItem.upload_file_path;
        }

        return filePath;
    }

    /// <summary>
    /// code stays −1 when the text is blank, isn't JSON, or has no code field. "data" may be an
    /// object or a JSON string holding an object. An array or null is rejected. The node read is
    /// subtitle_info, then srt_info, then data itself. A subtitle_info that exists but isn't an
    /// object gives null instead of falling through to srt_info.
    /// </summary>
    private static SubtitleItemModel? TryParseUploadedSubtitle(
        string uploadResult, out int code, out string? msg)
    {
        code = -1;
        msg = null;

        if (string.IsNullOrWhiteSpace(uploadResult))
        {
            return null;
        }

        try
        {
            var root = JObject.Parse(uploadResult);
            code = root.Value<int?>("code") ?? -1;
            msg = root.Value<string>("msg");

            if (code != 1)
            {
                return null;
            }

            var dataToken = root["data"];
            if (dataToken is null || dataToken.Type is JTokenType.Null or JTokenType.Array)
            {
                return null;
            }

            var dataObject = dataToken.Type == JTokenType.Object
                ? dataToken as JObject
                : dataToken.Type == JTokenType.String
                    ? JObject.Parse(dataToken.ToString())
                    : null;

            if (dataObject is null)
            {
                return null;
            }

            var node = (dataObject["subtitle_info"]
                        ?? dataObject["srt_info"]
                        ?? dataObject) as JObject;
            if (node is null)
            {
                return null;
            }

            var item = node.ToObject<SubtitleItemModel>();
            if (item is null)
            {
                return null;
            }

            // If deserialization left sid at 0 or below, the raw token is parsed. For example, a
            // sid sent as the string "15" becomes 15. A result still without a positive sid is
            // discarded.
            if (item.sid <= 0 && node["sid"] is JToken sidToken &&
                int.TryParse(sidToken.ToString(), out var sid) && sid > 0)
            {
                item.sid = sid;
            }

            return item.sid <= 0 ? null : item;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 选中翻译后的字幕
    /// </summary>
    private async Task SelectTranslatedSubtitleAsync(SubtitleItemModel translated)
    {
        // org_subtitle is read before anything else because the list may later hold a different
        // instance for the same sid, and that copy gets it only when it lacks one. The item is
        // shown and selected locally first. The reload runs with applySelectedContent false, and
        // only the Item is published at the end, without new content text.
        if (translated is null) return;
        try
        {
            var orgSubtitle = translated.org_subtitle;
            translated.Type = SubtitleType.Subtitle;
            _pendingTranslatedItem = translated;

            if (translated.sid > 0 && FileInfo?.oss_fid > 0)
            {
                _ = FbInterface.User_subtitle_selectAsync(translated.sid, FileInfo.oss_fid, "add");
            }

            await InvokeUiAsync(() =>
            {
                Subtitle.IsOpenSubtitle = false;
                ApplyTranslatedSubtitleToLocalList(translated);
            });

            // A generation of 0 makes the reload adopt the current generation. A FileInfo message
            // arriving meanwhile bumps the counter and makes this reload stop early.
            await ReloadOnlineSubtitlesAsync(translated.sid > 0 ? translated.sid : null, false, 0);

            await InvokeUiAsync(() =>
            {
                // After the reload the server may list the subtitle under another instance. If it
                // doesn't, the subtitle is inserted again so it is still shown selected.
                var listed = FindSubtitleInOnlineList(translated) ?? InsertTranslatedSubtitle(translated);
                listed.org_subtitle ??= orgSubtitle;
                listed.Type = SubtitleType.Subtitle;
                MarkSubtitleSelected(listed);
                BindSubtitleList(Subtitle.OnlineSubtitle ?? Subtitle.SubtitleLst!);
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "Item", listed }
                        }));
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// 将翻译后的字幕插入本地列表并选中
    /// </summary>
    private void ApplyTranslatedSubtitleToLocalList(SubtitleItemModel translated)
    {
        // A new empty model is used when neither list exists, and BindSubtitleList attaches it.
        // Example: a translation in "English" goes to the top of My Subtitles and the top of the
        // English group. If both groups were missing, English is created after My Subtitles at
        // index 0, so English ends up first.
        var host = Subtitle.OnlineSubtitle ?? Subtitle.SubtitleLst ?? new SubtitleLstModel
        {
            srt_list = []
        };
        host.srt_list ??= [];

        InsertIntoLanguageGroup(host, translated, Lang.MySubtitles);
        if (!string.IsNullOrWhiteSpace(translated.language) &&
            !string.Equals(translated.language, Lang.MySubtitles, StringComparison.OrdinalIgnoreCase))
        {
            InsertIntoLanguageGroup(host, translated, translated.language);
        }

        BindSubtitleList(host);
        MarkSubtitleSelected(translated);
    }

    /// <summary>
    /// 上传后的统一流程：选中服务器字幕并刷新在线列表。
    /// </summary>
    private async Task ExecuteSrtSelectAndRefreshAsync(SubtitleItemModel subtitle)
    {
        // Same flow as the translated path, for uploaded subtitles. The published delay is the
        // listed copy's delay, or the uploaded item's delay when the listed one is 0.
        Subtitle.IsOpenSubtitle = false;
        _pendingTranslatedItem = subtitle;

        if (subtitle.sid > 0 && FileInfo?.oss_fid > 0)
        {
            _ = FbInterface.User_subtitle_selectAsync(subtitle.sid, FileInfo.oss_fid, "add");
        }

        await ReloadOnlineSubtitlesAsync(subtitle.sid, false, 0);

        await InvokeUiAsync(() =>
        {
            var listed = FindSubtitleInOnlineList(subtitle) ?? InsertTranslatedSubtitle(subtitle);
            listed.org_subtitle ??= subtitle.org_subtitle;
            listed.Type = SubtitleType.Subtitle;
            MarkSubtitleSelected(listed);
            BindSubtitleList(Subtitle.OnlineSubtitle ?? Subtitle.SubtitleLst!);
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new KeyDictionary(PrismManager.SubtitleContentViewModel,
                    new Dictionary<string, object>
                    {
                        { "Item", listed }, { "ApplyDelay", listed.delay != 0 ? listed.delay : subtitle.delay }
                    }));
        });
    }

    /// <summary>
    /// Runs the action inline when there is no dispatcher or the caller is already on the UI
    /// thread. Otherwise it queues the action, and the returned task completes when the action has
    /// run.
    /// </summary>
    private static Task InvokeUiAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            action();
            return Task.CompletedTask;
        }

        if (dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }

    /// <summary>
    /// 将字幕插入“我的字幕”及其语言组，返回列表中对应的实例。
    /// </summary>
    private SubtitleItemModel? InsertTranslatedSubtitle(SubtitleItemModel subtitle)
    {
        var host = Subtitle.OnlineSubtitle ?? Subtitle.SubtitleLst ?? new SubtitleLstModel
        {
            srt_list = []
        };
        host.srt_list ??= [];

        InsertIntoLanguageGroup(host, subtitle, Lang.MySubtitles);
        if (!string.IsNullOrWhiteSpace(subtitle.language)
            && !string.Equals(subtitle.language, Lang.MySubtitles, StringComparison.OrdinalIgnoreCase))
        {
            InsertIntoLanguageGroup(host, subtitle, subtitle.language);
        }
        BindSubtitleList(host);
        return FindSubtitleInOnlineList(subtitle) ?? subtitle;
    }

    /// <summary>
    /// 字幕入列：新增项插入到对应语言组开头，已存在则跳过。
    /// </summary>
    private static void InsertIntoLanguageGroup(SubtitleLstModel host, SubtitleItemModel subtitle, string language)
    {
        host.srt_list ??= [];
        var langItem = host.srt_list.FirstOrDefault(x =>
            string.Equals(x.language, language, StringComparison.OrdinalIgnoreCase));
        if (langItem is null)
        {
            langItem = new SubtitleLangItemModel
            {
                language = language,
                subtitles = []
            };
            host.srt_list.Insert(0, langItem);
        }

        langItem.subtitles ??= [];
        var alreadyExists = subtitle.sid > 0
            ? langItem.subtitles.Any(x => x.sid == subtitle.sid)
            : langItem.subtitles.Any(x => ReferenceEquals(x, subtitle)
                || (!string.IsNullOrWhiteSpace(subtitle.url)
                    && string.Equals(x.url, subtitle.url, StringComparison.OrdinalIgnoreCase)));
        if (!SubtitleListAlignRules.ShouldInsertTranslatedSubtitle(alreadyExists))
        {
            return;
        }

        langItem.subtitles.Insert(0, subtitle);
    }

    private static void InsertIntoMySubtitles(SubtitleLstModel host, SubtitleItemModel subtitle)
    {
        InsertIntoLanguageGroup(host, subtitle, Lang.MySubtitles);
    }

    /// <summary>
    /// Rebinds the online list, or the displayed list when there is no online list. Nothing happens
    /// when neither has a group collection.
    /// </summary>
    public void ForceRebindSubtitleList(string reason)
    {
        var host = Subtitle.OnlineSubtitle ?? Subtitle.SubtitleLst;
        if (host?.srt_list is null)
        {
            return;
        }

        BindSubtitleList(host);
    }

    /// <summary>
    /// 将新的 SubtitleLstModel 设置到 Subtitle，并通过 RaisePropertyChanged
    /// 通知 UI 层重新绑定数据。
    /// </summary>
    private void BindSubtitleList(SubtitleLstModel list)
    {
        if (list is null)
        {
            return;
        }

        list.srt_list ??= [];

        // 1. 创建新的 List 引用（而非修改 OnlineSubtitle.srt_list 的内容）
        var fresh = new SubtitleLstModel
        {
            subtitle = list.subtitle,
            srt_list = new ObservableCollection<SubtitleLangItemModel>(list.srt_list),
        };

        // 2. 同步更新 Subtitle.OnlineSubtitle
        Subtitle.OnlineSubtitle = fresh;

        // 3. 若引用相同则先设 null 再设目标，确保属性变更通知触发
        if (Subtitle.SubtitleLst == fresh)
        {
            Subtitle.SubtitleLst = null!;
        }
        Subtitle.SubtitleLst = fresh;
        // Notifies bindings that read through Subtitle so they re-evaluate after the nested list
        // replacement.
        RaisePropertyChanged(nameof(Subtitle));
    }

    /// <summary>
    /// The first pass marks items by IsSameSubtitle, and marks a group when it contains the item or
    /// its name equals the item's language. The second pass keeps one group, preferring the
    /// language group that holds the item, then My Subtitles, then any group holding it. Example:
    /// an English item listed in both My Subtitles and English leaves only English selected. If no
    /// group holds it, the first-pass marks stay.
    /// </summary>
    private void MarkSubtitleSelected(SubtitleItemModel selected)
    {
        if (Subtitle.OnlineSubtitle?.srt_list is null)
        {
            return;
        }

        foreach (var lang in Subtitle.OnlineSubtitle.srt_list)
        {
            var isSelected = lang.subtitles?.Any(x => IsSameSubtitle(x, selected)) == true;
            if (!string.IsNullOrWhiteSpace(selected.language) &&
                string.Equals(lang.language, selected.language!, StringComparison.OrdinalIgnoreCase))
            {
                isSelected = true;
            }
            lang.IsSelected = isSelected;
            if (lang.subtitles is { })
            {
                foreach (var item in lang.subtitles)
                {
                    item.IsSelected = IsSameSubtitle(item, selected);
                }
            }
        }

        var selectedGroup = Subtitle.OnlineSubtitle.srt_list.FirstOrDefault(x =>
                                !string.IsNullOrWhiteSpace(selected.language) &&
                                string.Equals(x.language, selected.language!, StringComparison.OrdinalIgnoreCase) &&
                                x.subtitles?.Any(s => IsSameSubtitle(s, selected)) == true)
                            ?? Subtitle.OnlineSubtitle.srt_list.FirstOrDefault(x =>
                                string.Equals(x.language, Lang.MySubtitles, StringComparison.OrdinalIgnoreCase) &&
                                x.subtitles?.Any(s => IsSameSubtitle(s, selected)) == true)
                            ?? Subtitle.OnlineSubtitle.srt_list.FirstOrDefault(x =>
                                x.subtitles?.Any(s => IsSameSubtitle(s, selected)) == true);

        if (selectedGroup is not null)
        {
            foreach (var lang in Subtitle.OnlineSubtitle.srt_list)
            {
                lang.IsSelected = ReferenceEquals(lang, selectedGroup);
            }
        }
    }

    /// <summary>
    /// Reference equality wins. If both sids are positive, only the sids are compared. Otherwise a
    /// non-blank left url must match the right url, ignoring case. So items with sid 5 and sid 0
    /// are matched by url.
    /// </summary>
    private static bool IsSameSubtitle(SubtitleItemModel left, SubtitleItemModel right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left.sid > 0 && right.sid > 0)
        {
            return left.sid == right.sid;
        }

        return !string.IsNullOrWhiteSpace(left.url)
               && string.Equals(left.url, right.url, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the file's original owner uid and the logged-in user's uid, using 0 for either one
    /// when it is missing. SubtitleListAlignRules decides which of them owns the list.
    /// </summary>
    private int ResolveSubtitleOwnerUid()
    {
        return SubtitleListAlignRules.ResolveSubtitleListOwnerUid(FileInfo?.uid_original ?? 0,
            App.GlobalVariable.UserInfo?.uid_org ?? 0);
    }

    /// <summary>
    /// Returns an empty list when there is no file, the reply doesn't parse, the call throws, or
    /// ShouldInsertMySubtitles rejects the count. Because of ConfigureAwait(false), the caller may
    /// continue off the UI thread, which is why the reload later switches back through
    /// InvokeUiAsync.
    /// </summary>
    private async Task<List<SubtitleItemModel>> FetchMySubtitlesAsync()
    {
        if (FileInfo is null)
        {
            return [];
        }

        try
        {
            var imdbId = FileInfo.bind_imdb_info?.imdb_id ?? string.Empty;
            var rawList = IFHandle.Analyze<List<SubtitleItemModel>>(
                await FbInterface.user_subtitle_listAsync(FileInfo.oss_fid, imdbId).ConfigureAwait(false),
                out _, "subtitle_list");
            if (rawList is null || !SubtitleListAlignRules.ShouldInsertMySubtitles(rawList.Count))
            {
                return [];
            }

            foreach (var item in rawList)
            {
                item.Type = SubtitleType.Subtitle;
            }

            return rawList;
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// The group is the one named like the settings language, else the first whose name starts with
    /// "Chinese", else the first eligible group. Inside it, the first item whose name closely
    /// matches the file name wins, else the first item. Example: settings say "French", and the
    /// groups are Chinese (Simplified) and English, so the Chinese group is used. Other selection
    /// marks are not cleared here.
    /// </summary>
    private async Task<bool> TryAutoSelectSubtitleAsync()
    {
        if (Subtitle.OnlineSubtitle?.srt_list is null || FileInfo is null)
        {
            return false;
        }

        var preferredName = App.GlobalVariable.SettingConstant
            .Country[App.GlobalVariable.SettingConstant.CountryIndex].Key;

        var onlineGroups = Subtitle.OnlineSubtitle.srt_list
            .Where(IsOnlineAutoSelectGroup);

        var selectedLang = onlineGroups.FirstOrDefault(x =>
                               string.Equals(x.language, preferredName, StringComparison.OrdinalIgnoreCase))
                           ?? onlineGroups.FirstOrDefault(x =>
                               x.language.StartsWith("Chinese", StringComparison.OrdinalIgnoreCase))
                           ?? onlineGroups.FirstOrDefault();

        if (selectedLang?.subtitles is not { Count: > 0 })
        {
            return false;
        }

        var fileName = FileInfo.file_name ?? string.Empty;
        var pick = selectedLang.subtitles.FirstOrDefault(x =>
                       SubtitleListAlignRules.IsHighlyMatched(x.name, fileName))
                   ?? selectedLang.subtitles.FirstOrDefault();

        if (pick is null || string.IsNullOrWhiteSpace(pick.url))
        {
            return false;
        }

        selectedLang.IsSelected = true;
        pick.IsSelected = true;

        var subtitleContentText = await IFHandle.ApiGetRequestAsync(pick.url).ConfigureAwait(false);
        await PublishSubtitleContentAsync(pick, subtitleContentText).ConfigureAwait(false);
        if (pick.sid > 0 && FileInfo.oss_fid > 0)
        {
            _ = FbInterface.User_subtitle_selectAsync(pick.sid, FileInfo.oss_fid, "add");
        }

        return true;
    }

    /// <summary>
    /// Only non-empty, named groups from the server qualify. My Subtitles and Offline never
    /// qualify.
    /// </summary>
    private static bool IsOnlineAutoSelectGroup(SubtitleLangItemModel lang)
    {
        if (lang.subtitles is not { Count: > 0 } || string.IsNullOrWhiteSpace(lang.language))
        {
            return false;
        }

        return !string.Equals(lang.language, Lang.MySubtitles, StringComparison.OrdinalIgnoreCase)
               && !string.Equals(lang.language, "Offline", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the groups in order, so with My Subtitles at the top, the copy there is found before
    /// the one in its language group.
    /// </summary>
    private SubtitleItemModel? FindSubtitleInOnlineList(SubtitleItemModel? subtitle)
    {
        if (subtitle is null || Subtitle.OnlineSubtitle?.srt_list is null)
        {
            return null;
        }

        foreach (var lang in Subtitle.OnlineSubtitle.srt_list)
        {
            var match = lang.subtitles?.FirstOrDefault(x => IsSameSubtitle(x, subtitle));
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    private SubtitleItemModel? FindSubtitleInOnlineList(int sid)
    {
        if (Subtitle.OnlineSubtitle?.srt_list is null || sid <= 0)
        {
            return null;
        }

        foreach (var lang in Subtitle.OnlineSubtitle.srt_list)
        {
            var match = lang.subtitles?.FirstOrDefault(x => x.sid == sid);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// 重新加载在线字幕列表。
    /// UI 绑定通过 SubtitleLst 属性刷新。
    /// </summary>
    private async Task ReloadOnlineSubtitlesAsync(int? preferSelectSid = null, bool applySelectedContent = true, int generation = 0)
    {
        if (FileInfo is null)
        {
            return;
        }

        var requestFid = FileInfo.fid_original;
        var requestOssFid = FileInfo.oss_fid;
        if (generation == 0)
        {
            generation = _reloadGeneration;
        }

        try
        {
            // 1. 拉取在线字幕列表
            var subtitleLstResObj = await FbInterface.File_subtitle_listAsync(
                FileInfo.fid_original, ResolveSubtitleOwnerUid());

            // A newer reload or another file makes this result stale, so it is dropped before
            // anything is bound.
            if (generation != _reloadGeneration ||
                FileInfo is null ||
                FileInfo.fid_original != requestFid ||
                FileInfo.oss_fid != requestOssFid)
            {
                return;
            }

            var subtitleLst = IFHandle.Analyze<SubtitleLstModel>(subtitleLstResObj, out _);
            // A list that doesn't parse becomes an empty one, so My Subtitles and the offline
            // group can still be shown.
            if (subtitleLst?.srt_list is null)
            {
                subtitleLst = new SubtitleLstModel
                    { srt_list = new ObservableCollection<SubtitleLangItemModel>() };
            }

            // 2. 我的字幕
            var myItems = await FetchMySubtitlesAsync();
            if (generation != _reloadGeneration ||
                FileInfo is null ||
                FileInfo.fid_original != requestFid)
            {
                return;
            }

            // 待选中的字幕不在列表中时，放到“我的字幕”首位
            if (_pendingTranslatedItem is { } pend
                && !ContainsSubtitle(subtitleLst, pend)
                && !myItems.Any(x => IsSameSubtitle(x, pend)))
            {
                myItems.Insert(0, pend);
            }

            await InvokeUiAsync(() =>
            {
                if (generation != _reloadGeneration ||
                    FileInfo is null ||
                    FileInfo.fid_original != requestFid)
                {
                    return;
                }

                // Any My Subtitles group from the server is replaced by the separately fetched
                // one, which is inserted at the top when it has items.
                foreach (var lang in subtitleLst.srt_list
                             .Where(x => string.Equals(x.language, Lang.MySubtitles, StringComparison.OrdinalIgnoreCase))
                             .ToList())
                {
                    subtitleLst.srt_list.Remove(lang);
                }

                if (myItems.Count > 0)
                {
                    subtitleLst.srt_list.Insert(0, new SubtitleLangItemModel
                    {
                        language = Lang.MySubtitles,
                        subtitles = new ObservableCollection<SubtitleItemModel>(myItems)
                    });
                }

                if (_offlineDownload is not null)
                {
                    DownloadSubtitleHelper.AppendOfflineSubtitleGroup(subtitleLst, _offlineDownload);
                }

                BindSubtitleList(subtitleLst);
            });

            if (generation != _reloadGeneration ||
                FileInfo is null ||
                FileInfo.fid_original != requestFid)
            {
                return;
            }

            SubtitleItemModel? toSelect = null;
            SubtitleLangItemModel? defaultLang = null;

            // The preferred sid is looked for group by group, and the first group holding it
            // supplies both the group and the item.
            if (preferSelectSid is > 0)
            {
                // 优先使用指定的 preferSelectSid
                defaultLang = Subtitle.OnlineSubtitle?.srt_list?.FirstOrDefault(x =>
                    x.subtitles?.Any(y => y.sid == preferSelectSid.Value) == true);
                toSelect = defaultLang?.subtitles?.FirstOrDefault(y => y.sid == preferSelectSid.Value);
            }
            else if (_pendingTranslatedItem is not null)
            {
                // 重新绑定列表后定位到待选中的字幕
                toSelect = FindSubtitleInOnlineList(_pendingTranslatedItem);
                defaultLang = toSelect is null
                    ? null
                    : Subtitle.OnlineSubtitle?.srt_list?.FirstOrDefault(x =>
                        x.subtitles?.Any(y => IsSameSubtitle(y, toSelect!)) == true);
            }

            // The server's stored selection is asked for only when nothing was found yet, the file
            // has an oss_fid, and ShouldFallbackToServerSelection allows it for the given
            // preferSelectSid state.
            if (toSelect is null && FileInfo.oss_fid > 0 &&
                SubtitleListAlignRules.ShouldFallbackToServerSelection(preferSelectSid is > 0, false))
            {
                var serverSelectedRes = await FbInterface.Subtitle_user_selectedAsync(
                    FileInfo.oss_fid);
                if (generation != _reloadGeneration ||
                    FileInfo is null ||
                    FileInfo.fid_original != requestFid)
                {
                    return;
                }

                var serverSelectedList =
                    IFHandle.Analyze<SubtitleLstModel>(serverSelectedRes, out _);
                if (serverSelectedList != null)
                {
                    var serverSelect = serverSelectedList.subtitle;
                    if (serverSelect is not null)
                    {
                        defaultLang = Subtitle.OnlineSubtitle?.srt_list?.FirstOrDefault(x =>
                            x.subtitles?.Any(y => y.sid == serverSelect.sid) == true);

                        toSelect = defaultLang?.subtitles?.FirstOrDefault(y => y.sid == serverSelect.sid);
                    }
                }
            }

            // 无可选字幕时自动选择
            if (toSelect is null && !preferSelectSid.HasValue && applySelectedContent)
            {
                if (_offlineDownload is not null &&
                    TryApplyOfflineSubtitle(_offlineDownload))
                {
                    return;
                }

                await TryAutoSelectSubtitleAsync();
            }
            else if (toSelect is not null && defaultLang is not null && Subtitle.OnlineSubtitle?.srt_list is not null)
            {
                // Exactly one group ends up marked: the group found above. Items are marked by
                // IsSameSubtitle, so copies of the chosen subtitle in other groups are marked too.
                foreach (var lang in Subtitle.OnlineSubtitle.srt_list)
                {
                    lang.IsSelected = ReferenceEquals(lang, defaultLang);
                    if (lang.subtitles is not null)
                    {
                        foreach (var item in lang.subtitles)
                        {
                            item.IsSelected = IsSameSubtitle(item, toSelect);
                        }
                    }
                }

                if (applySelectedContent && !string.IsNullOrWhiteSpace(toSelect.url))
                {
                    var subtitleContentText = await IFHandle.ApiGetRequestAsync(toSelect.url);
                    await PublishSubtitleContentAsync(toSelect, subtitleContentText);
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Only the reload that still owns the current generation and file clears the in-flight
            // marker. A stale reload leaves the newer one's marker alone.
            if (generation == _reloadGeneration && _reloadInFlightOssFid == requestOssFid)
            {
                _reloadInFlightOssFid = 0;
            }
        }
    }

    private static bool ContainsSubtitle(SubtitleLstModel list, SubtitleItemModel subtitle)
    {
        return list.srt_list?.Any(lang =>
            lang.subtitles?.Any(x => IsSameSubtitle(x, subtitle)) == true) == true;
    }

    /// <summary>
    /// Falls back to "en" when the settings list is empty or the index is outside it.
    /// </summary>
    private string GetCurrentOpenSubtitleLanguageCode()
    {
        var langs = App.GlobalVariable.SettingConstant.Country;
        var index = App.GlobalVariable.SettingConstant.CountryIndex;
        if (langs.Count > 0 && index >= 0 && index < langs.Count)
        {
            return OpenSubtitleLanguageRules.ResolveLanguageCode(langs[index].Value);
        }

        return "en";
    }

    /// <summary>
    /// Language order comes from BuildSidebarLanguages, with the last "More" pick added. Each group
    /// gets the results that match its name or code. "More" is always appended last with no items.
    /// When no group matched the selected code, the first group other than "More" is selected.
    /// </summary>
    private List<SubtitleLangItemModel> BuildOpenSubtitleSidebar(List<SubtitleItemModel> subtitlesItems,
        string selectedLangCode)
    {
        var orderedLanguages =
            OpenSubtitleLanguageRules.BuildSidebarLanguages(selectedLangCode, _lastOpenSubtitleLanguage);
        var sidebar = new List<SubtitleLangItemModel>();

        foreach (var lang in orderedLanguages)
        {
            var items = subtitlesItems
                .Where(item =>
                    OpenSubtitleLanguageRules.ItemMatchesLanguage(item.lang, item.language, lang.Key, lang.Value))
                .ToList();
            var isSelected = OpenSubtitleLanguageRules.CodesEqual(lang.Value, selectedLangCode);
            sidebar.Add(CreateOpenSubtitleLangItem(lang.Key, items, isSelected));
        }

        sidebar.Add(CreateOpenSubtitleLangItem("More", [], false));

        if (!sidebar.Any(x => x.IsSelected))
        {
            var first = sidebar.FirstOrDefault(x => !OpenSubtitleLanguageRules.IsMoreLanguage(x.language));
            if (first is not null)
            {
                first.IsSelected = true;
            }
        }

        return sidebar;
    }

    /// <summary>
    /// IsSelected is set in the initializer, before the handler is attached, so the starting value
    /// never triggers a load.
    /// </summary>
    private SubtitleLangItemModel CreateOpenSubtitleLangItem(string languageName,
        IEnumerable<SubtitleItemModel> subtitles, bool isSelected)
    {
        var langItem = new SubtitleLangItemModel
        {
            language = languageName,
            subtitles = new ObservableCollection<SubtitleItemModel>(subtitles),
            IsSelected = isSelected
        };
        SubscribeOpenSubtitleLanguageSelection(langItem);
        return langItem;
    }

    /// <summary>
    /// Reacts only when a group becomes selected, outside the first sidebar build, while
    /// OpenSubtitle mode is showing, and never for "More". The group's display name is mapped back
    /// to a code through Country.
    /// </summary>
    private void SubscribeOpenSubtitleLanguageSelection(SubtitleLangItemModel langItem)
    {
        langItem.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SubtitleLangItemModel.IsSelected)
                || !langItem.IsSelected
                || _isInitializingOpenSubtitle
                || !Subtitle.IsOpenSubtitle)
            {
                return;
            }

            if (OpenSubtitleLanguageRules.IsMoreLanguage(langItem.language))
            {
                return;
            }

            var langCode = OpenSubtitleLanguageRules.ResolveCodeFromLanguageName(langItem.language, Country);
            EnsureOpenSubtitleLanguageLoaded(langItem, langCode);
        };
    }

    /// <summary>
    /// Skips groups that already have items, and the "More" group. It also needs an IMDb binding,
    /// so before the first OpenSubtitle load it does nothing.
    /// </summary>
    private void EnsureOpenSubtitleLanguageLoaded(SubtitleLangItemModel langItem, string langCode)
    {
        if (langItem.subtitles?.Count > 0 || OpenSubtitleLanguageRules.IsMoreLanguage(langItem.language))
        {
            return;
        }

        if (FileInfo?.bind_imdb_info is null)
        {
            return;
        }

        Subtitle.IsLoading = true;
        FbInterface.Opensubtitles_searchAsync(
                Regex.Replace($"{FileInfo.bind_imdb_info?.imdb_id}", "[^0-9]+", ""),
                FileInfo.file_name,
                1,
                0,
                0,
                OpenSubtitleLanguageRules.ResolveLanguageCode(langCode))
            .ContinueWith(t =>
            {
                var openSubtitle = IFHandle.Analyze<OpenSubtitleModel>(t.Result, out _);
                if (openSubtitle != null)
                {
                    var subtitlesItems = OpenSubtitleLstToSubtitleLst(openSubtitle);
                    // Page 1 replaces the group's items on the UI thread and resets paging. An
                    // empty page marks the group finished, so scrolling won't request page 2.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        langItem.subtitles ??= [];
                        langItem.subtitles.Clear();
                        foreach (var item in subtitlesItems)
                        {
                            langItem.subtitles.Add(item);
                        }

                        langItem.IndexPage = 1;
                        langItem.IsLastPage = subtitlesItems.Count == 0;
                    });
                }

                Subtitle.IsLoading = false;
            });
    }

    //转换
    private List<SubtitleItemModel> OpenSubtitleLstToSubtitleLst(OpenSubtitleModel openSubtitle)
    {
        var subtitlesItems = new List<SubtitleItemModel>();
        openSubtitle.list.ForEach(item =>
        {
            try
            {
                subtitlesItems.Add(new SubtitleItemModel
                {
                    Type = SubtitleType.OpenSubtitle,
                    sid = item.files.First().file_id,
                    name = item.files.FirstOrDefault()?.file_name,
                    lang = item.language,
                    language = Country.FirstOrDefault(x => x.Value.Equals(item.language)).Key ?? item.language,
                    add_time = (long)(Convert.ToDateTime(item.upload_date) - new DateTime(1970, 1, 1)).TotalSeconds,
                    count = item.download_count
                });
            }
            catch
            {
                // ignored
            }
        });

        return subtitlesItems;
    }

    /// <summary>
    /// The commands are created in the constructor and bound from the view.
    /// </summary>
    public DelegateCommand<object> UnloadedCommand { get; set; }

    public DelegateCommand<object> SubtitleOperationCommand { get; set; }

    public DelegateCommand<object> SubtitleItemPreviewCommand { get; set; }

    public DelegateCommand<object> ListViewItemMouseDownCommand { get; set; }

    public DelegateCommand<object> ScrollChangedCommand { get; set; }

    //支持和反对
    public DelegateCommand<object> SubtitleSupportCommand { get; set; }
    public DelegateCommand<object> SubtitleOpposeCommand { get; set; }

    public DelegateCommand<object> OrgSubtitleItemPreviewCommand { get; set; }
}
