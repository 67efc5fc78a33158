/*
 * Provides visual-tree search extensions, tests on scroll position and drag distance built on
 * them, and the application's light/dark skin switching. The scroll helpers read a
 * ScrollChangedEventArgs whose OriginalSource is a ScrollViewer; the drag test climbs to an
 * enclosing GridRect with FindParent. UpdateSkin queues work on the dispatcher that publishes a
 * loading flag, yields one render turn, then RebuildSkinResources replaces
 * Application.Current.Resources.MergedDictionaries. The library and color dictionaries it merges
 * come from static fields that EnsureSkinCachesLoaded fills once, so each later switch re-adds the
 * same instances. IsUsingLightColorDictionary reads back which color preset the last rebuild
 * merged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObroLio.Resources.Helper
{
    internal static class UIHelper
    {
        /// <summary>
        /// Cached theme dictionaries, filled lazily by EnsureSkinCachesLoaded and only read after
        /// that inside RebuildSkinResources.
        /// </summary>
        private static ResourceDictionary _materialDefaults;
        private static ResourceDictionary _handyTheme;
        private static ResourceDictionary _converterDictionary;
        private static ResourceDictionary _handyLightSkin;
        private static ResourceDictionary _handyDarkSkin;
        private static ResourceDictionary _lightColorDictionary;
        private static ResourceDictionary _darkColorDictionary;

        /// <summary>
        /// Depth-first search that stops descending at each match, so a T nested inside another T
        /// is not returned.
        /// </summary>
        internal static IList<T> FindChildren<T>(this DependencyObject element) where T : FrameworkElement
        {
            var list = new List<T>();
            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);
                // Non-FrameworkElement children are skipped together with their whole subtree.
                if (child is not FrameworkElement element2)
                    continue;

                if (element2 is T item)
                    list.Add(item);
                else
                    list.AddRange(FindChildren<T>(element2));
            }

            return list;
        }

        internal static T FindParent<T>(this DependencyObject element) where T : FrameworkElement
        {
            // Returns null at the tree root or at the first ancestor that is not a
            // FrameworkElement, even if a T lies above it.
            if (VisualTreeHelper.GetParent(element) is not FrameworkElement parent)
                return default;

            if (parent is T result)
                return result;
            
            return FindParent<T>(parent);
        }

        internal static bool IsScrollToBottom(object p)
        {
            if (p is ScrollChangedEventArgs { OriginalSource: ScrollViewer sv } arg2)
            {
                double num = sv.ExtentHeight - sv.ViewportHeight;
                // Uses exact equality, so the offset must land precisely on the maximum scroll;
                // VerticalChange > 0 limits this to downward scrolls.
                if (System.Math.Abs(num - sv.VerticalOffset) == 0 && arg2.VerticalChange > 0)
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool IsScrollToBottomOrHasSpace(this object p)
        {
            if (p is ScrollChangedEventArgs { OriginalSource: ScrollViewer sv } arg2)
            {
                double num = sv.ExtentHeight - sv.ViewportHeight;
                // num < 0 means the content is shorter than the viewport, so there is nothing to
                // scroll and the caller treats that as having room.
                if ((System.Math.Abs(num - sv.VerticalOffset) == 0 && arg2.VerticalChange > 0) || num < 0)
                {
                    return true;
                }
            }
            
            return false;
        }
        
        internal static bool IsScrollNearBottomOrHasSpace(this object p)
        {
            if (p is ScrollChangedEventArgs { OriginalSource: ScrollViewer sv } arg2)
            {
                double num = sv.ExtentHeight - sv.ViewportHeight;
                // Allows a 5-pixel tolerance: with ExtentHeight 1000 and ViewportHeight 400 the
                // maximum offset is 600, so a downward scroll reaching 596 already counts.
                if ((System.Math.Abs(num - sv.VerticalOffset) < 5 && arg2.VerticalChange > 0) || num < 0)
                {
                    return true;
                }
                // Content that exactly fills the viewport (num == 0) counts only when a
                // VirtualizingWrapPanel is in the viewer's visual tree.
                if (FindChildren<WpfToolkit.Controls.VirtualizingWrapPanel>(sv).FirstOrDefault() != null && num == 0)
                    return true;
            }
            
            return false;
        }
        
        internal static bool IsListViewHasSpace(this ListView lst)
        {
            // Takes the first ScrollViewer in the list's visual tree; with none found the result
            // is false.
            var scrollViewer = FindChildren<ScrollViewer>(lst).FirstOrDefault();
            if (scrollViewer != null)
            {
                double num = scrollViewer.ExtentHeight - scrollViewer.ViewportHeight;
                if (num <= 0)
                {
                    return true;
                }
            }

            return false;
        }
        
        internal static bool IsScrollToTop(object p)
        {
            if (p is ScrollChangedEventArgs { OriginalSource: ScrollViewer sv } arg2)
            {
                // True only for an upward scroll that ends at offset 0.
                if (sv.VerticalOffset == 0 && arg2.VerticalChange < 0)
                {
                    return true;
                }
            }
            
            return false;
        }
        
        internal static bool IsPressedMouseMove(MouseEventArgs move, System.Windows.Point pre)
        {
            if (move.LeftButton == MouseButtonState.Pressed)
            {
                // pre is compared with GetPosition(null), so it must have been recorded in the
                // same coordinate space.
                Vector diff = pre - move.GetPosition(null);
                // A drag is recognised in a window: more than 3× the system minimum drag distance
                // on either axis but under 10× on both; with a 4-pixel minimum, a move of 20
                // pixels qualifies and one of 40 does not.
                if (System.Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance * 3 ||
                    System.Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance * 3)
                {
                    if (System.Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance * 10 &&
                        System.Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance * 10)
                    {
                        if (move.OriginalSource is FrameworkElement element)
                        {
                            var grid = FindParent<GridRect>(element);
                            // With no GridRect ancestor, grid is null, the comparison is false and
                            // no drag is reported.
                            if (grid?.rect.Visibility == Visibility.Collapsed)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Skin ResourceDictionary instances are cached after the first load.
        /// </summary>
        private static ResourceDictionary GetCachedDictionary(ref ResourceDictionary cache, string packUri)
        {
            // Loads only when the field is still null; if loading the Source throws, the field
            // stays null and the next call tries again.
            cache ??= new ResourceDictionary { Source = new Uri(packUri) };

            return cache;
        }

        private static void EnsureSkinCachesLoaded()
        {
            // Each call is a no-op once its field is set, so calling this before every rebuild
            // loads each dictionary once.
            GetCachedDictionary(ref _materialDefaults, "pack://application:,,,/MaterialDesignThemes.Wpf;component/Themes/MaterialDesignTheme.Defaults.xaml");
            GetCachedDictionary(ref _handyTheme, "pack://application:,,,/HandyControl;component/Themes/Theme.xaml");
            GetCachedDictionary(ref _converterDictionary, "pack://application:,,,/ObroLio;component/Resources/Converter/ConverterDictionary.xaml");
            GetCachedDictionary(ref _handyLightSkin, "pack://application:,,,/HandyControl;component/Themes/SkinDefault.xaml");
            GetCachedDictionary(ref _handyDarkSkin, "pack://application:,,,/HandyControl;component/Themes/SkinDark.xaml");
            GetCachedDictionary(ref _lightColorDictionary, "pack://application:,,,/ObroLio;component/Resources/Dictionarys/ColorLightDictionary.xaml");
            GetCachedDictionary(ref _darkColorDictionary, "pack://application:,,,/ObroLio;component/Resources/Dictionarys/ColorDarkDictionary.xaml");
        }

        /// <summary>
        /// True when the merged color dictionaries currently show the light preset.
        /// </summary>
        internal static bool IsUsingLightColorDictionary()
        {
            // Merged dictionaries are scanned in order and the first color preset found decides
            // the answer.
            foreach (ResourceDictionary md in Application.Current.Resources.MergedDictionaries)
            {
                string source = md.Source?.OriginalString ?? string.Empty;
                if (source.Contains("ColorLightDictionary", System.StringComparison.OrdinalIgnoreCase))
                    return true;
                if (source.Contains("ColorDarkDictionary", System.StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // With neither preset merged, for example before the first rebuild, light is assumed.
            return true;
        }

        internal static void UpdateSkin(Prism.Events.IEventAggregator eventAggregator = null)
        {
            // InvokeAsync queues the work and returns at once, so callers cannot await the
            // rebuild.
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // With a null aggregator no loading messages are sent and only the rebuild runs.
                SetSkinLoading(eventAggregator, true);
                try
                {
                    // Let the overlay (and its themed colors) paint before any resource work.
                    await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    RebuildSkinResources();
                }
                finally
                {
                    // Hiding the loading overlay always wins over blocking the user.
                    SetSkinLoading(eventAggregator, false);
                }
            });
        }

        private static void SetSkinLoading(Prism.Events.IEventAggregator eventAggregator, bool isLoading)
        {
            if (eventAggregator == null)
                return;

            // The main window view model receives a dictionary whose "SkinLoading" entry carries
            // the flag.
            eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(Extensions.PrismManager.FebMainWindowViewModel, new()
            {
                { "SkinLoading", isLoading }
            }));
        }

        private static void RebuildSkinResources()
        {
            try
            {
                EnsureSkinCachesLoaded();

                // Any stored Mode containing "Dark", ignoring case, selects dark; a missing value
                // becomes an empty string and selects light.
                bool darkSkin = (UserInfoDatabase.GetItem("Mode") ?? string.Empty).Contains("Dark", System.StringComparison.OrdinalIgnoreCase);

                var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
                // Clearing first drops the previous skin; WPF lets later merged dictionaries
                // override earlier ones for the same key, so the add order below sets precedence.
                mergedDictionaries.Clear();
                mergedDictionaries.Add(new MaterialDesignThemes.Wpf.BundledTheme
                {
                    BaseTheme = darkSkin ? MaterialDesignThemes.Wpf.BaseTheme.Dark : MaterialDesignThemes.Wpf.BaseTheme.Light,
                    PrimaryColor = (MaterialDesignColors.PrimaryColor)229,
                    SecondaryColor = (MaterialDesignColors.SecondaryColor)167
                });
                mergedDictionaries.Add(_materialDefaults);
                mergedDictionaries.Add(darkSkin ? _handyDarkSkin : _handyLightSkin);
                mergedDictionaries.Add(_handyTheme);
                mergedDictionaries.Add(_converterDictionary);
                // The app's color preset goes in after the library themes so its keys take
                // precedence over theirs.
                mergedDictionaries.Add(darkSkin ? _darkColorDictionary : _lightColorDictionary);
                // Created anew on every rebuild instead of coming from the cache, so its resources
                // are reloaded each time.
                mergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/ObroLio;component/Resources/Dictionarys/GeneralControlDictionary.xaml") });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hands control to the dispatcher for one background-priority turn so a queued loading overlay can be
        /// composed before more UI work runs.
        /// </summary>
        public static System.Threading.Tasks.Task YieldBackgroundAsync()
        {
            var d = Application.Current?.Dispatcher;
            if (d == null)
                return System.Threading.Tasks.Task.CompletedTask;

            // Background priority runs below Render and Input, so the returned task completes only
            // after pending layout and rendering are done.
            return d.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background).Task;
        }

        /// <summary>
        /// Runs <paramref name="action"/> at background priority, after the work queued before this call;
        /// without a dispatcher it runs immediately.
        /// </summary>
        public static void RunAfterRender(System.Action action)
        {
            var d = Application.Current?.Dispatcher;
            if (d == null)
            {
                // Without an application dispatcher the action runs synchronously on the calling
                // thread.
                action();
                return;
            }

            d.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
