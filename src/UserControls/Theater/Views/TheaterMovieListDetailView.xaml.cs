/*
 * Movie list detail code-behind that forwards scroll changes to the view model and opens the
 * context menus of the sort and more buttons below them.
 */
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterMovieListDetailView : UserControl
{
    public TheaterMovieListDetailView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sends the event args to the view model, whose paging check reads them; ignored without the
    /// matching view model.
    /// </summary>
    private void DetailScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is TheaterMovieListDetailViewModel viewModel)
            viewModel.ScrollChangedCommand.Execute(e);
    }

    /// <summary>
    /// Shows the button's own ContextMenu anchored below it. Unlike TheaterFolderMenuHelper, it
    /// sets no DataContext or Tag on the menu. Any sender that is not a Button with a ContextMenu
    /// is ignored.
    /// </summary>
    private static void OpenContextMenuOnClick(object sender)
    {
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void SortButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenContextMenuOnClick(sender);
        // Marking the click handled stops it from bubbling further to parent elements.
        e.Handled = true;
    }

    private void MoreButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenContextMenuOnClick(sender);
        e.Handled = true;
    }
}
