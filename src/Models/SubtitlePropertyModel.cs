/*
 * Holds the active subtitle, its parsed cues, the cue on screen and the drawing settings: delay,
 * font, colors and position. Replacing Content also raises ContentChanged so that listeners can
 * react to a new cue list.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using Prism.Mvvm;
using System;
using System.Collections.Generic;

namespace ObroLio.Resources.Models
{
    public class SubtitlePropertyModel : BindableBase
    {
        private SubtitleItemModel _item;
        public SubtitleItemModel Item { get => _item; set => SetProperty(ref _item, value); }

        public string ContentText { get; set; }

        private List<SrtModel> _content;
        public List<SrtModel> Content { 
            get => _content; 
            set
            {
                SetProperty(ref _content, value);
                // Runs after SetProperty on every assignment, even when the same list is assigned
                // again, and passes the new list, which may be null.
                ContentChanged?.Invoke(_content);
            }
        }

        private SrtModel _text;
        public SrtModel Text { get => _text; set => SetProperty(ref _text, value); }

        private TimeSpan _delay = TimeSpan.Zero;
        public TimeSpan Delay { get => _delay; set => SetProperty(ref _delay, value); }

        private double _fontSize = 35d;

        public double FontSize { get => _fontSize; set => SetProperty(ref _fontSize,value); }

        /// <summary>
        /// Colors are #AARRGGBB strings: this default is opaque white, and the background default
        /// below has alpha 00, which makes it fully transparent.
        /// </summary>
        private string _foreground = "#FFFFFFFF";

        public string Foreground { get => _foreground; set => SetProperty(ref _foreground, value); }

        private string _background = "#00FFFFFF";

        public string Background { get => _background; set => SetProperty(ref _background, value); }
        private string _fontFamily = "Microsoft YaHei UI";

        public string FontFamily { get => _fontFamily; set => SetProperty(ref _fontFamily, value); }

        private double _position;

        public double Position { get => _position; set => SetProperty(ref _position,value); }
        public delegate void ContentChangedHandler(List<SrtModel> content);
        public event ContentChangedHandler? ContentChanged;
    }
}
