// Stand-in for Reflex (the dependency-injection package, not served by a registry): only the members the game calls.
using System;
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
    public sealed class Container { }
    public sealed class ContainerBuilder
    {
        public ContainerBuilder RegisterFactory<T>(Func<Container, T> factory, Enums.Lifetime lifetime, Enums.Resolution resolution) => this;
    }
    public interface IInstaller { void InstallBindings(ContainerBuilder containerBuilder); }
}
namespace Reflex.Injectors
{
    public static class GameObjectInjector
    {
        public static void InjectRecursive(UnityEngine.GameObject gameObject, Core.Container container) { }
    }
}
