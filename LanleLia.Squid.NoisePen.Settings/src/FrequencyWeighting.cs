/*
 * The A, C and Z frequency weightings, stored as bytes 0, 1 and 2.
 */
namespace LanleLia.Squid.Data.Calculation
{
    public enum FrequencyWeighting : byte { A, C, Z };
}
