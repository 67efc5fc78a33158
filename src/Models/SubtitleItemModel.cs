/*
 * Describes a subtitle as the service lists it: its id, URL, language, votes and any source
 * subtitle it was translated from. SubtitleLangItemModel groups these subtitles per language with
 * paging state, and SubtitleLstModel pairs a current subtitle with those groups.
 */
using ObroLio.Resources.Helper;
using Newtonsoft.Json;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using static System.Net.WebRequestMethods;

namespace ObroLio.Resources.Models
{
    public class SubtitleItemModel : BindableBase
    {
        public int sid { get; set; }

        public string url { get; set; }
        public string _name;

        public string name
        {
            get
            {
                // When no name is set, the last path segment of url is used and stored, so
                // "a/b/en.srt" gives "en.srt". A null url leaves the name null, and setting a
                // blank name brings the fallback back.
                if(string.IsNullOrWhiteSpace(_name)) _name = url?.Split('/').LastOrDefault();
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public string lang { get; set; }

        public string md5 { get; set; }

        public string language { get; set; }

        public int order { get; set; }

        public long add_time { get; set; }

        public int count { get; set; }

        private bool _isSelected;

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected,value); }

        public SubtitleType Type { get; set; }

        public string srt_name { get; set; }

        public string upload_file_path { get; set; }

        public double delay { get; set; }

        private int _support;
        /// <summary>
        /// The attributes map the lowercase JSON keys onto these notifying properties, so vote
        /// counts update bound views when they are set.
        /// </summary>
        [JsonProperty("support")]
        public int Support { get => _support; set => SetProperty(ref _support, value); }
        private int _support_status;
        [JsonProperty("support_status")]
        public int Support_Status { get => _support_status; set => SetProperty(ref _support_status, value); }
        private int _oppose;
        [JsonProperty("oppose")]
        public int Oppose { get => _oppose; set => SetProperty(ref _oppose, value); }

        public OrgSubtitleModel? org_subtitle { get; set; }
        public bool _isTranslated;
        /// <summary>
        /// Reads true whenever org_subtitle is present and false otherwise.
        /// </summary>
        public bool IsTranslated { get => org_subtitle != null; set => _isTranslated = value; }
    }

    public class OrgSubtitleModel : BindableBase
    {
        public int sid { get; set; }

        public string lang { get; set; }

        public string language { get; set; }

        public string url { get; set; }
    }


    public class SubtitleLangItemModel : BindableBase
    {
        public string language { get; set; }
        /// <summary>
        /// 页码，默认第一页
        /// </summary>
        public int IndexPage { get; set; } = 1;
        /// <summary>
        /// 是否最后一页
        /// </summary>
        public bool IsLastPage { get; set; }

        /// <summary>
        /// The collection reports items being added and removed, but replacing the whole collection
        /// is not announced.
        /// </summary>
        public  ObservableCollection<SubtitleItemModel> subtitles { get; set; }

        private bool _isSelected;

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected,value); }
    }

    public class SubtitleLstModel
    {
        public SubtitleItemModel subtitle { get; set; }

        public ObservableCollection<SubtitleLangItemModel> srt_list { get; set; }
    }
}
