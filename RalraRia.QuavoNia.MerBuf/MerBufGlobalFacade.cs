using System;
using System.Collections.Generic;
using RalraRia.QuavoNia.MerBuf;

/// <summary>
/// Global-namespace facade that forwards every call unchanged to the namespaced MerBuf class, so
/// callers need no using directive.
/// </summary>
public static class MerBuf
{
    public static byte[] Write(uint rowCount, IEnumerable<MerBufColumnData> columns, MerBufWriterOptions? options = null, IReadOnlyDictionary<string, byte[]>? metadata = null)
    {
        // The full namespace is required because a bare MerBuf here names this facade, so an
        // unqualified call would recurse forever.
        return RalraRia.QuavoNia.MerBuf.MerBuf.Write(rowCount, columns, options, metadata);
    }

    public static byte[] Write(MerBufDocument document, MerBufWriterOptions? options = null)
    {
        return RalraRia.QuavoNia.MerBuf.MerBuf.Write(document, options);
    }

    public static MerBufDocument Read(ReadOnlySpan<byte> buffer, MerBufReaderOptions? options = null)
    {
        return RalraRia.QuavoNia.MerBuf.MerBuf.Read(buffer, options);
    }

    /// <summary>
    /// Both out values pass through unchanged, so their null rules match the namespaced TryRead.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> buffer, out MerBufDocument? document, out Exception? error)
    {
        return RalraRia.QuavoNia.MerBuf.MerBuf.TryRead(buffer, out document, out error);
    }

    public static MerBufVersion PeekVersion(ReadOnlySpan<byte> buffer)
    {
        return RalraRia.QuavoNia.MerBuf.MerBuf.PeekVersion(buffer);
    }
}
