/*
 * Loads an IEEE 1451.4 template description from a data file into a tree of fields, then uses it
 * to decode the bits that follow the template ID. ParseFields reads one field per line as name,
 * bits, type and optional arguments. For a select field it reads "case N" blocks of nested fields
 * up to "end", recursing for each block. ParseDataBlock walks that tree through Decode, taking
 * each field's bits from the BitStream in order. It emits a formatted row for ordinary fields and
 * follows the case that matches a select's code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DalleVex.TEDS
{
    // The fields of one IEEE 1451.4 template (Teds/template{id}.txt); the file's header describes the format.
    public class TdlFile
    {
        private readonly List<Field> _fields;

        private TdlFile(List<Field> fields)
        {
            _fields = fields;
        }

        public static TdlFile LoadTdlForDevice(int templateId)
        {
            var path = TedsUtils.DataFilePath($"template{templateId}.txt");
            if (!File.Exists(path))
            {
                throw new Exception($"TEDS template {templateId} is not supported (no file {path}).");
            }
            var index = 0;
            // index is passed by ref through the recursion, so each nested call resumes at the
            // line where the previous one stopped.
            return new TdlFile(ParseFields(TedsUtils.ReadDataFile(path), ref index));
        }

        // Decodes the fields after the template ID into rows [name, readable value]; selects give no row.
        public string[,] ParseDataBlock(BitStream stream)
        {
            var rows = new List<string[]>();
            Decode(_fields, stream, rows);
            var result = new string[rows.Count, 2];
            for (var i = 0; i < rows.Count; ++i)
            {
                result[i, 0] = rows[i][0];
                result[i, 1] = rows[i][1];
            }
            return result;
        }

        private static List<Field> ParseFields(string[] lines, ref int index)
        {
            var fields = new List<Field>();
            // Stopping at "case " or "end" returns a nested call to the select that owns it. At
            // the top level such a line ends parsing, and any lines after it are not read.
            while (index < lines.Length && !lines[index].StartsWith("case ") && lines[index] != "end")
            {
                // The split keeps at most four parts, so arguments that contain spaces, such as "0
                // 0.1 mV", stay whole in parts[3].
                var parts = lines[index++].Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3 || !"select UNINT ConRes ConRelRes Enum Chr5 Date".Split(' ').Contains(parts[2]))
                {
                    throw new Exception($"Bad TEDS template line '{string.Join(" ", parts)}'.");
                }
                var field = new Field { Name = parts[0], Bits = int.Parse(parts[1]), Type = parts[2], Args = parts.Length > 3 ? parts[3] : string.Empty };
                while (field.Type == "select" && index < lines.Length && lines[index].StartsWith("case "))
                {
                    // Substring(5) drops "case ", so "case 2" selects code 2. A repeated code
                    // replaces the earlier block.
                    var value = int.Parse(lines[index++].Substring(5));
                    field.Cases[value] = ParseFields(lines, ref index);
                }
                // The index++ here consumes the "end" line. Without it, the enclosing loop would
                // stop at that line.
                if (field.Type == "select" && (index >= lines.Length || lines[index++] != "end"))
                {
                    throw new Exception($"TEDS template select {field.Name} has no end.");
                }
                fields.Add(field);
            }
            return fields;
        }

        private static void Decode(List<Field> fields, BitStream stream, List<string[]> rows)
        {
            foreach (var field in fields)
            {
                // Every field, select included, consumes its Bits. A select whose code has no case
                // emits no row and reads nothing more for that branch.
                var code = stream.GetBitField(field.Bits);
                if (field.Type != "select")
                {
                    rows.Add(new[] { field.Name, Format(field, code) });
                }
                else if (field.Cases.TryGetValue(code, out var caseFields))
                {
                    Decode(caseFields, stream, rows);
                }
            }
        }

        // All-ones codes of numbers and dates mean "not set".
        private static string Format(Field field, int code)
        {
            var args = field.Args.Split(' ');
            // For example, a 4-bit field with code 15 is not set, while a 1-bit field is never
            // treated as not set. Only Date, UNINT, ConRes and ConRelRes use this; Enum and Chr5
            // do not.
            var notSet = field.Bits > 1 && code == (1 << field.Bits) - 1;
            switch (field.Type)
            {
                case "Enum":
                    var names = field.Args.Split(',');
                    // Enum arguments are comma-separated names indexed from 0; a code past the end
                    // of the list shows as its number.
                    return code < names.Length ? names[code].Trim() : code.ToString();
                case "Chr5":
                    return TdlHelper.Chr5(code, field.Bits);
                case "Date":
                    // For example, code 31 gives 1998-02-01.
                    return notSet ? "Not set" : new DateTime(1998, 1, 1).AddDays(code).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case "UNINT":
                    // Here Args is unit text: code 5 with Args "mV" gives "5 mV", and empty Args
                    // gives "5".
                    return notSet ? "Not set" : (code + " " + field.Args).Trim();
            }
            var start = double.Parse(args[0], CultureInfo.InvariantCulture);
            var step = double.Parse(args[1], CultureInfo.InvariantCulture);
            // ConRes is linear: start 0.1, step 0.01, code 10 gives 0.2. ConRelRes is geometric
            // with ratio 1 + 2·step: start 1, step 0.5, code 3 gives 1·2³ = 8. Both need at least
            // two arguments.
            var value = field.Type == "ConRes" ? start + step * code : start * Math.Pow(1 + 2 * step, code);
            // G4 keeps four significant digits, and args[2] is an optional unit appended after a
            // space.
            return notSet ? "Not set" : (value.ToString("G4", CultureInfo.InvariantCulture) + " " + (args.Length > 2 ? args[2] : string.Empty)).Trim();
        }

        private class Field
        {
            public string Name;
            public int Bits;
            public string Type;
            public string Args;
            /// <summary>
            /// Maps a select's code to the fields decoded in that case; it is empty for other
            /// types.
            /// </summary>
            public readonly Dictionary<int, List<Field>> Cases = new Dictionary<int, List<Field>>();
        }
    }
}
