// Stand-in for Prism.Ioc (Prism.Core, with the DryIoc container), not the real library: a small reflection
// container with constructor injection, singletons, instances, named registrations and unregistered concrete types.
using System.Reflection;
using Prism.Mvvm;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
        object Resolve(Type type, string name);
        T Resolve<T>() => (T)Resolve(typeof(T));
        T Resolve<T>(string name) => (T)Resolve(typeof(T), name);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry Register(Type from, Type to, string? name = null);
        IContainerRegistry RegisterSingleton(Type from, Type to);
        IContainerRegistry RegisterInstance(Type type, object instance);

        IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom => RegisterSingleton(typeof(TFrom), typeof(TTo));
        IContainerRegistry RegisterInstance<T>(T instance) => RegisterInstance(typeof(T), instance!);

        // A view for navigation is resolved as object under its name (the class name unless one is given).
        IContainerRegistry RegisterForNavigation<TView>(string? name = null) =>
            Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);

        IContainerRegistry RegisterForNavigation<TView, TViewModel>(string? name = null)
        {
            ViewModelLocator.Register(typeof(TView), typeof(TViewModel));
            return RegisterForNavigation<TView>(name);
        }

        IContainerRegistry RegisterDialog<TView, TViewModel>(string? name = null)
        {
            ViewModelLocator.Register(typeof(TView), typeof(TViewModel));
            return Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);
        }
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry { }

    public class ContainerExtension : IContainerExtension
    {
        private readonly Dictionary<(Type, string?), Func<object>> _factories = new();
        private readonly object _lock = new();

        public IContainerRegistry Register(Type from, Type to, string? name = null)
        {
            lock (_lock) _factories[(from, name)] = () => Create(to);
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            var instance = new Lazy<object>(() => Create(to));
            lock (_lock) _factories[(from, null)] = () => instance.Value;
            return this;
        }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            lock (_lock) _factories[(type, null)] = () => instance;
            return this;
        }

        public object Resolve(Type type) => Resolve(type, null);

        public object Resolve(Type type, string? name)
        {
            Func<object>? factory;
            lock (_lock) _factories.TryGetValue((type, name), out factory);
            if (factory != null) return factory();
            // Failures to resolve throw InvalidOperationException here; Prism reports them as
            // ContainerResolutionException.
            if (name != null)
                throw new InvalidOperationException($"Nothing is registered under the name '{name}' for {type.FullName}.");
            return Create(type);
        }

        private bool CanResolve(ParameterInfo p)
        {
            var t = p.ParameterType;
            lock (_lock)
                if (_factories.ContainsKey((t, null))) return true;
            // Delegate parameters such as Func<T> are never injected in this stub; Prism's DryIoc
            // setup builds them without registration.
            return !t.IsAbstract && !t.IsInterface && !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !t.IsByRef && !t.ContainsGenericParameters
                && !typeof(Delegate).IsAssignableFrom(t)
                && t.GetConstructors().Length > 0;
        }

        private object Create(Type type)
        {
            if (type.IsAbstract || type.IsInterface)
                throw new InvalidOperationException($"{type.FullName} is not registered and cannot be constructed.");
            // The constructor with the most parameters that can all be resolved (or have defaults) wins.
            foreach (var ctor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var ps = ctor.GetParameters();
                if (!ps.All(p => CanResolve(p) || p.HasDefaultValue)) continue;
                var args = ps.Select(p => CanResolve(p) ? Resolve(p.ParameterType) : p.DefaultValue).ToArray();
                try { return ctor.Invoke(args); }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            if (type.IsValueType) return Activator.CreateInstance(type)!;
            throw new InvalidOperationException($"No constructor of {type.FullName} can be satisfied by the container.");
        }
    }
}
