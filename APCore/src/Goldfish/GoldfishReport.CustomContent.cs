/*
 * Builds the report's custom sections as small markup fragments made of a group element, a data
 * element and one measurement element per row, each row holding two value cells: a label and a
 * reading. GenerateCustomContent picks a generator by source name and hands anything it does not
 * recognise to the base report. Each generator reads the current measurement, writes the group
 * header through CreateGroupElement into its own StringBuilder, then appends rows and closes data
 * and group itself. A generator that finds nothing to show returns an empty string, so its section
 * drops out of the report. The generators that write a section also rewrite attributes["x"] in the
 * caller's dictionary before using it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Languages;
using LanleLia.Data;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;


namespace LanleLia.Goldfish
{
    public partial class GoldfishReport : LanleLia.Squid.Report.Report
    {
        /// <summary>
        /// Builds the "Misc." section with up to four rows: whether LAFMax exceeded 115 dB, the
        /// stored peak level, and two counts of time-history samples in peak bands. A row appears
        /// only when its source data was found. If neither the exceedance flag nor a peak quantity
        /// exists, nothing is written and the result is empty.
        /// </summary>
        private string GenerateExceedences(Dictionary<string, string> attributes)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            AcousticValue av;

            // An empty string means the flag was not found. Later checks rely on this to leave out
            // the row, so an empty string must never be a real result here.
            string exceed115 = "";
            av = measurement.GetValue("LAFMax115Exceeded");
            if (av != null)
            {
                // bool.Parse accepts only "True" or "False" in any letter case, with optional
                // surrounding whitespace. Any other text, such as "1", throws a FormatException
                // that this method does not catch.
                if (bool.Parse(av.Value.ToString()))
                    exceed115 = Language.Yes;             
                else
                    exceed115 = Language.No;
            }

            // Each of these three strings stays empty until its value has actually been worked
            // out. The row-writing code below tests them for emptiness to decide which rows to
            // emit.
            string peakIndex = "";
            string num135to137 = "";
            string numGT137 = "";

            // LCPeak takes precedence: when the detail holds both LCPeak and LLinPeak, only LCPeak
            // is reported and counted.
            if (measurement.Detail.ContainsKey("LCPeak"))
                peakIndex = "LCPeak";
            else if (measurement.Detail.ContainsKey("LLinPeak"))
                peakIndex = "LLinPeak";

            if (peakIndex != "")
            {
                // Only a NullReferenceException is caught. When it occurs, both band counts stay
                // empty, so their rows are left out while the peak-level row is still written. Any
                // other exception propagates to the caller.
                try
                {
                    double interval;
                    List<Marker> markers = new List<Marker>();
                    List<string> availableTimeHistories = new List<string>(((GoldfishCore)core).GetAvailableTimeHistory(measurement, out interval));

                    // Reads the whole time history of the chosen peak quantity as timestamped
                    // blocks of float samples. Every sample in every block is counted, whatever
                    // its timestamp.
                    IList<Tuple<DateTime, IList<float>>> itTH = ((GoldfishCore)core).GetTimeHistory(measurement, peakIndex, out interval, markers);
                    // These are totals over all samples, and each sample falls into at most one
                    // band. Samples below 135 dB are not counted at all.
                    int count137 = 0, count135to137 = 0;

                    foreach (Tuple<DateTime, IList<float>> item in itTH)
                    {
                        foreach (float value in item.Item2)
                        {
                            // The bands split at the boundaries like this: 137.0 goes to the
                            // 135-137 band because the test is strictly greater than 137, while
                            // 137.1 goes to the upper band. A sample of 135.0 counts in the lower
                            // band and 134.9 in neither. With samples {134.9, 135.0, 137.0,
                            // 137.1}, the counts are 2 and 1.
                            if (value > 137)
                                count137++;
                            else if (value >= 135)
                                count135to137++;
                        }
                    }
                    // Setting these strings is what turns on the two count rows. A count of zero
                    // still gives "0" and a row, which is different from the empty string left
                    // when the time history could not be read.
                    num135to137 = count135to137.ToString();
                    numGT137 = count137.ToString();
                }
                catch (NullReferenceException)
                {
                }
            }

            // The section is written when at least one of the flag and the peak quantity exists.
            // The count rows depend on peakIndex, so they can only appear inside this block.
            if (exceed115 != "" || peakIndex != "")
            {
                // Rewrites the caller's "x" entry in its integer form, so " 12 " or "+12" becomes
                // "12". A missing key throws KeyNotFoundException, and a value such as "12.5"
                // throws FormatException.
                attributes["x"] = int.Parse(attributes["x"]).ToString();
                // CreateGroupElement opens the group that the "</group>" append at the end of this
                // block closes. The two must stay paired, or the fragment ends up unbalanced.
                this.CreateGroupElement(attributes, sb, "Misc.");
                sb.Append("<data>");

                if (exceed115 != "")
                {
                    sb.Append("<measurement>");
                    sb.Append("<value>");
                    sb.Append("LAFMax > 115dB");
                    sb.Append("</value>"); // Column 1
                    sb.Append("<value>");
                    sb.Append(exceed115);
                    sb.Append("</value>"); // Column 2
                    sb.Append("</measurement>");
                }
                if (peakIndex != "")
                {
                    sb.Append("<measurement>");
                    sb.Append("<value>");
                    // The label shown comes from the language resources, chosen to match whichever
                    // peak quantity was selected above.
                    if (peakIndex == "LCPeak")
                        sb.Append(Language.LCPeak);
                    else if (peakIndex == "LLinPeak")
                        sb.Append(Language.LLinPeak);
                    sb.Append("</value>"); // Column 1
                    sb.Append("<value>");
                    // The "0.0#" format gives one or two decimals: 140 becomes "140.0" and 140.456
                    // becomes "140.46". The decimal separator follows the current culture.
                    sb.Append(ValueHelper.ToSingle(measurement.Detail[peakIndex]).ToString("0.0#") + " dB");
                    sb.Append("</value>"); // Column 2
                    sb.Append("</measurement>");
                }
                // The band labels are the localized peak name followed by a fixed band suffix. The
                // count written is the raw number of samples, not a duration.
                if (num135to137 != "")
                {
                    sb.Append("<measurement>");
                    sb.Append("<value>");
                    if (peakIndex == "LCPeak")
                        sb.Append(Language.LCPeak);
                    else if (peakIndex == "LLinPeak")
                        sb.Append(Language.LLinPeak);
                    sb.Append(" (135-137 dB)");
                    sb.Append("</value>"); // Column 1
                    sb.Append("<value>");
                    sb.Append(num135to137);
                    sb.Append("</value>"); // Column 2
                    sb.Append("</measurement>");
                }
                if (numGT137 != "")
                {
                    sb.Append("<measurement>");
                    sb.Append("<value>");
                    if (peakIndex == "LCPeak")
                        sb.Append(Language.LCPeak);
                    else if (peakIndex == "LLinPeak")
                        sb.Append(Language.LLinPeak);
                    sb.Append(" (>137 dB)");
                    sb.Append("</value>"); // Column 1
                    sb.Append("<value>");
                    sb.Append(numGT137);
                    sb.Append("</value>"); // Column 2
                    sb.Append("</measurement>");
                }

                // Closing tags are written in reverse order of opening, first data and then the
                // group opened by CreateGroupElement.
                sb.Append("</data>");
                sb.Append("</group>");
            }

            // Returns an empty string when neither the flag nor a peak quantity was available.
            return sb.ToString();
        }

        /// <summary>
        /// Routes a named report source to its generator. The match is exact and case-sensitive, so
        /// "exceedences" does not reach GenerateExceedences. Only the attributes dictionary reaches
        /// the generators in this class; parameters and filter are used only when falling back to
        /// the base report.
        /// </summary>
        protected override string GenerateCustomContent(Dictionary<string, string> attributes, string source, string[] parameters, string[] filter)
        {
            switch (source)
            {
                case "Project": return GenerateProject(attributes);
                case "Place": return GeneratePlace(attributes);
                case "Person": return GeneratePerson(attributes);
                case "Summary": return GenerateSummary(attributes);
                case "Calibration": return GenerateCalibration(attributes);
                case "Integrator1Data": return GenerateIntegrator1Data(attributes);
                case "Integrator2Data": return GenerateIntegrator2Data(attributes);
                case "NoisePenIntegratorData": return GenerateNoisePenIntegratorData(attributes);
                case "NoisePenMiscData": return GenerateNoisePenMiscData(attributes);
                case "Integrator1Settings": return GenerateIntegrator1Settings(attributes);
                case "Integrator2Settings": return GenerateIntegrator2Settings(attributes);
                case "doseBadgeMeasList": return this.GenerateDosebadgeMeasList(attributes);
                case "doseBadgeCalibration": return this.GenerateDoseBadgeCalibration(attributes);
                case "Exceedences": return GenerateExceedences(attributes);
                case "OctaveSummary": return GenerateOctaveSummary(attributes);

                case "TimeHistorySummary": return GenerateTHSummary(attributes); // Custom Generate TH
                case "MiscData": return GenerateMiscData(attributes);
                case "TimeHistory": return GenerateTimeHistory(attributes); // Custom Generate TH

                // Unmatched names leave the switch here and are handled by the base report below.
                default: break;
            }
            return base.GenerateCustomContent(attributes, source, parameters, filter);
        }

        /// <summary>
        /// Builds the settings section for the first integrator. A custom integrator's own
        /// criterion level, criterion time, threshold, exchange rate and time weighting take
        /// precedence. When there is none but an LAeq value exists, the same five settings come
        /// from the Integrator.ISO_LAEQ defaults instead. With neither, the result is empty.
        /// </summary>
        private string GenerateIntegrator1Settings(Dictionary<string, string> attributes)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // Same condition as the two branches inside, so the group is opened only when one of
            // them will write rows.
            if (measurement.CustomIntegrator1 != null || measurement.GetValue("LAeq") != null)
            {
                // Normalizes "x" to its integer form. This throws when the key is missing or the
                // value is not an integer.
                attributes["x"] = int.Parse(attributes["x"]).ToString();
                this.CreateGroupElement(attributes, sb, Language.Settings);
                sb.Append("<data>");

                // Rows from the custom integrator carry units as suffixes: dB for level and
                // threshold, and h for criterion time. The exchange rate and time weighting are
                // written without a unit.
                if (measurement.CustomIntegrator1 != null)
                {
                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.CriterionLevel + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Measurement.CustomIntegrator1.criterionLevel);
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.CriterionTime + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Measurement.CustomIntegrator1.CriterionTimeHours);
                    sb.Append(" h</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.Threshold + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Measurement.CustomIntegrator1.threshold);
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.ExchangeRate + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Measurement.CustomIntegrator1.ExchangeRateFriendlyName);
                    sb.Append("</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.TimeWeighting + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Measurement.CustomIntegrator1.timeWeighting);
                    sb.Append("</value>");
                    sb.Append("</measurement>");
                }
                else if (measurement.GetValue("LAeq") != null)
                {
                    // With no custom integrator, the five rows show the Integrator.ISO_LAEQ
                    // default settings, in the same order and with the same units as the custom
                    // branch.
                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.CriterionLevel + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Integrator.ISO_LAEQ.criterionLevel);
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.CriterionTime + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Integrator.ISO_LAEQ.CriterionTimeHours);
                    sb.Append(" h</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.Threshold + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Integrator.ISO_LAEQ.threshold);
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.ExchangeRate + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Integrator.ISO_LAEQ.ExchangeRateFriendlyName);
                    sb.Append("</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.TimeWeighting + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Integrator.ISO_LAEQ.timeWeighting);
                    sb.Append("</value>");
                    sb.Append("</measurement>");
                }

                // Closes data and then the group opened by CreateGroupElement. This runs for both
                // branches.
                sb.Append("</data>");
                sb.Append("</group>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Works like GenerateIntegrator1Settings but for the second integrator. It checks
        /// CustomIntegrator2 and the "LAeq2" value, and when falling back it still shows the
        /// Integrator.ISO_LAEQ defaults.
        /// </summary>
        private string GenerateIntegrator2Settings(Dictionary<string, string> attributes)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // When neither a second custom integrator nor an LAeq2 value exists, no group is
            // opened and an empty string is returned.
            if (measurement.CustomIntegrator2 != null || measurement.GetValue("LAeq2") != null)
            {
                attributes["x"] = int.Parse(attributes["x"]).ToString();
                this.CreateGroupElement(attributes, sb, Language.Settings);
                sb.Append("<data>");

                if (measurement.CustomIntegrator2 != null)
                {
                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.CriterionLevel + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Measurement.CustomIntegrator2.criterionLevel);
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.CriterionTime + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Measurement.CustomIntegrator2.CriterionTimeHours);
                    sb.Append(" h</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.Threshold + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Measurement.CustomIntegrator2.threshold);
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.ExchangeRate + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Measurement.CustomIntegrator2.ExchangeRateFriendlyName);
                    sb.Append("</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.TimeWeighting + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Measurement.CustomIntegrator2.timeWeighting);
                    sb.Append("</value>");
                    sb.Append("</measurement>");
                }
                else if (measurement.GetValue("LAeq2") != null)
                {
                    // This fallback shows the same ISO_LAEQ defaults as the first integrator's
                    // fallback, because no separate default for the second integrator is used
                    // here.
                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.CriterionLevel + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Integrator.ISO_LAEQ.criterionLevel);
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.CriterionTime + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Integrator.ISO_LAEQ.CriterionTimeHours);
                    sb.Append(" h</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.Threshold + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Integrator.ISO_LAEQ.threshold);
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.ExchangeRate + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Integrator.ISO_LAEQ.ExchangeRateFriendlyName);
                    sb.Append("</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.TimeWeighting + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(Integrator.ISO_LAEQ.timeWeighting);
                    sb.Append("</value>");
                    sb.Append("</measurement>");
                }

                sb.Append("</data>");
                sb.Append("</group>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds the results section for the first integrator, using the integrator's FriendlyName
        /// as the group title. The rows depend on the integrator type: an Lavg integrator gives
        /// four rows, and any other integrator gives seven.
        /// </summary>
        private string GenerateIntegrator1Data(Dictionary<string, string> attributes)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // A custom integrator takes precedence. The LAeq-only fallback below runs only when
            // there is none, and when neither exists the result is empty.
            if (measurement.CustomIntegrator1 != null)
            {
                attributes["x"] = int.Parse(attributes["x"]).ToString();
                this.CreateGroupElement(attributes, sb, measurement.CustomIntegrator1.FriendlyName);
                sb.Append("<data>");

                // Lavg integrators report Lavg, TWA, dose and estimated dose. Their values are
                // looked up under keys ending in "1", such as "Lavg1" and "TWA1".
                if (measurement.CustomIntegrator1.IsLavgIntegrator)
                {
                    sb.Append("<measurement>");
                    sb.Append("<value>Lavg</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("Lavg1"));
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>TWA</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("TWA1"));
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.Dose1 + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("Dose1"));
                    sb.Append(" %</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.EstDose1 + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("EstDose1"));
                    sb.Append(" %</value>");
                    sb.Append("</measurement>");
                }
                else
                {
                    // Non-Lavg integrators report LAeq, LEPd, dose, estimated dose, LAE, exposure
                    // and estimated exposure. Exposure is written in Pa2h and dose in percent.
                    sb.Append("<measurement>");
                    sb.Append("<value>LAeq</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("LAeq"));
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.LEPd + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("LEPd"));
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.Dose1 + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("Dose1"));
                    sb.Append(" %</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.EstDose1 + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("EstDose1"));
                    sb.Append(" %</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>LAE</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("LAE"));
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.Exposure + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("Exposure1"));
                    sb.Append(" Pa2h</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.EstExposure1 + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("EstExposure1"));
                    sb.Append(" Pa2h</value>");
                    sb.Append("</measurement>");
                }

                sb.Append("</data>");
                sb.Append("</group>");
            }

            else if (measurement.GetValue("LAeq") != null)
            {
                // Without a custom integrator, the section is titled with the ISO_LAEQ friendly
                // name and lists the same seven rows as the non-Lavg branch above.
                attributes["x"] = int.Parse(attributes["x"]).ToString();
                this.CreateGroupElement(attributes, sb, Integrator.ISO_LAEQ.FriendlyName);
                sb.Append("<data>");

                sb.Append("<measurement>");
                sb.Append("<value>LAeq</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("LAeq"));
                sb.Append(" dB</value>");
                sb.Append("</measurement>");

                sb.Append("<measurement>");
                sb.Append("<value>" + Language.LEPd + "</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("LEPd"));
                sb.Append(" dB</value>");
                sb.Append("</measurement>");

                sb.Append("<measurement>");
                sb.Append("<value>" + Language.Dose1 + "</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("Dose1"));
                sb.Append(" %</value>");
                sb.Append("</measurement>");

                sb.Append("<measurement>");
                sb.Append("<value>" + Language.EstDose1 + "</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("EstDose1"));
                sb.Append(" %</value>");
                sb.Append("</measurement>");

                sb.Append("<measurement>");
                sb.Append("<value>LAE</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("LAE"));
                sb.Append(" dB</value>");
                sb.Append("</measurement>");

                sb.Append("<measurement>");
                sb.Append("<value>" + Language.Exposure + "</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("Exposure1"));
                sb.Append(" Pa2h</value>");
                sb.Append("</measurement>");

                sb.Append("<measurement>");
                sb.Append("<value>" + Language.EstExposure1 + "</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("EstExposure1"));
                sb.Append(" Pa2h</value>");
                sb.Append("</measurement>");

                sb.Append("</data>");
                sb.Append("</group>");
            }
            // Empty when neither a custom integrator nor an LAeq value is present.
            return sb.ToString();
        }

        /// <summary>
        /// Builds the integrator results section in its second layout. Compared with
        /// GenerateIntegrator1Data, it leaves out the dose rows and reads exposure from the "Calc…"
        /// keys. Its LAeq-only fallback also adds an LCPeak row.
        /// </summary>
        private string GenerateNoisePenIntegratorData(Dictionary<string, string> attributes)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // The precedence matches GenerateIntegrator1Data: the custom integrator first, then
            // LAeq, and otherwise an empty result.
            if (measurement.CustomIntegrator1 != null)
            {
                attributes["x"] = int.Parse(attributes["x"]).ToString();
                this.CreateGroupElement(attributes, sb, measurement.CustomIntegrator1.FriendlyName);
                sb.Append("<data>");

                // The Lavg branch gives four rows: Lavg, TWA, exposure and estimated exposure.
                if (measurement.CustomIntegrator1.IsLavgIntegrator)
                {
                    sb.Append("<measurement>");
                    sb.Append("<value>Lavg</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("Lavg1"));
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>TWA</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("TWA1"));
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.Exposure + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    // The Lavg branch reads exposure from the keys ending in "1" ("CalcExposure1",
                    // "CalcEstExposure1"). The other branches below use the keys without the
                    // suffix.
                    sb.Append(SimpleValueLookup("CalcExposure1"));
                    sb.Append(" Pa2h</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.EstExposure1 + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("CalcEstExposure1"));
                    sb.Append(" Pa2h</value>");
                    sb.Append("</measurement>");
                }
                else
                {
                    // The non-Lavg branch gives five rows: LAeq, LEPd, LAE, exposure and estimated
                    // exposure.
                    sb.Append("<measurement>");
                    sb.Append("<value>LAeq</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("LAeq"));
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.LEPd + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("LEPd"));
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>LAE</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("LAE"));
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.Exposure + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("CalcExposure"));
                    sb.Append(" Pa2h</value>");
                    sb.Append("</measurement>");

                    sb.Append("<measurement>");
                    sb.Append("<value>" + Language.EstExposure1 + "</value>"); // Column 1: Parameter
                    sb.Append("<value>");
                    sb.Append(SimpleValueLookup("CalcEstExposure"));
                    sb.Append(" Pa2h</value>");
                    sb.Append("</measurement>");
                }

                sb.Append("</data>");
                sb.Append("</group>");
            }

            else if (measurement.GetValue("LAeq") != null)
            {
                // The fallback group is titled with the ISO_LAEQ friendly name and has six rows.
                attributes["x"] = int.Parse(attributes["x"]).ToString();
                this.CreateGroupElement(attributes, sb, Integrator.ISO_LAEQ.FriendlyName);
                sb.Append("<data>");

                sb.Append("<measurement>");
                sb.Append("<value>LAeq</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("LAeq"));
                sb.Append(" dB</value>");
                sb.Append("</measurement>");

                sb.Append("<measurement>");
                // Only this fallback has an LCPeak row. Its label is the literal "LCPeak" rather
                // than a localized text, and its value comes from the same lookup as the other
                // rows.
                sb.Append("<value>LCPeak</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("LCPeak"));
                sb.Append(" dB</value>");
                sb.Append("</measurement>");

                sb.Append("<measurement>");
                sb.Append("<value>" + Language.LEPd + "</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("LEPd"));
                sb.Append(" dB</value>");
                sb.Append("</measurement>");

                sb.Append("<measurement>");
                sb.Append("<value>LAE</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("LAE"));
                sb.Append(" dB</value>");
                sb.Append("</measurement>");

                sb.Append("<measurement>");
                sb.Append("<value>" + Language.Exposure + "</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("CalcExposure"));
                sb.Append(" Pa2h</value>");
                sb.Append("</measurement>");

                sb.Append("<measurement>");
                sb.Append("<value>" + Language.EstExposure1 + "</value>"); // Column 1: Parameter
                sb.Append("<value>");
                sb.Append(SimpleValueLookup("CalcEstExposure"));
                sb.Append(" Pa2h</value>");
                sb.Append("</measurement>");

                sb.Append("</data>");
                sb.Append("</group>");
            }
            // Empty when neither a custom integrator nor an LAeq value is present.
            return sb.ToString();
        }

       

        /// <summary>
        /// Writes one row per statistical level in measurement.Lns. Unlike the other generators, it
        /// opens no group or data element and leaves attributes untouched, so the caller receives
        /// bare measurement rows.
        /// </summary>
        private string GenerateMiscData(Dictionary<string, string> attributes)
        {
            StringBuilder sb = new System.Text.StringBuilder();

            // When Lns is null or holds no items, the result is an empty string.
            if (measurement.Lns != null)
            {
                

                // Rows follow the order in which Lns yields its items.
                foreach (AcousticValue av in measurement.Lns)
                {
                    sb.Append("<measurement>");
                    // A name exactly three characters long leaves an empty suffix. A name shorter
                    // than three characters makes Substring throw ArgumentOutOfRangeException.
                    sb.Append("<value>" + Language.Ln + av.Name.Substring(3) + "</value>"); // Column 1: Quantity, strip "Lnx" to just "n"
                    sb.Append("<value>");
                    sb.Append(ValueHelper.ToSingle(av));
                    sb.Append(" dB</value>");
                    sb.Append("</measurement>");
                }
            }

            // Holds only measurement rows, with no wrapper, or an empty string.
            return sb.ToString();
        }
    }
}
