using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.Units;
using Talrarel.Globals;
using Talrarel.Globals.Persistence;

namespace Talrarel.UI
{
    /// <summary>
    /// Values that the whole user interface shares: the settings file, the display units chosen in
    /// the settings and the formats and colours that go with them.
    /// </summary>
    public static class PresentationConstants
    {
        #region Constructor

        /// <summary>
        /// Reads the display units from the settings file once. A change of units is saved by
        /// AppSettings and takes effect when the application starts again.
        /// </summary>
        static PresentationConstants()
        {
            PropertyBag displayUnits = null;

            try
            {
                displayUnits = PropertyBag.OpenExisting(SettingsPath).GetPropertyBag("DisplayUnitsAll", null);
            }
            catch (Exception ex)
            {
                // A missing or unreadable settings file gives the base units, as AppSettings does.
                if (!GlobalUtilities.IsCommonException(ex))
                {
                    throw;
                }
            }

            DisplayUnits = new UnitsConfiguration(displayUnits);
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// The file that holds the application settings.
        /// </summary>
        public static readonly string SettingsPath = Path.Combine(GlobalConstants.MainApplicationDataFolder, "Settings.dat");

        /// <summary>
        /// The units in which values are shown.
        /// </summary>
        public static UnitsConfiguration DisplayUnits { get; private set; }

        public static IUnitOfMeasurement LengthUnit
        {
            get { return DisplayUnits.DepthUnits; }
        }

        public static IUnitOfMeasurement VelocityUnit
        {
            get { return DisplayUnits.VelocityUnits; }
        }

        public static IUnitOfMeasurement FlowUnit
        {
            get { return DisplayUnits.FlowUnits; }
        }

        public static IUnitOfMeasurement VolumeUnit
        {
            get { return DisplayUnits.VolumeUnits; }
        }

        public static IUnitOfMeasurement AreaUnit
        {
            get { return DisplayUnits.AreaUnits; }
        }

        public static string LengthUnitAbbreviation
        {
            get { return LengthUnit.Abbreviation; }
        }

        public static string VelocityUnitAbbreviation
        {
            get { return VelocityUnit.Abbreviation; }
        }

        /// <summary>
        /// The number format of lengths in the display unit.
        /// </summary>
        public static string LengthUnitStringFormat
        {
            get { return UiUtilities.GetDisplayStringFormat(LengthUnit); }
        }

        /// <summary>
        /// One colour per beam, by beam index: beam 1, beam 2, beam 3, beam 4 and the vertical beam.
        /// </summary>
        public static IList<Color> BeamColors
        {
            get { return Palette.BeamColors; }
        }

        /// <summary>
        /// The colours of the elements of a multi-element value (beams, velocity components), used
        /// in turn.
        /// </summary>
        public static IList<Color> ChartElementColors
        {
            get { return Palette.ChartElementColors; }
        }

        #endregion Properties

        #region Palette

        /// <summary>
        /// The colour lists, made on first use of a colour, so that the display units and formats
        /// do not need the WPF colour types.
        /// </summary>
        private static class Palette
        {
            internal static readonly IList<Color> BeamColors = new ReadOnlyCollection<Color>(new[]
                {
                    Colors.Red, Colors.Blue, Colors.Green, Colors.DarkOrange, Colors.Black
                });

            internal static readonly IList<Color> ChartElementColors = new ReadOnlyCollection<Color>(new[]
                {
                    Colors.Blue, Colors.Red, Colors.Green, Colors.DarkOrange, Colors.Purple, Colors.Brown, Colors.Magenta, Colors.Teal
                });
        }

        #endregion Palette
    }
}
