/*
 * Code-behind for a view that edits a recorder's configuration, either on a connected device or
 * loaded from a file, through click handlers that share the view model's resolver, application
 * context, busy state and progress callback. Most editor handlers pass through StopDaqIfRunning,
 * reread the device snapshot and open a modal editor owned by this view's window only when a
 * snapshot exists. Format, start, stop and refresh end by disconnecting and reconnecting on the
 * same COM port, when the connection check passes, then refreshing the snapshot so the view shows
 * what the device reports after the change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Globals;
using Talrarel.Globals.Localization;
using Talrarel.UI.Dialogs.EstimateBatteryLife;
using Talrarel.UI.Views.SystemConfiguration.Editors;
using Talrarel.UI.Views.SystemConfiguration.Editors.ChannelShape;

namespace Talrarel.UI.Views.SystemConfiguration
{
	public sealed partial class SystemConfigurationView : ViewControlBase<SystemConfigurationViewModel>
	{
		public SystemConfigurationView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// A busy view model keeps the view open. Otherwise the view model is disposed before the
		/// base close logic runs.
		/// </summary>
		public override bool TryCloseView()
		{
			if (this.ViewModel.IsBusy)
				return false;

			this.ViewModel.Dispose();
			return base.TryCloseView();
		}

		/// <summary>
		/// Returns true when the caller may go on. A lost connection returns false while the
		/// device is edited; while a file is edited the caller goes on without a stop prompt.
		/// False comes also from a cancelled prompt and a connection lost while it was open.
		/// </summary>
		private bool StopDaqIfRunning()
		{
			MainWindow mainWindow = this.ViewModel.Resolver.Resolve<MainWindow>();
			if (!mainWindow.CheckConnection())
				return this.ViewModel.AppContext.FilePath != null;

			// The snapshot is read here without a null check, so it must already be populated
			// whenever CheckConnection succeeds.
			if (this.ViewModel.DeviceInfoSnapshot.IsRunning)
			{
				if (MessageBoxResult.OK !=
					MessageBox.Show(
						Window.GetWindow(this),
						Lang.SystemConfiguration_DataCollectionNeedsToBeStoppedBeforeContinuing,
						App.Caption,
						MessageBoxButton.OKCancel,
						MessageBoxImage.Question))
					return false;

				if (!mainWindow.CheckConnection())
					return false;

				// The snapshot is reread after stopping, so callers see IsRunning as false. The
				// wrapper handles common exception types from the read.
				this.ViewModel.AppContext.StopDaq();
				this.RefreshDeviceInfoSnapshot();
			}

			return true;
		}

		/// <summary>
		/// Formats recorder memory after the stop gate and a confirmation. The baud rate is set to
		/// the original rate before formatting and to 9600 afterwards. Each change that reports
		/// true refreshes the connection description shown to the user.
		/// </summary>
		private void FormatClicked(object sender, EventArgs e)
		{
			if (!this.StopDaqIfRunning())
				return;

			if (MessageBoxResult.OK !=
				MessageBox.Show(
					Window.GetWindow(this),
					Lang.WarningMessage_FormatRecorder,
					App.Caption,
					MessageBoxButton.OKCancel,
					MessageBoxImage.Question))
				return;

			if (this.ViewModel.AppContext.Connection.ChangeBaudRateToOriginalBaudRate())
				this.ViewModel.AppContext.ChangeConnectionDescription();

			// Progress goes through the view model's ReportProgressAndCheckAbort, and the handler
			// keeps the first error, which is shown when FormatMemory returns false.
			OperationStatusHandler operationStatusHandler = new OperationStatusHandler(this.ViewModel.ReportProgressAndCheckAbort);

			// The ribbon stays disabled for the whole operation. The outer finally re-enables it
			// even if formatting or a baud change throws.
			this.ViewModel.AppContext.IsRibbonDisabled = true;
			try
			{
				this.ViewModel.SetBusy(Lang.BusyMessage_Formatting);
				try
				{
					if (this.ViewModel.AppContext.Connection.FormatMemory(operationStatusHandler))
					{
						MessageBox.Show(
							Window.GetWindow(this),
							Lang.Common_Status_FinishedSuccessfully,
							App.Caption,
							MessageBoxButton.OK,
							MessageBoxImage.Information);
					}
					else
					{
						MessageBox.Show(
							Window.GetWindow(this),
							operationStatusHandler.FirstReportedError,
							App.Caption,
							MessageBoxButton.OK,
							MessageBoxImage.Error);
					}
				}
				finally
				{
					// Busy state is cleared before the 9600 change, so the view stops reporting
					// busy even if that change throws.
					this.ViewModel.ClearBusy();

					if (this.ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
						this.ViewModel.AppContext.ChangeConnectionDescription();
				}
			}
			finally
			{
				this.ViewModel.AppContext.IsRibbonDisabled = false;
			}

			// The port number is read before Disconnect and passed to Connect, so the device is
			// reopened on the same COM port and the snapshot reflects the formatted memory.
			MainWindow mainWindow = this.ViewModel.Resolver.Resolve<MainWindow>();
			if (!mainWindow.CheckConnection())
				return;

			ushort portNumber = this.ViewModel.AppContext.Connection.ComPort.PortNumber;
			this.ViewModel.AppContext.Disconnect();
			mainWindow.Connect(portNumber, true, false);

			this.RefreshDeviceInfoSnapshot();
		}

		/// <summary>
		/// Reloads device state by reconnecting on the current port. Nothing happens when
		/// CheckConnection fails.
		/// </summary>
		private void RefreshClicked(object sender, EventArgs e)
		{
			MainWindow mainWindow = this.ViewModel.Resolver.Resolve<MainWindow>();
			if (!mainWindow.CheckConnection())
				return;

			ushort portNumber = this.ViewModel.AppContext.Connection.ComPort.PortNumber;
			this.ViewModel.AppContext.Disconnect();
			mainWindow.Connect(portNumber, true, false);

			this.RefreshDeviceInfoSnapshot();
		}

		/// <summary>
		/// Each editor handler keeps the same order: the stop gate, a snapshot reread, then a
		/// dialog only for a non-null snapshot. Exceptions from this direct view model call are not
		/// filtered the way the private wrapper filters them.
		/// </summary>
		private void EstimateBatteryLifeClicked(object sender, EventArgs e)
		{
			if (!this.StopDaqIfRunning())
				return;

			this.ViewModel.RefreshDeviceInfoSnapshot(false);

			if (this.ViewModel.DeviceInfoSnapshot != null)
			{
				var dialog = new EstimateBatteryLifeDialog(this.ViewModel)
				{
					Owner = Window.GetWindow(this)
				};
				dialog.ShowDialog();
			}
		}

		private void ChangeStandardSettingsClicked(object sender, EventArgs e)
		{
			if (!this.StopDaqIfRunning())
				return;

			this.ViewModel.RefreshDeviceInfoSnapshot(false);

			if (this.ViewModel.DeviceInfoSnapshot != null)
			{
				StandardSettingsEditor dialog = new StandardSettingsEditor(this.ViewModel)
				{
					Owner = Window.GetWindow(this)
				};
				dialog.ShowDialog();
			}
		}

		private void ChangeDataCollectionScheduleClicked(object sender, EventArgs e)
		{
			if (!this.StopDaqIfRunning())
				return;

			this.ViewModel.RefreshDeviceInfoSnapshot(false);

			if (this.ViewModel.DeviceInfoSnapshot != null)
			{
				DataCollectionScheduleEditor dialog = new DataCollectionScheduleEditor(this.ViewModel)
				{
					Owner = Window.GetWindow(this)
				};
				dialog.ShowDialog();
			}
		}

		private void ChangeChannelShapeClicked(object sender, EventArgs e)
		{
			if (!this.StopDaqIfRunning())
				return;

			this.ViewModel.RefreshDeviceInfoSnapshot(false);

			if (this.ViewModel.DeviceInfoSnapshot != null)
			{
				// ChannelShapeEditor gets false here and in the flow handler, and true in the
				// velocity handler.
				ChannelShapeEditor dialog = new ChannelShapeEditor(this.ViewModel, false)
				{
					Owner = Window.GetWindow(this)
				};
				dialog.ShowDialog();
			}
		}

		private void ChangeVelocitySettingsClicked(object sender, EventArgs e)
		{
			if (!this.StopDaqIfRunning())
				return;

			this.ViewModel.RefreshDeviceInfoSnapshot(false);

			if (this.ViewModel.DeviceInfoSnapshot != null)
			{
				ChannelShapeEditor dialog = new ChannelShapeEditor(this.ViewModel, true)
				{
					Owner = Window.GetWindow(this)
				};
				dialog.ShowDialog();
			}
		}

		private void ChangeFlowSettingsClicked(object sender, EventArgs e)
		{
			if (!this.StopDaqIfRunning())
				return;

			this.ViewModel.RefreshDeviceInfoSnapshot(false);

			if (this.ViewModel.DeviceInfoSnapshot != null)
			{
				ChannelShapeEditor dialog = new ChannelShapeEditor(this.ViewModel, false)
				{
					Owner = Window.GetWindow(this)
				};
				dialog.ShowDialog();
			}
		}

		private void ChangeRealTimeOutputClicked(object sender, EventArgs e)
		{
			if (!this.StopDaqIfRunning())
				return;

			this.ViewModel.RefreshDeviceInfoSnapshot(false);

			if (this.ViewModel.DeviceInfoSnapshot != null)
			{
				RealTimeOutputEditor dialog = new RealTimeOutputEditor(this.ViewModel)
				{
					Owner = Window.GetWindow(this)
				};
				dialog.ShowDialog();
			}
		}

		/// <summary>
		/// Validates each configuration page, saves pending changes, starts collection and
		/// reconnects. When the status display reports offline, the connection check is skipped and
		/// validation reads Connection.DeviceInfo as it stands.
		/// </summary>
		private void StartDaqClicked(object sender, EventArgs e)
		{
			MainWindow mainWindow = this.ViewModel.Resolver.Resolve<MainWindow>();
			if (!this.ViewModel.SystemStatusDisplayControlModel.IsOffline)
			{
				if (!mainWindow.CheckConnection())
					return;
			}

			// Statuses are recalculated first, so every check below reads values derived from the
			// current configuration.
			this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.RecalculateSmartPageStatuses();

			SmartPageStatus smartPageStatus;

			smartPageStatus = this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.SmartPageChannelShapeStatus;
			// The cell, range and IVC checks run only when the channel shape page reports an invalid
			// channel definition. The first failing check shows its warning and aborts.
			if (smartPageStatus == SmartPageStatus.ChannelSettingsInvalidChannelDefinition)
			{
				if (!DeviceConfigurationHelper.AreCellSettingsOk(this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration))
				{
					MessageBox.Show(
						Window.GetWindow(this),
						Lang.WarningMessage_CellSizeError,
						App.Caption,
						MessageBoxButton.OK,
						MessageBoxImage.Warning);
					return;
				}

				if (!DeviceConfigurationHelper.IsVelocityRangeOk(this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration))
				{
					MessageBox.Show(
						Window.GetWindow(this),
						Lang.WarningMessage_RangeError,
						App.Caption,
						MessageBoxButton.OK,
						MessageBoxImage.Warning);
					return;
				}

				if (!DeviceConfigurationHelper.IsIvcEndFartherThanIvcBegin(this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration))
				{
					MessageBox.Show(
						Window.GetWindow(this),
						Lang.WarningMessage_IvcBeginFartherThanIvcEnd,
						App.Caption,
						MessageBoxButton.OK,
						MessageBoxImage.Warning);
					return;
				}

				if (!DeviceConfigurationHelper.IsIvcBeginOk(this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration))
				{
					MessageBox.Show(
						Window.GetWindow(this),
						Lang.WarningMessage_IvcBeginError,
						App.Caption,
						MessageBoxButton.OK,
						MessageBoxImage.Warning);
					return;
				}

				if (!DeviceConfigurationHelper.IsIvcEndOk(this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration))
				{
					MessageBox.Show(
						Window.GetWindow(this),
						Lang.WarningMessage_IvcEndError,
						App.Caption,
						MessageBoxButton.OK,
						MessageBoxImage.Warning);
					return;
				}

				if (!mainWindow.ChannelShapeCheck(Lang.WarningMessage_InvalidChannelShape))
					return;
			}

			smartPageStatus = this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.SmartPageDataCollectionScheduleStatus;
			// The other pages must be exactly CommonOk. Any other status is shown through
			// the translator and aborts the start.
			if (smartPageStatus != SmartPageStatus.CommonOk)
			{
				MessageBox.Show(
					Window.GetWindow(this),
					SmartPageStatusTranslator.Translate(smartPageStatus),
					App.Caption,
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			if (this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.SmartPageStandardSettingsStatus != SmartPageStatus.CommonOk)
			{
				MessageBox.Show(
					Window.GetWindow(this),
					SmartPageStatusTranslator.Translate(this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.SmartPageStandardSettingsStatus),
					App.Caption,
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			if (this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.SmartPageFlowSettingsStatus != SmartPageStatus.CommonOk)
			{
				MessageBox.Show(
					Window.GetWindow(this),
					SmartPageStatusTranslator.Translate(this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.SmartPageFlowSettingsStatus),
					App.Caption,
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			if (this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.SmartPageRealTimeOutputSettingsStatus != SmartPageStatus.CommonOk)
			{
				MessageBox.Show(
					Window.GetWindow(this),
					SmartPageStatusTranslator.Translate(this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.SmartPageRealTimeOutputSettingsStatus),
					App.Caption,
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			// AutomaticRecorderCheck runs only after all page checks pass. A false result aborts
			// before anything is saved.
			if (!mainWindow.AutomaticRecorderCheck(true))
				return;

			// Saving happens only when the page statuses report changes.
			if (this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.HasSmartPageStatusChanges)
				this.ViewModel.SaveChanges();

			// Saved changes stay saved, but collection is not started when the real-time output is
			// SDI-12.
			if (this.ViewModel.AppContext.Connection.DeviceInfo.DeviceConfiguration.RealTimeOutputType == RealTimeOutputType.Sdi12)
			{
				MessageBox.Show(
				Window.GetWindow(this),
				Lang.SystemConfiguration_StartDataCollectionMessage,
				App.Caption,
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
				return;
			}
			
			// The snapshot is refreshed right after StartDaq. The failure branch below reads
			// IsRunning from this fresh state.
			OperationStatusHandler operationStatusHandler = new OperationStatusHandler(this.ViewModel.ReportProgressAndCheckAbort);

			bool started = this.ViewModel.AppContext.StartDaq(operationStatusHandler);
			this.RefreshDeviceInfoSnapshot();

			// A warning appears only when the start failed and an error was reported. It is
			// suppressed when the recorder is full and the snapshot shows it running. For example,
			// full and running shows nothing, while full and not running shows the warning. The
			// baud-rate warning follows every such failure, whether or not the first warning was
			// shown.
			if (operationStatusHandler.FirstReportedError != null && !started)
			{
				if (!this.ViewModel.AppContext.IsRecorderFull || !this.ViewModel.DeviceInfoSnapshot.IsRunning)
				{
					string message = Lang.WarningMessage_DataCollectionDidNotStart + " " + operationStatusHandler.FirstReportedError;

					MessageBox.Show(
						Window.GetWindow(this),
						message,
						App.Caption,
						MessageBoxButton.OK,
						MessageBoxImage.Warning);
				}
				
				// The second warning depends only on the configured maximum: 9600 shows it, while
				// 19200 or more does not.
				if (AppSettings.ConnectionMaxBaudRate < 19200)
				{
					MessageBox.Show(
						Window.GetWindow(this),
						Lang.WarningMessage_LowMaximumBaudRateWarning,
						App.Caption,
						MessageBoxButton.OK,
						MessageBoxImage.Warning);
				}
			}

			var deviceInfo = this.ViewModel.AppContext.Connection.DeviceInfo;

			// For a deployment with a set start time, the device clock is read and compared with
			// that time. A failed read or a start time already past shows a warning. Otherwise a
			// summary is shown with free memory, days of operation, start time, countdown and file
			// name.
			if (deviceInfo.DeviceConfiguration.AlignSampleToHour == AlignSampleToHour.DeployStartDateTime)
			{
				string message = "";
				DateTime qTime;

				bool iqTimeReceived = this.ViewModel.AppContext.Connection.GetIqTime(out qTime);
				if (!iqTimeReceived)
					MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DeployMessageSummaryDispalyFailed, App.Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
				else if (qTime > deviceInfo.DeviceConfiguration.DeployStartingDateTime)
					MessageBox.Show(Window.GetWindow(this), Lang.SystemConfiguration_DeployMessageStartTimeHasPassed, App.Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
				else
				{
					// F1 gives one decimal place, so 12.345 becomes 12.3, with the current
					// culture's separator.
					message = message + deviceInfo.FreeMemoryMegabytes.ToString("F1") + " " + Lang.SystemConfiguration_DeployMessageFreeMegabytes + " .\n";
					message = message + Lang.SystemConfiguration_DeployMessageFreeSpaceSufficient + " " + deviceInfo.FreeMemoryDays.ToString("F1") + " " + Lang.SystemConfiguration_DeployMessageDaysOfOperation + ".\n";
					// The g format is the current culture's short date and short time.
					message = message + Lang.SystemConfiguration_DeployMessageDataCollectionStartsAt + " " + deviceInfo.DeviceConfiguration.DeployStartingDateTime.ToString("g") + "\n";

					// Example: a start of 10:00:00 and a device time of 08:29:30 on the same day
					// give 0 days 1 hours 30 minutes 30 seconds. Days carries whole days, so Hours
					// stays below 24.
					TimeSpan timeLeft = deviceInfo.DeviceConfiguration.DeployStartingDateTime - qTime;

					message = message + Lang.SystemConfiguration_DeployMessageSamplingBeginsAfter + " " + timeLeft.Days + " " + Lang.SystemConfiguration_DeployMessageDays + " " + timeLeft.Hours + " " + Lang.SystemConfiguration_DeployMessageHours + " " + timeLeft.Minutes + " " + Lang.SystemConfiguration_DeployMessageMinutes + " " + timeLeft.Seconds + " " + Lang.SystemConfiguration_DeployMessageSeconds+".\n\n";

					message = message + Lang.SystemConfiguration_DeployMessageDataWillBeRecordedToFile+" " +deviceInfo.DeviceConfiguration.FileName + "\n\n";
					message = message + Lang.SystemConfiguration_DeployMessageReconnectToCheck;

					MessageBox.Show(Window.GetWindow(this), message, App.Caption, MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}

			// The reconnect runs whether or not the start succeeded, as long as the link is still
			// up.
			if (!mainWindow.CheckConnection())
				return;

			ushort portNumber = this.ViewModel.AppContext.Connection.ComPort.PortNumber;
			this.ViewModel.AppContext.Disconnect();
			mainWindow.Connect(portNumber, true, false);

			this.RefreshDeviceInfoSnapshot();
		}

		/// <summary>
		/// When the port is open, a raw stop line is written and the read buffer cleared before the
		/// connection check, so replies waiting in the buffer are discarded. The connection is then
		/// checked before and after StopDaq, and the link is reopened on the same port.
		/// </summary>
		private void StopDaqClicked(object sender, EventArgs e)
		{
			MainWindow mainWindow = this.ViewModel.Resolver.Resolve<MainWindow>();
			if (this.ViewModel.AppContext.Connection.ComPort.IsOpen)
			{
				this.ViewModel.AppContext.Connection.ComPort.WriteLine("stop");
				this.ViewModel.AppContext.Connection.ComPort.ClearReadBuffer();
			}
			if (!mainWindow.CheckConnection())
				return;

			this.ViewModel.AppContext.StopDaq();

			if (!mainWindow.CheckConnection())
				return;
			ushort portNumber = this.ViewModel.AppContext.Connection.ComPort.PortNumber;
			this.ViewModel.AppContext.Disconnect();
			mainWindow.Connect(portNumber, true, false);

			this.RefreshDeviceInfoSnapshot();
		}

		/// <summary>
		/// Site memory reset, pressure calibration and clock setting pass the stop gate and then
		/// hand the work to MainWindow. The first two also pass their manual-message text.
		/// </summary>
		private void InitializeSiteMemoryClicked(object sender, EventArgs e)
		{
			if (!this.StopDaqIfRunning())
				return;

			MainWindow mainWindow = this.ViewModel.Resolver.Resolve<MainWindow>();
			string message = Lang.ResetSiteMemory_ManualMessage;
			mainWindow.ResetSiteMemory(message);
		}

		private void AdjustPressureInAirClicked(object sender, EventArgs e)
		{
			if (!this.StopDaqIfRunning())
				return;

			MainWindow mainWindow = this.ViewModel.Resolver.Resolve<MainWindow>();
			string message = Lang.CalibratePressure_ManualMessage;
			mainWindow.CalibratePressure(message, false);
		}

		private void SetClockClicked(object sender, EventArgs e)
		{
			if (!this.StopDaqIfRunning())
				return;

			MainWindow mainWindow = this.ViewModel.Resolver.Resolve<MainWindow>();
			mainWindow.SetSystemClock();
		}

		/// <summary>
		/// Exceptions that the window's HandleCommonExceptionTypes reports as handled stop here.
		/// Any other exception is rethrown by the bare throw, keeping its original stack.
		/// </summary>
		private void RefreshDeviceInfoSnapshot()
		{
			try
			{
				this.ViewModel.RefreshDeviceInfoSnapshot(false);
			}
			catch (Exception exception)
			{
				if (!Window.GetWindow(this).HandleCommonExceptionTypes(exception))
					throw;
			}
		}

		private void SystemStatusDisplayControl_Loaded(object sender, RoutedEventArgs e)
		{

		}

		private void SystemStatusDisplayControl_Loaded_1(object sender, RoutedEventArgs e)
		{

		}
	}
}
