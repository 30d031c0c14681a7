namespace Talrarel.UI.Utilities.Validation
{
    /// <summary>
    /// A value edited as text: the text shown, whether it is valid and why not.
    /// </summary>
    public interface IValidatedValue
    {
        string Text { get; set; }

        bool IsValid { get; }

        /// <summary>
        /// The reason the value is not valid; null when it is.
        /// </summary>
        string ErrorMessage { get; }
    }
}
