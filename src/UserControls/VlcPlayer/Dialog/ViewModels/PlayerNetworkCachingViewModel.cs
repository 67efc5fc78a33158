/*
 * Steps the network caching value by one between 0 and 60 from a dialog. It starts from the
 * "value" parameter and publishes the result to the player view model under "NetworkCaching" after
 * every command.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Extensions;

using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.VlcPlayer.Dialog.ViewModels;

internal class PlayerNetworkCachingViewModel : BindableBase, IDialogAware
{
    private readonly IEventAggregator _eventAggregator;
    private uint _networkCachingSecond;

    public PlayerNetworkCachingViewModel(IEventAggregator eventAggregator)
    {
        _eventAggregator = eventAggregator;

        CloseCommand = new DelegateCommand<object?>(p =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        });

        NetworkCachingCommand = new DelegateCommand<object?>(p =>
        {
            // The value is unsigned, so only the upper bound matters here; if the dialog opened
            // above 60, say at 90, the command changes and publishes nothing.
            if (NetworkCachingSecond >= 0 && NetworkCachingSecond <= 60)
            {
                // At a limit the step is skipped but the unchanged value is still published, so
                // Increase at 60 sends 60 again. The Decrease guard keeps 0 from wrapping to
                // 4294967295.
                if (p.Equals("Increase") && NetworkCachingSecond >= 0 && NetworkCachingSecond < 60)
                    NetworkCachingSecond++;
                else if (p.Equals("Decrease") && NetworkCachingSecond > 0 && NetworkCachingSecond <= 60)
                    NetworkCachingSecond--;

                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.PlayerViewModel, new(1)
                    {
                        { "NetworkCaching", NetworkCachingSecond },
                    }));
            }
        });
    }

    public string? Title { get; set; }

    public uint NetworkCachingSecond
    {
        get => _networkCachingSecond;
        set => SetProperty(ref _networkCachingSecond, value);
    }


    public DelegateCommand<object?> CloseCommand { get; set; }
    public DelegateCommand<object?> NetworkCachingCommand { get; set; }

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
        
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Sets the starting value without publishing it.
        NetworkCachingSecond = parameters.GetValue<uint>("value");
    }

    public event Action<IDialogResult>? RequestClose;
}
