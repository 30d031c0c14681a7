/*
 * Prepares editable Y and Z bounds for the left and right chart series, plus color and beam
 * choices, from a chart model, and checks each min/max pair. The constructor first raises the
 * chart model's auto maximum wherever an auto pair is 0 and 0. It then fills each bound from the
 * explicit value if one exists, or from the auto value otherwise, and copies colors, color indices
 * and the beam number. Four pair callbacks put a shared error on both bounds of their pair.
 * CheckIsValid reads the eight bounds' IsValid flags.
 */
namespace Talrarel.UI.Dialogs.ChartYScaleConfiguration
{
    using System;
    using System.Drawing;
    using global::Talrarel.Framework.Ioc;
    using global::Talrarel.Framework.UI;
    using global::Talrarel.Globals.Localization;
    using global::Talrarel.UI.Utilities.Validation;
    using global::Talrarel.UI.Views.DataManagement;

    public sealed class ChartYScaleConfigurationDialogModel : ControlModelBase
    {
        #region Constructors

        public ChartYScaleConfigurationDialogModel(IResolver resolver, DataChartModel dataChartModel)
            : base(resolver)
        {
            // Each pair shares one callback, so a change to either bound rechecks the pair; all
            // eight bounds get the same "F3" format.
            LeftYMin = new ValidatedDouble("F3", false, null, null, LeftYMinMaxChanged);
            LeftYMax = new ValidatedDouble("F3", false, null, null, LeftYMinMaxChanged);
            LeftZMin = new ValidatedDouble("F3", false, null, null, LeftZMinMaxChanged);
            LeftZMax = new ValidatedDouble("F3", false, null, null, LeftZMinMaxChanged);
            RightYMin = new ValidatedDouble("F3", false, null, null, RightYMinMaxChanged);
            RightYMax = new ValidatedDouble("F3", false, null, null, RightYMinMaxChanged);
            RightZMin = new ValidatedDouble("F3", false, null, null, RightZMinMaxChanged);
            RightZMax = new ValidatedDouble("F3", false, null, null, RightZMinMaxChanged);
            
            // If the auto min/max are all 0 (which they would be the first time through), lets set them to something other than zero
            // Otherwise we will be using 0 as the min/max, which means nothing would be plotted on the chart
            if (dataChartModel.LeftYAutoMin == 0 && dataChartModel.LeftYAutoMax == 0)
            {
                // Only the maximum is raised, so an unset left Y auto range becomes 0 to 1; the
                // right Y pair below gets the same value.
                dataChartModel.LeftYAutoMax = 1;
            }
            if (dataChartModel.LeftZAutoMin == 0 && dataChartModel.LeftZAutoMax == 0)
            {
                // Z pairs are raised to 10 instead, so an unset Z auto range becomes 0 to 10. A
                // pair with only one side at zero, such as 0 and 5, is left unchanged.
                dataChartModel.LeftZAutoMax = 10;
            }
            if (dataChartModel.RightYAutoMin == 0 && dataChartModel.RightYAutoMax == 0)
            {
                dataChartModel.RightYAutoMax = 1;
            }
            if (dataChartModel.RightZAutoMin == 0 && dataChartModel.RightZAutoMax == 0)
            {
                dataChartModel.RightZAutoMax = 10;
            }


            // An explicit bound wins over the auto one. With LeftYMin null and LeftYAutoMin 0, the
            // field starts at 0; with LeftYMin set to 2, it starts at 2 whatever the auto value
            // is. Because of the seeding above, a pair with no explicit bounds never starts at 0
            // and 0.
            LeftYMin.Value = dataChartModel.LeftYMin != null ? dataChartModel.LeftYMin.GetValueOrDefault() : dataChartModel.LeftYAutoMin;
            LeftYMax.Value = dataChartModel.LeftYMax != null ? dataChartModel.LeftYMax.GetValueOrDefault() : dataChartModel.LeftYAutoMax;
            LeftZMin.Value = dataChartModel.LeftZMin != null ? dataChartModel.LeftZMin.GetValueOrDefault() : dataChartModel.LeftZAutoMin;
            LeftZMax.Value = dataChartModel.LeftZMax != null ? dataChartModel.LeftZMax.GetValueOrDefault() : dataChartModel.LeftZAutoMax;
            RightYMin.Value = dataChartModel.RightYMin != null ? dataChartModel.RightYMin.GetValueOrDefault() : dataChartModel.RightYAutoMin;
            RightYMax.Value = dataChartModel.RightYMax != null ? dataChartModel.RightYMax.GetValueOrDefault() : dataChartModel.RightYAutoMax;
            RightZMin.Value = dataChartModel.RightZMin != null ? dataChartModel.RightZMin.GetValueOrDefault() : dataChartModel.RightZAutoMin;
            RightZMax.Value = dataChartModel.RightZMax != null ? dataChartModel.RightZMax.GetValueOrDefault() : dataChartModel.RightZAutoMax;

            // The color and beam settings are copied so the dialog starts from the chart's current
            // choices.
            this.ColorMapMinColor = dataChartModel.ColorMapMinColor;
            this.ColorMapMaxColor = dataChartModel.ColorMapMaxColor;
            this.ColorMapMaxColorIndex = dataChartModel.ColorMapMaxColorIndex;
            this.ColorMapMinColorIndex = dataChartModel.ColorMapMinColorIndex;
            this.LeftLineColor = dataChartModel.ColorLeftParameter;
            this.RightLineColor = dataChartModel.ColorRightParameter;
            this.LeftLineIndex = dataChartModel.ColorLeftIndex;
            this.RightLineIndex = dataChartModel.ColorRightIndex;
            this.BeamNumber = dataChartModel.BeamNumber;
            // Kept for the dialog's selection handlers, which write color and beam choices back
            // through it.
            DataChartModel = dataChartModel;

        }

        #endregion

        #region Properties

        public DataChartModel DataChartModel { get; private set; }

        /// <summary>
        /// The bound properties have private setters, so bindings can edit their values but cannot
        /// replace the objects that carry the pair callbacks.
        /// </summary>
        public ValidatedDouble LeftYMin { get; private set; }

        public ValidatedDouble LeftYMax { get; private set; }

        public ValidatedDouble LeftZMin { get; private set; }

        public ValidatedDouble LeftZMax { get; private set; }

        public ValidatedDouble RightYMin { get; private set; }

        public ValidatedDouble RightYMax { get; private set; }

        public ValidatedDouble RightZMin { get; private set; }

        public ValidatedDouble RightZMax { get; private set; }

        /// <summary>
        /// These System.Drawing colors are only read from the chart model here; the dialog computes
        /// the colors it writes back from the index properties.
        /// </summary>
        public Color ColorMapMaxColor { get; set; }

        public Color ColorMapMinColor { get; set; }

        public int ColorMapMaxColorIndex { get; set; }

        public int ColorMapMinColorIndex { get; set; }

        public int BeamNumber { get; set; }

        public Color LeftLineColor { get; set; }

        public Color RightLineColor { get; set; }

        /// <summary>
        /// The line indices may be negative; the dialog maps a negative index to 0 before writing
        /// it to the chart model.
        /// </summary>
        public int LeftLineIndex { get; set; }

        public int RightLineIndex { get; set; }

        #endregion //Properties

        #region Event Handlers

        /// <summary>
        /// validate the left yaxis
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void LeftYMinMaxChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            // Start with no error
            string message = null;

            // Update the error condition based on min/max validation
            if (this.LeftYMin.IsValidStandalone && this.LeftYMax.IsValidStandalone)
            {
                // When both bounds hold numbers, min must be strictly below max: min 1 with max 1
                // sets the left Y range message, while min 0 with max 1 clears it.
                if (!Double.IsNaN(this.LeftYMin.Value) && !Double.IsNaN(this.LeftYMax.Value))
                {
                    if (this.LeftYMin.Value >= this.LeftYMax.Value)
                    {
                        message = Lang.ChartYScaleConfiguration_Error_LeftYMinMax;
                    }
                }
                else if (!Double.IsNaN(LeftYMin.Value) && Double.IsNaN(LeftYMax.Value))
                {
                    // A number in min with a NaN max gets the left Y maximum message; the reverse
                    // case below gets the minimum message.
                    message = Lang.ChartYScaleConfiguration_Error_LeftYMax;
                }
                else if (Double.IsNaN(LeftYMin.Value) && !Double.IsNaN(LeftYMax.Value))
                {
                    message = Lang.ChartYScaleConfiguration_Error_LeftYMin;
                }
            }
   
            // Both bounds share the result, and null clears it. If either bound fails its own
            // check, or both are NaN, neither bound keeps a pair message.
            this.LeftYMin.SetGlobalErrorMessage(message);
            this.LeftYMax.SetGlobalErrorMessage(message);
        }

        /// <summary>
        /// validate the left zaxis
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void LeftZMinMaxChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            // Start with no error
            string message = null;

            // Update the error condition based on min/max validation
            if (this.LeftZMin.IsValidStandalone && this.LeftZMax.IsValidStandalone)
            {
                // The left Z pair uses the same rule with its own messages; for example, min 10
                // with max 0 is a range error.
                if (!Double.IsNaN(this.LeftZMin.Value) && !Double.IsNaN(this.LeftZMax.Value))
                {
                    if (this.LeftZMin.Value >= this.LeftZMax.Value)
                    {
                        message = Lang.ChartYScaleConfiguration_Error_LeftZMinMax;
                    }
                }
                else if (!Double.IsNaN(LeftZMin.Value) && Double.IsNaN(LeftZMax.Value))
                {
                    message = Lang.ChartYScaleConfiguration_Error_LeftZMax;
                }
                else if (Double.IsNaN(LeftZMin.Value) && !Double.IsNaN(LeftZMax.Value))
                {
                    message = Lang.ChartYScaleConfiguration_Error_LeftZMin;
                }

            }

  
            this.LeftZMin.SetGlobalErrorMessage(message);
            this.LeftZMax.SetGlobalErrorMessage(message);
        }

        /// <summary>
        /// validate the right yaxis
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void RightYMinMaxChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            // Starts as no error and stays null when the pair is consistent or both bounds are
            // NaN.
            string message = null;

            // Update the error condition based on min/max validation
            if (this.RightYMin.IsValidStandalone && this.RightYMax.IsValidStandalone)
            {
                // The right Y pair follows the same rule: min 0.5 with max 0.25 sets the right Y
                // range message.
                if (!Double.IsNaN(this.RightYMin.Value) && !Double.IsNaN(this.RightYMax.Value))
                {
                    if (this.RightYMin.Value >= this.RightYMax.Value)
                    {
                        message = Lang.ChartYScaleConfiguration_Error_RightYMinMax;
                    }
                }
                else if (!Double.IsNaN(RightYMin.Value) && Double.IsNaN(RightYMax.Value))
                {
                    message = Lang.ChartYScaleConfiguration_Error_RightYMax;
                }
                else if (Double.IsNaN(RightYMin.Value) && !Double.IsNaN(RightYMax.Value))
                {
                    message = Lang.ChartYScaleConfiguration_Error_RightYMin;
                }

            }
   
            this.RightYMin.SetGlobalErrorMessage(message);
            this.RightYMax.SetGlobalErrorMessage(message);
        }

        /// <summary>
        /// validate the right zaxis
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void RightZMinMaxChanged(object sender, ValidatedValueChangedEventArgs e)
        {
            // Start with no error
            string message = null;

            // Update the error condition based on min/max validation
            if (this.RightZMin.IsValidStandalone && this.RightZMax.IsValidStandalone)
            {
                // The right Z pair uses the same check as the other three pairs; only the message
                // keys differ.
                if (!Double.IsNaN(this.RightZMin.Value) && !Double.IsNaN(this.RightZMax.Value))
                {
                    if (this.RightZMin.Value >= this.RightZMax.Value)
                    {
                        message = Lang.ChartYScaleConfiguration_Error_RightZMinMax;
                    }
                }
                else if (!Double.IsNaN(RightZMin.Value) && Double.IsNaN(RightZMax.Value))
                {
                    message = Lang.ChartYScaleConfiguration_Error_RightZMax;
                }
                else if (Double.IsNaN(RightZMin.Value) && !Double.IsNaN(RightZMax.Value))
                {
                    message = Lang.ChartYScaleConfiguration_Error_RightZMin;
                }

            }

            this.RightZMin.SetGlobalErrorMessage(message);
            this.RightZMax.SetGlobalErrorMessage(message);
        }

        #endregion //Event Handlers

        #region Methods

        /// <summary>
        /// Checks the left and right Y and Z bounds and stops at the first one that is invalid.
        /// </summary>
        public bool CheckIsValid()
        {
            // The checks run left Y, right Y, left Z, right Z. The result would be the same in any
            // order; a failing bound only stops the later checks from running.
            if (!this.LeftYMin.IsValid)
            {
                return false;
            }

            if (!this.LeftYMax.IsValid)
            {
                return false;
            }
            if (!this.RightYMin.IsValid)
            {
                return false;
            }
            if (!this.RightYMax.IsValid)
            {
                return false;
            }
            if (!this.LeftZMin.IsValid || !this.LeftZMax.IsValid)
            {
                return false;
            }
            if (!this.RightZMin.IsValid || !this.RightZMax.IsValid)
            {
                return false;
            }

            // Reached only when all eight bounds report IsValid.
            return true;
        }

        #endregion //Methods
    }
}
