/*
 * Stores a TEDS as an ordered list of name/value/raw triples. Add(int) keeps numeric Basic TEDS
 * fields and shows the version letter as Chr5 text; Add(string) keeps template text. Lookups
 * return the first field with a given name, so a repeated name only ever reports its first entry.
 * The named properties read fields through LookupVariable or GetValue. ManufactureName loads its
 * table from a data file once per process. KeyValues, GetTabularData and Save all expose the
 * fields in storage order.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DalleVex.TEDS
{
    // The fields of a TEDS in storage order: Basic TEDS fields (raw numbers) and template fields (readable text).
    public class BasicTeds : ITeds
    {
        /// <summary>
        /// Shared by every instance and filled on the first ManufactureName read; it is never
        /// reloaded afterwards.
        /// </summary>
        private static Dictionary<string, string> _manufacturers;
        private readonly List<TedsKeyValue> _fields = new List<TedsKeyValue>();

        public string ManufactureId => LookupVariable(TedsUtils.TedsManfId) ?? string.Empty;

        // The name from Teds/manufacturers.txt, else the ID; empty without a TEDS.
        public string ManufactureName
        {
            get
            {
                if (_manufacturers == null)
                {
                    var path = TedsUtils.DataFilePath("manufacturers.txt");
                    // Each line splits on '=' into ID and name. A line without '=' fails at p[1],
                    // and a repeated ID makes ToDictionary throw. A missing file gives an empty
                    // table, so every name then falls back to the ID.
                    _manufacturers = File.Exists(path)
                        ? TedsUtils.ReadDataFile(path).Select(l => l.Split('=')).ToDictionary(p => p[0].Trim(), p => p[1].Trim())
                        : new Dictionary<string, string>();
                }
                return _manufacturers.TryGetValue(ManufactureId, out var name) ? name : ManufactureId;
            }
        }

        public string ModelNumber => LookupVariable(TedsUtils.TedsModelNumber) ?? string.Empty;

        public string VersionLetter => GetValue(TedsUtils.TedsVersionLetter) ?? string.Empty;

        public string SerialNumber => LookupVariable(TedsUtils.TedsSerialNumber) ?? string.Empty;

        public string Sensitivity => GetValue("Sensitivity") ?? string.Empty;

        public string TemplateId => LookupVariable(TedsUtils.TedsTemplateId) ?? string.Empty;

        /// <summary>
        /// Returns null rather than an empty list when no field was added, and a new list on every
        /// call.
        /// </summary>
        public List<ITedsKeyValue> KeyValues => _fields.Count == 0 ? null : _fields.Cast<ITedsKeyValue>().ToList();

        // A raw number: a Basic TEDS field or the template ID.
        public void Add(string name, int value)
        {
            var raw = value.ToString(CultureInfo.InvariantCulture);
            // For example, Add(VersionLetter, 3) stores Value "C" (Chr5 of code 3 over 5 bits) and
            // Raw "3". Every other numeric field stores the same decimal text in both.
            _fields.Add(new TedsKeyValue(name, name == TedsUtils.TedsVersionLetter ? TdlHelper.Chr5(value, 5) : raw, raw));
        }

        // Readable text: a template field.
        public void Add(string name, string value)
        {
            _fields.Add(new TedsKeyValue(name, value, value));
        }

        // The raw number as text for Basic TEDS fields (the text for template fields); null if absent.
        public string LookupVariable(string name)
        {
            // Raw and Value differ only for VersionLetter: this returns "3" where GetValue returns
            // "C", which is why the VersionLetter property uses GetValue.
            return _fields.FirstOrDefault(f => f.Name == name)?.Raw;
        }

        public string GetValue(string name)
        {
            return _fields.FirstOrDefault(f => f.Name == name)?.Value;
        }

        public object[,] GetTabularData()
        {
            var data = new object[_fields.Count, 2];
            for (var i = 0; i < _fields.Count; ++i)
            {
                data[i, 0] = _fields[i].Name;
                data[i, 1] = _fields[i].Value;
            }
            return data;
        }

        // CSV, one "Name,Value" line per field.
        public void Save(string filename, bool overwrite)
        {
            if (!overwrite && File.Exists(filename))
            {
                throw new IOException($"The file {filename} already exists.");
            }
            // With overwrite false, an existing file raises IOException before anything is
            // written; otherwise the file is replaced.
            File.WriteAllLines(filename, _fields.Select(f => Csv(f.Name) + "," + Csv(f.Value)));
        }

        private static string Csv(string text)
        {
            // For example, 1,5 mV becomes "1,5 mV" in quotes, and a"b becomes "a""b". Text without
            // a comma, quote or line feed is left bare.
            return text.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        private class TedsKeyValue : ITedsKeyValue
        {
            public TedsKeyValue(string name, string value, string raw)
            {
                Name = name;
                Value = value;
                Raw = raw;
            }

            public string Name { get; }

            public string Value { get; }

            public string Raw { get; }
        }
    }
}
