using System;

namespace IqFlowLib
{
    public partial class IqFlowCodeWrapper
    {
        #region private

        // One profile cell: Vel and VelStd (short), CorScore (byte) and Amp (ushort), the profile
        // columns ProfileData reads, typed as FlowSample's per-beam arrays: 2 + 2 + 1 + 2 bytes.
        private const int ProfileCellBytes = 7;

        // A beam's profile block is 914 = 18 + 128 * 7 bytes: an 18-byte header and up to 128 cells
        // (SubSampleField.Stride in Module1.FlowCalculation.cs, cells 7 bytes apart in Module1.Discharge.cs).
        private const int ProfileHeaderBytes = 18;
        private const int MaxProfileCells = 128;

        // Multi Cell Data holds a profile for each of the four beams of a sample (FlowSample.Vel[4];
        // MatlabExporter reads Profile-0 to Profile-3).
        private const int MultiCellBeams = 4;

        // Instruments at version 2207 or above store three beam check beams, older ones two
        // (BeamCheckViewModel).
        private const ushort ThreeBeamCheckBeamsVersion = 2207;

        // IQ recordings require about 30% more disk space (GetRecorderLifeDays).
        private const double IqRecordingFactor = 1.3;

        // The caller's megabytes are free bytes / 1048576 (Connection).
        private const double BytesPerMegabyte = 1048576.0;

        private const double SecondsPerDay = 86400.0;

        /// <summary>
        /// Estimates the number of days until the free space is filled: the free space divided by the
        /// bytes recorded per day. A day holds 86400 / flowSampleInterval samples, each a FlowSample,
        /// plus Multi Cell Data every recordSubSampleProfiles samples and beam check profiles every
        /// beamCheckInterval samples (0 records none). The sample duration, the subsample interval and
        /// the Elite antenna change how a sample is measured, not what it records.
        /// </summary>
        /// <param name="isIq">Non-zero when the recordings are the IQ's, which take about 30% more space</param>
        /// <param name="numberOfCells">The cells of each Multi Cell Data profile; 0 (cells set by the
        /// water depth) takes the whole 128-cell block</param>
        private static unsafe double IqFlow_GetRecorderLifeDays(double freeSpaceMB, double flowSampleInterval, ushort flowSampleDuration, double flowSubsampleInterval, double recordSubSampleProfiles, byte enableIqElite, byte isIq, ushort beamCheckInterval, byte numberOfCells, ushort firmwareVersion)
        {
            double samplesPerDay = SecondsPerDay / flowSampleInterval;
            double bytesPerDay = samplesPerDay * sizeof(FlowSample);
            if (recordSubSampleProfiles > 0)
            {
                int cells = numberOfCells == 0 ? MaxProfileCells : Math.Min((int)numberOfCells, MaxProfileCells);
                // The subsample WriteSubSample writes, then one profile per beam.
                int multiCellBytes = sizeof(FlowSubSample) + MultiCellBeams * (ProfileHeaderBytes + cells * ProfileCellBytes);
                bytesPerDay += samplesPerDay / recordSubSampleProfiles * multiCellBytes;
            }
            if (beamCheckInterval > 0)
            {
                // A beam check profiles the whole 128-cell block of each beam.
                int beams = firmwareVersion >= ThreeBeamCheckBeamsVersion ? 3 : 2;
                bytesPerDay += samplesPerDay / beamCheckInterval * beams * (ProfileHeaderBytes + MaxProfileCells * ProfileCellBytes);
            }
            if (isIq != 0)
                bytesPerDay *= IqRecordingFactor;
            return freeSpaceMB * BytesPerMegabyte / bytesPerDay;
        }

        #endregion
    }
}
