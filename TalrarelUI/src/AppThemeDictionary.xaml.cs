namespace Talrarel.UI
{
    using System.Windows;

    /// <summary>  
    /// Application-wide resources.  
    /// </summary>  
    public sealed partial class AppThemeDictionary : ResourceDictionary
    {
        /// <summary>
        /// standard constructor
        /// </summary>
        public AppThemeDictionary()
        {
            // Loads the resources declared in the matching XAML file.
            InitializeComponent();
        }
    }
}
