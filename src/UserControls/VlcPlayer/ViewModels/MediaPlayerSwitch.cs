/*
 * Holds the observable playback and display state of the VLC player control: media time, length
 * and time left, progress, volume, mute, status flags, brightness, audio delay, network caching,
 * window state, focus and position modes, and tip state. Every property setter goes through
 * Prism's SetProperty, which stores the value and raises PropertyChanged only when it differs.
 * IsBuffering and HasTip also raise parameterless events for listeners that do not use bindings.
 * TipModel and PointTime are plain data holders with no change notification.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ObroLio.Resources.Helper;
using Prism.Mvvm;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels
{
    // 内部IS状态改变处理方法
    public class MediaPlayerSwitch : BindableBase
    {
        /// <summary>
        /// Parameterless callback shape used by both IsBufferingChanged and HasTipChanged, so
        /// listeners must read the property themselves to learn the new value.
        /// </summary>
        public delegate void IsBufferingChangedHandler();

        public TimeSpan MediaTime
        {
            get => _mediaTime;
            set => SetProperty(ref _mediaTime, value);
        }

        public TimeSpan MediaLength
        {
            get => _mediaLength;
            set => SetProperty(ref _mediaLength, value);
        }

        public TimeSpan MediaLeft
        {
            get => _mediaLeft;
            set => SetProperty(ref _mediaLeft, value);
        }

        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public double Volume
        {
            get => _volume;
            set => SetProperty(ref _volume, value);
        }

        public bool Mute
        {
            get => _mute;
            set => SetProperty(ref _mute, value);
        }

        public bool IsPlaying
        {
            get => _isPlaying;
            set => SetProperty(ref _isPlaying, value);
        }

        public event IsBufferingChangedHandler IsBufferingChanged;

        public bool IsBuffering
        {
            get => _isBuffering;
            set
            {
                SetProperty(ref _isBuffering, value);
                // Invoked whatever SetProperty returned, so IsBufferingChanged fires on every
                // assignment, even one that repeats the current value, while PropertyChanged fires
                // only on a real change.
                IsBufferingChanged?.Invoke();
            }
        }

        public bool IsStart
        {
            get => _isStart;
            set => SetProperty(ref _isStart, value);
        }

        public bool IsEnd
        {
            get => _isEnd;
            set => SetProperty(ref _isEnd, value);
        }

        public bool IsError
        {
            get => _isError;
            set => SetProperty(ref _isError, value);
        }

        public float Brightness
        {
            get => _brightness;
            set => SetProperty(ref _brightness, value);
        }

        public int AudioDelaySecond
        {
            get => _audioDelaySecond;
            set => SetProperty(ref _audioDelaySecond, value);
        }

        public uint NetworkCachingSecond
        {
            get => _networkCachingSecond;
            set => SetProperty(ref _networkCachingSecond, value);
        }

        public event IsBufferingChangedHandler HasTipChanged;

        public WindowState WindowState
        {
            get => _windowState;
            set => SetProperty(ref _windowState, value);
        }

        public bool IsFocusMode
        {
            get => _isFocusMode;
            set => SetProperty(ref _isFocusMode, value);
        }

        public bool IsPosition
        {
            get => _isPosition;
            set => SetProperty(ref _isPosition, value);
        }

        public TipType HasTip
        {
            get => _hasTip;
            set
            {
                // SetProperty returns true only when the stored value actually changed, so
                // HasTipChanged fires only then.
                if (SetProperty(ref _hasTip, value))
                {
                    HasTipChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Assigning a new list raises PropertyChanged, but adding to or removing from the current
        /// list raises nothing, since List&lt;T&gt; has no change notification.
        /// </summary>
        public List<TipModel> TipText
        {
            get => _tipText;
            set => SetProperty(ref _tipText, value);
        }
        /// <summary>
        /// The three media times start at zero ticks, so bindings read a zero duration before any
        /// media values arrive.
        /// </summary>
        private TimeSpan _mediaTime = new TimeSpan(0);

        private TimeSpan _mediaLength = new TimeSpan(0);

        private TimeSpan _mediaLeft = new TimeSpan(0);

        private double _progress;

        /// <summary>
        /// Volume starts at 50 and brightness at 1f until something assigns them.
        /// </summary>
        private double _volume = 50;

        private bool _mute;

        private bool _isPlaying;

        private bool _isBuffering;

        private bool _isStart;

        private bool _isEnd;

        private bool _isError;

        private float _brightness = 1f;

        /// <summary>
        /// A public field rather than a property, so writes raise no PropertyChanged and bindings
        /// never see them.
        /// </summary>
        public bool IsAudioLoaded = false;

        private int _audioDelaySecond;

        private uint _networkCachingSecond;

        private WindowState _windowState;

        private bool _isFocusMode;

        private bool _isPosition;

        private TipType _hasTip;

        private List<TipModel> _tipText = new List<TipModel>();
    }

    public class TipModel
    {
        /// <summary>
        /// Typed as object so it can hold any content, not only a string.
        /// </summary>
        public object Text { get; set; }

        public int Type { get; set; }

        public string ImagePath { get; set; }
    }

    public class PointTime
    {
        /// <summary>
        /// Holds a point with a previous and a current timestamp and raises no change notification.
        /// </summary>
        public Point Point { get; set; }

        public DateTime PreTime { get; set; }

        public DateTime CurTime { get; set; }
    }
}
