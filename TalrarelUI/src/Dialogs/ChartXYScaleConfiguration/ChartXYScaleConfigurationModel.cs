/*
 * Holds two min/max pairs of bounds, formatted to three decimals, plus one auto-scale flag per
 * axis for a chart scale dialog, and checks each pair as a unit. Every bound is a ValidatedDouble
 * whose change callback is its pair's check. That check writes one shared error message onto both
 * bounds of the pair. CheckIsValid reads each bound's IsValid flag. Each flag raises a
 * property-change notice only when its value actually changes.
 */
namespace Talrarel.UI.Dialogs.ChartXYScaleConfiguration
{
    using System;

    using global::Talrarel.Framework.Ioc;
    using global::Talrarel.Framework.UI;
    using global::Talrarel.Globals.Localization;
    using global::Talrarel.UI.Utilities.Validation;

    /// <summary>
    /// Holds two min/max pairs and their auto-scale flags. In the dialog, the row labelled X axis
    /// edits the Yaxis values with the AutoScaleZAxis flag, and the row labelled Y axis edits the
    /// Zaxis values with the AutoScaleYAxis flag.
    /// </summary>
    public sealed class ChartXYScaleConfigurationModel : ControlModelBase
    {
        #region Constructors

        /// <summary>
        /// The arguments cross over by name: xAxisMinimum and xAxisMaximum fill the Yaxis bounds,
        /// the y pair fills the Zaxis bounds, xAutoScale sets AutoScaleZAxis and yAutoScale sets
        /// AutoScaleYAxis.
        /// </summary>
        public ChartXYScaleConfigurationModel(IResolver resolver, double xAxisMinimum, double xAxisMaximum, double yAxisMinimum, double yAxisMaximum, bool xAutoScale, bool yAutoScale)
            : base(resolver)
        {
            // The bounds are created with their pair callbacks before any value is assigned, so
            // the checks are attached when the starting values go in.
            ZaxisMinimum = new ValidatedDouble("F3", false, null, null, ZaxisChanged);
            ZaxisMaximum = new ValidatedDouble("F3", false, null, null, ZaxisChanged);
            YaxisMinimum = new ValidatedDouble("F3", false, null, null, YaxisChanged);
            YaxisMaximum = new ValidatedDouble("F3", false, null, null, YaxisChanged);

            this.ZaxisMinimum.Value = yAxisMinimum;
            this.ZaxisMaximum.Value = yAxisMaximum;
            this.YaxisMinimum.Value = xAxisMinimum;
            this.YaxisMaximum.Value = xAxisMaximum;
            // The flags are set through their backing fields, so no property-change notice is
            // raised during construction.
            this._autoScaleYAxis = yAutoScale;
            this._autoScaleZAxis = xAutoScale;
        }

        #endregion //Constructors

        #region CommandProperties

        public ValidatedDouble ZaxisMinimum { get; set; }

        public ValidatedDouble ZaxisMaximum { get; set; }

        public ValidatedDouble YaxisMinimum { get; set; }

        public ValidatedDouble YaxisMaximum { get; set; }

        private bool _autoScaleYAxis;
        public bool AutoScaleYAxis
        {
            get
            {
                return this._autoScaleYAxis;
            }
            set
            {
                // Assigning the current value returns early, so bindings get no notice for a
                // no-op.
                if (value == _autoScaleYAxis) return;
                _autoScaleYAxis = value;
                NotifyPropertyChanged("AutoScaleYAxis");
            }
        }

        private bool _autoScaleZAxis;
        public bool AutoScaleZAxis
        {
            get
            {
                return this._autoScaleZAxis;
            }
            set
            {
                if (value == _autoScaleZAxis) return;
                _autoScaleZAxis = value;
                NotifyPropertyChanged("AutoScaleZAxis");
            }
        }

        #endregion //CommandProperties

        #region Event Handlers

        /// <summary>
        /// validate the Z axes
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void ZaxisChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            // Start with no error
            string message = null;

            // Update the error condition based on min/max validation
            if (this.ZaxisMinimum.IsValidStandalone && this.ZaxisMaximum.IsValidStandalone)
            {
                // When both bounds hold numbers, equal bounds count as an error too, so min 5 with
                // max 5 fails just as min 6 with max 5 does.
                if (!Double.IsNaN(this.ZaxisMinimum.Value) && !Double.IsNaN(this.ZaxisMaximum.Value))
                {
                    if (this.ZaxisMinimum.Value >= this.ZaxisMaximum.Value)
                    {
                        message = Lang.ChartXYScaleConfiguration_ScaleConfigurationError;
                    }
                }
                else if (!Double.IsNaN(ZaxisMinimum.Value) && Double.IsNaN(ZaxisMaximum.Value))
                {
                    // When only one side is NaN, the pair gets one of the two missing-value
                    // messages, picked by which side is NaN.
                    message = Lang.ChartXYScaleConfiguration_MinimumValueMissing;
                }
                else if (Double.IsNaN(ZaxisMinimum.Value) && !Double.IsNaN(ZaxisMaximum.Value))
                {
                    message = Lang.ChartXYScaleConfiguration_MaximumValueMissing;
                }
            }

            // Both bounds get the same message, and null clears it. The pair message is cleared
            // when either bound fails its own standalone check or when both bounds are NaN.
            this.ZaxisMinimum.SetGlobalErrorMessage(message);
            this.ZaxisMaximum.SetGlobalErrorMessage(message);
        }

        /// <summary>
        /// validate the Y axes
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void YaxisChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            // Start with no error
            string message = null;

            // Update the error condition based on min/max validation
            if (this.YaxisMinimum.IsValidStandalone && this.YaxisMaximum.IsValidStandalone)
            {
                // The Y pair follows the same rule as the Z pair: min 0 with max 0 sets the range
                // message, while min 0 with max 1 sets none.
                if (!Double.IsNaN(this.YaxisMinimum.Value) && !Double.IsNaN(this.YaxisMaximum.Value))
                {
                    if (this.YaxisMinimum.Value >= this.YaxisMaximum.Value)
                    {
                        message = Lang.ChartXYScaleConfiguration_ScaleConfigurationError;
                    }
                }
                else if (!Double.IsNaN(YaxisMinimum.Value) && Double.IsNaN(YaxisMaximum.Value))
                {
                    message = Lang.ChartXYScaleConfiguration_MinimumValueMissing;
                }
                else if (Double.IsNaN(YaxisMinimum.Value) && !Double.IsNaN(YaxisMaximum.Value))
                {
                    message = Lang.ChartXYScaleConfiguration_MaximumValueMissing;
                }
            }

            this.YaxisMinimum.SetGlobalErrorMessage(message);
            this.YaxisMaximum.SetGlobalErrorMessage(message);
        }

        #endregion //Event Handlers

        #region Methods

        /// <summary>
        /// Returns false at the first of the four bounds, Z then Y, whose IsValid is false, and
        /// true only when all four pass.
        /// </summary>
        public bool CheckIsValid()
        {
            if (!this.ZaxisMinimum.IsValid)
            {
                return false;
            }

            if (!this.ZaxisMaximum.IsValid)
            {
                return false;
            }

            if (!this.YaxisMinimum.IsValid)
            {
                return false;
            }

            if (!this.YaxisMaximum.IsValid)
            {
                return false;
            }

            return true;
        }

        #endregion //Methods
    }
}
