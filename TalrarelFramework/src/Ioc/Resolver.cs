using System.Linq;
using System.Reflection;
using Unity;

namespace Talrarel.Framework.Ioc
{
    /// <summary>
    /// The resolver over a Unity container: registers itself as the IResolver and each [Component]
    /// class of the given assemblies as a single shared instance, built on first use.
    /// </summary>
    public sealed class Resolver : IResolver
    {
        private readonly IUnityContainer _container = new UnityContainer();

        /// <param name="assemblies">The assemblies whose [Component] classes are registered.</param>
        public Resolver(params Assembly[] assemblies)
        {
            _container.RegisterInstance<IResolver>(this);

            foreach (var type in assemblies.SelectMany(a => a.GetTypes())
                                           .Where(t => t.IsClass && !t.IsAbstract && t.IsDefined(typeof(ComponentAttribute), false)))
            {
                _container.RegisterSingleton(type);
            }
        }

        public T Resolve<T>()
        {
            return _container.Resolve<T>();
        }
    }
}
