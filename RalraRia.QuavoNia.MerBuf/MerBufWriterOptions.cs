namespace RalraRia.QuavoNia.MerBuf;

/// <summary>
/// Describes customisation knobs used when writing <see cref="MerBufDocument"/> instances.
/// </summary>
public sealed class MerBufWriterOptions
{
    /// <summary>
    /// Gets the default options instance: compression is optional, run-length encoding is auto, and column order is preserved.
    /// </summary>
    public static MerBufWriterOptions Default { get; } = new()
    {
        PreserveColumnOrder = true,
    };

    /// <summary>
    /// Gets or initialises whether the schema section should be emitted alongside the payload.
    /// </summary>
    public bool IncludeSchemaSection { get; init; }

    /// <summary>
    /// Development-time allocation observation callback invoked after major serialization phases.
    /// </summary>
    public AllocationObserverHandler? AllocationObserver { get; init; }

    /// <summary>
    /// Gets or initialises a value indicating whether schema sections are compressed in the serialized output.
    /// When enabled, schema sections above a small byte threshold are wrapped in a compression header before being written to buffers or files.
    /// </summary>
    public bool EnableSchemaCompression { get; init; } = true;

    /// <summary>
    /// Gets or initialises a value indicating whether payload sections are compressed in the serialized output.
    /// Payload writers automatically size buffers to account for the compression header.
    /// </summary>
    public bool EnablePayloadCompression { get; init; }

    /// <summary>
    /// Gets or initialises a value indicating whether payload columns should be ordered to preserve the logical insertion order.
    /// When set to <c>false</c> columns may be reordered internally to allow run-length encoding of null-bitmap columns.
    /// </summary>
    public bool PreserveColumnOrder { get; init; } = true;

    /// <summary>
    /// Gets or initialises a value that always compresses validated schema sections when <see cref="EnableSchemaCompression"/> is enabled.
    /// </summary>
    public bool ForceSchemaCompression { get; init; }

    /// <summary>
    /// Gets or initialises a value indicating whether run-length encoding of null bitmaps should be disabled.
    /// </summary>
    public bool DisableRunLengthEncoding { get; init; }

    /// <summary>
    /// Gets or initialises a value that forces payload compression even when internal heuristics would skip it.
    /// </summary>
    public bool ForcePayloadCompression { get; init; }

    /// <summary>
    /// Gets or initialises a value indicating whether run-length encoding should always be used for eligible null bitmaps.
    /// </summary>
    public bool EnableRunLengthEncoding { get; init; }

    /// <summary>
    /// Describes the signature of allocation observation callbacks. The implementation decides whether to use the metrics.
    /// </summary>
    /// <param name="step">The logical phase name, e.g. <c>CompressPayload</c> or <c>BuildFile</c>.</param>
    /// <param name="allocatedBytes">Delta of bytes allocated by the managed heap since the previous call.</param>
    /// <param name="elapsedTicks">Stopwatch ticks elapsed since the previous call.</param>
    public delegate void AllocationObserverHandler(string step, long allocatedBytes, long elapsedTicks);
}
