namespace Talrarel.UI.Views.ChannelCheck
{
    /// <summary>
    /// The quantity a channel check chart plots: SNR or amplitude against range, or range itself.
    /// </summary>
    public enum ChannelCheckAxisLabelEnum
    {
        SNR,
        Amplitude,
        Range
    }
}
