/*
 * Holds the integrator quick setting next to the two integrator records it controls, and turns
 * that setting into concrete integrator values. IntegratorsFromQuickSetting picks a fixed preset
 * pair for quickSetting and hands each record to Set, which overwrites every field in place. Both
 * records are created with the chunk, so they start out non-null. Call it again after quickSetting
 * changes, because nothing else updates the integrators.
 */
using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Integrator quick setting ("itia", key "iti") and the two integrators (Leq2, Leq3) it sets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ItIAChunk
    {
        public QuickSetting quickSetting;
        public IntUserA integrator2 = new IntUserA();
        public IntUserA integrator3 = new IntUserA();

        /// <summary>
        /// Sets the two integrators to the preset the quick setting names: exchange rate, time and
        /// frequency weighting, threshold, criterion level and an eight-hour criterion time. A User
        /// setting keeps the integrators as they are.
        /// </summary>
        public static void IntegratorsFromQuickSetting(ItIAChunk chunk)
        {
            // User, and any byte value not listed below, matches no case, so both integrators keep
            // whatever they already hold.
            switch (chunk.quickSetting)
            {
                case QuickSetting.ISO1996:
                    Set(chunk.integrator2, "ISO1996 A", ExchangeRate.Q3, TimeWeighting.None, FrequencyWeighting.A, 0, 0, 0);
                    Set(chunk.integrator3, "ISO1996 C", ExchangeRate.Q3, TimeWeighting.None, FrequencyWeighting.C, 0, 0, 0);
                    break;
                case QuickSetting.ISO9612:
                case QuickSetting.Europe:
                case QuickSetting.UK:
                    // ISO9612 is spelled out, while Europe and UK use their enum names, so all
                    // three share criterion levels 85 and 80 under different labels.
                    Set(chunk.integrator2, chunk.quickSetting == QuickSetting.ISO9612 ? "ISO9612" : chunk.quickSetting.ToString(), ExchangeRate.Q3, TimeWeighting.None, FrequencyWeighting.A, 0, 85, EightHours);
                    Set(chunk.integrator3, "Lower", ExchangeRate.Q3, TimeWeighting.None, FrequencyWeighting.A, 0, 80, EightHours);
                    break;
                case QuickSetting.ACGIH:
                    // Here integrator2 uses slow weighting with threshold 80, and integrator3 is
                    // the unweighted Leq with threshold 0.
                    Set(chunk.integrator2, "ACGIH", ExchangeRate.Q3, TimeWeighting.Slow, FrequencyWeighting.A, 80, 85, EightHours);
                    Set(chunk.integrator3, "ACGIH Leq", ExchangeRate.Q3, TimeWeighting.None, FrequencyWeighting.A, 0, 85, EightHours);
                    break;
                case QuickSetting.OSHA_PEL:
                case QuickSetting.USA:
                    // OSHA_PEL and USA give the same pair: Q5 and slow weighting, with thresholds
                    // 90 and 80.
                    Set(chunk.integrator2, "OSHA PEL", ExchangeRate.Q5, TimeWeighting.Slow, FrequencyWeighting.A, 90, 90, EightHours);
                    Set(chunk.integrator3, "OSHA HC", ExchangeRate.Q5, TimeWeighting.Slow, FrequencyWeighting.A, 80, 90, EightHours);
                    break;
            }
        }

        /// <summary>
        /// 8 × 60 × 60 = 28800 seconds.
        /// </summary>
        private const uint EightHours = 8 * 60 * 60;

        private static void Set(IntUserA integrator, string name, ExchangeRate exchangeRate, TimeWeighting timeWeighting, FrequencyWeighting freqWeighting,
                                float threshold, float criterionLevel, uint criterionTime)
        {
            // Pads with spaces and cuts to exactly ten characters to fill the fixed-width field,
            // so "OSHA PEL" gets two trailing spaces.
            integrator.name = name.PadRight(10).Substring(0, 10);
            integrator.exchangeRate = exchangeRate;
            integrator.timeWeighting = timeWeighting;
            integrator.freqWeighting = freqWeighting;
            integrator.threshold = threshold;
            integrator.criterionLevel = criterionLevel;
            integrator.criterionTime = criterionTime;
        }
    }
}
