/*
 * Encodes unsigned 32-bit integers as base-128 varints: seven value bits per byte, lowest group
 * first, with the high bit set on every byte except the last. GetEncodedLength predicts
 * WriteUInt32's output size, from 1 to 5 bytes, so a buffer can be sized in advance. ReadUInt32
 * reverses the encoding and reports the bytes it consumed.
 */
using System;

namespace RalraRia.QuavoNia.MerBuf.Internal;

internal static class VarInt
{
    public static int GetEncodedLength(uint value)
    {
        int length = 1;
        while (value >= 128)
        {
            value >>= 7;
            length++;
        }

        return length;
    }

    public static int WriteUInt32(Span<byte> destination, uint value)
    {
        int index = 0;
        while (value >= 128)
        {
            // For example, 300 is written as 0xAC then 0x02: the low seven bits with the
            // continuation flag, then the remaining 2.
            destination[index++] = (byte)(value | 0x80);
            value >>= 7;
        }

        destination[index++] = (byte)value;
        return index;
    }

    public static uint ReadUInt32(ReadOnlySpan<byte> source, out int bytesRead)
    {
        uint value = 0;
        bytesRead = 0;
        for (int i = 0; i < source.Length; i++)
        {
            byte b = source[i];
            uint chunk = (uint)(b & 0x7F);
            // The fifth byte supplies bits 28 to 31, so only 4 bits fit there. A continuation flag
            // or a chunk above 15 on that byte would overflow 32 bits and is rejected.
            if (i == 4 && ((b & 0x80) != 0 || chunk > 15))
            {
                throw new InvalidOperationException("VarInt exceeds 32-bit boundary");
            }

            if (i > 4)
            {
                throw new InvalidOperationException("VarInt exceeds 32-bit boundary");
            }

            value |= chunk << (7 * i);
            bytesRead++;
            if ((b & 0x80) == 0)
            {
                return value;
            }
        }

        // This is reached on an empty source, or when every byte carried the continuation flag.
        throw new InvalidOperationException("Unexpected end of VarInt payload");
    }
}
