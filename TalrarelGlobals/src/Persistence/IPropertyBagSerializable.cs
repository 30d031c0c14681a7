namespace Talrarel.Globals.Persistence
{
    /// <summary>
    /// A class that stores itself in a PropertyBag. By convention it also has a constructor that
    /// takes the PropertyBag that Serialize returned.
    /// </summary>
    public interface IPropertyBagSerializable
    {
        PropertyBag Serialize();
    }
}
