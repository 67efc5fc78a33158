/*
 * Holds the player's audio track list and tracks which track is selected as lists arrive or the
 * user clicks. A new instance first tells any earlier listener on its key to unsubscribe, then
 * subscribes itself. When a received list has no selected track, the previous choice is restored
 * by id or an English track is picked. Clicks select by reference and close the audio popup, and
 * either choice is sent to the player view model.
 */
using System.Collections.Generic;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Linq;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels;

internal class VideoAudioLstViewModel: BindableBase
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IDialogService _dialog;

    public List<AudioInfoModel> AudioLst
    {
        get => _audioLst;
        set
        {
            // A null list becomes empty and every track gets a non-null video_file_name;
            // AudioItems is re-announced only when SetProperty sees a different list instance.
            var items = value ?? [];
            foreach (var model in items)
            {
                model.video_file_name ??= string.Empty;
            }

            if (SetProperty(ref _audioLst, items))
            {
                RaisePropertyChanged(nameof(AudioItems));
            }
        }
    }

    public System.Collections.Generic.IList<AudioInfoModel> AudioItems => _audioLst;

    private List<AudioInfoModel> _audioLst = [];

    public VideoAudioLstViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _eventAggregator = eventAggregator;
        _dialog = dialog;

        // Published before Subscribe, so with the publisher-thread option an earlier instance
        // handles it synchronously and this instance never receives its own message.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoAudioLstViewModel,
            new Dictionary<string, object>
            {
                { "Unsubscribe", null! },
            }));

        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg =>
        {
            return msg.Key.Equals(PrismManager.VideoAudioLstViewModel);
        });

        ListViewItemMouseDownCommand = new DelegateCommand<object>(p =>
        {
            if (p is not AudioInfoModel follow)
                return;

            // Clicking the already selected track only closes the popup; the player is not sent
            // the same track again.
            if (follow.IsSelected)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView,
                    new Dictionary<string, object>
                    {
                        { "PopAudio", false },
                    }));
                return;
            }

            var audioItems = AudioLst;
            foreach (var item in audioItems ?? Enumerable.Empty<AudioInfoModel>())
            {
                // Selection is by reference, so only the clicked instance stays marked even if
                // another track has the same id.
                item.IsSelected = ReferenceEquals(item, follow);
            }

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView,
                new Dictionary<string, object>
                {
                    { "PopAudio", false },
                }));
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel,
                new Dictionary<string, object>
                {
                    { "AudioInfo", follow },
                }));
        });
    }

    public DelegateCommand<object> UnloadedCommand { get; set; }

    public DelegateCommand<object> ListViewItemMouseDownCommand { get; set; }

    private void OnMessageReceived(KeyDictionary message)
    {
        var value = message.Value;
        if (value is not null)
        {
            if (value.ContainsKey("Unsubscribe"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                return;
            }

            if (value.GetValueOrDefault("AudioLst") is List<AudioInfoModel> audioLst)
            {
                AudioInfoModel audioItem = null;
                if (AudioLst is not null)
                {
                    // The previous selection is remembered only if its url holds a string; its id
                    // is used below to find the same track in the new list.
                    audioItem = AudioLst.FirstOrDefault(x => x.IsSelected && x.url is string);
                }
                AudioLst = audioLst;
                if (AudioLst is null || AudioLst.Count == 0)
                {
                    return;
                }

                // Already recovered; keep user's choice.
                if (AudioLst.Any(x => x.IsSelected))
                {
                    return;
                }

                // Example: the old list had id 4 selected with a string url and the new list
                // contains id 4, so that entry is selected and sent; if id 4 is absent, the first
                // "eng" track whose url holds an int is used, and with none found nothing is
                // selected or sent.
                var restore = AudioLst.FirstOrDefault(x => x.id == audioItem?.id);
                if (restore is not null)
                {
                    audioItem = restore;
                }
                else
                {
                    var english = AudioLst.FirstOrDefault(x => x.lang?.Equals("eng") == true && x.url is int);
                    audioItem = (english is not null && !english.IsSelected) ? english : null;
                }

                if (audioItem is not null)
                {
                    // Marks only the chosen entry before telling the player view model to switch
                    // to it.
                    foreach (var item in AudioLst)
                    {
                        item.IsSelected = ReferenceEquals(item, audioItem);
                    }
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel,
                        new Dictionary<string, object>
                        {
                            { "AudioInfo", audioItem }
                        }));
                }
            }
        }
    }
}
