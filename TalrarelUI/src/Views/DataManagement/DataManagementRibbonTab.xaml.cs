/*
 * Ribbon-tab handlers for the data management view read the view model's selected files and
 * display data set, check preconditions with a message box and an early return, then export,
 * summarize or switch views. Grid export writes the selected grid columns as CSV, and side-looking
 * data also gets a .dat copy with split date columns. Profile export calls ExportProfileData once
 * per profile quantity, and each call scans the samples twice, first to size the rows and then to
 * fill them. Statistics build two DataTables over a chosen sample or time range: per-field
 * summaries and volume deltas. Several handlers close the current view through the resolved main
 * window before opening another, and AppSettings carries state such as the last view and the open
 * files between handlers.
 */
using Divelements.SandRibbon;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Talrarel.BusinessLogic;
using Talrarel.BusinessLogic.Devices;
using Talrarel.BusinessLogic.Export;
using Talrarel.BusinessLogic.FileStorage;
using Talrarel.UI.Dialogs.RecalculateFlow;
using Talrarel.Framework.UI;
using Talrarel.Framework.Units;
using Talrarel.Globals;
using Talrarel.Globals.Localization;

namespace Talrarel.UI.Views.DataManagement
{
    public sealed partial class DataManagementRibbonTab
        : MvvmRibbonTab<DataManagementViewModel>
    {
        public DataManagementRibbonTab()
        {
            // Loads the XAML, which creates named elements such as _selectedFilesButtonGroup used
            // by UpdateSelectedFilesButtons.
            InitializeComponent();
        }

        private void ResetSorting(object sender, RoutedEventArgs e)
        {
            // The reset only asks the view model to schedule a rebuild of the display data set;
            // the grid is not touched directly here.
            ViewModel.ScheduleUpdateDisplayDataSet();
        }

        /// <summary>
        /// Grid export runs through guards and a save dialog, then builds CSV lines from the
        /// selected grid fields for each sample in time order. Which table is written, and whether
        /// a .dat file is added, depends on whether the first sample came from a side-looking file.
        /// Exceptions go to the shared handler and are rethrown only when it does not handle them.
        /// </summary>
        private void Export(object sender, RoutedEventArgs e)
        {
			try
			{
				// A missing data set and an empty one both stop here, so later code can index
				// element 0 of the sample lists.
				if (ViewModel.DisplayDataSet == null || !ViewModel.DisplayDataSet.SamplesOrderedByTime.Any())
				{
					MessageBox.Show(GetWindow(this), Lang.WarningMessage_SelectExportFiles, 
                        GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
					return;
				}

				// A hidden table also blocks export, with the field-selection warning.
				if (!ViewModel.IsTableVisible)
				{
					MessageBox.Show(GetWindow(this), Lang.WarningMessage_SelectExportFields,
						GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
					return;
				}

				// Configure save file dialog
				var dlg = new SaveFileDialog
				{
					FileName = ViewModel.DisplayDataSet.SamplesOrderedByFile[0].FileName,
					Filter = Lang.Common_CsvFile + " (*.csv)|*.csv",
					InitialDirectory = Path.GetDirectoryName(ViewModel.DisplayDataSet.SamplesOrderedByFile[0].DeviceFileData.FilePath)
				};

				// Show save file dialog box
				var result = dlg.ShowDialog(GetWindow(this));

				// Process save file dialog box results 
				if (result == null || !result.Value)
				{
					// Cancelling or closing the dialog (false or null) ends the export before
					// anything is written. The dialog was seeded with the first file-ordered
					// sample's file name and folder.
					return;
				}

				// Header line: each selected field expands to ElementCount columns, one per
				// element, so a field with 3 elements adds 3 names with units, each passed through
				// Quote. Column order follows SortedForDisplayDataGridFieldsAll.
				var fieldNames = string.Join(",", 
					ViewModel.SortedForDisplayDataGridFieldsAll.Where(@field => @field.IsSelected).SelectMany(
						f => Enumerable.Range(0, f.DisplayField.ElementCount).Select(
							elementIndex => f.DisplayField.GetDisplayNameWithUnits(elementIndex).Quote())));

				// One data line per sample in time order, using the same selection and element
				// expansion as the header so the columns align. Union is lazy, so nothing is
				// formatted until the lines are written. It yields the header first and then only
				// distinct lines, so two samples that format to identical text produce one line.
				var fields = Enumerable.Union<string>(new[] { fieldNames },
							 ViewModel.DisplayDataSet.SamplesOrderedByTime.Select(sample => 
								string.Join(",",
									ViewModel.SortedForDisplayDataGridFieldsAll.Where(@field => @field.IsSelected).SelectMany(
										f => Enumerable.Range(0, f.DisplayField.ElementCount).Select(elementIndex => 
											DisplayFields.GetExportString(sample, f.DisplayField, elementIndex))))));

				// Same header-and-rows construction over the side-looking field list. It is
				// written to the CSV only when the first sample is side-looking.
				var fieldNamesSl = string.Join(",",
					ViewModel.SortedForDisplayDataGridFieldsAllSl.Where(@field => @field.IsSelected).SelectMany(
						f => Enumerable.Range(0, f.DisplayField.ElementCount).Select(
							elementIndex => f.DisplayField.GetDisplayNameWithUnits(elementIndex).Quote())));

				var fieldsSl = Enumerable.Union<string>(new[] { fieldNamesSl },
							   ViewModel.DisplayDataSet.SamplesOrderedByTime.Select(sample =>
								string.Join(",",
									ViewModel.SortedForDisplayDataGridFieldsAllSl.Where(@field => @field.IsSelected).SelectMany(
										f => Enumerable.Range(0, f.DisplayField.ElementCount).Select(elementIndex =>
											DisplayFields.GetExportString(sample, f.DisplayField, elementIndex))))));

				// Third variant over the flow-pack field list; its lines feed only the .dat file.
				var fieldNamesSlFlowPack = string.Join(",",
					ViewModel.SortedForDisplayDataGridFieldsAllSlFlowPack.Where(@field => @field.IsSelected).SelectMany(
						f => Enumerable.Range(0, f.DisplayField.ElementCount).Select(
							elementIndex => f.DisplayField.GetDisplayNameWithUnits(elementIndex).Quote())));

				var fieldsSlFlowPack = Enumerable.Union<string>(new[] { fieldNamesSlFlowPack },
							   ViewModel.DisplayDataSet.SamplesOrderedByTime.Select(sample =>
								string.Join(",",
									ViewModel.SortedForDisplayDataGridFieldsAllSlFlowPack.Where(@field => @field.IsSelected).SelectMany(
										f => Enumerable.Range(0, f.DisplayField.ElementCount).Select(elementIndex =>
											DisplayFields.GetExportString(sample, f.DisplayField, elementIndex))))));
				
				// The branch is chosen from the first time-ordered sample alone, and every other
				// sample in the selection follows the same path.
				if (ViewModel.DisplayDataSet.SamplesOrderedByTime[0].DeviceFileData.IsSideLooking)
				{
					
					// Splits the Sl header line into column names to find which positions to drop.
					var fieldsDat = fieldsSl.First().ToString().Split(',');
					// -1 means not found; no column has index -1, so the filter below then removes
					// nothing for that name.
					int colNoise1Index = -1, colNoise2Index = -1;
					var i = 0;

					foreach (var f in fieldsDat)
					{
						// Only exact text matches count. If a name appears twice, the last
						// position is kept.
						if (f == "Noise.3")
							colNoise1Index = i;
						if (f == "Noise.4")
							colNoise2Index = i;

						i++;
					}

					List<string> newFields = new List<string>();
					// The header line goes through the same filter as the data lines, so names and
					// values stay aligned by position. Example: with Noise.3 at index 5 and
					// Noise.4 at index 6, every line loses its 6th and 7th fields.
					foreach (var f in fieldsSl)
					{
						string[] items = f.Split(',');
						var mls = new List<string>();

						for (int c = 0; c < items.Length; c++)
						{
							if (c != colNoise1Index && c != colNoise2Index)
							{
								mls.Add(items[c]);
							}
						}
						string columnsRemoved = string.Join(",", mls);
						newFields.Add(columnsRemoved);
						
					}
					// ASCII is used only when every line can be encoded in it; otherwise UTF-8 is
					// used. An existing file at the chosen path is overwritten.
					File.WriteAllLines(dlg.FileName, newFields, newFields.All(GlobalUtilities.CanEncodeToAscii) ? Encoding.ASCII : Encoding.UTF8);


					// The .dat file sits beside the CSV with the same base name, e.g. data.csv
					// gives data.dat.
					var datSaveFileName = Path.ChangeExtension(dlg.FileName, ".dat");
				
					StreamWriter filesw = File.CreateText(datSaveFileName);
					var line = 0;

					// ToList runs the lazy Union once, so the lines can be walked with a counter.
					var slLines = fieldsSlFlowPack.ToList();
					foreach (var l in slLines)
					{

						if (line > 0)
						{
							var lineFields = l.ToString().Split(',');
							// The second column is cut at each space, colon and hyphen, and the
							// pieces become leading columns of the row, one extra field per piece.
							var datdate = lineFields[1].ToString().Split(new[] { ' ', ':', '-' });

							var dateFields = string.Join(",", datdate);

							// The full original row follows the pieces, so the second column also
							// appears unsplit.
							var rowDataWithTime = string.Join(",", dateFields, l.ToString());
							filesw.WriteLine(rowDataWithTime);
						}
						else
						{
							// The six time labels are one string with comma-space separators, so
							// the header gains six leading columns. A row lines up with them only
							// when the split above yields six pieces.
							var headerWithTime = string.Join(",",new[] { "Year, Month, Day, Hour, Minute, Second",l.ToString()});
							filesw.WriteLine(headerWithTime);
						}

						line++;
					}
						
					// Close flushes the buffered .dat text to disk and releases the file.
					filesw.Close();

				}
				else
				{
					// Non-side-looking data writes only the general table, with no column removal
					// and no .dat file.
					File.WriteAllLines(dlg.FileName, fields, fields.All(GlobalUtilities.CanEncodeToAscii) ? Encoding.ASCII : Encoding.UTF8);
				}

			}
			catch (Exception ex)
			{
				// Exceptions that the shared handler reports are swallowed; any other is rethrown
				// with its stack intact.
				if (!GlobalUtilities.HandleCommonExceptionTypes(GetWindow(this), ex))
				{
					throw;
				}
			}
        }

		/// <summary>
		/// Profile export runs through guards and a save dialog, then writes one CSV per profile
		/// quantity by appending a suffix to the chosen name, e.g. run becomes run_VEL.csv,
		/// run_SNR.csv and so on.
		/// </summary>
		private void ProfileExport(object sender, RoutedEventArgs e)
		{
			// While the file scan is running, the click is ignored without a message.
			if (!ViewModel.IsFileScanFinished) return;

        	// Exactly one selected file is required; zero files and several files both get the
        	// warning.
        	if (ViewModel.SelectedFiles.Count != 1)
        	{
        		MessageBox.Show(GetWindow(this), Lang.WarningMessage_MultiCellDataExportSingleFileWarning,
					GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
        		return;
        	}

            // Without the elite option on the selected file, the export needs service mode.
            if (!ViewModel.SelectedFiles[0].FileInfo.IsEliteOptionEnabled &&
				!ViewModel.AppContext.IsServiceModeEnabled)
            {
                MessageBox.Show(GetWindow(this), Lang.WarningMessage_ProfileExportIqStandard,
                    GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

			if (ViewModel.DisplayDataSet == null || !ViewModel.DisplayDataSet.SamplesOrderedByTime.Any())
			{
				MessageBox.Show(GetWindow(this), Lang.WarningMessage_SelectSingleIQPlusFile,
					GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			// Check if file has fine resolution data
			if (ViewModel.SelectedFiles[0].DeviceFileData.DeviceConfiguration.RecordSubsampleProfiles < 1)
			{
				// A configuration with RecordSubsampleProfiles below 1 is refused with the
				// no-multi-cell-data warning.
				MessageBox.Show(GetWindow(this), Lang.WarningMessage_NoMultiCellDataRecorded,
					GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			// Configure the save file dialog
			var dlg = new SaveFileDialog
                	{
						Filter = Lang.Common_AllFiles + " (*.*)|*.*",
                		FileName = ViewModel.DisplayDataSet.SamplesOrderedByFile[0].FileName,
                		InitialDirectory = Path.GetDirectoryName(ViewModel.DisplayDataSet.SamplesOrderedByFile[0].DeviceFileData.FilePath)
                	};

			// The filter accepts any name. The chosen name is only a base that each export extends
			// with its own suffix and .csv.
			var result = dlg.ShowDialog(GetWindow(this));

			// Process save file dialog box results 
			if (result == null || !result.Value)
			{
				return;
			}

			// AllCells writes every cell a beam reports. Any other setting limits each beam to its
			// good-cell count.
			var allCells = (AppSettings.ProfileDataExport == ProfileDataExport.AllCells);

			// Service mode, or the elite flag on the data set's first file-ordered sample, selects
			// the full set of exports.
			if (ViewModel.AppContext.IsServiceModeEnabled ||
				ViewModel.DisplayDataSet.SamplesOrderedByFile[0].DeviceFileData.IsEliteOptionEnabled)
			{
				ExportProfileData(dlg.FileName + "_VEL.csv", Lang.Parameter_VelocityXY,
					ProfileDisplayFields.VelocityXyz, allCells, ViewModel.AppContext.IsServiceModeEnabled);

				ExportProfileData(dlg.FileName + "_SNR.csv", Lang.Parameter_Snr,
					ProfileDisplayFields.Snr, allCells, ViewModel.AppContext.IsServiceModeEnabled);

				// Correlation and signal strength files are added only in service mode, so service
				// mode gives seven files and the elite option alone gives five.
				if (ViewModel.AppContext.IsServiceModeEnabled)
				{
					ExportProfileData(dlg.FileName + "_CORR.csv", Lang.Parameter_Correlation,
						ProfileDisplayFields.Correlation, allCells, ViewModel.AppContext.IsServiceModeEnabled);

					ExportProfileData(dlg.FileName + "_AMP.csv", Lang.Parameter_Signalstrength,
						ProfileDisplayFields.SignalStrength, allCells, ViewModel.AppContext.IsServiceModeEnabled);
				}

				ExportProfileData(dlg.FileName + "_STDDEV.csv", Lang.Parameter_Standarddeviationvel,
					ProfileDisplayFields.VelocityStandardDeviation, allCells, ViewModel.AppContext.IsServiceModeEnabled);

				ExportProfileData(dlg.FileName + "_VELBEAM.csv", Lang.Parameter_Velocitybeam,
					ProfileDisplayFields.VelocityBeam, allCells, ViewModel.AppContext.IsServiceModeEnabled);

				ExportProfileData(dlg.FileName + "_VELOBS.csv", Lang.Parameter_VelocityXOneBeam,
					ProfileDisplayFields.VelocityObs, allCells, ViewModel.AppContext.IsServiceModeEnabled);
				return;
			}

            // Otherwise only the SNR file is written.
            ExportProfileData(dlg.FileName + "_SNR.csv", Lang.Parameter_Snr,
					ProfileDisplayFields.Snr, allCells, ViewModel.AppContext.IsServiceModeEnabled);
		}

		/// <summary>
		/// Writes one profile CSV for profileField. A first pass over the samples finds
		/// maxNumCells, the widest row needed. A second pass re-reads each sample's profile and
		/// writes a row: the fixed columns, then for each cell the position from beam 0 (and beam
		/// 2) and one value per beam. Busy state is set for the duration and cleared in finally.
		/// </summary>
		private void ExportProfileData(string fileName, string statusMessage, ProfileDisplayField profileField, bool allCells, bool isServiceModeEnabled)
        {
            try
            {
                // A new exporter is used per output file. It is opened on the first time-ordered
                // sample's file path and closed after both passes.
                var profileExporter = new ProfileExporter();
                if (!profileExporter.OpenExportFile(ViewModel.DisplayDataSet.SamplesOrderedByTime[0].DeviceFileData.FilePath))
                {
                    // A failed open returns without a message; finally still clears the busy
                    // state.
                    return;
                }

                var message = string.Format(Lang.BusyMessage_Exportingprofiledata, statusMessage);
                ViewModel.AppContext.SetBusy(message);

                // Side-looking is decided from the first sample, and that layout is applied to
                // every sample.
                var isSideLooking = ViewModel.DisplayDataSet.SamplesOrderedByTime[0].DeviceFileData.IsSideLooking;

                // numFiles holds the number of time-ordered samples, and each loop step handles
                // one sample.
                var numFiles = ViewModel.DisplayDataSet.SamplesOrderedByTime.Count;
                var maxNumCells = 0;
                // Snr maps to Snr and VelocityObs to VelocityObs; every other profile field is
                // read as VelocityXyz.
                var derivedType = (profileField == ProfileDisplayFields.Snr)
                                       ? ProfileDerivedData.DerivedDataType.Snr
                                       : ProfileDerivedData.DerivedDataType.VelocityXyz;
                if (profileField == ProfileDisplayFields.VelocityObs)
                {
                    derivedType = ProfileDerivedData.DerivedDataType.VelocityObs;
                }
                // The first pass only measures the row width; nothing is written here.
                for (var i = 0; i < numFiles; i++)
                {
                    var thisFile = ViewModel.DisplayDataSet.SamplesOrderedByTime[i].DeviceFileData;
                    var sampleIndex = ViewModel.DisplayDataSet.SamplesOrderedByTime[i].SampleIndex;
                    // The value looked up for this sample's index is the start position passed to
                    // GetProfileData. A value of -1 skips the sample in both passes.
                    var firstIndex = thisFile.FistSubsampleIndex[sampleIndex];
                    if (firstIndex != -1)
                    {
                        // Holds one bool per entry of AllProfileFields, true where the entry
                        // equals the field's NativeField. When NativeField is null all entries are
                        // false and no search is requested.
                        var nativeFieldAcquired = ProfileFields.AllProfileFields.Select(f => (f == profileField.NativeField)).ToArray();
                        var nativeFieldSearchRequired = profileField.NativeField != null;

                        // On success, the exporter's Data holds one point array per beam. X is the
                        // exported value, and the cell helpers below read Y as position.
                        if (profileExporter.GetProfileData(firstIndex, thisFile, derivedType,
                                nativeFieldAcquired, nativeFieldSearchRequired, profileField.FieldIndex, isServiceModeEnabled))
                        {
                            var data = profileExporter.Data;
                            if (data != null)
                            {
								// The flag becomes true when any beam before the cutoff has no
								// points. The cutoff is beam 4 for non-side-looking files and beam
								// 2 for side-looking ones.
								var allBeamsHaveData = false;
								for (var beamIndex = 0; beamIndex < data.Length; beamIndex++)
								{
									if ((beamIndex == 4 && !isSideLooking )||
										(beamIndex == 2 && isSideLooking != false))
									{
										break;
									}
									if (data[beamIndex].Length == 0)
									{
										allBeamsHaveData = true;
										break;
									}
								}
								// A sample counts toward the width when no beam before the cutoff
								// is empty; side-looking samples count regardless.
								if (!allBeamsHaveData || isSideLooking)
								{
									// With AllCells, the width is the longest beam before the
									// cutoff, e.g. beam lengths 20, 18, 22 and 19 give 22.
									if (allCells)
									{
										for (var beamIndex = 0; beamIndex < data.Length; beamIndex++)
										{
											// Side-looking files stop at beam 2 here; other
											// files stop at beam 4.
											if ((beamIndex == 4 && !isSideLooking ) ||
									        	(beamIndex == 2 && isSideLooking != false))
											{
												break;
											}
											maxNumCells = Math.Max(maxNumCells, data[beamIndex].Length);
										}
									}
									else
									{
										// Otherwise the width comes from GoodCells. Side-looking
										// files use the first beam's count only; other files use
										// the largest count in the whole array.
										var goodCells = profileExporter.GoodCells;
										if (isSideLooking)
										{
											maxNumCells = Math.Max(maxNumCells, goodCells[0]);
										}
										else
										{
											foreach (var goodCell in goodCells)
											{
												maxNumCells = Math.Max(maxNumCells, goodCell);
											}
										}
									}
								}
                            }
                        }
                    }
                }

                // Fixed leading columns are 12 normally and 18 in service mode; side-looking files
                // get 7 or 10. elementsPerBeam is the number of slots per cell: 6, or 3 for
                // side-looking files.
                var columnHeaderCount = 12;
                if (isServiceModeEnabled) columnHeaderCount = 18;

                var elementsPerBeam = 6;
                if (isSideLooking)
                {
                    elementsPerBeam = 3;
                    columnHeaderCount = 7;
                    if (isServiceModeEnabled)
                    {
                        columnHeaderCount = 10;
                    }
                }
                // The same array holds the header line and then each data row, reused in place.
                // Example: side-looking, no service mode, 10 cells gives 10*3+7 = 37 slots, which
                // matches 7 fixed headers plus 3 per cell. Slots that are never filled join as
                // empty fields.
                var columnHeaders = new string[(maxNumCells * elementsPerBeam) + columnHeaderCount];

                var allLines = new List<string>();
                // Becomes true once the first row is on disk; it selects create or append below.
                var fileStarted = false;

                // j is the write position in columnHeaders, and each header or value advances it
                // by one.
                var j = 0;
                columnHeaders[j++] = Lang.Parameter_SampleNumber;
                columnHeaders[j++] = Lang.Parameter_SampleTime;
                columnHeaders[j++] = Lang.Parameter_BlankingDistance + " (" + PresentationConstants.LengthUnitAbbreviation + ")";
                columnHeaders[j++] = Lang.Parameter_PulseLength + " (" + PresentationConstants.LengthUnitAbbreviation + ")";
                columnHeaders[j++] = Lang.Parameter_PingMethod;
                // Service mode inserts three extra columns between ping method and cell size, and
                // each row inserts matching values at the same place.
                if (isServiceModeEnabled)
                {
                    columnHeaders[j++] = Lang.Parameter_PulseSeparation + " (" + PresentationConstants.LengthUnitAbbreviation + ")";
                    columnHeaders[j++] = Lang.Parameter_AmbiguityVelocity + " (" + PresentationConstants.VelocityUnitAbbreviation + ")";
                    columnHeaders[j++] = Lang.Parameter_NumberOfPings;
                }
                columnHeaders[j++] = Lang.Parameter_CellSize + " (" + PresentationConstants.LengthUnitAbbreviation + ")";
                columnHeaders[j++] = Lang.Parameter_CellStart + " (" + PresentationConstants.LengthUnitAbbreviation + ")";
                

                // Each cell gets its position followed by two value columns, so it adds 3 headers.
                // Cell numbering starts at 1.
                for (var i = 0; i < maxNumCells; i++)
                {
                    var cell = i + 1;
                    columnHeaders[j++] = Lang.Parameter_CellCell + cell + Lang.Parameter_CellLocation + " (" + PresentationConstants.LengthUnitAbbreviation + ")";


                    // Without a unit, the padding is a single space, so the header ends in a space
                    // instead of a unit in parentheses.
                    var padding = (profileField.Unit == null) ? " " : " (" + profileField.Unit.Abbreviation + ")";
                    // Side-looking velocity fields use the X/Y labels. All other fields use
                    // DisplayName followed by each of the first two element names, so ElementNames
                    // needs at least two entries.
                    if (profileField.DisplayName.Contains(Lang.Parameter_VelocityXY) && isSideLooking != false)
                    {
                        columnHeaders[j++] = Lang.Parameter_CellCell + cell + " " + Lang.Parameter_VelocityXY_X + padding;
                        columnHeaders[j++] = Lang.Parameter_CellCell + cell + " " + Lang.Parameter_VelocityXY_Y + padding;
                    }
                    else
                    {
                        columnHeaders[j++] = Lang.Parameter_CellCell + cell + " " + profileField.DisplayName + "." + profileField.ElementNames[0] + padding;
                        columnHeaders[j++] = Lang.Parameter_CellCell + cell + " " + profileField.DisplayName + "." + profileField.ElementNames[1] + padding;
                    }
                    
                 

                }

                // The header is buffered here and reaches the file only together with the first
                // written row.
                allLines.Add(string.Join(",", columnHeaders));

                // Second pass: it uses the same sample order, skip rules and GetProfileData call
                // as the first pass, so rows fit the width found there.
                for (var i = 0; i < numFiles; i++)
                {
                    j = 0;
                    var thisFile = ViewModel.DisplayDataSet.SamplesOrderedByTime[i].DeviceFileData;
                    var sampleIndex = ViewModel.DisplayDataSet.SamplesOrderedByTime[i].SampleIndex;
                    var sidelookingBlankingDistance = thisFile.DeviceConfiguration.ChannelShapeConfiguration.SideLookingBlankingDistance;
                    var unit = profileField.Unit;
                    var firstIndex = thisFile.FistSubsampleIndex[sampleIndex];
                    if (firstIndex != -1)
                    {
                        var nativeFieldAcquired = ProfileFields.AllProfileFields.Select(f => (f == profileField.NativeField)).ToArray();
                        var nativeFieldSearchRequired = profileField.NativeField != null;

                        if (profileExporter.GetProfileData(firstIndex, thisFile, derivedType,
                                nativeFieldAcquired, nativeFieldSearchRequired, profileField.FieldIndex, isServiceModeEnabled))
                        {
                            var data = profileExporter.Data;
                            var beams = profileExporter.Beams;
                            var goodCells = profileExporter.GoodCells;

                            // Both of the first two beams must report cells; otherwise the sample
                            // gets no row.
                            if (data != null && beams[0].CellCount > 0 && beams[1].CellCount > 0)
                            {
								// This is the same empty-beam test as in the first pass, except
								// that the cutoff here is beam 4 for every file.
								var allBeamsHaveData = false;
								for (var beam = 0; beam < data.Length; beam++)
								{
									if (beam == 4)
									{
										break;
									}

									if (data[beam].Length == 0)
									{
										allBeamsHaveData = true;
										break;
									}
								}
								if (!allBeamsHaveData || isSideLooking)
								{
									// Cell size and start come from beam 0's first two points.
									// Example: Y values 1.2 and 1.7 give size 0.5 and start 1.2 -
									// 0.25 = 0.95, the near edge of cell 1.
									var cellSize = CellSizeCenterInM(data);
									// beamSeparation fills the pulse-length column. Broadband uses
									// twice the pulse separation, or twice the cell size when the
									// separation is 0. Other methods use PulseLength when it is
									// positive; otherwise the value stays at twice the cell size.
									// Example: cell size 0.5, broadband, separation 0 gives 1.0.
									var beamSeparation = cellSize*2.0;
									if (beams[0].PingMethod == ProfileDataPerBeam.EPingMethod.Broadband)
									{
										if (beams[0].PulseSeparation > 0)
										{
											beamSeparation = (beams[0].PulseSeparation*2.0);
										}
										else
										{
											beamSeparation = (2.0*cellSize); //This is the BT rule when pulse separation is 0
										}
									}
									else if (beams[0].PulseLength > 0)
									{ 	// PulseLength check is neccessary for version 2.14 where Main.3 was not set in firmware
										beamSeparation = beams[0].PulseLength;
									}
									var cellStart = CellStartCenterInM(data) - (cellSize / 2.0);
									var cellSizeSl = cellSize;
									var cellStartSl = thisFile.DeviceConfiguration.ChannelShapeConfiguration.SideLookingCellBegin;
									// For non-side-looking files, the beam 2 positions use size
									// and start taken from beam 2's own points. Side-looking files
									// keep the center cell size and the configured cell begin.
									if (thisFile.IsSideLooking == false)
									{
										cellSizeSl = CellSizeSkewInM(data);
										cellStartSl = CellStartSkewInM(data);
									}
									// Sample number and time are formatted with invariant
									// settings, so the CSV does not vary with the user's locale.
									columnHeaders[j++] = ViewModel.DisplayDataSet.SamplesOrderedByTime[i].SampleNumber.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
									columnHeaders[j++] = ViewModel.DisplayDataSet.SamplesOrderedByTime[i].SampleTime.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
									// Lengths are stored in base units and converted to the
									// presentation unit named in the header.
									columnHeaders[j++] = PresentationConstants.LengthUnit.ConvertFromBaseUnit(beams[0].BlankingDistance).ToString(CultureInfo.InvariantCulture);
									columnHeaders[j++] = PresentationConstants.LengthUnit.ConvertFromBaseUnit(beamSeparation).ToString(CultureInfo.InvariantCulture);
									// An unknown ping method leaves an empty field, so later
									// columns keep their positions.
									switch (beams[0].PingMethod)
									{
										case ProfileDataPerBeam.EPingMethod.Incoherent:
											columnHeaders[j++] = Lang.Parameter_IncoherentAbbreviation;
											break;
										case ProfileDataPerBeam.EPingMethod.PulseCoherent:
											columnHeaders[j++] = Lang.Parameter_PulseCoherentAbbreviation;
											break;
										case ProfileDataPerBeam.EPingMethod.Broadband:
											columnHeaders[j++] = Lang.Parameter_BroadbandAbbreviation;
											break;
										default:
											columnHeaders[j++] = "";
											break;
									}
									// These three values fill the extra service-mode columns in
									// the same order as their headers.
									if (isServiceModeEnabled)
									{
										columnHeaders[j++] = PresentationConstants.LengthUnit.ConvertFromBaseUnit(beams[0].PulseSeparation).ToString(CultureInfo.InvariantCulture);
										columnHeaders[j++] = PresentationConstants.VelocityUnit.ConvertFromBaseUnit(beams[0].VelAmbiguity).ToString(CultureInfo.InvariantCulture);
										columnHeaders[j++] = beams[0].Pings.ToString(CultureInfo.InvariantCulture);
									}
									columnHeaders[j++] = PresentationConstants.LengthUnit.ConvertFromBaseUnit(cellSize).ToString(CultureInfo.InvariantCulture);
									columnHeaders[j++] = PresentationConstants.LengthUnit.ConvertFromBaseUnit(cellStart).ToString(CultureInfo.InvariantCulture);

									// For each cell, beams are visited in order. Beams 0 and 2
									// first write a position, then every visited beam writes its X
									// value. A non-side-looking cell therefore gives pos0, v0, v1,
									// pos2, v2, v3, and a side-looking cell gives pos0, v0, v1.
									for (var cellIndex = 0; cellIndex < maxNumCells; cellIndex++)
									{
										// Write the cell data in overlapping order
										for (var beamIndex = 0; beamIndex < data.Length; beamIndex++)
										{
											if ((beamIndex == 4) ||
										    	(beamIndex == 2 && isSideLooking != false))
											{
												break;
											}
											if (beamIndex == 0)
											{													
												// Center of cell cellIndex. With start 0.95 and size
												// 0.5, cell index 3 lies at 0.95 + 0.25 + 1.5 = 2.7.
												var cell = cellStart + (cellSize / 2.0) + (cellIndex * cellSize);
												// With AllCells, a position is written while the
												// beam has that many points; otherwise only below
												// the beam's good-cell count. Missing cells get the
												// NaN label, e.g. a 10-cell row for a beam with 8
												// good cells ends in two NaN labels.
												if (allCells)
												{
													if (data[beamIndex] != null && cellIndex < data[beamIndex].Length)
													{
														columnHeaders[j++] = PresentationConstants.LengthUnit.ConvertFromBaseUnit(cell).ToString(CultureInfo.InvariantCulture);
													}
													else
													{
														columnHeaders[j++] = Lang.Parameter_CellNaN;
													}
												}
												else
												{
													if (data[beamIndex] != null && cellIndex < goodCells[beamIndex])
													{
														columnHeaders[j++] = PresentationConstants.LengthUnit.ConvertFromBaseUnit(cell).ToString(CultureInfo.InvariantCulture);
													}
													else
													{
														columnHeaders[j++] = Lang.Parameter_CellNaN;
													}
												}
											}

											if (beamIndex == 2)
											{
												// Beam 2 positions use the skew geometry chosen
												// above, with the same formula as beam 0.
												var cell = cellStartSl + (cellSizeSl / 2.0) + (cellIndex * cellSizeSl);
												if (allCells)
												{
													if (data[beamIndex] != null && cellIndex < data[beamIndex].Length)
													{
														columnHeaders[j++] = PresentationConstants.LengthUnit.ConvertFromBaseUnit(cell).ToString(CultureInfo.InvariantCulture);
													}
													else
													{
														columnHeaders[j++] = Lang.Parameter_CellNaN;
													}
												}
												else
												{
													if (data[beamIndex] != null && cellIndex < goodCells[beamIndex])
													{
														columnHeaders[j++] = PresentationConstants.LengthUnit.ConvertFromBaseUnit(cell).ToString(CultureInfo.InvariantCulture);
													}
													else
													{
														columnHeaders[j++] = Lang.Parameter_CellNaN;
													}
												}
											}

											// The value defaults to the NaN label. It is replaced
											// only when the cell exists under the same AllCells or
											// good-cell rule as its position.
											var item = Lang.Parameter_CellNaN;
											if (allCells)
											{
												if (data[beamIndex] != null && cellIndex < data[beamIndex].Length)
												{
													// Only the X component of the point is exported,
													// converted from its base unit.
													item = unit.ConvertFromBaseUnitOrNoUnit(data[beamIndex][cellIndex].X).ToString(CultureInfo.InvariantCulture);
												}
											}
											else
											{
												if (data[beamIndex] != null && cellIndex < goodCells[beamIndex])
												{
													item = unit.ConvertFromBaseUnitOrNoUnit(data[beamIndex][cellIndex].X).ToString(CultureInfo.InvariantCulture);
												}
											}
											// Replace Invariant "NaN" test
											if (item == "NaN")
											{
												item = Lang.Parameter_CellNaN;
											}

											columnHeaders[j++] = item;
										}
									}
									// The row text is captured now, before the next sample
									// overwrites the array.
									allLines.Add(string.Join(",", columnHeaders));
									// Only the first written row creates or truncates the file, and
									// every later written row is appended. Buffered lines go out
									// together, so the header stays in the buffer until the first
									// row is written.
									if (!fileStarted)
									{
										fileStarted = true;
										File.WriteAllLines(fileName, allLines, allLines.All(GlobalUtilities.CanEncodeToAscii) ? Encoding.ASCII : Encoding.UTF8);
									}
									else
									{
										File.AppendAllLines(fileName, allLines, allLines.All(GlobalUtilities.CanEncodeToAscii) ? Encoding.ASCII : Encoding.UTF8);
									}
									// Clearing the buffer means the next append carries only its
									// own row; the header is written once.
									allLines.Clear();
								}
                            }
                        }
                    }
                }
                // If no sample qualified, no file was created by this call.
                profileExporter.CloseExportFile();
            }
            catch (Exception ex)
            {
                // On error, the busy state is cleared and the exception message is shown; finally
                // clears it again.
                ViewModel.AppContext.ClearBusy();
                MessageBox.Show(ex.Message);
            }
            finally
            {
                ViewModel.AppContext.ClearBusy();
            }
        }

        /// <summary>
        /// Returns the Y of beam 0's first point, used as the first cell's center; null data gives
        /// -1.
        /// </summary>
        private double CellStartCenterInM(Point[][] data)
        {
            if (data == null) return -1.0;

            var beam = data[0];
            var cellStart = beam[0].Y;

            return cellStart;
        }
        /// <summary>
        /// Distance between beam 0's first two points, used as a uniform cell size, so the beam
        /// needs at least two points. Example: 1.2 and 1.7 give 0.5.
        /// </summary>
        private double CellSizeCenterInM(Point[][] data)
        {
            if (data == null) return -1.0;

            var beam = data[0];
            var cellSize = beam[1].Y - beam[0].Y;

            return cellSize;
        }

        /// <summary>
        /// Same as the center start but read from beam 2, so data needs at least three beams.
        /// </summary>
        private double CellStartSkewInM(Point[][] data)
        {
            if (data == null) return -1.0;

            var beam = data[2];
            var cellStart = beam[0].Y;

            return cellStart;
        }
        /// <summary>
        /// Cell size from beam 2's first two points, e.g. Y values 0.8 and 1.4 give 0.6.
        /// </summary>
        private double CellSizeSkewInM(Point[][] data)
        {

            if (data == null) return -1.0;

            var beam = data[2];
            var cellSize = beam[1].Y - beam[0].Y;

            return cellSize;
        }

		

		/// <summary>
		/// The user picks a sample-number or date range in StatisticsInputEditor, and only a single
		/// file is accepted. The handler then fills two tables: mean, standard deviation, min and
		/// max per non-volume field element, and start, end and delivered amount per volume field.
		/// StatisticsView shows both tables with the first and last sample in range.
		/// </summary>
		private void DataStatistics(object sender, RoutedEventArgs e)
		{
			if (ViewModel.DisplayDataSet == null || !ViewModel.DisplayDataSet.SamplesOrderedByTime.Any())
			{
				MessageBox.Show(GetWindow(this), Lang.WarningMessage_SelectStatisticsFiles,
					GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
				return;
			}

			var displayDataSet = ViewModel.DisplayDataSet;

			// Repeats the null test on the local copy, which is used from here on.
			if (displayDataSet == null) return;

			// Statistics cover one file only.
			if (displayDataSet.Files.Count > 1)
			{
				MessageBox.Show(GetWindow(this), Lang.WarningMessage_SelectSingleStatisticsFile,
					GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
				return;
			}

			// Display the 'Sample Range View'
			var sampleRangeView = new StatisticsInputEditor(ViewModel.Resolver)
			{
				MinimumSampleNumber = displayDataSet.SampleNumberMin ?? 0,
				MaximumSampleNumber = displayDataSet.SampleNumberMax ?? 0,
				MinDateTime = displayDataSet.SampleTimeMin ?? GlobalConstants.UswMinDate,
				MaxDateTime = displayDataSet.SampleTimeMax ?? GlobalConstants.UswMinDate,
				Owner = GetWindow(this)
			};
			// Only an explicit false cancels; a null result continues.
			var dialogResults = sampleRangeView.ShowDialog();
			if (dialogResults != null && !dialogResults.Value)
			{
				return;
			}
			
			// When a checkbox is off, its bounds become 0 or the current time and go unused.
			// Sample number wins when both checkboxes are on, here and in the volume search.
			var isSelectedSampleNumbersChecked = sampleRangeView.ViewModel.IsSelectedSamplesChecked;
			var minSampleNumber = isSelectedSampleNumbersChecked ? sampleRangeView.MinimumSampleNumber : 0;
			var maxSampleNumber = isSelectedSampleNumbersChecked ? sampleRangeView.MaximumSampleNumber : 0;

			var isSelectedDateTimeChecked = sampleRangeView.ViewModel.IsSelectedDateRangeChecked;
	        var minDateTime = isSelectedDateTimeChecked ? sampleRangeView.MinDateTime : DateTime.Now;
			var maxDateTime = isSelectedDateTimeChecked ? sampleRangeView.MaxDateTime : DateTime.Now;

			var fieldStatistics = new System.Data.DataTable();
			var volumeStatistics = new System.Data.DataTable();
			// Both tables are new, so these Clear calls find nothing to remove.
			fieldStatistics.Columns.Clear();
			fieldStatistics.Rows.Clear();

			volumeStatistics.Columns.Clear();
			volumeStatistics.Rows.Clear();

			var column1 = new DataColumn("FieldName");
			var column2 = new DataColumn("Mean");
			var column3 = new DataColumn("StandardDeviation");
			var column4 = new DataColumn("Minimum");
			var column5 = new DataColumn("Maximum");

			column1.DataType = Type.GetType("System.String");
			column2.DataType = Type.GetType("System.Double");
			column3.DataType = Type.GetType("System.Double");
			column4.DataType = Type.GetType("System.Double");
			column5.DataType = Type.GetType("System.Double");

			// Add Columns to DataTable
			fieldStatistics.Columns.Add(column1);
			fieldStatistics.Columns.Add(column2);
			fieldStatistics.Columns.Add(column3);
			fieldStatistics.Columns.Add(column4);
			fieldStatistics.Columns.Add(column5);

			// The reported first and last sample default to the ends of the file-ordered list.
			// They are narrowed below when a range filter applies.
			var totalSamples = displayDataSet.SamplesOrderedByFile.Count;
			var minSampleNumberResults = displayDataSet.SamplesOrderedByFile[0].SampleNumber;
			var minSampleTimeResults = displayDataSet.SamplesOrderedByFile[0].SampleTime;
			var maxSampleNumberResults = displayDataSet.SamplesOrderedByFile[totalSamples-1].SampleNumber;
            var maxSampleTimeResults = displayDataSet.SamplesOrderedByFile[totalSamples - 1].SampleTime;

			// Holds one bool per field index for fields needed by the current display. Together
			// with ShowInStatistics, it picks which rows appear.
			var currentFieldsNeededForDisplay = ViewModel.GetCurrentNonSystemFieldsNeededForDisplay();

			// Rows are ordered by display name. Side-looking data switches to the SL field list
			// for this table only; the volume table below uses AllDisplayFields.
			var fieldsForDisplay = DisplayFields.AllDisplayFields.Where(f => (f.ShowInStatistics && currentFieldsNeededForDisplay[f.FieldIndex])).OrderBy(f => f.DisplayName);
			if (ViewModel.DisplayDataSet.SamplesOrderedByTime[0].DeviceFileData.IsSideLooking)
			{
				fieldsForDisplay = DisplayFields.SlDisplayFields.Where(f => (f.ShowInStatistics && currentFieldsNeededForDisplay[f.FieldIndex])).OrderBy(f => f.DisplayName);
			}
			foreach (var field in fieldsForDisplay)
			{
				// Each element of a field gets its own row, e.g. a 3-element field yields 3 rows.
				var fieldNameCount = field.ElementCount;

				for (var i = 0; i < fieldNameCount; i++)
				{
					var displayName = field.GetDisplayNameWithUnits(i);
					var parameter = field.DisplayName;

					// For side-looking files, elements 2 and 3 of the Noise field produce no row.
					if ((ViewModel.DisplayDataSet.SamplesOrderedByTime[0].DeviceFileData.IsSideLooking) && (i == 2 || i == 3) && (parameter == Lang.Parameter_Noise)) //.SL1
					{
						//This is to remove the Noise counts from header and value output for side looking
						//For .SL2, this condition shoudn't be satisfied so it shuld behaves like regular profiles in the code below
					}
					else
					{
						var unit = field.Unit;
						var fieldIndex = field.FieldIndex;
						// The three volume fields are left for the second table.
						if (fieldIndex != DisplayFields.VolumeTotalField.FieldIndex &&
						    fieldIndex != DisplayFields.VolumePositiveField.FieldIndex &&
						    fieldIndex != DisplayFields.VolumeNegativeField.FieldIndex)
						{

							var selectedValues = new List<double>();

							// Counts samples that passed the filter. The first one sets the
							// reported start, and each later one moves the reported end. The
							// counter restarts for each field, and each field repeats the same
							// filter.
							var selectedSamples = 0;
							for (var k = 0; k < displayDataSet.SamplesOrderedByFile.Count; k++)
							{
								// Assuming sample number in file to increase as sample interval increases
								if (isSelectedSampleNumbersChecked)
								{
									var sampleNumber = displayDataSet.SamplesOrderedByFile[k].SampleNumber;
									// Both bounds are inclusive: min 4 and max 8 keep sample
									// numbers 4 through 8.
									if (sampleNumber < minSampleNumber || sampleNumber > maxSampleNumber)
									{
										continue;
									}
									selectedSamples++;
									if (selectedSamples == 1)
									{
										minSampleNumberResults = displayDataSet.SamplesOrderedByFile[k].SampleNumber;
										minSampleTimeResults = displayDataSet.SamplesOrderedByFile[k].SampleTime;
									}

									maxSampleNumberResults = displayDataSet.SamplesOrderedByFile[k].SampleNumber;
                                    maxSampleTimeResults = displayDataSet.SamplesOrderedByFile[k].SampleTime;
                                }
								else if (isSelectedDateTimeChecked)
								{
									var sampleTime = displayDataSet.SamplesOrderedByFile[k].SampleTime;
									var sampleTimeRemovedMilliSeconds = sampleTime.AddMilliseconds(-sampleTime.Millisecond);  //remove millisecond for filtering final results

									// Times are compared to the whole second, with both bounds
									// inclusive.
									if (sampleTimeRemovedMilliSeconds < minDateTime || sampleTimeRemovedMilliSeconds > maxDateTime)
									{
										continue;
									}
									selectedSamples++;
									if (selectedSamples == 1)
									{
										minSampleNumberResults = displayDataSet.SamplesOrderedByFile[k].SampleNumber;
										minSampleTimeResults = displayDataSet.SamplesOrderedByFile[k].SampleTime;
									}

									maxSampleNumberResults = displayDataSet.SamplesOrderedByFile[k].SampleNumber;
                                    maxSampleTimeResults = displayDataSet.SamplesOrderedByFile[k].SampleTime;
                                    
								}
								// Value of element i of this field in sample k, converted from its
								// base unit. With neither filter checked, every sample reaches
								// this point.
								var sampleValue =
									unit.ConvertFromBaseUnitOrNoUnit(displayDataSet.SamplesOrderedByFile[k][field.FieldIndex, i]);
								selectedValues.Add(sampleValue);
							}
							// The first field that finds no samples stops the whole handler, so no
							// statistics window appears.
							if (selectedValues.Count == 0)
							{
								MessageBox.Show(GetWindow(this), Lang.WarningMessage_SelectStatisticsRange,
									GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
								return;
							}

							// Calculate the mean of the selected data
							var mean = selectedValues.Average();

							// Calculate the standard deviation of the selected data
							var standardDeviation = GetStandardDeviation(selectedValues);

							// Calculate the minimum of the selected data
							var minimum = selectedValues.Min();

							// Calculate the maximum of the selected data
							var maximum = selectedValues.Max();

							//Add results to table
							var newRow = fieldStatistics.NewRow();
							newRow[column1] = displayName;
							newRow[column2] = mean;
							newRow[column3] = standardDeviation;
							newRow[column4] = minimum;
							newRow[column5] = maximum;

							// Add the new row to the DataTable.
							fieldStatistics.Rows.Add(newRow);

							selectedValues.Clear();
						}
					}
				}
			}
			// Create columns and rows for volume calculations
			var column6 = new DataColumn("VolumeName");
			var column7 = new DataColumn("VolumeAtStart");
			var column8 = new DataColumn("VolumeAtEnd");
			var column9 = new DataColumn("VolumeDelivered");

			column6.DataType = Type.GetType("System.String");
			column7.DataType = Type.GetType("System.Double");
			column8.DataType = Type.GetType("System.Double");
			column9.DataType = Type.GetType("System.Double");

			// Add Columns to the volumeStatistics table.
			volumeStatistics.Columns.Add(column6);
			volumeStatistics.Columns.Add(column7);
			volumeStatistics.Columns.Add(column8);
			volumeStatistics.Columns.Add(column9);


			foreach (var field in DisplayFields.AllDisplayFields.Where(f => (f.ShowInStatistics && currentFieldsNeededForDisplay[f.FieldIndex])).OrderBy(f => f.DisplayName))
			{
				var fieldNameCount = field.ElementCount;

				for (var i = 0; i < fieldNameCount; i++)
				{ 
					var firstSample = 0;
					var lastSample = 0;
					var fieldName = "";
					double firstSampleValue = 0;
					double lastSampleValue = 0;
					double sampleValue = 0;
					var selectedSpecificSamples = 0;

					var unit = field.Unit;
					var fieldIndex = field.FieldIndex;

					
					// Only the three volume fields get rows here.
					if (fieldIndex ==  DisplayFields.VolumeTotalField.FieldIndex ||
						fieldIndex == DisplayFields.VolumePositiveField.FieldIndex ||
						fieldIndex == DisplayFields.VolumeNegativeField.FieldIndex)
					{
						//Determine the last sample selected
						if (isSelectedSampleNumbersChecked)
						{
							// firstSample ends at the index before the last sample whose number is
							// at most min (0 if that is the first sample). lastSample is the first
							// index whose number reaches max. Example: numbers 1 to 10, min 4, max
							// 8 give firstSample 2 (number 3) and lastSample 7 (number 8). If no
							// number reaches max, lastSample stays 0.
							for (var k = 0; k < displayDataSet.SamplesOrderedByFile.Count; k++)
							{
								var sampleNumber = displayDataSet.SamplesOrderedByFile[k].SampleNumber;
								if (sampleNumber <= minSampleNumber)
								{
									firstSample = k-1;
									if (firstSample == -1)
									{
										firstSample = 0;
									}
								}
								if (sampleNumber >= maxSampleNumber)
								{
									lastSample = k;
									break;
								}
							}
						}
						else if (isSelectedDateTimeChecked)
						{
							// Same search by time, with milliseconds dropped from each sample
							// time.
							for (var s = 0; s < displayDataSet.SamplesOrderedByFile.Count; s++)
							{
								var sampleTime = displayDataSet.SamplesOrderedByFile[s].SampleTime;
								var sampleTimeRemovedMilliSeconds = sampleTime.AddMilliseconds(-sampleTime.Millisecond);  //remove millisecond for filtering final results
								if (sampleTimeRemovedMilliSeconds <= minDateTime)
								{
									firstSample = s-1;
									if (firstSample == -1)
									{
										firstSample = 0;
									}
								}
								if (sampleTimeRemovedMilliSeconds >= maxDateTime)
								{
									lastSample = s;
									break;
								}
							}
						}
						else
						{
							// With no filter, the end is the last sample.
							lastSample = displayDataSet.SamplesOrderedByFile.Count-1;
						}
						fieldName = field.DisplayName;
						// A filtered range starts from the volume value of the sample found above.
						if (isSelectedSampleNumbersChecked || isSelectedDateTimeChecked)
						{
							firstSampleValue = unit.ConvertFromBaseUnitOrNoUnit(displayDataSet.SamplesOrderedByFile[firstSample][field.FieldIndex, i]);
						}
						else //This is ALL sample information, look for it in the iqstate in the file header
						{
							// For the full file, the start value comes from the volume state in
							// the recorded file's header configuration, read from the first file's
							// path.
							var fileToUse = displayDataSet.Files[0].FilePath;
							var recordedFileInfo = new RecordedFileInfo(fileToUse);
							var iqState = recordedFileInfo.DeviceConfiguration;
							if (fieldIndex == DisplayFields.VolumeTotalField.FieldIndex )
							{
								firstSampleValue = iqState.IqState.VolumeTotal;
							}
							else if ( fieldIndex == DisplayFields.VolumePositiveField.FieldIndex)
							{
								firstSampleValue = iqState.IqState.VolumePositive;
							}
							else if ( fieldIndex == DisplayFields.VolumeNegativeField.FieldIndex)
							{
								firstSampleValue = iqState.IqState.VolumeNegative;
							}

						}
						
						lastSampleValue = unit.ConvertFromBaseUnitOrNoUnit(displayDataSet.SamplesOrderedByFile[lastSample][field.FieldIndex, i]);
						// Delivered is end minus start, e.g. start 120 and end 150 give 30.
						sampleValue = lastSampleValue - firstSampleValue;
						
						var newRow = volumeStatistics.NewRow();
						newRow[column6] = fieldName;
						newRow[column7] = firstSampleValue;
						newRow[column8] = lastSampleValue;
						newRow[column9] = sampleValue;
						//Add new row to table
						volumeStatistics.Rows.Add(newRow);
					}
				}
				
			}

			// The label tells the view whether the whole file or a subset was used.
			var fileName = Lang.DataStatistics_FullFile;
			if (isSelectedSampleNumbersChecked || isSelectedDateTimeChecked)
			{
				fileName = Lang.DataStatistics_SubsetFile;
			}
			// The first and last labels carry the sample number and time found during filtering.
			var dataTableFirst = Lang.DataStatistics_FirstSample + " #" + minSampleNumberResults + ", " + minSampleTimeResults;
			var dataTableLast = Lang.DataStatistics_LastSample + " #" + maxSampleNumberResults + ", " + maxSampleTimeResults;

			// The window is modal, so the handler returns only after the statistics window closes.
			new StatisticsView(fieldStatistics,
				volumeStatistics,
				displayDataSet.SamplesOrderedByFile[0].FileName,
				displayDataSet.SamplesOrderedByFile[0].DeviceFileData.FilePath,
				fileName,
				dataTableFirst,
				dataTableLast)
			{ Owner = GetWindow(this) }.ShowDialog();
		}

		//Determines the standard deviation of a list of values
		private static double GetStandardDeviation(List<double> selectedValues)
		{
			//Calculate the sum of the selected values
			double totalSelectedSum = 0;
			double std = 0;
			var count = selectedValues.Count;

			for (var i = 0; i < count; i++)
			{
				totalSelectedSum = totalSelectedSum + selectedValues[i];
			}

			//calculate the mean
			var mean = totalSelectedSum / count;

			for (var i = 0; i < count; i++)
			{
				std = std + Math.Pow((selectedValues[i] - mean), 2);
			}
			// Sample standard deviation, with the squared deviations divided by count - 1.
			// Example: values 2, 4 and 6 have mean 4 and squared sum 8; 8 / 2 = 4, so the result
			// is 2. A single value gives 0 / 0, which is NaN.
			std = Math.Sqrt(std / (count - 1));

			return std;
		}


        /// <summary>
        /// Only adds selections: fields already selected stay selected whatever their type.
        /// Standard fields are always selected, elite fields only for plus users or in service
        /// mode, and service-mode fields only in service mode. Other field types are left as they
        /// are.
        /// </summary>
        private void SelectAllClicked(object sender, RoutedEventArgs e)
        {
            foreach (var field in ViewModel.SortedForDisplayDataGridFieldsAll)
            {
                switch (field.DisplayField.FieldType)
                {
                    case FieldType.Standard:
                        if (!field.IsSelected)
                            field.IsSelected = true;
                        break;

                    case FieldType.Elite:

                        if (!field.IsSelected)
                            field.IsSelected = ViewModel.IsPlusUser || ViewModel.AppContext.IsServiceModeEnabled;

                        break;

                    case FieldType.ServiceMode:

                        if (!field.IsSelected)
                            field.IsSelected = ViewModel.AppContext.IsServiceModeEnabled;

                        break;
                }
            }
        }

        private void UnSelectAllClicked(object sender, RoutedEventArgs e)
        {
            foreach (var field in ViewModel.SortedForDisplayDataGridFieldsAll)
            {
                // IsSelected is written only on fields that are currently selected.
                if (field.IsSelected)
                    field.IsSelected = false;
            }
        }

		/// <summary>
		/// Flow recalculation needs a finished scan, one selected file, and the elite option or
		/// service mode. It then checks the downloaded file's configuration before opening
		/// RecalculateFlowDialog.
		/// </summary>
		private void RecalculateFlowButton(object sender, RoutedEventArgs e)
		{

			if (!ViewModel.IsFileScanFinished)
				return;

			if (ViewModel.SelectedFiles.Count != 1)
			{
				MessageBox.Show(GetWindow(this), Lang.WarningMessage_RecalculateFlowSingleIqFile,
					GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			if (!ViewModel.SelectedFiles[0].FileInfo.IsEliteOptionEnabled &&
				!ViewModel.AppContext.IsServiceModeEnabled)
			{
				MessageBox.Show(GetWindow(this), Lang.WarningMessage_RecalculateFlowIqStandard,
					GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			try
			{

				// The file path joins the downloaded files folder with the selected file's
				// relative path.
				var fileName = Path.Combine(AppSettings.DownloadedFilesFolder, ViewModel.SelectedFiles[0].FileInfo.RelativePath);
				var recordedFileInfo = new RecordedFileInfo(fileName);
				var deviceConfiguration = recordedFileInfo.DeviceConfiguration;

				// Exactly one recorded subsample profile is required; the message shows the actual
				// count, such as 0 or 2.
				if (deviceConfiguration.RecordSubsampleProfiles != 1)
				{
					string message = string.Format(Lang.WarningMessage_RecordOneProfileData, deviceConfiguration.RecordSubsampleProfiles);
					MessageBox.Show(GetWindow(this), message, GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}

				if (!deviceConfiguration.HasSetupStructure)
				{
					MessageBox.Show(GetWindow(this), Lang.WarningMessage_NoHeaderStructure,
						GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}

				var recalculateFlowDialog = new RecalculateFlowDialog(ViewModel.Resolver,fileName) {Owner = GetWindow(this)};
				var result = recalculateFlowDialog.ShowDialog();

				// Only a confirmed dialog refreshes the table.
				if (result != null && result.Value)
				{
					var fileModel = ViewModel.SelectedFiles[0];

					// Toggle IsSelected property so that we fire property change events (triggers the view to refresh the table)
					fileModel.IsSelected = false;
					fileModel.IsSelected = true;
				}
			}
			catch (Exception ex)
			{
				if (!GlobalUtilities.HandleCommonExceptionTypes(GetWindow(this), ex))
				{
					throw;
				}
			}
		}

		/// <summary>
		/// MATLAB export uses the same guards as flow recalculation, then exports the downloaded
		/// file with the busy state set only during the export.
		/// </summary>
		private void MatlabExport(object sender, RoutedEventArgs e)
		{
			if (!ViewModel.IsFileScanFinished)
				return;

			if (ViewModel.SelectedFiles.Count != 1)
			{
				MessageBox.Show(GetWindow(this), Lang.WarningMessage_MatlabExportSingleIqFile,
					GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			if (!ViewModel.SelectedFiles[0].FileInfo.IsEliteOptionEnabled &&
				!ViewModel.AppContext.IsServiceModeEnabled)
			{
				MessageBox.Show(GetWindow(this), Lang.WarningMessage_MatlabExportIqStandard,
					GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			try
			{
				var fileName = Path.Combine(AppSettings.DownloadedFilesFolder, ViewModel.SelectedFiles[0].FileInfo.RelativePath);
				// The exporter's isSL flag comes from the file's IqType, not from DeviceFileData.
				bool isSL = false;
				// SL3000, SL1500 and SL500 files all count as SL for the exporter.
				if (ViewModel.SelectedFiles[0].FileInfo.IqType == IqType.SL3000 || ViewModel.SelectedFiles[0].FileInfo.IqType == IqType.SL1500 || ViewModel.SelectedFiles[0].FileInfo.IqType == IqType.SL500)
				{
					isSL = true;
				}
                ViewModel.AppContext.SetBusy(Lang.DataManagement_MatlabExport);

				try
				{
					var progressMethod = new OperationStatusHandler(ViewModel.ReportProgressAndCheckAbort);
					// The last flag is true only when the profile export setting is GoodCellsOnly. An
					// exception from the export passes through the inner finally, so the busy
					// state is cleared before the outer catch runs.
					MatlabExporter.Export(fileName, ViewModel.AppContext.IsServiceModeEnabled, isSL, progressMethod, AppSettings.ProfileDataExport == ProfileDataExport.GoodCellsOnly ? true : false);
				}
				finally
				{
					ViewModel.AppContext.ClearBusy();
				}

				// Reached only when Export returns normally. The message shows the source path
				// with its extension changed to .mat.
				MessageBox.Show(GetWindow(this), string.Format(Lang.Common_Export_Success, Path.ChangeExtension(fileName, ".mat")),
					GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception ex)
			{
				if (!GlobalUtilities.HandleCommonExceptionTypes(GetWindow(this), ex))
				{
					throw;
				}
			}
		}

        /// <summary>
        /// Switches to a beam check file. It saves which view was active, closes the current view
        /// and the open file, sets 9600 baud and disconnects any serial connection, then opens the
        /// file dialog.
        /// </summary>
        private void OpenBeamCheckFile(object sender, RoutedEventArgs e)
        {
            // Make sure we save the current view
            AppSettings.LastDataViewWasDatabase = !ViewModel.AreSelectedFilesDisplayed;

            // Resolve main window after preserving the file location settings from current the data management view
            var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();

            // Release any data view file locks before closing the current view
            mainWindow.TryCloseCurrentView();
            ViewModel.AppContext.CloseFile();

            // The baud change and the disconnect happen only when a connection exists; without
            // one, the dialog opens directly.
            if (ViewModel.AppContext.Connection != null)
            {
                // Set the rs-232 baud rate to 9600
                if (mainWindow.ViewModel.AppContext.Connection.ChangeBaudRateTo9600())
                {
                    // the baud rate was changed now update user interface label
                    mainWindow.ViewModel.AppContext.ChangeConnectionDescription();
                }
                // Make sure we have removed any current connections and have updated our interface (toolbar)
                ViewModel.AppContext.Disconnect();
            }
            // Open file without connection
            mainWindow.OpenBeamCheckFileDialog();
        }

        /// <summary>
        /// Opens the diagnostic view for a single side-looking file. The last-view setting is saved
        /// before any guard, so it is stored even when the handler returns early.
        /// </summary>
        private void ViewDiagnosticData(object sender, RoutedEventArgs e)
        {
            AppSettings.LastDataViewWasDatabase = !ViewModel.AreSelectedFilesDisplayed;

            if (!ViewModel.IsFileScanFinished) return;

            if (ViewModel.IsLoadingColormapData) return;

            // No selection and several selections get different warnings.
            if (ViewModel.SelectedFiles.Count == 0)
            {
                MessageBox.Show(GetWindow(this), Lang.WarningMessage_ViewDiagnosticDataNoFileSelected,
                    GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (ViewModel.SelectedFiles.Count != 1)
			{
				MessageBox.Show(GetWindow(this), Lang.WarningMessage_ViewDiagnosticDataSingleFile,
					GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

            // A file without DeviceFileData gets the no-diagnostic-samples warning; a file with
            // data must be side-looking.
            if (ViewModel.SelectedFiles[0].DeviceFileData != null)
            {
                if (!ViewModel.SelectedFiles[0].DeviceFileData.IsSideLooking)
                {
                    MessageBox.Show(GetWindow(this), Lang.WarningMessage_ViewDiagnosticDataNotSl,
                        GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                MessageBox.Show(GetWindow(this), Lang.Common_NoDiagnosticSamples,
                    GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
    		try
			{
				var fileName = Path.Combine(AppSettings.DownloadedFilesFolder, ViewModel.SelectedFiles[0].FileInfo.RelativePath);
				var recordedFileInfo = new RecordedFileInfo(fileName);
				var deviceConfiguration = recordedFileInfo.DeviceConfiguration;

				// A file configured to record no beam check profiles has nothing to show.
				if (deviceConfiguration.RecordBeamCheckProfiles == 0)
				{
					MessageBox.Show(GetWindow(this), Lang.WarningMessage_ViewDiagnosticDataNoData,
						GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}
				
                // The selected file is stored before the view changes.
                AppSettings.LastFileSelected = ViewModel.SelectedFiles[0];

				// Prepare for view change
				var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
				mainWindow.TryCloseCurrentView();

				var selectedFilePath = ViewModel.SelectedFiles[0].DeviceFileData.FilePath;
				mainWindow.ViewDiagnosticData(selectedFilePath);
			}
			catch (Exception ex)
			{
				// An inner exception whose message equals the no-samples text is shown as a
				// warning, without going to the shared handler.
				if (ex.InnerException != null && ex.InnerException.Message == Lang.Common_NoDiagnosticSamples)
				{
					MessageBox.Show(Lang.Common_NoDiagnosticSamples, 
						GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}
				if (!GlobalUtilities.HandleCommonExceptionTypes(GetWindow(this), ex))
				{
					throw;
				}
			}
        }

		/// <summary>
		/// Opens .sl files chosen by the user. It remembers the already selected names plus the
		/// picked ones, builds a FilesDatabase from the picked paths and reopens the data
		/// management view. Any exception is shown as a plain message.
		/// </summary>
		private void OpenSlFile(object sender, RoutedEventArgs e)
		{
			try
			{
				var filesCreated = new List<string>();
				if (ViewModel.SelectedFiles.Count > 0)
				{
					filesCreated = ViewModel.SelectedFiles.Select(f => f.Name).ToList();
				}
				var openFileDialog = new OpenFileDialog
				                     	{
											Filter = Lang.Common_SlDataFile + @"|*.sl",
				                     		Multiselect = true,
				                     		CheckFileExists = true,
				                     		CheckPathExists = true
				                     	};

				var result = openFileDialog.ShowDialog(GetWindow(this));

				if (result == null || !result.Value)
				{
					return;
				}

				foreach (var name in openFileDialog.FileNames)
				{
					// Case-insensitive test for .sl anywhere in the file name. The first failing
					// name aborts before any setting is saved.
					if (!Path.GetFileName(name).ToLower().Contains(".sl")) {
						MessageBox.Show(GetWindow(this), Lang.WarningMessage_SelectedFileIsNotAnSlFile + "\r\r" + name,
							GlobalConstants.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
						return;
					}
					// Names are stored without folders, and a name that is already selected can
					// appear twice.
					filesCreated.Add(Path.GetFileName(name));
				}

				// Save the file names
				AppSettings.PreviouslyOpenFiles = filesCreated.AsReadOnly();

				// Open Selected Files
				new FilesDatabase(openFileDialog.FileNames);

				// Switch to the data management view
				var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
				// The FilesDatabase instance is not kept. The view is closed and reopened to show
				// the files.
				mainWindow.TryCloseCurrentView();
				mainWindow.OpenDataManagement();
			}
			catch (Exception exp)
			{
				MessageBox.Show(exp.Message);
			}
		}

		private void ClearSlFilesFromView(object sender, RoutedEventArgs e)
		{
			var messageResult = MessageBox.Show(Lang.DataManagement_ClearSelectedFilesFromView,
	            GlobalConstants.ApplicationName, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

			// Only Yes proceeds; No and Cancel do nothing.
			if (messageResult == MessageBoxResult.Yes)
			{
				// Deletes the cache file named by MainApplicationSelectedFilesCache, then closes
				// and reopens the data management view. Errors are shown as plain messages.
				try
				{
					//Delete the file containing files to open in database
					File.Delete(GlobalConstants.MainApplicationSelectedFilesCache);

					//Refresh the view
					var mainWindow = ViewModel.Resolver.Resolve<MainWindow>();
					mainWindow.TryCloseCurrentView();
					mainWindow.OpenDataManagement();
				}
				catch (Exception exp)
				{
					MessageBox.Show(exp.Message);
				}
				
			}
		}

		private void UpdateSelectedFilesButtons(Object sender, RoutedEventArgs e)
		{
			// Before a view model exists, nothing changes.
			if (ViewModel != null)
			{
				// The selected-files button group is shown only while selected files are displayed
				// and is collapsed otherwise.
				if (ViewModel.AreSelectedFilesDisplayed)
				{
					_selectedFilesButtonGroup.Visibility = Visibility.Visible;
				}
				else
				{
					_selectedFilesButtonGroup.Visibility = Visibility.Collapsed;
				}
			}
		}

    }
}
