/*
 * Tracks one download item and runs it either as a direct chunked download through DownloadService
 * or as an HLS download through HLSDownloadService, depending on IsM3u8Download. The
 * StatusSwitchCommand handler chs pauses, stops or starts the item. Starting goes through an async
 * path that may refresh an expired URL before the start routine runs on the dispatcher. Downloader
 * events flow back into bindable progress and status properties and raise DownloadStatusChanged.
 * Resumable chunk state for direct downloads is snapshotted into JsonDownloadPackage and saved
 * with DownloadDatabase.SetItem, so the download can continue after a restart.
 */
using Downloader;
using ObroLio.Resources.Helper;
using Newtonsoft.Json;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AsyncCompletedEventArgs = System.ComponentModel.AsyncCompletedEventArgs;
using JsonPackageRoot = Newtonsoft.Json.JsonConvert;

namespace ObroLio.Resources.Models
{
    public class DownloadModel : BindableBase
    {
        /// <summary>
        /// Set while an automatic expired-link restart is in flight, so a second failure or
        /// completion event cannot start another one; cleared when the restart succeeds or fails.
        /// </summary>
        private bool _isHandlingLinkExpiration;
        /// <summary>
        /// Counts automatic expired-link restarts. Once it reaches MaxLinkExpirationRetries (3),
        /// failures are reported as Failed instead; it is reset to 0 after a refresh driven by a
        /// user start and after an HLS success.
        /// </summary>
        private int _linkExpirationRetryCount;
        /// <summary>
        /// Set after a successful HLS URL refresh so ShouldRefreshHlsUrlBeforeStart does not
        /// refresh again on the next start; cleared when the start routine runs or a restart fails.
        /// </summary>
        private bool _hlsUrlJustRefreshed;
        /// <summary>
        /// Set after a successful direct URL refresh so ShouldRefreshDirectUrlBeforeStart does not
        /// refresh twice in a row; cleared by the start routine and by the failure handlers.
        /// </summary>
        private bool _directUrlJustRefreshed;
        private const int MaxLinkExpirationRetries = 3;
        private const int ProgressUpdateThrottleMs = 100; // Throttle progress updates to 100ms
        /// <summary>
        /// Time of the last HLS progress update let through to the UI; MinValue makes the first
        /// event after each start pass the throttle.
        /// </summary>
        private DateTime _lastProgressUpdateTime = DateTime.MinValue;
        private long _hlsLockedTotalBytes; // Lock total bytes once we reach 95%+ to prevent jumping
        private const int PackagePersistIntervalMs = 5000;
        /// <summary>
        /// MinValue makes the first progress event persist immediately;
        /// ClearPersistedDownloadPackage resets it to MinValue for the same reason.
        /// </summary>
        private DateTime _lastPackagePersistUtc = DateTime.MinValue;
        /// <summary>
        /// Cached deserialized form of JsonQualitySnapshot, filled lazily by the QualitySnapshot
        /// getter.
        /// </summary>
        private QualityItemModel _qualitySnapshot;
        private HLSDownloadService? _hlsDownloader;
        private DownloadService? _downloader;
        private DownloadStatus _status;
        private bool _isHlsMerging;
        private double _progressPercentage;
        private double _bytesPerSecondSpeed;
        private long _receivedBytesSize;
        private long _totalBytesToReceive;
        private string? _messageError;

        public FileInfoModel FileInfo { get; set; } = new();
        /// <summary>
        /// The URL actually requested. The refresh paths overwrite it, and for HLS it is the
        /// fallback playlist when M3u8Url is empty.
        /// </summary>
        public string UrlFileInfo { get; set; } = string.Empty;
        /// <summary>
        /// Local destination path; it is also the key for the persisted HLS progress lookup and the
        /// FileName written into package snapshots.
        /// </summary>
        public string PathFileInfo { get; set; } = string.Empty;
        
        public DownloadModel()
        {
             // The command accepts a status name string, a DownloadStatus value, or any other
             // argument as a toggle; chs branches on the argument type.
             StatusSwitchCommand = new(chs);
        }

        /// <summary>
        /// Fires when a direct download begins, including a resumed one, so the remote size becomes
        /// the denominator of FileSizeDisplay at once.
        /// </summary>
        private void Downloader_DownloadStarted(object? sender, DownloadStartedEventArgs e)
        {
            // Update total bytes to receive immediately when download starts
            TotalBytesToReceive = e.TotalBytesToReceive;
            MarkDownloadRunning();
        }

        /// <summary>
        /// Handles the end of a direct download, successful or not, and chooses between an
        /// automatic URL refresh and publishing the final status.
        /// </summary>
        private void Downloader_DownloadFileCompleted(object? sender, AsyncCompletedEventArgs e)
        {
            // When called off the UI thread, the handler re-queues itself on the dispatcher so all
            // status and property changes happen there; with no Application it runs inline.
            if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            {
                dispatcher.InvokeAsync(() => Downloader_DownloadFileCompleted(sender, e));
                return;
            }

            // A user stop has already set Stopped and cleared the package, so the downloader's own
            // completion report is ignored and cannot overwrite Stopped with Failed or Completed.
            if (Status != DownloadStatus.Stopped)
            {
                var downloader = sender as DownloadService;
                if (downloader is not null)
                {
                    // An automatic restart needs all five conditions: a direct download, a failed
                    // downloader, an error that LooksLikeExpiredLinkMessage accepts, no restart
                    // already running, and fewer than three earlier restarts. Example: the fourth
                    // "403 Forbidden" failure falls through and is reported as Failed.
                    if (!IsM3u8Download
                        && downloader.Status == DownloadStatus.Failed
                        && LooksLikeExpiredLinkMessage(e.Error?.Message)
                        && !_isHandlingLinkExpiration
                        && _linkExpirationRetryCount < MaxLinkExpirationRetries)
                    {
                        _isHandlingLinkExpiration = true;
                        _linkExpirationRetryCount++;
                        // The chunk state is snapshotted before restarting so StartDirectDownload
                        // can resume from the finished chunks with the refreshed URL instead of
                        // deleting the partial file.
                        DownloadPackage = Downloader?.Package;
                        CaptureAndPersistDownloadPackageSnapshot();
                        // Keeps the item Running and clears the message while the refresh waits;
                        // the model's Status is never set to Failed on this path.
                        MarkDownloadRunning();
                        _ = RestartDirectDownloadForExpiredLinkAsync();
                        return;
                    }

                    // Otherwise the model mirrors the downloader's final status and announces it.
                    Status = downloader.Status;
                    DownloadStatusChanged?.Invoke(this, Status);

                    if (Status == DownloadStatus.Failed)
                    {
                        // The failed package is kept so a later resume can continue from the
                        // chunks already written.
                        DownloadPackage = Downloader?.Package;
                        CaptureAndPersistDownloadPackageSnapshot();
                        MessageError = e.Error?.Message;
                    }
                    else if (Status == DownloadStatus.Completed && IsPreview)
                    {
                        // Completed downloads drop the persisted package because there is nothing
                        // left to resume.
                        ClearPersistedDownloadPackage();
                        App.GlobalVariable.TransferFile?.OpenCompletedDownload(this);
                    }
                    else if (Status == DownloadStatus.Completed && IsVideoDownload)
                    {
                        ClearPersistedDownloadPackage();
                        // Not awaited; subtitle fetching for a finished video runs on its own.
                        DownloadSubtitleHelper.TryAutoDownloadSubtitlesAsync(this);
                    }
                    else if (Status == DownloadStatus.Completed)
                    {
                        ClearPersistedDownloadPackage();
                    }
                }
            }
        }

        /// <summary>
        /// Copies each progress event from DownloadService straight into the bound counters.
        /// </summary>
        private void Downloader_DownloadProgressChanged(object? sender, DownloadProgressChangedEventArgs e)
        {
            // A progress event after a failure means bytes are flowing again, so the item returns
            // to Running and the error text is cleared.
            if (Status == DownloadStatus.Failed)
            {
                MarkDownloadRunning();
            }

            ProgressPercentage = e.ProgressPercentage;
            BytesPerSecondSpeed = e.BytesPerSecondSpeed;
            ReceivedBytesSize = e.ReceivedBytesSize;
            if (!IsM3u8Download)
            {
                // Direct downloads only; the call saves to the database at most once per 5000 ms.
                MaybePersistDownloadPackageSnapshot();
            }
        }

        /// <summary>
        /// Clears MessageError on every call but raises DownloadStatusChanged only on a real
        /// transition into Running, so repeated calls do not flood listeners.
        /// </summary>
        private void MarkDownloadRunning()
        {
            MessageError = null;
            if (Status == DownloadStatus.Running)
                return;
            Status = DownloadStatus.Running;
            DownloadStatusChanged?.Invoke(this, DownloadStatus.Running);
        }

        /// <summary>
        /// Classifies an error message as a possibly expired or revoked link by substring: 401, 403
        /// or 410, or Forbidden, Unauthorized or expired in any case. Example: "Response status
        /// code does not indicate success: 403 (Forbidden)." returns true, while null or whitespace
        /// returns false.
        /// </summary>
        private static bool LooksLikeExpiredLinkMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            return message.Contains("403", StringComparison.Ordinal)
                || message.Contains("410", StringComparison.Ordinal)
                || message.Contains("401", StringComparison.Ordinal)
                || message.Contains("Forbidden", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
                || message.Contains("expired", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A user start refreshes the URL only when the item last failed with an expired-link
        /// message and no refresh has just been done; a paused or newly created item reuses its
        /// current URL.
        /// </summary>
        private bool ShouldRefreshDirectUrlBeforeStart(DownloadStatus priorStatus)
        {
            if (_directUrlJustRefreshed)
            {
                return false;
            }

            if (priorStatus == DownloadStatus.Failed && LooksLikeExpiredLinkMessage(MessageError))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fixed settings for every direct DownloadService: five parallel chunks, three failover
        /// retries, a 10,240-byte buffer and a cap of 10 * 1024 * 1024 = 10,485,760 bytes per
        /// second. ClearPackageOnCompletionWithFailure is false so the failure paths above still
        /// have a package to snapshot.
        /// </summary>
        private static DownloadConfiguration CreateDirectDownloadConfiguration()
        {
            return new DownloadConfiguration
            {
                BufferBlockSize = 10240,
                MaxTryAgainOnFailover = 3,
                MaximumBytesPerSecond = 10 * 1024 * 1024,
                ChunkCount = 5,
                ParallelDownload = true,
                ClearPackageOnCompletionWithFailure = false,
            };
        }

        /// <summary>
        /// Each new DownloadService built by StartDirectDownload is wired to the three handlers;
        /// the completion handler reads the final status from the sender.
        /// </summary>
        private void AttachDownloaderEvents(DownloadService downloader)
        {
            downloader.DownloadStarted += Downloader_DownloadStarted;
            downloader.DownloadFileCompleted += Downloader_DownloadFileCompleted;
            downloader.DownloadProgressChanged += Downloader_DownloadProgressChanged;
        }

        /// <summary>
        /// The refresh runs off the UI thread and every later change to the model is dispatched
        /// back. Any failure, including an unsuccessful refresh turned into an
        /// InvalidOperationException, leaves the item Failed with that message.
        /// </summary>
        private async Task StartDirectDownloadWithUrlRefreshIfNeededAsync(DownloadStatus priorStatus)
        {
            bool needsUrlRefresh = ShouldRefreshDirectUrlBeforeStart(priorStatus);

            try
            {
                if (needsUrlRefresh)
                {
                    (bool success, string? error) = await TryRefreshDirectDownloadUrlAsync().ConfigureAwait(false);
                    if (!success)
                    {
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                            ? "Failed to refresh download URL"
                            : $"Failed to refresh download URL: {error}");
                    }

                    // A refresh caused by a user start gives the link a fresh budget of automatic
                    // restarts.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        MessageError = null;
                        this._linkExpirationRetryCount = 0;
                        this._isHandlingLinkExpiration = false;
                    });
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Cleared before starting so a later failed start can trigger another refresh.
                    _directUrlJustRefreshed = false;
                    MarkDownloadRunning();
                    StartDirectDownload(priorStatus);
                });
            }
            catch (Exception ex)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _isHandlingLinkExpiration = false;
                    _directUrlJustRefreshed = false;
                    Status = DownloadStatus.Failed;
                    MessageError = ex.Message;
                    DownloadStatusChanged?.Invoke(this, Status);
                });
            }
        }

        /// <summary>
        /// Chooses how to start a direct download: resume a paused downloader, build a new one, or
        /// reuse the existing one. Runs on the dispatcher.
        /// </summary>
        private void StartDirectDownload(DownloadStatus priorStatus)
        {
            // A paused downloader is resumed in place rather than rebuilt.
            if (Downloader is not null && Downloader.Status == DownloadStatus.Paused)
            {
                MarkDownloadRunning();
                Task.Run(() => Downloader.Resume());
                return;
            }

            MarkDownloadRunning();

            // An empty file counts as absent, so a zero-length leftover is treated like having no
            // partial download.
            bool partFileExists = File.Exists(PathFileInfo) && new FileInfo(PathFileInfo).Length > 0;

            // A new downloader is built when none exists or the last one failed; otherwise the
            // existing one is reused below.
            if (Downloader is null || Downloader.Status == DownloadStatus.Failed)
            {
                // After an app restart the package exists only in JsonDownloadPackage, so it is
                // rebuilt before deciding whether the partial file can be resumed.
                if (DownloadPackage is null && partFileExists)
                {
                    TryRestoreDownloadPackageFromPersistence();
                }

                // With no usable file, any empty leftover is deleted and the snapshot dropped.
                // With a file but no package, the bytes cannot be mapped to chunks, so the file is
                // deleted and the download restarts from zero; for example, a 4 MB file with no
                // stored package is removed.
                if (!partFileExists)
                {
                    try { File.Delete(PathFileInfo); } catch { }
                    ClearPersistedDownloadPackage();
                }
                else if (DownloadPackage is null)
                {
                    try { File.Delete(PathFileInfo); } catch { }
                    partFileExists = false;
                    ClearPersistedDownloadPackage();
                }

                // A remote size of 0 with nothing on disk is finished by creating an empty file.
                // No request is made, and the item goes straight to Completed, or to Failed if the
                // file cannot be created.
                if (FileInfo.file_size == 0 && !partFileExists)
                {
                    try
                    {
                        File.Create(PathFileInfo).Dispose();
                    }
                    catch (Exception ex)
                    {
                        Status = DownloadStatus.Failed;
                        DownloadStatusChanged?.Invoke(this, Status);
                        MessageError = ex.Message;
                        return;
                    }

                    Status = DownloadStatus.Completed;
                    DownloadStatusChanged?.Invoke(this, Status);
                }
                else
                {
                    Downloader = new DownloadService(CreateDirectDownloadConfiguration());
                    AttachDownloaderEvents(Downloader);
                    // The download runs on the thread pool so the dispatcher is not blocked;
                    // results arrive through the attached events.
                    Task.Run(RunDirectDownloadTask);
                }
            }
            else
            {
                // Reached when the downloader exists and is neither paused nor failed.
                Task.Run(RunDirectDownloadTask);
            }
        }

        /// <summary>
        /// With a package, the downloader continues from its chunk state using the current URL;
        /// without one, it starts a new download into PathFileInfo. Returns at once when no
        /// downloader exists.
        /// </summary>
        private void RunDirectDownloadTask()
        {
            if (Downloader is null) return;
            if (DownloadPackage is not null)
            {
                Downloader.DownloadFileTaskAsync(DownloadPackage, UrlFileInfo);
            }
            else
            {
                Downloader.DownloadFileTaskAsync(UrlFileInfo, PathFileInfo);
            }
        }

        /// <summary>
        /// Asks HlsDownloadHelper for a fresh direct URL and, on success, applies it on the
        /// dispatcher and saves the item. On failure the helper's error is passed up unchanged and
        /// the model is left as it was.
        /// </summary>
        private async Task<(bool Success, string? ErrorMessage)> TryRefreshDirectDownloadUrlAsync()
        {
            (bool success, string? error, QualityItemModel refreshedQuality, string refreshedUrl) =
                await HlsDownloadHelper.RefreshDirectDownloadUrlAsync(this).ConfigureAwait(false);

            if (!success)
            {
                return (false, error);
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                UrlFileInfo = refreshedUrl;
                FileInfo.download_url = refreshedUrl;
                // A refreshed size of 0 or less keeps the known size, which also keeps
                // StartDirectDownload away from its empty-file shortcut.
                if (refreshedQuality.file_size > 0)
                {
                    FileInfo.file_size = refreshedQuality.file_size;
                }

                QualitySnapshot = HlsDownloadHelper.CloneSelectedQuality(refreshedQuality, FileInfo.file_name);
                // The automatic restart path leaves this set.
                // StartDirectDownloadWithUrlRefreshIfNeededAsync and the failure handlers clear
                // it.
                _directUrlJustRefreshed = true;
                DownloadDatabase.SetItem(this);
            });
            return (true, null);
        }

        /// <summary>
        /// Automatic restart after a direct download failed with an expired-link message: it waits
        /// 500 ms, refreshes the URL, then starts again with priorStatus Failed.
        /// </summary>
        private async Task RestartDirectDownloadForExpiredLinkAsync()
        {
            try
            {
                // The short pause and the refresh both run off the UI thread because of
                // ConfigureAwait(false).
                await Task.Delay(500).ConfigureAwait(false);

                (bool success, string? error) = await TryRefreshDirectDownloadUrlAsync().ConfigureAwait(false);

                if (!success)
                {
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                        ? "Failed to refresh download URL"
                        : $"Failed to refresh download URL: {error}");
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _isHandlingLinkExpiration = false;
                    MarkDownloadRunning();
                    // Downloader.Status is Failed at this point, so StartDirectDownload takes the
                    // new-downloader branch and resumes from DownloadPackage.
                    StartDirectDownload(DownloadStatus.Failed);
                });
            }
            catch (Exception ex)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _isHandlingLinkExpiration = false;
                    _directUrlJustRefreshed = false;
                    Status = DownloadStatus.Failed;
                    MessageError = ex.Message;
                    DownloadStatusChanged?.Invoke(this, Status);
                });
            }
        }

        /// <summary>
        /// Same rule as ShouldRefreshDirectUrlBeforeStart, using the HLS flag.
        /// </summary>
        private bool ShouldRefreshHlsUrlBeforeStart(DownloadStatus priorStatus)
        {
            if (_hlsUrlJustRefreshed)
            {
                return false;
            }

            if (priorStatus == DownloadStatus.Failed && LooksLikeExpiredLinkMessage(MessageError))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// HLS counterpart of the direct start: an optional refresh off the UI thread, then
        /// StartHLSDownload on the dispatcher. Any failure becomes Failed with the exception
        /// message.
        /// </summary>
        private async Task StartHlsDownloadWithUrlRefreshIfNeededAsync(DownloadStatus priorStatus)
        {
            bool needsUrlRefresh = ShouldRefreshHlsUrlBeforeStart(priorStatus);

            try
            {
                if (needsUrlRefresh)
                {
                    (bool success, string? error) = await TryRefreshHlsDownloadUrlAsync().ConfigureAwait(false);
                    if (!success)
                    {
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                            ? "Failed to refresh HLS download URL"
                            : $"Failed to refresh HLS download URL: {error}");
                    }

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        MessageError = null;
                        this._linkExpirationRetryCount = 0;
                        this._isHandlingLinkExpiration = false;
                    });
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _hlsUrlJustRefreshed = false;
                    StartHLSDownload();
                });
            }
            catch (Exception ex)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _isHandlingLinkExpiration = false;
                    _hlsUrlJustRefreshed = false;
                    Status = DownloadStatus.Failed;
                    MessageError = ex.Message;
                    DownloadStatusChanged?.Invoke(this, Status);
                });
            }
        }

        /// <summary>
        /// Refreshes the playlist URL through HlsDownloadHelper. On success it writes the URL to
        /// both M3u8Url and UrlFileInfo so StartHLSDownload finds it whichever one it reads, then
        /// stores the quality and saves the item.
        /// </summary>
        private async Task<(bool Success, string? ErrorMessage)> TryRefreshHlsDownloadUrlAsync()
        {
            (bool success, string? error, QualityItemModel refreshedQuality, string refreshedM3u8Url) =
                await HlsDownloadHelper.RefreshHlsDownloadUrlsAsync(this).ConfigureAwait(false);

            if (!success)
            {
                return (false, error);
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                M3u8Url = refreshedM3u8Url;
                UrlFileInfo = refreshedM3u8Url;
                QualitySnapshot = HlsDownloadHelper.CloneSelectedQuality(refreshedQuality, FileInfo.file_name);
                _hlsUrlJustRefreshed = true;
                DownloadDatabase.SetItem(this);
            });
            return (true, null);
        }

        /// <summary>
        /// Starts a new HLSDownloadService for the item. Progress and completion come back through
        /// its events, and the start call itself runs on the thread pool.
        /// </summary>
        private void StartHLSDownload()
        {
            // M3u8Url wins; UrlFileInfo is the fallback when no playlist URL was stored.
            string? m3u8Url = !string.IsNullOrWhiteSpace(M3u8Url) ? M3u8Url : UrlFileInfo;
            
            // Without a source or a destination there is nothing to start, so the item fails with
            // no message.
            if (string.IsNullOrWhiteSpace(m3u8Url) || string.IsNullOrWhiteSpace(PathFileInfo))
            {
                Status = DownloadStatus.Failed;
                DownloadStatusChanged?.Invoke(this, Status);
                return;
            }

            // Resets the display state for this run: the speed, the progress throttle and the
            // locked total.
            BytesPerSecondSpeed = 0;
            _lastProgressUpdateTime = DateTime.MinValue;
            _hlsLockedTotalBytes = 0; // Reset lock

            // Seeds the bars from progress saved for this path; Math.Max keeps them from moving
            // backwards when the model already shows more.
            if (HLSDownloadService.TryReadPersistedProgress(PathFileInfo, out double resumePercent, out long resumeBytes))
            {
                ProgressPercentage = Math.Max(ProgressPercentage, resumePercent);
                ReceivedBytesSize = Math.Max(ReceivedBytesSize, resumeBytes);
            }

            string? directory = Path.GetDirectoryName(PathFileInfo);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Assigning through the property disposes any earlier HLSDownloadService held by this
            // model.
            HLSDownloader = new HLSDownloadService();
            
            // Use async progress handler to avoid blocking (but with throttling)
            HLSDownloader.ProgressChanged += (s, e) =>
            {
                // Example: after an update passes at t=0, events at 40 ms and 90 ms are dropped
                // and one at 120 ms passes.
                var now = DateTime.Now;
                // Only update UI if throttle time has passed, but always update on 99.9 or higher
                if ((now - _lastProgressUpdateTime).TotalMilliseconds < ProgressUpdateThrottleMs && e.ProgressPercentage < 99.9)
                {
                    return; // Skip this update
                }
                
                _lastProgressUpdateTime = now;
                
                // Dispatch to UI thread with background priority to avoid blocking
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    BytesPerSecondSpeed = e.BytesPerSecond;
                    ReceivedBytesSize = e.TotalBytes;
                    // An audio size reported mid-download replaces the stored one so the expected
                    // total includes the audio track.
                    if (e.KnownAudioBytes is > 0 && AudioSizeBytes != e.KnownAudioBytes.Value)
                    {
                        AudioSizeBytes = e.KnownAudioBytes.Value;
                    }

                    // Expected total is the remote video size plus the known audio size. With no
                    // audio size, the reported byte count is used once it exceeds the video size.
                    // Example: 100 MB of video and 20 MB of audio give 120 MB.
                    long remoteVideoBytes = FileInfo.file_size;
                    long expectedTotalBytes = remoteVideoBytes;
                    if (AudioSizeBytes is > 0)
                    {
                        expectedTotalBytes = remoteVideoBytes + AudioSizeBytes.Value;
                    }
                    else if (e.TotalBytes > remoteVideoBytes)
                    {
                        expectedTotalBytes = e.TotalBytes;
                    }

                    // From 95% on, the total is locked to the largest of the shown total, the
                    // reported bytes and the expected total; that value holds until
                    // StartHLSDownload resets it.
                    if (e.ProgressPercentage >= 95.0)
                    {
                        if (_hlsLockedTotalBytes <= 0)
                        {
                            _hlsLockedTotalBytes = Math.Max(Math.Max(TotalBytesToReceive, e.TotalBytes), expectedTotalBytes);
                        }

                        TotalBytesToReceive = _hlsLockedTotalBytes;
                    }
                    else
                    {
                        TotalBytesToReceive = expectedTotalBytes;
                    }

                    // Below 95%, progress follows bytes scaled into 0 to 95 but never drops under
                    // the reported percentage. At 95% or more, it follows the reported percentage
                    // capped at 99, so 100 appears only on completion. Example: 60 MB of 120 MB
                    // with 50% reported gives max(47.5, 50) = 50.
                    double displayProgress;
                    if (e.ProgressPercentage >= 95.0)
                    {
                        displayProgress = Math.Min(99, e.ProgressPercentage);
                    }
                    else if (expectedTotalBytes > 0 && e.TotalBytes > 0)
                    {
                        displayProgress = Math.Min(95, (e.TotalBytes / (double)expectedTotalBytes) * 95);
                        displayProgress = Math.Max(displayProgress, Math.Min(95, e.ProgressPercentage));
                    }
                    else
                    {
                        displayProgress = Math.Min(99, e.ProgressPercentage);
                    }

                    ProgressPercentage = displayProgress;
                    // Merging is shown while reported progress lies in [95, 99.9).
                    IsHlsMerging = e.ProgressPercentage >= 95.0 && e.ProgressPercentage < 99.9;
                }, System.Windows.Threading.DispatcherPriority.Background);
            };
            
            // Declared before it is assigned so the lambda can refer to itself when unsubscribing.
            EventHandler<HLSDownloadCompletedEventArgs>? completedHandler = null;
            completedHandler = (_, e) =>
            {
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    // A user cancel or pause only re-announces the current status; no failure is
                    // recorded.
                    if (e.IsCancelledByUser || Status == DownloadStatus.Paused)
                    {
                        DownloadStatusChanged?.Invoke(this, Status);
                    }
                    else if (e.Success)
                    {
                        _isHandlingLinkExpiration = false;
                        _linkExpirationRetryCount = 0;
                        IsHlsMerging = false;
                        // The hash of the finished file is stored in FileInfo and saved before
                        // Completed is announced.
                        PersistLocalFileHash();
                        Status = DownloadStatus.Completed;
                        ProgressPercentage = 100;
                        DownloadStatusChanged?.Invoke(this, Status);

                        if (IsVideoDownload)
                        {
                            _ = DownloadSubtitleHelper.TryAutoDownloadSubtitlesAsync(this);
                        }
                    }
                    else if (e.IsLinkExpired
                        && !_isHandlingLinkExpiration
                        && _linkExpirationRetryCount < MaxLinkExpirationRetries)
                    {
                        // Uses the same budget of three automatic restarts as direct downloads.
                        // The handler is removed first so the stopped downloader cannot report
                        // completion again.
                        _isHandlingLinkExpiration = true;
                        _linkExpirationRetryCount++;
                        try
                        {
                            if (HLSDownloader is not null && completedHandler is not null)
                            {
                                HLSDownloader.Completed -= completedHandler;
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                        HLSDownloader?.Stop();
                        HLSDownloader?.Dispose();
                        HLSDownloader = null;
                        MessageError = null;
                        // Not awaited; the restart runs on its own and reports back through the
                        // dispatcher.
                        _ = RestartDownloadForExpiredLinkAsync();
                    }
                    else
                    {
                        Status = DownloadStatus.Failed;
                        MessageError = e.Message;
                        DownloadStatusChanged?.Invoke(this, Status);
                    }
                });
            };
            HLSDownloader.Completed += completedHandler;

            // Audio languages chosen by the user take priority; otherwise the helper's default
            // order is used.
            var audioPriority = SelectedHlsAudioValues?.Count > 0
                ? SelectedHlsAudioValues
                : HlsDownloadHelper.GetAudioLanguagePriority();
            _ = Task.Run(async () =>
            {
                try
                {
                    // Only the audio size and language are copied from the result here; the status
                    // changes are driven by the Completed event and the catch block below.
                    var hlsResult = await HLSDownloader.StartDownloadAsync(
                        m3u8Url,
                        PathFileInfo,
                        null,
                        audioPriority);

                    Application.Current?.Dispatcher.InvokeAsync(() =>
                    {
                        if (hlsResult?.AudioSizeBytes is > 0)
                        {
                            AudioSizeBytes = hlsResult.AudioSizeBytes.Value;
                        }

                        if (!string.IsNullOrWhiteSpace(hlsResult?.AudioLanguage))
                        {
                            AudioLanguage = hlsResult.AudioLanguage;
                        }
                    });
                }
                catch (Exception ex)
                {
                    Application.Current?.Dispatcher.InvokeAsync(() =>
                    {
                        // Exceptions after a pause or stop come from the interrupted downloader
                        // and are not reported.
                        if (Status != DownloadStatus.Paused && Status != DownloadStatus.Stopped)
                        {
                            // Thrown errors go through the same expired-link check and retry
                            // budget as the Completed event.
                            if (LooksLikeExpiredLinkMessage(ex.Message)
                                && !_isHandlingLinkExpiration
                                && _linkExpirationRetryCount < MaxLinkExpirationRetries)
                            {
                                _isHandlingLinkExpiration = true;
                                _linkExpirationRetryCount++;
                                HLSDownloader?.Stop();
                                HLSDownloader?.Dispose();
                                HLSDownloader = null;
                                MessageError = null;
                                _ = RestartDownloadForExpiredLinkAsync();
                                return;
                            }

                            Status = DownloadStatus.Failed;
                            MessageError = ex.Message;
                            DownloadStatusChanged?.Invoke(this, Status);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// HLS expired-link restart: it waits 500 ms, refreshes the playlist URL, then sets Created
        /// and raises DownloadStatusChanged with Created, without calling StartHLSDownload itself.
        /// _hlsUrlJustRefreshed stays set, so the next start skips a second refresh.
        /// </summary>
        private async Task RestartDownloadForExpiredLinkAsync()
        {
            try
            {
                await Task.Delay(500).ConfigureAwait(false);

                (bool success, string? error) = await TryRefreshHlsDownloadUrlAsync().ConfigureAwait(false);
                if (!success)
                {
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                        ? "Failed to refresh download URL"
                        : $"Failed to refresh download URL: {error}");
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    MessageError = null;
                    _isHandlingLinkExpiration = false;
                    Status = DownloadStatus.Created;
                    DownloadStatusChanged?.Invoke(this, DownloadStatus.Created);
                });
            }
            catch (Exception ex)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _isHandlingLinkExpiration = false;
                    _hlsUrlJustRefreshed = false;
                    Status = DownloadStatus.Failed;
                    MessageError = ex.Message;
                    DownloadStatusChanged?.Invoke(this, Status);
                });
            }
        }

        /// <summary>
        /// Hashes the finished local file with JsonEncryption.ComputeHashFile and saves the hash on
        /// FileInfo; a missing file or an empty hash leaves the record unchanged.
        /// </summary>
        private void PersistLocalFileHash()
        {
            if (!File.Exists(PathFileInfo))
            {
                return;
            }

            var localHash = JsonEncryption.ComputeHashFile(new FileInfo(PathFileInfo));
            if (string.IsNullOrWhiteSpace(localHash))
            {
                return;
            }

            FileInfo.hash = localHash;
            DownloadDatabase.SetItem(this);
        }

        /// <summary>
        /// Normalizes the destination path with FileHelper and saves the item only when the path
        /// changed under ordinal comparison; an empty path is left alone.
        /// </summary>
        private void EnsureDownloadPathIsValid()
        {
            if (string.IsNullOrWhiteSpace(PathFileInfo))
            {
                return;
            }

            var normalized = FileHelper.NormalizeDownloadFilePath(PathFileInfo);
            if (string.Equals(normalized, PathFileInfo, StringComparison.Ordinal))
            {
                return;
            }

            PathFileInfo = normalized;
            DownloadDatabase.SetItem(this);
        }

        public int Id { get; set; }
        public int IdCompleted { get; set; }
        public bool IsPreview { get; set; }
        public bool IsM3u8Download { get; set; }
        public string? M3u8Url { get; set; }
        public string? SelectedQuality { get; set; }

        public string? HlsWorkKey { get; set; }

        public long? AudioSizeBytes { get; set; }
        public string? AudioLanguage { get; set; }
        public List<string>? SelectedHlsAudioValues { get; set; }
        public string? SubtitleFilename { get; set; }
        public string? SubtitleLanguage { get; set; }

        /// <summary>
        /// Recomputed on every read from FileInfo's extension; false when FileInfo is null.
        /// </summary>
        public bool IsVideoDownload => FileInfo?.Extension == FileExtension.Video;
        /// <summary>
        /// Queries DownloadSubtitleHelper on every read, so bindings refresh only when
        /// NotifySubtitleStateChanged raises both names.
        /// </summary>
        public int LocalSubtitleCount => DownloadSubtitleHelper.GetLocalSubtitleCount(this);
        public bool HasLocalSubtitles => LocalSubtitleCount > 0;

        public void NotifySubtitleStateChanged()
        {
            RaisePropertyChanged(nameof(LocalSubtitleCount));
            RaisePropertyChanged(nameof(HasLocalSubtitles));
        }

        /// <summary>
        /// Excluded from the mapped columns, so only JsonQualitySnapshot is stored. The getter
        /// deserializes once and caches the result; the setter writes both the cache and the JSON,
        /// and null clears both.
        /// </summary>
        [NotMapped]
        public QualityItemModel? QualitySnapshot
        {
            get
            {
                if (_qualitySnapshot is null && !string.IsNullOrWhiteSpace(JsonQualitySnapshot))
                {
                    _qualitySnapshot = JsonOperation.DeserializeObject<QualityItemModel>(JsonQualitySnapshot);
                }
                return _qualitySnapshot;
            }
            set
            {
                _qualitySnapshot = value;
                JsonQualitySnapshot = value is null
                    ? null
                    : JsonPackageRoot.SerializeObject(value);
            }
        }

        public string? JsonQualitySnapshot { get; set; }
        /// <summary>
        /// Serialized chunk state of a direct download, written by
        /// CaptureAndPersistDownloadPackageSnapshot and read by
        /// TryRestoreDownloadPackageFromPersistence; null when there is nothing to resume.
        /// </summary>
        public string? JsonDownloadPackage { get; set; }
        public TheaterDownloadMetadata? TheaterMetadata { get; set; }

        /// <summary>
        /// Replacing the downloader disposes the old instance unless the same object is assigned
        /// again; assigning null disposes it too.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        private HLSDownloadService? HLSDownloader
        {
            get => _hlsDownloader;
            set
            {
                if (_hlsDownloader is not null && !ReferenceEquals(_hlsDownloader, value))
                {
                    _hlsDownloader.Dispose();
                }
                _hlsDownloader = value;
            }
        }
        
        /// <summary>
        /// A plain holder with no disposal when replaced, unlike HLSDownloader.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        private DownloadService? Downloader
        {
            get => _downloader;
            set
            {
                _downloader = value;
            }
        }
        
        /// <summary>
        /// Live chunk state used to resume a direct download; storage and serialization go through
        /// JsonDownloadPackage instead.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        private DownloadPackage? DownloadPackage { get; set; }

        /// <summary>
        /// Restores resumable package chunks after app restart when <see cref="JsonDownloadPackage"/> was persisted.
        /// Keeps completed chunks so downloads continue instead of restarting from zero when the same URL is still valid.
        /// </summary>
        internal void TryRestoreDownloadPackageFromPersistence()
        {
            // Nothing to do for HLS items, when a live package is already held, or when no
            // snapshot was stored.
            if (IsM3u8Download || DownloadPackage is not null || string.IsNullOrWhiteSpace(JsonDownloadPackage))
            {
                return;
            }

            try
            {
                var restored = JsonPackageRoot.DeserializeObject<DownloadPackage>(JsonDownloadPackage);
                // A snapshot without chunks cannot resume anything and is ignored.
                if (restored?.Chunks is null || restored.Chunks.Length == 0)
                {
                    return;
                }

                // The current PathFileInfo overrides the stored name, so a path normalized since
                // the snapshot is still used; the file must exist because the chunks describe its
                // bytes.
                string destPath = string.IsNullOrWhiteSpace(PathFileInfo) ? restored.FileName : PathFileInfo;
                if (string.IsNullOrWhiteSpace(destPath) || !File.Exists(destPath))
                {
                    return;
                }

                restored.FileName = destPath;
                restored.Validate();
                DownloadPackage = restored;

                // Restores the counters for the UI. Example: 30 MB received of 120 MB sets the
                // total to 120 MB and progress to at least 25%.
                long receivedBytes = restored.ReceivedBytesSize;
                if (receivedBytes > 0)
                {
                    ReceivedBytesSize = Math.Max(ReceivedBytesSize, receivedBytes);
                    if (restored.TotalFileSize > 0)
                    {
                        TotalBytesToReceive = restored.TotalFileSize;
                        ProgressPercentage = Math.Max(ProgressPercentage, (receivedBytes * 100.0) / restored.TotalFileSize);
                    }
                }
            }
            catch (Exception)
            {
                // Invalid or incompatible snapshot — start fresh.
            }
        }

        /// <summary>
        /// Takes the live package from the downloader when there is one, otherwise keeps the last
        /// known package. It then flushes that package and serializes a copy into
        /// JsonDownloadPackage; HLS items are skipped.
        /// </summary>
        private void CaptureAndPersistDownloadPackageSnapshot(bool saveToDatabase = true)
        {
            if (IsM3u8Download)
            {
                return;
            }

            DownloadPackage = Downloader?.Package ?? DownloadPackage;
            if (DownloadPackage is null)
            {
                return;
            }

            try
            {
                DownloadPackage.Flush();
            }
            catch
            {
                // package flush failed, still continue persisting last known package state.
            }

            // Only these fields are copied, and FileName is replaced by PathFileInfo when set so a
            // restore points at the current destination.
            JsonDownloadPackage = JsonPackageRoot.SerializeObject(
                new DownloadPackage
                {
                    Address = DownloadPackage.Address,
                    TotalFileSize = DownloadPackage.TotalFileSize,
                    FileName = string.IsNullOrWhiteSpace(PathFileInfo) ? DownloadPackage.FileName : PathFileInfo,
                    Chunks = DownloadPackage.Chunks,
                    IsSupportDownloadInRange = DownloadPackage.IsSupportDownloadInRange,
                    SaveProgress = DownloadPackage.SaveProgress,
                    Status = DownloadPackage.Status,
                });

            if (saveToDatabase)
            {
                DownloadDatabase.SetItem(this);
            }
        }

        /// <summary>
        /// Limits snapshots to one per 5000 ms. Example: after a clear, events at 0 s, 2 s and 5.1
        /// s save at 0 s and 5.1 s.
        /// </summary>
        private void MaybePersistDownloadPackageSnapshot()
        {
            DateTime nowUtc = DateTime.UtcNow;
            if ((nowUtc - _lastPackagePersistUtc).TotalMilliseconds < PackagePersistIntervalMs)
            {
                return;
            }

            _lastPackagePersistUtc = nowUtc;
            CaptureAndPersistDownloadPackageSnapshot();
        }

        /// <summary>
        /// Drops both the live and the stored package; resetting the timestamp lets the next
        /// progress event snapshot at once.
        /// </summary>
        private void ClearPersistedDownloadPackage()
        {
            DownloadPackage = null;
            JsonDownloadPackage = null;
            _lastPackagePersistUtc = DateTime.MinValue;
        }

        public DownloadStatus Status
        {
            get => _status;
            set
            {
                // Dependent display properties are raised only when the status actually changes.
                if (SetProperty(ref _status, value))
                {
                    RaisePropertyChanged(nameof(ShowBytesPerSecondSpeed));
                    RaisePropertyChanged(nameof(ShowHlsMergingStatus));
                    RaisePropertyChanged(nameof(FileSizeDisplay));
                }
            }
        }

        /// <summary>
        /// Only two labels exist; every status other than Completed shows Downloading.
        /// </summary>
        public string StatusString => Status == DownloadStatus.Completed ? "Downloaded" : "Downloading";

        /// <summary>
        /// Only HLS items with a selected quality get a badge, upper-cased with the invariant
        /// culture, so "1080p" becomes "1080P".
        /// </summary>
        public string? HlsQualityBadge =>
            IsM3u8Download && !string.IsNullOrWhiteSpace(SelectedQuality)
                ? SelectedQuality.ToUpperInvariant()
                : null;

        public bool IsHlsMerging
        {
            get => _isHlsMerging;
            set
            {
                if (SetProperty(ref _isHlsMerging, value))
                {
                    RaisePropertyChanged(nameof(ShowBytesPerSecondSpeed));
                    RaisePropertyChanged(nameof(ShowHlsMergingStatus));
                }
            }
        }

        /// <summary>
        /// Requires Running and not merging, so the speed and the merging text never show together.
        /// </summary>
        public bool ShowBytesPerSecondSpeed => Status == DownloadStatus.Running && !IsHlsMerging;

        public bool ShowHlsMergingStatus => IsHlsMerging && Status == DownloadStatus.Running;

        /// <summary>
        /// Completed items show one size, the real file size when available. Other items show
        /// received/total, such as "1.5MB/3MB", or nothing when both counters are 0 or less.
        /// </summary>
        public string FileSizeDisplay
        {
            get
            {
                if (Status == DownloadStatus.Completed)
                {
                    return FormatByteSize(GetCompletedFileSizeBytes());
                }

                if (ReceivedBytesSize <= 0 && TotalBytesToReceive <= 0)
                {
                    return string.Empty;
                }

                return $"{FormatByteSize(ReceivedBytesSize)}/{FormatByteSize(TotalBytesToReceive)}";
            }
        }

        /// <summary>
        /// Prefers the file on disk. If it is missing or unreadable, it uses TotalBytesToReceive,
        /// or ReceivedBytesSize when the total is unknown.
        /// </summary>
        private long GetCompletedFileSizeBytes()
        {
            if (!string.IsNullOrWhiteSpace(PathFileInfo) && File.Exists(PathFileInfo))
            {
                try
                {
                    return new FileInfo(PathFileInfo).Length;
                }
                catch
                {
                    // Fall through to stored byte counters.
                }
            }

            if (TotalBytesToReceive <= 0)
            {
                return ReceivedBytesSize;
            }

            return TotalBytesToReceive;
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches GB, printing up to two
        /// decimals. Example: 1536 gives "1.5KB", 2^40 bytes stays in GB as "1024GB", and 0 or less
        /// gives "0B".
        /// </summary>
        private static string FormatByteSize(long bytes)
        {
            if (bytes <= 0)
            {
                return "0B";
            }

            string[] units = { "B", "KB", "MB", "GB" };
            double value = bytes;
            int unitIndex = 0;
            while (value >= 1024 && unitIndex < units.Length - 1)
            {
                value /= 1024;
                unitIndex++;
            }

            return $"{value:0.##}{units[unitIndex]}";
        }

        public double ProgressPercentage
        {
            get => _progressPercentage;
            set => SetProperty(ref _progressPercentage, value);
        }

        public double BytesPerSecondSpeed
        {
            get => _bytesPerSecondSpeed;
            set => SetProperty(ref _bytesPerSecondSpeed, value);
        }

        public long ReceivedBytesSize
        {
            get => _receivedBytesSize;
            set
            {
                if (SetProperty(ref _receivedBytesSize, value))
                {
                    RaisePropertyChanged(nameof(FileSizeDisplay));
                }
            }
        }

        public long TotalBytesToReceive
        {
            get => _totalBytesToReceive;
            set
            {
                if (SetProperty(ref _totalBytesToReceive, value))
                {
                    RaisePropertyChanged(nameof(FileSizeDisplay));
                }
            }
        }

        public string? MessageError
        {
            get => _messageError;
            set => SetProperty(ref _messageError, value);
        }

        [JsonIgnore]
        public Prism.Commands.DelegateCommand<object> StatusSwitchCommand { get; set; }

        /// <summary>
        /// Listeners get the new status, or null when chs receives a Running start request.
        /// </summary>
        public event EventHandler<DownloadStatus?>? DownloadStatusChanged;

        /// <summary>
        /// Command handler with three argument forms: a status name string, a DownloadStatus value,
        /// or anything else, which toggles based on the current Status.
        /// </summary>
        private void chs(object p)
        {
            if (p is string)
            {
                // The snapshot is taken before Status changes so the chunk state at the moment of
                // pausing is saved. Unlike the toggle, this branch does not raise
                // DownloadStatusChanged.
                if (p.Equals(nameof(DownloadStatus.Paused)))
                {
                    CaptureAndPersistDownloadPackageSnapshot();
                    Status = DownloadStatus.Paused;
                    if (IsM3u8Download)
                    {
                        // The downloader is captured first. After Pause finishes, the field is
                        // cleared only if it still holds that instance, so a downloader started in
                        // the meantime is not disposed.
                        var pausedHls = HLSDownloader;
                        _ = Task.Run(() =>
                        {
                            pausedHls?.Pause();
                            Application.Current?.Dispatcher.InvokeAsync(() =>
                            {
                                if (ReferenceEquals(HLSDownloader, pausedHls))
                                {
                                    HLSDownloader = null;
                                }
                            });
                        });
                    }
                    else if (Downloader?.IsBusy == true)
                    {
                        // Pausing a busy DownloadService happens off the UI thread and is followed
                        // by another snapshot of the paused package.
                        _ = Task.Run(() =>
                        {
                            Downloader.Pause();
                            DownloadPackage = Downloader.Package;
                            CaptureAndPersistDownloadPackageSnapshot();
                        });
                    }
                }
                else if (p.Equals(nameof(DownloadStatus.Created)))
                {
                    Status = DownloadStatus.Created;
                }
                else if (p.Equals(nameof(DownloadStatus.Stopped)))
                {
                    // Stopped is set first so the direct completion handler ignores late reports.
                    // Then cached subtitles are deleted, the resumable package is forgotten, and
                    // the downloaders are torn down on the thread pool.
                    Status = DownloadStatus.Stopped;
                    DownloadSubtitleHelper.DeleteSubtitleCache(this);
                    ClearPersistedDownloadPackage();
                    if (IsM3u8Download)
                    {
                        _ = Task.Run(() =>
                        {
                            HLSDownloader?.Stop();
                            HLSDownloader?.Dispose();
                            HLSDownloader = null;
                        });
                    }
                    _ = Task.Run(() => Downloader?.Clear());
                }
            }
            else if (p is DownloadStatus status)
            {
                switch (status)
                {
                    case DownloadStatus.Created:
                        Status = DownloadStatus.Created;
                        DownloadStatusChanged?.Invoke(this, Status);
                        break;
                    case DownloadStatus.Stopped:
                        Status = DownloadStatus.Stopped;
                        DownloadSubtitleHelper.DeleteSubtitleCache(this);
                        ClearPersistedDownloadPackage();
                        DownloadStatusChanged?.Invoke(this, Status);
                        if (IsM3u8Download)
                        {
                            _ = Task.Run(() =>
                            {
                                HLSDownloader?.Stop();
                                HLSDownloader?.Dispose();
                                HLSDownloader = null;
                            });
                        }
                        _ = Task.Run(() => Downloader?.Clear());
                        break;
                    case DownloadStatus.Running:
                        // The status before Running is captured because the refresh decision
                        // depends on it being Failed.
                        var priorStatus = Status;
                        Status = DownloadStatus.Running;
                        // null here signals a start request rather than a settled status.
                        DownloadStatusChanged?.Invoke(this, null);
                        // Path normalization runs before either start path reads PathFileInfo.
                        EnsureDownloadPathIsValid();
                        if (IsVideoDownload)
                        {
                            _ = DownloadSubtitleHelper.TryAutoDownloadSubtitlesAsync(this);
                        }
                        if (IsM3u8Download)
                        {
                            _ = StartHlsDownloadWithUrlRefreshIfNeededAsync(priorStatus);
                        }
                        else
                        {
                            _ = StartDirectDownloadWithUrlRefreshIfNeededAsync(priorStatus);
                        }
                        break;
                    case DownloadStatus.Completed:
                        break;
                }
            }
            else
            {
                // Toggle: Created or Running pauses, Paused or Failed resumes through the Running
                // branch, and Completed opens the file's folder.
                switch (Status)
                {
                    case DownloadStatus.Created:
                    case DownloadStatus.Running:
                        // Pause the download
                        CaptureAndPersistDownloadPackageSnapshot();
                        Status = DownloadStatus.Paused;
                        DownloadStatusChanged?.Invoke(this, Status);
                        if (IsM3u8Download)
                        {
                            var pausedHls = HLSDownloader;
                            _ = Task.Run(() =>
                            {
                                pausedHls?.Pause();
                                Application.Current?.Dispatcher.InvokeAsync(() =>
                                {
                                    if (ReferenceEquals(HLSDownloader, pausedHls))
                                    {
                                        HLSDownloader = null;
                                    }
                                });
                            });
                        }
                        else if (Downloader?.Status == DownloadStatus.Running)
                        {
                            _ = Task.Run(() =>
                            {
                                Downloader.Pause();
                                DownloadPackage = Downloader.Package;
                                CaptureAndPersistDownloadPackageSnapshot();
                            });
                        }
                        break;
                    case DownloadStatus.Paused:
                    case DownloadStatus.Failed:
                        // Resume the download
                        StatusSwitchCommand.Execute(DownloadStatus.Running);
                        break;
                    case DownloadStatus.Completed:
                        // Open file location without re-opening the file
                        if (!string.IsNullOrWhiteSpace(PathFileInfo) && File.Exists(PathFileInfo))
                        {
                            try
                            {
                                // The /select switch makes explorer open the containing folder
                                // with the file highlighted.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = "explorer.exe",
                                    Arguments = $"/select,\"{PathFileInfo}\"",
                                    UseShellExecute = true
                                });
                            }
                            catch
                            {
                                // Silently fail if file location cannot be opened
                            }
                        }
                        break;
                }
            }
        }
    }
}
