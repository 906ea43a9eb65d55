/*
 * Holds a version, a row count, the columns and string-keyed metadata, and checks at construction
 * that every column has exactly the document's row count. Metadata is deep-copied with ordinal
 * keys, while a columns array passed in is kept as the same instance.
 */
using System;
using System.Collections.Generic;

namespace RalraRia.QuavoNia.MerBuf;

/// <summary>
/// Represents the complete contents of a MerBuf blob including metadata and columns.
/// </summary>
public sealed class MerBufDocument
{
    private readonly MerBufColumnData[] _columns;
    private readonly Dictionary<string, byte[]> _metadata;

    public MerBufDocument(MerBufVersion version, uint rowCount, IReadOnlyList<MerBufColumnData> columns, IReadOnlyDictionary<string, byte[]>? metadata = null)
    {
        Version = version;
        RowCount = rowCount;
        // An array argument is stored directly, so later writes to that array change the document;
        // other lists are copied.
        _columns = columns is MerBufColumnData[] array ? array : CopyColumns(columns);
        _metadata = metadata is null ? new Dictionary<string, byte[]>(StringComparer.Ordinal) : CloneMetadata(metadata);
        ValidateRowCounts();
    }

    public MerBufVersion Version { get; }

    public uint RowCount { get; }

    public IReadOnlyList<MerBufColumnData> Columns => _columns;

    public IReadOnlyDictionary<string, byte[]> Metadata => _metadata;

    /// <summary>
    /// Stores the value without copying it, unlike the constructor's metadata cloning.
    /// </summary>
    internal void SetMetadata(string key, byte[] value)
    {
        _metadata[key] = value;
    }

    private void ValidateRowCounts()
    {
        foreach (var column in _columns)
        {
            // For example, a column with 3 rows in a document whose RowCount is 2 throws here.
            if (column.RowCount != RowCount)
            {
                throw new InvalidOperationException($"Column '{column.Definition.Name}' contains {column.RowCount} rows but the document specifies {RowCount}.");
            }
        }
    }

    private static MerBufColumnData[] CopyColumns(IReadOnlyList<MerBufColumnData> columns)
    {
        var array = new MerBufColumnData[columns.Count];
        for (int i = 0; i < columns.Count; i++)
        {
            array[i] = columns[i];
        }

        return array;
    }

    private static Dictionary<string, byte[]> CloneMetadata(IReadOnlyDictionary<string, byte[]> metadata)
    {
        var copy = new Dictionary<string, byte[]>(metadata.Count, StringComparer.Ordinal);
        foreach (var kvp in metadata)
        {
            // Each value gets its own array, so changes the caller makes to its arrays do not
            // reach the document.
            var value = new byte[kvp.Value.Length];
            Array.Copy(kvp.Value, value, kvp.Value.Length);
            copy[kvp.Key] = value;
        }

        return copy;
    }
}
