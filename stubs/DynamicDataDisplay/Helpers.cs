// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: small helpers for lists of
// plotter elements, colours and numbers.
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Microsoft.Research.DynamicDataDisplay
{
    public static class IListExtensions
    {
        /// <summary>
        /// Removes every item that is of the given type or derives from it.
        /// </summary>
        public static void RemoveAll<T>(this IList<T> list, Type type)
        {
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (type.IsInstanceOfType(list[i]))
                    list.RemoveAt(i);
            }
        }
    }

    public static class ColorHelper
    {
        /// <summary>
        /// The colour packed as a 32-bit ARGB value (alpha in the high byte).
        /// </summary>
        public static int ToArgb(this Color color)
        {
            return (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;
        }
    }

    public static class MathHelper
    {
        public static bool IsNaN(this double d)
        {
            return double.IsNaN(d);
        }
    }
}
