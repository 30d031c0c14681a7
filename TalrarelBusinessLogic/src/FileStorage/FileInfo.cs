/*
 * Records where a stored device file lives and the device and site details it was organized by,
 * and converts that record to and from a PropertyBag. The constructors either copy these details
 * from a DeviceFileDataOrganizationInfo or read them back from a bag, and Serialize writes the
 * same keys that the bag constructor reads. The storage-folder flag is never written to the bag.
 */
using Talrarel.BusinessLogic.Devices;
using Talrarel.Globals.Persistence;

namespace Talrarel.BusinessLogic.FileStorage
{
    public class FileInfo : IPropertyBagSerializable
    {
        /// <summary>
        /// Set to true only by the constructor for new entries; one rebuilt from a PropertyBag
        /// keeps the default false until other code sets it.
        /// </summary>
        internal bool FileStillExistsInStorageFolder { get; set; }
        public string RelativePath { get; private set; }
        public IqType IqType { get; private set; }
        public bool IsEliteOptionEnabled { get; private set; }
        public bool IsAnalogOutputOptionEnabled { get; private set; }
        public string SerialNumber { get; private set; }
        public string SiteName { get; private set; }
        public string IqStandardSettingsFileName { get; private set; }
        public string OperatorName { get; private set; }
        
        
        /// <summary>
        /// Takes the settings file name from the organization info's FileName.
        /// </summary>
        public FileInfo(string relativePath, DeviceFileDataOrganizationInfo deviceFileDataOrganizationInfo)
        {
            FileStillExistsInStorageFolder = true;
            RelativePath = relativePath;
            IsEliteOptionEnabled = deviceFileDataOrganizationInfo.IsEliteOptionEnabled;
            IsAnalogOutputOptionEnabled = deviceFileDataOrganizationInfo.IsAnalogOutputOptionEnabled;
            IqType = deviceFileDataOrganizationInfo.IqType;
            SerialNumber = deviceFileDataOrganizationInfo.SerialNumber;
            SiteName = deviceFileDataOrganizationInfo.SiteName;
            IqStandardSettingsFileName = deviceFileDataOrganizationInfo.FileName;
            OperatorName = deviceFileDataOrganizationInfo.OperatorName;
        }

        /// <summary>
        /// Reads each key by the name Serialize writes it under, so renaming a key on one side
        /// breaks loading of stored entries.
        /// </summary>
        public FileInfo(PropertyBag serializationInfo)
        {
            RelativePath = serializationInfo.GetString("RelativePath");
            IsEliteOptionEnabled = serializationInfo.GetBoolean("IsEliteOptionEnabled");
            IsAnalogOutputOptionEnabled = serializationInfo.GetBoolean("IsAnalogOutputOptionEnabled");
            IqType = serializationInfo.GetEnum<IqType>("IqType");
            SerialNumber = serializationInfo.GetString("SerialNumber");
            SiteName = serializationInfo.GetString("SiteName");
            IqStandardSettingsFileName = serializationInfo.GetString("IqStandardSettingsFileName");
            OperatorName = serializationInfo.GetString("OperatorName");
        }

        /// <summary>
        /// Builds a new bag on each call holding the eight public values; the storage-folder flag
        /// is left out.
        /// </summary>
        public PropertyBag Serialize()
        {
            PropertyBag serializationInfo = new PropertyBag();
            serializationInfo.AddValue("RelativePath", RelativePath);
            serializationInfo.AddValue("IqType", IqType);
            serializationInfo.AddValue("IsEliteOptionEnabled", IsEliteOptionEnabled);
            serializationInfo.AddValue("IsAnalogOutputOptionEnabled", IsAnalogOutputOptionEnabled);
            serializationInfo.AddValue("SerialNumber", SerialNumber);
            serializationInfo.AddValue("SiteName", SiteName);
            serializationInfo.AddValue("IqStandardSettingsFileName", IqStandardSettingsFileName);
            serializationInfo.AddValue("OperatorName", OperatorName);
            return serializationInfo;
        }
    }
}
