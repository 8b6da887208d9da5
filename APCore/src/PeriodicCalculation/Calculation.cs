/*
 * Describes one periodic calculation on a data type (the statistic kind, level, weightings,
 * takt-max period and extra parameters) and gives it value semantics so instances can be compared,
 * hashed, sorted and shown as labels. Equals and GetHashCode use the same six fields and both
 * leave Parameters out, so calculations differing only in Parameters count as equal and hash
 * alike. CompareTo orders by data type, then kind, frequency weighting, time weighting, level and
 * takt time, also ignoring Parameters. ToString builds a label from the kind followed by a
 * parenthesized data type with weighting suffixes.
 */
using System;
using System.Text;
using System.Diagnostics.Contracts;

using LanleLia.Squid.Languages;
using LanleLia.Data.Calculation;

namespace LanleLia.PeriodicCalculation
{
    public class Calculation : IComparable
    {
        public String DataType { get; set; }
        public CalculationType CalcType { get; set; }
        public float Ln { get; set; }
        public TimeWeighting? TimeWeighting { get; set; }
        public FrequencyWeighting? FrequencyWeighting { get; set; }
        public int TaktMaxTime { get; set; }
        public string Parameters { get; set; }

        /// <summary>
        /// Defaults to Max with level 0 and a takt time of 3; DataType and both weightings stay
        /// null.
        /// </summary>
        public Calculation()
        {
            CalcType = CalculationType.Max;
            Ln = 0;
            TaktMaxTime = 3;
            Parameters = null;
        }

        /// <summary>
        /// Copies all seven properties, Parameters included; a null calc throws
        /// NullReferenceException on the first read.
        /// </summary>
        public Calculation(Calculation calc)
        {
            this.DataType = calc.DataType;
            this.CalcType = calc.CalcType;
            this.Ln = calc.Ln;
            this.TimeWeighting = calc.TimeWeighting;
            this.FrequencyWeighting = calc.FrequencyWeighting;
            this.TaktMaxTime = calc.TaktMaxTime;
            this.Parameters = calc.Parameters;
        }

        /// <summary>
        /// A non-Calculation obj becomes null here, so the typed overload returns false.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            var value = obj as Calculation;
            return Equals(value);
        }

        public Boolean Equals(Calculation value)
        {
            if(value == null)
                return false;
            if (Object.ReferenceEquals(this, value))
                return true;            
            // Parameters is deliberately absent here, matching GetHashCode, so equal instances
            // always hash alike.
            return Object.Equals (this.DataType, value.DataType) && 
                    this.CalcType.Equals (value.CalcType) &&
                    this.Ln == value.Ln &&
                    Object.Equals(this.TimeWeighting, value.TimeWeighting) &&
                    Object.Equals(this.FrequencyWeighting, value.FrequencyWeighting) &&
                    this.TaktMaxTime == value.TaktMaxTime;
        }

        /// <summary>
        /// Starts at 17 and folds each field in as hash * 23 + fieldHash on unsigned values, with
        /// null members adding 0; the final cast back to Int32 keeps the bit pattern.
        /// </summary>
        public override Int32 GetHashCode()
        {
            UInt32 hash = 17;
            hash = hash * 23 + (DataType != null ? (UInt32)DataType.GetHashCode() : 0);
            hash = hash * 23 + (UInt32)CalcType.GetHashCode();
            hash = hash * 23 + (UInt32)Ln.GetHashCode();
            hash = hash * 23 + (TimeWeighting != null ? (UInt32)TimeWeighting.GetHashCode() : 0);
            hash = hash * 23 + (FrequencyWeighting != null ? (UInt32)FrequencyWeighting.GetHashCode() : 0);
            hash = hash * 23 + (UInt32)TaktMaxTime.GetHashCode();

            return (Int32)hash;
        }

        public override String ToString()
        {
            StringBuilder builder = new StringBuilder();

           
            // A kind not listed here adds no prefix, leaving the label to begin with " (".
            switch (CalcType)
            {
                case CalculationType.Ln:
                    // For example, Ln = 90 gives "L90".
                    builder.Append("L" + Ln.ToString());
                    break;
                case CalculationType.Leq:
                    builder.Append("Leq");
                    break;
                case CalculationType.Max:
                    builder.Append(Language.Max);
                    break;
                case CalculationType.Min:
                    builder.Append(Language.Min);
                    break;
                case CalculationType.TaktMax:
                    // DataType "LAFMax" with TaktMaxTime 5 gives "LAFT5eq"; any takt time other
                    // than 5 prints 3, and other data types omit the F or I, as in "LAT3eq".
                    builder.Append("LA");

                    if (DataType == "LAFMax")
                        builder.Append("F");
                    else if (DataType == "LAIMax")
                        builder.Append("I");

                    builder.Append("T");
                    if (TaktMaxTime == 5)
                        builder.Append("5");
                    else
                        builder.Append("3");
                    builder.Append("eq");
                    break;
                case CalculationType.LE:
                    builder.Append("LE");
                    break;                
            }

            // LeqT data types show the helper's display name only when Parameters is set;
            // otherwise the raw DataType is used, and a null DataType adds nothing after the
            // parenthesis.
            if (DataType != null && DataType.StartsWith("LeqT") && Parameters != null)
            {
                builder.Append(" (" + MovingAverageHelper.GetTypeName_Display(DataType, Parameters));
            }
            else
            {
                builder.Append(" (" + DataType);
            }

            // Weightings other than Fast or Slow, and A or C below, add no suffix.
            if (TimeWeighting != null)
            {
                if (TimeWeighting == PeriodicCalculation.TimeWeighting.Fast)
                {
                    builder.Append(" " + Language.Fast);
                }
                else if (TimeWeighting == PeriodicCalculation.TimeWeighting.Slow)
                {
                    builder.Append(" " + Language.Slow);
                }
            }

            if (FrequencyWeighting != null)
            {
                if (FrequencyWeighting == PeriodicCalculation.FrequencyWeighting.A)
                {
                    builder.Append(" A");
                }
                else if (FrequencyWeighting == PeriodicCalculation.FrequencyWeighting.C)
                {
                    builder.Append(" C");
                }
            }

            // With kind Max, a Fast time weighting and an A frequency weighting, the result reads
            // as the Max text, " (", the data type, the Fast text, " A" and ")".
            builder.Append(")");

            Contract.Ensures(Contract.Result<string>() != null);
            return builder.ToString();
        }

        #region IComparable Members

        public int CompareTo(object obj)
        {
            if (obj is Calculation)
            {
                Calculation calc = (Calculation)obj;
                // String.Compare is culture-sensitive and sorts a null DataType before any string;
                // Nullable.Compare below likewise puts null weightings before any value.
                if (String.Compare(DataType, calc.DataType) != 0)
                    return String.Compare(DataType, calc.DataType);
                if (CalcType.CompareTo(calc.CalcType) != 0)
                    return CalcType.CompareTo(calc.CalcType);
                if (Nullable.Compare(FrequencyWeighting, calc.FrequencyWeighting) != 0)
                    return Nullable.Compare(FrequencyWeighting, calc.FrequencyWeighting);
                if (Nullable.Compare(TimeWeighting, calc.TimeWeighting) != 0)
                    return Nullable.Compare(TimeWeighting, calc.TimeWeighting);
                if (Ln.CompareTo(calc.Ln) != 0)
                    return Ln.CompareTo(calc.Ln);
                if (TaktMaxTime.CompareTo(calc.TaktMaxTime) != 0)
                    return TaktMaxTime.CompareTo(calc.TaktMaxTime);
                return 0;
            }

            // Reached only when obj is not a Calculation.
            return 1;
        }

    }
    #endregion


}
