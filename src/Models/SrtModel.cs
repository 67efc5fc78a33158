/*
 * Holds one timed subtitle cue for SRT, with order, text and font styling, and a plainer timed
 * line for LRC lyrics. In both types only IsSelected raises change notifications.
 */
using Prism.Mvvm;
using System;
using System.Windows;

namespace ObroLio.Resources.Models
{
    public class SrtModel : BindableBase
    {
        public TimeSpan BeginTime { get; set; }

        public TimeSpan EndTime { get; set; }

        public int Order { get; set; }

        public string Sub { get; set; } = string.Empty;

        public FontStyle FontStyle { get; set; } = FontStyles.Normal;

        public FontWeight FontWeight { get; set; } = FontWeights.Normal;

        /// <summary>
        /// Has no default, unlike the font properties, so it starts null.
        /// </summary>
        public TextDecorationCollection TextDecorations { get; set; }

        private bool _isSelected;

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected,value); }
    }

    public class LrcModel : BindableBase
    {
        public TimeSpan BeginTime { get; set; }

        public TimeSpan EndTime { get; set; }

        public string Sub { get; set; } = string.Empty;
        private bool _isSelected;

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }
}
