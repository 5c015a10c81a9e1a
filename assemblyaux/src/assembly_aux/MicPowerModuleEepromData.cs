/*
 * A mutable holder for a module's EEPROM identity fields (ID, serial number, revision, three
 * dates, technician initials and device ID) plus an error text. The Errors class supplies messages
 * for programming failures. The copy constructor copies each of the nine properties; the string
 * properties end up sharing references, which is harmless because strings are immutable.
 */
using System;

namespace DalleVex.Om.PpcLib.Modules
{
    public class MicPowerModuleEepromData
    {
        public static class Errors
        {
            public const string CouldNotSetEepromData = "Could not set the module's EEPROM data.";
            public const string MultipleModulesConnected = "More than one power module is connected: connect only the one to program.";
            public const string NoModulesConnected = "No power module is connected.";
        }

        public MicPowerModuleEepromData()
        {
        }

        /// <summary>
        /// A null other throws NullReferenceException. The copy goes field by field, so any
        /// property added later must also be copied here.
        /// </summary>
        public MicPowerModuleEepromData(MicPowerModuleEepromData other)
        {
            Id = other.Id;
            SerialNumber = other.SerialNumber;
            Revision = other.Revision;
            MfgDate = other.MfgDate;
            CalDate = other.CalDate;
            AdjDate = other.AdjDate;
            TechInitials = other.TechInitials;
            DevId = other.DevId;
            ErrorString = other.ErrorString;
        }

        public int Id { get; set; }
        public string SerialNumber { get; set; }
        public string Revision { get; set; }
        public DateTime MfgDate { get; set; }
        public DateTime CalDate { get; set; }
        public DateTime AdjDate { get; set; }
        public string TechInitials { get; set; }
        public string DevId { get; set; }
        public string ErrorString { get; set; }
    }
}
