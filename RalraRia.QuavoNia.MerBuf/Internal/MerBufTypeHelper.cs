/*
 * Maps value types to MerBufType tags and converts them to and from fixed-size byte layouts,
 * little-endian wherever BinaryPrimitives is used. ResolveFixedType picks a tag for T, and
 * GetFixedSize gives that tag's byte width. WriteFixedValue and ReadFixedValue encode or decode
 * one element by reinterpreting T as the concrete CLR type with Unsafe.As. WriteFixed, ReadFixed,
 * GetFixedBytes and ConvertDefault place elements back to back at multiples of that width. The
 * reinterpretation does not check T, so callers must pass the tag whose layout matches T, such as
 * the one ResolveFixedType returns for that T.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RalraRia.QuavoNia.MerBuf.Internal;

internal static class MerBufTypeHelper
{
    /// <summary>
    /// This accepts exactly the same set of tags as GetFixedSize, so a caller can test here before
    /// asking for a size; keep the two switches in sync.
    /// </summary>
    public static bool IsFixedWidth(MerBufType type) => type switch
    {
        MerBufType.Int8 or MerBufType.UInt8 or MerBufType.Bool => true,
        MerBufType.Int16 or MerBufType.UInt16 => true,
        MerBufType.Int32 or MerBufType.UInt32 or MerBufType.Float32 => true,
        MerBufType.Int64 or MerBufType.UInt64 or MerBufType.Float64 => true,
        MerBufType.Guid or MerBufType.Decimal => true,
        MerBufType.Enum => true,
        MerBufType.DateTime or MerBufType.DateTimeOffset or MerBufType.TimeSpan => true,
        MerBufType.Int128 or MerBufType.UInt128 => true,
        _ => false
    };

    /// <summary>
    /// Enum takes 4 bytes because it is encoded as an Int32. Decimal takes 16 as four 32-bit parts.
    /// DateTimeOffset takes 16: 8 bytes of ticks, 4 bytes of offset minutes and 4 zeroed bytes. Any
    /// tag that is not fixed-width throws instead of returning a size.
    /// </summary>
    public static int GetFixedSize(MerBufType type) => type switch
    {
        MerBufType.Int8 or MerBufType.UInt8 or MerBufType.Bool => 1,
        MerBufType.Int16 or MerBufType.UInt16 => 2,
        MerBufType.Int32 or MerBufType.UInt32 or MerBufType.Float32 => 4,
        MerBufType.Int64 or MerBufType.UInt64 or MerBufType.Float64 => 8,
        MerBufType.Guid or MerBufType.Decimal => 16,
        MerBufType.Enum => 4,
        MerBufType.DateTime => 8,
        MerBufType.DateTimeOffset => 16,
        MerBufType.TimeSpan => 8,
        MerBufType.Int128 or MerBufType.UInt128 => 16,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Type is not fixed-width")
    };

    /// <summary>
    /// Guid, TimeSpan, Int128 and UInt128 have no specific TypeCode, and decimal and DateTime are
    /// not covered by the switch below. These types are therefore matched by identity before
    /// falling back to Type.GetTypeCode.
    /// </summary>
    public static MerBufType ResolveFixedType<T>() where T : struct
    {
        if (typeof(T) == typeof(Guid))
        {
            return MerBufType.Guid;
        }

        if (typeof(T) == typeof(decimal))
        {
            return MerBufType.Decimal;
        }

        if (typeof(T) == typeof(DateTime))
        {
            return MerBufType.DateTime;
        }

        if (typeof(T) == typeof(DateTimeOffset))
        {
            return MerBufType.DateTimeOffset;
        }

        if (typeof(T) == typeof(TimeSpan))
        {
            return MerBufType.TimeSpan;
        }

        if (typeof(T) == typeof(Int128))
        {
            return MerBufType.Int128;
        }

        if (typeof(T) == typeof(UInt128))
        {
            return MerBufType.UInt128;
        }

        // For an enum, GetTypeCode reports its underlying type, so a byte-backed enum resolves to
        // UInt8 and an int-backed one to Int32, never to MerBufType.Enum. Char and any other
        // struct fall to the throwing arm.
        var typeCode = Type.GetTypeCode(typeof(T));
        return typeCode switch
        {
            TypeCode.SByte => MerBufType.Int8,
            TypeCode.Byte => MerBufType.UInt8,
            TypeCode.Int16 => MerBufType.Int16,
            TypeCode.UInt16 => MerBufType.UInt16,
            TypeCode.Int32 => MerBufType.Int32,
            TypeCode.UInt32 => MerBufType.UInt32,
            TypeCode.Int64 => MerBufType.Int64,
            TypeCode.UInt64 => MerBufType.UInt64,
            TypeCode.Single => MerBufType.Float32,
            TypeCode.Double => MerBufType.Float64,
            TypeCode.Boolean => MerBufType.Bool,
            _ => throw new NotSupportedException($"Unsupported fixed width type {typeof(T)}")
        };
    }

    /// <summary>
    /// Element i goes at byte offset i * elementSize, so three Int16 values fill bytes 0-1, 2-3 and
    /// 4-5. The destination must hold at least values.Length * elementSize bytes or Slice throws;
    /// any bytes past that are left untouched.
    /// </summary>
    public static void WriteFixed<T>(ReadOnlySpan<T> values, Span<byte> destination, MerBufType type) where T : struct
    {
        int elementSize = GetFixedSize(type);
        for (int i = 0; i < values.Length; i++)
        {
            Span<byte> target = destination.Slice(i * elementSize, elementSize);
            WriteFixedValue(values[i], target, type);
        }
    }

    /// <summary>
    /// The array is sized to exactly one slot per value, so an empty span yields an empty array.
    /// </summary>
    public static byte[] GetFixedBytes<T>(ReadOnlySpan<T> values, MerBufType type) where T : struct
    {
        int elementSize = GetFixedSize(type);
        var bytes = new byte[values.Length * elementSize];
        WriteFixed(values, bytes, type);
        return bytes;
    }

    public static void WriteFixedValue<T>(T value, Span<byte> destination, MerBufType type) where T : struct
    {
        // The parameter is copied to a local so Unsafe.As has a ref to reinterpret as the target
        // type.
        var local = value;
        if (type == MerBufType.Bool)
        {
            // A bool is stored as its single in-memory byte; ReadFixedValue turns any non-zero
            // byte back into true.
            destination[0] = Unsafe.As<T, byte>(ref local);
            return;
        }

        switch (type)
        {
            case MerBufType.Int8:
            case MerBufType.UInt8:
                // Both byte types store the raw bit pattern, so sbyte -1 is written as 0xFF and
                // read back as -1 by the Int8 case.
                destination[0] = Unsafe.As<T, byte>(ref local);
                break;
            case MerBufType.Int16:
                BinaryPrimitives.WriteInt16LittleEndian(destination, Unsafe.As<T, short>(ref local));
                break;
            case MerBufType.UInt16:
                BinaryPrimitives.WriteUInt16LittleEndian(destination, Unsafe.As<T, ushort>(ref local));
                break;
            case MerBufType.Int32:
            // Enum shares the Int32 encoding and reinterprets the first four bytes of T as an int.
            case MerBufType.Enum:
                BinaryPrimitives.WriteInt32LittleEndian(destination, Unsafe.As<T, int>(ref local));
                break;
            case MerBufType.UInt32:
                BinaryPrimitives.WriteUInt32LittleEndian(destination, Unsafe.As<T, uint>(ref local));
                break;
            case MerBufType.Int64:
                BinaryPrimitives.WriteInt64LittleEndian(destination, Unsafe.As<T, long>(ref local));
                break;
            case MerBufType.UInt64:
                BinaryPrimitives.WriteUInt64LittleEndian(destination, Unsafe.As<T, ulong>(ref local));
                break;
            case MerBufType.Float32:
                BinaryPrimitives.WriteSingleLittleEndian(destination, Unsafe.As<T, float>(ref local));
                break;
            case MerBufType.Float64:
                BinaryPrimitives.WriteDoubleLittleEndian(destination, Unsafe.As<T, double>(ref local));
                break;
            case MerBufType.Guid:
                var guid = Unsafe.As<T, Guid>(ref local);
                // TryWriteBytes writes the Guid's 16-byte layout and returns false when
                // destination is shorter than 16 bytes, which is turned into an exception here.
                if (!guid.TryWriteBytes(destination))
                {
                    throw new InvalidOperationException("Failed to write Guid to destination span.");
                }
                break;
            case MerBufType.Decimal:
                // GetBits yields four ints: low, middle and high 32 bits of the integer part, then
                // the flags word holding sign and scale. They are stored in that order at offsets
                // 0, 4, 8 and 12.
                var bits = decimal.GetBits(Unsafe.As<T, decimal>(ref local));
                for (int i = 0; i < bits.Length; i++)
                {
                    BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(i * 4, 4), bits[i]);
                }
                break;
            case MerBufType.DateTime:
            {
                var dateTime = Unsafe.As<T, DateTime>(ref local);
                // ToBinary packs ticks and Kind into one 64-bit value so FromBinary restores the
                // Kind. Local values are converted through UTC and come back in the reading
                // machine's time zone.
                BinaryPrimitives.WriteInt64LittleEndian(destination, dateTime.ToBinary());
                break;
            }
            case MerBufType.DateTimeOffset:
            {
                var offsetValue = Unsafe.As<T, DateTimeOffset>(ref local);
                // DateTimeOffset.Ticks is the clock time in its own offset, so the decoder must
                // pair it with the stored offset to get the same instant.
                BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(0, 8), offsetValue.Ticks);
                // Offsets are whole minutes, so a +02:00 offset is stored as 120 and -05:30 as
                // -330.
                BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(8, 4), (int)offsetValue.Offset.TotalMinutes);
                // The last four bytes of the 16-byte slot are zeroed so the encoding of equal
                // values is byte-for-byte identical.
                destination.Slice(12, 4).Clear();
                break;
            }
            case MerBufType.TimeSpan:
            {
                var span = Unsafe.As<T, TimeSpan>(ref local);
                BinaryPrimitives.WriteInt64LittleEndian(destination, span.Ticks);
                break;
            }
            case MerBufType.Int128:
            {
                var int128Value = Unsafe.As<T, Int128>(ref local);
                // MemoryMarshal.Write uses the platform's native byte order rather than an
                // explicit little-endian call; ReadFixedValue decodes with MemoryMarshal.Read the
                // same way.
                MemoryMarshal.Write(destination, in int128Value);
                break;
            }
            case MerBufType.UInt128:
            {
                var uint128Value = Unsafe.As<T, UInt128>(ref local);
                MemoryMarshal.Write(destination, in uint128Value);
                break;
            }
            default:
                throw new NotSupportedException($"Unsupported fixed-width type {type}");
        }
    }

    /// <summary>
    /// The lengths must match exactly, unlike the writer: three Int32 values need exactly 12 bytes,
    /// and 11 or 13 bytes throw before anything is written.
    /// </summary>
    public static void ReadFixed<T>(ReadOnlySpan<byte> source, Span<T> destination, MerBufType type) where T : struct
    {
        int elementSize = GetFixedSize(type);
        if (source.Length != destination.Length * elementSize)
        {
            throw new ArgumentException("Source span length does not match expected element size.", nameof(source));
        }

        for (int i = 0; i < destination.Length; i++)
        {
            destination[i] = ReadFixedValue<T>(source.Slice(i * elementSize, elementSize), type);
        }
    }

    /// <summary>
    /// Only a minimum length is enforced, and bytes past the element width are ignored by most
    /// cases. The decoded value is reinterpreted into T, so the tag must match T's layout.
    /// </summary>
    public static T ReadFixedValue<T>(ReadOnlySpan<byte> source, MerBufType type) where T : struct
    {
        int elementSize = GetFixedSize(type);
        if (source.Length < elementSize)
        {
            throw new ArgumentException("Source span is smaller than the required element size.", nameof(source));
        }

        switch (type)
        {
            case MerBufType.Bool:
                {
                    bool value = source[0] != 0;
                    return Unsafe.As<bool, T>(ref value);
                }
            case MerBufType.Int8:
                {
                    sbyte value = unchecked((sbyte)source[0]);
                    return Unsafe.As<sbyte, T>(ref value);
                }
            case MerBufType.UInt8:
                {
                    byte value = source[0];
                    return Unsafe.As<byte, T>(ref value);
                }
            case MerBufType.Int16:
                {
                    short value = BinaryPrimitives.ReadInt16LittleEndian(source);
                    return Unsafe.As<short, T>(ref value);
                }
            case MerBufType.UInt16:
                {
                    ushort value = BinaryPrimitives.ReadUInt16LittleEndian(source);
                    return Unsafe.As<ushort, T>(ref value);
                }
            case MerBufType.Int32:
            case MerBufType.Enum:
                {
                    int value = BinaryPrimitives.ReadInt32LittleEndian(source);
                    return Unsafe.As<int, T>(ref value);
                }
            case MerBufType.UInt32:
                {
                    uint value = BinaryPrimitives.ReadUInt32LittleEndian(source);
                    return Unsafe.As<uint, T>(ref value);
                }
            case MerBufType.Int64:
                {
                    long value = BinaryPrimitives.ReadInt64LittleEndian(source);
                    return Unsafe.As<long, T>(ref value);
                }
            case MerBufType.UInt64:
                {
                    ulong value = BinaryPrimitives.ReadUInt64LittleEndian(source);
                    return Unsafe.As<ulong, T>(ref value);
                }
            case MerBufType.Float32:
                {
                    float value = BinaryPrimitives.ReadSingleLittleEndian(source);
                    return Unsafe.As<float, T>(ref value);
                }
            case MerBufType.Float64:
                {
                    double value = BinaryPrimitives.ReadDoubleLittleEndian(source);
                    return Unsafe.As<double, T>(ref value);
                }
            case MerBufType.Guid:
                {
                    // The span-based Guid constructor requires exactly 16 bytes, so for this tag
                    // the source must not be longer than the element.
                    var guid = new Guid(source);
                    return Unsafe.As<Guid, T>(ref guid);
                }
            case MerBufType.Decimal:
                {
                    // The parts are read back in the order GetBits produced them. The decimal
                    // constructor rejects a flags word with an invalid scale or stray bits.
                    var bits = new int[4];
                    for (int i = 0; i < bits.Length; i++)
                    {
                        bits[i] = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(i * 4, 4));
                    }
                    var value = new decimal(bits);
                    return Unsafe.As<decimal, T>(ref value);
                }
            case MerBufType.DateTime:
                {
                    var raw = BinaryPrimitives.ReadInt64LittleEndian(source);
                    var value = DateTime.FromBinary(raw);
                    return Unsafe.As<DateTime, T>(ref value);
                }
            case MerBufType.DateTimeOffset:
                {
                    long ticks = BinaryPrimitives.ReadInt64LittleEndian(source.Slice(0, 8));
                    int offsetMinutes = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(8, 4));
                    // The ticks are read as clock time in the stored offset, reversing the writer.
                    // The DateTimeOffset constructor throws if the offset is outside ±14 hours or
                    // the result is out of range.
                    var value = new DateTimeOffset(ticks, TimeSpan.FromMinutes(offsetMinutes));
                    return Unsafe.As<DateTimeOffset, T>(ref value);
                }
            case MerBufType.TimeSpan:
                {
                    long ticks = BinaryPrimitives.ReadInt64LittleEndian(source);
                    var value = new TimeSpan(ticks);
                    return Unsafe.As<TimeSpan, T>(ref value);
                }
            case MerBufType.Int128:
                {
                    var value = MemoryMarshal.Read<Int128>(source);
                    return Unsafe.As<Int128, T>(ref value);
                }
            case MerBufType.UInt128:
                {
                    var value = MemoryMarshal.Read<UInt128>(source);
                    return Unsafe.As<UInt128, T>(ref value);
                }
            default:
                throw new NotSupportedException($"Unsupported fixed-width type {type}.");
        }
    }

    /// <summary>
    /// Encodes one value into a new array exactly one element wide; for example, default(int) with
    /// the Int32 tag gives four zero bytes.
    /// </summary>
    public static byte[] ConvertDefault<T>(T value, MerBufType type) where T : struct
    {
        var buffer = new byte[GetFixedSize(type)];
        WriteFixedValue(value, buffer, type);
        return buffer;
    }
}
