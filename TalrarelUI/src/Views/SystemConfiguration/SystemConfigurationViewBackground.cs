namespace Talrarel.UI.Views.SystemConfiguration
{
    /// <summary>
    /// What the system configuration view shows behind its sections (a setting of the program).
    /// </summary>
    public enum SystemConfigurationViewBackground
    {
        None,
        Image,
        Sketch
    }
}
