/*
 * Drives the update dialog. On open it reads the minimum and new versions and the release notes
 * from the server variables, and it makes the update mandatory when the running assembly is older
 * than the minimum. Downloading either opens the store page for a packaged install, or resolves
 * the installer address over HTTP and fetches the installer into the roaming "App" folder.
 * Progress is shown through ProgressPercentage. A finished download launches the installer and
 * ends the process.
 */
using Downloader;
using ObroLio.Resources.Commands;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Extensions;
using DesktopBridge;
using Prism.Commands;
using Prism.Mvvm;
using System.Text.Json;
using MessageBox = System.Windows.MessageBox;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    /// <summary>
    /// Update.xaml 的交互逻辑
    /// </summary>
    class UpdateViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// When true, the update is mandatory: CanCloseDialog refuses to close and the close
        /// command ends the whole process.
        /// </summary>
        private bool _miniVersion;
        public bool MiniVersion
        {
            get { return _miniVersion; }
            set { SetProperty(ref _miniVersion, value); }
        }

        private Version _version;
        public Version Version
        {
            get { return _version; }
            set { SetProperty(ref _version, value); }
        }
        private List<string> _updateMessage;
        public List<string> UpdateMessage
        {
            get { return _updateMessage; }
            set { SetProperty(ref _updateMessage, value); }
        }

        private double _progressPercentage;
        public double ProgressPercentage
        {
            get { return _progressPercentage; }
            set { SetProperty(ref _progressPercentage, value); }
        }
        private IDownload? _downloader;
        /// <summary>
        /// This attribute keeps the live downloader out of System.Text.Json serialization.
        /// </summary>
        [JsonIgnore]
        public IDownload? Downloader
        {
            get { return _downloader; }
            set { SetProperty(ref _downloader, value); }
        }
        private bool _isDownloading;
        public bool IsDownloading
        {
            get { return _isDownloading; }
            set { SetProperty(ref _isDownloading, value); }
        }

        public event Action<IDialogResult>? RequestClose;

        public string Title { get; set; } = string.Empty;

        public DelegateCommand CloseCommand { get; set; }
        public DelegateCommand CancelCommand { get; set; }
        public DelegateCommand DownloadCommand { get; set; }

        public UpdateViewModel()
        {
            CloseCommand = new DelegateCommand(() =>
            {
                // In mandatory mode, closing quits the application instead of dismissing the
                // dialog.
                if (MiniVersion)
                {
                    Process.GetCurrentProcess().Kill();
                    Environment.Exit(0);
                }
                else
                {
                    // Stop runs on a worker task so the close is not held up by the download.
                    Task.Run(() => { Downloader?.Stop(); });
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }
            });
            CancelCommand = new DelegateCommand(() =>
            {
                Downloader?.Stop();
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
            DownloadCommand = new DelegateCommand(async () =>
            {
                // Packaged installs are sent to the store page instead of downloading an
                // installer.
                if (new DesktopBridge.Helpers().IsRunningAsUwp())
                {
                    ControlCommands.ProcessStartCommand.Execute("ms-windows-store://pdp/?productid=YOUR_STORE_PRODUCT_ID");
                }
                else
                {
                    IsDownloading = true;
                    try
                    {
                        using (HttpClient httpClient = new HttpClient())
                        {
                            // Only the headers are read, so the response is used to learn the
                            // final request address after any redirects, and the downloader
                            // fetches the body from there.
                            using (HttpResponseMessage response = await httpClient.GetAsync("https://www.obrolio.example/win64", HttpCompletionOption.ResponseHeadersRead))
                            {
                                // The file name is given as a full path inside the same "App"
                                // folder that the completion handler later launches from.
                                Downloader = DownloadBuilder.New().WithUrl(response.RequestMessage?.RequestUri).WithDirectory(Path.Combine(App.GlobalVariable.RoamingPath, "App")).WithFileName(Path.Combine(App.GlobalVariable.RoamingPath, "App", "ObroLio.msi")).Build();
                                Downloader.DownloadProgressChanged += Downloader_DownloadProgressChanged;
                                Downloader.DownloadFileCompleted += Downloader_DownloadFileCompleted;
                                Downloader?.StartAsync();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only errors before the downloader starts land here; IsDownloading is
                        // reset so the dialog leaves its downloading state.
                        IsDownloading = false;
                        MessageBox.Show(ex.Message);
                    }
                }
            });
        }

        public bool CanCloseDialog() => !MiniVersion;

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Mandatory mode is set when the server's minimum version is above the executing
            // assembly's version, and it is never cleared on a later open.
            if (new Version(App.GlobalVariable.ServerVariable.min_version) > Assembly.GetExecutingAssembly().GetName().Version)
            {
                MiniVersion = true;
            }
            Version = new Version(App.GlobalVariable.ServerVariable.new_version);
            // The release notes arrive as a JSON array of strings.
            UpdateMessage = JsonOperation.DeserializeObject<List<string>>(App.GlobalVariable.ServerVariable.update_message);
        }
        private void Downloader_DownloadProgressChanged(object? sender, DownloadProgressChangedEventArgs e)
        {
            ProgressPercentage = e.ProgressPercentage;
        }

        private void Downloader_DownloadFileCompleted(object? sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // The installer runs only on a Completed status, so a stopped or failed download
            // leaves the application running.
            if (sender is DownloadService service)
            {
                if (service.Status == DownloadStatus.Completed)
                {
                    // The installer is opened through the shell, and then the process ends so the
                    // install can replace the running files.
                    Process.Start(new ProcessStartInfo(Path.Combine(App.GlobalVariable.RoamingPath, "App", "ObroLio.msi")) { UseShellExecute = true });
                    Process.GetCurrentProcess().Kill();
                    Environment.Exit(0);
                }
            }
        }
    }
}
