/*
 * Exchange-rate choices whose byte values equal their numbers: 3, 4 and 5.
 */
namespace LanleLia.Squid.Data.Calculation
{
    public enum ExchangeRate : byte { Q3 = 3, Q4 = 4, Q5 = 5 };
}
