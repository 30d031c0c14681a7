using System;

namespace Talrarel.Globals
{
    /// <summary>
    /// An error that the user is told about, after which the program goes on.
    /// GlobalUtilities.IsCommonException counts it as a common exception.
    /// </summary>
    public class NonfatalApplicationException : Exception
    {
        public NonfatalApplicationException(string message)
            : base(message)
        {
        }
    }
}
