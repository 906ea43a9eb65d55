/*
 * Contract for a per-version codec: Write encodes a document into bytes, and Read decodes one from
 * a span.
 */
using System;
using System.Buffers;

namespace RalraRia.QuavoNia.MerBuf.Internal;

internal interface IMerBufVersionCodec
{
    MerBufVersion Version { get; }

    byte[] Write(MerBufDocument document, MerBufWriterOptions options);

    MerBufDocument Read(ReadOnlySpan<byte> buffer, MerBufReaderOptions options);
}
