using System;
using Talrarel.Framework.Units;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Evaluates and compares channel area equations, and converts the power-form constant A
    /// between native and display length units.
    /// </summary>
    public static class AreaEquationExtensions
    {
        /// <summary>
        /// Calculates the area using the given equation. Stage min, max, and area will be returned in B.U.
        /// For equation type power, the constant 'a' describes the constant in native units. I.E. ft^(2/c*(c-1))
        /// </summary>
        /// <param name="areaEquation">The area equation to be used for the calculation.</param>
        /// <param name="stage">The stage to use for the equation.</param>
        /// <returns>The area at the given stage using the given area equation.</returns>
        public static Double CalculateArea(this AreaEquation areaEquation, Double stage)
        {
            // The range check is inclusive at both ends. Stages outside [MinStage, MaxStage] give
            // NaN, so callers must test for NaN rather than expect an exception.
            if (stage < areaEquation.MinStage || stage > areaEquation.MaxStage)
            {
                return Double.NaN;
            }
            // Every type other than Quadratic uses the power form (A*(stage-B))^C. Example: A=2,
            // B=1, C=1.5, stage=3 gives 4^1.5 = 8. When A*(stage-B) is negative and C is not a
            // whole number, Math.Pow returns NaN.
            if (areaEquation.EquationType != AreaEquationType.Quadratic)
            {
                return Math.Pow((areaEquation.ConstantA * (stage - areaEquation.ConstantB)), areaEquation.ConstantC);
            }
            // Quadratic form A*stage^2 + B*stage + C. Example: A=1, B=2, C=3, stage=2 gives 4+4+3
            // = 11.
            return (areaEquation.ConstantA * (stage * stage)) + (areaEquation.ConstantB * stage) + areaEquation.ConstantC;
        }

        /// <summary>
        /// Tests if the area equation has the same properties as the given equation.
        /// Does not check if both are the same object, but just if the values are the same.
        /// </summary>
        /// <param name="areaEquation">The area equation to test.</param>
        /// <param name="anotherEquation">The area equation to test against.</param>
        /// <returns>True if the area equation has the same properties, false otherwise.</returns>
        public static bool HasSamePropertiesAs(this AreaEquation areaEquation, AreaEquation anotherEquation)
        {
            // Exact double equality, with no tolerance. EquationType is compared as well, so a power
            // and a parabolic equation with equal constants count as different.
            return areaEquation.EquationType == anotherEquation.EquationType &&
                 areaEquation.MinStage == anotherEquation.MinStage &&
                 areaEquation.MaxStage == anotherEquation.MaxStage &&
                 areaEquation.ConstantA == anotherEquation.ConstantA &&
                 areaEquation.ConstantB == anotherEquation.ConstantB &&
                 areaEquation.ConstantC == anotherEquation.ConstantC;
        }

        /// <summary>
        /// For equation type power, the constant 'a' describes the constant in native units. I.E. ft^(2/c*(c-1))
        /// Use this function to convert the native constant into the constant in display length units.
        /// </summary>
        /// <param name="areaEquation">The area equation to convert.</param>
        /// <param name="displayLengthUnit">The display length unit.</param>
        /// <returns>The converted display constant A.</returns>
        public static double ConvertNativeToDisplayPowerConstantA(this AreaEquation areaEquation, IUnitOfMeasurement displayLengthUnit)
        {
            // Only power equations carry a unit-dependent A. Other types return NaN, not the
            // unchanged constant.
            if (areaEquation.EquationType != AreaEquationType.Power)
			{
                return Double.NaN;
			}
            // Scales A by (display units per base unit)^(2/C - 1). Example: C=2 gives exponent 0,
            // so A is unchanged. C=1 with a factor of 3.28 gives A*3.28.
            return areaEquation.ConstantA * Math.Pow(displayLengthUnit.ConvertFromBaseUnit(1), ((2 / areaEquation.ConstantC) - 1));
        }

        /// <summary>
        /// For equation type power, the constant 'a' describes the constant in native units. I.E. ft^(2/c*(c-1))
        /// Use this function to convert the constant from display length units into the constant in native length units.
        /// </summary>
        /// <param name="constantA">The constant A in display length units.</param>
        /// <param name="constantC">The constant C.</param>
        /// <param name="displayLengthUnit">The display length unit.</param>
        /// <returns>The converted native constant A.</returns>
        public static double ConvertDisplayToNativePowerConstantA(double constantA, double constantC, IUnitOfMeasurement displayLengthUnit)
        {
            // Exact inverse of ConvertNativeToDisplayPowerConstantA for the same C and unit. C
            // must be nonzero, or the exponent becomes infinite.
            return constantA / Math.Pow(displayLengthUnit.ConvertFromBaseUnit(1), ((2/constantC) - 1));
        }
    }
}
