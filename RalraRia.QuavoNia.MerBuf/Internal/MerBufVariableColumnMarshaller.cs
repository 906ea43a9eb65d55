/*
 * Validates and holds one column of strings, byte arrays or pre-encoded struct payloads. It then
 * produces a ColumnSpan whose callback writes each row as a 4-byte little-endian length followed
 * by the row's bytes. The constructor checks each row against the column type and rejects nulls
 * unless the Nullable option is set. It creates a presence bitmap only when the first null
 * appears. BuildSpan measures every row before building the span, so the span's length is known up
 * front and the callback writes exactly that many bytes. ExportValues returns copies of the stored
 * values and bitmap.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace RalraRia.QuavoNia.MerBuf.Internal;

internal sealed class MerBufVariableColumnMarshaller<T> : IMerBufColumnMarshaller
{
    private readonly MerBufColumnDefinition _definition;
    /// <summary>
    /// Holds a string[] for String columns and a byte[][] for Bytes and Struct columns. RowCount
    /// and ExportValues switch on its runtime type to tell which.
    /// </summary>
    private readonly object _values;
    /// <summary>
    /// Null means no row was null. Otherwise true marks a row with a value and false marks a null
    /// row, with one entry per row.
    /// </summary>
    private readonly bool[]? _nullBitmap;
    private static readonly Encoding Utf8 = Encoding.UTF8;

    /// <summary>
    /// With clonePayloads set, each byte[] is copied so later changes to the caller's arrays do not
    /// alter the column. Strings are stored as given.
    /// </summary>
    public MerBufVariableColumnMarshaller(MerBufColumnDefinition definition, IReadOnlyList<T> values, bool clonePayloads = true)
    {
        _definition = definition;
        bool nullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        int count = values.Count;
        switch (definition.Type)
        {
            case MerBufType.String:
            {
                var strings = new string[count];
                bool[]? bitmap = null;
                for (int i = 0; i < count; i++)
                {
                    // For a null row and for a value of the wrong type alike, the as-cast yields
                    // null. The next check separates the two, so a wrong-typed value throws
                    // instead of being stored as null.
                    string? value = values[i] as string;
                    if (values[i] is not null && value is null)
                    {
                        throw new InvalidOperationException($"Column '{definition.Name}' expects string values but received {values[i]?.GetType().FullName} for row {i}.");
                    }
                    if (value is null)
                    {
                        if (!nullable)
                        {
                            throw new InvalidOperationException($"Column '{definition.Name}' is not nullable but null was supplied for row {i}.");
                        }
                        // The bitmap is created at the first null. Every earlier row held a value,
                        // so those entries are back-filled with true; rows "a", "b", null give
                        // [true, true, false].
                        if (bitmap is null)
                        {
                            bitmap = new bool[count];
                            for (int j = 0; j < i; j++)
                            {
                                bitmap[j] = true;
                            }
                        }
                        bitmap[i] = false;
                        // The empty placeholder keeps the array dense. Null-ness is decided by the
                        // bitmap alone, and BuildSpan writes no payload for the row.
                        strings[i] = string.Empty;
                        continue;
                    }

                    // Once the bitmap exists, each non-null row must be set to true explicitly,
                    // because a new bool array starts all false.
                    if (bitmap is not null)
                    {
                        bitmap[i] = true;
                    }

                    strings[i] = value;
                }

                _values = strings;
                _nullBitmap = bitmap;
                break;
            }
            case MerBufType.Bytes:
            {
                var arrays = new byte[count][];
                bool[]? bitmap = null;
                for (int i = 0; i < count; i++)
                {
                    byte[]? value = values[i] as byte[];
                    if (values[i] is not null && value is null)
                    {
                        throw new InvalidOperationException($"Column '{definition.Name}' expects byte[] values but received {values[i]?.GetType().FullName} for row {i}.");
                    }
                    if (value is null)
                    {
                        if (!nullable)
                        {
                            throw new InvalidOperationException($"Column '{definition.Name}' is not nullable but null was supplied for row {i}.");
                        }
                        if (bitmap is null)
                        {
                            bitmap = new bool[count];
                            for (int j = 0; j < i; j++)
                            {
                                bitmap[j] = true;
                            }
                        }
                        bitmap[i] = false;
                        arrays[i] = Array.Empty<byte>();
                        continue;
                    }

                    if (bitmap is not null)
                    {
                        bitmap[i] = true;
                    }

                    // Without a clone, the stored array is the caller's own instance, and later
                    // edits by the caller show up in the written column.
                    arrays[i] = clonePayloads ? ClonePayload(value) : value;
                }

                _values = arrays;
                _nullBitmap = bitmap;
                break;
            }
            // Struct rows must already be encoded byte[] payloads. A null row follows the same
            // bitmap rules as above, and any non-byte[] value throws.
            case MerBufType.Struct:
            {
                var arrays = new byte[count][];
                bool[]? bitmap = null;
                for (int i = 0; i < count; i++)
                {
                    byte[]? payload = values[i] as byte[];
                    if (payload is null)
                    {
                        if (values[i] is null)
                        {
                            if (!nullable)
                            {
                                throw new InvalidOperationException($"Column '{definition.Name}' is not nullable but null was supplied for row {i}.");
                            }
                            if (bitmap is null)
                            {
                                bitmap = new bool[count];
                                for (int j = 0; j < i; j++)
                                {
                                    bitmap[j] = true;
                                }
                            }
                            bitmap[i] = false;
                            arrays[i] = Array.Empty<byte>();
                            continue;
                        }

                        throw new InvalidOperationException($"Column '{definition.Name}' expects byte[] values for struct payloads but received {values[i]?.GetType().FullName} for row {i}.");
                    }

                    if (bitmap is not null)
                    {
                        bitmap[i] = true;
                    }

                    arrays[i] = clonePayloads ? ClonePayload(payload) : payload;
                }

                _values = arrays;
                _nullBitmap = bitmap;
                break;
            }
            default:
                throw new NotSupportedException($"Variable column marshaller cannot handle type {definition.Type}.");
        }
    }

    public MerBufColumnDefinition Definition => _definition;

    /// <summary>
    /// The count includes null rows, since they keep placeholder entries in the arrays.
    /// </summary>
    public uint RowCount => _values switch
    {
        string[] strings => (uint)strings.Length,
        byte[][] arrays => (uint)arrays.Length,
        _ => 0
    };

    public MerBufColumnCategory Category => MerBufColumnCategory.Variable;

    /// <summary>
    /// In every case the encoded length is computed first and passed to ColumnSpan together with a
    /// callback that writes exactly that many bytes into the destination it is given.
    /// </summary>
    public ColumnSpan BuildSpan(MerBufWriterContext context)
    {
        switch (_definition.Type)
        {
            case MerBufType.String:
            {
                var strings = (string[])_values;
                // The single-row path uses the same layout as the general one but skips allocating
                // the per-row count array.
                if (strings.Length == 1)
                {
                    bool isNull = _nullBitmap is not null && !_nullBitmap[0];
                    // -1 marks a null row. It is kept apart from an empty string, which has a byte
                    // count of 0.
                    int byteCount = isNull ? -1 : Utf8.GetByteCount(strings[0]);
                    // For example, "héllo" is 6 UTF-8 bytes and gives a payload of 10, while a
                    // null row gives 4.
                    int payloadSize = byteCount < 0 ? 4 : 4 + byteCount;

                    return new ColumnSpan(
                        _definition,
                        Category,
                        null,
                        false,
                        false,
                        payloadSize,
                        false,
                        payloadSize,
                        destination =>
                        {
                            if (byteCount < 0)
                            {
                                // A length of uint.MaxValue marks null with no bytes following. An
                                // empty string writes length 0, so the two stay distinguishable.
                                BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0, 4), uint.MaxValue);
                                return;
                            }

                            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0, 4), (uint)byteCount);
                            // The destination is sliced to exactly the counted length, so the
                            // encoded bytes fill it with nothing left over.
                            Utf8.GetBytes(strings[0].AsSpan(), destination.Slice(4, byteCount));
                        });
                }

                // The first pass adds a 4-byte prefix per row plus each non-null row's UTF-8
                // length. ["ab", null, ""] gives (4+2) + 4 + (4+0) = 14.
                int payloadLength = 0;
                var byteCounts = new int[strings.Length];
                for (int i = 0; i < strings.Length; i++)
                {
                    payloadLength += 4;
                    if (_nullBitmap is not null && !_nullBitmap[i])
                    {
                        byteCounts[i] = -1;
                        continue;
                    }

                    int count = Utf8.GetByteCount(strings[i]);
                    byteCounts[i] = count;
                    payloadLength += count;
                }

                return new ColumnSpan(
                    _definition,
                    Category,
                    null,
                    false,
                    false,
                    payloadLength,
                    false,
                    payloadLength,
                    destination =>
                    {
                        // The second pass writes rows in order with a running offset. It relies on
                        // byteCounts measured from the same strings, so the final offset equals
                        // payloadLength.
                        int offset = 0;
                        for (int i = 0; i < strings.Length; i++)
                        {
                            int count = byteCounts[i];
                            if (count < 0)
                            {
                                BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, 4), uint.MaxValue);
                                offset += 4;
                                continue;
                            }
                            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, 4), (uint)count);
                            offset += 4;
                            Utf8.GetBytes(strings[i].AsSpan(), destination.Slice(offset, count));
                            offset += count;
                        }
                    });
            }
            case MerBufType.Bytes:
            case MerBufType.Struct:
            {
                // Bytes and Struct share one encoding, and struct payloads are copied verbatim.
                var arrays = (byte[][])_values;
                if (arrays.Length == 1)
                {
                    bool isNull = _nullBitmap is not null && !_nullBitmap[0];
                    int payloadLength = isNull ? -1 : arrays[0].Length;
                    // For example, a 3-byte array gives a payload of 7 and a null row gives 4; the
                    // uint.MaxValue marker again separates null from an empty array.
                    int payloadSize = payloadLength < 0 ? 4 : 4 + payloadLength;

                    return new ColumnSpan(
                        _definition,
                        Category,
                        null,
                        false,
                        false,
                        payloadSize,
                        false,
                        payloadSize,
                        destination =>
                        {
                            if (payloadLength < 0)
                            {
                                BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0, 4), uint.MaxValue);
                                return;
                            }

                            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0, 4), (uint)payloadLength);
                            arrays[0].AsSpan().CopyTo(destination.Slice(4, payloadLength));
                        });
                }

                // For example, arrays of lengths 5 and 0 plus one null row total (4+5) + (4+0) + 4
                // = 17 bytes.
                int totalLength = 0;
                var lengths = new int[arrays.Length];
                for (int i = 0; i < arrays.Length; i++)
                {
                    totalLength += 4;
                    if (_nullBitmap is not null && !_nullBitmap[i])
                    {
                        lengths[i] = -1;
                        continue;
                    }

                    int length = arrays[i].Length;
                    lengths[i] = length;
                    totalLength += length;
                }

                return new ColumnSpan(
                    _definition,
                    Category,
                    null,
                    false,
                    false,
                    totalLength,
                    false,
                    totalLength,
                    destination =>
                    {
                        // Rows are written in the order measured above, so each copy lands right
                        // after its own length prefix.
                        int offset = 0;
                        for (int i = 0; i < arrays.Length; i++)
                        {
                            int length = lengths[i];
                            if (length < 0)
                            {
                                BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, 4), uint.MaxValue);
                                offset += 4;
                                continue;
                            }
                            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, 4), (uint)length);
                            offset += 4;
                            arrays[i].AsSpan().CopyTo(destination.Slice(offset, length));
                            offset += length;
                        }
                    });
            }
            default:
                throw new NotSupportedException($"Variable column marshaller cannot handle type {_definition.Type}.");
        }
    }

    /// <summary>
    /// The returned arrays and bitmap are new copies, so a caller may change them without affecting
    /// later BuildSpan calls. Strings are immutable and share their instances; byte arrays are
    /// copied one by one.
    /// </summary>
    public MerBufColumnValueSet ExportValues()
    {
        return _values switch
        {
            string[] strings => new MerBufColumnValueSet(CloneStrings(strings), CloneNullBitmap()),
            byte[][] arrays => new MerBufColumnValueSet(CloneBinary(arrays), CloneNullBitmap()),
            _ => new MerBufColumnValueSet(Array.Empty<byte>(), null)
        };
    }

    private static string[] CloneStrings(string[] source)
    {
        var clone = new string[source.Length];
        Array.Copy(source, clone, source.Length);
        return clone;
    }

    /// <summary>
    /// Null rows are copied as their empty placeholders; the copied bitmap still marks them as
    /// null.
    /// </summary>
    private static byte[][] CloneBinary(byte[][] source)
    {
        var clone = new byte[source.Length][];
        for (int i = 0; i < source.Length; i++)
        {
            var buffer = source[i];
            var bufferClone = new byte[buffer.Length];
            Array.Copy(buffer, bufferClone, buffer.Length);
            clone[i] = bufferClone;
        }

        return clone;
    }

    private static byte[] ClonePayload(byte[] payload)
    {
        var clone = new byte[payload.Length];
        Array.Copy(payload, clone, payload.Length);
        return clone;
    }

    private bool[]? CloneNullBitmap()
    {
        if (_nullBitmap is null)
        {
            return null;
        }

        var clone = new bool[_nullBitmap.Length];
        Array.Copy(_nullBitmap, clone, _nullBitmap.Length);
        return clone;
    }
}
