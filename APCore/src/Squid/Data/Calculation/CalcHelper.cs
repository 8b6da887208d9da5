/*
 * Converts sound-level values between total energy, time-weighted averages, exposure levels and
 * dose, and parses the metric names they are stored under. Calc_TWAFromEnergy and
 * ConvertTWAToEnergy invert each other with the same integrator and elapsed time. The level
 * methods share one guard: a zero level or zero duration returns 0 instead of taking a logarithm.
 * Only the two energy methods fall back to Integrator.ISO_LAEQ for a null integrator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace LanleLia.Squid.Data.Calculation
{
    public static class CalcHelper
    {
        /// <summary>
        /// 根据Energy计算积分曲线,包住这个积分曲线函数的计算,仅供外界调用,需要传入标准时间积分器
        /// </summary>
        /// <param name="energy">能量列表</param>
        /// <param name="duration">能量列表对应的时间列表</param>
        /// <param name="integrator">积分器,为null时使用ISO_LAEQ</param>
        /// <returns>如果总持续时间不大于0或总能量不大于1则返回0,否则返回对应的积分值</returns>
        public static float Calc_TWAFromEnergy(IList<double> energy, IList<double> duration, Integrator integrator)
        {
            if (integrator == null)
            {
                integrator = Integrator.ISO_LAEQ;
            }

            // Both coefficients come from the exchange rate; Q3, for example, gives bigQ 3 and
            // littleQ 10.
            int bigQ = integrator.exchangeRate.ToBigQ();

            double littleQ = integrator.exchangeRate.ToLittleQ();

            double totalEnergy = 0;

            foreach (double energyItem in energy)
            {
                totalEnergy += energyItem;
            }

            float totalsecond = 0;
            foreach (double durationItem in duration)
            {
                float energySecond = (float)durationItem;
                totalsecond += energySecond;
            }
            
            // A total time of zero or less, or a total energy of 1 or less, returns 0. Example
            // with Q3 and criterionTime 10: energy 1000 over 10 gives 3·log2(100) ≈ 19.93 plus
            // 10·log10(1) = 0.
            if (totalsecond > 0 && totalEnergy > 1)
            {
                return (float)(bigQ * Math.Log((totalEnergy / totalsecond), 2) + littleQ * Math.Log10(totalsecond / integrator.criterionTime));
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 根据积分TWA求累积能量Energy
        /// </summary>
        /// <param name="twa"></param>
        /// <param name="thrate">累积间隔,单位是秒</param>
        /// <param name="timeIndex">累积时间索引</param>
        /// <param name="integrator"></param>
        /// <returns></returns>
        public static double ConvertTWAToEnergy(double twa, double thrate, int timeIndex, Integrator integrator)
        {
            // Zero elapsed time returns early, which keeps log10(0) out of the formula below.
            if (timeIndex == 0)
            {
                return 0;
            }

            if (integrator == null)
            {
                integrator = Integrator.ISO_LAEQ;
            }

            int bigQ = integrator.exchangeRate.ToBigQ();

            double littleQ = integrator.exchangeRate.ToLittleQ();

            // Subtracts the time term that Calc_TWAFromEnergy adds, so 2^(remainder/bigQ) times
            // the elapsed time restores the total. Example with Q3 and criterionTime 10: twa
            // 19.93, timeIndex 10 and thrate 1 give 10·100 = 1000.
            double idealizedTWA = twa - littleQ * Math.Log10((timeIndex * thrate) / integrator.criterionTime);

            return timeIndex * thrate * Math.Pow(2, (idealizedTWA / bigQ));
        }

        /// <summary>
        /// 根据指标名称判断是否是线性非激进就是频谱
        /// </summary>
        /// <param name="type"></param>
        /// <returns>true:线性类型  False:非线性类型</returns>
        public static bool IsLnType(string type)
        {
            // Averaged, peak, max, min, band, time, dose and exposure names are rejected first;
            // "LAFT3eq" ends with "eq", so it returns false.
            if (type.EndsWith("eq") || type.EndsWith("eqI") || type.StartsWith("Lavg") || type.EndsWith("eqT1") || type.EndsWith("eqT2")
                || type.EndsWith("Peak") || type.EndsWith("Max") || type.EndsWith("Min") || type.EndsWith("Hz3") || type.EndsWith("Hz")
                || type.Contains("Time") || type.Contains("Above") || type.Contains("Dose") || type.Contains("Exp")
                || type.Contains("ProjLex") || type.Contains("LEX"))
            {
                return false;
            }
            else
            {
                // A name that passes the filter counts only if it ends in a digit, so "LAF10"
                // returns true. type must be non-empty, because an empty string reaches
                // char.IsDigit with index -1.
                if (char.IsDigit(type, type.Length - 1))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// 从指标名称里获取索引值,主要是在科学计数法中使用
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static float GetLnIndex(string name)
        {
            string type;
            return GetLnIndexAndType(name, out type);
        }

        public static float GetLnIndexAndType(string name,out string type)
        {
            float index = 0;
            type = "";
            // A null or empty name gives index 0 and an empty type.
            if(name != null && name != "")
            {
                int firstNumberIndex = 0;
                for(int i = 0; i < name.Length; i++)
                {
                    if(char.IsDigit(name[i]))
                    {
                        break;
                    }
                    firstNumberIndex++;
                }
                type = name.Substring(0, firstNumberIndex);
                // Splits the name at its first digit, so "LAF90.5" gives "LAF" and 90.5. A name
                // such as "LAFT3eq", or one with no digit at all, leaves text that float.Parse
                // cannot read.
                index = float.Parse(name.Substring(firstNumberIndex), LanleLia.Extra.Converter.INTERNAL_CULTURE);
            }
            return index;
        }

        /// <summary>
        /// 根据指标类型,判断该指标下是否有需要计算的8个字段
        /// </summary>
        /// <param name="type">指标类型</param>
        /// <returns></returns>
        public static bool IsTaktMaxType(string type)
        {
            if(type == "LAFT3eq" || type == "LAFT5eq" || type == "LAIT3eq" || type == "LAIT5eq")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 获取单位时间片内对应的类型和持续时间
        /// </summary>
        /// <param name="type"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public static string GetTaktMaxTypeAndTime(string type,out int time)
        {
            // These are exactly the names that IsTaktMaxType accepts; "LAIT5eq", for example, maps
            // to "LAI" and 5. Any other name gives "" and 0.
            if(type == "LAFT3eq")
            {
                time = 3;
                return "LAF";
            }
            else if(type == "LAFT5eq")
            {
                time = 5;
                return "LAF";
            }
            else if(type == "LAIT3eq")
            {
                time = 3;
                return "LAI";
            }
            else if(type == "LAIT5eq")
            {
                time = 5;
                return "LAI";
            }
            time = 0;
            return "";
        }

        /// <summary>
        /// 根据时间长度和Leq计算声暴露量Le
        /// </summary>
        /// <param name="leq"></param>
        /// <param name="duration"></param>
        /// <returns></returns>
        public static float GetLeFromLeq(float leq,int duration)
        {
            if(leq == 0 || duration == 0)
            {
                return 0;
            }
            else
            {
                // For example, leq 80 over duration 100 gives 100. A negative duration still
                // yields NaN.
                return (float) (leq + 10 * Math.Log10(duration));
            }
        }

        /// <summary>
        /// 根据时间长度和Leq计算声暴露水平Lex或累计声暴露量LEX
        /// </summary>
        /// <param name="leq"></param>
        /// <param name="duration"></param>
        /// <returns></returns>
        public static float GetLexFromLeq(float leq,int duration ,Integrator integrator)
        {
            if (leq == 0 || duration == 0)
            {
                return 0;
            }
            else
            {
                // There is no ISO_LAEQ fallback here, so integrator must be non-null.
                double littleq = integrator.exchangeRate.ToLittleQ();
                // The float cast keeps the division from being an integer division. With Q3, leq
                // 85 over half the criterion time gives about 81.99.
                return (float)(leq + littleq * Math.Log10(duration / (float)integrator.criterionTime));
            }
        }

        /// <summary>
        /// 根据时间长度和Lavg计算TWA
        /// </summary>
        /// <param name="lavg"></param>
        /// <param name="duration"></param>
        /// <param name="integrator"></param>
        /// <returns></returns>
        public static float GetTwaFromLavg(float lavg, int duration, Integrator integrator)
        {
            return GetLexFromLeq(lavg, duration, integrator);
        }

        /// <summary>
        /// 根据时间长度和LTWA计算声暴露剂量%Dosse或工作场所暴露剂量%Dosse
        /// </summary>
        /// <param name="lavg"></param>
        /// <param name="duration"></param>
        /// <param name="integrator"></param>
        /// <returns></returns>
        public static float GetDoseFromLavg(float lavg,int duration ,Integrator integrator)
        {
            if (lavg == 0 || duration == 0)
            {
                return 0;
            }
            else
            {
                double littleq = integrator.exchangeRate.ToLittleQ();
                // A level equal to criterionLevel over the full criterion time gives 100. With Q3,
                // every 10 above criterionLevel multiplies the dose by 10.
                return (float)(100 * ((float)duration / integrator.criterionTime) * (Math.Pow(10, (lavg - integrator.criterionLevel) / littleq)));
            }
        }

        /// <summary>
        /// 根据时间长度和Leq计算规范暴露剂量Ex
        /// </summary>
        /// <param name="leq"></param>
        /// <param name="duration"></param>
        /// <param name="integrator"></param>
        /// <returns></returns>
        public static float GetExposureFromLeq(float leq,int duration, Integrator integrator)
        {
            // This formula only applies to Leq integrators; any other kind throws
            // InvalidOperationException.
            if (!(integrator.IsLeqIntegrator)) throw new InvalidOperationException("Precondition failed: integrator.IsLeqIntegrator");
            if (leq == 0 || duration == 0)
            {
                return 0;
            }
            else
            {
                // For example, leq 94 over duration 3600 gives 1, and leq 104 over the same
                // duration gives 10.
                return (float)(duration / 3600f * Math.Pow(10,(leq - 94) / 10));
            }
        }
    }

}
