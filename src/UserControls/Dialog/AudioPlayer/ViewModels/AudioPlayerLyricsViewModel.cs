/*
 * Backs the audio player's lyrics dialog and talks to its view only through MessageSentEvent
 * messages on the Prism event aggregator. It listens for messages keyed to itself and closes the
 * dialog with ButtonResult.No when one carries "RequestClose". A second after opening it sends the
 * view an "Owner" message, and on closing it sends "Unsubscribe". The player model comes from
 * App.GlobalVariable unless it is set first.
 */
using ObroLio.Resources.Models;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.UserControls.Dialog.AudioPlayer.Views;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using PlayerAudioModel = ObroLio.Resources.Models.PlayerAudioModel;

namespace ObroLio.Resources.UserControls.Dialog.AudioPlayer.ViewModels;

class AudioPlayerLyricsViewModel : BindableBase, IDialogAware
{
    private PlayerAudioModel _audioPlayer;
    private readonly IEventAggregator _eventAggregator;

    public string Title { get; set; } = string.Empty;

    public AudioPlayerLyricsViewModel(IEventAggregator eventAggregator)
    {
        _eventAggregator = eventAggregator;
        // The filter passes only messages keyed to this view model, and
        // keepSubscriberReferenceAlive false makes Prism hold the handler weakly.
        _eventAggregator.GetEvent<MessageSentEvent>()
            .Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.AudioPlayerLyricsViewModel));
    }

    public PlayerAudioModel AudioPlayer {
        // The first read copies the global player into the field, and later reads return that
        // field.
        get => _audioPlayer ??= App.GlobalVariable.AudioPlayer;
        set => SetProperty(ref _audioPlayer, value);
    }

    public event Action<IDialogResult> RequestClose;
    public bool CanCloseDialog() => true;

    public void OnDialogClosed() => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerLyricsView, new Dictionary<string, object>
        {
            { "Unsubscribe", null },
        }));

    public async void OnDialogOpened(IDialogParameters parameters)
    {
        // The caller gets control back at this await, so the "Owner" message goes out one second
        // after opening returns.
        await Task.Delay(1000);
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerLyricsView, new Dictionary<string, object>
        {
            { "Owner", null },
        }));
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        var msg = message.Value;
        // A message with no dictionary is ignored.
        if (msg is null) return;

        if (msg.ContainsKey("RequestClose"))
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        }
    }
}
