/*
 * Lets the user step the audio delay up or down by one from a dialog. It starts from the "value"
 * parameter, and each step is published at once to the player view model under "AudioDelay". The
 * player therefore follows live, and closing, which returns No, has nothing left to send.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Extensions;

using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.VlcPlayer.Dialog.ViewModels;

internal class PlayerAudioDelayViewModel : BindableBase, IDialogAware
{
    private readonly IEventAggregator _eventAggregator;
    private int _audioDelaySecond;

    public PlayerAudioDelayViewModel(IEventAggregator eventAggregator)
    {
        _eventAggregator = eventAggregator;

        CloseCommand = new DelegateCommand<object?>(p =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        });

        AudioDelayCommand = new DelegateCommand<object?>(p =>
        {
            // Any parameter other than "Increase" decrements, and there is no lower or upper
            // bound, so the delay can go negative: 0 becomes -1 after one decrease.
            if (p.Equals("Increase"))
            {
                AudioDelaySecond++;
            }
            else
            {
                AudioDelaySecond--;
            }
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new KeyDictionary(PrismManager.PlayerViewModel, new (1)
                {
                    {"AudioDelay", AudioDelaySecond },
                }));
        });
    }

    public string? Title { get; set; }

    public int AudioDelaySecond
    {
        get => _audioDelaySecond;
        set => SetProperty(ref _audioDelaySecond, value);
    }

    public DelegateCommand<object?> CloseCommand { get; set; }
    public DelegateCommand<object?> AudioDelayCommand { get; set; }

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Replaces the delay without publishing it; only the command publishes.
        AudioDelaySecond = parameters.GetValue<int>("value");
    }

    public event Action<IDialogResult>? RequestClose;

}
