using System;

namespace Talrarel.Framework.Ioc
{
    /// <summary>
    /// Marks a class of which the resolver keeps one shared instance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ComponentAttribute : Attribute
    {
    }
}
