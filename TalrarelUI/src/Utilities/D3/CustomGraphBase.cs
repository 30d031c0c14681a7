namespace Talrarel.UI.Utilities.D3
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Threading;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using Microsoft.Research.DynamicDataDisplay;

    /// <summary>
    /// Base of the graphs that draw their own picture of the chart's visible data rectangle
    /// (RenderFrame, usually through a BitmapRenderer). The picture is drawn again when the chart
    /// is moved, zoomed or resized, and when ScheduleRefreshGraph is called.
    /// </summary>
    public abstract class CustomGraphBase : FrameworkElement, ICustomGraph
    {
        private static readonly BitmapSource BlankImage = CreateBlankImage();

        private Plotter2D _plotter;
        private BitmapSource _frame;
        private Rect _frameOutput;
        private int _isRefreshScheduled;

        public Plotter Plotter
        {
            get { return _plotter; }
        }

        public virtual void OnPlotterAttached(Plotter plotter)
        {
            _plotter = (Plotter2D)plotter;
            _plotter.Viewport.PropertyChanged += ViewportPropertyChanged;
            ScheduleRefreshGraph();
        }

        public virtual void OnPlotterDetaching(Plotter plotter)
        {
            _plotter.Viewport.PropertyChanged -= ViewportPropertyChanged;
            _plotter = null;
            _frame = null;
            InvalidateVisual();
        }

        public void ScheduleRefreshGraph()
        {
            if (Interlocked.Exchange(ref _isRefreshScheduled, 1) == 1)
            {
                return;
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RefreshGraph));
        }

        /// <summary>
        /// Draws the part of the graph inside <paramref name="dataRect"/> as a picture of the size
        /// of <paramref name="outputRect"/> (the plot area).
        /// </summary>
        protected abstract BitmapSource RenderFrame(DataRect dataRect, Rect outputRect);

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (_frame != null)
            {
                drawingContext.DrawImage(_frame, new Rect(_frameOutput.Left, _frameOutput.Top, _frame.Width, _frame.Height));
            }
        }

        /// <summary>
        /// A transparent picture of one pixel, for a frame with nothing to draw.
        /// </summary>
        public static BitmapSource NewBlankImage()
        {
            return BlankImage;
        }

        /// <summary>
        /// The pixel of the plot area's picture at a data point: x grows to the right, y upwards
        /// in the data and downwards in the picture.
        /// </summary>
        public static PointF DataToPixelCoordinates(double x, double y, DataRect dataRect, Rect outputRect)
        {
            return new PointF(DataToPixelX(x, dataRect, outputRect), DataToPixelY(y, dataRect, outputRect));
        }

        public static float DataToPixelX(double x, DataRect dataRect, Rect outputRect)
        {
            return (float)((x - dataRect.XMin) / dataRect.Width * outputRect.Width);
        }

        public static float DataToPixelY(double y, DataRect dataRect, Rect outputRect)
        {
            return (float)(outputRect.Height - (y - dataRect.YMin) / dataRect.Height * outputRect.Height);
        }

        private void RefreshGraph()
        {
            Interlocked.Exchange(ref _isRefreshScheduled, 0);
            if (_plotter == null)
            {
                return;
            }

            var output = _plotter.Viewport.Output;
            _frameOutput = output;
            _frame = output.Width > 0 && output.Height > 0 ? RenderFrame(_plotter.Visible, output) : null;
            InvalidateVisual();
        }

        private void ViewportPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ScheduleRefreshGraph();
        }

        private static BitmapSource CreateBlankImage()
        {
            var image = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Pbgra32, null, new byte[4], 4);
            image.Freeze();
            return image;
        }
    }
}
