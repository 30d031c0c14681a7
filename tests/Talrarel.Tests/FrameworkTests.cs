/*
 * Tests the unit conversions and the resolver. Each conversion case gives a unit, a value in the
 * base unit and the value expected in that unit, and is checked in both directions to six
 * decimals. The resolver tests scan this assembly, where SharedPart carries the Component
 * attribute and ViewPart derives from ControlModelBase and takes the resolver in its constructor.
 */
using System;
using System.Linq;
using Talrarel.Framework.Ioc;
using Talrarel.Framework.UI;
using Talrarel.Framework.Units;
using Xunit;

namespace Talrarel.Tests
{
    public class FrameworkTests
    {
        /// <summary>
        /// A resolver gives every Resolve of this type the same instance. A second resolver makes
        /// an instance of its own.
        /// </summary>
        [Component]
        public class SharedPart
        {
        }

        /// <summary>
        /// Each Resolve of this type makes a new instance, built with the resolver that resolved
        /// it.
        /// </summary>
        public class ViewPart : ControlModelBase
        {
            public ViewPart(IResolver resolver) : base(resolver)
            {
            }
        }

        internal static IUnitOfMeasurement Unit(MeasurementType measurementType, string unitName)
        {
            // First throws if no unit of the type has that name.
            return measurementType.Units.First(u => u.IqUnitName == unitName);
        }

        [Fact]
        public void ConvertsBaseValuesToTheDisplayUnitsAndBack()
        {
            // For example, 1 m is 3.280839895 ft. The Fahrenheit cases test the offset as well as
            // the scale: 100 maps to 212, and -40 maps to -40, which a scale alone would send to
            // -72.
            var cases = new[]
            {
                Tuple.Create(Unit(LengthMeasurementType.Instance, "ft"), 1.0, 3.280839895),
                Tuple.Create(LengthMeasurementType.Instance.MillimeterUnit, 0.25, 250.0),
                Tuple.Create(VelocityMeasurementType.Instance.MillimetersPerSecondUnit, 0.5, 500.0),
                Tuple.Create(Unit(VelocityMeasurementType.Instance, "ft/s"), 1.0, 3.280839895),
                Tuple.Create(Unit(FlowMeasurementType.Instance, "cfs"), 1.0, 35.314666721),
                Tuple.Create(Unit(VolumeMeasurementType.Instance, "gal"), 1.0, 264.172052358),
                Tuple.Create(Unit(AreaMeasurementType.Instance, "ft2"), 1.0, 10.763910417),
                Tuple.Create(Unit(TemperatureMeasurementType.Instance, "F"), 100.0, 212.0),
                Tuple.Create(Unit(TemperatureMeasurementType.Instance, "F"), -40.0, -40.0),
                Tuple.Create(Unit(PressureMeasurementType.Instance, "psi"), 1.0, 1.450377377),
                Tuple.Create(Unit(SoundSpeedMeasurementType.Instance, "ft/s"), 1500.0, 4921.259843),
                Tuple.Create(BaseUnits.Flow, 2.0, 2.0),
            };

            foreach (var c in cases)
            {
                Assert.Equal(c.Item3, c.Item1.ConvertFromBaseUnit(c.Item2), 6);
                // The same pair converted back must give the base value again.
                Assert.Equal(c.Item2, c.Item1.ConvertToBaseUnit(c.Item3), 6);
            }
        }

        [Fact]
        public void ValueWithoutUnitIsLeftAsItIs()
        {
            // With no unit, the value comes back unchanged. With a unit, it is converted: 2.5 m
            // becomes 2500 mm.
            Assert.Equal(2.5, ((IUnitOfMeasurement)null).ConvertFromBaseUnitOrNoUnit(2.5));
            Assert.Equal(2500.0, LengthMeasurementType.Instance.MillimeterUnit.ConvertFromBaseUnitOrNoUnit(2.5), 9);
        }

        [Fact]
        public void ResolverSharesOneInstanceOfAComponent()
        {
            var resolver = new Resolver(typeof(FrameworkTests).Assembly);

            Assert.Same(resolver.Resolve<SharedPart>(), resolver.Resolve<SharedPart>());
            Assert.NotSame(resolver.Resolve<ViewPart>(), resolver.Resolve<ViewPart>());
            Assert.Same(resolver, resolver.Resolve<ViewPart>().Resolver);
            Assert.NotSame(resolver.Resolve<SharedPart>(), new Resolver(typeof(FrameworkTests).Assembly).Resolve<SharedPart>());
        }
    }
}
