/*
 * Six firmware upload states, int values 0 to 5 in declared order.
 */
namespace LanleLia.Squid.NoisePen.Settings
{
    public enum UploadFirmwareState
    {
        Bootloader,
        StartUpload,
        PrepareNextBlock,
        TotalSize,
        SendBlock,
        Limbo
    }
}
