/*
 * Turns a horizontal ScrollViewer into a drag-to-scroll strip. A left press captures the mouse,
 * horizontal movement past a small threshold scrolls the content, and a release without a drag
 * replays a click on the button under the press. Wheel input never scrolls the strip and is handed
 * to the nearest vertically scrolling ancestor. The range that clamps drags is cached, filled on
 * layout, recomputed on each press and cleared by InvalidateContentLayout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ObroLio.Resources.UserControls.Theater.Controls
{
    public class TheaterSectionScrollViewer : ScrollViewer
    {
        /// <summary>
        /// Distance in device-independent pixels the pointer must move on an axis before the press
        /// counts as a drag or a vertical cancel.
        /// </summary>
        private const double DragThreshold = 4;
        private Point _dragStart;
        private double _pressStartOffset;
        private bool _isDragging;
        private bool _mouseDownActive;
        /// <summary>
        /// Element hit by the press, used to replay a click when no drag happened.
        /// </summary>
        private DependencyObject? _pressSource;
        private double _cachedScrollRange;

        public TheaterSectionScrollViewer()
        {
            // The horizontal bar is hidden rather than disabled, so HorizontalOffset can still
            // change.
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            HorizontalContentAlignment = HorizontalAlignment.Left;
            VerticalContentAlignment = VerticalAlignment.Top;
            PanningMode = PanningMode.None;
            CanContentScroll = false;
            Focusable = false;
            AllowDrop = false;
            IsManipulationEnabled = false;

            PreviewMouseWheel += OnPreviewMouseWheel;
            PreviewMouseDown += OnPreviewMouseDown;
            PreviewMouseMove += OnPreviewMouseMove;
            PreviewMouseUp += OnPreviewMouseUp;
            QueryCursor += OnQueryCursor;
            LostMouseCapture += OnLostMouseCapture;
            LayoutUpdated += OnLayoutUpdated;
        }

        private void OnLayoutUpdated(object? sender, EventArgs e)
        {
            // Fills the cache only while it is empty, so later layout passes do not overwrite a
            // range set by RefreshScrollRange.
            if (_cachedScrollRange <= 0.01 && ScrollableWidth > 0)
            {
                _cachedScrollRange = ScrollableWidth;
            }
        }

        internal void InvalidateContentLayout()
        {
            // A zero cache lets the next layout pass or press recompute the range after the
            // content changes.
            _cachedScrollRange = 0;
            InvalidateMeasure();
            InvalidateArrange();
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollParentVertically(this, e);
            // The event is always marked handled, so this viewer never scrolls on the wheel
            // itself, even when no vertical parent exists.
            e.Handled = true;
        }

        public static void ScrollParentVertically(DependencyObject start, MouseWheelEventArgs e)
        {
            ScrollViewer? parent = FindVerticalScrollParent(start);
            if (parent == null) return;

            // A positive Delta is wheel-up: offset 100 with Delta 120 gives -20, clamped to 0, and
            // Delta -120 gives 220, clamped to ScrollableHeight.
            double offset = Math.Clamp(parent.VerticalOffset - e.Delta, 0, parent.ScrollableHeight);
            parent.ScrollToVerticalOffset(offset);
        }

        private double HorizontalScrollRange => _cachedScrollRange;

        private void RefreshScrollRange()
        {
            if (Content is not FrameworkElement content)
            {
                _cachedScrollRange = Math.Max(0, ScrollableWidth);
                return;
            }

            // Measures the content with unlimited space to get its natural width; 1200 wide in an
            // 800 viewport gives a range of 400. The fallbacks use the viewer's own figures when
            // this yields nothing.
            content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _cachedScrollRange = Math.Max(0, content.DesiredSize.Width - ViewportWidth);

            if (_cachedScrollRange <= 0.01)
            {
                _cachedScrollRange = Math.Max(0, ScrollableWidth);
            }

            if (_cachedScrollRange <= 0.01)
            {
                _cachedScrollRange = Math.Max(0, ExtentWidth - ViewportWidth);
            }
        }

        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || e.ClickCount > 1) return;

            RefreshScrollRange();
            // With nothing to scroll, the press is left alone and child buttons receive it
            // normally.
            if (HorizontalScrollRange <= 0) return;

            _pressSource = e.OriginalSource as DependencyObject;
            _dragStart = e.GetPosition(this);
            _pressStartOffset = HorizontalOffset;
            _isDragging = false;
            _mouseDownActive = true;
            // Capturing and handling the press hides it from child buttons, so a release without a
            // drag replays the click through InvokeClick.
            CaptureMouse();
            e.Handled = true;
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_mouseDownActive || e.LeftButton != MouseButtonState.Pressed) return;

            Point point = e.GetPosition(this);
            double dx = point.X - _dragStart.X;
            double dy = point.Y - _dragStart.Y;

            if (!_isDragging)
            {
                if (Math.Abs(dx) > 1 || Math.Abs(dy) > 1)
                    e.Handled = true;

                // Before a drag starts: moves under the threshold on both axes wait. If dy is more
                // than 1.5 times dx, the press ends and the click fires (dx 2, dy 5). dx 6 with dy
                // 2 starts dragging, and dx 3 with dy 4 keeps waiting.
                if (Math.Abs(dx) < DragThreshold && Math.Abs(dy) < DragThreshold) return;

                if (Math.Abs(dy) > Math.Abs(dx) * 1.5)
                {
                    CancelPress(true);
                    return;
                }

                if (Math.Abs(dx) < DragThreshold) return;
                _isDragging = true;
            }

            // The offset follows the pointer from the press position: a start offset of 100 and a
            // 30-pixel drag to the right give 70, clamped to the cached range.
            ScrollToHorizontalOffset(Math.Clamp(_pressStartOffset - dx, 0, HorizontalScrollRange));
            e.Handled = true;
        }

        private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || !_mouseDownActive) return;

            // These are read before ReleaseMouseCapture, because losing capture raises
            // LostMouseCapture, whose handler clears these fields.
            bool wasDragging = _isDragging;
            DependencyObject? source = _pressSource;

            if (wasDragging) e.Handled = true;

            ReleaseMouseCapture();
            ResetDragState();

            if (!wasDragging && source != null)
            {
                InvokeClick(source);
            }
        }

        private void OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            // If capture is taken away elsewhere, the press ends without a click.
            if (_mouseDownActive) ResetDragState();
        }

        private void OnQueryCursor(object sender, QueryCursorEventArgs e)
        {
            if (_isDragging)
            {
                e.Cursor = Cursors.Arrow;
                e.Handled = true;
            }
        }

        private void CancelPress(bool restoreClick = false)
        {
            DependencyObject? source = restoreClick ? _pressSource : null;
            ReleaseMouseCapture();
            ResetDragState();
            if (source != null)
            {
                InvokeClick(source);
            }
        }

        private void ResetDragState()
        {
            _isDragging = false;
            _mouseDownActive = false;
            _pressSource = null;
            Cursor = Cursors.Arrow;
        }

        private static void InvokeClick(DependencyObject source)
        {
            DependencyObject? element = source;
            while (element != null)
            {
                // Walks up from the hit element to the nearest enabled, visible button. A command
                // runs only if CanExecute allows it, and a refusing command means nothing happens.
                // Without a command, only the Click routed event is raised.
                if (element is ButtonBase button && button.IsEnabled && button.IsVisible)
                {
                    if (button.Command != null && button.Command.CanExecute(button.CommandParameter))
                        button.Command.Execute(button.CommandParameter);
                    else if (button.Command == null)
                        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
                    return;
                }

                element = VisualTreeHelper.GetParent(element);
            }
        }

        private static ScrollViewer? FindVerticalScrollParent(DependencyObject? start)
        {
            DependencyObject? parent = start == null ? null : VisualTreeHelper.GetParent(start);
            while (parent != null)
            {
                // Skips nested strips of this type and viewers with vertical scrolling disabled;
                // null means no ancestor scrolls vertically.
                if (parent is TheaterSectionScrollViewer)
                {
                    parent = VisualTreeHelper.GetParent(parent);
                    continue;
                }

                if (parent is ScrollViewer scroll
                    && scroll.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
                {
                    return scroll;
                }

                parent = VisualTreeHelper.GetParent(parent);
            }

            return null;
        }
    }
}
