/*
 * Declares a module's TEDS session calls by channel: start, scan, run with command bytes, and
 * stop.
 */
namespace DalleVex.Om.PpcLib.Modules
{
    public interface ITedsDataModule
    {
        void StartTeds(int channel);

        void StopTeds();

        void TedsScan(int channel);

        void TedsRun(int channel, byte[] data);
    }
}
