/*
 * Declares a class with no members beyond an empty parameterless constructor.
 */
namespace Taltevan.YtsConversion
{
    public class ngstructures
    {
        public ngstructures()
        {
        }
    }
}
