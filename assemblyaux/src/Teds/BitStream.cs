using System;
using System.Linq;

namespace DalleVex.TEDS
{
    // Bit fields read LSB first: bytes in order, each from bit 0 up.
    public class BitStream
    {
        private readonly byte[] _bytes;

        public BitStream(byte[] bytes)
        {
            _bytes = bytes;
        }

        // Index and Count are in bits.
        public int Index { get; private set; }

        public int Count => _bytes.Length * 8;

        public int GetBitField(int numBits)
        {
            // The check comes before any bit is read, so Index does not move when the data is too
            // short.
            if (Index + numBits > Count)
            {
                throw new Exception($"TEDS data ends before bit {Index + numBits} (it has {Count} bits).");
            }
            var value = 0;
            for (var i = 0; i < numBits; ++i, ++Index)
            {
                // Bit Index%8 of byte Index/8 becomes bit i. Example: byte 0x05 read as 3 bits
                // gives 5.
                value |= (_bytes[Index / 8] >> (Index % 8) & 1) << i;
            }
            return value;
        }

        // A new, longer stream at the same Index.
        public BitStream AddBytes(byte[] bytes)
        {
            // This stream is left unchanged.
            return new BitStream(_bytes.Concat(bytes).ToArray()) { Index = Index };
        }
    }
}
