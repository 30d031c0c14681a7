namespace Talrarel.UI.Utilities.D3.Ticks
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Research.DynamicDataDisplay.Charts;

    /// <summary>
    /// Ticks of an axis at round values: multiples of 1, 2 or 5 times a power of ten, without the
    /// rounding noise of repeated additions (0.3, not 0.30000000000000004).
    /// </summary>
    public class SensibleMajorTicksProvider : ITicksProvider<double>
    {
        public double[] GetTicks(double min, double max, int ticksCount)
        {
            var span = max - min;
            if (!(span > 0) || double.IsInfinity(span) || ticksCount < 1)
            {
                return new double[0];
            }

            var roughStep = span / ticksCount;
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(roughStep)));
            var residual = roughStep / magnitude;
            var step = (residual <= 1 ? 1 : residual <= 2 ? 2 : residual <= 5 ? 5 : 10) * magnitude;
            step = Math.Max(step, MinimumStep);
            var decimals = Math.Max(0, Math.Min(15, -(int)Math.Floor(Math.Log10(step))));

            var ticks = new List<double>();
            for (var k = Math.Ceiling(min / step); k * step <= max + (step * 1e-9); k++)
            {
                ticks.Add(Math.Round(k * step, decimals));
            }
            return ticks.ToArray();
        }

        /// <summary>
        /// The smallest distance between two ticks; none by default.
        /// </summary>
        protected virtual double MinimumStep
        {
            get { return 0.0; }
        }
    }
}
