/*
 * A four-tab wizard form for choosing, filtering, generating and exporting reports. On load it
 * fills a tree from the settings database: category rows become top-level nodes, and each report
 * row is checked by file hash before it is added under its category. Selecting a report node
 * creates a GoldfishReport and enables only the filter controls that the report's source and
 * attributes call for. Entering the Finish tab copies the enabled filters onto the report and
 * generates it on a worker thread; ReportGenerated then brings the result back to the UI thread.
 * The flags readyToGenerate, readyToUse and generatingNow gate every button. Control state and
 * variable values are saved on closing and restored on the next load.
 */
using LanleLia.Squid.Data;
using LanleLia.Squid.Database;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;
using LanleLia.Extra;
using System.IO;
using System.Drawing;
using LanleLia.ErrorReporter;
using LanleLia.Squid.Extra;

namespace LanleLia.Squid.Report
{
    using Instrument = LanleLia.Squid.Data.Instrument;

    public partial class SelectReport : Form
    {
        /// <summary>
        /// Supplies the settings database, the list of available instruments and the measurement
        /// index used to bold dates.
        /// </summary>
        private Goldfish.GoldfishCore core;
        /// <summary>
        /// Assigned in SelectReport_Load and reused by the add and remove handlers; each user opens
        /// and closes it around its own commands, and SelectReport_FormClosed disposes it.
        /// </summary>
        private DBConnection connection;
        /// <summary>
        /// Recreated in treeReports_AfterSelect for every report node; RunReport copies filters
        /// onto it and the tab handlers bind its Variables and Constants to controls.
        /// </summary>
        private Goldfish.GoldfishReport report;
        /// <summary>
        /// Path returned by report.Generate on the worker thread; it is read back on the UI thread
        /// only after ReportGenerated has run.
        /// </summary>
        private string reportTemp;
        /// <summary>
        /// Measurement kind passed to core.GetMeasurementIndex; null turns off date bolding in
        /// HighlightMeasurementDates.
        /// </summary>
        private string currentMeasurementType;
        /// <summary>
        /// Year of the last bold-date lookup, so the date pickers only query again when the user
        /// moves into a different year.
        /// </summary>
        private int selectedYear;
        private FormStateStore formState;
        /// <summary>
        /// Holds report variable values keyed by variable name, kept apart from formState because
        /// SelectReport_FormClosing clears formState but never clears this store, so values carry
        /// across reports that share a name.
        /// </summary>
        private FormStateStore variablesState;
        /// <summary>
        /// True once a report node (one with a Tag) is selected and its report object is built; it
        /// allows generation.
        /// </summary>
        private bool readyToGenerate;
        /// <summary>
        /// True only after a generation finished with data and an existing output file; Preview,
        /// Print and Save act directly only in that state.
        /// </summary>
        private bool readyToUse;
        /// <summary>
        /// Set while a worker generation runs, so no second run starts and no button uses a
        /// half-written result.
        /// </summary>
        private bool generatingNow;

        /// <summary>
        /// Path returned by ViewReport.Save; view_SaveComplete opens it later when Open File is
        /// ticked.
        /// </summary>
        private string reportSaveFile;
        /// <summary>
        /// Output files and images from every successful generation, deleted when the form closes.
        /// </summary>
        private List<string> temporaryFiles;

        public SelectReport(Goldfish.GoldfishCore core)
        {
            // The designer controls must exist before the localised texts and images below are
            // assigned to them.
            InitializeComponent();

            this.core = core;
            temporaryFiles = new List<string>();
            formState = new FormStateStore("SelectReport", Goldfish.GoldfishCore.MAIN_PATH);
            variablesState = new FormStateStore("SelectReportVariables", Goldfish.GoldfishCore.MAIN_PATH);

            btnDisplay.Text = Language.Preview;
            btnDisplay.Image = ImageManager.LoadImage("report", new Size(24, 24));
            btnPrint.Text = Language.Print;
            btnPrint.Image = ImageManager.LoadImage("fileprint");
            btnSave.Text = Language.Save;
            btnSave.Image = ImageManager.LoadImage("filesave");
            btnNext.Text = Language.Next;
            btnPrevious.Text = Language.Previous;


            Text = Language.Reports;
            Icon = ImageManager.LoadIcon("window");

            grpDescription.Text = Language.Description;
            grpEnvironmentOptions.Text = Language.EnvironmentOptions;
            grpEventOptions.Text = Language.EventOptions;
            grpFlightOptions.Text = Language.FlightOptions;
            grpNotes.Text = Language.Notes;
            grpConstants.Text = Language.Constants;
            grpVariables.Text = Language.Variables;

            // Add and Remove show only icons; their meaning moves into the tooltips set below.
            btnAdd.Text = "";
            btnRemove.Text = "";
            btnAdd.Image = ImageManager.LoadImage("add");
            btnRemove.Image = ImageManager.LoadImage("remove");
            toolTip.SetToolTip(btnAdd, Language.AddReport);
            toolTip.SetToolTip(btnRemove, Language.RemoveReport);

            lblNoVariables.Text = Language.NoVariables;
            lblAircraftType.Text = Language.AircraftType;
            lblEnd.Text = Language.EndDate;
            lblInstrument.Text = Language.Instruments;
            lblStart.Text = Language.StartDate;
            chkCorrelatedOnly.Text = Language.ShowOnlyCorrelatedItems;
            lblGenerating.Text = Language.NoReportSelected;
            chkOpenFile.Text = Language.OpenFile;
            lblOperator.Text = Language.Operator;
            lblLeqAbove.Text = Language.LeqAbove;
            lblLmaxAbove.Text = Language.LMaxAbove;
            lblCopies.Text = Language.Copies;

            tabReports.Text = Language.ChooseAReport;
            tabOptions.Text = Language.FilterResults;
            tabCustomise.Text = Language.Customise;
            tabFinish.Text = Language.Finish;

            // No report is selected yet, so nothing can be generated or used until
            // treeReports_AfterSelect and ReportGenerated set these flags.
            readyToGenerate = false;
            readyToUse = false;
            generatingNow = false;
        }

        /// <summary>
        /// Loads the available reports list from the settings database
        /// </summary>
        private void SelectReport_Load(object sender, EventArgs e)
        {
            // Kept in the field so the add and remove handlers can reuse the same connection.
            connection = core.SettingsDatabase;

            try
            {
                connection.Open();

                // Category nodes are added with Nodes.Add(key, text), with the ID text as key;
                // report nodes and btnAdd_Click later look up their parent by that key.
                DBCommand command = new DBCommand("SELECT ID, Name, Description FROM ReportCategory");
                DBReader c = connection.ExecuteReader(command);

                while (c.Read())
                {
                    treeReports.Nodes.Add(c.GetString(0),
                        c.GetString(1)).ToolTipText = c.GetString(2);
                }
                c.Close();
                c.Dispose();


                // Report rows are read after all categories, so every parent key that exists in
                // ReportCategory is already in the tree.
                command = new DBCommand("SELECT ID, Name, Description, Filename, Hash, Category FROM Report");
                c = connection.ExecuteReader(command);
                while (c.Read())
                {
                    try
                    {
                        TreeNode node = new TreeNode(c.GetString(1));
                        node.ToolTipText = c.GetString(2);
                        string filename = c.GetString(3);
                        // Relative filenames are taken as relative to Report.REPORTS_DIR; files
                        // added through btnAdd_Click are stored with the full path the dialog
                        // returns, so they pass unchanged.
                        if (!Path.IsPathRooted(filename))
                        {
                            filename = Path.Combine(Report.REPORTS_DIR, filename);
                        }
                        node.Tag = filename;

                        //Validate the report to check it hasn't been tampered with atleast

                        string savedHash = c.GetString(4);
                        // The MD5 of the file text is compared with the stored hash. A mismatch
                        // with a valid file updates the stored hash; a mismatch with an invalid
                        // file shows a message and skips the report.
                        string hash = Converter.MD5(File.ReadAllText(filename));

                        if (savedHash != hash)
                        {
                            if (Report.IsValid(filename))
                            {
                                // Runs while the reader c is still open on the same connection, so
                                // the update executes in the middle of the read loop.
                                DBCommand editHash = new DBCommand();
                                editHash.CommandText = "UPDATE Report SET Hash=@Hash WHERE ID=@ID";
                                editHash.AddParameter("@ID", c.GetInt(0));
                                editHash.AddParameter("@Hash", hash);
                                connection.Execute(editHash);
                            }
                            else
                            {
                                //Do not add this report to the treeView or delete it because it is hard to reverse this.
                                MessageBox.Show(string.Format(Language.ReportInvalid, filename));
                                // Skips the tree insert below for this row only; the loop goes on
                                // to the next report.
                                continue;
                            }
                        }

                        // This runs when the hash matched or the changed file passed
                        // validation. Category nodes are keyed by their ID text, so the
                        // Category column must equal a ReportCategory ID as a string.
                        treeReports.Nodes[c.GetString(5)].Nodes.Add(node);
                    }
                    catch (IOException)
                    {

                    }
                    catch (UnauthorizedAccessException)
                    {

                    }
                }
                // If ReadAllText fails for a missing or locked file, the IOException and
                // UnauthorizedAccessException handlers above skip that row with no message.
                c.Close();
                c.Dispose();

            }
            catch (DBException)
            {
                //It's not the end of the world if reports don't load
            }
            finally
            {
                // The connection is closed whether or not loading failed, so the add and remove
                // handlers can open it again.
                connection.Close();
            }

            // A default one-week range, used when no saved dates exist or a saved date fails to
            // parse.
            dateStart.Value = DateTime.Now.AddDays(-7);
            dateEnd.Value = DateTime.Now;

            // Sorting happens after all nodes are in, so categories and the reports under them
            // appear alphabetically.
            treeReports.Sort();

            formState.Load();
            variablesState.Load();

            // Dates were stored with DateTime.ToString in SelectReport_FormClosing and are read
            // back with DateTime.Parse; a FormatException keeps the one-week default.
            if (formState.State.ContainsKey("DateStart"))
            {
                try
                {
                    dateStart.Value = DateTime.Parse(formState.State["DateStart"]);
                }
                catch (FormatException)
                {

                }
            }

            if (formState.State.ContainsKey("DateEnd"))
            {
                try
                {
                    dateEnd.Value = DateTime.Parse(formState.State["DateEnd"]);
                }
                catch (FormatException)
                {

                }
            }

            if (formState.State.ContainsKey("Group"))
            {
                try
                {
                    // Restores the saved index into the six-item group list; a non-numeric or
                    // out-of-range value is ignored, and the fallback below then selects the first
                    // item.
                    cmbGroup.SelectedIndex = int.Parse(formState.State["Group"]);
                }
                catch (FormatException)
                {

                }
                catch (ArgumentOutOfRangeException)
                {

                }
            }

            if (formState.State.ContainsKey("Notes"))
            {
                txtNotes.Text = formState.State["Notes"];
            }

            // Ensures RunReport always has a group to parse when the Environment options are
            // enabled.
            if (cmbGroup.SelectedIndex == -1)
            {
                cmbGroup.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Called when the preview button is hit.
        /// </summary>
        private void btnDisplay_Click(object sender, EventArgs e)
        {
            // With a finished result, the preview opens on reportTemp; otherwise the click only
            // starts a generation, and the user clicks again once the label shows the report is
            // ready.
            if (readyToUse && !generatingNow)
            {
                ViewReport view = new ViewReport(core, report, reportTemp);
                view.Show();
            }
            else if (readyToGenerate && !generatingNow)
            {
                RunReport();
            }
        }

        private void RunReport()
        {
            // Category nodes have no Tag, and report is null until a report node has been
            // selected, so both cases do nothing.
            if (treeReports.SelectedNode == null || treeReports.SelectedNode.Tag == null || report == null || generatingNow) return;

            // Cleared before the run so the Finish buttons, which tabControl1_Selected sets from
            // this flag, stay disabled until ReportGenerated reports success.
            readyToUse = false;
            generatingNow = true;

            Cursor = Cursors.WaitCursor;

            proGenerating.Style = ProgressBarStyle.Marquee;
            lblGenerating.Text = Language.GeneratingReport;

            // The id-to-name map is rebuilt from every available instrument, not only the selected
            // ones.
            report.InstrumentNames.Clear();
            foreach (Instrument i in core.AvailableInstruments)
            {
                report.InstrumentNames.Add(i.Id, i.Name);
            }

            //Filter Options:
            if (lstInstruments.Enabled)
            {
                List<Instrument> selected = new List<Instrument>();
                foreach (Instrument i in lstInstruments.SelectedItems)
                {
                    selected.Add(i);
                }
                report.Instruments = selected.ToArray();
            }
            if (dateStart.Enabled)
            {
                // Start is cut to midnight and end is pushed to the last second of its day, so the
                // range covers whole days: an end value of 14:30 on a day becomes 23:59:59 on that
                // same day.
                report.StartDate = dateStart.Value.Date;
            }
            if (dateEnd.Enabled)
            {
                report.EndDate = dateEnd.Value.Date.AddDays(1).AddSeconds(-1);
            }
            if (cmbAircraftType.Enabled && cmbAircraftType.Text != null)
            {
                report.AircraftType = cmbAircraftType.Text;
            }
            if (cmbGroup.Enabled && cmbGroup.SelectedItem != null)
            {
                // Group items are the strings "1" to "6", or "1" and "4" for Environment14Only
                // reports, so the parse always yields one of those numbers.
                report.Class = int.Parse(cmbGroup.SelectedItem.ToString());
            }
            if (chkCorrelatedOnly.Enabled)
            {
                report.ShowCorrelatedOnly = chkCorrelatedOnly.Checked;
            }
            if (cmbOperator.Enabled && cmbOperator.Text != null)
            {
                report.Operator = cmbOperator.Text;
            }
            float level;
            // An empty box means no threshold. Text that does not parse stops the run through
            // StopRun, which leaves readyToUse false.
            if (txtLeqAbove.Enabled && txtLeqAbove.Text.Length > 0)
            {
                if (!float.TryParse(txtLeqAbove.Text, out level)) { StopRun(); return; }
                report.LeqAbove = level;
            }
            if (txtLmaxAbove.Enabled && txtLmaxAbove.Text.Length > 0)
            {
                if (!float.TryParse(txtLmaxAbove.Text, out level)) { StopRun(); return; }
                report.LmaxAbove = level;
            }
            // Notes are copied whatever report type is chosen.
            report.Notes = txtNotes.Text;

            // Exceptions from Generate are logged and not rethrown, so the completion callback
            // still runs and ReportGenerated decides success from HasData and the output file.
            MethodInvoker task = delegate
            {
                try
                {
                    reportTemp = report.Generate();                   
                }
                catch (Exception ex)
                {

                    ErrorLogger.Exception(ex);
                }
            };

            // The delegate runs asynchronously, and ReportGenerated is called on that worker
            // thread when it finishes, which is why ReportGenerated checks InvokeRequired.
            task.BeginInvoke(ReportGenerated, null);
        }

        /// <summary>
        /// Undoes the busy state that RunReport set when a threshold fails to parse;
        /// readyToGenerate is left as it is, so the user can fix the value and try again.
        /// </summary>
        private void StopRun()
        {
            generatingNow = false;
            Cursor = Cursors.Default;
            proGenerating.Style = ProgressBarStyle.Continuous;
            proGenerating.Value = 0;
            lblGenerating.Text = Language.ReportNoData;
        }

        private delegate void ReportGeneratedDelegate(IAsyncResult result);

        public void ReportGenerated(IAsyncResult result)
        {
            // The callback arrives on the worker thread; Invoke re-enters this method on the UI
            // thread and waits for it, so the control updates below run on the UI thread.
            if (InvokeRequired)
            {
                Invoke(new ReportGeneratedDelegate(ReportGenerated), result);
            }
            else
            {
                generatingNow = false;

                Cursor = Cursors.Default;
                proGenerating.Style = ProgressBarStyle.Continuous;

                // Success needs both data in the report and an output file on disk; otherwise the
                // no-data message is shown and the buttons stay as they were.
                if (report.HasData && File.Exists(reportTemp))
                {
                    readyToUse = true;
                    btnDisplay.Enabled = readyToUse;
                    btnPrint.Enabled = readyToUse;
                    btnSave.Enabled = readyToUse;
                    chkOpenFile.Enabled = readyToUse;
                    lblCopies.Enabled = readyToUse;
                    numCopies.Enabled = readyToUse;
                    proGenerating.Value = 100;
                    lblGenerating.Text = Language.ReportReady;

                    // Each successful run adds its output and images to the list, so files from
                    // earlier runs in the same session are also deleted on close.
                    temporaryFiles.Add(reportTemp);
                    foreach (string image in report.Images)
                    {
                        temporaryFiles.Add(image);
                    }
                }
                else
                {
                    readyToUse = false;
                    proGenerating.Value = 0;
                    lblGenerating.Text = Language.ReportNoData;
                }
            }
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            // The file dialog opens in the reports folder so that bundled report files are found
            // first.
            ofdAddReport.InitialDirectory = Report.REPORTS_DIR;

            if (ofdAddReport.ShowDialog() == DialogResult.OK)
            {
                string filename = ofdAddReport.FileName;
                // The file is validated before the user is asked for a name and category, so an
                // invalid file never reaches the database or the tree.
                if (Report.IsValid(filename))
                {
                    AddReport addReport = new AddReport(connection);
                    if (addReport.ShowDialog() == DialogResult.OK)
                    {
                        string hash = Converter.MD5(File.ReadAllText(filename));

                        //Add to Database so that when the program is closed the report is remembered and doesn't have to be readded.
                        int category = 1;
                        // A database failure is ignored, and the node below is still added, so the
                        // report shows for this session but is not loaded next time.
                        try
                        {
                            connection.Open();
                            DBCommand command = new DBCommand();
                            command.CommandText = "INSERT INTO Report (Name, Description, Filename, Hash, Category) VALUES (@Name, @Description, @Filename, @Hash, @Category)";
                            command.AddParameter("@Name", addReport.txtName.Text);
                            command.AddParameter("@Description", addReport.txtDescription.Text);
                            command.AddParameter("@Filename", filename);
                            command.AddParameter("@Hash", hash);

                            if (addReport.cmbCatecory.SelectedItem != null &&
                                addReport.cmbCatecory.SelectedItem is AddReport.ReportCategory)
                            {
                                category = ((AddReport.ReportCategory)addReport.cmbCatecory.SelectedItem).id;
                            }
                            command.AddParameter("@Category", category);
                            connection.Execute(command);
                        }
                        catch (DBException)
                        {

                        }
                        finally
                        {
                            connection.Close();
                        }

                        TreeNode node = new TreeNode(addReport.txtName.Text);
                        node.ToolTipText = addReport.txtDescription.Text;
                        node.Tag = filename;
                        // The node is placed under the category node whose key is the category ID
                        // text, matching the keys created in SelectReport_Load.
                        treeReports.Nodes[category.ToString()].Nodes.Add(node);
                    }
                }
                else
                {
                    MessageBox.Show(string.Format(Language.ReportInvalid, filename));
                }
            }
        }

        /// <summary>
        /// Whenever a node in the treeview is clicked -> bring up the options that control it
        /// </summary>
        private void treeReports_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Expanding fires treeReports_AfterExpand, which sets the selected node to this same
            // node.
            e.Node.Expand();

            lblDescription.Text = e.Node.ToolTipText;

            // Category nodes have no Tag. The description still updates, but generation is
            // disabled and the old report object is kept unused.
            if (treeReports.SelectedNode == null || treeReports.SelectedNode.Tag == null)
            {
                currentMeasurementType = null;
                readyToGenerate = false;
                return;
            }

            Cursor = Cursors.WaitCursor;

            string[] attributes;
            // GetSource returns the report's source name and its attribute list through the out
            // parameter; the switch and the attribute checks below are driven by these.
            string source = Report.GetSource(treeReports.SelectedNode.Tag.ToString(), out attributes);
            var attr = new List<string>(attributes);

            // A new selection makes any earlier generated result stale, so both flags are reset
            // before the controls are rebuilt.
            readyToGenerate = false;
            readyToUse = false;

            // Every filter control is disabled and every option group hidden first; the source
            // switch and attribute checks then turn on only what this report uses.
            lblInstrument.Enabled = false;
            lstInstruments.Enabled = false;
            lblStart.Enabled = false;
            dateStart.Enabled = false;
            lblEnd.Enabled = false;
            dateEnd.Enabled = false;
            grpFlightOptions.Visible = false;
            lblAircraftType.Enabled = false;
            cmbAircraftType.Enabled = false;
            btnMoreAircraft.Enabled = false;
            grpEnvironmentOptions.Visible = false;
            lblGroup.Enabled = false;
            cmbGroup.Enabled = false;
            grpEventOptions.Visible = false;
            chkCorrelatedOnly.Enabled = false;
            grpConstants.Visible = false;
            lblOperator.Enabled = false;
            cmbOperator.Enabled = false;
            lblLeqAbove.Enabled = false;
            txtLeqAbove.Enabled = false;
            lblLmaxAbove.Enabled = false;
            txtLmaxAbove.Enabled = false;

            // The group list is rebuilt to all six items because Environment14Only reports remove
            // some; the earlier choice is put back, and with all six present any earlier item is
            // found again.
            object selected = cmbGroup.SelectedItem;
            cmbGroup.Items.Clear(); //Reset this incase it has been removed
            cmbGroup.Items.AddRange(new string[] { "1", "2", "3", "4", "5", "6" });
            cmbGroup.SelectedItem = selected;

            // An unknown source matches no case, so every filter stays off, yet readyToGenerate is
            // still set at the end and the report can be generated without filters.
            switch (source)
            {
                case "EventSimple":
                    currentMeasurementType = "Event";
                    lblInstrument.Enabled = true;
                    lstInstruments.Enabled = true;
                    lblStart.Enabled = true;
                    dateStart.Enabled = true;
                    lblEnd.Enabled = true;
                    dateEnd.Enabled = true;
                    PopulateInstrumentList();

                    // A report that has the Correlated or Uncorrelated attribute fixes that choice
                    // itself, so the checkbox is offered only when neither attribute is present.
                    if (!attr.Contains("Correlated") && !attr.Contains("Uncorrelated"))
                    {
                        grpEventOptions.Visible = true;
                        chkCorrelatedOnly.Enabled = true;
                    }
                    break;

                case "EventFlightFull":
                case "EventFlight":
                    currentMeasurementType = "Event";
                    lblInstrument.Enabled = true;
                    lstInstruments.Enabled = true;
                    lblStart.Enabled = true;
                    dateStart.Enabled = true;
                    lblEnd.Enabled = true;
                    dateEnd.Enabled = true;
                    PopulateInstrumentList();

                    if (!attr.Contains("Correlated") && !attr.Contains("Uncorrelated"))
                    {
                        grpEventOptions.Visible = true;
                        chkCorrelatedOnly.Enabled = true;
                    }
                    break;

                case "Environment":
                    currentMeasurementType = "Measurement";
                    lblInstrument.Enabled = true;
                    lstInstruments.Enabled = true;
                    lblStart.Enabled = true;
                    dateStart.Enabled = true;
                    lblEnd.Enabled = true;
                    dateEnd.Enabled = true;
                    grpEnvironmentOptions.Visible = true;
                    lblGroup.Enabled = true;
                    cmbGroup.Enabled = true;

                    PopulateInstrumentList();
                    // Starting from 1–6, removing index 1 twice leaves 1,4,5,6, and removing index
                    // 2 twice leaves only "1" and "4".
                    if (attr.Contains("Environment14Only"))
                    {
                        //If it says 14, skip over the other 4
                        cmbGroup.Items.RemoveAt(1);
                        cmbGroup.Items.RemoveAt(1);
                        cmbGroup.Items.RemoveAt(2);
                        cmbGroup.Items.RemoveAt(2);
                    }
                    break;

                case "Calibration":
                    currentMeasurementType = "Calibration";
                    lblInstrument.Enabled = true;
                    lstInstruments.Enabled = true;
                    lblStart.Enabled = true;
                    dateStart.Enabled = true;
                    lblEnd.Enabled = true;
                    dateEnd.Enabled = true;
                    PopulateInstrumentList();
                    break;

                // No instrument list here, so lstInstruments stays disabled and RunReport leaves
                // report.Instruments unset.
                case "CalibrationSummary":
                    currentMeasurementType = "Calibration";
                    lblStart.Enabled = true;
                    dateStart.Enabled = true;
                    lblEnd.Enabled = true;
                    dateEnd.Enabled = true;
                    break;

                case "Alarm":
                    currentMeasurementType = "Alarm";
                    lblInstrument.Enabled = true;
                    lstInstruments.Enabled = true;
                    lblStart.Enabled = true;
                    dateStart.Enabled = true;
                    lblEnd.Enabled = true;
                    dateEnd.Enabled = true;
                    PopulateInstrumentList();
                    break;

                case "Alert": //Leave in for backwards compatibility
                    currentMeasurementType = "Alert";
                    lblInstrument.Enabled = true;
                    lstInstruments.Enabled = true;
                    lblStart.Enabled = true;
                    dateStart.Enabled = true;
                    lblEnd.Enabled = true;
                    dateEnd.Enabled = true;
                    PopulateInstrumentList();
                    break;

                // A null measurement type turns off date bolding, since flights have no instrument
                // to look up.
                case "Flight":
                    currentMeasurementType = null;
                    lblStart.Enabled = true;
                    dateStart.Enabled = true;
                    lblEnd.Enabled = true;
                    dateEnd.Enabled = true;

                    if (!attr.Contains("Correlated") && !attr.Contains("Uncorrelated"))
                    {
                        grpEventOptions.Visible = true;
                        chkCorrelatedOnly.Enabled = true;
                    }
                    break;

                case "Weather":
                    currentMeasurementType = "Weather";
                    lblInstrument.Enabled = true;
                    lstInstruments.Enabled = true;
                    lblStart.Enabled = true;
                    dateStart.Enabled = true;
                    lblEnd.Enabled = true;
                    dateEnd.Enabled = true;
                    PopulateInstrumentList();
                    break;

                case "TimeHistory":
                    currentMeasurementType = "TimeHistory";
                    lblInstrument.Enabled = true;
                    lstInstruments.Enabled = true;
                    lblStart.Enabled = true;
                    dateStart.Enabled = true;
                    lblEnd.Enabled = true;
                    dateEnd.Enabled = true;
                    PopulateInstrumentList();
                    break;
            }

            // Daily reports take only a start date; dateEnd is disabled, so RunReport does not set
            // EndDate and button2_Click skips the date-order check.
            if (attr.Contains("Daily"))
            {
                lblStart.Enabled = true;
                dateStart.Enabled = true;

                lblEnd.Enabled = false;
                dateEnd.Enabled = false;
            }

            if (attr.Contains("AircraftType") || attr.Contains("Operator"))
            {
                grpFlightOptions.Visible = true;
            }

            if (attr.Contains("AircraftType"))
            {
                lblAircraftType.Enabled = true;
                cmbAircraftType.Enabled = true;
                btnMoreAircraft.Enabled = true;
                // The aircraft list is filled once for the life of the form; later selections
                // reuse the items and keep the user's current choice.
                if (cmbAircraftType.Items.Count == 0) //Have we already done this?
                {
                    DBConnection conn = core.SettingsDatabase;

                    try
                    {
                        conn.Open();

                        DBCommand fetchAircrafts = new DBCommand();
                        fetchAircrafts.CommandText = "SELECT Value FROM AircraftType";
                        DBReader result = conn.ExecuteReader(fetchAircrafts);
                        while (result.Read())
                        {
                            cmbAircraftType.Items.Add(result.GetString(0));
                        }

                        result.Close();
                        result.Dispose();
                    }
                    catch (DBException)
                    {

                    }
                    finally
                    {
                        conn.Close();
                        DBConnection.Dispose(conn);
                    }


                    // The saved index (-1 when nothing was selected) is applied only on that first
                    // fill; a bad or out-of-range value is ignored.
                    if (formState.State.ContainsKey("AircraftType"))
                    {
                        try
                        {
                            cmbAircraftType.SelectedIndex = int.Parse(formState.State["AircraftType"]);
                        }
                        catch (FormatException)
                        {

                        }
                        catch (ArgumentOutOfRangeException)
                        {

                        }
                    }
                }
            }
            if (attr.Contains("Operator"))
            {
                lblOperator.Enabled = true;
                cmbOperator.Enabled = true;
                // Filled once, like the aircraft list; the chosen operator is not saved in
                // formState.
                if (cmbOperator.Items.Count == 0) //Have we already done this?
                {
                    DBConnection conn = core.SettingsDatabase;

                    try
                    {
                        conn.Open();

                        DBCommand fetchOperators = new DBCommand();
                        fetchOperators.CommandText = "SELECT Value FROM Operator";
                        DBReader result = conn.ExecuteReader(fetchOperators);
                        while (result.Read())
                        {
                            cmbOperator.Items.Add(result.GetString(0));
                        }

                        result.Close();
                        result.Dispose();
                    }
                    catch (DBException)
                    {

                    }
                    finally
                    {
                        conn.Close();
                        DBConnection.Dispose(conn);
                    }
                }
            }
            // Shows the event group for the level thresholds even when the correlated checkbox
            // inside it stays disabled.
            if (attr.Contains("LevelAbove"))
            {
                grpEventOptions.Visible = true;
                lblLeqAbove.Enabled = true;
                txtLeqAbove.Enabled = true;
                lblLmaxAbove.Enabled = true;
                txtLmaxAbove.Enabled = true;
            }

            readyToGenerate = true;

            // A new report object each time, so filter values and variables from the previous
            // report do not carry over, except variables restored by name from variablesState.
            report = new Goldfish.GoldfishReport(treeReports.SelectedNode.Tag.ToString(), core);

            Cursor = Cursors.Default;

            // Bolds dates for the current year; this does nothing when the source set no
            // measurement type or no instrument is selected.
            HighlightMeasurementDates(DateTime.Now.Year);
        }

        private void HighlightMeasurementDates(int year)
        {
            // With multi-select, SelectedItem is the first selected instrument, so the bold dates
            // come from that one instrument only.
            if (currentMeasurementType != null && lstInstruments.SelectedIndex >= 0)
            {
                // Updated only when a lookup actually runs, so the date handlers keep comparing
                // against the last year that was queried.
                selectedYear = year;
                int instrumentId = ((Instrument)lstInstruments.SelectedItem).Id;
                DateTime[] bolds = core.GetMeasurementIndex(instrumentId, currentMeasurementType, year);
                // The same date array is given to both pickers, so both calendars bold the same
                // dates.
                dateStart.BoldDates = bolds;
                dateEnd.BoldDates = bolds;
            }
        }

        private void PopulateInstrumentList()
        {
            // core.AvailableInstruments is loaded into the list only once; later calls keep the
            // items and the current selection.
            if (lstInstruments.Items.Count == 0)
            {
                lstInstruments.Items.AddRange(core.AvailableInstruments);
            }

            // The saved selection is restored only when nothing is selected yet, so switching
            // between reports keeps the user's choice.
            if (lstInstruments.Items.Count > 0 && lstInstruments.SelectedIndex == -1)
            {
                if (formState.State.ContainsKey("Instrument"))
                {
                    // The saved text carries a trailing comma, e.g. "0,2," splits to "0", "2" and
                    // "". The empty entry throws a FormatException that is ignored, and indices
                    // past the list end are ignored too.
                    string[] savedInstruments = formState.State["Instrument"].Split(',');
                    lstInstruments.SelectedIndices.Clear();
                    foreach (string savedInstrument in savedInstruments)
                    {
                        try
                        {
                            lstInstruments.SelectedIndices.Add(int.Parse(savedInstrument));
                        }
                        catch (FormatException)
                        {
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                        }
                    }
                }

                // If no saved index applied, the first instrument is selected so that date
                // highlighting and RunReport have at least one.
                if (lstInstruments.SelectedIndex == -1)
                {
                    lstInstruments.SelectedIndex = 0;
                }
            }
        }

        //Expanding a node selects it
        private void treeReports_AfterExpand(object sender, TreeViewEventArgs e)
        {
            treeReports.SelectedNode = e.Node;
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            TreeNode selected = treeReports.SelectedNode;
            // Category nodes have no Tag and cannot be removed.
            if (selected == null || selected.Tag == null) return;

            //Remove from Database so it isn't loaded next time
            try
            {
                connection.Open();
                DBCommand command = new DBCommand();
                // Deletes every row whose name or filename matches, so other rows with the same
                // name or the same file are also removed from the database, while only this node
                // leaves the tree.
                command.CommandText = "DELETE FROM Report WHERE Name=@Name OR Filename=@Filename";
                command.AddParameter("@Name", selected.Text);
                command.AddParameter("@Filename", selected.Tag.ToString());
                connection.Execute(command);
            }
            catch (DBException)
            {

            }
            finally
            {
                connection.Close();
            }

            // The node is removed even if the delete failed, so it may come back on the next load.
            treeReports.Nodes.Remove(selected);
        }

        private void SelectReport_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                DBConnection.Dispose(connection);
            }
            catch (Exception)//This DB is shared, will throw an error if it is disposed
            {

            }

            //Delete temporary files
            try
            {
                // A single try wraps the whole loop, so the first file that fails to delete stops
                // the loop and later files in the list are left on disk.
                foreach (var item in temporaryFiles)
                {
                    File.Delete(item);
                }
            }
            catch (ArgumentException)
            {

            }
            catch (IOException)
            {

            }
            catch (UnauthorizedAccessException)
            {

            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Prints the chosen number of copies, limited by the designer to 1–10.
            if (readyToUse && !generatingNow)
            {
                ViewReport view = new ViewReport(core, report, reportTemp);
                view.Print((int)numCopies.Value);
            }
            //Generate it so that when the view is loaded it shows something
            else if (readyToGenerate && !generatingNow)
            {
                RunReport();
            }
        }

        private void cmbInstruments_SelectedIndexChanged(object sender, EventArgs e)
        {
            HighlightMeasurementDates(dateStart.Value.Year);
        }

        private void dateStart_ValueChanged(object sender, EventArgs e)
        {
            // Selecting another day in the same year reuses the bold dates; only a change of year
            // runs a new lookup.
            if (selectedYear != dateStart.Value.Year)
            {
                HighlightMeasurementDates(dateStart.Value.Year);
            }
        }

        private void dateEnd_ValueChanged(object sender, EventArgs e)
        {
            if (selectedYear != dateEnd.Value.Year)
            {
                HighlightMeasurementDates(dateEnd.Value.Year);
            }
        }

        private void SelectReport_FormClosing(object sender, FormClosingEventArgs e)
        {
            //Remember state
            formState.State.Clear();
            // Selected indices are joined with a trailing comma, e.g. indices 0 and 2 give "0,2,",
            // the form PopulateInstrumentList splits on load.
            var instr = new System.Text.StringBuilder();
            foreach (int i in lstInstruments.SelectedIndices)
            {
                instr.Append(i);
                instr.Append(',');
            }
            // formState was cleared above, so only these keys survive; operator, thresholds and
            // constants are not saved.
            formState.State.Add("Instrument", instr.ToString());
            formState.State.Add("DateStart", dateStart.Value.ToString());
            formState.State.Add("DateEnd", dateEnd.Value.ToString());
            // SelectedIndex is -1 when nothing is chosen; on reload -1 parses and sets no
            // selection.
            formState.State.Add("AircraftType", cmbAircraftType.SelectedIndex.ToString());
            formState.State.Add("Group", cmbGroup.SelectedIndex.ToString());
            formState.State.Add("Notes", txtNotes.Text);
            formState.Save();
            // variablesState is saved as Variable_ValueChanged left it, so values from every
            // report used in the session stay.
            variablesState.Save();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            errorProvider1.Clear();
            // Leaving the Filter tab is blocked while the end date is before the start date;
            // reports that disable dateEnd, such as Daily ones, skip this check.
            if (tabControl1.SelectedTab == tabOptions && dateEnd.Enabled && dateEnd.Value < dateStart.Value)
            {
                errorProvider1.SetError(dateStart, Language.Input_ValidDate);
                errorProvider1.SetError(dateEnd, Language.Input_ValidDate);
                return; //Don't move on
            }

            // Next stops at the last tab; tabControl1_Selected then disables the button.
            if (tabControl1.SelectedIndex < tabControl1.TabCount - 1)
            {
                tabControl1.SelectedIndex++;
            }
        }

        private void button1_Click_1(object sender, EventArgs e)
        {
            // Previous stops at the first tab.
            if (tabControl1.SelectedIndex > 0)
            {
                tabControl1.SelectedIndex--;
            }
        }

        private void tabControl1_Selected(object sender, TabControlEventArgs e)
        {
            // Both navigation buttons are enabled first, then the one at the matching end is
            // disabled again.
            btnNext.Enabled = true;
            btnPrevious.Enabled = true;
            if (tabControl1.SelectedIndex == tabControl1.TabCount - 1) //Last one
            {
                btnNext.Enabled = false;
            }
            if (tabControl1.SelectedIndex == 0) //First one
            {
                btnPrevious.Enabled = false;
            }

            //Tab Entered
            if (tabControl1.SelectedTab == tabFinish)
            {
                // Entering Finish starts a fresh generation whenever a report is selected and none
                // is running, even if an earlier result exists.
                if (readyToGenerate && !generatingNow)
                {
                    RunReport();
                }
                
                // RunReport has already cleared readyToUse, so these stay disabled until
                // ReportGenerated enables them.
                btnDisplay.Enabled = readyToUse;
                btnPrint.Enabled = readyToUse;
                btnSave.Enabled = readyToUse;
                chkOpenFile.Enabled = readyToUse;
                lblCopies.Enabled = readyToUse;
                numCopies.Enabled = readyToUse;
            }
            else if (tabControl1.SelectedTab == tabCustomise)
            {
                // The variable controls are rebuilt on every visit, so they always match the
                // current report object.
                pnlVariables.Controls.Clear();
                lblNoVariables.Visible = false;
                if (report != null && report.Variables.Count > 0)
                {
                    foreach (var item in report.Variables)
                    {
                        // A saved value with the same key overrides the report's own value before
                        // the control is built.
                        if (variablesState.State.ContainsKey(item.Key))
                        {
                            item.Value.Value = variablesState.State[item.Key];
                        }

                        var nameLabel = new Label();
                        nameLabel.Text = Localisation.StringManager.GetString(item.Key);
                        nameLabel.AutoSize = true;
                        nameLabel.TextAlign = ContentAlignment.MiddleLeft;

                        Control valueControl;
                        // The control depends on the variable: Boolean gives a checkbox, Text a
                        // multi-line box, a Range a drop-down list, and anything else a
                        // single-line box.
                        if (item.Value.Type == "Boolean")
                        {
                            CheckBox valueCheck = new CheckBox();
                            valueCheck.Name = item.Key;
                            try
                            {
                                // A value that is not "True" or "False" leaves the checkbox
                                // unticked.
                                valueCheck.Checked = bool.Parse(item.Value.Value);
                            }
                            catch (FormatException)
                            {

                            }
                            // Each control's Name is the variable key, which is how
                            // Variable_ValueChanged finds the variable again.
                            valueCheck.CheckedChanged += new EventHandler(Variable_ValueChanged);
                            valueControl = valueCheck;
                        }
                        else if (item.Value.Type == "Text")
                        {
                            TextBox valueText = new TextBox();
                            valueText.Name = item.Key;
                            valueText.Text = item.Value.Value;
                            valueText.Tag = item.Value.Type;
                            valueText.Margin = new Padding(5, 3, 20, 3);
                            valueText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                            valueText.Multiline = true;
                            valueText.Height = 50;
                            valueText.TextChanged += new EventHandler(Variable_ValueChanged);
                            valueControl = valueText;
                        }
                        else if (item.Value.Range != null)
                        {
                            // The range is a semicolon list with empty entries dropped, e.g.
                            // "A;B;;C" gives A, B and C.
                            string[] range = item.Value.Range.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            ComboBox valueCombo = new ComboBox();
                            valueCombo.Name = item.Key;
                            valueCombo.Items.AddRange(range);
                            // If the current value is not one of the range entries, the list shows
                            // no selection.
                            valueCombo.SelectedItem = item.Value.Value;
                            valueCombo.Tag = item.Value.Type;
                            valueCombo.Margin = new Padding(5, 3, 20, 3);
                            valueCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                            valueCombo.SelectedIndexChanged += new EventHandler(Variable_ValueChanged);
                            valueControl = valueCombo;
                        }
                        else
                        {
                            TextBox valueBox = new TextBox();
                            valueBox.Name = item.Key;
                            valueBox.Text = item.Value.Value;
                            valueBox.Tag = item.Value.Type;
                            valueBox.Margin = new Padding(5, 3, 20, 3);
                            valueBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                            valueBox.TextChanged += new EventHandler(Variable_ValueChanged);
                            valueControl = valueBox;
                        }
                        
                        pnlVariables.Controls.Add(nameLabel);
                        pnlVariables.Controls.Add(valueControl);
                    }
                }
                else
                {
                    lblNoVariables.Visible = true;
                    // Nothing to bind, so only the message label stays visible.
                    return;
                }
            }
            else if(tabControl1.SelectedTab == tabOptions)
            {
                // Constants are rebuilt on each visit to the Filter tab and the group is shown
                // only when the report has any; edits go to the report only.
                pnlConstants.Controls.Clear();
                if (report != null && report.Constants.Count > 0)
                {
                    grpConstants.Visible = true;
                    foreach (var item in report.Constants)
                    {
                        var nameLabel = new Label();
                        nameLabel.Text = Localisation.StringManager.GetString(item.Key);
                        nameLabel.AutoSize = true;
                        nameLabel.TextAlign = ContentAlignment.MiddleLeft;

                        TextBox valueBox = new TextBox();
                        valueBox.Name = item.Key;
                        valueBox.Text = item.Value;
                        valueBox.Margin = new Padding(5, 3, 20, 3);
                        valueBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                        valueBox.TextChanged += new EventHandler(Constant_ValueChanged);

                        pnlConstants.Controls.Add(nameLabel);
                        pnlConstants.Controls.Add(valueBox);
                    }
                }
                else
                {
                    grpConstants.Visible = false;
                    
                }
            }
        }

        private void Variable_ValueChanged(object sender, EventArgs e)
        {
            string name = null;
            string value = null;

            try
            {
                // The name and value come from the sender's type; a combo box's SelectedItem is
                // turned into its string.
                if (sender is TextBox)
                {
                    TextBox txt = (TextBox)sender;
                    name = txt.Name;
                    value = txt.Text;
                }
                else if (sender is CheckBox)
                {
                    CheckBox chk = (CheckBox)sender;
                    name = chk.Name;
                    value = chk.Checked.ToString();
                }
                else if (sender is ComboBox)
                {
                    ComboBox cmb = (ComboBox)sender;
                    name = cmb.Name;
                    // A combo with no selection makes SelectedItem null; the resulting
                    // NullReferenceException is caught below and the change is dropped.
                    value = cmb.SelectedItem.ToString();
                }

                // Updates the report for the next generation and records the value in
                // variablesState so it is restored for any report with the same key.
                if (report.Variables.ContainsKey(name))
                {
                    report.Variables[name].Value = value;
                }

                if (variablesState.State.ContainsKey(name))
                {
                    variablesState.State[name] = value;
                }
                else
                {
                    variablesState.State.Add(name, value);
                }
            }
            catch (NullReferenceException)
            {

            }
        }

        private void Constant_ValueChanged(object sender, EventArgs e)
        {
            string name = null;
            string value = null;

            try
            {
                if (sender is TextBox)
                {
                    TextBox txt = (TextBox)sender;
                    name = txt.Name;
                    value = txt.Text;
                }

                // Constants change only on the current report object and are not saved for later
                // sessions.
                if(report.Constants.ContainsKey(name))
                {
                    report.Constants[name] = value;
                }
            }
            catch (NullReferenceException)
            {

            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            if (readyToUse && !generatingNow)
            {
                // The busy state is shown before Save, and reset either below when Save returns
                // null or in view_SaveComplete.
                proGenerating.Style = ProgressBarStyle.Marquee;
                lblGenerating.Text = Language.SavingReport;

                ViewReport view = new ViewReport(core, report, reportTemp);
                view.SaveComplete += new EventHandler(view_SaveComplete);
                // Save returns the target path, or null when no save started; with null, the ready
                // state is restored at once.
                reportSaveFile = view.Save();

                if (reportSaveFile == null)
                {
                    proGenerating.Style = ProgressBarStyle.Continuous;
                    lblGenerating.Text = Language.ReportReady;
                }
            }
            else if (readyToGenerate && !generatingNow)
            {
                RunReport();
            }
        }

        private void view_SaveComplete(object sender, EventArgs e)
        {
            // SaveComplete may arrive off the UI thread, so the handler re-posts itself with
            // BeginInvoke, which does not wait.
            if (InvokeRequired)
            {
                EventHandler handler = new EventHandler(view_SaveComplete);
                BeginInvoke(handler);
            }
            else
            {
                proGenerating.Style = ProgressBarStyle.Continuous;
                lblGenerating.Text = Language.ReportReady;
                if (chkOpenFile.Checked)
                {
                    try
                    {
                        // Opens the saved file with the program registered for it; the exceptions
                        // below are what happens when no such program is registered.
                        Process.Start(reportSaveFile);
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        //No File association
                    }
                    catch (IOException)
                    {
                        //No File association
                    }
                }
            }
        }
    }
}
