using System;
using System.IO;
using Components3;
using Talrarel.Globals;
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// A structure to contain information about the recorded file.
    /// </summary>
    public class RecordedFileInfo
    {
        /// <summary>
        /// The device configuration.
        /// </summary>
        public DeviceConfiguration DeviceConfiguration { get; set; }
        /// <summary>
        /// The workspace file.  May be null if no workspace file exists.
        /// </summary>
        public WorkspaceFile WorkspaceFile { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RecordedFileInfo"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public RecordedFileInfo(string filePath)
        {
            try
            {
                // Reads the device configuration from a recorded data file, then overlays the site
                // settings from the matching workspace file when one exists.
                var session = new YdfDataSessionClass();
                // A file that cannot be opened is reported as an IOException, which the outer
                // handler may wrap with the localized message.
                if(!session.OpenDirectFile(filePath, 0, null))
                    throw new IOException();
                try
                {
                    DeviceConfiguration = new DeviceConfiguration(session);
                    // The session is closed as soon as the configuration has been read. The
                    // finally block still closes it if construction throws.
                    session.Close();
                    string workspacePath = GlobalUtilities.GetWorkspaceFilePath(filePath);
                    if(File.Exists(workspacePath))
                    {
                        try
                        {
                            WorkspaceFile = new WorkspaceFile(workspacePath);
                            // Workspace values replace the ones read from the data file, so the
                            // workspace's flow and water settings take priority.
                            DeviceConfiguration.ChannelShapeConfiguration = WorkspaceFile.ChannelShapeConfiguration;
                            DeviceConfiguration.FlowSettingsConfiguration = WorkspaceFile.FlowSettingsConfiguration;
                            DeviceConfiguration.WaterSalinity = WorkspaceFile.WaterSalinity;
                            DeviceConfiguration.WaterTemperatureMode = WorkspaceFile.WaterTemperatureMode;
                            DeviceConfiguration.WaterTemperature = WorkspaceFile.WaterTemperature;
                            DeviceConfiguration.WaterSoundSpeedMode = WorkspaceFile.WaterSoundSpeedMode;
                            DeviceConfiguration.WaterSoundSpeed = WorkspaceFile.WaterSoundSpeed;
                        }
                        catch(Exception ex)
                        {
                            // Only common exceptions from a bad workspace are swallowed. The
                            // configuration then keeps its values from the data file, and
                            // WorkspaceFile may already be set or still null.
                            if(!GlobalUtilities.IsCommonException(ex))
                                throw;    
                            // If the workspace file is garbled, ignore it and use IQ defaults.
                        }
                    }
                }
                finally
                {
					session.Close();
                }
            }
            catch(Exception ex)
            {
                // Only common C3 errors become a localized IOException carrying the cause. Any
                // other exception propagates unchanged.
                if(!GlobalUtilities.IsCommonC3Exception(ex))
                    throw;
                throw new IOException(Lang.Common_ErrorReadingFile, ex);
            }
        }
    }
}
