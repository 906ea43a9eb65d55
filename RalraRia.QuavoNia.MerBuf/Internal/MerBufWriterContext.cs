/*
 * Carries the writer options and the row count to column marshallers, deriving two permission
 * flags from the options.
 */
namespace RalraRia.QuavoNia.MerBuf.Internal;

internal readonly struct MerBufWriterContext
{
    public MerBufWriterContext(MerBufWriterOptions options, uint rowCount)
    {
        Options = options;
        RowCount = rowCount;
    }

    public MerBufWriterOptions Options { get; }
    public uint RowCount { get; }
    /// <summary>
    /// Disabling wins: run-length encoding is allowed only when enabled and not also disabled.
    /// </summary>
    public bool AllowRunLengthEncoding => Options.EnableRunLengthEncoding && !Options.DisableRunLengthEncoding;
    public bool AllowColumnReordering => !Options.PreserveColumnOrder;
}
