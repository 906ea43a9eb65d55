/*
 * Turns per-row sequences of fixed-size values or strings into the variable-length column
 * encoding. Each constructor validates the definition and copies every row into its own array. It
 * records null rows in a bitmap that is created only when the first null appears. BuildSpan
 * measures the exact encoded size up front and returns a ColumnSpan whose copy delegate later
 * writes into a span of that size. The layout is a 4-byte little-endian element count per row,
 * with uint.MaxValue for a null row, followed by that row's encoded elements. ExportValues hands
 * back independent copies of the rows and the bitmap.
 */
using System;
using System.Buffers;
using System.Text;

namespace RalraRia.QuavoNia.MerBuf.Internal;

internal static class MerBufArrayEncodingHelpers
{
    /// <summary>
    /// An existing bitmap is returned untouched. Otherwise a new one is allocated with rows before
    /// populatedUntil marked present, because callers create it at the first null row, so every
    /// earlier row was non-null. For length 5 and a first null at index 2, entries 0 and 1 become
    /// true, and the caller then sets entry 2 to false.
    /// </summary>
    public static bool[] EnsureBitmap(bool[]? bitmap, int length, int populatedUntil)
    {
        if (bitmap is not null)
        {
            return bitmap;
        }

        var allocated = new bool[length];
        for (int i = 0; i < populatedUntil; i++)
        {
            allocated[i] = true;
        }

        return allocated;
    }

    /// <summary>
    /// Copies the bitmap so that changes to exported values cannot reach the marshaller's own
    /// state; null stays null.
    /// </summary>
    public static bool[]? CloneBitmap(bool[]? bitmap)
    {
        if (bitmap is not null)
        {
            var copy = new bool[bitmap.Length];
            Array.Copy(bitmap, copy, bitmap.Length);
            return copy;
        }

        return bitmap;
    }
}

internal sealed class MerBufFixedArrayColumnMarshaller<T> : IMerBufColumnMarshaller where T : struct
{
    private readonly MerBufColumnDefinition _definition;
    private readonly T[][] _rows;
    private readonly bool[]? _nullBitmap;

    public MerBufFixedArrayColumnMarshaller(MerBufColumnDefinition definition, IReadOnlyList<IEnumerable<T>> values)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        if (!definition.IsArray)
        {
            throw new ArgumentException($"Column '{definition.Name}' is not declared as an array.", nameof(definition));
        }

        // Enum columns accept Int32 values, while every other column type must exactly match the
        // type resolved for T.
        var requiredType = MerBufTypeHelper.ResolveFixedType<T>();
        if (definition.Type != requiredType && !(definition.Type == MerBufType.Enum && requiredType == MerBufType.Int32))
        {
            throw new ArgumentException($"Column '{definition.Name}' expects values of type {definition.Type} but {typeof(T).Name} was supplied.", nameof(definition));
        }

        // Null rows are accepted only when the Nullable option flag is set; otherwise the first
        // null row throws.
        bool allowsNull = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        int rowCount = values.Count;

        _rows = new T[rowCount][];
        bool[]? bitmap = null;
        bool hasNullRows = false;

        for (int i = 0; i < rowCount; i++)
        {
            IEnumerable<T>? enumerable = values[i];
            if (enumerable is null)
            {
                if (!allowsNull)
                {
                    throw new InvalidOperationException($"Column '{definition.Name}' is not nullable but null was supplied for row {i}.");
                }

                hasNullRows = true;
                // A null row is stored as an empty array so later loops can index it safely. The
                // bitmap, not the array, is what marks it null.
                bitmap = MerBufArrayEncodingHelpers.EnsureBitmap(bitmap, rowCount, i);
                bitmap[i] = false;
                _rows[i] = Array.Empty<T>();
                continue;
            }

            // Once a bitmap exists, every later non-null row must be marked true, because
            // EnsureBitmap filled only the rows before the first null.
            _rows[i] = Materialize(enumerable);
            
            if (bitmap is not null)
            {
                bitmap[i] = true;
            }
        }

        // A column with no null rows keeps no bitmap, which the encoding loops treat as every row
        // being present.
        _nullBitmap = hasNullRows ? bitmap : null;
    }

    public MerBufColumnDefinition Definition => _definition;

    public uint RowCount => (uint)_rows.Length;

    public MerBufColumnCategory Category => MerBufColumnCategory.Variable;

    public ColumnSpan BuildSpan(MerBufWriterContext context)
    {
        // A column with zero rows yields an empty byte array and no copy delegate.
        if (_rows.Length == 0)
        {
            return new ColumnSpan(_definition, Category, Array.Empty<byte>(), false, false, 0);
        }

        // The size is measured before anything is written so the caller can size the destination.
        // The delegate below must produce exactly the layout counted here.
        int elementSize = MerBufTypeHelper.GetFixedSize(_definition.Type);
        int length = 0;

        // If GetFixedSize returns 4, Int32 rows [1,2], null and [] measure (4+8) + 4 + 4 = 20
        // bytes. A null row costs only its 4-byte marker.
        for (int i = 0; i < _rows.Length; i++)
        {
            length += sizeof(uint);
            if (_nullBitmap is null || _nullBitmap[i])
            {
                length += _rows[i].Length * elementSize;
            }
        }

        // The delegate captures the rows and bitmap and runs later. Its destination must be at
        // least length bytes, and writing starts at offset 0.
        Action<Span<byte>> copyAction = destination =>
        {
            int offset = 0;
            for (int rowIndex = 0; rowIndex < _rows.Length; rowIndex++)
            {
                if (_nullBitmap is { } bitmap && !bitmap[rowIndex])
                {
                    // uint.MaxValue in the count slot marks a null row and is followed by no
                    // element bytes. An empty row is different: its count is 0.
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, sizeof(uint)), uint.MaxValue);
                    offset += sizeof(uint);
                    continue;
                }

                T[] row = _rows[rowIndex];
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, sizeof(uint)), (uint)row.Length);
                offset += sizeof(uint);

                if (row.Length == 0)
                {
                    continue;
                }

                int byteCount = row.Length * elementSize;
                Span<byte> target = destination.Slice(offset, byteCount);
                // The whole row is encoded into a slice of exactly row.Length times elementSize
                // bytes.
                MerBufTypeHelper.WriteFixed(row, target, _definition.Type);
                offset += target.Length;
            }
        };

        // Data is null because the copy delegate produces the bytes. The measured length serves as
        // both the uncompressed length and the data length, and the column is neither omitted nor
        // run-length encoded.
        return new ColumnSpan(_definition, Category, null, false, false, length, dataLength: length, copyAction: copyAction);
    }

    /// <summary>
    /// Every row is copied, so callers may change the export freely. Null rows come back as empty
    /// arrays, with false in the cloned bitmap.
    /// </summary>
    public MerBufColumnValueSet ExportValues()
    {
        var values = new T[_rows.Length][];
        for (int i = 0; i < _rows.Length; i++)
        {
            T[] row = _rows[i];
            var copy = new T[row.Length];
            Array.Copy(row, copy, row.Length);
            values[i] = copy;
        }

        bool[]? bitmap = MerBufArrayEncodingHelpers.CloneBitmap(_nullBitmap);
        return new MerBufColumnValueSet(values, bitmap);
    }

    /// <summary>
    /// The result never aliases the caller's array. Arrays are copied, read-only collections are
    /// copied into an array sized from Count, and any other sequence is buffered in a list.
    /// </summary>
    private static T[] Materialize(IEnumerable<T> source)
    {
        if (source is T[] array)
        {
            var copy = new T[array.Length];
            Array.Copy(array, copy, array.Length);
            return copy;
        }

        if (source is IReadOnlyCollection<T> collection)
        {
            var copy = new T[collection.Count];
            int idx = 0;
            foreach (T item in source)
            {
                copy[idx++] = item;
            }

            return copy;
        }

        var list = new List<T>();
        foreach (T item in source)
        {
            list.Add(item);
        }

        return list.ToArray();
    }
}

/// <summary>
/// String-array counterpart of the fixed marshaller, in which single elements inside a row may be
/// null as well as whole rows.
/// </summary>
internal sealed class MerBufStringArrayColumnMarshaller : IMerBufColumnMarshaller
{
    private static readonly Encoding Utf8 = Encoding.UTF8;
    private readonly MerBufColumnDefinition _definition;
    private readonly string[][] _rows;
    private readonly bool[]? _nullBitmap;

    public MerBufStringArrayColumnMarshaller(MerBufColumnDefinition definition, IReadOnlyList<IEnumerable<string>> values)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // Only array columns of type String are accepted.
        if (!definition.IsArray || definition.Type != MerBufType.String)
        {
            throw new ArgumentException($"Column '{definition.Name}' does not represent a string array.", nameof(definition));
        }

        bool allowsNull = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        int rowCount = values.Count;

        _rows = new string[rowCount][];
        bool[]? bitmap = null;
        bool hasNullRows = false;

        for (int i = 0; i < rowCount; i++)
        {
            IEnumerable<string>? enumerable = values[i];
            if (enumerable is null)
            {
                if (!allowsNull)
                {
                    throw new InvalidOperationException($"Column '{definition.Name}' is not nullable but null was supplied for row {i}.");
                }

                hasNullRows = true;
                bitmap = MerBufArrayEncodingHelpers.EnsureBitmap(bitmap, rowCount, i);
                bitmap[i] = false;
                _rows[i] = Array.Empty<string>();
                continue;
            }

            _rows[i] = Materialize(enumerable);
            
            if (bitmap is not null)
            {
                bitmap[i] = true;
            }
        }

        _nullBitmap = hasNullRows ? bitmap : null;
    }

    public MerBufColumnDefinition Definition => _definition;

    public uint RowCount => (uint)_rows.Length;

    public MerBufColumnCategory Category => MerBufColumnCategory.Variable;

    public ColumnSpan BuildSpan(MerBufWriterContext context)
    {
        if (_rows.Length == 0)
        {
            return new ColumnSpan(_definition, Category, Array.Empty<byte>(), false, false, 0);
        }

        // A single row uses a flat array of element byte counts instead of a jagged array of
        // per-row arrays.
        if (_rows.Length == 1)
        {
            bool isNull = _nullBitmap is not null && !_nullBitmap[0];
            string[] row = _rows[0];

            int rowLength = sizeof(uint);
            // A null or empty row needs no lengths array, because the delegate returns or finishes
            // its loop before reading it.
            int[] lengths = isNull || row.Length == 0 ? Array.Empty<int>() : new int[row.Length];

            if (!isNull)
            {
                for (int elementIndex = 0; elementIndex < row.Length; elementIndex++)
                {
                    rowLength += sizeof(uint);
                    string? value = row[elementIndex];
                    if (value is null)
                    {
                        // -1 records a null element, which is later written as uint.MaxValue with
                        // no bytes after it. Its 4-byte prefix was still counted just above.
                        lengths[elementIndex] = -1;
                        continue;
                    }

                    // UTF-8 byte counts are computed once and reused by the delegate, so GetBytes
                    // fills exactly the measured slice. For the row ["ab", null, "é"] the size is
                    // 4 + (4+2) + 4 + (4+2) = 20.
                    int byteCount = Utf8.GetByteCount(value);
                    lengths[elementIndex] = byteCount;
                    rowLength += byteCount;
                }
            }

            Action<Span<byte>> rowCopyAction = destination =>
            {
                if (isNull)
                {
                    // A null single row encodes as only the 4-byte uint.MaxValue marker, which
                    // matches the rowLength of 4 measured above.
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0, sizeof(uint)), uint.MaxValue);
                    return;
                }

                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0, sizeof(uint)), (uint)row.Length);
                int offset = sizeof(uint);

                for (int elementIndex = 0; elementIndex < row.Length; elementIndex++)
                {
                    int elementLen = lengths[elementIndex];
                    if (elementLen < 0)
                    {
                        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, sizeof(uint)), uint.MaxValue);
                        offset += sizeof(uint);
                        continue;
                    }

                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, sizeof(uint)), (uint)elementLen);
                    offset += sizeof(uint);
                    // The element's UTF-8 bytes follow directly after its length prefix.
                    Utf8.GetBytes(row[elementIndex].AsSpan(), destination.Slice(offset, elementLen));
                    offset += elementLen;
                }
            };

            return new ColumnSpan(_definition, Category, null, false, false, rowLength, dataLength: rowLength, copyAction: rowCopyAction);
        }

        // With several rows, lengths are kept per row in a jagged array. Entries for null rows
        // stay null, which works because the delegate checks the bitmap before reading them.
        int length = 0;
        var elementLengths = new int[_rows.Length][];

        for (int i = 0; i < _rows.Length; i++)
        {
            length += sizeof(uint);

            if (_nullBitmap is not null && !_nullBitmap[i])
            {
                continue;
            }

            string[] row = _rows[i];
            if (row.Length == 0)
            {
                elementLengths[i] = Array.Empty<int>();
                continue;
            }

            var lengths = new int[row.Length];
            elementLengths[i] = lengths;

            for (int j = 0; j < row.Length; j++)
            {
                length += sizeof(uint);

                string? value = row[j];
                if (value is null)
                {
                    lengths[j] = -1;
                    continue;
                }

                int byteCount = Utf8.GetByteCount(value);
                lengths[j] = byteCount;
                length += byteCount;
            }
        }

        // Rows are written in the same order and layout that the measuring loop counted, and each
        // element's bytes are written from the stored lengths rather than measured again.
        Action<Span<byte>> copyAction = destination =>
        {
            int offset = 0;
            for (int i = 0; i < _rows.Length; i++)
            {
                if (_nullBitmap is { } bitmap && !bitmap[i])
                {
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, sizeof(uint)), uint.MaxValue);
                    offset += sizeof(uint);
                    continue;
                }

                string[] row = _rows[i];
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, sizeof(uint)), (uint)row.Length);
                offset += sizeof(uint);

                if (row.Length == 0)
                {
                    continue;
                }

                // Non-empty, non-null rows always have a lengths array filled by the measuring
                // loop.
                int[] lengths = elementLengths[i];
                for (int j = 0; j < row.Length; j++)
                {
                    int elementLen = lengths[j];
                    if (elementLen < 0)
                    {
                        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, sizeof(uint)), uint.MaxValue);
                        offset += sizeof(uint);
                        continue;
                    }

                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, sizeof(uint)), (uint)elementLen);
                    offset += sizeof(uint);
                    Utf8.GetBytes(row[j].AsSpan(), destination.Slice(offset, elementLen));
                    offset += elementLen;
                }
            }
        };

        return new ColumnSpan(_definition, Category, null, false, false, length, dataLength: length, copyAction: copyAction);
    }

    /// <summary>
    /// Each row is copied. Null elements inside a row stay null in the copy, and null rows come
    /// back as empty arrays flagged false in the cloned bitmap.
    /// </summary>
    public MerBufColumnValueSet ExportValues()
    {
        var values = new string[_rows.Length][];
        for (int i = 0; i < _rows.Length; i++)
        {
            string[] row = _rows[i];
            var copy = new string[row.Length];
            Array.Copy(row, copy, row.Length);
            values[i] = copy;
        }

        bool[]? bitmap = MerBufArrayEncodingHelpers.CloneBitmap(_nullBitmap);
        return new MerBufColumnValueSet(values, bitmap);
    }

    /// <summary>
    /// Uses the same copying rules as the fixed-size Materialize, so the stored rows never alias
    /// the caller's arrays.
    /// </summary>
    private static string[] Materialize(IEnumerable<string> source)
    {
        if (source is string[] array)
        {
            var copy = new string[array.Length];
            Array.Copy(array, copy, array.Length);
            return copy;
        }

        if (source is IReadOnlyCollection<string> collection)
        {
            var copy = new string[collection.Count];
            int idx = 0;
            foreach (string item in source)
            {
                copy[idx++] = item;
            }

            return copy;
        }

        var list = new List<string>();
        foreach (string item in source)
        {
            list.Add(item);
        }

        return list.ToArray();
    }
}
