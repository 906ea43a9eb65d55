/*
 * Contract for one column's marshaller: it reports the column's definition, row count and
 * category, builds a span and exports values.
 */
namespace RalraRia.QuavoNia.MerBuf.Internal;

internal enum MerBufColumnCategory
{
    FixedWithoutDefault = 0,
    FixedWithDefault = 1,
    Variable = 2
}

internal interface IMerBufColumnMarshaller
{
    MerBufColumnDefinition Definition { get; }

    uint RowCount { get; }

    MerBufColumnCategory Category { get; }

    ColumnSpan BuildSpan(MerBufWriterContext context);

    MerBufColumnValueSet ExportValues();
}
