/*
 * Holds a column whose rows are lists of byte arrays and serializes it into a length-prefixed
 * layout. The constructor copies each row into a jagged array, cloning element bytes unless told
 * not to, and keeps a null-row bitmap only when at least one null row appears. BuildSpan first
 * sizes the column and stores each element's length, then returns a ColumnSpan whose copy action
 * writes those same lengths into the destination, so the bytes written equal dataLength.
 * ExportValues returns deep copies, so changes to the export do not reach the stored rows.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace RalraRia.QuavoNia.MerBuf.Internal
{
    /// <summary>
    /// Each row is a 4-byte little-endian element count, or uint.MaxValue for a null row. Each
    /// element then follows as a 4-byte little-endian length, or uint.MaxValue for a null element,
    /// and then its bytes. For example, a row holding "ab" and a null element takes 4 + 4 + 2 + 4 =
    /// 14 bytes.
    /// </summary>
    internal sealed class MerBufBinaryArrayColumnMarshaller : IMerBufColumnMarshaller
    {
        private readonly MerBufColumnDefinition _definition;
        /// <summary>
        /// One entry per input row. A null row is stored as an empty array, so only the bitmap
        /// tells it apart from a genuinely empty row.
        /// </summary>
        private readonly byte[][][] _rows;
        /// <summary>
        /// True means the row has a value. The field is null when no row was null, and every reader
        /// checks it for null before indexing.
        /// </summary>
        private readonly bool[] _nullBitmap;

        /// <summary>
        /// Accepts only array columns of Bytes or Struct type. With clonePayloads false, a byte[][]
        /// row and its element arrays are kept by reference, so the caller must not change them
        /// before the span's copy action runs.
        /// </summary>
        public MerBufBinaryArrayColumnMarshaller(MerBufColumnDefinition definition, IReadOnlyList<IEnumerable<byte[]>> values, bool clonePayloads = true)
        {
            _definition = definition ?? throw new ArgumentNullException(nameof(definition));
            if (!definition.IsArray || (definition.Type != MerBufType.Bytes && definition.Type != MerBufType.Struct))
            {
                throw new ArgumentException($"Column '{definition.Name}' does not represent a binary array.", nameof(definition));
            }

            var allowNull = (definition.Options & MerBufColumnOptions.Nullable) != 0;

            var count = values.Count;
            _rows = new byte[count][][];
            bool[]? bitmap = null;
            var hasNull = false;

            for (var i = 0; i < count; i++)
            {
                var row = values[i];
                if (row is null)
                {
                    // A null row is allowed only when the column has the Nullable option;
                    // otherwise construction fails and names the row index.
                    if (!allowNull)
                    {
                        throw new InvalidOperationException($"Column '{definition.Name}' is not nullable but null was supplied for row {i}.");
                    }

                    hasNull = true;
                    // EnsureBitmap is called at each null row with the row count and index, and
                    // its result is kept. Once a bitmap exists, later non-null rows are marked
                    // true as they are materialized.
                    bitmap = MerBufArrayEncodingHelpers.EnsureBitmap(bitmap, count, i);
                    bitmap[i] = false;
                    _rows[i] = Array.Empty<byte[]>();
                    continue;
                }

                _rows[i] = Materialize(row, clonePayloads);
                if (bitmap is not null)
                {
                    bitmap[i] = true;
                }
            }

            // If no row was null the bitmap is dropped, so BuildSpan takes its no-null path.
            _nullBitmap = hasNull ? bitmap : null;
        }

        public MerBufColumnDefinition Definition => _definition;

        public uint RowCount => (uint)_rows.Length;

        public MerBufColumnCategory Category => MerBufColumnCategory.Variable;

        public ColumnSpan BuildSpan(MerBufWriterContext context)
        {
            if (_rows.Length == 0)
            {
                // With no rows the span carries an empty array, zero uncompressed length and a
                // dataLength of -1, with no copy action.
                return new ColumnSpan(_definition, Category, Array.Empty<byte>(), false, false, 0, false, -1);
            }

            // A single row gets its own path that sizes just that row; its bytes follow the same
            // layout as the general path.
            if (_rows.Length == 1)
            {
                var singleRow = _rows[0];
                // Only true when a bitmap exists and marks row 0 as absent.
                var singleNull = _nullBitmap is not null && !_nullBitmap[0];
                // Starts at 4 for the row's count prefix, which is written even for a null row.
                var singleLength = 4;

                int[] singleElementLengths;
                if (singleNull)
                {
                    singleElementLengths = Array.Empty<int>();
                }
                else if (singleRow.Length == 0)
                {
                    singleElementLengths = Array.Empty<int>();
                }
                else
                {
                    singleElementLengths = new int[singleRow.Length];
                }

                if (!singleNull)
                {
                    for (var j = 0; j < singleRow.Length; j++)
                    {
                        singleLength += 4; // length prefix
                        var element = singleRow[j];
                        if (element is null)
                        {
                            // -1 marks a null element, so the copy action writes uint.MaxValue and
                            // never touches the missing array.
                            singleElementLengths[j] = -1;
                            continue;
                        }

                        singleElementLengths[j] = element.Length;
                        singleLength += element.Length;
                    }
                }

                return new ColumnSpan(
                    _definition,
                    Category,
                    data: null,
                    isOmitted: false,
                    useRunLengthEncoding: false,
                    uncompressedLength: singleLength,
                    isPooled: false,
                    dataLength: singleLength,
                    copyAction: destination =>
                    {
                        // A null row is only the 4-byte uint.MaxValue marker, matching
                        // singleLength of 4.
                        if (singleNull)
                        {
                            BinaryPrimitives.WriteUInt32LittleEndian(destination[..4], uint.MaxValue);
                            return;
                        }

                        BinaryPrimitives.WriteUInt32LittleEndian(destination[..4], (uint)singleRow.Length);
                        var cursor = 4;
                        for (var index = 0; index < singleRow.Length; index++)
                        {
                            var elementLength = singleElementLengths[index];
                            if (elementLength < 0)
                            {
                                BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(cursor, 4), uint.MaxValue);
                                cursor += 4;
                                continue;
                            }

                            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(cursor, 4), (uint)elementLength);
                            cursor += 4;
                            var element = singleRow[index];
                            element.AsSpan().CopyTo(destination.Slice(cursor, elementLength));
                            cursor += elementLength;
                        }
                    });
            }

            // Sizing pass: 4 bytes per row, then, per element, 4 bytes plus its length, with each
            // length remembered. Example: rows ["ab"] and a null row give 4 + 4 + 2 + 4 = 14.
            var length = 0;
            var elementLengths = new int[_rows.Length][];
            for (var i = 0; i < _rows.Length; i++)
            {
                length += 4; // row count prefix
                // A null row adds only its prefix and leaves elementLengths[i] null; the copy
                // action never reads that entry for null rows.
                if (_nullBitmap is not null && !_nullBitmap[i])
                {
                    continue;
                }

                var row = _rows[i];
                // An empty row has no elements, so only its count prefix of 0 is written.
                if (row.Length == 0)
                {
                    elementLengths[i] = Array.Empty<int>();
                    continue;
                }

                var lengths = new int[row.Length];
                elementLengths[i] = lengths;
                for (var j = 0; j < row.Length; j++)
                {
                    length += 4; // element length prefix
                    var element = row[j];
                    if (element is null)
                    {
                        lengths[j] = -1;
                        continue;
                    }

                    lengths[j] = element.Length;
                    length += element.Length;
                }
            }

            return new ColumnSpan(
                _definition,
                Category,
                data: null,
                isOmitted: false,
                useRunLengthEncoding: false,
                uncompressedLength: length,
                isPooled: false,
                dataLength: length,
                copyAction: destination =>
                {
                    // Walks the rows in the same order as the sizing pass and reuses its stored
                    // lengths, so offset ends exactly at length.
                    var offset = 0;
                    for (var i = 0; i < _rows.Length; i++)
                    {
                        if (_nullBitmap is not null && !_nullBitmap[i])
                        {
                            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, 4), uint.MaxValue);
                            offset += 4;
                            continue;
                        }

                        var row = _rows[i];
                        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, 4), (uint)row.Length);
                        offset += 4;
                        if (row.Length == 0)
                        {
                            continue;
                        }

                        var lengths = elementLengths[i];
                        for (var j = 0; j < row.Length; j++)
                        {
                            var elementLength = lengths[j];
                            if (elementLength < 0)
                            {
                                BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, 4), uint.MaxValue);
                                offset += 4;
                                continue;
                            }

                            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, 4), (uint)elementLength);
                            offset += 4;
                            var element = row[j];
                            element.AsSpan().CopyTo(destination.Slice(offset, elementLength));
                            offset += elementLength;
                        }
                    }
                });
        }

        /// <summary>
        /// Deep-copies every row and element. Null elements stay null, null rows come back as empty
        /// arrays, and the bitmap is cloned alongside them.
        /// </summary>
        public MerBufColumnValueSet ExportValues()
        {
            var rows = new byte[_rows.Length][][];
            for (var i = 0; i < _rows.Length; i++)
            {
                var row = _rows[i];
                var clone = new byte[row.Length][];
                for (var j = 0; j < row.Length; j++)
                {
                    var element = row[j];
                    if (element is null)
                    {
                        clone[j] = null!;
                        continue;
                    }

                    var copy = new byte[element.Length];
                    Array.Copy(element, copy, element.Length);
                    clone[j] = copy;
                }

                rows[i] = clone;
            }

            return new MerBufColumnValueSet(rows, MerBufArrayEncodingHelpers.CloneBitmap(_nullBitmap));
        }

        /// <summary>
        /// A byte[][] source is used as is or cloned element by element. A read-only collection
        /// fills an array sized from its Count. Any other sequence is gathered in a list first.
        /// Null elements pass through unchanged in every case.
        /// </summary>
        private static byte[][] Materialize(IEnumerable<byte[]> source, bool clonePayloads)
        {
            if (source is byte[][] array)
            {
                return clonePayloads ? CloneRow(array) : array;
            }

            if (source is IReadOnlyCollection<byte[]> collection)
            {
                var buffer = new byte[collection.Count][];
                var index = 0;
                foreach (var element in source)
                {
                    buffer[index++] = clonePayloads ? CloneElement(element) : element;
                }

                return buffer;
            }

            var list = new List<byte[]>();
            foreach (var element in source)
            {
                list.Add(clonePayloads ? CloneElement(element) : element);
            }

            return list.ToArray();
        }

        private static byte[][] CloneRow(byte[][] source)
        {
            var clone = new byte[source.Length][];
            for (var i = 0; i < source.Length; i++)
            {
                clone[i] = CloneElement(source[i]);
            }

            return clone;
        }

        private static byte[] CloneElement(byte[] element)
        {
            // Returns null for a null element so a null inside a row survives cloning.
            if (element is null)
            {
                return null!;
            }

            var clone = new byte[element.Length];
            Array.Copy(element, clone, element.Length);
            return clone;
        }
    }
}
