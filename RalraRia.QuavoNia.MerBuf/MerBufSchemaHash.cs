/*
 * Computes a 64-bit schema signature that does not depend on column order. Each column is reduced
 * to a canonical item made of its type, its options, a CRC-64 of its UTF-8 name and a CRC-64 of
 * its default value bytes. The items are sorted, serialised as fixed 18-byte records and hashed
 * once more with Crc64. Small inputs use stack buffers, while larger ones rent arrays from the
 * shared ArrayPool and return them in finally blocks. The sort order and the record layout
 * together define the signature, so changing either changes every hash.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using RalraRia.QuavoNia.MerBuf.Internal;

namespace RalraRia.QuavoNia.MerBuf;

/// <summary>
/// Calculates the stable schema signature used by MerBuf.
/// The signature is hardware independent and derived from column type, options, UTF-8 name and canonical default value CRC.
/// Schema order is not preserved. The same schema definition set produces the same signature regardless of declaration order.
/// </summary>
internal static class MerBufSchemaHash
{
    /// <summary>
    /// One byte each for type and options plus two 8-byte CRCs gives 18 bytes per record.
    /// </summary>
    private const int CanonicalItemByteLength = sizeof(byte) + sizeof(byte) + sizeof(ulong) + sizeof(ulong);
    /// <summary>
    /// Up to 64 canonical items are kept on the stack, and larger schemas rent an array instead.
    /// </summary>
    private const int CanonicalItemStackLimit = 64;
    /// <summary>
    /// The 1024-byte stack buffer holds at most 56 records (56 × 18 = 1008). 57 records need 1026
    /// bytes and rent a buffer instead.
    /// </summary>
    private const int StackHashBufferSize = 1024;

    /// <summary>
    /// The reduced form of one column. Equal items hash identically whatever the column's position.
    /// </summary>
    internal readonly struct CanonicalSchemaItem : IComparable<CanonicalSchemaItem>
    {
        public CanonicalSchemaItem(MerBufType type, MerBufColumnOptions options, ulong nameCrc, ulong defaultCrc)
        {
            Type = type;
            Options = options;
            NameCrc = nameCrc;
            DefaultCrc = defaultCrc;
        }

        public MerBufType Type { get; }

        public MerBufColumnOptions Options { get; }

        public ulong NameCrc { get; }

        public ulong DefaultCrc { get; }

        /// <summary>
        /// Orders by type, then options, then name CRC, then default CRC. This total order is what
        /// makes the sorted sequence, and so the hash, independent of input order.
        /// </summary>
        public int CompareTo(CanonicalSchemaItem other)
        {
            int comparison = Type.CompareTo(other.Type);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = Options.CompareTo(other.Options);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = NameCrc.CompareTo(other.NameCrc);
            if (comparison != 0)
            {
                return comparison;
            }

            return DefaultCrc.CompareTo(other.DefaultCrc);
        }
    }

    /// <summary>
    /// The name is hashed as UTF-8 bytes. Names up to 256 bytes are encoded into a 256-byte stack
    /// buffer, and longer ones into a heap array of exact size.
    /// </summary>
    public static CanonicalSchemaItem CreateItem(string columnName, MerBufType type, MerBufColumnOptions options, ReadOnlySpan<byte> defaultBytes)
    {
        int nameByteCount = Encoding.UTF8.GetByteCount(columnName);
        Span<byte> nameBytes = nameByteCount <= 256
            ? stackalloc byte[256]
            : new byte[nameByteCount];
        Span<byte> name = nameBytes[..nameByteCount];
        int written = Encoding.UTF8.GetBytes(columnName.AsSpan(), name);
        // If GetBytes writes fewer bytes than were counted, only the written bytes are hashed.
        if (written != nameByteCount)
        {
            name = name[..written];
        }

        ulong nameCrc = Crc64.Compute(name);
        // Empty default bytes give a default CRC of 0 without calling Crc64.
        ulong defaultCrc = defaultBytes.Length <= 0
            ? 0UL
            : Crc64.Compute(defaultBytes);

        return new CanonicalSchemaItem(type, options, nameCrc, defaultCrc);
    }

    /// <summary>
    /// Computes the signature from raw definitions without materialising every column's managed byte data.
    /// </summary>
    public static ulong Compute(IReadOnlyList<MerBufColumnDefinition> definitions)
    {
        // The stack buffer or rented array may be longer than count, so it is sliced to exactly
        // count items before being filled and sorted.
        int count = definitions.Count;
        CanonicalSchemaItem[]? rented = null;
        Span<CanonicalSchemaItem> items = count <= CanonicalItemStackLimit
            ? stackalloc CanonicalSchemaItem[CanonicalItemStackLimit]
            : (rented = ArrayPool<CanonicalSchemaItem>.Shared.Rent(count));

        try
        {
            Span<CanonicalSchemaItem> span = items[..count];
            for (int i = 0; i < count; i++)
            {
                span[i] = definitions[i].CanonicalSchemaItem;
            }

            return ComputeFromCanonical(span);
        }
        finally
        {
            if (rented is not null)
            {
                ArrayPool<CanonicalSchemaItem>.Shared.Return(rented);
            }
        }
    }

    /// <summary>
    /// Computes the signature by sorting canonical schema items.
    /// This preserves full 64 bit CRC dispersion while remaining order independent and hardware independent.
    /// </summary>
    public static ulong ComputeFromColumns(IReadOnlyList<MerBufColumnData> columns)
    {
        int count = columns.Count;
        CanonicalSchemaItem[]? rented = null;
        Span<CanonicalSchemaItem> items = count <= CanonicalItemStackLimit
            ? stackalloc CanonicalSchemaItem[CanonicalItemStackLimit]
            : (rented = ArrayPool<CanonicalSchemaItem>.Shared.Rent(count));

        try
        {
            Span<CanonicalSchemaItem> span = items[..count];
            for (int i = 0; i < count; i++)
            {
                span[i] = columns[i].Definition.CanonicalSchemaItem;
            }

            return ComputeFromCanonical(span);
        }
        finally
        {
            if (rented is not null)
            {
                ArrayPool<CanonicalSchemaItem>.Shared.Return(rented);
            }
        }
    }

    /// <summary>
    /// This overload sorts the caller's list in place before hashing its backing storage, so the
    /// list's order changes as a side effect.
    /// </summary>
    public static ulong ComputeFromCanonical(List<CanonicalSchemaItem> items)
    {
        items.Sort();
        return ComputeSortedCanonical(CollectionsMarshal.AsSpan(items));
    }

    private static ulong ComputeFromCanonical(Span<CanonicalSchemaItem> items)
    {
        items.Sort();
        return ComputeSortedCanonical(items);
    }

    /// <summary>
    /// Expects items that are already sorted, and writes the records in span order.
    /// </summary>
    private static ulong ComputeSortedCanonical(ReadOnlySpan<CanonicalSchemaItem> items)
    {
        // Rejects counts whose record bytes would exceed the largest array length before
        // multiplying. Checked arithmetic guards the product as well.
        if (items.Length > Array.MaxLength / CanonicalItemByteLength)
        {
            throw new InvalidOperationException("Schema definition is too large to hash.");
        }

        int totalLength = checked(items.Length * CanonicalItemByteLength);

        byte[]? rented = null;
        Span<byte> buffer = totalLength <= StackHashBufferSize
            ? stackalloc byte[StackHashBufferSize]
            : (rented = ArrayPool<byte>.Shared.Rent(totalLength));

        try
        {
            Span<byte> span = buffer[..totalLength];
            int offset = 0;
            // Each record is the type byte, the options byte, then the name CRC and the default
            // CRC, each as 8 little-endian bytes.
            foreach (CanonicalSchemaItem item in items)
            {
                span[offset++] = (byte)item.Type;
                span[offset++] = (byte)item.Options;
                BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(offset, sizeof(ulong)), item.NameCrc);
                offset += sizeof(ulong);
                BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(offset, sizeof(ulong)), item.DefaultCrc);
                offset += sizeof(ulong);
            }

            // Only the written prefix is hashed, never unused stack or rented bytes. An empty
            // schema hashes an empty span and returns 0.
            return Crc64.Compute(span);
        }
        finally
        {
            if (rented is not null)
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
        }
    }
}
