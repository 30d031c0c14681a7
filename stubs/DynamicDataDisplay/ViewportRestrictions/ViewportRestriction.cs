// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: rules that limit which data
// rectangle a chart may show.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.Research.DynamicDataDisplay.ViewportRestrictions
{
    /// <summary>
    /// A rule applied to every data rectangle proposed for a viewport.
    /// </summary>
    public abstract class ViewportRestriction
    {
        /// <summary>
        /// Raised when the rule changes, so that the viewports using it apply it again.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// The rectangle to show instead of <paramref name="newVisible"/>, which is proposed to
        /// replace <paramref name="oldVisible"/>.
        /// </summary>
        public abstract DataRect Apply(DataRect oldVisible, DataRect newVisible, Viewport2D viewport);

        protected void RaiseChanged()
        {
            var handler = Changed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The restrictions of a viewport, applied in order; adding or removing one, or a change of
    /// one, applies them again to the visible rectangle.
    /// </summary>
    public sealed class RestrictionCollection : Collection<ViewportRestriction>
    {
        private readonly Viewport2D _viewport;

        internal RestrictionCollection(Viewport2D viewport)
        {
            _viewport = viewport;
        }

        protected override void InsertItem(int index, ViewportRestriction item)
        {
            base.InsertItem(index, item);
            item.Changed += OnRestrictionChanged;
            _viewport.Reapply();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Changed -= OnRestrictionChanged;
            base.RemoveItem(index);
            _viewport.Reapply();
        }

        protected override void SetItem(int index, ViewportRestriction item)
        {
            RemoveItem(index);
            InsertItem(index, item);
        }

        protected override void ClearItems()
        {
            while (Count > 0)
                RemoveItem(Count - 1);
        }

        private void OnRestrictionChanged(object sender, EventArgs e)
        {
            _viewport.Reapply();
        }
    }
}
