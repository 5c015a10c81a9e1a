/*
 * Converts the module's identity and adjustment properties to and from a fixed-size StandardEeprom
 * image. Load decodes the bytes the EEPROM returns and records whether the CRC checks. Write
 * builds a fresh zeroed image, encodes the properties at their offsets, passes it to the EEPROM
 * and then reloads, so the properties match what was stored. Save marks the data factory adjusted.
 * Clear resets the calibration and adjustment dates to the base date, empties the initials and
 * marks the data not adjusted.
 */
using System;
using System.Text;

namespace DalleVex.Om.PpcLib.Modules
{
    /// <summary>
    /// The module's identity and adjustment data in its standard EEPROM: [0..1] ID, [2..6] serial number (hex digits),
    /// [7..8] hardware revision, [9..14] manufacture, calibration and adjustment dates (days since 2000-01-01),
    /// [15..17] technician initials, [18] factory adjusted, [30..31] CRC.
    /// </summary>
    public class MicPowerSupplyModuleAdjustment
    {
        public const string CrcError = "The module's EEPROM data is corrupt (CRC error).";
        private static readonly DateTime DateBase = new DateTime(2000, 1, 1);
        private readonly StandardEeprom _eeprom;

        public MicPowerSupplyModuleAdjustment(StandardEeprom eeprom, bool load)
        {
            _eeprom = eeprom;
            // With load false, properties keep their defaults, and FactoryAdjusted and IsCrcGood
            // stay false until a Write reloads.
            if (load)
            {
                Load();
            }
        }

        public int ID { get; set; }
        public string MicPowerSerialNumber { get; set; }
        public string MicPowerSupplyHardwareRev { get; set; }
        public DateTime MicPowerManufactureDate { get; set; }
        public DateTime MicPowerCalDate { get; set; }
        public DateTime MicPowerAdjDate { get; set; }
        public string MicPowerCalTechInitials { get; set; }
        public string MicPowerDevId { get; set; }
        public bool FactoryAdjusted { get; private set; }
        public bool IsCrcGood { get; private set; }
        public string ErrorMsg => IsCrcGood ? string.Empty : CrcError;

        public void Save()
        {
            Write(true);
        }

        public void Clear()
        {
            MicPowerCalDate = MicPowerAdjDate = DateBase;
            MicPowerCalTechInitials = string.Empty;
            Write(false);
        }

        private void Load()
        {
            var data = _eeprom.Read();
            // Fields are decoded even when the CRC fails, so callers must check IsCrcGood or
            // ErrorMsg before trusting them.
            IsCrcGood = StandardEeprom.IsCrcGood(data);
            // Numbers use the platform's byte order, the same as in Write, so a write followed by
            // a load returns the same values.
            ID = BitConverter.ToUInt16(data, 0);
            MicPowerSerialNumber = Encoding.ASCII.GetString(data, 2, 5);
            MicPowerSupplyHardwareRev = Encoding.ASCII.GetString(data, 7, 2);
            // For example, a stored 366 gives 2001-01-01.
            MicPowerManufactureDate = DateBase.AddDays(BitConverter.ToUInt16(data, 9));
            MicPowerCalDate = DateBase.AddDays(BitConverter.ToUInt16(data, 11));
            MicPowerAdjDate = DateBase.AddDays(BitConverter.ToUInt16(data, 13));
            // Trailing NULs and spaces are stripped, so "AB" written as "AB " reads back as "AB".
            MicPowerCalTechInitials = Encoding.ASCII.GetString(data, 15, 3).TrimEnd('\0', ' ');
            FactoryAdjusted = data[18] == 1;
        }

        private void Write(bool factoryAdjusted)
        {
            // Bytes not set below start at zero.
            var data = new byte[StandardEeprom.Size];
            BitConverter.GetBytes((ushort)ID).CopyTo(data, 0);
            // The value is padded or cut to five characters: "123" becomes "123  " and "1234567"
            // becomes "12345". The other string fields below treat null as empty.
            Encoding.ASCII.GetBytes(MicPowerSerialNumber.PadRight(5).Substring(0, 5)).CopyTo(data, 2);
            Encoding.ASCII.GetBytes((MicPowerSupplyHardwareRev ?? string.Empty).PadRight(2).Substring(0, 2)).CopyTo(data, 7);
            // For example, 2001-01-01 is stored as 366.
            BitConverter.GetBytes((ushort)(MicPowerManufactureDate - DateBase).Days).CopyTo(data, 9);
            BitConverter.GetBytes((ushort)(MicPowerCalDate - DateBase).Days).CopyTo(data, 11);
            BitConverter.GetBytes((ushort)(MicPowerAdjDate - DateBase).Days).CopyTo(data, 13);
            Encoding.ASCII.GetBytes((MicPowerCalTechInitials ?? string.Empty).PadRight(3).Substring(0, 3)).CopyTo(data, 15);
            data[18] = (byte)(factoryAdjusted ? 1 : 0);
            _eeprom.Write(data);
            // Reloading makes IsCrcGood and FactoryAdjusted reflect the image just stored.
            Load();
        }
    }
}
