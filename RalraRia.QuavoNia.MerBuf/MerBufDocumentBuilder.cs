/*
 * Turns one row of name-keyed values into a single-row MerBufDocument under a fixed entity schema.
 * The constructor precomputes, for each schema column, the CLR storage type and any registered
 * struct schemas. Build then walks the columns in schema order, looks up each value
 * case-insensitively, and hands it with those precomputed pieces to the value converter. Values
 * come from one AddRow call or from repeated SetColumnValue calls. Metadata set here is copied
 * into the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RalraRia.QuavoNia.MerBuf;

/// <summary>
/// Constructs MerBuf documents from row-oriented property values.
/// </summary>
public sealed class MerBufDocumentBuilder
{
    private readonly MerBufEntitySchema _schema;
    private readonly Type[] _propertyTypes;
    private readonly MerBufEntitySchema?[] _structSchemas;
    private readonly MerBufEntitySchema?[] _elementStructSchemas;
    /// <summary>
    /// Created by AddRow or by the first SetColumnValue call; keys compare case-insensitively.
    /// </summary>
    private Dictionary<string, object?>? _rowValues;
    private bool _rowAdded;
    private readonly Dictionary<string, byte[]> _metadata = new(StringComparer.OrdinalIgnoreCase);

    public MerBufDocumentBuilder(MerBufEntitySchema schema)
    {
        _schema = schema ?? throw new ArgumentNullException(nameof(schema));
        // These three arrays run in parallel with schema.Columns, and Build relies on that when it
        // reads them by column index.
        _propertyTypes = schema.Columns.Select(DeterminePropertyType).ToArray();
        _structSchemas = schema.Columns
            .Select(column => ResolveStructSchema(schema, column))
            .ToArray();
        // Filled only for array columns of Struct type, where it holds the same schema as
        // _structSchemas.
        _elementStructSchemas = schema.Columns
            .Select(column => column.IsArray && column.Type == MerBufType.Struct ? ResolveStructSchema(schema, column) : null)
            .ToArray();
    }

    public void AddRow(IReadOnlyDictionary<string, object?> values)
    {
        if (values is null)
        {
            throw new ArgumentNullException(nameof(values));
        }

        // Once any row data exists, including data from SetColumnValue, a further AddRow throws.
        if (_rowAdded)
        {
            throw new InvalidOperationException("MerBufDocumentBuilder currently supports a single row per document instance.");
        }

        _rowValues = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in values)
        {
            _rowValues[kvp.Key] = kvp.Value;
        }

        _rowAdded = true;
    }

    public void SetColumnValue(string columnName, object? value)
    {
        if (string.IsNullOrWhiteSpace(columnName))
        {
            throw new ArgumentException("Column name must be provided.", nameof(columnName));
        }

        // Adds to the existing row, including one from AddRow, and overwrites an earlier value for
        // the same name regardless of case.
        _rowValues ??= new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        _rowValues[columnName] = value;
        _rowAdded = true;
    }

    public void SetMetadata(string key, byte[]? value)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Metadata key must be provided.", nameof(key));
        }

        // A null or empty value removes the key instead of storing it.
        if (value is null || value.Length == 0)
        {
            _metadata.Remove(key);
            return;
        }

        var copy = new byte[value.Length];
        Array.Copy(value, copy, value.Length);
        _metadata[key] = copy;
    }

    public MerBufDocument Build()
    {
        if (!_rowAdded)
        {
            throw new InvalidOperationException("No rows have been added to the builder.");
        }

        var rowValues = _rowValues ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var columns = new List<MerBufColumnData>(_schema.Columns.Count);

        for (int index = 0; index < _schema.Columns.Count; index++)
        {
            var column = _schema.Columns[index];
            // A column with no supplied value gets a null rawValue, which is passed on to the
            // converter.
            rowValues.TryGetValue(column.Name, out var rawValue);
            var storage = _propertyTypes[index];
            var structSchema = _structSchemas[index];
            var elementStructSchema = _elementStructSchemas[index];
            // Only array storage types have an element type. For example, an Int32 array column
            // stored as int[] yields int.
            var elementType = storage.IsArray ? storage.GetElementType()! : null!;
            var data = MerBufEntitySerializer.MerBufValueConverter.Create(column, rawValue, storage, structSchema, elementStructSchema, elementType);
            columns.Add(data);
        }

        IReadOnlyDictionary<string, byte[]>? metadata = null;
        if (_metadata.Count > 0)
        {
            var copy = new Dictionary<string, byte[]>(_metadata.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in _metadata)
            {
                if (kvp.Value is null)
                {
                    continue;
                }

                var value = new byte[kvp.Value.Length];
                Array.Copy(kvp.Value, value, kvp.Value.Length);
                copy[kvp.Key] = value;
            }

            if (copy.Count > 0)
            {
                metadata = copy;
            }
        }

        // The version is fixed at V1 and the row count at 1, matching the single-row rule.
        return new MerBufDocument(MerBufVersion.V1, rowCount: 1, columns, metadata);
    }

    private static Type DeterminePropertyType(MerBufColumnDefinition column)
    {
        bool nullable = (column.Options & MerBufColumnOptions.Nullable) != 0;

        Type baseType = column.Type switch
        {
            MerBufType.Bool => typeof(bool),
            MerBufType.Int8 => typeof(sbyte),
            MerBufType.UInt8 => typeof(byte),
            MerBufType.Int16 => typeof(short),
            MerBufType.UInt16 => typeof(ushort),
            MerBufType.Int32 => typeof(int),
            MerBufType.UInt32 => typeof(uint),
            MerBufType.Int64 => typeof(long),
            MerBufType.UInt64 => typeof(ulong),
            MerBufType.Float32 => typeof(float),
            MerBufType.Float64 => typeof(double),
            MerBufType.Guid => typeof(Guid),
            MerBufType.Decimal => typeof(decimal),
            MerBufType.DateTime => typeof(DateTime),
            MerBufType.DateTimeOffset => typeof(DateTimeOffset),
            MerBufType.TimeSpan => typeof(TimeSpan),
            MerBufType.Int128 => typeof(Int128),
            MerBufType.UInt128 => typeof(UInt128),
            MerBufType.Enum => typeof(int),
            MerBufType.String => typeof(string),
            MerBufType.Bytes => typeof(byte[]),
            MerBufType.Struct => typeof(object),
            _ => typeof(object)
        };

        // Array columns become arrays of the base type before the nullable check, so a nullable
        // Int32 array is int[], not int?[].
        if (column.IsArray)
        {
            return baseType.MakeArrayType();
        }

        // Only value types are wrapped, so a nullable Int32 column maps to int? while a nullable
        // String column stays string.
        if (baseType.IsValueType && nullable && Nullable.GetUnderlyingType(baseType) is null)
        {
            return typeof(Nullable<>).MakeGenericType(baseType);
        }

        return baseType;
    }

    private static MerBufEntitySchema? ResolveStructSchema(MerBufEntitySchema ownerSchema, MerBufColumnDefinition column)
    {
        string? schemaName = column.StructSchemaName;

        // The column's own StructSchemaName wins. The owner schema's per-column map is consulted
        // only when that name is blank.
        if (string.IsNullOrWhiteSpace(schemaName))
        {
            ownerSchema.StructColumnSchemas.TryGetValue(column.Name, out schemaName);
        }

        if (string.IsNullOrWhiteSpace(schemaName))
        {
            return null;
        }

        // A name that is found but not registered throws. Because the constructor calls this
        // eagerly, the builder fails at construction.
        if (MerBufEntitySerializer.TryGetRegisteredSchema(schemaName, out var registered))
        {
            return registered;
        }

        throw new InvalidOperationException($"MerBuf schema '{schemaName}' referenced by column '{column.Name}' has not been registered.");
    }
}
