namespace Talrarel.UI.Views.BeamCheck
{
    /// <summary>
    /// The quantity a beam check chart plots: SNR or amplitude against range, or range itself.
    /// </summary>
    public enum BeamCheckXAxis
    {
        SNR,
        Amplitude,
        Range
    }
}
