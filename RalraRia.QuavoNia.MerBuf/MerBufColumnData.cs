/*
 * Pairs a column definition with a marshaller that holds its values, and offers typed ways in and
 * out. Factory methods check that the definition's type, and the array flag where relevant, match
 * the supplied CLR values before choosing a fixed, variable or array marshaller. The constructor
 * is private, so the factories are the only way to build one. Getters call ExportValues and cast
 * the result to the expected array shape. They use the null bitmap, where true marks a present
 * value, to turn absent rows into null.
 */
using System;
using System.Collections.Generic;
using RalraRia.QuavoNia.MerBuf.Internal;

namespace RalraRia.QuavoNia.MerBuf;

/// <summary>
/// Represents a column definition paired with concrete column data.
/// </summary>
public sealed class MerBufColumnData
{
    /// <summary>
    /// Every member reads through this, so the definition, row count and values all come from one
    /// source.
    /// </summary>
    private readonly IMerBufColumnMarshaller _marshaller;

    private MerBufColumnData(IMerBufColumnMarshaller marshaller)
    {
        _marshaller = marshaller;
    }

    internal IMerBufColumnMarshaller Marshaller => _marshaller;

    /// <summary>
    /// Definition and RowCount are read through the marshaller on each access, not stored here.
    /// </summary>
    public MerBufColumnDefinition Definition => _marshaller.Definition;

    public uint RowCount => _marshaller.RowCount;

    /// <summary>
    /// Internal access to the exported values without the type checks that the public getters
    /// apply.
    /// </summary>
    internal MerBufColumnValueSet ExportValues()
    {
        return _marshaller.ExportValues();
    }

    public static MerBufColumnData FromFixed<T>(MerBufColumnDefinition definition, IReadOnlyList<T> values) where T : struct
    {
        ValidateFixedDefinition<T>(definition.Type);
        // Non-nullable values go in the first list slot and the nullable slot stays null;
        // FromNullableFixed does the reverse.
        return new MerBufColumnData(new MerBufFixedColumnMarshaller<T>(definition, values, null));
    }

    public static MerBufColumnData FromNullableFixed<T>(MerBufColumnDefinition definition, IReadOnlyList<T?> values) where T : struct
    {
        ValidateFixedDefinition<T>(definition.Type);
        return new MerBufColumnData(new MerBufFixedColumnMarshaller<T>(definition, null, values));
    }

    public static MerBufColumnData FromStrings(MerBufColumnDefinition definition, IReadOnlyList<string?> values)
    {
        if (definition.Type != MerBufType.String)
        {
            throw new ArgumentException($"Column '{definition.Name}' must be of type {MerBufType.String}", nameof(definition));
        }

        return new MerBufColumnData(new MerBufVariableColumnMarshaller<string>(definition, values, clonePayloads: true));
    }

    public static MerBufColumnData FromBinary(MerBufColumnDefinition definition, IReadOnlyList<byte[]?> values)
    {
        if (definition.Type != MerBufType.Bytes && definition.Type != MerBufType.Struct)
        {
            throw new ArgumentException($"Column '{definition.Name}' must be of type {MerBufType.Bytes} or {MerBufType.Struct}", nameof(definition));
        }

        return new MerBufColumnData(new MerBufVariableColumnMarshaller<byte[]>(definition, values, clonePayloads: true));
    }

    /// <summary>
    /// Runs the same check as FromBinary but passes clonePayloads false, where the public
    /// FromBinary passes true.
    /// </summary>
    internal static MerBufColumnData FromBinaryOwned(MerBufColumnDefinition definition, IReadOnlyList<byte[]?> values)
    {
        if (definition.Type != MerBufType.Bytes && definition.Type != MerBufType.Struct)
        {
            throw new ArgumentException($"Column '{definition.Name}' must be of type {MerBufType.Bytes} or {MerBufType.Struct}", nameof(definition));
        }

        return new MerBufColumnData(new MerBufVariableColumnMarshaller<byte[]>(definition, values, clonePayloads: false));
    }

    public static MerBufColumnData FromArray<T>(MerBufColumnDefinition definition, IReadOnlyList<IEnumerable<T>?> values) where T : struct
    {
        // Only the array flag is checked here; ValidateFixedDefinition below checks the element
        // type against T.
        if (!definition.IsArray)
        {
            throw new ArgumentException($"Column '{definition.Name}' is not declared as an array.", nameof(definition));
        }

        ValidateFixedDefinition<T>(definition.Type);
        return new MerBufColumnData(new MerBufFixedArrayColumnMarshaller<T>(definition, values));
    }

    public static MerBufColumnData FromArrayStrings(MerBufColumnDefinition definition, IReadOnlyList<IEnumerable<string?>?> values)
    {
        // Both conditions must hold, so a non-array String column or an array of another type is
        // rejected.
        if (!definition.IsArray || definition.Type != MerBufType.String)
        {
            throw new ArgumentException($"Column '{definition.Name}' must be an array with element type {MerBufType.String}.", nameof(definition));
        }

        return new MerBufColumnData(new MerBufStringArrayColumnMarshaller(definition, values));
    }

    public static MerBufColumnData FromArrayBinary(MerBufColumnDefinition definition, IReadOnlyList<IEnumerable<byte[]?>?> values)
    {
        if (!definition.IsArray || (definition.Type != MerBufType.Bytes && definition.Type != MerBufType.Struct))
        {
            throw new ArgumentException($"Column '{definition.Name}' must be an array with element type {MerBufType.Bytes} or {MerBufType.Struct}.", nameof(definition));
        }

        return new MerBufColumnData(new MerBufBinaryArrayColumnMarshaller(definition, values, clonePayloads: true));
    }

    internal static MerBufColumnData FromArrayBinaryOwned(MerBufColumnDefinition definition, IReadOnlyList<IEnumerable<byte[]?>?> values)
    {
        if (!definition.IsArray || (definition.Type != MerBufType.Bytes && definition.Type != MerBufType.Struct))
        {
            throw new ArgumentException($"Column '{definition.Name}' must be an array with element type {MerBufType.Bytes} or {MerBufType.Struct}.", nameof(definition));
        }

        return new MerBufColumnData(new MerBufBinaryArrayColumnMarshaller(definition, values, clonePayloads: false));
    }

    /// <summary>
    /// Succeeds only when the export is a T[] with no null bitmap, and returns that exported array
    /// without making a new one. An export that carries a bitmap throws, even if every bit is set.
    /// </summary>
    public T[] GetValues<T>() where T : unmanaged
    {
        var values = _marshaller.ExportValues();

        if (values.Values is T[] typed && values.NullBitmap is null)
        {
            return typed;
        }

        throw new InvalidOperationException($"Column '{Definition.Name}' does not contain non-nullable {typeof(T).Name} values.");
    }

    /// <summary>
    /// Always returns a new T?[]. With no bitmap every value is wrapped; otherwise a false bit
    /// yields null. For example, values {5, 7} with bitmap {true, false} give {5, null}.
    /// </summary>
    public T?[] GetNullableValues<T>() where T : struct
    {
        var values = _marshaller.ExportValues();

        if (values.Values is T[] typed)
        {
            if (values.NullBitmap is null)
            {
                var copy = new T?[typed.Length];
                for (int i = 0; i < typed.Length; i++)
                {
                    copy[i] = typed[i];
                }

                return copy;
            }

            var result = new T?[typed.Length];
            for (int i = 0; i < typed.Length; i++)
            {
                result[i] = values.NullBitmap[i] ? typed[i] : null;
            }

            return result;
        }

        throw new InvalidOperationException($"Column '{Definition.Name}' does not contain {typeof(T).Name} values.");
    }

    public string?[] GetStringValues()
    {
        var stored = _marshaller.ExportValues();

        if (stored.Values is string[] typed)
        {
            if (stored.NullBitmap is null)
            {
                // Without a bitmap the exported string array is returned as is; with one, a copy
                // is built so that masked slots become null.
                return typed;
            }

            var copy = new string?[typed.Length];
            for (int i = 0; i < typed.Length; i++)
            {
                copy[i] = stored.NullBitmap[i] ? typed[i] : null;
            }

            return copy;
        }

        throw new InvalidOperationException($"Column '{Definition.Name}' does not contain string values.");
    }

    public byte[]?[] GetBinaryValues()
    {
        var stored = _marshaller.ExportValues();

        if (stored.Values is byte[][] typed)
        {
            if (stored.NullBitmap is null)
            {
                return typed;
            }

            var copy = new byte[typed.Length][];
            for (int i = 0; i < typed.Length; i++)
            {
                // A false bit yields null. The null-forgiving operator is needed because the copy
                // is typed byte[][].
                copy[i] = stored.NullBitmap[i] ? typed[i] : null!;
            }

            return copy;
        }

        throw new InvalidOperationException($"Column '{Definition.Name}' does not contain binary values.");
    }

    public IReadOnlyList<T[]?> GetArrayValues<T>() where T : struct
    {
        var stored = _marshaller.ExportValues();

        // Requires both the array flag on the definition and an exported jagged T[][]; either
        // mismatch throws.
        if (!Definition.IsArray || stored.Values is not T[][] arrays)
        {
            throw new InvalidOperationException($"Column '{Definition.Name}' does not contain array values of {typeof(T).Name}.");
        }

        // A new outer array is built so masked rows can be set to null without changing the
        // exported array.
        var result = new T[]?[arrays.Length];

        for (int i = 0; i < arrays.Length; i++)
        {
            // A row is null only when a bitmap exists and its bit is false. Without a bitmap every
            // row's inner array is returned, and the inner arrays are not copied.
            result[i] = stored.NullBitmap is not null && !stored.NullBitmap[i] ? null : arrays[i];
        }

        return result;
    }

    public IReadOnlyList<string?[]?> GetStringArrayValues()
    {
        var stored = _marshaller.ExportValues();

        if (!Definition.IsArray || stored.Values is not string[][] arrays)
        {
            throw new InvalidOperationException($"Column '{Definition.Name}' does not contain string array values.");
        }

        var result = new string?[]?[arrays.Length];

        for (int i = 0; i < arrays.Length; i++)
        {
            result[i] = stored.NullBitmap is not null && !stored.NullBitmap[i] ? null : arrays[i];
        }

        return result;
    }

    public IReadOnlyList<byte[]?[]?> GetBinaryArrayValues()
    {
        var stored = _marshaller.ExportValues();

        if (!Definition.IsArray || stored.Values is not byte[][][] arrays)
        {
            throw new InvalidOperationException($"Column '{Definition.Name}' does not contain binary array values.");
        }

        var result = new byte[]?[]?[arrays.Length];

        for (int i = 0; i < arrays.Length; i++)
        {
            result[i] = stored.NullBitmap is not null && !stored.NullBitmap[i] ? null : arrays[i];
        }

        return result;
    }

    /// <summary>
    /// Maps T to a MerBufType and requires an exact match. The one exception is an Enum column,
    /// which accepts values of Int32, so FromFixed&lt;int&gt; works for an enum column, while any T
    /// that resolves to another type throws.
    /// </summary>
    private static void ValidateFixedDefinition<T>(MerBufType type) where T : struct
    {
        var resolved = MerBufTypeHelper.ResolveFixedType<T>();

        if (type == MerBufType.Enum && resolved == MerBufType.Int32)
        {
            return;
        }

        if (type != resolved)
        {
            throw new ArgumentException($"Definition type {type} does not match provided value type {typeof(T).Name}", nameof(type));
        }
    }
}
