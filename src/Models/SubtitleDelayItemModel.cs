/*
 * Holds subtitle request and response shapes: a delay entry with a bindable total and selection, a
 * delay query, a conversion payload of content and name, and encoding options that carry parsed
 * cues.
 */
using System.Collections.Generic;
using Prism.Mvvm;

namespace ObroLio.Resources.Models
{
    public class SubtitleDelayItemModel : BindableBase
    {
        public long id { get; set; }

        public long sid { get; set; }

        public int delay { get; set; }

        private long _total;

        public long total { get => _total; set => SetProperty(ref _total, value); }
        private bool _isSelected;

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }

    public class SubtitleDelayQueryModel
    {
        public long id { get; set; }

        public long sid { get; set; }

        /// <summary>
        /// A double here, while SubtitleDelayItemModel.delay is an int, so only the query can carry
        /// a fractional delay.
        /// </summary>
        public double delay { get; set; }
    }

    public class SubtitleConvertModel
    {
        public string srt_content { get; set; }

        public string srt_name { get; set; }
    }

    public class SubtitleEncodingItemModel:BindableBase
    {
        public string language { get; set; }

        /// <summary>
        /// Items of the same type, so encoding options can nest to any depth.
        /// </summary>
        public List<SubtitleEncodingItemModel> list { get; set; }

        public string ContentText { get; set; }

        private List<SrtModel> _content;

        /// <summary>
        /// Replacing the cue list notifies bindings, but editing the list in place does not.
        /// </summary>
        public List<SrtModel> Content { get => _content; set => SetProperty(ref _content, value); }
        private bool _isSelected;

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }

    public class SubtitleEncodingModel
    {
        public List<SubtitleEncodingItemModel>? list { get; set; }
    }
}
