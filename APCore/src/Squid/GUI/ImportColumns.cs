using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using LanleLia.Squid.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Languages;

namespace LanleLia.Squid.GUI
{
    /// <summary>
    /// Shows the first lines of a text file split into columns and lets the user choose, for each
    /// column, the field it holds (or Skip), the separator and whether the first line is a header.
    /// The recogniser guesses the fields once the columns are shown; Import hands the chosen
    /// mapping to the importer and stores the rows it returns into the connection.
    /// </summary>
    public class ImportColumns : Form
    {
        /// <summary>
        /// Sets each column's combo box (row 0 of pnlData) from the sample cells in its list box (row 1).
        /// </summary>
        public delegate void ColumnRecogniser(TableLayoutPanel pnlData);

        /// <summary>
        /// Reads the whole file with the given column to field mapping; returns true on failure.
        /// </summary>
        public delegate bool Importer(Dictionary<int, string> columns, out Measurement[] rows, bool skipFirstLine, char separator);

        private const int SAMPLE_LINES = 5;
        private static readonly char[] SEPARATORS = new char[] { ',', ';', '\t' };

        private string fileName;
        private string[] headings;
        private DBConnection connection;
        private ColumnRecogniser recogniser;
        private Importer importer;

        private TableLayoutPanel pnlData;
        private ComboBox cboSeparator;
        private CheckBox chkSkipFirstLine;
        private Button btnImport;
        private Button btnCancel;

        public ImportColumns(string fileName, string[] headings, DBConnection connection, ColumnRecogniser recogniser, Importer importer)
        {
            this.fileName = fileName;
            this.headings = headings;
            this.connection = connection;
            this.recogniser = recogniser;
            this.importer = importer;

            InitializeComponent();

            List<string> lines = ReadSampleLines();
            // the separator found most often in the first line is taken first
            int best = 0;
            for (int i = 1; i < SEPARATORS.Length; i++)
            {
                if (lines.Count > 0 && Count(lines[0], SEPARATORS[i]) > Count(lines[0], SEPARATORS[best]))
                {
                    best = i;
                }
            }
            cboSeparator.SelectedIndex = best;
            cboSeparator.SelectedIndexChanged += new EventHandler(cboSeparator_SelectedIndexChanged);
            ShowColumns(lines);
        }

        private void InitializeComponent()
        {
            this.pnlData = new TableLayoutPanel();
            this.cboSeparator = new ComboBox();
            this.chkSkipFirstLine = new CheckBox();
            this.btnImport = new Button();
            this.btnCancel = new Button();
            FlowLayoutPanel pnlOptions = new FlowLayoutPanel();

            this.Text = Language.Import;
            this.ClientSize = new System.Drawing.Size(640, 320);
            this.StartPosition = FormStartPosition.CenterParent;

            this.cboSeparator.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboSeparator.Items.AddRange(new object[] { ",", ";", "Tab" });
            this.chkSkipFirstLine.Text = "Skip first line";
            this.chkSkipFirstLine.AutoSize = true;
            this.chkSkipFirstLine.Checked = true;

            this.btnImport.Text = Language.Import;
            this.btnImport.Click += new EventHandler(btnImport_Click);
            this.btnCancel.Text = Language.Cancel;
            this.btnCancel.DialogResult = DialogResult.Cancel;

            pnlOptions.Dock = DockStyle.Bottom;
            pnlOptions.AutoSize = true;
            pnlOptions.Controls.Add(this.cboSeparator);
            pnlOptions.Controls.Add(this.chkSkipFirstLine);
            pnlOptions.Controls.Add(this.btnImport);
            pnlOptions.Controls.Add(this.btnCancel);

            this.pnlData.Dock = DockStyle.Fill;
            this.pnlData.AutoScroll = true;

            this.Controls.Add(this.pnlData);
            this.Controls.Add(pnlOptions);
            this.AcceptButton = this.btnImport;
            this.CancelButton = this.btnCancel;
        }

        /// <summary>
        /// The separator chosen in the dialog.
        /// </summary>
        public char Separator
        {
            get { return SEPARATORS[Math.Max(0, cboSeparator.SelectedIndex)]; }
        }

        private List<string> ReadSampleLines()
        {
            List<string> lines = new List<string>();
            if (File.Exists(fileName))
            {
                using (StreamReader file = File.OpenText(fileName))
                {
                    while (!file.EndOfStream && lines.Count < SAMPLE_LINES)
                    {
                        lines.Add(file.ReadLine());
                    }
                }
            }
            return lines;
        }

        private static int Count(string line, char c)
        {
            int n = 0;
            foreach (char l in line)
            {
                if (l == c)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// One column per field of the longest sample line: a combo box of the headings above a
        /// list box of that column's cells (empty for a line that is too short).
        /// </summary>
        private void ShowColumns(List<string> lines)
        {
            List<string[]> rows = new List<string[]>();
            int columns = 1;
            foreach (string line in lines)
            {
                string[] row = line.Split(Separator);
                rows.Add(row);
                columns = Math.Max(columns, row.Length);
            }

            pnlData.SuspendLayout();
            pnlData.Controls.Clear();
            pnlData.ColumnCount = columns;
            pnlData.RowCount = 2;
            for (int i = 0; i < columns; i++)
            {
                ComboBox cboField = new ComboBox();
                cboField.DropDownStyle = ComboBoxStyle.DropDownList;
                cboField.Items.AddRange(headings);
                cboField.SelectedIndex = 0;
                ListBox lstCells = new ListBox();
                foreach (string[] row in rows)
                {
                    lstCells.Items.Add(i < row.Length ? row[i].Trim('"', '\'').Trim() : "");
                }
                if (lstCells.Items.Count == 0)
                {
                    lstCells.Items.Add("");
                }
                pnlData.Controls.Add(cboField, i, 0);
                pnlData.Controls.Add(lstCells, i, 1);
            }
            pnlData.ResumeLayout();

            recogniser(pnlData);
        }

        /// <summary>
        /// Reads the file with the chosen mapping and stores its rows; false when no column is
        /// mapped or the importer failed, and nothing was stored.
        /// </summary>
        public bool Import()
        {
            Dictionary<int, string> columns = new Dictionary<int, string>();
            for (int i = 0; i < pnlData.ColumnCount; i++)
            {
                ComboBox cboField = (ComboBox)pnlData.GetControlFromPosition(i, 0);
                if (cboField.SelectedIndex > 0)
                {
                    columns[i] = headings[cboField.SelectedIndex];
                }
            }

            Measurement[] rows;
            // with every column skipped a row has nothing to store
            if (columns.Count == 0 || importer(columns, out rows, chkSkipFirstLine.Checked, Separator))
            {
                return false;
            }

            try
            {
                connection.Open();
                foreach (Measurement row in rows)
                {
                    row.QuickStore(connection);
                }
            }
            finally
            {
                connection.Close();
            }
            return true;
        }

        private void cboSeparator_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowColumns(ReadSampleLines());
        }

        private void btnImport_Click(object sender, EventArgs e)
        {
            try
            {
                if (Import())
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (DBException ex)
            {
                MessageBox.Show(this, ex.Message, Language.Import, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
