/*
 * Holds one audio track's metadata, read from and written to JSON by Newtonsoft through the
 * lower-case properties whose names serve as the JSON keys. Properties marked JsonIgnore take no
 * part in serialization, so they keep their defaults after deserializing until code sets them;
 * size_bytes is one of these and reads and writes file_size, so the byte count appears once in
 * JSON under file_size. Only IsSelected and IsDownloadedAudio raise change notifications through
 * BindableBase, so bindings refresh for those two alone; changes to every other property are not
 * signalled.
 */
using Newtonsoft.Json;
using Prism.Mvvm;

namespace ObroLio.Resources.Models
{
    /// <summary>
    /// Derives from Prism's BindableBase so that the two notifying properties can use SetProperty.
    /// </summary>
    public class AudioInfoModel : BindableBase
    {
        /// <summary>
        /// Backing field for IsSelected; assign through the property, or bindings will not be
        /// notified.
        /// </summary>
        private bool _isSelected;
        /// <summary>
        /// Backing field for IsDownloadedAudio; assign through the property for the same reason.
        /// </summary>
        private bool _isDownloadedAudio;

        /// <summary>音频ID</summary>
        public int id { get; set; }

        /// <summary>源音频ID</summary>
        public int org_oss_fid { get; set; }

        /// <summary>音频ID</summary>
        public int audio_oss_fid { get; set; }

        /// <summary>加入时间</summary>
        public int add_time { get; set; }

        /// <summary>音频字节数</summary>
        public long file_size { get; set; }

        /// <summary>音频字节数</summary>
        [JsonIgnore]
        public long size_bytes { get { return file_size; } set { file_size = value; } }

        /// <summary>哈希</summary>
        public string hash { get; set; }

        /// <summary>哈希类型</summary>
        public string hash_type { get; set; }

        /// <summary>ffmpeg信息</summary>
        public string? ffmpeg_info { get; set; }

        /// <summary>语种</summary>
        public string lang { get; set; }

        /// <summary>格式</summary>
        public string format { get; set; }

        /// <summary>比特率</summary>
        public string? bitrate { get; set; }

        /// <summary>频率</summary>
        public string? frequency { get; set; }

        /// <summary>声道数</summary>
        public string? channel { get; set; }

        public int mbp_audio_id { get; set; }

        public string map { get; set; }

        /// <summary>错误</summary>
        public int error { get; set; }

        /// <summary>url</summary>
        public object url { get; set; }

        /// <summary>视频原文件名</summary>
        public string video_file_name { get; set; }

        /// <summary>音频文件名</summary>
        public string file_name { get; set; }

        /// <summary>备注</summary>
        [JsonIgnore]
        public string? description { get; set; }

        /// <summary>音频编解码</summary>
        [JsonIgnore]
        public int? codec { get; set; }

        /// <summary>HLS M3U8 地址</summary>
        [JsonIgnore]
        public string? HlsM3u8Url { get; set; }

        /// <summary>是否外置音轨</summary>
        [JsonIgnore]
        public bool IsExternalTrack { get; set; }

        /// <summary>外置音轨 URL</summary>
        [JsonIgnore]
        public string? ExternalUrl { get; set; }

        /// <summary>是否选中</summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            // SetProperty raises PropertyChanged only when the new value differs from the stored
            // one, so setting the same value twice notifies once.
            set { SetProperty(ref _isSelected, value); }
        }

        /// <summary>是否原始音轨</summary>
        public bool IsOrg { get; set; } = false;

        /// <summary>是否已下载 MP4 且存在</summary>
        public bool IsDownloadedAudio
        {
            get { return _isDownloadedAudio; }
            set { SetProperty(ref _isDownloadedAudio, value); }
        }
    }
}
