/*
 * Reads the schema hash that a writer stores at byte 28. It shows the hash ignores column order
 * but changes with a column's type, options, name or default bytes.
 */
using RalraRia.QuavoNia.MerBuf;
using Codec = RalraRia.QuavoNia.MerBuf.MerBuf;

namespace LocalSetup.Tests.MerBuf;

public class MerBufSchemaHashTests
{
    /// <summary>
    /// Writes a one-row document with a schema section, giving string columns one string and all
    /// others the int 1, and returns the 8 bytes at offset 28.
    /// </summary>
    private static ulong HashOf(params MerBufColumnDefinition[] definitions)
    {
        var columns = definitions.Select(d => d.Type == MerBufType.String
            ? MerBufColumnData.FromStrings(d, ["s"])
            : MerBufColumnData.FromFixed(d, new[] { 1 })).ToArray();
        var bytes = Codec.Write(1, columns, new MerBufWriterOptions { IncludeSchemaSection = true });
        return BitConverter.ToUInt64(bytes, 28);
    }

    [Fact]
    public void SignatureIgnoresOrderAndFollowsEveryColumnProperty()
    {
        var a = new MerBufColumnDefinition("A", MerBufType.Int32);
        var b = new MerBufColumnDefinition("B", MerBufType.String);
        var baseline = HashOf(a, b);

        // Swapping the columns keeps the hash.
        Assert.Equal(baseline, HashOf(b, a));
        Assert.NotEqual(baseline, HashOf(new MerBufColumnDefinition("A", MerBufType.Enum), b));
        Assert.NotEqual(baseline, HashOf(new MerBufColumnDefinition("A", MerBufType.Int32, MerBufColumnOptions.Indexed), b));
        Assert.NotEqual(baseline, HashOf(new MerBufColumnDefinition("A2", MerBufType.Int32), b));
        Assert.NotEqual(baseline, HashOf(new MerBufColumnDefinition("A", MerBufType.Int32, MerBufColumnOptions.None, BitConverter.GetBytes(3)), b));
    }
}
