/*
 * Immutable description of one encoded column. It carries the definition and category, plus either
 * a byte array or a deferred copy delegate that fills a caller-supplied span. It also records
 * whether the column is omitted, whether it uses run-length encoding, its uncompressed length and
 * whether its array is pooled.
 */
namespace RalraRia.QuavoNia.MerBuf.Internal;

internal readonly struct ColumnSpan
{
    public ColumnSpan(MerBufColumnDefinition definition, MerBufColumnCategory category, byte[] data, bool isOmitted,
        bool useRunLengthEncoding, int uncompressedLength, bool isPooled = false, int dataLength = -1,
        Action<Span<byte>>? copyAction = null)
    {
        Definition = definition;
        Category = category;
        Data = data;
        CopyAction = copyAction;
        IsOmitted = isOmitted;
        UseRunLengthEncoding = useRunLengthEncoding;
        UncompressedLength = uncompressedLength;
        IsPooled = isPooled;
        // A negative dataLength, which is the default -1, means the whole array is used, or 0 when
        // data is null. Pass an explicit length when the array is longer than its content.
        DataLength = dataLength >= 0 ? dataLength : (data?.Length ?? 0);
    }

    public MerBufColumnDefinition Definition { get; }

    public MerBufColumnCategory Category { get; }

    public byte[] Data { get; }

    public Action<Span<byte>>? CopyAction { get; }

    public int DataLength { get; }

    public bool IsOmitted { get; }

    public bool UseRunLengthEncoding { get; }

    public int UncompressedLength { get; }

    public bool IsPooled { get; }

    /// <summary>
    /// An omitted column reports zero length and an empty span, whatever Data holds.
    /// </summary>
    public int EffectiveLength => IsOmitted ? 0 : DataLength;

    public ReadOnlySpan<byte> AsReadOnlySpan()
        => IsOmitted || Data is null || DataLength == 0 ? ReadOnlySpan<byte>.Empty : new ReadOnlySpan<byte>(Data, 0, DataLength);
}
