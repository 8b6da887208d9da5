/*
 * Builds the summary part of a sound-level report as a text fragment of group, data, measurement
 * and value elements, in one of several fixed layouts picked by SummaryStyle. GenerateSummary
 * reads the shared measurement object to see which values exist and whether it is overloaded. It
 * formats figures through SimpleValueLookup, ShowValue or StringManager, and calls
 * CreateGroupElement to open each group that it later closes itself. Each extra group after the
 * first is placed by adding 150 to the "x" entry of the caller's attributes dictionary, which
 * changes that dictionary in place. AddLnSummary appends a single named row into a builder that
 * the caller supplies.
 */
namespace LanleLia.Goldfish
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Squid.Report;
    using Squid.Data.Calculation;
    using Squid.Languages;
    using Localisation;
    using Squid.Data;

    /// <summary>
    /// GoldfishReport class
    /// </summary>
    public partial class GoldfishReport : Report
    {
        /// <summary>
        /// Generates the summary.
        /// </summary>
        /// <param name="attributes">The attributes.</param>
        /// <returns></returns>
        private string GenerateSummary(Dictionary<string, string> attributes)
        {
            // One builder collects every group for the chosen style. If SummaryStyle is anything
            // other than -1, 0, 1, 2, 3 or 4, no branch runs and the method returns an empty
            // string.
            StringBuilder summaryXml = new StringBuilder();
            // Style -1 is the shortest layout: a single Summary group holding only the overload
            // marker and the LAFMax and LCFMax rows.
            if (SummaryStyle == -1)
            {
                // CreateGroupElement is given the builder and the localized title, and the
                // matching closing group tag is appended further down in this method, so the two
                // must stay paired if either is changed.
                this.CreateGroupElement(attributes, summaryXml, Language.Summary);
                summaryXml.Append("<data>");
                // When the measurement is flagged as overloaded, a warning row is placed first in
                // the data block so it comes before any level. It is the only row with one value
                // element, the only one with an inline style, and the only one that adds newline
                // and tab whitespace.
                if (measurement.Overload)
                {
                    summaryXml.Append("\n\t<measurement>");
                    summaryXml.Append("<value style=\"color: crimson; font-weight:bold;\">");
                    summaryXml.Append(Language.Overload + "</value>");
                    summaryXml.Append("</measurement>\n");
                }
                // Only LAFMax is checked for presence. When it exists, the LCFMax row is written
                // as well, and its text is whatever SimpleValueLookup returns for that name.
                if ((measurement.GetValue("LAFMax") != null))
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LAFMax</value>");
                    // Rows share one shape: a first value element holding the label, then a second
                    // holding the looked-up figure followed by the unit text " dB".
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LAFMax"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LCFMax</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LCFMax"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }
                // Closing data and then group ends the Summary group, and nothing else is written
                // for style -1.
                summaryXml.Append("</data>");
                summaryXml.Append("</group>");
            }
            else if (SummaryStyle == 0)
            {
                // Style 0 writes LAeq-based rows when LAeq exists and Lavg1-based rows otherwise,
                // then the min and max rows, and, only when LAeq exists, two projected groups.
                this.CreateGroupElement(attributes, summaryXml, Language.Summary);
                summaryXml.Append("<data>");
                // The overload row comes first in this style too, ahead of the LAeq or Lavg1 rows,
                // so that it stays at the top of the data block.
                if (measurement.Overload)
                {
                    summaryXml.Append("\n\t<measurement>");
                    summaryXml.Append("<value style=\"color: crimson; font-weight:bold;\">");
                    summaryXml.Append(Language.Overload + "</value>");
                    summaryXml.Append("</measurement>\n");
                }
                // LAeq decides the branch. With it, rows for LAeq, one peak, C-A and LEPd are
                // written. Without it, the Lavg1 branch is tried, and if neither exists the block
                // holds only the overload and min/max rows.
                if ((measurement.GetValue("LAeq") != null))
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LAeq</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LAeq"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    // At most one peak row appears. LCPeak is used when present, LLinPeak only as
                    // its fallback, and if both are missing no peak row is written.
                    if (measurement.GetValue("LCPeak") != null)
                    {
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>LCPeak</value>");
                        summaryXml.Append("<value>");
                        summaryXml.Append(this.SimpleValueLookup("LCPeak"));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");
                    }
                    else if ((measurement.GetValue("LLinPeak") != null))
                    {
                        // This LLinPeak row is reached only when GetValue("LCPeak") returned null.
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>LLinPeak</value>");
                        summaryXml.Append("<value>");
                        summaryXml.Append(this.SimpleValueLookup("LLinPeak"));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");
                    }
                    // The C-A row is optional and does not depend on which peak row was chosen.
                    if ((measurement.GetValue("C-A") != null))
                    {
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>C-A</value>");
                        summaryXml.Append("<value>");
                        summaryXml.Append(this.SimpleValueLookup("C-A"));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");
                    }

                    // LEPd is written whenever LAeq exists and has no presence check of its own,
                    // so its text is whatever SimpleValueLookup returns for "LEPd".
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LEPd</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LEPd"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }
                else if ((measurement.GetValue("Lavg1") != null))
                {
                    // Branch reached only when LAeq is absent and Lavg1 is present. It shows Lavg1
                    // and, if present, LCPeak, with no LLinPeak fallback, C-A row or daily-figure
                    // row.
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>Lavg1</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("Lavg1"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    // LCPeak is checked again here because the check in the LAeq branch does not
                    // run on this path.
                    if (measurement.GetValue("LCPeak") != null)
                    {
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>LCPeak</value>");
                        summaryXml.Append("<value>");
                        summaryXml.Append(this.SimpleValueLookup("LCPeak"));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");
                    }
                }
                // LAFMin and LAFMax are checked on their own after either branch, so they can
                // appear even when neither LAeq nor Lavg1 exists.
                if ((measurement.GetValue("LAFMin") != null))
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LAFMin</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LAFMin"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }
                // In style 0 the maximum row uses LAFMax, unlike style 1, which shows LASMax in
                // this position.
                if ((measurement.GetValue("LAFMax") != null))
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LAFMax</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LAFMax"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }
                // The Summary group closes here, so the projected groups below are appended after
                // it as siblings rather than nested inside it.
                summaryXml.Append("</data>");
                summaryXml.Append("</group>");
                // The projected groups depend only on LAeq. In the Lavg1 case the output ends with
                // the Summary group and "x" is left unchanged.
                if ((measurement.GetValue("LAeq") != null))
                {
                    // Each extra group is shifted by adding 150 to "x", and the result is written
                    // back as a string into the caller's dictionary. For example, "40" becomes
                    // "190" for the first projected group and "340" for the second, and the caller
                    // sees "340" afterwards. A missing "x" key or text that is not an integer
                    // makes this throw.
                    attributes["x"] = (int.Parse(attributes["x"]) + 150).ToString();
                    // Both projected groups reuse the ProjectedLEX title and differ only in
                    // position and in the durations they list.
                    this.CreateGroupElement(attributes, summaryXml, Language.ProjectedLEX);
                    summaryXml.Append("<data>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    // Duration labels come from localized format strings with the number passed as
                    // the argument: XMins for 30, XHour for exactly 1, and XHours for the rest.
                    // Each label is paired with the ProjLex value whose suffix is the same number,
                    // so changing one side needs the other changed too.
                    summaryXml.Append(string.Format(Language.XMins, 30));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex30"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    // The singular XHour format is used only for one hour, and every later row
                    // uses XHours.
                    summaryXml.Append(string.Format(Language.XHour, 1));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex1"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    // This first projected group holds five rows: 30 minutes, then 1, 2, 3 and 4
                    // hours.
                    summaryXml.Append(string.Format(Language.XHours, 2));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex2"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 3));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex3"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 4));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex4"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("</data>");
                    summaryXml.Append("</group>");
                    // A second shift of 150 moves the remaining durations into their own group at
                    // the next x position, so "x" grows by 300 in total in this branch.
                    attributes["x"] = (int.Parse(attributes["x"]) + 150).ToString();
                    this.CreateGroupElement(attributes, summaryXml, Language.ProjectedLEX);
                    summaryXml.Append("<data>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    // This group lists 5, 6, 7, 8, 10 and 12 hours. There are no rows for 9 or 11
                    // hours, so the ProjLex suffixes jump from 8 to 10 to 12.
                    summaryXml.Append(string.Format(Language.XHours, 5));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex5"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 6));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex6"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 7));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex7"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 8));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex8"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    // Here the duration number and the ProjLex suffix both skip from 8 to 10,
                    // keeping label and value in step.
                    summaryXml.Append(string.Format(Language.XHours, 10));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex10"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 12));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex12"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("</data>");
                    summaryXml.Append("</group>");
                }
            }
            else if (SummaryStyle == 1)
            {
                // Style 1 matches style 0 except that LEX8 takes the place of LEPd, LASMax takes
                // the place of LAFMax, and there is no Lavg1 fallback when LAeq is missing.
                this.CreateGroupElement(attributes, summaryXml, Language.Summary);
                summaryXml.Append("<data>");
                // The overload row is placed first, as in every other style.
                if (measurement.Overload)
                {
                    summaryXml.Append("\n\t<measurement>");
                    summaryXml.Append("<value style=\"color: crimson; font-weight:bold;\">");
                    summaryXml.Append(Language.Overload + "</value>");
                    summaryXml.Append("</measurement>\n");
                }
                // Without LAeq, this style writes no level or peak rows at all, only the optional
                // LAFMin and LASMax rows.
                if ((measurement.GetValue("LAeq") != null))
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LAeq</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LAeq"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    // The peak choice is the same as in style 0: LCPeak first, then LLinPeak,
                    // otherwise no peak row.
                    if (measurement.GetValue("LCPeak") != null)
                    {
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>LCPeak</value>");
                        summaryXml.Append("<value>");
                        summaryXml.Append(this.SimpleValueLookup("LCPeak"));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");
                    }
                    else if ((measurement.GetValue("LLinPeak") != null))
                    {
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>LLinPeak</value>");
                        summaryXml.Append("<value>");
                        summaryXml.Append(this.SimpleValueLookup("LLinPeak"));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");
                    }
                    // The C-A row is again optional and independent of the peak choice.
                    if ((measurement.GetValue("C-A") != null))
                    {
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>C-A</value>");
                        summaryXml.Append("<value>");
                        summaryXml.Append(this.SimpleValueLookup("C-A"));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");
                    }
                    // LEX8 is written whenever LAeq exists and has no presence check of its own.
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LEX8</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LEX8"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }
                // LAFMin is still listed in this style, even though the maximum row switches from
                // the F to the S variant.
                if ((measurement.GetValue("LAFMin") != null))
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LAFMin</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LAFMin"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }
                // The maximum row in style 1 uses LASMax rather than LAFMax.
                if ((measurement.GetValue("LASMax") != null))
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LASMax</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LASMax"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }
                summaryXml.Append("</data>");
                summaryXml.Append("</group>");
                // The projected groups and their x shifts repeat the style 0 sequence exactly,
                // again gated on LAeq.
                if ((measurement.GetValue("LAeq") != null))
                {
                    // First shift of 150 for the first projected group. It is skipped entirely
                    // when LAeq is absent.
                    attributes["x"] = (int.Parse(attributes["x"]) + 150).ToString();
                    this.CreateGroupElement(attributes, summaryXml, Language.ProjectedLEX);
                    summaryXml.Append("<data>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XMins, 30));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex30"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHour, 1));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex1"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 2));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex2"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 3));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex3"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 4));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex4"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("</data>");
                    summaryXml.Append("</group>");
                    // Second shift of 150, which places the 5 to 12 hour group after the 30 minute
                    // to 4 hour group.
                    attributes["x"] = (int.Parse(attributes["x"]) + 150).ToString();
                    this.CreateGroupElement(attributes, summaryXml, Language.ProjectedLEX);
                    summaryXml.Append("<data>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 5));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex5"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 6));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex6"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 7));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex7"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 8));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex8"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 10));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex10"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 12));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex12"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("</data>");
                    summaryXml.Append("</group>");
                }
            }
            else if (SummaryStyle == 2)
            {
                // Style 2 titles its first group with the ISO_LAEQ integrator's name instead of
                // the localized Summary label.
                this.CreateGroupElement(attributes, summaryXml, Integrator.ISO_LAEQ.name);
                summaryXml.Append("<data>");
                if (measurement.Overload)
                {
                    summaryXml.Append("\n\t<measurement>");
                    summaryXml.Append("<value style=\"color: crimson; font-weight:bold;\">");
                    summaryXml.Append(Language.Overload + "</value>");
                    summaryXml.Append("</measurement>\n");
                }
                // Unlike styles 0 and 1, LAeq, the peak and LASMax are each checked independently,
                // so a peak row can appear without LAeq.
                if ((measurement.GetValue("LAeq") != null))
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LAeq</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LAeq"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }
                // Same precedence as before: LCPeak, else LLinPeak, else no peak row.
                if (measurement.GetValue("LCPeak") != null)
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LCPeak</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LCPeak"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }
                else if ((measurement.GetValue("LLinPeak") != null))
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LLinPeak</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LLinPeak"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }
                // LASMax is the only maximum row in this style, and there is no LAFMin or LAFMax
                // row.
                if ((measurement.GetValue("LASMax") != null))
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LASMax</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LASMax"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }
                summaryXml.Append("</data>");
                summaryXml.Append("</group>");
                // Each configured custom integrator gets its own group, titled with its
                // FriendlyName and placed 150 further along x than the group before it. For
                // example, with both integrators set and "x" at "0", their groups land at "150"
                // and "300".
                if ((measurement.CustomIntegrator1 != null))
                {
                    // This shift happens only when CustomIntegrator1 is set, so when it is absent,
                    // integrator 2's group takes the first position after the summary.
                    attributes["x"] = (int.Parse(attributes["x"]) + 150).ToString();
                    this.CreateGroupElement(attributes, summaryXml, measurement.CustomIntegrator1.FriendlyName);
                    summaryXml.Append("<data>");
                    summaryXml.Append("<measurement>");
                    // Integrator 1 always shows the same rows: Lavg, TWA, dose and estimated dose,
                    // read from the names ending in "1", whatever kind of integrator it is.
                    summaryXml.Append("<value>Lavg</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("Lavg1"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>TWA</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("TWA1"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>" + Language.Dose1 + "</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("Dose1"));
                    // Dose rows carry a " %" unit instead of " dB".
                    summaryXml.Append(" %</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>" + Language.EstDose1 + "</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("EstDose1"));
                    summaryXml.Append(" %</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("</data>");
                    summaryXml.Append("</group>");
                }
                // Integrator 2 is handled independently of integrator 1, so either one, both or
                // neither may be present.
                if ((measurement.CustomIntegrator2 != null))
                {
                    // This shift follows any shift already made for integrator 1, so the offsets
                    // build up.
                    attributes["x"] = (int.Parse(attributes["x"]) + 150).ToString();
                    this.CreateGroupElement(attributes, summaryXml, measurement.CustomIntegrator2.FriendlyName);
                    summaryXml.Append("<data>");
                    // IsLavgIntegrator chooses which pair of level rows integrator 2 shows: Lavg2
                    // and TWA2, or LAeq2 and LEPd2.
                    if (measurement.CustomIntegrator2.IsLavgIntegrator)
                    {
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>Lavg</value>");
                        summaryXml.Append("<value>");
                        summaryXml.Append(this.SimpleValueLookup("Lavg2"));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>TWA</value>");
                        summaryXml.Append("<value>");
                        summaryXml.Append(this.SimpleValueLookup("TWA2"));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");
                    }
                    else
                    {
                        // In the non-Lavg case, the level rows use fixed LAeq text and a localized
                        // LEPd label, but read the values ending in "2".
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>LAeq</value>");
                        summaryXml.Append("<value>");
                        summaryXml.Append(this.SimpleValueLookup("LAeq2"));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>" + Language.LEPd + "</value>");
                        summaryXml.Append("<value>");
                        summaryXml.Append(this.SimpleValueLookup("LEPd2"));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");

                    }
                    // The dose rows reuse the Dose1 and EstDose1 labels for integrator 2, while
                    // the values come from Dose2 and EstDose2.
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>" + Language.Dose1 + "</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("Dose2"));
                    summaryXml.Append(" %</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>" + Language.EstDose1 + "</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("EstDose2"));
                    summaryXml.Append(" %</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("</data>");
                    summaryXml.Append("</group>");
                }
                // In style 2 the projected groups appear only when neither custom integrator is
                // set, and unlike styles 0 and 1 they do not check LAeq. In every case "x" is
                // shifted at most twice in this branch.
                if ((measurement.CustomIntegrator1 == null) && (measurement.CustomIntegrator2 == null))
                {
                    // The first of two shifts of 150, used only when there is no custom integrator
                    // group.
                    attributes["x"] = (int.Parse(attributes["x"]) + 150).ToString();
                    this.CreateGroupElement(attributes, summaryXml, Language.ProjectedLEX);
                    summaryXml.Append("<data>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XMins, 30));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex30"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHour, 1));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex1"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 2));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex2"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 3));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex3"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 4));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex4"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("</data>");
                    summaryXml.Append("</group>");
                    // The second shift places the 5 to 12 hour projected group after the first
                    // projected group.
                    attributes["x"] = (int.Parse(attributes["x"]) + 150).ToString();
                    this.CreateGroupElement(attributes, summaryXml, Language.ProjectedLEX);
                    summaryXml.Append("<data>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 5));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex5"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 6));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex6"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 7));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex7"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 8));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex8"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 10));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex10"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(string.Format(Language.XHours, 12));
                    summaryXml.Append("</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("ProjLex12"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("</data>");
                    summaryXml.Append("</group>");
                }
            }
            else if (SummaryStyle == 3 || SummaryStyle == 4)
            {
                // Styles 3 and 4 share one layout: a Summary group with LAeq and LAE, LAFMax and
                // LAFMin, then up to two extra groups listing the entries of measurement.Lns.
                this.CreateGroupElement(attributes, summaryXml, Language.Summary);
                summaryXml.Append("<data>");
                if (measurement.Overload)
                {
                    summaryXml.Append("\n\t<measurement>");
                    summaryXml.Append("<value style=\"color: crimson; font-weight:bold;\">");
                    summaryXml.Append(Language.Overload + "</value>");
                    summaryXml.Append("</measurement>\n");
                }

                // LAE is written only together with LAeq and has no presence check of its own.
                if ((measurement.GetValue("LAeq") != null))
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LAeq</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LAeq"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LAE</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LAE"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");

                }
                // In this style LAFMax comes before LAFMin, the reverse of the order used in
                // styles 0 and 1.
                if ((measurement.GetValue("LAFMax") != null))
                {

                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LAFMax</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LAFMax"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }
                if ((measurement.GetValue("LAFMin") != null))
                {
                    summaryXml.Append("<measurement>");
                    summaryXml.Append("<value>LAFMin</value>");
                    summaryXml.Append("<value>");
                    summaryXml.Append(this.SimpleValueLookup("LAFMin"));
                    summaryXml.Append(" dB</value>");
                    summaryXml.Append("</measurement>");
                }

                // The Summary group closes before the Lns groups, so those are siblings rather
                // than children of it.
                summaryXml.Append("</data>");
                summaryXml.Append("</group>");

                // Lns is split between two groups. The first holds up to seven entries, and the
                // second holds everything from index seven on. For example, 10 entries give 7 rows
                // and then 3, 7 entries give one group of 7 and no second group, and a null or
                // empty array gives neither.
                if (measurement.Lns != null && measurement.Lns.Length > 0)
                {
                    // "x" is shifted only when at least one Lns entry exists, so "x" is left
                    // unchanged when there are no entries.
                    attributes["x"] = (int.Parse(attributes["x"]) + 150).ToString();
                    // These groups are given an empty string as their title.
                    this.CreateGroupElement(attributes, summaryXml, "");
                    summaryXml.Append("<data>");
                    // The loop stops at seven or at the end of the array, whichever comes first,
                    // so a short array is not read past its end.
                    for (int i = 0; i < 7 && i < measurement.Lns.Length; i++)
                    {
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>");
                        // Entry labels are looked up through StringManager using each item's Name
                        // as the key, unlike the fixed labels used in the other rows.
                        summaryXml.Append(StringManager.GetString(measurement.Lns[i].Name) );
                        summaryXml.Append("</value>");
                        summaryXml.Append("<value>");
                        // Values do not go through SimpleValueLookup. The entry is converted with
                        // ValueHelper.ToSingle, rounded to one decimal by Math.Round with its
                        // default round-half-to-even rule, then formatted by ShowValue. For
                        // example, 63.47 becomes 63.5.
                        summaryXml.Append(ShowValue(Math.Round(Data.ValueHelper.ToSingle( measurement.Lns[i]), 1)));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");
                    }
                    summaryXml.Append("</data>");
                    summaryXml.Append("</group>");
                }

                // The second group is needed only for more than seven entries, and its own x shift
                // puts it after the first Lns group.
                if (measurement.Lns != null && measurement.Lns.Length > 7)
                {
                    attributes["x"] = (int.Parse(attributes["x"]) + 150).ToString();
                    this.CreateGroupElement(attributes, summaryXml, "");
                    summaryXml.Append("<data>");
                    // Starts at index seven, where the first loop stopped, and runs to the end
                    // with no upper limit, so all remaining entries share this group.
                    for (int i = 7; i < measurement.Lns.Length; i++)
                    {
                        summaryXml.Append("<measurement>");
                        summaryXml.Append("<value>");
                        summaryXml.Append(StringManager.GetString(measurement.Lns[i].Name));
                        summaryXml.Append("</value>");
                        summaryXml.Append("<value>");
                        // Formatting matches the first Lns group, so values in both groups are
                        // rounded the same way.
                        summaryXml.Append(ShowValue(Math.Round(Data.ValueHelper.ToSingle(measurement.Lns[i]), 1)));
                        summaryXml.Append(" dB</value>");
                        summaryXml.Append("</measurement>");
                    }
                    summaryXml.Append("</data>");
                    summaryXml.Append("</group>");
                }



            }
            
            // The result is a series of group elements one after another, with no single root
            // element around them.
            return summaryXml.ToString();
        }


        /// <summary>
        /// Adds the ln summary.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="name">The name.</param>
        private void AddLnSummary(StringBuilder data, string name)
        {
            // Looks up the named value and appends one measurement row to the builder the caller
            // passes in. Nothing is appended when GetValue returns null.
            AcousticValue measure = measurement.GetValue(name);
            if (measure != null)
            {
                // No data or group wrapper is added here, so the caller must already have opened a
                // data element in the builder.
                data.Append("<measurement>");
                data.Append("<value>");
                // The label comes from the returned value's own Name, not from the name argument,
                // and is not passed through StringManager.
                data.Append(measure.Name);
                data.Append("</value>");
                data.Append("<value>");
                // The number goes through Value.ToString() and then ShowValue, with no rounding
                // step, unlike the Lns rows in GenerateSummary.
                data.Append(ShowValue(measure.Value.ToString()));
                // The unit is fixed to " dB" whatever value is looked up.
                data.Append(" dB</value>");
                data.Append("</measurement>");
            }
        }
    }
}
