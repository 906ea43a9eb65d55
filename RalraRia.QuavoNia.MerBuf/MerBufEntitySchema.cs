/*
 * Holds a named entity's column definitions, its optional prefix, and per-column array element
 * types and struct schema names. The builder reads Columns and StructColumnSchemas from it.
 */
using System;
using System.Collections.Generic;

namespace RalraRia.QuavoNia.MerBuf;

public sealed class MerBufEntitySchema
{
    public MerBufEntitySchema(
        string name,
        string? prefix,
        MerBufColumnDefinition[] columns,
        IReadOnlyDictionary<string, MerBufType> arrayElementTypes,
        IReadOnlyDictionary<string, string>? structColumnSchemas = null)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        // A blank prefix becomes null; the columns array is kept as given, not copied.
        Prefix = string.IsNullOrWhiteSpace(prefix) ? null : prefix;
        Columns = columns ?? throw new ArgumentNullException(nameof(columns));
        ArrayElementTypes = arrayElementTypes ?? throw new ArgumentNullException(nameof(arrayElementTypes));
        // Defaults to an empty map, so lookups need no null check.
        StructColumnSchemas = structColumnSchemas ?? new Dictionary<string, string>(0);
    }

    public string Name { get; }

    public string? Prefix { get; }

    public IReadOnlyList<MerBufColumnDefinition> Columns { get; }

    public IReadOnlyDictionary<string, MerBufType> ArrayElementTypes { get; }

    public IReadOnlyDictionary<string, string> StructColumnSchemas { get; }
}
