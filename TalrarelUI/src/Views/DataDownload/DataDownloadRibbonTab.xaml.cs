/*
 * Code-behind for the ribbon tab bound to DataDownloadViewModel; its only job is to load the
 * XAML-defined content in the constructor.
 */
namespace Talrarel.UI.Views.DataDownload
{
    using System.Windows;
    using System.Windows.Controls;
    using Framework.UI;

    /// <summary>
    /// Interaction logic for DataDownloadRibbonTab.xaml
    /// </summary>
    public sealed partial class DataDownloadRibbonTab : MvvmRibbonTab<DataDownloadViewModel>
    {
        public DataDownloadRibbonTab()
        {
            this.InitializeComponent();
        }
    }
}
