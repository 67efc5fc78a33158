/*
 * Describes speed-test servers, split into an our list and a third list. Each item carries its
 * JSON fields plus live test state: the measured speed, the download status, a chart series and
 * the downloader, and the last two are kept out of JSON.
 */
using Downloader;
using LiveCharts;
using LiveCharts.Configurations;
using Newtonsoft.Json;
using Prism.Mvvm;
using System.Collections.Generic;
using System.IO;

namespace ObroLio.Resources.Models
{
    public class TestNetworkItem : BindableBase
    {
        public int id { get; set; }

        public string country { get; set; }

        public string description { get; set; }

        public string domain { get; set; }

        /// <summary>
        /// The JSON key starts with a digit, which a C# name cannot, so the attribute maps it to
        /// this property.
        /// </summary>
        [JsonProperty(PropertyName = "100m_url")]
        public string m_url { get; set; }

        /// <summary>
        /// Built on each read under the roaming folder: country "DE" gives
        /// RoamingPath/SpeedTest/DE.zip, and a null country gives ".zip".
        /// </summary>
        public string path { get => Path.Combine(App.GlobalVariable.RoamingPath, "SpeedTest", country + ".zip"); }

        public int our { get; set; }

        public int display_order { get; set; }

        public string ratio { get; set; }

        public string group_id { get; set; }
        /// <summary>
        /// 测试速度
        /// </summary>
        public string url { get; set; }

        private long _speed;
        public long Speed { get => _speed; set => SetProperty(ref _speed, value); }

        private bool _isSelected;

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        private LiveCharts.SeriesCollection _seriesCollection;

        [JsonIgnore]
        public LiveCharts.SeriesCollection SeriesCollection { get => _seriesCollection!; set => SetProperty(ref _seriesCollection!, value); }
        private DownloadStatus _status;

        public DownloadStatus Status { get => _status; set => SetProperty(ref _status, value); }

        private IDownload _downloader;

        [JsonIgnore]
        public IDownload Downloader { get => _downloader!; set => _downloader = value; }
    }

    public class TestNetworkModel
    {
        public List<TestNetworkItem> our { get; set; }

        public List<TestNetworkItem> third { get; set; }
    }
}
