namespace Talrarel.UI.Views.SystemConfiguration.Editors.ChannelShape
{
    using System.Collections.Generic;
    using System.Linq;

    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Globals.Structures;

    /// <summary>
    /// What the channel shape chart draws: a configuration with the points and the equation
    /// selected in the editor. The selected points are held in base units, as the configuration's
    /// points are.
    /// </summary>
    public sealed class ClonedDataForDrawing
    {
        public ClonedDataForDrawing(DeviceConfiguration deviceConfiguration, IEnumerable<PositionYzz2> selectedPositions, AreaEquation selectedEquation)
        {
            DeviceConfiguration = deviceConfiguration;
            SelectedPositions = selectedPositions.ToList();
            SelectedEquation = selectedEquation;
        }

        /// <summary>
        /// Takes the selected rows of the editor, which hold display units. A value that is not
        /// valid is drawn as missing (NaN).
        /// </summary>
        public ClonedDataForDrawing(DeviceConfiguration deviceConfiguration, IEnumerable<PositionsModel> selectedPositions, AreaEquation selectedEquation)
            : this(deviceConfiguration, selectedPositions.Select(p => p.ToBaseUnitPosition()), selectedEquation)
        {
        }

        public DeviceConfiguration DeviceConfiguration { get; private set; }

        public IEnumerable<PositionYzz2> SelectedPositions { get; private set; }

        public AreaEquation SelectedEquation { get; private set; }
    }
}
