using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talrarel.Framework.UI
{
    /// <summary>
    /// Base of the models that the views bind to: raises PropertyChanged for the named property.
    /// </summary>
    public abstract class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged. Called without a name from a property setter, it names that
        /// property.
        /// </summary>
        /// <param name="propertyName">The name of the property that changed.</param>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
