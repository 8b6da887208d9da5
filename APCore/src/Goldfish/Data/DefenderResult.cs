/*
 * Holds one row of ten octave-band values under a display name, and formats each band as text
 * through the FreqN properties for display. Both protector attenuation rows and the resulting
 * levels from HearingDefender.GetResult use this type.
 */
using System;
using System.Linq;

namespace LanleLia.Goldfish.Data
{
    /// <summary>
    /// Represents the result of working out the attenuation applicable from a hearing protector.
    /// </summary>
    /// <see cref="HearingDefender.GetResult(DefenderResult)"/>
    public class DefenderResult
    {
        private string rowName;
        /// <summary>
        /// These fields are public and mutable because HearingDefender.GetResult writes to them
        /// after construction to clamp negative values.
        /// </summary>
        public float f31, f63, f125, f250, f500, f1, f2, f4, f8, f16;

        public DefenderResult(string rowName, float f31, float f63, float f125, float f250, float f500, float f1, float f2, float f4, float f8, float f16)
        {
            this.rowName = rowName;
            this.f31 = f31;
            this.f63 = f63;
            this.f125 = f125;
            this.f250 = f250;
            this.f500 = f500;
            this.f1 = f1;
            this.f2 = f2;
            this.f4 = f4;
            this.f8 = f8;
            this.f16 = f16;
        }

        public string RowName { get { return rowName; } }
        public string Freq31 { get { return Disp(f31); } }
        public string Freq63 { get { return Disp(f63); } }
        public string Freq125 { get { return Disp(f125); } }
        public string Freq250 { get { return Disp(f250); } }
        public string Freq500 { get { return Disp(f500); } }
        public string Freq1 { get { return Disp(f1); } }
        public string Freq2 { get { return Disp(f2); } }
        public string Freq4 { get { return Disp(f4); } }
        public string Freq8 { get { return Disp(f8); } }
        public string Freq16 { get { return Disp(f16); } }

        private string Disp(float val)
        {
            // 999 marks a band that has no value, and it is shown as "--" instead of a number.
            if (val == 999)
                return "--";
            // Other values are rounded to one decimal, so 66.84 gives "66.8" and 70 gives "70.0".
            return System.Math.Round(val, 1).ToString("0.0");
        }
    }
}
