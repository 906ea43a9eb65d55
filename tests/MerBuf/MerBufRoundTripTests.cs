/*
 * Writes one three-row document through three write entry points and requires all three to produce
 * identical bytes. The document holds every column type, nullable variants, scalar and array
 * string and binary columns, a column with a default value and two metadata entries. It then reads
 * the result back and compares row count, metadata and every column. AssertSameColumns and Values
 * form the comparison shared with the option-set tests: columns are matched by name, and each
 * column's values become an object array that compares by content.
 */
using RalraRia.QuavoNia.MerBuf;
using Codec = RalraRia.QuavoNia.MerBuf.MerBuf;

namespace LocalSetup.Tests.MerBuf;

public class MerBufRoundTripTests
{
    /// <summary>
    /// Blue is 7 rather than 2, and the enum column writes these as int alongside 0, which is not a
    /// member.
    /// </summary>
    private enum Shade { Red = 1, Blue = 7 }

    /// <summary>
    /// This one options object is shared by every write here; the schema section is included, so
    /// Read needs no registered schema.
    /// </summary>
    private static readonly MerBufWriterOptions WithSchema = new() { IncludeSchemaSection = true };

    /// <summary>
    /// Builds a definition with no default value, passing default positionally.
    /// </summary>
    private static MerBufColumnDefinition Column(string name, MerBufType type, MerBufColumnOptions options = MerBufColumnOptions.None, bool isArray = false)
        => new(name, type, options, default, isArray);

    private static MerBufColumnData[] AllColumnKinds()
    {
        // One Guid appears in rows 0 and 2. It is new on each call, so the three writes see the
        // same value only because they share one array.
        var guid = Guid.NewGuid();
        return
        [
            MerBufColumnData.FromFixed(Column("bool", MerBufType.Bool), new[] { true, false, true }),
            MerBufColumnData.FromFixed(Column("i8", MerBufType.Int8), new sbyte[] { -1, 0, 5 }),
            MerBufColumnData.FromFixed(Column("u8", MerBufType.UInt8), new byte[] { 255, 0, 5 }),
            MerBufColumnData.FromFixed(Column("i16", MerBufType.Int16), new short[] { -300, 0, 5 }),
            MerBufColumnData.FromFixed(Column("u16", MerBufType.UInt16), new ushort[] { 65000, 0, 5 }),
            MerBufColumnData.FromFixed(Column("i32", MerBufType.Int32), new[] { int.MinValue, 0, 5 }),
            MerBufColumnData.FromFixed(Column("u32", MerBufType.UInt32), new[] { uint.MaxValue, 0u, 5u }),
            MerBufColumnData.FromFixed(Column("i64", MerBufType.Int64), new[] { long.MinValue, 0L, 5L }),
            MerBufColumnData.FromFixed(Column("u64", MerBufType.UInt64), new[] { ulong.MaxValue, 0UL, 5UL }),
            MerBufColumnData.FromFixed(Column("f32", MerBufType.Float32), new[] { 1.5f, -0f, float.MaxValue }),
            MerBufColumnData.FromFixed(Column("f64", MerBufType.Float64), new[] { 2.25, double.MinValue, 0.1 }),
            MerBufColumnData.FromFixed(Column("dec", MerBufType.Decimal), new[] { 1.23m, -99999.0001m, decimal.MaxValue }),
            MerBufColumnData.FromFixed(Column("guid", MerBufType.Guid), new[] { guid, Guid.Empty, guid }),
            MerBufColumnData.FromFixed(Column("dt", MerBufType.DateTime), new[] { new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), DateTime.MinValue, new DateTime(1999, 1, 1, 0, 0, 0, DateTimeKind.Local) }),
            MerBufColumnData.FromFixed(Column("dto", MerBufType.DateTimeOffset), new[] { new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(2)), DateTimeOffset.MinValue, new DateTimeOffset(2001, 2, 3, 4, 5, 6, TimeSpan.FromMinutes(-330)) }),
            MerBufColumnData.FromFixed(Column("ts", MerBufType.TimeSpan), new[] { TimeSpan.FromMinutes(90), TimeSpan.Zero, TimeSpan.MinValue }),
            MerBufColumnData.FromFixed(Column("i128", MerBufType.Int128), new[] { Int128.MinValue, Int128.Zero, (Int128)long.MaxValue * 3 }),
            MerBufColumnData.FromFixed(Column("u128", MerBufType.UInt128), new[] { UInt128.MaxValue, UInt128.Zero, (UInt128)9 }),
            MerBufColumnData.FromFixed(Column("enum", MerBufType.Enum), new[] { (int)Shade.Red, (int)Shade.Blue, 0 }),
            MerBufColumnData.FromNullableFixed(Column("nint", MerBufType.Int32, MerBufColumnOptions.Nullable), new int?[] { null, 4, null }),
            MerBufColumnData.FromNullableFixed(Column("ndec", MerBufType.Decimal, MerBufColumnOptions.Nullable), new decimal?[] { 1m, null, 3m }),
            MerBufColumnData.FromNullableFixed(Column("nbool", MerBufType.Bool, MerBufColumnOptions.Nullable), new bool?[] { null, true, false }),
            MerBufColumnData.FromStrings(Column("str", MerBufType.String, MerBufColumnOptions.Nullable), new[] { "héllo", null, "" }),
            MerBufColumnData.FromBinary(Column("bin", MerBufType.Bytes, MerBufColumnOptions.Nullable), new[] { new byte[] { 1, 2, 3 }, null, Array.Empty<byte>() }),
            MerBufColumnData.FromArray(Column("arr", MerBufType.Int64, MerBufColumnOptions.Nullable, isArray: true), new IEnumerable<long>?[] { new[] { 1L, 2L }, null, Array.Empty<long>() }),
            MerBufColumnData.FromArrayStrings(Column("sarr", MerBufType.String, MerBufColumnOptions.Nullable, isArray: true), new IEnumerable<string?>?[] { new[] { "a", null, "c" }, Array.Empty<string>(), null }),
            MerBufColumnData.FromArrayBinary(Column("barr", MerBufType.Bytes, MerBufColumnOptions.Nullable, isArray: true), new IEnumerable<byte[]?>?[] { null, new[] { new byte[] { 9 }, null }, Array.Empty<byte[]>() }),
            MerBufColumnData.FromFixed(new MerBufColumnDefinition("withDefault", MerBufType.Int32, MerBufColumnOptions.None, BitConverter.GetBytes(42)), new[] { 42, 7, 42 }),
        ];
    }

    /// <summary>
    /// Requires the same column count, then finds each expected column by name with Single, which
    /// fails on a missing or repeated name. Column order may therefore differ, as in the reordered
    /// option set. Type, options, default bytes and values must all match.
    /// </summary>
    internal static void AssertSameColumns(IReadOnlyList<MerBufColumnData> expected, MerBufDocument actual)
    {
        Assert.Equal(expected.Count, actual.Columns.Count);
        foreach (var want in expected)
        {
            var got = actual.Columns.Single(c => c.Definition.Name == want.Definition.Name);
            Assert.Equal(want.Definition.Type, got.Definition.Type);
            Assert.Equal(want.Definition.Options, got.Definition.Options);
            Assert.Equal(want.Definition.DefaultValue, got.Definition.DefaultValue);
            Assert.Equal(Values(want), Values(got));
        }
    }

    /// <summary>
    /// Turns a column's rows into objects that Assert.Equal compares by content. Non-nullable fixed
    /// columns also go through GetNullableValues, so both sides yield the same nullable element
    /// type.
    /// </summary>
    private static object?[] Values(MerBufColumnData column)
    {
        var d = column.Definition;
        if (d.IsArray)
        {
            // Byte arrays become hex strings so rows compare by content rather than by reference.
            // Any array element type other than String or Bytes is read as long, which fits the
            // only such column here, an Int64 array.
            return d.Type switch
            {
                MerBufType.String => column.GetStringArrayValues().Cast<object?>().ToArray(),
                MerBufType.Bytes => column.GetBinaryArrayValues().Select(r => r?.Select(b => b is null ? null : Convert.ToHexString(b)).ToArray()).Cast<object?>().ToArray(),
                _ => column.GetArrayValues<long>().Cast<object?>().ToArray(),
            };
        }

        return d.Type switch
        {
            MerBufType.String => column.GetStringValues().Cast<object?>().ToArray(),
            MerBufType.Bytes => column.GetBinaryValues().Select(b => b is null ? null : Convert.ToHexString(b)).Cast<object?>().ToArray(),
            MerBufType.Bool => column.GetNullableValues<bool>().Cast<object?>().ToArray(),
            MerBufType.Int8 => column.GetNullableValues<sbyte>().Cast<object?>().ToArray(),
            MerBufType.UInt8 => column.GetNullableValues<byte>().Cast<object?>().ToArray(),
            MerBufType.Int16 => column.GetNullableValues<short>().Cast<object?>().ToArray(),
            MerBufType.UInt16 => column.GetNullableValues<ushort>().Cast<object?>().ToArray(),
            MerBufType.Int32 or MerBufType.Enum => column.GetNullableValues<int>().Cast<object?>().ToArray(),
            MerBufType.UInt32 => column.GetNullableValues<uint>().Cast<object?>().ToArray(),
            MerBufType.Int64 => column.GetNullableValues<long>().Cast<object?>().ToArray(),
            MerBufType.UInt64 => column.GetNullableValues<ulong>().Cast<object?>().ToArray(),
            MerBufType.Float32 => column.GetNullableValues<float>().Cast<object?>().ToArray(),
            MerBufType.Float64 => column.GetNullableValues<double>().Cast<object?>().ToArray(),
            MerBufType.Decimal => column.GetNullableValues<decimal>().Cast<object?>().ToArray(),
            MerBufType.Guid => column.GetNullableValues<Guid>().Cast<object?>().ToArray(),
            MerBufType.DateTime => column.GetNullableValues<DateTime>().Select(v => (object?)v?.ToBinary()).ToArray(),
            MerBufType.DateTimeOffset => column.GetNullableValues<DateTimeOffset>().Select(v => (object?)(v is null ? null : (v.Value.Ticks, v.Value.Offset))).ToArray(),
            MerBufType.TimeSpan => column.GetNullableValues<TimeSpan>().Cast<object?>().ToArray(),
            MerBufType.Int128 => column.GetNullableValues<Int128>().Cast<object?>().ToArray(),
            MerBufType.UInt128 => column.GetNullableValues<UInt128>().Cast<object?>().ToArray(),
            _ => throw new NotSupportedException(d.Type.ToString()),
        };
    }

    [Fact]
    public void EveryColumnKindAndMetadataRoundTripsThroughBothWriteOverloads()
    {
        var columns = AllColumnKinds();
        var metadata = new Dictionary<string, byte[]> { ["origin"] = [1, 2, 3], ["empty"] = [] };

        // The same row count, columns, options and metadata go to the column overload, the
        // document overload and the global facade.
        var fromColumns = Codec.Write(3, columns, WithSchema, metadata);
        var fromDocument = Codec.Write(new MerBufDocument(MerBufVersion.V1, 3, columns, metadata), WithSchema);
        var fromFacade = global::MerBuf.Write(3, columns, WithSchema, metadata);

        // All three buffers must match byte for byte.
        Assert.Equal(fromColumns, fromDocument);
        Assert.Equal(fromColumns, fromFacade);
        var read = global::MerBuf.Read(fromColumns);
        Assert.Equal(3u, read.RowCount);
        AssertSameColumns(columns, read);
        // Both sides are sorted by key so that dictionary order does not affect the comparison;
        // the empty entry checks that a zero-length value comes back.
        Assert.Equal(metadata.OrderBy(p => p.Key), read.Metadata.OrderBy(p => p.Key));
    }
}
