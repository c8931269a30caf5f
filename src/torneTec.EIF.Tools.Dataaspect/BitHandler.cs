/*
 * Converts between numbers and the bytes that hold them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace torneTec.EIF.Tools.Dataaspect
{
    /// <summary>
    /// Converts between numbers and their bytes: BitCount bits taken BitOffset bits above the byte at ByteOffset.
    /// </summary>
    public static class BitHandler
    {
        [System.Flags]
        public enum Flags
        {
            endian_little = 0x01,
            endian_big = 0x02,
            sign_unsigned = 0x04,
            sign_signed = 0x08,
        }

        private static UInt64 Mask(UInt64 Value, UInt32 BitCount)
        {
            // With 64 or more bits the value is kept as it is, because in C# a shift of 64 on a
            // 64-bit value shifts by 0.
            return 64 <= BitCount ? Value : Value & ((1UL << (Int32)BitCount) - 1);
        }

        public static UInt64 ConvertValueU(IList<Byte> Data, UInt32 ByteOffset, UInt32 BitOffset, UInt32 BitCount, Flags Flags)
        {
            // Takes as many bytes as the offset plus count need: BitOffset 4 and BitCount 12 take
            // 2 bytes. Unless big endian is set, the bytes are reversed so the last one is folded
            // in first as the most significant, e.g. 34 12 gives 0x1234.
            List<Byte> Bytes = Data.Skip((Int32)ByteOffset).Take((Int32)((BitOffset + BitCount + 7) / 8)).ToList();
            if (0 == (Flags & Flags.endian_big))
            {
                Bytes.Reverse();
            }
            UInt64 Value = Bytes.Aggregate(0UL, (Sum, Item) => (Sum << 8) | Item);
            return Mask(Value >> (Int32)BitOffset, BitCount);
        }

        public static Int64 ConvertValueS(IList<Byte> Data, UInt32 ByteOffset, UInt32 BitOffset, UInt32 BitCount, Flags Flags)
        {
            UInt64 Value = ConvertValueU(Data, ByteOffset, BitOffset, BitCount, Flags);
            // Sign-extends when the top bit of the field is set: 8 bits reading 0xFF give -1.
            if (0 < BitCount && BitCount < 64 && 0 != ((Value >> (Int32)(BitCount - 1)) & 1))
            {
                Value |= UInt64.MaxValue << (Int32)BitCount;
            }
            return (Int64)Value;
        }

        public static List<Byte> ConvertValueU(UInt64 Value, UInt32 ByteOffset, UInt32 BitOffset, UInt32 BitCount, Flags Flags)
        {
            // Skips ByteOffset * 8 + BitOffset low bits of the value, then writes BitCount bits
            // into (BitCount + 7) / 8 bytes, lowest byte first. For example 0x1234 with 16 bits
            // gives 34 12, or 12 34 with big endian.
            UInt64 Bits = Mask(Value >> (Int32)(ByteOffset * 8 + BitOffset), BitCount);
            List<Byte> Bytes = Enumerable.Range(0, (Int32)((BitCount + 7) / 8)).Select(o => (Byte)(Bits >> (8 * o))).ToList();
            if (0 != (Flags & Flags.endian_big))
            {
                Bytes.Reverse();
            }
            return Bytes;
        }
    }
}
