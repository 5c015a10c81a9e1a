/*
 * An immutable summary of one module: description, ID, serial number, hardware revision, version,
 * two dates, adjustment flag, initials, CRC status, signature and error message. Every value is
 * set once through the constructor.
 */
using System;

namespace DalleVex.Om.PpcLib.Modules
{
    public class ModuleDetail
    {
        /// <summary>
        /// The twelve parameters are positional, and neighbours share types (two DateTimes, two
        /// bools, several strings), so swapped arguments still compile. Named arguments avoid this.
        /// </summary>
        public ModuleDetail(string description, int id, string serialNumber, string hardwareRevision, Version version, DateTime manufactureDate,
                            DateTime adjustmentDate, bool factoryAdjusted, string techInitials, bool isCrcGood, string signature, string errorMessage)
        {
            Description = description;
            Id = id;
            SerialNumber = serialNumber;
            HardwareRevision = hardwareRevision;
            Version = version;
            ManufactureDate = manufactureDate;
            AdjustmentDate = adjustmentDate;
            FactoryAdjusted = factoryAdjusted;
            TechInitials = techInitials;
            IsCrcGood = isCrcGood;
            Signature = signature;
            ErrorMessage = errorMessage;
        }

        public string Description { get; }
        public int Id { get; }
        public string SerialNumber { get; }
        public string HardwareRevision { get; }
        public Version Version { get; }
        public DateTime ManufactureDate { get; }
        public DateTime AdjustmentDate { get; }
        public bool FactoryAdjusted { get; }
        public string TechInitials { get; }
        public bool IsCrcGood { get; }
        public string Signature { get; }
        public string ErrorMessage { get; }
    }
}
