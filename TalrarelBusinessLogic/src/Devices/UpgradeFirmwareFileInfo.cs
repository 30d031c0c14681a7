namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// One firmware image to be sent to the instrument.
    /// </summary>
    public class UpgradeFirmwareFileInfo
    {
        /// <summary>
        /// The contents of the firmware file.
        /// </summary>
        public byte[] FileData { get; set; }
    }
}
