using System;
using System.Runtime.InteropServices;
using msclr.interop;
using Taltevan.YtsConversion;
using Components3;

namespace IqFlowLib
{
    public partial class IqFlowCodeWrapper
    {
        
        /// <summary>
        /// Estimates the number of days which a recorder can record before filling its storage. This function assumes that the 
        /// IQ is used (IQ recordings require about 30% more disk space)
        /// </summary>
        /// <param name="freeSpaceMB">The amount of free space available for recording (in MB) </param>
        /// <param name="flowSampleInterval">The interval between flow samples (in seconds) </param>
        /// <param name="flowSampleDuration">The length of time of each flow sample (in seconds) </param>
        /// <param name="flowSubsampleInterval">The interval between subsamples (in seconds) </param>
        /// <param name="recordSubSampleProfiles">Whether IQflow will record subsample Vab profiles</param>
        /// <param name="enableIqElite">Whether or not to compensate for a flat IQ Elite antenna</param>
        /// <param name="beamCheckInterval">The interval between beam checks if the seatk is used</param>
        /// <param name="numberOfCells">The number of cells to be recorded</param>
        /// <param name="firmwareVersion">The version of the firmware running on the recorder</param>
        /// <returns>The number of days that the deployment can be recorded</returns>
        public static double GetRecorderLifeDays(double freeSpaceMB, double flowSampleInterval, ushort flowSampleDuration, double flowSubsampleInterval, double recordSubSampleProfiles, [MarshalAs(UnmanagedType.U1)] bool enableIqElite, ushort beamCheckInterval, byte numberOfCells, ushort firmwareVersion)
        {
            // Passes 1 as an extra argument between enableIqElite and beamCheckInterval that no
            // caller can change; the bool goes across as a byte, 1 for true and 0 for false.
            return IqFlow_GetRecorderLifeDays(freeSpaceMB, flowSampleInterval, flowSampleDuration, flowSubsampleInterval, recordSubSampleProfiles, Convert.ToByte(enableIqElite), 1, beamCheckInterval, numberOfCells, firmwareVersion);
        }
        #region private

        /// <summary>
        /// Writes a FlowSample structure to an IqFlow YDF file sample
        /// </summary>
        /// <param name="source">The source struct</param>
        /// <param name="destination">The destination YDF sample</param>
        /// <param name="firmwareVersion">The firmware version of the file being worked with</param>
        private static unsafe void WriteSample(FlowSample* source, YdfSample destination, ushort firmwareVersion)
        {
            destination.WriteField("SampleNumber", 0, "", source->SampleNumber);
            destination.WriteField("SampleTime", 0, "", source->SampleTime);
            destination.WriteField("Depth", 0, "m", source->Depth);
            destination.WriteField("Stage", 0, "m", source->Stage);
            destination.WriteField("Area", 0, "m2", source->Area);
            destination.WriteField("Flow", 0, "m3/s", source->Flow);
            destination.WriteField("Vel_Mean", 0, "mm/s", source->Vel_Mean);
            destination.WriteField("Vel_Index", 0, "mm/s", source->Vel_Index);
            destination.WriteField("Volume_Total", 0, "m3", source->Volume_Total);
            destination.WriteField("Volume_Positive", 0, "m3", source->Volume_Positive);
            destination.WriteField("Volume_Negative", 0, "m3", source->Volume_Negative);
            for (int k = 0; k < 4; ++k)
            {
                // 32639 marks a missing velocity; the field is still written, with no unit and a
                // null value, so every index from 0 to 3 is present in the sample.
                if (source->Vel[k] != 32639)
                    destination.WriteField("Vel", Convert.ToUInt32(k), "mm/s", source->Vel[k]);
                else
                    destination.WriteField("Vel", Convert.ToUInt32(k), "", null);
                if (source->VelXYZ[k] != 32639)
                    destination.WriteField("VelXYZ", Convert.ToUInt32(k), "mm/s", source->VelXYZ[k]);
                else
                    destination.WriteField("VelXYZ", Convert.ToUInt32(k), "", null);
                if (source->VelOBS[k] != 32639)
                    destination.WriteField("VelOBS", Convert.ToUInt32(k), "mm/s", source->VelOBS[k]);
                else
                    destination.WriteField("VelOBS", Convert.ToUInt32(k), "", null);
                // Unlike Vel, VelXYZ and VelOBS, a missing VelStd, CorScore, Amp or SNR is not
                // written at all, so those indices can be absent from the sample.
                if (source->VelStd[k] != 32639)
                    destination.WriteField("VelStd", Convert.ToUInt32(k), "mm/s", source->VelStd[k] * 0.1);
                // CorScore uses 0xFF as its missing marker and Amp uses 0xFFFF, not 32639.
                if (source->CorScore[k] != 0xFF)
                    destination.WriteField("CorScore", Convert.ToUInt32(k), "", source->CorScore[k]);
                if (source->Amp[k] != 0xFFFF)
                    destination.WriteField("Amp", Convert.ToUInt32(k), "counts", source->Amp[k]);
                if (source->SNR[k] != 32639)
                    destination.WriteField("SNR", Convert.ToUInt32(k), "dB", source->SNR[k] * 0.1);
            }
            // NoiseLevel has five entries while the velocity arrays have four, and every entry is
            // written without a missing-value check.
            for (int k = 0; k < 5; ++k)
            {
                destination.WriteField("NoiseLevel", Convert.ToUInt32(k), "counts", source->NoiseLevel[k]);
            }
            destination.WriteField("Range", 0, "m", source->Range);
            destination.WriteField("Temp", 0, "C", source->Temp);
            destination.WriteField("SoundSpeed", 0, "m/s", source->SoundSpeed);
            destination.WriteField("Pressure", 0, "dBar", source->Pressure);
            destination.WriteField("PressOffsetAdjust", 0, "dBar", source->PressOffsetAdjust);
            destination.WriteField("AdjustedPressure", 0, "dBar", source->AdjustedPressure);
            destination.WriteField("Batt", 0, "V", source->Batt);
            destination.WriteField("BestFilteredM", 0, "", source->BestFilteredM);
            // Pitch and roll are stored in hundredths of a degree; for example -150 is written as
            // -1.5 deg.
            destination.WriteField("Pitch", 0, "deg", source->Pitch * 0.01);
            destination.WriteField("Roll", 0, "deg", source->Roll * 0.01);
            destination.WriteField("VbPercentGood", 0, "%", source->VbPercentGood);
            destination.WriteField("HorizontalSkew", 0, "", source->HorizontalSkew);
            destination.WriteField("SystemInWater", 0, "%", source->SystemInWater);
            destination.WriteField("SystemStatus", 0, "", source->SystemStatus);
            destination.WriteField("CellEnd", 0, "m", source->CellEnd);
            destination.WriteField("OverPressureState", 0, "", source->OverPressureState);
            destination.WriteField("CellEndIvc", 0, "m", source->CellEndIvc);
        }
        /// <summary>
        /// Writes a FlowSubSample structure to an IqFlow YDF file subsample
        /// </summary>
        /// <param name="source">The source struct</param>
        /// <param name="destination">The destination YDF subsample</param>
        /// <param name="firmwareVersion">The firmware version of the file being worked with</param>
        private static unsafe void WriteSubSample(FlowSubSample* source, YdfSample destination, ushort firmwareVersion)
        {
            destination.WriteField("SampleNumber", 0, "", source->SampleNumber);
            // The subsample must already contain a "UswFlow" child, because the flow parameters
            // are written there and not to the subsample itself.
            YdfSample destUswFlow = destination.SubSamples["UswFlow"];
            UswFlowParameters* pUswFlow = &source->UswFlow;
            for (int cellIndex = 0; cellIndex < 4; ++cellIndex)
                destUswFlow.WriteField("NumberGoodCells", Convert.ToUInt32(cellIndex), "", pUswFlow->NumberGoodCells[cellIndex]);
            destUswFlow.WriteField("BestM", 0, "", pUswFlow->BestM);
            destUswFlow.WriteField("BestA", 0, "", pUswFlow->BestA);
            destUswFlow.WriteField("BestFilteredM", 0, "", pUswFlow->BestFilteredM);
            destUswFlow.WriteField("BestFilteredA", 0, "", pUswFlow->BestFilteredA);
            for (int i = 0; i < 3; ++i)
            {
                destUswFlow.WriteField("HorizFitCoeff", Convert.ToUInt32(i), "", pUswFlow->HorizFitCoeff[i]);
                destUswFlow.WriteField("HorizFitCoeffFilt", Convert.ToUInt32(i), "", pUswFlow->HorizFitCoeffFilt[i]);
            }
            destUswFlow.WriteField("HorizFitMinY", 0, "", pUswFlow->HorizFitMinY);
            destUswFlow.WriteField("HorizFitMaxY", 0, "", pUswFlow->HorizFitMaxY);
            // skewAdjust and skewAdjustFilt each have two entries, written in pairs at the same
            // index.
            for (int cellLoop = 0; cellLoop < 2; ++cellLoop)
            {
                destUswFlow.WriteField("skewAdjust", Convert.ToUInt32(cellLoop), "", pUswFlow->skewAdjust[cellLoop]);
                destUswFlow.WriteField("skewAdjustFilt", Convert.ToUInt32(cellLoop), "", pUswFlow->skewAdjustFilt[cellLoop]);
            }
        }


        /// <summary>
        /// Modifies the salinity
        /// </summary>
        /// <param name="originalUserSalinity">The salinity in which to decode</param>
        /// <param name="originalUseMeasuredTemperature">Whether or not to decode with the measured temperature</param>
        /// <param name="originalWaterTemperature">The user temperature in which to decode with</param>
        /// <param name="originalUseFixedSoundSpeed">Whether or not to use the fixed sound speed to decode</param>
        /// <param name="originalWaterSoundSpeed">The water sound speed in which to decode with</param>
        /// <param name="newUserSalinity">The new salinity in which to update the file to</param>
        /// <param name="newUseMeasuredTemperature">Whether or not to update the file to use the measured temperature</param>
        /// <param name="newWaterTemperature">The new user temperature in which to update the file to</param>
        /// <param name="newUseFixedSoundSpeed">Whether or not to update the file to use the fixed sound speed</param>
        /// <param name="newWaterSoundSpeed">The new water sound speed in which to update the file to</param>
        /// <returns>Returns whether or not the settings were modified</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        static bool ModifySoundSpeed(double originalUserSalinity, byte originalUseMeasuredTemperature, double originalWaterTemperature, byte originalUseFixedSoundSpeed, int originalWaterSoundSpeed, double newUserSalinity, byte newUseMeasuredTemperature, double newWaterTemperature, byte newUseFixedSoundSpeed, int newWaterSoundSpeed)
        {
            bool modifiedSettings = false;
            // Salinity and temperature count as changed only when they differ by more than 0.01,
            // so a change of exactly 0.01 or less is ignored.
            if (Math.Abs(originalUserSalinity - newUserSalinity) > 0.01)
                modifiedSettings = true;
            // When the temperature source changes, the user temperature is not compared; it is
            // compared only when the source stays the same.
            if (newUseMeasuredTemperature != originalUseMeasuredTemperature)
                modifiedSettings = true;
            else
            {
                if (Math.Abs(originalWaterTemperature - newWaterTemperature) > 0.01)
                    modifiedSettings = true;
            }
            // The same rule applies to sound speed: the value is compared only when the
            // fixed-sound-speed flag is unchanged.
            if (newUseFixedSoundSpeed != originalUseFixedSoundSpeed)
                modifiedSettings = true;
            else
            {
                // Sound speeds are whole numbers, so any difference at all, even 1 m/s, counts as
                // a change.
                if (!(Math.Abs(originalWaterSoundSpeed - newWaterSoundSpeed) <= 0))
                    modifiedSettings = true;
            }
            return modifiedSettings;
        }

        /// <summary>
        /// Calculates the sound speed given the depth, salinity, temperature, etc.
        /// </summary>
        private static double GetSoundSpeed(double temperature, double salinity, double depth, byte useMeasuredTemperature, double userTemperature, byte useFixedSoundSpeed, double fixedSoundSpeed)
        {
            // Any non-zero byte selects the fixed speed, which is returned unchanged, and
            // temperature, salinity and depth are then ignored.
            if (useFixedSoundSpeed != 0)
                return fixedSoundSpeed;
            else
            {
                double soundSpeed;
                // pay attention to NON-ZERO logic here. Under IqFlow 2.x, use user temperature was 0 and use measured temp was 1
                // we preserve this here for compatibility with previously written files that spec this info that way
                if (useMeasuredTemperature > 0)
                    soundSpeed = (1.34 - temperature * 0.010) * (salinity - 35) + (((temperature * 0.00029 - 0.055) * temperature + 4.6) * temperature + 1449.2) + depth * 0.016;
                else
                    soundSpeed = (1.34 - userTemperature * 0.010) * (salinity - 35) + (((userTemperature * 0.00029 - 0.055) * userTemperature + 4.6) * userTemperature + 1449.2) + depth * 0.016;
                // No range check is made, so values outside the usual water conditions still
                // produce a number.
                return soundSpeed;
            }
        }

        #endregion
    }

}
