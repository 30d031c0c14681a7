namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Beam counts of the recorded data.
    /// </summary>
    public static class BeamInfo
    {
        /// <summary>
        /// Number of beams that carry a good cell count in a recorded subsample.
        /// </summary>
        public const int NumberOfSupportedBeams = 4;
    }
}
