/*
 * Holds one profile sample ready for charting: its identifiers, the per-element point series, the
 * good-cell counts and the device configuration. The constructor stores these values, then scans
 * the series to get the depth and value extremes and the display range. Every property has a
 * private setter, so nothing changes after construction. Point.X holds the measured value and
 * Point.Y the cell depth, which is how the profile graph reads them.
 */
namespace Talrarel.UI.Views.DataManagement
{
    using System;
    using System.Linq;
    using System.Windows;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Globals;

    public class ProfileDataModel
    {
        public ProfileDataModel(
            int sampleIndex, int sampleNumber, DateTime sampleTime, ProfileDisplayField field,
            double depth, double cellEnd, Point[][] data, ushort[] goodCells, DeviceConfiguration deviceConfiguration)
        {
            SampleIndex = sampleIndex;
            SampleNumber = sampleNumber;
            SampleTime = sampleTime;
            Depth = depth;
            CellEnd = cellEnd;

            Field = field;
            Data = data;
            GoodCells = goodCells;

            // Null series are skipped. Min and Max over nullable doubles ignore nulls and return
            // null for an empty input. So if every series is null or empty, these four bounds are
            // null and no exception is raised.
            CellDepthMin = Data.Where(a => a != null).Min(a => a.Min(p => (double?)p.Y));
            CellDepthMax = Data.Where(a => a != null).Max(a => a.Max(p => (double?)p.Y));
            // Values that NaNDoubleToNullDouble turns into null drop out of the minimum and
            // maximum.
            ValueMin = Data.Where(a => a != null).Min(a => a.Min(p => p.X.NaNDoubleToNullDouble()));
            ValueMax = Data.Where(a => a != null).Max(a => a.Max(p => p.X.NaNDoubleToNullDouble()));

            //The range of the device is the depth of the last cell
            Range = Data[0].Last().Y;

            //Lowcut cells will sometimes have the same value as the last good cell.  The range should
            //not include those cells in the range calculation.
            for (var i = Data[0].Length - 1; i > 0; i--)
            {
                // The loop runs from the last cell down to index 1 and overwrites Range at each
                // NaN or infinite value. So Range ends as the depth of the lowest-index bad cell
                // after index 0, or stays at the last cell's depth if there is none. For example,
                // with X values [1, 2, NaN, NaN] and depths [0.1, 0.2, 0.3, 0.4], Range becomes
                // 0.3. Data[0] must be non-null and non-empty, or Last() above throws.
                var measurement = Data[0].ElementAt(i);
                
                if (GlobalUtilities.IsNaNOrInfinity(measurement.X))
                {
                    Range = Data[0].ElementAt(i).Y;
                }
            }

            DeviceConfiguration = deviceConfiguration;
        }

        public int SampleIndex { get; private set; }
        public int SampleNumber { get; private set; }
        public DateTime SampleTime { get; private set; }
        public double Depth { get; private set; }
        public double Range { get; private set; }
        public double CellEnd { get; private set; }
        public ProfileDisplayField Field { get; private set; }
        public Point[][] Data { get; private set; }
        public ushort[] GoodCells { get; private set; }
        public double? CellDepthMin { get; private set; }
        public double? CellDepthMax { get; private set; }
        public double? ValueMin { get; private set; }
        public double? ValueMax { get; private set; }
        public DeviceConfiguration DeviceConfiguration { get; private set; }
    }
}
