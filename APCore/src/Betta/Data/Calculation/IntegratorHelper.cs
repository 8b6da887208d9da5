/*
 * Builds Integrator settings objects from four external encodings: a comma-separated key=value
 * string, a file chunk, a log string split on colons and spaces, and a pair of fixed-width
 * two-digit code strings. Each text factory starts from an Integrator created with
 * Integrator.ISO_LAEQ and overwrites only the fields its input supplies, so anything absent or
 * unrecognised keeps that default. The log-string and code-string paths pass the filled object to
 * Integrator.CheckPredefinedIntegrators before returning it. The file-chunk path uses the full
 * constructor instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LanleLia.Goldfish.Stream;
using LanleLia.Squid.Data.Calculation;
using ExchangeRate = LanleLia.Squid.Data.Calculation.ExchangeRate;
using TimeWeighting = LanleLia.Squid.Data.Calculation.TimeWeighting;
using FrequencyWeighting = LanleLia.Squid.Data.Calculation.FrequencyWeighting;
using LanleLia.Extra;

namespace LanleLia.Betta.Data.Calculation
{
    public static class IntegratorHelper
    {
        #region Create from MapX

        /// From MapX
        /// <summary>
        /// Constructor for an Integration detail from a string pulled from platform.
        /// </summary>
        /// e.g. ER=Q3,T=80,TW=Fast,N=IntNameFast,FW=A,CT=3600
        /// <param name="parameterData">String containing Integrator details from the platform</param>
        ///
        public static Integrator FromDBParamData(string parameterData)
        {
            // Null or empty input returns this default object unchanged, so callers always get an
            // Integrator.
            var intData = new Integrator(Integrator.ISO_LAEQ);
            if (parameterData == null || parameterData.Length == 0)
                return intData;

            string[] intResults = parameterData.Split(',');
            // Unknown keys are skipped, and a key repeated later in the string overwrites the
            // earlier value. Parse and enum errors are not caught here and reach the caller.
            foreach (string item in intResults)
            {
                // Remove(0, n) strips the prefix, so "T=80" becomes "80" and then 80f. A "TW="
                // item never matches the "T=" test, because its second character differs.
                if (item.StartsWith("ER="))
                    intData.exchangeRate = (ExchangeRate)Enum.Parse(typeof(ExchangeRate), item.Remove(0, 3));
                else if (item.StartsWith("T="))
                    intData.threshold = Single.Parse(item.Remove(0, 2), CultureInfo.InvariantCulture);
                else if (item.StartsWith("TW="))
                    intData.timeWeighting = (TimeWeighting)Enum.Parse(typeof(TimeWeighting), item.Remove(0, 3));
                else if (item.StartsWith("N="))
                    intData.name = item.Remove(0, 2).Trim();
                else if (item.StartsWith("FW="))
                    intData.freqWeighting = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), item.Remove(0, 3));
                else if (item.StartsWith("CT="))
                    intData.criterionTime = Int32.Parse(item.Remove(0, 3), CultureInfo.InvariantCulture);
                else if (item.StartsWith("CL="))
                    intData.criterionLevel = Single.Parse(item.Remove(0, 3), CultureInfo.InvariantCulture);
            }

            return intData;
        }

        #endregion Create from MapX

        #region Create from File chunk

        /// From File Chunk
        /// <summary>
        /// Constructor for an Integration detail from an Uplink filechunk.
        /// </summary>
        /// <param name="intChunk">Integration filechunk</param>
        public static Integrator FromFileChunk(IntUserA intChunk)
        {
            // The chunk's exchange rate, time weighting and frequency weighting are cast straight
            // to the enums, so their numeric values must line up with the enum members. Only the
            // name is trimmed.
            return new Integrator(intChunk.name.Trim(),
                          (ExchangeRate)intChunk.exchangeRate,
                          (TimeWeighting)intChunk.timeWeighting,
                          intChunk.threshold,
                          intChunk.criterionLevel,
                          (int)intChunk.criterionTime,
                          (FrequencyWeighting)intChunk.freqWeighting);
        }

        #endregion Create from File chunk

        #region Create from dBLink String

        /// <summary>
        /// Create from dBLink String - "80 : 28800 : 0 : 6dB : threshold : Q=3(H) : Fast"
        /// </summary>
        /// Settings string read from dBLink Log file.
        /// <param name="settings">String containing Criterion level, time, threshold, exchange rate, time weighting</param>
        public static Integrator FromdBLink(string settings)
        {
            // Only FormatException and ArgumentException are caught below. A malformed number or
            // an unknown time weighting name therefore yields a plain ISO_LAEQ integrator without
            // the predefined check.
            try
            {
                var integrator = new Integrator(Integrator.ISO_LAEQ);
                // Splitting on both ':' and ' ' with empty entries removed turns "80 : 28800 : 0 :
                // 6dB : threshold : Q=3(H) : Fast" into seven tokens. Indices 3 and 4 are never
                // read.
                string[] data = settings.Split(new char[] { ':', ' '}, StringSplitOptions.RemoveEmptyEntries);

                // Positions are fixed: 0 is the criterion level, 1 the criterion time and 2 the
                // threshold. They are parsed with the internal culture rather than the machine
                // culture.
                integrator.criterionLevel = float.Parse(data[0], Converter.INTERNAL_CULTURE);
                integrator.criterionTime = Int32.Parse(data[1], Converter.INTERNAL_CULTURE);
                integrator.threshold = Single.Parse(data[2], Converter.INTERNAL_CULTURE);

                // Only the text before '(' is kept, so "Q=3(H)" gives "Q=3". A value matching none
                // of the three forms leaves the default exchange rate.
                string exchangeRate = data[5].Split('(')[0];
                if (exchangeRate == @"Q=3" || exchangeRate == "Q3")
                    integrator.exchangeRate = ExchangeRate.Q3;
                else if (exchangeRate == "Q=4" || exchangeRate == "Q4")
                    integrator.exchangeRate = ExchangeRate.Q4;
                else if (exchangeRate == "Q=5" || exchangeRate == "Q5")
                    integrator.exchangeRate = ExchangeRate.Q5;

                // Brackets are removed so that "(Fast)" and "Fast" both parse. The result must
                // match a TimeWeighting member exactly, since this Enum.Parse overload is
                // case-sensitive.
                string timeWeighting = data[6].Replace("(", "").Replace(")", "");
                integrator.timeWeighting = (TimeWeighting)Enum.Parse(typeof(TimeWeighting), timeWeighting);
                // This runs only after every field above is set, so it sees the final values.
                Integrator.CheckPredefinedIntegrators(integrator);
                return integrator;
            }
            catch (FormatException)
            {}
            catch (ArgumentException)
            {}
            return new Integrator(Integrator.ISO_LAEQ);
        }

        #endregion Create from dBLink String

        #region Create from RC110

        /// <summary>
        /// From RC110... pass in the two individual settings
        /// </summary>
        /// <param name="settings1">Setting from TEN_MIN_STORED_DEF</param>
        /// <param name="settings2">Setting from TEN_MIN_VARIABLE_DEF</param>
        public static Integrator FromRC110(string settings1, string settings2)
        {
            // Each setting is a fixed two-character code read by position: settings1 holds
            // criterion time, then level; settings2 holds threshold, time weighting, then exchange
            // rate. Shorter strings make Substring throw.
            var criterionTime = settings1.Substring(0, 2);
            var criterionLevel = settings1.Substring(2, 2);
            var threshold = settings2.Substring(0, 2);
            var timeWeighting = settings2.Substring(2, 2);
            var exchangeRate = settings2.Substring(4, 2);
            var integrator = new Integrator(Integrator.ISO_LAEQ);
            // A code outside a switch's cases assigns nothing, leaving that field at its ISO_LAEQ
            // default.
            switch (criterionTime)
            {
                case "01":
                    // Values are in seconds, e.g. 28800 s is 8 hours.
                    integrator.criterionTime = 28800; //Day
                    break;

                case "02":
                    integrator.criterionTime = 43200; //12 Hours
                    break;

                case "03":
                    integrator.criterionTime = 57600; //16 Hours
                    break;

                case "04":
                    integrator.criterionTime = 64800; //18 Hours
                    break;
            }
            switch (criterionLevel)
            {
                case "01":
                    integrator.criterionLevel = 80;
                    break;

                case "02":
                    integrator.criterionLevel = 85;
                    break;

                case "03":
                    integrator.criterionLevel = 87;
                    break;

                case "04":
                    integrator.criterionLevel = 90;
                    break;

                case "05":
                    integrator.criterionLevel = 95;
                    break;
            }
            switch (threshold)
            {
                case "01":
                    integrator.threshold = 0;
                    break;

                case "02":
                    integrator.threshold = 80;
                    break;

                case "03":
                    integrator.threshold = 85;
                    break;

                case "04":
                    integrator.threshold = 90;
                    break;
            }
            // Only None and Slow can be set from this code; any other code keeps the default
            // weighting.
            switch (timeWeighting)
            {
                case "01":
                    integrator.timeWeighting = TimeWeighting.None;
                    break;

                case "02":
                    integrator.timeWeighting = TimeWeighting.Slow;
                    break;
            }
            // For settings2 "020203", this yields threshold 80, Slow weighting and Q5.
            switch (exchangeRate)
            {
                case "01":
                    integrator.exchangeRate = ExchangeRate.Q3;
                    break;

                case "02":
                    integrator.exchangeRate = ExchangeRate.Q4;
                    break;

                case "03":
                    integrator.exchangeRate = ExchangeRate.Q5;
                    break;
            }
            // As in FromdBLink, the check runs once, after all codes are applied.
            Integrator.CheckPredefinedIntegrators(integrator);
            return integrator;
        }

        #endregion Create from RC110
    }
}
