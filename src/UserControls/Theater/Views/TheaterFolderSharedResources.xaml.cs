/*
 * Code-behind for a shared resource dictionary that routes folder menus through
 * TheaterFolderMenuHelper: a more-button click opens its menu and is marked handled, and each item
 * menu gets its data when it opens.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterFolderSharedResources : ResourceDictionary
{
    public TheaterFolderSharedResources()
    {
        InitializeComponent();
    }

    private void FolderItemMoreButton_OnClick(object sender, RoutedEventArgs e)
    {
        TheaterFolderMenuHelper.OpenContextMenu(sender);
        e.Handled = true;
    }

    private void FolderItemContextMenu_OnOpened(object sender, RoutedEventArgs e)
    {
        TheaterFolderMenuHelper.PrepareItemContextMenu(sender);
    }
}
