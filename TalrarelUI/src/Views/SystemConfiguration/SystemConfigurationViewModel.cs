using System;
using System.Collections.Generic;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.Ioc;
using Talrarel.Framework.UI;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using Talrarel.UI.UserControls.SystemStatusDisplay;
using Talrarel.UI.Views.SystemConfiguration.Editors;

namespace Talrarel.UI.Views.SystemConfiguration
{
    /// <summary>
    ///     View model for the SystemConfigurationView which edits the DeviceConfiguration.
    /// </summary>
    public sealed class SystemConfigurationViewModel : ControlModelBase, IDisposable, ISystemConfigurationEditorViewModel
    {
        #region Members

        /// <summary>
        ///     Reference to AppSettings.SystemConfigurationBackground, the background to use.
        /// </summary>
        private SystemConfigurationViewBackground _systemConfigurationViewBackground;

        /// <summary>
        ///     Reference to DeviceInfoSnapshot.
        /// </summary>
        private DeviceInfoSnapshot _deviceInfoSnapshot;

        /// <summary>
        ///     Whether or not busy.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        ///     Busy message.
        /// </summary>
        private string _busyMessage;

        /// <summary>
        ///     OperationProgressPercentage
        /// </summary>
        private double _operationProgressPercentage;

        /// <summary>
        ///     Flag to indicate if the RecordSubsampleProfiles field is visible in the
        ///     Edit Setup form.
        /// </summary>
        private bool _isRecordSubsampleProfilesVisible;

        /// <summary>
        ///     Whether or not this control has been disposed.
        /// </summary>
        private bool _disposed;

        #endregion Members

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="SystemConfigurationViewModel" /> class.
        /// </summary>
        /// <param name="resolver">The container for resolving types.</param>
        public SystemConfigurationViewModel(IResolver resolver)
            : base(resolver)
        {
            // Read once here. Later changes arrive through AppSettingsUpdated.
            _systemConfigurationViewBackground =
                AppSettings.SystemConfigurationBackground;

            //Set up context
            AppContext = base.Resolver.Resolve<AppContextModel>();

            //Create System Status Display control model.
            SystemStatusDisplayControlModel =
                new SystemStatusDisplayControlModel(
                    base.Resolver, false, AppContext.FilePath != null, AppContext.FilePath == null, false, false, AppContext.FilePath == null);
            // Must run after SystemStatusDisplayControlModel is created, because the
            // DeviceInfoSnapshot setter pushes the snapshot into it and would throw on a null
            // model.
            RefreshDeviceInfoSnapshot(false);

            //Subscribe to updates
            AppSettings.SettingsUpdated += AppSettingsUpdated;
            // Subscribed only after the first refresh, so a settings or service-mode change cannot
            // reach a half-built instance. The publishers hold this instance through these
            // handlers until Dispose detaches them.
            AppContext.PropertyChanged += AppContextPropertyChanged;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        ///     The AppContext.
        /// </summary>
        public AppContextModel AppContext { get; private set; }

        /// <summary>
        ///     Reference to SystemStatusDisplayControlModel.
        /// </summary>
        public SystemStatusDisplayControlModel SystemStatusDisplayControlModel { get; private set; }

        /// <summary>
        ///     Reference to DeviceInfoSnapshot.
        /// </summary>
        public DeviceInfoSnapshot DeviceInfoSnapshot
        {
            get { return _deviceInfoSnapshot; }
            set
            {
                if (_deviceInfoSnapshot == value)
                {
                    return;
                }
                _deviceInfoSnapshot = value;
                NotifyPropertyChanged("DeviceInfoSnapshot");
                // Keeps the status display on the same snapshot. The equality check above stops
                // repeated pushes and notifications for an unchanged value.
                SystemStatusDisplayControlModel.DeviceInfoSnapshot = DeviceInfoSnapshot;
            }
        }

        /// <summary>
        ///     Reference to AppSettings.SystemConfigurationBackground, the background to use.
        /// </summary>
        public SystemConfigurationViewBackground SystemConfigurationViewBackground
        {
            get { return _systemConfigurationViewBackground; }
            set
            {
                if (_systemConfigurationViewBackground == value)
                {
                    return;
                }
                _systemConfigurationViewBackground = value;
                NotifyPropertyChanged("SystemConfigurationViewBackground");
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        ///     Obtains the device info snapshot from the device.
        /// </summary>
        /// <param name="skipRefresh">True to skip the refresh which will keep old data.</param>
        public void RefreshDeviceInfoSnapshot(bool skipRefresh)
        {
            // File mode never touches a connection or the busy indicator. The snapshot gets zero
            // counters, an empty file list and a new DeviceConfiguration built from the path on
            // every call.
            if (AppContext.FilePath != null)
            {
                //Editing configuration from a file
                DeviceInfoSnapshot = new DeviceInfoSnapshot(
                    false,
                    false,
                    false,
                    0,
                    0,
                    0,
                    0,
                    new List<DeviceFileInfo>(),
                    new DeviceConfiguration(AppContext.FilePath));
            }
            else
            {
                //Editing configuration from device
                AppContext.SetBusy(Lang.BusyMessage_Communicating);
                // The finally clears the busy indicator even when the device call throws.
                try
                {
                    if (AppContext.Connection != null)
                    {
                        if (!skipRefresh)
                        {
                            // With skipRefresh true, whatever the connection last fetched is
                            // reused without talking to the device.
                            AppContext.Connection.RefreshDeviceInfoSnapshot();
                        }
                        DeviceInfoSnapshot = AppContext.Connection.DeviceInfo;
                    }
                    else
                    {
                        //Not connected
                        DeviceInfoSnapshot = null;
                        AppContext.ClearBusy();
                        // Returning here skips the visibility rule below, which dereferences
                        // DeviceInfoSnapshot and would throw on the null just set.
                        return;
                    }
                }
                finally
                {
                    AppContext.ClearBusy();
                }
            }

            //Update UI
            IsRecordSubsampleProfilesVisible = //IsServiceMode = true OR it's an elite OR it's not TALRAREL default - don't want to accidentally default to ECONLY/ONFAST
                                               AppContext.IsServiceModeEnabled ||
                                               DeviceInfoSnapshot.DeviceConfiguration.IsEliteOptionEnabled ||
                                               DeviceInfoSnapshot.DeviceConfiguration.RecordSubsampleProfiles !=
                                               DeviceInfoSnapshot.DeviceConfiguration.RecordSubsampleProfilesDefaultValue;
        }

        /// <summary>
        ///     Gets/Sets the Busy indicator message.
        /// </summary>
        public string BusyMessage
        {
            get { return _busyMessage; }
            set
            {
                if (_busyMessage == value)
                {
                    return;
                }
                _busyMessage = value;
                NotifyPropertyChanged("BusyMessage");
            }
        }

        /// <summary>
        ///     Gets whether or not this window is Busy.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                if (_isBusy == value)
                {
                    return;
                }
                _isBusy = value;
                NotifyPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        ///     Gets/Sets a value corresponding to the percentage of completion for an operation.
        /// </summary>
        public double OperationProgressPercentage
        {
            get { return _operationProgressPercentage; }
            set
            {
                // Exact double comparison: only an identical percentage suppresses the
                // notification.
                if (_operationProgressPercentage == value)
                {
                    return;
                }
                _operationProgressPercentage = value;
                NotifyPropertyChanged("OperationProgressPercentage");
            }
        }

        /// <summary>
        ///     Gets/Sets the visibility of the RecordSubsampleProfiles filed in the Edit Setup form.
        /// </summary>
        public bool IsRecordSubsampleProfilesVisible
        {
            get { return _isRecordSubsampleProfilesVisible; }
            private set
            {
                if (_isRecordSubsampleProfilesVisible == value)
                {
                    return;
                }
                _isRecordSubsampleProfilesVisible = value;
                NotifyPropertyChanged("IsRecordSubsampleProfilesVisible");
            }
        }

        /// <summary>
        ///     Saves the device configuration to the device or file.
        /// </summary>
        public void SaveChanges()
        {
            if (AppContext.FilePath != null)
            {
                //Editing configuration from a file
                DeviceInfoSnapshot.DeviceConfiguration.SaveToFile(AppContext.FilePath);
            }
            else
            {
                //Editing configuration from device
                AppContext.SetBusy(Lang.BusyMessage_Communicating);
                try
                {
                    // The configuration is written at the original baud rate, then the connection
                    // is put back to 9600. The connection description is refreshed only when a
                    // baud call returns true.
                    if (AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
                    {
                        AppContext.ChangeConnectionDescription();
                    }

                    // Runs between the two baud changes; the inner finally switches back to
                    // 9600 even when this throws.
                    try
                    {
                        AppContext.Connection.UpdateDeviceConfiguration();
                    }
                    finally
                    {
                        if (AppContext.Connection.ChangeBaudRateTo9600())
                        {
                            AppContext.ChangeConnectionDescription();
                        }
                    }
                }
                finally
                {
                    AppContext.ClearBusy();
                }
            }
            //Force data member to be re-interpreted from device to be sure of its state.
            RefreshDeviceInfoSnapshot(false);
        }

        /// <summary>
        ///     Reacts to settings updated event.
        /// </summary>
        private void AppSettingsUpdated(object sender, EventArgs e)
        {
            // Goes through the property so a notification is raised only when the background
            // actually changes.
            SystemConfigurationViewBackground = AppSettings.SystemConfigurationBackground;
        }

        /// <summary>
        ///     Reacts to built-in property change events, specifically the context.
        /// </summary>
        private void AppContextPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Service mode is part of the RecordSubsampleProfiles visibility rule. A full refresh
            // is done, which in device mode communicates with the device again.
            if (e.PropertyName == "IsServiceModeEnabled")
            {
                RefreshDeviceInfoSnapshot(false);
            }
        }

        /// <summary>
        ///     Reports the progress to the user interface.
        /// </summary>
        /// <param name="operationStatusHandler">The operation status information to report.</param>
        /// <param name="reportType">The desired report type.</param>
        /// <returns>True if the user has indicated a desire to cancel the operation, false otherwise.</returns>
        public bool ReportProgressAndCheckAbort(Talrarel.BusinessLogic.Devices.OperationStatusHandler operationStatusHandler, Talrarel.BusinessLogic.Devices.OperationStatusHandlerReportType reportType)
        {
            try
            {
                switch (reportType)
                {
                    // Retry messages carry a progress percentage too. Every other report type only
                    // gives the UI its turn below.
                    case Talrarel.BusinessLogic.Devices.OperationStatusHandlerReportType.ReportProgress:
                    case Talrarel.BusinessLogic.Devices.OperationStatusHandlerReportType.ReportStatus:
                        OperationProgressPercentage = operationStatusHandler.ReportedProgressPercent;
                        break;

                    default:
                        //Update UI and return false, no one is cancelling this progress.
                        break;
                }
                // Always false: this view offers no way to cancel the operation.
                return false;
            }
            finally
            {
                // In the finally so it runs on every report, whatever the type, and even if
                // reading the progress throws.
                UiUtilities.DoEvents();
            }
        }

        /// <summary>
        ///     Sets the busy indicator.
        /// </summary>
        /// <param name="busyMessage">Message to display in busy indicator.</param>
        public void SetBusy(string busyMessage)
        {
            BusyMessage = busyMessage;
            // The message is set before IsBusy, so the indicator never appears showing the
            // previous message.
            IsBusy = true;
        }

        /// <summary>
        ///     Clears the busy indicator.
        /// </summary>
        public void ClearBusy()
        {
            // The indicator is hidden before the message is blanked, so an empty message is never
            // shown while busy.
            IsBusy = false;
            BusyMessage = "";
        }

        /// <summary>
        ///     Disposes of the object.
        /// </summary>
        public void Dispose()
        {
            // A repeated Dispose returns here and detaches nothing twice.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            //Unsubscribe to updates
            AppSettings.SettingsUpdated -= AppSettingsUpdated;
            AppContext.PropertyChanged -= AppContextPropertyChanged;
        }

        #endregion Methods
    }
}
