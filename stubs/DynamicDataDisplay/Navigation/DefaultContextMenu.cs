// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: the items of a chart's context
// menu.
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Microsoft.Research.DynamicDataDisplay.Navigation
{
    /// <summary>
    /// The context menu of a chart. <see cref="StaticMenuItems"/> starts with three items, in this
    /// order: fit to view, copy a picture of the chart to the clipboard, save a picture of the
    /// chart as a PNG file.
    /// </summary>
    public sealed class DefaultContextMenu
    {
        private readonly Plotter2D _plotter;
        private readonly ObservableCollection<object> _staticMenuItems = new ObservableCollection<object>();

        internal DefaultContextMenu(Plotter2D plotter)
        {
            _plotter = plotter;

            var fitToView = new MenuItem { Header = "Fit to View" };
            fitToView.Click += (sender, e) => _plotter.Viewport.FitToView();
            _staticMenuItems.Add(fitToView);

            var copyScreenshot = new MenuItem { Header = "Copy Screenshot" };
            copyScreenshot.Click += (sender, e) => CopyScreenshot();
            _staticMenuItems.Add(copyScreenshot);

            var saveScreenshot = new MenuItem { Header = "Save Screenshot" };
            saveScreenshot.Click += (sender, e) => SaveScreenshot();
            _staticMenuItems.Add(saveScreenshot);
        }

        /// <summary>
        /// The menu items (MenuItem objects); the menu shows them as they are now.
        /// </summary>
        public ObservableCollection<object> StaticMenuItems
        {
            get { return _staticMenuItems; }
        }

        private BitmapSource RenderScreenshot()
        {
            var width = (int)System.Math.Ceiling(_plotter.ActualWidth);
            var height = (int)System.Math.Ceiling(_plotter.ActualHeight);
            if (width <= 0 || height <= 0)
                return null;
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            // Drawn through a brush so that the chart's offset in its window does not shift it.
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
                context.DrawRectangle(new VisualBrush(_plotter), null, new Rect(0, 0, width, height));
            bitmap.Render(visual);
            return bitmap;
        }

        private void CopyScreenshot()
        {
            var screenshot = RenderScreenshot();
            if (screenshot != null)
                Clipboard.SetImage(screenshot);
        }

        private void SaveScreenshot()
        {
            var screenshot = RenderScreenshot();
            if (screenshot == null)
                return;
            var dialog = new SaveFileDialog { Filter = "PNG image (*.png)|*.png", DefaultExt = ".png" };
            if (dialog.ShowDialog(Window.GetWindow(_plotter)) != true)
                return;
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(screenshot));
            using (var stream = File.Create(dialog.FileName))
                encoder.Save(stream);
        }
    }
}
