namespace Talrarel.UI.Views.DataManagement
{
    /// <summary>
    /// How the downloaded files are grouped into folders in the data management tree: by the site
    /// name, the standard settings file name or the serial number recorded in each file.
    /// </summary>
    public enum DataDisplayOrganization
    {
        BySiteName,
        ByFileName,
        BySerialNumber
    }
}
