using System.Text;

namespace DalleVex.TEDS
{
    public static class TdlHelper
    {
        // Reads numBits as characters of bitsPerChar bits; with stopAtNul the text ends at the first NUL.
        public static string BuildString(BitStream stream, int numBits, int bitsPerChar, bool stopAtNul)
        {
            var text = new StringBuilder();
            var read = 0;
            // Only whole characters are read. For example, 20 bits at 7 bits per character gives 2
            // characters.
            for (; read + bitsPerChar <= numBits; read += bitsPerChar)
            {
                text.Append((char)stream.GetBitField(bitsPerChar));
            }
            // The leftover bits (6 in that example) are still consumed, so the next field starts
            // in the right place.
            stream.GetBitField(numBits - read);
            var nul = stopAtNul ? text.ToString().IndexOf('\0') : -1;
            return nul < 0 ? text.ToString() : text.ToString(0, nul);
        }

        // Chr5: 0 = space, 1-26 = A-Z, first character lowest; 27-31 (unconfirmed) show as '?'.
        internal static string Chr5(int code, int numBits)
        {
            var text = new StringBuilder();
            // Example: code 0x41 with 10 bits. The low five bits, 1, give 'A' and the next five,
            // 2, give 'B', so the result is "AB".
            for (var i = 0; i + 5 <= numBits; i += 5)
            {
                var c = code >> i & 0x1f;
                text.Append(c == 0 ? ' ' : c <= 26 ? (char)('A' + c - 1) : '?');
            }
            // Trailing spaces, including code-0 padding, are removed. Leading ones stay.
            return text.ToString().TrimEnd();
        }
    }
}
