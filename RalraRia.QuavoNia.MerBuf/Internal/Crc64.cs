/*
 * Computes a 64-bit CRC, most significant bit first, using a 256-entry lookup table built once
 * when the type is first used.
 */
using System.Runtime.CompilerServices;

namespace RalraRia.QuavoNia.MerBuf.Internal;

internal static class Crc64
{
   
   private const ulong Polynomial = 0x42F0E1EBA9EA3693UL;

   private static readonly ulong[] Table = BuildTable();

   public static ulong Compute(ReadOnlySpan<byte> data, ulong seed = 0)
   {
      ulong crc = seed;
      foreach (byte current in data)
      {
           // The top byte of the running CRC XORed with the input byte selects the table entry,
           // and the CRC shifts left one byte. No reflection or final XOR is applied, so passing
           // an earlier result as seed continues that computation.
           byte index = (byte)((crc >> 56) ^ current);
           crc = Table[index] ^ (crc << 8);
      }

      return crc;
   }

   private static ulong[] BuildTable()
   {
      var table = new ulong[256];
      
       for (int i = 0; i < table.Length; i++)
       {
            // Each entry is byte i placed in the top eight bits and run through eight
            // shift-and-divide steps by the polynomial.
            ulong value = (ulong)i << 56;
            
            for (int bit = 0; bit < 8; bit++)
            {
                 value = (value << 1) ^ ((value & 0x8000000000000000UL) != 0 ? Polynomial : 0UL);
            }
            
            table[i] = value;
       }
       
       return table;
   }
}
