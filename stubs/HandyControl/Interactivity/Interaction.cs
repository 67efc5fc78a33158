// Stand-in for HandyControl.Interactivity (not the real library): event triggers that run commands.
// Triggers and actions are Freezables held in FreezableCollections under an attached property, so
// they take the element as inheritance context and their bindings see its DataContext.
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using Expression = System.Linq.Expressions.Expression;

namespace HandyControl.Interactivity;

public static class Interaction
{
    // Registered under another name, so XAML goes through GetTriggers and adds to that collection.
    private static readonly DependencyProperty TriggersProperty = DependencyProperty.RegisterAttached(
        "ShadowTriggers", typeof(TriggerCollection), typeof(Interaction), new PropertyMetadata(null, OnTriggersChanged));

    public static TriggerCollection GetTriggers(DependencyObject obj)
    {
        if (obj.GetValue(TriggersProperty) is not TriggerCollection triggers)
        {
            triggers = new TriggerCollection();
            obj.SetValue(TriggersProperty, triggers);
        }
        return triggers;
    }

    private static void OnTriggersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A change inside the collection also lands here, with the same collection on both sides.
        if (ReferenceEquals(e.OldValue, e.NewValue)) return;
        (e.OldValue as TriggerCollection)?.Attach(null);
        (e.NewValue as TriggerCollection)?.Attach(d);
    }
}

public class TriggerCollection : FreezableCollection<EventTrigger>
{
    private DependencyObject? _owner;
    private List<EventTrigger> _attached = [];

    public TriggerCollection() => ((INotifyCollectionChanged)this).CollectionChanged += (_, _) => Sync();

    internal void Attach(DependencyObject? owner)
    {
        _owner = owner;
        Sync();
    }

    private void Sync()
    {
        foreach (var trigger in _attached.Where(t => _owner == null || !Contains(t))) trigger.Detach();
        _attached = _owner == null ? [] : this.ToList();
        foreach (var trigger in _attached) trigger.Attach(_owner!);
    }

    protected override Freezable CreateInstanceCore() => new TriggerCollection();
}

[ContentProperty(nameof(Actions))]
public class EventTrigger : Freezable
{
    private static readonly DependencyPropertyKey ActionsPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(Actions), typeof(ActionCollection), typeof(EventTrigger), new PropertyMetadata(null));

    public static readonly DependencyProperty ActionsProperty = ActionsPropertyKey.DependencyProperty;

    private string? _eventName;
    private DependencyObject? _source;
    private Delegate? _handler;
    private EventInfo? _event;
    private RoutedEvent? _routedEvent;

    public EventTrigger() => SetValue(ActionsPropertyKey, new ActionCollection());

    public ActionCollection Actions => (ActionCollection)GetValue(ActionsProperty);

    public string? EventName
    {
        get => _eventName;
        set
        {
            var source = _source;
            Detach();
            _eventName = value;
            if (source != null) Attach(source);
        }
    }

    internal void Attach(DependencyObject source)
    {
        if (ReferenceEquals(_source, source)) return;
        Detach();
        _source = source;
        if (string.IsNullOrEmpty(_eventName)) return;
        _event = source.GetType().GetEvent(_eventName);
        if (_event?.EventHandlerType is Type handlerType)
        {
            _handler = CreateHandler(handlerType);
            _event.AddEventHandler(source, _handler);
        }
        else if (source is UIElement element && FindRoutedEvent(_eventName) is RoutedEvent routedEvent)
        {
            // An attached routed event (e.g. ScrollChanged on a ListView) bubbling up to the element.
            _routedEvent = routedEvent;
            _handler = CreateHandler(routedEvent.HandlerType);
            element.AddHandler(routedEvent, _handler);
        }
        else throw new InvalidOperationException($"Event '{_eventName}' was not found on {source.GetType().Name}.");
    }

    internal void Detach()
    {
        if (_source != null && _handler != null)
        {
            if (_event != null) _event.RemoveEventHandler(_source, _handler);
            else if (_routedEvent != null && _source is UIElement element) element.RemoveHandler(_routedEvent, _handler);
        }
        _source = null;
        _handler = null;
        _event = null;
        _routedEvent = null;
    }

    // Builds a delegate of the event's own type that passes the event arguments to OnEvent.
    private Delegate CreateHandler(Type handlerType)
    {
        var parameters = handlerType.GetMethod("Invoke")!.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
        Expression args = parameters.Length > 0 ? Expression.Convert(parameters[^1], typeof(object)) : Expression.Constant(null);
        var onEvent = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic)!;
        return Expression.Lambda(handlerType, Expression.Call(Expression.Constant(this), onEvent, args), parameters).Compile();
    }

    private void OnEvent(object? args)
    {
        foreach (var action in Actions.ToList()) action.Invoke(args);
    }

    // A routed event is registered when its owner type is initialised: read the owner's static field to make sure.
    private static RoutedEvent? FindRoutedEvent(string name) =>
        EventManager.GetRoutedEvents().FirstOrDefault(e => e.Name == name)
        ?? new[] { typeof(FrameworkElement).Assembly, typeof(UIElement).Assembly }
            .SelectMany(a => a.GetExportedTypes())
            .Select(t => t.GetField(name + "Event", BindingFlags.Public | BindingFlags.Static)?.GetValue(null))
            .OfType<RoutedEvent>().FirstOrDefault();

    protected override Freezable CreateInstanceCore() => new EventTrigger();
}

public class ActionCollection : FreezableCollection<TriggerAction>
{
    protected override Freezable CreateInstanceCore() => new ActionCollection();
}

public abstract class TriggerAction : Freezable
{
    public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
        nameof(Command), typeof(ICommand), typeof(TriggerAction));

    public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
        nameof(CommandParameter), typeof(object), typeof(TriggerAction));

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    internal void Invoke(object? eventArgs)
    {
        var parameter = GetParameter(eventArgs);
        if (Command?.CanExecute(parameter) == true) Command.Execute(parameter);
    }

    internal abstract object? GetParameter(object? eventArgs);
}

public class InvokeCommandAction : TriggerAction
{
    internal override object? GetParameter(object? eventArgs) => CommandParameter;

    protected override Freezable CreateInstanceCore() => new InvokeCommandAction();
}

public class EventToCommand : TriggerAction
{
    public bool PassEventArgsToCommand { get; set; }

    // Without a CommandParameter (set or bound), the event arguments are passed when asked for.
    internal override object? GetParameter(object? eventArgs) =>
        ReadLocalValue(CommandParameterProperty) != DependencyProperty.UnsetValue ? CommandParameter
        : PassEventArgsToCommand ? eventArgs : null;

    protected override Freezable CreateInstanceCore() => new EventToCommand();
}
