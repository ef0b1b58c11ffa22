/*
 * Declares the updater's three operations: startup state, detection and update.
 */
namespace AirTTLB1Updater
{
    public interface IFirmwareUpdater
    {
        void SetStartupState();
        void DetectTheDevice();
        void StartFirmwareUpdate();
    }
}
