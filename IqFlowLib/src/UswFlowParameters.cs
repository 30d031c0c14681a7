using System.Runtime.InteropServices;

/// <summary>
/// The flow fit of one subsample, byte packed (72 bytes): the fields IqFlowCodeWrapper.WriteSubSample
/// writes to the "UswFlow" child of a subsample, in the order it writes them.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct UswFlowParameters
{
    public fixed ushort NumberGoodCells[4];
    public float BestM;
    public float BestA;
    public float BestFilteredM;
    public float BestFilteredA;
    public fixed float HorizFitCoeff[3];
    public fixed float HorizFitCoeffFilt[3];
    public float HorizFitMinY;
    public float HorizFitMaxY;
    public fixed float skewAdjust[2];
    public fixed float skewAdjustFilt[2];
}
