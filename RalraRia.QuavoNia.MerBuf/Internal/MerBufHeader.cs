/*
 * Lays out and reads the binary header of a MerBuf buffer. It holds a 3-byte magic, a version
 * byte, and little-endian flags, total length, uncompressed length, column count and schema hash,
 * filling 36 bytes, followed by 12-byte section descriptors. Write places the caller's descriptors
 * in the order given. Parse always reads schema then data, then a metadata descriptor when
 * HasMetadata is set and a payload descriptor when PayloadLz4 is set. The sections passed to Write
 * must therefore follow that order and agree with the flags for Parse to read them back.
 */
using System;
using System.Buffers.Binary;

namespace RalraRia.QuavoNia.MerBuf.Internal
{
    /// <summary>
    /// A section's flags plus its compressed and uncompressed lengths, stored as three
    /// little-endian uint32 values, 12 bytes in all.
    /// </summary>
    internal readonly struct MerBufSectionDescriptor
    {
        public MerBufSectionDescriptor(MerBufSectionFlags flags, uint compressedLength, uint uncompressedLength)
        {
            Flags = flags;
            CompressedLength = compressedLength;
            UncompressedLength = uncompressedLength;
        }

        public MerBufSectionFlags Flags { get; }

        public uint CompressedLength { get; }

        public uint UncompressedLength { get; }
    }

    /// <summary>
    /// Every field read by MerBufHeader.Parse. Metadata and Payload are null when their flags are
    /// clear, and HeaderLength is the number of bytes consumed through the last descriptor.
    /// </summary>
    internal readonly struct ParsedMerBufHeader
    {
        public ParsedMerBufHeader(
            MerBufVersion version,
            MerBufHeaderFlags flags,
            ulong totalLength,
            ulong uncompressedLength,
            uint columnCount,
            ulong schemaHash,
            MerBufSectionDescriptor schema,
            MerBufSectionDescriptor data,
            MerBufSectionDescriptor? metadata,
            MerBufSectionDescriptor? payload,
            int headerLength)
        {
            Version = version;
            Flags = flags;
            TotalLength = totalLength;
            UncompressedLength = uncompressedLength;
            ColumnCount = columnCount;
            SchemaHash = schemaHash;
            Schema = schema;
            Data = data;
            Metadata = metadata;
            Payload = payload;
            HeaderLength = headerLength;
        }

        public MerBufVersion Version { get; }

        public MerBufHeaderFlags Flags { get; }

        public ulong TotalLength { get; }

        public ulong UncompressedLength { get; }

        public uint ColumnCount { get; }

        public ulong SchemaHash { get; }

        public MerBufSectionDescriptor Schema { get; }

        public MerBufSectionDescriptor Data { get; }

        public MerBufSectionDescriptor? Metadata { get; }

        public MerBufSectionDescriptor? Payload { get; }

        public int HeaderLength { get; }
    }

    internal static class MerBufHeader
    {
        private const string Magic = "AKM";
        /// <summary>
        /// 3 magic + 1 version + 4 flags + 8 total length + 8 uncompressed length + 4 column count
        /// + 8 schema hash = 36 bytes before the descriptors.
        /// </summary>
        private const int FixedLength = 36;
        private const int MagicLength = 3;
        internal static ReadOnlySpan<byte> MagicBytes => "AKM"u8;

        /// <summary>
        /// Schema and data sections are always counted. With metadata but no payload, the header is
        /// 36 + 3 * 12 = 72 bytes.
        /// </summary>
        public static int CalculateLength(bool hasMetadata, bool hasPayload)
        {
            var sections = 2 + (hasMetadata ? 1 : 0) + (hasPayload ? 1 : 0);
            return FixedLength + (sections * 12);
        }

        public static int Write(
            Span<byte> destination,
            MerBufVersion version,
            MerBufHeaderFlags flags,
            ulong totalLength,
            ulong uncompressedLength,
            uint columnCount,
            ulong schemaHash,
            ReadOnlySpan<MerBufSectionDescriptor> sections)
        {
            // Only the destination size is checked. The returned offset is the header length: 36
            // plus 12 per section.
            if (destination.Length < FixedLength + (sections.Length * 12))
            {
                throw new ArgumentException("Destination buffer too small for header", nameof(destination));
            }

            var offset = 0;
            MagicBytes.CopyTo(destination);
            offset += MagicLength;
            destination[offset] = (byte)version;
            offset += 1;
            BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..(offset + 4)], (uint)flags);
            offset += 4;
            BinaryPrimitives.WriteUInt64LittleEndian(destination[offset..(offset + 8)], totalLength);
            offset += 8;
            BinaryPrimitives.WriteUInt64LittleEndian(destination[offset..(offset + 8)], uncompressedLength);
            offset += 8;
            BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..(offset + 4)], columnCount);
            offset += 4;
            BinaryPrimitives.WriteUInt64LittleEndian(destination[offset..(offset + 8)], schemaHash);
            offset += 8;

            // Descriptors always begin at FixedLength.
            offset = FixedLength;
            foreach (var section in sections)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..(offset + 4)], (uint)section.Flags);
                BinaryPrimitives.WriteUInt32LittleEndian(destination[(offset + 4)..(offset + 8)], section.CompressedLength);
                BinaryPrimitives.WriteUInt32LittleEndian(destination[(offset + 8)..(offset + 12)], section.UncompressedLength);
                offset += 12;
            }

            return offset;
        }

        public static ParsedMerBufHeader Parse(ReadOnlySpan<byte> source)
        {
            if (source.Length < FixedLength)
            {
                throw new InvalidOperationException("Buffer too small to contain a MerBuf header.");
            }

            var offset = 0;
            // A buffer that does not start with the magic bytes is rejected before any field is
            // read.
            if (!source[..MagicLength].SequenceEqual(MagicBytes))
            {
                throw new InvalidOperationException("MerBuf magic mismatch.");
            }
            offset += MagicLength;

            var version = (MerBufVersion)source[offset];
            offset += 1;

            var flags = (MerBufHeaderFlags)BinaryPrimitives.ReadUInt32LittleEndian(source[offset..(offset + 4)]);
            offset += 4;

            var totalLength = BinaryPrimitives.ReadUInt64LittleEndian(source[offset..(offset + 8)]);
            offset += 8;

            var uncompressedLength = BinaryPrimitives.ReadUInt64LittleEndian(source[offset..(offset + 8)]);
            offset += 8;

            var columnCount = BinaryPrimitives.ReadUInt32LittleEndian(source[offset..(offset + 4)]);
            offset += 4;

            var schemaHash = BinaryPrimitives.ReadUInt64LittleEndian(source[offset..(offset + 8)]);
            offset += 8;

            var schema = ReadSection(source, ref offset);
            var data = ReadSection(source, ref offset);
            MerBufSectionDescriptor? metadata = null;
            MerBufSectionDescriptor? payload = null;

            // Optional descriptors are read only when their flags are set, in the order schema,
            // data, metadata, payload.
            if ((flags & MerBufHeaderFlags.HasMetadata) != 0)
            {
                metadata = ReadSection(source, ref offset);
            }

            if ((flags & MerBufHeaderFlags.PayloadLz4) != 0)
            {
                payload = ReadSection(source, ref offset);
            }

            // offset now points just past the last descriptor read and becomes HeaderLength.
            return new ParsedMerBufHeader(
                version,
                flags,
                totalLength,
                uncompressedLength,
                columnCount,
                schemaHash,
                schema,
                data,
                metadata,
                payload,
                offset);
        }

        /// <summary>
        /// Reads 12 bytes at offset and advances it, so successive calls walk the descriptors in
        /// sequence.
        /// </summary>
        private static MerBufSectionDescriptor ReadSection(ReadOnlySpan<byte> source, ref int offset)
        {
            var flags = (MerBufSectionFlags)BinaryPrimitives.ReadUInt32LittleEndian(source[offset..(offset + 4)]);
            var compressed = BinaryPrimitives.ReadUInt32LittleEndian(source[(offset + 4)..(offset + 8)]);
            var uncompressed = BinaryPrimitives.ReadUInt32LittleEndian(source[(offset + 8)..(offset + 12)]);
            offset += 12;
            return new MerBufSectionDescriptor(flags, compressed, uncompressed);
        }
    }
}
