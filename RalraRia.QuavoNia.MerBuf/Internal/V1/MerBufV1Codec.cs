/*
 * Encodes a MerBufDocument into one V1 byte buffer and decodes such a buffer back. The layout is a
 * header, then a schema section, a data section and an optional metadata section. Writing asks
 * each column's marshaller for an encoded span, may sort the spans by category, and serializes
 * schema, column data and metadata separately. It LZ4-compresses the schema or data when options
 * and size allow, then copies everything in behind the header. Reading parses the header, enforces
 * reader limits and length consistency, and slices the sections in the same order. It then
 * resolves column definitions from the schema bytes, a static hash-keyed cache or a registered
 * schema, and decodes each column span by type.
 */
namespace RalraRia.QuavoNia.MerBuf.Internal.V1;

using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using K4os.Compression.LZ4;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Holds no instance fields; the only state shared between calls is the static schema cache below.
/// </summary>
internal sealed class MerBufV1Codec : IMerBufVersionCodec
{
    private static readonly Encoding Utf8 = Encoding.UTF8;
    /// <summary>
    /// Maps a schema hash to the definitions parsed for it. An entry is added only when the parsed
    /// bytes hash to the header's value. It is consulted only when hash validation is off, and a
    /// hit then skips parsing the schema bytes entirely.
    /// </summary>
    private static readonly ConcurrentDictionary<ulong, MerBufColumnDefinition[]> SchemaCache = new();

    public MerBufVersion Version => MerBufVersion.V1;

    /// <summary>
    /// Every section's bytes are built before the header, so the header can record their final
    /// stored and uncompressed lengths. Each step runs through Measure, so an allocation observer
    /// sees its cost.
    /// </summary>
    public byte[] Write(MerBufDocument document, MerBufWriterOptions options)
    {
        // A null options argument falls back to the shared default instance instead of throwing.
        if (options == null)
        {
            options = MerBufWriterOptions.Default;
        }

        // A document with no version set is emitted as V1; any other explicit version throws.
        if (document.Version is not (MerBufVersion.Unknown or MerBufVersion.V1))
        {
            throw new NotSupportedException($"Cannot emit MerBuf version {document.Version} using V1 codec.");
        }

        // The context carries the options and row count into each marshaller's BuildSpan. Its
        // AllowColumnReordering later decides both the sort order and the DynamicColumns flag.
        var context = new MerBufWriterContext(options, document.RowCount);
        var observer = options.AllocationObserver;

        // The out flag from BuildColumnPlans is captured inside the lambda and returned as a tuple
        // element, because Measure can only return one value.
        var (plans, hasRunLengthEncoding) = Measure(observer, "BuildColumnPlans", () => (BuildColumnPlans(document, context, out bool rle), rle));

        byte[] schemaBytes;
        byte[] schemaSectionBytes;
        ulong schemaHash;
        MerBufSectionFlags schemaSectionFlags = MerBufSectionFlags.None;

        // With the schema included, the hash is computed from the bytes actually written. Both the
        // raw bytes and the section bytes are kept, because the descriptor records the stored and
        // uncompressed lengths separately.
        if (options.IncludeSchemaSection)
        {
            (schemaBytes, schemaHash) = Measure(observer, "BuildSchema", () => (BuildSchema(document.Columns, out ulong hash), hash));
            schemaSectionBytes = schemaBytes;

            if (ShouldCompressSchema(options, schemaBytes.Length))
            {
                var compressed = Measure(observer, "CompressSchema", () => CompressLz4(schemaBytes));
                // The compressed copy replaces the raw schema only when it is smaller, unless
                // forced. For example, a 300-byte schema that compresses to 310 bytes is stored
                // raw and gets no Lz4 flag.
                if (options.ForceSchemaCompression || compressed.Length < schemaBytes.Length)
                {
                    schemaSectionBytes = compressed;
                    schemaSectionFlags |= MerBufSectionFlags.Lz4;
                }
            }
        }
        else
        {
            // With no schema section, the hash still goes into the header so a reader can find a
            // registered schema with the same hash. The schema descriptor is still emitted, with
            // zero lengths.
            schemaBytes = Array.Empty<byte>();
            schemaSectionBytes = schemaBytes;
            schemaHash = MerBufSchemaHash.ComputeFromColumns(document.Columns);
        }

        var dataResult = Measure(observer, "BuildDataSection", () => BuildDataSection(document.RowCount, plans));
        var metadataBytes = Measure(observer, "BuildMetadata", () => BuildMetadata(document.Metadata));
        // An empty metadata dictionary yields zero bytes, which drops both the HasMetadata flag
        // and the third section descriptor.
        bool hasMetadata = metadataBytes.Length > 0;

        MerBufHeaderFlags headerFlags = options.IncludeSchemaSection
            ? MerBufHeaderFlags.HasSchema
            : MerBufHeaderFlags.None;

        if (hasMetadata)
        {
            headerFlags |= MerBufHeaderFlags.HasMetadata;
        }

        // The header-level SchemaLz4 flag mirrors the section flag; Read checks this header flag,
        // not the section flag, to decide whether to decompress the schema.
        if ((schemaSectionFlags & MerBufSectionFlags.Lz4) != 0)
        {
            headerFlags |= MerBufHeaderFlags.SchemaLz4;
        }

        if (hasRunLengthEncoding)
        {
            headerFlags |= MerBufHeaderFlags.DataRle;
        }

        // DynamicColumns tells the reader that column spans follow the category-sorted order. The
        // reader then sorts its descriptors the same way before pairing them with offset entries.
        if (context.AllowColumnReordering)
        {
            headerFlags |= MerBufHeaderFlags.DynamicColumns;
        }

        // The RunLengthEncoded section flag only marks that some column inside used RLE.
        // BuildDataSection concatenates the spans as they are, and the reader detects RLE per
        // column from its lengths.
        MerBufSectionFlags dataSectionFlags = hasRunLengthEncoding ? MerBufSectionFlags.RunLengthEncoded : MerBufSectionFlags.None;

        byte[] dataBytes = dataResult.Bytes;
        byte[] dataBytesToEmit = dataBytes;
        int dataUncompressedLength = dataBytes.Length;

        // Payload compression follows the same keep-only-if-smaller rule as the schema, and
        // ForcePayloadCompression keeps the compressed bytes even when they are larger.
        if (ShouldCompressPayload(options, dataUncompressedLength))
        {
            byte[] compressed = Measure(observer, "CompressPayload", () => CompressLz4(dataBytes));
            if (options.ForcePayloadCompression || compressed.Length < dataUncompressedLength)
            {
                dataSectionFlags |= MerBufSectionFlags.Lz4;
                dataBytesToEmit = compressed;
            }
        }

        // Descriptor order must match the byte order written below and the order ExtractSection
        // consumes on read: schema, data, then metadata.
        MerBufSectionDescriptor[] sections = hasMetadata
            ?
            [
                new MerBufSectionDescriptor(schemaSectionFlags, (uint)schemaSectionBytes.Length, (uint)schemaBytes.Length),
                new MerBufSectionDescriptor(dataSectionFlags, (uint)dataBytesToEmit.Length, (uint)dataUncompressedLength),
                new MerBufSectionDescriptor(MerBufSectionFlags.None, (uint)metadataBytes.Length, (uint)metadataBytes.Length)
            ]
            :
            [
                new MerBufSectionDescriptor(schemaSectionFlags, (uint)schemaSectionBytes.Length, (uint)schemaBytes.Length),
                new MerBufSectionDescriptor(dataSectionFlags, (uint)dataBytesToEmit.Length, (uint)dataUncompressedLength)
            ];

        // Header length depends on how many descriptors follow, so it is derived from hasMetadata.
        // hasPayload is false because this writer emits no payload-level compression, which the V1
        // reader rejects when it validates lengths.
        int headerLength = MerBufHeader.CalculateLength(hasMetadata, hasPayload: false);
        // The total counts stored, possibly compressed, section sizes, while the uncompressed
        // total counts raw sizes; ValidateHeaderLengths recomputes both on read. Example: a
        // 40-byte header, 120 raw schema bytes and 500 data bytes compressed to 300, with no
        // metadata, give 460 total and 660 uncompressed.
        int totalLength = headerLength + schemaSectionBytes.Length + dataBytesToEmit.Length + metadataBytes.Length;
        int uncompressedTotalLength = headerLength + schemaBytes.Length + dataUncompressedLength + metadataBytes.Length;

        return Measure(observer, "AssembleBuffer", () =>
        {
            // The buffer is sized exactly, so the header writer has to return headerLength; a
            // larger value would make the copies below overrun.
            var buffer = new byte[totalLength];
            int headerWritten = MerBufHeader.Write(
                buffer,
                Version,
                headerFlags,
                (ulong)totalLength,
                (ulong)uncompressedTotalLength,
                (uint)document.Columns.Count,
                schemaHash,
                sections);

            int cursor = headerWritten;
            // Sections are copied back to back with no padding, and the reader finds each one only
            // by summing the stored lengths from the descriptors.
            Array.Copy(schemaSectionBytes, 0, buffer, cursor, schemaSectionBytes.Length);
            cursor += schemaSectionBytes.Length;
            Array.Copy(dataBytesToEmit, 0, buffer, cursor, dataBytesToEmit.Length);
            cursor += dataBytesToEmit.Length;
            if (metadataBytes.Length > 0)
            {
                Array.Copy(metadataBytes, 0, buffer, cursor, metadataBytes.Length);
            }

            return buffer;
        });
    }

    /// <summary>
    /// Runs one build step. Only when an observer is set does it report the bytes allocated on the
    /// current thread and the elapsed Stopwatch ticks under the step name; without one it makes no
    /// timing or allocation queries. The allocation counter is per thread, so work the producer
    /// hands to other threads is not counted.
    /// </summary>
    private static T Measure<T>(MerBufWriterOptions.AllocationObserverHandler? observer, string step, Func<T> producer)
    {
        if (observer == null)
        {
            return producer();
        }

        long allocatedBefore = GC.GetAllocatedBytesForCurrentThread();
        var stopwatch = Stopwatch.StartNew();
        T result = producer();
        stopwatch.Stop();
        long allocatedAfter = GC.GetAllocatedBytesForCurrentThread();
        observer(step, allocatedAfter - allocatedBefore, stopwatch.ElapsedTicks);
        return result;
    }

    /// <summary>
    /// Validation runs before any section is sliced or decompressed: reader limits always, header
    /// length consistency only when ValidateLengths is set. The sections are then sliced in the
    /// writer's order and the schema is resolved. The data section is decompressed if its own flag
    /// says so, and then columns and metadata are decoded.
    /// </summary>
    public MerBufDocument Read(ReadOnlySpan<byte> buffer, MerBufReaderOptions options)
    {
        if (options == null)
        {
            options = MerBufReaderOptions.Default;
        }

        var parsed = MerBufHeader.Parse(buffer);
        if (parsed.Version != MerBufVersion.V1)
        {
            throw new NotSupportedException($"MerBuf version {parsed.Version} is not supported by the V1 codec.");
        }

        ValidateReaderLimits(buffer.Length, parsed, options);
        if (options.ValidateLengths)
        {
            ValidateHeaderLengths(buffer.Length, parsed);
        }

        // Slicing starts right after the header, and ExtractSection advances the cursor, so
        // schema, data and metadata must be extracted in exactly this order.
        int cursor = parsed.HeaderLength;
        var schemaSection = ExtractSection(buffer, ref cursor, parsed.Schema);
        var dataSection = ExtractSection(buffer, ref cursor, parsed.Data);
        ReadOnlySpan<byte> metadataSection = parsed.Metadata.HasValue
            ? ExtractSection(buffer, ref cursor, parsed.Metadata.Value)
            : ReadOnlySpan<byte>.Empty;

        IReadOnlyList<MerBufColumnDefinition> definitions;
        // A registered schema is used only when both conditions hold. A buffer that has the
        // HasSchema flag but an empty section still goes through ParseSchema, which fails on the
        // missing terminator unless the cache already holds that hash.
        if (schemaSection.Length == 0 && (parsed.Flags & MerBufHeaderFlags.HasSchema) == 0)
        {
            MerBufEntitySchema? registered;
            if (!MerBufEntitySerializer.TryGetRegisteredSchema(parsed.SchemaHash, out registered) || registered is null)
            {
                throw new InvalidOperationException($"MerBuf payload omitted schema definitions and no registered schema matches hash {parsed.SchemaHash:X}.");
            }

            // The registered schema must report the same column count as the header, because the
            // offsets table in the data section is sized from the number of definitions.
            if (registered.Columns.Count != (int)parsed.ColumnCount)
            {
                throw new InvalidOperationException($"Registered schema hash {parsed.SchemaHash:X} column count mismatch. Expected {registered.Columns.Count}, payload reported {parsed.ColumnCount}.");
            }

            definitions = registered.Columns;
        }
        else
        {
            // Whether the schema is compressed is decided by the header flag SchemaLz4. The
            // descriptor's uncompressed length gives the exact output size that decompression must
            // produce.
            ReadOnlySpan<byte> schemaBytes = (parsed.Flags & MerBufHeaderFlags.SchemaLz4) != 0
                ? DecompressSection(schemaSection, parsed.Schema.UncompressedLength, options, "schema")
                : schemaSection;

            definitions = ParseSchema(schemaBytes, parsed.ColumnCount, parsed.SchemaHash, options.ValidateSchemaHash);
        }

        ReadOnlySpan<byte> payloadDataSection = dataSection;
        // The data section, by contrast, is checked through its own section flag.
        if ((parsed.Data.Flags & MerBufSectionFlags.Lz4) != 0)
        {
            payloadDataSection = DecompressSection(dataSection, parsed.Data.UncompressedLength, options, "data");
        }

        // The row count comes from the first four bytes of the data section, not from the header.
        var columns = ParseData(payloadDataSection, parsed.Data, definitions, parsed.Flags, options, out uint rowCount);
        var metadata = ParseMetadata(metadataSection, options);

        // The decoded document is always tagged V1, whatever version the source document had
        // before writing.
        return new MerBufDocument(MerBufVersion.V1, rowCount, columns, metadata);
    }


    /// <summary>
    /// Checks declared sizes against the configured limits before anything is allocated from them.
    /// The actual buffer and the declared total are checked against MaxPayloadLength, and the
    /// declared uncompressed total against MaxDecodedPayloadLength. The column count and every
    /// present section descriptor are checked too, including an optional payload descriptor.
    /// </summary>
    private static void ValidateReaderLimits(int bufferLength, ParsedMerBufHeader parsed, MerBufReaderOptions options)
    {
        EnsureMax(bufferLength, options.MaxPayloadLength, "MerBuf payload length");
        EnsureMax(parsed.TotalLength, options.MaxPayloadLength, "MerBuf declared payload length");
        EnsureMax(parsed.UncompressedLength, options.MaxDecodedPayloadLength, "MerBuf decoded payload length");
        EnsureMax(parsed.ColumnCount, options.MaxColumnCount, "MerBuf column count");

        ValidateSectionLimits(parsed.Schema, options, "schema");
        ValidateSectionLimits(parsed.Data, options, "data");
        if (parsed.Metadata.HasValue)
        {
            ValidateSectionLimits(parsed.Metadata.Value, options, "metadata");
        }

        if (parsed.Payload.HasValue)
        {
            ValidateSectionLimits(parsed.Payload.Value, options, "payload");
        }
    }

    /// <summary>
    /// Applies the per-section stored and decoded size caps, then an optional cap on how much a
    /// section may expand.
    /// </summary>
    private static void ValidateSectionLimits(MerBufSectionDescriptor descriptor, MerBufReaderOptions options, string sectionName)
    {
        EnsureMax(descriptor.CompressedLength, options.MaxStoredSectionLength, $"MerBuf {sectionName} section stored length");
        EnsureMax(descriptor.UncompressedLength, options.MaxDecodedSectionLength, $"MerBuf {sectionName} section decoded length");

        // A null or non-positive MaxCompressionRatio turns the ratio check off.
        if (!options.MaxCompressionRatio.HasValue || options.MaxCompressionRatio.Value <= 0)
        {
            return;
        }

        if (descriptor.UncompressedLength == 0)
        {
            return;
        }

        // A section that claims decoded bytes but stores none has an unbounded ratio, so it is
        // refused outright instead of being divided by zero.
        if (descriptor.CompressedLength == 0)
        {
            throw new InvalidOperationException($"MerBuf {sectionName} section compression ratio exceeds reader limits.");
        }

        // Example: 1000 decoded bytes from 10 stored bytes is a ratio of 100, which fails a limit
        // of 50. A raw section whose two lengths are equal has a ratio of 1.
        double ratio = (double)descriptor.UncompressedLength / descriptor.CompressedLength;
        if (ratio > options.MaxCompressionRatio.Value)
        {
            throw new InvalidOperationException($"MerBuf {sectionName} section compression ratio exceeds reader limits.");
        }
    }

    /// <summary>
    /// In the signed-limit overloads, a null or negative limit means no limit; the uint overload
    /// treats only null as no limit.
    /// </summary>
    private static void EnsureMax(long actual, long? max, string valueName)
    {
        if (max.HasValue && max.Value >= 0 && actual > max.Value)
        {
            throw new InvalidOperationException($"{valueName} exceeds reader limits.");
        }
    }

    private static void EnsureMax(ulong actual, long? max, string valueName)
    {
        // The non-negative test comes before the limit is cast to ulong, so a negative limit
        // cannot turn into a huge unsigned bound.
        if (max.HasValue && max.Value >= 0 && actual > (ulong)max.Value)
        {
            throw new InvalidOperationException($"{valueName} exceeds reader limits.");
        }
    }

    private static void EnsureMax(uint actual, uint? max, string valueName)
    {
        if (max.HasValue && actual > max.Value)
        {
            throw new InvalidOperationException($"{valueName} exceeds reader limits.");
        }
    }

    /// <summary>
    /// Cross-checks the header against the descriptors and the real buffer. The declared total must
    /// equal the header plus the stored section lengths, and must also equal the buffer length. The
    /// declared uncompressed total must equal the header plus the uncompressed section lengths.
    /// </summary>
    private static void ValidateHeaderLengths(int bufferLength, ParsedMerBufHeader parsed)
    {
        // Any payload descriptor is rejected here, because V1 decoding has no path for
        // payload-level compression.
        if (parsed.Payload is not null)
        {
            throw new NotSupportedException("Payload-level compression is not supported by the V1 reader.");
        }

        // A missing metadata section adds zero to both sums.
        uint metadataCompressed = parsed.Metadata?.CompressedLength ?? 0;
        uint metadataUncompressed = parsed.Metadata?.UncompressedLength ?? 0;

        // The sums are formed in ulong, so the header length plus three 32-bit section lengths
        // cannot overflow.
        ulong expectedTotalLength =
            (ulong)parsed.HeaderLength +
            parsed.Schema.CompressedLength +
            parsed.Data.CompressedLength +
            metadataCompressed;

        ulong expectedUncompressedLength =
            (ulong)parsed.HeaderLength +
            parsed.Schema.UncompressedLength +
            parsed.Data.UncompressedLength +
            metadataUncompressed;

        if (parsed.TotalLength != expectedTotalLength)
        {
            throw new InvalidOperationException($"MerBuf total length mismatch. Header declared {parsed.TotalLength}, sections require {expectedTotalLength}.");
        }

        if ((long)parsed.TotalLength != bufferLength)
        {
            throw new InvalidOperationException($"MerBuf total length mismatch. Header declared {parsed.TotalLength}, buffer contained {bufferLength} bytes.");
        }

        if (parsed.UncompressedLength != expectedUncompressedLength)
        {
            throw new InvalidOperationException($"MerBuf uncompressed length mismatch. Header declared {parsed.UncompressedLength}, sections require {expectedUncompressedLength}.");
        }

        // The data section may carry the Lz4 and RunLengthEncoded flags, the schema only Lz4, and
        // metadata neither.
        ValidateRawSectionLength(parsed.Schema, MerBufSectionFlags.Lz4, "schema");
        ValidateRawSectionLength(parsed.Data, MerBufSectionFlags.Lz4 | MerBufSectionFlags.RunLengthEncoded, "data");
        if (parsed.Metadata.HasValue)
        {
            ValidateRawSectionLength(parsed.Metadata.Value, MerBufSectionFlags.None, "metadata");
        }
    }

    /// <summary>
    /// A section is exempt only when its Lz4 flag is both set and allowed for it. Every other
    /// section must store exactly its uncompressed length, including a data section flagged only
    /// RunLengthEncoded, since RLE lives inside individual column spans. A metadata section
    /// carrying an Lz4 flag is still held to equal lengths, because None masks the flag out.
    /// </summary>
    private static void ValidateRawSectionLength(MerBufSectionDescriptor descriptor, MerBufSectionFlags allowedTransformFlags, string sectionName)
    {
        if ((descriptor.Flags & allowedTransformFlags & MerBufSectionFlags.Lz4) != 0)
        {
            return;
        }

        if (descriptor.CompressedLength != descriptor.UncompressedLength)
        {
            throw new InvalidOperationException($"MerBuf {sectionName} section length mismatch. Raw sections must have equal stored and uncompressed lengths.");
        }
    }

    /// <summary>
    /// Asks each column's marshaller for its encoded span and keeps the column's original position,
    /// so decoded columns can later be put back in document order.
    /// </summary>
    private static ColumnPlan[] BuildColumnPlans(MerBufDocument document, MerBufWriterContext context, out bool hasRunLengthEncoding)
    {
        var plans = new ColumnPlan[document.Columns.Count];
        bool anyRle = false;

        for (int i = 0; i < document.Columns.Count; i++)
        {
            var column = document.Columns[i];
            var span = column.Marshaller.BuildSpan(context);
            anyRle |= span.UseRunLengthEncoding;
            plans[i] = new ColumnPlan(i, column.Marshaller, span);
        }

        if (context.AllowColumnReordering)
        {
            // Array.Sort is not stable, so the original index breaks ties within a category and
            // keeps the order deterministic. The reader's CompareDescriptors uses the same two
            // keys and must stay in step with this comparison.
            Array.Sort(plans, (left, right) =>
            {
                int categoryComparison = left.Category.CompareTo(right.Category);
                return categoryComparison != 0 ? categoryComparison : left.OriginalIndex.CompareTo(right.OriginalIndex);
            });
        }

        hasRunLengthEncoding = anyRle;
        return plans;
    }

    /// <summary>
    /// Per column, the schema holds a name-length byte, the UTF-8 name, a type byte, an options
    /// byte, a default-length byte, the default bytes and three zero padding bytes. Eight zero
    /// bytes close the list, and the first of them is the zero name length that ParseSchema treats
    /// as the terminator. The hash is built alongside from each column's type, options, CRC-64 of
    /// its name bytes and CRC-64 of its default.
    /// </summary>
    private static byte[] BuildSchema(IReadOnlyList<MerBufColumnData> columns, out ulong schemaHash)
    {
        // The starting eight bytes reserve the closing zeros. Example: one column named Id with a
        // 4-byte default needs 8 + 1 + 2 + 3 + 4 + 3 = 21 bytes.
        int capacity = 8;
        foreach (var column in columns)
        {
            var definition = column.Definition;
            int nameLength = Utf8.GetByteCount(definition.Name);
            // Names and defaults are capped at 255 bytes because each length is stored in a single
            // byte.
            if (nameLength > byte.MaxValue)
            {
                throw new InvalidOperationException($"Column name '{definition.Name}' exceeds 255 bytes when encoded as UTF-8.");
            }

            if (definition.DefaultValue.Length > byte.MaxValue)
            {
                throw new InvalidOperationException($"Column default for '{definition.Name}' exceeds 255 bytes.");
            }

            // checked makes an overflowing total throw OverflowException instead of producing a
            // buffer that is too small.
            capacity = checked(capacity + 1 + nameLength + 3 + definition.DefaultValue.Length + 3);
        }

        var schemaBytes = new byte[capacity];
        var span = schemaBytes.AsSpan();
        int position = 0;

        var canonicalItems = new List<MerBufSchemaHash.CanonicalSchemaItem>(columns.Count);

        foreach (var column in columns)
        {
            var definition = column.Definition;
            int nameLength = Utf8.GetByteCount(definition.Name);
            span[position++] = (byte)nameLength;
            var nameSpan = span.Slice(position, nameLength);
            int actualNameLength = Utf8.GetBytes(definition.Name.AsSpan(), nameSpan);
            position += actualNameLength;

            // Type and options are cast to one byte each, and ParseSchema reads back one byte
            // each, so their enum values must fit in a byte to round-trip.
            span[position++] = (byte)definition.Type;
            span[position++] = (byte)definition.Options;
            span[position++] = (byte)definition.DefaultValue.Length;
            definition.DefaultValue.CopyTo(span.Slice(position, definition.DefaultValue.Length));
            position += definition.DefaultValue.Length;

            span.Slice(position, 3).Clear();
            position += 3;

            // An empty default contributes 0 to the canonical item instead of a CRC value.
            ulong defaultHash = definition.DefaultValue.Length == 0 ? 0UL : Crc64.Compute(definition.DefaultValue, 0ul);
            canonicalItems.Add(new MerBufSchemaHash.CanonicalSchemaItem(definition.Type, definition.Options, Crc64.Compute(nameSpan.Slice(0, actualNameLength), 0ul), defaultHash));
        }

        span.Slice(position, 8).Clear();
        schemaHash = MerBufSchemaHash.ComputeFromCanonical(canonicalItems);
        return schemaBytes;
    }

    /// <summary>
    /// Decides whether compression is attempted, not whether the result is kept. When
    /// DisableRunLengthEncoding and EnableSchemaCompression are both set, it is attempted at any
    /// size. Otherwise ForceSchemaCompression wins, and otherwise only schemas over 128 bytes are
    /// tried when compression is enabled. Example: a 100-byte schema with only
    /// EnableSchemaCompression set is stored raw.
    /// </summary>
    private static bool ShouldCompressSchema(MerBufWriterOptions options, int schemaLength)
    {
        if (options.DisableRunLengthEncoding && options.EnableSchemaCompression)
        {
            return options.EnableSchemaCompression;
        }

        if (options.ForceSchemaCompression)
        {
            return true;
        }

        return options.EnableSchemaCompression && schemaLength > 128;
    }

    /// <summary>
    /// Encodes into a scratch array of worst-case size from LZ4Codec.MaximumOutputSize, then copies
    /// the encoded prefix into an exact-length array so that its Length is the stored section size.
    /// </summary>
    private static byte[] CompressLz4(ReadOnlySpan<byte> data)
    {
        byte[] compressed = new byte[LZ4Codec.MaximumOutputSize(data.Length)];
        int encoded = LZ4Codec.Encode(data, compressed, LZ4Level.L00_FAST);
        byte[] trimmed = new byte[encoded];
        Array.Copy(compressed, trimmed, encoded);
        return trimmed;
    }

    /// <summary>
    /// ForcePayloadCompression overrides EnablePayloadCompression. Otherwise data of at least 256
    /// bytes is tried, so a 255-byte data section is stored raw unless forced.
    /// </summary>
    private static bool ShouldCompressPayload(MerBufWriterOptions options, int payloadLength)
    {
        if (options.ForcePayloadCompression)
        {
            return true;
        }

        if (!options.EnablePayloadCompression)
        {
            return false;
        }

        return payloadLength >= 256;
    }

    /// <summary>
    /// Lays out the data section as a 4-byte little-endian row count, then a table of 16 bytes per
    /// column in plan order (an 8-byte offset and an 8-byte length), then each column's bytes back
    /// to back. Offsets count from the start of the data section, so in a two-column section the
    /// first column starts at 4 + 32 = 36. Any real offset is at least 20, so an offset of 0 can
    /// mark an omitted column.
    /// </summary>
    private static DataSectionResult BuildDataSection(uint rowCount, ColumnPlan[] plans)
    {
        int columnCount = plans.Length;
        int offsetsSize = columnCount * 16;
        int baseSize = 4 + offsetsSize;

        int dataSize = 0;
        foreach (var plan in plans)
        {
            dataSize += plan.Span.EffectiveLength;
        }

        var buffer = new byte[baseSize + dataSize];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(0, 4), rowCount);
        var offsetsSpan = buffer.AsSpan(4, offsetsSize);

        int currentOffset = 0;
        for (int i = 0; i < columnCount; i++)
        {
            var plan = plans[i];
            var entry = offsetsSpan.Slice(i * 16, 16);

            // An omitted column gets an all-zero table entry and no bytes; the reader fills it
            // from the schema default.
            if (plan.Span.IsOmitted)
            {
                entry.Clear();
                continue;
            }

            int actualOffset = baseSize + currentOffset;
            BinaryPrimitives.WriteUInt64LittleEndian(entry.Slice(0, 8), (ulong)actualOffset);

            // For an RLE span the table records the decoded length while only EffectiveLength
            // bytes are written. The reader treats a span shorter than its recorded length as RLE.
            int writeLength = plan.Span.UseRunLengthEncoding ? plan.Span.UncompressedLength : plan.Span.EffectiveLength;
            BinaryPrimitives.WriteUInt64LittleEndian(entry.Slice(8), (ulong)writeLength);

            var destination = buffer.AsSpan(actualOffset, plan.Span.EffectiveLength);
            // A span may supply a CopyAction that writes straight into the destination; in that
            // case its stored bytes are not read here.
            if (plan.Span.CopyAction is not null)
            {
                plan.Span.CopyAction(destination);
            }
            else
            {
                var source = plan.Span.AsReadOnlySpan();
                if (!source.IsEmpty)
                {
                    source.CopyTo(destination);
                }
            }

            currentOffset += plan.Span.EffectiveLength;

            // Pooled span buffers go back to the shared pool once copied, so a ColumnPlan's data
            // must not be read after this method returns.
            if (plan.Span.IsPooled && plan.Span.Data is not null)
            {
                ArrayPool<byte>.Shared.Return(plan.Span.Data);
            }
        }

        return new DataSectionResult(buffer);
    }

    /// <summary>
    /// Pairs a definition, through its descriptor, with the raw offset and length read from the
    /// table entry at the same position.
    /// </summary>
    private readonly record struct ColumnDataEntry(ColumnDescriptor Descriptor, ulong Offset, ulong Length);

    /// <summary>
    /// Holds one column's encoded span with its position in the document, which breaks ties when
    /// plans are sorted by category.
    /// </summary>
    private readonly struct ColumnPlan
    {
        public ColumnPlan(int originalIndex, IMerBufColumnMarshaller marshaller, ColumnSpan span)
        {
            OriginalIndex = originalIndex;
            Marshaller = marshaller;
            Span = span;
        }

        public int OriginalIndex { get; }
        public IMerBufColumnMarshaller Marshaller { get; }
        public ColumnSpan Span { get; }
        public MerBufColumnCategory Category => Span.Category;
    }

    private readonly struct DataSectionResult
    {
        public DataSectionResult(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }
    }

    /// <summary>
    /// Serializes metadata as a 4-byte entry count, then for each entry in ordinal key order a
    /// 2-byte key length, the UTF-8 key, a 4-byte value length and the value, all little-endian.
    /// Ordering by key makes the output independent of the dictionary's enumeration order.
    /// </summary>
    private static byte[] BuildMetadata(IReadOnlyDictionary<string, byte[]> metadata)
    {
        // Empty metadata produces no section at all, rather than a section holding a zero count.
        if (metadata.Count == 0)
        {
            return Array.Empty<byte>();
        }

        // Build metadata section
        var writer = new ArrayBufferWriter<byte>();
        BinaryPrimitives.WriteUInt32LittleEndian(writer.GetSpan(4), (uint)metadata.Count);
        writer.Advance(4);

        // Keys of up to 256 UTF-8 bytes are encoded in this stack buffer; longer keys rent a
        // pooled array, which is returned once the entry is written.
        Span<byte> keyScratch = stackalloc byte[256];

        foreach (var kvp in metadata.OrderBy(entry => entry.Key, StringComparer.Ordinal))
        {
            int keyBytesLength = Utf8.GetByteCount(kvp.Key);
            // The 65535-byte cap follows from the 2-byte key length prefix.
            if (keyBytesLength > ushort.MaxValue)
            {
                throw new InvalidOperationException($"Metadata key '{kvp.Key}' exceeds 65535 bytes.");
            }

            // A null value is written with zero length, so it reads back as an empty array, not as
            // null.
            byte[] valueBytes = kvp.Value ?? Array.Empty<byte>();

            byte[]? rented = null;

            if (keyBytesLength <= keyScratch.Length)
            {
                int written = Utf8.GetBytes(kvp.Key.AsSpan(), keyScratch.Slice(0, keyBytesLength));
                BinaryPrimitives.WriteUInt16LittleEndian(writer.GetSpan(2), (ushort)written);
                writer.Advance(2);
                writer.Write(keyScratch.Slice(0, written));
            }
            else
            {
                rented = ArrayPool<byte>.Shared.Rent(keyBytesLength);
                var buffer = rented.AsSpan(0, keyBytesLength);
                int written = Utf8.GetBytes(kvp.Key.AsSpan(), buffer);
                BinaryPrimitives.WriteUInt16LittleEndian(writer.GetSpan(2), (ushort)written);
                writer.Advance(2);
                writer.Write(buffer.Slice(0, written));
            }

            BinaryPrimitives.WriteUInt32LittleEndian(writer.GetSpan(4), (uint)valueBytes.Length);
            writer.Advance(4);
            writer.Write(valueBytes);

            if (rented is not null)
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
        }

        return writer.WrittenSpan.ToArray();
    }
    /// <summary>
    /// The reader-side counterpart of the plan category, derived from the definition alone so the
    /// writer's sort order can be rebuilt. Arrays and variable-width types always fall into
    /// Variable, whether or not they have a default.
    /// </summary>
    private readonly record struct ColumnDescriptor
    {
        public ColumnDescriptor(MerBufColumnDefinition definition, int originalIndex)
        {
            Definition = definition;
            OriginalIndex = originalIndex;

            bool isFixedWidth = !definition.IsArray && MerBufTypeHelper.IsFixedWidth(definition.Type);
            Category = definition.HasDefault
                ? (isFixedWidth ? MerBufColumnCategory.FixedWithDefault : MerBufColumnCategory.Variable)
                : (isFixedWidth ? MerBufColumnCategory.FixedWithoutDefault : MerBufColumnCategory.Variable);
        }

        public MerBufColumnDefinition Definition { get; }
        public int OriginalIndex { get; }
        public MerBufColumnCategory Category { get; }
    }

    /// <summary>
    /// Returns the next section by its stored length and moves the cursor past it. The bounds test
    /// compares against the remaining length instead of adding to the cursor, so it cannot
    /// overflow. Example: cursor 40 and length 100 in a 120-byte buffer fails, because 100 &gt; 80.
    /// </summary>
    private static ReadOnlySpan<byte> ExtractSection(ReadOnlySpan<byte> buffer, ref int cursor, MerBufSectionDescriptor descriptor)
    {
        if (descriptor.CompressedLength > int.MaxValue)
        {
            throw new InvalidOperationException("MerBuf section length exceeds reader limits.");
        }

        int length = (int)descriptor.CompressedLength;
        if (cursor < 0 || cursor > buffer.Length || length > buffer.Length - cursor)
        {
            throw new InvalidOperationException("MerBuf section extends beyond the end of the payload.");
        }

        var slice = buffer.Slice(cursor, length);
        cursor += length;
        return slice;
    }

    /// <summary>
    /// Checks the descriptor's uncompressed length against MaxDecodedSectionLength before
    /// allocating exactly that many bytes, and requires the decoder to fill all of them. Library
    /// exceptions are rewrapped as InvalidOperationException, so callers see one failure type.
    /// </summary>
    private static byte[] DecompressSection(ReadOnlySpan<byte> source, uint expectedLength, MerBufReaderOptions options, string sectionName)
    {

        EnsureMax(expectedLength, options.MaxDecodedSectionLength, $"MerBuf {sectionName} section decoded length");

        var buffer = new byte[expectedLength];
        int decoded;
        try
        {
            decoded = LZ4Codec.Decode(source, buffer);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("LZ4 decompression failed.", ex);
        }

        // Any decoded count other than the declared length is refused, so a short output never
        // passes as the whole section.
        if (decoded != expectedLength)
        {
            throw new InvalidOperationException("LZ4 decompression length mismatch.");
        }

        return buffer;
    }

    /// <summary>
    /// Parses the byte layout that BuildSchema writes into definitions and checks the column count.
    /// It validates the hash when asked and caches results whose hash matches the header.
    /// </summary>
    private static MerBufColumnDefinition[] ParseSchema(ReadOnlySpan<byte> schemaBytes, uint columnCount, ulong expectedHash, bool validateHash)
    {
        // With validation off and a nonzero hash, a cached schema with the right column count is
        // returned without reading schemaBytes at all. A cached entry with the wrong count is
        // evicted and the bytes are parsed instead.
        if (!validateHash && expectedHash != 0 && SchemaCache.TryGetValue(expectedHash, out var cachedSchema))
        {
            if (cachedSchema.Length == columnCount)
            {
                return cachedSchema;
            }

            SchemaCache.TryRemove(expectedHash, out _);
        }

        // Checked before the list capacities below cast the count to int.
        if (columnCount > int.MaxValue)
        {
            throw new InvalidOperationException("MerBuf column count exceeds reader limits.");
        }

        int position = 0;
        var definitions = new List<MerBufColumnDefinition>((int)columnCount);
        var canonicalItems = new List<MerBufSchemaHash.CanonicalSchemaItem>((int)columnCount);
        bool terminatorSeen = false;

        while (position < schemaBytes.Length)
        {
            byte nameLengthByte = schemaBytes[position++];
            // A zero length byte is the terminator that BuildSchema's closing zeros supply; any
            // bytes after it are ignored.
            if (nameLengthByte == 0)
            {
                terminatorSeen = true;
                break;
            }

            // Each read checks the remaining length first, so a truncated schema throws
            // InvalidOperationException rather than an index exception.
            if (schemaBytes.Length - position < nameLengthByte)
            {
                throw new InvalidOperationException("Schema section truncated while reading column name.");
            }

            string name = Utf8.GetString(schemaBytes.Slice(position, nameLengthByte));
            position += nameLengthByte;

            if (schemaBytes.Length - position < 3)
            {
                throw new InvalidOperationException($"Schema section truncated while reading column header for '{name}'.");
            }

            MerBufType type = (MerBufType)schemaBytes[position++];
            MerBufColumnOptions options = (MerBufColumnOptions)schemaBytes[position++];
            byte defaultLength = schemaBytes[position++];
            if (schemaBytes.Length - position < defaultLength)
            {
                throw new InvalidOperationException($"Schema section truncated while reading default bytes for '{name}'.");
            }

            byte[] defaultValue = schemaBytes.Slice(position, defaultLength).ToArray();
            position += defaultLength;

            if (schemaBytes.Length - position < 3)
            {
                throw new InvalidOperationException($"Schema section truncated while reading padding for '{name}'.");
            }
            // The three padding bytes are skipped without their values being checked.
            position += 3;

            // The Array option bit alone decides IsArray; the layout has no separate array field.
            bool isArray = (options & MerBufColumnOptions.Array) != 0;

            // A definition rejected by its constructor surfaces as InvalidOperationException, like
            // the other schema failures.
            try
            {
                definitions.Add(new MerBufColumnDefinition(name, type, options, defaultValue, isArray));
            }
            catch (ArgumentException ex)
            {
                throw new InvalidOperationException($"Schema column '{name}' is invalid.", ex);
            }

            canonicalItems.Add(MerBufSchemaHash.CreateItem(name, type, options, defaultValue));
        }

        if (!terminatorSeen)
        {
            throw new InvalidOperationException("Schema section terminator is missing.");
        }

        // The header count must equal the number of entries parsed; for example, a header
        // reporting 3 columns against 2 parsed entries throws.
        if (definitions.Count != (int)columnCount)
        {
            throw new InvalidOperationException($"Schema column count mismatch. Header declared {columnCount}, schema contained {definitions.Count}.");
        }

        // The hash is computed even when it is not validated, because the caching step below
        // depends on it.
        ulong actualHash = MerBufSchemaHash.ComputeFromCanonical(canonicalItems);
        if (validateHash && actualHash != expectedHash)
        {
            throw new InvalidOperationException($"Schema hash validation failed. Expected {expectedHash:X}, computed {actualHash:X}.");
        }

        var array = definitions.ToArray();
        // The parsed schema is cached only when it matches the header hash, so a later read with
        // validation off gets back the schema that this hash stands for.
        if (expectedHash != 0 && actualHash == expectedHash)
        {
            SchemaCache.TryAdd(expectedHash, array);
        }

        return array;
    }

    /// <summary>
    /// Reads the row count and the offsets table and builds descriptors in schema order, then
    /// decodes with one or two orderings. When the header says DynamicColumns it tries only the
    /// sorted order. Otherwise it tries schema order first and falls back to sorted order.
    /// </summary>
    private static MerBufColumnData[] ParseData(ReadOnlySpan<byte> dataSection, MerBufSectionDescriptor descriptor, IReadOnlyList<MerBufColumnDefinition> definitions, MerBufHeaderFlags headerFlags, MerBufReaderOptions options, out uint rowCount)
    {
        if (dataSection.Length < 4)
        {
            throw new InvalidOperationException("Data section truncated.");
        }

        rowCount = BinaryPrimitives.ReadUInt32LittleEndian(dataSection.Slice(0, 4));
        EnsureMax(rowCount, options.MaxRowCount, "MerBuf row count");

        int columnCount = definitions.Count;
        // 134,217,727 columns times 16 bytes is 2,147,483,632, the largest multiple of 16 that
        // fits in an int, so tableLength cannot overflow.
        if (columnCount > 134_217_727)
        {
            throw new InvalidOperationException("MerBuf column count exceeds reader limits.");
        }
        int tableLength = columnCount * 16;
        int dataStart = 4 + tableLength;

        if (dataSection.Length < dataStart)
        {
            throw new InvalidOperationException("Offsets table truncated.");
        }

        // Offsets and lengths stay in table order. TryDecodeWithOrdering pairs them with
        // descriptors by position, so the descriptor order decides which column each entry belongs
        // to.
        var offsets = new ulong[columnCount];
        var lengths = new ulong[columnCount];
        var offsetsSpan = dataSection.Slice(4, tableLength);
        for (int i = 0; i < columnCount; i++)
        {
            offsets[i] = BinaryPrimitives.ReadUInt64LittleEndian(offsetsSpan.Slice(i * 16, 8));
            lengths[i] = BinaryPrimitives.ReadUInt64LittleEndian(offsetsSpan.Slice(i * 16 + 8, 8));
        }

        var sourceDescriptors = new ColumnDescriptor[columnCount];
        for (int i = 0; i < columnCount; i++)
        {
            sourceDescriptors[i] = new ColumnDescriptor(definitions[i], i);
        }

        bool preOrdered = (headerFlags & MerBufHeaderFlags.DynamicColumns) != 0;

        if (TryDecodeWithOrdering(dataSection, sourceDescriptors, offsets, lengths, rowCount, preOrdered, out var results, out var orderFailure))
        {
            return results;
        }

        // When the sorted attempt ran and failed, its exception becomes the inner exception;
        // otherwise the first attempt's exception is kept.
        InvalidOperationException? compatibilityFailure = orderFailure;

        if (!preOrdered)
        {
            if (TryDecodeWithOrdering(dataSection, sourceDescriptors, offsets, lengths, rowCount, sortDescriptors: true, out results, out var sortedFailure))
            {
                return results;
            }

            compatibilityFailure = sortedFailure ?? compatibilityFailure;
        }

        throw new InvalidOperationException("Unable to decode MerBuf data section with provided metadata.", compatibilityFailure);
    }

    /// <summary>
    /// An offset of 0 yields an empty span for an omitted column. The span's length comes from the
    /// next larger nonzero offset in table order, or the end of the section, not from the table's
    /// recorded length. RLE entries record a decoded length larger than their stored bytes.
    /// </summary>
    private static ReadOnlySpan<byte> ReadColumnSpan(ReadOnlySpan<byte> dataSection, ColumnDataEntry[] entries, int index)
    {
        var entry = entries[index];
        if (entry.Offset == 0)
        {
            return ReadOnlySpan<byte>.Empty;
        }

        if (entry.Offset > (ulong)dataSection.Length)
        {
            throw new InvalidOperationException("Column offset exceeds data section length.");
        }

        int offset = (int)entry.Offset;
        int length = ComputeSpanLength(entries, index, dataSection.Length);

        if (length > dataSection.Length - offset)
        {
            throw new InvalidOperationException("Column span exceeds data section length.");
        }

        return dataSection.Slice(offset, length);
    }

    /// <summary>
    /// Scans later entries for the first nonzero offset beyond this column's start and skips the
    /// zero offsets of omitted columns. Example: offsets 36, 0, 52 in a 70-byte section give column
    /// 0 a 16-byte span and column 2 an 18-byte span.
    /// </summary>
    private static int ComputeSpanLength(ColumnDataEntry[] entries, int index, int sectionLength)
    {
        int start = (int)entries[index].Offset;
        int nextBoundary = sectionLength;

        for (int i = index + 1; i < entries.Length; i++)
        {
            var candidate = entries[i].Offset;
            if (candidate == 0)
            {
                continue;
            }

            if (candidate > (ulong)start)
            {
                nextBoundary = (int)candidate;
                break;
            }
        }

        return Math.Max(0, nextBoundary - start);
    }

    /// <summary>
    /// Works on a clone, so the caller's schema-order descriptors stay intact for a second attempt.
    /// Only InvalidOperationException becomes a false result; other exceptions, such as
    /// NotSupportedException for an unknown type or OverflowException from a checked cast,
    /// propagate at once.
    /// </summary>
    private static bool TryDecodeWithOrdering(
        ReadOnlySpan<byte> dataSection,
        ColumnDescriptor[] sourceDescriptors,
        ulong[] offsets,
        ulong[] lengths,
        uint rowCount,
        bool sortDescriptors,
        out MerBufColumnData[] results,
        out InvalidOperationException? failure)
    {
        var descriptors = (ColumnDescriptor[])sourceDescriptors.Clone();

        if (sortDescriptors)
        {
            Array.Sort(descriptors, CompareDescriptors);
        }

        var entries = new ColumnDataEntry[descriptors.Length];
        for (int i = 0; i < descriptors.Length; i++)
        {
            entries[i] = new ColumnDataEntry(descriptors[i], offsets[i], lengths[i]);
        }

        try
        {
            results = DecodeEntries(dataSection, entries, rowCount);
            failure = null;
            return true;
        }
        catch (InvalidOperationException ex)
        {
            results = Array.Empty<MerBufColumnData>();
            failure = ex;
            return false;
        }
    }


    /// <summary>
    /// Decodes entries in table order but stores each result at its descriptor's original index, so
    /// the returned columns always follow schema order, whichever ordering was used.
    /// </summary>
    private static MerBufColumnData[] DecodeEntries(ReadOnlySpan<byte> dataSection, ColumnDataEntry[] entries, uint rowCount)
    {
        var results = new MerBufColumnData[entries.Length];

        for (int col = 0; col < entries.Length; col++)
        {
            var entry = entries[col];
            // A column counts as omitted if either its offset or its recorded length is zero.
            bool isOmitted = entry.Length == 0 || entry.Offset == 0;
            var storedSpan = ReadColumnSpan(dataSection, entries, col);

            var definition = entry.Descriptor.Definition;
            // For non-array fixed-width columns, neither the recorded length nor the stored span
            // may exceed the plain size of the values plus an optional null mask. Example: a
            // nullable Int32 column of 10 rows allows 40 + 2 = 42 bytes. Exceeding this throws,
            // which lets ParseData move on to its other ordering.
            if (!isOmitted && !definition.IsArray && MerBufTypeHelper.IsFixedWidth(definition.Type))
            {
                int rawElementSize = MerBufTypeHelper.GetFixedSize(definition.Type);
                bool isNullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;
                int rawValueBytes = checked((int)(rowCount * (uint)rawElementSize));
                int rawNullBytes = isNullable ? (int)((rowCount + 7) / 8) : 0;
                int rawLength = rawValueBytes + rawNullBytes;

                if (entry.Length > (ulong)rawLength || storedSpan.Length > rawLength)
                {
                    throw new InvalidOperationException("Column span exceeds expected length.");
                }
            }

            var column = DecodeColumn(entry.Descriptor.Definition, storedSpan, entry.Length, rowCount, isOmitted);
            results[entry.Descriptor.OriginalIndex] = column;
        }

        return results;
    }

    private static int CompareDescriptors(ColumnDescriptor left, ColumnDescriptor right)
    {
        int categoryComparison = left.Category.CompareTo(right.Category);
        return categoryComparison != 0 ? categoryComparison : left.OriginalIndex.CompareTo(right.OriginalIndex);
    }

    /// <summary>
    /// Dispatches on array first, then fixed width, then the variable-width types. Struct values
    /// come back as raw bytes through the binary decoder.
    /// </summary>
    private static MerBufColumnData DecodeColumn(MerBufColumnDefinition definition, ReadOnlySpan<byte> storedSpan, ulong reportedLength, uint rowCount, bool isOmitted)
    {
        if (definition.IsArray)
        {
            return DecodeArrayColumn(definition, storedSpan, reportedLength, rowCount, isOmitted);
        }

        if (MerBufTypeHelper.IsFixedWidth(definition.Type))
        {
            return DecodeFixedColumn(definition, storedSpan, reportedLength, rowCount, isOmitted);
        }

        return definition.Type switch
        {
            MerBufType.String => DecodeStringColumn(definition, storedSpan, rowCount, isOmitted),
            MerBufType.Bytes => DecodeBinaryColumn(definition, storedSpan, rowCount, isOmitted),
            MerBufType.Struct => DecodeBinaryColumn(definition, storedSpan, rowCount, isOmitted),
            _ => throw new NotSupportedException($"Variable-length type {definition.Type} is not supported.")
        };
    }

    /// <summary>
    /// An omitted array column takes no bytes and ignores the schema default: its rows are null
    /// when the column is nullable and empty arrays otherwise. Enum elements are read as int.
    /// </summary>
    private static MerBufColumnData DecodeArrayColumn(MerBufColumnDefinition definition, ReadOnlySpan<byte> storedSpan, ulong reportedLength, uint rowCount, bool isOmitted)
    {
        if (isOmitted)
        {
            return CreateDefaultArrayColumn(definition, rowCount);
        }

        return definition.Type switch
        {
            MerBufType.String => DecodeStringArrayColumn(definition, storedSpan, rowCount),
            MerBufType.Bytes => DecodeBinaryArrayColumn(definition, storedSpan, rowCount),
            MerBufType.Struct => DecodeBinaryArrayColumn(definition, storedSpan, rowCount),
            MerBufType.Bool => DecodeFixedArrayColumn<bool>(definition, storedSpan, rowCount),
            MerBufType.Int8 => DecodeFixedArrayColumn<sbyte>(definition, storedSpan, rowCount),
            MerBufType.UInt8 => DecodeFixedArrayColumn<byte>(definition, storedSpan, rowCount),
            MerBufType.Int16 => DecodeFixedArrayColumn<short>(definition, storedSpan, rowCount),
            MerBufType.UInt16 => DecodeFixedArrayColumn<ushort>(definition, storedSpan, rowCount),
            MerBufType.Int32 => DecodeFixedArrayColumn<int>(definition, storedSpan, rowCount),
            MerBufType.Enum => DecodeFixedArrayColumn<int>(definition, storedSpan, rowCount),
            MerBufType.UInt32 => DecodeFixedArrayColumn<uint>(definition, storedSpan, rowCount),
            MerBufType.Int64 => DecodeFixedArrayColumn<long>(definition, storedSpan, rowCount),
            MerBufType.UInt64 => DecodeFixedArrayColumn<ulong>(definition, storedSpan, rowCount),
            MerBufType.Float32 => DecodeFixedArrayColumn<float>(definition, storedSpan, rowCount),
            MerBufType.Float64 => DecodeFixedArrayColumn<double>(definition, storedSpan, rowCount),
            MerBufType.Guid => DecodeFixedArrayColumn<System.Guid>(definition, storedSpan, rowCount),
            MerBufType.Decimal => DecodeFixedArrayColumn<decimal>(definition, storedSpan, rowCount),
            MerBufType.DateTime => DecodeFixedArrayColumn<System.DateTime>(definition, storedSpan, rowCount),
            MerBufType.DateTimeOffset => DecodeFixedArrayColumn<System.DateTimeOffset>(definition, storedSpan, rowCount),
            MerBufType.TimeSpan => DecodeFixedArrayColumn<System.TimeSpan>(definition, storedSpan, rowCount),
            MerBufType.Int128 => DecodeFixedArrayColumn<System.Int128>(definition, storedSpan, rowCount),
            MerBufType.UInt128 => DecodeFixedArrayColumn<System.UInt128>(definition, storedSpan, rowCount),
            _ => throw new NotSupportedException($"Array element type {definition.Type} is not supported.")
        };
    }

    /// <summary>
    /// Works out the span's encoding from its length, trying in order: empty, null mask plus
    /// values, plain values, then RLE when the stored span is shorter than the recorded length. Any
    /// other length throws. Example: a nullable Int32 column of 10 rows stores 42 bytes with a mask
    /// or 40 without, and a 6-byte span under a recorded 40 is decoded as RLE.
    /// </summary>
    private static MerBufColumnData DecodeFixedColumn(MerBufColumnDefinition definition, ReadOnlySpan<byte> storedSpan, ulong reportedLength, uint rowCount, bool isOmitted)
    {
        if (definition.Type == MerBufType.Bool)
        {
            return DecodeBoolColumn(definition, storedSpan, reportedLength, rowCount, isOmitted);
        }

        int elementSize = MerBufTypeHelper.GetFixedSize(definition.Type);
        bool nullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        int valueByteCountExpected = checked((int)(rowCount * (uint)elementSize));
        int nullMaskByteCount = (int)((rowCount + 7) / 8);

        // An omitted column is filled with the decoded schema default, even when nullable, rather
        // than with nulls.
        if (isOmitted)
        {
            return CreateFilledFixedColumn(definition, rowCount);
        }

        ReadOnlySpan<byte> data = storedSpan;
        ReadOnlySpan<byte> rawValues;
        bool[]? nullMask = null;

        if (data.IsEmpty)
        {
            rawValues = [];
        }
        else if (nullable && data.Length == valueByteCountExpected + nullMaskByteCount)
        {
            // The null mask comes first, followed by the values.
            nullMask = ExtractNullMask(data.Slice(0, nullMaskByteCount), rowCount);
            rawValues = data.Slice(nullMaskByteCount, valueByteCountExpected);
        }
        else if (data.Length == valueByteCountExpected)
        {
            rawValues = data;
        }
        else if ((ulong)data.Length < reportedLength)
        {
            rawValues = DecodeFixedRle(definition, data, rowCount);
        }
        else
        {
            throw new InvalidOperationException($"Unexpected fixed column span length {data.Length} for column '{definition.Name}'.");
        }

        return CreateFixedColumnFromRaw(definition, rawValues, nullMask, rowCount);
    }

    /// <summary>
    /// Bools are bit-packed, one bit per row, so the values take the same byte count as a null
    /// mask: 10 rows need 2 bytes, or 4 with a mask. RLE spans are expanded and repacked, so every
    /// branch hands UnpackBits the same packed form.
    /// </summary>
    private static MerBufColumnData DecodeBoolColumn(MerBufColumnDefinition definition, ReadOnlySpan<byte> storedSpan, ulong reportedLength, uint rowCount, bool isOmitted)
    {
        bool nullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        int valuePackedBytes = (int)((rowCount + 7) / 8);
        int nullMaskBytes = (int)((rowCount + 7) / 8);

        if (isOmitted)
        {
            return CreateFilledBoolColumn(definition, rowCount);
        }

        ReadOnlySpan<byte> rawValues;
        bool[]? nullMask = null;

        if (storedSpan.IsEmpty)
        {
            rawValues = [];
        }
        else if (nullable && storedSpan.Length == valuePackedBytes + nullMaskBytes)
        {
            nullMask = ExtractNullMask(storedSpan.Slice(0, nullMaskBytes), rowCount);
            rawValues = storedSpan.Slice(nullMaskBytes, valuePackedBytes);
        }
        else if (storedSpan.Length == valuePackedBytes)
        {
            rawValues = storedSpan;
        }
        else if ((ulong)storedSpan.Length < reportedLength)
        {
            rawValues = DecodeBoolRle(storedSpan, rowCount);
        }
        else
        {
            throw new InvalidOperationException($"Unexpected bool column span length {storedSpan.Length} for column '{definition.Name}'.");
        }

        var values = UnpackBits(rawValues, rowCount);
        if (nullMask is null)
        {
            return MerBufColumnData.FromFixed(definition, values);
        }

        var nullableValues = new bool?[(int)rowCount];
        // A cleared mask bit makes the row null, and the packed value for that row is ignored.
        for (int i = 0; i < values.Length; i++)
        {
            nullableValues[i] = nullMask[i] ? values[i] : null;
        }
        return MerBufColumnData.FromNullableFixed(definition, nullableValues);
    }

    /// <summary>
    /// Each row is a 4-byte little-endian element count followed by that many packed elements of
    /// the type's fixed size. A count of uint.MaxValue is a null row, allowed only on nullable
    /// columns, and 0 is an empty array.
    /// </summary>
    private static MerBufColumnData DecodeFixedArrayColumn<T>(MerBufColumnDefinition definition, ReadOnlySpan<byte> storedSpan, uint rowCount)
        where T : struct
    {
        bool nullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        int elementSize = MerBufTypeHelper.GetFixedSize(definition.Type);
        var arrays = new List<IEnumerable<T>?>(checked((int)rowCount));

        int position = 0;
        for (uint row = 0; row < rowCount; row++)
        {
            if (storedSpan.Length - position < 4)
            {
                throw new InvalidOperationException($"Array column '{definition.Name}' is truncated while reading element count for row {row}.");
            }

            uint elementCount = BinaryPrimitives.ReadUInt32LittleEndian(storedSpan.Slice(position, 4));
            position += 4;

            if (elementCount == uint.MaxValue) // -1 sentinel for array null
            {
                if (!nullable)
                {
                    throw new InvalidOperationException($"Column '{definition.Name}' is not nullable but encoded data contains a null array at row {row}.");
                }

                arrays.Add(null);
                continue;
            }

            // checked makes counts above int.MaxValue throw OverflowException, which
            // TryDecodeWithOrdering does not catch.
            int count = checked((int)elementCount);
            if (count == 0)
            {
                arrays.Add(System.Array.Empty<T>());
                continue;
            }

            int byteLength = checked(count * elementSize);
            if (storedSpan.Length - position < byteLength)
            {
                throw new InvalidOperationException($"Array column '{definition.Name}' is truncated while reading elements for row {row}.");
            }

            var segment = storedSpan.Slice(position, byteLength);
            position += byteLength;

            var materialized = new T[count];
            MerBufTypeHelper.ReadFixed(segment, materialized, definition.Type);
            arrays.Add(materialized);
        }

        return MerBufColumnData.FromArray(definition, arrays);
    }

    /// <summary>
    /// Uses the same row framing as fixed arrays, but each element carries its own 4-byte length
    /// followed by UTF-8 bytes. uint.MaxValue marks a null element, which is accepted whether or
    /// not the column is nullable, unlike a null row.
    /// </summary>
    private static MerBufColumnData DecodeStringArrayColumn(MerBufColumnDefinition definition, ReadOnlySpan<byte> storedSpan, uint rowCount)
    {
        bool nullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        var arrays = new List<IEnumerable<string?>?>(checked((int)rowCount));

        int position = 0;
        for (uint row = 0; row < rowCount; row++)
        {
            if (storedSpan.Length - position < 4)
            {
                throw new InvalidOperationException($"Array column '{definition.Name}' is truncated while reading element count for row {row}.");
            }

            uint elementCount = BinaryPrimitives.ReadUInt32LittleEndian(storedSpan.Slice(position, 4));
            position += 4;

            if (elementCount == uint.MaxValue) // -1 sentinel for array null
            {
                if (!nullable)
                {
                    throw new InvalidOperationException($"Column '{definition.Name}' is not nullable but encoded data contains a null array at row {row}.");
                }

                arrays.Add(null);
                continue;
            }

            int count = checked((int)elementCount);
            // Each element takes at least its 4-byte length, so a larger count cannot fit.
            if ((storedSpan.Length - position) / 4 < count)
            {
                throw new InvalidOperationException($"Array column '{definition.Name}' is truncated while reading elements for row {row}.");
            }

            var strings = new string?[count];

            for (int i = 0; i < count; i++)
            {
                if (storedSpan.Length - position < 4)
                {
                    throw new InvalidOperationException($"Array column '{definition.Name}' is truncated while reading string length for row {row}, element {i}.");
                }

                uint stringLength = BinaryPrimitives.ReadUInt32LittleEndian(storedSpan.Slice(position, 4));
                position += 4;

                if (stringLength == uint.MaxValue)
                {
                    strings[i] = null;
                    continue;
                }

                int len = checked((int)stringLength);
                if (storedSpan.Length - position < len)
                {
                    throw new InvalidOperationException($"Array column '{definition.Name}' is truncated while reading string payload for row {row}, element {i}.");
                }

                var segment = storedSpan.Slice(position, len);
                position += len;
                strings[i] = Utf8.GetString(segment);
            }

            arrays.Add(strings);
        }

        return MerBufColumnData.FromArrayStrings(definition, arrays);
    }

    /// <summary>
    /// Mirrors the string array decoder for raw byte payloads; each element is copied into a new
    /// array, so the result does not refer to the input buffer.
    /// </summary>
    private static MerBufColumnData DecodeBinaryArrayColumn(MerBufColumnDefinition definition, ReadOnlySpan<byte> storedSpan, uint rowCount)
    {
        bool nullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        var arrays = new List<IEnumerable<byte[]?>?>(checked((int)rowCount));

        int position = 0;
        for (uint row = 0; row < rowCount; row++)
        {
            if (storedSpan.Length - position < 4)
            {
                throw new InvalidOperationException($"Array column '{definition.Name}' is truncated while reading element count for row {row}.");
            }

            uint elementCount = BinaryPrimitives.ReadUInt32LittleEndian(storedSpan.Slice(position, 4));
            position += 4;

            if (elementCount == uint.MaxValue) // -1 sentinel for array null
            {
                if (!nullable)
                {
                    throw new InvalidOperationException($"Column '{definition.Name}' is not nullable but encoded data contains a null array at row {row}.");
                }

                arrays.Add(null);
                continue;
            }

            int count = checked((int)elementCount);
            // Each element takes at least its 4-byte length, so a larger count cannot fit.
            if ((storedSpan.Length - position) / 4 < count)
            {
                throw new InvalidOperationException($"Array column '{definition.Name}' is truncated while reading elements for row {row}.");
            }

            var items = new byte[count][];
            for (int i = 0; i < count; i++)
            {
                if (storedSpan.Length - position < 4)
                {
                    throw new InvalidOperationException($"Array column '{definition.Name}' is truncated while reading binary length for row {row}, element {i}.");
                }

                uint length = BinaryPrimitives.ReadUInt32LittleEndian(storedSpan.Slice(position, 4));
                position += 4;

                if (length == uint.MaxValue)
                {
                    items[i] = null!;
                    continue;
                }

                int len = checked((int)length);
                if (storedSpan.Length - position < len)
                {
                    throw new InvalidOperationException($"Array column '{definition.Name}' is truncated while reading binary payload for row {row}, element {i}.");
                }

                var segment = storedSpan.Slice(position, len);
                position += len;
                var copy = new byte[len];
                segment.CopyTo(copy);
                items[i] = copy;
            }

            arrays.Add(items);
        }

        return MerBufColumnData.FromArrayBinaryOwned(definition, arrays);
    }

    /// <summary>
    /// Picks the element type for an omitted array column with the same mapping DecodeArrayColumn
    /// uses, so both paths produce columns of the same element type.
    /// </summary>
    private static MerBufColumnData CreateDefaultArrayColumn(MerBufColumnDefinition definition, uint rowCount)
    {
        return definition.Type switch
        {
            MerBufType.String => CreateDefaultStringArrayColumn(definition, rowCount),
            MerBufType.Bytes => CreateDefaultBinaryArrayColumn(definition, rowCount),
            MerBufType.Struct => CreateDefaultBinaryArrayColumn(definition, rowCount),
            MerBufType.Bool => CreateDefaultFixedArrayColumn<bool>(definition, rowCount),
            MerBufType.Int8 => CreateDefaultFixedArrayColumn<sbyte>(definition, rowCount),
            MerBufType.UInt8 => CreateDefaultFixedArrayColumn<byte>(definition, rowCount),
            MerBufType.Int16 => CreateDefaultFixedArrayColumn<short>(definition, rowCount),
            MerBufType.UInt16 => CreateDefaultFixedArrayColumn<ushort>(definition, rowCount),
            MerBufType.Int32 => CreateDefaultFixedArrayColumn<int>(definition, rowCount),
            MerBufType.Enum => CreateDefaultFixedArrayColumn<int>(definition, rowCount),
            MerBufType.UInt32 => CreateDefaultFixedArrayColumn<uint>(definition, rowCount),
            MerBufType.Int64 => CreateDefaultFixedArrayColumn<long>(definition, rowCount),
            MerBufType.UInt64 => CreateDefaultFixedArrayColumn<ulong>(definition, rowCount),
            MerBufType.Float32 => CreateDefaultFixedArrayColumn<float>(definition, rowCount),
            MerBufType.Float64 => CreateDefaultFixedArrayColumn<double>(definition, rowCount),
            MerBufType.Guid => CreateDefaultFixedArrayColumn<System.Guid>(definition, rowCount),
            MerBufType.Decimal => CreateDefaultFixedArrayColumn<decimal>(definition, rowCount),
            MerBufType.DateTime => CreateDefaultFixedArrayColumn<System.DateTime>(definition, rowCount),
            MerBufType.DateTimeOffset => CreateDefaultFixedArrayColumn<System.DateTimeOffset>(definition, rowCount),
            MerBufType.TimeSpan => CreateDefaultFixedArrayColumn<System.TimeSpan>(definition, rowCount),
            MerBufType.Int128 => CreateDefaultFixedArrayColumn<System.Int128>(definition, rowCount),
            MerBufType.UInt128 => CreateDefaultFixedArrayColumn<System.UInt128>(definition, rowCount),
            _ => throw new NotSupportedException($"Array element type {definition.Type} is not supported for default handling.")
        };
    }

    /// <summary>
    /// Adds one entry per row: null for nullable columns, otherwise the shared empty array from
    /// Array.Empty.
    /// </summary>
    private static MerBufColumnData CreateDefaultFixedArrayColumn<T>(MerBufColumnDefinition definition, uint rowCount)
        where T : struct
    {
        bool nullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        var arrays = new List<IEnumerable<T>?>(checked((int)rowCount));
        
        for (int row = 0; row < rowCount; row++)
        {
            arrays.Add(nullable ? null : System.Array.Empty<T>());
        }
        
        return MerBufColumnData.FromArray(definition, arrays);
    }

    private static MerBufColumnData CreateDefaultStringArrayColumn(MerBufColumnDefinition definition, uint rowCount)
    {
        bool nullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        var arrays = new List<IEnumerable<string?>?>(checked((int)rowCount));
        
        for (int row = 0; row < rowCount; row++)
        {
            arrays.Add(nullable ? null : System.Array.Empty<string?>());
        }
        
        return MerBufColumnData.FromArrayStrings(definition, arrays);
    }

    private static MerBufColumnData CreateDefaultBinaryArrayColumn(MerBufColumnDefinition definition, uint rowCount)
    {
        bool nullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        var arrays = new List<IEnumerable<byte[]?>?>(checked((int)rowCount));
        
        for (int row = 0; row < rowCount; row++)
        {
            arrays.Add(nullable ? null : System.Array.Empty<byte[]?>());
        }
        
        return MerBufColumnData.FromArrayBinary(definition, arrays);
    }

    /// <summary>
    /// Covers every fixed-width type except Bool, which DecodeFixedColumn hands to DecodeBoolColumn
    /// before reaching here.
    /// </summary>
    private static MerBufColumnData CreateFilledFixedColumn(MerBufColumnDefinition definition, uint rowCount)
    {
        bool nullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;

        return definition.Type switch
        {
            MerBufType.Int8 => CreateFilledColumn<sbyte>(definition, rowCount, nullable),
            MerBufType.UInt8 => CreateFilledColumn<byte>(definition, rowCount, nullable),
            MerBufType.Int16 => CreateFilledColumn<short>(definition, rowCount, nullable),
            MerBufType.UInt16 => CreateFilledColumn<ushort>(definition, rowCount, nullable),
            MerBufType.Int32 => CreateFilledColumn<int>(definition, rowCount, nullable),
            MerBufType.Enum => CreateFilledColumn<int>(definition, rowCount, nullable),
            MerBufType.UInt32 => CreateFilledColumn<uint>(definition, rowCount, nullable),
            MerBufType.Int64 => CreateFilledColumn<long>(definition, rowCount, nullable),
            MerBufType.UInt64 => CreateFilledColumn<ulong>(definition, rowCount, nullable),
            MerBufType.Float32 => CreateFilledColumn<float>(definition, rowCount, nullable),
            MerBufType.Float64 => CreateFilledColumn<double>(definition, rowCount, nullable),
            MerBufType.Guid => CreateFilledColumn<System.Guid>(definition, rowCount, nullable),
            MerBufType.Decimal => CreateFilledColumn<decimal>(definition, rowCount, nullable),
            MerBufType.DateTime => CreateFilledColumn<System.DateTime>(definition, rowCount, nullable),
            MerBufType.DateTimeOffset => CreateFilledColumn<System.DateTimeOffset>(definition, rowCount, nullable),
            MerBufType.TimeSpan => CreateFilledColumn<System.TimeSpan>(definition, rowCount, nullable),
            MerBufType.Int128 => CreateFilledColumn<System.Int128>(definition, rowCount, nullable),
            MerBufType.UInt128 => CreateFilledColumn<System.UInt128>(definition, rowCount, nullable),
            _ => throw new NotSupportedException($"Unsupported fixed type {definition.Type}.")
        };
    }

    /// <summary>
    /// The default counts as true when its first byte is nonzero, and an empty default means false.
    /// Nullable columns get the same value in every row, never null.
    /// </summary>
    private static MerBufColumnData CreateFilledBoolColumn(MerBufColumnDefinition definition, uint rowCount)
    {
        bool defaultValue = definition.DefaultValue.Length > 0 && definition.DefaultValue[0] != 0;
        if ((definition.Options & MerBufColumnOptions.Nullable) != 0)
        {
            var nullable = new bool?[(int)rowCount];
            for (int i = 0; i < nullable.Length; i++)
            {
                nullable[i] = defaultValue;
            }
            return MerBufColumnData.FromNullableFixed(definition, nullable);
        }

        var values = new bool[(int)rowCount];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = defaultValue;
        }
        return MerBufColumnData.FromFixed(definition, values);
    }

    /// <summary>
    /// Decodes the schema default once through ConvertDefaultValue and repeats it for every row.
    /// </summary>
    private static MerBufColumnData CreateFilledColumn<T>(MerBufColumnDefinition definition, uint rowCount, bool nullable)
        where T : unmanaged
    {
        T defaultValue = ConvertDefaultValue<T>(definition);

        if (nullable)
        {
            var nullableValues = new T?[(int)rowCount];
            for (int i = 0; i < nullableValues.Length; i++)
            {
                nullableValues[i] = defaultValue;
            }
            return MerBufColumnData.FromNullableFixed(definition, nullableValues);
        }

        var values = new T[(int)rowCount];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = defaultValue;
        }
        return MerBufColumnData.FromFixed(definition, values);
    }

    /// <summary>
    /// Pairs each MerBufType with the CLR type that ReadValue reinterprets into, and Enum shares
    /// the int path. The pairing must match ReadValue, because Unsafe.As does no type checking.
    /// </summary>
    private static MerBufColumnData CreateFixedColumnFromRaw(MerBufColumnDefinition definition, ReadOnlySpan<byte> raw, bool[]? nullMask, uint rowCount)
    {
        switch (definition.Type)
        {
            case MerBufType.Int8:
                return BuildFixedColumn<sbyte>(definition, raw, nullMask, rowCount);
            case MerBufType.UInt8:
                return BuildFixedColumn<byte>(definition, raw, nullMask, rowCount);
            case MerBufType.Int16:
                return BuildFixedColumn<short>(definition, raw, nullMask, rowCount);
            case MerBufType.UInt16:
                return BuildFixedColumn<ushort>(definition, raw, nullMask, rowCount);
            case MerBufType.Int32:
                return BuildFixedColumn<int>(definition, raw, nullMask, rowCount);
            case MerBufType.Enum:
                return BuildFixedColumn<int>(definition, raw, nullMask, rowCount);
            case MerBufType.UInt32:
                return BuildFixedColumn<uint>(definition, raw, nullMask, rowCount);
            case MerBufType.Int64:
                return BuildFixedColumn<long>(definition, raw, nullMask, rowCount);
            case MerBufType.UInt64:
                return BuildFixedColumn<ulong>(definition, raw, nullMask, rowCount);
            case MerBufType.Float32:
                return BuildFixedColumn<float>(definition, raw, nullMask, rowCount);
            case MerBufType.Float64:
                return BuildFixedColumn<double>(definition, raw, nullMask, rowCount);
            case MerBufType.Guid:
                return BuildFixedColumn<System.Guid>(definition, raw, nullMask, rowCount);
            case MerBufType.Decimal:
                return BuildFixedColumn<decimal>(definition, raw, nullMask, rowCount);
            case MerBufType.DateTime:
                return BuildFixedColumn<System.DateTime>(definition, raw, nullMask, rowCount);
            case MerBufType.DateTimeOffset:
                return BuildFixedColumn<System.DateTimeOffset>(definition, raw, nullMask, rowCount);
            case MerBufType.TimeSpan:
                return BuildFixedColumn<System.TimeSpan>(definition, raw, nullMask, rowCount);
            case MerBufType.Int128:
                return BuildFixedColumn<System.Int128>(definition, raw, nullMask, rowCount);
            case MerBufType.UInt128:
                return BuildFixedColumn<System.UInt128>(definition, raw, nullMask, rowCount);
            default:
                throw new NotSupportedException($"Unsupported fixed type {definition.Type}.");
        }
    }

    /// <summary>
    /// Row i is read from byte i * elementSize onward; for an Int64 column, row 3 starts at byte
    /// 24. raw must hold at least rowCount elements, or Slice throws.
    /// </summary>
    private static MerBufColumnData BuildFixedColumn<T>(MerBufColumnDefinition definition, ReadOnlySpan<byte> raw, bool[]? nullMask, uint rowCount)
        where T : unmanaged
    {
        int elementSize = MerBufTypeHelper.GetFixedSize(definition.Type);
        var values = new T[(int)rowCount];

        for (int i = 0; i < rowCount; i++)
        {
            var slice = raw.Slice(i * elementSize, elementSize);
            values[i] = ReadValue<T>(slice, definition.Type);
        }

        if (nullMask is null)
        {
            return MerBufColumnData.FromFixed(definition, values);
        }

        var nullable = new T?[(int)rowCount];
        for (int i = 0; i < rowCount; i++)
        {
            nullable[i] = nullMask[i] ? values[i] : null;
        }
        return MerBufColumnData.FromNullableFixed(definition, nullable);
    }

    /// <summary>
    /// Reads the wire form of one value and reinterprets it as T with Unsafe.As, which is correct
    /// only when T is exactly the CLR type that matches type. Multi-byte integers, floats and tick
    /// counts are read little-endian.
    /// </summary>
    private static T ReadValue<T>(ReadOnlySpan<byte> slice, MerBufType type)
        where T : unmanaged
    {
        switch (type)
        {
            case MerBufType.Int8:
                sbyte int8 = unchecked((sbyte)slice[0]);
                return Unsafe.As<sbyte, T>(ref int8);

            case MerBufType.UInt8:
                byte uint8 = slice[0];
                return Unsafe.As<byte, T>(ref uint8);

            case MerBufType.Int16:
                short int16 = BinaryPrimitives.ReadInt16LittleEndian(slice);
                return Unsafe.As<short, T>(ref int16);

            case MerBufType.UInt16:
                ushort uint16 = BinaryPrimitives.ReadUInt16LittleEndian(slice);
                return Unsafe.As<ushort, T>(ref uint16);

            case MerBufType.Int32:
            case MerBufType.Enum:
                int int32 = BinaryPrimitives.ReadInt32LittleEndian(slice);
                return Unsafe.As<int, T>(ref int32);

            case MerBufType.UInt32:
                uint uint32 = BinaryPrimitives.ReadUInt32LittleEndian(slice);
                return Unsafe.As<uint, T>(ref uint32);

            case MerBufType.Int64:
                long int64 = BinaryPrimitives.ReadInt64LittleEndian(slice);
                return Unsafe.As<long, T>(ref int64);

            case MerBufType.UInt64:
                ulong uint64 = BinaryPrimitives.ReadUInt64LittleEndian(slice);
                return Unsafe.As<ulong, T>(ref uint64);

            case MerBufType.Float32:
                float float32 = BinaryPrimitives.ReadSingleLittleEndian(slice);
                return Unsafe.As<float, T>(ref float32);

            case MerBufType.Float64:
                double float64 = BinaryPrimitives.ReadDoubleLittleEndian(slice);
                return Unsafe.As<double, T>(ref float64);

            case MerBufType.Guid:
                var guid = new System.Guid(slice);
                return Unsafe.As<System.Guid, T>(ref guid);

            case MerBufType.Decimal:
                decimal dec = CreateDecimal(slice);
                return Unsafe.As<decimal, T>(ref dec);

            case MerBufType.DateTime:
                long dtTicks = BinaryPrimitives.ReadInt64LittleEndian(slice);
                // The 64-bit value goes through DateTime.FromBinary, so it carries the Kind as
                // well as the ticks.
                System.DateTime dt = System.DateTime.FromBinary(dtTicks);
                return Unsafe.As<System.DateTime, T>(ref dt);

            case MerBufType.DateTimeOffset:
                System.DateTimeOffset dto = CreateDateTimeOffset(slice);
                return Unsafe.As<System.DateTimeOffset, T>(ref dto);

            case MerBufType.TimeSpan:
                long tsTicks = BinaryPrimitives.ReadInt64LittleEndian(slice);
                System.TimeSpan ts = new System.TimeSpan(tsTicks);
                return Unsafe.As<System.TimeSpan, T>(ref ts);

            case MerBufType.Int128:
                var int128 = ReadInt128(slice);
                return Unsafe.As<System.Int128, T>(ref int128);

            case MerBufType.UInt128:
                var uint128 = ReadUInt128(slice);
                return Unsafe.As<System.UInt128, T>(ref uint128);

            default:
                throw new NotSupportedException($"Unsupported type {type}.");
        }
    }

    /// <summary>
    /// Bit i of the mask, counting from the least significant bit of each byte, is set when row i
    /// has a value. Example: row 9 reads bit 1 of byte 1.
    /// </summary>
    private static bool[] ExtractNullMask(ReadOnlySpan<byte> maskBytes, uint rowCount)
    {
        var mask = new bool[(int)rowCount];
        for (int row = 0; row < rowCount; row++)
        {
            int byteIndex = row / 8;
            int bitIndex = row % 8;
            bool isValid = (maskBytes[byteIndex] & (1 << bitIndex)) != 0;
            mask[row] = isValid;
        }
        return mask;
    }

    /// <summary>
    /// Reads four little-endian 32-bit words and passes them to the decimal(int[]) constructor,
    /// which takes the low, middle and high parts of the 96-bit integer followed by the
    /// sign-and-scale word.
    /// </summary>
    private static decimal CreateDecimal(ReadOnlySpan<byte> buffer)
    {
        Span<int> bits = stackalloc int[4];
        for (int i = 0; i < 4; i++)
        {
            bits[i] = BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(i * 4, 4));
        }
        return new decimal(bits.ToArray());
    }

    /// <summary>
    /// The value takes twelve bytes: 8 bytes of ticks, then the UTC offset in whole minutes as a
    /// 4-byte integer.
    /// </summary>
    private static System.DateTimeOffset CreateDateTimeOffset(ReadOnlySpan<byte> buffer)
    {
        long ticks = BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(0, 8));
        int offsetMinutes = BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(8, 4));
        var offset = System.TimeSpan.FromMinutes(offsetMinutes);
        return new System.DateTimeOffset(ticks, offset);
    }

    /// <summary>
    /// MemoryMarshal.Read copies the 16 bytes in the machine's native byte order.
    /// </summary>
    private static System.Int128 ReadInt128(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < 16)
        {
            throw new InvalidOperationException("Failed to read Int128 from buffer.");
        }
        return MemoryMarshal.Read<System.Int128>(buffer);
    }

    private static System.UInt128 ReadUInt128(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < 16)
        {
            throw new InvalidOperationException("Failed to read UInt128 from buffer.");
        }
        return MemoryMarshal.Read<System.UInt128>(buffer);
    }

    /// <summary>
    /// Each run is a value of the type's fixed size followed by a VarInt repeat count. Runs are
    /// expanded until the span is used up, and the total must equal rowCount exactly. Example: a
    /// 5-row Int16 column can hold one value with a count of 3 and another with a count of 2.
    /// </summary>
    private static byte[] DecodeFixedRle(MerBufColumnDefinition definition, ReadOnlySpan<byte> span, uint rowCount)
    {
        int elementSize = MerBufTypeHelper.GetFixedSize(definition.Type);
        // The initial capacity is the full decoded size, and checked makes a product that does not
        // fit in an int throw.
        var writer = new ArrayBufferWriter<byte>(checked((int)(rowCount * (uint)elementSize)));
        var remaining = span;
        int rowsDecoded = 0;

        while (!remaining.IsEmpty)
        {
            if (remaining.Length < elementSize)
            {
                throw new InvalidOperationException("Invalid RLE payload for fixed column.");
            }

            var value = remaining.Slice(0, elementSize);
            remaining = remaining.Slice(elementSize);
            uint count = VarInt.ReadUInt32(remaining, out int countLength);
            remaining = remaining.Slice(countLength);

            // The sum is taken in ulong, so a huge count cannot wrap before the comparison.
            if ((ulong)rowsDecoded + count > rowCount)
            {
                throw new InvalidOperationException("RLE payload overflows expected row count.");
            }

            for (int i = 0; i < count; i++)
            {
                writer.Write(value);
            }

            rowsDecoded += (int)count;
        }

        if (rowsDecoded != rowCount)
        {
            throw new InvalidOperationException("RLE decoded row count mismatch.");
        }

        return writer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Each run is one value byte, where nonzero means true, followed by a VarInt count. The
    /// expanded values are repacked into bits, so the caller can unpack them like a plain packed
    /// span.
    /// </summary>
    private static byte[] DecodeBoolRle(ReadOnlySpan<byte> span, uint rowCount)
    {
        var values = new bool[rowCount];
        int index = 0;
        var remaining = span;

        while (!remaining.IsEmpty)
        {
            bool bitValue = remaining[0] != 0;
            remaining = remaining.Slice(1);
            uint count = VarInt.ReadUInt32(remaining, out int consumed);
            remaining = remaining.Slice(consumed);

            for (int i = 0; i < count; i++)
            {
                if (index >= values.Length)
                {
                    throw new InvalidOperationException("RLE payload overflows expected row count.");
                }

                values[index++] = bitValue;
            }
        }

        if (index != values.Length)
        {
            throw new InvalidOperationException("RLE decoded row count mismatch for bool column.");
        }

        return PackBits(values);
    }

    /// <summary>
    /// Uses the same least-significant-bit-first order as the null mask and PackBits; data must
    /// hold at least (rowCount + 7) / 8 bytes.
    /// </summary>
    private static bool[] UnpackBits(ReadOnlySpan<byte> data, uint rowCount)
    {
        var values = new bool[rowCount];

        for (int i = 0; i < rowCount; i++)
        {
            int byteIndex = i / 8;
            int bitIndex = i % 8;
            values[i] = (data[byteIndex] & (1 << bitIndex)) != 0;
        }

        return values;
    }

    /// <summary>
    /// Inverse of UnpackBits; false values leave their bits at zero, so 10 values fill 2 bytes.
    /// </summary>
    private static byte[] PackBits(IReadOnlyList<bool> values)
    {
        var buffer = new byte[(values.Count + 7) / 8];

        for (int i = 0; i < values.Count; i++)
        {
            if (!values[i])
            {
                continue;
            }

            int byteIndex = i / 8;
            int bitIndex = i % 8;
            buffer[byteIndex] |= (byte)(1 << bitIndex);
        }

        return buffer;
    }

    /// <summary>
    /// Each row is a 4-byte little-endian length followed by UTF-8 bytes, with uint.MaxValue
    /// meaning null, which only nullable columns accept. The span must be used up exactly; leftover
    /// bytes throw.
    /// </summary>
    private static MerBufColumnData DecodeStringColumn(MerBufColumnDefinition definition, ReadOnlySpan<byte> span, uint rowCount, bool isOmitted)
    {
        var values = new string?[(int)rowCount];

        // An omitted column repeats the default decoded as UTF-8, or the empty string when there
        // is no default, and never produces null.
        if (isOmitted)
        {
            var fillValue = definition.DefaultValue.Length > 0 ? Utf8.GetString(definition.DefaultValue) : string.Empty;
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = fillValue;
            }

            return MerBufColumnData.FromStrings(definition, values);
        }

        bool nullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        int position = 0;

        for (uint row = 0; row < rowCount; row++)
        {
            if (span.Length - position < 4)
            {
                throw new InvalidOperationException($"String column '{definition.Name}' is truncated while reading length for row {row}.");
            }

            uint length = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(position, 4));
            position += 4;

            if (length == uint.MaxValue)
            {
                if (!nullable)
                {
                    throw new InvalidOperationException($"Column '{definition.Name}' is not nullable but encoded data contains a null string at row {row}.");
                }

                values[(int)row] = null;
                continue;
            }

            // Lengths above int.MaxValue, other than the null marker, cannot be sliced, so they
            // are rejected before the cast.
            if (length > int.MaxValue)
            {
                throw new InvalidOperationException($"String column '{definition.Name}' row {row} length exceeds reader limits.");
            }

            int byteLength = (int)length;
            if (span.Length - position < byteLength)
            {
                throw new InvalidOperationException($"String column '{definition.Name}' is truncated while reading payload for row {row}.");
            }

            var valueSpan = span.Slice(position, byteLength);
            position += byteLength;
            values[(int)row] = Utf8.GetString(valueSpan);
        }

        if (position != span.Length)
        {
            throw new InvalidOperationException($"String column '{definition.Name}' contains trailing bytes.");
        }

        return MerBufColumnData.FromStrings(definition, values);
    }

    /// <summary>
    /// Uses the same framing as strings but keeps raw bytes. Every value, including each default
    /// fill, is its own new array, so rows never share a buffer with each other or with the input.
    /// </summary>
    private static MerBufColumnData DecodeBinaryColumn(MerBufColumnDefinition definition, ReadOnlySpan<byte> span, uint rowCount, bool isOmitted)
    {
        var values = new byte[(int)rowCount][];

        if (isOmitted)
        {
            var fillValue = definition.DefaultValue.Length > 0 ? definition.DefaultValue : System.Array.Empty<byte>();
            for (int i = 0; i < values.Length; i++)
            {
                byte[] copy = new byte[fillValue.Length];
                System.Array.Copy(fillValue, copy, fillValue.Length);
                values[i] = copy;
            }

            return MerBufColumnData.FromBinaryOwned(definition, values);
        }

        bool nullable = (definition.Options & MerBufColumnOptions.Nullable) != 0;
        int position = 0;

        for (uint row = 0; row < rowCount; row++)
        {
            if (span.Length - position < 4)
            {
                throw new InvalidOperationException($"Binary column '{definition.Name}' is truncated while reading length for row {row}.");
            }

            uint length = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(position, 4));
            position += 4;

            if (length == uint.MaxValue)
            {
                if (!nullable)
                {
                    throw new InvalidOperationException($"Column '{definition.Name}' is not nullable but encoded data contains a null binary payload at row {row}.");
                }

                values[(int)row] = null;
                continue;
            }

            if (length > int.MaxValue)
            {
                throw new InvalidOperationException($"Binary column '{definition.Name}' row {row} length exceeds reader limits.");
            }

            int byteLength = (int)length;
            if (span.Length - position < byteLength)
            {
                throw new InvalidOperationException($"Binary column '{definition.Name}' is truncated while reading payload for row {row}.");
            }

            var valueSpan = span.Slice(position, byteLength);
            position += byteLength;

            byte[] buffer = new byte[byteLength];
            valueSpan.CopyTo(buffer);
            values[(int)row] = buffer;
        }

        if (position != span.Length)
        {
            throw new InvalidOperationException($"Binary column '{definition.Name}' contains trailing bytes.");
        }

        return MerBufColumnData.FromBinaryOwned(definition, values);
    }

    /// <summary>
    /// Reads the layout that BuildMetadata writes. Each key and value length, and their running
    /// totals, are checked against the reader limits before the bytes are read. A repeated key
    /// overwrites the earlier value, and bytes left after the declared entries throw.
    /// </summary>
    private static Dictionary<string, byte[]> ParseMetadata(ReadOnlySpan<byte> buffer, MerBufReaderOptions options)
    {
        if (buffer.IsEmpty)
        {
            // An empty section, including one that was never present, yields an empty dictionary
            // with ordinal key comparison.
            return new Dictionary<string, byte[]>(0, StringComparer.Ordinal);
        }

        if (buffer.Length < 4)
        {
            throw new InvalidOperationException("Metadata section truncated while reading entry count.");
        }

        uint declaredCount = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(0, 4));
        EnsureMax(declaredCount, options.MaxMetadataEntryCount, "MerBuf metadata entry count");
        if (declaredCount > int.MaxValue)
        {
            throw new InvalidOperationException("MerBuf metadata entry count exceeds reader limits.");
        }
        int count = (int)declaredCount;

        int position = 4;
        // The totals are kept in long, so adding many 32-bit lengths cannot overflow.
        long totalKeyLength = 0;
        long totalValueLength = 0;

        var dictionary = new Dictionary<string, byte[]>(count, StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            if (buffer.Length - position < 2)
            {
                throw new InvalidOperationException($"Metadata section truncated while reading key length for entry {i}.");
            }

            ushort keyLength = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(position, 2));
            position += 2;

            EnsureMax(keyLength, options.MaxMetadataKeyLength, "MerBuf metadata key length");
            totalKeyLength += keyLength;
            EnsureMax(totalKeyLength, options.MaxMetadataTotalKeyLength, "MerBuf metadata total key length");

            if (buffer.Length - position < keyLength)
            {
                throw new InvalidOperationException($"Metadata section truncated while reading key for entry {i}.");
            }

            string key = Utf8.GetString(buffer.Slice(position, keyLength));
            position += keyLength;

            if (buffer.Length - position < 4)
            {
                throw new InvalidOperationException($"Metadata section truncated while reading value length for key '{key}'.");
            }

            uint valueLength = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(position, 4));
            position += 4;

            EnsureMax(valueLength, options.MaxMetadataValueLength, "MerBuf metadata value length");
            totalValueLength += valueLength;
            EnsureMax(totalValueLength, options.MaxMetadataTotalValueLength, "MerBuf metadata total value length");

            if (valueLength > int.MaxValue)
            {
                throw new InvalidOperationException($"Metadata value for key '{key}' exceeds reader limits.");
            }

            int length = (int)valueLength;
            if (buffer.Length - position < length)
            {
                throw new InvalidOperationException($"Metadata section truncated while reading value for key '{key}'.");
            }

            byte[] bytes = buffer.Slice(position, length).ToArray();
            position += length;
            dictionary[key] = bytes;
        }

        if (position != buffer.Length)
        {
            throw new InvalidOperationException("Metadata section contains trailing bytes.");
        }

        return dictionary;
    }
    /// <summary>
    /// An empty default gives default(T), such as 0 or Guid.Empty; otherwise the default bytes are
    /// read in the same wire format as column values.
    /// </summary>
    private static T ConvertDefaultValue<T>(MerBufColumnDefinition definition)
        where T : unmanaged
    {
        if (definition.DefaultValue.Length == 0)
        {
            return default(T);
        }

        return ReadValue<T>(definition.DefaultValue, definition.Type);
    }
}
