/*
 * Movie list editor code-behind. The add menu button shows its own ContextMenu anchored below it,
 * and a click from another sender or from a button without a menu does nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterMovieListEditorView : UserControl
{
    public TheaterMovieListEditorView()
    {
        InitializeComponent();
    }

    private void AddMenuButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
