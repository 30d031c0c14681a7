namespace Talrarel.UI.Views.SystemConfiguration.Editors
{
    using Talrarel.BusinessLogic.Devices;
    using Talrarel.Framework.Ioc;
    using Talrarel.UI.UserControls.SystemStatusDisplay;

    /// <summary>
    /// What an editor of the system configuration works on: the snapshot whose configuration it
    /// edits, and the save of that configuration to the instrument or the open file.
    /// </summary>
    public interface ISystemConfigurationEditorViewModel
    {
        IResolver Resolver { get; }

        DeviceInfoSnapshot DeviceInfoSnapshot { get; }

        SystemStatusDisplayControlModel SystemStatusDisplayControlModel { get; }

        /// <summary>
        /// Saves the snapshot's configuration and reads it back.
        /// </summary>
        void SaveChanges();
    }
}
