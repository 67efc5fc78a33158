/*
 * Uploads one file, or creates one folder, on the server and reports start, progress and
 * completion through events. A folder takes a single Create_dirAsync call. A file may first go
 * through an existing-name check and a replace choice, then is registered with the server; if the
 * server already holds the content the file is added directly, otherwise the missing chunks become
 * ChunkService objects, three are started, and each chunk success starts the next Created one.
 * Status is shared by the chunk handler, Pause, Resume and CancelAsync, and decides whether new
 * chunks start and whether the final File_addAsync call runs.
 */
using Downloader;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using static ObroLio.Resources.Interface.FbInterface;
using static ObroLio.Resources.Interface.IFHandle;
using static ObroLio.Resources.Extensions.PrismManager;
using ObroLio.ViewModels;
using ObroLio.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObroLio.Resources.Models
{
    public class UploadService
    {
        /// <summary>
        /// Read at start: Created lets the existing-file check run and any other value skips it;
        /// afterwards it is Running until the upload is set to Completed, Failed, Stopped or
        /// Paused.
        /// </summary>
        public DownloadStatus Status { get; set; }
        public FileInfoModel FileInfo { get; set; }
        public HashInfoModel HashInfo { get; set; }
        public BlockInfoModel BlockInfo { get; set; }
        /// <summary>
        /// One entry per chunk number listed in not_upload, in list order; the chunks' Status
        /// values serve as the work queue.
        /// </summary>
        public List<ChunkService> Chunks { get; set; } = new();

        public event EventHandler<double> UploadProgressChanged;
        public event EventHandler<CodeMsgModel> UploadFileCompleted;
        public event EventHandler<DownloadStartedEventArgs> UploadStarted;

        public async void UploadFileTaskAsync(FileInfoModel fileInfo)
        {
            FileInfo = fileInfo;
            // A folder entry gets one Create_dirAsync call and no chunks.
            if (FileInfo.is_dir == 1)
            {
                Status = DownloadStatus.Running;
                // UploadStarted comes before the server call so UploadModel has
                // TotalBytesToReceive before any progress arrives.
                UploadStarted?.Invoke(this, new DownloadStartedEventArgs(FileInfo.file_name, FileInfo.file_size));
                FileInfoModel model = Analyze<FileInfoModel>(await Create_dirAsync(FileInfo.fid, FileInfo.file_name, FileInfo.fid_share, FileInfo.fid_original, FileInfo.pathUpload), out CodeMsgModel code);
                if (model is not null)
                {
                    // The server's fid replaces the local id, which UploadModel later parses for
                    // navigation.
                    FileInfo.id = $"{model.fid}";
                    FileInfo.file_name = model.file_name;
                    Status = DownloadStatus.Completed;
                }
                else
                {
                    Status = DownloadStatus.Failed;
                }
                // Each completion message gets a suffix naming the step that produced it;
                // UploadModel shows it as MessageError on failure.
                code.msg += "_Create_dir";
                UploadFileCompleted?.Invoke(this, code);
            }
            else
            {
                // The name check runs only for a service that starts in Created, with a reason
                // other than auto, no pathUpload, and a global UploadReplaceState other than -1
                // and 2.
                if (Status == DownloadStatus.Created
                    && !(FileInfo.reason?.Equals("auto") ?? false)
                    && string.IsNullOrWhiteSpace(FileInfo.pathUpload)
                    && (App.GlobalVariable.UploadReplaceState != -1 && App.GlobalVariable.UploadReplaceState != 2))
                {
                    Status = DownloadStatus.Running;
                    UploadStarted?.Invoke(this, new DownloadStartedEventArgs(FileInfo.file_name, FileInfo.file_size));
                    // Only an exists value of 1 leads to the replace handling; any other value
                    // goes on to the upload.
                    if (Analyze<int>(await File_exists_checkAsync(FileInfo.file_name, FileInfo.fid, FileInfo.uid_original), out CodeMsgModel code1, "exists") is 1)
                    {
                        // State 3 cancels without opening the dialog.
                        if (App.GlobalVariable.UploadReplaceState == 3)
                        {
                            CancelAsync();
                            return;
                        }

                        // The dialog opens only when the main window and its view model have these
                        // types; UploadReplaceState is read again afterwards, and 1 or 3 cancels.
                        if (App.Current.MainWindow is FebMainWindow window && window.DataContext is FebMainWindowViewModel viewModel)
                        {
                            viewModel.DialogWindowOpen(TransferUploadReplaceView, new DialogParameters() { { "value", $"A file named \"{FileInfo.file_name}\" already exists. Are you sure to replace it?" } });
                        }

                        if ((App.GlobalVariable.UploadReplaceState == 1 || App.GlobalVariable.UploadReplaceState == 3))
                        {
                            CancelAsync();
                            return;
                        }
                    }
                }
                else
                {
                    // Every other case skips the check and starts at once.
                    Status = DownloadStatus.Running;
                    UploadStarted?.Invoke(this, new DownloadStartedEventArgs(FileInfo.file_name, FileInfo.file_size));
                }
                // The server's reply picks the path: file exists, success, or any other message as
                // a failure; a null result fails as well.
                if (Analyze<HashInfoModel>(await Panda_file_upload_serverAsync(new FileInfo(FileInfo.path), "oss2"), out CodeMsgModel code) is HashInfoModel hashInfo)
                {
                    HashInfo = hashInfo;

                    // Files of 1 to 52,428,799 bytes (the limit is 50 × 1024 × 1024) get md5;
                    // empty and larger files get oss2.
                    if (new FileInfo(FileInfo.path).Length < 50 * 1024 * 1024 && new FileInfo(FileInfo.path).Length > 0)
                    {
                        HashInfo.hash_type = "md5";
                    }
                    else
                    {
                        HashInfo.hash_type = "oss2";
                    }

                    // The server already holds this content, so the file is registered directly
                    // with the returned oss_fid and no chunk is sent.
                    if (code.msg?.Equals("file exists") ?? false)
                    {
                        if (Analyze<string>(await File_addAsync(new FileInfo(FileInfo.path), FileInfo, HashInfo.hash, HashInfo.oss_fid, HashInfo.hash_type), out code, "fid") is string fid)
                        {
                            FileInfo.id = fid;
                            Status = DownloadStatus.Completed;
                        }
                        else
                        {
                            Status = DownloadStatus.Failed;
                        }
                        code.msg += "_exists_File_add";
                        UploadFileCompleted?.Invoke(this, code);
                    }
                    else if (code.msg?.Equals("success") ?? false)
                    {
                        if (Analyze<BlockInfoModel>(await File_blockAsync(new FileInfo(FileInfo.path), HashInfo), out code) is BlockInfoModel blockInfo)
                        {
                            BlockInfo = blockInfo;
                            // Each listed chunk number becomes the Count of a Created
                            // ChunkService; an empty list creates none.
                            for (int i = 0; i < blockInfo.not_upload.Count; i++)
                            {
                                var chunkService = new ChunkService() { Count = blockInfo.not_upload[i], Status = DownloadStatus.Created };
                                chunkService.DownloadFileCompleted += Chunk_DownloadFileCompleted;
                                Chunks.Add(chunkService);
                            }
                            // UploadChunkTaskAsync sets its chunk to Running before its first
                            // await, so each FirstOrDefault finds a different Created chunk; with
                            // fewer than three chunks the extra passes find none.
                            for (int i = 0; i < 3; i++)
                            {
                                var chunkService = Chunks.FirstOrDefault(x => x.Status == DownloadStatus.Created);
                                chunkService?.UploadChunkTaskAsync(FileInfo, HashInfo, blockInfo);
                            }
                        }
                        else
                        {
                            Status = DownloadStatus.Failed;
                            code.msg += "_File_block";
                            UploadFileCompleted?.Invoke(this, code);
                        }
                    }
                    else
                    {
                        Status = DownloadStatus.Failed;
                        code.msg += "_Panda_file_upload_server";
                        UploadFileCompleted?.Invoke(this, code);
                    }
                }
                else
                {
                    Status = DownloadStatus.Failed;
                    code.msg += "_Panda_file_upload_server";
                    UploadFileCompleted?.Invoke(this, code);
                }
            }
        }
        /// <summary>
        /// Each chunk has already set its own Status before this runs, so the chunk that just
        /// finished counts as Completed.
        /// </summary>
        private async void Chunk_DownloadFileCompleted(object sender, CodeMsgModel code)
        {
            switch (code.msg)
            {
                case "chunk success":
                    {
                        // While paused or stopped, no new chunk starts; chunks already in flight
                        // still report here.
                        if (Status == DownloadStatus.Running)
                        {
                            if (Chunks.Count > 0)
                            {
                                // The percentage covers only the chunks in this list, the ones not
                                // yet uploaded when this upload began: 3 of 12 done gives 25.0.
                                double value = Chunks.Count(x => x.Status == DownloadStatus.Completed) * 100.00d / Chunks.Count;
                                UploadProgressChanged?.Invoke(this, value);
                            }
                            var chunkService = Chunks.FirstOrDefault(x => x.Status == DownloadStatus.Created);
                            if (chunkService is not null)
                            {
                                chunkService.Status = DownloadStatus.Running;
                                chunkService.UploadChunkTaskAsync(FileInfo, HashInfo, BlockInfo);
                            }
                        }
                        break;
                    }
                case "file success":
                    {
                        if (Status == DownloadStatus.Running)
                        {
                            // The oss_fid from the chunk reply is needed by File_addAsync; data
                            // that is not a string becomes an empty string.
                            string oss_fid = code.data as string ?? string.Empty;
                            if (Analyze<string>(await File_addAsync(new FileInfo(FileInfo.path), FileInfo, HashInfo.hash, oss_fid, HashInfo.hash_type), out code, "fid") is string fid)
                            {
                                FileInfo.id = fid;
                                Status = DownloadStatus.Completed;
                            }
                            else
                            {
                                Status = DownloadStatus.Failed;
                            }
                            code.msg += "_File_add";
                            UploadFileCompleted?.Invoke(this, code);
                        }
                        else if (Status == DownloadStatus.Paused)
                        {
                            // While paused, the oss_fid is kept in HashInfo so Resume can finish
                            // with File_addAsync once no Created chunk remains.
                            if (int.TryParse(code.data as string, out int oss_fid))
                            {
                                HashInfo.oss_fid = oss_fid;
                            }
                        }
                        break;
                    }
                default:
                    {
                        // Any other message fails the whole upload, even while paused.
                        Status = DownloadStatus.Failed;
                        code.msg += "_Chunk_add";
                        UploadFileCompleted?.Invoke(this, code);
                        break;
                    }
            }
        }


        /// <summary>
        /// Only marks Stopped and raises a Cancel completion with code -1; chunks already running
        /// are not interrupted, but their successes no longer start new chunks or File_addAsync.
        /// </summary>
        public void CancelAsync()
        {
            Status = DownloadStatus.Stopped;
            UploadFileCompleted?.Invoke(this, new CodeMsgModel() { code = -1, msg = "Cancel" });
        }
        public void Pause()
        {
            // Pausing only changes Status and reports current progress; running chunks finish and
            // are not followed by new ones.
            Status = DownloadStatus.Paused;
            if (Chunks.Count > 0)
            {
                double value = Chunks.Count(x => x.Status == DownloadStatus.Completed) * 100.00d / Chunks.Count;
                UploadProgressChanged?.Invoke(this, value);
            }
        }
        /// <summary>
        /// Reports progress, then either refills parallel chunk uploads or, with nothing left to
        /// send, registers the file.
        /// </summary>
        public async void Resume()
        {
            Status = DownloadStatus.Running;
            if (Chunks.Count > 0)
            {
                double value = Chunks.Count(x => x.Status == DownloadStatus.Completed) * 100.00d / Chunks.Count;
                UploadProgressChanged?.Invoke(this, value);
            }
            if (Chunks.Any(x => x.Status == DownloadStatus.Created))
            {
                // Running chunks are counted once, before the loop, so the total is brought back
                // to three: one still running gives two new starts.
                int num = Chunks.Count(x => x.Status == DownloadStatus.Running);
                for (int i = 0; i < (3 - num); i++)
                {
                    var chunkService = Chunks.FirstOrDefault(x => x.Status == DownloadStatus.Created);
                    chunkService?.UploadChunkTaskAsync(FileInfo, HashInfo, BlockInfo);
                }
            }
            else
            {
                // With no Created chunk left, the file is registered using HashInfo.oss_fid, which
                // the file success branch stores while paused.
                if (Analyze<string>(await File_addAsync(new FileInfo(FileInfo.path), FileInfo, HashInfo.hash, HashInfo.oss_fid, HashInfo.hash_type), out CodeMsgModel code, "fid") is string fid)
                {
                    // The id is stored only if fid is numeric; the upload counts as Completed
                    // either way.
                    if (int.TryParse(fid, out int oss_fid))
                    {
                        FileInfo.id = fid;
                    }
                    Status = DownloadStatus.Completed;
                }
                else
                {
                    Status = DownloadStatus.Failed;
                }
                code.msg += "_Resume_File_add";
                UploadFileCompleted?.Invoke(this, code);
            }
        }
    }
}
