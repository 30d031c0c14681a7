namespace Talrarel.UI.Views.SystemConfiguration.Editors.ChannelShape
{
    using Talrarel.Framework.UI;
    using Talrarel.Globals.Structures;
    using Talrarel.UI.Utilities.Validation;

    /// <summary>
    /// One row of the survey points in the channel shape editor, in display length units. Z2 is the
    /// top of an irregular pipe. A change of any of the three is raised as a change of the row.
    /// </summary>
    public sealed class PositionsModel : ModelBase
    {
        /// <summary>
        /// A row for a point of the configuration, which holds base units.
        /// </summary>
        public PositionsModel(PositionYzz2 position)
            : this(PresentationConstants.LengthUnit.ConvertFromBaseUnit(position.Y),
                   PresentationConstants.LengthUnit.ConvertFromBaseUnit(position.Z),
                   PresentationConstants.LengthUnit.ConvertFromBaseUnit(position.Z2))
        {
        }

        /// <summary>
        /// A row with the given values in display units.
        /// </summary>
        public PositionsModel(double y, double z, double z2)
        {
            Y = new ValidatedDouble(PresentationConstants.LengthUnitStringFormat, true, (sender, e) => NotifyPropertyChanged("Y")) { Value = y };
            Z = new ValidatedDouble(PresentationConstants.LengthUnitStringFormat, true, (sender, e) => NotifyPropertyChanged("Z")) { Value = z };
            Z2 = new ValidatedDouble(PresentationConstants.LengthUnitStringFormat, true, (sender, e) => NotifyPropertyChanged("Z2")) { Value = z2 };
        }

        public ValidatedDouble Y { get; private set; }

        public ValidatedDouble Z { get; private set; }

        public ValidatedDouble Z2 { get; private set; }

        /// <summary>
        /// The row in base units; a value that is not valid becomes NaN.
        /// </summary>
        public PositionYzz2 ToBaseUnitPosition()
        {
            return new PositionYzz2(ToBaseUnit(Y), ToBaseUnit(Z), ToBaseUnit(Z2));
        }

        private static double ToBaseUnit(ValidatedDouble value)
        {
            return value.IsValidStandalone ? PresentationConstants.LengthUnit.ConvertToBaseUnit(value.Value) : double.NaN;
        }
    }
}
