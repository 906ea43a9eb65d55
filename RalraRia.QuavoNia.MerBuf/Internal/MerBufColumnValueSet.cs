/*
 * Pairs exported column values with an optional per-row bitmap in which false marks a null row.
 */
using System;

namespace RalraRia.QuavoNia.MerBuf.Internal;

internal readonly struct MerBufColumnValueSet
{
    public MerBufColumnValueSet(Array values, bool[]? nullBitmap)
    {
        Values = values;
        NullBitmap = nullBitmap;
    }

    public Array Values { get; }

    public bool[]? NullBitmap { get; }
}
