// Replacement for the type-code enums of Components3 that callers cast to byte and pass to
// YtsFixedValue.Get, YdfSample.ReadFieldEx and YdfTable.GetAccessor. Every code selects the kind
// of the returned value (see YdfValues): 1 string, 4 byte, 6 ushort, 7 int, 9 long, 12 double,
// 13 DateTime.
namespace Components3
{
    /// <summary>
    /// Kinds of structure values.
    /// </summary>
    public enum ValueTypes : byte
    {
        StringFixed = 1,
        Boolean = 4,
        Int = 7,
        Double = 12,
        Time = 13
    }

    /// <summary>
    /// Kinds of structure values as the channel-shape settings read them (BYTE values are read
    /// as int).
    /// </summary>
    public enum YtsFixedValue_Type : byte
    {
        BYTE = 7,
        DOUBLE = 12
    }

    /// <summary>
    /// Kinds of structure values as the flow settings read them.
    /// </summary>
    public enum DefTyp : byte
    {
        TypDEFT_BYTE = 4,
        TypDEFT_INT = 7,
        TypDEFT_DOUBLE = 12
    }

    /// <summary>
    /// Field kinds, named with their code.
    /// </summary>
    public enum eYdfFieldType : byte
    {
        cUCHAR4 = 4,
        cUCHAR7 = 7,
        cSHORT7 = 7,
        cLONG9 = 9,
        cDOUBLE12 = 12,
        cTIME13 = 13
    }

    /// <summary>
    /// Field kinds.
    /// </summary>
    public enum YdfFieldTypes : byte
    {
        eYdfAnsiString = 1,
        eYdfUInt8 = 4,
        eYdfUInt16 = 6,
        eYdfDouble = 12
    }

    /// <summary>
    /// Read modes of YdfSample.ReadFieldEx: READ_D unsigned 16-bit, READ_IX byte, READ_FX double.
    /// </summary>
    public enum TALRARELReadBuildMode : byte
    {
        READ_IX = 4,
        READ_D = 6,
        READ_FX = 12
    }
}
