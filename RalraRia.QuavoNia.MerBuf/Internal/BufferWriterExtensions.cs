/*
 * Copies a span into an IBufferWriter by requesting at least its length, copying it into the
 * returned span, then committing exactly that many bytes.
 */
using System.Buffers;

namespace RalraRia.QuavoNia.MerBuf.Internal;

internal static class BufferWriterExtensions
{
    public static void Write(this IBufferWriter<byte> writer, ReadOnlySpan<byte> source)
    {
        Span<byte> destination = writer.GetSpan(source.Length);
        source.CopyTo(destination);
        writer.Advance(source.Length);
    }
}
