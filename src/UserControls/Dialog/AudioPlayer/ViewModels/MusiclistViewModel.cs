/*
 * Shows one music list and starts its playback in the shared audio player. OnNavigatedTo copies
 * the passed FileInfoModel into FileInfoML through JSON, then fetches the full list and replaces
 * FileInfoML in the task continuation, keeping the navigation copy's identifiers. PlayCommand
 * points App.GlobalVariable.AudioPlayer at that list and picks a track to play; once a player is
 * attached, later detail loads sync its file collection and current progress. ActionCommand hands
 * FileInfoML to the edit view or closes the window through MessageSentEvent messages.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.VlcPlayer.ViewModels;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.AudioPlayer.ViewModels
{
    /// <summary>
    /// 音频列表制作界面
    /// </summary>
    internal class MusiclistViewModel : BindableBase, IRegionMemberLifetime, INavigationAware
    {
        #region 属性及命令
        /// <summary>
        /// 数据；
        /// </summary>
        private FileInfoMusiclistModel _fileInfoML;
        public FileInfoMusiclistModel FileInfoML { get => _fileInfoML; set => SetProperty(ref _fileInfoML, value); }

        /// <summary>
        /// 数据；
        /// </summary>
        private PlayerAudioModel _audioPlayer;
        public PlayerAudioModel AudioPlayer { get => _audioPlayer; set => SetProperty(ref _audioPlayer, value); }

        /// <summary>
        /// 动作触发命令；
        /// </summary>
        public DelegateCommand<object> ActionCommand { get; set; }

        /// <summary>
        /// 播放队列中的文件；
        /// </summary>
        public DelegateCommand<object> PlayCommand { get; set; }

        #endregion
        #region 生命周期
        /// <summary>
        /// Kept alive and always reused as the navigation target, so FileInfoML and AudioPlayer
        /// persist across visits.
        /// </summary>
        public bool KeepAlive => true;

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        #endregion

        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;

        public MusiclistViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, IDialogService dialog)
        {
            _dialog = dialog;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            ActionCommand = new DelegateCommand<object>((p) =>
            {
                if (p.Equals("Edit"))
                {
                    // The edit view JSON-copies this model on arrival, so its edits do not modify
                    // this list's object.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMusiclistViewModel, new Dictionary<string, object>
                    {
                        { "AudioPlayerNavigation", PrismManager.MusiclistEditView },
                        { "Musiclist", FileInfoML }
                    }));
                }
                else if (p.Equals("Close"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMusiclistViewModel, new Dictionary<string, object>
                    {
                        { "RequestClose", null }
                    }));
                    // The player is shrunk to the mini page after the close request only when one
                    // has been attached.
                    AudioPlayer?.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.MiniPage);
                }
            });

            PlayCommand = new DelegateCommand<object>((p) =>
            {
                // Nothing plays for a null or empty list.
                if (FileInfoML.file_list?.Count > 0)
                {
                    AudioPlayer = App.GlobalVariable.AudioPlayer;
                    AudioPlayer.FileInfoML = FileInfoML;
                    // The player receives the same collection instance as FileInfoML.file_list,
                    // not a copy.
                    AudioPlayer.Files = FileInfoML.file_list;
                    AudioPlayer.AudioDisplay = AudioDisplayEnum.MusicList;
                    AudioPlayer.AudioWindowSwitchCommand.Execute(AudioDisplayEnum.MusicList);

                    // An explicit track wins; otherwise the first track with a recorded
                    // video_progress resumes, and failing that the first track plays. For [A, B
                    // with progress, C], B plays.
                    if (p is FileInfoModel item && item != null)
                    {
                        AudioPlayer.AudioSwitchCommand.Execute(item);
                    }
                    else
                    {
                        var history = AudioPlayer.Files.FirstOrDefault(x => x.video_progress != null);
                        if (history != null)
                            AudioPlayer.AudioSwitchCommand.Execute(history);
                        else
                            AudioPlayer.AudioSwitchCommand.Execute(AudioPlayer.Files.First());
                    }
                }
            });
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMusiclistViewModel, new Dictionary<string, object>
            {
                { "Title", string.Empty }
            }));

            // The presence of the key alone attaches the global player; its value is not read.
            if (navigationContext.Parameters.ContainsKey("AudioPlayer")) AudioPlayer = App.GlobalVariable.AudioPlayer;

            if (navigationContext.Parameters.GetValue<object>("fileInfo") is FileInfoModel f && f != null)
            {
                // Serializing the FileInfoModel and reading it back as FileInfoMusiclistModel
                // carries over the properties whose JSON names match; a null result leaves
                // FileInfoML unchanged.
                var _json = JsonConvert.SerializeObject(f);
                var m = JsonConvert.DeserializeObject<FileInfoMusiclistModel>(_json);
                if (m != null) FileInfoML = m;
            }

            // The detail request runs asynchronously, and the rest of the work happens in its
            // continuation after OnNavigatedTo has returned.
            FbInterface.Music_list_detailAsync(FileInfoML.fid, FileInfoML.uid_original).ContinueWith((Task<string> t) =>
            {
                var _result = IFHandle.Analyze<FileInfoMusiclistModel>(t.Result, out CodeMsgModel _msg);
                if (_result != null)
                {
                    // These identifiers come from the navigation copy and override whatever the
                    // response holds, before the fetched model replaces FileInfoML.
                    _result.fid = FileInfoML.fid;
                    _result.fid_org = FileInfoML.fid_org;
                    _result.fid_subscribe = FileInfoML.fid_subscribe;
                    _result.uid = FileInfoML.uid;
                    _result.from_uid = FileInfoML.from_uid;
                    FileInfoML = _result;


                    if (AudioPlayer != null)
                    {
                        // With a player attached, its Files become the fresh list, or an empty
                        // one. The track whose id matches the one now playing takes the player's
                        // live progress.
                        AudioPlayer.Files = FileInfoML.file_list ?? new ObservableCollection<FileInfoModel>();
                        var file = FileInfoML.file_list?.FirstOrDefault(x => x.id.Equals(AudioPlayer.FileInfo.id));
                        if (file != null)
                        {
                            file.AudioProgress = AudioPlayer.AudioProgress;
                        }
                    }
                    else
                    {
                        // Without a player, the server's saved progress marks the track whose id
                        // equals progress.music_id.
                        var file = FileInfoML.file_list?.FirstOrDefault(x => x.id.Equals(FileInfoML?.progress?.music_id));
                        if (file != null)
                        {
                            // Progress is a percentage of runtime: 30 seconds into a 120-second
                            // track gives 30 * 100 / 120 = 25.
                            file.AudioProgress = new MediaPlayerSwitch
                            {
                                MediaTime = System.TimeSpan.FromSeconds(FileInfoML.progress.seconds),
                                MediaLength = System.TimeSpan.FromSeconds(FileInfoML.progress.runtime),
                                Progress = (FileInfoML.progress.seconds * 100) / FileInfoML.progress.runtime
                            };
                        }
                    }
                }
            });
        }
    }
}
