/*
 * Builds an XML-style string that lists measurements as a table: a header of column names, then
 * one measurement element per row with one value per requested column. A "CUSTOM" entry in the
 * requested columns is replaced by the descriptions in customDataTypes, and those columns are read
 * through the row indexer.
 */
using System;
using System.Collections.Generic;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Report;

namespace LanleLia.Goldfish {
    public partial class GoldfishReport : Report {
        private string ShowMeasurementList(string[] columns) {
            List<string> columnList = new List<string>(columns);
            int customIndex = columnList.IndexOf("CUSTOM");
            if (customIndex >= 0) { // Remove item CUSTOM from list and add added custom data descriptions
                // The custom columns go at the end, not where CUSTOM stood. For example,
                // ["Time","CUSTOM","Name"] with two custom types becomes ["Time","Name",c1,c2].
                // Only the first CUSTOM is replaced.
                columnList.RemoveAt(customIndex);
                foreach (Tuple<string, string> item in customDataTypes) {
                    columnList.Add(item.Item2);
                }
            }
            // Print header
            var sb = new System.Text.StringBuilder();
            sb.Append("<data><info>");
            foreach (string column in columnList) {
                sb.Append("<type>");
                sb.Append(GetColumnName(column));
                sb.Append("</type>");
            }
            sb.Append("</info>");
            
            // Print values
            foreach (GoldfishMeasurement row in measurements) {
                sb.Append("<measurement>");
                foreach (string column in columnList) {
                    sb.Append("<value>");
                    switch (column) {
                        case "Time": sb.Append(row.Time); break;
                        // Text fields are passed through SecurityElement.Escape so that characters
                        // such as < and & do not break the markup.
                        case "Name": sb.Append(System.Security.SecurityElement.Escape(row.Name)); break;
                        case "StartTime": sb.Append(row.StartTime); break;
                        case "EndTime": sb.Append(row.EndTime); break;
                        case "Duration": sb.Append(TimeSpanToString(row.Duration)); break;
                        // A null Person, Place or Project still writes an empty value element,
                        // which keeps the values aligned with the header.
                        case "Person": if (row.Person != null) { sb.Append(System.Security.SecurityElement.Escape(row.Person.FullName)); } break;
                        case "Place": if (row.Place != null) { sb.Append(System.Security.SecurityElement.Escape(row.Place.Name)); } break;
                        case "Project": if (row.Project != null) { sb.Append(System.Security.SecurityElement.Escape(row.Project.Name)); } break;
                        // Any other column name is read through the row indexer, cast to double
                        // and rounded to one decimal (3.14 becomes 3.1) before ShowValue formats
                        // it.
                        default: sb.Append(ShowValue(System.Math.Round((double)row[column], 1))); break;
                    }
                    sb.Append("</value>");
                }
                sb.Append("</measurement>");
            }
            sb.Append("</data>");

            return sb.ToString();
        }
    }
}
