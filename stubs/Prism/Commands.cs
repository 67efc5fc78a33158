// Stand-in for Prism.Commands (Prism.Core), not the real library: DelegateCommand and DelegateCommand<T>
// with can-execute, RaiseCanExecuteChanged and ObservesProperty.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;
        private readonly HashSet<string> _observed = new();

        public event EventHandler? CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler == null) return;
            if (_context != null && _context != SynchronizationContext.Current)
                _context.Post(_ => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }

        // Re-raises CanExecuteChanged when the named property of the expression's owner changes.
        protected void ObservePropertyCore(LambdaExpression expression)
        {
            if (expression.Body is not MemberExpression member)
                throw new ArgumentException("ObservesProperty takes a property access such as () => Property.", nameof(expression));
            object? owner = member.Expression switch
            {
                ConstantExpression c => c.Value,
                null => null,
                var e => Expression.Lambda(e).Compile().DynamicInvoke(),
            };
            // A second observation of the same property name is ignored in this stub; Prism throws
            // ArgumentException when a property is already being observed.
            if (owner is not INotifyPropertyChanged notifier || !_observed.Add(member.Member.Name)) return;
            var name = member.Member.Name;
            notifier.PropertyChanged += (_, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name) RaiseCanExecuteChanged();
            };
        }

        bool ICommand.CanExecute(object? parameter) => CanExecuteCore(parameter);
        void ICommand.Execute(object? parameter) => ExecuteCore(parameter);
        protected abstract bool CanExecuteCore(object? parameter);
        protected abstract void ExecuteCore(object? parameter);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(Action executeMethod) : this(executeMethod, () => true) { }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute() => _execute();
        public bool CanExecute() => _canExecute();

        public DelegateCommand ObservesProperty<TType>(Expression<Func<TType>> propertyExpression)
        {
            ObservePropertyCore(propertyExpression);
            return this;
        }

        protected override bool CanExecuteCore(object? parameter) => CanExecute();
        protected override void ExecuteCore(object? parameter) => Execute();
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> executeMethod) : this(executeMethod, _ => true) { }

        /// <summary>
        /// Prism rejects a non-nullable value type for T with InvalidCastException; this stub makes
        /// no such check.
        /// </summary>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute(T parameter) => _execute(parameter);
        public bool CanExecute(T parameter) => _canExecute(parameter);

        public DelegateCommand<T> ObservesProperty<TType>(Expression<Func<TType>> propertyExpression)
        {
            ObservePropertyCore(propertyExpression);
            return this;
        }

        protected override bool CanExecuteCore(object? parameter) => CanExecute((T)parameter!);
        protected override void ExecuteCore(object? parameter) => Execute((T)parameter!);
    }
}
