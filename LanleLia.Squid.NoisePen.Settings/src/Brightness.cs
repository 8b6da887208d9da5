/*
 * Three brightness levels stored as a byte: Low 0, Medium 1, High 2.
 */
namespace LanleLia.Squid.NoisePen.Settings
{
    public enum Brightness: byte
    {
        Low,
        Medium,
        High
    }
}
