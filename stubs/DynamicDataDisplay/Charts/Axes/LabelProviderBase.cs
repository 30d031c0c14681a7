// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: the text of an axis' tick
// labels.
using System;
using System.Globalization;

namespace Microsoft.Research.DynamicDataDisplay.Charts.Axes
{
    /// <summary>
    /// A tick of an axis, as given to a label formatter.
    /// </summary>
    public class LabelTickInfo<T>
    {
        /// <summary>
        /// The axis value at the tick.
        /// </summary>
        public T Tick { get; set; }
    }

    /// <summary>
    /// Makes the label text of an axis' ticks: by the custom formatter when one is set, otherwise
    /// by the provider's own format.
    /// </summary>
    public class LabelProviderBase<T>
    {
        private Func<LabelTickInfo<T>, string> _customFormatter;

        internal event EventHandler Changed;

        /// <summary>
        /// Makes every label with the given function from now on.
        /// </summary>
        public void SetCustomFormatter(Func<LabelTickInfo<T>, string> formatter)
        {
            _customFormatter = formatter;
            var handler = Changed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        internal string GetLabelText(LabelTickInfo<T> tickInfo)
        {
            return _customFormatter != null ? _customFormatter(tickInfo) : FormatTick(tickInfo.Tick);
        }

        /// <summary>
        /// The label of a tick when no custom formatter is set.
        /// </summary>
        protected virtual string FormatTick(T tick)
        {
            return Convert.ToString(tick, CultureInfo.CurrentCulture);
        }
    }
}
