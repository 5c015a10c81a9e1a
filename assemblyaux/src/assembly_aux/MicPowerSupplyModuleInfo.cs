/*
 * An immutable description of one connected power module, built from its serial number, variant
 * and channel list. It fulfils IMicPowerModuleInfo by deriving Model from the variant.
 */
using MicPowerModule;

namespace DalleVex.Om.PpcLib.Modules
{
    public class MicPowerSupplyModuleInfo : IMicPowerModuleInfo
    {
        public MicPowerSupplyModuleInfo(string serialNumber, PowerSupplyVariant variant, byte[] chList)
        {
            SerialNumber = serialNumber;
            Variant = variant;
            ChList = chList;
        }

        public string SerialNumber { get; }

        public PowerSupplyVariant Variant { get; }

        /// <summary>
        /// The array is stored as passed, so later changes the caller makes to it show through
        /// here.
        /// </summary>
        public byte[] ChList { get; }

        public string Model
        {
            get
            {
                // Each listed variant has its own model text; any variant not listed falls through
                // to "Type 12BF".
                switch (Variant)
                {
                    case PowerSupplyVariant.Bnc1X:
                        return "Type 12BA";
                    case PowerSupplyVariant.Bnc4X:
                        return "Type 12BB";
                    case PowerSupplyVariant.Lemo1X:
                        return "Type 12BC";
                    case PowerSupplyVariant.Lemo4X:
                        return "Type 12BD";
                    case PowerSupplyVariant.Bnc2X:
                        return "Type 12BE";
                    default:
                        return "Type 12BF";
                }
            }
        }
    }
}
