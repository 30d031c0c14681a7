#region Using Directives

using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Globals;
using Talrarel.Globals.Persistence;
using Talrarel.Globals.Utilities;
using Talrarel.UI.Views.DataManagement;
using Talrarel.UI.Views.SystemConfiguration;

#endregion Using Directives

namespace Talrarel.UI
{
  /// <summary>
  /// This class is used to persist application settings.  It is a little different than most
  /// Settings classes, which use exactly one copy of the settings class.  Since we have two distinct
  /// UI's (Main user interface and presentation interface), we need to be careful when we save the 
  /// settings.  This is because we have two separate copies of the AppSettings class and they're not
  /// coordinated.
  /// </summary>
  internal static class AppSettings
  {
    #region Constants

    //Find any instances of MaxNumberOfGraphs in the application for a list of everywhere that needs to be updated.
    public const int MaxNumberOfGraphs = 6;

    #endregion Constants

    #region Fields

    /// <summary>
    /// The static constructor always overwrites this initializer with the units read from the
    /// settings file.
    /// </summary>
    private static UnitsConfiguration _displayUnits = PresentationConstants.DisplayUnits;

    #endregion Fields

    #region Properties

    /// <summary>
    /// The caption of the application's message boxes.
    /// </summary>
    public static string Title { get { return GlobalConstants.ApplicationName; } }

    /// <summary>
    /// Indicates whether or not the application needs to restart in order for the 
    /// current state of AppSettings to be applied.
    /// </summary>
    public static bool IsRestartRequired { get; private set; }
        
    /// <summary>
    /// The folder where downloaded files and site layout files are saved.
    /// 
    /// Unlike other settings, changing this setting actually makes a physical change to the 
    /// file system - moving the files from the old folder to the new one.
    /// </summary>
    public static string DownloadedFilesFolder { get; private set; }

    /// <summary>
    /// The folder where selected files are cached.
    /// This is a read-only setting.  It is defined in the Talrarel.Globals.dll assembly.
    /// </summary>
    public static string SelectedFilesFolder { get; private set; }

    /// <summary>
    /// The maximum baud rate that the application will check when auto-connecting.
    /// </summary>
    public static int ConnectionMaxBaudRate { get; set; }

    /// <summary>
    /// Whether or not to scan baud rates below 57600 upon auto-connecting.
    /// </summary>
    public static ScanBaudRatesBelow57600 ScanBaudRatesBelow57600 { get; set; }

    /// <summary>
    /// Whether or not to export profile data.
    /// </summary>
    public static ProfileDataExport ProfileDataExport { get; set; }

    /// <summary>
    /// Whether certain operations should check the instrument system time with
    /// the computer system time.
    /// </summary>
    public static bool IsVerifySystemClockChecked { get; set; }

    /// <summary>
    /// Allowable difference (in minutes) between the instrument system time and 
    /// the computer system time.
    /// </summary>
    public static double MaximumTimeDifference { get; set; }

    /// <summary>
    /// Whether certain operations should check the instrument data memory site with
    /// the instrument data processing site.
    /// </summary>
    public static bool IsVerifySiteMemoryChecked { get; set; }

    /// <summary>
    /// Allowable amount of time (in minutes) that the instrument data processing site
    /// can be idle for.
    /// </summary>
    public static double MaximumIdleTime { get; set; }

    /// <summary>
    /// Whether upon instrument download the application should check the pressure calibration
    /// status.
    /// </summary>
    public static bool IsCheckPressureCalibrationChecked { get; set; }

    /// <summary>
    /// Configuration for the location of the main form.
    /// </summary>
    public static WindowConfiguration MainWindowConfiguration { get; set; }

    /// <summary>
    /// The filter index of the file filter used in displaying the file import dialog
    /// in the channel shape editor view of the system configuration screen.
    /// </summary>
    public static int ChannelShapeEditorImportFileFilterIndex { get; set; }

    /// <summary>
    /// The last selected units index of the generic CSV import wizard.
    /// </summary>
    public static int CsvImportWizardUnitsIndex { get; set; }

    /// <summary>
    /// The last selected value of the pipe import checkbox of the generic CSV import wizard.
    /// </summary>
    public static bool CsvImportWizardIsPipeImport { get; set; }
        
    /// <summary>
    /// The setting that stores what the system configuration's background is.
    /// </summary>
    public static SystemConfigurationViewBackground SystemConfigurationBackground { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether [data management is sample number X axis].
    /// </summary>
    public static bool DataManagementIsSampleNumberXAxis { get; set; }

    /// <summary>
    /// Gets or sets the data management display organization.
    /// </summary>
    public static DataDisplayOrganization DataManagementDisplayOrganization { get; set; }

    /// <summary>
    /// Gets or sets the data management grid fields visibility.
    /// </summary>
    public static ReadOnlyCollection<bool> DataManagementGridFieldsVisibility { get; set; }

    /// <summary>
    /// Gets or sets the data management chart visibility.
    /// </summary>
    public static ReadOnlyCollection<bool> DataManagementChartVisibility { get; set; }

    /// <summary>
    /// Gets or sets the data management left graph fields.
    /// </summary>
    public static ReadOnlyCollection<DisplayField> DataManagementLeftGraphFields { get; set; }

    /// <summary>
    /// Gets or sets the data management right graph fields.
    /// </summary>
    public static ReadOnlyCollection<DisplayField> DataManagementRightGraphFields { get; set; }


    /// <summary>
    /// Gets or sets the data management color map minimum color index.
    /// </summary>
    public static ReadOnlyCollection<int> DataManagementColorMapMinColorIndex { get; set; }

    /// <summary>
    /// Gets or sets the data management color map maximum color index.
    /// </summary>
    public static ReadOnlyCollection<int> DataManagementColorMapMaxColorIndex { get; set; }

    /// <summary>
    /// Gets or sets the data management color map beam number.
    /// </summary>
    public static ReadOnlyCollection<int> DataManagementColorMapBeamNumber { get; set; }

    /// <summary>
    /// Gets or sets the data management color left parameter index.
    /// </summary>
    public static ReadOnlyCollection<int> DataManagementColorLeftParameterIndex { get; set; }

    /// <summary>
    /// Gets or sets the data management color right parameter index.
    /// </summary>
    public static ReadOnlyCollection<int> DataManagementColorRightParameterIndex { get; set; }

    /// <summary>
    /// Gets or sets the data management color map minimum color.
    /// </summary>
    public static ReadOnlyCollection<Color> DataManagementColorMapMinColor { get; set; }

    /// <summary>
    /// Gets or sets the data management color map maximum color.
    /// </summary>
    public static ReadOnlyCollection<Color> DataManagementColorMapMaxColor { get; set; }

    /// <summary>
    /// Gets or sets the data management profile field.
    /// </summary>
    public static ProfileDisplayField DataManagementProfileField { get; set; }

    /// <summary>
    /// Gets or sets the last file selected.
    /// </summary>
    public static FileModel LastFileSelected { get; set; }

    /// <summary>
    /// Checks if default graphical and tabular settings were loaded in the settings from the last session
    /// </summary>
    public static bool IsSetDefaultGraphicalAndTabularSettings { get; set; }

    /// <summary>
    /// Gets or sets the previously opened files.
    /// </summary>
    public static ReadOnlyCollection<string> PreviouslyOpenFiles { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether [last data view was database].
    /// </summary>
    public static bool LastDataViewWasDatabase { get; set; }
    #endregion Properties

    #region Methods

    /// <summary>
    /// Updates one of the units configurations.  
    /// This setter is used by the Presentation Interface, and will always be followed by
    /// a settings save in that code.
    /// </summary>
    /// <param name="newDisplayUnitsConfiguration">The new configuration to use.</param>
    public static void UpdateDisplayUnits(UnitsConfiguration newDisplayUnitsConfiguration)
    {
      // The units are compared field by field, so a new instance holding the same units causes no
      // restart. Any unit kind added to UnitsConfiguration must also be compared here, or a change
      // to it alone will be silently ignored.
      if (_displayUnits.AreaUnits != newDisplayUnitsConfiguration.AreaUnits ||
        _displayUnits.DepthUnits != newDisplayUnitsConfiguration.DepthUnits ||
        _displayUnits.FlowUnits != newDisplayUnitsConfiguration.FlowUnits ||
        _displayUnits.PressureUnits != newDisplayUnitsConfiguration.PressureUnits ||
        _displayUnits.TemperatureUnits != newDisplayUnitsConfiguration.TemperatureUnits ||
        _displayUnits.VelocityUnits != newDisplayUnitsConfiguration.VelocityUnits ||
        _displayUnits.VolumeUnits != newDisplayUnitsConfiguration.VolumeUnits ||
         _displayUnits.SoundSpeedUnits != newDisplayUnitsConfiguration.SoundSpeedUnits)
      {
        _displayUnits = newDisplayUnitsConfiguration;
        // Nothing in this class ever clears the flag, so it stays true for the rest of the
        // session.
        IsRestartRequired = true;
      }
    }

    /// <summary>
    /// Updates the downloaded files folder.
    /// This setter is used by the Main User Interface, and will always be followed by
    /// a settings save in that code.
    /// </summary>
    /// <param name="folderPath">The folder path.</param>
    public static void UpdateDownloadedFilesFolder(string folderPath)
    {
      // This is an ordinal string comparison. Because loading turns blanks into null, passing an
      // empty string here counts as a change and sets the restart flag.
      if (DownloadedFilesFolder != folderPath)
      {
        DownloadedFilesFolder = folderPath;
        // Nothing in the shown code moves files when the folder changes. The new path takes effect
        // after the restart and is written on the next Save.
        IsRestartRequired = true;
      }
    }

    /// <summary>
    /// Sets the default graphical and tabular settings.
    /// This setter is used by the Main User Interface, and will always be followed by
    /// a settings save in that code.
    /// </summary>
    public static void SetDefaultGraphicalAndTabularSettings()
    {
      AppSettings.DataManagementIsSampleNumberXAxis = false;
      AppSettings.DataManagementDisplayOrganization = DataDisplayOrganization.ByFileName;

      // The padding and Take keep the shape identical to the loaded list: exactly one entry per
      // display field, true for sample number, sample time and statistics fields.
      AppSettings.DataManagementGridFieldsVisibility =
            new ReadOnlyCollection<bool>(
                DisplayFields.AllDisplayFields.Select(f =>
                    f == DisplayFields.SampleNumberField || f == DisplayFields.SampleTimeField ||
                    f.ShowInStatistics)
                .ToArray()
                .Concat(Enumerable.Repeat(false, DisplayFields.AllDisplayFields.Count))
                .Take(DisplayFields.AllDisplayFields.Count)
                .ToArray());
        
      // Two true values plus six false, cut to 6, gives [true, true, false, false, false, false].
      AppSettings.DataManagementChartVisibility =
        new ReadOnlyCollection<bool>(
          Enumerable.Repeat(true, 2).Concat(
          Enumerable.Repeat(false, MaxNumberOfGraphs))
          .ToArray()
          .Take(MaxNumberOfGraphs)
          .ToArray());

      // This gives [89, 89, 0, 0, 0, 0].
      AppSettings.DataManagementColorMapMaxColorIndex =
        new ReadOnlyCollection<int>(
          Enumerable.Repeat(89, 2).Concat(
          Enumerable.Repeat(0, MaxNumberOfGraphs))
          .ToArray()
          .Take(MaxNumberOfGraphs)
          .ToArray());

      // This gives [8, 8, 0, 0, 0, 0].
      AppSettings.DataManagementColorMapMinColorIndex =
        new ReadOnlyCollection<int>(
          Enumerable.Repeat(8, 2).Concat(
          Enumerable.Repeat(0, MaxNumberOfGraphs))
          .ToArray()
          .Take(MaxNumberOfGraphs)
          .ToArray());

      // This gives six zeros.
      AppSettings.DataManagementColorMapBeamNumber =
        new ReadOnlyCollection<int>(
          Enumerable.Repeat(0, 2).Concat(
          Enumerable.Repeat(0, MaxNumberOfGraphs))
          .ToArray()
          .Take(MaxNumberOfGraphs)
          .ToArray());

      // This gives [22, 22, 0, 0, 0, 0].
      AppSettings.DataManagementColorLeftParameterIndex =
        new ReadOnlyCollection<int>(
          Enumerable.Repeat(22, 2).Concat(
          Enumerable.Repeat(0, MaxNumberOfGraphs))
          .ToArray()
          .Take(MaxNumberOfGraphs)
          .ToArray());

      AppSettings.DataManagementColorRightParameterIndex =
        new ReadOnlyCollection<int>(
          Enumerable.Repeat(22, 2).Concat(
          Enumerable.Repeat(0, MaxNumberOfGraphs))
          .ToArray()
          .Take(MaxNumberOfGraphs)
          .ToArray());

      // This mirrors the fallback in the static constructor, so a reset gives the same panes as a
      // missing or rejected stored value.
      foreach (bool isLeftPane in new bool[] { true, false })
      {
        ReadOnlyCollection<DisplayField> result;

        if (isLeftPane)
        {
          // This takes the first six non-system fields. If fewer exist, the list is shorter than
          // MaxNumberOfGraphs.
          result =
            new ReadOnlyCollection<DisplayField>(
              DisplayFields.AllDisplayFieldsNoSystemFields
              .Take(MaxNumberOfGraphs)
              .ToArray());
        }
        else
        {
          // The right pane gets six NoneField entries, so no secondary series is plotted.
          result =
            new ReadOnlyCollection<DisplayField>(
              Enumerable.Range(0, MaxNumberOfGraphs).Select(i => DisplayFields.NoneField)
              .ToArray());
        }

        if (isLeftPane)
        {
          AppSettings.DataManagementLeftGraphFields = result;
        }
        else
        {
          AppSettings.DataManagementRightGraphFields = result;
        }
      }

      // The entry is looked up in the combo list so that the selected instance is one the combo
      // holds. If there is no match, NoneProfileField itself is used.
      int profileFieldIndex = ProfileDisplayFields.NoneProfileField.FieldIndex;
      DataManagementProfileField =
        ProfileDisplayFields.ProfileComboDisplayFields.FirstOrDefault(f => f.FieldIndex == profileFieldIndex) ??
        ProfileDisplayFields.NoneProfileField;

      // This marks that a reset happened in this session. The static constructor sets it back to
      // false.
      AppSettings.IsSetDefaultGraphicalAndTabularSettings = true;
      AppSettings.IsRestartRequired = true;
    }
    #endregion Methods

    #region Constructor

    /// <summary>
    /// Initializes the <see cref="AppSettings" /> class.
    /// </summary>
    static AppSettings()
    {
      // This comes from the globals and is not read from or written to the settings file.
      SelectedFilesFolder = GlobalConstants.MainApplicationSelectedFilesCache;

      PropertyBag settings;

      try
      {
        settings = PropertyBag.OpenExisting(PresentationConstants.SettingsPath);
      }
      catch (Exception ex)
      {
        // Only exceptions that GlobalUtilities.IsCommonException accepts fall back to an empty bag
        // of defaults. Any other exception is rethrown with its stack intact and stops the static
        // constructor, which leaves AppSettings unusable for the rest of the process.
        if (!GlobalUtilities.IsCommonException(ex))
        {
          throw;
        }

        // Settings need to be loaded, but the file does not exist.
        // Create an empty PropertyBag so that we get the default settings.
        settings = PropertyBag.DeserializeFromString("");
      }

      DownloadedFilesFolder = settings.GetString("DownloadedFilesFolder", null);
      
      // A blank or whitespace path is stored as null, so later comparisons and saves see null
      // rather than an empty string.
      if (String.IsNullOrWhiteSpace(DownloadedFilesFolder))
      {
        DownloadedFilesFolder = null;
      }

      // When the key is missing, null is passed through, and UnitsConfiguration decides what the
      // units become.
      _displayUnits = new UnitsConfiguration(settings.GetPropertyBag("DisplayUnitsAll", null));

      ConnectionMaxBaudRate = settings.GetInt32("ConnectionMaxBaudRate", 460800);
      // Clamps the rate to the range 9600 to 460800. A stored 921600 becomes 460800, and a stored
      // 4800 becomes 9600.
      if (ConnectionMaxBaudRate > 460800)
      {
        ConnectionMaxBaudRate = 460800;
      }
      else if (ConnectionMaxBaudRate < 9600)
      {
        ConnectionMaxBaudRate = 9600;
      }

      ScanBaudRatesBelow57600 = settings.GetEnum("ScanBaudRatesBelow57600", ScanBaudRatesBelow57600.Always);
      ProfileDataExport = settings.GetEnum("ProfileDataExport", ProfileDataExport.GoodCellsOnly);
      IsVerifySystemClockChecked = settings.GetBoolean("IsVerifySystemClockChecked", true);
      // The value is in minutes and defaults to 120. Unlike the baud rate, neither this nor
      // MaximumIdleTime is range-checked.
      MaximumTimeDifference = settings.GetDouble("MaximumTimeDifference", 120.0);
      IsVerifySiteMemoryChecked = settings.GetBoolean("IsVerifySiteMemoryChecked", true);
      MaximumIdleTime = settings.GetDouble("MaximumIdleTime", 30.0);
      IsCheckPressureCalibrationChecked = settings.GetBoolean("IsCheckPressureCalibrationChecked", true);

      MainWindowConfiguration = new WindowConfiguration(settings.GetPropertyBag("MainWindowConfiguration", null));

      ChannelShapeEditorImportFileFilterIndex = settings.GetInt32("ChannelShapeEditorImportFileFilterIndex", 0);
      CsvImportWizardUnitsIndex = settings.GetInt32("CsvImportWizardUnitsIndex", 0);
      CsvImportWizardIsPipeImport = settings.GetBoolean("CsvImportWizardIsPipeImport", false);
      SystemConfigurationBackground = settings.GetEnum("SystemConfigurationBackground", SystemConfigurationViewBackground.Image);
      

      DataManagementIsSampleNumberXAxis = settings.GetBoolean("DataManagementIsSampleNumberXAxis", false);
      DataManagementDisplayOrganization = settings.GetEnum("DataManagementDisplayOrganization", DataDisplayOrganization.ByFileName);

      // The stored list is padded with false and then cut to the current field count. For example,
      // with 40 fields a stored list of 35 hides the 5 newer fields, and a list of 45 loses its
      // last 5 entries. The per-field default is used only when the key is missing.
      DataManagementGridFieldsVisibility =
        new ReadOnlyCollection<bool>(
          settings.GetBooleanList("DataManagementGridFieldsVisibility",
            DisplayFields.AllDisplayFields.Select(f => 
              f == DisplayFields.SampleNumberField || f == DisplayFields.SampleTimeField  || 
              f.ShowInStatistics).ToArray())
          .Concat(Enumerable.Repeat(false, DisplayFields.AllDisplayFields.Count))
          .ToArray()
          .Take(DisplayFields.AllDisplayFields.Count)
          .ToArray());

      // A stored [true] becomes [true, false, false, false, false, false]. With no stored value,
      // the first two charts are shown.
      DataManagementChartVisibility =
        new ReadOnlyCollection<bool>(
          settings.GetBooleanList("DataManagementChartVisibility", new bool[] { true, true })
          .Concat(Enumerable.Repeat(false, MaxNumberOfGraphs))
          .ToArray()
          .Take(MaxNumberOfGraphs)
          .ToArray());

      // With no stored value this gives [89, 89, 0, 0, 0, 0]. Stored arrays are padded with zeros
      // and cut to six.
      DataManagementColorMapMaxColorIndex =
        new ReadOnlyCollection<int>(
          settings.GetIntArray("DataManagementColorMapMaxColorIndex", new int[] { 89, 89 })
          .Concat(Enumerable.Repeat(0, MaxNumberOfGraphs))
          .ToArray()
          .Take(MaxNumberOfGraphs)
          .ToArray());

      DataManagementColorMapMinColorIndex =
        new ReadOnlyCollection<int>(
          settings.GetIntArray("DataManagementColorMapMinColorIndex", new int[] { 8, 8 })
          .Concat(Enumerable.Repeat(0, MaxNumberOfGraphs))
          .ToArray()
          .Take(MaxNumberOfGraphs)
          .ToArray());

      // new int[2] is two zeros, so the default is six zeros.
      DataManagementColorMapBeamNumber =
        new ReadOnlyCollection<int>(
          settings.GetIntArray("DataManagementColorMapBeamNumber", new int[2])
          .Concat(Enumerable.Repeat(0, MaxNumberOfGraphs))
          .ToArray()
          .Take(MaxNumberOfGraphs)
          .ToArray());

      DataManagementColorLeftParameterIndex =
        new ReadOnlyCollection<int>(
          settings.GetIntArray("DataManagementColorLeftParameterIndex", new int[] { 22, 22 })
          .Concat(Enumerable.Repeat(0, MaxNumberOfGraphs))
          .ToArray()
          .Take(MaxNumberOfGraphs)
          .ToArray());

      DataManagementColorRightParameterIndex =
        new ReadOnlyCollection<int>(
          settings.GetIntArray("DataManagementColorRightParameterIndex", new int[] { 22, 22 })
          .Concat(Enumerable.Repeat(0, MaxNumberOfGraphs))
          .ToArray()
          .Take(MaxNumberOfGraphs)
          .ToArray());

      foreach (bool isLeftPane in new bool[] { true, false })
      {
        ReadOnlyCollection<DisplayField> result;

        try
        {
          // The catch covers the length check below and any PersistenceException raised while
          // reading the stored array. Unknown indices are dropped before the length check, so one
          // bad entry makes the whole pane fall back. For example, a stored [3, 5, 999, 7, 8, 9]
          // with no graph field 999 filters to five entries, which is below 6, so the defaults are
          // used.
          int[] fieldIndices = 
            settings.GetIntArray(String.Format("DataManagement{0}GraphFields", isLeftPane ? "Left" : "Right"))
              .Where(i => DisplayFields.GraphDisplayFields.Any(f => f.FieldIndex == i))
              .ToArray();

          // Only too few entries are rejected. An array longer than MaxNumberOfGraphs is kept at
          // its full length, not trimmed.
          if (fieldIndices.Length < MaxNumberOfGraphs)
          {
            throw new PersistenceException();
          }

          // First cannot fail here because the Where above kept only indices that match a graph
          // field. If two fields share an index, the first one wins.
          result = 
            new ReadOnlyCollection<DisplayField>(
              fieldIndices 
                .Select(i => DisplayFields.GraphDisplayFields.First(f => f.FieldIndex == i))
                .ToArray());
        }
        catch (PersistenceException)
        {
          if (isLeftPane)
          {
            result =
              new ReadOnlyCollection<DisplayField>(
                DisplayFields.AllDisplayFieldsNoSystemFields
                .Take(MaxNumberOfGraphs)
                .ToArray());
          }
          else
          {
            result =
              new ReadOnlyCollection<DisplayField>(
                Enumerable.Range(0, MaxNumberOfGraphs).Select(i => DisplayFields.NoneField)
                .ToArray());
          }
        }

        if (isLeftPane)
        {
          DataManagementLeftGraphFields = result;
        }
        else
        {
          DataManagementRightGraphFields = result;
        }
      }

      // An unknown stored index, or a missing key, falls back to the none field.
      int profileFieldIndex = settings.GetInt32("DataManagementProfileField", ProfileDisplayFields.NoneProfileField.FieldIndex);
      DataManagementProfileField =
        ProfileDisplayFields.ProfileComboDisplayFields.FirstOrDefault(f => f.FieldIndex == profileFieldIndex) ??
        ProfileDisplayFields.NoneProfileField;

      // This is reset to false on every load, so it is true only in the session in which
      // SetDefaultGraphicalAndTabularSettings ran.
      IsSetDefaultGraphicalAndTabularSettings = false;

      try
      {
        // Both a missing key and any failure while reading give a list with exactly one entry.
        PreviouslyOpenFiles = new ReadOnlyCollection<string>(settings.GetStringList("PreviouslyOpenFiles", new ReadOnlyCollection<string>(new[] { "" })));
      }
      catch (Exception)
      {
        PreviouslyOpenFiles = new ReadOnlyCollection<string>(new[] { "" });
      }

      // This value is not saved, so every session starts with false.
      LastDataViewWasDatabase = false;
    }

    #endregion Constructor

    #region Saving

    /// <summary>
    /// Saves this instance.
    /// 
    /// Note: Only one copy of Settings should exist at any given time, so 
    /// you must be careful to make sure no other changes are pending when you do a save.
    /// </summary>
    public static void Save()
    {
      // This builds a fresh bag, so only the keys written below survive in the file.
      // IsRestartRequired, LastFileSelected, LastDataViewWasDatabase,
      // IsSetDefaultGraphicalAndTabularSettings and SelectedFilesFolder are never persisted.
      PropertyBag settings = new PropertyBag();

      settings.AddValue("DisplayUnitsAll", _displayUnits.Serialize());
      settings.AddValue("DownloadedFilesFolder", DownloadedFilesFolder);
      settings.AddValue("ConnectionMaxBaudRate", ConnectionMaxBaudRate);
      settings.AddValue("ScanBaudRatesBelow57600", ScanBaudRatesBelow57600);
      settings.AddValue("ProfileDataExport", ProfileDataExport);
      settings.AddValue("IsVerifySystemClockChecked", IsVerifySystemClockChecked);
      settings.AddValue("MaximumTimeDifference", MaximumTimeDifference);
      settings.AddValue("IsVerifySiteMemoryChecked", IsVerifySiteMemoryChecked);
      settings.AddValue("MaximumIdleTime", MaximumIdleTime);
      settings.AddValue("IsCheckPressureCalibrationChecked", IsCheckPressureCalibrationChecked);

      settings.AddValue("MainWindowConfiguration", MainWindowConfiguration.Serialize());

      settings.AddValue("ChannelShapeEditorImportFileFilterIndex", ChannelShapeEditorImportFileFilterIndex);
      settings.AddValue("CsvImportWizardUnitsIndex", CsvImportWizardUnitsIndex);
      settings.AddValue("CsvImportWizardIsPipeImport", CsvImportWizardIsPipeImport);
      settings.AddValue("SystemConfigurationBackground", SystemConfigurationBackground);

      settings.AddValue("DataManagementIsSampleNumberXAxis", DataManagementIsSampleNumberXAxis);
      settings.AddValue("DataManagementDisplayOrganization", DataManagementDisplayOrganization);
      settings.AddValue("DataManagementGridFieldsVisibility", DataManagementGridFieldsVisibility);
      settings.AddValue("DataManagementChartVisibility", DataManagementChartVisibility);
      // Fields are stored by FieldIndex. Loading maps them back through GraphDisplayFields and
      // rejects any index it no longer knows.
      settings.AddValue("DataManagementLeftGraphFields", DataManagementLeftGraphFields.Select(f => f.FieldIndex).ToArray());
      settings.AddValue("DataManagementRightGraphFields", DataManagementRightGraphFields.Select(f => f.FieldIndex).ToArray());
      settings.AddValue("DataManagementProfileField", DataManagementProfileField.FieldIndex);
      settings.AddValue("DataManagementColorMapMaxColorIndex", DataManagementColorMapMaxColorIndex.ToArray());
      settings.AddValue("DataManagementColorMapMinColorIndex", DataManagementColorMapMinColorIndex.ToArray());
      settings.AddValue("DataManagementColorMapBeamNumber", DataManagementColorMapBeamNumber.ToArray());
      settings.AddValue("DataManagementColorLeftParameterIndex", DataManagementColorLeftParameterIndex.ToArray());
      settings.AddValue("DataManagementColorRightParameterIndex", DataManagementColorRightParameterIndex.ToArray());
      settings.AddValue("PreviouslyOpenFiles", PreviouslyOpenFiles);

      // The folder must exist before SaveToFile can create the file.
      GlobalUtilities.CreateFolderForFileIfNeeded(PresentationConstants.SettingsPath);

      settings.SaveToFile(PresentationConstants.SettingsPath);

      // The event is raised only after the file is written, so handlers that reread settings see
      // the new values. It is not raised if the write throws.
      NotifySettingsUpdated();
    }

    /// <summary>
    /// This event notifies other parts of the UI that a setting you may be interested in 
    /// has been updated.  This happens any time you call AppSettings.Save().  It does NOT
    /// copy the privately-held settings from one user interface to the other (which won't do
    /// anything anyway).
    /// </summary>
    public static event EventHandler SettingsUpdated;

    /// <summary>
    /// Notifies other parts of the UI that a setting you may be interested in 
    /// has been updated.  This happens any time you call AppSettings.Save().  It does NOT
    /// copy the privately-held settings from one user interface to the other (which won't do
    /// anything anyway).
    /// </summary>
    private static void NotifySettingsUpdated()
    {
      if (SettingsUpdated != null)
      {
        // Handlers receive Application.Current as the sender, not AppSettings.
        SettingsUpdated(Application.Current, new EventArgs());
      }
    }

    #endregion Saving

    #region Registry Settings

    /// <summary>
    /// Gets the registry setting. If the setting does not exist, defaultValue will be returned.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns>The value found, or the default value.</returns>
    public static string GetRegistrySetting(string path, string defaultValue)
    {
      // Everything before the last backslash becomes the key under HKEY_CURRENT_USER, and the rest
      // becomes the value name. For example, "A\\B" reads value B from the key at the prefix plus
      // A.
      path = "SOFTWARE\\TalteVan\\SL\\01\\" + path;

      int lastSlash = path.LastIndexOf('\\');
      string registryKey = path.Substring(lastSlash + 1);
      path = path.Substring(0, lastSlash);

      // The key is opened read-only. A missing key returns the default without creating anything.
      RegistryKey folderKey = Registry.CurrentUser.OpenSubKey(path);

      if (folderKey == null)
      {
        return defaultValue;
      }

      try
      {
        // A value of a non-string registry type, such as a DWORD, is treated as absent and gives
        // the default.
        string result = folderKey.GetValue(registryKey) as string;

        return result == null ? defaultValue : result;
      }
      finally
      {
        // The key is closed even if the read throws.
        folderKey.Close();
      }
    }

    /// <summary>
    /// Sets the registry setting.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="registryValue">The registry value.</param>
    public static void SetRegistrySetting(string path, string registryValue)
    {
      // The path is split exactly as in GetRegistrySetting, so the same path string reads and
      // writes the same value.
      path = "SOFTWARE\\TalteVan\\SL\\01\\" + path;

      int lastSlash = path.LastIndexOf('\\');
      string registryKey = path.Substring(lastSlash + 1);
      path = path.Substring(0, lastSlash);

      // The key is opened writable, and created if it does not exist yet.
      RegistryKey folderKey = Registry.CurrentUser.OpenSubKey(path, true);

      if (folderKey == null)
      {
        folderKey = Registry.CurrentUser.CreateSubKey(path);
        if (folderKey == null)
        {
          throw new System.Security.Authentication.InvalidCredentialException("Cannot save setting to registry.");
        }
      }

      // A string value is written as REG_SZ. A null registryValue makes SetValue throw
      // ArgumentNullException.
      folderKey.SetValue(registryKey, registryValue);
      folderKey.Close();
    }

    /// <summary>
    /// Sets the languge file.
    /// </summary>
    /// <param name="languageFile">The languge file.</param>
    public static void SetLanguageFile(string languageFile)
    {
      SetRegistrySetting("LanguageFile", languageFile);
      // The new language takes effect only after a restart.
      IsRestartRequired = true;
    }

    #endregion Registry Settings
  }
}
