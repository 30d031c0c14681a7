using System;

namespace Talrarel.Globals.Persistence
{
    /// <summary>
    /// Thrown when a PropertyBag lacks a value that has no default, holds a value of another kind
    /// than the one asked for, or when a text is not a PropertyBag at all.
    /// </summary>
    public class PersistenceException : Exception
    {
        public PersistenceException()
            : base("The settings data is missing or invalid.")
        {
        }

        public PersistenceException(string message)
            : base(message)
        {
        }
    }
}
