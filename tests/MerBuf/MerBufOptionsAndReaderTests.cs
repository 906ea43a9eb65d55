/*
 * Round-trips a five-column table under each writer option set, checking the header and section
 * flag bits that each set must raise or clear. The other tests feed the reader a missing schema, a
 * broken magic, truncated or mislabelled buffers and an inflated array count. They also check
 * schema-hash reuse with validation off and the limits of the reader option presets.
 */
using System.Buffers.Binary;
using RalraRia.QuavoNia.MerBuf;
using Codec = RalraRia.QuavoNia.MerBuf.MerBuf;

namespace LocalSetup.Tests.MerBuf;

public class MerBufOptionsAndReaderTests
{
    /// <summary>
    /// For 400 rows, Maybe is null for rows 0 to 199 (rows / 2 = 200) and holds i after that. Text
    /// is null where i is a multiple of 3 and otherwise one of "row 0" to "row 4". Flag is true
    /// from row 11.
    /// </summary>
    private static MerBufColumnData[] Columns(uint rows, string prefix = "c")
    {
        var ids = Enumerable.Range(0, (int)rows).Select(i => (long)i).ToArray();
        var maybe = Enumerable.Range(0, (int)rows).Select(i => i < rows / 2 ? (int?)null : i).ToArray();
        var texts = Enumerable.Range(0, (int)rows).Select(i => i % 3 == 0 ? null : $"row {i % 5}").ToArray();
        // Every Seven row equals its default bytes of 7, so the round trip also covers rows that
        // match a column default.
        return
        [
            MerBufColumnData.FromStrings(new MerBufColumnDefinition(prefix + "Text", MerBufType.String, MerBufColumnOptions.Nullable), texts),
            MerBufColumnData.FromNullableFixed(new MerBufColumnDefinition(prefix + "Maybe", MerBufType.Int32, MerBufColumnOptions.Nullable), maybe),
            MerBufColumnData.FromFixed(new MerBufColumnDefinition(prefix + "Flag", MerBufType.Bool), ids.Select(i => i > 10).ToArray()),
            MerBufColumnData.FromFixed(new MerBufColumnDefinition(prefix + "Id", MerBufType.Int64), ids),
            MerBufColumnData.FromFixed(new MerBufColumnDefinition(prefix + "Seven", MerBufType.Int32, MerBufColumnOptions.None, BitConverter.GetBytes(7)), ids.Select(_ => 7).ToArray()),
        ];
    }

    /// <summary>
    /// Reads the header flag word as a little-endian uint32 at byte offset 4.
    /// </summary>
    private static uint HeaderFlags(byte[] buffer) => BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(4));

    /// <summary>
    /// Section table entries are 12 bytes each, starting at offset 36, and the flags are read from
    /// their first word, so section 1's flags are at 48.
    /// </summary>
    private static uint SectionFlags(byte[] buffer, int section) => BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(36 + section * 12));

    public static TheoryData<string> OptionSets => new() { "plain", "noSchemaRegistered", "forcedSchemaLz4", "schemaLz4BySize", "payloadLz4", "forcedPayloadLz4", "rle", "noRle", "reordered" };

    private static MerBufWriterOptions Options(string name) => name switch
    {
        "plain" => new() { IncludeSchemaSection = true, EnableSchemaCompression = false },
        "noSchemaRegistered" => new() { IncludeSchemaSection = false },
        "forcedSchemaLz4" => new() { IncludeSchemaSection = true, ForceSchemaCompression = true },
        "schemaLz4BySize" => new() { IncludeSchemaSection = true },
        "payloadLz4" => new() { IncludeSchemaSection = true, EnablePayloadCompression = true },
        "forcedPayloadLz4" => new() { IncludeSchemaSection = true, ForcePayloadCompression = true },
        "rle" => new() { IncludeSchemaSection = true, EnableRunLengthEncoding = true },
        "noRle" => new() { IncludeSchemaSection = true, DisableRunLengthEncoding = true },
        "reordered" => new() { IncludeSchemaSection = true, PreserveColumnOrder = false, EnableRunLengthEncoding = true },
        _ => throw new ArgumentOutOfRangeException(nameof(name)),
    };

    [Theory]
    [MemberData(nameof(OptionSets))]
    public void EachWriterOptionRoundTrips(string optionSet)
    {
        // The prefix gives each theory case its own column and schema names.
        var prefix = optionSet + "_";
        var columns = Columns(400, prefix);
        if (optionSet == "noSchemaRegistered")
        {
            // Without a schema section the reader needs a registered schema, so one built from the
            // same definitions is registered before writing.
            var schema = new MerBufEntitySchema(prefix + "Schema", null, columns.Select(c => c.Definition).ToArray(), new Dictionary<string, MerBufType>());
            MerBufEntitySerializer.RegisterSchemas(new Dictionary<string, MerBufEntitySchema> { [schema.Name] = schema });
        }

        var options = Options(optionSet);
        var bytes = Codec.Write(400, columns, options);
        var flags = HeaderFlags(bytes);

        Assert.Equal(options.IncludeSchemaSection, (flags & (uint)MerBufHeaderFlags.HasSchema) != 0);
        // schemaLz4BySize sets no schema compression option, so its LZ4 bit shows that the default
        // options compress a schema of this size.
        if (optionSet is "forcedSchemaLz4" or "schemaLz4BySize")
        {
            Assert.NotEqual(0u, flags & (uint)MerBufHeaderFlags.SchemaLz4);
        }
        if (optionSet == "plain")
        {
            Assert.Equal(0u, flags & (uint)(MerBufHeaderFlags.SchemaLz4 | MerBufHeaderFlags.DynamicColumns));
            // Section 1 is the one the payload LZ4 cases check, and plain must leave its LZ4 bit
            // clear.
            Assert.Equal(0u, SectionFlags(bytes, 1) & (uint)MerBufSectionFlags.Lz4);
        }
        if (optionSet is "payloadLz4" or "forcedPayloadLz4")
        {
            Assert.NotEqual(0u, SectionFlags(bytes, 1) & (uint)MerBufSectionFlags.Lz4);
        }
        if (optionSet is "rle" or "reordered")
        {
            Assert.NotEqual(0u, flags & (uint)MerBufHeaderFlags.DataRle);
        }
        if (optionSet == "noRle")
        {
            Assert.Equal(0u, flags & (uint)MerBufHeaderFlags.DataRle);
        }
        if (optionSet == "reordered")
        {
            Assert.NotEqual(0u, flags & (uint)MerBufHeaderFlags.DynamicColumns);
        }

        // Columns are matched by name, so the reordered layout still passes.
        MerBufRoundTripTests.AssertSameColumns(columns, Codec.Read(bytes));
    }

    [Fact]
    public void DocumentWithoutSchemaAndNoRegisteredSchemaIsRefused()
    {
        // No test registers names with the unregistered_ prefix, so without a schema section the
        // reader cannot resolve these columns.
        var bytes = Codec.Write(4, Columns(4, "unregistered_"), new MerBufWriterOptions { IncludeSchemaSection = false });

        var error = Assert.Throws<InvalidOperationException>(() => Codec.Read(bytes));
        Assert.Contains("no registered schema", error.Message);
    }

    [Fact]
    public void PeekVersionAndTryReadReportTheHeader()
    {
        var bytes = Codec.Write(2, Columns(2), new MerBufWriterOptions { IncludeSchemaSection = true });

        Assert.Equal(MerBufVersion.V1, Codec.PeekVersion(bytes));
        Assert.True(Codec.TryRead(bytes, out var document, out var none));
        Assert.Null(none);
        Assert.Equal(2u, document!.RowCount);

        // A wrong first byte breaks the magic; TryRead then returns false with a null document
        // instead of throwing.
        bytes[0] = (byte)'X';
        Assert.False(Codec.TryRead(bytes, out document, out var error));
        Assert.Null(document);
        Assert.Contains("magic", error!.Message);
    }

    [Fact]
    public void DamagedBuffersAreRefused()
    {
        var good = Codec.Write(3, Columns(3), new MerBufWriterOptions { IncludeSchemaSection = true });

        // Three bytes must fail with InvalidOperationException; a buffer one byte short may fail
        // with any exception.
        Assert.Throws<InvalidOperationException>(() => Codec.Read(good.AsSpan(0, 3)));
        Assert.ThrowsAny<Exception>(() => Codec.Read(good.AsSpan(0, good.Length - 1)));

        var badLength = (byte[])good.Clone();
        // The uint64 length at offset 8 is set to 5 bytes past the real end of the buffer.
        BinaryPrimitives.WriteUInt64LittleEndian(badLength.AsSpan(8), (ulong)good.Length + 5);
        Assert.ThrowsAny<Exception>(() => Codec.Read(badLength));

        var badHash = (byte[])good.Clone();
        // Byte 28 lies in the stored schema hash.
        badHash[28] ^= 0xFF;
        Assert.ThrowsAny<Exception>(() => Codec.Read(badHash));

        // A string or binary array row whose element count outruns the bytes left.
        byte[] element = [2, 0, 0, 0, (byte)'z', (byte)'q'];
        foreach (var column in new[]
        {
            MerBufColumnData.FromArrayStrings(new MerBufColumnDefinition("sarr", MerBufType.String, MerBufColumnOptions.None, default, true), [["zq"]]),
            MerBufColumnData.FromArrayBinary(new MerBufColumnDefinition("barr", MerBufType.Bytes, MerBufColumnOptions.None, default, true), [["zq"u8.ToArray()]]),
        })
        {
            var badCount = Codec.Write(1, [column], new MerBufWriterOptions { IncludeSchemaSection = true, EnableSchemaCompression = false });
            // IndexOf finds the first length-2 prefix followed by 'zq', which is the single
            // element. The int32 just before it is taken as the row's element count and set to
            // int.MaxValue - 1, and the reader must answer with InvalidOperationException.
            BinaryPrimitives.WriteInt32LittleEndian(badCount.AsSpan(badCount.AsSpan().IndexOf(element) - 4), int.MaxValue - 1);
            Assert.Throws<InvalidOperationException>(() => Codec.Read(badCount));
        }
    }

    [Fact]
    public void UnvalidatedSchemaIsNotReusedForItsHeaderHash()
    {
        var withoutHashCheck = new MerBufReaderOptions { ValidateSchemaHash = false };
        var genuine = Codec.Write(2, Columns(2, "genuine_"), new MerBufWriterOptions { IncludeSchemaSection = true });
        var other = Codec.Write(2, Columns(2, "other_"), new MerBufWriterOptions { IncludeSchemaSection = true });
        // Both headers now carry genuine's 8-byte hash at offset 28, while their schemas differ.
        genuine.AsSpan(28, 8).CopyTo(other.AsSpan(28));

        // With validation off, each read must still use its own schema section. The schema read
        // from other must not be reused for genuine under the shared hash.
        Assert.All(Codec.Read(other, withoutHashCheck).Columns, c => Assert.StartsWith("other_", c.Definition.Name));
        Assert.All(Codec.Read(genuine, withoutHashCheck).Columns, c => Assert.StartsWith("genuine_", c.Definition.Name));
    }

    [Fact]
    public void ReaderLimitsHold()
    {
        var twoRows = Codec.Write(2, Columns(2), new MerBufWriterOptions { IncludeSchemaSection = true });
        // The service-call preset refuses this two-row document, while the untrusted-client preset
        // accepts it.
        Assert.ThrowsAny<Exception>(() => Codec.Read(twoRows, MerBufReaderOptions.ServiceCallClientDefault));
        Assert.Equal(2u, Codec.Read(twoRows, MerBufReaderOptions.UntrustedClientDefault).RowCount);

        // Columns builds five columns, so a limit of 4 fails and a limit of 5 passes.
        Assert.ThrowsAny<Exception>(() => Codec.Read(twoRows, MerBufReaderOptions.CreateUntrustedClient(maxColumnCount: 4)));
        Assert.Equal(5, Codec.Read(twoRows, MerBufReaderOptions.CreateUntrustedClient(maxColumnCount: 5)).Columns.Count);

        var repetitive = Codec.Write(1, [MerBufColumnData.FromStrings(new MerBufColumnDefinition("text", MerBufType.String), [new string('a', 20_000)])],
            new MerBufWriterOptions { IncludeSchemaSection = true, ForcePayloadCompression = true });
        // Under forced LZ4, 20,000 repeated characters shrink beyond the ratio cap of 32 and are
        // refused; null lifts the cap and the full string comes back.
        Assert.ThrowsAny<Exception>(() => Codec.Read(repetitive, MerBufReaderOptions.CreateUntrustedClient(maxCompressionRatio: 32)));
        Assert.Equal(20_000, Codec.Read(repetitive, MerBufReaderOptions.CreateUntrustedClient(maxCompressionRatio: null)).Columns[0].GetStringValues()[0]!.Length);
    }
}
