/*
 * Holds the click handlers of the system configuration ribbon tab, which act on the configuration
 * of the connected device and on configuration files. Most handlers follow the same pattern. They
 * resolve MainWindow from ViewModel.Resolver and confirm the connection with CheckConnection. They
 * then ask to stop data collection if it is running, call StopDaq, and refresh
 * ViewModel.DeviceInfoSnapshot so later reads see the stopped state. Long device operations switch
 * the link to its original baud rate first and back to 9600 afterwards. They also disable the
 * ribbon and show a busy message inside nested finally blocks. Exceptions go to
 * GlobalUtilities.HandleCommonExceptionTypes and are rethrown when it does not handle them.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.UI;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using Talrarel.Globals.Utilities;
using Talrarel.UI.Dialogs.EnableExtendedDiagnosticsRecording;
using Talrarel.UI.Dialogs.FlowDisplayCalibration;

#endregion Using Directives

namespace Talrarel.UI.Views.SystemConfiguration
{
    public sealed partial class SystemConfigurationRibbonTab : MvvmRibbonTab<SystemConfigurationViewModel>
    {
        /// <summary>
        /// Caption passed to every message box this class shows, so all its prompts share one
        /// title.
        /// </summary>
        private const string MessageBoxHeader = "TalteVan SL: Intelligent Flow";

        #region Constructor

        /// <summary>
        /// Builds the tab; the handlers below have the routed event signature (object,
        /// RoutedEventArgs) used by button clicks.
        /// </summary>
        public SystemConfigurationRibbonTab()
        {
            // Standard WPF step that builds the tab's visual tree from its XAML markup; it must
            // run before any element of the tab is used.
            InitializeComponent();
        }

        #endregion Constructor

        #region Event Handlers

        /// <summary>
        /// Writes the configuration held in the current snapshot to a file. There is no connection
        /// check, so this works from whatever the last refresh or opened file left in
        /// ViewModel.DeviceInfoSnapshot.
        /// </summary>
        private void ExportSettings(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow(this) gives the window hosting the tab, so the save dialog is owned
            // by it and stays on top of it.
            UiUtilities.SaveDeviceConfiguration(Window.GetWindow(this), ViewModel.DeviceInfoSnapshot.DeviceConfiguration);
        }

        /// <summary>
        /// Imports a settings file and writes it to the connected device. The steps are: pick the
        /// file, check its header, compare it with the device, confirm with the user, stop data
        /// collection, then replace the configuration. After that it verifies the result, restores
        /// 9600 baud, and runs the functionality check. If IsInitializeSiteMemory is set, it also
        /// resets site memory.
        /// </summary>
        private void ImportSettings(object sender, RoutedEventArgs e)
        {
            // The connection check happens before the try block, so a failure here is not routed
            // through HandleCommonExceptionTypes.
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            try
            {
                // Named constant so the dialog accepts exactly one file.
                const bool multiSelect = false;
                // The filter uses the standard "description|pattern" form, limiting the list to
                // the system configuration extension. CheckFileExists and CheckPathExists make the
                // dialog reject names that do not exist.
                var dialog = new Microsoft.Win32.OpenFileDialog
                               {
                                   Filter = Lang.Common_SystemConfigurationFile + " (*.taltevan_system_config)|*.taltevan_system_config",
                                   Multiselect = multiSelect,
                                   CheckFileExists = true,
                                   CheckPathExists = true
                               };

                // ShowDialog returns bool?; the ?? false treats a null result the same as Cancel,
                // and either one ends the import without touching the device.
                if (!(dialog.ShowDialog(Window.GetWindow(this)) ?? false))
                {
                    return;
                }

                // Only the first line is read here, as a quick format check before the file is
                // parsed in full by DeviceConfiguration.
                var file = File.OpenText(dialog.FileName);
                var headerLine = file.ReadLine();

                // The file is accepted only when its first line contains "IqType=SL". An empty
                // file makes ReadLine return null, which falls into the else branch and counts as
                // not a settings file.
                if (headerLine != null && headerLine.Contains("IqType=SL"))
                {
                    // The reader is closed on both branches before the path is opened again by the
                    // DeviceConfiguration constructor.
                    file.Close();
                }
                else
                {
                    // Tells the user the file is not a settings file; the import stops whichever
                    // button is pressed.
                    MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_NotASettingsFile, MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                    file.Close();
                    return;
                }

                // Parses the whole file from its path into a new configuration object.
                var configurationFromFile = new BusinessLogic.Devices.DeviceConfiguration(dialog.FileName);
                // The clone keeps the file's values as read, before the changed flags below are
                // set. The device's configuration after the replace is compared against this copy.
                var originalConfiguration = configurationFromFile.Clone();

                // A file whose elite option differs from the device's is refused outright. The
                // exception is caught by the outer catch and handed to HandleCommonExceptionTypes.
                if (configurationFromFile.IsEliteOptionEnabled != ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.IsEliteOptionEnabled)
                {
                    throw new NonfatalApplicationException(Lang.Exceptions_DifferentConfigurationFile);
                }

                // MaxRange values are compared with a tolerance of 0.01. For example, 10.0 against
                // 10.005 differs by 0.005 and passes silently. 10.0 against 10.5 differs by 0.5,
                // so the user is warned and must press OK to continue.
                if (Math.Abs(configurationFromFile.ChannelShapeConfiguration.MaxRange - ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.ChannelShapeConfiguration.MaxRange) > 0.01)
                {
                    if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_ConfigurationFrequencyNotCompatible, MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation))
                    {
                        return;
                    }
                }

                // Final confirmation before the device's existing configuration is overwritten;
                // Cancel or closing the box ends the import.
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_ExistingConfiguration, MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation))
                {
                    return;
                }

                // These four changed flags are set on the imported object just before it is handed
                // to ReplaceDeviceConfiguration.
                configurationFromFile.StandardSettingsChanged = true;
                configurationFromFile.RealTimeOutputSettingsChanged = true;
                configurationFromFile.ChannelShapeChanged = true;
                configurationFromFile.FlowSettingsChanged = true;

                // The connection is checked again because several modal prompts have run since the
                // first check.
                if (!mainWindow.CheckConnection())
                {
                    return;
                }

                var context = ViewModel.Resolver.Resolve<AppContextModel>();

                // The Connection null test is evaluated first, so IsRunning is read only when a
                // connection object exists.
                if (context.Connection != null && context.Connection.DeviceInfo.IsRunning)
                {
                    if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                               MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                    {
                        return;
                    }

                    // Data collection is stopped and the snapshot refreshed, so the later
                    // IsRunning and configuration reads reflect the stopped device.
                    context.StopDaq();
                    RefreshDeviceInfoSnapshot();
                }

                // The link moves to its original baud rate for the configuration transfer. The
                // connection description is updated only when the call returns true.
                if (ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
                {
                    ViewModel.AppContext.ChangeConnectionDescription();
                }

                // Sends the imported configuration to the device; the snapshot refresh that
                // follows reads back what the device now holds.
                ViewModel.AppContext.Connection.ReplaceDeviceConfiguration(configurationFromFile);
                RefreshDeviceInfoSnapshot();

                var deviceConfiguration = ViewModel.DeviceInfoSnapshot.DeviceConfiguration;
                // The refreshed device configuration is compared with the clone of the file. Any
                // difference shows the load-failed warning; equality shows the success message.
                if (!deviceConfiguration.IsEqual(originalConfiguration))
                {
                    if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_ConfigurationLoadFailed, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Exclamation))
                    {
                        return;
                    }
                }
                else
                {
                    MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_ConfigurationLoadSuccess, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }

                // Restores 9600 baud after the transfer, mirroring the switch to the original rate
                // made before ReplaceDeviceConfiguration.
                if (ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                {
                    ViewModel.AppContext.ChangeConnectionDescription();
                }

                // Runs the main window's automatic system functionality check after the new
                // configuration is in place.
                mainWindow.AutomaticSystemFunctionalityCheck();

                // Site memory is reset only when the app context has flagged it and the main
                // window reports valid data in its IQ state.
                if (ViewModel.AppContext.IsInitializeSiteMemory)
                {
                    if (!mainWindow.IsValidDataInIqState())
                    {
                        return;
                    }
                    var busyMessage = Lang.ResetSiteMemory_Message;
                    // The flag is cleared before ResetSiteMemory runs, so this import requests the
                    // reset once even if the reset call throws.
                    ViewModel.AppContext.IsInitializeSiteMemory = false;
                    mainWindow.ResetSiteMemory(busyMessage);
                }
            }
            catch (Exception ex)
            {
                // HandleCommonExceptionTypes returns false for exception types it does not handle;
                // those are rethrown with throw; so the original stack trace is kept.
                if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Saves the current snapshot configuration under a new name and then reopens it as the
        /// working file. The current view is closed, the open file is closed, the saved file is
        /// opened, and the System Configuration view is shown again.
        /// </summary>
        private void SaveAs(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the same filter as ImportSettings, so files saved here can be picked there.
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = Lang.Common_SystemConfigurationFile + " (*.taltevan_system_config)|*.taltevan_system_config" };
                if (!(dialog.ShowDialog(Window.GetWindow(this)) ?? false))
                {
                    return;
                }

                // The file is written before the views change, because OpenFile below loads this
                // very path.
                ViewModel.DeviceInfoSnapshot.DeviceConfiguration.SaveToFile(dialog.FileName);
                var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
                // The current view is closed before CloseFile, so no view is left bound to the
                // file being closed.
                mainWindow.TryCloseCurrentView();
                mainWindow.ViewModel.AppContext.CloseFile();
                mainWindow.ViewModel.AppContext.OpenFile(dialog.FileName);
                mainWindow.OpenSystemConfigurationView();
            }
            catch (Exception ex)
            {
                if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Upgrades the device firmware. It backs up the device configuration, lets the user pick a
        /// firmware file, and saves the configuration to a working path. It then runs the upgrade,
        /// resets to factory defaults, and reloads the saved configuration. The baud rate, busy
        /// state and ribbon lock are restored on every exit from the upgrade blocks.
        /// </summary>
        private void FirmwareUpgrade(object sender, RoutedEventArgs e)
        {
            try
            {
                var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();

                if (!mainWindow.CheckConnection())
                {
                    return;
                }

                // Here the running state is read from the snapshot rather than from the live
                // connection, as in the handlers that use the resolved context.
                if (ViewModel.DeviceInfoSnapshot.IsRunning)
                {
                    if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                               MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                    {
                        return;
                    }

                    ViewModel.AppContext.StopDaq();
                    RefreshDeviceInfoSnapshot();
                }

                // Offering the release notes is optional; answering No just continues with the
                // upgrade.
                if (MessageBoxResult.Yes == MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_FirmwareUpgradeReleaseNotes, MessageBoxHeader, MessageBoxButton.YesNo, MessageBoxImage.Asterisk))
                {
                    mainWindow.ShowSoftwareReleaseNotesDocument();
                }

                // Serial number and firmware version come from the snapshot taken before the
                // upgrade. The backup path therefore identifies the configuration of the firmware
                // being replaced.
                var serialNumber = ViewModel.DeviceInfoSnapshot.DeviceConfiguration.SerialNumber;
                var firmwareVersion = ViewModel.DeviceInfoSnapshot.DeviceConfiguration.FirmwareVersion;
                var configLocation = GlobalUtilities.GetConfigurationFilePath(serialNumber);
                var backupFilePath = GlobalUtilities.GetBackupConfigurationFilePath(serialNumber, firmwareVersion);

                // Any backup left from an earlier run for this serial number and firmware version
                // is removed, so the save below writes a fresh one.
                if (File.Exists(backupFilePath))
                {
                    File.Delete(backupFilePath);
                }

                if (!File.Exists(backupFilePath))
                {
                    try
                    {
                        // Each device operation gets its own status handler, which reports
                        // progress through ViewModel.ReportProgressAndCheckAbort and records the
                        // first error.
                        var statusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);

                        // A failed or throwing backup save only shows a message; the upgrade still
                        // goes on to the file selection.
                        if (!ViewModel.AppContext.Connection.SaveIqConfigurationFile(backupFilePath, statusHandler))
                        {
                            MessageBox.Show(Window.GetWindow(this), statusHandler.FirstReportedError, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(Window.GetWindow(this), ex.Message, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                // Firmware files are filtered by the pattern SL_*.yfz; CheckFileExists and
                // CheckPathExists reject names that do not exist.
                var dialog = new Microsoft.Win32.OpenFileDialog
                               {
                                   Filter = Lang.Common_SlFirmwareFile + "|SL_*.yfz",
                                   Multiselect = false,
                                   CheckFileExists = true,
                                   CheckPathExists = true
                               };

                if (!(dialog.ShowDialog(Window.GetWindow(this)) ?? false))
                {
                    return;
                }

                // The filter can be bypassed by typing a name, so the name is checked again,
                // ignoring case. For example, "sl_v2.yfz" becomes "SL_V2.YFZ", which starts with
                // SL_ and ends with .YFZ, so it passes. "firmware.yfz" fails and stops the upgrade
                // with a warning.
                if (!Path.GetFileName(dialog.FileName).ToUpperInvariant().StartsWith("SL_".ToUpperInvariant()) ||
                    !Path.GetFileName(dialog.FileName).ToUpperInvariant().EndsWith(".yfz".ToUpperInvariant()))
                {
                    MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_FirmwareUpgradeWrongFile, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Last confirmation before anything is written for the upgrade; Cancel ends the
                // handler with the device untouched.
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_FirmwareUpgrade, MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }

                try
                {
                    var configurationStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);

                    // Saves the current device configuration to the working path; after the
                    // upgrade, this path is reloaded and then deleted once the load succeeds.
                    if (!ViewModel.AppContext.Connection.SaveIqConfigurationFile(configLocation, configurationStatusHandler))
                    {
                        MessageBox.Show(Window.GetWindow(this), configurationStatusHandler.FirstReportedError, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    // A handled exception returns here, before any baud change or ribbon lock, so
                    // there is nothing to undo.
                    if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
                    {
                        throw;
                    }

                    return;
                }

                // The connection is checked again after the user's dialogs and before the link is
                // switched.
                if (!mainWindow.CheckConnection())
                {
                    return;
                }

                // From here on the link runs at its original baud rate until the inner finally
                // restores 9600.
                if (ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
                {
                    ViewModel.AppContext.ChangeConnectionDescription();
                }

                // The ribbon stays disabled until the outer finally below, so no other ribbon
                // command can start during the upgrade.
                ViewModel.AppContext.IsRibbonDisabled = true;
                try
                {
                    var backupStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);

                    // Saves the device configuration to the working path again, this time with the
                    // ribbon already disabled.
                    if (!ViewModel.AppContext.Connection.SaveIqConfigurationFile(configLocation, backupStatusHandler))
                    {
                        MessageBox.Show(Window.GetWindow(this), backupStatusHandler.FirstReportedError, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    // The try/finally blocks that normally undo the ribbon lock and baud change
                    // have not started yet, so this catch undoes both itself before handling the
                    // exception.
                    ViewModel.AppContext.IsRibbonDisabled = false;
                    if (ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                    {
                        ViewModel.AppContext.ChangeConnectionDescription();
                    }

                    if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
                    {
                        throw;
                    }

                    return;
                }

                // The outer finally re-enables the ribbon, and the inner one clears the busy state
                // and restores 9600. Both run even when UpgradeFirmware or a later step throws.
                try
                {
                    ViewModel.SetBusy(Lang.SystemConfigurationRibbon_Firmwareupgrade);
                    try
                    {
                        var upgradeStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);

                        // UpgradeFirmware returns false on failure; in that case only the first
                        // reported error is shown, and no factory reset or reload is attempted.
                        if (ViewModel.AppContext.Connection.UpgradeFirmware(dialog.FileName, upgradeStatusHandler))
                        {
                            // The busy state is cleared before the success box and then set again
                            // with the factory-defaults message.
                            ViewModel.ClearBusy();
                            MessageBox.Show(Window.GetWindow(this), Lang.SystemConfigurationRibbon_FirmwareUpgradeSuccess, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);

                            ViewModel.SetBusy(Lang.SystemConfigurationRibbon_Factorydefaults);
                            upgradeStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);
                            // A failed reset shows upgradeStatusHandler.FirstReportedError, but
                            // the handler continues to the configuration reload either way.
                            if (ViewModel.AppContext.Connection.ResetToFactoryDefaults())
                            {
                                MessageBox.Show(Window.GetWindow(this), Lang.SystemConfigurationRibbon_FactoryDefaultsSuccess, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            }
                            else
                            {
                                MessageBox.Show(Window.GetWindow(this), upgradeStatusHandler.FirstReportedError, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                            }

                            // The reload runs only when the working configuration file exists;
                            // otherwise the upgrade is reported as finished.
                            if (GlobalUtilities.FileOrDirectoryExists(configLocation))
                            {
                                ViewModel.ClearBusy();
                                ViewModel.SetBusy(Lang.SystemConfigurationRibbon_Loadconfiguration);

                                upgradeStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);
                                // Two outcomes count as success and delete the working file. One
                                // is a true result. The other is a failure whose first error
                                // contains "Invalid path:" while IsInvalidPathErrorsOnly is set.
                                // Any other failure shows the first error and leaves the file in
                                // place.
                                if (ViewModel.AppContext.Connection.LoadIqConfigurationFile(configLocation, upgradeStatusHandler))
                                {
                                    MessageBox.Show(Window.GetWindow(this), Lang.Common_Status_FinishedSuccessfully, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    GlobalUtilities.TryDeleteFile(configLocation);
                                }
                                else if (upgradeStatusHandler.FirstReportedError.Contains("Invalid path:") && upgradeStatusHandler.IsInvalidPathErrorsOnly)
                                {
                                    MessageBox.Show(Window.GetWindow(this), Lang.Common_Status_FinishedSuccessfully, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    GlobalUtilities.TryDeleteFile(configLocation);
                                }
                                else
                                {
                                    MessageBox.Show(Window.GetWindow(this), upgradeStatusHandler.FirstReportedError, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            }
                            else
                            {
                                MessageBox.Show(Window.GetWindow(this), Lang.Common_Status_FinishedSuccessfully, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            }
                        }
                        else
                        {
                            MessageBox.Show(Window.GetWindow(this), upgradeStatusHandler.FirstReportedError, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    finally
                    {
                        // Clears the busy indicator and switches back to 9600 baud, however the
                        // upgrade block ends.
                        ViewModel.ClearBusy();
                        if (ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                        {
                            ViewModel.AppContext.ChangeConnectionDescription();
                        }
                    }
                }
                finally
                {
                    ViewModel.AppContext.IsRibbonDisabled = false;
                }

                // The snapshot is refreshed only if the connection survived the upgrade.
                if (mainWindow.CheckConnection())
                {
                    RefreshDeviceInfoSnapshot();
                }
            }
            catch (Exception ex)
            {
                // After an exception that HandleCommonExceptionTypes handled, the current view is
                // closed. Only if that close succeeds is the device disconnected.
                if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
                {
                    throw;
                }

                if (ViewModel.Resolver.Resolve<MainWindow>().TryCloseCurrentView())
                {
                    ViewModel.AppContext.Disconnect();
                }
            }
        }

        /// <summary>
        /// Loads an IQ configuration (.ini) file into the device. It prefers a backup made for this
        /// serial number and firmware version, then any .ini file in the backup search folder named
        /// after the serial number. Failing both, or if the user declines, a file is picked by
        /// hand.
        /// </summary>
        private void LoadConfiguration(object sender, RoutedEventArgs e)
        {
            // Find the main window and make sure there is a connection before we do any further work
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            try
            {
                // As in FirmwareUpgrade, the running state is taken from the snapshot.
                if (ViewModel.DeviceInfoSnapshot.IsRunning)
                {
                    if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                               MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                    {
                        return;
                    }

                    ViewModel.AppContext.StopDaq();
                    RefreshDeviceInfoSnapshot();
                }

                var serialNumber = ViewModel.DeviceInfoSnapshot.DeviceConfiguration.SerialNumber;
                var firmwareVersion = ViewModel.DeviceInfoSnapshot.DeviceConfiguration.FirmwareVersion;
                // The same backup path that FirmwareUpgrade writes for this serial number and
                // firmware version.
                var backupFilepath = GlobalUtilities.GetBackupConfigurationFilePath(serialNumber, firmwareVersion);
                // Stays empty when no backup is found; its length selects the branch below.
                var backupFilepath2 = "";

                // An exact backup match is used as is; the folder search runs only when it is
                // missing.
                if (File.Exists(backupFilepath))
                {
                    backupFilepath2 = backupFilepath;
                }
                else
                {
                    var backupSearchPath = GlobalUtilities.GetBackupConfigurationSearchPath();
                    // The pattern is the serial number followed by *.ini. With serial "123", files
                    // such as "123_a.ini" and "123_b.ini" match, and the last entry in the list
                    // returned by Directory.GetFiles is taken.
                    string[] directoryFiles = Directory.GetFiles(backupSearchPath, serialNumber + "*.ini");
                    var serialNumberConfigfiles = new List<string>(directoryFiles);
                    if (serialNumberConfigfiles.Any())
                    {
                        backupFilepath2 = serialNumberConfigfiles.Last();
                    }
                }

                string configFilepath;
                // Any path found above is longer than one character, so this is true exactly when
                // a backup was found. The user is then asked whether to use it: Yes takes the
                // backup, No opens the file picker.
                if (backupFilepath2.Length > 1)
                {
                    // file exists
                    if (MessageBoxResult.No == MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_BackupConfigurationFileExits, MessageBoxHeader, MessageBoxButton.YesNo, MessageBoxImage.Question))
                    {
                        // choose to select another file

                        var dialog = new Microsoft.Win32.OpenFileDialog
                                     {
                                         Filter = Lang.Common_IqConfigurationFile + "|*.ini",
                                         Multiselect = false,
                                         CheckFileExists = true,
                                         CheckPathExists = true
                                     };

                        // Cancelling the picker ends the load before anything is sent to the
                        // device.
                        if (!(dialog.ShowDialog(Window.GetWindow(this)) ?? false))
                        {
                            return;
                        }

                        configFilepath = dialog.FileName;
                    }
                    else
                    {
                        // use file that exists
                        configFilepath = backupFilepath2;
                    }
                }
                else
                {
                    // select another file if no file exists
                    var dialog = new Microsoft.Win32.OpenFileDialog
                                 {
                                     Filter = Lang.Common_IqConfigurationFile + "|*.ini",
                                     Multiselect = false,
                                     CheckFileExists = true,
                                     CheckPathExists = true
                                 };

                    // The same picker is shown when no backup exists; cancelling it ends the load.
                    if (!(dialog.ShowDialog(Window.GetWindow(this)) ?? false))
                    {
                        return;
                    }

                    configFilepath = dialog.FileName;
                }

                // Confirms that the device configuration will be overwritten; Cancel ends the
                // handler with nothing sent.
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_OverwriteConfiguration, MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }

                var statusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);

                // The connection is checked again after the dialogs and before the ribbon is
                // locked and the baud rate changed.
                if (!mainWindow.CheckConnection())
                {
                    return;
                }

                // The ribbon lock, busy message and baud change follow the nested try/finally
                // pattern, so all three are undone when the load throws.
                ViewModel.AppContext.IsRibbonDisabled = true;
                try
                {
                    ViewModel.SetBusy(Lang.BusyMessage_LoadConfiguration);
                    if (ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
                    {
                        ViewModel.AppContext.ChangeConnectionDescription();
                    }

                    try
                    {
                        // A true result counts as success. So does a failure whose first error
                        // contains "Invalid path:" while IsInvalidPathErrorsOnly is set. Any other
                        // failure shows the first reported error.
                        if (ViewModel.AppContext.Connection.LoadIqConfigurationFile(configFilepath, statusHandler))
                        {
                            MessageBox.Show(Window.GetWindow(this), Lang.Common_Status_FinishedSuccessfully, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                        else if (statusHandler.FirstReportedError.Contains("Invalid path:") && statusHandler.IsInvalidPathErrorsOnly)
                        {
                            MessageBox.Show(Window.GetWindow(this), Lang.Common_Status_FinishedSuccessfully, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                        else
                        {
                            MessageBox.Show(Window.GetWindow(this), statusHandler.FirstReportedError, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    finally
                    {
                        ViewModel.ClearBusy();
                        if (ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                        {
                            ViewModel.AppContext.ChangeConnectionDescription();
                        }
                    }
                }
                finally
                {
                    ViewModel.AppContext.IsRibbonDisabled = false;
                }

                // Reads the device state back after the load so the snapshot shows the new
                // configuration.
                RefreshDeviceInfoSnapshot();
            }
            catch (Exception ex)
            {
                if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
                {
                    throw;
                }

                // Same recovery as FirmwareUpgrade: a handled exception closes the current view
                // and, if that succeeds, disconnects.
                if (ViewModel.Resolver.Resolve<MainWindow>().TryCloseCurrentView())
                {
                    ViewModel.AppContext.Disconnect();
                }
            }
        }

        /// <summary>
        /// Saves the connected device's IQ configuration to a user-chosen .ini file. Unlike the
        /// load, it changes neither the baud rate nor the ribbon state.
        /// </summary>
        private void SaveConfiguration(object sender, RoutedEventArgs e)
        {
            // Find the main window and make sure there is a connection before we do any further work
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            try
            {
                // The status handler collects the first error, which is shown when
                // SaveIqConfigurationFile returns false.
                var statusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);

                var dialog = new Microsoft.Win32.SaveFileDialog
                               {
                                   Filter = Lang.Common_SlConfigurationFile + "|*.ini"
                               };

                if (!(dialog.ShowDialog(Window.GetWindow(this)) ?? false))
                {
                    return;
                }

                if (!ViewModel.AppContext.Connection.SaveIqConfigurationFile(dialog.FileName, statusHandler))
                {
                    MessageBox.Show(Window.GetWindow(this), statusHandler.FirstReportedError, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
                {
                    throw;
                }
            }
        }

        private void ShowTerminal(object sender, RoutedEventArgs e)
        {
            // Opens the console for the real-time session, passing the service-mode flag and a
            // WindowInteropHelper for the tab's window. The code below runs only after ShowConsole
            // returns.
            Talrarel.Globals.Utilities.C3Utilities.ShowConsole(ViewModel.AppContext.Connection.RealTimeSession, ViewModel.AppContext.IsServiceModeEnabled, new WindowInteropHelper(Window.GetWindow(this)));

            // Force a reconnect when the Terminal is closing.
            if (!ViewModel.AppContext.IsServiceModeEnabled)
            {
                // The busy message covers the reconnect, and the snapshot is refreshed after
                // ClearBusy so it reads the reconnected session.
                ViewModel.AppContext.SetBusy(Lang.BusyMessage_Communicating);
                ViewModel.AppContext.Connection.RealTimeSession.Reconnect();
                ViewModel.AppContext.ClearBusy();
                RefreshDeviceInfoSnapshot();

                // After the reconnect the link is switched to 9600 baud, with the description
                // updated only when the switch reports true.
                if (ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                {
                    ViewModel.AppContext.ChangeConnectionDescription();
                }
            }
        }

        /// <summary>
        /// Prepares the device and opens the beam check. Data collection is stopped if running and
        /// the link is switched to its original baud rate. No switch back to 9600 happens in this
        /// handler.
        /// </summary>
        private void BeamCheck(object sender, RoutedEventArgs e)
        {
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            var context = ViewModel.Resolver.Resolve<AppContextModel>();

            // Connection is null-checked before IsRunning is read; CheckConnection above is the
            // gate for the rest of the handler.
            if (context.Connection != null && context.Connection.DeviceInfo.IsRunning)
            {
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                           MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }

                context.StopDaq();
            }

            // The baud rate change happens before OpenBeamCheck, so the check starts on the
            // original rate.
            if (ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
            {
                ViewModel.AppContext.ChangeConnectionDescription();
            }

            ViewModel.Resolver.Resolve<MainWindow>().OpenBeamCheck();
        }

        /// <summary>
        /// Enables extended diagnostics recording on the connected device after a confirmation
        /// dialog. It does nothing when there is no connection, and only informs the user when
        /// recording is already on.
        /// </summary>
        private void ExtendedDiagnosticsRecording(object sender, RoutedEventArgs e)
        {
            var context = ViewModel.Resolver.Resolve<AppContextModel>();

            if (context.Connection == null)
            {
                return;
            }

            // RecordAdpFile is read from the live connection's configuration, not the snapshot.
            if (ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.RecordAdpFile)
            {
                MessageBox.Show(Window.GetWindow(this), Lang.SystemConfigurationRibbon_ExtendedDiagnosticsRecordingAlreadyEnabled, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // The stop prompt comes after the already-enabled check, so no data collection is
            // stopped when there is nothing to enable.
            if (context.Connection.DeviceInfo.IsRunning)
            {
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                           MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }

                ViewModel.AppContext.StopDaq();
                RefreshDeviceInfoSnapshot();
            }

            var dialog = new EnableExtendedDiagnosticsRecordingDialog { Owner = Window.GetWindow(this) };
            var dialogResult = dialog.ShowDialog();
            // Only a true dialog result enables recording; false or null leaves the configuration
            // unchanged.
            if (dialogResult ?? false)
            {
                // The flag is set on the live configuration and then ViewModel.SaveChanges is
                // called.
                ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.RecordAdpFile = true;
                ViewModel.SaveChanges();
            }
        }

        /// <summary>
        /// Resets the system after confirmation. The first prompt is shown without an owner window,
        /// and there is no CheckConnection call. A null Connection only skips the stop prompt
        /// before MainWindow.ResetSystem runs.
        /// </summary>
        private void ResetSystem(object sender, RoutedEventArgs e)
        {
            if (MessageBoxResult.OK == MessageBox.Show(Lang.WarningMessage_SystemReset, MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
            {
                var context = ViewModel.Resolver.Resolve<AppContextModel>();

                if (context.Connection != null && context.Connection.DeviceInfo.IsRunning)
                {
                    if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                               MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                    {
                        return;
                    }

                    context.StopDaq();
                }

                // MainWindow.ResetSystem returns false on failure, which shows the reset-failed
                // message.
                if (!ViewModel.Resolver.Resolve<MainWindow>().ResetSystem())
                {
                    MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_SystemResetFailed, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        /// <summary>
        /// Opens the flow display calibration dialog with the resolved app context; there is no
        /// connection check, and the dialog result is not used.
        /// </summary>
        private void FlowDisplayCalibration(object sender, RoutedEventArgs e)
        {
            var context = ViewModel.Resolver.Resolve<AppContextModel>();
            var dialog = new FlowDisplayCalibrationDialog(context) { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Resets the device to factory defaults through MainWindow once the connection, the
        /// confirmation and any stop prompt pass.
        /// </summary>
        private void ResetToFactoryDefaults(object sender, RoutedEventArgs e)
        {
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            // The confirmation comes before the data-collection check, so declining leaves data
            // collection running.
            if (MessageBoxResult.OK == MessageBox.Show(Lang.WarningMessage_FactoryDefaults, MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
            {
                var context = ViewModel.Resolver.Resolve<AppContextModel>();

                if (context.Connection != null && context.Connection.DeviceInfo.IsRunning)
                {
                    if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                               MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                    {
                        return;
                    }

                    context.StopDaq();
                }

                // A false return shows the send-command-failed message.
                if (!ViewModel.Resolver.Resolve<MainWindow>().ResetToFactoryDefaults())
                {
                    MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_SendCommandFailed, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        /// <summary>
        /// Sets the device clock through MainWindow after stopping data collection if needed;
        /// MainWindow.SetSystemClock does the work.
        /// </summary>
        private void SetSystemClock(object sender, RoutedEventArgs e)
        {
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            var context = ViewModel.Resolver.Resolve<AppContextModel>();

            if (context.Connection != null && context.Connection.DeviceInfo.IsRunning)
            {
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                           MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }

                context.StopDaq();
                RefreshDeviceInfoSnapshot();
            }

            mainWindow.SetSystemClock();
        }

        /// <summary>
        /// Manual site memory reset. It passes the manual busy message to
        /// MainWindow.ResetSiteMemory, the same call ImportSettings makes with its own message.
        /// </summary>
        private void ResetSiteMemory(object sender, RoutedEventArgs e)
        {
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            var context = ViewModel.Resolver.Resolve<AppContextModel>();

            if (context.Connection != null && context.Connection.DeviceInfo.IsRunning)
            {
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                           MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }

                context.StopDaq();
                RefreshDeviceInfoSnapshot();
            }

            var busyMessage = Lang.ResetSiteMemory_ManualMessage;
            mainWindow.ResetSiteMemory(busyMessage);
        }

        /// <summary>
        /// Runs pressure calibration through MainWindow. It passes the manual busy message and
        /// false as the second argument, after stopping data collection if needed.
        /// </summary>
        private void CalibratePressure(object sender, RoutedEventArgs e)
        {
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            var context = ViewModel.Resolver.Resolve<AppContextModel>();

            if (context.Connection != null && context.Connection.DeviceInfo.IsRunning)
            {
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                           MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }

                context.StopDaq();
                RefreshDeviceInfoSnapshot();
            }

            var busyMessage = Lang.CalibratePressure_ManualMessage;
            mainWindow.CalibratePressure(busyMessage, false);
        }

        /// <summary>
        /// Formats the device's recorder memory. The user confirms, the link switches to the
        /// original baud rate, and FormatMemory runs under the ribbon lock and busy message.
        /// Afterwards the link goes back to 9600 and the snapshot is refreshed.
        /// </summary>
        private void FormatRecorder(object sender, RoutedEventArgs e)
        {
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            if (ViewModel.DeviceInfoSnapshot.IsRunning)
            {
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                           MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }

                ViewModel.AppContext.StopDaq();
                RefreshDeviceInfoSnapshot();
            }

            // Confirmation of the format comes after data collection is stopped; Cancel here
            // leaves collection stopped.
            if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_FormatRecorder, MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
            {
                return;
            }

            // The baud change is made outside the try blocks, but the inner finally restores 9600
            // however the format ends.
            if (ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
            {
                ViewModel.AppContext.ChangeConnectionDescription();
            }

            var statusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);

            ViewModel.AppContext.IsRibbonDisabled = true;
            try
            {
                ViewModel.SetBusy(Lang.BusyMessage_Formatting);
                try
                {
                    // FormatMemory returns false on failure, and the first error recorded by the
                    // status handler is shown.
                    if (ViewModel.AppContext.Connection.FormatMemory(statusHandler))
                    {
                        MessageBox.Show(Window.GetWindow(this), Lang.Common_Status_FinishedSuccessfully, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        MessageBox.Show(Window.GetWindow(this), statusHandler.FirstReportedError, MessageBoxHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                finally
                {
                    ViewModel.ClearBusy();
                    if (ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                    {
                        ViewModel.AppContext.ChangeConnectionDescription();
                    }
                }
            }
            finally
            {
                ViewModel.AppContext.IsRibbonDisabled = false;
            }

            // Refreshes after the ribbon is re-enabled, so the snapshot reflects the formatted
            // device.
            RefreshDeviceInfoSnapshot();
        }

        /// <summary>
        /// Wraps ViewModel.RefreshDeviceInfoSnapshot(false) so that callers outside a try block
        /// still get common exceptions shown. Exceptions that HandleCommonExceptionTypes does not
        /// handle are rethrown to the caller.
        /// </summary>
        private void RefreshDeviceInfoSnapshot()
        {
            try
            {
                ViewModel.RefreshDeviceInfoSnapshot(false);
            }
            catch (Exception ex)
            {
                if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Opens the modify-configuration dialog, then disconnects and reconnects on the same port.
        /// This runs even if the dialog changed nothing, and is skipped if the connection is gone
        /// after the dialog.
        /// </summary>
        private void ModifyConfiguration(object sender, RoutedEventArgs e)
        {
            var context = ViewModel.Resolver.Resolve<AppContextModel>();

            if (context.Connection == null)
            {
                return;
            }

            if (context.Connection.DeviceInfo.IsRunning)
            {
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                           MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }

                ViewModel.AppContext.StopDaq();
                RefreshDeviceInfoSnapshot();
            }

            // The dialog is opened before the reconnect; the connection check that follows runs
            // only after it closes.
            ViewModel.Resolver.Resolve<MainWindow>().OpenModifySystemConfigurationDialog();

            // Forcing a reconnect since changing system settings can require a change in the baud rate.
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }
            // The port number is read before Disconnect, because Connect below needs it to open
            // the same port again.
            var selectedPort = ViewModel.AppContext.Connection.ComPort.PortNumber;
            ViewModel.AppContext.Disconnect();
            // Reconnects on the saved port with the flags true and false, then refreshes the
            // snapshot from the new connection.
            mainWindow.Connect(selectedPort, true, false);
            RefreshDeviceInfoSnapshot();
        }

        /// <summary>
        /// Prepares the device and opens the channel check in the same way as BeamCheck. It stops
        /// data collection if needed and switches to the original baud rate without switching back
        /// here.
        /// </summary>
        private void ChannelCheck(object sender, RoutedEventArgs e)
        {
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!mainWindow.CheckConnection())
            {
                return;
            }

            var context = ViewModel.Resolver.Resolve<AppContextModel>();

            if (context.Connection != null && context.Connection.DeviceInfo.IsRunning)
            {
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
                                                           MessageBoxHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }

                context.StopDaq();
            }

            if (ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
            {
                ViewModel.AppContext.ChangeConnectionDescription();
            }

            ViewModel.Resolver.Resolve<MainWindow>().OpenChannelCheck();
        }

        #endregion Event Handlers
    }
}
