// Replacement for Taltevan.C3's AppSettings: the settings object that a DataSession hands to the
// live session. The program creates it empty and sets nothing on it, so it holds no members.
namespace Taltevan.C3
{
    /// <summary>
    /// Settings shared by a data session and the live session.
    /// </summary>
    public class AppSettings
    {
    }
}
