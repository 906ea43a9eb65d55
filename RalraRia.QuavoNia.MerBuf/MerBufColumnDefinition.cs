/*
 * Validates and normalizes one column's name, type and flags. The Array and HasDefault option bits
 * are kept in step with the isArray argument and the default bytes. The normalized values then
 * feed a canonical schema item built once in the constructor.
 */
using System;

namespace RalraRia.QuavoNia.MerBuf;

/// <summary>
/// Describes a single column contained in a MerBuf file.
/// </summary>
public sealed class MerBufColumnDefinition
{
    public MerBufColumnDefinition(string name, MerBufType type, MerBufColumnOptions options = MerBufColumnOptions.None, ReadOnlySpan<byte> defaultValue = default, bool isArray = false, string? structSchemaName = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Column name must be provided", nameof(name));
        }

        if (type == MerBufType.None)
        {
            throw new ArgumentException("Column type must be a concrete MerBuf value type.", nameof(type));
        }

        if (type == MerBufType.Array)
        {
            throw new ArgumentException("Array columns must specify their element type instead of MerBufType.Array.", nameof(type));
        }

        // The isArray argument overrides the Array option bit, clearing it when false and setting
        // it when true. As a result, IsArray below, which is read from Options, always agrees with
        // isArray.
        if (!isArray && (options & MerBufColumnOptions.Array) != 0)
        {
            options &= ~MerBufColumnOptions.Array;
        }

        if (isArray)
        {
            options |= MerBufColumnOptions.Array;
        }

        if (structSchemaName is not null && type != MerBufType.Struct)
        {
            throw new ArgumentException($"Column '{name}' specifies struct schema '{structSchemaName}' but is not of type {MerBufType.Struct}.", nameof(structSchemaName));
        }

        Name = name;
        Type = type;
        Options = NormalizeOptions(options, defaultValue);
        // The default bytes are copied, so later changes to the caller's buffer do not reach the
        // definition.
        DefaultValue = defaultValue.IsEmpty ? Array.Empty<byte>() : defaultValue.ToArray();
        IsArray = (Options & MerBufColumnOptions.Array) != 0;
        StructSchemaName = structSchemaName;

        // Built from the name, type, normalized options and default bytes; StructSchemaName does
        // not enter it.
        CanonicalSchemaItem = MerBufSchemaHash.CreateItem(Name, Type, Options, DefaultValue);
    }

    public string Name { get; }

    public MerBufType Type { get; }

    public MerBufColumnOptions Options { get; }

    public byte[] DefaultValue { get; }

    public bool HasDefault => (Options & MerBufColumnOptions.HasDefault) != 0 && DefaultValue.Length != 0;

    public bool IsArray { get; }

    public string? StructSchemaName { get; }

    internal MerBufSchemaHash.CanonicalSchemaItem CanonicalSchemaItem { get; }

    private static MerBufColumnOptions NormalizeOptions(MerBufColumnOptions options, ReadOnlySpan<byte> defaultValue)
    {
        // HasDefault is set exactly when default bytes are given. For example, a one-byte default
        // sets it, and an empty span clears a flag the caller supplied.
        if (!defaultValue.IsEmpty)
        {
            options |= MerBufColumnOptions.HasDefault;
        }
        else
        {
            options &= ~MerBufColumnOptions.HasDefault;
        }

        return options;
    }
}
