using System;
using System.Collections.Generic;
using LanleLia.Extra;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Extra;
using Xunit;

namespace LanleLia.Tests
{
    /// <summary>
    /// The Squid layer's acoustic helpers: packed Leq decoding, Leq recalculation, TWA energy,
    /// the integrator record and the argument checks of the value classes.
    /// </summary>
    public class SquidTests
    {
        /// <summary>
        /// Two bytes per sample: the six low bits of each byte give (level + 10) * 10, bit 5 of the
        /// first byte flags overload and bit 6 pause. 94.0 dB is 1040 = 16 * 64 + 16.
        /// </summary>
        private static string Packed(params byte[] bytes)
        {
            return Converter.ENCODING.GetString(bytes);
        }

        [Fact]
        public void PackedLeqStringDecodesLevelsAndFlags()
        {
            List<bool> overload, pause;
            List<float> levels = Converter.LeqStringToFloatArray(Packed(16, 16, 16 | 32, 16, 16 | 64, 17, 31, 17), out overload, out pause);

            Assert.Equal(new float[] { 94.0f, 94.0f, 94.1f, 0f }, levels.ToArray());
            Assert.Equal(new[] { false, true, false, false }, overload.ToArray());
            Assert.Equal(new[] { false, false, true, false }, pause.ToArray());
            // A pair out of range (190.1 dB) reads as 0 in a series, and is an error when read alone.
            Assert.Throws<ConversionException>(() => Converter.LeqToNumber(Packed(31, 17)));
            Assert.Throws<ArgumentException>(() => Converter.LeqStringToFloatArray(Packed(16, 16, 16), out overload, out pause));
        }

        [Fact]
        public void RecalculateLeqAveragesEnergyByExchangeRate()
        {
            float[] data = { 60, 70, 60, 70, 80 };

            IList<float> leq = Converter.RecalculateLeq(data, 2, 0, data.Length, false);
            Assert.Equal(3, leq.Count);
            Assert.Equal(67.4, leq[0], 1);
            Assert.Equal(67.4, leq[1], 1);
            // The short last block is divided by the full block size unless allowShorter is set.
            Assert.Equal(77.0, leq[2], 1);
            Assert.Equal(80.0, Converter.RecalculateLeq(data, 2, 0, data.Length, true)[2], 1);

            // Q5 averages 2^(L/5): 5 * log2((2^12 + 2^14) / 2) = 66.6.
            Assert.Equal(66.6, Converter.RecalculateLeq(data, 2, 0, 2, false, Integrator.OSHA_HC)[0], 1);
            // Empty input values are skipped; a block of them gives the output empty value.
            Assert.Equal(-1f, Converter.RecalculateLeq(new float[] { 0, 0 }, 2, 0, 2, false, null, 0, -1)[0]);
        }

        [Fact]
        public void TwaEnergyRoundTripsThroughCalcHelper()
        {
            foreach (Integrator integrator in new[] { Integrator.ISO_LAEQ, Integrator.OSHA_HC })
            {
                // 85 dB TWA after 3600 samples of 1 s: the energy converts back to the same TWA.
                double energy = CalcHelper.ConvertTWAToEnergy(85, 1, 3600, integrator);
                Assert.Equal(85.0, CalcHelper.Calc_TWAFromEnergy(new[] { energy }, new[] { 3600.0 }, integrator), 3);
            }
            // One hour at a steady 90 dB over an 8 hour criterion (Q3): 90 + 10 log10(1/8) = 81.0.
            double hour = 3600 * Math.Pow(2, 90 / 3.0);
            Assert.Equal(81.0, CalcHelper.Calc_TWAFromEnergy(new[] { hour }, new[] { 3600.0 }, null), 1);
            Assert.Equal(0f, CalcHelper.Calc_TWAFromEnergy(new double[0], new double[0], null));
        }

        [Fact]
        public void StatisticNamesAreParsed()
        {
            string type;
            Assert.True(CalcHelper.IsLnType("LAF90"));
            Assert.False(CalcHelper.IsLnType("LAeq"));
            Assert.False(CalcHelper.IsLnType("1kHz"));
            Assert.Equal(90f, CalcHelper.GetLnIndexAndType("LAF90", out type));
            Assert.Equal("LAF", type);

            int takt;
            Assert.True(CalcHelper.IsTaktMaxType("LAIT5eq"));
            Assert.Equal("LAI", CalcHelper.GetTaktMaxTypeAndTime("LAIT5eq", out takt));
            Assert.Equal(5, takt);
        }

        [Fact]
        public void IntegratorRecordRoundTripsAndPresetsAreFound()
        {
            Integrator osha = Integrator.FromDBParamData(Integrator.OSHA_HC.ToDBParamData());
            Assert.Equal("N=OSHA HC,ER=Q5,T=80,TW=Slow,CT=28800,CL=90,FW=A", Integrator.OSHA_HC.ToDBParamData());
            Assert.True(new Integrator.CompleteEqualityComparer().Equals(Integrator.OSHA_HC, osha));
            Assert.False(osha.IsLeqIntegrator);
            Assert.True(Integrator.ISO_LAEQ.IsLeqIntegrator);

            // A "Custom" integrator with preset settings takes the preset's name.
            Integrator custom = Integrator.FromDBParamData("N=Custom,ER=Q5,T=90,TW=Slow,CT=28800,CL=90,FW=A");
            Assert.True(Integrator.CheckPredefinedIntegrators(custom));
            Assert.Equal("OSHA PEL", custom.name);

            // A user's own name is kept, even when the settings equal a preset's.
            Integrator own = Integrator.FromDBParamData("N=Site A,ER=Q5,T=90,TW=Slow,CT=28800,CL=90,FW=A");
            Assert.False(Integrator.CheckPredefinedIntegrators(own));
            Assert.Equal("Site A", own.name);

            // A preset name whose settings no longer match is shown as unknown.
            Integrator changed = Integrator.FromDBParamData("N=OSHA PEL,ER=Q3,T=90,TW=Slow,CT=28800,CL=90,FW=A");
            Assert.False(Integrator.CheckPredefinedIntegrators(changed));
            Assert.Equal("Unknown", changed.name);

            Assert.Throws<ArgumentException>(() => Integrator.FromDBParamData("ER=Q7"));
            Assert.Throws<InvalidOperationException>(() => CalcHelper.GetExposureFromLeq(85, 3600, Integrator.OSHA_HC));
        }
    }
}
