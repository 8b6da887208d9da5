/*
 * Fills a report template. Generate streams the template XML at reportFileName into a new
 * temporary XML file, copying ordinary markup and replacing data-bound elements with generated
 * content. An element with a source attribute is sent by name to report, value, graph, table or
 * custom handling, and the report element stores the data source and calls LoadData before the
 * elements that follow it are read. The string builders here emit raw markup fragments from the
 * current measurement or the selected measurements: groups of label/value rows, labelled graph
 * images, and project, place and person blocks. Generate sets reportTemp and clears imageFiles,
 * and the picture file names built in the blocks are made from both.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Windows;
using LanleLia.Squid.Report;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Resources;
using LanleLia.Squid.Languages;
using LanleLia.Data;
using LanleLia.Goldfish.Data;

namespace LanleLia.Goldfish
{
    public partial class GoldfishReport : LanleLia.Squid.Report.Report
    {
        /// <summary>
        /// Builds the "NoisePen Data" group, which has six label/value rows: dose, estimated dose,
        /// a count of LAeq samples at or above 115, ULT as a duration, and two peak-band counts
        /// taken from a time history. With a first custom integrator the dose keys are
        /// Dose1/EstDose1. Without one, when LAeq exists, the keys are Dose/EstDose. With neither,
        /// the result is an empty string. attributes must hold an integer "x", and that entry is
        /// rewritten in place.
        /// </summary>
        string GenerateNoisePenMiscData(Dictionary<string, string> attributes)
        {
            StringBuilder data = new StringBuilder();
            // The peak counts are turned into strings once, and every output branch reuses them.
            string peak137count, tempString, peak135137count;
            int peak135137 = 0;
            // This threshold is compared with a strict greater-than, so a level of exactly 85.0
            // does not add to count85.
            float usl = 85.0f;
            int count115 = 0;
            int count85 = 0;
            int peak137 = 0;
            // LCPeak is used whenever the measurement detail has that key. Otherwise the peak
            // history is read under LZPeak.
            if (measurement.Detail.ContainsKey("LCPeak"))
            {
                tempString = "LCPeak";
            }
            else
            {
                tempString = "LZPeak";
            }

            // Each core call below overwrites max through its out parameter.
            double max;
            try
            {
                // The same markers list is passed to both GetTimeHistory calls.
                List<Marker> markers = new List<Marker>();
                List<string> dbHistories = new List<string>(((GoldfishCore)core).GetAvailableTimeHistory(measurement, out max));
                // Each time-history entry pairs a timestamp with a list of levels, and every level
                // in that list is counted on its own.
                IList<Tuple<DateTime, IList<float>>> heights = ((GoldfishCore)core).GetTimeHistory(measurement, "LAeq", out max, markers);
                // The core is cast to GoldfishCore on every call. An InvalidCastException is not
                // caught by the NullReferenceException handler below and leaves the method.
                foreach (var entry in ((GoldfishCore)core).GetTimeHistory(measurement, tempString, out max, markers))
                {
                    foreach (var level in entry.Item2)
                    {
                        // The bands do not overlap. 137.0 falls in the 135–137 band because the
                        // first test is strict. 137.1 counts as above 137. 134.9 counts in neither
                        // band.
                        if (level > 137.0f)
                            peak137 += 1;
                        else if (level >= 135.0f)
                            peak135137 += 1;
                    }
                }

                foreach (var entry in heights)
                {
                    foreach (var level in entry.Item2)
                    {
                        // The two tests are independent. A 120 dB sample raises both count115 and
                        // count85, and 115.0 counts because this test is inclusive.
                        if (level >= 115.0f)
                        {
                            count115 += 1;
                        }
                        if (level > usl)
                            count85 += 1;
                    }
                }
            }
            catch (NullReferenceException) { }

            // If fetching or walking a time history throws NullReferenceException, counting stops
            // at that point. The counters keep whatever they had reached, possibly zero, and the
            // rows below are still written.
            peak137count = peak137.ToString();
            peak135137count = peak135137.ToString();

            // A configured first integrator takes priority over the plain LAeq branch.
            if (measurement.CustomIntegrator1 != null)
            {
                // Rewrites "x" in the dictionary as a normalised integer, e.g. "040" becomes "40".
                // A missing key or non-numeric text throws here, before anything is appended.
                attributes["x"] = int.Parse(attributes["x"]).ToString();
                // Opens the group with x, y and size copied from attributes. The matching </group>
                // is appended at the end of this branch.
                CreateGroupElement(attributes, data, "NoisePen Data");

                data.Append("<data>");
                // Lavg and non-Lavg integrators both produce the same six rows, read from the
                // Dose1 and EstDose1 values.
                if (measurement.CustomIntegrator1.IsLavgIntegrator)
                {
                    // Each row is a measurement element holding a label value and a data value.
                    // Dose values get a " %" suffix after the looked-up text.
                    data.Append("<measurement>");
                    data.Append("<value>" + Language.Dose1 + "</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("Dose1"));
                    data.Append(" %</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>" + Language.EstDose1 + "</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("EstDose1"));
                    data.Append(" %</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>115 dBA Exceeded </value>");
                    data.Append("<value>");
                    data.Append(count115.ToString());
                    data.Append("</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>ULT </value>");
                    data.Append("<value>");
                    try
                    {
                        // ULT is parsed with the invariant culture as seconds and truncated to
                        // whole seconds. For example, "3725.8" becomes 3725 s and prints as
                        // 01:02:05.
                        data.Append(new TimeSpan(0, 0, (int)float.Parse(SimpleValueLookup("ULT"), CultureInfo.InvariantCulture)).ToString());
                    }
                    catch (FormatException)
                    {
                        // A ULT value that is not a number prints as a zero duration, 00:00:00.
                        data.Append(new TimeSpan().ToString());
                    }
                    data.Append("</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    // The 135–137 band includes both ends, matching the counting loop above.
                    data.Append("<value>Peak (135-137 dB) </value>");
                    data.Append("<value>");
                    data.Append(peak135137count);
                    data.Append("</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>Peak > 137 dB </value>");
                    data.Append("<value>");
                    data.Append(peak137count);
                    data.Append("</value>");
                    data.Append("</measurement>");
                }
                else
                {
                    // Non-Lavg integrators get the same rows and keys as the Lavg branch.
                    data.Append("<measurement>");
                    data.Append("<value>" + Language.Dose1 + "</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("Dose1"));
                    data.Append(" %</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>" + Language.EstDose1 + "</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("EstDose1"));
                    data.Append(" %</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>115 dBA Exceeded </value>");
                    data.Append("<value>");
                    data.Append(count115.ToString());
                    data.Append("</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>ULT </value>");
                    data.Append("<value>");
                    try
                    {
                        data.Append(new TimeSpan(0, 0, (int)float.Parse(SimpleValueLookup("ULT"), CultureInfo.InvariantCulture)).ToString());
                    }
                    catch (FormatException)
                    {
                        data.Append(new TimeSpan().ToString());
                    }
                    data.Append("</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>Peak (135-137 dB) </value>");
                    data.Append("<value>");
                    data.Append(peak135137count);
                    data.Append("</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>Peak > 137 dB </value>");
                    data.Append("<value>");
                    data.Append(peak137count);
                    data.Append("</value>");
                    data.Append("</measurement>");
                }
                data.Append("</data>");
                data.Append("</group>");
            }
            else if (measurement.GetValue("LAeq") != null)
            {
                // x is normalised the same way as in the integrator branch.
                attributes["x"] = int.Parse(attributes["x"]).ToString();
                CreateGroupElement(attributes, data, "NoisePen Data");

                data.Append("<data>");
                data.Append("<measurement>");
                data.Append("<value>" + Language.Dose1 + "</value>");
                data.Append("<value>");
                // Without a custom integrator, the unsuffixed Dose and EstDose values are shown,
                // still under the Dose1 and EstDose1 labels.
                data.Append(SimpleValueLookup("Dose"));
                data.Append(" %</value>");
                data.Append("</measurement>");

                data.Append("<measurement>");
                data.Append("<value>" + Language.EstDose1 + "</value>");
                data.Append("<value>");
                data.Append(SimpleValueLookup("EstDose"));
                data.Append(" %</value>");
                data.Append("</measurement>");

                data.Append("<measurement>");
                data.Append("<value>115 dBA Exceeded </value>");
                data.Append("<value>");
                data.Append(count115.ToString());
                data.Append("</value>");
                data.Append("</measurement>");

                data.Append("<measurement>");
                data.Append("<value>ULT </value>");
                data.Append("<value>");
                try
                {
                    data.Append(new TimeSpan(0, 0, (int)float.Parse(SimpleValueLookup("ULT"), CultureInfo.InvariantCulture)).ToString());
                }
                catch (FormatException)
                {
                    data.Append(new TimeSpan().ToString());
                }
                data.Append("</value>");
                data.Append("</measurement>");

                data.Append("<measurement>");
                data.Append("<value>Peak (135-137 dB) </value>");
                data.Append("<value>");
                data.Append(peak135137count);
                data.Append("</value>");
                data.Append("</measurement>");

                data.Append("<measurement>");
                data.Append("<value>Peak > 137 dB </value>");
                data.Append("<value>");
                data.Append(peak137count);
                data.Append("</value>");
                data.Append("</measurement>");
                data.Append("</data>");
                data.Append("</group>");
            }
            // Empty when neither the integrator branch nor the LAeq branch ran.
            return data.ToString();
        }

        /// <summary>
        /// Builds the group for the second integrator. With a custom second integrator, a Lavg type
        /// gives four rows (Lavg, TWA, dose, estimated dose) and any other type gives seven rows
        /// (LAeq, LEPd, dose, estimated dose, LAE, exposure, estimated exposure). Without one, the
        /// seven-row form is used when LAeq2 exists. Otherwise the result is an empty string. Every
        /// value is read from a key ending in 2.
        /// </summary>
        string GenerateIntegrator2Data(Dictionary<string, string> attributes)
        {
            StringBuilder data = new StringBuilder();

            if (measurement.CustomIntegrator2 != null)
            {
                // The same "x" normalisation as the NoisePen group; a missing or non-integer x
                // throws.
                attributes["x"] = int.Parse(attributes["x"]).ToString();
                // The group is named after the configured integrator's friendly name.
                CreateGroupElement(attributes, data, measurement.CustomIntegrator2.FriendlyName);

                data.Append("<data>");
                // Lavg integrators show level, TWA and dose rows, each with a dB or % suffix.
                if (measurement.CustomIntegrator2.IsLavgIntegrator)
                {
                    data.Append("<measurement>");
                    data.Append("<value>Lavg</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("Lavg2"));
                    data.Append(" dB</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>TWA</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("TWA2"));
                    data.Append(" dB</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>" + Language.Dose1 + "</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("Dose2"));
                    data.Append(" %</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>" + Language.EstDose1 + "</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("EstDose2"));
                    data.Append(" %</value>");
                    data.Append("</measurement>");
                }
                else
                {
                    // Non-Lavg integrators show the equivalent-level set, with exposure values
                    // suffixed " Pa2h".
                    data.Append("<measurement>");
                    data.Append("<value>LAeq</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("LAeq2"));
                    data.Append(" dB</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>" + Language.LEPd + "</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("LEPd2"));
                    data.Append(" dB</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>" + Language.Dose1 + "</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("Dose2"));
                    data.Append(" %</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>" + Language.EstDose1 + "</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("EstDose2"));
                    data.Append(" %</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>LAE</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("LAE2"));
                    data.Append(" dB</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>" + Language.Exposure + "</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("Exposure2"));
                    data.Append(" Pa2h</value>");
                    data.Append("</measurement>");

                    data.Append("<measurement>");
                    data.Append("<value>" + Language.EstExposure1 + "</value>");
                    data.Append("<value>");
                    data.Append(SimpleValueLookup("EstExposure2"));
                    data.Append(" Pa2h</value>");
                    data.Append("</measurement>");
                }
                data.Append("</data>");
                data.Append("</group>");
            }
            else if (measurement.GetValue("LAeq2") != null)
            {
                // With no second custom integrator but an LAeq2 value, the group takes the ISO
                // LAeq integrator's name and shows the same seven rows as the non-Lavg branch.
                attributes["x"] = int.Parse(attributes["x"]).ToString();
                CreateGroupElement(attributes, data, Integrator.ISO_LAEQ.FriendlyName);

                data.Append("<data>");
                data.Append("<measurement>");
                data.Append("<value>LAeq</value>");
                data.Append("<value>");
                data.Append(SimpleValueLookup("LAeq2"));
                data.Append(" dB</value>");
                data.Append("</measurement>");

                data.Append("<measurement>");
                data.Append("<value>" + Language.LEPd + "</value>");
                data.Append("<value>");
                data.Append(SimpleValueLookup("LEPd2"));
                data.Append(" dB</value>");
                data.Append("</measurement>");

                data.Append("<measurement>");
                data.Append("<value>" + Language.Dose1 + "</value>");
                data.Append("<value>");
                data.Append(SimpleValueLookup("Dose2"));
                data.Append(" %</value>");
                data.Append("</measurement>");

                data.Append("<measurement>");
                data.Append("<value>" + Language.EstDose1 + "</value>");
                data.Append("<value>");
                data.Append(SimpleValueLookup("EstDose2"));
                data.Append(" %</value>");
                data.Append("</measurement>");

                data.Append("<measurement>");
                data.Append("<value>LAE</value>");
                data.Append("<value>");
                data.Append(SimpleValueLookup("LAE2"));
                data.Append(" dB</value>");
                data.Append("</measurement>");

                data.Append("<measurement>");
                data.Append("<value>" + Language.Exposure + "</value>");
                data.Append("<value>");
                data.Append(SimpleValueLookup("Exposure2"));
                data.Append(" Pa2h</value>");
                data.Append("</measurement>");

                data.Append("<measurement>");
                data.Append("<value>" + Language.EstExposure1 + "</value>");
                data.Append("<value>");
                data.Append(SimpleValueLookup("EstExposure2"));
                data.Append(" Pa2h</value>");
                data.Append("</measurement>");
                data.Append("</data>");
                data.Append("</group>");

            }
            // Empty when neither branch ran.
            return data.ToString();
        }

        /// <summary>
        /// Writes a filled copy of the template to a new temp XML file in one forward pass and
        /// returns that file's path, which is also stored in reportTemp. Each template node maps to
        /// zero or more output nodes. Elements with a source attribute are replaced by looked-up
        /// values, graphs, tables or custom markup, and constants are collected without output.
        /// </summary>
        public override string Generate()
        {
            // Picture file names built during this pass use imageFiles.Count, so the list is
            // emptied before any element is processed.
            imageFiles.Clear();
            // The file name is random, and reportTemp is set before reading starts so picture
            // names built during the pass share this file's prefix.
            string newFileName = Report.REPORT_TEMP_PATH + Path.GetRandomFileName() + ".xml";
            reportTemp = newFileName;
            XmlTextReader xtr = new XmlTextReader(reportFileName);
            // With no resolver, external DTDs and entities referenced by the template are not
            // fetched.
            xtr.XmlResolver = null;
            XmlTextWriter xtw = new XmlTextWriter(newFileName, Encoding.UTF8);

            // The declaration is written by hand as a processing instruction, which is why the
            // template's own XmlDeclaration node is skipped below. The stylesheet instruction
            // points the output at XSLT_PATH.
            xtw.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
            xtw.WriteRaw(Environment.NewLine);
            xtw.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + Report.XSLT_PATH + "\"");
            xtw.WriteRaw(Environment.NewLine);

            // Template EndElement nodes close whatever element the writer has open, so each start
            // handled below must leave open exactly the elements whose closing tags are still to
            // come.
            while (xtr.Read())
            {
                switch (xtr.NodeType)
                {
                    case XmlNodeType.Comment:
                        xtw.WriteComment(xtr.Value);
                        break;

                    case XmlNodeType.DocumentType:
                        // The DOCTYPE node's value is written as escaped text, not as a DOCTYPE
                        // declaration.
                        xtw.WriteString(xtr.Value);
                        break;

                    case XmlNodeType.Element:
                        // The image and title elements are rebuilt from their text content instead
                        // of being copied node by node.
                        if (xtr.Name == "image")
                        {
                            xtw.WriteStartElement(xtr.Name);
                            xtw.WriteAttributes(xtr, true);

                            // ReadString consumes the element's text. The next Read then moves
                            // past the element's closing tag, so the loop never sees it, and the
                            // end element is written below instead.
                            string value = xtr.ReadString();
                            // "custom_logo" resolves to the CustomLogo path when one is set,
                            // otherwise to the image manager's "blank" image.
                            if (value == "custom_logo")
                            {
                                // Check if there is a custom logo set
                                if (CustomLogo != null && CustomLogo.Length > 0)
                                {
                                    value = CustomLogo;
                                }
                                else
                                {
                                    // Use the blank image instead
                                    value = ImageManager.GetPath("blank");
                                }
                            }
                            else
                            {
                                // A value with no extension, or a path that is not rooted, is
                                // treated as an image name and resolved through ImageManager. For
                                // example, "logo" and "img\a.png" are resolved, while
                                // "C:\img\a.png" is used as is.
                                if (Path.GetExtension(value).Length == 0 || !Path.IsPathRooted(value))
                                {
                                    value = ImageManager.GetPath(value);
                                }
                            }
                            xtw.WriteString("file://" + value);

                            xtw.WriteEndElement();
                        }
                        else if (xtr.Name == "title")
                        {
                            xtw.WriteStartElement(xtr.Name);
                            // The title text is kept in the title field and written back
                            // unchanged. The closing tag is written here for the same ReadString
                            // reason as with image.
                            title = xtr.ReadString();
                            xtw.WriteString(title);
                            xtw.WriteEndElement();
                        }
                        else if (!xtr.HasAttributes)
                        {
                            // Attribute-less elements are copied by name.
                            xtw.WriteStartElement(xtr.Name);
                            // An empty element produces no EndElement node, so it is closed at
                            // once.
                            if (xtr.IsEmptyElement)
                            {
                                xtw.WriteEndElement();
                            }
                        }
                        else
                        {
                            // Attributes are copied into a dictionary so the handlers below can
                            // test for keys and read values by name.
                            Dictionary<string, string> attributes = new Dictionary<string, string>();
                            for (int i = 0; i < xtr.AttributeCount; i++)
                            {
                                xtr.MoveToAttribute(i);
                                attributes.Add(xtr.Name, xtr.Value);
                            }
                            // Returns the reader from the last attribute to the element, so Name
                            // and IsEmptyElement below refer to the element again.
                            xtr.MoveToElement();

                            if (xtr.Name == "constant")
                            {
                                // A constant marked prompt="true" is skipped. A prompt value other
                                // than true or false makes bool.Parse throw FormatException. The
                                // first definition of a name wins, and nothing is written to the
                                // output for constants.
                                if (!attributes.ContainsKey("prompt") || !bool.Parse(attributes["prompt"]))
                                {
                                    if (!constants.ContainsKey(attributes["name"]))
                                    {
                                        constants.Add(attributes["name"], attributes["value"]);
                                    }
                                }
                            }
                            else if (xtr.Name == "variable")
                            {
                                // A variable element is replaced by its value, written as escaped
                                // text. A missing or unknown name writes nothing.
                                if (attributes.ContainsKey("name"))
                                {
                                    string key = attributes["name"];
                                    if (variables.ContainsKey(key))
                                    {
                                        xtw.WriteString(variables[key].Value);
                                    }
                                }
                            }
                            else if (!attributes.ContainsKey("source"))
                            {
                                // Elements with attributes but no source are copied with their
                                // attributes.
                                xtw.WriteStartElement(xtr.Name);
                                xtw.WriteAttributes(xtr, true);
                                if (xtr.IsEmptyElement)
                                {
                                    xtw.WriteEndElement();
                                }
                            }
                            else
                            {
                                // Comma lists are split and trimmed: params="LAeq, LCPeak" becomes
                                // ["LAeq", "LCPeak"]. Empty segments stay as empty strings, and an
                                // absent attribute gives an empty array.
                                string dataSource = attributes["source"];
                                string[] dataSourceParams = new string[0];
                                if (attributes.ContainsKey("params"))
                                {
                                    dataSourceParams = attributes["params"].Split(',');
                                    for (int i = 0; i < dataSourceParams.Length; i++)
                                    {
                                        dataSourceParams[i] = dataSourceParams[i].Trim();
                                    }
                                }
                                string[] dataSourceFilter = new string[0];
                                if (attributes.ContainsKey("filter"))
                                {
                                    dataSourceFilter = attributes["filter"].Split(',');
                                    for (int i = 0; i < dataSourceFilter.Length; i++)
                                    {
                                        dataSourceFilter[i] = dataSourceFilter[i].Trim();
                                    }
                                }
                                string[] columns = new string[0];
                                if (attributes.ContainsKey("columns"))
                                {
                                    columns = attributes["columns"].Split(',');
                                    for (int i = 0; i < columns.Length; i++)
                                    {
                                        columns[i] = columns[i].Trim();
                                    }
                                }

                                // Dispatch is on the element name. Names other than the five
                                // handled here are copied like plain elements.
                                switch (xtr.Name)
                                {
                                    case "report":
                                        // The report element is rewritten with a style attribute.
                                        // Its other attributes are not copied, and the element
                                        // stays open for the template's closing tag.
                                        xtw.WriteStartElement("report");
                                        // Add custom style
                                        if (attributes.ContainsKey("style"))
                                        {
                                            xtw.WriteAttributeString("style", attributes["style"]);
                                        }
                                        else
                                        {
                                            // Without a style attribute, the default stylesheet is
                                            // Report.css in REPORTS_DIR, as a file URL.
                                            xtw.WriteAttributeString("style", "file://" + Report.REPORTS_DIR + "Report.css");
                                        }
                                        if (attributes.ContainsKey("landscape"))
                                        {
                                            try
                                            {
                                                // An unparsable landscape value is ignored, leaving
                                                // the landscape field as it was.
                                                this.landscape = bool.Parse(attributes["landscape"]);
                                            }
                                            catch (FormatException)
                                            {
                                            }
                                            catch (ArgumentException)
                                            {
                                            }
                                        }
                                        // The data source, params and filter are stored before
                                        // LoadData is called.
                                        this.dataSource = dataSource;
                                        this.dataSourceParams = dataSourceParams;
                                        this.dataSourceFilter = dataSourceFilter;
                                        LoadData();
                                        break;

                                    case "value":
                                        // The looked-up value replaces the element as escaped
                                        // text.
                                        string value = ValueLookup(dataSource, dataSourceParams, dataSourceFilter);
                                        xtw.WriteString(value);
                                        break;

                                    case "graph":
                                        // A missing width or height is passed as 0. Text that is
                                        // not an integer throws FormatException from int.Parse.
                                        int width = 0, height = 0;
                                        if (attributes.ContainsKey("width"))
                                        {
                                            width = int.Parse(attributes["width"]);
                                        }
                                        if (attributes.ContainsKey("height"))
                                        {
                                            height = int.Parse(attributes["height"]);
                                        }
                                        string graph = GenerateGraph(dataSource, dataSourceParams, dataSourceFilter, width, height);
                                        // An empty path from GenerateGraph writes nothing.
                                        // Otherwise an image element is written, copying only the
                                        // x, y, width, height and fitwidth attributes present on
                                        // the graph element.
                                        if (graph.Length > 0)
                                        {
                                            xtw.WriteStartElement("image");
                                            if (attributes.ContainsKey("x"))
                                            {
                                                xtw.WriteAttributeString("x", attributes["x"]);
                                            }
                                            if (attributes.ContainsKey("y"))
                                            {
                                                xtw.WriteAttributeString("y", attributes["y"]);
                                            }
                                            if (attributes.ContainsKey("width"))
                                            {
                                                xtw.WriteAttributeString("width", attributes["width"]);
                                            }
                                            if (attributes.ContainsKey("height"))
                                            {
                                                xtw.WriteAttributeString("height", attributes["height"]);
                                            }
                                            if (attributes.ContainsKey("fitwidth"))
                                            {
                                                xtw.WriteAttributeString("fitwidth", attributes["fitwidth"]);
                                            }
                                            xtw.WriteString("file://" + graph);
                                            xtw.WriteEndElement();
                                        }
                                        break;

                                    case "table":
                                        // The table markup is built before the table element is
                                        // opened and is written raw, so it must already be
                                        // well-formed XML.
                                        string table = GenerateTable(dataSource, dataSourceParams, dataSourceFilter, columns);
                                        xtw.WriteStartElement("table");
                                        if (attributes.ContainsKey("x"))
                                        {
                                            xtw.WriteAttributeString("x", attributes["x"]);
                                        }
                                        if (attributes.ContainsKey("y"))
                                        {
                                            xtw.WriteAttributeString("y", attributes["y"]);
                                        }
                                        if (attributes.ContainsKey("size"))
                                        {
                                            xtw.WriteAttributeString("size", attributes["size"]);
                                        }
                                        xtw.WriteRaw(table);
                                        xtw.WriteEndElement();
                                        break;

                                    case "custom":
                                        // Custom content receives the full attribute dictionary
                                        // and is written raw, without escaping.
                                        xtw.WriteRaw(GenerateCustomContent(attributes, dataSource,
                                                                   dataSourceParams, dataSourceFilter));
                                        break;

                                    default:
                                        // Unknown source-bearing elements are copied with their
                                        // attributes.
                                        xtw.WriteStartElement(xtr.Name);
                                        xtw.WriteAttributes(xtr, true);
                                        if (xtr.IsEmptyElement)
                                        {
                                            xtw.WriteEndElement();
                                        }
                                        break;
                                }
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        // Closes the writer's innermost open element.
                        xtw.WriteEndElement();
                        break;

                    case XmlNodeType.Text:
                        // Text and whitespace are written through WriteString, which escapes
                        // markup characters.
                        xtw.WriteString(xtr.Value);
                        break;

                    case XmlNodeType.Whitespace:
                        xtw.WriteString(xtr.Value);
                        break;

                    // The declaration was already written at the top. Node types with no case
                    // here, such as CDATA or processing instructions, are dropped.
                    case XmlNodeType.None:
                    case XmlNodeType.EndEntity:
                    case XmlNodeType.XmlDeclaration:
                        break;
                }
            }
            // Closing the writer flushes the file, and the returned path is the one already stored
            // in reportTemp.
            xtr.Close();
            xtw.Close();
            return newFileName;
        }

        /// <summary>
        /// Builds a bold "frequency bands" label at x,y, followed by the OctaveSummary graph as an
        /// image placed 20 below it. attributes must hold x, y, width and height, and y, width and
        /// height must parse as integers.
        /// </summary>
        string GenerateOctaveSummary(Dictionary<string, string> attributes)
        {
            StringBuilder octave = new StringBuilder();
            // && binds tighter than ||, so octave data alone is enough. Third-octave data counts
            // only with SummaryStyle 3 or 4; for example, style 1 with only third-octave data
            // produces an empty string.
            if ((SummaryStyle == 3 || SummaryStyle == 4) && HasThirdOctave || HasOctave)
            {
                octave.Append("<label x=\"" + attributes["x"] + "\" y=\"" + attributes["y"] + "\" style=\"font-weight:bold;\">");
                octave.Append(Language.FrequencyBands + "</label>");
                // No params or filter are passed to the graph. The width and height attributes set
                // the graph's size.
                string frequencyBandGraph = GenerateGraph("OctaveSummary", new string[0], new string[0],
                                                          int.Parse(attributes["width"]), int.Parse(attributes["height"]));

                if (frequencyBandGraph.Length > 0)
                {
                    // The image sits 20 below the label; y="100" places it at y=120. If the graph
                    // path is empty, only the label is returned.
                    octave.Append("\n<image x=\"" + attributes["x"] +
                                  "\" y=\"" + (int.Parse(attributes["y"]) + 20).ToString() +
                                  "\" width=\"" + attributes["width"] +
                                  "\" height=\"" + attributes["height"] + "\">");
                    octave.Append("file://" + frequencyBandGraph + "</image>");
                }
            }
            return octave.ToString();
        }

        /// <summary>
        /// Adds a bold label and the TimeHistory graph 20 below it, but only when the report has
        /// time history; otherwise it returns an empty string. It needs the same x, y, width and
        /// height attributes as the octave summary.
        /// </summary>
        string GenerateTimeHistory(Dictionary<string, string> attributes)
        {
            StringBuilder timehistory = new StringBuilder();
            if (HasTimeHistory)
            {
                timehistory.Append("<label x=\"" + attributes["x"] + "\" y=\"" + attributes["y"] + "\" style=\"font-weight:bold;\">");
                timehistory.Append(Language.TimeHistory + "</label>");
                // The graph is requested from the "TimeHistory" source with no params or filter.
                string timeHistoryGraph = GenerateGraph("TimeHistory", new string[0], new string[0],
                                                        int.Parse(attributes["width"]), int.Parse(attributes["height"]));

                // If the graph is empty, only the label is returned.
                if (timeHistoryGraph.Length > 0)
                {
                    timehistory.Append("\n<image x=\"" + attributes["x"] +
                                  "\" y=\"" + (int.Parse(attributes["y"]) + 20).ToString() +
                                  "\" width=\"" + attributes["width"] +
                                  "\" height=\"" + attributes["height"] + "\">");
                    timehistory.Append("file://" + timeHistoryGraph + "</image>");
                }
            }
            return timehistory.ToString();
        }

        /// <summary>
        /// Works like GenerateTimeHistory, but draws the "TimeHistorySummary" graph under the same
        /// time-history label.
        /// </summary>
        string GenerateTHSummary(Dictionary<string, string> attributes)
        {
            StringBuilder timehistorysummary = new StringBuilder();
            if (HasTimeHistory)
            {
                timehistorysummary.Append("<label x=\"" + attributes["x"] + "\" y=\"" + attributes["y"] + "\" style=\"font-weight:bold;\">");
                timehistorysummary.Append(Language.TimeHistory + "</label>");
                string timeHistorySummaryGraph = GenerateGraph("TimeHistorySummary", new string[0], new string[0],
                                                        int.Parse(attributes["width"]), int.Parse(attributes["height"]));

                // If the graph is empty, only the label is returned.
                if (timeHistorySummaryGraph.Length > 0)
                {
                    timehistorysummary.Append("\n<image x=\"" + attributes["x"] +
                                  "\" y=\"" + (int.Parse(attributes["y"]) + 20).ToString() +
                                  "\" width=\"" + attributes["width"] +
                                  "\" height=\"" + attributes["height"] + "\">");
                    timehistorysummary.Append("file://" + timeHistorySummaryGraph + "</image>");
                }
            }
            return timehistorysummary.ToString();
        }

        /// <summary>
        /// Builds the project group when showProject is set. The project comes from the single
        /// measurement if one is set. Otherwise it comes from the measurement list, but only when
        /// every entry agrees. In any other case the result is an empty string.
        /// </summary>
        string GenerateProject(Dictionary<string, string> attributes)
        {
            if (showProject)
            {
                LanleLia.Goldfish.Data.Project project = null;

                if (measurement != null)
                {
                    project = measurement.Project;
                }

                // Entries are compared with Equals. A list whose projects are [null, A, A] yields
                // A, because null entries before the first project are passed over. [A, B] yields
                // no project and no output.
                if (project == null && measurements != null && measurements.Length > 0)
                {
                    foreach (GoldfishMeasurement m in measurements)
                    {
                        if (project == null)
                        {
                            project = m.Project;
                        }
                        else if (!project.Equals(m.Project))
                        {
                            // More than one different project is selected
                            project = null;
                            break;
                        }
                    }
                }
                
                if (project != null)
                {
                    StringBuilder data = new StringBuilder();

                    CreateGroupElement(attributes, data, Language.Project);

                    data.Append("<data>");
                    data.Append("<measurement>");

                    // A picture is written as a 30x30 PNG and shown in a value cell before the
                    // name, all on one row.
                    if (project.Picture != null && project.Picture.Length > 0)
                    {
                        data.Append("<value>");
                        // The file name is reportTemp plus "_image" and the current count of
                        // imageFiles, so this depends on Generate having set reportTemp first.
                        string filename = reportTemp + "_image" + (imageFiles.Count) + ".png";
                        SaveImage(project.Picture, 30, 30, filename);
                        data.Append("<image>");
                        data.Append(filename);
                        data.Append("</image>");
                        data.Append("</value>");
                    }

                    data.Append("<value>");
                    // The name is shortened by LimitString to 25 before escaping, so the limit
                    // applies to the raw text. For example, "A&B" becomes "A&amp;B".
                    data.Append(SecurityElement.Escape(LimitString(project.Name, 25)));
                    data.Append("</value>");

                    data.Append("</measurement>");
                    data.Append("</data>");
                    data.Append("</group>");

                    return data.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Opens a group element and leaves it open, so the caller must append the closing
        /// &lt;/group&gt;. The name and attribute values are inserted without escaping; a group
        /// without a name gets an empty one.
        /// </summary>
        private void CreateGroupElement(Dictionary<string, string> attributes, StringBuilder data, string name = "")
        {
            // Only x, y and size are copied, in that order, each followed by a space. For example,
            // the result is <group x="10" y="20" name="Person" >.
            data.Append("<group ");
            if (attributes.ContainsKey("x"))
            {
                data.Append("x=\"");
                data.Append(attributes["x"]);
                data.Append("\" ");
            }
            if (attributes.ContainsKey("y"))
            {
                data.Append("y=\"");
                data.Append(attributes["y"]);
                data.Append("\" ");
            }
            if (attributes.ContainsKey("size"))
            {
                data.Append("size=\"");
                data.Append(attributes["size"]);
                data.Append("\" ");
            }
            data.Append("name=\"");
            data.Append(name);
            data.Append("\" >");
        }
        /// <summary>
        /// Opens a section element, copying width, height, absolute and break when present. It adds
        /// a name only when one is non-empty and leaves the element open, so the caller must append
        /// &lt;/section&gt;. Values are inserted without escaping.
        /// </summary>
        private static void CreateSectionElement(Dictionary<string, string> attributes, StringBuilder data, string name = null)
        {
            data.Append("<section ");
            if (attributes.ContainsKey("width"))
            {
                data.Append("width=\"");
                data.Append(attributes["width"]);
                data.Append("\" ");
            }
            if (attributes.ContainsKey("height"))
            {
                data.Append("height=\"");
                data.Append(attributes["height"]);
                data.Append("\" ");
            }
            if (attributes.ContainsKey("absolute"))
            {
                data.Append("absolute=\"");
                data.Append(attributes["absolute"]);
                data.Append("\" ");
            }
            if (attributes.ContainsKey("break"))
            {
                data.Append("break=\"");
                data.Append(attributes["break"]);
                data.Append("\" ");
            }
            if (name != null && name != "")
            {
                data.Append("name=\"");
                data.Append(name);
                data.Append("\"");
            }
            // With no attributes and no name the result is "<section  >". The spaces are harmless
            // inside the tag.
            data.Append(" >");
        }

        /// <summary>
        /// Builds the place group when showPlace is set, using the same single-measurement or
        /// all-agree rule as the project group. The block has two rows: name and building.
        /// </summary>
        string GeneratePlace(Dictionary<string, string> attributes)
        {
            if (showPlace)
            {
                LanleLia.Goldfish.Data.Place place = null;

                if (measurement != null)
                {
                    place = measurement.Place;
                }

                // Place values are compared with Equals. Any mismatch clears the place and ends
                // the search, so the result is an empty string.
                if (place == null && measurements != null && measurements.Length > 0)
                {
                    foreach (GoldfishMeasurement m in measurements)
                    {
                        if (place == null)
                        {
                            place = m.Place;
                        }
                        else if (!place.Equals(m.Place))
                        {
                            // More than one different place is selected
                            place = null;
                            break;
                        }
                    }
                }

                if (place != null)
                {
                    StringBuilder data = new StringBuilder();

                    CreateGroupElement(attributes, data, Language.Place);

                    data.Append("<data>");
                    data.Append("<measurement>");

                    if (place.Picture != null && place.Picture.Length > 0)
                    {
                        // The picture cell spans both rows, so the building row below has a single
                        // value.
                        data.Append("<value rowspan=\"2\">");
                        string filename = reportTemp + "_image" + (imageFiles.Count) + ".png";
                        SaveImage(place.Picture, 30, 30, filename);
                        data.Append("<image>");
                        data.Append(filename);
                        data.Append("</image>");
                        data.Append("</value>");
                    }

                    data.Append("<value>");
                    // Name and building are each limited to 25 characters and then XML-escaped.
                    data.Append(SecurityElement.Escape(LimitString(place.Name, 25)));
                    data.Append("</value>");

                    data.Append("</measurement>");
                    data.Append("<measurement>");

                    data.Append("<value>");
                    data.Append(SecurityElement.Escape(LimitString(place.Building, 25)));
                    data.Append("</value>");

                    data.Append("</measurement>");
                    data.Append("</data>");
                    data.Append("</group>");

                    return data.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Builds the person group when showPerson is set, using the same single-measurement or
        /// all-agree rule as project and place. The block has two rows: full name and department.
        /// </summary>
        string GeneratePerson(Dictionary<string, string> attributes)
        {
            if (showPerson)
            {
                LanleLia.Goldfish.Data.Person person = null;

                if (measurement != null)
                {
                    person = measurement.Person;
                }

                // Person values are compared with Equals. A mismatch clears the person and ends
                // the search, so the result is an empty string.
                if (person == null && measurements != null && measurements.Length > 0)
                {
                    foreach (GoldfishMeasurement m in measurements)
                    {
                        if (person == null)
                        {
                            person = m.Person;
                        }
                        else if (!person.Equals(m.Person))
                        {
                            // More than one different person is selected
                            person = null;
                            break;
                        }
                    }
                }
                
                if (person != null)
                {
                    StringBuilder data = new StringBuilder();

                    CreateGroupElement(attributes, data, Language.Person);

                    data.Append("<data>");
                    data.Append("<measurement>");

                    if (person.Picture != null && person.Picture.Length > 0)
                    {
                        // The picture cell spans the name and department rows. Its file name comes
                        // from reportTemp and imageFiles.Count, the same way as the project
                        // picture.
                        data.Append("<value rowspan=\"2\">");
                        string filename = reportTemp + "_image" + (imageFiles.Count) + ".png";
                        SaveImage(person.Picture, 30, 30, filename);
                        data.Append("<image>");
                        data.Append(filename);
                        data.Append("</image>");
                        data.Append("</value>");
                    }

                    data.Append("<value>");
                    data.Append(SecurityElement.Escape(LimitString(person.FullName, 25)));
                    data.Append("</value>");

                    data.Append("</measurement>");
                    data.Append("<measurement>");

                    data.Append("<value>");
                    // The department is limited to 25 characters and escaped, the same as the full
                    // name.
                    data.Append(SecurityElement.Escape(LimitString(person.Department, 25)));
                    data.Append("</value>");

                    data.Append("</measurement>");
                    data.Append("</data>");
                    data.Append("</group>");

                    return data.ToString();
                }
            }
            return "";
        }
    }
}
