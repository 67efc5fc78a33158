/*
 * Drives the colour dialog. Live colour changes are published to the subtitle font settings view
 * model, and confirming closes the dialog with the chosen colour. Both carry one entry keyed by
 * the Title from the opening parameters, with the colour as an ARGB hex string. Opening seeds
 * SelectedBrush from the "Color" parameter after SubtitleAppearanceRules resolves it.
 */
using System.Windows.Media;

using ObroLio.Resources.Helper;
using ObroLio.Resources.Extensions;

using HandyControl.Data;

using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.VlcPlayer.Dialog.ViewModels;

internal class ColorPickerViewModel : BindableBase, IDialogAware
{
    private readonly IEventAggregator _eventAggregator;
    private SolidColorBrush _selectedBrush = Brushes.White;

    public string? Title { get; set; }

    public ColorPickerViewModel(IEventAggregator eventAggregator)
    {
        _eventAggregator = eventAggregator;

        ColorPickerSelectedColorChangedCommand = new DelegateCommand<object?>(p =>
        {
            // Without a picker event, for example with a null parameter, the colour falls back to
            // SelectedBrush.
            var color = p is FunctionEventArgs<Color> args ? args.Info : SelectedBrush.Color;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new KeyDictionary(PrismManager.SubtitleFontSettingsViewModel, new(1)
                {
                    { Title??"", ToHex(color) }
                }));
        });

        // Cancelling closes with No and no parameters, and colours already published by live
        // changes are not taken back.
        ColorPickerCanceledCommand = new DelegateCommand<object?>(p =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        });

        ColorPickerConfirmedCommand = new DelegateCommand<object?>(p =>
        {
            var color = p is FunctionEventArgs<Color> args ? args.Info : SelectedBrush.Color;
            var dialogParameters = new DialogParameters
            {
                { Title ?? "", ToHex(color) }
            };
            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, dialogParameters));
        });
    }

    public SolidColorBrush SelectedBrush
    {
        get => _selectedBrush;
        set => SetProperty(ref _selectedBrush, value);
    }

    public DelegateCommand<object?> ColorPickerSelectedColorChangedCommand { get; set; }
    public DelegateCommand<object?> ColorPickerCanceledCommand { get; set; }

    public DelegateCommand<object?> ColorPickerConfirmedCommand { get; set; }

    /// <summary>
    /// Alpha comes first, with two uppercase hex digits per channel: A=255, R=0, G=128, B=255 gives
    /// "#FF0080FF".
    /// </summary>
    private static string ToHex(Color color) =>
        $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        Title = parameters.GetValue<string>("Title");
        // The comparison is ordinal, so only the exact casing "Background" counts.
        var isBackgroundTitle = string.Equals(Title, "Background", StringComparison.Ordinal);
        var rawColor = parameters.ContainsKey("Color")
            ? parameters.GetValue<string>("Color")
            : string.Empty;
        var resolvedHex = SubtitleAppearanceRules.ResolveColorPickerInitialHex(rawColor, isBackgroundTitle);
        // If the resolved string does not convert to a Color, SelectedBrush keeps its previous
        // value, which is white on a fresh instance.
        if (ColorConverter.ConvertFromString(resolvedHex) is Color color)
        {
            SelectedBrush = new SolidColorBrush(color);
        }
    }

    public event Action<IDialogResult>? RequestClose;
}
