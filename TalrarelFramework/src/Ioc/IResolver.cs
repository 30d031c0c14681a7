namespace Talrarel.Framework.Ioc
{
    /// <summary>
    /// Gives the program's parts: one shared instance of a [Component] class, a new instance of
    /// any other class, built with the parts its constructor asks for.
    /// </summary>
    public interface IResolver
    {
        T Resolve<T>();
    }
}
