/*
 * Lets the user reorder favorite cards by pressing and dragging. The item is moved in the view
 * model live while a bitmap snapshot follows the pointer. A press on a card captures the mouse and
 * starts a long-press timer. Holding turns on edit mode, moving past the system drag distance
 * starts a drag, and releasing without a drag sends an item click in edit mode. During a drag,
 * hovering over another card calls MoveItem and re-finds the item's element, which stays hidden
 * behind the preview. EndDrag and ResetDragState restore opacity, capture, cursor and the shared
 * press fields.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Controls;
using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views
{
    /// <summary>
    /// This editor uses a live reorder preview inside the drag layer.
    /// </summary>
    public partial class TheaterFavoriteEditorView : UserControl
    {
        /// <summary>
        /// A press held this long without becoming a drag counts as a long press.
        /// </summary>
        private const int LongPressMilliseconds = 280;

        /// <summary>
        /// In window coordinates, compared with later moves to test the drag threshold.
        /// </summary>
        private Point _pressPoint;
        /// <summary>
        /// Offset of the press inside the pressed element, so the preview keeps that same spot
        /// under the pointer.
        /// </summary>
        private Point _grabOffset;
        /// <summary>
        /// Set only once StartDrag has made a snapshot; moves before that only test the threshold.
        /// </summary>
        private bool _dragStarted;
        /// <summary>
        /// True from button-down until ResetDragState.
        /// </summary>
        private bool _pressActive;
        /// <summary>
        /// Stops the button-up after a long press from counting as a click.
        /// </summary>
        private bool _longPressTriggered;
        /// <summary>
        /// The element hidden during the drag. It is re-resolved after edit mode turns on and after
        /// each move, so it points at whatever is currently showing the item.
        /// </summary>
        private FrameworkElement? _sourceCard;
        private TheaterFavoriteDisplayModel? _draggedItem;
        private DispatcherTimer? _longPressTimer;
        /// <summary>
        /// Index last moved to, or -1. Repeated moves onto the same target slot are ignored.
        /// </summary>
        private int _lastHoverIndex = -1;

        public TheaterFavoriteEditorView()
        {
            InitializeComponent();

            // Preview (tunneling) events let the drag logic see a press before the child controls
            // handle it.
            DragHost.PreviewMouseLeftButtonDown += OnDragHostPreviewMouseLeftButtonDown;
            DragHost.PreviewMouseMove += OnDragHostPreviewMouseMove;
            DragHost.PreviewMouseLeftButtonUp += OnDragHostPreviewMouseLeftButtonUp;
            DragHost.LostMouseCapture += OnDragHostLostMouseCapture;
        }

        private TheaterFavoriteEditorViewModel? ViewModel => DataContext as TheaterFavoriteEditorViewModel;

        private void EditorScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Live reordering can change the layout and raise ScrollChanged; during a drag these
            // changes are not forwarded.
            if (_dragStarted)
            {
                return;
            }

            ViewModel?.ScrollChangedCommand.Execute(e);
        }

        private void OnDragHostLostMouseCapture(object sender, MouseEventArgs e)
        {
            // Capture can be lost without a button-up, for example on a focus change. Ending the
            // drag here makes the hidden poster visible again and removes the preview.
            if (_dragStarted)
            {
                EndDrag();
            }
        }

        private void OnDragHostPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || ViewModel == null)
            {
                return;
            }

            // A press that does not land on an element bound to a favorite gets normal handling.
            var sourceCard = FindCard(e.OriginalSource as DependencyObject);
            if (sourceCard?.DataContext is not TheaterFavoriteDisplayModel draggedItem)
            {
                return;
            }

            // The poster border is preferred, so the snapshot and the hiding apply to the poster
            // rather than the whole card.
            _sourceCard = FindPosterVisual(sourceCard) ?? sourceCard;
            _draggedItem = draggedItem;
            _pressPoint = e.GetPosition(null);
            _grabOffset = e.GetPosition(_sourceCard);
            _dragStarted = false;
            _pressActive = true;
            _longPressTriggered = false;
            _lastHoverIndex = -1;

            // Capture keeps move and up events arriving after the pointer leaves the host. Marking
            // the event handled keeps children from acting on the press.
            DragHost.CaptureMouse();
            e.Handled = true;

            // Any timer left from an earlier press is stopped before a new one replaces it.
            _longPressTimer?.Stop();
            _longPressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(LongPressMilliseconds),
            };
            _longPressTimer.Tick += (_, _) =>
            {
                // The timer fires once. The tick does nothing if a drag already began or the press
                // has ended.
                _longPressTimer?.Stop();
                if (_dragStarted || ViewModel == null || !_pressActive)
                {
                    return;
                }

                _longPressTriggered = true;
                // Outside edit mode, a long press enters edit mode and capture is taken again if
                // it was lost; inside edit mode it only hides the move hint.
                if (!ViewModel.IsEditing)
                {
                    ViewModel.ToggleEditCommand.Execute();
                    EnsureMouseCapture();
                }
                else
                {
                    ViewModel.HideMoveHint();
                }
            };
            _longPressTimer.Start();
        }

        private void OnDragHostPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_pressActive || _sourceCard == null || _draggedItem == null || ViewModel == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var currentPoint = e.GetPosition(null);
            // Example: with both system distances at 4 pixels, a move of (3, 2) from the press
            // stays a possible click, while (5, 0) starts a drag.
            var delta = _pressPoint - currentPoint;

            if (!_dragStarted)
            {
                if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    return;
                }

                _longPressTimer?.Stop();

                // Dragging outside edit mode first enters edit mode. The item's element is then
                // looked up again, because the element under the earlier press may no longer be
                // the one showing the item.
                if (!ViewModel.IsEditing)
                {
                    ViewModel.ToggleEditCommand.Execute();
                    EnsureMouseCapture();

                    var refreshedCard = FindContainerForItem(_draggedItem);
                    if (refreshedCard != null)
                    {
                        _sourceCard = FindPosterVisual(refreshedCard) ?? FindCard(refreshedCard) ?? _sourceCard;
                    }
                }

                // StartDrag can give up on a zero-size element or a failed snapshot. _dragStarted
                // then stays false, and the check below skips this move.
                StartDrag(_sourceCard);
            }

            if (!_dragStarted)
            {
                return;
            }

            // The preview is placed in DragLayer coordinates, while hit-testing for the reorder
            // uses MediaItemsControl coordinates.
            UpdatePreviewPosition(e.GetPosition(DragLayer));
            TryLiveReorder(e.GetPosition(MediaItemsControl));
            e.Handled = true;
        }

        private void OnDragHostPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A button-up with no press from this control is left alone.
            if (!_pressActive && !_dragStarted)
            {
                return;
            }

            _longPressTimer?.Stop();

            if (!_dragStarted)
            {
                // Only a plain tap in edit mode counts as an item click; a long press or a tap
                // outside edit mode just ends the press.
                if (_pressActive && !_longPressTriggered && _draggedItem != null && ViewModel?.IsEditing == true)
                {
                    ViewModel.ItemClickCommand.Execute(_draggedItem);
                }

                ReleasePressCapture();
                ResetDragState();
                e.Handled = true;
                return;
            }

            EndDrag();
            e.Handled = true;
        }

        /// <summary>
        /// Hides the real poster and shows a slightly enlarged snapshot of it in DragPreview. If no
        /// bitmap can be made, _dragStarted is cleared again and the element stays visible.
        /// </summary>
        private void StartDrag(FrameworkElement card)
        {
            if (ViewModel == null || _draggedItem == null)
            {
                return;
            }

            var visualSource = FindPosterVisual(card) ?? card;
            // An element that has not been laid out gets one layout pass. If it still has no size,
            // no drag starts, but the press stays active.
            if (visualSource.ActualWidth <= 0 || visualSource.ActualHeight <= 0)
            {
                visualSource.UpdateLayout();
            }

            if (visualSource.ActualWidth <= 0 || visualSource.ActualHeight <= 0)
            {
                return;
            }

            _dragStarted = true;
            _sourceCard = visualSource;
            ViewModel.HideMoveHint();
            _lastHoverIndex = ViewModel.Items.IndexOf(_draggedItem);

            var width = Math.Max(visualSource.ActualWidth, 1d);
            var height = Math.Max(visualSource.ActualHeight, 1d);
            var bitmap = CaptureCardBitmap(visualSource, width, height);
            if (bitmap == null)
            {
                _dragStarted = false;
                return;
            }

            // Hidden rather than removed, so it keeps its slot in the layout while the preview
            // stands in for it.
            visualSource.Opacity = 0;

            DragPreview.Width = width;
            DragPreview.Height = height;
            // A radius of 10 with a matching clip rounds the preview. The 1.04 scale about the
            // center shows a 200×300 poster at 208×312.
            DragPreview.CornerRadius = new CornerRadius(10);
            DragPreview.Clip = new RectangleGeometry(new Rect(0, 0, width, height), 10, 10);
            DragPreview.BorderThickness = new Thickness(0);
            DragPreview.RenderTransformOrigin = new Point(0.5, 0.5);
            DragPreview.RenderTransform = new ScaleTransform(1.04, 1.04);
            DragPreviewImage.Source = bitmap;
            DragPreview.Visibility = Visibility.Visible;

            EnsureMouseCapture();
            Mouse.OverrideCursor = Cursors.Hand;
            // Places the preview at once instead of waiting for the next move.
            UpdatePreviewPosition(Mouse.GetPosition(DragLayer));
        }

        /// <summary>
        /// Moves the dragged item to the slot under the pointer. Example: dragging item 2 over item
        /// 5 calls MoveItem(2, 5) and records 5, so hovering the same slot again does nothing.
        /// </summary>
        private void TryLiveReorder(Point posInItems)
        {
            if (ViewModel == null || _draggedItem == null)
            {
                return;
            }

            var hovered = FindItemAt(MediaItemsControl, posInItems);
            if (hovered == null)
            {
                return;
            }

            var from = ViewModel.Items.IndexOf(_draggedItem);
            var to = ViewModel.Items.IndexOf(hovered);
            if (from < 0 || to < 0 || from == to || to == _lastHoverIndex)
            {
                return;
            }

            // The old element is shown again before the move, and whichever element holds the item
            // afterwards is hidden. This way no other card is left invisible.
            if (_sourceCard != null)
            {
                _sourceCard.Opacity = 1;
            }

            ViewModel.MoveItem(from, to);
            _lastHoverIndex = to;

            // Forces layout so the item's element reflects its new position before it is looked
            // up.
            MediaItemsControl.UpdateLayout();
            var refreshedCard = FindContainerForItem(_draggedItem);
            if (refreshedCard != null)
            {
                _sourceCard = FindPosterVisual(refreshedCard) ?? FindCard(refreshedCard) ?? _sourceCard;
            }

            if (_sourceCard != null)
            {
                _sourceCard.Opacity = 0;
            }
        }

        private void UpdatePreviewPosition(Point posInLayer)
        {
            // Example: pressing 30,40 into a card and moving to 200,300 puts the preview's corner
            // at 170,260.
            Canvas.SetLeft(DragPreview, posInLayer.X - _grabOffset.X);
            Canvas.SetTop(DragPreview, posInLayer.Y - _grabOffset.Y);
        }

        private void EndDrag()
        {
            if (_sourceCard != null)
            {
                _sourceCard.Opacity = 1;
            }

            // Both the tracked element and the item's current poster are made visible, in case the
            // two differ after moves.
            if (_draggedItem != null)
            {
                var card = FindContainerForItem(_draggedItem);
                var posterVisual = card == null ? null : FindPosterVisual(card);
                if (posterVisual != null)
                {
                    posterVisual.Opacity = 1;
                }
            }

            // The image, transform and clip are cleared; the next StartDrag sets them again.
            DragPreview.Visibility = Visibility.Collapsed;
            DragPreviewImage.Source = null;
            DragPreview.RenderTransform = null;
            DragPreview.Clip = null;

            ReleasePressCapture();
            Mouse.OverrideCursor = null;
            ResetDragState();
        }

        /// <summary>
        /// Clears all per-press fields. This also runs after a tap that never became a drag.
        /// </summary>
        private void ResetDragState()
        {
            _longPressTimer?.Stop();
            _dragStarted = false;
            _pressActive = false;
            _longPressTriggered = false;
            _sourceCard = null;
            _draggedItem = null;
            _lastHoverIndex = -1;
        }

        private void EnsureMouseCapture()
        {
            if (!DragHost.IsMouseCaptured)
            {
                DragHost.CaptureMouse();
            }
        }

        private void ReleasePressCapture()
        {
            if (DragHost.IsMouseCaptured)
            {
                DragHost.ReleaseMouseCapture();
            }
        }

        private FrameworkElement? FindContainerForItem(TheaterFavoriteDisplayModel item)
        {
            return MediaItemsControl.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
        }

        /// <summary>
        /// Returns the element itself if it is a poster border, otherwise the first poster border
        /// found depth-first below it, or null.
        /// </summary>
        private static FrameworkElement? FindPosterVisual(DependencyObject? start)
        {
            if (start is TheaterPosterBorder posterBorder)
            {
                return posterBorder;
            }

            return start is FrameworkElement container ? FindDescendant<TheaterPosterBorder>(container) : null;
        }

        /// <summary>
        /// Renders the element through a VisualBrush at its own DPI. For example, 100×150 at a
        /// scale of 1.5 gives a 150×225 pixel bitmap. Any exception returns null, which cancels the
        /// drag start.
        /// </summary>
        private static BitmapSource? CaptureCardBitmap(FrameworkElement card, double width, double height)
        {
            try
            {
                card.UpdateLayout();
                var dpi = VisualTreeHelper.GetDpi(card);
                var pixelWidth = Math.Max(1, (int)Math.Ceiling(width * dpi.DpiScaleX));
                var pixelHeight = Math.Max(1, (int)Math.Ceiling(height * dpi.DpiScaleY));

                var drawingVisual = new DrawingVisual();
                using (var dc = drawingVisual.RenderOpen())
                {
                    // An absolute viewbox and viewport of the layout size draw the element at its
                    // own size from its top-left corner, without stretching.
                    var brush = new VisualBrush(card)
                    {
                        Stretch = Stretch.None,
                        AlignmentX = AlignmentX.Left,
                        AlignmentY = AlignmentY.Top,
                        AutoLayoutContent = false,
                        Viewbox = new Rect(0, 0, width, height),
                        ViewboxUnits = BrushMappingMode.Absolute,
                        Viewport = new Rect(0, 0, width, height),
                        ViewportUnits = BrushMappingMode.Absolute
                    };

                    dc.DrawRectangle(brush, null, new Rect(0, 0, width, height));
                }

                var renderTarget = new RenderTargetBitmap(
                    pixelWidth,
                    pixelHeight,
                    dpi.PixelsPerInchX,
                    dpi.PixelsPerInchY,
                    PixelFormats.Pbgra32);

                renderTarget.Render(drawingVisual);
                renderTarget.Freeze();
                return renderTarget;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks up from the hit element and stops at the first ItemsControl or ScrollViewer. A
        /// poster border, or a Border named FavoriteCardRoot, whose DataContext is a favorite is
        /// returned at once. Otherwise it returns the nearest element whose DataContext is a
        /// favorite, or null.
        /// </summary>
        private static FrameworkElement? FindCard(DependencyObject? start)
        {
            var current = start;
            FrameworkElement? fallback = null;
            while (current != null && current is not ItemsControl && current is not ScrollViewer)
            {
                if (current is FrameworkElement element && element.DataContext is TheaterFavoriteDisplayModel)
                {
                    if (current is TheaterPosterBorder)
                    {
                        return element;
                    }

                    if (current is Border border && border.Name == "FavoriteCardRoot")
                    {
                        return element;
                    }

                    if (current is Border and not TheaterPosterBorder)
                    {
                        fallback ??= element;
                    }
                    else
                    {
                        fallback ??= element;
                    }
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return fallback;
        }

        /// <summary>
        /// Hit-tests at the point and walks up to the first element whose DataContext is a
        /// favorite, stopping at an ItemsControl. Empty space returns null.
        /// </summary>
        private static TheaterFavoriteDisplayModel? FindItemAt(ItemsControl itemsControl, Point pos)
        {
            if (itemsControl.InputHitTest(pos) is not DependencyObject hit)
            {
                return null;
            }

            for (var current = hit; current != null && current is not ItemsControl; current = VisualTreeHelper.GetParent(current))
            {
                if (current is FrameworkElement fe && fe.DataContext is TheaterFavoriteDisplayModel model)
                {
                    return model;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first search that takes children in order and returns the first match or null. The
        /// parent itself is never tested.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject parent) where T : DependencyObject
        {
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                {
                    return match;
                }

                var nested = FindDescendant<T>(child);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }
    }
}
