/*
 * Reads only the header of a measurement file through a Ydf data session and copies a few
 * identifying values into read-only properties: serial number, option flags, IQ type, and the
 * file, site and operator names. The constructor opens the session, reads from the sensor info's
 * "Info" and "IQSetup" structures, and closes the session in a finally block even when a read
 * throws.
 */
using Components3;
using Talrarel.Framework;
using Talrarel.Globals;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Summary information about a measurement file (only loads a portion of what DeviceFileData provides, thus faster) .
    /// </summary>
    public class DeviceFileDataOrganizationInfo
    {
        public IqType IqType { get; private set; }
        public bool IsEliteOptionEnabled { get; private set; }
        public bool IsAnalogOutputOptionEnabled { get; private set; }
        public string SerialNumber { get; private set; }
        public string SiteName { get; private set; }
        public string FileName { get; private set; }
        public string OperatorName { get; private set; }

        public DeviceFileDataOrganizationInfo(string filePath)
        {
            var session = new YdfDataSessionClass();
            // A failed header load throws an IOException with no message, and no property is set.
            if (!session.LoadFileHeader(filePath))
                throw new System.IO.IOException();
            try
            {
                var sensorInfo = session.SensorInfo;
                SerialNumber = sensorInfo.SystemInfo.SerialNumber;
                // The UInt8 flag goes through DbNullReplace with 0 as the fallback; only a byte of
                // 0 gives false, and any other byte gives true.
                IsEliteOptionEnabled = !(0 == (byte) GlobalUtilities.DbNullReplace(sensorInfo.Structures["Info"].Get("applicationOptions.enableIqElite", "", (byte) YdfFieldTypes.eYdfUInt8), (byte) 0));
                IsAnalogOutputOptionEnabled = true;
                
                IqType = DeviceConfiguration.GetIqTypeFromSensorInfo(sensorInfo);
                
                var iqSetup = sensorInfo.Structures["IQSetup"];
                FileName = (string) iqSetup.Get("basicSetup.fileName", "", (byte) YdfFieldTypes.eYdfAnsiString);
                SiteName = (string) iqSetup.Get("basicSetup.siteName", "", (byte) YdfFieldTypes.eYdfAnsiString);
                // Only the operator name has a "" fallback; FileName and SiteName are cast
                // straight from the value Get returns.
                OperatorName = (string) GlobalUtilities.DbNullReplace(iqSetup.Get("basicSetup.operatorName", "",
                    (byte) YdfFieldTypes.eYdfAnsiString), "");
                
            }
            finally
            {
                // Runs after every read, whether it succeeded or threw.
                session.Close();
            }
        }

    }
}
