namespace msclr.interop
{
    /// <summary>
    /// Base of the marshalling context nodes such as UnmanagedStringBuffer; it holds nothing of its
    /// own.
    /// </summary>
    internal class context_node_base
    {
    }
}
