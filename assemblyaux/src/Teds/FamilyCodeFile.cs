using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DalleVex.TEDS
{
    // How to read one 1-Wire family's TEDS (Teds/family{code}.txt), and the page 0 bytes read:
    // byte 0 a checksum, bytes 1-8 the Basic TEDS.
    public class FamilyCodeFile
    {
        private readonly Queue<byte[]> _commands = new Queue<byte[]>();
        private readonly List<byte> _data = new List<byte>();

        public string Device { get; private set; }

        public int Pages { get; private set; }

        public int PageSize { get; private set; }

        public bool IsComplete { get; private set; }

        // Page 0's checksum byte followed by page 0 after the Basic TEDS.
        public byte[] GetBytes => _data.Take(1).Concat(_data.Skip(9)).ToArray();

        /// <summary>
        /// Throws when the family file is absent. Device, Pages and PageSize must each appear, or
        /// the [0] index or int.Parse throws. When a key repeats, the first line wins.
        /// </summary>
        public static FamilyCodeFile LoadFamilyCodeForDevice(int familyCode)
        {
            var path = TedsUtils.DataFilePath($"family{familyCode}.txt");
            if (!File.Exists(path))
            {
                throw new Exception($"TEDS memory of 1-Wire family {familyCode} is not supported (no file {path}).");
            }
            // A value is only the text between the first and second '='; anything after a second
            // '=' is dropped.
            var lines = TedsUtils.ReadDataFile(path).Select(l => l.Split('=')).ToArray();
            string[] Values(string key) => lines.Where(p => p[0].Trim() == key).Select(p => p[1].Trim()).ToArray();
            var family = new FamilyCodeFile
            {
                Device = Values("Device")[0],
                Pages = int.Parse(Values("Pages")[0]),
                PageSize = int.Parse(Values("PageSize")[0])
            };
            // Read lines keep their file order. Each becomes one command of space-separated hex
            // bytes, and commands go out in that order.
            foreach (var read in Values("Read"))
            {
                family._commands.Enqueue(read.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => byte.Parse(b, NumberStyles.HexNumber)).ToArray());
            }
            return family;
        }

        // The next 1-Wire command, or null with IsComplete set when none is left.
        public byte[] NexCommand()
        {
            // IsComplete becomes true only on the call that finds the queue empty, not when the
            // last command is handed out.
            IsComplete = _commands.Count == 0;
            return IsComplete ? null : _commands.Dequeue();
        }

        // The bytes that the last command read.
        public void LoadData(byte[] data)
        {
            // Replies append, so _data is every reply joined in command order. Byte 0 is the
            // checksum only if the first reply starts with it.
            _data.AddRange(data);
        }

        // Bytes 1-8: IEEE 1.0 widths 14/15/5/6/24, else legacy 12/16/5/6/24.
        public BasicTeds GetBasicTeds(bool ieee)
        {
            var names = new[] { TedsUtils.TedsManfId, TedsUtils.TedsModelNumber, TedsUtils.TedsVersionLetter, TedsUtils.TedsVersionNumber, TedsUtils.TedsSerialNumber };
            var widths = ieee ? new[] { 14, 15, 5, 6, 24 } : new[] { 12, 16, 5, 6, 24 };
            // Byte 0, the checksum, is skipped. The IEEE widths sum to 64 bits, exactly bytes 1-8.
            // The legacy widths sum to 63, so the last bit of byte 8 is never read.
            var stream = new BitStream(_data.Skip(1).Take(8).ToArray());
            var teds = new BasicTeds();
            for (var i = 0; i < names.Length; ++i)
            {
                teds.Add(names[i], stream.GetBitField(widths[i]));
            }
            return teds;
        }
    }
}
