/*
 * Drives audio playback for a bindable view model through a LibVLC media player that is created on
 * demand and torn down under a lock. AudioSwitchCommand is the main path: it selects a file, looks
 * up a download link from the server when none is cached, builds the start-time, rate and no-video
 * options, and starts playback on a worker thread. The player's events then write progress,
 * volume, mute and playing state into the shared MediaPlayerSwitch. TimeChanged runs on each time
 * update. Its first call for a file loads audio tracks or lyrics, and every call scrolls lyrics
 * and runs a sleep countdown, while EndReached moves on by the play order. The other commands
 * switch display modes through Prism regions, dialogs and MessageSentEvent messages, and reorder
 * the playlist by drag and drop.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.UserControls.VlcPlayer.ViewModels;
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using LibVLCSharp.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObroLio.Resources.Extensions;
using TagLib;
using Application = System.Windows.Application;
using DragDrop = System.Windows.DragDrop;
using File = System.IO.File;

namespace ObroLio.Resources.Models
{
    public class PlayerAudioModel : BindableBase
    {
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// The LibVLC instance that the player and every Media are built from. It is created and
        /// disposed together with _mediaPlayer, and both are null after
        /// ReleaseOutputForVideoPlayback.
        /// </summary>
        private LibVLC _libVlc;
        private MediaPlayer _mediaPlayer;
        /// <summary>
        /// Null until EnsureMediaPlayer first runs and again after a release, which clears the
        /// field directly and so raises no change notification.
        /// </summary>
        public MediaPlayer MediaPlayer
        {
            get => _mediaPlayer;
            set => SetProperty(ref _mediaPlayer, value);
        }

        /// <summary>
        /// 释放音频播放器与 LibVLC 实例；
        /// 音频再次播放时会在下次需要时懒加载重建。
        /// </summary>
        public void ReleaseOutputForVideoPlayback()
        {
            // Takes the same lock as EnsureMediaPlayer, so a concurrent creation cannot interleave
            // with this teardown.
            lock (_mediaLock)
            {
                try
                {
                    if (_mediaPlayer != null)
                    {
                        // Each step is wrapped on its own, so a failure in stopping or disposing
                        // does not keep the later steps from running.
                        try { _mediaPlayer.Stop(); } catch { }
                        // Handlers are removed before disposal so the old player no longer calls
                        // back into this model.
                        UnhookMediaPlayer(_mediaPlayer);
                        try { _mediaPlayer.Media?.Dispose(); } catch { }
                        try { _mediaPlayer.Dispose(); } catch { }
                    }
                }
                catch { }
                finally
                {
                    // Cleared in finally so the next EnsureMediaPlayer always builds a fresh
                    // player, even if the block above threw.
                    _mediaPlayer = null;
                }
                // The LibVLC instance is disposed last, after the player built on it.
                try { _libVlc?.Dispose(); } catch { }
                _libVlc = null;
            }
            // Runs outside the lock and resets only the UI flag; the file's saved position is
            // kept.
            try { if (AudioProgress != null) AudioProgress.IsPlaying = false; } catch { }
        }

        /// <summary>
        /// 确保 MediaPlayer 已被创建并绑定事件。
        /// 按需懒加载：只在真正要播放音频时才创建。
        /// </summary>
        private readonly object _mediaLock = new object();
        /// <summary>
        /// Returns at once when both player and LibVLC exist; otherwise it disposes any leftover
        /// LibVLC, builds a new pair, hooks the events and raises a MediaPlayer change
        /// notification. Most commands call it before using MediaPlayer, from the UI thread or from
        /// worker tasks, which is why it takes the lock.
        /// </summary>
        private void EnsureMediaPlayer()
        {
            lock (_mediaLock)
            {
                // Creation is skipped only when both fields are non-null.
                if (_mediaPlayer != null && _libVlc != null) return;
                try { _libVlc?.Dispose(); } catch { }
                // --no-video keeps LibVLC from opening a video output, so video files play as
                // sound only.
                _libVlc = LibVlcHelper.Create("--no-video");
                var player = new MediaPlayer(_libVlc) { Mute = false };
                HookMediaPlayer(player);
                // The field is assigned only after hooking, so other code never sees an unhooked
                // player.
                _mediaPlayer = player;
                RaisePropertyChanged(nameof(MediaPlayer));
            }
        }

        /// <summary>
        /// Playing and Paused share one handler, as do Muted and Unmuted; each handler rereads the
        /// player's state instead of relying on which event fired.
        /// </summary>
        private void HookMediaPlayer(MediaPlayer player)
        {
            player.Opening += MediaPlayer_Opening;
            player.Buffering += MediaPlayer_Buffering;
            player.Paused += MediaPlayer_PlayingPaused;
            player.Playing += MediaPlayer_PlayingPaused;
            player.TimeChanged += MediaPlayer_TimeChanged;
            player.Stopped += MediaPlayer_Stopped;
            player.EndReached += MediaPlayer_EndReached;
            player.Muted += MediaPlayer_MutedUnmuted;
            player.Unmuted += MediaPlayer_MutedUnmuted;
            player.VolumeChanged += MediaPlayer_VolumeChanged;
        }

        /// <summary>
        /// Mirrors HookMediaPlayer handler for handler; anything added there must be removed here,
        /// or a released player keeps calling into this model.
        /// </summary>
        private void UnhookMediaPlayer(MediaPlayer player)
        {
            try
            {
                player.Opening -= MediaPlayer_Opening;
                player.Buffering -= MediaPlayer_Buffering;
                player.Paused -= MediaPlayer_PlayingPaused;
                player.Playing -= MediaPlayer_PlayingPaused;
                player.TimeChanged -= MediaPlayer_TimeChanged;
                player.Stopped -= MediaPlayer_Stopped;
                player.EndReached -= MediaPlayer_EndReached;
                player.Muted -= MediaPlayer_MutedUnmuted;
                player.Unmuted -= MediaPlayer_MutedUnmuted;
                player.VolumeChanged -= MediaPlayer_VolumeChanged;
            }
            catch { }
        }

        public FileInfoModel FileInfo
        {
            get => _fileInfo;
            set => SetProperty(ref _fileInfo, value);
        }

        /// <summary>
        /// Playlist order used by Last, Next and Auto and changed by drag and drop; navigation
        /// finds the current file with IndexOf.
        /// </summary>
        public ObservableCollection<FileInfoModel> Files
        {
            get => _files;
            set => SetProperty(ref _files, value);
        }

        /// <summary>
        /// Plain property without change notification. When it is set, an audio file that has an id
        /// gets its link from the music-list download call, and it is passed to the music-list
        /// dialog.
        /// </summary>
        public FileInfoMusiclistModel FileInfoML { get; set; }

        /// <summary>
        /// Created on first read when nothing is assigned, so bindings never see null.
        /// AudioSwitchCommand replaces it with the selected file's own instance, so each file keeps
        /// its own position.
        /// </summary>
        public MediaPlayerSwitch AudioProgress
        {
            get => _audioProgress ?? (_audioProgress = new MediaPlayerSwitch());
            set => SetProperty(ref _audioProgress, value);
        }

        /// <summary>
        /// Cycled by AudioListSwitchCommand and read by the Auto branch of AudioSwitchCommand;
        /// persisted under the AudioPlayOrder key.
        /// </summary>
        public AudioPlayOrderEnum AudioPlayOrder
        {
            get => _audioPlayOrder;
            set => SetProperty(ref _audioPlayOrder, value);
        }

        public bool IsList
        {
            get => _isList;
            set => SetProperty(ref _isList, value);
        }

        /// <summary>
        /// Wall-clock reference for the minute countdown; TimeChanged subtracts the time passed
        /// since this stamp and then moves the stamp forward.
        /// </summary>
        private DateTime NowTime { get; set; }
        /// <summary>
        /// Number of tracks still to play before stopping, set to 1 to 3, or null when the
        /// countdown is off or counted in minutes; EndReached decrements it.
        /// </summary>
        private int? CountDown { get; set; }

        /// <summary>
        /// Remaining countdown shown to the user; zero means no countdown.
        /// </summary>
        public TimeSpan CountdownTime
        {
            get => _countdownTime;
            set => SetProperty(ref _countdownTime, value);
        }

        /// <summary>
        /// An index into the rate table of AudioSwitchCommand, not a rate: 0 is 1x, 1 is 0.5x, 2 is
        /// 0.75x, 3 is 1.25x, 4 is 1.5x, 5 is 2x.
        /// </summary>
        public int Speed
        {
            get => _speed;
            set => SetProperty(ref _speed, value);
        }

        /// <summary>
        /// Decides which view gets popup-close and lyric-scroll messages; in Collapsed mode
        /// TimeChanged stops any playback.
        /// </summary>
        public AudioDisplayEnum AudioDisplay
        {
            get => _audioDisplay;
            set => SetProperty(ref _audioDisplay, value);
        }

        /// <summary>
        /// Parsed lyric lines with twelve references to one empty LrcModel around them, six before
        /// and six after, so the scroll index published from TimeChanged subtracts six.
        /// </summary>
        public List<LrcModel> Lrcs
        {
            get => _lrcs;
            set => SetProperty(ref _lrcs, value);
        }

        /// <summary>
        /// An empty or blank value falls back to the current file name on read, so setting null
        /// resets the desktop text to the title.
        /// </summary>
        public string LrcStr
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_lrcStr))
                    _lrcStr = FileInfo.file_name;
                return _lrcStr;
            }
            set => SetProperty(ref _lrcStr, value);
        }

        /// <summary>
        /// TimeChanged highlights and scrolls lyrics only while this is true; AudioSwitchCommand
        /// resets it to false for each new file.
        /// </summary>
        public bool IsDisplayLrc
        {
            get => _isDisplayLrc;
            set => SetProperty(ref _isDisplayLrc, value);
        }

        /// <summary>
        /// True while the pointer is over the lyric list; the current line is still highlighted,
        /// but no scroll position is published, so the user can scroll by hand.
        /// </summary>
        private bool IsMouseOver { get; set; }

        public bool IsDesktopLyrics
        {
            get => _isDesktopLyrics;
            set => SetProperty(ref _isDesktopLyrics, value);
        }

        /// <summary>
        /// All commands take an object and branch on its runtime type or string value; they are
        /// built in the constructor as closures over this instance.
        /// </summary>
        public DelegateCommand<object> MediaPlayerOperationCommand { get; set; }
        public DelegateCommand<object> AudioListSwitchCommand { get; set; }
        public DelegateCommand<object> AudioSwitchCommand { get; set; }
        public DelegateCommand<object> AudioCountdownCommand { get; set; }
        public DelegateCommand<object> AudioSpeedCommand { get; set; }
        public DelegateCommand<object> AudioWindowSwitchCommand { get; set; }
        public DelegateCommand<object> AudioDesktopLyricsCommand { get; set; }

        public DelegateCommand<object> ListItemMoveCommand { get; set; }
        public DelegateCommand<object> ListViewItemMouseDownCommand { get; set; }
        public DelegateCommand<object> LstMouseOperationCommand { get; set; }

        private bool _isList;
        private FileInfoModel _fileInfo;
        private ObservableCollection<FileInfoModel> _files;
        private MediaPlayerSwitch _audioProgress;
        private AudioPlayOrderEnum _audioPlayOrder;
        private TimeSpan _countdownTime;
        private int _speed;
        private AudioDisplayEnum _audioDisplay;
        private List<LrcModel> _lrcs;
        private string _lrcStr;
        private bool _isDisplayLrc;
        private bool _isDesktopLyrics;

        public PlayerAudioModel(IContainerExtension container, IDialogService dialog,
            IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            // The saved play order is read on a worker thread, so AudioPlayOrder may change
            // shortly after construction; a missing or blank value keeps the default.
            Task.Run(() =>
            {
                var item = UserInfoDatabase.GetItem("AudioPlayOrder");
                if (item != null && !string.IsNullOrWhiteSpace(item))
                    AudioPlayOrder = (AudioPlayOrderEnum)Enum.Parse(typeof(AudioPlayOrderEnum), item);
            });

            // A string picks an action; a double is a seek position given as a percentage of the
            // media length.
            MediaPlayerOperationCommand = new DelegateCommand<object>(p =>
            {
                if (p is string str)
                {
                    switch (str)
                    {
                        case "PlayPause":
                            EnsureMediaPlayer();
                            // IsStart is set by AudioSwitchCommand, cleared by Opening and set
                            // again by the first TimeChanged, so nothing happens before a file has
                            // started. LibVLC's Pause toggles between paused and playing; when the
                            // media cannot pause, the current file is started again.
                            if (AudioProgress.IsStart)
                            {
                                if (MediaPlayer.CanPause) MediaPlayer.Pause();
                                else AudioSwitchCommand?.Execute(FileInfo);
                            }
                            break;
                        case "Mute":
                            EnsureMediaPlayer();
                            MediaPlayer.ToggleMute();
                            break;
                        case "VolumeChanged":
                            EnsureMediaPlayer();
                            // The player volume is capped at 200, while the slider value truncated
                            // to int is what gets saved; for example, 250.7 sets 200 on the player
                            // and saves 250.
                            MediaPlayer.Volume = (int)(AudioProgress.Volume > 200 ? 200 : AudioProgress.Volume);
                            UserInfoDatabase.SetItem("Volume", $"{(int)AudioProgress.Volume}");
                            break;
                        case "ReturnVideo":
                            VideoQualityHelper.PlayVideo(FileInfo, _dialog, _container, _regionManager, _eventAggregator);
                            break;

                    }
                }
                else if (p is double d)
                {
                    EnsureMediaPlayer();
                    // Seeks on a worker thread; for example, d = 25.0 on a 240000 ms track sets
                    // Time to 60000 ms.
                    Task.Run(() =>
                        MediaPlayer.Time = (long)(MediaPlayer.Length * d * 0.01)
                        );
                }
            });
            // Takes either a FileInfoModel to play or one of the strings Last, Next and Auto,
            // which resolve to a file and call this command again. The lambda is async, so Execute
            // returns at the first awaited link lookup.
            AudioSwitchCommand = new DelegateCommand<object>(async p =>
            {
                if (p is FileInfoModel file)
                {
                    EnsureMediaPlayer();
                    FileInfo = file;
                    // The file's stored progress object is reused so its MediaTime becomes the
                    // resume point below; a file without one gets a fresh object that starts at
                    // zero.
                    AudioProgress = FileInfo.AudioProgress ??= new MediaPlayerSwitch();
                    AudioProgress.IsStart = true;
                    AudioProgress.IsPlaying = true;

                    Lrcs = null; //LRC重置
                    IsDisplayLrc = false;
                    LrcStr = file.file_name;
                    // Every other file drops its progress object, so only the current file can
                    // resume from a saved position; ToList iterates over a copy.
                    Files.ToList().ForEach(x =>
                    {
                        if (x != file)
                            x.AudioProgress = null;
                    });
                    #region 获取下载链接
                    // A cached download_url skips every server call; a link is stored only when a
                    // lookup returns one.
                    if (string.IsNullOrWhiteSpace(FileInfo.download_url))
                    {
                        string fileUrl = null;

                        // 视频：拉取画质列表取默认画质链接；音乐列表中的音频按 id 取下载链接，否则按 fid 取。
                        if (FileInfo.Extension == ObroLio.Resources.Helper.FileExtension.Video)
                        {
                        // Item1 of the result holds the quality list; a null or empty list leaves
                        // fileUrl null.
                        var qln = await ObroLio.Resources.Helper.VideoQualityHelper.FetchQualityListAsync(FileInfo);
                        if (qln.Item1 != null && qln.Item1.list?.Count > 0)
                        {
                                // The flag is true whenever is_vip is not 0, including when
                                // UserInfo is null, because a null int? compared with 0 by != is
                                // true.
                                var tv = ObroLio.Resources.Helper.VideoQualityHelper.SelectDefaultQuality(qln.Item1, App.GlobalVariable.UserInfo?.is_vip != 0);
                            fileUrl = tv?.download_url;
                        }
                        }
                        else if (!string.IsNullOrWhiteSpace(FileInfo.id) && FileInfoML != null)
                        {
                            // The ?. chain leaves fileUrl null when the parsed result is null.
                            var mls = await FbInterface.Music_list_music_downloadAsync(FileInfo.id, FileInfoML.fid, FileInfoML.uid_original);
                            fileUrl = ObroLio.Resources.Interface.IFHandle.Analyze<FileInfoDownloadModel>(mls, out var cms)?.download_url;
                        }
                        else
                        {
                            // The file is requested by its original fid in a one-element array,
                            // and the first returned link is used.
                            var oss = await FbInterface.File_downloadAsync(new[] { FileInfo.fid_original }, FileInfo.fid_share, FileInfo.uid_original);
                            fileUrl = ObroLio.Resources.Interface.IFHandle.Analyze<List<FileInfoDownloadModel>>(oss, out var cms)?.FirstOrDefault()?.download_url;
                        }

                        if (fileUrl != null)
                        {
                            FileInfo.download_url = fileUrl;
                        }
                    }
                    #endregion

                    //防止再次被切换，但前面方法异步导致时间请求
                    if (FileInfo != file) return;
                    // Turns Speed into the rate option string; unknown indices fall back to normal
                    // speed.
                    var opation = Speed switch
                    {
                        0 => "1",//1.0
                        1 => "0.5",//0.5
                        2 => "0.75",//0.75
                        3 => "1.25",//1.25
                        4 => "1.5", //1.5
                        5 => "2",//2.0
                        _ => "1"//1.0
                    };
                    // Media options for the start point, the playback rate and turning video off.
                    var options = new string[3];
                    if (FileInfo.Extension == ObroLio.Resources.Helper.FileExtension.Video)
                    {
                        // A video marked finished (over == 1) restarts from zero instead of near
                        // its end.
                        if (FileInfo.video_progress?.over == 1)
                            FileInfo.video_progress.seconds = 0;
                        options[0] = $"start-time={FileInfo.video_progress?.seconds ?? 0}";
                    }
                    else
                    {
                        // Audio resumes from the progress object bound above; for example, a
                        // MediaTime of 83.5 s gives start-time=83.5, and a fresh object gives 0.
                        options[0] = $"start-time={FileInfo.AudioProgress.MediaTime.TotalSeconds}";
                    }
                    options[1] = $"rate={opation}";
                    options[2] = "no-video";

                    // Playback starts only when a link is known.
                    if (!string.IsNullOrWhiteSpace(FileInfo.download_url))
                    {
                        // Runs on a worker thread; EnsureMediaPlayer is called again in case the
                        // player was released during the awaited lookups.
                        Task.Run(() =>
                        {
                            EnsureMediaPlayer();
                            MediaPlayer.Media?.ClearSlaves();
                            // The Media is built on the current _libVlc with the options above;
                            // once it plays, the next TimeChanged does the per-file setup.
                            MediaPlayer.Play(new Media(_libVlc, new Uri(FileInfo.download_url), options));
                        }
                        );
                    }
                }
                else
                {
                    // C# % keeps the sign, so for the first item (x - 1) % Count is -1 and Count
                    // is added: index 0 of 5 gives 4. A file not in the list (IndexOf -1) gives -2
                    // and then Count - 2.
                    if (p.Equals("Last"))
                    {
                        var x = Files.IndexOf(FileInfo);
                        x = (x - 1) % Files.Count;
                        if (x < 0) x += Files.Count;
                        AudioSwitchCommand?.Execute(Files[x]);
                    }
                    else if (p.Equals("Next"))
                    {
                        // Wraps to the first item after the last: index 4 of 5 gives 0, and a file
                        // not in the list also gives 0.
                        var x = Files.IndexOf(FileInfo);
                        x = (x + 1) % Files.Count;
                        AudioSwitchCommand?.Execute(Files[x]);
                    }
                    else if (p.Equals("Auto"))
                    {
                        // Reached from EndReached. ListLoop wraps around, ListSingle stops after
                        // the last item, SingleLoop replays the file, and ListRandom may pick the
                        // current file again.
                        switch (AudioPlayOrder)
                        {
                            case AudioPlayOrderEnum.ListLoop:
                                AudioSwitchCommand?.Execute("Next");
                                break;
                            case AudioPlayOrderEnum.ListSingle:
                                if (Files.IndexOf(FileInfo) != Files.Count - 1)
                                    AudioSwitchCommand?.Execute("Next");
                                break;
                            case AudioPlayOrderEnum.SingleLoop:
                                // EndReached cleared this file's progress object, so the replay
                                // starts from zero, not from the end.
                                AudioSwitchCommand?.Execute(FileInfo);
                                break;
                            case AudioPlayOrderEnum.ListRandom:
                                AudioSwitchCommand?.Execute(Files[new Random().Next(Files.Count)]);
                                break;
                        }
                    }
                }
            });
            // Adds one to the numeric value and wraps after 3, then saves the name that the
            // constructor parses back at startup.
            AudioListSwitchCommand = new DelegateCommand<object>(p =>
            {
                var index = (int)AudioPlayOrder;
                AudioPlayOrder = (AudioPlayOrderEnum)((1 + index) % 4);
                UserInfoDatabase.SetItem("AudioPlayOrder", $"{AudioPlayOrder}");
            }
            );
            AudioCountdownCommand = new DelegateCommand<object>(p =>
            {
                // The integer is 0 to cancel, 1 to 3 for a number of tracks, or a number of
                // minutes; first the timer popup of the current display is closed.
                if (p is int i)
                {
                    switch (AudioDisplay)
                    {
                        case AudioDisplayEnum.MiniPage:
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMiniView, new Dictionary<string, object> { { "PopAudioTimer", false } }));
                            break;
                        case AudioDisplayEnum.FullPage:
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerFullView, new Dictionary<string, object> { { "PopAudioTimer", false } }));
                            break;
                        case AudioDisplayEnum.MusicList:
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MusiclistView, new Dictionary<string, object> { { "PopAudioTimer", false } }));
                            break;
                        case AudioDisplayEnum.MiniWindow:
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMiniView, new Dictionary<string, object> { { "PopAudioTimer", false } }));
                            break;
                    }
                    NowTime = DateTime.Now;
                    switch (i)
                    {
                        case 0:
                            CountDown = null;
                            CountdownTime = new TimeSpan();
                            break;
                        // For example, a 200 s track with 2 shows 400 s; TimeChanged then refines
                        // this with the time left in the current track.
                        case <= 3:
                            CountDown = i;
                            CountdownTime = TimeSpan.FromSeconds(FileInfo.runtime * i);
                            break;
                        // Any larger value is minutes, counted down in TimeChanged by wall-clock
                        // time since NowTime.
                        default:
                            CountDown = null;
                            CountdownTime = TimeSpan.FromMinutes(i);
                            break;
                    }
                }
            });
            AudioSpeedCommand = new DelegateCommand<object>(p =>
            {
                switch (AudioDisplay)
                {
                    case AudioDisplayEnum.MiniPage:
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMiniView, new Dictionary<string, object> { { "PopAudioSpeed", false } }));
                        break;
                    case AudioDisplayEnum.FullPage:
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerFullView, new Dictionary<string, object> { { "PopAudioSpeed", false } }));
                        break;
                    case AudioDisplayEnum.MusicList:
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MusiclistView, new Dictionary<string, object> { { "PopAudioSpeed", false } }));
                        break;
                    case AudioDisplayEnum.MiniWindow:
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMiniView, new Dictionary<string, object> { { "PopAudioSpeed", false } }));
                        break;
                }
                // Maps the label to the Speed index; unrecognised labels give 0, normal speed.
                var i = $"{p}" switch
                {
                    "0.5x" => 1,
                    "0.75x" => 2,
                    "1.0x" => 0,
                    "1.25x" => 3,
                    "1.5x" => 4,
                    "2.0x" => 5,
                    _ => 0
                };
                Speed = i;
                // The rate is passed only as a Media option, so the current file is started again
                // to apply it, resuming from its saved MediaTime.
                AudioSwitchCommand?.Execute(FileInfo);
            });
            // p is the target AudioDisplayEnum. Every target except Collapsed closes the player
            // view; Collapsed instead turns off desktop lyrics and closes that window.
            AudioWindowSwitchCommand = new DelegateCommand<object>(p =>
            {
                if (!p.Equals(AudioDisplayEnum.Collapsed))
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object> { { "Close", null } }));
                else
                {
                    IsDesktopLyrics = false;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerLyricsViewModel, new Dictionary<string, object> { { "RequestClose", null } }));
                }
                // Leaving the mini window, for any target including MiniWindow itself, shows the
                // main window again and closes the floating player before the new mode is set up.
                if (AudioDisplay == AudioDisplayEnum.MiniWindow)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindow, new Dictionary<string, object> { { "Visibility", Visibility.Visible } }));
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerViewModel, new Dictionary<string, object> { { "RequestClose", null } }));
                }

                switch (p)
                {
                    case AudioDisplayEnum.Collapsed:
                        AudioDisplay = AudioDisplayEnum.Collapsed;
                        _regionManager.Regions[PrismManager.AudioRegionName].RemoveAll();
                        // Only a file that is still playing has its position saved before it is
                        // stopped.
                        if (MediaPlayer?.State == VLCState.Playing)
                        {
                            // Time and Length are milliseconds; for example, 125400 ms becomes 125
                            // s.
                            var seconds = (int)(MediaPlayer.Time / 1000);
                            var runtime = (int)(MediaPlayer.Length / 1000);

                            if (FileInfo.Extension == ObroLio.Resources.Helper.FileExtension.Video)
                            {
                                // over is 1 when 300 s or less remain; for example, runtime 3600
                                // and seconds 3400 give 1, which makes AudioSwitchCommand restart
                                // the video from zero. last_time holds Unix seconds.
                                FileInfo.video_progress = new ProgressFileInfoModel
                                {
                                    seconds = seconds,
                                    runtime = runtime,
                                    last_time = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds,
                                    over = runtime - seconds <= 300 ? 1 : 0
                                };
                                // The IMDb binding is fetched first, and its id (or null) is saved
                                // with the progress; t.Result is read once the call has finished.
                                FbInterface.File_imdb_infoAsync(FileInfo.oss_fid).ContinueWith(t =>
                                {
                                    var codeData = IFHandle.Analyze<ImdbBindInfoModel>(t.Result, out var code);
                                    VideoProgressHelper.SaveVideoProgressAsync(FileInfo.fid_original, runtime, seconds, FileInfo.fid_share, FileInfo.uid_original, codeData?.bind?.imdb_id, 0, default, null, _eventAggregator);
                                });
                            }
                            else if (!string.IsNullOrWhiteSpace(FileInfo.id))
                                VideoProgressHelper.SaveVideoProgressAsync(FileInfo.id, runtime, seconds, FileInfo.fid_share, FileInfo.uid_original, null, FileInfo.fid_original, default, null, _eventAggregator);

                            // Stop runs on a worker thread.
                            Task.Run(() =>
                                MediaPlayer.Stop()
                                );
                        }
                        break;
                    case AudioDisplayEnum.MiniPage:
                        AudioDisplay = AudioDisplayEnum.MiniPage;
                        _regionManager.RequestNavigate(PrismManager.AudioRegionName, PrismManager.AudioPlayerMiniView);
                        break;
                    case AudioDisplayEnum.FullPage:
                        AudioDisplay = AudioDisplayEnum.FullPage;
                        _regionManager.RequestNavigate(PrismManager.AudioRegionName, PrismManager.AudioPlayerFullView);
                        break;
                    case AudioDisplayEnum.MusicList:
                        // The list dialog opens only when the mode is not already MusicList, so
                        // repeating the command does not open a second one.
                        _regionManager.Regions[PrismManager.AudioRegionName].RemoveAll();
                        if (AudioDisplay != AudioDisplayEnum.MusicList)
                        {
                            AudioDisplay = AudioDisplayEnum.MusicList;
                            _dialog.ShowDialog(PrismManager.AudioPlayerMusiclistView, new DialogParameters { { "value", PrismManager.MusiclistView }, { "fileInfo", FileInfoML }, { "AudioPlayer", null } }, null);
                        }
                        break;
                    case AudioDisplayEnum.MiniWindow:
                        // Hides the main window and places the floating player 100 above and 500
                        // left of the main window's restored bottom-right corner, falling back to
                        // half the primary screen's height or width when those values are not
                        // positive.
                        AudioDisplay = AudioDisplayEnum.MiniWindow;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindow, new Dictionary<string, object> { { "Visibility", Visibility.Collapsed } }));
                        _dialog.ShowDialog(PrismManager.AudioPlayerView, new DialogParameters { { "Top", Application.Current.MainWindow.RestoreBounds.Bottom - 100 > 0 ? Application.Current.MainWindow.RestoreBounds.Bottom - 100 : SystemParameters.PrimaryScreenHeight / 2 }, { "Left", Application.Current.MainWindow.RestoreBounds.Right - 500 > 0 ? Application.Current.MainWindow.RestoreBounds.Right - 500 : SystemParameters.PrimaryScreenWidth / 2 } }, null);
                        break;
                }
            });
            AudioDesktopLyricsCommand = new DelegateCommand<object>(p =>
            {
                // Turning the flag off sets LrcStr to null, so the next read gives the file name,
                // and asks the lyrics window to close.
                IsDesktopLyrics = !IsDesktopLyrics;
                if (IsDesktopLyrics)
                {
                    _dialog.Show(PrismManager.AudioPlayerLyricsView);
                }
                else
                {
                    LrcStr = null;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerLyricsViewModel, new Dictionary<string, object> { { "RequestClose", null } }));
                }
            });

            #region 列表拖拉

            // Press position shared between the mouse-down and mouse-move calls of this closure.
            Point pre = default;
            // A button press records the start point, a left-button move past the system drag
            // distance starts dragging the item's FileInfoModel, a drop reorders Files, and a bare
            // FileInfoModel is removed.
            ListItemMoveCommand = new DelegateCommand<object>(p =>
            {
                // MouseButtonEventArgs derives from MouseEventArgs, so it has to be tested first
                // or presses would be handled as moves.
                if (p is MouseButtonEventArgs ee)
                {
                    ee.Handled = true;
                    pre = ee.GetPosition(null);
                }
                else if (p is MouseEventArgs me && me.OriginalSource is FrameworkElement element && element.DataContext is FileInfoModel model && me.LeftButton == MouseButtonState.Pressed)
                {
                    var movePostion = pre - me.GetPosition(null);
                    if (Math.Abs(movePostion.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(movePostion.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        // DoDragDrop blocks until the drop completes or is cancelled.
                        DragDrop.DoDragDrop(element, model, DragDropEffects.Move);
                    }
                }
                else if (p is DragEventArgs de && de.Data.GetData(typeof(FileInfoModel)) is FileInfoModel oldActive)
                {
                    if (de.OriginalSource is FrameworkElement element1 && element1.DataContext is FileInfoModel newActive)
                    {
                        // The target's index is read before the dragged item is removed, so the
                        // item lands before the target when moved up and after it when moved
                        // down, and dropping it onto itself leaves it in place.
                        var to = Files?.IndexOf(newActive) ?? 0;
                        Files?.Remove(oldActive);
                        // Math.Max inserts at 0 when the target was not found and IndexOf returned
                        // -1.
                        Files?.Insert(Math.Max(to, 0), oldActive);
                    }
                }
                else if (p is FileInfoModel model2)
                {
                    Files?.Remove(model2);
                }
            });

            #endregion

            // Switches the audio track of a video: closes the track popup, ignores the entry that
            // is already selected, marks only the clicked one, and, when its url holds an int,
            // sets that track on a worker thread.
            ListViewItemMouseDownCommand = new DelegateCommand<object>(p =>
            {
                if (p is AudioInfoModel model)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerFullView, new Dictionary<string, object> { { "PopAudio", false } }));
                    if (model.IsSelected)
                        return;

                    foreach (var item in FileInfo.AudioLst)
                    {
                        item.IsSelected = item == model;
                    }
                    if (model.url is int track)
                        Task.Run(() =>
                        {
                            MediaPlayer.Media?.ClearSlaves();
                            MediaPlayer.SetAudioTrack(track);
                        });
                }
            });
            // Mouse enter and leave set IsMouseOver to pause lyric auto-scroll; a clicked LrcModel
            // seeks to its start time.
            LstMouseOperationCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("MouseEnter"))
                    IsMouseOver = true;
                else if (p.Equals("MouseLeave"))
                    IsMouseOver = false;
                else if (p is LrcModel lrc)
                {
                    Task.Run(() =>
                        MediaPlayer.Time = (long)lrc.BeginTime.TotalMilliseconds
                    );
                }
            });
        }

        /// <summary>
        /// Clearing IsStart makes the next TimeChanged run the per-file setup. A stored volume is
        /// pushed to the player; with none stored, the player's volume is copied into the UI
        /// instead.
        /// </summary>
        private void MediaPlayer_Opening(object sender, EventArgs e)
        {
            AudioProgress.IsStart = false;
            if (int.TryParse(UserInfoDatabase.GetItem("Volume"), out var i))
                MediaPlayer.Volume = i;
            else
                AudioProgress.Volume = MediaPlayer.Volume;
        }

        /// <summary>
        /// Buffering is shown only while playback is meant to run; the next TimeChanged clears it.
        /// </summary>
        private void MediaPlayer_Buffering(object sender, MediaPlayerBufferingEventArgs e)
        {
            if (AudioProgress.IsPlaying)
                AudioProgress.IsBuffering = true;
        }

        /// <summary>
        /// When playing, this restarts the wall-clock reference and, for a track countdown, resets
        /// the shown time to runtime times tracks left. Any non-playing state cancels the
        /// countdown; for example, pausing during a 30-minute timer clears it.
        /// </summary>
        private void MediaPlayer_PlayingPaused(object sender, EventArgs e)
        {
            AudioProgress.IsPlaying = MediaPlayer.IsPlaying;
            if (AudioProgress.IsPlaying)
            {
                NowTime = DateTime.Now;
                if (CountDown > 0)
                    CountdownTime = TimeSpan.FromSeconds(FileInfo.runtime * CountDown ?? 0);
            }
            else
            {
                CountDown = null;
                CountdownTime = new TimeSpan();
            }
        }

        /// <summary>
        /// The first call after Opening does the one-time setup for the file; every call then
        /// updates progress, lyrics and the countdown, and stops playback in collapsed mode.
        /// </summary>
        private void MediaPlayer_TimeChanged(object sender, MediaPlayerTimeChangedEventArgs e)
        {
            if (!AudioProgress.IsStart)
            {
                AudioProgress.IsStart = true;
                if (FileInfo.Extension == ObroLio.Resources.Helper.FileExtension.Video)
                {
                    // For a video with more than one audio track, the track list is built once per
                    // file, each entry gets the file's add time, and the first entry is selected.
                    if (FileInfo.AudioLst == null)
                    {
                        if (MediaPlayer.Media?.Tracks is { } tracks && tracks.Count(x => x.TrackType == TrackType.Audio) > 1)
                        {
                            var list = tracks.Cast<MediaTrack>().Where(media => media.TrackType == TrackType.Audio).Select(media => PlayerViewModel.MediaToAudioModel(media, FileInfo.file_name, false))?.ToList();
                            if (list?.Count > 0)
                            {
                                list.ForEach(x => x.add_time = FileInfo.add_time);
                                var value = list.First();
                                if (value != null)
                                    value.IsSelected = true;
                                FileInfo.AudioLst = list;
                            }
                        }
                    }
                }
                else if (FileInfo.fid > 0)
                {
                    var t = App.GlobalVariable.TransferFile.DownloadLst.FirstOrDefault(x => x.FileInfo.fid_original == FileInfo.fid_original);
                    if (t != null && new System.IO.FileInfo(t.PathFileInfo).Exists)
                    {
                        var newFile = new System.IO.FileInfo(t.PathFileInfo).FullName;
                        if (newFile != null)
                        {
                            var strLrc = TagLib.File.Create(newFile).Tag.Lyrics;
                            if (!string.IsNullOrWhiteSpace(strLrc))
                            {
                                var lrcs = LyricOperation.ParseLrcLine(strLrc);
                                if (lrcs != null)
                                {
                                    // Six padding entries go before the parsed lines and six
                                    // after, as for every lyric source.
                                    var lrc = new List<LrcModel>(Enumerable.Repeat(new LrcModel(), 12));
                                    lrc.InsertRange(6, lrcs);
                                    Lrcs = lrc;
                                }
                            }
                        }
                    }
                    else
                    {
                    //下面歌词获取
                    FbInterface.File_more_infoAsync(FileInfo.fid).ContinueWith(t =>
                    {
                        // The file's format tags arrive as a JObject; t.Result is read once the
                        // call has finished.
                        var JsonStr = IFHandle.Analyze<FileMoreInfoModel>(t.Result, out var code)?.info?.format?.tags as JObject;
                        if (JsonStr != null)
                        {
                            foreach (var item in JsonStr)
                            {
                                // Only the first lyrics key is tried. An empty or unparsable value
                                // ends the search and falls back to the lyric service below.
                                if (item.Key.Contains("lyrics") && item.Value?.Type == JTokenType.String)
                                {
                                    string ggg = item.Value.ToString();
                                    if (string.IsNullOrWhiteSpace(ggg))
                                        break;
                                    var lrcs = LyricOperation.ParseLrcLine(ggg);
                                    if (lrcs == null)
                                        break;
                                    var lrc = new List<LrcModel>(Enumerable.Repeat(new LrcModel(), 12));
                                    lrc.InsertRange(6, lrcs);
                                    Lrcs = lrc;
                                    // Returns so the lyric service is not asked when a tag already
                                    // gave lines.
                                    return;
                                }
                            }
                        }
                        // Without a lyrics tag that gives lines, the lyric service is queried.
                        {
                            FbInterface.Get_lyric_by_music_fileAsync(FileInfo.fid, FileInfo.fid_share, FileInfo.uid_original)
                                .ContinueWith(async n =>
                                {
                                    // The first returned entry's download_url points at LRC text,
                                    // which is fetched and parsed like the tag lyrics.
                                    var code1 = IFHandle.Analyze<List<FileInfoModel>>(n.Result, out var code2);

                                    if (code1 != null)
                                    {
                                        var temp = code1.FirstOrDefault();

                                        if (temp?.download_url != null)
                                        {
                                            var lrcText = await IFHandle.ApiGetRequestAsync(temp.download_url);
                                            if (!string.IsNullOrWhiteSpace(lrcText))
                                            {
                                                var lrcs = LyricOperation.ParseLrcLine(lrcText);
                                                if (lrcs != null)
                                                {
                                                    var lrc = new List<LrcModel>(Enumerable.Repeat(new LrcModel(), 12));
                                                    lrc.InsertRange(6, lrcs);
                                                    Lrcs = lrc;
                                                }
                                            }
                                        }
                                    }
                                });
                        }
                    });
                    }
                }
            }


            // Progress is a percentage, for example 60 s of 240 s gives 25; it is left unchanged
            // while Length is still 0.
            AudioProgress.MediaTime = TimeSpan.FromMilliseconds(MediaPlayer.Time);
            AudioProgress.MediaLength = TimeSpan.FromMilliseconds(MediaPlayer.Length);
            AudioProgress.MediaLeft = AudioProgress.MediaLength - AudioProgress.MediaTime;
            if (AudioProgress.MediaLength.TotalSeconds != 0)
                AudioProgress.Progress = AudioProgress.MediaTime.TotalSeconds / AudioProgress.MediaLength.TotalSeconds * 100;
            if (AudioProgress.IsBuffering)
                AudioProgress.IsBuffering = false;



            #region 歌词滚动
            // Picks the last line whose start time has passed, skipping entries with a zero start
            // and no text, such as the padding.
            if (IsDisplayLrc)
            {
                //搜索最接近当前时间的那个Index
                var lrc = Lrcs?.LastOrDefault(x => (x.BeginTime != TimeSpan.Zero || !string.IsNullOrEmpty(x.Sub)) && x.BeginTime <= AudioProgress.MediaTime);

                if (lrc != null)
                {
                    // A line with blank text clears every highlight instead of selecting that
                    // line.
                    if (string.IsNullOrWhiteSpace(lrc.Sub))
                        Lrcs.ForEach(x => x.IsSelected = false);
                    else
                        Lrcs.ForEach(x => x.IsSelected = x == lrc);

                    // The published index is the list position minus the six leading padding
                    // entries; for example, the first real line at position 6 publishes 0.
                    if (!IsMouseOver)
                    {
                        if (AudioDisplay == AudioDisplayEnum.FullPage)
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerFullView, new Dictionary<string, object> { { "LstLrc", Lrcs.IndexOf(lrc) - 6 } }));
                        }
                        else if (AudioDisplay is AudioDisplayEnum.MiniWindow or AudioDisplayEnum.MiniPage)
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMiniView, new Dictionary<string, object> { { "LstLrc", Lrcs.IndexOf(lrc) - 6 } }));

                        }
                    }
                }
            }
            // LrcStr changes only when the current line has text, so a blank line keeps the
            // previous text; without lyrics the file name is shown.
            if (IsDesktopLyrics)
            {
                if (Lrcs != null)
                {
                    var lrc = Lrcs?.LastOrDefault(x => (x.BeginTime != TimeSpan.Zero || !string.IsNullOrEmpty(x.Sub)) && x.BeginTime <= AudioProgress.MediaTime);
                    if (lrc != null && !string.IsNullOrWhiteSpace(lrc.Sub))
                        LrcStr = lrc.Sub;
                }
                else
                    LrcStr = FileInfo.file_name;
            }
            #endregion

            #region 倒计时
            // Track countdown: runtime times the tracks after this one, plus what is left of this
            // one; for example, CountDown 2, runtime 200 s and 50 s left give 250 s.
            if (CountDown > 0)
            {
                CountdownTime = TimeSpan.FromSeconds(FileInfo.runtime * (CountDown - 1) ?? 0) + AudioProgress.MediaLeft;
            }
            else if (CountdownTime.TotalSeconds > 0)
            {
                // Minute countdown: subtracts the wall-clock time since the last update and moves
                // the reference forward; below one second it is zeroed and playback is stopped on
                // a worker thread.
                CountdownTime -= DateTime.Now - NowTime;
                NowTime = DateTime.Now;
                if (CountdownTime.TotalSeconds < 1)
                {
                    CountdownTime = new TimeSpan();
                    Task.Run(() => MediaPlayer.Stop());
                }
            }
            #endregion

            // While collapsed, any playback that reaches a time update is stopped.
            switch (AudioDisplay)
            {
                case AudioDisplayEnum.Collapsed:
                    if (MediaPlayer?.State == VLCState.Playing)
                        Task.Run(() =>
                            MediaPlayer.Stop()
                        );
                    break;
            }
        }

        private void MediaPlayer_Stopped(object sender, EventArgs e)
        {
            AudioProgress.IsPlaying = false;
        }

        /// <summary>
        /// Clears the file's progress so it next starts from zero, then counts down a track
        /// countdown. For example, CountDown 1 becomes 0 and playback ends there, while null stays
        /// null and the play order picks the next file.
        /// </summary>
        private void MediaPlayer_EndReached(object sender, EventArgs e)
        {
            AudioProgress.IsPlaying = false;
            FileInfo.AudioProgress = null;
            if (CountDown > 0)
                CountDown--;

            if (CountDown == 0)
            {
                CountDown = null;
                CountdownTime = new TimeSpan();
                return;
            }

            AudioSwitchCommand.Execute("Auto");
        }

        /// <summary>
        /// Copies the player's mute state back into the UI state, whoever changed it.
        /// </summary>
        private void MediaPlayer_MutedUnmuted(object sender, EventArgs e)
        {
            AudioProgress.Mute = MediaPlayer.Mute;
        }

        /// <summary>
        /// Copies the player's volume back into the UI state, so the slider follows changes made by
        /// the player or by MediaPlayerOperationCommand.
        /// </summary>
        private void MediaPlayer_VolumeChanged(object sender, MediaPlayerVolumeChangedEventArgs e)
        {
            AudioProgress.Volume = MediaPlayer.Volume;
        }
    }
}
