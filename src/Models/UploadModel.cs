/*
 * Wraps one upload entry for data binding: it holds the entry's status, percentage and byte
 * counts, creates an UploadService on demand, and turns that service's started, progress and
 * completion events into bound properties. StatusSwitchCommand is the single control point,
 * branching on its parameter's runtime type to set Status, raise UploadStatusChanged, and start,
 * pause, resume or cancel the service. Status is always set here before the service is told to
 * act, and the completion handler checks it, so an entry stopped here ignores later results from
 * its service.
 */
using Prism.Commands;
using Downloader;
using ObroLio.Resources.Interface;
using ObroLio.ViewModels;
using ObroLio.Views;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Windows;
using System.IO;
using static ObroLio.Resources.Extensions.PrismManager;
using Prism.Mvvm;
using Newtonsoft.Json;
using static ObroLio.Resources.Interface.IFHandle;
using Prism.Services.Dialogs;
using System.Threading.Tasks;

namespace ObroLio.Resources.Models
{
    public class UploadModel : BindableBase
    {
        public int Id { get; set; }
        public int IdCompleted { get; set; }
        /// <summary>
        /// When this is the same object as FileInfo, each progress update is also written into it.
        /// </summary>
        public FileInfoModel DirectoryInfo { get; set; }
        public FileInfoModel FileInfo { get; set; }

        #region  private properties
        private UploadService _uploader;
        private DownloadStatus _status;
        private double _progressPercentage;
        private long _receivedBytesSize;
        private long _totalBytesToReceive;
        private string _messageError;

        /// <summary>
        /// Stays null until the first Running command creates it, so most uses go through a
        /// null-conditional call.
        /// </summary>
        [NotMapped, JsonIgnore]
        private UploadService Uploader
        {
            get { return _uploader; }
            set { _uploader = value; }
        }

        public DownloadStatus Status
        {
            get { return _status; }
            // SetProperty returns true only when the value changes, so StatusString is announced
            // only then.
            set { if (SetProperty(ref _status, value)) RaisePropertyChanged(nameof(StatusString)); }
        }
        /// <summary>
        /// Only Completed reads as Uploaded; Created, Running, Paused, Failed and Stopped all show
        /// Uploading.
        /// </summary>
        public string StatusString => Status switch
        {
            DownloadStatus.Completed => "Uploaded",
            _ => "Uploading",
        };
        public double ProgressPercentage
        {
            get { return _progressPercentage; }
            set { SetProperty(ref _progressPercentage, value); }
        }
        public long ReceivedBytesSize
        {
            get { return _receivedBytesSize; }
            set { SetProperty(ref _receivedBytesSize, value); }
        }
        public long TotalBytesToReceive
        {
            get { return _totalBytesToReceive; }
            set { SetProperty(ref _totalBytesToReceive, value); }
        }
        public string MessageError
        {
            get { return _messageError; }
            set { SetProperty(ref _messageError, value); }
        }

        [JsonIgnore]
        public DelegateCommand<object> StatusSwitchCommand { get; set; }
        #endregion

        #region  private event

        /// <summary>
        /// Raised with the new Status by the Created and Stopped commands, by the toggle, and on
        /// completion; the Running command does not raise it.
        /// </summary>
        public event EventHandler<DownloadStatus?> UploadStatusChanged;
        /// <summary>
        /// Carries FileInfo.id parsed as an int, raised only when a completed entry is toggled.
        /// </summary>
        public event EventHandler<int> UploadCompletedNavigated;

        #endregion

        public UploadModel()
        {
            StatusSwitchCommand = new DelegateCommand<object>(p =>
            {
                // String parameters change Status without raising UploadStatusChanged.
                if (p is string)
                {
                    if (p.Equals("Paused"))
                    {
                        Status = DownloadStatus.Paused;
                        if (Uploader?.Status == DownloadStatus.Running)
                        {
                            // The service is paused on a thread-pool task, and only if it is
                            // mid-upload; Status here is Paused either way.
                            Task.Run(() =>
                            {
                                Uploader.Pause();
                            });
                        }
                    }
                    else if (p.Equals("Created"))
                    {
                        Status = DownloadStatus.Created;
                    }
                    else if (p.Equals("Stopped"))
                    {
                        Status = DownloadStatus.Stopped;
                        // CancelAsync raises a Cancel completion, which
                        // Uploader_UploadFileCompleted ignores because Status is already Stopped.
                        Task.Run(() =>
                        {
                            Uploader?.CancelAsync();
                        });
                    }
                }
                else if (p is DownloadStatus)
                {
                    // Unlike the string branch, Created and Stopped are announced through
                    // UploadStatusChanged here.
                    switch ((DownloadStatus)p)
                    {
                        case DownloadStatus.Created:
                            {
                                Status = DownloadStatus.Created;
                                UploadStatusChanged?.Invoke(this, Status);
                                break;
                            }
                        case DownloadStatus.Stopped:
                            {
                                Status = DownloadStatus.Stopped;
                                UploadStatusChanged?.Invoke(this, Status);
                                Task.Run(() =>
                                {
                                    Uploader?.CancelAsync();
                                });
                                break;
                            }
                        case DownloadStatus.Running:
                            {
                                Status = DownloadStatus.Running;
                                // The service's own status decides the action: Paused resumes,
                                // Failed gets a fresh service, none gets a new one; a Running,
                                // Created, Completed or Stopped service is left as it is.
                                if (Uploader?.Status == DownloadStatus.Paused)
                                {
                                    Uploader.Resume();
                                }
                                else if (Uploader?.Status == DownloadStatus.Failed)
                                {
                                    // The replacement starts in Failed rather than Created, so
                                    // UploadFileTaskAsync skips its existing-file check and goes
                                    // straight to the server registration.
                                    Uploader = new UploadService() { Status = DownloadStatus.Failed };
                                    Uploader.UploadStarted += Uploader_UploadStarted;
                                    Uploader.UploadFileCompleted += Uploader_UploadFileCompleted;
                                    Uploader.UploadProgressChanged += Uploader_UploadProgressChanged;
                                    Uploader?.UploadFileTaskAsync(FileInfo);
                                }
                                else if (Uploader is null)
                                {
                                    // A new service starts in Created, so UploadFileTaskAsync runs
                                    // the existing-file check before uploading.
                                    Uploader = new UploadService() { Status = DownloadStatus.Created };
                                    Uploader.UploadStarted += Uploader_UploadStarted;
                                    Uploader.UploadFileCompleted += Uploader_UploadFileCompleted;
                                    Uploader.UploadProgressChanged += Uploader_UploadProgressChanged;
                                    Uploader?.UploadFileTaskAsync(FileInfo);
                                }
                                break;
                            }
                    }
                }
                else
                {
                    // Null or any other parameter toggles on the current Status.
                    switch (Status)
                    {
                        case DownloadStatus.Created:
                        case DownloadStatus.Running:
                            {
                                // Created and Running both become Paused; the service is paused
                                // synchronously, and only if it is running.
                                Status = DownloadStatus.Paused;
                                UploadStatusChanged?.Invoke(this, Status);
                                if (Uploader?.Status == DownloadStatus.Running)
                                {
                                    Uploader.Pause();
                                }
                                break;
                            }
                        case DownloadStatus.Paused:
                        case DownloadStatus.Failed:
                            {
                                // Paused and Failed only go back to Created; the service is not
                                // resumed until a Running command arrives.
                                Status = DownloadStatus.Created;
                                UploadStatusChanged?.Invoke(this, Status);
                                break;
                            }
                        case DownloadStatus.Completed:
                            {
                                // FileInfo.id is a string; a null FileInfo or a non-numeric id
                                // raises nothing.
                                if (int.TryParse(FileInfo?.id, out int id))
                                {
                                    UploadCompletedNavigated?.Invoke(this, id);
                                }
                                break;
                            }
                        case DownloadStatus.Stopped:
                            {
                                break;
                            }
                    }
                }
            });
        }
        #region  private void
        private void Uploader_UploadStarted(object sender, DownloadStartedEventArgs e)
        {
            TotalBytesToReceive = e.TotalBytesToReceive;
        }

        private void Uploader_UploadFileCompleted(object sender, CodeMsgModel e)
        {
            // A stopped entry ignores every completion, including the Cancel event from
            // CancelAsync, so a late result does not overwrite the stop.
            if (Status == DownloadStatus.Stopped)
            {
                return;
            }
            if (sender is UploadService uploader)
            {
                // Status comes from the service, so a self-cancel (Stopped) or a failed step
                // (Failed) in UploadService reaches the UI.
                Status = uploader.Status;

                UploadStatusChanged?.Invoke(this, Status);

                if (Status == DownloadStatus.Failed)
                {
                    // e.msg ends with the step suffix added by UploadService, such as _File_add; a
                    // success leaves any earlier MessageError in place.
                    MessageError = e.msg;
                }
            }
        }
        private void Uploader_UploadProgressChanged(object sender, double e)
        {
            // Keeps a directory row in step when it and the file row are the same object.
            if (DirectoryInfo == FileInfo)
            {
                DirectoryInfo.ProgressPercentage = e;
            }
            ProgressPercentage = e;
            // ProgressPercentage runs 0 to 100, hence the 0.01: 8,000,000 total bytes at 37.5
            // gives 3,000,000, with any fraction cut off by the long cast.
            ReceivedBytesSize = (long)(TotalBytesToReceive * ProgressPercentage * 0.01);
        }
        #endregion
    }
}
