using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace Talrarel.UI
{
    /// <summary>
    /// The colours offered for chart lines and colour maps. Settings keep a colour by its index in
    /// <see cref="CommonColors"/>.
    /// </summary>
    public static class CommonColorList
    {
        /// <summary>
        /// The named colours (Transparent, AliceBlue ... YellowGreen), in their usual order.
        /// </summary>
        public static readonly ReadOnlyCollection<Color> CommonColors = new ReadOnlyCollection<Color>(
            Enum.GetValues(typeof(KnownColor)).Cast<KnownColor>()
                .Select(Color.FromKnownColor)
                .Where(c => !c.IsSystemColor)
                .ToArray());

        /// <summary>
        /// The colours of the lines drawn one per cell or element, used in turn.
        /// </summary>
        private static readonly IList<Color> LineColors = new[]
            {
                Color.Blue, Color.Red, Color.Green, Color.DarkOrange, Color.Purple,
                Color.Brown, Color.Magenta, Color.Teal, Color.Olive, Color.Black
            };

        /// <summary>
        /// The colour at the index of <see cref="CommonColors"/>; an index outside the list gives
        /// the first colour.
        /// </summary>
        public static Color GetColorByIndex(int index)
        {
            return index >= 0 && index < CommonColors.Count ? CommonColors[index] : CommonColors[0];
        }

        /// <summary>
        /// The colour of line <paramref name="index"/>.
        /// </summary>
        public static Color GetLineColorByIndex(int index)
        {
            return LineColors[Math.Abs(index) % LineColors.Count];
        }

        /// <summary>
        /// The colour of line <paramref name="index"/> for WPF brushes, e.g. the legend of the
        /// lines.
        /// </summary>
        public static System.Windows.Media.Color GetWindowsLineColorByIndex(int index)
        {
            var color = GetLineColorByIndex(index);
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
