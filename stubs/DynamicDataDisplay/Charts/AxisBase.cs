// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: an axis whose values are of a
// given type, with its tick and label providers and its conversion from and to data values.
using System;
using Microsoft.Research.DynamicDataDisplay.Charts.Axes;

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    /// <summary>
    /// An axis with values of type <typeparamref name="T"/>. The axis value shown at a data
    /// coordinate d is ConvertFromDouble(d); a tick t is drawn at data coordinate
    /// ConvertToDouble(t).
    /// </summary>
    public abstract class AxisBase<T> : GeneralAxis
    {
        private readonly AxisControl<T> _axisControl;
        private LabelProviderBase<T> _labelProvider;
        private Func<double, T> _convertFromDouble;
        private Func<T, double> _convertToDouble;

        protected AxisBase(AxisPlacement placement, ITicksProvider<T> ticksProvider, LabelProviderBase<T> labelProvider,
                           Func<double, T> convertFromDouble, Func<T, double> convertToDouble)
            : base(placement)
        {
            _convertFromDouble = convertFromDouble;
            _convertToDouble = convertToDouble;
            _axisControl = new AxisControl<T>(this) { TicksProvider = ticksProvider };
            LabelProvider = labelProvider;
            Content = _axisControl;
        }

        /// <summary>
        /// The control that draws the ticks and labels.
        /// </summary>
        public AxisControl<T> AxisControl
        {
            get { return _axisControl; }
        }

        public LabelProviderBase<T> LabelProvider
        {
            get { return _labelProvider; }
            set
            {
                if (_labelProvider != null)
                    _labelProvider.Changed -= OnLabelProviderChanged;
                _labelProvider = value;
                if (_labelProvider != null)
                    _labelProvider.Changed += OnLabelProviderChanged;
                _axisControl.Redraw();
            }
        }

        public Func<double, T> ConvertFromDouble
        {
            get { return _convertFromDouble; }
            set
            {
                _convertFromDouble = value;
                _axisControl.Redraw();
            }
        }

        public Func<T, double> ConvertToDouble
        {
            get { return _convertToDouble; }
            set
            {
                _convertToDouble = value;
                _axisControl.Redraw();
            }
        }

        internal override void OnViewportChanged()
        {
            _axisControl.Redraw();
        }

        private void OnLabelProviderChanged(object sender, EventArgs e)
        {
            _axisControl.Redraw();
        }
    }

    /// <summary>
    /// A numeric axis below the plot area.
    /// </summary>
    public class HorizontalAxis : AxisBase<double>
    {
        public HorizontalAxis()
            : base(AxisPlacement.Bottom, new NumericTicksProvider(), new LabelProviderBase<double>(), d => d, d => d)
        {
        }
    }

    /// <summary>
    /// A numeric axis beside the plot area, on the left unless placed on the right.
    /// </summary>
    public class VerticalAxis : AxisBase<double>
    {
        public VerticalAxis()
            : base(AxisPlacement.Left, new NumericTicksProvider(), new LabelProviderBase<double>(), d => d, d => d)
        {
        }
    }
}
