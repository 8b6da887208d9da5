using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;

namespace LanleLia.Squid.Report
{
    /// <summary>
    /// Shows, prints and saves a generated report: the report XML is turned into HTML by the
    /// stylesheet at Report.XSLT_PATH, with the footer (product name, tracking code) added.
    /// </summary>
    public class ViewReport : Form
    {
        #region Fields

        private Report report;
        private string reportFile;
        private WebBrowser browser;

        #endregion

        /// <summary>
        /// Raised when Save has written the file (on a pool thread).
        /// </summary>
        public event EventHandler SaveComplete;

        #region Properties

        public string FooterProductName { get; set; }

        public string FooterTrackingCode { get; set; }

        #endregion

        #region Constructors

        public ViewReport(Core core, Report report, string reportFile)
        {
            this.report = report;
            this.reportFile = reportFile;

            browser = new WebBrowser();
            browser.Dock = DockStyle.Fill;
            Controls.Add(browser);
            Text = Language.Preview;
            Width = 850;
            Height = 1000;
            Icon = ImageManager.LoadIcon("window");
        }

        #endregion

        #region Methods

        /// <summary>
        /// The report as HTML: the generated XML through the report stylesheet, the footer passed as
        /// the stylesheet's parameters.
        /// </summary>
        private string TransformToHtml()
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(Report.XSLT_PATH);
            XsltArgumentList args = new XsltArgumentList();
            args.AddParam("footerProduct", "", FooterProductName ?? "");
            args.AddParam("footerTracking", "", FooterTrackingCode ?? "");
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(reportFile, settings))
            using (StringWriter writer = new StringWriter())
            {
                xslt.Transform(reader, args, writer);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Writes the HTML beside the generated XML and returns its path.
        /// </summary>
        private string WriteHtml()
        {
            string htmlFile = Path.ChangeExtension(reportFile, ".html");
            File.WriteAllText(htmlFile, TransformToHtml());
            return htmlFile;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            browser.Navigate(new Uri(WriteHtml()));
        }

        /// <summary>
        /// Prints the report the given number of times.
        /// </summary>
        public void Print(int copies)
        {
            WebBrowser printer = new WebBrowser();
            printer.DocumentCompleted += delegate
            {
                for (int i = 0; i < copies; i++)
                {
                    printer.Print();
                }
                printer.Dispose();
            };
            printer.Navigate(new Uri(WriteHtml()));
        }

        /// <summary>
        /// Asks where to save the report and writes it there as HTML, its images copied into a
        /// folder beside it. Returns the chosen file, or null when nothing is saved; SaveComplete
        /// follows once the file is written.
        /// </summary>
        public string Save()
        {
            string fileName;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "HTML (*.html)|*.html";
                dialog.DefaultExt = "html";
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }
                fileName = dialog.FileName;
            }
            string html = TransformToHtml();
            List<string> images = new List<string>(report.Images);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string folder = Path.GetFileNameWithoutExtension(fileName) + "_files";
                string folderPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fileName)), folder);
                foreach (string image in images)
                {
                    if (File.Exists(image))
                    {
                        Directory.CreateDirectory(folderPath);
                        File.Copy(image, Path.Combine(folderPath, Path.GetFileName(image)), true);
                        html = html.Replace("file://" + image, folder + "/" + Path.GetFileName(image));
                    }
                }
                File.WriteAllText(fileName, html);
                if (SaveComplete != null)
                {
                    SaveComplete(this, EventArgs.Empty);
                }
            });
            return fileName;
        }

        #endregion
    }
}
