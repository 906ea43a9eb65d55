/*
 * Holds a column of fixed-size struct values, with optional nulls, and turns it into a ColumnSpan
 * for the writer. The constructor copies values from exactly one of two input lists and keeps a
 * presence bitmap only when a null actually appears. BuildSpan tries, in order: an omitted span
 * for an empty or all-default column, then a bit-packed or run-length form for Bool columns, then
 * run-length or raw bytes through MerBufTypeHelper for other types. Run-length encoding is
 * attempted only when there are no nulls, and is kept only if it is shorter than the raw values.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RalraRia.QuavoNia.MerBuf.Internal
{
    internal sealed class MerBufFixedColumnMarshaller<T> : IMerBufColumnMarshaller
        where T : struct
    {
        private readonly MerBufColumnDefinition _definition;
        /// <summary>
        /// Null rows hold default(T), so the bitmap is the only record of which rows are null.
        /// </summary>
        private readonly T[] _values;
        /// <summary>
        /// True marks a present row; null when the column had no null rows.
        /// </summary>
        private readonly bool[]? _nullBitmap;

        /// <summary>
        /// Exactly one of values and nullableValues must be non-null; passing both or neither
        /// throws ArgumentException.
        /// </summary>
        public MerBufFixedColumnMarshaller(
            MerBufColumnDefinition definition,
            IReadOnlyList<T>? values,
            IReadOnlyList<T?>? nullableValues)
        {
            _definition = definition;
            if (values is null && nullableValues is null)
            {
                throw new ArgumentException("Either values or nullableValues must be provided.");
            }

            if (values is not null && nullableValues is not null)
            {
                throw new ArgumentException("Only one of values or nullableValues should be provided.");
            }

            if (nullableValues is not null)
            {
                var count = nullableValues.Count;
                _values = new T[count];
                var allowsNull = (_definition.Options & MerBufColumnOptions.Nullable) != 0;
                // The bitmap is allocated only for Nullable columns. A missing value in a
                // non-nullable column throws before the bitmap would be touched.
                var bitmap = allowsNull ? new bool[count] : null!;
                var hasNull = false;
                for (var i = 0; i < count; i++)
                {
                    var element = nullableValues[i];
                    if (!element.HasValue)
                    {
                        if (!allowsNull)
                        {
                            throw new InvalidOperationException($"Column '{definition.Name}' is not nullable but null was supplied for row {i}.");
                        }

                        hasNull = true;
                        _values[i] = default;
                        if (bitmap is not null)
                        {
                            bitmap[i] = false;
                        }
                    }
                    else
                    {
                        _values[i] = element.GetValueOrDefault();
                        if (bitmap is not null)
                        {
                            bitmap[i] = true;
                        }
                    }
                }

                // Kept only when at least one row was null, so nullable input with every value
                // present is stored like non-nullable input.
                _nullBitmap = hasNull ? bitmap : null;
            }
            else
            {
                var count = values!.Count;
                _values = new T[count];
                for (var i = 0; i < count; i++)
                {
                    _values[i] = values[i];
                }

                _nullBitmap = null;
            }
        }

        public MerBufColumnDefinition Definition => _definition;

        /// <summary>
        /// Enum values are sized and written as Int32.
        /// </summary>
        private MerBufType EffectiveType => _definition.Type == MerBufType.Enum ? MerBufType.Int32 : _definition.Type;

        public uint RowCount => (uint)_values.Length;

        /// <summary>
        /// The category depends only on whether the definition has a default, not on the values.
        /// </summary>
        public MerBufColumnCategory Category => _definition.HasDefault
            ? MerBufColumnCategory.FixedWithDefault
            : MerBufColumnCategory.FixedWithoutDefault;

        public ColumnSpan BuildSpan(MerBufWriterContext context)
        {
            // For an empty column, isOmitted follows HasDefault so a reader can fall back to the
            // default.
            if (_values.Length == 0)
            {
                var empty = Array.Empty<byte>();
                return new ColumnSpan(_definition, Category, empty, isOmitted: _definition.HasDefault, useRunLengthEncoding: false, uncompressedLength: 0, isPooled: false, dataLength: -1);
            }

            // When every value equals the column default, no payload is written and isOmitted
            // tells the reader to use the default.
            if (IsDefaultColumn())
            {
                return new ColumnSpan(_definition, Category, data: Array.Empty<byte>(), isOmitted: true, useRunLengthEncoding: false, uncompressedLength: 0, isPooled: false, dataLength: -1);
            }

            var type = EffectiveType;
            var span = _values.AsSpan();

            // Bool columns are bit-packed, and values are read as bool through Unsafe.As, so T
            // must be bool for these columns.
            if (_definition.Type == MerBufType.Bool)
            {
                // Both parts use one bit per row, rounded up to whole bytes. For example, 10 rows
                // need (10 + 7) / 8 = 2 bytes, so a nullable Bool column with nulls takes 4 bytes.
                var payloadLength = (span.Length + 7) / 8;
                var nullLength = _nullBitmap is null ? 0 : (_nullBitmap.Length + 7) / 8;
                var totalLength = nullLength + payloadLength;
                // The run-length form is offered only when the writer context allows it and there
                // is no bitmap. uncompressedLength still reports the packed size.
                if (context.AllowRunLengthEncoding && _nullBitmap is null && span.Length > 0 && TryEncodeBoolRunLength(out var rleBytes))
                {
                    return new ColumnSpan(
                        _definition,
                        Category,
                        data: rleBytes,
                        isOmitted: false,
                        useRunLengthEncoding: true,
                        uncompressedLength: totalLength,
                        isPooled: false,
                        dataLength: rleBytes.Length);
                }

                return new ColumnSpan(
                    _definition,
                    Category,
                    data: null,
                    isOmitted: false,
                    useRunLengthEncoding: false,
                    uncompressedLength: totalLength,
                    isPooled: false,
                    dataLength: totalLength,
                    copyAction: destination =>
                    {
                        // The presence bitmap comes first, followed by the packed values.
                        if (_nullBitmap is not null)
                        {
                            var nullDestination = destination[..nullLength];
                            WriteNullBitmap(nullDestination);
                            destination = destination[nullLength..];
                        }

                        var valueDestination = destination[..payloadLength];
                        PackBoolValues(valueDestination);
                    });
            }

            // Raw size is rows times the fixed element size, plus one bit per row for the bitmap
            // when nulls exist. If the element size is 4, then 100 rows with some nulls take 13 +
            // 400 = 413 bytes.
            var elementSize = MerBufTypeHelper.GetFixedSize(type);
            var valuesLength = span.Length * elementSize;
            var nullBitmapLength = _nullBitmap is null ? 0 : (_nullBitmap.Length + 7) / 8;
            var uncompressedLength = nullBitmapLength + valuesLength;

            // Nulls exclude run-length encoding because a run stores only value bytes and a count,
            // with no presence information.
            if (context.AllowRunLengthEncoding && _nullBitmap is null && valuesLength > 0 && TryEncodeRunLength(span, type, out var encoded))
            {
                return new ColumnSpan(
                    _definition,
                    Category,
                    data: encoded,
                    isOmitted: false,
                    useRunLengthEncoding: true,
                    uncompressedLength: uncompressedLength,
                    isPooled: false,
                    dataLength: encoded.Length);
            }

            return new ColumnSpan(
                _definition,
                Category,
                data: null,
                isOmitted: false,
                useRunLengthEncoding: false,
                uncompressedLength: uncompressedLength,
                isPooled: false,
                dataLength: uncompressedLength,
                copyAction: destination =>
                {
                    if (_nullBitmap is not null)
                    {
                        var bitmapDestination = destination[..nullBitmapLength];
                        WriteNullBitmap(bitmapDestination);
                        destination = destination[nullBitmapLength..];
                    }

                    var valueDestination = destination[..valuesLength];
                    MerBufTypeHelper.WriteFixed<T>(_values.AsSpan(), valueDestination, type);
                });
        }

        /// <summary>
        /// Returns copies of the values and bitmap, so callers cannot change this marshaller's
        /// state through the result.
        /// </summary>
        public MerBufColumnValueSet ExportValues()
        {
            var values = new T[_values.Length];
            Array.Copy(_values, values, _values.Length);

            bool[]? bitmap = null;
            if (_nullBitmap is not null)
            {
                bitmap = new bool[_nullBitmap.Length];
                Array.Copy(_nullBitmap, bitmap, _nullBitmap.Length);
            }

            return new MerBufColumnValueSet(values, bitmap);
        }

        /// <summary>
        /// True only when the column has a non-empty default, there are no nulls, and every value's
        /// fixed-size bytes equal the default bytes. The first mismatch ends the scan. A default
        /// whose length differs from the fixed size never matches.
        /// </summary>
        private bool IsDefaultColumn()
        {
            var type = EffectiveType;
            if (!_definition.HasDefault || _nullBitmap is not null)
            {
                return false;
            }

            var defaultBytes = _definition.DefaultValue;
            if (defaultBytes.Length == 0)
            {
                return false;
            }

            var defaultSpan = defaultBytes.AsSpan();
            Span<byte> temp = stackalloc byte[MerBufTypeHelper.GetFixedSize(type)];
            for (var i = 0; i < _values.Length; i++)
            {
                MerBufTypeHelper.WriteFixedValue(_values[i], temp, type);
                if (!temp.SequenceEqual(defaultSpan))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets bit i % 8 of byte i / 8 for each present row, least significant bit first. For
        /// example, row 9 becomes bit 1 of byte 1.
        /// </summary>
        private void WriteNullBitmap(Span<byte> destination)
        {
            if (_nullBitmap is null)
            {
                destination.Clear();
                return;
            }

            for (var i = 0; i < _nullBitmap.Length; i++)
            {
                if (_nullBitmap[i])
                {
                    var byteIndex = i / 8;
                    var bitIndex = i % 8;
                    ref var value = ref destination[byteIndex];
                    value |= (byte)(1 << bitIndex);
                }
            }
        }

        /// <summary>
        /// Clears the destination first, then sets the same bit positions as the null bitmap for
        /// each true value.
        /// </summary>
        private void PackBoolValues(Span<byte> destination)
        {
            destination.Clear();
            for (var i = 0; i < _values.Length; i++)
            {
                var value = Unsafe.As<T, bool>(ref _values[i]);
                if (value)
                {
                    var byteIndex = i / 8;
                    var bitIndex = i % 8;
                    ref var target = ref destination[byteIndex];
                    target |= (byte)(1 << bitIndex);
                }
            }
        }

        /// <summary>
        /// Each run is written as the value's fixed-size bytes followed by a VarInt run count.
        /// </summary>
        private bool TryEncodeRunLength(ReadOnlySpan<T> values, MerBufType type, out byte[] encoded)
        {
            var itemSize = MerBufTypeHelper.GetFixedSize(type);
            if (values.Length == 0)
            {
                encoded = Array.Empty<byte>();
                return false;
            }

            var writer = new ArrayBufferWriter<byte>(values.Length * itemSize);
            var hasRunLength = false;

            // Scratch slots hold the current value and the value being compared to it. Sizes up to
            // 32 bytes stay on the stack; larger ones use heap arrays.
            Span<byte> buffer = itemSize <= 32 ? stackalloc byte[32] : new byte[itemSize];
            var slot = buffer[..itemSize];
            Span<byte> nextBuffer = itemSize <= 32 ? stackalloc byte[32] : new byte[itemSize];
            var nextSlot = nextBuffer[..itemSize];
            var position = 0;
            Span<byte> varIntBuffer = stackalloc byte[5];
            var comparer = EqualityComparer<T>.Default;
            while (position < values.Length)
            {
                var current = values[position++];
                var runLength = 1u;
                MerBufTypeHelper.WriteFixedValue(current, slot, type);

                // Equal values join a run only when their bytes match too, so 0.0 and -0.0, or
                // 1.0m and 1.00m, keep their own encodings.
                while (position < values.Length && comparer.Equals(values[position], current) && WritesSameBytes(values[position], slot, nextSlot, type))
                {
                    runLength++;
                    position++;
                }

                // Value bytes precede the count, so a reader takes itemSize bytes and then a
                // VarInt.
                writer.Write(slot);

                var encodedLength = VarInt.WriteUInt32(varIntBuffer, runLength);
                writer.Write(varIntBuffer[..encodedLength]);

                if (runLength > 1)
                {
                    hasRunLength = true;
                }
            }

            encoded = writer.WrittenSpan.ToArray();
                // Rejected when no run is longer than 1, or when the encoding is not shorter than
                // the raw rows * itemSize bytes. A column of all-distinct values always fails
                // here.
                if (!hasRunLength || encoded.Length >= values.Length * itemSize)
            {
                return false;
            }

            return true;
        }

        private static bool WritesSameBytes(T value, ReadOnlySpan<byte> encoded, Span<byte> scratch, MerBufType type)
        {
            MerBufTypeHelper.WriteFixedValue(value, scratch, type);
            return scratch.SequenceEqual(encoded);
        }

        /// <summary>
        /// Each run becomes one byte, 0 or 1, followed by its VarInt length.
        /// </summary>
        private bool TryEncodeBoolRunLength(out byte[] encoded)
        {
            var writer = new ArrayBufferWriter<byte>(_values.Length);
            var hasRunLength = false;
            if (_values.Length == 0)
            {
                encoded = Array.Empty<byte>();
                return false;
            }

            Span<byte> bit = stackalloc byte[1];
            Span<byte> varIntBuffer = stackalloc byte[5];
            var position = 0;
            while (position < _values.Length)
            {
                var current = Unsafe.As<T, bool>(ref _values[position]);
                var runLength = 1u;

                position++;
                while (position < _values.Length && Unsafe.As<T, bool>(ref _values[position]) == current)
                {
                    runLength++;
                    position++;
                }

                bit[0] = current ? (byte)1 : (byte)0;
                writer.Write(bit);

                var encodedLength = VarInt.WriteUInt32(varIntBuffer, runLength);
                writer.Write(varIntBuffer[..encodedLength]);

                if (runLength > 1)
                {
                    hasRunLength = true;
                }
            }

            encoded = writer.WrittenSpan.ToArray();
            // The encoding must beat the packed size. For example, 100 rows pack into 13 bytes, so
            // an encoding of 13 bytes or more is dropped.
            if (!hasRunLength || encoded.Length >= (_values.Length + 7) / 8)
            {
                return false;
            }

            return true;
        }
    }
}
