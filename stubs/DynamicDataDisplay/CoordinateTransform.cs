// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: conversion from screen
// coordinates to data coordinates of a chart's plot area.
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// Maps the output rectangle of the plot area back onto the visible data rectangle: data X grows
    /// to the right and data Y grows upwards, while screen Y grows downwards.
    /// </summary>
    public sealed class CoordinateTransform
    {
        private readonly DataRect _visible;
        private readonly Rect _output;

        public CoordinateTransform(DataRect visible, Rect output)
        {
            _visible = visible;
            _output = output;
        }

        public Point ScreenToData(Point screenPoint)
        {
            var x = _visible.XMin + (screenPoint.X - _output.Left) / _output.Width * _visible.Width;
            var y = _visible.YMin + (_output.Bottom - screenPoint.Y) / _output.Height * _visible.Height;
            return new Point(x, y);
        }
    }
}
