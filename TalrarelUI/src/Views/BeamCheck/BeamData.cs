namespace Talrarel.UI.Views.BeamCheck
{
    /// <summary>
    /// The amplitude profile of one beam, with what the beam check chart needs to draw it: where
    /// its cells lie along the range and how its counts turn into SNR.
    /// </summary>
    public class BeamData
    {
        /// <summary>
        /// Gets the cell amplitudes, in counts.
        /// </summary>
        /// <value>The cell amplitudes.</value>
        public float[] CellAmplitudes { get; private set; }

        /// <summary>
        /// Gets or sets the beam angle (elevation), in radians.
        /// </summary>
        /// <value>The beam angle.</value>
        public double BeamAngle { get; set; }

        /// <summary>
        /// Gets or sets the beam azimuth, in radians.
        /// </summary>
        /// <value>The beam azimuth.</value>
        public double BeamAzimuth { get; set; }

        /// <summary>
        /// Gets or sets the range of the first cell, in display units.
        /// </summary>
        /// <value>The range offset.</value>
        public double RangeOffset { get; set; }

        /// <summary>
        /// Gets or sets the range step from one cell to the next, in display units.
        /// </summary>
        /// <value>The range scale.</value>
        public double RangeScale { get; set; }

        /// <summary>
        /// Gets or sets the counts to dB offset.
        /// </summary>
        /// <value>The counts to dB offset.</value>
        public double CountsToDbOffset { get; set; }

        /// <summary>
        /// Gets or sets the counts to dB scale.
        /// </summary>
        /// <value>The counts to dB scale.</value>
        public double CountsToDbScale { get; set; }

        /// <summary>
        /// Gets or sets the noise level, in counts.
        /// </summary>
        /// <value>The noise.</value>
        public double Noise { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BeamData" /> class.
        /// </summary>
        /// <param name="cellAmplitudes">The cell amplitudes.</param>
        /// <param name="beamAngle">The beam angle.</param>
        /// <param name="beamAzimuth">The beam azimuth.</param>
        /// <param name="rangeOffset">The range offset.</param>
        /// <param name="rangeScale">The range scale.</param>
        /// <param name="countsOffset">The counts offset.</param>
        /// <param name="countsScale">The counts scale.</param>
        /// <param name="noise">The noise.</param>
        public BeamData(float[] cellAmplitudes, double beamAngle, double beamAzimuth,
            double rangeOffset, double rangeScale, double countsOffset, double countsScale,
            double noise)
        {
            this.CellAmplitudes = cellAmplitudes;
            this.BeamAngle = beamAngle;
            this.BeamAzimuth = beamAzimuth;
            this.RangeOffset = rangeOffset;
            this.RangeScale = rangeScale;
            this.CountsToDbOffset = countsOffset;
            this.CountsToDbScale = countsScale;
            this.Noise = noise;
        }
    }
}
