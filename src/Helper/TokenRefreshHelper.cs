/*
 * Manages the API v2 login session kept on App.GlobalVariable.UserInfo. It classifies server error
 * responses, copies session fields (session_key, sk_ver, uid_v2, uid_v2_exp) from responses into
 * the user model, and saves the model to UserListDatabase and UserInfoDatabase. RefreshAsync
 * renews the session through User_tokenAsync under a one-slot semaphore, and RefreshIfNeededAsync
 * calls it at startup only when expiry is near. When the server kicks the device, ForceReLogin
 * stops the cloud service, drops the account, and then either restarts into another account that
 * still has a session key or shows the login dialog on the UI thread. Sign-out takes the same
 * switch-or-restart path and ends by restarting the process.
 */
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Newtonsoft.Json.Linq;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// Session and login recovery for API v2. Guarded so only one recovery flow runs at a time.
    /// </summary>
    public static class TokenRefreshHelper
    {
        /// <summary>
        /// One-slot semaphore that lets only one RefreshAsync call request and write a session at a
        /// time; later callers wait their turn rather than skip.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// 0/1 flag set through Interlocked by ForceReLogin; a second kick while it is 1 is logged
        /// and ignored. It goes back to 0 when there is no dispatcher or after the UI callback
        /// finishes.
        /// </summary>
        private static int _forcingRelogin;
        /// <summary>
        /// Seconds before <c>uid_v2_exp</c> that startup refresh is allowed (7 days — well in advance).
        /// </summary>
        private const int PreRefreshWindowSeconds = 604800;
        /// <summary>
        /// 0/1 flag that lets only one RefreshIfNeededAsync run its delay and refresh; concurrent
        /// calls return at once instead of queueing on Gate.
        /// </summary>
        private static int _proactiveRefreshRunning;

        /// <summary>
        /// Tests the lowercased "msg" field, which must name the session key (with underscore or
        /// space) and also contain "invalid". For example, "Session_Key invalid" gives true and
        /// "session expired" gives false. Unparseable content or a missing msg becomes "" and gives
        /// false.
        /// </summary>
        public static bool IsSessionInvalid(string content)
        {
            var msg = (ExtractMsg(content) ?? "").ToLowerInvariant();
            return (msg.Contains("session_key") || msg.Contains("session key")) && msg.Contains("invalid");
        }

        /// <summary>
        /// Case-insensitive substring test on "msg"; content that is not JSON, or has no msg, gives
        /// false.
        /// </summary>
        public static bool IsCryptoModeError(string content)
        {
            return (ExtractMsg(content) ?? "").ToLowerInvariant().Contains("crypto mode error");
        }

        /// <summary>
        /// A numeric "code" of -10001 or -10022 means the device was logged out. A missing code
        /// counts as 0, and any parse or cast failure returns false.
        /// </summary>
        public static bool IsDeviceLoggedOut(string content)
        {
            try
            {
                int code = (int?)JObject.Parse(content ?? "")["code"] ?? 0;
                return code == -10001 || code == -10022;
            }
            catch
            {
                return false;
            }
        }

        public static string ExtractMsgPublic(string content)
        {
            return ExtractMsg(content);
        }

        /// <summary>
        /// Returns the top-level "msg" as text, or null when the content has no msg or is not a
        /// JSON object; null content is parsed as "", which fails and also yields null.
        /// </summary>
        private static string ExtractMsg(string content)
        {
            try
            {
                return JObject.Parse(content ?? "")["msg"]?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copy of the current session credentials, or null when there is no session.
        /// </summary>
        public static SessionCredential? GetCredentialSnapshot(UserInfoModel user)
        {
            // A user with an empty session_key counts as having no session, even when uid_v2 is
            // set.
            if (user == null || string.IsNullOrEmpty(user.session_key))
                return null;
            return new SessionCredential(user.session_key, user.sk_ver);
        }

        /// <summary>
        /// Persist API v2 login session fields: uid_v2 and session_key are stored together as a pair;
        /// uid_v2_exp is only updated when a positive value is given.
        /// </summary>
        public static void SetSession(UserInfoModel user, string sessionKey, string skVer,
            string uidV2 = null, long? uidV2Exp = null)
        {
            // Without a session key nothing is written, so uid_v2 is never stored alone here;
            // ApplySessionFromResponse handles that case itself.
            if (user == null || string.IsNullOrEmpty(sessionKey))
                return;

            if (!string.IsNullOrEmpty(uidV2))
                user.uid_v2 = uidV2;

            user.session_key = sessionKey;
            // An empty sk_ver is stored as null.
            user.sk_ver = string.IsNullOrEmpty(skVer) ? null : skVer;

            // A zero or negative expiry keeps the stored one, so a response without an expiry does
            // not reset a known one.
            if (uidV2Exp.HasValue && uidV2Exp.Value > 0)
                user.uid_v2_exp = uidV2Exp.Value;
        }

        /// <summary>
        /// Collect session fields from a login/register/logon response (top-level or data.user),
        /// then persist via <see cref="SetSession"/>.
        /// </summary>
        public static void ApplySessionFromResponse(UserInfoModel userInfo, string responseJson)
        {
            if (userInfo == null || string.IsNullOrWhiteSpace(responseJson))
                return;

            try
            {
                var data = JObject.Parse(responseJson)["data"];
                if (data == null)
                    return;

                // Each field is read from data first and from data.user second, so both response
                // shapes work; a top-level value wins when both exist.
                string uidV2 = data["uid_v2"]?.ToString() ?? data["user"]?["uid_v2"]?.ToString();
                string sessionKey = data["session_key"]?.ToString() ?? data["user"]?["session_key"]?.ToString();
                string skVer = data["sk_ver"]?.ToString() ?? data["user"]?["sk_ver"]?.ToString();
                // A non-numeric expiry makes this cast throw into the catch below before anything
                // on userInfo has been written.
                long exp = (long?)data["uid_v2_exp"] ?? (long?)data["user"]?["uid_v2_exp"] ?? 0;

                // A uid that arrives without a session key is stored directly, because SetSession
                // would ignore it.
                if (!string.IsNullOrEmpty(uidV2) && string.IsNullOrEmpty(sessionKey))
                    userInfo.uid_v2 = uidV2;

                if (!string.IsNullOrEmpty(sessionKey))
                    SetSession(userInfo, sessionKey, skVer, uidV2, exp > 0 ? exp : (long?)null);
                else if (exp > 0)
                    userInfo.uid_v2_exp = exp;

                // The log holds only the session key length and the last six characters of uid_v2,
                // not the full values.
                ApiV2Diagnostics.Write(
                    "LoginSession applied sessionLen={0} sk_ver={1} uidTail={2} exp={3}",
                    userInfo.session_key?.Length ?? 0,
                    userInfo.sk_ver ?? "-",
                    !string.IsNullOrEmpty(userInfo.uid_v2) && userInfo.uid_v2.Length >= 6
                        ? userInfo.uid_v2.Substring(userInfo.uid_v2.Length - 6)
                        : userInfo.uid_v2 ?? "-",
                    userInfo.uid_v2_exp);
            }
            catch (System.Exception ex)
            {
                ApiV2Diagnostics.Write("ApplySessionFromResponse error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Fills only the empty session fields of target from source. session_key and sk_ver are
        /// copied as a pair, so target never joins its own key with the version of another key.
        /// </summary>
        public static void PreserveSessionFields(UserInfoModel target, UserInfoModel source)
        {
            if (target == null || source == null)
                return;

            if (string.IsNullOrEmpty(target.login_token))
                target.login_token = source.login_token;
            if (string.IsNullOrEmpty(target.uid_v2))
                target.uid_v2 = source.uid_v2;
            if (string.IsNullOrEmpty(target.session_key))
            {
                target.session_key = source.session_key;
                target.sk_ver = source.sk_ver;
            }
            if (target.uid_v2_exp <= 0 && source.uid_v2_exp > 0)
                target.uid_v2_exp = source.uid_v2_exp;
        }

        /// <summary>
        /// Clear the local session; keep login_token for reconnect.
        /// </summary>
        public static void ClearLocalSession()
        {
            try
            {
                // The current account's list entry loses its session fields but keeps login_token
                // and uid_v2; the active "UserInfo" record is then emptied. Database exceptions
                // are swallowed, so UserInfo is still set to null below.
                var user = App.GlobalVariable.UserInfo;
                // An account with no positive uid_org has no list key, so only the active record
                // is cleared.
                if (user != null && user.uid_org > 0)
                {
                    user.session_key = null;
                    user.sk_ver = null;
                    user.uid_v2_exp = 0;
                    UserListDatabase.SetItem($"{user.uid_org}", IFHandle.Standard(user));
                }
                UserInfoDatabase.SetItem("UserInfo", string.Empty);
            }
            catch
            {
            }

            App.GlobalVariable.UserInfo = null;
        }

        /// <summary>
        /// Refresh session via user_token.
        /// </summary>
        public static async Task<bool> RefreshAsync()
        {
            // Waits instead of skipping, so concurrent refreshes run one after another.
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Captured before the network call so the result can be checked against the
                // account that is still current afterwards.
                string beforeUid = App.GlobalVariable.UserInfo?.uid_v2;
                string raw = await FbInterface.User_tokenAsync().ConfigureAwait(false);
                var root = JObject.Parse(raw);

                int code = (int?)root["code"] ?? -1;
                var data = root["data"];
                // The server may return the uid as "uid" or "uid_v2"; "uid" is preferred.
                string uidV2 = (data?["uid"])?.ToString() ?? (data?["uid_v2"])?.ToString();
                string sessionKey = (data?["session_key"])?.ToString();
                string skVer = (data?["sk_ver"])?.ToString();
                long exp = (long?)data?["uid_v2_exp"] ?? 0;

                // Success needs code 1 plus a uid and a session key, and a missing code counts as
                // -1. Any other response leaves the session untouched.
                if (code != 1 || string.IsNullOrEmpty(uidV2) || string.IsNullOrEmpty(sessionKey))
                {
                    ApiV2Diagnostics.Write(
                        "Refresh fail code={0} msg={1}",
                        code,
                        (root["msg"])?.ToString() ?? "");

                    return false;
                }

                UserInfoModel user = App.GlobalVariable.UserInfo;
                // If the user signed out or switched accounts while the request was pending, the
                // new key belongs to a different account and is dropped.
                if (user == null || user.uid_v2 != beforeUid)
                {
                    ApiV2Diagnostics.Write("Refresh discarded: account switched during refresh");
                    return false;
                }

                // Without an expiry from the server, 30 days (2592000 s) from now is assumed. With
                // now = 1,000,000 that gives 3,592,000, so the 7-day window in
                // RefreshIfNeededAsync opens 23 days later.
                long effectiveExp = exp > 0 ? exp : DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2592000L;

                SetSession(user, sessionKey, skVer, uidV2, effectiveExp);
                // Written to both the account list and the active record, so a restart or an
                // account switch reads the new key.
                UserListDatabase.SetItem($"{user.uid_org}", IFHandle.Standard(user));
                UserInfoDatabase.SetItem("UserInfo", IFHandle.Standard(user));

                ApiV2Diagnostics.Write(
                    "Refresh done ok=True sk_ver={0} sessionLen={1}",
                    user.sk_ver ?? "-",
                    user.session_key?.Length ?? 0);

                return true;
            }
            catch (Exception ex)
            {
                // Parse, network and database errors all end here as false; finally then releases
                // Gate.
                ApiV2Diagnostics.Write("Refresh exception: {0}", ex.Message);
                return false;
            }
            finally
            {
                Gate.Release();
            }
        }

        /// <summary>
        /// Startup refresh only within <see cref="PreRefreshWindowSeconds"/> of expiry, not every launch.
        /// </summary>
        public static async Task RefreshIfNeededAsync()
        {
            var user = App.GlobalVariable.UserInfo;
            if (user == null || string.IsNullOrEmpty(user.session_key)
                || string.IsNullOrEmpty(user.uid_v2))
                return;

            if (user.uid_v2_exp <= 0)
                return;

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // With exp = 2,000,000 the window starts at 1,395,200. At now = 1,400,000 the refresh
            // runs, and at 1,300,000 it returns. A session that has already expired also falls
            // inside the window.
            long windowStart = user.uid_v2_exp - PreRefreshWindowSeconds;
            if (now < windowStart)
                return;

            if (Interlocked.CompareExchange(ref _proactiveRefreshRunning, 1, 0) != 0)
            {
                ApiV2Diagnostics.Write("RefreshIfNeeded skipped: already running");
                return;
            }

            try
            {
                ApiV2Diagnostics.Write(
                    "RefreshIfNeeded: within 7d window, delay 5s then user_token (exp={0} now={1})",
                    user.uid_v2_exp,
                    now);

                // The flag stays set through the 5-second delay, so repeated calls in that time
                // are skipped. The bool from RefreshAsync is not used.
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                await RefreshAsync().ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Exchange(ref _proactiveRefreshRunning, 0);
            }
        }

        /// <summary>
        /// Stop services immediately on session kick, remove the account from the list, then auto-switch or show a login dialog.
        /// </summary>
        public static void ForceReLogin()
        {
            if (Interlocked.CompareExchange(ref _forcingRelogin, 1, 0) != 0)
            {
                ApiV2Diagnostics.Write("ForceReLogin ignored: already in progress");
                return;
            }

            ApiV2Diagnostics.Write("ForceReLogin begin");

            // The cloud service is stopped before any session data is cleared.
            AppPipe.TryStopCloud(60000);

            UserInfoModel current = App.GlobalVariable.UserInfo;
            // Both values are read before ClearLocalSession sets UserInfo to null, because
            // FindNextLoggedInAccount skips the account whose uid_org matches the current one.
            UserInfoModel next = FindNextLoggedInAccount();

            ClearLocalSession();
            if (current != null && current.uid_org > 0)
            {
                try
                {
                    // After its session fields are cleared, the kicked account's list entry is
                    // deleted entirely.
                    UserListDatabase.DeleteItem($"{current.uid_org}");
                    ApiV2Diagnostics.Write("ForceReLogin: removed kicked account uid_org={0} from list", current.uid_org);
                }
                catch
                {
                }
            }

            // With no WPF application there is nowhere to show UI, so the flag is reset and
            // neither a switch nor the dialog happens.
            Dispatcher ui = Application.Current?.Dispatcher;
            if (ui == null)
            {
                Interlocked.Exchange(ref _forcingRelogin, 0);
                return;
            }

            // BeginInvoke queues the UI work, so ForceReLogin returns without waiting for the
            // message box.
            ui.BeginInvoke(new Action(() =>
            {
                try
                {
                    HandyControl.Controls.MessageBox.Show(
                        "This current device is logged out, please sign in again.",
                        "Notes",
                        MessageBoxButton.OK,
                        MessageBoxImage.None);

                    // Switching writes the next account as the active record, starts a new
                    // instance with the "Restart" argument, and kills this process; the lines
                    // after Kill are a further stop.
                    if (next != null)
                    {
                        ApiV2Diagnostics.Write("ForceReLogin: auto switch to account uid_org={0}", next.uid_org);
                        UserInfoDatabase.SetItem("UserInfo", IFHandle.Standard(next));
                        Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, "Restart") { UseShellExecute = true });
                        Process.GetCurrentProcess().Kill();
                        Environment.Exit(0);
                        return;
                    }

                    ApiV2Diagnostics.Write("ForceReLogin: no other logged-in account, show login");
                    // With no other account, the login dialog opens in this same process.
                    ShowLoginDialog();
                }
                catch
                {
                }
                finally
                {
                    // Runs once the dialog closes or an error occurs, so a later kick can be
                    // handled again.
                    Interlocked.Exchange(ref _forcingRelogin, 0);
                }
            }));
        }

        /// <summary>
        /// Explicit user sign-out.
        /// </summary>
        public static void LogoutAndSwitchOrRestart()
        {
            // The blocking stop holds the calling thread. current and next are both read before
            // anything changes.
            var current = App.GlobalVariable.UserInfo;
            var next = FindNextLoggedInAccount();
            AppPipe.TryStopCloud(60000);
            CompleteLogoutAfterCloudStopped(current, next);
        }

        /// <summary>
        /// UI-thread logout using the asynchronous TryStopCloud.
        /// </summary>
        public static async Task LogoutAndSwitchOrRestartAsync()
        {
            var current = App.GlobalVariable.UserInfo;
            var next = FindNextLoggedInAccount();
            // ConfigureAwait(true) resumes on the caller's context, so
            // CompleteLogoutAfterCloudStopped runs on the UI thread when called from there.
            await AppPipe.TryStopCloudAsync(60000).ConfigureAwait(true);
            CompleteLogoutAfterCloudStopped(current, next);
        }

        /// <summary>
        /// Next logged-in account (same list as Logout, before clearing local session).
        /// </summary>
        public static UserInfoModel PeekNextLoggedInAccount()
        {
            return FindNextLoggedInAccount();
        }

        /// <summary>
        /// Deletes the current account from the list, sets the active record to next or to empty,
        /// then restarts and kills the process, so the caller never gets control back.
        /// </summary>
        public static void CompleteLogoutAfterCloudStopped(UserInfoModel current, UserInfoModel next)
        {
            if (current != null && current.uid_org > 0)
            {
                try
                {
                    UserListDatabase.DeleteItem($"{current.uid_org}");
                }
                catch
                {
                }
            }

            if (next != null)
            {
                UserInfoDatabase.SetItem("UserInfo", IFHandle.Standard(next));
                ApiV2Diagnostics.Write("Logout: auto switch to account uid_org={0}", next.uid_org);
            }
            else
            {
                UserInfoDatabase.SetItem("UserInfo", string.Empty);
                ApiV2Diagnostics.Write("Logout: no other logged-in account, restart to login");
            }

            App.GlobalVariable.UserInfo = null;
            Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, "Restart") { UseShellExecute = true });
            Process.GetCurrentProcess().Kill();
            Environment.Exit(0);
        }

        /// <summary>
        /// Returns the first list entry, in table order, that parses, has a positive uid_org, is
        /// not the current account and holds a session key. Entries that fail to parse are skipped,
        /// and any exception is logged and gives null.
        /// </summary>
        private static UserInfoModel FindNextLoggedInAccount()
        {
            try
            {
                var currentUid = App.GlobalVariable.UserInfo?.uid_org;
                foreach (var item in UserListDatabase.GetTable())
                {
                    var userInfo = IFHandle.Analyze<UserInfoModel>(item, out _);
                    if (userInfo == null || userInfo.uid_org <= 0)
                        continue;
                    // When there is no current user, currentUid is null and this test skips
                    // nothing.
                    if (userInfo.uid_org == currentUid)
                        continue;
                    if (!string.IsNullOrEmpty(userInfo.session_key))
                        return userInfo;
                }
            }
            catch (Exception ex)
            {
                ApiV2Diagnostics.Write("FindNextLoggedInAccount error: {0}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns true when the current account has no session_key and must sign in again;
        /// otherwise starts the proactive refresh.
        /// </summary>
        public static bool CheckSessionOnStartup()
        {
            // Returns true only for a known account (uid_org > 0) that has lost its session key.
            // Having no user at all returns false, and RefreshIfNeededAsync then exits early.
            var user = App.GlobalVariable.UserInfo;
            if (user != null && user.uid_org > 0 && string.IsNullOrEmpty(user.session_key))
                return true;

            // Not awaited: startup goes on while the refresh runs in the background.
            RefreshIfNeededAsync();
            return false;
        }

        /// <summary>
        /// Show the login dialog (fallback after a kick when no other logged-in account exists).
        /// </summary>
        private static void ShowLoginDialog()
        {
            var app = Application.Current as App;
            if (app == null)
                return;

            app.Container.Resolve<IDialogService>().ShowDialog(
                PrismManager.LoginView,
                (arg) =>
                {
                    // Yes adopts the returned account; any other result exits the application
                    // through ExitCommand.
                    if (arg.Result == ButtonResult.Yes)
                    {
                        var userInfo = arg.Parameters.GetValue<UserInfoModel>("value");
                        // A login without a session key is rejected: a message is shown, the
                        // session is cleared, and the dialog is not reopened.
                        if (string.IsNullOrEmpty(userInfo?.session_key))
                        {
                            try
                            {
                                HandyControl.Controls.MessageBox.Show(
                                    "Login succeeded but session_key is missing. Please try again later.",
                                    "Notes",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.None);
                            }
                            catch { }
                            ClearLocalSession();
                            return;
                        }

                        App.GlobalVariable.UserInfo = userInfo;
                        // Exact, case-sensitive region match; a null region sets both flags to
                        // false.
                        App.GlobalVariable.IsChina = userInfo.region?.Equals("china") ?? false;
                        App.GlobalVariable.IsTest = userInfo.region?.Equals("snowtop") ?? false;
                        App.GlobalVariable.SettingConstant.Sync_uid = userInfo.uid_v2;
                        App.GlobalVariable.SettingConstant.Sync_uid_org = $"{userInfo.uid_org}";

                        UserInfoDatabase.SetItem("UserInfo", IFHandle.Standard(userInfo));
                        // Not awaited; the dialog callback continues without waiting for this
                        // call.
                        FbInterface.DeviceAsync();

                        try
                        {
                            // A kick found at start comes before the main window opened its views,
                            // so they are opened here before they are told the user.
                            var regionManager = app.Container.Resolve<IRegionManager>();
                            if (!regionManager.Regions[PrismManager.FileInfoMenuViewRegionName].Views.Any())
                            {
                                regionManager.RequestNavigate(PrismManager.FileInfoMenuViewRegionName, PrismManager.FileInfoMenuView);
                                regionManager.RequestNavigate(PrismManager.FileInfoHeaderViewRegionName, PrismManager.FileInfoHeaderView);
                            }
                            // As after a fresh login: the main window takes the new account's state
                            // and cloud, and its journal starts again at the recent view.
                            var main = (ObroLio.ViewModels.FebMainWindowViewModel)app.MainWindow.DataContext;
                            main.ApplyLogin();
                            main.Journal?.Clear();
                            // The journal is taken from the navigation callback, replacing the one
                            // cleared just above.
                            regionManager.RequestNavigate(PrismManager.FileInfoContentViewRegionName, PrismManager.FileInfoRecentView, args => main.Journal = args.Context.NavigationService.Journal);
                            var eventAggregator = app.Container.Resolve<IEventAggregator>();
                            string[] viewModules =
                            {
                                PrismManager.FileInfoMenuViewModel,
                                PrismManager.FileInfoHeaderViewModel,
                                PrismManager.FileInfoRecentViewModel
                            };
                            // Each of the three view models gets the same message carrying the new
                            // UserInfo, keyed by its name. Any failure in this block is swallowed.
                            foreach (var viewModule in viewModules)
                            {
                                eventAggregator.GetEvent<MessageSentEvent>().Publish(
                                    new KeyDictionary(viewModule, new System.Collections.Generic.Dictionary<string, object>
                                    {
                                        { "UserInfo", App.GlobalVariable.UserInfo }
                                    }));
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        ControlCommands.ExitCommand.Execute();
                    }
                });
        }
    }
}
