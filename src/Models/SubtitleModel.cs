/*
 * Holds subtitle state for one file, identified by oss_fid: loading and panel flags, the online
 * and open subtitle lists, and the list on show. The flags and SubtitleLst notify bindings when
 * set, while OnlineSubtitle and OpenSubtitle do not.
 */
using Prism.Commands;
using Prism.Mvvm;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.Models
{
    public class SubtitleModel : BindableBase
    {
        public int oss_fid { get; set; }
        public bool _isLoading;

        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        private bool _isOpenSubtitle;
        public bool IsOpenSubtitle { get => _isOpenSubtitle; set => SetProperty(ref _isOpenSubtitle, value); }
        private bool _isMore;
        public bool IsMore { get => _isMore; set => SetProperty(ref _isMore, value); }
        public SubtitleLstModel OnlineSubtitle { get; set; }

        public SubtitleLstModel OpenSubtitle { get; set; }

        private SubtitleLstModel _subtitleLst;
        public SubtitleLstModel SubtitleLst { get => _subtitleLst; set => SetProperty(ref _subtitleLst,value); }
    }
}
