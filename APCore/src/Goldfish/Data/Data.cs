/*
 * Ranks measurement value names and category names for sorting: a lower rank sorts first, and
 * equal ranks fall back to string comparison. The static constructor fills the value table once
 * from fixed entries, localised aliases, projected-exposure names, and octave and third-octave
 * band names. For names not in the table, GetValueOrder adds pattern rules. CompareBoth sorts by
 * category first and then by value, rewriting third-octave value names onto their "3"-suffixed
 * table keys. RemoteInstrument and GoldfishInstrument are plain holders of an instrument's
 * identity and network details.
 */
using System;
using Telerik.Windows.Controls.GridView;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Data.Calculation;
using LanleLia.Squid.Languages;
using Telerik.Windows.Controls;
using System.Linq;
using Newtonsoft.Json;
using MathNet.Numerics.LinearAlgebra.Double;
using LanleLia.Squid.Data;

namespace LanleLia.Goldfish.Data {
    public static class SortHelper {
        //1-9 - Big Five

        //10-17 - LAeq group
        //18-19 - LCE/LZE group
        //20-29 - Peak group
        //30-39 - LAF group
        //40-49 - LAS group
        //50-59 - LAI group
        //51 - LAS 115 Max Count
        //60-69 - LAF Min group
        //70-79 - LAS Min group
        //80-89 - LAI Min group
        

        //100-109 - Calculation group

        
        private const int PROJLEX_ORDER = 120;

        //200-289 - Octave group
        private const int LN_ORDER = 150;
        /// <summary>
        /// OCTAVE_ORDER is the rank of the first octave band and also the Miscellaneous category
        /// rank, and LN_ORDER is both the Ln value rank and the Position category rank; the two
        /// tables are separate, so a shared number links nothing.
        /// </summary>
        private const int OCTAVE_ORDER = 200;

        private const int THIRD_ORDER = 300;

        //84-89 - Moving average 
        private const int MOVAVG_ORDER = 84;
        /// <summary>
        /// MOVAVGTIME_ORDER and INTEGRATOR_ORDER are both 85, and the T3/T5 average entries use
        /// INTEGRATOR_ORDER + 1 = 86, so those averages sort right after the moving-average time
        /// entries.
        /// </summary>
        private const int MOVAVGTIME_ORDER = 85;

        private const int INTEGRATOR_ORDER = 85;



        /// <summary>
        /// Maps each value name to its rank; many names share a rank, e.g. LAeq, LCeq and LZeq all
        /// rank 10 and are then ordered by name.
        /// </summary>
        private static Dictionary<String, int> valueOrder;
        /// <summary>
        /// Maps each category name to its rank; most keys are localised Language strings.
        /// </summary>
        private static Dictionary<String, int> categoryOrder;

        /// <summary>
        /// Both tables are built once, on first use of the class. Dictionary.Add throws on a
        /// duplicate key, and outside the localisation loop that throw is not caught, so every name
        /// added here must be new or the type fails to initialise.
        /// </summary>
        static SortHelper()
        {
            valueOrder = new Dictionary<String, int>(){
                //invariants
                { "Date", 1 },
                { "Time", 2 },
                { "Duration", 3 },
                { "IntegrationDuration", 4 },
                { "Overload", 5 },
                //LAeq
                { "LAeq", 10 },
                { "LCeq", 10 },
                { "LZeq", 10 },  
                { "Duration (LAeq)", 11 },
                { "Duration (LCeq)", 11 },
                { "Duration (LZeq)", 11 },  
                { "LAeqI", 15 },
                { "C-A", 16 },                
                //LE
                { "LAE", 18 },
                { "LCE", 18 },
                { "LZE", 18 },
                //Peak
                { "LAPeak", 20 },
                { "LCPeak", 20 },
                { "LZPeak", 20 },
                { "LLinPeak", 20 },
                //LF
                { "LAFMax", 30 },
                { "LCFMax", 30 },
                { "LZFMax", 30 },
                { "LAF", 30 },
                { "LCF", 30 },
                { "LZF", 30 },
                //LS
                { "LASMax", 40 },
                { "LCSMax", 40 },
                { "LZSMax", 40 },
                { "LAS", 40 },
                { "LCS", 40 },
                { "LZS", 40 },
                //LI
                { "LAIMax", 50 },
                { "LCIMax", 50 },
                { "LZIMax", 50 },
                { "LAI", 50 },
                { "LCI", 50 },
                { "LZI", 50 },
                //115 Count
                { "LASMaxTime", 51 },
                //LF
                { "LAFMin", 60 },
                { "LCFMin", 60 },
                { "LZFMin", 60 },
                //LS
                { "LASMin", 70 },
                { "LCSMin", 70 },
                { "LZSMin", 70 },
                //LI
                { "LAIMin", 80 },
                { "LCIMin", 80 },
                { "LZIMin", 80 },
                //MovAvg
                { "LeqT1", MOVAVG_ORDER },
                { "LeqT2", MOVAVG_ORDER },
                { "LeqT1Max", MOVAVG_ORDER },
                { "LeqT2Max", MOVAVG_ORDER },
                { "LeqT1MaxTime", MOVAVGTIME_ORDER },
                { "LeqT2MaxTime", MOVAVGTIME_ORDER },
                //LAIT3 and LAIT5 averages
                { "LAIT3eq", INTEGRATOR_ORDER + 1 },
                { "LAIT5eq", INTEGRATOR_ORDER + 1 },
                { "LAFT3eq", INTEGRATOR_ORDER + 1 },
                { "LAFT5eq", INTEGRATOR_ORDER + 1 },
                //calculations
                { "LASAbove115", 100 },
                
                //doses
                { "LEPd", 107 },
                { "LEX8", 107 },
                //misc

                { "Temperature", 500 },

            };

            //ensure that localisation is supported
            foreach (KeyValuePair<string, int> entry in valueOrder.ToArray())
            {
                // The loop iterates a ToArray snapshot because it adds keys to valueOrder. A
                // localised name that differs from its key is added with the same rank, and one
                // already present is skipped through the caught ArgumentException.
                string value = LanleLia.Localisation.StringManager.GetString(entry.Key);
                if (value != entry.Key)
                {
                    //try without marking it localised
                    try
                    {
                        valueOrder.Add(value, entry.Value);
                    }
                    catch (ArgumentException)
                    { }
                }
            }

            // The eleven ProjLex names get consecutive ranks 120 to 130 in the listed order, so
            // ProjLex30 (120) sorts before ProjLex1 (121); each name's localised form gets the
            // same rank.
            int projLexValue = PROJLEX_ORDER;
            foreach (string suffix in new string[] {
                    "30", "1", "2", "3", "4", "5", "6", "7", "8", "10", "12"
            })
            {
                valueOrder.Add("ProjLex" + suffix, projLexValue);
                valueOrder.Add(LanleLia.Localisation.StringManager.GetString("ProjLex" + suffix), projLexValue);
                projLexValue++;
            }

            int octaveValue = OCTAVE_ORDER;
            // Octave bands take ranks from 200 upward in the order OctaveHelper returns them. A
            // band name containing a lowercase k also registers its uppercase-K spelling at the
            // same rank, so both spellings sort alike.
            foreach (string valuename in LanleLia.Squid.Data.Calculation.OctaveHelper.GetOctaveBands_Display())
            {
                valueOrder.Add(valuename, octaveValue);
                if (valuename.Contains("k"))
                    valueOrder.Add(valuename.Replace("k", "K"), octaveValue);
                octaveValue++;
            }

            // Duration entries for the third-octave band names continue the same counter after the
            // octave bands, and NR and NC follow them.
            foreach (string valuename in LanleLia.Squid.Data.Calculation.OctaveHelper.GetThirdOctaveBands_Display())
            {
                string value = "Duration (" + valuename + ")";
                valueOrder.Add(value, octaveValue);
                if (valuename.Contains("k"))
                    valueOrder.Add(value.Replace("k", "K"), octaveValue);
                octaveValue++;
            }
            valueOrder.Add("NR", octaveValue++);
            valueOrder.Add("NC", octaveValue++);

            // Third-octave entries are the band name plus "3", ranked from 300 upward. CompareBoth
            // appends this "3" to names in the 1/3 octave category so they hit these keys instead
            // of the octave ones.
            int thirdValue = THIRD_ORDER;
            foreach (string valuename in LanleLia.Squid.Data.Calculation.OctaveHelper.GetThirdOctaveBands_Display())
            {
                valueOrder.Add(valuename + "3", thirdValue);
                if (valuename.Contains("k"))
                    valueOrder.Add(valuename.Replace("k", "K") + "3", thirdValue);
                thirdValue++;
            }
            foreach (string valuename in LanleLia.Squid.Data.Calculation.OctaveHelper.GetThirdOctaveBands_Display())
            {
                string value = "Duration (" + valuename + "3)";
                valueOrder.Add(value, thirdValue);
                if (valuename.Contains("k"))
                    valueOrder.Add(value.Replace("k", "K"), thirdValue);
                thirdValue++;
            }
            // Leq,LF and LAeq,LF rank after all third-octave entries; CompareBoth leaves names
            // ending in ",LF" without a "3" so they still match these keys.
            valueOrder.Add("Leq,LF", thirdValue++);
            valueOrder.Add("LAeq,LF", thirdValue++);

            categoryOrder = new Dictionary<string, int>() {
                { Language.General, 10 },
                
                { Language.Leq, 20 },

                { Language.Peak, 30 },

                { "SPL ("+Language.Max+")", 40 },

                { "SPL ("+Language.Min+")", 50 },

                

                //60-69 - Moving average 
                { Language.MovingAverage, 60 },

                //70-79 - Takt-maximal
                { "Takt-maximal", 70 },

                //80-89 - Leq and Integrators (SEL, Exposure, Dose)                
                { Language.Exposure, 80 },
                { Language.Dose, 90 },

                //100-109 - Calculation group
                { Language.ProjectedExposure, 100 },
                { Language.ULTExceedanceDuration, 110 },
                { Language.StatisticalLevels_Ln, PROJLEX_ORDER },

                

                //130-139 - 1/1 octave
                { Language._11Octave, 130 },
                //140-149 - 1/3 octave
                { Language._13Octave, 140 },

                //150-159 - Position
                { Language.Position, LN_ORDER  },

                { Language.Miscellaneous, OCTAVE_ORDER  },
            };
        }

        /// <summary>
        /// The checks run in a fixed order. The Ln test comes before the table lookup, so an Ln
        /// name gets 150 even if it is listed. Names starting with Lavg or TWA, or containing Dose
        /// or Exposure, go to GetIntegratedValueOrder, and moving-average names get 84 or 85.
        /// Anything unmatched ranks int.MaxValue and sorts last, ordered by name.
        /// </summary>
        private static int GetValueOrder(String name)
        {
            if (LanleLia.Squid.Data.Calculation.CalcHelper.IsLnType(name))
                return LN_ORDER;
            if (valueOrder.ContainsKey(name))
                return valueOrder[name];
            if (name == "Ln")
                return int.MaxValue;
            if (name.StartsWith("Lavg") || name.StartsWith("TWA") || name.Contains("Dose") || name.Contains("Exposure"))
                return GetIntegratedValueOrder(name);
            if (MovingAverageHelper.IsMovingAverageLeqMaxType(name) || MovingAverageHelper.IsMovingAverageLeqType(name))
                return MOVAVG_ORDER;
            if (MovingAverageHelper.IsMovingAverageLeqMaxTimeType(name))
                return MOVAVGTIME_ORDER;

            return int.MaxValue;
        }
        /// <summary>
        /// Assigns ranks 90 to 95 by prefix. A name that reached here only by containing Dose or
        /// Exposure after its start, e.g. "PeakDose" if no earlier rule matched it, fits no prefix
        /// and gets int.MaxValue.
        /// </summary>
        private static int GetIntegratedValueOrder(string name)
        {
            //integration levels
            if (name.StartsWith("Lavg"))
                return 90;
            if (name.StartsWith("TWA"))
                return 91;
            if (name.StartsWith("Dose"))
                return 92;
            if (name.StartsWith("EstDose"))
                return 93;
            if (name.StartsWith("Exposure"))
                return 94;
            if (name.StartsWith("EstExposure"))
                return 95;
            return int.MaxValue;
        }


        /// <summary>
        /// Names are compared by rank, and on a tie by string comparison, except that two Ln names
        /// go to CompareLnValues. For example, LAeq (10) against LAFMax (30) gives a negative
        /// result without comparing the text.
        /// </summary>
        public static int CompareValues(string name1, string name2)
        {
            int value1 = GetValueOrder(name1);
            int value2 = GetValueOrder(name2);

            if(value1 == value2)
            {
                if(value1 == LN_ORDER && value2 == LN_ORDER)
                    return CompareLnValues(name1, name2);
                else
                    return name1.CompareTo(name2);
            }
            else
                return value1.CompareTo(value2);
        }
        /// <summary>
        /// CalcHelper splits each Ln name into a base type and a numeric index. The base types are
        /// ranked with GetValueOrder, and for equal types the indices are compared as floats, so
        /// index 5 sorts before 10, whereas text comparison would put "10" first.
        /// </summary>
        private static int CompareLnValues(string name1, string name2)
        {
            string type1, type2;
            float index1 = CalcHelper.GetLnIndexAndType(name1, out type1);
            float index2 = CalcHelper.GetLnIndexAndType(name2, out type2);

            int typeValue1 = GetValueOrder(type1);
            int typeValue2 = GetValueOrder(type2);
            
            if (typeValue1 == typeValue2)
                return index1.CompareTo(index2);
            else
                return typeValue1.CompareTo(typeValue2);
        }

        /// <summary>
        /// A category not in the table ranks 85, which places it between Exposure (80) and Dose
        /// (90).
        /// </summary>
        private static int GetCategoryOrder(string name)
        {
            if (categoryOrder.ContainsKey(name))
                return categoryOrder[name];
            else
                return 85;
        }
        public static int CompareCategories(string name1, string name2)
        {
            int value1 = GetCategoryOrder(name1);
            int value2 = GetCategoryOrder(name2);

            if (value1 == value2)
                return name1.CompareTo(name2);
            else
                return value1.CompareTo(value2);
        }

        /// <summary>
        /// Within the 1/3 octave category the type names are rewritten before comparison so they
        /// match the keys built in the static constructor. "Duration (X)" becomes "Duration (X3)",
        /// a name ending ",LF" stays as it is, and any other name gets "3" appended. The rewrite
        /// changes only these local copies.
        /// </summary>
        public static int CompareBoth(string cat1, string type1, string cat2, string type2)
        {
            int value = CompareCategories(cat1, cat2);

            if (value == 0)
            {
                if (cat1 == Language._13Octave)
                {
                    if (type1.StartsWith("Duration") && type1.EndsWith(")"))
                        type1 = type1.Insert(type1.Length - 1, "3");
                    else if (!type1.EndsWith(",LF"))
                        type1 += "3";

                    if (type2.StartsWith("Duration") && type2.EndsWith(")"))
                        type2 = type2.Insert(type2.Length - 1, "3");
                    else if (!type2.EndsWith(",LF"))
                        type2 += "3";
                }
                return CompareValues(type1, type2);
            }
            else
                return value;
        }


        /// <summary>
        /// Adapts CompareValues to IComparer&lt;string&gt; so it can be passed to sorting APIs;
        /// CategoryComparer does the same for CompareCategories.
        /// </summary>
        public class ValueComparer : IComparer<String>
        {
            public int Compare(string x, string y)
            {
                return CompareValues(x, y);
            }
        }

        public class CategoryComparer : IComparer<String>
        {
            public int Compare(string x, string y)
            {
                return CompareCategories(x, y);
            }
        }

    }

    /// <summary>
    /// Pairs an instrument with an IP address, a port and an update time; the constructor assigns
    /// all four fields without checking them.
    /// </summary>
    public class RemoteInstrument
    {
        public GoldfishInstrument instrument;
        public string ipAddress;
        public DateTime updated;
        public int port;

        public RemoteInstrument(GoldfishInstrument instrument, string ipAddress, DateTime updated, int port)
        {
            this.instrument = instrument;
            this.ipAddress = ipAddress;
            this.updated = updated;
            this.port = port;
        }
    }

    /// <summary>
    /// ToString returns serial, so formatting an instrument as text yields its serial;
    /// Contract.Ensures states a non-null result as a Code Contracts postcondition.
    /// </summary>
    public class GoldfishInstrument
    {
        public string serial;
        public string type;
        public bool remote;
        public string cpuId;

        public GoldfishInstrument(string serial, string type, bool remote, string cpuId)
        {
            this.serial = serial;
            this.type = type;
            this.remote = remote;
            this.cpuId = cpuId;
        }

        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);
            return serial;
        }
    }
}
