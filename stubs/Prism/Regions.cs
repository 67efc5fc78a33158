// Stand-in for Prism.Regions (Prism.Wpf), not the real library: one process-wide region manager, regions on
// ContentControl/ItemsControl hosts, navigation with INavigationAware, IRegionMemberLifetime and a journal.
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Prism.Common;
using Prism.Mvvm;

namespace Prism.Regions
{
    public class NavigationParameters : ParametersBase { }

    public class NavigationContext
    {
        public NavigationContext(IRegionNavigationService navigationService, Uri uri, NavigationParameters? navigationParameters = null)
        {
            NavigationService = navigationService;
            Uri = uri;
            Parameters = navigationParameters ?? new NavigationParameters();
        }

        public IRegionNavigationService NavigationService { get; }
        public Uri Uri { get; }
        public NavigationParameters Parameters { get; }
    }

    public class NavigationResult
    {
        /// <summary>
        /// Carries no Result or Error here, unlike Prism's NavigationResult, so a callback cannot
        /// tell a failed navigation from a successful one.
        /// </summary>
        public NavigationResult(NavigationContext context) => Context = context;

        public NavigationContext Context { get; }
    }

    public interface INavigationAware
    {
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedTo(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface IRegionMemberLifetime
    {
        bool KeepAlive { get; }
    }

    public interface IRegionNavigationJournalEntry
    {
        Uri Uri { get; }
        NavigationParameters Parameters { get; }
    }

    public class RegionNavigationJournalEntry : IRegionNavigationJournalEntry
    {
        public RegionNavigationJournalEntry(Uri uri, NavigationParameters parameters) { Uri = uri; Parameters = parameters; }
        public Uri Uri { get; }
        public NavigationParameters Parameters { get; }
    }

    public interface IRegionNavigationJournal
    {
        bool CanGoBack { get; }
        bool CanGoForward { get; }
        IRegionNavigationJournalEntry? CurrentEntry { get; }
        void GoBack();
        void GoForward();
        void Clear();
    }

    public interface IRegionNavigationService
    {
        IRegion Region { get; }
        IRegionNavigationJournal Journal { get; }
        void RequestNavigate(Uri target, Action<NavigationResult> navigationCallback, NavigationParameters? navigationParameters);
    }

    public interface IRegion
    {
        string Name { get; }
        IEnumerable<object> Views { get; }
        IEnumerable<object> ActiveViews { get; }
        IRegionNavigationService NavigationService { get; }
        void Add(object view);
        void Add(object view, string? viewName);
        void Remove(object view);
        void RemoveAll();
        void Activate(object view);
        object? GetView(string viewName);
        void RequestNavigate(string target, Action<NavigationResult> navigationCallback, NavigationParameters? navigationParameters = null);
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }
        bool ContainsRegionWithName(string regionName);
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        // A region that does not exist yet gets the navigation once it is created.
        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters? navigationParameters);
        void RequestNavigate(string regionName, string source) => RequestNavigate(regionName, source, _ => { }, null);
        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback) => RequestNavigate(regionName, source, navigationCallback, null);
        void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters) => RequestNavigate(regionName, source, _ => { }, navigationParameters);
    }

    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
            "RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null));

        public static string? GetRegionName(DependencyObject regionTarget) => (string?)regionTarget.GetValue(RegionNameProperty);
        public static void SetRegionName(DependencyObject regionTarget, string regionName) => regionTarget.SetValue(RegionNameProperty, regionName);
        public static IRegionManager? GetRegionManager(DependencyObject target) => (IRegionManager?)target.GetValue(RegionManagerProperty);
        public static void SetRegionManager(DependencyObject target, IRegionManager value) => target.SetValue(RegionManagerProperty, value);

        private static RegionManager? _default;
        // The program has one region manager: the first one made, or one made on demand.
        internal static RegionManager Default => _default ??= new RegionManager();
        // Resolves a view registered for navigation by name; set by PrismApplication.
        internal static Func<string, object>? ViewResolver { get; set; }

        private readonly RegionCollection _regions = new();
        private readonly Dictionary<string, List<Action<IRegion>>> _pending = new();

        public RegionManager() => _default ??= this;

        public IRegionCollection Regions => _regions;

        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters? navigationParameters)
        {
            ArgumentNullException.ThrowIfNull(navigationCallback);
            Action<IRegion> navigate = region => region.RequestNavigate(source, navigationCallback, navigationParameters);
            IRegion? region;
            // An unknown region name queues the navigation until the region is created; Prism's
            // RegionManager instead calls back at once with a failed result.
            lock (_pending)
            {
                if (!_regions.TryGet(regionName, out region))
                {
                    if (!_pending.TryGetValue(regionName, out var list)) _pending[regionName] = list = new();
                    list.Add(navigate);
                    return;
                }
            }
            OnUiThread(region!, () => navigate(region!));
        }

        private static void OnUiThread(IRegion region, Action action)
        {
            // Prism's region navigation does not move the call onto the host's dispatcher; this
            // stub does.
            var dispatcher = (region as Region)?.Host?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.Invoke(action);
            else action();
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is string name && name.Length > 0)
                (FindManager(d) as RegionManager ?? Default).CreateRegion(name, d);
        }

        private static IRegionManager? FindManager(DependencyObject? d)
        {
            for (; d != null; d = LogicalTreeHelper.GetParent(d) ?? (d is Visual ? VisualTreeHelper.GetParent(d) : null))
                if (GetRegionManager(d) is { } manager) return manager;
            return null;
        }

        private void CreateRegion(string name, DependencyObject host)
        {
            List<Action<IRegion>>? waiting;
            Region region;
            lock (_pending)
            {
                // A second region with the same name but another host replaces the first here;
                // Prism throws when a region name is already registered.
                if (_regions.TryGet(name, out var existing) && ((Region)existing!).Host == host) return;
                region = new Region(name, host);
                _regions.Set(region);
                _pending.Remove(name, out waiting);
            }
            waiting?.ForEach(n => n(region));
        }

        // Drops the regions hosted inside a closed dialog or window.
        internal static void RemoveRegionsUnder(DependencyObject root)
        {
            foreach (var region in Default._regions.ToList().OfType<Region>())
                if (region.Host != null && IsUnder(region.Host, root)) Default._regions.Remove(region);
        }

        private static bool IsUnder(DependencyObject? d, DependencyObject root)
        {
            for (; d != null; d = LogicalTreeHelper.GetParent(d) ?? (d is Visual ? VisualTreeHelper.GetParent(d) : null))
                if (d == root) return true;
            return false;
        }
    }

    internal sealed class RegionCollection : IRegionCollection
    {
        private readonly Dictionary<string, IRegion> _regions = new();

        public IRegion this[string regionName]
        {
            get
            {
                lock (_regions)
                    return _regions.TryGetValue(regionName, out var r) ? r : throw new KeyNotFoundException($"The region '{regionName}' does not exist.");
            }
        }

        public bool ContainsRegionWithName(string regionName) { lock (_regions) return _regions.ContainsKey(regionName); }
        public bool TryGet(string name, out IRegion? region) { lock (_regions) return _regions.TryGetValue(name, out region); }
        public void Set(IRegion region) { lock (_regions) _regions[region.Name] = region; }

        public void Remove(IRegion region)
        {
            lock (_regions)
                if (_regions.TryGetValue(region.Name, out var r) && r == region) _regions.Remove(region.Name);
        }

        public IEnumerator<IRegion> GetEnumerator() { lock (_regions) return _regions.Values.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class Region : IRegion
    {
        private readonly ObservableCollection<object> _views = new();
        private readonly List<object> _active = new();
        private readonly Dictionary<string, object> _named = new();

        public Region(string name, DependencyObject host)
        {
            Name = name;
            Host = host;
            NavigationService = new RegionNavigationService(this);
            if (host is ItemsControl items) items.ItemsSource = _views;
        }

        public string Name { get; }
        public DependencyObject? Host { get; }
        public IRegionNavigationService NavigationService { get; }
        public IEnumerable<object> Views => _views.ToList();
        public IEnumerable<object> ActiveViews => _active.ToList();
        // A ContentControl shows one active view; an ItemsControl shows them all.
        private bool SingleActive => Host is not ItemsControl;

        public void Add(object view) => Add(view, null);

        public void Add(object view, string? viewName)
        {
            if (viewName != null)
            {
                if (_named.ContainsKey(viewName)) throw new InvalidOperationException($"The region '{Name}' already has a view named '{viewName}'.");
                _named[viewName] = view;
            }
            _views.Add(view);
            if (!SingleActive || _active.Count == 0) Activate(view);
        }

        public void Remove(object view)
        {
            if (!_views.Remove(view)) return;
            foreach (var key in _named.Where(p => p.Value == view).Select(p => p.Key).ToList()) _named.Remove(key);
            if (_active.Remove(view)) UpdateHost();
            if (SingleActive && _active.Count == 0 && _views.Count > 0) Activate(_views[0]);
        }

        public void RemoveAll()
        {
            _views.Clear();
            _named.Clear();
            _active.Clear();
            UpdateHost();
        }

        public void Activate(object view)
        {
            if (!_views.Contains(view)) throw new ArgumentException($"The view is not in the region '{Name}'.", nameof(view));
            if (_active.Contains(view)) return;
            var left = SingleActive ? _active.ToList() : new List<object>();
            if (SingleActive) _active.Clear();
            _active.Add(view);
            UpdateHost();
            left.ForEach(DropIfNotKeptAlive);
        }

        public object? GetView(string viewName) => _named.GetValueOrDefault(viewName);

        public void RequestNavigate(string target, Action<NavigationResult> navigationCallback, NavigationParameters? navigationParameters = null) =>
            NavigationService.RequestNavigate(new Uri(target, UriKind.RelativeOrAbsolute), navigationCallback, navigationParameters);

        // A deactivated view whose IRegionMemberLifetime (on the view or its DataContext) says KeepAlive false leaves the region.
        private void DropIfNotKeptAlive(object view)
        {
            var dataContext = (view as FrameworkElement)?.DataContext;
            if (view is IRegionMemberLifetime { KeepAlive: false } || dataContext is IRegionMemberLifetime { KeepAlive: false })
                Remove(view);
        }

        private void UpdateHost()
        {
            if (Host is ContentControl content) content.Content = _active.FirstOrDefault();
        }
    }

    internal sealed class RegionNavigationService : IRegionNavigationService
    {
        private readonly RegionNavigationJournal _journal;

        public RegionNavigationService(IRegion region)
        {
            Region = region;
            _journal = new RegionNavigationJournal(this);
        }

        public IRegion Region { get; }
        public IRegionNavigationJournal Journal => _journal;

        public void RequestNavigate(Uri target, Action<NavigationResult> navigationCallback, NavigationParameters? navigationParameters) =>
            Navigate(target, navigationCallback, navigationParameters, _journal.Record);

        internal void Navigate(Uri target, Action<NavigationResult>? callback, NavigationParameters? parameters, Action<IRegionNavigationJournalEntry> recordJournal)
        {
            var context = new NavigationContext(this, target, parameters);
            try
            {
                // The whole original string is the view name here, query included; Prism strips
                // the query part and merges it into the parameters.
                var name = target.OriginalString;
                // IConfirmNavigationRequest is never consulted here, so no view can veto the
                // navigation, unlike in Prism.
                foreach (var old in Region.ActiveViews) ForViewAndViewModel(old, a => a.OnNavigatedFrom(context));
                var view = FindTarget(name, context) ?? CreateView(name);
                if (!Region.Views.Contains(view)) Region.Add(view);
                Region.Activate(view);
                recordJournal(new RegionNavigationJournalEntry(target, context.Parameters));
                ForViewAndViewModel(view, a => a.OnNavigatedTo(context));
            }
            catch (Exception e)
            {
                Trace.WriteLine($"Navigation of region '{Region.Name}' to '{target}' failed: {e}");
            }
            // The callback runs even after a caught failure, with nothing marking the failure;
            // Prism reports an error result instead.
            callback?.Invoke(new NavigationResult(context));
        }

        // An existing view of that name is reused when it (or its view model) agrees to be the target.
        private object? FindTarget(string name, NavigationContext context)
        {
            var named = Region.GetView(name);
            foreach (var view in Region.Views)
            {
                if (view != named && view.GetType().Name != name && view.GetType().FullName != name) continue;
                var aware = view as INavigationAware ?? (view as FrameworkElement)?.DataContext as INavigationAware;
                if (aware == null || aware.IsNavigationTarget(context)) return view;
            }
            return null;
        }

        private static object CreateView(string name)
        {
            var resolver = RegionManager.ViewResolver ?? throw new InvalidOperationException("No container is set up to create views.");
            var view = resolver(name);
            if (view is FrameworkElement element) ViewModelLocator.AutoWireIfUnset(element);
            return view;
        }

        private static void ForViewAndViewModel(object view, Action<INavigationAware> action)
        {
            if (view is INavigationAware v) action(v);
            if ((view as FrameworkElement)?.DataContext is INavigationAware vm && !ReferenceEquals(vm, view)) action(vm);
        }
    }

    internal sealed class RegionNavigationJournal : IRegionNavigationJournal
    {
        private readonly RegionNavigationService _service;
        private readonly Stack<IRegionNavigationJournalEntry> _back = new();
        private readonly Stack<IRegionNavigationJournalEntry> _forward = new();

        public RegionNavigationJournal(RegionNavigationService service) => _service = service;

        public IRegionNavigationJournalEntry? CurrentEntry { get; private set; }
        public bool CanGoBack => _back.Count > 0;
        public bool CanGoForward => _forward.Count > 0;

        internal void Record(IRegionNavigationJournalEntry entry)
        {
            if (CurrentEntry != null) _back.Push(CurrentEntry);
            _forward.Clear();
            CurrentEntry = entry;
        }

        public void GoBack()
        {
            if (!CanGoBack) return;
            var entry = _back.Peek();
            _service.Navigate(entry.Uri, null, entry.Parameters, _ =>
            {
                _back.Pop();
                if (CurrentEntry != null) _forward.Push(CurrentEntry);
                CurrentEntry = entry;
            });
        }

        public void GoForward()
        {
            if (!CanGoForward) return;
            var entry = _forward.Peek();
            _service.Navigate(entry.Uri, null, entry.Parameters, _ =>
            {
                _forward.Pop();
                if (CurrentEntry != null) _back.Push(CurrentEntry);
                CurrentEntry = entry;
            });
        }

        public void Clear()
        {
            _back.Clear();
            _forward.Clear();
            CurrentEntry = null;
        }
    }
}
