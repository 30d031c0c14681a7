namespace Talrarel.UI.Views.BeamCheck
{
    /// <summary>
    /// Whether the beam check shows the average of the pings received (live) or of a sample range
    /// (file), or one ping at a time.
    /// </summary>
    public enum Averaging
    {
        Enabled,
        Disabled
    }
}
