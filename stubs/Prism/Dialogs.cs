// Stand-in for Prism.Services.Dialogs (Prism.Wpf), not the real library: dialogs shown in a DialogWindow that
// hosts the registered view, with IDialogAware, parameters and results.
using System.Windows;
using System.Windows.Data;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;

namespace Prism.Services.Dialogs
{
    public enum ButtonResult { None = 0, OK = 1, Cancel = 2, Abort = 3, Retry = 4, Ignore = 5, Yes = 6, No = 7 }

    public interface IDialogParameters
    {
        int Count { get; }
        IEnumerable<string> Keys { get; }
        void Add(string key, object value);
        bool ContainsKey(string key);
        T GetValue<T>(string key);
        bool TryGetValue<T>(string key, out T value);
    }

    public class DialogParameters : ParametersBase, IDialogParameters
    {
        public DialogParameters() { }
        public DialogParameters(string query) : base(query) { }
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }
        IDialogParameters Parameters { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult() { }
        public DialogResult(ButtonResult result) => Result = result;
        public DialogResult(ButtonResult result, IDialogParameters parameters) { Result = result; Parameters = parameters; }

        public ButtonResult Result { get; set; }
        public IDialogParameters Parameters { get; set; } = new DialogParameters();
    }

    public interface IDialogAware
    {
        string? Title { get; }
        event Action<IDialogResult> RequestClose;
        bool CanCloseDialog();
        void OnDialogClosed();
        void OnDialogOpened(IDialogParameters parameters);
    }

    /// <summary>
    /// Prism's DialogWindow implements IDialogWindow and carries the Result; this stub's is a plain
    /// Window with no members.
    /// </summary>
    public class DialogWindow : Window { }

    public interface IDialogService
    {
        void Show(string name, IDialogParameters? parameters, Action<IDialogResult>? callback);
        void ShowDialog(string name, IDialogParameters? parameters, Action<IDialogResult>? callback);

        void Show(string name) => Show(name, null, null);
        void Show(string name, IDialogParameters? parameters) => Show(name, parameters, null);
        void Show(string name, Action<IDialogResult>? callback) => Show(name, null, callback);
        void ShowDialog(string name) => ShowDialog(name, null, null);
        void ShowDialog(string name, IDialogParameters? parameters) => ShowDialog(name, parameters, null);
        void ShowDialog(string name, Action<IDialogResult>? callback) => ShowDialog(name, null, callback);
    }

    public class DialogService : IDialogService
    {
        private readonly IContainerProvider _container;

        public DialogService(IContainerExtension containerExtension) => _container = containerExtension;

        public void Show(string name, IDialogParameters? parameters, Action<IDialogResult>? callback) => ShowCore(name, parameters, callback, false);
        public void ShowDialog(string name, IDialogParameters? parameters, Action<IDialogResult>? callback) => ShowCore(name, parameters, callback, true);

        private void ShowCore(string name, IDialogParameters? parameters, Action<IDialogResult>? callback, bool modal)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => ShowCore(name, parameters, callback, modal));
                return;
            }

            if (_container.Resolve(typeof(object), name) is not FrameworkElement content)
                throw new InvalidOperationException($"The dialog '{name}' is not a FrameworkElement.");
            ViewModelLocator.AutoWireIfUnset(content);
            if (content.DataContext is not IDialogAware aware)
                throw new InvalidOperationException($"The view model of the dialog '{name}' does not implement IDialogAware.");

            var window = new DialogWindow
            {
                Content = content,
                DataContext = aware,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            window.SetBinding(Window.TitleProperty, new Binding(nameof(IDialogAware.Title)) { Source = aware, Mode = BindingMode.OneWay });
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
            if (owner != null && owner.IsLoaded) window.Owner = owner;

            IDialogResult? result = null;
            bool shown = false, finished = false;
            Action<IDialogResult> requestClose = r =>
            {
                void Close()
                {
                    if (finished || result != null) return;
                    result = r;
                    if (shown) window.Close();
                }
                if (window.Dispatcher.CheckAccess()) Close(); else window.Dispatcher.Invoke(Close);
            };
            void Finish()
            {
                if (finished) return;
                finished = true;
                aware.RequestClose -= requestClose;
                aware.OnDialogClosed();
                RegionManager.RemoveRegionsUnder(window);
                callback?.Invoke(result ?? new DialogResult());
                window.Content = null;
            }

            aware.RequestClose += requestClose;
            // Closing by the user (no RequestClose) asks the view model first and gives ButtonResult.None.
            window.Closing += (_, e) => { if (result == null && !aware.CanCloseDialog()) e.Cancel = true; };
            window.Closed += (_, _) => Finish();

            aware.OnDialogOpened(parameters ?? new DialogParameters());
            if (result != null) { Finish(); return; }
            shown = true;
            if (modal) window.ShowDialog(); else window.Show();
        }
    }
}
