using System.Collections.Generic;

namespace DalleVex.TEDS
{
    // Packs bit fields the way BitStream reads them; the last partial byte is zero-padded.
    public class BitStreamPacker
    {
        private readonly List<byte> _bytes = new List<byte>();
        private int _numBits;

        public void AddBits(int value, int numBits)
        {
            for (var i = 0; i < numBits; ++i, ++_numBits)
            {
                // A byte is added only at each 8-bit boundary, so ToArray never carries more than
                // seven padding bits.
                if (_numBits % 8 == 0)
                {
                    _bytes.Add(0);
                }
                // Bit i of value lands in the next free bit, low bits first: AddBits(5, 3) on an
                // empty packer gives one byte 0x05, with the upper five bits zero.
                _bytes[_bytes.Count - 1] |= (byte)((value >> i & 1) << (_numBits % 8));
            }
        }

        public byte[] ToArray()
        {
            return _bytes.ToArray();
        }
    }
}
