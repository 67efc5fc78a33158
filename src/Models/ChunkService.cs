/*
 * Uploads one numbered chunk of a local file and reports the server's answer through
 * DownloadFileCompleted, which UploadService uses to start the next chunk or to register the
 * finished file.
 */
using Downloader;
using System;
using ObroLio.Resources.Interface;
using static ObroLio.Resources.Interface.FbInterface;
using static ObroLio.Resources.Interface.IFHandle;
using System.IO;

namespace ObroLio.Resources.Models
{
    public class ChunkService
    {
        public event EventHandler<CodeMsgModel> DownloadFileCompleted;

        public DownloadStatus Status { get; set; }
        /// <summary>
        /// Chunk number taken from BlockInfoModel.not_upload and passed to Chunk_addAsync; Index is
        /// not read here.
        /// </summary>
        public int Count { get; set; }
        public int Index { get; set; }

        public async void UploadChunkTaskAsync(FileInfoModel fileInfo, HashInfoModel hashInfo, BlockInfoModel blockInfo)
        {
            Status = DownloadStatus.Running;
            Analyze<string>(await Chunk_addAsync(new FileInfo(fileInfo.path), hashInfo, blockInfo, Count), out CodeMsgModel code, "oss_fid");
            // Both success messages mark the chunk Completed before the event is raised, so the
            // handler already counts this chunk as done.
            Status = code.msg switch
            {
                "chunk success" => DownloadStatus.Completed,
                "file success" => DownloadStatus.Completed,
                _ => DownloadStatus.Failed,
            };
            DownloadFileCompleted?.Invoke(this, code);
        }
    }
}
