/*
 * Holds the settings used to integrate sound level meter readings: exchange rate, time and
 * frequency weighting, threshold, criterion level and time, and an ultimate alert level. A fixed
 * set of predefined instances serves as the catalogue that name lookups, sorting and matching all
 * consult. Equality compares measurement values only, ignoring the name and the ultimate level,
 * while a nested comparer also requires the same shown name. Settings round-trip through a
 * comma-separated "key=value" string, and text helpers build labels that the static lookups can
 * parse back into an integrator.
 */
using LanleLia.Squid.Languages;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Diagnostics.Contracts;

namespace LanleLia.Squid.Data.Calculation
{
    /// <summary>
    /// This class handles the integration settings for SLM measurements
    /// </summary>
    [Serializable]
    public class Integrator : IComparable<Integrator>, IEquatable<Integrator>
    {

        //######################################################
        // Parameters
        //######################################################

        #region Parameters

        /// <summary>
        /// Name of the integrator, "Unknown" for a custom one
        /// </summary>
        public string name;

        /// <summary>
        /// "Q = 3", "Q = 4", ou "Q = 5"
        /// </summary>
        public ExchangeRate exchangeRate;

        /// <summary>
        /// Slow, Fast, None
        /// </summary>
        public TimeWeighting timeWeighting;

        /// <summary>
        /// La calcule seulement quand L est superieur ou egal au seuil. 0 si aucun seuil
        /// </summary>
        public float threshold;

        /// <summary>
        /// Criterion level in dB
        /// </summary>
        public float criterionLevel;

        /// <summary>
        /// Criterion time in seconds
        /// </summary>
        public int criterionTime;

        /// <summary>
        /// Frequency Weighting. "A", "C", "Z"
        /// </summary>
        public FrequencyWeighting freqWeighting;

        /// <summary>
        /// Ultimate level for Ultimate Alert, 115dB par default
        /// </summary>
        public int ultLevel;

        /// <summary>
        /// the friendly name shown in the UI
        /// </summary>
        public string FriendlyName
        {
            // The literal "Unknown" is the stored marker for a custom integrator, so it is
            // replaced by the localized custom label; any other name, including null, is returned
            // as stored.
            get
            {
                if (this.name == "Unknown")
                {
                    return Language.Custom;
                }
                else
                {
                    return this.name; 
                }
            }
        }

        /// <summary>
        /// String that represents the exchange rate as BigQ convention
        /// </summary>
        public string ExchangeRateFriendlyName
        {
            get
            {
                // Renders the exchange rate through the ToBigQ extension followed by " dB" for
                // display.
                return this.exchangeRate.ToBigQ() + " dB";
            }
        }

        /// <summary>
        /// returns the threshold as string "None" or 85dB
        /// </summary>
        public string ThresholdString
        {
            get
            {
                // A threshold of exactly 0 means no threshold; any other value, including a
                // negative one, is printed with the current culture's number format.
                if (this.threshold == 0)
                {
                    return Language.None;
                }
                else
                {
                    return this.threshold + " dB";
                }
            }
        }

        public int CriterionTimeHours
        {
            get
            {
                // Integer division truncates: 28800 s gives 8 and 5400 s gives 1, so partial hours
                // are dropped.
                return this.criterionTime / 3600;
            }
        }

        /// <summary>
        /// Every integrator built here gets an ultimate level of 115; the predefined MSHA entries
        /// override it to 105 through an object initializer.
        /// </summary>
        public Integrator(string name, ExchangeRate excRate, TimeWeighting timeWeighting, float threshold,
            float critLevel, int critTime, FrequencyWeighting freqWeighting)
        {
            this.name = name;
            this.exchangeRate = excRate;
            this.timeWeighting = timeWeighting;
            this.threshold = threshold;
            this.criterionLevel = critLevel;
            this.criterionTime = critTime;
            this.freqWeighting = freqWeighting;
            this.ultLevel = 115;
        }

        public Integrator(string name, string excRate, string timeWeighting, float threshold,
            float critLevel, int critTime, string freqWeighting)
        {
            this.name = name;
            // Enum.Parse is case-sensitive here and throws on a name that is not a member, so the
            // string values must be exact enum names.
            this.exchangeRate = (ExchangeRate)System.Enum.Parse(typeof(ExchangeRate), excRate);
            this.timeWeighting = (TimeWeighting)System.Enum.Parse(typeof(TimeWeighting), timeWeighting);
            this.threshold = threshold;
            this.criterionLevel = critLevel;
            this.criterionTime = critTime;
            this.freqWeighting = (FrequencyWeighting)System.Enum.Parse(typeof(FrequencyWeighting), freqWeighting);
            ultLevel = 115;
        }

        /// <summary>
        /// Copies all eight fields, the name and ultimate level included, so the copy can be
        /// changed without touching a shared predefined instance.
        /// </summary>
        public Integrator(Integrator i)
        {
            this.name = i.name;
            this.exchangeRate = i.exchangeRate;
            this.timeWeighting = i.timeWeighting;
            this.threshold = i.threshold;
            this.criterionLevel = i.criterionLevel;
            this.criterionTime = i.criterionTime;
            this.freqWeighting = i.freqWeighting;
            this.ultLevel = i.ultLevel;
        }

        /// <summary>
        /// Checks if a pre-defined integrator was associated (completely) or partially ([Integrator.name == "Unknown"] || [Integrator.name == "Custom"] || [Integrator.name == Language.Custom])
        /// </summary>
        /// <param name="result"></param>
        /// <returns>true if successful</returns>
        public static bool CheckPredefinedIntegrators(Integrator result)
        {
            // The first pass requires matching values and the same shown name, so an integrator
            // that is already predefined returns true unchanged.
            var c = new CompleteEqualityComparer();

            foreach (var integrator in PREDEFINED_INTEGRATORS)
            {
                if (c.Equals(integrator, result))
                    return true;
            }

            // Only an unnamed or custom-labelled integrator may take a predefined name by values
            // alone. The first value match in array order wins: a custom Q5, Slow, 80/90 dB, 8 h,
            // A-weighted set becomes "OSHA HC", never "MSHA HC", because value equality ignores
            // the ultimate level.
            if (String.IsNullOrEmpty(result.name) || result.name == "Unknown" || result.name == "Custom" || result.name == Language.Custom)
            {
                foreach (var integrator in PREDEFINED_INTEGRATORS)
                {
                    if (result.Equals(integrator))
                    {
                        result.name = integrator.name;
                        return true;
                    }
                }
            }

            // When the name is empty or belongs to a predefined entry whose values did not match,
            // it is reset to "Unknown" so the shown name cannot claim a predefined setup it does
            // not have; the argument itself is modified.
            if (String.IsNullOrEmpty(result.name) || PREDEFINED_INTEGRATORS.Any(x => x.name == result.name))
            {
                result.name = "Unknown";
            }
            return false;
        }

        #endregion Parameters

        //######################################################
        // Serialization
        //######################################################

        public string ToDBParamData()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("N=");
            sb.Append(this.name);

            sb.Append(",ER=");
            // Enums are written by member name and numbers with the invariant culture, so the
            // decimal separator is always "." and FromDBParamData can parse the string back. The
            // ultimate level is not written. Example for OSHA HC: "N=OSHA
            // HC,ER=Q5,T=80,TW=Slow,CT=28800,CL=90,FW=A".
            sb.Append(this.exchangeRate);

            sb.Append(",T=");
            sb.Append(this.threshold.ToString(CultureInfo.InvariantCulture));

            sb.Append(",TW=");
            sb.Append(this.timeWeighting);

            sb.Append(",CT=");
            sb.Append(this.criterionTime.ToString(CultureInfo.InvariantCulture));

            sb.Append(",CL=");
            sb.Append(this.criterionLevel.ToString(CultureInfo.InvariantCulture));

            sb.Append(",FW=");
            sb.Append(this.freqWeighting.ToString());

            return sb.ToString();
        }

        public static Integrator FromDBParamData(string parameterData)
        {
            // Starts from a copy of ISO LAeq, so any key absent from the string, and the ultimate
            // level, keep those defaults; null or empty input returns that copy as is.
            Integrator result = new Integrator(ISO_LAEQ);

            if (parameterData == null || parameterData.Length == 0)
                return result;

            // Each part is matched by prefix and unknown prefixes are skipped. "TW=" does not
            // match "T=" because the third character differs, so the order of the checks does not
            // matter.
            string[] splitParam = parameterData.Split(new char[]{','});

            foreach (var valuePart in splitParam)
            {
                if (valuePart.StartsWith("ER="))
                {
                    // An unknown enum name or a malformed number throws from Enum.Parse,
                    // float.Parse or int.Parse rather than falling back to the default.
                    result.exchangeRate = (ExchangeRate)System.Enum.Parse(typeof(ExchangeRate), valuePart.Remove(0, 3));
                }
                else if (valuePart.StartsWith("T="))
                {
                    result.threshold = float.Parse(valuePart.Remove(0, 2), CultureInfo.InvariantCulture);
                }
                else if (valuePart.StartsWith("TW="))
                {
                    result.timeWeighting = (TimeWeighting)System.Enum.Parse(typeof(TimeWeighting), valuePart.Remove(0, 3));
                }
                else if (valuePart.StartsWith("N="))
                {
                    // Only the name is trimmed; the other values are parsed as they stand after
                    // the prefix.
                    result.name = valuePart.Remove(0, 2).Trim();
                }
                else if (valuePart.StartsWith("FW="))
                {
                    result.freqWeighting = (FrequencyWeighting)System.Enum.Parse(typeof(FrequencyWeighting), valuePart.Remove(0, 3));
                }
                else if (valuePart.StartsWith("CT="))
                {
                    result.criterionTime = int.Parse(valuePart.Remove(0, 3), CultureInfo.InvariantCulture);
                }
                else if (valuePart.StartsWith("CL="))
                {
                    result.criterionLevel = float.Parse(valuePart.Remove(0, 3), CultureInfo.InvariantCulture);
                }
            }

            return result;
        }

        //######################################################
        // Accessor Methods
        //######################################################

        #region Accessor Methods

        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);

            // Returns the stored name, not FriendlyName, so a custom integrator prints as
            // "Unknown".
            string result = this.name;
            
            return result;
        }

        /// <summary>
        /// Returns if the integrator being used is Leq or Lavg
        /// </summary>
        public bool IsLeqIntegrator
        {
            get
            {
                // Relies on the exchange rate's member name containing "3" (Q3) together with no
                // time weighting; ACGIH uses Q3 but Slow weighting, so it counts as Lavg.
                return this.exchangeRate.ToString().Contains("3") && this.timeWeighting == TimeWeighting.None;            
            }
        }

        /// <summary>
        /// Returns if the integrator being used is Lavg or value calculation (e.g. Echantillonnage Monitoring and not "Leq/Min")
        /// </summary>
        public bool IsLavgIntegrator
        {
            get
            {
                // Every integrator that is not Leq counts as Lavg, so exactly one of these two
                // properties is true.
                return !this.IsLeqIntegrator;
            }
        }

        /// <summary>
        /// Exchange Rate - Speed = Fast - A-Weighted - No Threshold, Threshold = 0 dB Q=3dB, Criterion Time = 28800s (8hours), Criterion Level = 85
        /// </summary>
        public string AbridgedParam
        {
            get
            {
                var sb = "";

                // Any exchange rate other than Q4 or Q5 is labelled as Q=3dB.
                switch (this.exchangeRate)
                {
                    case ExchangeRate.Q4:
                        sb += "Q=4dB, ";
                        break;
                    case ExchangeRate.Q5:
                        sb += "Q=5dB, ";
                        break;
                    case ExchangeRate.Q3:
                    default:
                        sb += "Q=3dB, ";
                        break;
                }

                sb += Language.CriterionLevelAbridged;
                // "F0" rounds the level to a whole number. For OSHA HC the text reads the Q=5dB
                // part, then the criterion label with "90dB", "8" plus the hour label, the
                // threshold label with "80dB", the localized Slow text, and the formatted
                // frequency weighting.
                sb += " " + this.criterionLevel.ToString("F0") + "dB ";
                sb += CriterionTimeHours + Language.HourAbridged + ", ";


                if (this.threshold > 0)
                {
                    sb += Language.ThresholdAbridged + " ";
                    sb += this.threshold.ToString("F0") + "dB, ";
                }
                else
                {
                    sb += Language.NoThresholdAbridged + ", ";
                }

                // With no time weighting nothing is appended here, so the frequency weighting part
                // follows directly after the threshold part.
                switch (this.timeWeighting)
                {
                    case TimeWeighting.Fast:
                        sb += Language.Fast + ", ";
                        break;
                    case TimeWeighting.Slow:
                        sb += Language.Slow + ", ";
                        break;
                }
                sb += String.Format(Language.XFreqWeightingAbridged, this.freqWeighting.ToString());

                return sb;
            }
        }

        /// <summary>
        /// Looks at the FreqWeighting and finds the associated "Lxeq" parameter
        /// </summary>
        public string LeqTypeString
        {
            get
            {
                if (IsLeqIntegrator)
                {
                    // "A" is preset so a weighting outside A, C and Z still yields "LAeq".
                    string addition = "A";
                    switch (this.freqWeighting)
                    {
                        case FrequencyWeighting.A:
                            addition = "A";
                            break;
                        case FrequencyWeighting.C:
                            addition = "C";
                            break;
                        case FrequencyWeighting.Z:
                            addition = "Z";
                            break;
                    }
                    return "L" + addition + "eq";
                }
                // The friendly name in parentheses is what GetIntegratorByTypeString extracts,
                // e.g. "Lavg (OSHA HC)" finds the entry shown as "OSHA HC".
                return "Lavg (" + this.FriendlyName + ")";
            }
        }

        /// <summary>
        /// Used to append the custom integrator type string
        /// </summary>
        public string AppendTypeString
        {
            get
            {
                // Uses the value-based == operator, so any integrator whose settings equal ISO
                // LAeq gets no suffix, whatever its name.
                if (this == ISO_LAEQ)
                    return "";

                return " (" + this.FriendlyName + ")";
            }
        }

        #endregion Accessor Methods

        //######################################################
        //Static
        //######################################################

        #region Static Predefined

        public static readonly Integrator ISO_LAEQ = new Integrator("ISO LAeq", ExchangeRate.Q3, TimeWeighting.None, 0, 85, 28800, FrequencyWeighting.A);
        public static readonly Integrator ISO_LCEQ = new Integrator("ISO LCeq", ExchangeRate.Q3, TimeWeighting.None, 0, 85, 28800, FrequencyWeighting.C);
        public static readonly Integrator OSHA_HC = new Integrator("OSHA HC", ExchangeRate.Q5, TimeWeighting.Slow, 80, 90, 28800, FrequencyWeighting.A);
        public static readonly Integrator OSHA_PEL = new Integrator("OSHA PEL", ExchangeRate.Q5, TimeWeighting.Slow, 90, 90, 28800, FrequencyWeighting.A);
        public static readonly Integrator OSHA_HC_C = new Integrator("OSHA HC/C", ExchangeRate.Q5, TimeWeighting.Slow, 80, 90, 28800, FrequencyWeighting.C);
        public static readonly Integrator MSHA_HC = new Integrator("MSHA HC", ExchangeRate.Q5, TimeWeighting.Slow, 80, 90, 28800, FrequencyWeighting.A) { ultLevel = 105 };
        public static readonly Integrator MSHA_PEL = new Integrator("MSHA PEL", ExchangeRate.Q5, TimeWeighting.Slow, 90, 90, 28800, FrequencyWeighting.A) { ultLevel = 105 };
        public static readonly Integrator ACGIH = new Integrator("ACGIH", ExchangeRate.Q3, TimeWeighting.Slow, 80, 85, 28800, FrequencyWeighting.A);

        /// <summary>
        /// Static fields initialize in textual order, so this array must stay below the instances
        /// it lists or it would hold nulls. Its order sets the sort order in CompareSameType and
        /// decides which entry wins value matches in CheckPredefinedIntegrators.
        /// </summary>
        public static readonly Integrator[] PREDEFINED_INTEGRATORS = new Integrator[] { ISO_LAEQ, ISO_LCEQ, OSHA_HC, OSHA_PEL, OSHA_HC_C, MSHA_HC, MSHA_PEL, ACGIH };

        #endregion Static Predefined

        //######################################################
        //Stuff
        //######################################################

        #region Comparable Equatable

        public class CompleteEqualityComparer : System.Collections.Generic.EqualityComparer<Integrator>
        {
            public override bool Equals(Integrator x, Integrator y)
            {
                // These == checks go through the overloaded operator, which handles nulls by
                // reference before calling Equals.
                if (x == (Integrator)null)
                {
                    if (y == (Integrator)null)
                        return true;
                    return false;
                }

                if (y == (Integrator)null) return false;

                // Adds the shown name to the value comparison, so "OSHA HC" and "MSHA HC" differ
                // here although their measurement values match.
                return x.Equals(y) && x.FriendlyName == y.FriendlyName;
            }

            public override int GetHashCode(Integrator obj)
            {
                unchecked
                {
                    // Mixes the value hash with the shown-name hash so that objects equal under
                    // this comparer also share a hash.
                    return (17 * 23 + obj.GetHashCode()) * 23 + obj.FriendlyName.GetHashCode();
                }
            }
        }

        /// <summary>
        /// CompareTo methode du IComparable<Integrator> L(A, C, Z)eq < Leq < Lavg
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(Integrator other)
        {
            // All Leq integrators sort before all Lavg ones; within a group the order comes from
            // CompareSameType. The argument must not be null.
            if (this.IsLeqIntegrator && other.IsLeqIntegrator)
                return CompareSameType(other, true);

            else if (this.IsLeqIntegrator)
                return -1;

            else if (other.IsLeqIntegrator)
                return 1;

            else
                return CompareSameType(other, false);
        }

        /// <summary>
        /// Compare with in order "A", "C", "Z" frequency weighting. Or along the tag name.
        /// </summary>
        /// <param name="other"></param>
        /// <param name="leq"></param>
        /// <returns></returns>
        private int CompareSameType(Integrator other, bool leq)
        {
            //A custom should be at the end of the list of custom

            int i = Array.FindIndex(PREDEFINED_INTEGRATORS, x => x.FriendlyName == this.FriendlyName);
            // An index of -1 marks a shown name that belongs to no predefined entry, i.e. a custom
            // integrator.
            int j = Array.FindIndex(PREDEFINED_INTEGRATORS, x => x.FriendlyName == other.FriendlyName);

            // Two customs: Leq ones are ordered by frequency weighting, by enum order, then both
            // kinds by shown name. One custom: it sorts after the predefined one. Two predefined:
            // they follow the array order.
            if (i == -1 && j == -1)
            {
                if (leq)//compare the freq weighting
                {
                    var t = freqWeighting.CompareTo(other.freqWeighting);
                    if (t != 0) return t;
                }

                return this.FriendlyName.CompareTo(other.FriendlyName);
            }
            else if (i == -1)
            {
                return 1;
            }
            else if (j == -1)
            {
                return -1;
            }
            else
            {
                return i.CompareTo(j);
            }
        }

        public bool Equals(Integrator other)
        {
            // Calls the overloaded == operator, which checks the reference before calling back
            // into this method, so this does not recurse.
            if (other == (Integrator)null) return false;

            // The name and ultimate level are deliberately not compared. Floats are compared
            // exactly, so a threshold of 80.0001 is not equal to 80.
            return ((this.exchangeRate == other.exchangeRate)
                && (this.timeWeighting == other.timeWeighting)
                && (this.threshold == other.threshold)
                && (this.criterionLevel == other.criterionLevel)
                && (this.criterionTime == other.criterionTime)
                && (this.freqWeighting == other.freqWeighting));
        }

        public override bool Equals(object obj)
        {
            return (obj is Integrator) && this.Equals((Integrator)obj);
        }

        /// <summary>
        /// Casting to object in these checks keeps the null tests from calling this operator again.
        /// </summary>
        public static bool operator ==(Integrator a, Integrator b)
        {
            //if both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            //if one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return (a.Equals(b));
        }

        public static bool operator !=(Integrator a, Integrator b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same six fields that Equals compares, so value-equal integrators hash
                // alike regardless of name or ultimate level.
                return ((((((17 * 23 + this.exchangeRate.GetHashCode()) * 23 + this.timeWeighting.GetHashCode()) * 23 + this.threshold.GetHashCode())
                    * 23 + this.criterionLevel.GetHashCode()) * 23 + this.criterionTime.GetHashCode()) * 23 + this.freqWeighting.GetHashCode());
            }
        }

        #endregion Comparable Equatable

        public static Integrator GetIntegratorByName(string name)
        {
           // Matches the stored name exactly, with no culture or case folding, and returns the
           // shared predefined instance rather than a copy.
           foreach (Integrator i in Integrator.PREDEFINED_INTEGRATORS)
            {
                if(i.name == name)return i;
            }

           // An unmatched name, including null, silently falls back to ISO LAeq.
           return Integrator.ISO_LAEQ;
        }


        public static Integrator GetIntegratorByTypeString(string typeString, IList<Integrator> list)
        {
            Integrator res = null;
            // Takes the text after the first "(" up to the next ")", so "Lavg (OSHA HC)" yields
            // "OSHA HC", and searches the given list by shown name. Text without both brackets, or
            // a name absent from the list, gives null.
            if (typeString.Contains("(") && typeString.Contains(")"))
            {
                string temp = typeString.Substring(typeString.IndexOf('(') + 1);
                temp = temp.Substring(0, temp.IndexOf(')'));

                res = list.FirstOrDefault(x => x.FriendlyName == temp);
            }

            return res;
        }

        public static Integrator GetIntegratorByNumber(int number, IList<Integrator> list)
        {
            // The number is 1-based: 1 selects list[0]. A number of 0 or less, one past the end,
            // or a null entry gives null.
            var index = number - 1;
            if (index >= 0 && index < list.Count)
            {
                var i = list[index];
                if (i != null)
                    return i;
            }

            return null;
        }
    }  
}
