/*
 * Bootstraps the WPF application on Prism with the DryIoc container. OnStartup picks the UI
 * culture from the stored user region and handles launch or activation arguments. It exits early
 * when another process of the same name already has a window, installs global exception logging,
 * and only then lets Prism run RegisterTypes and CreateShell. RegisterTypes maps views and dialogs
 * by type so region navigation and the dialog service can find them by name. GlobalVariableLoad
 * fills the static GlobalVariable with database, device, settings, media engine and server state,
 * mixing synchronous steps with background tasks that are not awaited. Deep-link and notification
 * payloads go to the main window's view model when GlobalVariable.IsLoaded is set, and are
 * otherwise queued in GlobalVariable.StartEvent.
 */
using DesktopBridge;
using ObroLio.Resources;
using ObroLio.Resources.Commands;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using ObroLio.Resources.Notifications;
using ObroLio.Resources.UserControls.Dialog.Activity.ViewModels;
using ObroLio.Resources.UserControls.Dialog.Activity.Views;
using ObroLio.Resources.UserControls.Dialog.AudioPlayer.ViewModels;
using ObroLio.Resources.UserControls.Dialog.AudioPlayer.Views;
using ObroLio.Resources.UserControls.Dialog.Channel.ViewModels;
using ObroLio.Resources.UserControls.Dialog.Channel.Views;
using ObroLio.Resources.UserControls.Dialog.CloudDownload.Views;
using ObroLio.Resources.UserControls.Dialog.Download.ViewModels;
using ObroLio.Resources.UserControls.Dialog.Download.Views;
using ObroLio.Resources.UserControls.Dialog.Files.ViewModels;
using ObroLio.Resources.UserControls.Dialog.Files.Views;
using ObroLio.Resources.UserControls.Dialog.Hidden.ViewModels;
using ObroLio.Resources.UserControls.Dialog.Hidden.Views;
using ObroLio.Resources.UserControls.Dialog.Properties.ViewModels;
using ObroLio.Resources.UserControls.Dialog.Properties.Views;
using ObroLio.Resources.UserControls.Dialog.Setting.ViewModels;
using ObroLio.Resources.UserControls.Dialog.Setting.Views;
using ObroLio.Resources.UserControls.Dialog.Share.ViewModels;
using ObroLio.Resources.UserControls.Dialog.Share.Views;
using ObroLio.Resources.UserControls.Dialog.Transfer.ViewModels;
using ObroLio.Resources.UserControls.Dialog.Transfer.Views;
using ObroLio.Resources.UserControls.Dialog.ViewModels;
using ObroLio.Resources.UserControls.Dialog.Views;
using ObroLio.Resources.UserControls.FirstLevel.FileInfoContent.Views;
using ObroLio.Resources.UserControls.FirstLevel.FileInfoDirectory.Views;
using ObroLio.Resources.UserControls.FirstLevel.Views;
using ObroLio.Resources.UserControls.SecondLevel.Views;
using ObroLio.Resources.UserControls.Theater.ViewModels;
using ObroLio.Resources.UserControls.Theater.Views;
using ObroLio.Resources.UserControls.VlcPlayer.Dialog.ViewModels;
using ObroLio.Resources.UserControls.VlcPlayer.Dialog.Views;
using ObroLio.ViewModels;
using ObroLio.Views;
using FlyleafLib;
using HandyControl.Tools;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;
using Microsoft.Windows.PushNotifications;
using Newtonsoft.Json;
using Prism.DryIoc;
using Prism.Ioc;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Windows.ApplicationModel.Activation;
using MessageBox = System.Windows.MessageBox;

namespace ObroLio
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Created with the App instance. Notification calls Init on it and hooks Unregister to
        /// process exit, and Notification is only called for packaged runs, so in unpackaged runs
        /// this file constructs it but never initialises it.
        /// </summary>
        private readonly NotificationManager NotificationManager = new();

        //消息广播参数
        const int SW_PARENTOPENING = 3;      //窗口默认显示方式
        /// <summary>
        /// Custom message id that ProcessSearch sends to the running instance's window after
        /// bringing it forward. SW_PARENTOPENING is the lParam for this message and for the other
        /// SendMessage call there.
        /// </summary>
        public const uint WM_SHOWWINDOW = 0x9112; //展示主窗口广播

        /// <summary>
        /// 初始参数
        /// </summary>
        public static GlobalVariableModel GlobalVariable { get; set; } = new GlobalVariableModel();

        /// <summary>
        /// Prism calls this during base.OnStartup. Resolving through the container rather than
        /// using new lets DryIoc supply any constructor dependencies the window declares.
        /// </summary>
        protected override Window CreateShell()
        {
            return Container.Resolve<FebMainWindow>();
        }

        /// <summary>
        /// 注册View
        /// </summary>
        /// <param name="containerRegistry"></param>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            #region 文件列表菜单
            // RegisterForNavigation with only a view type registers the view under its class name
            // as the navigation key. With no view model given, the DataContext comes from whatever
            // the view sets up itself, such as Prism's auto-wiring.
            containerRegistry.RegisterForNavigation<FileInfoMenuView>();
            containerRegistry.RegisterForNavigation<FileInfoHeaderView>();
            containerRegistry.RegisterForNavigation<FileInfoMetadataView>();
            containerRegistry.RegisterForNavigation<FileInfoContentView>();
            containerRegistry.RegisterForNavigation<FileInfoOfflineView>();
            containerRegistry.RegisterForNavigation<FileInfoRecentView>();
            containerRegistry.RegisterForNavigation<FileInfoRecycleBinView>();
            containerRegistry.RegisterForNavigation<FileInfoSearchView>();
            containerRegistry.RegisterForNavigation<FileInfoSharedView>();
            containerRegistry.RegisterForNavigation<FileInfoStarredView>();
            #endregion

            #region 剧场
            containerRegistry.RegisterForNavigation<TheaterHomeView>();
            // The two-type form binds the view model explicitly, so these theater pages don't
            // depend on the naming convention to find their view models.
            containerRegistry.RegisterForNavigation<TheaterMovieDetailView, TheaterMovieDetailViewModel>();
            containerRegistry.RegisterForNavigation<TheaterTvDetailView, TheaterTvDetailViewModel>();
            containerRegistry.RegisterForNavigation<TheaterActorListView, TheaterActorListViewModel>();
            containerRegistry.RegisterForNavigation<TheaterActorDetailView, TheaterActorDetailViewModel>();
            containerRegistry.RegisterForNavigation<TheaterMediaListView, TheaterMediaListViewModel>();
            containerRegistry.RegisterForNavigation<TheaterMovieListListView, TheaterMovieListListViewModel>();
            containerRegistry.RegisterForNavigation<TheaterMovieListDetailView, TheaterMovieListDetailViewModel>();
            containerRegistry.RegisterForNavigation<TheaterMovieListRecommendView, TheaterMovieListRecommendViewModel>();
            containerRegistry.RegisterForNavigation<TheaterMovieListCompilationListView, TheaterMovieListCompilationListViewModel>();
            containerRegistry.RegisterForNavigation<TheaterMovieListCompilationDetailView, TheaterMovieListCompilationDetailViewModel>();
            containerRegistry.RegisterForNavigation<TheaterMovieListEditorView, TheaterMovieListEditorViewModel>();
            containerRegistry.RegisterForNavigation<TheaterMovieListCoverView, TheaterMovieListCoverViewModel>();
            containerRegistry.RegisterForNavigation<TheaterMovieListMediaPickerView, TheaterMovieListMediaPickerViewModel>();
            containerRegistry.RegisterForNavigation<TheaterFavoriteView, TheaterFavoriteViewModel>();
            containerRegistry.RegisterForNavigation<TheaterFavoriteEditorView, TheaterFavoriteEditorViewModel>();
            containerRegistry.RegisterForNavigation<TheaterMediaOfflineView, TheaterMediaOfflineViewModel>();
            containerRegistry.RegisterForNavigation<TheaterDownloadedFilesView, TheaterDownloadedFilesViewModel>();
            // RegisterDialog makes the view available to Prism's IDialogService under its class
            // name, paired with the given view model. Navigation pages and dialogs are found by
            // different services, so a type must be registered the way its callers open it.
            containerRegistry.RegisterDialog<TheaterMovieListEditView, TheaterMovieListEditViewModel>();
            containerRegistry.RegisterDialog<TheaterLanguageSelectView, TheaterLanguageSelectViewModel>();
            containerRegistry.RegisterDialog<TheaterEpisodeDetailView, TheaterEpisodeDetailViewModel>();
            containerRegistry.RegisterDialog<TheaterDownloadActionView, TheaterDownloadActionViewModel>();
            containerRegistry.RegisterDialog<TheaterFileDownloadView, TheaterFileDownloadViewModel>();
            containerRegistry.RegisterDialog<TheaterTvFileDownloadView, TheaterTvFileDownloadViewModel>();
            containerRegistry.RegisterDialog<TheaterNoFilesSearchView, TheaterNoFilesSearchViewModel>();
            containerRegistry.RegisterDialog<TheaterMediaFilterView, TheaterMediaFilterViewModel>();
            containerRegistry.RegisterDialog<TheaterFilterCountrySelectView, TheaterFilterCountrySelectViewModel>();
            containerRegistry.RegisterDialog<TheaterAddToMovieListView, TheaterAddToMovieListViewModel>();
            containerRegistry.RegisterDialog<TheaterCreateMovieListView, TheaterCreateMovieListViewModel>();
            containerRegistry.RegisterDialog<TheaterIgnoredFilesView, TheaterIgnoredFilesViewModel>();
            #endregion

            #region 文件列表内容
            // Each list layout is its own navigation target, addressed by its class name like the
            // other pages.
            containerRegistry.RegisterForNavigation<FileContentDetailsView>();
            containerRegistry.RegisterForNavigation<FileContentTilesView>();
            containerRegistry.RegisterForNavigation<FileDetailsView>();
            containerRegistry.RegisterForNavigation<FileMediumView>();
            containerRegistry.RegisterForNavigation<FileTilesView>();
            containerRegistry.RegisterForNavigation<FileWaterfallView>();
            #endregion

            #region 动态
            // This section mixes dialogs and navigation pages, and the two registrations are
            // independent of each other.
            containerRegistry.RegisterDialog<ActivityFamilyInviteView, ActivityFamilyInviteViewModel>();
            containerRegistry.RegisterForNavigation<ActivityLstShareView>();
            containerRegistry.RegisterForNavigation<ActivityLstView>();
            containerRegistry.RegisterDialog<ActivityView, ActivityViewModel>();
            #endregion

            #region 二级
            // The full and mini audio player layouts are plain navigation pages, with no explicit
            // view model.
            containerRegistry.RegisterForNavigation<AudioPlayerFullView>();
            containerRegistry.RegisterForNavigation<AudioPlayerMiniView>();
            #endregion

            #region 音频播放器
            // The audio player dialog and its musiclist and lyrics dialogs are bound to explicit
            // view models. The cover, edit and list pages between them are navigation-only.
            containerRegistry.RegisterDialog<AudioPlayerView, AudioPlayerViewModel>();
            containerRegistry.RegisterForNavigation<MuscilistCoverView>();
            containerRegistry.RegisterForNavigation<MusiclistEditView>();
            containerRegistry.RegisterForNavigation<MusiclistView>();
            containerRegistry.RegisterDialog<AudioPlayerMusiclistView, AudioPlayerMusiclistViewModel>();
            containerRegistry.RegisterDialog<AudioPlayerLyricsView, AudioPlayerLyricsViewModel>();

            #endregion

            #region 频道
            containerRegistry.RegisterDialog<ChannelFollowView, ChannelFollowViewModel>();
            containerRegistry.RegisterDialog<ChannelMessageView, ChannelMessageViewModel>();
            containerRegistry.RegisterDialog<ChannelArticleListView, ChannelArticleListViewModel>();
            containerRegistry.RegisterDialog<ChannelArticleEditView, ChannelArticleEditViewModel>();
            containerRegistry.RegisterDialog<ChannelArticleDetailView, ChannelArticleDetailViewModel>();
            // ChannelMessageLstView is the only navigation page in this section. Like the theater
            // pages, it is paired with its view model.
            containerRegistry.RegisterForNavigation<ChannelMessageLstView, ChannelMessageLstViewModel>();
            #endregion

            #region 云端下载
            containerRegistry.RegisterForNavigation<CloudDownloadHomeView>();
            containerRegistry.RegisterForNavigation<CloudDownloadSelectView>();
            // CloudDownloadView is the only dialog in this section. The home, select and task
            // pages around it are navigation targets.
            containerRegistry.RegisterDialog<CloudDownloadView, CloudDownloadViewModel>();
            containerRegistry.RegisterForNavigation<CloudDownloadTaskActiveView>();
            containerRegistry.RegisterForNavigation<CloudDownloadTaskCompleteView>();
            containerRegistry.RegisterForNavigation<CloudDownloadTaskFilesView>();
            #endregion

            #region 评论
            containerRegistry.RegisterForNavigation<CommentLstView>();
            containerRegistry.RegisterDialog<CommentView, CommentViewModel>();
            containerRegistry.RegisterDialog<CommentWriteView, CommentWriteViewModel>();
            #endregion

            #region 文件
            containerRegistry.RegisterDialog<FileHistoryView, FileHistoryViewModel>();
            containerRegistry.RegisterDialog<FileModifyView, FileModifyViewModel>();
            containerRegistry.RegisterDialog<FilesDeleteView, FilesDeleteViewModel>();
            #endregion

            #region 文件传输
            // File transfer dialogs FilesReceiveView and FilesView sit alongside the folder, file
            // and preview selection pages registered for navigation.
            containerRegistry.RegisterDialog<FilesReceiveView, FilesReceiveViewModel>();
            containerRegistry.RegisterForNavigation<FolderSelectView>();
            containerRegistry.RegisterForNavigation<FilesSelectView>();
            containerRegistry.RegisterForNavigation<FilesPreviewView>();
            containerRegistry.RegisterDialog<FilesView, FilesViewModel>();
            #endregion

            #region 隐藏文件
            containerRegistry.RegisterForNavigation<SyncFolderSelectView>();
            containerRegistry.RegisterForNavigation<HiddenEmailView>();
            containerRegistry.RegisterForNavigation<HiddenFilesView>();
            containerRegistry.RegisterForNavigation<HiddenPasswordEnterView>();
            containerRegistry.RegisterForNavigation<HiddenPasswordSetView>();
            // HiddenView is the dialog entry for this section. The email, files and password pages
            // above are navigation-only.
            containerRegistry.RegisterDialog<HiddenView, HiddenViewModel>();
            #endregion

            #region 文件属性
            containerRegistry.RegisterDialog<PropertiesDeleteView, PropertiesDeleteViewModel>();
            containerRegistry.RegisterDialog<PropertiesImdbBindView, PropertiesImdbBindViewModel>();
            containerRegistry.RegisterDialog<PropertiesScreenshotView, PropertiesScreenshotViewModel>();
            // PropertiesView and its related delete, binding, screenshot and sync-log dialogs each
            // carry their own view model.
            containerRegistry.RegisterDialog<PropertiesView, PropertiesViewModel>();
            containerRegistry.RegisterDialog<SyncLogView, SyncLogViewModel>();
            #endregion

            #region 设置
            containerRegistry.RegisterForNavigation<SettingAccountMyView>();
            containerRegistry.RegisterForNavigation<SettingAccountSecurityView>();
            containerRegistry.RegisterForNavigation<SettingAccountSwitchView>();
            containerRegistry.RegisterForNavigation<SettingBlockListView>();
            containerRegistry.RegisterForNavigation<SettingEmailView>();
            containerRegistry.RegisterForNavigation<SettingHomeView>();
            containerRegistry.RegisterForNavigation<SettingSyncFoldersView>();
            containerRegistry.RegisterForNavigation<SettingSyncConflictsView>();
            containerRegistry.RegisterForNavigation<SettingQualityView>();
            // SettingAudioLanguagePriorityView is registered twice: once as a navigation page and
            // once as a dialog with SettingAudioLanguagePriorityViewModel. It can therefore be
            // navigated to in a region or opened through the dialog service.
            containerRegistry.RegisterForNavigation<SettingAudioLanguagePriorityView>();
            containerRegistry.RegisterDialog<SettingAudioLanguagePriorityView, SettingAudioLanguagePriorityViewModel>();
            containerRegistry.RegisterForNavigation<SettingSpaceAddMemberView>();
            containerRegistry.RegisterForNavigation<SettingSpaceHomeView>();
            containerRegistry.RegisterForNavigation<SettingSpaceMyPlanView>();
            containerRegistry.RegisterForNavigation<SettingSpacePlanHistoryView>();
            containerRegistry.RegisterForNavigation<SettingSpaceSpeedFlowView>();
            // SettingView is the dialog registration for the settings section. The account, sync,
            // quality and space pages above are navigation-only.
            containerRegistry.RegisterDialog<SettingView, SettingViewModel>();
            #endregion

            #region 分享
            containerRegistry.RegisterForNavigation<ShareFilesView>();
            containerRegistry.RegisterForNavigation<ShareHomeView>();
            containerRegistry.RegisterForNavigation<ShareInviteView>();
            containerRegistry.RegisterForNavigation<ShareLinkLstView>();
            containerRegistry.RegisterForNavigation<ShareLinkCopyView>();
            containerRegistry.RegisterForNavigation<ShareLinkInviteView>();
            containerRegistry.RegisterForNavigation<ShareLinkSuccessView>();
            containerRegistry.RegisterForNavigation<SharePropertiesView>();
            containerRegistry.RegisterForNavigation<ShareRemoveView>();
            containerRegistry.RegisterForNavigation<ShareRulesView>();
            // ShareView and the two share-limit dialogs are dialogs. The other share pages are
            // navigation targets.
            containerRegistry.RegisterDialog<ShareView, ShareViewModel>();
            containerRegistry.RegisterDialog<ShareLimitCopyView, ShareLimitCopyViewModel>();
            containerRegistry.RegisterDialog<ShareLimitInviteView, ShareLimitInviteViewModel>();
            #endregion

            #region 传输
            containerRegistry.RegisterForNavigation<TransferAskAboutView>();
            containerRegistry.RegisterForNavigation<TransferUseView>();
            // The transfer section registers two pages for navigation and six dialogs with
            // explicit view models.
            containerRegistry.RegisterDialog<TransferView, TransferViewModel>();
            containerRegistry.RegisterDialog<TransferDownloadFolderView, TransferDownloadFolderViewModel>();
            containerRegistry.RegisterDialog<TransferDownloadQualityView, TransferDownloadQualityViewModel>();
            containerRegistry.RegisterDialog<TransferSubtitlesDownloadView, TransferSubtitlesDownloadViewModel>();
            containerRegistry.RegisterDialog<TransferSubtitlePreviewView, TransferSubtitlePreviewViewModel>();
            containerRegistry.RegisterDialog<TransferUploadReplaceView, TransferUploadReplaceViewModel>();
            #endregion

            #region UI
            // General UI dialogs, each paired with its view model and opened by class name through
            // the dialog service.
            containerRegistry.RegisterDialog<AboutView, AboutViewModel>();
            containerRegistry.RegisterDialog<AskAboutView, AskAboutViewModel>();
            containerRegistry.RegisterDialog<DevicesView, DevicesViewModel>();
            containerRegistry.RegisterDialog<ImageBrowserView, ImageBrowserViewModel>();
            containerRegistry.RegisterDialog<LoadingView, LoadingViewModel>();
            containerRegistry.RegisterDialog<LoginView, LoginViewModel>();
            containerRegistry.RegisterDialog<SpeedTestView, SpeedTestViewModel>();
            containerRegistry.RegisterDialog<TooltipView, TooltipViewModel>();
            containerRegistry.RegisterDialog<UpdateView, UpdateViewModel>();
            #endregion

            #region 学习中心
            containerRegistry.RegisterForNavigation<NewsCenterView>();
            #endregion

            #region 播放器
            // Player adjustment dialogs for colour, brightness, audio delay, network caching and
            // quality availability.
            containerRegistry.RegisterDialog<ColorPickerView, ColorPickerViewModel>();
            containerRegistry.RegisterDialog<PlayerBrightnessView, PlayerBrightnessViewModel>();
            containerRegistry.RegisterDialog<PlayerAudioDelayView, PlayerAudioDelayViewModel>();
            containerRegistry.RegisterDialog<PlayerNetworkCachingView, PlayerNetworkCachingViewModel>();
            containerRegistry.RegisterDialog<HighQualityUnavailableView, HighQualityUnavailableViewModel>();
            #endregion

            // CloseConfirm is registered outside any region and is the only dialog here without
            // the View suffix. Its dialog key is therefore the class name CloseConfirm.
            containerRegistry.RegisterDialog<CloseConfirm, CloseConfirmViewModel>();
        }

        /// <summary>
        /// 程序启动方法
        /// </summary>
        /// <param name="e"></param>
        protected override void OnStartup(StartupEventArgs e)
        {
            // OnLastWindowClose keeps the process alive while any window remains open.
            // Current.Shutdown in ProcessSearch still ends it explicitly.
            Current.ShutdownMode = ShutdownMode.OnLastWindowClose;

            // Reads the stored UserInfo JSON, turning a missing entry into an empty string. A null
            // anywhere along the chain makes the condition false, so IsChina is left unchanged
            // unless the region is exactly "china" under case-sensitive Equals.
            if (IFHandle.Analyze<UserInfoModel>(UserInfoDatabase.GetItem("UserInfo") ?? string.Empty, out _, "")?.region.Equals("china") ?? false)
            {
                GlobalVariable.IsChina = true;
            }
            //语种
            Dispatcher.Thread.CurrentUICulture = GlobalVariable.IsChina ? new CultureInfo("zh-CN") : new CultureInfo("");

            // Packaged runs get launch, protocol and toast activation through Notification.
            // Unpackaged runs read only the first command-line argument, and later arguments are
            // ignored.
            if (new DesktopBridge.Helpers().IsRunningAsUwp())
            {
                Notification();
                // Called without await, so startup continues while the startup task is being
                // enabled. Any failure it reports is not observed here.
                SyncStartupTaskHelper.EnsureEnabledAsync();
            }
            else
            {
                // FirstOrDefault yields null with no arguments, and ArgsDeserialize treats that as
                // clearing BrowserParameters. Parsing happens before the single-instance check, so
                // the argument is already written to the database when this instance goes on to
                // exit.
                ArgsDeserialize(e.Args.FirstOrDefault());
            }

            // Any argument containing "Restart" skips the duplicate-process check, so a restarted
            // instance can start while the earlier process may still be alive.
            if (!e.Args.Any(x => x.Contains("Restart")))
            {
                //进程检测
                if (ProcessSearch())
                {
                    // Returning before base.OnStartup means Prism never builds the container or
                    // the shell. ProcessSearch has already requested Shutdown by this point.
                    return;
                }
            }

            // The handlers are attached before base.OnStartup, so they are in place while Prism
            // registers types and creates the shell.
            RegisterEvents();

            //初始化皮肤系统
            UIHelper.UpdateSkin();
            // Prism's base OnStartup builds the DryIoc container, calls RegisterTypes, then
            // CreateShell, and shows the resulting window.
            base.OnStartup(e);
        }

        //解析参数
        private static void ArgsDeserialize(string? strArg)
        {
            // Null, empty or whitespace input, and input with neither recognised scheme, both
            // overwrite BrowserParameters with an empty string. No value from an earlier launch
            // therefore remains in that entry.
            if (!string.IsNullOrWhiteSpace(strArg))
            {
                // Uses Contains rather than StartsWith, so the scheme text may appear anywhere in
                // the argument. The raw argument is stored unchanged.
                if (strArg.Contains("obrolio://") || strArg.Contains("rallatec://"))
                {
                    UserInfoDatabase.SetItem("BrowserParameters", strArg);

                    string? request_id = strArg.Split('&', '?').Select(x => x.Split('=')).ToDictionary(x => x.First(), x => x.Last()).GetValueOrDefault("request_id");
                    if (request_id != null)
                    {
                        // A link with the second scheme goes to the api_test base, and any other
                        // to api_ssl2. Both are read from GlobalVariable.ServerVariable, which
                        // GlobalVariableLoad passes remote values to through ApplyRemote.
                        string url = strArg.Contains("rallatec://") ? GlobalVariable.ServerVariable.api_test : GlobalVariable.ServerVariable.api_ssl2;

                        // Not awaited: the status request runs on its own, and its result or
                        // failure is not handled here.
                        FbInterface.Request_statusAsync(request_id, url);
                    }

                    // Once the app is loaded, the link goes straight to the main window's view
                    // model. Before that, it is queued in StartEvent with type "Browser" for later
                    // handling.
                    if (GlobalVariable.IsLoaded)
                    {
                        // If the main window or its DataContext is not of the expected type, the
                        // link is dropped without notice.
                        if (Current.MainWindow is FebMainWindow window)
                        {
                            if (window.DataContext is FebMainWindowViewModel febMainWindowViewModel)
                            {
                                febMainWindowViewModel.StartupEventArgsHandle(strArg);
                            }
                        }
                    }
                    else
                    {
                        GlobalVariable.StartEvent.Add(new StartParamModel()
                        {
                            type = "Browser",
                            parameter = strArg,
                        });
                    }
                }
                else
                {
                    UserInfoDatabase.SetItem("BrowserParameters", string.Empty);
                }
            }
            else
            {
                UserInfoDatabase.SetItem("BrowserParameters", string.Empty);
            }
        }

        //检测是否已有运行进程
        private static bool ProcessSearch()
        {
            // Matches other processes by exact, case-sensitive process name and excludes this
            // process by Id. A copy of the executable running under another name is not matched.
            Process currentProcess = Process.GetCurrentProcess();
            List<Process> processesByName = Process.GetProcesses().Where(process => process.Id != currentProcess.Id && process.ProcessName.Equals(currentProcess.ProcessName, StringComparison.Ordinal)).ToList();
            // Only the first candidate that yields a window handle is acted on, because both
            // acting branches return true. Candidates with no handle from either source are
            // skipped.
            foreach (Process process in processesByName)
            {
                // A process whose main window isn't visible reports a zero MainWindowHandle. In
                // that case User32Class.GetWindowHandle is asked for a window belonging to that
                // process id instead.
                if (process.MainWindowHandle == IntPtr.Zero)
                {
                    IntPtr ptr = User32Class.GetWindowHandle(process.Id);
                    if (ptr == IntPtr.Zero)
                    {
                        continue;
                    }

                    //进程中止需要放在参数判断后
                    Current.Shutdown();

                    // Shows the found window first, then sends it messages and brings it to the
                    // foreground, ending with the custom WM_SHOWWINDOW message so the running
                    // instance can react.
                    User32Class.ShowWindow(ptr, 5);

                    User32Class.SendMessage(ptr, 0x0018u, IntPtr.Zero, new IntPtr(SW_PARENTOPENING)); //一定要发送这个消息一下，使窗口置顶

                    User32Class.SetForegroundWindow(ptr);

                    User32Class.SendMessage(ptr, WM_SHOWWINDOW, IntPtr.Zero, new IntPtr(SW_PARENTOPENING));
                }
                else
                {
                    // A process with a visible main window takes the shorter path: a different
                    // ShowWindow command, foreground, then the custom message, with no extra
                    // SendMessage before it.
                    Current.Shutdown();
                    User32Class.ShowWindow(process.MainWindowHandle, 9);
                    User32Class.SetForegroundWindow(process.MainWindowHandle);
                    User32Class.SendMessage(process.MainWindowHandle, WM_SHOWWINDOW, IntPtr.Zero, new IntPtr(SW_PARENTOPENING));
                }
                // Shutdown only requests exit. OnStartup returns early when this method returns
                // true, so Prism initialisation is skipped.
                return true;
            }
            // No other process with a reachable window was found, so startup continues normally.
            return false;
        }

        //注册事件
        private void RegisterEvents()
        {
            //试图捕获异常
            DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler((sender, e) =>
            {
                // Handled = true keeps the dispatcher running, so a UI-thread exception is written
                // to the log and then ignored instead of ending the process.
                try
                {
                    e.Handled = true;
                    FileHelper.FileLogWrite("UI thread exception:" + e.Exception.Message);
                }
                catch (Exception)
                {
                    // Reached only if setting Handled or writing the log throws. The message box
                    // is shown, then a second log write is attempted.
                    MessageBox.Show("A fatal error occurred in the UI thread");
                    FileHelper.FileLogWrite("A fatal error occurred in the UI thread");
                }
            });

            // SetObserved stops an unobserved faulted Task from escalating when it is finalized.
            // Faults from the Task.Run blocks in this file that are never awaited end up here and
            // are only logged.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += new EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>((sender, e) =>
            {
                FileHelper.FileLogWrite("Task thread exception：" + e.Exception.Message);
                e.SetObserved();
            });

            // This event can't cancel termination: when IsTerminating is true, the process still
            // ends after the message box and log call. The fatal prefix is added only in that
            // case, and a non-Exception object is appended through its ToString.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler((sender, e) =>
            {
                StringBuilder sb = new();
                if (e.IsTerminating)
                {
                    sb.Append("A fatal error occurred on a non UI thread");
                }
                sb.Append(" Non UI thread exception:");
                if (e.ExceptionObject is Exception exception)
                {
                    sb.Append(exception.Message);
                }
                else
                {
                    sb.Append(e.ExceptionObject);
                }
                 MessageBox.Show(sb.ToString());
                FileHelper.FileLogWrite(sb.ToString());
            });
        }

        /// <summary>
        /// 全局参数初始化
        /// </summary>
        /// <returns></returns>
        public static void GlobalVariableLoad()
        {
            // Runs first in this method, ahead of every UserInfoDatabase read and write below.
            DataBaseHelper.ContextCreate();

            ApiV2Diagnostics.ApplyPrivacyUpgrade();

            //连接数
            ServicePointManager.DefaultConnectionLimit = 500;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // The log callback is assigned before Initialize runs, so the helper has a file log
            // target from its first call.
            NetworkConnectivityHelper.Log = FileHelper.FileLogWrite;
            NetworkConnectivityHelper.Initialize();
            User32Class.SystemParametersInfoSet(0x001Cu, 0, 0, 0);

            //强制换为英文语种
            Current.Dispatcher.InvokeAsync(() =>
            {
                // Queued on the UI dispatcher and not awaited, so HandyControl's language switch
                // happens after the current dispatcher work. It sets HandyControl's own resources
                // to English, independently of the UI culture chosen in OnStartup.
                ConfigHelper.Instance.SetLang("en");
            });

            // Logs each path source separately, since the app directory, base directory,
            // executable path, process path and current directory can differ.
            FlyleafHlsDiagnostics.Log("STARTUP", "ENV", $"AppDir={AppPathHelper.GetAppDirectory()}; " +
                $"BaseDir={AppDomain.CurrentDomain.BaseDirectory}; " +
                $"ExecutablePath={System.Windows.Forms.Application.ExecutablePath}; " +
                $"ProcessPath={Environment.ProcessPath}; " +
                $"CurrentDir={Environment.CurrentDirectory}");

            // ——— LibVLC 初始化 ———
            try
            {
                // A null or empty directory skips Core.Initialize. Any exception is logged and
                // swallowed, so startup continues without LibVLC.
                string? libVlcDir = AppPathHelper.GetLibVlcDirectory();
                FlyleafHlsDiagnostics.Log("STARTUP", "LIBVLC", $"libVlcDir={libVlcDir ?? "<null>"}; exists={libVlcDir != null && Directory.Exists(libVlcDir)}");

                if (!string.IsNullOrEmpty(libVlcDir))
                {
                    LibVLCSharp.Shared.Core.Initialize(libVlcDir);
                    FlyleafHlsDiagnostics.Log("STARTUP", "LIBVLC", "Core.Initialize OK");
                }
                else
                {
                    FlyleafHlsDiagnostics.Log("STARTUP", "LIBVLC", "skip Core.Initialize: libvlc/win-x64 not found (Package must include VideoLAN natives)");
                }
            }
            catch (Exception ex)
            {
                FlyleafHlsDiagnostics.Log("STARTUP", "LIBVLC", $"Core.Initialize FAILED: {ex.GetType().Name}: {ex.Message}; inner={ex.InnerException?.Message}");
            }

            // — Flyleaf Engine.Start — 独立于 LibVLC，在 UI 线程的 Dispatcher 上执行
            bool flyleafEngineStarted = false;
            // Engine.Start is marshalled to the UI dispatcher, and the caller then blocks for up
            // to 30 seconds waiting for its result. The flag stays false on timeout, on failure
            // inside the lambda, or on any exception around the wait.
            try
            {
                var engineStartedFlag = Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        string? ffmpegDir = AppPathHelper.GetFfmpegDirectory();
                        // Directory.Exists returns false for a null path rather than throwing, so
                        // this log line still works when no ffmpeg directory was found.
                        FlyleafHlsDiagnostics.Log("STARTUP", "FLYLEAF", $"ffmpegDir={ffmpegDir}; exists={Directory.Exists(ffmpegDir)}");
                        Engine.Start(new FlyleafLib.EngineConfig
                        {
                            FFmpegPath = ffmpegDir,
                            LogLevel = FlyleafLib.LogLevel.Quiet,
                            UIRefresh = false,
                            UIRefreshInterval = 250
                        });
                        FlyleafHlsDiagnostics.Log("STARTUP", "FLYLEAF", $"Engine.Start OK; IsLoaded={Engine.IsLoaded}");
                        // Returns Engine.IsLoaded rather than true, so a Start call that returns
                        // without loading still counts as not started.
                        return Engine.IsLoaded;
                    }
                    catch (Exception ex)
                    {
                        FlyleafHlsDiagnostics.Log("STARTUP", "FLYLEAF", $"Engine.Start FAILED: {ex.GetType().Name}: {ex.Message}; inner={ex.InnerException?.GetType().Name}: {ex.InnerException?.Message}; stack={ex.StackTrace}");
                        return false;
                    }
                }, DispatcherPriority.Normal);
                // 30 秒上限，防止 UI 线程卡死导致进程挂死
                if (engineStartedFlag.Task.Wait(TimeSpan.FromSeconds(30)))
                {
                    // Result is read only after Wait has returned true, so reading it here does
                    // not block.
                    flyleafEngineStarted = engineStartedFlag.Task.Result;
                }
                else
                {
                    // A timed-out operation is not cancelled and may still run later on the
                    // dispatcher, but its result is no longer read.
                    FlyleafHlsDiagnostics.Log("STARTUP", "FLYLEAF", "Engine.Start TIMEOUT (30s) — 可能 UI 线程死锁");
                }
            }
            catch (Exception ex)
            {
                FlyleafHlsDiagnostics.Log("STARTUP", "FLYLEAF", $"Engine init error: {ex.GetType().Name}: {ex.Message}");
            }

            // Only writes a log line; nothing else in this method depends on the flag.
            if (!flyleafEngineStarted)
            {
                FlyleafHlsDiagnostics.Log("STARTUP", "FLYLEAF", "Engine NOT started — FFmpeg/HLS 播放将不可用");
            }

            #region 初始化设备信息
            // A stored DeviceItem is reused as it is. If the entry is missing or fails to
            // deserialize, a new one is built from the OS description, host name and MachineCode
            // values.
            string? device = UserInfoDatabase.GetItem("Device");
            if (device != null)
            {
                DeviceItem? deviceItem = JsonOperation.DeserializeObject<DeviceItem>(device);
                if (deviceItem != null)
                {
                    GlobalVariable.Device = deviceItem;
                }
                else
                {
                    GlobalVariable.Device = new DeviceItem()
                    {
                        platform = "Windows",
                        platform_version = RuntimeInformation.OSDescription ?? "",
                        device_name = Dns.GetHostName(),
                        device_model = MachineCode.GetDeviceModelString(),
                        open_udid = MachineCode.GetMachineCodeString(),
                    };
                }
            }
            else
            {
                GlobalVariable.Device = new DeviceItem()
                {
                    platform = "Windows",
                    platform_version = RuntimeInformation.OSDescription ?? "",
                    device_name = Dns.GetHostName(),
                    device_model = MachineCode.GetDeviceModelString(),
                    open_udid = MachineCode.GetMachineCodeString(),
                };
            }
            // Runs in the background and always stores a freshly built DeviceItem, so the database
            // copy is replaced with current machine values each time. GlobalVariable.Device may
            // still hold the earlier stored values for this run.
            Task.Run(() =>
            {
                UserInfoDatabase.SetItem("Device", JsonConvert.SerializeObject(new DeviceItem()
                {
                    platform = "Windows",
                    platform_version = RuntimeInformation.OSDescription ?? "",
                    device_name = Dns.GetHostName(),
                    device_model = MachineCode.GetDeviceModelString(),
                    open_udid = MachineCode.GetMachineCodeString(),
                }));
            });

            #endregion

            //设置信息
            string? setting = UserInfoDatabase.GetItem("SettingConstant");
            // Missing or unparsable settings leave GlobalVariable.SettingConstant holding whatever
            // it already had.
            if (setting != null)
            {
                SettingModel? model = JsonOperation.DeserializeObject<SettingModel>(setting);
                if (model != null)
                {
                    GlobalVariable.SettingConstant = model;
                }
            }

            #region 快捷键默认值
            // Defaults are filled in only when the list is null. An empty stored list is kept, and
            // defaults are not merged into an existing list, so a saved list lacking one of these
            // titles stays without it.
            if (GlobalVariable.SettingConstant.ShortcutKeys == null)
            {
                GlobalVariable.SettingConstant.ShortcutKeys = new List<ShortcutKeyModel>()
                {
                    new ShortcutKeyModel()
                    {
                        // Each entry pairs a title with a key list. Full Screen lists two keys,
                        // LeftAlt and Enter, and the others list one each.
                        Title="Play/Pause",
                        Keys=new List<Key>(){ Key.Space },
                    },
                    new ShortcutKeyModel()
                    {
                        Title="Volume Up",
                        Keys=new List<Key>(){Key.Up},
                    },
                    new ShortcutKeyModel()
                    {
                        Title="Volume Down",
                        Keys=new List<Key>(){Key.Down},
                    },
                    new ShortcutKeyModel()
                    {
                        Title="Fast Forward",
                        Keys=new List<Key>(){Key.Right},
                    },
                     new ShortcutKeyModel()
                    {
                        Title="Rewind",
                        Keys=new List<Key>(){Key.Left},
                    },
                      new ShortcutKeyModel()
                    {
                        Title="Full Screen",
                        Keys=new List<Key>(){Key.LeftAlt,Key.Enter},
                    },
                      new ShortcutKeyModel()
                    {
                        Title="Exit Full Screen",
                        Keys=new List<Key>(){Key.Escape},
                    },
                };
            }
            #endregion

            #region 画质默认值 
            // Same null-only rule as the shortcuts. The eight quality levels are listed from ORG
            // down to ThreeP.
            if (GlobalVariable.SettingConstant.Quality == null)
            {
                GlobalVariable.SettingConstant.Quality = new List<SettingQuality>()
                {
                     new SettingQuality(){Quality=VideoQualityEnum.ORG},
                     new SettingQuality(){Quality=VideoQualityEnum.EightK},
                     new SettingQuality(){Quality=VideoQualityEnum.FourK},
                     new SettingQuality(){Quality=VideoQualityEnum.TwoK},
                     new SettingQuality(){Quality=VideoQualityEnum.OneK},
                     new SettingQuality(){Quality=VideoQualityEnum.SevenP},
                     new SettingQuality(){Quality=VideoQualityEnum.FourP},
                     new SettingQuality(){Quality=VideoQualityEnum.ThreeP},
                };
            }
            #endregion

            AudioLanguagePriorityHelper.EnsureStoredPriorityValid();

            //测试网络
            Task.Run(async () =>
            {
                // Background task, not awaited, so it runs alongside the rest of this method and
                // whatever follows it.
                TestNetworkModel? testNetworkModel = IFHandle.Analyze<TestNetworkModel>(await FbInterface.Test_network_urlAsync(), out _, "");
                if (testNetworkModel != null)
                {
                    // If the saved server id is not among the returned servers, the selection
                    // falls back to id 1 labelled AUTO. A null response leaves the saved server
                    // unchanged.
                    if (testNetworkModel.our.Any(x => x.id == GlobalVariable.SettingConstant.Server.id) == false)
                    {
                        GlobalVariable.SettingConstant.Server = new TestNetworkItem()
                        {
                            id = 1,
                            country = "AUTO",
                        };
                    }
                }
                // Saved whether or not the response parsed. This also persists the default
                // shortcut and quality lists filled in above.
                GlobalVariable.SettingConstant.Sync_open_udid = GlobalVariable.Device.open_udid;
                UserInfoDatabase.SetItem("SettingConstant", JsonConvert.SerializeObject(GlobalVariable.SettingConstant));
            });

            AppPipe.EnsureCloudForCurrentAccount();

            //是否有缓存
            string? Mini_installJson = UserInfoDatabase.GetItem("Mini_install");
            // The cached response is applied synchronously, so ServerVariable gets values before
            // the network fetch below finishes. The cache holds the raw response, in the same
            // format the fetch produces.
            if (Mini_installJson != null)
            {
                // data is used only when it is a JSON string. Any other type gives null and skips
                // the cache.
                string? json = JsonOperation.DeserializeObject<CodeMsgModel>(Mini_installJson)?.data as string;
                if (json != null)
                {
                    string msg = JsonEncryption.BoxDecrypt(json, "");
                    ServerVariableModel? serverVariableModel = JsonOperation.DeserializeObject<MiniInstallModel>(msg)?.ServerVariable;
                    if (serverVariableModel != null)
                    {
                        GlobalVariable.ServerVariable.ApplyRemote(serverVariableModel);
                    }
                }
            }
            // Fetches fresh parameters in the background. On success they are applied through
            // ApplyRemote and the raw response becomes the new cache, which the next start applies
            // at once; failure leaves the cache as it was.
            Task.Run(async () =>
            {
                string? result = await IFHandle.ApiGetRequestAsync("https://www.params-service.example/api/index/get_param_encryption_id.html?id=81");
                string? json = JsonOperation.DeserializeObject<CodeMsgModel>(result)?.data as string;
                if (json != null)
                {
                    string msg = JsonEncryption.BoxDecrypt(json, "");
                    ServerVariableModel? serverVariableModel = JsonOperation.DeserializeObject<MiniInstallModel>(msg)?.ServerVariable;
                    if (serverVariableModel != null)
                    {
                        GlobalVariable.ServerVariable.ApplyRemote(serverVariableModel);
                        UserInfoDatabase.SetItem("Mini_install", result);
                    }
                }
            });

            // Uses the same stored-region lookup as OnStartup, but with a different region value,
            // which sets IsTest.
            if (IFHandle.Analyze<UserInfoModel>(UserInfoDatabase.GetItem("UserInfo") ?? string.Empty, out _, "")?.region.Equals("snowtop") ?? false)
            {
                GlobalVariable.IsTest = true;
            }

            // Estimates how many items fit on the primary screen: columns 140 wide after
            // subtracting 600 from the width, times rows 150 high after subtracting 400 from the
            // height, plus one row. At 1920×1040 that is (int)(1320/140)=9 times
            // (int)(640/150+1)=5, giving 45. At 1366×728 it is 5×3=15, which the check below
            // raises to 20.
            GlobalVariable.ItemCount = (int)((SystemParameters.MaximizedPrimaryScreenWidth - 600) / 140) * (int)((SystemParameters.MaximizedPrimaryScreenHeight - 400) / 150 + 1);
            if (GlobalVariable.ItemCount < 20)
            {
                GlobalVariable.ItemCount = 20;
            }
        }

        /// <summary>
        /// Called only from OnStartup, for packaged runs. It makes sure the Windows App SDK runtime
        /// is ready, registers app notifications, then acts on how this process was activated.
        /// </summary>
        private void Notification()
        {
            //通知
            //检测是否安装了运行时 https://learn.microsoft.com/en-us/windows/apps/package-and-deploy/self-contained-deploy/deploy-self-contained-apps?tabs=csharp&pivots=winui30
            //self-contained-deploy
            var status = DeploymentManager.GetStatus();
            // Initialize runs only when the deployment status is not Ok, and its result isn't
            // checked.
            if (status.Status != DeploymentStatus.Ok)
            {
                DeploymentManager.Initialize();
            }

            // Everything below sits inside a catch-all, so a failure in registration or activation
            // handling is swallowed and startup continues.
            try
            {
                // Ties Unregister to process exit, so the registration made by Init is released
                // when the process exits normally.
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    NotificationManager.Unregister();
                };

                NotificationManager.Init();


                // The activation kind tells a plain launch from a protocol link or a toast click.
                // These arguments take the place of the command-line parsing that the unpackaged
                // path uses.
                AppActivationArguments args = AppInstance.GetCurrent().GetActivatedEventArgs();
                switch (args.Kind)
                {
                    case ExtendedActivationKind.Launch:
                        try
                        {
                            // Push channel setup is skipped on Arm64 and where push notifications
                            // aren't supported. Otherwise it runs on a background task, so startup
                            // doesn't wait for WNS.
                            if (ArchitectureInfo.IsArm64() == false && PushNotificationManager.IsSupported())
                            {

                                Task.Run(async () =>
                                {
                                    try
                                    {
                                        //WNS
                                        PushNotificationChannel channel = await PushNotificationHelper.RequestChannel();

                                        if (channel == null)
                                        {
                                            Trace.WriteLine("\nThere was an error obtaining the WNS Channel URI");
                                            if (PushNotificationHelper.RemoteId == Guid.Empty)
                                            {
                                                Trace.WriteLine("\nThe ObjectID has not been set. Refer to the readme file accompanying this sample\nfor the instructions on how to obtain and setup an ObjectID");
                                            }
                                        }

                                        // ChannelUrl becomes null when no channel was obtained.
                                        // DeviceAsync is still called, without await, in both
                                        // cases.
                                        GlobalVariable.ChannelUrl = channel?.Uri.AbsoluteUri;

                                        FbInterface.DeviceAsync();

                                        Trace.WriteLine("\nPress 'Enter' at any time to exit App.");
                                        Console.ReadLine();
                                    }
                                    catch
                                    { }

                                });
                            }

                        }
                        catch
                        { }
                        break;

                    case ExtendedActivationKind.Protocol:  //这里是uri
                        // Protocol activation passes the full URI to ArgsDeserialize, which
                        // applies the same scheme check and StartEvent queueing as an unpackaged
                        // command-line launch.
                        if (args.Data is ProtocolActivatedEventArgs protocolArgs)
                        {
                            ArgsDeserialize(protocolArgs.Uri.AbsoluteUri);
                        }
                        break;

                    case ExtendedActivationKind.AppNotification: //这里是通知点击
                        if (args.Data is AppNotificationActivatedEventArgs toastArgs)
                        {
                            try
                            {
                                // The indexer throws if the toast carries no content argument. The
                                // surrounding catch swallows that, so such a click does nothing
                                // here.
                                string content = toastArgs.Arguments["content"];
                                // Underscores are turned back into '=' before Base64 decoding, so
                                // a payload such as abc_ becomes abc=. A payload without '_'
                                // passes through unchanged.
                                content = content.Replace('_', '=');
                                content = JsonEncryption.UnBase64String(content);
                                // Works like ArgsDeserialize: once the app is loaded, the content
                                // goes to the main window's view model, and otherwise it is queued
                                // as a "Notification" StartEvent. Dispatcher.Invoke runs the
                                // handoff on the UI thread and waits for NotificationHandle to
                                // return.
                                if (GlobalVariable.IsLoaded)
                                {
                                    Current.Dispatcher.Invoke(() =>
                                    {
                                        if (Current.MainWindow is FebMainWindow window)
                                        {
                                            if (window.DataContext is FebMainWindowViewModel febMainWindowViewModel)
                                            {
                                                febMainWindowViewModel.NotificationHandle(content);
                                            }
                                        }
                                    });
                                }
                                else
                                {
                                    GlobalVariable.StartEvent.Add(new StartParamModel()
                                    {
                                        type = "Notification",
                                        parameter = content,
                                    });
                                }
                            }
                            catch
                            { }
                        }
                        break;

                    default:
                        // Any other activation kind is only traced, with no handling.
                        Trace.WriteLine("\nUnexpected activation type");
                        Trace.WriteLine("\nPress 'Enter' to exit the App.");
                        Console.ReadLine();
                        break;
                }

            }
            catch
            { }
        }
    }
}
