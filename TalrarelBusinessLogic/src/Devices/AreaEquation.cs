using System.Linq;
using Talrarel.Globals.Persistence;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// The area equation that is loaded into the TALRAREL IQ.
    /// </summary>
    public class AreaEquation : IPropertyBagSerializable
    {
        /// <summary>
        /// Sets the properties of the area equation from information contained in the property bag.
        /// </summary>
        public AreaEquation(PropertyBag serializationInfo)
        {
            // Keys must match those written in Serialize; ChannelShapeConfiguration builds its
            // equation list from these bags.
            EquationType = serializationInfo.GetEnum<AreaEquationType>("EquationType");
            MinStage = serializationInfo.GetDouble("MinStage");
            MaxStage = serializationInfo.GetDouble("MaxStage");
            ConstantA = serializationInfo.GetDouble("ConstantA");
            ConstantB = serializationInfo.GetDouble("ConstantB");
            ConstantC = serializationInfo.GetDouble("ConstantC");
        }

        /// <summary>
        /// Creates a new AreaEquation with the values specified.
        /// </summary>
        public AreaEquation(AreaEquationType equationType, double minStage, double maxStage, double constantA, double constantB, double constantC)
        {
            // No validation is done: the stage range and constants are kept as given, so a caller
            // may pass MinStage above MaxStage.
            EquationType = equationType;
            MinStage = minStage;
            MaxStage = maxStage;
            ConstantA = constantA;
            ConstantB = constantB;
            ConstantC = constantC;
        }

        /// <summary>
        /// Serializes the object
        /// </summary>
        public PropertyBag Serialize()
        {
            PropertyBag info = new PropertyBag();

            // The enum is stored through AddValue and read back with GetEnum, so renaming enum
            // members can break old projects.
            info.AddValue("EquationType", EquationType);
            info.AddValue("MinStage", MinStage);
            info.AddValue("MaxStage", MaxStage);
            info.AddValue("ConstantA", ConstantA);
            info.AddValue("ConstantB", ConstantB);
            info.AddValue("ConstantC", ConstantC);

            return info;
        }

        /// <summary>
        /// The type of equation (power, quadratic, etc.)
        /// </summary>
        public AreaEquationType EquationType { get; private set; }


        /// <summary>
        /// The minimum stage level for which this equation applies. (Meters) 
        /// </summary>
        public double MinStage { get; private set; }


        /// <summary>
        /// The maximum stage level for which this equation applies. (Meters) 
        /// </summary>
        public double MaxStage { get; private set; }


        /// <summary>
        /// The A, B, C constants respectively.
        /// </summary>
        public double ConstantA { get; private set; }
        /// <summary>
        /// Like ConstantA, set only by the constructors; an equation with all three at 0 is treated
        /// as empty when read from the device.
        /// </summary>
        public double ConstantB { get; private set; }
        public double ConstantC { get; private set; }
    }
}
