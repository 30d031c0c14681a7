using System.Windows;
using Talrarel.Globals.Persistence;

namespace Talrarel.UI
{
    /// <summary>
    /// Where a window was and how large it was when it was last closed, kept in the settings.
    /// </summary>
    public class WindowConfiguration
    {
        /// <summary>
        /// Reads a configuration written by Serialize. With no bag the window keeps the size and
        /// place it opens with.
        /// </summary>
        public WindowConfiguration(PropertyBag serializationInfo)
        {
            if (serializationInfo == null)
            {
                return;
            }

            Left = serializationInfo.GetDouble("Left", 0.0);
            Top = serializationInfo.GetDouble("Top", 0.0);
            Width = serializationInfo.GetDouble("Width", 0.0);
            Height = serializationInfo.GetDouble("Height", 0.0);
            HasBounds = Width > 0 && Height > 0;
            IsMaximized = serializationInfo.GetBoolean("IsMaximized", false);
        }

        /// <summary>
        /// Takes the place, size and state of the window.
        /// </summary>
        public WindowConfiguration(Window window)
        {
            var bounds = window.RestoreBounds;
            HasBounds = !bounds.IsEmpty;
            if (HasBounds)
            {
                Left = bounds.Left;
                Top = bounds.Top;
                Width = bounds.Width;
                Height = bounds.Height;
            }
            IsMaximized = window.WindowState == WindowState.Maximized;
        }

        /// <summary>
        /// Whether a place and size were kept.
        /// </summary>
        public bool HasBounds { get; private set; }

        public double Left { get; private set; }

        public double Top { get; private set; }

        public double Width { get; private set; }

        public double Height { get; private set; }

        public bool IsMaximized { get; private set; }

        /// <summary>
        /// Puts the window where it was, as far as that place is still on the screen.
        /// </summary>
        public void ApplyTo(Window window)
        {
            if (HasBounds &&
                Left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth && Left + Width > SystemParameters.VirtualScreenLeft &&
                Top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight && Top + Height > SystemParameters.VirtualScreenTop)
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = Left;
                window.Top = Top;
                window.Width = Width;
                window.Height = Height;
            }

            if (IsMaximized)
            {
                window.WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Key names are the persistence format; the constructor reads the same names.
        /// </summary>
        public PropertyBag Serialize()
        {
            var serializationInfo = new PropertyBag();
            if (HasBounds)
            {
                serializationInfo.AddValue("Left", Left);
                serializationInfo.AddValue("Top", Top);
                serializationInfo.AddValue("Width", Width);
                serializationInfo.AddValue("Height", Height);
            }
            serializationInfo.AddValue("IsMaximized", IsMaximized);
            return serializationInfo;
        }
    }
}
