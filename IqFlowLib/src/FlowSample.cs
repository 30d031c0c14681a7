using System.Runtime.InteropServices;

/// <summary>
/// One flow sample of the native IqFlow code, byte packed: the fields IqFlowCodeWrapper.WriteSample
/// writes, in the order it writes them (196 bytes). Velocities are in mm/s, 32639 marking a missing
/// one; CorScore uses 0xFF and Amp 0xFFFF as their missing markers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct FlowSample
{
    public uint SampleNumber;
    public double SampleTime;
    public double Depth;
    public double Stage;
    public double Area;
    public double Flow;
    public short Vel_Mean;
    public short Vel_Index;
    public double Volume_Total;
    public double Volume_Positive;
    public double Volume_Negative;
    public fixed short Vel[4];
    public fixed short VelXYZ[4];
    public fixed short VelOBS[4];
    public fixed short VelStd[4];
    public fixed byte CorScore[4];
    public fixed ushort Amp[4];
    public fixed short SNR[4];
    public fixed ushort NoiseLevel[5];
    public double Range;
    public float Temp;
    public float SoundSpeed;
    public float Pressure;
    public float PressOffsetAdjust;
    public float AdjustedPressure;
    public float Batt;
    public float BestFilteredM;
    public short Pitch;
    public short Roll;
    public byte VbPercentGood;
    public sbyte HorizontalSkew;
    public byte SystemInWater;
    public ushort SystemStatus;
    public double CellEnd;
    public byte OverPressureState;
    public double CellEndIvc;
}
