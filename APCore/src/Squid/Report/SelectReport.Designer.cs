namespace LanleLia.Squid.Report
{
    partial class SelectReport
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblEnd = new System.Windows.Forms.Label();
            this.lblStart = new System.Windows.Forms.Label();
            this.lblInstrument = new System.Windows.Forms.Label();
            this.dateEnd = new LanleLia.GUILibrary.SpecialDateTimePicker();
            this.dateStart = new LanleLia.GUILibrary.SpecialDateTimePicker();
            this.btnDisplay = new System.Windows.Forms.Button();
            this.grpEnvironmentOptions = new System.Windows.Forms.GroupBox();
            this.cmbGroup = new System.Windows.Forms.ComboBox();
            this.lblGroup = new System.Windows.Forms.Label();
            this.chkCorrelatedOnly = new System.Windows.Forms.CheckBox();
            this.btnMoreAircraft = new System.Windows.Forms.Button();
            this.cmbAircraftType = new System.Windows.Forms.ComboBox();
            this.lblAircraftType = new System.Windows.Forms.Label();
            this.btnAdd = new System.Windows.Forms.Button();
            this.ofdAddReport = new System.Windows.Forms.OpenFileDialog();
            this.grpDescription = new System.Windows.Forms.GroupBox();
            this.lblDescription = new System.Windows.Forms.Label();
            this.treeReports = new System.Windows.Forms.TreeView();
            this.proGenerating = new System.Windows.Forms.ProgressBar();
            this.btnClose = new System.Windows.Forms.Button();
            this.btnRemove = new System.Windows.Forms.Button();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.btnPrint = new System.Windows.Forms.Button();
            this.grpNotes = new System.Windows.Forms.GroupBox();
            this.txtNotes = new System.Windows.Forms.TextBox();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabReports = new System.Windows.Forms.TabPage();
            this.tabOptions = new System.Windows.Forms.TabPage();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.grpEventOptions = new System.Windows.Forms.GroupBox();
            this.txtLmaxAbove = new System.Windows.Forms.TextBox();
            this.lblLmaxAbove = new System.Windows.Forms.Label();
            this.txtLeqAbove = new System.Windows.Forms.TextBox();
            this.lblLeqAbove = new System.Windows.Forms.Label();
            this.grpFlightOptions = new System.Windows.Forms.GroupBox();
            this.cmbOperator = new System.Windows.Forms.ComboBox();
            this.lblOperator = new System.Windows.Forms.Label();
            this.grpConstants = new System.Windows.Forms.GroupBox();
            this.pnlConstants = new System.Windows.Forms.TableLayoutPanel();
            this.lstInstruments = new System.Windows.Forms.ListBox();
            this.tabCustomise = new System.Windows.Forms.TabPage();
            this.grpVariables = new System.Windows.Forms.GroupBox();
            this.lblNoVariables = new System.Windows.Forms.Label();
            this.pnlVariables = new System.Windows.Forms.TableLayoutPanel();
            this.tabFinish = new System.Windows.Forms.TabPage();
            this.lblCopies = new System.Windows.Forms.Label();
            this.numCopies = new System.Windows.Forms.NumericUpDown();
            this.chkOpenFile = new System.Windows.Forms.CheckBox();
            this.lblGenerating = new System.Windows.Forms.Label();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnPrevious = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.grpEnvironmentOptions.SuspendLayout();
            this.grpDescription.SuspendLayout();
            this.grpNotes.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabReports.SuspendLayout();
            this.tabOptions.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.grpEventOptions.SuspendLayout();
            this.grpFlightOptions.SuspendLayout();
            this.grpConstants.SuspendLayout();
            this.tabCustomise.SuspendLayout();
            this.grpVariables.SuspendLayout();
            this.tabFinish.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numCopies)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // lblEnd
            // 
            this.lblEnd.AutoSize = true;
            this.lblEnd.Location = new System.Drawing.Point(12, 153);
            this.lblEnd.Name = "lblEnd";
            this.lblEnd.Size = new System.Drawing.Size(26, 13);
            this.lblEnd.TabIndex = 13;
            this.lblEnd.Text = "End";
            // 
            // lblStart
            // 
            this.lblStart.AutoSize = true;
            this.lblStart.Location = new System.Drawing.Point(12, 125);
            this.lblStart.Name = "lblStart";
            this.lblStart.Size = new System.Drawing.Size(29, 13);
            this.lblStart.TabIndex = 12;
            this.lblStart.Text = "Start";
            // 
            // lblInstrument
            // 
            this.lblInstrument.AutoSize = true;
            this.lblInstrument.Location = new System.Drawing.Point(12, 11);
            this.lblInstrument.Name = "lblInstrument";
            this.lblInstrument.Size = new System.Drawing.Size(61, 13);
            this.lblInstrument.TabIndex = 11;
            this.lblInstrument.Text = "Instruments";
            // 
            // dateEnd
            // 
            this.dateEnd.BoldDates = new System.DateTime[0];
            this.dateEnd.Location = new System.Drawing.Point(109, 149);
            this.dateEnd.Name = "dateEnd";
            this.dateEnd.Size = new System.Drawing.Size(192, 20);
            this.dateEnd.TabIndex = 10;
            this.dateEnd.ValueChanged += new System.EventHandler(this.dateEnd_ValueChanged);
            // 
            // dateStart
            // 
            this.dateStart.BoldDates = new System.DateTime[0];
            this.dateStart.Location = new System.Drawing.Point(109, 121);
            this.dateStart.Name = "dateStart";
            this.dateStart.Size = new System.Drawing.Size(192, 20);
            this.dateStart.TabIndex = 9;
            this.dateStart.ValueChanged += new System.EventHandler(this.dateStart_ValueChanged);
            // 
            // btnDisplay
            // 
            this.btnDisplay.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnDisplay.Location = new System.Drawing.Point(71, 212);
            this.btnDisplay.Name = "btnDisplay";
            this.btnDisplay.Size = new System.Drawing.Size(120, 40);
            this.btnDisplay.TabIndex = 14;
            this.btnDisplay.Text = "Preview";
            this.btnDisplay.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnDisplay.UseVisualStyleBackColor = true;
            this.btnDisplay.Click += new System.EventHandler(this.btnDisplay_Click);
            // 
            // grpEnvironmentOptions
            // 
            this.grpEnvironmentOptions.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.grpEnvironmentOptions.Controls.Add(this.cmbGroup);
            this.grpEnvironmentOptions.Controls.Add(this.lblGroup);
            this.grpEnvironmentOptions.Location = new System.Drawing.Point(3, 3);
            this.grpEnvironmentOptions.Name = "grpEnvironmentOptions";
            this.grpEnvironmentOptions.Size = new System.Drawing.Size(292, 51);
            this.grpEnvironmentOptions.TabIndex = 16;
            this.grpEnvironmentOptions.TabStop = false;
            this.grpEnvironmentOptions.Text = "Environment Options";
            // 
            // cmbGroup
            // 
            this.cmbGroup.FormattingEnabled = true;
            this.cmbGroup.Items.AddRange(new object[] {
            "1",
            "2",
            "3",
            "4",
            "5",
            "6"});
            this.cmbGroup.Location = new System.Drawing.Point(208, 20);
            this.cmbGroup.Name = "cmbGroup";
            this.cmbGroup.Size = new System.Drawing.Size(75, 21);
            this.cmbGroup.TabIndex = 17;
            // 
            // lblGroup
            // 
            this.lblGroup.AutoSize = true;
            this.lblGroup.Location = new System.Drawing.Point(6, 23);
            this.lblGroup.Name = "lblGroup";
            this.lblGroup.Size = new System.Drawing.Size(36, 13);
            this.lblGroup.TabIndex = 16;
            this.lblGroup.Text = "Group";
            // 
            // chkCorrelatedOnly
            // 
            this.chkCorrelatedOnly.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.chkCorrelatedOnly.Location = new System.Drawing.Point(6, 17);
            this.chkCorrelatedOnly.Name = "chkCorrelatedOnly";
            this.chkCorrelatedOnly.Size = new System.Drawing.Size(277, 24);
            this.chkCorrelatedOnly.TabIndex = 19;
            this.chkCorrelatedOnly.Text = "Show Only Correlated Events";
            this.chkCorrelatedOnly.UseVisualStyleBackColor = true;
            // 
            // cmbAircraftType
            // 
            this.cmbAircraftType.FormattingEnabled = true;
            this.cmbAircraftType.Location = new System.Drawing.Point(149, 19);
            this.cmbAircraftType.Name = "cmbAircraftType";
            this.cmbAircraftType.Size = new System.Drawing.Size(134, 21);
            this.cmbAircraftType.TabIndex = 14;
            // 
            // lblAircraftType
            // 
            this.lblAircraftType.AutoSize = true;
            this.lblAircraftType.Location = new System.Drawing.Point(6, 23);
            this.lblAircraftType.Name = "lblAircraftType";
            this.lblAircraftType.Size = new System.Drawing.Size(67, 13);
            this.lblAircraftType.TabIndex = 15;
            this.lblAircraftType.Text = "Aircraft Type";
            // 
            // btnAdd
            // 
            this.btnAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAdd.Location = new System.Drawing.Point(439, 6);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(30, 30);
            this.btnAdd.TabIndex = 17;
            this.btnAdd.Text = "+";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // ofdAddReport
            // 
            this.ofdAddReport.DefaultExt = "xml";
            this.ofdAddReport.Filter = "Noise-Hub Report files|*.xml";
            this.ofdAddReport.Title = "Add a report";
            // 
            // grpDescription
            // 
            this.grpDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpDescription.Controls.Add(this.lblDescription);
            this.grpDescription.Location = new System.Drawing.Point(6, 319);
            this.grpDescription.Name = "grpDescription";
            this.grpDescription.Size = new System.Drawing.Size(463, 60);
            this.grpDescription.TabIndex = 18;
            this.grpDescription.TabStop = false;
            this.grpDescription.Text = "Description";
            // 
            // lblDescription
            // 
            this.lblDescription.Location = new System.Drawing.Point(6, 16);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(451, 41);
            this.lblDescription.TabIndex = 0;
            // 
            // treeReports
            // 
            this.treeReports.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.treeReports.HideSelection = false;
            this.treeReports.Location = new System.Drawing.Point(6, 6);
            this.treeReports.Name = "treeReports";
            this.treeReports.Size = new System.Drawing.Size(427, 307);
            this.treeReports.TabIndex = 19;
            this.treeReports.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.treeReports_AfterExpand);
            this.treeReports.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeReports_AfterSelect);
            // 
            // proGenerating
            // 
            this.proGenerating.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.proGenerating.Location = new System.Drawing.Point(71, 169);
            this.proGenerating.Name = "proGenerating";
            this.proGenerating.Size = new System.Drawing.Size(332, 26);
            this.proGenerating.TabIndex = 20;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.Location = new System.Drawing.Point(380, 424);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(100, 30);
            this.btnClose.TabIndex = 21;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // btnRemove
            // 
            this.btnRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRemove.Location = new System.Drawing.Point(439, 42);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new System.Drawing.Size(30, 30);
            this.btnRemove.TabIndex = 22;
            this.btnRemove.Text = "x";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // btnPrint
            // 
            this.btnPrint.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnPrint.Location = new System.Drawing.Point(303, 212);
            this.btnPrint.Name = "btnPrint";
            this.btnPrint.Size = new System.Drawing.Size(100, 40);
            this.btnPrint.TabIndex = 23;
            this.btnPrint.Text = "Print";
            this.btnPrint.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnPrint.UseVisualStyleBackColor = true;
            this.btnPrint.Click += new System.EventHandler(this.button1_Click);
            // 
            // grpNotes
            // 
            this.grpNotes.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpNotes.Controls.Add(this.txtNotes);
            this.grpNotes.Location = new System.Drawing.Point(6, 269);
            this.grpNotes.Name = "grpNotes";
            this.grpNotes.Size = new System.Drawing.Size(463, 110);
            this.grpNotes.TabIndex = 24;
            this.grpNotes.TabStop = false;
            this.grpNotes.Text = "Notes";
            // 
            // txtNotes
            // 
            this.txtNotes.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtNotes.Location = new System.Drawing.Point(6, 19);
            this.txtNotes.Multiline = true;
            this.txtNotes.Name = "txtNotes";
            this.txtNotes.Size = new System.Drawing.Size(451, 85);
            this.txtNotes.TabIndex = 0;
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Controls.Add(this.tabReports);
            this.tabControl1.Controls.Add(this.tabOptions);
            this.tabControl1.Controls.Add(this.tabCustomise);
            this.tabControl1.Controls.Add(this.tabFinish);
            this.tabControl1.Location = new System.Drawing.Point(5, 5);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(483, 411);
            this.tabControl1.TabIndex = 25;
            this.tabControl1.Selected += new System.Windows.Forms.TabControlEventHandler(this.tabControl1_Selected);
            // 
            // tabReports
            // 
            this.tabReports.Controls.Add(this.treeReports);
            this.tabReports.Controls.Add(this.btnRemove);
            this.tabReports.Controls.Add(this.btnAdd);
            this.tabReports.Controls.Add(this.grpDescription);
            this.tabReports.Location = new System.Drawing.Point(4, 22);
            this.tabReports.Name = "tabReports";
            this.tabReports.Padding = new System.Windows.Forms.Padding(3);
            this.tabReports.Size = new System.Drawing.Size(475, 385);
            this.tabReports.TabIndex = 0;
            this.tabReports.Text = "Choose a Report";
            this.tabReports.UseVisualStyleBackColor = true;
            // 
            // tabOptions
            // 
            this.tabOptions.Controls.Add(this.flowLayoutPanel1);
            this.tabOptions.Controls.Add(this.lstInstruments);
            this.tabOptions.Controls.Add(this.lblInstrument);
            this.tabOptions.Controls.Add(this.dateStart);
            this.tabOptions.Controls.Add(this.lblStart);
            this.tabOptions.Controls.Add(this.dateEnd);
            this.tabOptions.Controls.Add(this.lblEnd);
            this.tabOptions.Location = new System.Drawing.Point(4, 22);
            this.tabOptions.Name = "tabOptions";
            this.tabOptions.Padding = new System.Windows.Forms.Padding(3);
            this.tabOptions.Size = new System.Drawing.Size(475, 385);
            this.tabOptions.TabIndex = 1;
            this.tabOptions.Text = "Filter Results";
            this.tabOptions.UseVisualStyleBackColor = true;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.flowLayoutPanel1.AutoScroll = true;
            this.flowLayoutPanel1.Controls.Add(this.grpEnvironmentOptions);
            this.flowLayoutPanel1.Controls.Add(this.grpEventOptions);
            this.flowLayoutPanel1.Controls.Add(this.grpFlightOptions);
            this.flowLayoutPanel1.Controls.Add(this.grpConstants);
            this.flowLayoutPanel1.Location = new System.Drawing.Point(6, 183);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(463, 196);
            this.flowLayoutPanel1.TabIndex = 20;
            // 
            // grpEventOptions
            // 
            this.grpEventOptions.Controls.Add(this.txtLmaxAbove);
            this.grpEventOptions.Controls.Add(this.lblLmaxAbove);
            this.grpEventOptions.Controls.Add(this.txtLeqAbove);
            this.grpEventOptions.Controls.Add(this.lblLeqAbove);
            this.grpEventOptions.Controls.Add(this.chkCorrelatedOnly);
            this.grpEventOptions.Location = new System.Drawing.Point(3, 60);
            this.grpEventOptions.Name = "grpEventOptions";
            this.grpEventOptions.Size = new System.Drawing.Size(292, 98);
            this.grpEventOptions.TabIndex = 19;
            this.grpEventOptions.TabStop = false;
            this.grpEventOptions.Text = "Event Options";
            // 
            // txtLmaxAbove
            // 
            this.txtLmaxAbove.Location = new System.Drawing.Point(208, 69);
            this.txtLmaxAbove.Name = "txtLmaxAbove";
            this.txtLmaxAbove.Size = new System.Drawing.Size(75, 20);
            this.txtLmaxAbove.TabIndex = 23;
            // 
            // lblLmaxAbove
            // 
            this.lblLmaxAbove.AutoSize = true;
            this.lblLmaxAbove.Location = new System.Drawing.Point(6, 72);
            this.lblLmaxAbove.Name = "lblLmaxAbove";
            this.lblLmaxAbove.Size = new System.Drawing.Size(73, 13);
            this.lblLmaxAbove.TabIndex = 22;
            this.lblLmaxAbove.Text = "LAMax above";
            // 
            // txtLeqAbove
            // 
            this.txtLeqAbove.Location = new System.Drawing.Point(208, 43);
            this.txtLeqAbove.Name = "txtLeqAbove";
            this.txtLeqAbove.Size = new System.Drawing.Size(75, 20);
            this.txtLeqAbove.TabIndex = 21;
            // 
            // lblLeqAbove
            // 
            this.lblLeqAbove.AutoSize = true;
            this.lblLeqAbove.Location = new System.Drawing.Point(6, 46);
            this.lblLeqAbove.Name = "lblLeqAbove";
            this.lblLeqAbove.Size = new System.Drawing.Size(65, 13);
            this.lblLeqAbove.TabIndex = 20;
            this.lblLeqAbove.Text = "LAeq above";
            // 
            // grpFlightOptions
            // 
            this.grpFlightOptions.Controls.Add(this.cmbOperator);
            this.grpFlightOptions.Controls.Add(this.lblOperator);
            this.grpFlightOptions.Controls.Add(this.cmbAircraftType);
            this.grpFlightOptions.Controls.Add(this.btnMoreAircraft);
            this.grpFlightOptions.Controls.Add(this.lblAircraftType);
            this.grpFlightOptions.Location = new System.Drawing.Point(3, 164);
            this.grpFlightOptions.Name = "grpFlightOptions";
            this.grpFlightOptions.Size = new System.Drawing.Size(328, 77);
            this.grpFlightOptions.TabIndex = 18;
            this.grpFlightOptions.TabStop = false;
            this.grpFlightOptions.Text = "Flight Options";
            // 
            // cmbOperator
            // 
            this.cmbOperator.FormattingEnabled = true;
            this.cmbOperator.Location = new System.Drawing.Point(149, 46);
            this.cmbOperator.Name = "cmbOperator";
            this.cmbOperator.Size = new System.Drawing.Size(134, 21);
            this.cmbOperator.TabIndex = 19;
            // 
            // lblOperator
            // 
            this.lblOperator.AutoSize = true;
            this.lblOperator.Location = new System.Drawing.Point(6, 50);
            this.lblOperator.Name = "lblOperator";
            this.lblOperator.Size = new System.Drawing.Size(48, 13);
            this.lblOperator.TabIndex = 20;
            this.lblOperator.Text = "Operator";
            // 
            // grpConstants
            // 
            this.grpConstants.Controls.Add(this.pnlConstants);
            this.grpConstants.Location = new System.Drawing.Point(3, 247);
            this.grpConstants.Name = "grpConstants";
            this.grpConstants.Size = new System.Drawing.Size(292, 100);
            this.grpConstants.TabIndex = 20;
            this.grpConstants.TabStop = false;
            this.grpConstants.Text = "Constants";
            // 
            // pnlConstants
            // 
            this.pnlConstants.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlConstants.AutoScroll = true;
            this.pnlConstants.ColumnCount = 2;
            this.pnlConstants.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.pnlConstants.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.pnlConstants.Location = new System.Drawing.Point(6, 19);
            this.pnlConstants.Name = "pnlConstants";
            this.pnlConstants.RowCount = 1;
            this.pnlConstants.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.pnlConstants.Size = new System.Drawing.Size(280, 75);
            this.pnlConstants.TabIndex = 2;
            // 
            // lstInstruments
            // 
            this.lstInstruments.FormattingEnabled = true;
            this.lstInstruments.Location = new System.Drawing.Point(12, 29);
            this.lstInstruments.Name = "lstInstruments";
            this.lstInstruments.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.lstInstruments.Size = new System.Drawing.Size(289, 82);
            this.lstInstruments.TabIndex = 17;
            // 
            // tabCustomise
            // 
            this.tabCustomise.Controls.Add(this.grpVariables);
            this.tabCustomise.Controls.Add(this.grpNotes);
            this.tabCustomise.Location = new System.Drawing.Point(4, 22);
            this.tabCustomise.Name = "tabCustomise";
            this.tabCustomise.Padding = new System.Windows.Forms.Padding(3);
            this.tabCustomise.Size = new System.Drawing.Size(475, 385);
            this.tabCustomise.TabIndex = 2;
            this.tabCustomise.Text = "Customise";
            this.tabCustomise.UseVisualStyleBackColor = true;
            // 
            // grpVariables
            // 
            this.grpVariables.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpVariables.Controls.Add(this.lblNoVariables);
            this.grpVariables.Controls.Add(this.pnlVariables);
            this.grpVariables.Location = new System.Drawing.Point(6, 6);
            this.grpVariables.Name = "grpVariables";
            this.grpVariables.Size = new System.Drawing.Size(463, 257);
            this.grpVariables.TabIndex = 25;
            this.grpVariables.TabStop = false;
            this.grpVariables.Text = "Variables";
            // 
            // lblNoVariables
            // 
            this.lblNoVariables.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.lblNoVariables.Location = new System.Drawing.Point(6, 122);
            this.lblNoVariables.Name = "lblNoVariables";
            this.lblNoVariables.Size = new System.Drawing.Size(451, 13);
            this.lblNoVariables.TabIndex = 0;
            this.lblNoVariables.Text = "There are no custom values on this report";
            this.lblNoVariables.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pnlVariables
            // 
            this.pnlVariables.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlVariables.AutoScroll = true;
            this.pnlVariables.ColumnCount = 2;
            this.pnlVariables.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.pnlVariables.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.pnlVariables.Location = new System.Drawing.Point(6, 19);
            this.pnlVariables.Name = "pnlVariables";
            this.pnlVariables.RowCount = 1;
            this.pnlVariables.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.pnlVariables.Size = new System.Drawing.Size(451, 232);
            this.pnlVariables.TabIndex = 1;
            // 
            // tabFinish
            // 
            this.tabFinish.Controls.Add(this.lblCopies);
            this.tabFinish.Controls.Add(this.numCopies);
            this.tabFinish.Controls.Add(this.chkOpenFile);
            this.tabFinish.Controls.Add(this.lblGenerating);
            this.tabFinish.Controls.Add(this.btnSave);
            this.tabFinish.Controls.Add(this.proGenerating);
            this.tabFinish.Controls.Add(this.btnPrint);
            this.tabFinish.Controls.Add(this.btnDisplay);
            this.tabFinish.Location = new System.Drawing.Point(4, 22);
            this.tabFinish.Name = "tabFinish";
            this.tabFinish.Padding = new System.Windows.Forms.Padding(3);
            this.tabFinish.Size = new System.Drawing.Size(475, 385);
            this.tabFinish.TabIndex = 3;
            this.tabFinish.Text = "Finish";
            this.tabFinish.UseVisualStyleBackColor = true;
            // 
            // lblCopies
            // 
            this.lblCopies.AutoSize = true;
            this.lblCopies.Location = new System.Drawing.Point(309, 255);
            this.lblCopies.Name = "lblCopies";
            this.lblCopies.Size = new System.Drawing.Size(39, 13);
            this.lblCopies.TabIndex = 28;
            this.lblCopies.Text = "Copies";
            // 
            // numCopies
            // 
            this.numCopies.Location = new System.Drawing.Point(354, 253);
            this.numCopies.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.numCopies.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numCopies.Name = "numCopies";
            this.numCopies.Size = new System.Drawing.Size(40, 20);
            this.numCopies.TabIndex = 27;
            this.numCopies.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // chkOpenFile
            // 
            this.chkOpenFile.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.chkOpenFile.AutoSize = true;
            this.chkOpenFile.Checked = true;
            this.chkOpenFile.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkOpenFile.Location = new System.Drawing.Point(213, 253);
            this.chkOpenFile.Name = "chkOpenFile";
            this.chkOpenFile.Size = new System.Drawing.Size(71, 17);
            this.chkOpenFile.TabIndex = 26;
            this.chkOpenFile.Text = "Open File";
            this.chkOpenFile.UseVisualStyleBackColor = true;
            // 
            // lblGenerating
            // 
            this.lblGenerating.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lblGenerating.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblGenerating.Location = new System.Drawing.Point(6, 132);
            this.lblGenerating.Name = "lblGenerating";
            this.lblGenerating.Size = new System.Drawing.Size(463, 22);
            this.lblGenerating.TabIndex = 25;
            this.lblGenerating.Text = "No Report Selected";
            this.lblGenerating.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnSave
            // 
            this.btnSave.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnSave.Location = new System.Drawing.Point(197, 212);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(100, 40);
            this.btnSave.TabIndex = 24;
            this.btnSave.Text = "Save";
            this.btnSave.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnPrevious
            // 
            this.btnPrevious.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnPrevious.Enabled = false;
            this.btnPrevious.Location = new System.Drawing.Point(12, 424);
            this.btnPrevious.Name = "btnPrevious";
            this.btnPrevious.Size = new System.Drawing.Size(100, 30);
            this.btnPrevious.TabIndex = 26;
            this.btnPrevious.Text = "< Previous";
            this.btnPrevious.UseVisualStyleBackColor = true;
            this.btnPrevious.Click += new System.EventHandler(this.button1_Click_1);
            // 
            // btnNext
            // 
            this.btnNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnNext.Location = new System.Drawing.Point(118, 424);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(100, 30);
            this.btnNext.TabIndex = 27;
            this.btnNext.Text = "Next >";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new System.EventHandler(this.button2_Click);
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // SelectReport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(492, 466);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.btnPrevious);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.btnClose);
            this.Name = "SelectReport";
            this.Text = "SelectReport";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SelectReport_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SelectReport_FormClosed);
            this.Load += new System.EventHandler(this.SelectReport_Load);
            this.grpEnvironmentOptions.ResumeLayout(false);
            this.grpEnvironmentOptions.PerformLayout();
            this.grpDescription.ResumeLayout(false);
            this.grpNotes.ResumeLayout(false);
            this.grpNotes.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabReports.ResumeLayout(false);
            this.tabOptions.ResumeLayout(false);
            this.tabOptions.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.grpEventOptions.ResumeLayout(false);
            this.grpEventOptions.PerformLayout();
            this.grpFlightOptions.ResumeLayout(false);
            this.grpFlightOptions.PerformLayout();
            this.grpConstants.ResumeLayout(false);
            this.tabCustomise.ResumeLayout(false);
            this.grpVariables.ResumeLayout(false);
            this.tabFinish.ResumeLayout(false);
            this.tabFinish.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numCopies)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Label lblEnd;
        private System.Windows.Forms.Label lblStart;
        private System.Windows.Forms.Label lblInstrument;
        private LanleLia.GUILibrary.SpecialDateTimePicker dateEnd;
        private LanleLia.GUILibrary.SpecialDateTimePicker dateStart;
        private System.Windows.Forms.Button btnDisplay;
        private System.Windows.Forms.GroupBox grpEnvironmentOptions;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.OpenFileDialog ofdAddReport;
        private System.Windows.Forms.GroupBox grpDescription;
        private System.Windows.Forms.TreeView treeReports;
        private System.Windows.Forms.Label lblDescription;
        private System.Windows.Forms.ProgressBar proGenerating;
        private System.Windows.Forms.ComboBox cmbAircraftType;
        private System.Windows.Forms.Label lblAircraftType;
        private System.Windows.Forms.ComboBox cmbGroup;
        private System.Windows.Forms.Label lblGroup;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Button btnRemove;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.Button btnPrint;
        private System.Windows.Forms.GroupBox grpNotes;
        private System.Windows.Forms.TextBox txtNotes;
        private System.Windows.Forms.Button btnMoreAircraft;
        private System.Windows.Forms.CheckBox chkCorrelatedOnly;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabReports;
        private System.Windows.Forms.TabPage tabOptions;
        private System.Windows.Forms.TabPage tabCustomise;
        private System.Windows.Forms.TabPage tabFinish;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnPrevious;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.ListBox lstInstruments;
        private System.Windows.Forms.GroupBox grpEventOptions;
        private System.Windows.Forms.GroupBox grpFlightOptions;
        private System.Windows.Forms.GroupBox grpVariables;
        private System.Windows.Forms.Label lblNoVariables;
        private System.Windows.Forms.Label lblGenerating;
        private System.Windows.Forms.TableLayoutPanel pnlVariables;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.GroupBox grpConstants;
        private System.Windows.Forms.TableLayoutPanel pnlConstants;
        private System.Windows.Forms.CheckBox chkOpenFile;
        private System.Windows.Forms.TextBox txtLmaxAbove;
        private System.Windows.Forms.Label lblLmaxAbove;
        private System.Windows.Forms.TextBox txtLeqAbove;
        private System.Windows.Forms.Label lblLeqAbove;
        private System.Windows.Forms.ComboBox cmbOperator;
        private System.Windows.Forms.Label lblOperator;
        private System.Windows.Forms.Label lblCopies;
        private System.Windows.Forms.NumericUpDown numCopies;
        private System.Windows.Forms.ErrorProvider errorProvider1;
    }
}
