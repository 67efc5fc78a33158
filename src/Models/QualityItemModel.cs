/*
 * Holds one quality variant of a video as the API returns it, plus local state. The raw JSON
 * fields feed isHLS, qly and PlaybackQualityTier, which are recomputed on every read. IsSelected
 * and IsDownloaded raise change notifications for bound views, and LocalFilePath and
 * OnlineStreamUrl record where the variant can be played from.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;

namespace ObroLio.Resources.Models
{
    public class QualityItemModel : BindableBase
    {
        private bool _isSelected;
        public int id { get; set; }

        public int org_oss_fid { get; set; }

        public string? quality { get; set; }

        public int quality_oss_fid { get; set; }

        public long file_size { get; set; }

        public string? hash { get; set; }

        public string? hash_type { get; set; }

        public int is_265 { get; set; }

        public string? bitrate { get; set; }

        public string? ffmpeg_info { get; set; }

        public int error { get; set; }

        public int vip_only { get; set; }

        public string? download_url { get; set; }

        public int sort { get; set; }

        public string? type { get; set; }

        public string? label { get; set; }

        public string? m3u8_url { get; set; }

        public string? name { get; set; }

        public string? text { get; set; }

        public int hdr { get; set; }

        public int fps { get; set; }

        public int channels { get; set; }

        public int add_time { get; set; }

        public int map { get; set; }

        public string? desc { get; set; }

        public int org { get; set; }

        public int final_org { get; set; }

        public string? format { get; set; }

        public string? channel_layout { get; set; }

        public string? sample_rate { get; set; }

        public string? lang { get; set; }
        /// <summary>
        /// True only when m3u8_url has non-whitespace text; a null or blank m3u8_url gives false.
        /// </summary>
        public bool isHLS
        {
            get
            {
                return !string.IsNullOrWhiteSpace(m3u8_url);
            }
        }

        /// <summary>
        /// 代表 API 质量档位语义，不代表播放文件最终实际规格。
        /// </summary>
        public VideoQualityEnum PlaybackQualityTier
        {
            get
            {
                // An org or final_org flag of 1 wins over the quality text, so a "720P" entry with
                // final_org 1 still reports ORG.
                if (org == 1 || final_org == 1) return VideoQualityEnum.ORG;
                return qly;
            }
        }

        public VideoQualityEnum qly
        {
            get
            {
                // Upper-casing makes the match case-insensitive. The checks run in order and the
                // first substring hit wins, so "4k 1080p" becomes "4K 1080P" and returns FourK,
                // and "ORG 4K" returns ORG. Null text or text that matches nothing, such as
                // "540P", also falls back to ORG.
                var _qly = quality?.ToUpper();
                if(_qly != null)
                {
                    if (_qly.Contains("AUTO")) return VideoQualityEnum.Auto;
                    if (_qly.Contains("ORG")) return VideoQualityEnum.ORG;
                    if (_qly.Contains("8K")) return VideoQualityEnum.EightK;
                    if (_qly.Contains("4K")) return VideoQualityEnum.FourK;
                    if (_qly.Contains("2K")) return VideoQualityEnum.TwoK;
                    if (_qly.Contains("1080")) return VideoQualityEnum.OneK;
                    if (_qly.Contains("720")) return VideoQualityEnum.SevenP;
                    if (_qly.Contains("480")) return VideoQualityEnum.FourP;
                    if (_qly.Contains("360")) return VideoQualityEnum.ThreeP;
                    return VideoQualityEnum.ORG;
                }
                else return VideoQualityEnum.ORG;
            }
        }

        public string? file_name { get; set; }

        /// <summary>
        /// SetProperty notifies only when the value actually changes.
        /// </summary>
        public bool IsSelected { get { return _isSelected; } set { SetProperty(ref _isSelected,value); } }

        private bool _isDownloaded;

        /// <summary>
        /// Follows the same notification rule as IsSelected.
        /// </summary>
        public bool IsDownloaded { get { return _isDownloaded; } set { SetProperty(ref _isDownloaded, value); } }

        public string? LocalFilePath { get; set; }

        public string? OnlineStreamUrl { get; set; }
    }
}
