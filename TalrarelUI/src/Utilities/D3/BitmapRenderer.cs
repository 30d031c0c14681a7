namespace Talrarel.UI.Utilities.D3
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// A picture drawn with GDI+ (Graphics) off screen and handed to WPF as a BitmapSource.
    /// </summary>
    public sealed class BitmapRenderer : IDisposable
    {
        /// <summary>
        /// GDI+ fails on coordinates of some millions of pixels; points far outside the picture are
        /// drawn at this distance instead.
        /// </summary>
        private const float CoordinateLimit = 1000000f;

        private readonly Bitmap _bitmap;

        public BitmapRenderer(int width, int height)
        {
            _bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppPArgb);
            Graphics = Graphics.FromImage(_bitmap);
            Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        }

        public Graphics Graphics { get; private set; }

        /// <summary>
        /// Draws the line through the points. A point that has no place (NaN or infinite
        /// coordinate) breaks the line there; the parts on either side are drawn.
        /// </summary>
        public void CheckCoordinatesAndDrawPolyline(Pen pen, PointF[] points)
        {
            var part = new List<PointF>();
            foreach (var point in points)
            {
                if (float.IsNaN(point.X) || float.IsNaN(point.Y) || float.IsInfinity(point.X) || float.IsInfinity(point.Y))
                {
                    DrawPart(pen, part);
                    part.Clear();
                    continue;
                }

                part.Add(new PointF(Limit(point.X), Limit(point.Y)));
            }
            DrawPart(pen, part);
        }

        /// <summary>
        /// The picture drawn so far.
        /// </summary>
        public BitmapSource ToBitmapSource()
        {
            Graphics.Flush();
            var bounds = new Rectangle(0, 0, _bitmap.Width, _bitmap.Height);
            var data = _bitmap.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                var source = BitmapSource.Create(
                    bounds.Width, bounds.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null,
                    data.Scan0, data.Stride * bounds.Height, data.Stride);
                source.Freeze();
                return source;
            }
            finally
            {
                _bitmap.UnlockBits(data);
            }
        }

        public void Dispose()
        {
            Graphics.Dispose();
            _bitmap.Dispose();
        }

        private void DrawPart(Pen pen, List<PointF> part)
        {
            if (part.Count >= 2)
            {
                Graphics.DrawLines(pen, part.ToArray());
            }
        }

        private static float Limit(float coordinate)
        {
            return Math.Max(-CoordinateLimit, Math.Min(CoordinateLimit, coordinate));
        }
    }
}
