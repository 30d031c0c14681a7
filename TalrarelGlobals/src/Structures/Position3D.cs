namespace Talrarel.Globals.Structures
{
    /// <summary>
    /// A point in the instrument's coordinates, in metres.
    /// </summary>
    public struct Position3D
    {
        public Position3D(double x, double y, double z)
            : this()
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }

        public double Y { get; private set; }

        public double Z { get; private set; }
    }
}
