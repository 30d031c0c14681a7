// Stand-in for DynamicDataDisplay, a WPF chart-plotting library: the side of the plot area an
// axis is shown on.
namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    public enum AxisPlacement
    {
        Left,
        Right,
        Bottom
    }
}
