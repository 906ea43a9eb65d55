/*
 * Declares the bit flags for column options, header and section settings, and the byte-sized type
 * and version codes.
 */
using System;

namespace RalraRia.QuavoNia.MerBuf;

[Flags]
public enum MerBufColumnOptions : byte
{
    None = 0,
    Nullable = 1 << 0,
    Indexed = 1 << 1,
    ValidationRequired = 1 << 2,
    HasDefault = 1 << 3,
    Array = 1 << 4
}

[Flags]
public enum MerBufHeaderFlags : uint
{
    None = 0,
    HasSchema = 1 << 0,
    HasMetadata = 1 << 1,
    DynamicColumns = 1 << 2,
    /// <summary>
    /// Compression bits begin at bit 8, apart from the content bits 0–2, so SchemaLz4 alone equals
    /// 256.
    /// </summary>
    SchemaLz4 = 1 << 8,
    DataRle = 1 << 9,
    PayloadLz4 = 1 << 10
}

[Flags]
public enum MerBufSectionFlags : uint
{
    None = 0,
    Lz4 = 1 << 0,
    RunLengthEncoded = 1 << 1
}

public enum MerBufType : byte
{
    None = 0,
    /// <summary>
    /// Members after None count up implicitly, so Bool is 1 and Array is 23.
    /// </summary>
    Bool,
    Int8,
    UInt8,
    Int16,
    UInt16,
    Int32,
    UInt32,
    Int64,
    UInt64,
    Float32,
    Float64,
    Decimal,
    Guid,
    DateTime,
    DateTimeOffset,
    TimeSpan,
    Int128,
    UInt128,
    Enum,
    String,
    Bytes,
    Struct,
    Array
}

public enum MerBufVersion : byte
{
    Unknown = 0,
    V1 = 1
}
