using System.Windows.Controls;
using System.Windows.Media;
using ObroLio.Resources.UserControls.VlcPlayer.Dialog.ViewModels;

namespace ObroLio.Resources.UserControls.VlcPlayer.Dialog.Views;

/// <summary>
///     Interaction logic for ColorPickerView.xaml
/// </summary>
public partial class ColorPickerView : UserControl
{
    /// <summary>
    /// Builds the colour picker dialog view from its XAML.
    /// </summary>
    public ColorPickerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A picked swatch becomes the selected brush and is previewed at once; the commands read the
    /// colour from SelectedBrush when they get no picker event.
    /// </summary>
    private void LstSwatches_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ColorPickerViewModel vm && LstSwatches.SelectedItem is SolidColorBrush brush)
        {
            vm.SelectedBrush = brush;
            vm.ColorPickerSelectedColorChangedCommand.Execute(null);
        }
    }
}
