/*
 * Holds bindable playback state for a player view: the title, progress, formatted current time and
 * length, volume, and the playing, mute, buffering, start and end flags. Each of these setters
 * notifies only on change, while url is a plain property that raises no notification.
 */
using System;
using System.Net;
using Prism.Mvvm;
using static System.Net.WebRequestMethods;

namespace ObroLio.Resources.Models
{
    public class VlcMediaPlayer : BindableBase
    {
        private string _title;
        /// <summary>
        /// The string properties return null until they are first set, even though their declared
        /// type is non-null.
        /// </summary>
        public string Title { get { return _title!; } set { SetProperty(ref _title!, value); } }
        private double _progress;
        /// <summary>
        /// A plain double; this class enforces no range on it.
        /// </summary>
        public double Progress { get { return _progress; } set { SetProperty(ref _progress, value); } }

        private string _mediaTime;
        public string MediaTime { get { return _mediaTime!; } set { SetProperty(ref _mediaTime!, value); } }

        private string _mediaLength;
        public string MediaLength { get { return _mediaLength!; } set { SetProperty(ref _mediaLength!, value); } }

        private double _volume;
        public double Volume { get { return _volume; } set { SetProperty(ref _volume, value); } }
        private bool _isPlaying;
        public bool IsPlaying { get { return _isPlaying; } set { SetProperty(ref _isPlaying, value); } }

        private bool _mute;
        public bool Mute { get { return _mute; } set { SetProperty(ref _mute, value); } }
        private bool _isBuffering;
        public bool IsBuffering { get { return _isBuffering; } set { SetProperty(ref _isBuffering, value); } }

        private bool _isStart;
        public bool IsStart { get { return _isStart; } set { SetProperty(ref _isStart, value); } }
        private bool _isEnd;
        public bool IsEnd { get { return _isEnd; } set { SetProperty(ref _isEnd, value); } }
        public string url { get; set; }
    }
}
