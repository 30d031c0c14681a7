// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: a rectangle in data
// coordinates (the visible area of a chart, or the bounds of a graph's content).
using System;
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// A rectangle in data coordinates, given by its lower-left corner, width and height.
    /// </summary>
    public struct DataRect : IEquatable<DataRect>
    {
        public DataRect(double xMin, double yMin, double width, double height)
            : this()
        {
            XMin = xMin;
            YMin = yMin;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The rectangle spanned by two opposite corners, in any order.
        /// </summary>
        public DataRect(Point point1, Point point2)
            : this(Math.Min(point1.X, point2.X), Math.Min(point1.Y, point2.Y),
                   Math.Abs(point2.X - point1.X), Math.Abs(point2.Y - point1.Y))
        {
        }

        public double XMin { get; set; }

        public double YMin { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public double XMax
        {
            get { return XMin + Width; }
        }

        public double YMax
        {
            get { return YMin + Height; }
        }

        /// <summary>
        /// Whether the rectangle has a finite, positive width and height, so that it can be shown.
        /// </summary>
        internal bool IsDrawable
        {
            get
            {
                return Width > 0 && Height > 0 && !double.IsInfinity(Width) && !double.IsInfinity(Height) &&
                       !double.IsNaN(XMin) && !double.IsNaN(YMin) && !double.IsInfinity(XMin) && !double.IsInfinity(YMin);
            }
        }

        /// <summary>
        /// Whether the point lies inside the rectangle or on its edge.
        /// </summary>
        public bool Contains(double x, double y)
        {
            return x >= XMin && x <= XMax && y >= YMin && y <= YMax;
        }

        /// <summary>
        /// Grows the rectangle so that it holds the point.
        /// </summary>
        public void Union(Point point)
        {
            var xMin = Math.Min(XMin, point.X);
            var yMin = Math.Min(YMin, point.Y);
            var xMax = Math.Max(XMax, point.X);
            var yMax = Math.Max(YMax, point.Y);
            XMin = xMin;
            YMin = yMin;
            Width = xMax - xMin;
            Height = yMax - yMin;
        }

        /// <summary>
        /// The smallest rectangle that holds both.
        /// </summary>
        internal static DataRect Union(DataRect rect1, DataRect rect2)
        {
            return new DataRect(new Point(Math.Min(rect1.XMin, rect2.XMin), Math.Min(rect1.YMin, rect2.YMin)),
                                new Point(Math.Max(rect1.XMax, rect2.XMax), Math.Max(rect1.YMax, rect2.YMax)));
        }

        public bool Equals(DataRect other)
        {
            return XMin.Equals(other.XMin) && YMin.Equals(other.YMin) && Width.Equals(other.Width) && Height.Equals(other.Height);
        }

        public override bool Equals(object obj)
        {
            return obj is DataRect && Equals((DataRect)obj);
        }

        public override int GetHashCode()
        {
            return XMin.GetHashCode() ^ (YMin.GetHashCode() * 397) ^ (Width.GetHashCode() * 17) ^ Height.GetHashCode();
        }
    }

    /// <summary>
    /// Zooming a <see cref="DataRect"/> about its centre.
    /// </summary>
    public static class DataRectExtensions
    {
        /// <summary>
        /// The rectangle with the same centre and its width and height multiplied by the ratio.
        /// </summary>
        public static DataRect ZoomOutFromCenter(this DataRect rect, double ratio)
        {
            return Zoom(rect, ratio);
        }

        /// <summary>
        /// The rectangle with the same centre and its width and height divided by the ratio.
        /// </summary>
        public static DataRect ZoomInToCenter(this DataRect rect, double ratio)
        {
            return Zoom(rect, 1.0 / ratio);
        }

        private static DataRect Zoom(DataRect rect, double factor)
        {
            var centerX = rect.XMin + rect.Width / 2;
            var centerY = rect.YMin + rect.Height / 2;
            var width = rect.Width * factor;
            var height = rect.Height * factor;
            return new DataRect(centerX - width / 2, centerY - height / 2, width, height);
        }
    }
}
