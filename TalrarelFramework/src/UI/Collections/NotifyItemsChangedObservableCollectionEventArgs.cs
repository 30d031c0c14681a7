using System;

namespace Talrarel.Framework.UI.Collections
{
    /// <summary>
    /// Tells which item of a NotifyItemsChangedObservableCollection changed which property.
    /// </summary>
    /// <typeparam name="T">The type of the items.</typeparam>
    public class NotifyItemsChangedObservableCollectionEventArgs<T> : EventArgs
    {
        public NotifyItemsChangedObservableCollectionEventArgs(T item, string propertyName)
        {
            Item = item;
            PropertyName = propertyName;
        }

        public T Item { get; }

        /// <summary>
        /// The name of the changed property; null or empty when all of the item's properties
        /// changed.
        /// </summary>
        public string PropertyName { get; }
    }
}
