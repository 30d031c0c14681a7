using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Talrarel.Framework.UI.Collections;
using Talrarel.Globals;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// The samples of the selected files that have been read, in file order and in time order,
    /// with the ranges of their values that the charts scale to. Files still being read are left
    /// out; the view model builds a new data set when one is read.
    /// </summary>
    public sealed class DisplayDataSet
    {
        public DisplayDataSet(NotifyItemsChangedObservableCollection<FileModel> selectedFiles)
        {
            var files = selectedFiles.Where(f => f.DisplayFileData != null).ToArray();
            Files = new ReadOnlyCollection<FileModel>(files);

            var fileData = files.Select(f => f.DisplayFileData).ToArray();
            SamplesOrderedByFile = new ReadOnlyCollection<DisplaySample>(
                fileData.SelectMany(d => Enumerable.Range(0, d.SampleCount).Select(i => new DisplaySample(d, i))).ToArray());
            // OrderBy is stable, so samples with the same time keep their file order.
            SamplesOrderedByTime = new ReadOnlyCollection<DisplaySample>(SamplesOrderedByFile.OrderBy(s => s.SampleTime).ToArray());

            if (SamplesOrderedByFile.Count > 0)
            {
                SampleNumberMin = SamplesOrderedByFile.Min(s => s.SampleNumber);
                SampleNumberMax = SamplesOrderedByFile.Max(s => s.SampleNumber);
                SampleTimeMin = SamplesOrderedByTime[0].SampleTime;
                SampleTimeMax = SamplesOrderedByTime[SamplesOrderedByTime.Count - 1].SampleTime;
            }

            // Each field's range covers every element of every sample; NaN values are skipped, and
            // a field without values has no range.
            var fieldCount = DisplayFields.AllDisplayFieldsNoSystemFields.Count;
            FieldMin = new double?[fieldCount];
            FieldMax = new double?[fieldCount];
            for (int fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
            {
                var values = fileData.Where(d => d.FieldValues[fieldIndex] != null).SelectMany(d => d.FieldValues[fieldIndex].Cast<double>()).ToArray();
                FieldMin[fieldIndex] = values.Min(v => v.NaNDoubleToNullDouble());
                FieldMax[fieldIndex] = values.Max(v => v.NaNDoubleToNullDouble());
            }

            var speeds = fileData.Where(d => d.Speed != null).SelectMany(d => d.Speed).SelectMany(p => p).ToArray();
            SpeedMin = speeds.Min(p => p.X.NaNDoubleToNullDouble());
            SpeedMax = speeds.Max(p => p.X.NaNDoubleToNullDouble());

            var directions = fileData.Where(d => d.Direction != null).SelectMany(d => d.Direction).SelectMany(p => p).ToArray();
            DirectionMin = directions.Min(p => p.X.NaNDoubleToNullDouble());
            DirectionMax = directions.Max(p => p.X.NaNDoubleToNullDouble());

            var snrs = GetBeamValues(fileData.Where(d => d.Snr != null).SelectMany(d => d.Snr));
            SnrMin = snrs.Min(p => p.X.NaNDoubleToNullDouble());
            SnrMax = snrs.Max(p => p.X.NaNDoubleToNullDouble());

            var amps = GetBeamValues(fileData.Where(d => d.Amp != null).SelectMany(d => d.Amp));
            AmpMin = amps.Min(p => p.X.NaNDoubleToNullDouble());
            AmpMax = amps.Max(p => p.X.NaNDoubleToNullDouble());

            // The colour maps show depths down to the farthest cell end of the files.
            MaxDepthRange = fileData.Max(d => d.DeviceFileData.MaxCellEnd);
        }

        /// <summary>
        /// The selected files whose samples are in this data set, in selection order.
        /// </summary>
        public IList<FileModel> Files { get; private set; }

        public IList<DisplaySample> SamplesOrderedByFile { get; private set; }

        public IList<DisplaySample> SamplesOrderedByTime { get; private set; }

        public int? SampleNumberMin { get; private set; }

        public int? SampleNumberMax { get; private set; }

        public DateTime? SampleTimeMin { get; private set; }

        public DateTime? SampleTimeMax { get; private set; }

        /// <summary>
        /// Per FieldIndex, the smallest value in base units; null when there is none.
        /// </summary>
        public double?[] FieldMin { get; private set; }

        public double?[] FieldMax { get; private set; }

        public double? SpeedMin { get; private set; }

        public double? SpeedMax { get; private set; }

        public double? DirectionMin { get; private set; }

        public double? DirectionMax { get; private set; }

        public double? SnrMin { get; private set; }

        public double? SnrMax { get; private set; }

        public double? AmpMin { get; private set; }

        public double? AmpMax { get; private set; }

        /// <summary>
        /// The farthest cell end of the files in meters; null when no file records one.
        /// </summary>
        public double? MaxDepthRange { get; private set; }

        /// <summary>
        /// The cell values of the first two beams, those that the colour maps draw.
        /// </summary>
        private static Point[] GetBeamValues(IEnumerable<Point[][]> beamProfiles)
        {
            return beamProfiles.SelectMany(beams => beams.Take(2).Where(b => b != null).SelectMany(b => b)).ToArray();
        }
    }
}
