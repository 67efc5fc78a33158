/*
 * Drives a login dialog: it picks the server endpoint from test and region flags, builds a
 * searchable country list from .NET culture data, and signs the user in with a username and
 * password or through a Google token flow. View commands feed StateChanged, CountrySelect,
 * RegionTextChanged and Login, which share the IsChina, IsTest, CountryText and Countries state.
 * Countries stays empty until OnDialogOpened copies the global flags and fills it. A successful
 * login applies the session, closes the dialog with the user model and caches the user; failures
 * go to a tooltip dialog or to the view as a message.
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
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    /// <summary>
    /// Prism dialog view model: RequestClose carries Yes with the user under "value" after a login,
    /// or No when the view sends Close.
    /// </summary>
    class LoginViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Set before each login call and cleared once its result is handled, or by the Cancel
        /// parameter.
        /// </summary>
        private bool _loading;
        public bool Loading
        {
            get { return _loading; }
            set { SetProperty(ref _loading, value); }
        }
        /// <summary>
        /// Read on each access, so toggling test mode changes the endpoint for the next login
        /// without reopening the dialog.
        /// </summary>
        public string Api
        {
            get
            {
                if (!IsTest)
                    return App.GlobalVariable.ServerVariable.api_ssl2;
                else
                    return App.GlobalVariable.ServerVariable.api_test;
            }
        }
        private bool _isChina;
        public bool IsChina
        {
            get { return _isChina; }
            set
            {
                SetProperty(ref _isChina, value);
                // Test mode wins over region: with IsTest true the label is "Test Sever" whatever
                // IsChina is. Setting either flag overwrites any country the user picked.
                CountryText = IsTest ? "Test Sever" : IsChina ? "中国大陆" : "International";
            }
        }
        private bool _isTest;
        public bool IsTest
        {
            get { return _isTest; }
            set
            {
                SetProperty(ref _isTest, value);
                // Same rule as in IsChina, so the label is right whichever flag is set last.
                CountryText = IsTest ? "Test Sever" : IsChina ? "中国大陆" : "International";
            }
        }
        private string _username;
        public string UserName
        {
            get { return _username; }
            set { SetProperty(ref _username, value); }
        }
        /// <summary>
        /// Filled by the lookup started in OnDialogOpened; null until that response parses, and
        /// CountrySelect reads it for a default country.
        /// </summary>
        private IpInfoModel _ipInfo;
        public IpInfoModel IpInfo
        {
            get { return _ipInfo; }
            set { SetProperty(ref _ipInfo, value); }
        }
        /// <summary>
        /// Holds either one of the three fixed labels or a picked country name; Login only sends a
        /// picked name as the user's country setting.
        /// </summary>
        private string _countryText;
        public string CountryText
        {
            get { return _countryText; }
            set { SetProperty(ref _countryText, value); }
        }

        private List<CountryItemModel> _countries;
        /// <summary>
        /// Created on first read so bindings never get null; filters and language switches replace
        /// the whole list, which raises change notification.
        /// </summary>
        public List<CountryItemModel> Countries
        {
            get { return _countries ?? (_countries = new List<CountryItemModel>()); }
            set { SetProperty(ref _countries, value); }
        }
        public DelegateCommand<object> StateChangedCommand { get; set; }
        public DelegateCommand<object> CountrySelectCommand { get; set; }
        public DelegateCommand<object> RegionTextChangedCommand { get; set; }
        public DelegateCommand<object> GoogleLoginCommand { get; set; }
        public DelegateCommand<object> LoginCommand { get; set; }
        public string Title { get; set; }
        public event Action<IDialogResult> RequestClose;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Builds CultureList once. Several cultures share a region (en-US and es-US both give US),
        /// so DistinctBy keeps one entry; the letter-only filter drops numeric region names such as
        /// 029; entries sort by English name.
        /// </summary>
        public LoginViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            StateChangedCommand = new DelegateCommand<object>(StateChanged);
            CountrySelectCommand = new DelegateCommand<object>(CountrySelect);
            RegionTextChangedCommand = new DelegateCommand<object>(RegionTextChanged);
            // Without a parameter LoginCommand starts the Google browser flow.
            GoogleLoginCommand = new DelegateCommand<object>(Login);
            // The Google redirect path executes this command again with the token dictionary,
            // which lands in Login's second branch.
            LoginCommand = new DelegateCommand<object>(Login);
            // One entry per country or region .NET knows. ChineseName takes the display name, which
            // is in the UI language only where the system supplies names in it.
            CultureList = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .Select(culture => new RegionInfo(culture.Name)).DistinctBy(region => region.Name)
                .Where(region => region.Name.All(char.IsLetter)).OrderBy(region => region.EnglishName)
                .Select(region => new CountryInfoFeb { EnglishName = region.EnglishName, ChineseName = region.DisplayName, ISORegionName = region.TwoLetterISORegionName })
                .ToList();
        }
        public bool CanCloseDialog() => true;
        public void OnDialogClosed()
        {
        }
        /// <summary>
        /// The IP lookup is started without awaiting, so the flags and list are set before it
        /// returns.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            FbInterface.Ip_infoAsync().ContinueWith(t =>
            {
                var x = IFHandle.Analyze<IpInfoModel>(t.Result, out var q);
                if (x != null)
                {
                    IpInfo = x;
                }
            });
            // Both setters recompute CountryText, so after these two lines the label reflects both
            // global flags.
            IsTest = App.GlobalVariable.IsTest;
            IsChina = App.GlobalVariable.IsChina;
            // List names follow the region: system display names when IsChina, English names
            // otherwise.
            if (IsChina) 
                Countries = CultureList.Cast<CountryInfoFeb>().Select(item => new CountryItemModel { Name = item.ChineseName }).ToList();
            else
                Countries = CultureList.Cast<CountryInfoFeb>().Select(item => new CountryItemModel { Name = item.EnglishName }).ToList();
        }
        public List<CountryInfoFeb> CultureList { get; set; }
        void StateChanged(object p)
        {
            if (p is MouseButtonEventArgs args)
            {
                if (args.Source is Grid grid)
                {
                    // Only a triple click toggles; a triple click on GridChina with IsChina true
                    // switches to English names.
                    if (args.ClickCount == 3)
                    {
                        if (grid.Name.Equals("GridChina"))
                            if (IsChina)
                            {
                                IsChina = false;
                                Countries = CultureList.Cast<CountryInfoFeb>()
                                .Select(item => new CountryItemModel { Name = item.EnglishName }).ToList();
                            }
                            else
                            {
                                IsChina = true;
                                Countries = CultureList.Cast<CountryInfoFeb>()
                                .Select(item => new CountryItemModel { Name = item.ChineseName }).ToList();
                            }
                        else if (grid.Name.Equals("GridTest"))
                            if (IsTest)
                            {
                                IsTest = false;
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel { code = 1, msg = "Exit to test mode successfully" } } });
                            }
                            else
                            {
                                IsTest = true;
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel { code = 1, msg = "Switch to test mode successfully" } } });
                            }
                    }
                    // Every click whose source is a Grid ends here, including single and double
                    // clicks and grids with other names.
                    return;
                }
            }
            else
            {
                // String parameters from the view: Close ends the dialog with No; Cancel only
                // clears Loading and leaves any pending request running.
                switch ($"{p}")
                {
                    case "Close":
                        RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                        break;
                    case "Cancel":
                        Loading = false;
                        break;
                }
            }
        }
        /// <summary>
        /// PopCountry=false is published to the login view first, whatever the parameter.
        /// </summary>
        void CountrySelect(object p)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.LoginView, new Dictionary<string, object> { { "PopCountry", false } }));
            if (p is SelectionChangedEventArgs args)
            {
                // A selection can change with nothing added, for example when a filter replaces
                // Countries, hence the count check.
                if (args.AddedItems.Count > 0 && args.AddedItems[0] is CountryItemModel itemModel)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.LoginView, new Dictionary<string, object> { { "SearchText", string.Empty } }));
                    CountryText = itemModel.Name;
                }
            }
            else
            {
                // Other parameters fall back to the country from the IP lookup, in the list's
                // language; nothing changes if the lookup has not finished.
                if (IpInfo != null)
                    CountryText = IsChina ? IpInfo.location.country.names.zh_CN : IpInfo.location.country.names.en;
            }
        }
        /// <summary>
        /// Rebuilds Countries from the full CultureList on each text change using a
        /// case-insensitive substring match: "ger" keeps Algeria, Germany, Niger and Nigeria, and
        /// empty text keeps every entry.
        /// </summary>
        void RegionTextChanged(object p)
        {
            if (p is TextChangedEventArgs args)
            {
                if (args.OriginalSource is TextBox textBox && textBox.Text is string c)
                    Countries = IsChina
                    ? CultureList.Cast<CountryInfoFeb>()
                    .Select(item => new CountryItemModel { Name = item.ChineseName })
                    .Where(x => x.Name.ToLower().Contains(c.ToLower())).ToList()
                    : CultureList.Cast<CountryInfoFeb>()
                    .Select(item => new CountryItemModel { Name = item.EnglishName })
                    .Where(x => x.Name.ToLower().Contains(c.ToLower())).ToList();
            }
        }
        /// <summary>
        /// Dispatches on parameter type: a PasswordBox means password login, a string dictionary
        /// means Google token login, anything else runs the browser redirect and feeds its result
        /// back through LoginCommand.
        /// </summary>
        async void Login(object p)
        {
            if (p is HandyControl.Controls.PasswordBox passwordBox)
            {
                var c = passwordBox.Password;
                // A blank password returns without any call and leaves Loading as it was.
                if (!string.IsNullOrWhiteSpace(c))
                {
                    Loading = true;
                    var x = await FbInterface.User_login_passwordAsync(UserName, c, Api, IsChina);
                    ApiV2Diagnostics.Write("Login result length={0}", x?.Length ?? 0);
                    var t = IFHandle.Analyze<UserInfoModel>(x, out var q, "user");
                    if (t != null)
                    {
                        TokenRefreshHelper.ApplySessionFromResponse(t, x);
                        RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters { { "value", t } }));
                        // The fixed labels mean no country was chosen, so only a picked name is
                        // saved; the call is not awaited.
                        if (!CountryText.Equals("Test Sever") && !CountryText.Equals("中国大陆") && !CountryText.Equals("International"))
                        {
                            FbInterface.User_settingAsync("country", CountryText);
                        }
                        // Caches the user under its uid_org.
                        UserListDatabase.SetItem($"{t.uid_org}", IFHandle.Standard(t));
                        Loading = false;
                        return;
                    }
                    // One specific server message is shown inline on the password field via
                    // TxtPassword; any other failure opens the tooltip dialog.
                    if (q.msg?.Equals("密码错误") == true)
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.LoginView, new Dictionary<string, object> { { "TxtPassword", q.msg } }));
                    else
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", q } });
                    Loading = false;
                }
            }
            else if(p is Dictionary<string ,string > pairs)
            {
                Loading = true;
                var x = await FbInterface.User_login_googleAsync(pairs["id_token"], Api);
                ApiV2Diagnostics.Write("GoogleLogin result length={0}", x?.Length ?? 0);
                var t = IFHandle.Analyze<UserInfoModel>(x, out var q, "user");
                if (t != null)
                {
                    TokenRefreshHelper.ApplySessionFromResponse(t, x);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters { { "value", t } }));
                    if (!CountryText.Equals("Test Sever") && !CountryText.Equals("中国大陆") && !CountryText.Equals("International"))
                    {
                        FbInterface.User_settingAsync("country", CountryText);
                    }
                    UserListDatabase.SetItem($"{t.uid_org}", IFHandle.Standard(t));
                    Loading = false;
                    return;
                }
                else if (q.msg?.Equals("user not found") == true)
                {
                    // Unknown Google account: the Google profile name, fetched with access_token,
                    // is sent to the server, whose returned username is used to register.
                    var a = await FbInterface.User_get_usernameAsync((await GoogleLogin.UserinfoCall(pairs["access_token"])).Name, Api);
                    // q is overwritten here and below, so a failure shows the message of the
                    // latest call.
                    var userInfo = IFHandle.Analyze<UserGetUsernameModel>(a, out q);
                    if (userInfo != null)
                    {
                        var x9 = await FbInterface.User_reg_googleAsync(userInfo.username, pairs["id_token"], Api);
                        IFHandle.Analyze<object>(x9, out q);
                        // On code 1 the same token dictionary goes back through LoginCommand,
                        // retrying the Google login now the account exists; that retry clears
                        // Loading.
                        if (q.code == 1)
                        {
                            LoginCommand?.Execute(pairs);
                            return;
                        }
                    }
                }
                // Reached when login fails for any reason other than a missing user, or when
                // lookup or registration fails.
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", q } });
                Loading = false;
            }
            else
            {
                try
                {
                    // Login is async void, so Execute returns at its first await and the main
                    // window is brought forward while that login is still in flight.
                    LoginCommand?.Execute(await GoogleLogin.HandleRedirect());
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindow, new Dictionary<string, object> { { "SetWindowToForeground", null } }));
                }
                catch (Exception ex)
                {
                    // Redirect errors are shown as a code 0 tooltip with the exception message.
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel { code = 0, msg = ex.Message } } });
                }
            }
        }
    }

    /// <summary>
    /// One region from CultureList; ISORegionName holds its two-letter code.
    /// </summary>
    public class CountryInfoFeb
    {
        public string EnglishName { get ; set ; }
        public string ChineseName { get ; set ; }
        public string ISORegionName { get ; set ; }
    }
    /// <summary>
    /// List entry whose Initials gives a single leading letter computed on first read.
    /// </summary>
    public class CountryItemModel
    {
        public string Name { get; set; }
        /// <summary>
        /// The default char '\0' marks a value not yet computed.
        /// </summary>
        private char _initials;
        public char Initials
        {
            get
            {
                // An empty or null Name makes First throw; the catch returns 'Z' without caching
                // it, so the next read tries again.
                try
                {
                    // Chinese names use the first character of their pinyin, other names their own
                    // first character; the result is cached.
                    if (_initials == default)
                        _initials = TinyPinyin.PinyinHelper.IsChinese(Name.First()) ? TinyPinyin.PinyinHelper.GetPinyin(Name, " ").First() : Name.First();
                    return _initials;
                }
                catch { return 'Z'; }
            }
        }
    }
}
