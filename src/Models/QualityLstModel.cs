using Newtonsoft.Json;
using Prism.Mvvm;
using System.Collections.Generic;

namespace ObroLio.Resources.Models
{
    /// <summary>
    /// Only Quality notifies bindings. The lists and org_file are plain properties, so replacing
    /// them raises no notification.
    /// </summary>
    public class QualityLstModel : BindableBase
    {
        private VideoQualityEnum _quality;

        public VideoQualityEnum Quality { get => _quality; set => SetProperty(ref _quality,value); }

        public List<QualityItemModel> list { get; set; }
        /// <summary>
        /// HLS 质量列表（渐进式 + HLS 平铺）
        /// </summary>
        public List<QualityItemModel> hls_quality_list { get; set; }
        /// <summary>
        /// HLS 音频列表
        /// </summary>
        public List<QualityItemModel> hls_audio_list { get; set; }
        /// <summary>
        /// ORG播放和 m3u8 播放
        /// </summary>
        public QualityItemModel? org_file { get; set; }
        /// <summary>
        /// A plain flag that is set independently of org_file or its isHLS value.
        /// </summary>
        public bool IsHls { get; set; }

    }
}
