// Replacement for Taltevan.C3's IqState, the maker's decoder of the instrument's "iqState"
// structure (the running flow state: last flow sample, volumes, pressure adjustment, flow display
// box). It reads the structure's fields by path, in base units; a field the structure does not
// hold reads as 0 (as the minimum time for times).
using System;
using System.Globalization;
using Components3;

namespace Taltevan.C3
{
    /// <summary>
    /// The values of an "iqState" structure.
    /// </summary>
    public class IqState
    {
        /// <param name="iqState">The "iqState" structure of a file or of the live instrument.</param>
        /// <param name="firmwareVersion">Firmware version of the instrument that wrote it.</param>
        public IqState(YtsFixedValue iqState, ushort firmwareVersion)
        {
            if (iqState == null)
            {
                throw new ArgumentNullException("iqState");
            }
            FirmwareVersion = firmwareVersion;
            FlowSampleNumber = (long)ReadDouble(iqState, "flowSampleNumber", "");
            FlowSampleTime = ReadTime(iqState, "flowSampleTime");
            FlowSampleDuration = ReadDouble(iqState, "flowSampleDuration", "s");
            FlowSampleInterval = ReadDouble(iqState, "flowSampleInterval", "s");
            FlowRate = ReadDouble(iqState, "flow", "m3/s");
            VolumeTotal = ReadDouble(iqState, "volumeTotal", "m3");
            VolumePositive = ReadDouble(iqState, "volumePositive", "m3");
            VolumeNegative = ReadDouble(iqState, "volumeNegative", "m3");
            BestPowerLawExponent = ReadDouble(iqState, "bestFilteredM", "");
            PressureAdjustValue = ReadDouble(iqState, "pressureOffsetAdjust", "dbar");
            LastPressAdjustTime = ReadTime(iqState, "lastPressAdjust");
            IqBoxVersion = (ushort)ReadDouble(iqState, "iqBoxVersion", "");
            IqBoxFlags = (ushort)ReadDouble(iqState, "iqBoxFlags", "");
            OverPressureState = (int)ReadDouble(iqState, "overPressureState", "");
        }

        public ushort FirmwareVersion { get; private set; }

        public long FlowSampleNumber { get; private set; }

        public DateTime FlowSampleTime { get; private set; }

        /// <summary>Seconds.</summary>
        public double FlowSampleDuration { get; private set; }

        /// <summary>Seconds.</summary>
        public double FlowSampleInterval { get; private set; }

        /// <summary>m3/s.</summary>
        public double FlowRate { get; private set; }

        /// <summary>m3.</summary>
        public double VolumeTotal { get; private set; }

        /// <summary>m3.</summary>
        public double VolumePositive { get; private set; }

        /// <summary>m3.</summary>
        public double VolumeNegative { get; private set; }

        public double BestPowerLawExponent { get; private set; }

        /// <summary>dbar.</summary>
        public double PressureAdjustValue { get; private set; }

        public DateTime LastPressAdjustTime { get; private set; }

        /// <summary>Flow display box version in hundredths (215 = 2.15); 0 without a box.</summary>
        public ushort IqBoxVersion { get; private set; }

        /// <summary>0 = no box, 1 or more = box present, 3 = box with a 4-20 mA output.</summary>
        public ushort IqBoxFlags { get; private set; }

        public int OverPressureState { get; private set; }

        private static double ReadDouble(YtsFixedValue iqState, string path, string unit)
        {
            object value = iqState.Get(path, unit, 12);
            return value is DBNull ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        private static DateTime ReadTime(YtsFixedValue iqState, string path)
        {
            object value = iqState.Get(path, "", 13);
            return value is DBNull ? DateTime.MinValue : (DateTime)value;
        }
    }
}
