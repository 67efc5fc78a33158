// Stand-in for Prism.Mvvm (Prism.Core / Prism.Wpf), not the real library: BindableBase and the
// ViewModelLocator (view X.Views.FooView gets X.ViewModels.FooViewModel from the container).
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null) =>
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args) => PropertyChanged?.Invoke(this, args);
    }

    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, OnAutoWireChanged));

        public static bool? GetAutoWireViewModel(DependencyObject obj) => (bool?)obj.GetValue(AutoWireViewModelProperty);
        public static void SetAutoWireViewModel(DependencyObject obj, bool? value) => obj.SetValue(AutoWireViewModelProperty, value);

        // Set by PrismApplication to the container; plain construction until then.
        internal static Func<Type, object> Resolver { get; set; } = t => Activator.CreateInstance(t)!;

        private static readonly ConcurrentDictionary<Type, Type> Registered = new();

        internal static void Register(Type view, Type viewModel) => Registered[view] = viewModel;

        internal static Type? ViewModelTypeFor(Type view)
        {
            if (Registered.TryGetValue(view, out var vm)) return vm;
            var ns = view.Namespace?.Replace(".Views", ".ViewModels") ?? "";
            var prefix = ns.Length > 0 ? ns + "." : "";
            // A name ending in View also tries the ViewModel suffix (FooView gives FooViewModel,
            // then FooViewViewModel); Prism tries only the first.
            var names = view.Name.EndsWith("View") ? new[] { view.Name + "Model", view.Name + "ViewModel" } : new[] { view.Name + "ViewModel" };
            return names.Select(n => view.Assembly.GetType(prefix + n)).FirstOrDefault(t => t != null);
        }

        // Navigation and dialogs wire views whose XAML says nothing about it and that set no DataContext themselves.
        internal static void AutoWireIfUnset(FrameworkElement view)
        {
            if (GetAutoWireViewModel(view) is not null || view.ReadLocalValue(FrameworkElement.DataContextProperty) != DependencyProperty.UnsetValue) return;
            if (ViewModelTypeFor(view.GetType()) is { } t) view.DataContext = Resolver(t);
        }

        private static void OnAutoWireChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is true && d is FrameworkElement fe && ViewModelTypeFor(fe.GetType()) is { } t)
                fe.DataContext = Resolver(t);
        }
    }
}
