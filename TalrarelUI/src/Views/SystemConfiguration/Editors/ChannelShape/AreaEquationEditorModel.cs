/*
 * Holds an editable copy of a stage-area equation and converts it back. The constructor turns the
 * stored stages from the base length unit into the display unit. For a power equation whose C is a
 * number, it also converts A into display units. GetAreaEquation reverses both conversions. Checks
 * across fields run as change handlers: CheckStages compares the two stages, and CheckConstantC,
 * which also runs when the type changes, rejects a zero exponent. IsValid is true only while all
 * five values are valid.
 */
namespace Talrarel.UI.Views.SystemConfiguration.Editors.ChannelShape
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.Ioc;
    using Talrarel.Framework.UI;
    using Talrarel.Globals.Localization;
    using Talrarel.UI.Utilities.Validation;

    /// <summary>
    /// The values of the stage-area equation editor. Stages are edited in display length units.
    /// The constant A of a power equation is edited in display units as well; the other constants
    /// are edited as the instrument holds them.
    /// </summary>
    public sealed class AreaEquationEditorModel : ControlModelBase
    {
        private AreaEquationType _equationType;

        public AreaEquationEditorModel(IResolver resolver, AreaEquation areaEquation)
            : base(resolver)
        {
            // One entry per enum value, paired with its translated text for the type combo box, in
            // the order Enum.GetValues returns them.
            EquationTypes = Enum.GetValues(typeof(AreaEquationType)).Cast<AreaEquationType>()
                .Select(t => new KeyValuePair<AreaEquationType, string>(t, t.Translate())).ToList();

            // Both stages share the CheckStages handler, so editing either one re-checks the pair.
            MinStage = new ValidatedDouble(PresentationConstants.LengthUnitStringFormat, true, CheckStages);
            MaxStage = new ValidatedDouble(PresentationConstants.LengthUnitStringFormat, true, CheckStages);
            // The "G" format keeps the constants at full precision instead of a fixed number of
            // decimals. A and B have no cross-field check.
            ConstantA = new ValidatedDouble("G", true);
            ConstantB = new ValidatedDouble("G", true);
            ConstantC = new ValidatedDouble("G", true, CheckConstantC);

            // All five validated values exist before any Value is set, so a handler raised by
            // these assignments finds every member it reads already assigned.
            _equationType = areaEquation.EquationType;
            MinStage.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(areaEquation.MinStage);
            MaxStage.Value = PresentationConstants.LengthUnit.ConvertFromBaseUnit(areaEquation.MaxStage);
            // A power equation with a NaN C skips the conversion and keeps the stored A, because
            // the conversion needs C.
            ConstantA.Value = areaEquation.EquationType == AreaEquationType.Power && !double.IsNaN(areaEquation.ConstantC)
                                  ? areaEquation.ConvertNativeToDisplayPowerConstantA(PresentationConstants.LengthUnit)
                                  : areaEquation.ConstantA;
            ConstantB.Value = areaEquation.ConstantB;
            ConstantC.Value = areaEquation.ConstantC;
        }

        public IList<KeyValuePair<AreaEquationType, string>> EquationTypes { get; private set; }

        public AreaEquationType EquationType
        {
            get
            {
                return _equationType;
            }
            set
            {
                if (_equationType != value)
                {
                    _equationType = value;
                    NotifyPropertyChanged("EquationType");
                    NotifyPropertyChanged("EquationFormat");
                    // Switching to a power equation flags a zero C that was already entered;
                    // switching to a quadratic clears that error, since C = 0 is a valid constant
                    // there.
                    CheckConstantC(null, null);
                }
            }
        }

        /// <summary>
        /// The formula of the chosen type, with h the stage.
        /// </summary>
        public string EquationFormat
        {
            get
            {
                // Only these two formulas exist: the power form for AreaEquationType.Power, and
                // the quadratic for every other type.
                return _equationType == AreaEquationType.Power ? "Area = (A * (h - B)) ^ C" : "Area = A * h^2 + B * h + C";
            }
        }

        public string MinStageLabel
        {
            get { return Lang.AreaEquationEditor_Minstage + " (" + PresentationConstants.LengthUnitAbbreviation + ")"; }
        }

        public string MaxStageLabel
        {
            get { return Lang.AreaEquationEditor_Maxstage + " (" + PresentationConstants.LengthUnitAbbreviation + ")"; }
        }

        public ValidatedDouble MinStage { get; private set; }

        public ValidatedDouble MaxStage { get; private set; }

        public ValidatedDouble ConstantA { get; private set; }

        public ValidatedDouble ConstantB { get; private set; }

        public ValidatedDouble ConstantC { get; private set; }

        public bool IsValid
        {
            get { return MinStage.IsValid && MaxStage.IsValid && ConstantA.IsValid && ConstantB.IsValid && ConstantC.IsValid; }
        }

        /// <summary>
        /// The edited equation in the units the instrument holds.
        /// </summary>
        public AreaEquation GetAreaEquation()
        {
            // For a power equation, A is converted back from display units using C. CheckConstantC
            // flags a zero C for this type, so a model that passes IsValid does not reach this
            // step with C = 0.
            double constantA = _equationType == AreaEquationType.Power
                                   ? AreaEquationExtensions.ConvertDisplayToNativePowerConstantA(ConstantA.Value, ConstantC.Value, PresentationConstants.LengthUnit)
                                   : ConstantA.Value;

            // The stages go back to the base length unit; B and C are stored as entered.
            return new AreaEquation(
                _equationType,
                PresentationConstants.LengthUnit.ConvertToBaseUnit(MinStage.Value),
                PresentationConstants.LengthUnit.ConvertToBaseUnit(MaxStage.Value),
                constantA,
                ConstantB.Value,
                ConstantC.Value);
        }

        /// <summary>
        /// The minimum stage must lie below the maximum stage.
        /// </summary>
        private void CheckStages(object sender, ValidatedValueChangedEventArgs e)
        {
            // Stages are compared only when both parse on their own. Equal stages are also
            // rejected: with min 2 and max 2, both show the error.
            string errorMessage = MinStage.IsValidStandalone && MaxStage.IsValidStandalone && MinStage.Value >= MaxStage.Value
                                      ? Lang.ValidationError_MinMaxStage
                                      : null;
            // The same message goes to both stages, so fixing either one clears it from both.
            MinStage.SetGlobalErrorMessage(errorMessage);
            MaxStage.SetGlobalErrorMessage(errorMessage);
        }

        /// <summary>
        /// The exponent C of a power equation divides in the unit conversion of A, so it may not be
        /// zero.
        /// </summary>
        private void CheckConstantC(object sender, ValidatedValueChangedEventArgs e)
        {
            // The error applies only to a power equation with a C that parses; any other case
            // clears it.
            ConstantC.SetGlobalErrorMessage(_equationType == AreaEquationType.Power && ConstantC.IsValidStandalone && ConstantC.Value == 0
                                                ? Lang.ValidationError_nonzeroequationparametersrequired
                                                : null);
        }
    }
}
