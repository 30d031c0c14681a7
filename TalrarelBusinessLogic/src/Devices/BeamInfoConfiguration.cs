namespace Talrarel.BusinessLogic.Devices
{
    using Talrarel.Framework.Units;
    using Talrarel.Globals;
    using Talrarel.Globals.Persistence;

    /// <summary>
    /// Configuration for each beam on the IQ disk.
    /// </summary>
    public class BeamInfoConfiguration : IPropertyBagSerializable
    {
        #region Properties

        /// <summary>
        /// Gets and sets the beam number.
        /// </summary>
        public int BeamNumber { get; private set; }

        /// <summary>
        /// Gets and sets the x offset of the beam.
        /// </summary>
        public double BeamOffsetX { get; private set; }

        /// <summary>
        /// Gets and sets the y offset of the beam.
        /// </summary>
        public double BeamOffsetY { get; private set; }

        /// <summary>
        /// Gets and sets the z offset of the beam.
        /// </summary>
        public double BeamOffsetZ { get; private set; }

        /// <summary>
        /// Gets and sets the azimuth of the beam.
        /// </summary>
        public double BeamAzimuth { get; private set; }

        /// <summary>
        /// Gets and sets the elevation of the beam.
        /// </summary>
        public double BeamElevation { get; private set; }

        /// <summary>
        /// Gets and sets the maximum range of the beam in meters.
        /// </summary>
        public double BeamMaximumRange { get; private set; }

        /// <summary>
        /// Gets and sets the system frequency that we were/are using/will use
        /// to take a measurement.
        /// </summary>
        public double SystemFrequency { get; private set; }

        /// <summary>
        /// (multplier factor) used to convert SNR to configured units
        /// </summary>
        public double SnrScale { get; set; }

        /// <summary>
        /// value added to the SNR after applying the snr scale.
        /// </summary>
        public double SnrOffset { get; private set; }

        /// <summary>
        /// Hardware delay from, time when ping was triggered to time when received returned.
        /// </summary>
        public double PingDelay { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Stores the values as given, with no range checks. BeamCalculations treats azimuth and
        /// elevation as radians.
        /// </summary>
        public BeamInfoConfiguration(int beamNumber,
            double systemFrequency,
            double beamOffsetX,
            double beamOffsetY,
            double beamOffsetZ,
            double beamAzimuth,
            double beamElevation,
            double beamMaximumRange,
            double snrScale,
            double snrOffset,
            double pingDelay)
        {
            this.BeamNumber = beamNumber;
            this.SystemFrequency = systemFrequency;
            this.BeamOffsetX = beamOffsetX;
            this.BeamOffsetY = beamOffsetY;
            this.BeamOffsetZ = beamOffsetZ;
            this.BeamAzimuth = beamAzimuth;
            this.BeamElevation = beamElevation;
            this.BeamMaximumRange = beamMaximumRange;
            this.SnrScale = snrScale;
            this.SnrOffset = snrOffset;
            this.PingDelay = pingDelay;
        }

        /// <summary>
        /// Deserializing constructor.
        /// </summary>
        public BeamInfoConfiguration(int beamNumber, PropertyBag serializationInfo)
            : this(
                beamNumber,
                serializationInfo.GetDouble("SystemFrequency"),
                serializationInfo.GetDouble("BeamOffsetX"),
                serializationInfo.GetDouble("BeamOffsetY"),
                serializationInfo.GetDouble("BeamOffsetZ"),
                serializationInfo.GetDouble("BeamAzimuth"),
                serializationInfo.GetDouble("BeamElevation"),
                serializationInfo.GetDouble("BeamMaximumRange"),
                serializationInfo.GetDouble("SnrScale", 0.14),
                serializationInfo.GetDouble("SnrOffset", 0),
                serializationInfo.GetDouble("PingDelay", 0)
                  )
        {
        }

        #endregion

        #region Serialize method

        /// <summary>
        /// BeamNumber is not written to the bag. It must be passed back to the deserializing
        /// constructor on reload.
        /// </summary>
        public PropertyBag Serialize()
        {
            var serializationInfo = new PropertyBag();
            serializationInfo.AddValue("SystemFrequency", this.SystemFrequency);
            serializationInfo.AddValue("BeamOffsetX", this.BeamOffsetX);
            serializationInfo.AddValue("BeamOffsetY", this.BeamOffsetY);
            serializationInfo.AddValue("BeamOffsetZ", this.BeamOffsetZ);
            serializationInfo.AddValue("BeamAzimuth", this.BeamAzimuth);
            serializationInfo.AddValue("BeamElevation", this.BeamElevation);
            serializationInfo.AddValue("BeamMaximumRange", this.BeamMaximumRange);
            serializationInfo.AddValue("SnrScale", this.SnrScale);
            serializationInfo.AddValue("SnrOffset", this.SnrOffset);
            serializationInfo.AddValue("PingDelay", this.PingDelay);
            return serializationInfo;
        }

        #endregion
    }
}
