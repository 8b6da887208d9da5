using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using LanleLia.Squid.Languages;

namespace LanleLia.Squid.Report
{
    /// <summary>
    /// Base of the report generators: a report template (XML, in REPORTS_DIR) is read and written
    /// out again with its values, tables and graph images filled in, as an XML file in
    /// REPORT_TEMP_PATH styled by the XSLT at XSLT_PATH. Holds the filters the report wizard sets and
    /// the helpers the generators share.
    /// </summary>
    public abstract class Report
    {
        #region Constants

        /// <summary>
        /// The folder beside the program holding the report templates, Report.css and Report.xslt;
        /// ends with a separator.
        /// </summary>
        public static string REPORTS_DIR = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reports") + Path.DirectorySeparatorChar;

        /// <summary>
        /// Prefix of the generated report files and their images (the temporary folder).
        /// </summary>
        public static string REPORT_TEMP_PATH = Path.GetTempPath();

        /// <summary>
        /// The stylesheet that turns a generated report into HTML.
        /// </summary>
        public static string XSLT_PATH = REPORTS_DIR + "Report.xslt";

        #endregion

        /// <summary>
        /// A template's variable: its type ("Boolean", "Text", "Number", else one of Range's
        /// ';'-separated choices), its value and that range.
        /// </summary>
        public class VariableData
        {
            public string Type { get; set; }

            public string Value { get; set; }

            public string Range { get; set; }
        }

        #region Fields

        protected Core core;
        protected string reportFileName;
        protected string reportTemp;
        protected string dataSource;
        protected string[] dataSourceParams = new string[0];
        protected string[] dataSourceFilter = new string[0];
        protected bool hasData;
        protected List<string> imageFiles = new List<string>();

        private Dictionary<int, string> instrumentNames = new Dictionary<int, string>();

        #endregion

        #region Properties

        public Core Core
        {
            get { return core; }
        }

        /// <summary>
        /// True once LoadData found data for the template's source.
        /// </summary>
        public bool HasData
        {
            get { return hasData; }
        }

        /// <summary>
        /// The image files written by the last Generate.
        /// </summary>
        public IEnumerable<string> Images
        {
            get { return imageFiles; }
        }

        /// <summary>
        /// Path of the picture shown where a template names "custom_logo".
        /// </summary>
        public string CustomLogo { get; set; }

        public Dictionary<int, string> InstrumentNames
        {
            get { return instrumentNames; }
        }

        public Data.Instrument[] Instruments { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public string AircraftType { get; set; }

        public int Class { get; set; }

        public bool ShowCorrelatedOnly { get; set; }

        public string Operator { get; set; }

        public float LeqAbove { get; set; }

        public float LmaxAbove { get; set; }

        public string Notes { get; set; }

        #endregion

        #region Template

        /// <summary>
        /// A template is valid when it is well-formed XML whose root element is "report" with a
        /// "source" attribute.
        /// </summary>
        public static bool IsValid(string file)
        {
            string[] attributes;
            return GetSource(file, out attributes) != null;
        }

        /// <summary>
        /// The data source a template names (the "source" attribute of its report element) and the
        /// flags it states (its "params" attribute, comma separated). Null for a file that is not a
        /// report template.
        /// </summary>
        public static string GetSource(string file, out string[] attributes)
        {
            attributes = new string[0];
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(file);
                XmlElement root = doc.DocumentElement;
                if (root == null || root.Name != "report" || !root.HasAttribute("source"))
                {
                    return null;
                }
                if (root.HasAttribute("params"))
                {
                    attributes = root.GetAttribute("params").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < attributes.Length; i++)
                    {
                        attributes[i] = attributes[i].Trim();
                    }
                }
                return root.GetAttribute("source");
            }
            catch (XmlException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the report: reads the template at reportFileName and returns the path of the
        /// generated XML.
        /// </summary>
        public abstract string Generate();

        /// <summary>
        /// Loads what the template's data source needs, before its values are read. The base
        /// names every instrument the core knows, for reports that list them by id.
        /// </summary>
        protected virtual void LoadData()
        {
            if (instrumentNames.Count == 0 && core != null && core.AvailableInstruments != null)
            {
                foreach (Data.Instrument i in core.AvailableInstruments)
                {
                    instrumentNames[i.Id] = i.Name;
                }
            }
        }

        /// <summary>
        /// The text for a template's value element.
        /// </summary>
        protected string ValueLookup(string source, string[] parameters, string[] filter)
        {
            return SimpleValueLookup(source);
        }

        /// <summary>
        /// The values every report knows: the notes, the report's date range and the date it is
        /// made; an unknown name gives no text.
        /// </summary>
        protected virtual string SimpleValueLookup(string source)
        {
            switch (source)
            {
                case "Notes":
                    return System.Security.SecurityElement.Escape(Notes ?? "");
                case "StartDate":
                    return StartDate.ToShortDateString();
                case "EndDate":
                    return EndDate.ToShortDateString();
                case "Now":
                case "ReportDate":
                    return DateTime.Now.ToString();
            }
            return "";
        }

        /// <summary>
        /// Raw content for a template's custom element; the base knows the notes section.
        /// </summary>
        protected virtual string GenerateCustomContent(Dictionary<string, string> attributes, string source, string[] parameters, string[] filter)
        {
            if (source == "Notes" && !string.IsNullOrEmpty(Notes))
            {
                return "<section name=\"" + System.Security.SecurityElement.Escape(Language.Notes) + "\">" +
                    System.Security.SecurityElement.Escape(Notes) + "</section>";
            }
            return "";
        }

        /// <summary>
        /// The image file for a template's graph element; the base draws none (empty path).
        /// </summary>
        public virtual string GenerateGraph(string source, string[] parameters, string[] filter, int width, int height)
        {
            return "";
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A level as shown in reports, 1 or 2 decimals in the current culture.
        /// </summary>
        public static string ShowValue(double value)
        {
            return value.ToString("0.0#");
        }

        /// <summary>
        /// A level stored as text (internal culture) as shown in reports; text that is not a number
        /// stays as it is.
        /// </summary>
        public static string ShowValue(string value)
        {
            return Core.ShowValue(value);
        }

        /// <summary>
        /// The heading of a table column: its localised name, or the name itself.
        /// </summary>
        protected string GetColumnName(string column)
        {
            string name = Language.ResourceManager.GetString(column, Language.Culture);
            return string.IsNullOrEmpty(name) ? column : name;
        }

        /// <summary>
        /// Cuts text to at most max characters, ending in "..." when cut.
        /// </summary>
        protected string LimitString(string text, int max)
        {
            if (text == null || text.Length <= max)
            {
                return text;
            }
            return text.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        /// <summary>
        /// A chart of the given size for a report image.
        /// </summary>
        protected Steema.TeeChart.TChart CreateChart(int width, int height)
        {
            Steema.TeeChart.TChart chart = new Steema.TeeChart.TChart();
            chart.Width = width;
            chart.Height = height;
            return chart;
        }

        /// <summary>
        /// Saves a chart as a PNG image of the report.
        /// </summary>
        protected void SaveImage(Steema.TeeChart.TChart chart, string fileName)
        {
            chart.Save(fileName);
            imageFiles.Add(fileName);
        }

        /// <summary>
        /// Saves a stored picture (an encoded image), drawn at width x height, as a PNG image of the
        /// report.
        /// </summary>
        protected void SaveImage(byte[] picture, int width, int height, string fileName)
        {
            using (MemoryStream ms = new MemoryStream(picture))
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(ms))
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(Math.Max(width, 1), Math.Max(height, 1)))
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.Clear(System.Drawing.Color.White);
                    g.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
                }
                bitmap.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
            }
            imageFiles.Add(fileName);
        }

        /// <summary>
        /// The path of the report's QR code image: empty (no image), as no report gives the code a
        /// text.
        /// </summary>
        protected string GetQRCode()
        {
            return "";
        }

        /// <summary>
        /// The time the first sample of the report's time history stands for; CropTimeHistory
        /// counts from it.
        /// </summary>
        protected virtual DateTime TimeHistoryStart
        {
            get { return StartDate; }
        }

        /// <summary>
        /// The samples that fall between StartDate and EndDate, the first sample standing for
        /// TimeHistoryStart; all of them when no range is set.
        /// </summary>
        protected float[] CropTimeHistory(float[] samples, float samplesPerSec)
        {
            if (StartDate == default(DateTime) || EndDate == default(DateTime) || EndDate <= StartDate || samplesPerSec <= 0)
            {
                return samples;
            }
            long first = (long)Math.Floor((StartDate - TimeHistoryStart).TotalSeconds * samplesPerSec);
            long last = (long)Math.Ceiling((EndDate - TimeHistoryStart).TotalSeconds * samplesPerSec);
            first = Math.Max(0, first);
            last = Math.Min(samples.Length, last);
            if (last <= first)
            {
                return new float[0];
            }
            float[] result = new float[last - first];
            Array.Copy(samples, first, result, 0, result.Length);
            return result;
        }

        #endregion
    }
}
