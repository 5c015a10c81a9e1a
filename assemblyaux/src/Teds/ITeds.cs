using System.Collections.Generic;

namespace DalleVex.TEDS
{
    public interface ITeds
    {
        string ManufactureId { get; }

        string ManufactureName { get; }

        string ModelNumber { get; }

        string VersionLetter { get; }

        string SerialNumber { get; }

        string Sensitivity { get; }

        string TemplateId { get; }

        // Fields in storage order with readable values; null when the TEDS is empty.
        List<ITedsKeyValue> KeyValues { get; }

        string GetValue(string name);

        void Save(string filename, bool overwrite);
    }

    /// <summary>
    /// One row of KeyValues: a field name paired with its value already rendered as text, not the
    /// raw bit code.
    /// </summary>
    public interface ITedsKeyValue
    {
        string Name { get; }

        string Value { get; }
    }
}
