namespace Talrarel.UI.Views.DataManagement
{
    using System;
    using System.Data;
    using System.Globalization;
    using System.Windows;

    using Talrarel.Globals.Localization;

    /// <summary>
    /// Shows the statistics of one file: per field the mean, standard deviation, minimum and
    /// maximum, and per volume field the volume at the start and end of the range and the volume
    /// delivered.
    /// </summary>
    public partial class StatisticsView : Window
    {
        /// <param name="fieldStatistics">Rows of FieldName, Mean, StandardDeviation, Minimum,
        /// Maximum.</param>
        /// <param name="volumeStatistics">Rows of VolumeName, VolumeAtStart, VolumeAtEnd,
        /// VolumeDelivered.</param>
        /// <param name="fileName">The data file's name.</param>
        /// <param name="filePath">The data file's path.</param>
        /// <param name="statisticsRange">Whether the statistics cover the full file or a subset.</param>
        /// <param name="firstSample">The first sample used.</param>
        /// <param name="lastSample">The last sample used.</param>
        public StatisticsView(DataTable fieldStatistics, DataTable volumeStatistics, string fileName, string filePath,
            string statisticsRange, string firstSample, string lastSample)
        {
            InitializeComponent();

            _generatedText.Text = Lang.StatisticsView_StatisticalanalysisGenerated + " " + DateTime.Now.ToString(CultureInfo.CurrentCulture);
            _fileNameText.Text = Lang.StatisticsView_IqDataFile + ": " + fileName;
            _filePathText.Text = filePath;
            _statisticsRangeText.Text = statisticsRange;
            _firstSampleText.Text = firstSample;
            _lastSampleText.Text = lastSample;

            _fieldStatisticsGrid.ItemsSource = fieldStatistics.DefaultView;
            // The volume table is shown only when the file's volume fields were among those used.
            _volumeStatisticsGrid.ItemsSource = volumeStatistics.DefaultView;
            _volumeStatisticsGrid.Visibility = volumeStatistics.Rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
