using Talrarel.Framework.Ioc;

namespace Talrarel.Framework.UI
{
    /// <summary>
    /// Base of the view models: a model that keeps the resolver it was built with.
    /// </summary>
    public abstract class ControlModelBase : ModelBase, IControlModel
    {
        protected ControlModelBase(IResolver resolver)
        {
            Resolver = resolver;
        }

        public IResolver Resolver { get; }
    }
}
