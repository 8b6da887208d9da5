/*
 * Byte rates where no member has value 2: Disabled 0, OneSec 1, OneMinute 3.
 */
namespace LanleLia.Squid.NoisePen.Settings
{
    public enum TimeHistoryRate :byte
    {
        Disabled = 0x00,
        OneSec = 0x01,
        OneMinute = 0x03,
    };
}
