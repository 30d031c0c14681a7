using System.Runtime.InteropServices;

/// <summary>
/// One flow subsample of the native IqFlow code, byte packed: the fields
/// IqFlowCodeWrapper.WriteSubSample writes, in the order it writes them. The beam profiles of the
/// subsample go to tables of their own and are not named here.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FlowSubSample
{
    public uint SampleNumber;
    public UswFlowParameters UswFlow;
}
