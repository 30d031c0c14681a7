using System;
using System.Windows;
using Talrarel.BusinessLogic.Devices;

namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// One sample of a selected file as the grid, the charts and the exports show it. Field values
    /// are in base units; a field that was not read gives NaN.
    /// </summary>
    public struct DisplaySample
    {
        private readonly DisplayFileData _fileData;

        internal DisplaySample(DisplayFileData fileData, int sampleIndex)
            : this()
        {
            _fileData = fileData;
            SampleIndex = sampleIndex;
        }

        /// <summary>
        /// The index of the sample in its file.
        /// </summary>
        public int SampleIndex { get; private set; }

        public DeviceFileData DeviceFileData
        {
            get { return _fileData.DeviceFileData; }
        }

        /// <summary>
        /// The name of the sample's file, without its extension.
        /// </summary>
        public string FileName
        {
            get { return _fileData.FileName; }
        }

        public int SampleNumber
        {
            get { return _fileData.DeviceFileData.SampleNumber[SampleIndex]; }
        }

        public DateTime SampleTime
        {
            get { return _fileData.DeviceFileData.SampleTime[SampleIndex]; }
        }

        public bool IsLastSampleInFile
        {
            get { return SampleIndex == _fileData.SampleCount - 1; }
        }

        /// <summary>
        /// The speed of each cell (X) at its depth (Y); null unless a chart shows cell speeds.
        /// </summary>
        public Point[] Speed
        {
            get { return _fileData.Speed == null ? null : _fileData.Speed[SampleIndex]; }
        }

        /// <summary>
        /// The direction of each cell in degrees (X) at its depth (Y); null unless a chart shows
        /// cell directions.
        /// </summary>
        public Point[] Direction
        {
            get { return _fileData.Direction == null ? null : _fileData.Direction[SampleIndex]; }
        }

        /// <summary>
        /// Per beam, the SNR of each cell (X) at its depth (Y); null unless a chart shows it.
        /// </summary>
        public Point[][] Snr
        {
            get { return _fileData.Snr == null ? null : _fileData.Snr[SampleIndex]; }
        }

        /// <summary>
        /// Per beam, the amplitude of each cell (X) at its depth (Y); null unless a chart shows it.
        /// </summary>
        public Point[][] Amp
        {
            get { return _fileData.Amp == null ? null : _fileData.Amp[SampleIndex]; }
        }

        /// <summary>
        /// The value of one element of a field (by FieldIndex) in base units; NaN when the field was
        /// not read.
        /// </summary>
        public double this[int fieldIndex, int elementIndex]
        {
            get
            {
                var values = _fileData.FieldValues[fieldIndex];
                return values == null ? double.NaN : values[SampleIndex, elementIndex];
            }
        }
    }
}
