namespace Talrarel.Globals.Structures
{
    /// <summary>
    /// A survey point of a channel cross-section, in metres: Y across the channel, Z the bottom
    /// elevation and Z2 the top elevation, which only pipes use (0 for other shapes).
    /// </summary>
    public struct PositionYzz2
    {
        public PositionYzz2(double y, double z)
            : this(y, z, 0.0)
        {
        }

        public PositionYzz2(double y, double z, double z2)
            : this()
        {
            Y = y;
            Z = z;
            Z2 = z2;
        }

        public double Y { get; private set; }

        public double Z { get; private set; }

        public double Z2 { get; private set; }
    }
}
