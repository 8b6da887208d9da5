/*
 * Setting status codes in a ushort: 0xFFFF current, 0xFFFE factory, 0x0000 obsolete.
 */
namespace LanleLia.Squid.NoisePen.Settings
{
    public enum SettingStatus : ushort
    {
        Current   = 0xFFFF,
        Obsolete  = 0x0000,
        Factory   = 0xFFFE
    }
}
