namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Firmware versions from which the instrument records a feature.
    /// </summary>
    public static class IqSensor
    {
        /// <summary>
        /// First firmware version (1.78) that stores the heading offset.
        /// </summary>
        public const ushort InstrumentVersionHeadingOffset = 178;
    }
}
