namespace Talrarel.UI.Utilities.Validation
{
    using System;

    /// <summary>
    /// Raised when a validated value or its text changes; the handlers read the values they
    /// compare from their own fields.
    /// </summary>
    public class ValidatedValueChangedEventArgs : EventArgs
    {
    }
}
