using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Talrarel.Framework.UI.Collections
{
    /// <summary>
    /// An ObservableCollection that also raises ItemChanged when a property of one of its items
    /// changes. Items are followed while they are in the collection.
    /// </summary>
    /// <typeparam name="T">The type of the items; items that do not notify are only held.</typeparam>
    public class NotifyItemsChangedObservableCollection<T> : ObservableCollection<T>
    {
        public NotifyItemsChangedObservableCollection()
        {
        }

        public NotifyItemsChangedObservableCollection(IEnumerable<T> items)
            : base(items)
        {
            foreach (var item in Items)
            {
                Follow(item);
            }
        }

        /// <summary>
        /// Raised when an item in the collection raises PropertyChanged.
        /// </summary>
        public event EventHandler<NotifyItemsChangedObservableCollectionEventArgs<T>> ItemChanged;

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            Follow(item);
        }

        protected override void SetItem(int index, T item)
        {
            Unfollow(this[index]);
            base.SetItem(index, item);
            Follow(item);
        }

        protected override void RemoveItem(int index)
        {
            Unfollow(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in Items)
            {
                Unfollow(item);
            }
            base.ClearItems();
        }

        private void Follow(T item)
        {
            var notifyingItem = item as INotifyPropertyChanged;
            if (notifyingItem != null)
            {
                notifyingItem.PropertyChanged += ItemPropertyChanged;
            }
        }

        private void Unfollow(T item)
        {
            var notifyingItem = item as INotifyPropertyChanged;
            if (notifyingItem != null)
            {
                notifyingItem.PropertyChanged -= ItemPropertyChanged;
            }
        }

        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var handler = ItemChanged;
            if (handler != null)
            {
                handler(this, new NotifyItemsChangedObservableCollectionEventArgs<T>((T)sender, e.PropertyName));
            }
        }
    }
}
