/*
 * Ribbon-tab code-behind whose click handlers run system-configuration actions against the
 * connected instrument: settings import and export, configuration load and save, firmware upgrade,
 * recorder format, resets, calibration and diagnostics. Most handlers follow one sequence: resolve
 * MainWindow and call CheckConnection, offer to stop data collection when it is running, then do
 * the work through ViewModel.AppContext.Connection. Transfers are wrapped between
 * ChangeBaudRateToOriginalBaudRate and ChangeBaudRateTo9600, and the connection description is
 * refreshed only when one of those calls returns true. Long operations set IsRibbonDisabled and a
 * busy message inside try/finally blocks, and the DeviceInfoSnapshot is re-read through the
 * private RefreshDeviceInfoSnapshot wrapper after state-changing steps. Exceptions go to
 * GlobalUtilities.HandleCommonExceptionTypes, and the ones it does not handle are usually
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Divelements.SandRibbon;
using Microsoft.Win32;
using Taltevan.C3;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.UI;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using Talrarel.Globals.Utilities;
using Talrarel.UI.Dialogs.DeviceConfiguration;
using Talrarel.UI.Dialogs.EnableExtendedDiagnosticsRecording;
using Talrarel.UI.Dialogs.FlowDisplayCalibration;

namespace Talrarel.UI.Views.SystemConfiguration
{
	/// <summary>
	/// Interaction logic for SystemConfigurationRibbonTab.xaml
	/// </summary>
	public sealed partial class SystemConfigurationRibbonTab : MvvmRibbonTab<SystemConfigurationViewModel>
	{
		#region Constructors

		public SystemConfigurationRibbonTab()
		{
			InitializeComponent();
		}

		#endregion

		#region User Interface Event Handlers

		/// <summary>
		/// Writes the current snapshot's DeviceConfiguration through
		/// UiUtilities.SaveDeviceConfiguration, with the window hosting this tab as owner. No
		/// connection check or data-collection stop is done here.
		/// </summary>
		private void ExportSettings(object sender, RoutedEventArgs e)
		{
			UiUtilities.SaveDeviceConfiguration(Window.GetWindow(this), ViewModel.DeviceInfoSnapshot.DeviceConfiguration);
		}
		
		/// <summary>
		/// Replaces the instrument's configuration with one read from a settings file, then reads
		/// it back to confirm that the instrument holds the same values. Before parsing, the file
		/// must pass a first-line check, and its elite option must match the connected
		/// instrument's. Data collection is stopped first when it is running. The baud rate is
		/// raised for the transfer and set back to 9600 afterwards.
		/// </summary>
		private void ImportSettings(object sender, RoutedEventArgs e)
		{
			MainWindow parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
			if(!parentWindow.CheckConnection())
				return;

			try
			{
				OpenFileDialog dialog = new OpenFileDialog
				{
					Filter = Lang.Common_SystemConfigurationFile + " (*.taltevan_system_config)|*.taltevan_system_config",
					Multiselect = false,
					CheckFileExists = true,
					CheckPathExists = true
				};

				// ShowDialog returns a nullable bool, so only an explicit true continues; false
				// and null both end the handler.
				if (dialog.ShowDialog(Window.GetWindow(this)) != true)
					return;
				StreamReader streamReader = File.OpenText(dialog.FileName);
			    // Only the first line is inspected. A file whose first line contains
			    // "IqType=OpenChannel" or "IqType=Pipe" goes on. An empty file, where ReadLine
			    // returns null, or any other header is rejected. The reader is closed on both
			    // paths before DeviceConfiguration opens the file again for the full parse.
			    string readAhead = streamReader.ReadLine();
                if ( readAhead == null || !(readAhead.Contains("IqType=OpenChannel") || readAhead.Contains("IqType=Pipe")) )
                {
                    MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_NotASettingsFile, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    streamReader.Close();
                    return;

                }
                streamReader.Close();

				DeviceConfiguration tempConfiguration = new DeviceConfiguration(dialog.FileName);
				// The clone is taken before the change flags below are set. It holds the file's
				// settings exactly as parsed and is the reference for the read-back comparison
				// after the transfer.
				DeviceConfiguration originalConfiguration = tempConfiguration.Clone();

				// A file whose elite option differs from the connected instrument's is refused.
				// The NonfatalApplicationException thrown here reaches the catch at the end of the
				// method, which hands it to HandleCommonExceptionTypes.
				if (tempConfiguration.IsEliteOptionEnabled != ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.IsEliteOptionEnabled)
					throw new NonfatalApplicationException(Lang.Exceptions_DifferentConfigurationFile);

				if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_ExistingConfiguration, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Warning))
					return;

				// All four change flags are set on the configuration given to
				// ReplaceDeviceConfiguration. Every settings group is therefore marked as changed,
				// not only the groups whose values differ.
				tempConfiguration.StandardSettingsChanged = true;
				tempConfiguration.RealTimeOutputSettingsChanged = true;
				tempConfiguration.ChannelShapeChanged = true;
				tempConfiguration.FlowSettingsChanged = true;

                // The connection is checked again after the confirmation prompts and before
                // anything is sent to the instrument.
                if (!parentWindow.CheckConnection())
                    return;

                AppContextModel appContext = ViewModel.Resolver.Resolve<AppContextModel>();
                // Data collection is stopped only on the user's OK, and the snapshot is refreshed
                // afterwards so later steps see the stopped state.
                if (appContext.Connection != null && appContext.Connection.DeviceInfo.IsRunning)
                {
                    if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
                        return;

                    appContext.StopDaq();
                    RefreshDeviceInfoSnapshot();
                }

				// Switches to the original baud rate for the transfer, and the description is
				// updated only on a true result. The matching switch back to 9600 comes after the
				// outcome message below.
				if (ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
					ViewModel.AppContext.ChangeConnectionDescription();

                ViewModel.AppContext.Connection.ReplaceDeviceConfiguration(tempConfiguration);

				// The instrument is re-read so the comparison uses what it now holds. IsEqual
				// against the pre-flag clone chooses between the load-failed warning and the
				// success message.
				RefreshDeviceInfoSnapshot();
				DeviceConfiguration finalDeviceConfiguration = ViewModel.DeviceInfoSnapshot.DeviceConfiguration;

				if (!finalDeviceConfiguration.IsEqual(originalConfiguration))
				{
					if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_ConfigurationLoadFailed, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Warning))
						return;
				}
				else
				{
					MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_ConfigurationLoadSuccess, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);
				}

				// Returns the link to 9600 once the load outcome has been shown.
				if (ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
					ViewModel.AppContext.ChangeConnectionDescription();

			    // When the app context asks for a site-memory initialization, nothing happens if
			    // IsValidDataInIqState returns false. Otherwise the flag is cleared before
			    // ResetSiteMemory runs with the import-specific message.
			    if (ViewModel.AppContext.IsInitializeSiteMemory)
			    {
			        if (!parentWindow.IsValidDataInIqState())
			            return;

                    var message = Lang.ResetSiteMemory_Message;
                    ViewModel.AppContext.IsInitializeSiteMemory = false;
                    parentWindow.ResetSiteMemory(message);
			    }
            }
			catch (Exception ex)
			{
				// Exceptions that HandleCommonExceptionTypes recognises are reported to the user
				// there. Any other exception is rethrown by the bare throw, keeping its original
				// stack trace.
				if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
					throw;
			}
		}

		/// <summary>
		/// Saves the current snapshot's configuration under a user-chosen name, then reopens that
		/// file so the open file and the System Configuration view both refer to the new path.
		/// </summary>
		private void SaveAs(object sender, RoutedEventArgs e)
		{
			try
			{
				SaveFileDialog dialog = new SaveFileDialog
				{
					Filter = Lang.Common_SystemConfigurationFile + " (*.taltevan_system_config)|*.taltevan_system_config"
				};

				if (dialog.ShowDialog(Window.GetWindow(this)) != true)
					return;

					ViewModel.DeviceInfoSnapshot.DeviceConfiguration.SaveToFile(dialog.FileName);

				// Reopen using new file name
				var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
				// The order matters: the current view is closed and the old file closed before
				// OpenFile loads the new path, and the System Configuration view is opened only
				// after the new file is open.
				mainWindow.TryCloseCurrentView();
				mainWindow.ViewModel.AppContext.CloseFile();
				mainWindow.ViewModel.AppContext.OpenFile(dialog.FileName);
				mainWindow.OpenSystemConfigurationView();
			}
			catch (Exception ex)
			{
				if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
					throw;
			}
		}

		/// <summary>
		/// Upgrade sequence: stop data collection and offer release notes. Divert to data download
		/// or recorder format when the instrument holds new files or used memory. Write a backup
		/// for the current firmware version. Then, after an IQ_*.yfz file is chosen and confirmed,
		/// save the configuration to the working path, upgrade, reset to factory defaults and
		/// reload the saved configuration.
		/// </summary>
		private void FirmwareUpgrade(object sender, RoutedEventArgs e)
		{
			// Stop instrument if it's running
			try
			{
				MainWindow parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
				if (!parentWindow.CheckConnection())
					return;

				if (ViewModel.DeviceInfoSnapshot.IsRunning)
				{
					if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
						return;
					ViewModel.AppContext.StopDaq();
					RefreshDeviceInfoSnapshot();
				}

				if (MessageBoxResult.Yes == MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_FirmwareUpgradeReleaseNotes, "TalteVan IQ: Intelligent Flow", MessageBoxButton.YesNo, MessageBoxImage.Information))
				{
					parentWindow.ShowSoftwareReleaseNotesDocument();
				}

				// When the snapshot lists at least one new file and the user answers Yes, the
				// upgrade is abandoned for the data download view. Here the connection's own
				// RefreshDeviceInfoSnapshot is called rather than this tab's wrapper.
				if (ViewModel.DeviceInfoSnapshot.NewFiles.Count >= 1 && MessageBoxResult.Yes == MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_FirmwareUpgradeDownloadFilesCheck, "TalteVan IQ: Intelligent Flow", MessageBoxButton.YesNo, MessageBoxImage.Information))
				{
					if (ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
						ViewModel.AppContext.ChangeConnectionDescription();

					ViewModel.AppContext.Connection.RefreshDeviceInfoSnapshot();
					ViewModel.Resolver.Resolve<MainWindow>().OpenDataDownload();
                    return;
				}

                // The format offer appears only when FreeMemoryPercent is below 99.97: a reading
                // of 99.5 asks, while 99.98 or 100 skips the question. Accepting runs
                // FormatRecorder, which makes its own connection check and confirmation, and ends
                // the upgrade.
                if (ViewModel.DeviceInfoSnapshot.FreeMemoryPercent < 99.97 && MessageBoxResult.Yes == MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_FirmwareUpgradeFormatRecorderCheck, "TalteVan IQ: Intelligent Flow", MessageBoxButton.YesNo, MessageBoxImage.Information))
                {
                    FormatRecorder();
				    return;
                }

				// Both backup paths come from the same serial number. filePath is the working copy
				// restored after the upgrade. filePathFirmware is keyed also by the current
				// firmware version and is the file LoadConfiguration looks for first.
				string serialNumber = ViewModel.DeviceInfoSnapshot.DeviceConfiguration.SerialNumber;
				string firmwareVersion = ViewModel.DeviceInfoSnapshot.DeviceConfiguration.FirmwareVersion;
				string filePath = GlobalUtilities.GetConfigurationFilePath(serialNumber);
				string filePathFirmware = GlobalUtilities.GetBackupConfigurationFilePath(serialNumber, firmwareVersion);

                // Any existing firmware-version backup is deleted first, so the Exists check below
                // passes and the backup is rewritten from the instrument's current state.
                if (File.Exists(filePathFirmware))
                    File.Delete(filePathFirmware);

				//Read and create backup file
                if (!File.Exists(filePathFirmware))
				{
					// A failure to write this backup is only reported, either as the handler's
					// first error or as the exception message; the upgrade continues either way.
					try
					{
						OperationStatusHandler operationStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);

						if (!ViewModel.AppContext.Connection.SaveIqConfigurationFile(filePathFirmware, operationStatusHandler))
						{
							MessageBox.Show(Window.GetWindow(this), operationStatusHandler.FirstReportedError, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Error);
						}
					}
					catch (Exception ex)
					{
						MessageBox.Show(Window.GetWindow(this), ex.Message, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}

				OpenFileDialog dialog = new OpenFileDialog
				{
					Filter = Lang.Common_IqFirmwareFile + "|IQ_*.yfz", 
					Multiselect = false,
					CheckFileExists = true,
					CheckPathExists = true
				};

				if (dialog.ShowDialog(Window.GetWindow(this)) != true)
					return;

				// The dialog filter does not stop a typed-in name, so the name is checked again
				// case-insensitively. For example, "iq_v2.YFZ" passes, while "fw_v2.yfz" or
				// "IQ_v2.bin" gets the wrong-file warning and ends the handler.
				if (!Path.GetFileName(dialog.FileName).ToUpperInvariant().StartsWith("IQ_".ToUpperInvariant()) || !Path.GetFileName(dialog.FileName).ToUpperInvariant().EndsWith(".yfz".ToUpperInvariant()))
				{
					MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_FirmwareUpgradeWrongFile, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}

				if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_FirmwareUpgrade, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
					return;

				if (!parentWindow.CheckConnection())
					return;

				if (ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
					ViewModel.AppContext.ChangeConnectionDescription();

				// IsRibbonDisabled is reset in the outer finally, so the ribbon is enabled again
				// even when a later step throws or returns early.
				ViewModel.AppContext.IsRibbonDisabled = true;
				try
				{
					//Save to backup file for current version

					try
					{
						// This save goes to filePath, the copy reloaded after the factory reset,
						// and a false result is only reported. An exception that
						// HandleCommonExceptionTypes handles ends the handler here, before any
						// firmware is sent; only the outer finally runs, re-enabling the ribbon.
						OperationStatusHandler operationStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);

						if (!ViewModel.AppContext.Connection.SaveIqConfigurationFile(filePath, operationStatusHandler))
						{
							MessageBox.Show(Window.GetWindow(this), operationStatusHandler.FirstReportedError, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Error);
						}
					}
					catch (Exception ex)
					{
						if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
							throw;
                        return;
					}

					//Upgrade firmware, reset factory defaults and reload previously saved configuration from current version

					ViewModel.SetBusy(Lang.SystemConfigurationRibbon_Firmwareupgrade);
					try
					{
						OperationStatusHandler operationStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);
						// A failed upgrade shows the handler's first error and skips the reset and
						// reload. On success the busy state is cleared for the success message and
						// set again for the factory reset.
						if (!ViewModel.AppContext.Connection.UpgradeFirmware(dialog.FileName, operationStatusHandler))
						{
							MessageBox.Show(Window.GetWindow(this), operationStatusHandler.FirstReportedError, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Error);
						}
						else
						{
							ViewModel.ClearBusy();
							MessageBox.Show(Window.GetWindow(this), Lang.SystemConfigurationRibbon_FirmwareUpgradeSuccess, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);

							ViewModel.SetBusy(Lang.SystemConfigurationRibbon_Factorydefaults);
							operationStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);
							// Whatever ResetToFactoryDefaults returns, the sequence goes on to
							// reload the saved configuration as long as the connection check that
							// follows passes.
							if (!ViewModel.AppContext.Connection.ResetToFactoryDefaults())
							{
								MessageBox.Show(Window.GetWindow(this), operationStatusHandler.FirstReportedError, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Error);
							}
							else
							{
								MessageBox.Show(Window.GetWindow(this), Lang.SystemConfigurationRibbon_FactoryDefaultsSuccess, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);
							}

                            if (!parentWindow.CheckConnection())
                                return;

                            // Reloads the settings saved before the upgrade; a missing filePath
                            // shows Common_ErrorReadingFile instead. A successful load deletes the
                            // working copy with TryDeleteFile, while a failed one leaves it on
                            // disk and shows two messages.
                            if (GlobalUtilities.FileOrDirectoryExists(filePath))
							{
								ViewModel.ClearBusy();
								ViewModel.SetBusy(Lang.SystemConfigurationRibbon_Loadconfiguration);

								operationStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);
								if (ViewModel.AppContext.Connection.LoadIqConfigurationFile(filePath, operationStatusHandler))
								{
									MessageBox.Show(Window.GetWindow(this), Lang.SystemConfigurationRibbon_LoadConfigurationSuccess, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);
									GlobalUtilities.TryDeleteFile(filePath);
								}
	                            else if (operationStatusHandler.FirstReportedError.Contains("Invalid path:") && operationStatusHandler.IsInvalidPathErrorsOnly)
	                            {
                                    // A load whose first error contains "Invalid path:", with the
                                    // handler reporting only invalid-path errors, counts as
                                    // success: it gets the same message and also deletes the
                                    // working copy.
                                    MessageBox.Show(Window.GetWindow(this), Lang.SystemConfigurationRibbon_LoadConfigurationSuccess, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);
                                    GlobalUtilities.TryDeleteFile(filePath);
	                            }
								else
								{
                                    MessageBox.Show(Window.GetWindow(this), Lang.Common_ErrorReadingFile, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);
									MessageBox.Show(Window.GetWindow(this), operationStatusHandler.FirstReportedError, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Error);
								}
							}
							else
							{
                                MessageBox.Show(Window.GetWindow(this), Lang.Common_ErrorReadingFile, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);
							}
						}
					}
					finally
					{
						// The busy state is cleared on every exit from the upgrade block. The link
						// goes back to 9600 only if CheckConnection still passes.
						ViewModel.ClearBusy();

						if (parentWindow.CheckConnection() && ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
							ViewModel.AppContext.ChangeConnectionDescription();
					}
				}
				finally
				{
					ViewModel.AppContext.IsRibbonDisabled = false;
				}

                // The snapshot is re-read only while the connection is still up after the upgrade.
                if( parentWindow.CheckConnection() )
				    RefreshDeviceInfoSnapshot();
			}
			catch (Exception ex)
			{
				// A handled exception anywhere in the upgrade also closes the current view and,
				// when TryCloseCurrentView returns true, disconnects. Unhandled exceptions are
				// rethrown before reaching that step.
				if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
					throw;

                if (ViewModel.Resolver.Resolve<MainWindow>().TryCloseCurrentView())
				    ViewModel.AppContext.Disconnect();
			}
		}

        /// <summary>
        /// Loads an .ini configuration into the instrument. It prefers the backup written for the
        /// current serial number and firmware version, then the last matching backup for the serial
        /// number, and otherwise a file the user picks.
        /// </summary>
        private void LoadConfiguration(object sender, RoutedEventArgs e)
        {
			MainWindow parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
			if (!parentWindow.CheckConnection())
				return;

            try
            {
				// Stop instrument if it's running
                if (ViewModel.DeviceInfoSnapshot.IsRunning)
                {
					if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
						return;
					ViewModel.AppContext.StopDaq();
					RefreshDeviceInfoSnapshot();
                }

				string serialNumber = ViewModel.DeviceInfoSnapshot.DeviceConfiguration.SerialNumber;
				string firmwareVersion = ViewModel.DeviceInfoSnapshot.DeviceConfiguration.FirmwareVersion;
				string filePathFirmware = GlobalUtilities.GetBackupConfigurationFilePath(serialNumber, firmwareVersion);
				string filePath = "";
				//find if file exists, if not allow user to browse for it
				if (File.Exists(filePathFirmware))
				{
					filePath = filePathFirmware;
				}
				else
				{
					//search the backup folder for the last configuration file of this instrument
					string path = GlobalUtilities.GetBackupConfigurationSearchPath();
					// Falls back to any "<serial>*.ini" in the backup search folder, taking the
					// last entry in the order GetFiles returns. With no match, filePath stays
					// empty.
					string[] files = Directory.GetFiles(path, serialNumber + "*.ini");
					List<string> fileList = files.ToList();
						
					if (fileList.Any())
					{
						filePath = fileList.Last();
					}
                }

				// An empty filePath, meaning no backup was found, goes straight to the file
				// dialog. When a backup was found, the user can still answer No to browse for
				// another file. Cancelling either dialog ends the handler.
				if (filePath.Length > 1)
				{
					if (MessageBoxResult.No == MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_BackupConfigurationFileExits, "TalteVan IQ: Intelligent Flow", MessageBoxButton.YesNo, MessageBoxImage.Question))
				    {
                        OpenFileDialog dialog = new OpenFileDialog
					    {
						    Filter = Lang.Common_IqConfigurationFile + "|*.ini",
						    Multiselect = false,
						    CheckFileExists = true,
						    CheckPathExists = true
					    };
						if (dialog.ShowDialog(Window.GetWindow(this)) != true)
							return;
						filePath = dialog.FileName;
				    }
                }
				else
				{
                    OpenFileDialog dialog = new OpenFileDialog
					{
						Filter = Lang.Common_IqConfigurationFile + "|*.ini", 
						Multiselect = false,
						CheckFileExists = true,
						CheckPathExists = true
					};
					if (dialog.ShowDialog(Window.GetWindow(this)) != true)
						return;
					filePath = dialog.FileName;
                }

				// Confirm overwriting the current configuration
                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_OverwriteConfiguration, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
					return;

				// The handler collects errors from LoadIqConfigurationFile. As in the firmware
				// upgrade, a failure made only of invalid-path errors is reported as finished
				// successfully.
				OperationStatusHandler operationStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);

				if (!parentWindow.CheckConnection())
					return;

                // The nested finally blocks undo in reverse order: the busy state and baud rate
                // first, then the ribbon, even when loading throws.
                ViewModel.AppContext.IsRibbonDisabled = true;
                try
                {
                    ViewModel.SetBusy(Lang.BusyMessage_LoadConfiguration);
                    if (ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
                        ViewModel.AppContext.ChangeConnectionDescription();

                    try
                    {
                        if (ViewModel.AppContext.Connection.LoadIqConfigurationFile(filePath, operationStatusHandler))
                        {
                            MessageBox.Show(Window.GetWindow(this), Lang.Common_Status_FinishedSuccessfully, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else if (operationStatusHandler.FirstReportedError.Contains("Invalid path:") && operationStatusHandler.IsInvalidPathErrorsOnly)
                        {
                            MessageBox.Show(Window.GetWindow(this), Lang.Common_Status_FinishedSuccessfully, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            MessageBox.Show(Window.GetWindow(this), operationStatusHandler.FirstReportedError, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    finally
                    {
                        ViewModel.ClearBusy();
                        if (ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                            ViewModel.AppContext.ChangeConnectionDescription();
                    }
                }
                finally
                {
                    ViewModel.AppContext.IsRibbonDisabled = false;
                }

                RefreshDeviceInfoSnapshot();
            }
            catch (Exception ex)
            {
				// Unlike most handlers here, an exception that HandleCommonExceptionTypes does not
				// handle is shown in a message box instead of being rethrown. In both cases the
				// current view is then closed and, if that succeeds, the connection is dropped.
				if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
                    MessageBox.Show(Window.GetWindow(this), ex.Message, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Error);
                if (ViewModel.Resolver.Resolve<MainWindow>().TryCloseCurrentView())
					ViewModel.AppContext.Disconnect();
            }
        }

        /// <summary>
        /// Saves the instrument's configuration to a user-chosen .ini file, and a false result
        /// shows the handler's first error. No data-collection stop or baud change is done here.
        /// </summary>
        private void SaveConfiguration(object sender, RoutedEventArgs e)
        {
			MainWindow parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
			if (!parentWindow.CheckConnection())
				return;

            try
            {
                OperationStatusHandler operationStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);
                SaveFileDialog dialog = new SaveFileDialog
				{
					Filter = Lang.Common_IqConfigurationFile + "|*.ini"
				};

				if (dialog.ShowDialog(Window.GetWindow(this)) != true)
					return;

                if (!ViewModel.AppContext.Connection.SaveIqConfigurationFile(dialog.FileName, operationStatusHandler))
                {
                    MessageBox.Show(Window.GetWindow(this), operationStatusHandler.FirstReportedError, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
				if (!GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex))
					throw;
            }
        }

		/// <summary>
		/// Opens the console on the real-time session, passing the service-mode flag through.
		/// Outside service mode the session is reconnected afterwards, the snapshot refreshed and
		/// the link set back to 9600; in service mode none of these follow-up steps run.
		/// </summary>
		private void ShowTerminal(object sender, RoutedEventArgs e)
		{
			C3Utilities.ShowConsole(ViewModel.AppContext.Connection.RealTimeSession, ViewModel.AppContext.IsServiceModeEnabled, new WindowInteropHelper(Window.GetWindow(this)));

		    if (!ViewModel.AppContext.IsServiceModeEnabled)
		    {
                ViewModel.AppContext.SetBusy(Lang.BusyMessage_Communicating);
                ViewModel.AppContext.Connection.RealTimeSession.Reconnect();
                ViewModel.AppContext.ClearBusy();
		        RefreshDeviceInfoSnapshot();
		        if (ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                    ViewModel.AppContext.ChangeConnectionDescription();
            }
            
		}

		/// <summary>
		/// Stops data collection without refreshing the snapshot, switches to the original baud
		/// rate and opens the beam-check view. No switch back to 9600 happens in this handler.
		/// </summary>
		private void BeamCheck(object sender, RoutedEventArgs e)
		{
			MainWindow parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
			if (!parentWindow.CheckConnection())
				return;

			// Stop instrument if it's running
			AppContextModel appContext = ViewModel.Resolver.Resolve<AppContextModel>();
            if (appContext.Connection != null && appContext.Connection.DeviceInfo.IsRunning)
            {
				if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
					return;
				appContext.StopDaq();
            }

			if ( ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate() )
				ViewModel.AppContext.ChangeConnectionDescription();

			ViewModel.Resolver.Resolve<MainWindow>().OpenBeamCheck();
		}

		/// <summary>
		/// Does nothing without a connection, and only shows a message when RecordAdpFile is
		/// already on. Otherwise data collection is stopped if needed, and the flag is set on the
		/// live configuration and saved only when the dialog returns true.
		/// </summary>
		private void ExtendedDiagnosticsRecording(object sender, RoutedEventArgs e)
		{
			AppContextModel appContext = ViewModel.Resolver.Resolve<AppContextModel>();

			if (appContext.Connection == null) return;

            if ( ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.RecordAdpFile )
			{
				MessageBox.Show(Window.GetWindow(this), Lang.SystemConfigurationRibbon_ExtendedDiagnosticsRecordingAlreadyEnabled, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			if (appContext.Connection.DeviceInfo.IsRunning)
            {
				if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
					return;
				ViewModel.AppContext.StopDaq();
				RefreshDeviceInfoSnapshot();
            }

			if (new EnableExtendedDiagnosticsRecordingDialog{Owner = Window.GetWindow(this)}.ShowDialog() == true)
			{
                ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.RecordAdpFile = true;
                ViewModel.SaveChanges();
			}
		}

        /// <summary>
        /// The confirmation comes first, before any connection lookup. Data collection is then
        /// stopped if needed, and a false result from MainWindow.ResetSystem shows the reset-failed
        /// message.
        /// </summary>
        private void ResetSystem(object sender, RoutedEventArgs e)
        {
	        if ( MessageBoxResult.OK == MessageBox.Show(Lang.WarningMessage_SystemReset, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question) )
	        {
		        AppContextModel appContext = ViewModel.Resolver.Resolve<AppContextModel>();
                if (appContext.Connection != null && appContext.Connection.DeviceInfo.IsRunning)
                {
	                if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
		                return;
	                appContext.StopDaq();
                }

			    if ( !ViewModel.Resolver.Resolve<MainWindow>().ResetSystem() )
				    MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_SystemResetFailed, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);
	        }
        }

        /// <summary>
        /// Opens the calibration dialog modally with the resolved app context. No connection check
        /// or data-collection stop is done before it.
        /// </summary>
        private void FlowDisplayCalibration(object sender, RoutedEventArgs e)
        {
			AppContextModel appContext = ViewModel.Resolver.Resolve<AppContextModel>();
			new FlowDisplayCalibrationDialog(appContext){Owner = Window.GetWindow(this)}.ShowDialog();
		}
        
        /// <summary>
        /// Unlike ResetSystem, the connection is checked before the confirmation prompt. A false
        /// result from MainWindow.ResetToFactoryDefaults shows the send-command-failed message.
        /// </summary>
        private void ResetToFactoryDefaults(object sender, RoutedEventArgs e)
        {
			MainWindow parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
			if (!parentWindow.CheckConnection())
				return;

	        if ( MessageBoxResult.OK == MessageBox.Show(Lang.WarningMessage_FactoryDefaults, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question) )
	        {
		        // Stop instrument if it's running
		        AppContextModel appContext = ViewModel.Resolver.Resolve<AppContextModel>();
                if (appContext.Connection != null && appContext.Connection.DeviceInfo.IsRunning)
                {
					if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
						return;
					appContext.StopDaq();
			    }

                if (!ViewModel.Resolver.Resolve<MainWindow>().ResetToFactoryDefaults())
			        MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_SendCommandFailed, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

		/// <summary>
		/// After the usual connection check and data-collection stop with a snapshot refresh, the
		/// work is delegated to MainWindow.SetSystemClock.
		/// </summary>
		private void SetSystemClock(object sender, RoutedEventArgs e)
		{
			MainWindow parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
			if (!parentWindow.CheckConnection())
                return;

			// Stop instrument if it's running
            AppContextModel appContext = ViewModel.Resolver.Resolve<AppContextModel>();
            if (appContext.Connection != null && appContext.Connection.DeviceInfo.IsRunning)
            {
				if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
					return;
				appContext.StopDaq();
				RefreshDeviceInfoSnapshot();
			}

			parentWindow.SetSystemClock();
		}

		/// <summary>
		/// The manual reset path passes ResetSiteMemory_ManualMessage, while ImportSettings passes
		/// ResetSiteMemory_Message when it resets site memory.
		/// </summary>
		private void ResetSiteMemory(object sender, RoutedEventArgs e)
		{
			MainWindow parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
			if (!parentWindow.CheckConnection())
				return;

			// Stop instrument if it's running
			AppContextModel appContext = ViewModel.Resolver.Resolve<AppContextModel>();
            if (appContext.Connection != null && appContext.Connection.DeviceInfo.IsRunning)
            {
				if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
					return;
				appContext.StopDaq();
				RefreshDeviceInfoSnapshot();
			}

		    var message = Lang.ResetSiteMemory_ManualMessage;
		    parentWindow.ResetSiteMemory(message);
		}

        /// <summary>
        /// Ribbon entry point that forwards to the parameterless overload, which FirmwareUpgrade
        /// also calls.
        /// </summary>
        void FormatRecorder(object sender, RoutedEventArgs e)
        {
            FormatRecorder();
        }

        /// <summary>
        /// Formats the recorder memory after a confirmation, inside the same ribbon, busy and
        /// baud-rate wrapping as the load path. It then reopens the connection on the same port and
        /// refreshes the snapshot.
        /// </summary>
        private void FormatRecorder()
        {
			MainWindow parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
			if (!parentWindow.CheckConnection())
				return;

			// Stop instrument if it's running
            if (ViewModel.DeviceInfoSnapshot.IsRunning)
            {
				if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
					return;
				ViewModel.AppContext.StopDaq();
				RefreshDeviceInfoSnapshot();
            }

			if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.WarningMessage_FormatRecorder, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
				return;

            if (ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
                ViewModel.AppContext.ChangeConnectionDescription();

            OperationStatusHandler operationStatusHandler = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);

            ViewModel.AppContext.IsRibbonDisabled = true;
            try
            {
                ViewModel.SetBusy(Lang.BusyMessage_Formatting);
                try
                {
                    if (ViewModel.AppContext.Connection.FormatMemory(operationStatusHandler))
                    {
                        MessageBox.Show(Window.GetWindow(this), Lang.Common_Status_FinishedSuccessfully, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(Window.GetWindow(this), operationStatusHandler.FirstReportedError, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                finally
                {
                    ViewModel.ClearBusy();
                    if (ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                        ViewModel.AppContext.ChangeConnectionDescription();
                }
            }
            finally
            {
                ViewModel.AppContext.IsRibbonDisabled = false;
            }

			if (!parentWindow.CheckConnection())
				return;
            
            // The port number is read before Disconnect, from the connection about to be closed,
            // and is then handed to Connect to reopen the instrument on that port.
            ushort preFormatPortNumber = ViewModel.AppContext.Connection.ComPort.PortNumber;
            ViewModel.AppContext.Disconnect();
			parentWindow.Connect(preFormatPortNumber, true);
			RefreshDeviceInfoSnapshot();
		}

		/// <summary>
		/// Re-reads the snapshot through ViewModel.RefreshDeviceInfoSnapshot(false). Exceptions
		/// that HandleCommonExceptionTypes handles are shown and swallowed, so callers carry on
		/// after them; others are rethrown.
		/// </summary>
		private void RefreshDeviceInfoSnapshot()
		{
			try
			{
				ViewModel.RefreshDeviceInfoSnapshot(false);
			}
			catch (Exception ex)
			{
				if ( !GlobalUtilities.HandleCommonExceptionTypes(Window.GetWindow(this), ex) )
					throw;
			}
		}

        /// <summary>
        /// Stops data collection if needed and opens the modify dialog. Whatever the dialog does,
        /// if the connection check then passes, the connection is closed and reopened on the same
        /// port and the snapshot is refreshed.
        /// </summary>
        private void ModifyConfiguration(object sender, RoutedEventArgs e)
        {
            var appContext = ViewModel.Resolver.Resolve<AppContextModel>();
            if (appContext.Connection == null)
                return;

            if (appContext.Connection.DeviceInfo.IsRunning)
            {
	            if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
		            return;
                ViewModel.AppContext.StopDaq();
                RefreshDeviceInfoSnapshot();
            }

            ViewModel.Resolver.Resolve<MainWindow>().OpenModifySystemConfigurationDialog();

            var parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!parentWindow.CheckConnection())
                return;

            ushort preFormatPortNumber = ViewModel.AppContext.Connection.ComPort.PortNumber;
            ViewModel.AppContext.Disconnect();
            parentWindow.Connect(preFormatPortNumber, true);

            RefreshDeviceInfoSnapshot();
		}

		/// <summary>
		/// Stops data collection if it is running, then starts the manual calibration with a false
		/// flag.
		/// </summary>
		private void CalibratePressure(object sender, RoutedEventArgs e)
		{
			MainWindow parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!parentWindow.CheckConnection())
                return;

            // Stop instrument if it's running
            AppContextModel appContext = ViewModel.Resolver.Resolve<AppContextModel>();
            if (appContext.Connection != null && appContext.Connection.DeviceInfo.IsRunning)
            {
	            if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
		            return;
                appContext.StopDaq();
                RefreshDeviceInfoSnapshot();
            }
            
			var message = Lang.CalibratePressure_ManualMessage;
            // A routed event can bubble up from a child element; the calibration starts only when
            // the event was raised by the element the handler is attached to.
            if (sender == e.OriginalSource)
			    parentWindow.CalibratePressure(message,false);
		}

		/// <summary>
		/// Zero-pressure calibration. The snapshot is refreshed after MainWindow finishes, so the
		/// tab shows the instrument's state after calibration.
		/// </summary>
		private void CalibratePressureZeroPressure(object sender, RoutedEventArgs e)
		{
            MainWindow parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!parentWindow.CheckConnection())
                return;

            // Stop instrument if it's running
            AppContextModel appContext = ViewModel.Resolver.Resolve<AppContextModel>();
            if (appContext.Connection != null && appContext.Connection.DeviceInfo.IsRunning)
            {
	            if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
		            return;
                appContext.StopDaq();
                RefreshDeviceInfoSnapshot();
            }

            var message = Lang.CalibratePressure_ZeroPressureSensor;
            parentWindow.CalibratePressureZeroPressure(message);
            RefreshDeviceInfoSnapshot();
		}

		/// <summary>
		/// Manual pressure adjustment, with the same stop-and-refresh steps before and after as the
		/// zero-pressure path.
		/// </summary>
		private void CalibratePressureManualAdjust(object sender, RoutedEventArgs e)
		{
            MainWindow parentWindow = ViewModel.Resolver.Resolve<MainWindow>();
            if (!parentWindow.CheckConnection())
                return;

            // Stop instrument if it's running
            AppContextModel appContext = ViewModel.Resolver.Resolve<AppContextModel>();
            if (appContext.Connection != null && appContext.Connection.DeviceInfo.IsRunning)
            {
				if (MessageBoxResult.OK != MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing, "TalteVan IQ: Intelligent Flow", MessageBoxButton.OKCancel, MessageBoxImage.Question))
					return;
                appContext.StopDaq();
                RefreshDeviceInfoSnapshot();
            }

            var message = Lang.CalibratePressure_AdjustPressureInWater;
            parentWindow.CalibratePressureManualAdjust(message);
            RefreshDeviceInfoSnapshot();
        }
        #endregion
	}
}
