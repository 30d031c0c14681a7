namespace Talrarel.UI.UserControls.SystemStatusDisplay
{
    using System.Globalization;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;
    using Talrarel.Globals.Localization;

    /// <summary>
    /// Model of the system information shown at the top of the system configuration view: the
    /// instrument, its data collection status, its recorder and its flow display. The flags given
    /// at construction choose the parts shown.
    /// </summary>
    public sealed class SystemStatusDisplayControlModel : ControlModelBase
    {
        private DeviceInfoSnapshot _deviceInfoSnapshot;

        /// <param name="resolver">The container for resolving types.</param>
        /// <param name="isPrinting">True for a copy that is printed: nothing in it can be clicked.</param>
        /// <param name="isOffline">True when a configuration file is edited rather than an instrument.</param>
        /// <param name="isStatusVisible">True to show the data collection status and the live data link.</param>
        /// <param name="isDataFilesVisible">True to show the number of files not yet downloaded.</param>
        /// <param name="isFlowDisplayVisible">True to show the flow display attached to the instrument.</param>
        /// <param name="isRecorderVisible">True to show the free recorder space.</param>
        public SystemStatusDisplayControlModel(IResolver resolver, bool isPrinting, bool isOffline, bool isStatusVisible, bool isDataFilesVisible, bool isFlowDisplayVisible, bool isRecorderVisible)
            : base(resolver)
        {
            IsPrinting = isPrinting;
            IsOffline = isOffline;
            IsStatusVisible = isStatusVisible;
            IsDataFilesVisible = isDataFilesVisible;
            IsFlowDisplayVisible = isFlowDisplayVisible;
            IsRecorderVisible = isRecorderVisible;
        }

        public bool IsPrinting { get; private set; }

        public bool IsOffline { get; private set; }

        public bool IsStatusVisible { get; private set; }

        public bool IsDataFilesVisible { get; private set; }

        public bool IsFlowDisplayVisible { get; private set; }

        public bool IsRecorderVisible { get; private set; }

        /// <summary>
        /// The live data link is offered only on screen.
        /// </summary>
        public bool AreLinksVisible
        {
            get { return !IsPrinting; }
        }

        public DeviceInfoSnapshot DeviceInfoSnapshot
        {
            get
            {
                return _deviceInfoSnapshot;
            }
            set
            {
                if (_deviceInfoSnapshot == value)
                {
                    return;
                }
                _deviceInfoSnapshot = value;
                NotifyPropertyChanged("DeviceInfoSnapshot");
                NotifyPropertyChanged("InstrumentText");
                NotifyPropertyChanged("StatusText");
                NotifyPropertyChanged("IsRecorderErrorDetected");
                NotifyPropertyChanged("IsNotRecording");
                NotifyPropertyChanged("DataFilesText");
                NotifyPropertyChanged("RecorderSpaceText");
                NotifyPropertyChanged("FlowDisplayText");
            }
        }

        /// <summary>
        /// The instrument's name, serial number and firmware version.
        /// </summary>
        public string InstrumentText
        {
            get
            {
                if (_deviceInfoSnapshot == null)
                {
                    return string.Empty;
                }
                var configuration = _deviceInfoSnapshot.DeviceConfiguration;
                return configuration.InstrumentName + " " + configuration.SerialNumber + " (" + configuration.FirmwareVersion + ")";
            }
        }

        /// <summary>
        /// Collecting data, velocity indexing, channel check or idle.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (_deviceInfoSnapshot == null)
                {
                    return string.Empty;
                }
                if (_deviceInfoSnapshot.IsIndexing)
                {
                    return Lang.SystemInformationSection_VelocityIndexingMode;
                }
                if (_deviceInfoSnapshot.IsChannelChecking)
                {
                    return Lang.SystemInformationSection_ChannelCheckMode;
                }
                return _deviceInfoSnapshot.IsRunning ? Lang.SystemInformationSection_Collectingdata : Lang.SystemInformationSection_Idlenotcollectingdata;
            }
        }

        public bool IsRecorderErrorDetected
        {
            get { return _deviceInfoSnapshot != null && _deviceInfoSnapshot.IsRecorderErrorDetected; }
        }

        /// <summary>
        /// True when the instrument's recorder is switched off.
        /// </summary>
        public bool IsNotRecording
        {
            get { return _deviceInfoSnapshot != null && !_deviceInfoSnapshot.DeviceConfiguration.IsRecorderEnabled; }
        }

        public string DataFilesText
        {
            get { return _deviceInfoSnapshot == null ? string.Empty : _deviceInfoSnapshot.NewFiles.Count.ToString(CultureInfo.CurrentCulture); }
        }

        /// <summary>
        /// Free megabytes and percent, and the days of recording they hold.
        /// </summary>
        public string RecorderSpaceText
        {
            get
            {
                if (_deviceInfoSnapshot == null)
                {
                    return string.Empty;
                }
                return string.Format(CultureInfo.CurrentCulture, "{0:F1} MB ({1:F0}%), {2:F1} {3}",
                                     _deviceInfoSnapshot.FreeMemoryMegabytes,
                                     _deviceInfoSnapshot.FreeMemoryPercent,
                                     _deviceInfoSnapshot.FreeMemoryDays,
                                     Lang.FooterSection_DaysRemaining);
            }
        }

        public string FlowDisplayText
        {
            get { return _deviceInfoSnapshot == null ? string.Empty : _deviceInfoSnapshot.DeviceConfiguration.FlowDisplayStatus; }
        }
    }
}
