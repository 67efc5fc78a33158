/*
 * Holds the user's application settings as one bindable object: download and sync paths, transfer
 * counts, player and shortcut options, accounts and sync folder mappings. Most properties go
 * through Prism's SetProperty, which stores the value and raises PropertyChanged only when it
 * differs from the current one. For list properties that means replacing the list, since changes
 * made inside an existing list raise nothing. Several getters fill in a default on first read, so
 * those settings return a usable value even when loading left them unset, and Country is kept out
 * of JSON and rebuilt for every new instance.
 */
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using static ObroLio.Resources.Models.SettingModel;

namespace ObroLio.Resources.Models;

public class SettingModel : BindableBase
{
    /// <summary>
    /// These are plain public fields, so they raise no change notification. Newtonsoft.Json, whose
    /// JsonIgnore this class uses, includes public fields by default.
    /// </summary>
    public string Sync_uid;
    public string Sync_uid_org;
    public string Sync_open_udid;

    private string _downloadPath;

    public string DownloadPath
    {
        get
        {
            // A null, empty or whitespace value is replaced by a computed default. The default is
            // stored directly without notification, so assigning a blank value makes the next read
            // compute it again.
            if (string.IsNullOrWhiteSpace(_downloadPath))
            {
                try
                {
                    // Path.Combine joins the Documents folder and the running process name with a
                    // separator; for example, Documents and process App give Documents\App.
                    _downloadPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        Process.GetCurrentProcess().ProcessName
                        );
                }
                catch
                {
                    // This fixed path is used when building the default throws, and it is cached
                    // the same way as the computed one.
                    _downloadPath = "C:\\ObroLio";
                }
            }
            return _downloadPath;
        }
        set => SetProperty(ref _downloadPath, value);
    }

    /// <summary>
    /// Starts true until it is changed.
    /// </summary>
    private bool _isDefault = true;

    public bool IsDefault
    {
        get => _isDefault;
        set => SetProperty(ref _isDefault, value);
    }

    private List<SettingQuality> _quality;

    /// <summary>
    /// Starts null and has no lazy default, unlike AudioDownloadLanguagePriority, so readers must
    /// allow for null.
    /// </summary>
    public List<SettingQuality> Quality
    {
        get => _quality;
        set => SetProperty(ref _quality, value);
    }

    private List<KeyValuePair<string, string>> _audioDownloadLanguagePriority;

    public List<KeyValuePair<string, string>> AudioDownloadLanguagePriority
    {
        // Never null on read. A missing list, including one set to null, is replaced by a new
        // empty list on the next read, and that list is created without a notification.
        get => _audioDownloadLanguagePriority ?? (_audioDownloadLanguagePriority = new());
        set => SetProperty(ref _audioDownloadLanguagePriority, value);
    }

    private int _uploadCount;

    /// <summary>
    /// Starts at 0. Nothing here bounds the value, so any int is accepted, negative numbers
    /// included.
    /// </summary>
    public int UploadCount
    {
        get => _uploadCount;
        set => SetProperty(ref _uploadCount, value);
    }

    private int _downloadCount;

    public int DownloadCount
    {
        get => _downloadCount;
        set => SetProperty(ref _downloadCount, value);
    }

    private TestNetworkItem _server;

    public TestNetworkItem Server
    {
        // When unset, a read creates and keeps a TestNetworkItem with id 1 and country AUTO.
        // Setting null brings that default back on the next read.
        get => _server ?? (_server = new TestNetworkItem()
        {
            id = 1,
            country = "AUTO"
        });
        set => SetProperty(ref _server, value);
    }

    private bool _isIconStyle;

    public bool IsIconStyle
    {
        get => _isIconStyle;
        set => SetProperty(ref _isIconStyle, value);
    }

    private bool _isOptimum;

    public bool IsOptimum
    {
        get => _isOptimum;
        set => SetProperty(ref _isOptimum, value);
    }

    /// <summary>
    /// Kept as a plain int; nothing here limits its range.
    /// </summary>
    private int _playerMode;

    public int PlayerMode
    {
        get => _playerMode;
        set => SetProperty(ref _playerMode, value);
    }

    private bool _isSolveBlackScreen;

    public bool IsSolveBlackScreen
    {
        get => _isSolveBlackScreen;
        set => SetProperty(ref _isSolveBlackScreen, value);
    }

    /// <summary>
    /// ショートカットキー使用状態切り替え
    /// </summary>
    private bool isEnableKeys = true;

    /// <summary>
    /// Shortcut keys start enabled, because the backing field is initialised to true.
    /// </summary>
    public bool IsEnableKeys
    {
        get => isEnableKeys;
        // Passes the property name explicitly. The result is the same as the other setters, which
        // let SetProperty take the caller's name.
        set => SetProperty(ref isEnableKeys, value,nameof(IsEnableKeys));
    }

    private bool _isGlobalKeyboard;

    public bool IsGlobalKeyboard
    {
        get => _isGlobalKeyboard;
        set => SetProperty(ref _isGlobalKeyboard, value);
    }

    private List<ShortcutKeyModel> _shortcutKeys;

    /// <summary>
    /// Starts null with no default. Replacing the list raises PropertyChanged, but editing its
    /// entries raises nothing here; each ShortcutKeyModel raises its own notification for
    /// Description.
    /// </summary>
    public List<ShortcutKeyModel> ShortcutKeys
    {
        get => _shortcutKeys;
        set => SetProperty(ref _shortcutKeys, value);
    }

    private int? _countryIndex;

    public int CountryIndex
    {
        // The nullable backing field lets an unset value be told apart from 0. Only null is
        // replaced, by 35, on first read, so a stored 0 stays 0. Values are compared as int?, so
        // setting 35 after the default has been read raises nothing.
        get => _countryIndex ?? (_countryIndex = 35).Value;
        set => SetProperty(ref _countryIndex, value);
    }

    private List<KeyValuePair<string, string>> _country;

    /// <summary>
    /// Excluded from JSON, so it is neither saved nor restored and is rebuilt on each new instance;
    /// it has no setter. Each pair holds a display name as Key and a language code as Value, and
    /// positions in the list follow the order written below.
    /// </summary>
    [JsonIgnore]
    public List<KeyValuePair<string, string>> Country
    {
        get =>
            _country ?? (_country = new()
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
            });
    }

    private ObservableCollection<UserInfoModel> _accounts;

    public ObservableCollection<UserInfoModel> Accounts
    {
        // Created empty on first read, so callers can add accounts at once. As an
        // ObservableCollection it reports adds and removals to bindings itself, while replacing
        // the whole collection raises PropertyChanged.
        get => _accounts ?? (_accounts = new ObservableCollection<UserInfoModel>());
        set => SetProperty(ref _accounts, value);
    }

    /// <summary>
    /// Starts true until it is changed.
    /// </summary>
    private bool _isSynchronous = true;
    
    public bool IsSynchronous
    {
        get => _isSynchronous;
        set => SetProperty(ref _isSynchronous, value);
    }
    
    private bool _isGlobalSort;

    /// <summary>
    /// 搜索设置全局调用
    /// </summary>
    public bool IsGlobalSort
    {
        get => _isGlobalSort;
        set => SetProperty(ref _isGlobalSort, value);
    }

    private int _syncServer_fid;

    //服务监听的fid
    public int SyncServer_fid
    {
        get => _syncServer_fid;
        set => SetProperty(ref _syncServer_fid, value);
    }

    //监听的uid，重点功能
    public int SyncFolderAccountUid { get; set; }

    /// <summary>
    /// 共享同步标记
    /// <para>public_code：共享的标记</para>
    /// <para>public_title：共享的标题</para>
    /// <para>open_udid：被共享的账户uid</para>
    /// </summary>
    public List<SyncFolderModel> SyncFolders { get; set; } = new List<SyncFolderModel>();
    /// <summary>
    /// Starts as an empty dictionary, just as SyncFolders starts as an empty list, so readers need
    /// no null check unless something assigns null. Each string key maps to its own list, so adding
    /// a folder for a new key means creating that list first. Dictionary.Add throws on a duplicate
    /// key, while the indexer overwrites the existing entry.
    /// </summary>
    public Dictionary<string, List<SyncFolderModel>> SyncFoldersByUser { get; set; } = new Dictionary<string, List<SyncFolderModel>>();

    private bool _isSaveSyncLog;

    /// <summary>
    /// 是否保存同步记录到文件
    /// </summary>
    public bool IsSaveSyncLog
    {
        get => _isSaveSyncLog;
        set => SetProperty(ref _isSaveSyncLog, value);
    }

    /// <summary>
    /// A plain auto-property, so changes to it raise no PropertyChanged and bindings will not see
    /// them.
    /// </summary>
    public bool IsSyncStop { get; set; }

    private string _syncLocalPath;

    public string SyncLocalPath
    {
        get
        {
            // A null, empty or whitespace value falls back to a fixed folder on drive D, stored
            // without notification. The folder is neither checked nor created here.
            if (string.IsNullOrWhiteSpace(_syncLocalPath))
            {
                try
                {
                    _syncLocalPath = @"D:\ObroLioCloud";
                }
                catch
                {
                    _syncLocalPath = "D:\\ObroLioCloud";
                }

            }
            return _syncLocalPath;
        }
        // Setting a blank value brings the fixed default back on the next read.
        set => SetProperty(ref _syncLocalPath, value);
    }
}
