namespace Talrarel.BusinessLogic.Devices
{
    using System;

    using Talrarel.Globals.Structures;

    /// <summary>
    /// This class is responsible for calculating and returning the start and end
    /// points for a beam vector.  The points are depicted as Position3D objects
    /// and they are returned as out parameters.
    /// </summary>
    public static class BeamCalculations
    {
        #region Calculate Beam Vector Method

        /// <summary>
        /// This method is responsible for calculating the start and end points of
        /// a beam.
        /// </summary>
        public static void CalculateBeamVector(BeamInfoConfiguration beam, IqOrientation iqOrientation, out Position3D startPoint, out Position3D endPoint)
        {
            double beamAzimuthRadians = beam.BeamAzimuth;
            double beamElevationRadians = beam.BeamElevation;

            // Stretches the stored range along the slant. For example, a range of 10 at an
            // elevation of 0.5 rad gives 10 / cos(0.5), about 11.4, so the vertical component
            // below comes back to 10.
            double beamMaximumRange = beam.BeamMaximumRange / Math.Cos(beamElevationRadians);

            // Down looking, an unset orientation, and beam 5 all use the spherical split. Every
            // other orientation takes the side looking branch.
            if (iqOrientation == IqOrientation.DownLooking || iqOrientation == default(IqOrientation) || beam.BeamNumber == 5)
            {
                // define the size and orientation of the vector using sphere
                var vectorWidth = (float)(beamMaximumRange * Math.Sin(beamElevationRadians) * Math.Cos(beamAzimuthRadians));
                // Width and height share sin(elevation) and are split by azimuth, so an azimuth of
                // 0 puts the whole horizontal part into X.
                var vectorHeight = (float)(beamMaximumRange * Math.Sin(beamElevationRadians) * Math.Sin(beamAzimuthRadians));
                var vectorDepth = (float)(beamMaximumRange * Math.Cos(beamElevationRadians));

                startPoint = new Position3D(beam.BeamOffsetX,
                    beam.BeamOffsetY,
                    beam.BeamOffsetZ);

                endPoint = new Position3D(beam.BeamOffsetX + vectorWidth,
                    beam.BeamOffsetY + vectorHeight,
                    beam.BeamOffsetZ + vectorDepth);

            }
            else //side looking
            {
                var vectorHeight = (float)(beamMaximumRange * Math.Sin(beamElevationRadians));
                var vectorDepth = (float)(beamMaximumRange * Math.Cos(beamElevationRadians));
                var vectorWidth = (float)(beamMaximumRange * Math.Sin(beamAzimuthRadians));

                // Set to 1, so the Y values pass through unchanged.
                const float mirrorInYAxis = 1f;
                startPoint = new Position3D(beam.BeamOffsetX,
                    beam.BeamOffsetY * mirrorInYAxis,
                    beam.BeamOffsetZ);

                // Here the elevation component goes to X, the depth to Y and the azimuth component
                // to Z. The axes differ from the down looking branch.
                endPoint = new Position3D(beam.BeamOffsetX + vectorHeight,
                    (beam.BeamOffsetY + vectorDepth) * mirrorInYAxis,
                    beam.BeamOffsetZ + vectorWidth);
            }
        }

        /// <summary>
        /// Uses the given beamRange as the vector length with no cosine stretch, and ignores
        /// orientation. The axis mapping matches the side looking branch.
        /// </summary>
        public static void CalculateSLBeamVector(BeamInfoConfiguration beam, float beamRange, out Position3D startPoint, out Position3D endPoint)
        {
            double beamAzimuthRadians = beam.BeamAzimuth;
            double beamElevationRadians = beam.BeamElevation;

            // define the size and orientation of the vector using sphere
            var vectorHeight = (float)(beamRange * Math.Sin(beamElevationRadians));
            var vectorDepth = (float)(beamRange * Math.Cos(beamElevationRadians));
            var vectorWidth = (float)(beamRange * Math.Sin(beamAzimuthRadians));

            startPoint = new Position3D(beam.BeamOffsetX,
                beam.BeamOffsetY,
                beam.BeamOffsetZ);

            endPoint = new Position3D(beam.BeamOffsetX + vectorHeight,
                beam.BeamOffsetY + vectorDepth,
                beam.BeamOffsetZ + vectorWidth);
        }

        #endregion
    }
}
