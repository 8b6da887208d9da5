/*
 * Maps an ExchangeRate to the two coefficients that the level formulas use: the integer bigQ and
 * littleQ, which multiplies base-10 logarithms.
 */
using System;
namespace LanleLia.Squid.Data.Calculation
{
    public static class ExchangeRateExtensions
    {
        /// <summary>
        /// 获取大Q值
        /// </summary>
        /// <param name="exchangeRate"></param>
        /// <returns></returns>
        public static int ToBigQ(this ExchangeRate exchangeRate)
        {
            switch (exchangeRate)
            {
                case ExchangeRate.Q3:
                    return 3;
                case ExchangeRate.Q4:
                    return 4;
                case ExchangeRate.Q5:
                    return 5;
                default:
                    // Any other value is treated as Q3.
                    return 3;
            }
        }

        /// <summary>
        /// 获取小Q值,一般是3*log2(10)等价于10,和对数标准有关
        /// </summary>
        /// <param name="exchangeRate"></param>
        /// <returns></returns>
        public static double ToLittleQ(this ExchangeRate exchangeRate)
        {
            // Q3 returns exactly 10 rather than 3/log10(2) ≈ 9.97. Q4 and Q5 give about 13.29 and
            // 16.61.
            if (exchangeRate == ExchangeRate.Q3)
            {
                return 10;
            }
            else
            {
                return exchangeRate.ToBigQ() / Math.Log10(2);
            }
        }

    }
}
