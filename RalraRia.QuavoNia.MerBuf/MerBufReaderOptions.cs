using RalraRia.QuavoNia.MerBuf.Internal;

namespace RalraRia.QuavoNia.MerBuf;

/// <summary>
/// Describes customisation knobs used when reading <see cref="MerBufDocument"/> instances.
/// </summary>
public sealed class MerBufReaderOptions
{
    /// <summary>
    /// One mebibyte is 1,048,576 bytes. For example, 128L * Mib is 134,217,728 bytes. Because it is
    /// a long, the limits are computed in 64-bit arithmetic and never overflow int.
    /// </summary>
    private const long Mib = 1024L * 1024L;

    /// <summary>Default maximum accepted stored physical section length: 128 MiB.</summary>
    public const long DefaultUntrustedMaxStoredSectionLength = 128L * Mib;

    /// <summary>Default maximum accepted decoded logical section length: 256 MiB.</summary>
    public const long DefaultUntrustedMaxDecodedSectionLength = 256L * Mib;

    /// <summary>Default maximum accepted compression ratio for compressed metadata, schema, or payload sections.</summary>
    public const double DefaultUntrustedMaxCompressionRatio = 32.0;

    /// <summary>Default maximum accepted decoded payload length for untrusted calls: 256 MiB.</summary>
    public const long DefaultUntrustedMaxDecodedPayloadLength = 256L * Mib;

    /// <summary>Default maximum accepted stored payload length for untrusted calls: 128 MiB.</summary>
    public const long DefaultUntrustedMaxPayloadLength = 128L * Mib;

    /// <summary>Default maximum accepted column count for untrusted calls.</summary>
    public const uint DefaultUntrustedMaxColumnCount = 1024;

    /// <summary>Default maximum accepted row count for untrusted calls.</summary>
    public const uint DefaultUntrustedMaxRowCount = 1_000_000;

    /// <summary>Default maximum accepted row count for service-call payloads.</summary>
    public const uint DefaultServiceCallMaxRowCount = 1;

    /// <summary>Default maximum accepted metadata entry count for untrusted calls.</summary>
    public const uint DefaultUntrustedMaxMetadataEntryCount = 256;

    /// <summary>Default maximum accepted metadata key length for untrusted calls: 1 KiB.</summary>
    public const long DefaultUntrustedMaxMetadataKeyLength = 1024L;

    /// <summary>Default maximum accepted total metadata key length for untrusted calls: 64 KiB.</summary>
    public const long DefaultUntrustedMaxMetadataTotalKeyLength = 64L * 1024L;

    /// <summary>Default maximum accepted metadata value length for untrusted calls: 8 MiB.</summary>
    public const long DefaultUntrustedMaxMetadataValueLength = 8L * Mib;

    /// <summary>Default maximum accepted total metadata value length for untrusted calls: 32 MiB.</summary>
    public const long DefaultUntrustedMaxMetadataTotalValueLength = 32L * Mib;

    /// <summary>Gets the default options instance with all validation toggles enabled.</summary>
    public static MerBufReaderOptions Default { get; } = new();

    /// <summary>
    /// Gets client-side options intended for byte arrays from application integration boundaries.
    /// Internal service boundaries should override these limits explicitly when appropriate.
    /// </summary>
    public static MerBufReaderOptions UntrustedClientDefault { get; } =
        CreateUntrustedClient(
            maxPayloadLength: DefaultUntrustedMaxPayloadLength,
            maxDecodedPayloadLength: DefaultUntrustedMaxDecodedPayloadLength,
            maxStoredSectionLength: DefaultUntrustedMaxStoredSectionLength,
            maxDecodedSectionLength: DefaultUntrustedMaxDecodedSectionLength,
            maxCompressionRatio: DefaultUntrustedMaxCompressionRatio,
            maxColumnCount: DefaultUntrustedMaxColumnCount,
            maxRowCount: DefaultUntrustedMaxRowCount,
            maxMetadataEntryCount: DefaultUntrustedMaxMetadataEntryCount,
            maxMetadataKeyLength: DefaultUntrustedMaxMetadataKeyLength,
            maxMetadataTotalKeyLength: DefaultUntrustedMaxMetadataTotalKeyLength,
            maxMetadataValueLength: DefaultUntrustedMaxMetadataValueLength,
            maxMetadataTotalValueLength: DefaultUntrustedMaxMetadataTotalValueLength);

    /// <summary>
    /// Gets client-side options intended for bounded service-call payloads.
    /// </summary>
    public static MerBufReaderOptions ServiceCallClientDefault { get; } =
        CreateUntrustedClient(
            maxPayloadLength: DefaultUntrustedMaxPayloadLength,
            maxDecodedPayloadLength: DefaultUntrustedMaxDecodedPayloadLength,
            maxStoredSectionLength: DefaultUntrustedMaxStoredSectionLength,
            maxDecodedSectionLength: DefaultUntrustedMaxDecodedSectionLength,
            maxCompressionRatio: DefaultUntrustedMaxCompressionRatio,
            maxColumnCount: DefaultUntrustedMaxColumnCount,
            maxRowCount: DefaultServiceCallMaxRowCount,
            maxMetadataEntryCount: DefaultUntrustedMaxMetadataEntryCount,
            maxMetadataKeyLength: DefaultUntrustedMaxMetadataKeyLength,
            maxMetadataTotalKeyLength: DefaultUntrustedMaxMetadataTotalKeyLength,
            maxMetadataValueLength: DefaultUntrustedMaxMetadataValueLength,
            maxMetadataTotalValueLength: DefaultUntrustedMaxMetadataTotalValueLength);

    /// <summary>Creates explicit options for bytes received from untrusted client integrations.
    /// Untrusted bytearrays, like customer data or partner channel data, are bytearrays that were not
    /// written by you in trusted logic based on your own control network and data</summary>
    public static MerBufReaderOptions CreateUntrustedClient(
        long? maxPayloadLength = DefaultUntrustedMaxPayloadLength,
        long? maxDecodedPayloadLength = DefaultUntrustedMaxDecodedPayloadLength,
        long? maxStoredSectionLength = DefaultUntrustedMaxStoredSectionLength,
        long? maxDecodedSectionLength = DefaultUntrustedMaxDecodedSectionLength,
        double? maxCompressionRatio = DefaultUntrustedMaxCompressionRatio,
        uint? maxColumnCount = DefaultUntrustedMaxColumnCount,
        uint? maxRowCount = DefaultUntrustedMaxRowCount,
        uint? maxMetadataEntryCount = DefaultUntrustedMaxMetadataEntryCount,
        long? maxMetadataKeyLength = DefaultUntrustedMaxMetadataKeyLength,
        long? maxMetadataTotalKeyLength = DefaultUntrustedMaxMetadataTotalKeyLength,
        long? maxMetadataValueLength = DefaultUntrustedMaxMetadataValueLength,
        long? maxMetadataTotalValueLength = DefaultUntrustedMaxMetadataTotalValueLength)
    {
        // Every limit is copied as given, so a null argument leaves that property null, which the
        // property docs describe as no limit for that check. ValidateSchemaHash and
        // ValidateLengths are not parameters and keep their true defaults. UntrustedClientDefault
        // and ServiceCallClientDefault differ only in MaxRowCount: 1,000,000 rows against 1 row.
        // Default sets none of these limits, so every Max property stays null there. As a worked
        // ratio, a compressed section stored in 4 KiB may decode to at most 128 KiB (4 KiB * 32)
        // under the default ratio. Stored and decoded section limits are separate, at 128 MiB and
        // 256 MiB. Metadata limits apply per key or value (1 KiB and 8 MiB) and in total (64 KiB
        // and 32 MiB).
        return new MerBufReaderOptions
        {
            MaxPayloadLength = maxPayloadLength,
            MaxDecodedPayloadLength = maxDecodedPayloadLength,
            MaxStoredSectionLength = maxStoredSectionLength,
            MaxDecodedSectionLength = maxDecodedSectionLength,
            MaxCompressionRatio = maxCompressionRatio,
            MaxColumnCount = maxColumnCount,
            MaxRowCount = maxRowCount,
            MaxMetadataEntryCount = maxMetadataEntryCount,
            MaxMetadataKeyLength = maxMetadataKeyLength,
            MaxMetadataTotalKeyLength = maxMetadataTotalKeyLength,
            MaxMetadataValueLength = maxMetadataValueLength,
            MaxMetadataTotalValueLength = maxMetadataTotalValueLength,
        };
    }

    /// <summary>
    /// Gets or initialises whether the schema hash is validated while reading column data.
    /// </summary>
    public bool ValidateSchemaHash { get; init; } = true;

    /// <summary>
    /// Gets or initialises whether length prefixes and column block sizes are validated while reading.
    /// </summary>
    public bool ValidateLengths { get; init; } = true;

    /// <summary>
    /// Gets or initialises an optional maximum accepted stored payload length in bytes.
    /// When set, payload readers reject stored payloads that exceed the supplied limit before allocating buffers.
    /// </summary>
    public long? MaxPayloadLength { get; init; }

    /// <summary>
    /// Gets or initialises an optional maximum accepted decoded payload length in bytes.
    /// When set, compressed payload readers reject oversized decoded output before growing the output buffer.
    /// </summary>
    public long? MaxDecodedPayloadLength { get; init; }

    /// <summary>
    /// Gets or initialises an optional maximum accepted stored physical section length in bytes.
    /// This applies to schema, payload-header, column-block, and metadata sections after cloning the file.
    /// </summary>
    public long? MaxStoredSectionLength { get; init; }

    /// <summary>
    /// Gets or initialises an optional maximum accepted decoded logical section length in bytes.
    /// This applies before or during decompression so untrusted stored bytes cannot force large allocations.
    /// </summary>
    public long? MaxDecodedSectionLength { get; init; }

    /// <summary>
    /// Gets or initialises an optional maximum decoded-to-stored byte ratio for compressed sections.
    /// For example, a value of <c>32</c> rejects a compressed section whose decoded length would be more than 32 times its stored length.
    /// This complements <see cref="MaxDecodedSectionLength"/> with a defence against compression bombs.
    /// </summary>
    public double? MaxCompressionRatio { get; init; }

    /// <summary>
    /// Gets or initialises an optional maximum accepted column count.
    /// When set, readers reject files whose declared column count exceeds the supplied limit before allocating per-column buffers.
    /// </summary>
    public uint? MaxColumnCount { get; init; }

    /// <summary>
    /// Gets or initialises an optional maximum accepted row count.
    /// When set, readers reject files whose declared row count exceeds the supplied limit before allocating per-column buffers.
    /// </summary>
    public uint? MaxRowCount { get; init; }

    /// <summary>
    /// Gets or initialises an optional maximum accepted metadata entry count.
    /// When set, metadata parsing rejects stored counts above the limit before application code receives the metadata.
    /// </summary>
    public uint? MaxMetadataEntryCount { get; init; }

    /// <summary>
    /// Gets or initialises an optional maximum accepted metadata key length.
    /// </summary>
    public long? MaxMetadataKeyLength { get; init; }

    /// <summary>
    /// Gets or initialises an optional maximum accepted total metadata key length.
    /// </summary>
    public long? MaxMetadataTotalKeyLength { get; init; }

    /// <summary>
    /// Gets or initialises an optional maximum accepted metadata value length.
    /// </summary>
    public long? MaxMetadataValueLength { get; init; }

    /// <summary>
    /// Gets or initialises an optional maximum accepted total metadata value length.
    /// </summary>
    public long? MaxMetadataTotalValueLength { get; init; }
}
