/*
 * Opens a button's context menu just below the button, but only after the detail view model agrees
 * to prepare the menu.
 */
using ObroLio.Resources.UserControls.Theater.ViewModels;

using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ObroLio.Resources.UserControls.Theater.Views;

internal static class TheaterDetailMoreMenuHelper
{
    public static async void OpenMoreMenu(object sender)
    {
        if (sender is not Button button)
        {
            return;
        }

        if (button.DataContext is not TheaterDetailViewModelBase viewModel)
        {
            return;
        }

        // A false result here, or any of the other checks failing, leaves the menu closed; the
        // method is async void, so callers cannot await it.
        if (!await viewModel.PrepareMoreMenuAsync())
        {
            return;
        }

        if (button.ContextMenu == null)
        {
            return;
        }

        OpenBelow(button);
    }

    internal static void OpenBelow(Button button)
    {
        var menu = button.ContextMenu;
        if (menu == null) return;
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }
}
