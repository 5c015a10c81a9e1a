/*
 * Pairs a SysCheckField with its value, kept as text rather than a number, and an IsReference
 * flag. All three are fixed at construction.
 */
namespace DalleVex.Om
{
    public enum SysCheckField
    {
        Level,
        Temperature,
        Frequency,
        Pressure,
        ActualLevel,
        Humidity
    }

    public class SysCheckValue
    {
        public SysCheckValue(SysCheckField field, string value, bool isReference)
        {
            Field = field;
            Value = value;
            IsReference = isReference;
        }

        public SysCheckField Field { get; }

        public string Value { get; }

        public bool IsReference { get; }
    }
}
