using Components3;
using Talrarel.Framework.Units;
using Talrarel.Globals.Persistence;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Flow computation settings, kept both in a property bag and in the device setup structure,
    /// with fields gated by firmware version.
    /// </summary>
    public class FlowSettingsConfiguration : IPropertyBagSerializable
    {
        /// <summary>
        /// Gets or sets the type of the mean velocity equation type.
        /// </summary>
        /// <value>
        /// The type of the mean velocity equation.
        /// </value>
        public MeanVelocityEquationType MeanVelocityEquationType { get; set; }
        /// <summary>
        /// Gets or sets the mean velocity equation offset.
        /// </summary>
        /// <value>
        /// The mean velocity equation offset.
        /// </value>
        public double MeanVelocityEquationOffset { get; set; }
        /// <summary>
        /// Gets or sets the mean velocity equation coefficient.
        /// </summary>
        /// <value>
        /// The mean velocity equation coefficient.
        /// </value>
        public double MeanVelocityEquationCoefficient { get; set; }        
        /// <summary>
        /// Gets or sets the mean velocity equation stage coefficient.
        /// </summary>
        /// <value>
        /// The mean velocity equation stage coefficient.
        /// </value>
        public double MeanVelocityEquationStageCoefficient { get; set; }
        /// <summary>
        /// Gets or sets the type of the index velocity.
        /// </summary>
        /// <value>
        /// The type of the index velocity.
        /// </value>
        public IndexVelocityType IndexVelocityType { get; set; }
        /// <summary>
        /// Gets or sets the type of the index velocity SL.
        /// </summary>
        /// <value>
        /// The type of the index velocity SL.
        /// </value>
        public IndexVelocitySlType IndexVelocityTypeSl { get; set; }
        /// <summary>
        /// Gets or sets the flow initialize volume.
        /// </summary>
        /// <value>
        /// The flow initialize volume.
        /// </value>
        public FlowInitializeVolume FlowInitializeVolume { get; set; }
        /// <summary>
        /// Gets or sets the initial volume value.
        /// </summary>
        /// <value>
        /// The initial volume value.
        /// </value>
        public double InitialVolumeValue { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [use flow threshold].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use flow threshold]; otherwise, <c>false</c>.
        /// </value>
        public bool UseFlowThreshold { get; set; }
        /// <summary>
        /// Gets or sets the flow threshold.
        /// </summary>
        /// <value>
        /// The flow threshold.
        /// </value>
        public double FlowThreshold { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [use velocity threshold].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use velocity threshold]; otherwise, <c>false</c>.
        /// </value>
        public bool UseVelocityThreshold { get; set; }
        /// <summary>
        /// Gets or sets the velocity threshold.
        /// </summary>
        /// <value>
        /// The velocity threshold.
        /// </value>
        public double VelocityThreshold { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [use stage threshold].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use stage threshold]; otherwise, <c>false</c>.
        /// </value>
        public bool UseStageThreshold { get; set; }
        /// <summary>
        /// Gets or sets the stage threshold.
        /// </summary>
        /// <value>
        /// The stage threshold.
        /// </value>
        public double StageThreshold { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether [use reverse flow].
        /// </summary>
		/// <value>
		///   <c>true</c> if [use reverse flow]; otherwise, <c>false</c>.
		/// </value>
		public bool UseReverseFlow { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether [use velocity filter].
        /// </summary>
		/// <value>
		///   <c>true</c> if [use velocity filter]; otherwise, <c>false</c>.
		/// </value>
		public bool UseVelocityFilter { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [use SNR filter].
        /// </summary>
		/// <value>
		///   <c>true</c> if [use SNR filter]; otherwise, <c>false</c>.
		/// </value>
        public bool UseSnrFilter { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [use smart pulse detection].
        /// </summary>
		/// <value>
		///   <c>true</c> if [use smart pulse detection]; otherwise, <c>false</c>.
		/// </value>
        public bool UseSmartPulse { get; set; }

        #region Constructors
        /// <summary>
        /// Constructor for deserialization.
        /// </summary>
        public FlowSettingsConfiguration(PropertyBag serializationInfo)
        {
            // The first twelve keys are required. The later ones have defaults so that bags saved
            // before those settings existed still load.
            MeanVelocityEquationType = serializationInfo.GetEnum<MeanVelocityEquationType>("MeanVelocityEquationType");
            MeanVelocityEquationOffset = serializationInfo.GetDouble("MeanVelocityEquationOffset");
            MeanVelocityEquationCoefficient = serializationInfo.GetDouble("MeanVelocityEquationCoefficient");
            MeanVelocityEquationStageCoefficient = serializationInfo.GetDouble("MeanVelocityEquationStageCoefficient");
            IndexVelocityType = serializationInfo.GetEnum<IndexVelocityType>("IndexVelocityType");
            IndexVelocityTypeSl = serializationInfo.GetEnum<IndexVelocitySlType>("IndexVelocityTypeSl");
            FlowInitializeVolume = serializationInfo.GetEnum<FlowInitializeVolume>("FlowInitializeVolume");
            InitialVolumeValue = serializationInfo.GetDouble("InitialVolumeValue");
            UseFlowThreshold = serializationInfo.GetBoolean("UseFlowThreshold");
            FlowThreshold = serializationInfo.GetDouble("FlowThreshold");
            UseVelocityThreshold = serializationInfo.GetBoolean("UseVelocityThreshold");
            VelocityThreshold = serializationInfo.GetDouble("VelocityThreshold");
            UseStageThreshold = serializationInfo.GetBoolean("UseStageThreshold", false);
            StageThreshold = serializationInfo.GetDouble("StageThreshold", 0.0);
            UseReverseFlow = serializationInfo.GetBoolean("UseReverseFlow", false);
            // The bag defaults the velocity filter, SNR filter and smart pulse to on, and stage
            // threshold and reverse flow to off.
            UseVelocityFilter = serializationInfo.GetBoolean("UseVelocityFilter", true);
            UseSnrFilter = serializationInfo.GetBoolean("UseSnrFilter", true);
            UseSmartPulse = serializationInfo.GetBoolean("UseSmartPulse", true);
        }

        /// <summary>
        /// Reads from the device setup structure. Fields the given firmware version lacks keep
        /// their C# defaults (false or 0), except UseSmartPulse.
        /// </summary>
        public FlowSettingsConfiguration(YtsFixedValue iqSetup, ushort uFirmwareVersion)
        {
            int nMeanVelocityEquationType = (int)iqSetup.Get("flowSetup.equationType", string.Empty, (byte)DefTyp.TypDEFT_INT);
            // A stored 0 is read as Index. Any other value is cast directly, even if no member
            // matches it.
            MeanVelocityEquationType = nMeanVelocityEquationType == 0 ? MeanVelocityEquationType.Index : (MeanVelocityEquationType)nMeanVelocityEquationType;
            MeanVelocityEquationOffset = (double)iqSetup.Get("flowSetup.velocityOffset", BaseUnits.Velocity.IqUnitName, (byte)DefTyp.TypDEFT_DOUBLE);
            MeanVelocityEquationCoefficient = (double)iqSetup.Get("flowSetup.velocityCoeff", string.Empty, (byte)DefTyp.TypDEFT_DOUBLE);
            // The stage coefficient is read in 1/m regardless of the display unit.
            MeanVelocityEquationStageCoefficient = (double)iqSetup.Get("flowSetup.stageCoeff", "1/m", (byte)DefTyp.TypDEFT_DOUBLE);
            IndexVelocityType = (IndexVelocityType)(int)iqSetup.Get("flowSetup.velocityType", string.Empty, (byte)DefTyp.TypDEFT_INT);
            IndexVelocityTypeSl = (IndexVelocitySlType)(int)iqSetup.Get("flowSetup.velocityTYpe", string.Empty, (byte)DefTyp.TypDEFT_INT); //Bad misspelling from firmware
            FlowInitializeVolume = (FlowInitializeVolume)(int)iqSetup.Get("flowSetup.initializeVolume", string.Empty, (byte)DefTyp.TypDEFT_INT);
            InitialVolumeValue = (double)iqSetup.Get("flowSetup.initialVolumeValue", BaseUnits.Volume.IqUnitName, (byte)DefTyp.TypDEFT_DOUBLE);
            UseFlowThreshold = 0 != (byte)iqSetup.Get("flowSetup.useFlowThreshold", string.Empty, (byte)DefTyp.TypDEFT_BYTE);
            FlowThreshold = (double)iqSetup.Get("flowSetup.flowThreshold", BaseUnits.Flow.IqUnitName, (byte)DefTyp.TypDEFT_DOUBLE);
            UseVelocityThreshold = 0 != (byte)iqSetup.Get("flowSetup.useVelocityThreshold", string.Empty, (byte)DefTyp.TypDEFT_BYTE);
            VelocityThreshold = (double)iqSetup.Get("flowSetup.velocityThreshold", BaseUnits.Velocity.IqUnitName, (byte)DefTyp.TypDEFT_DOUBLE);

            // Firmware below 79 has no stage threshold, so it stays off at 0.
            if (uFirmwareVersion >= 79)
            {
                UseStageThreshold = 0 != (byte)iqSetup.Get("flowSetup.useStageThreshold", string.Empty, (byte)DefTyp.TypDEFT_BYTE);
                StageThreshold = (double)iqSetup.Get("flowSetup.stageThreshold", BaseUnits.Length.IqUnitName, (byte)DefTyp.TypDEFT_DOUBLE);
            }
            // Versions 79 to 161 keep reverse flow and the velocity filter in spare bytes 0 and 1.
            // From 162 they have named fields. The two ranges never overlap.
            if (uFirmwareVersion >= 79 && uFirmwareVersion < 162)
            {
				UseReverseFlow = 0 != (byte)iqSetup.Get("flowSetup.spare1[0]", string.Empty, (byte)DefTyp.TypDEFT_BYTE);
				UseVelocityFilter = 0 != (byte)iqSetup.Get("flowSetup.spare1[1]", string.Empty, (byte)DefTyp.TypDEFT_BYTE);
            }
            if (uFirmwareVersion >= 162)
            {
				UseReverseFlow = 0 != (byte)iqSetup.Get("flowSetup.useReverseFlow", string.Empty, (byte)DefTyp.TypDEFT_BYTE);
				UseVelocityFilter = 0 != (byte)iqSetup.Get("flowSetup.useVelocityFilter", string.Empty, (byte)DefTyp.TypDEFT_BYTE);
            }
            // Before 172 UseSnrFilter stays false here, whereas the bag constructor defaults it to
            // true.
            if (uFirmwareVersion >= 172)
            {
                UseSnrFilter = 0 != (byte)iqSetup.Get("flowSetup.useSnrFilter", string.Empty, (byte)DefTyp.TypDEFT_BYTE);
            }
            // Firmware before 178 has no smart pulse field, so it is treated as on.
            UseSmartPulse = true;
            if (uFirmwareVersion >= 178)
            {
                UseSmartPulse = 0 != (byte)iqSetup.Get("flowSetup.useSmartPulse", string.Empty, (byte)DefTyp.TypDEFT_BYTE);
            }

        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Serializes this instance.
        /// </summary>
        public PropertyBag Serialize()
        {
            // Writes every field, including ones the device firmware lacks, so a later load never
            // needs its defaults for bags written here.
            var bag = new PropertyBag();
            bag.AddValue("MeanVelocityEquationType", MeanVelocityEquationType);
            bag.AddValue("MeanVelocityEquationOffset", MeanVelocityEquationOffset);
            bag.AddValue("MeanVelocityEquationCoefficient", MeanVelocityEquationCoefficient);
            bag.AddValue("MeanVelocityEquationStageCoefficient", MeanVelocityEquationStageCoefficient);
            bag.AddValue("IndexVelocityType", IndexVelocityType);
            bag.AddValue("IndexVelocityTypeSl", IndexVelocityTypeSl);
            bag.AddValue("FlowInitializeVolume", FlowInitializeVolume);
            bag.AddValue("InitialVolumeValue", InitialVolumeValue);
            bag.AddValue("UseFlowThreshold", UseFlowThreshold);
            bag.AddValue("FlowThreshold", FlowThreshold);
            bag.AddValue("UseVelocityThreshold", UseVelocityThreshold);
            bag.AddValue("VelocityThreshold", VelocityThreshold);
            bag.AddValue("UseStageThreshold", UseStageThreshold);
            bag.AddValue("StageThreshold", StageThreshold);
			bag.AddValue("UseReverseFlow", UseReverseFlow);
			bag.AddValue("UseVelocityFilter", UseVelocityFilter);
            bag.AddValue("UseSnrFilter", UseSnrFilter);
            bag.AddValue("UseSmartPulse", UseSmartPulse);
            return bag;
        }

        /// <summary>
        /// Saves the configuration to the IqSetup structure.
        /// </summary>
        /// <param name="iqSetup">The IQ setup.</param>
        /// <param name="uFirmwareVersion">The firmware version.</param>
        /// <param name="iqType">The IQ type.</param>
        public void SaveToStructure(YtsFixedValue iqSetup, ushort uFirmwareVersion, IqType iqType)
        {
            // The inverse of the structure constructor. It must use the same keys, units and
            // version ranges, or settings will not round-trip.
            iqSetup.Set("flowSetup.equationType", string.Empty, (int)MeanVelocityEquationType);
            iqSetup.Set("flowSetup.velocityOffset", BaseUnits.Velocity.IqUnitName, MeanVelocityEquationOffset);
            iqSetup.Set("flowSetup.velocityCoeff", string.Empty, MeanVelocityEquationCoefficient);
            iqSetup.Set("flowSetup.stageCoeff", "1/m", MeanVelocityEquationStageCoefficient);
            // SL3000, SL1500 and SL500 write the SL index velocity value into the
            // velocityTYpe field (firmware spelling) that the structure constructor reads it from.
            if (iqType == IqType.SL3000 || iqType == IqType.SL1500 || iqType == IqType.SL500)
            {
                iqSetup.Set("flowSetup.velocityTYpe", string.Empty, (int)IndexVelocityTypeSl);
            }
            else
            {
                iqSetup.Set("flowSetup.velocityType", string.Empty, (int)IndexVelocityType);
            }
            iqSetup.Set("flowSetup.initializeVolume", string.Empty, (int)FlowInitializeVolume);
            iqSetup.Set("flowSetup.initialVolumeValue", BaseUnits.Volume.IqUnitName, InitialVolumeValue);
            iqSetup.Set("flowSetup.useFlowThreshold", string.Empty, (byte)(UseFlowThreshold ? 1 : 0));
            iqSetup.Set("flowSetup.flowThreshold", BaseUnits.Flow.IqUnitName, FlowThreshold);
            iqSetup.Set("flowSetup.useVelocityThreshold", string.Empty, (byte)(UseVelocityThreshold ? 1 : 0));
            iqSetup.Set("flowSetup.velocityThreshold", BaseUnits.Velocity.IqUnitName, VelocityThreshold);
            // Stage threshold is written in both version ranges. Reverse flow and the velocity
            // filter go to spare bytes only for 79 to 161. Below 79 none of these are written.
            if (uFirmwareVersion >= 79 && uFirmwareVersion < 162)
            {
                iqSetup.Set("flowSetup.useStageThreshold", string.Empty, (byte)(UseStageThreshold ? 1 : 0));
                iqSetup.Set("flowSetup.stageThreshold", BaseUnits.Length.IqUnitName, StageThreshold);
                iqSetup.Set("flowSetup.spare1[0]", string.Empty, (byte)(UseReverseFlow ? 1 : 0));
                iqSetup.Set("flowSetup.spare1[1]", string.Empty, (byte)(UseVelocityFilter ? 1 : 0));
            }
            if (uFirmwareVersion >= 162)
            {
                iqSetup.Set("flowSetup.useStageThreshold", string.Empty, (byte)(UseStageThreshold ? 1 : 0));
                iqSetup.Set("flowSetup.stageThreshold", BaseUnits.Length.IqUnitName, StageThreshold);
				iqSetup.Set("flowSetup.useReverseFlow", string.Empty, (byte)(UseReverseFlow ? 1 : 0));
				iqSetup.Set("flowSetup.useVelocityFilter", string.Empty, (byte)(UseVelocityFilter ? 1 : 0));
            }
            // The SNR filter and smart pulse fields are written only from firmware 172 and 178
            // respectively.
            if (uFirmwareVersion >= 172)
            {
                iqSetup.Set("flowSetup.useSnrFilter", string.Empty, (byte)(UseSnrFilter ? 1 : 0));
            }
            if (uFirmwareVersion >= 178)
            {
                iqSetup.Set("flowSetup.useSmartPulse", string.Empty, (byte)(UseSmartPulse ? 1 : 0));
            }
        }
        #endregion
    }
}
