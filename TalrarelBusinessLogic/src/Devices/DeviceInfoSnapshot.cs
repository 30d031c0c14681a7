using System.Collections.Generic;
using IqFlowLib;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// State of the instrument captured when the connection was made or last refreshed: whether
    /// it is collecting data, its free recorder space, the files not yet downloaded and its
    /// configuration.
    /// </summary>
    public class DeviceInfoSnapshot
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceInfoSnapshot"/> class.
        /// </summary>
        /// <param name="isRunning">True while the instrument is collecting data.</param>
        /// <param name="needsBatteryReplacement">True if the battery needs replacing.</param>
        /// <param name="isRecorderErrorDetected">True if the recorder reported an error.</param>
        /// <param name="recordInterval">The record interval, or -1 when unknown.</param>
        /// <param name="freeMemoryMegabytes">The free recorder space, in megabytes.</param>
        /// <param name="freeMemoryPercent">The free recorder space, in percent of the recorder (0 to 100).</param>
        /// <param name="freeMemoryDays">The days of recording the free space holds.</param>
        /// <param name="instrumentBoardVersion">The instrument's board revision.</param>
        /// <param name="newFiles">The recorder files not yet fully downloaded.</param>
        /// <param name="deviceConfiguration">The instrument's configuration.</param>
        public DeviceInfoSnapshot(bool isRunning, bool needsBatteryReplacement, bool isRecorderErrorDetected, double recordInterval,
            double freeMemoryMegabytes, double freeMemoryPercent, double freeMemoryDays, InstrumentBoardVersion instrumentBoardVersion,
            List<DeviceFileInfo> newFiles, DeviceConfiguration deviceConfiguration)
        {
            IsRunning = isRunning;
            NeedsBatteryReplacement = needsBatteryReplacement;
            IsRecorderErrorDetected = isRecorderErrorDetected;
            RecordInterval = recordInterval;
            FreeMemoryMegabytes = freeMemoryMegabytes;
            FreeMemoryPercent = freeMemoryPercent;
            FreeMemoryDays = freeMemoryDays;
            InstrumentBoardVersion = instrumentBoardVersion;
            NewFiles = newFiles;
            DeviceConfiguration = deviceConfiguration;
        }

        /// <summary>
        /// A snapshot whose board revision is unknown, as for a configuration edited from a file.
        /// </summary>
        public DeviceInfoSnapshot(bool isRunning, bool needsBatteryReplacement, bool isRecorderErrorDetected, double recordInterval,
            double freeMemoryMegabytes, double freeMemoryPercent, double freeMemoryDays,
            List<DeviceFileInfo> newFiles, DeviceConfiguration deviceConfiguration)
            : this(isRunning, needsBatteryReplacement, isRecorderErrorDetected, recordInterval, freeMemoryMegabytes, freeMemoryPercent,
                   freeMemoryDays, InstrumentBoardVersion.Unknown, newFiles, deviceConfiguration)
        {
        }

        public bool IsRunning { get; private set; }

        public bool NeedsBatteryReplacement { get; private set; }

        public bool IsRecorderErrorDetected { get; private set; }

        public double RecordInterval { get; private set; }

        public double FreeMemoryMegabytes { get; private set; }

        /// <summary>
        /// Free recorder space in percent, from 0 to 100.
        /// </summary>
        public double FreeMemoryPercent { get; private set; }

        /// <summary>
        /// Days of recording that the free space holds with the current configuration.
        /// </summary>
        public double FreeMemoryDays { get; private set; }

        public InstrumentBoardVersion InstrumentBoardVersion { get; private set; }

        public List<DeviceFileInfo> NewFiles { get; private set; }

        public DeviceConfiguration DeviceConfiguration { get; private set; }

        /// <summary>
        /// True when the configuration is edited to recalculate the flow of recorded data rather
        /// than for an instrument.
        /// </summary>
        public bool IsRecalculating { get; set; }

        public bool IsIndexing
        {
            get { return DeviceConfiguration.IsIndexing; }
        }

        public bool IsChannelChecking
        {
            get { return DeviceConfiguration.IsChannelChecking; }
        }

        /// <summary>
        /// Estimates the days of recording that the free recorder space holds.
        /// </summary>
        public static double GetRecorderLifeDays(double freeMemoryMegabytes, int sampleInterval, int sampleDuration, int subSampleInterval,
            int recordSubsampleProfiles, bool isEliteOptionEnabled, int recordBeamCheckProfiles, int numberOfCells, ushort instrumentVersion)
        {
            return IqFlowCodeWrapper.GetRecorderLifeDays(freeMemoryMegabytes, sampleInterval, (ushort)sampleDuration, subSampleInterval,
                recordSubsampleProfiles, isEliteOptionEnabled, (ushort)recordBeamCheckProfiles, (byte)numberOfCells, instrumentVersion);
        }
    }
}
