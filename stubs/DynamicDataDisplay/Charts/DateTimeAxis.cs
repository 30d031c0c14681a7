// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: an axis that shows its data
// coordinates as dates and times.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Research.DynamicDataDisplay.Charts.Axes;

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    /// <summary>
    /// An axis whose data coordinates stand for dates and times: coordinate min is minValue,
    /// coordinate max is maxValue, linearly in between (by default the OLE Automation date, in
    /// days since 30 December 1899). Ticks fall on whole seconds, minutes, hours or days.
    /// </summary>
    public abstract class DateTimeAxis : AxisBase<double>
    {
        private double _min;
        private DateTime _minValue = DateTime.FromOADate(0);
        private double _max = 1;
        private DateTime _maxValue = DateTime.FromOADate(1);

        protected DateTimeAxis(AxisPlacement placement)
            : base(placement, null, null, d => d, d => d)
        {
            var ticksProvider = new DateTimeTicksProvider(this);
            AxisControl.TicksProvider = ticksProvider;
            LabelProvider = new DateTimeLabelProvider(this, ticksProvider);
        }

        /// <summary>
        /// Makes data coordinate <paramref name="min"/> stand for <paramref name="minValue"/> and
        /// <paramref name="max"/> for <paramref name="maxValue"/>.
        /// </summary>
        public void SetConversion(double min, DateTime minValue, double max, DateTime maxValue)
        {
            _min = min;
            _minValue = minValue;
            _max = max;
            _maxValue = maxValue;
            AxisControl.Redraw();
        }

        internal DateTime ToDateTime(double coordinate)
        {
            var ticks = _minValue.Ticks + (coordinate - _min) / (_max - _min) * (_maxValue.Ticks - _minValue.Ticks);
            if (double.IsNaN(ticks))
                return _minValue;
            return new DateTime((long)Math.Max(DateTime.MinValue.Ticks, Math.Min(DateTime.MaxValue.Ticks, ticks)));
        }

        internal double ToCoordinate(DateTime value)
        {
            return _min + (double)(value.Ticks - _minValue.Ticks) / (_maxValue.Ticks - _minValue.Ticks) * (_max - _min);
        }
    }

    /// <summary>
    /// A date and time axis below the plot area.
    /// </summary>
    public class HorizontalDateTimeAxis : DateTimeAxis
    {
        public HorizontalDateTimeAxis()
            : base(AxisPlacement.Bottom)
        {
        }
    }

    /// <summary>
    /// Ticks of a date and time axis, at the smallest whole step that gives no more than the asked
    /// number of ticks.
    /// </summary>
    internal sealed class DateTimeTicksProvider : ITicksProvider<double>
    {
        private static readonly TimeSpan[] Steps =
        {
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1), TimeSpan.FromHours(2), TimeSpan.FromHours(3), TimeSpan.FromHours(6),
            TimeSpan.FromHours(12), TimeSpan.FromDays(1), TimeSpan.FromDays(2), TimeSpan.FromDays(7),
            TimeSpan.FromDays(14), TimeSpan.FromDays(30), TimeSpan.FromDays(60), TimeSpan.FromDays(91),
            TimeSpan.FromDays(182), TimeSpan.FromDays(365)
        };

        private readonly DateTimeAxis _axis;

        internal DateTimeTicksProvider(DateTimeAxis axis)
        {
            _axis = axis;
        }

        /// <summary>
        /// The step of the ticks given last.
        /// </summary>
        internal TimeSpan Step { get; private set; }

        public double[] GetTicks(double min, double max, int ticksCount)
        {
            var ticks = new List<double>();
            var start = _axis.ToDateTime(min);
            var end = _axis.ToDateTime(max);
            var span = end - start;
            if (span <= TimeSpan.Zero || ticksCount < 1)
                return ticks.ToArray();

            var step = Steps[Steps.Length - 1];
            foreach (var candidate in Steps)
            {
                if (span.Ticks / candidate.Ticks <= ticksCount)
                {
                    step = candidate;
                    break;
                }
            }
            // Beyond a year, whole multiples of a year.
            while (span.Ticks / step.Ticks > ticksCount)
                step = TimeSpan.FromTicks(step.Ticks * 2);
            Step = step;

            // Steps of a day or less fall on whole steps from midnight.
            var first = (start.Ticks + step.Ticks - 1) / step.Ticks * step.Ticks;
            for (var t = first; t <= end.Ticks; t += step.Ticks)
                ticks.Add(_axis.ToCoordinate(new DateTime(t)));
            return ticks.ToArray();
        }
    }

    /// <summary>
    /// Labels of a date and time axis: the time with seconds for steps under a minute, date and
    /// time for steps under a day, else the date.
    /// </summary>
    internal sealed class DateTimeLabelProvider : LabelProviderBase<double>
    {
        private readonly DateTimeAxis _axis;
        private readonly DateTimeTicksProvider _ticksProvider;

        internal DateTimeLabelProvider(DateTimeAxis axis, DateTimeTicksProvider ticksProvider)
        {
            _axis = axis;
            _ticksProvider = ticksProvider;
        }

        protected override string FormatTick(double tick)
        {
            var step = _ticksProvider.Step;
            var format = step < TimeSpan.FromMinutes(1) ? "T" : step < TimeSpan.FromDays(1) ? "g" : "d";
            return _axis.ToDateTime(tick).ToString(format, CultureInfo.CurrentCulture);
        }
    }
}
