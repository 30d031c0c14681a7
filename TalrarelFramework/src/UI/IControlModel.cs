using Talrarel.Framework.Ioc;

namespace Talrarel.Framework.UI
{
    /// <summary>
    /// The model of a view, dialog or ribbon control: reaches the program's shared parts through
    /// its resolver.
    /// </summary>
    public interface IControlModel
    {
        IResolver Resolver { get; }
    }
}
