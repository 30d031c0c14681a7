// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: where an axis puts its ticks.
using System;
using System.Collections.Generic;

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    /// <summary>
    /// Chooses the tick values of an axis.
    /// </summary>
    public interface ITicksProvider<T>
    {
        /// <summary>
        /// The tick values from <paramref name="min"/> to <paramref name="max"/> (min not greater
        /// than max), in increasing order, about <paramref name="ticksCount"/> of them.
        /// </summary>
        T[] GetTicks(T min, T max, int ticksCount);
    }

    /// <summary>
    /// Ticks at multiples of 1, 2 or 5 times a power of ten.
    /// </summary>
    internal sealed class NumericTicksProvider : ITicksProvider<double>
    {
        public double[] GetTicks(double min, double max, int ticksCount)
        {
            var span = max - min;
            if (!(span > 0) || double.IsInfinity(span) || ticksCount < 1)
                return new double[0];

            var roughStep = span / ticksCount;
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(roughStep)));
            var residual = roughStep / magnitude;
            var step = (residual <= 1 ? 1 : residual <= 2 ? 2 : residual <= 5 ? 5 : 10) * magnitude;
            var decimals = Math.Max(0, Math.Min(15, -(int)Math.Floor(Math.Log10(step))));

            var ticks = new List<double>();
            for (var k = Math.Ceiling(min / step); k * step <= max + step * 1e-9; k++)
                ticks.Add(Math.Round(k * step, decimals));
            return ticks.ToArray();
        }
    }
}
