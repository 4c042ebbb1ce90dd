// Stand-in for Reflex (the dependency-injection package, not served by a registry): only the members the game and its host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Reflex.Attributes
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class InjectAttribute : Attribute { }
}
namespace Reflex.Enums
{
    public enum Lifetime { Singleton, Transient, Scoped }
    public enum Resolution { Lazy, Eager }
}
namespace Reflex.Core
{
    using Reflex.Enums;

    public sealed class Container : IDisposable
    {
        internal sealed class Binding
        {
            public Func<Container, object> Factory;
            public Lifetime Lifetime;
            public Resolution Resolution;
            public object Instance;
            public bool Made;
        }

        readonly Container _parent;
        internal readonly Dictionary<Type, Binding> _bindings = new Dictionary<Type, Binding>();
        readonly List<IDisposable> _disposables = new List<IDisposable>();

        internal Container(Container parent) { _parent = parent; }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (type == typeof(Container)) return this;
            for (var c = this; c != null; c = c._parent)
                if (c._bindings.TryGetValue(type, out var b)) return c.Make(b);
            throw new InvalidOperationException($"Reflex: nothing is registered for {type.FullName}");
        }

        public bool HasBinding(Type type) => type == typeof(Container) || _bindings.ContainsKey(type) || (_parent?.HasBinding(type) ?? false);

        object Make(Binding b)
        {
            // A Scoped binding is made anew on every resolve in this stub, the same as Transient,
            // and the object is made and tracked by the container that holds the binding. Reflex
            // instead keeps one Scoped instance per container.
            if (b.Lifetime == Lifetime.Singleton && b.Made) return b.Instance;
            var o = b.Factory(this);
            if (b.Lifetime == Lifetime.Singleton) { b.Instance = o; b.Made = true; }
            if (o is IDisposable d) _disposables.Add(d);
            return o;
        }

        /// <summary>Makes a T through its widest constructor, resolving each argument.</summary>
        public T Construct<T>()
        {
            var ctor = typeof(T).GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var o = (T)ctor.Invoke(ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
            Injectors.AttributeInjector.Inject(o, this);
            return o;
        }

        /// <summary>A child container (a scene's scope) whose resolutions fall back to this one.</summary>
        public Container Scope(Action<ContainerBuilder> install)
        {
            var builder = new ContainerBuilder(this);
            install?.Invoke(builder);
            return builder.Build();
        }

        public void Dispose()
        {
            foreach (var d in Enumerable.Reverse(_disposables)) d.Dispose();
            _disposables.Clear();
        }
    }

    public sealed class ContainerBuilder
    {
        readonly Container _container;
        public ContainerBuilder() : this(null) { }
        internal ContainerBuilder(Container parent) { _container = new Container(parent); }

        public ContainerBuilder RegisterFactory<T>(Func<Container, T> factory, Lifetime lifetime, Resolution resolution)
        {
            _container._bindings[typeof(T)] = new Container.Binding { Factory = c => factory(c), Lifetime = lifetime, Resolution = resolution };
            return this;
        }

        public Container Build()
        {
            foreach (var pair in _container._bindings.Where(p => p.Value.Resolution == Resolution.Eager).ToList())
                _container.Resolve(pair.Key);
            return _container;
        }
    }

    public interface IInstaller { void InstallBindings(ContainerBuilder containerBuilder); }
}
namespace Reflex.Injectors
{
    public static class AttributeInjector
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static void Inject(object target, Core.Container container)
        {
            for (var t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(Members | BindingFlags.DeclaredOnly).Where(f => f.IsDefined(typeof(Attributes.InjectAttribute))))
                    f.SetValue(target, container.Resolve(f.FieldType));
                foreach (var p in t.GetProperties(Members | BindingFlags.DeclaredOnly).Where(p => p.IsDefined(typeof(Attributes.InjectAttribute))))
                    p.SetValue(target, container.Resolve(p.PropertyType));
                foreach (var m in t.GetMethods(Members | BindingFlags.DeclaredOnly).Where(m => m.IsDefined(typeof(Attributes.InjectAttribute))))
                    m.Invoke(target, m.GetParameters().Select(p => container.Resolve(p.ParameterType)).ToArray());
            }
        }
    }

    public static class GameObjectInjector
    {
        public static void InjectRecursive(UnityEngine.GameObject gameObject, Core.Container container)
        {
            foreach (var mb in gameObject.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
                AttributeInjector.Inject(mb, container);
        }
    }
}
