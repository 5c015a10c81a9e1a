/*
 * Describes a connected power module by model, serial number and a byte channel list.
 */
namespace MicPowerModule
{
    public interface IMicPowerModuleInfo
    {
        string Model { get; }

        string SerialNumber { get; }

        byte[] ChList { get; }
    }
}
