using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Framework.Units;
using Talrarel.Globals;
using Talrarel.Globals.Localization;

namespace Talrarel.UI
{
    /// <summary>
    /// Helpers shared by the views and dialogs.
    /// </summary>
    public static class UiUtilities
    {
        /// <summary>
        /// The part of a base unit that values are shown to, and a tenth of a base unit as the
        /// smallest span a graph shows (0.1 K for temperatures, 0.1 m for depths).
        /// </summary>
        private const double DisplayResolutionInBaseUnits = 0.001;
        private const double MinimumGraphSpanInBaseUnits = 0.1;

        /// <summary>
        /// Lets the dispatcher run the work waiting at any priority down to Background (layout,
        /// render, input) before returning, so that a long operation on the UI thread keeps the
        /// window drawn and its progress shown.
        /// </summary>
        public static void DoEvents()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new DispatcherOperationCallback(state =>
                    {
                        ((DispatcherFrame)state).Continue = false;
                        return null;
                    }),
                frame);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// The number format of values shown in the unit: enough decimals for a thousandth of the
        /// base unit, e.g. "F3" for meters, "F1" for centimeters, "F0" for millimeters. A value
        /// without a unit is shown like a base-unit value.
        /// </summary>
        public static string GetDisplayStringFormat(IUnitOfMeasurement unit)
        {
            var resolution = unit == null ? DisplayResolutionInBaseUnits : SpanInUnit(unit, DisplayResolutionInBaseUnits);
            var decimals = Math.Max(0, (int)Math.Ceiling(-Math.Log10(resolution) - 1e-9));
            return "F" + decimals.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The smallest span, in the unit, that a graph axis shows, so that a constant value still
        /// draws as a line inside the chart.
        /// </summary>
        public static double GetDisplayMinimumGraphSpan(IUnitOfMeasurement unit)
        {
            return unit == null ? MinimumGraphSpanInBaseUnits : SpanInUnit(unit, MinimumGraphSpanInBaseUnits);
        }

        /// <summary>
        /// Black text on light backgrounds, white text on dark ones.
        /// </summary>
        public static Color GetForegroundColor(Color background)
        {
            var luminance = (0.299 * background.R) + (0.587 * background.G) + (0.114 * background.B);
            return luminance > 128 ? Colors.Black : Colors.White;
        }

        /// <summary>
        /// Asks for a file name and saves the system configuration to it as a
        /// .taltevan_system_config file.
        /// </summary>
        public static void SaveDeviceConfiguration(Window owner, DeviceConfiguration deviceConfiguration)
        {
            try
            {
                var dialog = new SaveFileDialog { Filter = Lang.Common_SystemConfigurationFile + " (*.taltevan_system_config)|*.taltevan_system_config" };
                if (!(dialog.ShowDialog(owner) ?? false))
                {
                    return;
                }

                deviceConfiguration.SaveToFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                if (!owner.HandleCommonExceptionTypes(ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// A span of base units expressed in the unit (offsets such as those of temperature units
        /// cancel out).
        /// </summary>
        private static double SpanInUnit(IUnitOfMeasurement unit, double spanInBaseUnits)
        {
            return Math.Abs(unit.ConvertFromBaseUnit(spanInBaseUnits) - unit.ConvertFromBaseUnit(0.0));
        }
    }
}
