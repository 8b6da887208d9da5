using System;
using System.Linq;
using System.Diagnostics.Contracts;

using Squid = LanleLia.Squid.Data.Calculation;
using LanleLia.Squid;

namespace LanleLia.Data.Calculation
{
    /// <summary>
    /// Helper functions for determining what and how moving average types are.
    /// </summary>
    public static class MovingAverageHelper
    {
        /// <summary>
        /// Determine if parameters are applicable to an older moving average format.
        /// </summary>
        public static bool CompareMovingAverageLeqParam(string param1, string param2)
        {
            int ma1Period, ma2Period;
            string ma1FW, ma2FW;

            // Either parameter string failing to parse makes the pair count as different.
            if (!GetMovingAverageParams(param1, out ma1Period, out ma1FW) ||
                !GetMovingAverageParams(param2, out ma2Period, out ma2FW))
            {
                return false;
            }
            return ma1Period == ma2Period && ma1FW == ma2FW;
        }

        private static bool GetMovingAverageParams(string param, out int period, out string fw)
        {
            period = 0;
            fw = "";

            // Parameters are ';'-separated "key=value" pairs, for example "Period=300;FW=A".
            foreach (string p in param.Split(';'))
            {
                if (p.Contains("Period="))
                {
                    // Contains matches anywhere in the item, and the value is taken after the
                    // first '=', so a key like "XPeriod=" also matches.
                    if (!int.TryParse(p.Substring(p.IndexOf('=') + 1), out period))
                    {
                        return false;
                    }
                }
                if (p.Contains("FW="))
                {
                    fw = p.Substring(p.IndexOf('=') + 1);
                }
            }

            // Both a non-zero period and a weighting must be present for the string to count as a
            // moving-average parameter.
            if (fw != "" && period != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Try to determine the display name for this integrator.
        /// </summary>
        /// <param name="type">Value name as given in instrument Level field.</param>
        /// <returns></returns>
        public static string GetTypeName_Display(string type)
        {
            return GetTypeName_Display(type, null);
        }
        /// <summary>
        /// Try to determine the display name for this integrator.
        /// </summary>
        /// <param name="type">Value name as given in instrument Level field.</param>
        /// <param name="parameters">Integrator required parameters string as given in instrument Parameters field.</param>
        /// <returns></returns>
        public static string GetTypeName_Display(string type, string parameters)
        {
            string returnType = type;
            // Types other than these, and these types without parameters, come back unchanged.
            switch (type)
            {
                case "LeqT1":
                case "LeqT2":
                    if (parameters != null)
                    {
                        return GetMovingAverageLeqName(parameters);
                    }
                    break;

                case "LeqT1Max":
                case "LeqT2Max":
                    if (parameters != null)
                    {
                        return GetMovingAverageLeqName(parameters) + " Max";
                    }
                    break;
                case "LeqT1MaxTime":
                case "LeqT2MaxTime":
                    if (parameters != null)
                    {
                        returnType = GetMovingAverageLeqName(parameters) + " Max";
                        return string.Format(LanleLia.Squid.Languages.Language.LeqTMaxTime, returnType);
                    }
                    break;
            }

            return returnType;
        }
        private static string GetMovingAverageLeqName(string parameters)
        {
            // Default is 60 minutes with A weighting when the parameters give no period or
            // weighting.
            string duration = "60" + LanleLia.Squid.Languages.Language.MinuteAbridged;
            string fw = "A";
            foreach (string p in parameters.Split(';'))
            {
                if (p.Contains("Period="))
                {
                    int result;
                    if (int.TryParse(p.Substring(p.IndexOf('=') + 1), out result))
                    {
                        // Example: Period=300 gives "LAeq,5" plus the minute suffix; Period=90
                        // gives 1 minute because of integer division; Period=45 gives 45 seconds.
                        if (result >= 60) //display minutes, otherwise seconds
                        {
                            duration = (result / 60).ToString() + LanleLia.Squid.Languages.Language.MinuteAbridged;
                        }
                        else
                        {
                            duration = result.ToString() + LanleLia.Squid.Languages.Language.SecondAbridged;
                        }
                    }
                    else
                    {
                        // An unparsable period leaves no duration, so IsMovingAverageLeqType will
                        // not recognise the name unless the weighting itself ends with a unit
                        // suffix.
                        duration = "";
                    }
                }
                if (p.Contains("FW="))
                {
                    fw = p.Substring(p.IndexOf('=') + 1);
                }
            }
            // Example: FW=C and a 5-minute period give "LCeq,5" followed by the minute suffix.
            return "L" + fw + "eq," + duration;
        }

        /// <summary>
        /// Try to determine if this is a LeqT1M or LeqT2M type.
        /// </summary>
        public static bool IsMovingAverageLeqType(string name)
        {
            // The name must be a single word of at least 7 characters: 'L', weighting, "eq,", then
            // a number and a unit suffix.
            if (name.Split(' ').Length == 1 && name.Length > 6) //3 char subject + 1 letter weighting + 1 divisor + (at least 1 char + time unit char = 2 = 7 chars)
            {
                try
                {
                    // Length above 6 already keeps Substring in range; the catches guard only
                    // against unexpected input.
                    if (name[0] == 'L' && name.Substring(2, 3) == "eq,")
                    {
                        if (name.EndsWith(LanleLia.Squid.Languages.Language.MinuteAbridged) || name.EndsWith(LanleLia.Squid.Languages.Language.SecondAbridged))
                        {
                            return true;
                        }
                    }
                }
                catch (ArgumentOutOfRangeException) { }
                catch (IndexOutOfRangeException) { }
                catch (FormatException) { }
            }
            return false;
        }
        /// <summary>
        /// Try to determine if this is a LeqT1MMax or LeqT2MMax type.
        /// </summary>
        public static bool IsMovingAverageLeqMaxType(string name)
        {
            string[] components = name.Split(' ');

            if (components.Length == 2 && MovingAverageHelper.IsMovingAverageLeqType(components[0]) && components[1] == "Max")
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Try to determine if this is a LeqT1MMaxTime or LeqT2MMaxTime type.
        /// </summary>
        public static bool IsMovingAverageLeqMaxTimeType(string name)
        {
            string[] components = name.Split(' ');

            // Only the first component that looks like a moving-average name is tried; the loop
            // stops after it whether or not the formatted text matches.
            foreach (string component in components)
            {
                if (MovingAverageHelper.IsMovingAverageLeqType(component))
                {
                    if (name == string.Format(LanleLia.Squid.Languages.Language.LeqTMaxTime, component + " Max"))
                    {
                        return true;
                    }
                    break;
                }
            }
            return false;
        }
    }
}
