namespace Talrarel.UI.Views.ChannelCheck
{
    using System;

    /// <summary>
    /// This little class is for holding all of the beam data of a
    /// channelCheck file in memory.
    /// </summary>
    public class ChannelCheckBeamData
    {
        /// <summary>
        /// Gets the cell amplitudes.
        /// </summary>
        /// <value>The cell amplitudes.</value>
        public float[] CellAmplitudes { get; private set; }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public String FileName { get; set; }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        /// <value>The serial number.</value>
        public String SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>The start time.</value>
        public String StartTime { get; set; }

        /// <summary>
        /// Gets or sets the beam number.
        /// </summary>
        /// <value>The beam number.</value>
        public int BeamNumber { get; set; }

        /// <summary>
        /// Gets or sets the beam angle.
        /// </summary>
        /// <value>The beam angle.</value>
        public double BeamAngle { get; set; }

        /// <summary>
        /// Gets or sets the beam azimuth.
        /// </summary>
        /// <value>The beam azimuth.</value>
        public double BeamAzimuth { get; set; }

        /// <summary>
        /// Gets or sets the range offset.
        /// </summary>
        /// <value>The range offset.</value>
        public double RangeOffset { get; set; }

        /// <summary>
        /// Gets or sets the range scale.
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
        /// Gets or sets the noise.
        /// </summary>
        /// <value>The noise.</value>
        public double Noise { get; set; }

        /// <summary>
        /// Gets or sets the size of the cell.
        /// </summary>
        /// <value>The size of the cell.</value>
        public double CellSize { get; set; }

        /// <summary>
        /// Gets or sets the length of the pulse.
        /// </summary>
        /// <value>The length of the pulse.</value>
        public double PulseLength { get; set; }

        /// <summary>
        /// Gets or sets the number of cells.
        /// </summary>
        /// <value>The number of cells.</value>
        public int NumberOfCells { get; set; }

        /// <summary>
        /// Gets or sets the blanking distance.
        /// </summary>
        /// <value>The blanking distance.</value>
        public double BlankingDistance { get; set; }

        /// <summary>
        /// Gets or sets the integrated velocity cell start.
        /// </summary>
        /// <value>The integrated velocity cell start.</value>
        public double IntegratedVelocityCellStart { get; set; }

        /// <summary>
        /// Gets or sets the integrated velocity cell end.
        /// </summary>
        /// <value>The integrated velocity cell end.</value>
        public double IntegratedVelocityCellEnd { get; set; }

        /// <summary>
        /// Gets or sets the system frequency.
        /// </summary>
        /// <value>The system frequency.</value>
        public double SystemFrequency { get; set; }

        /// <summary>
        /// Gets or sets the ping delay beam1.
        /// </summary>
        /// <value>The ping delay beam1.</value>
        public double PingDelayBeam1 { get; set; }

        /// <summary>
        /// Gets or sets the ping delay beam2.
        /// </summary>
        /// <value>The ping delay beam2.</value>
        public double PingDelayBeam2 { get; set; }

        /// <summary>
        /// Gets or sets the average depth.
        /// </summary>
        /// <value>The average depth.</value>
        public double AverageDepth { get; set; }

        /// <summary>
        /// Gets or sets the average pitch.
        /// </summary>
        /// <value>The average pitch.</value>
        public double AveragePitch { get; set; }

        /// <summary>
        /// Gets or sets the average roll.
        /// </summary>
        /// <value>The average roll.</value>
        public double AverageRoll { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelCheckBeamData" /> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="beamNumber">The beam number.</param>
        /// <param name="cellAmplitudes">The cell amplitudes.</param>
        /// <param name="beamAngle">The beam angle.</param>
        /// <param name="beamAzimuth">The beam azimuth.</param>
        /// <param name="rangeOffset">The range offset.</param>
        /// <param name="rangeScale">The range scale.</param>
        /// <param name="countsOffset">The counts offset.</param>
        /// <param name="countsScale">The counts scale.</param>
        /// <param name="noise">The noise.</param>
        /// <param name="cellSize">Size of the cell.</param>
        /// <param name="pulseLength">Length of the pulse.</param>
        /// <param name="numberOfCells">The number of cells.</param>
        /// <param name="blankingDistane">The blanking distane.</param>
        /// <param name="ivcStart">The IVC start.</param>
        /// <param name="ivcEnd">The IVC end.</param>
        /// <param name="systemFrequency">The system frequency.</param>
        /// <param name="pingDelayBeam1">The ping delay beam1.</param>
        /// <param name="pingDelayBeam2">The ping delay beam2.</param>
        /// <param name="averageDepth">The average depth.</param>
        /// <param name="averagePitch">The average pitch.</param>
        /// <param name="averageRoll">The average roll.</param>
        public ChannelCheckBeamData(String fileName, String serialNumber, String startTime,
            int beamNumber, float[] cellAmplitudes, double beamAngle, double beamAzimuth,
            double rangeOffset, double rangeScale, double countsOffset, double countsScale,
            double noise, double cellSize, double pulseLength, int numberOfCells,
            double blankingDistane, double ivcStart, double ivcEnd, double systemFrequency,
            double pingDelayBeam1, double pingDelayBeam2, double averageDepth,
            double averagePitch, double averageRoll)
        {
            // The constructor only copies its arguments into the properties and validates nothing,
            // so null strings, a null amplitude array, and zero or negative numbers are all stored
            // unchanged. Most parameters are doubles in a long run, so passing two in the wrong
            // order still compiles and nothing here detects it.
            this.FileName = fileName;
            this.SerialNumber = serialNumber;
            this.StartTime = startTime;
            this.BeamNumber = beamNumber;
            // The array reference itself is stored, not a copy, so later writes to the caller's
            // array show up in CellAmplitudes. This is the only place it is set, because its
            // setter is private. Every other property can still be changed after construction.
            this.CellAmplitudes = cellAmplitudes;
            this.BeamAngle = beamAngle;
            this.BeamAzimuth = beamAzimuth;
            this.RangeOffset = rangeOffset;
            this.RangeScale = rangeScale;
            // The counts parameters fill the CountsToDb properties. Because the names differ,
            // check the positions when adding or reordering parameters.
            this.CountsToDbOffset = countsOffset;
            this.CountsToDbScale = countsScale;
            this.Noise = noise;
            this.CellSize = cellSize;
            this.PulseLength = pulseLength;
            // NumberOfCells is stored separately from CellAmplitudes.Length, and nothing here
            // checks that the two agree, so callers cannot rely on them matching.
            this.NumberOfCells = numberOfCells;
            this.BlankingDistance = blankingDistane;
            // ivcStart and ivcEnd fill the IntegratedVelocityCell properties. This class does not
            // check that the start is at or before the end.
            this.IntegratedVelocityCellStart = ivcStart;
            this.IntegratedVelocityCellEnd = ivcEnd;
            this.SystemFrequency = systemFrequency;
            // Only two ping delays are held, for beam 1 and beam 2, whatever BeamNumber says about
            // the beam this object describes.
            this.PingDelayBeam1 = pingDelayBeam1;
            this.PingDelayBeam2 = pingDelayBeam2;
            // The averages are stored as given. Nothing here computes them from the cell data.
            this.AverageDepth = averageDepth;
            this.AveragePitch = averagePitch;
            this.AverageRoll = averageRoll;
        }
    }
}
