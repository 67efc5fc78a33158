/*
 * Gives folder context menus the hosting view's data, because a ContextMenu opens in a separate
 * popup tree and does not inherit it. OpenContextMenu shows a button's menu below it and copies
 * the button's Tag. PrepareItemContextMenu runs when a menu opens and sets Tag to its target's
 * DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views;

internal static class TheaterFolderMenuHelper
{
    public static void OpenContextMenu(object sender)
    {
        if (sender is not Button button || button.ContextMenu is not { } menu)
            return;

        var host = FindAncestor<UserControl>(button);
        menu.DataContext = host?.DataContext;
        menu.Tag = button.Tag;
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    public static void PrepareItemContextMenu(object sender)
    {
        if (sender is not ContextMenu { PlacementTarget: FrameworkElement target } menu)
            return;

        var host = FindAncestor<UserControl>(target);
        menu.DataContext = host?.DataContext;
        menu.Tag = target.DataContext;
    }

    /// <summary>
    /// Walks up visual parents from current, starting with current itself, and returns the first T
    /// it meets; returns null on null input or on reaching the root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match)
                return match;
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
