/*
 * Routes MerBuf encoding and decoding to a codec chosen by format version. Writing builds or takes
 * a MerBufDocument and hands it to the codec registered for its version. Reading first takes the
 * version byte from the buffer header, then dispatches to the matching codec. Codecs is the only
 * registry, and absent options fall back to the default writer or reader options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalraRia.QuavoNia.MerBuf.Internal;
using RalraRia.QuavoNia.MerBuf.Internal.V1;

namespace RalraRia.QuavoNia.MerBuf;

public static class MerBuf
{
    private static readonly IReadOnlyDictionary<MerBufVersion, IMerBufVersionCodec> Codecs =
        new Dictionary<MerBufVersion, IMerBufVersionCodec>
        {
            [MerBufVersion.V1] = new MerBufV1Codec(),
        };

    /// <summary>
    /// Computed once from the registry keys; with V1 as the only entry, it is V1.
    /// </summary>
    private static readonly MerBufVersion LatestVersion = Codecs.Keys.Max();

    /// <summary>
    /// Creates a MerBuf binary file from the provided column values using the latest supported version.
    /// </summary>
    public static byte[] Write(uint rowCount, IEnumerable<MerBufColumnData> columns, MerBufWriterOptions? options = null, IReadOnlyDictionary<string, byte[]>? metadata = null)
    {
        if (columns is null)
            throw new ArgumentNullException(nameof(columns));

        // A sequence that is already a list is reused so it is enumerated once; other sequences
        // are materialized to an array.
        var columnArray = columns as IReadOnlyList<MerBufColumnData> ?? columns.ToArray();
        var document = new MerBufDocument(LatestVersion, rowCount, columnArray, metadata);
        return Write(document, options);
    }

    public static byte[] Write(MerBufDocument document, MerBufWriterOptions? options = null)
    {
        // A zero version is treated as V1 rather than rejected.
        var version = document.Version == 0 ? MerBufVersion.V1 : document.Version;

        if (!Codecs.TryGetValue(version, out var codec))
        {
            throw new NotSupportedException($"MerBuf version {version} is not supported.");
        }

        return codec.Write(document, options ?? MerBufWriterOptions.Default);
    }

    public static MerBufDocument Read(ReadOnlySpan<byte> buffer, MerBufReaderOptions? options = null)
    {
        var version = PeekVersion(buffer);

        if (!Codecs.TryGetValue(version, out var codec))
        {
            throw new NotSupportedException($"MerBuf version {version} is not supported.");
        }

        return codec.Read(buffer, options ?? MerBufReaderOptions.Default);
    }

    /// <summary>
    /// Catches every exception from Read, including header and codec failures, and always reads
    /// with the default options.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> buffer, out MerBufDocument? document, out Exception? error)
    {
        try
        {
            document = Read(buffer);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            document = null;
            error = ex;
            return false;
        }
    }

    public static MerBufVersion PeekVersion(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < 4)
        {
            throw new InvalidOperationException("Buffer too small to contain MerBuf header.");
        }

        if (!buffer.StartsWith(MerBufHeader.MagicBytes))
        {
            throw new InvalidOperationException("MerBuf magic mismatch.");
        }

        // The version is the byte at offset 3, read only after the length and magic checks pass.
        return (MerBufVersion)buffer[3];
    }
}
