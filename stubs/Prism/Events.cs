// Stand-in for Prism.Events (Prism.Core), not the real library: the event aggregator, PubSubEvent<T> with
// filters, thread options and weak (keepSubscriberReferenceAlive false) or strong subscriptions.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Prism.Events
{
    public enum ThreadOption { PublisherThread, UIThread, BackgroundThread }

    /// <summary>
    /// Prism's token unsubscribes when disposed and can be passed to Unsubscribe; this one has no
    /// members and does neither.
    /// </summary>
    public sealed class SubscriptionToken
    {
        internal SubscriptionToken() { }
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new();
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var e))
                    _events[typeof(TEventType)] = e = new TEventType { SynchronizationContext = _context };
                return (TEventType)e;
            }
        }
    }

    public abstract class EventBase
    {
        // The UI context captured when the aggregator was built; UIThread subscriptions are posted to it.
        public SynchronizationContext? SynchronizationContext { get; set; }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Subscription> _subscriptions = new();

        public SubscriptionToken Subscribe(Action<TPayload> action, Predicate<TPayload>? filter) =>
            Subscribe(action, ThreadOption.PublisherThread, false, filter);

        public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption option, bool keepSubscriberReferenceAlive, Predicate<TPayload>? filter)
        {
            ArgumentNullException.ThrowIfNull(action);
            var token = new SubscriptionToken();
            var sub = new Subscription(token, new DelegateReference(action, keepSubscriberReferenceAlive),
                filter == null ? null : new DelegateReference(filter, keepSubscriberReferenceAlive), option);
            lock (_subscriptions) _subscriptions.Add(sub);
            return token;
        }

        public virtual void Publish(TPayload payload)
        {
            List<(Action<TPayload>, ThreadOption)> targets = new();
            lock (_subscriptions)
            {
                for (int i = _subscriptions.Count - 1; i >= 0; i--)
                {
                    var s = _subscriptions[i];
                    var action = s.Action.Target as Action<TPayload>;
                    var filter = s.Filter?.Target as Predicate<TPayload>;
                    if (action == null || (s.Filter != null && filter == null)) { _subscriptions.RemoveAt(i); continue; }
                    targets.Add((filter == null ? action : p => { if (filter(p)) action(p); }, s.Option));
                }
            }
            targets.Reverse();
            foreach (var (action, option) in targets)
            {
                switch (option)
                {
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => action(payload));
                        break;
                    case ThreadOption.UIThread:
                        PostToUI(() => action(payload));
                        break;
                    default:
                        action(payload);
                        break;
                }
            }
        }

        public virtual void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (_subscriptions)
            {
                var i = _subscriptions.FindIndex(s => Equals(s.Action.Target, subscriber));
                if (i >= 0) _subscriptions.RemoveAt(i);
            }
        }

        public virtual bool Contains(Action<TPayload> subscriber)
        {
            lock (_subscriptions) return _subscriptions.Any(s => Equals(s.Action.Target, subscriber));
        }

        /// <summary>
        /// With no captured context, this stub falls back to the WPF dispatcher; Prism throws
        /// InvalidOperationException when a UIThread subscription is made without one.
        /// </summary>
        private void PostToUI(Action action)
        {
            if (SynchronizationContext != null) SynchronizationContext.Post(_ => action(), null);
            else WpfDispatcher.Post(action);
        }

        private sealed record Subscription(SubscriptionToken Token, DelegateReference Action, DelegateReference? Filter, ThreadOption Option);
    }

    // Kept apart so that code paths not using the UI thread never load WPF.
    internal static class WpfDispatcher
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Post(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null) dispatcher.BeginInvoke(action);
            else action();
        }
    }

    // Holds a delegate strongly, or only its target weakly so that the subscription dies with the subscriber.
    internal sealed class DelegateReference
    {
        private readonly Delegate? _strong;
        private readonly WeakReference? _target;
        private readonly MethodInfo? _method;
        private readonly Type? _type;

        public DelegateReference(Delegate d, bool keepAlive)
        {
            if (keepAlive || d.Target == null) { _strong = d; return; }
            _target = new WeakReference(d.Target);
            _method = d.Method;
            _type = d.GetType();
        }

        public Delegate? Target
        {
            get
            {
                if (_strong != null) return _strong;
                var t = _target!.Target;
                return t == null ? null : Delegate.CreateDelegate(_type!, t, _method!);
            }
        }
    }
}
