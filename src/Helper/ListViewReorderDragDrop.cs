/*
 * Lets the user reorder a ListView's rows by dragging them. Mouse-down records the row's data item
 * and captures the mouse. Moving past the system drag threshold starts a drag, which draws a ghost
 * row on an overlay Canvas and hides the real row. Each later move reorders the bound list live.
 * Mouse-up or loss of capture ends the drag, removing the ghost and restoring row opacity. All
 * drag state sits in static fields, so one drag and one tracked ListView exist at a time, and
 * reordering needs an ItemsSource that is a resizable, writable IList.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.Helper;

internal static class ListViewReorderDragDrop
{
    /// <summary>
    /// Window-relative position at mouse-down (GetPosition(null)); later moves are measured against
    /// it for the drag threshold.
    /// </summary>
    private static Point _startPoint;
    /// <summary>
    /// Data item (row Content) under the pointer at mouse-down; null means there is nothing to
    /// drag, and EndDrag resets it.
    /// </summary>
    private static object? _draggedItem;
    /// <summary>
    /// Only EnsureDragLayer sets this, so preparing a different ListView switches which list the
    /// other methods act on.
    /// </summary>
    private static ListView? _listView;
    private static Canvas? _dragLayer;
    private static Border? _dragGhost;
    private static bool _dragStarted;

    /// <summary>
    /// Height of the ghost row; also used to centre the ghost on the pointer and keep it inside the
    /// layer.
    /// </summary>
    private const double RowHeight = 40;

    public static void Attach(ListView listView)
    {
        EnsureDragLayer(listView);
        listView.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        listView.PreviewMouseMove += OnPreviewMouseMove;
        listView.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
        listView.LostMouseCapture += OnLostMouseCapture;
    }

    /// <summary>
    /// Returns at once when a layer already exists for this same list. Otherwise it reuses a Canvas
    /// in a Grid parent, or wraps the list in a new Grid with an overlay Canvas.
    /// </summary>
    private static void EnsureDragLayer(ListView listView)
    {
        if (_dragLayer != null && _listView == listView)
        {
            return;
        }

        // If the ListView already sits in a Grid holding a Canvas, reuse that Canvas as the drag layer.
        if (VisualTreeHelper.GetParent(listView) is Panel hostPanel
            && hostPanel is Grid alreadyWrapped
            && alreadyWrapped.Children.Count >= 2)
        {
            // Needs at least two children, and the first Canvas found becomes the layer.
            foreach (var child in alreadyWrapped.Children)
            {
                if (child is Canvas existingCanvas)
                {
                    _dragLayer = existingCanvas;
                    _listView = listView;
                    return;
                }
            }
        }

        // If the parent is not a Panel, nothing is wrapped and the static fields keep their
        // earlier values.
        if (VisualTreeHelper.GetParent(listView) is not Panel parent)
        {
            return;
        }

        var index = parent.Children.IndexOf(listView);
        if (index < 0)
        {
            return;
        }

        // Dock.Left is DockPanel's default. The list's own dock value is copied onto the wrapper
        // so the wrapper takes its place.
        var dock = Dock.Left;
        if (parent is DockPanel)
        {
            dock = DockPanel.GetDock(listView);
        }

        var layerHost = new Grid();
        // Removing at index and inserting the wrapper at the same index keeps sibling order. This
        // matters for DockPanel, where order decides layout.
        parent.Children.RemoveAt(index);
        layerHost.Children.Add(listView);

        var layer = new Canvas
        {
            IsHitTestVisible = false
        };
        // The Canvas is added after the list, so it draws above it. Because it is not hit-test
        // visible, the list keeps receiving all mouse input.
        layerHost.Children.Add(layer);

        parent.Children.Insert(index, layerHost);
        if (parent is DockPanel)
        {
            DockPanel.SetDock(layerHost, dock);
        }
        if (parent is Grid)
        {
            // The list's Grid cell and spans move to the wrapper, because the list now sits inside
            // the wrapper and its own values no longer place anything.
            Grid.SetRow(layerHost, Grid.GetRow(listView));
            Grid.SetColumn(layerHost, Grid.GetColumn(listView));
            Grid.SetRowSpan(layerHost, Grid.GetRowSpan(listView));
            Grid.SetColumnSpan(layerHost, Grid.GetColumnSpan(listView));
        }

        _dragLayer = layer;
        _listView = listView;
    }

    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        var listView = (ListView)sender;
        EnsureDragLayer(listView);
        _startPoint = e.GetPosition(null);
        _dragStarted = false;
        // The hit may land on a template part, so FindAncestor climbs to the ListViewItem. A click
        // on empty space yields null, and no capture is taken.
        _draggedItem = FindAncestor<ListViewItem>(VisualTreeHelper.HitTest(listView, e.GetPosition(listView))?.VisualHit)?.Content;
        if (_draggedItem != null)
        {
            // Capture keeps move and up events arriving even when the pointer leaves the list.
            listView.CaptureMouse();
        }
    }

    private static void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedItem == null || _listView == null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (!_dragStarted)
        {
            var position = e.GetPosition(null);
            // A drag starts once either axis reaches the system minimum. For example, with a
            // minimum of 4 on both axes, a move of 3 across and 2 down is ignored.
            if (Math.Abs(position.X - _startPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - _startPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // Only start a drag when the dragged item has a realized container in the list.
            if (FindListViewItemForContent(_listView, _draggedItem!) == null)
            {
                return;
            }

            // The flag is set before the ghost is built, so later moves skip straight to
            // positioning and reordering.
            _dragStarted = true;
            StartDragGhost(GetLayerPosition(e));
            HideDraggedItem();
        }

        // List coordinates pick the insert row, while layer coordinates place the ghost.
        var pointInList = e.GetPosition(_listView);
        var pointInLayer = GetLayerPosition(e);
        UpdateDragGhostPosition(pointInLayer);
        TryLiveReorder(pointInList);

        // Marking the preview as handled keeps the ListView's own mouse-move handling from running
        // during a drag.
        e.Handled = true;
    }

    private static void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStarted)
        {
            EndDrag();
            e.Handled = true;
        }

        // Capture is released even after a plain click. EndDrag has already cleared _dragStarted,
        // so the LostMouseCapture this raises does not end the drag twice.
        var listView = (ListView)sender;
        if (listView.IsMouseCaptured)
        {
            listView.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Covers capture taken away by something other than mouse-up, so the ghost and hidden row are
    /// not left behind.
    /// </summary>
    private static void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_dragStarted)
        {
            EndDrag();
        }
    }

    /// <summary>
    /// Moves the dragged item in the source list to the row under the pointer. Example: [A,B,C,D],
    /// dragging A over the lower half of C gives insert index 3. Because removing A shifts later
    /// items up, this becomes 2, producing [B,C,A,D].
    /// </summary>
    private static void TryLiveReorder(Point position)
    {
        if (_listView?.ItemsSource is not System.Collections.IList list || list.IsFixedSize || list.IsReadOnly || _draggedItem == null)
        {
            return;
        }

        var removeIndex = FindListIndex(list, _draggedItem);
        if (removeIndex < 0)
        {
            return;
        }

        // The index comes from listView.Items while removal uses the source list, so the two match
        // when the view shows the source in its own order.
        var insertIndex = GetInsertIndex(_listView, position);
        if (removeIndex < insertIndex)
        {
            insertIndex--;
        }

        // GetInsertIndex can return Count when the pointer is below every row. For example, with 4
        // items and index 1 dragged, 4 becomes 3 after the decrement, which appends after the
        // removal.
        insertIndex = Math.Clamp(insertIndex, 0, list.Count - 1);
        if (removeIndex == insertIndex)
        {
            return;
        }

        list.RemoveAt(removeIndex);
        list.Insert(insertIndex, _draggedItem!);
        // Layout is refreshed so the containers hold their new content before HideDraggedItem and
        // the next hit test look at them.
        _listView.UpdateLayout();
        HideDraggedItem();
    }

    private static void HideDraggedItem()
    {
        if (_listView == null || _draggedItem == null)
        {
            return;
        }

        foreach (var container in UIHelper.FindChildren<ListViewItem>(_listView))
        {
            // The item may now sit in a different container than before the move, so every
            // realized container is reset, not just the old one.
            container.Opacity = Equals(container.Content, _draggedItem) ? 0 : 1;
        }
    }

    private static void EndDrag()
    {
        CloseDragGhost();
        // Capture is not released here. Mouse-up handles that, and losing capture is what brings
        // the code here in the other case.
        RestoreItemOpacity();
        _dragStarted = false;
        _draggedItem = null;
    }

    private static void RestoreItemOpacity()
    {
        if (_listView == null)
        {
            return;
        }

        foreach (var container in UIHelper.FindChildren<ListViewItem>(_listView))
        {
            container.Opacity = 1;
        }
    }

    /// <summary>
    /// Matches by Equals, so with equal duplicates the first one is moved.
    /// </summary>
    private static int FindListIndex(System.Collections.IList list, object candidate)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (Equals(list[i], candidate))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns Items.Count when no row or no index is found. Otherwise it returns the row's index,
    /// or the next index when the pointer is below the row's midpoint. Example: a row at index 2
    /// with top 80 and height 40 has midpoint 100, so Y 105 gives 3 and Y 95 gives 2.
    /// </summary>
    private static int GetInsertIndex(ListView listView, Point position)
    {
        var item = FindListViewItem(listView, position);
        if (item?.Content == null)
        {
            return listView.Items.Count;
        }

        var index = FindItemIndex(listView, item.Content!);
        if (index < 0)
        {
            return listView.Items.Count;
        }

        var itemTop = item.TranslatePoint(new Point(0, 0), listView).Y;
        var midpoint = itemTop + item.ActualHeight / 2;
        return position.Y > midpoint ? index + 1 : index;
    }

    private static int FindItemIndex(ListView listView, object content)
    {
        if (content == null)
        {
            return -1;
        }

        var items = listView.Items;
        for (var i = 0; i < items.Count; i++)
        {
            if (Equals(items[i], content))
            {
                return i;
            }
        }

        return -1;
    }

    private static ListViewItem? FindListViewItem(ListView listView, Point position)
    {
        // Use the hit-tested row; fall back to the nearest row by Y when the hit finds none.
        var visualHit = VisualTreeHelper.HitTest(listView, position);
        if (visualHit?.VisualHit is DependencyObject dependencyObject)
        {
            var hitItem = FindAncestor<ListViewItem>(dependencyObject);
            if (hitItem != null)
            {
                return hitItem;
            }
        }

        return FindListViewItemByY(listView, position.Y);
    }

    /// <summary>
    /// The first row whose span contains y wins. Otherwise the nearest midpoint wins: with rows
    /// 0–40 and 40–80, y 100 picks the second (distance 40 against 80). Returns null when no row is
    /// visible with height.
    /// </summary>
    private static ListViewItem? FindListViewItemByY(ListView listView, double y)
    {
        ListViewItem? best = null;
        var bestDistance = double.MaxValue;

        foreach (var item in UIHelper.FindChildren<ListViewItem>(listView))
        {
            if (!item.IsVisible || item.ActualHeight <= 0)
            {
                continue;
            }

            var itemTop = item.TranslatePoint(new Point(0, 0), listView).Y;
            var itemBottom = itemTop + item.ActualHeight;
            if (y >= itemTop && y <= itemBottom)
            {
                return item;
            }

            var itemMid = itemTop + item.ActualHeight / 2;
            var distance = Math.Abs(y - itemMid);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = item;
            }
        }

        return best;
    }

    /// <summary>
    /// Finds only realized containers, so an item without a container cannot start a drag.
    /// </summary>
    private static ListViewItem? FindListViewItemForContent(ListView listView, object content)
    {
        if (content == null)
        {
            return null;
        }

        foreach (var item in UIHelper.FindChildren<ListViewItem>(listView))
        {
            if (Equals(item.Content, content))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// The start element itself counts as a match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Falls back to list coordinates when no layer could be found or created.
    /// </summary>
    private static Point GetLayerPosition(MouseEventArgs e)
    {
        if (_dragLayer == null)
        {
            return e.GetPosition(_listView);
        }

        return e.GetPosition(_dragLayer);
    }

    private static void StartDragGhost(Point positionInLayer)
    {
        if (_dragLayer == null || _draggedItem == null)
        {
            return;
        }

        // Any earlier ghost is removed first so only one is ever on the layer. Without a layer no
        // ghost appears, but reordering still runs.
        CloseDragGhost();
        _dragGhost = CreateRowGhost(GetItemDisplayText(_draggedItem), GetLayerWidth());

        _dragLayer.Children.Add(_dragGhost);
        UpdateDragGhostPosition(positionInLayer);
    }

    // Row ghost: list background, bold name, sort icon and a bottom divider.
    private static Border CreateRowGhost(string text, double width)
    {
        var content = new Grid
        {
            Height = RowHeight
        };

        var label = new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = GetListForegroundBrush()
        };

        var icon = new Image
        {
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/Setting/Sort.png", UriKind.Absolute))
        };

        var divider = new Rectangle
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Bottom,
            Fill = GetRowDividerBrush()
        };

        content.Children.Add(label);
        content.Children.Add(icon);
        content.Children.Add(divider);

        var inner = new Border
        {
            Padding = new Thickness(24, 0, 24, 0),
            Background = Brushes.Transparent,
            Child = content
        };

        // Not hit-test visible, so the ghost never takes the hit tests that FindListViewItem makes
        // on the list.
        return new Border
        {
            Width = width,
            Height = RowHeight,
            Background = GetListBackgroundBrush(),
            Child = inner,
            IsHitTestVisible = false
        };
    }

    private static Brush GetListBackgroundBrush() =>  _listView?.Background ?? Brushes.Transparent;

    /// <summary>
    /// Tries the list's Foreground first, then the app resource, then the system control-text
    /// brush.
    /// </summary>
    private static Brush GetListForegroundBrush()
    {
        if (_listView?.Foreground is { } foreground)
            return foreground;

        if (Application.Current?.TryFindResource("TextBlock.Dynamic.87%.Foreground") is Brush dynamic)
            return dynamic;

        return SystemColors.ControlTextBrush;
    }

    private static Brush GetRowDividerBrush()
    {
        if (Application.Current?.TryFindResource("Rectangle.Dynamic.Fill") is Brush dynamic)
            return dynamic;

        if (Application.Current?.TryFindResource("TextBlock.Dynamic.10%.Foreground") is Brush dynamicAlt)
            return dynamicAlt;

        // Last fallback is a mid-gray with alpha 0x33, about 20% opacity.
        return new SolidColorBrush(Color.FromArgb(0x33, 0x80, 0x80, 0x80));
    }

    private static double GetLayerWidth()
    {
        if (_dragLayer != null && _dragLayer.ActualWidth > 0)
        {
            return _dragLayer.ActualWidth;
        }

        if (_listView != null && _listView.ActualWidth > 0)
        {
            return _listView.ActualWidth;
        }

        // A fixed width of 500 is used when neither the layer nor the list has been measured yet.
        return 500;
    }

    private static void UpdateDragGhostPosition(Point positionInLayer)
    {
        if (_dragGhost == null || _dragLayer == null)
        {
            return;
        }

        var width = GetLayerWidth();
        var layerHeight = _dragLayer.ActualHeight > 0 ? _dragLayer.ActualHeight : (_listView?.ActualHeight ?? 0);
        var maxTop = Math.Max(0, layerHeight - RowHeight);

        _dragGhost.Width = width;
        Canvas.SetLeft(_dragGhost, 0);
        // Centres the ghost on the pointer and clamps it inside the layer. With layer height 300,
        // Y 10 gives top 0 (from −10), and Y 295 gives 260 (from 275).
        Canvas.SetTop(_dragGhost, Math.Clamp(positionInLayer.Y - RowHeight / 2, 0, maxTop));
    }

    /// <summary>
    /// Removes only the ghost from the layer.
    /// </summary>
    private static void CloseDragGhost()
    {
        if (_dragLayer != null && _dragGhost != null)
        {
            _dragLayer.Children.Remove(_dragGhost);
        }

        // The field is cleared even when there was no layer to remove the ghost from.
        _dragGhost = null;
    }

    private static string GetItemDisplayText(object item)
    {
        if (item is KeyValuePair<string, string> pair)
        {
            return pair.Key;
        }

        foreach (var propertyName in new[] { "Name", "Key" })
        {
            // Reads a non-empty string Name, then Key, by reflection. For example, an object with
            // Name "" and Key "x" shows "x".
            if (item.GetType().GetProperty(propertyName)?.GetValue(item) is string value && !string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        return item.ToString() ?? string.Empty;
    }
}
