/*
 * Shows and edits the settings of a connected RC:110 instrument: identity fields, a clock shown as
 * an offset from the PC clock, display flags, a date format, one integrator and a peak frequency
 * weighting. The constructor fills labels and option lists. LoadFromInstrument reads four memory
 * blocks as hex text on a background worker, then maps them onto the controls on the UI thread.
 * SaveToInstrument copies the control values first, then writes each setting as two hex characters
 * per address and moves the progress bar per write. Picking a quick setting fills the user
 * integrator fields.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using LanleLia.Betta.Data.Calculation;
using LanleLia.ErrorReporter;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Instrument;
using LanleLia.Squid;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Instrument;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;
using Integrator = LanleLia.Squid.Data.Calculation.Integrator;

namespace LanleLia.Goldfish.Instrument {
	/// <summary>
	/// Interaction logic for RC110Settings.xaml
	/// </summary>
	public partial class RC110Settings : InstrumentSettings {
		private const string LOUPE_ERROR_CATEGORY = "Exception.RC110Settings";

		private Squid.Core core;
		private Squid.Instrument.SLM instrument;

		/// <summary>
		/// Instrument clock minus PC clock, taken when the panel opens and after the clock is set.
		/// Update adds it to the PC time, so the shown time follows the instrument without reading
		/// it each tick. If the first read times out, it stays zero and the PC time is shown.
		/// </summary>
		private TimeSpan timeOffset;

		/// <summary>
		/// Each flag marks one group of settings (display, integrator, storage) as needing a write.
		/// Loading clears it after filling that group's controls, and SaveToInstrument's worker
		/// tests it before writing that group.
		/// </summary>
		private bool interfaceChanged;
		public bool InterfaceChanged {
			get { return interfaceChanged; }
			set { interfaceChanged = value; }
		}
		private bool integratingChanged;
		public bool IntegratingChanged {
			get { return integratingChanged; }
			set { integratingChanged = value; }
		}
		private bool storageChanged;
		public bool StorageChanged {
			get { return storageChanged; }
			set { storageChanged = value; }
		}

		/// <summary>
		/// Builds a working panel for one instrument, reached through Create. It subscribes to the
		/// instrument's disconnect so the window closes when the link drops.
		/// </summary>
		private RC110Settings(GoldfishCore core, SLM instrument) {
			InitializeComponent();

			this.core = core;
			this.instrument = instrument;

			instrument.Disconnected += new EventHandler(instrument_Disconnected);

			btnCancel.Content = LanleLia.Squid.Languages.Language.Close;
			btnLoad.Content = LanleLia.Squid.Languages.Language.LoadFromInstrument;
			btnSave.Content = LanleLia.Squid.Languages.Language.SaveToInstrument;

			txtSerial.Text = instrument.SerialNumber;
			txtType.Text = instrument.SubType;
			txtFirmware.Text = instrument.FirmwareVersion.ToString();

			// A timeout is swallowed so the panel still opens; timeOffset then keeps its default
			// of zero.
			try {
				timeOffset = instrument.ReadRTC().Subtract(Convert.ToDateTime(DateTime.Now));
			}
			catch (TimeoutException) {
			}

			string url = "reader";
			image1.Source = new BitmapImage(new Uri(ImageManager.GetPath(url)));
			imgInfo.Source = new BitmapImage(new Uri(ImageManager.GetPath("interface")));
			lblInfo.Text = LanleLia.Squid.Languages.Language.Information;
			imgSettings.Source = new BitmapImage(new Uri(ImageManager.GetPath("measure")));
			lblSettings.Text = LanleLia.Squid.Languages.Language.Settings;
			label1.Content = LanleLia.Squid.Languages.Language.SerialNumber;
			label2.Content = LanleLia.Squid.Languages.Language.Type;
			label6.Content = LanleLia.Squid.Languages.Language.Version;
			label3.Content = LanleLia.Squid.Languages.Language.CurrentTime;
			chkDose.Content = LanleLia.Squid.Languages.Language.ShowDose;
			chkEstDose.Content = LanleLia.Squid.Languages.Language.ShowEstDose;
			chkExp.Content = LanleLia.Squid.Languages.Language.ShowExposure;
			chkEstExp.Content = LanleLia.Squid.Languages.Language.ShowEstExposure;
			chkLAE.Content = LanleLia.Squid.Languages.Language.ShowLAE;
			chkCalibration.Content = LanleLia.Squid.Languages.Language.ShowCalibrations;
			lblDateTime.Content = LanleLia.Squid.Languages.Language.DateFormat;
			lblquick.Content = LanleLia.Squid.Languages.Language.QuickSettings;
			lbler.Content = LanleLia.Squid.Languages.Language.ExchangeRate;
			lbltw.Content = LanleLia.Squid.Languages.Language.TimeWeighting;
			lblt.Content = LanleLia.Squid.Languages.Language.Threshold;
			lblct.Content = LanleLia.Squid.Languages.Language.CriterionTime;
			lblcl.Content = LanleLia.Squid.Languages.Language.CriterionLevel;
			lblPeak.Content = LanleLia.Squid.Languages.Language.PeakFrequencyWeighting;
			btnClearMemory.Content = LanleLia.Squid.Languages.Language.ClearMemory;
			grpUserA.Header = LanleLia.Squid.Languages.Language.UserIntegratorA;

			cmbDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_DDMMYY_Stroke);
			cmbDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_MMDDYY_Stroke);
			cmbDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_DDMMYY_Hyphen);
			cmbDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_MMDDYY_Hyphen);
			cmbDateFormat.SelectedIndex = 0;

			// Entries are the enum's names. The quick setting handler selects by
			// exchangeRate.ToString(), and saving writes the selected place plus one, so list
			// order is code order.
			cmbIntExchangeA.ItemsSource = Enum.GetNames(typeof(LanleLia.Squid.Data.Calculation.ExchangeRate));
			cmbIntExchangeA.SelectedIndex = 0;

			// The reader's codes: 01 no time weighting, 02 slow (IntegratorHelper.FromRC110 reads them
			// back), written as the entry's place plus one.
			cmbIntTWA.Items.Add(LanleLia.Squid.Data.Calculation.TimeWeighting.None.ToString());
			cmbIntTWA.Items.Add(LanleLia.Squid.Data.Calculation.TimeWeighting.Slow.ToString());
			cmbIntTWA.SelectedIndex = 0;

			// This order matches the switch in cmbQuickSetting_SelectionChanged (28800 seconds is
			// index 0). Entries are saved as index plus one, so 16 hours is written as 03.
			cmbIntCritTimeA.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XHours, 8));
			cmbIntCritTimeA.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XHours, 12));
			cmbIntCritTimeA.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XHours, 16));
			cmbIntCritTimeA.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XHours, 18));
			cmbIntCritTimeA.SelectedIndex = 0;

			// Levels and thresholds are boxed ints, so the quick setting handler can select them
			// with an int cast of the integrator's value.
			cmbIntCritLevelA.Items.Add(80);
			cmbIntCritLevelA.Items.Add(85);
			cmbIntCritLevelA.Items.Add(87);
			cmbIntCritLevelA.Items.Add(90);
            cmbIntCritLevelA.Items.Add(95);
			cmbIntCritLevelA.SelectedIndex = 0;

			cmbIntThresholdA.Items.Add(0);
			cmbIntThresholdA.Items.Add(80);
			cmbIntThresholdA.Items.Add(85);
			cmbIntThresholdA.Items.Add(90);
			cmbIntThresholdA.SelectedIndex = 0;

			// The five presets come first, and the custom integrator must stay at index 5. Loading
			// copies unknown instrument values into Items[5], and selecting index 5 is what
			// unlocks the user group.
			cmbQuickSetting.Items.Add(Integrator.ISO_LAEQ);
			cmbQuickSetting.Items.Add(Integrator.OSHA_HC);
			cmbQuickSetting.Items.Add(Integrator.OSHA_PEL);
			cmbQuickSetting.Items.Add(Integrator.MSHA_HC);
			cmbQuickSetting.Items.Add(Integrator.ACGIH);
			// Its -1 criterion time matches no case in the quick setting switch, so choosing
			// Custom keeps the current criterion time selection.
			cmbQuickSetting.Items.Add(new Integrator(LanleLia.Squid.Languages.Language.Custom, LanleLia.Squid.Data.Calculation.ExchangeRate.Q3, LanleLia.Squid.Data.Calculation.TimeWeighting.Slow, -1, -1, 0, LanleLia.Squid.Data.Calculation.FrequencyWeighting.A));
			cmbQuickSetting.SelectedIndex = 0;

			cmbPeak.Items.Add("C");
			cmbPeak.SelectedIndex = 0;

			// Only C weighting is offered and both controls are hidden, yet the selection is still
			// loaded from and saved to address 91.
			lblPeak.Visibility = Visibility.Hidden;
			cmbPeak.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// The disconnect event can arrive off the UI thread, so the close goes through the
		/// dispatcher; without a parent window nothing happens.
		/// </summary>
		private void instrument_Disconnected(object sender, EventArgs e) {
			Dispatcher.Invoke(new Action(delegate {
				if (ParentWindow != null) {
					ParentWindow.Close();
				}
			}));
		}

		#region Form events
		private void UserControl_Loaded(object sender, RoutedEventArgs e) {
			LoadFromInstrument();
		}
		#endregion

		#region override
		/// <summary>
		/// Returns a fully built panel through the private constructor and leaves the instance it
		/// is called on unchanged.
		/// </summary>
		public override InstrumentSettings Create(GoldfishCore core, SLM instrument) {
			return new RC110Settings(core, instrument);
		}

		/// <summary>
		/// InitializeComponent is not called here, so an instance made this way has no built
		/// controls; Create builds one that has.
		/// </summary>
		public RC110Settings() {
			this.type = "RC:110";
		}
		#endregion

		#region Button events
		private void btnLoad_Click(object sender, RoutedEventArgs e) {
			LoadFromInstrument();
		}

		private void btnSave_Click(object sender, RoutedEventArgs e) {
			SaveToInstrument();
		}

		/// <summary>
		/// Also called from the load worker thread with null event arguments. CheckAccess fails
		/// there, so the handler re-enters itself through the window's dispatcher and the close
		/// happens on the UI thread.
		/// </summary>
		private void btnCancel_Click(object sender, RoutedEventArgs e) {
			if (ParentWindow != null) {
				if (ParentWindow.CheckAccess()) {
					ParentWindow.Close();
				}
				else {
					ParentWindow.Dispatcher.Invoke(new RoutedEventHandler(btnCancel_Click), sender, e);
				}
			}
		}
		#endregion

		#region Load/Save Functions
		/// <summary>
		/// Disables the grid and shows an indeterminate bar before the worker starts. The completed
		/// handler hides the bar again but re-enables the grid only when the interface block
		/// arrived, so a failed load leaves the controls locked.
		/// </summary>
		private void LoadFromInstrument() {
			lblStatus.Content = LanleLia.Squid.Languages.Language.LoadingSettings;
			proStatus.Visibility = Visibility.Visible;
			proStatus.IsIndeterminate = true;
			Cursor = Cursors.Wait;
			gridMain.IsEnabled = false;

			// These locals are shared by both delegates. DoWork fills them on a pool thread and
			// RunWorkerCompleted reads them on the UI thread, which is why they start empty and
			// are tested by length.
			string interfaceBlock = "";
			string integ1Block = "";
			string integ2Block = "";
			string storageBlock = "";

			BackgroundWorker worker = new BackgroundWorker();

			worker.DoWork += delegate(object sender, DoWorkEventArgs e) {
				bool bad = false;

				try {
					try {
						// Reads four blocks as hex text, two characters per byte: 8 bytes from 71
						// (display flags and date format), 2 from 81 and 3 from 86 (integrator),
						// and 1 from 91 (peak weighting).
						interfaceBlock = instrument.GetMemoryContents(71, 8);
						integ1Block = instrument.GetMemoryContents(81, 2);
						integ2Block = instrument.GetMemoryContents(86, 3);
						storageBlock = instrument.GetMemoryContents(91, 1);

						// An empty block counts as a failure just as an exception does, sending
						// the read to the single retry below.
						if (interfaceBlock == "" || integ1Block == "" || integ2Block == "" || storageBlock == "") {
							bad = true;
						}
					}
					catch (BusyException) {
						// BusyWait is given 2 * 1000 before the retry runs.
						instrument.BusyWait(2 * 1000);

						bad = true;
					}
					catch (System.Runtime.Remoting.RemotingException) {
						bad = true;
					}
					catch (System.Net.WebException) {
						bad = true;
					}
					catch (System.Net.Sockets.SocketException) {
						bad = true;
					}
				}
				catch (TimeoutException) {
					bad = true;
				}

				// One retry of all four reads: timeouts are dropped and transport errors logged.
				// If any block is still empty, the user is told and the window closes. The return
				// ends only DoWork; RunWorkerCompleted still runs, and its length tests skip the
				// empty blocks.
				if (bad) {
					try {
						interfaceBlock = instrument.GetMemoryContents(71, 8);
						integ1Block = instrument.GetMemoryContents(81, 2);
						integ2Block = instrument.GetMemoryContents(86, 3);
						storageBlock = instrument.GetMemoryContents(91, 1);
					}
					catch (TimeoutException) {
					}
					catch (System.Runtime.Remoting.RemotingException re) {
						ErrorLogger.Exception(re, LOUPE_ERROR_CATEGORY);
					}
					catch (System.Net.WebException we) {
						ErrorLogger.Exception(we, LOUPE_ERROR_CATEGORY);
					}
					catch (System.Net.Sockets.SocketException se) {
						ErrorLogger.Exception(se, LOUPE_ERROR_CATEGORY);
					}

					if (interfaceBlock == "" || integ1Block == "" || integ2Block == "" || storageBlock == "") {
						// A Windows Forms box shown from the worker thread; it blocks this worker
						// until dismissed.
						System.Windows.Forms.MessageBox.Show(LanleLia.Squid.Languages.Language.CannotLoadInstrumentSettings, instrument.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);

						btnCancel_Click(this, null);

						return;
					}
				}
			};

			worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
				// Each flag is two hex characters at its byte's offset, and any code but 01 clears
				// its checkbox. A Substring past the end throws ArgumentOutOfRangeException,
				// caught as ArgumentException, so a short block leaves that control as it was.
				if (interfaceBlock.Length > 0) {
					// show dose
					try {
						if (interfaceBlock.Substring(0, 2) == "01") {
							chkDose.IsChecked = true;
						}
						else {
							chkDose.IsChecked = false;
						}
					}
					catch (ArgumentException) {
					}

					// show est dose
					try {
						if (interfaceBlock.Substring(2, 2) == "01") {
							chkEstDose.IsChecked = true;
						}
						else {
							chkEstDose.IsChecked = false;
						}
					}
					catch (ArgumentException) {
					}

					// show exp
					try {
						if (interfaceBlock.Substring(4, 2) == "01") {
							chkExp.IsChecked = true;
						}
						else {
							chkExp.IsChecked = false;
						}
					}
					catch (ArgumentException) {
					}

					// show est exp
					try {
						if (interfaceBlock.Substring(6, 2) == "01") {
							chkEstExp.IsChecked = true;
						}
						else {
							chkEstExp.IsChecked = false;
						}
					}
					catch (ArgumentException) {
					}

					// show lae
					try {
						if (interfaceBlock.Substring(8, 2) == "01") {
							chkLAE.IsChecked = true;
						}
						else {
							chkLAE.IsChecked = false;
						}
					}
					catch (ArgumentException) {
					}

					// show calibrations
					try {
						if (interfaceBlock.Substring(10, 2) == "01") {
							chkCalibration.IsChecked = true;
						}
						else {
							chkCalibration.IsChecked = false;
						}
					}
					catch (ArgumentException) {
					}

					// date format
					try {
						// Four characters cover bytes 77 and 78: the order flag (01 day first, 00
						// month first) and the separator (2F or 2D). For example, 002D selects
						// index 3, month first with a hyphen. An unknown pair falls back to index
						// 0, matching the save switch's default.
						switch (interfaceBlock.Substring(12, 4)) {
							case "012F":
								cmbDateFormat.SelectedIndex = 0;
								break;
							case "002F":
								cmbDateFormat.SelectedIndex = 1;
								break;
							case "012D":
								cmbDateFormat.SelectedIndex = 2;
								break;
							case "002D":
								cmbDateFormat.SelectedIndex = 3;
								break;
							default:
								cmbDateFormat.SelectedIndex = 0;
								break;
						}
					}
					catch (ArgumentException) {
					}

					gridMain.IsEnabled = true;
					InterfaceChanged = false;
				}

				if (integ1Block.Length > 0 && integ2Block.Length > 0) {
					try {
						Integrator integrator = IntegratorHelper.FromRC110(integ1Block, integ2Block);
						// FromRC110 decodes both integrator blocks, and the name Unknown means no
						// preset matched. The values are then copied into the custom entry at
						// index 5, which is selected, unlocking the user fields. Otherwise
						// selection relies on the returned object matching one of the preset
						// entries.
						if (integrator.name == "Unknown") {
							((Integrator)cmbQuickSetting.Items[5]).criterionTime = integrator.criterionTime;
							((Integrator)cmbQuickSetting.Items[5]).criterionLevel = integrator.criterionLevel;
							((Integrator)cmbQuickSetting.Items[5]).threshold = integrator.threshold;
							((Integrator)cmbQuickSetting.Items[5]).timeWeighting = integrator.timeWeighting;
							((Integrator)cmbQuickSetting.Items[5]).exchangeRate = integrator.exchangeRate;
							cmbQuickSetting.SelectedIndex = 5;
						}
						else {
							cmbQuickSetting.SelectedItem = integrator;
						}
					}
					catch (ArgumentException) {
					}

					// Selecting a quick setting raises cmbQuickSetting_SelectionChanged, which
					// sets IntegratingChanged. Clearing it here, after the selection, leaves the
					// freshly loaded values unmarked.
					IntegratingChanged = false;
				}

				if (storageBlock.Length > 0) {
					try {
						// The code is the entry's place plus one, as SaveToInstrument writes it; an
						// unknown code selects the first entry.
						int code = int.Parse(storageBlock.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
						cmbPeak.SelectedIndex = (code >= 1 && code <= cmbPeak.Items.Count) ? code - 1 : 0;
					}
					catch (ArgumentException) {
					}
					catch (FormatException) {
						cmbPeak.SelectedIndex = 0;
					}

					StorageChanged = false;
				}

				// Runs after every load, failed or not, restoring the cursor and hiding the bar.
				lblStatus.Content = "";
				this.Cursor = Cursors.Arrow;
				proStatus.IsIndeterminate = false;
				proStatus.Visibility = System.Windows.Visibility.Hidden;
			};

			worker.RunWorkerAsync();
		}

		/// <summary>
		/// The progress bar counts writes, not percent. Maximum is the sum of step counts per
		/// group, and each ReportProgress(1) adds one to Value through ProgressChanged.
		/// </summary>
		private void SaveToInstrument() {
			this.Cursor = Cursors.Wait;
			lblStatus.Content = LanleLia.Squid.Languages.Language.SavingChanges;

			proStatus.Value = 0;
			proStatus.Maximum = 0;
			proStatus.Visibility = Visibility.Visible;
			gridMain.IsEnabled = false;

			// All three groups are flagged before the worker starts, so every save writes all
			// settings whatever was loaded.
			InterfaceChanged = true;
			IntegratingChanged = true;
			StorageChanged = true;

			if (InterfaceChanged) {
				proStatus.Maximum += 7;
			}
			if (IntegratingChanged) {
				proStatus.Maximum += 5;
			}
			if (StorageChanged) {
				proStatus.Maximum++;
			}

			// Control values are copied into locals here on the UI thread because the worker
			// cannot read WPF controls. IsChecked.Value throws if a checkbox's state is null.
			bool dose = chkDose.IsChecked.Value;
			bool estDose = chkEstDose.IsChecked.Value;
			bool exp = chkExp.IsChecked.Value;
			bool estExp = chkEstExp.IsChecked.Value;
			bool lae = chkLAE.IsChecked.Value;
			bool cal = chkCalibration.IsChecked.Value;
			int dateFormat = cmbDateFormat.SelectedIndex;

			int critTime = cmbIntCritTimeA.SelectedIndex;
			int critLevel = cmbIntCritLevelA.SelectedIndex;
			int tr = cmbIntThresholdA.SelectedIndex;
			int tw = cmbIntTWA.SelectedIndex;
			int exchange = cmbIntExchangeA.SelectedIndex;

			int peak = cmbPeak.SelectedIndex;

			BackgroundWorker worker = new BackgroundWorker();
			worker.WorkerReportsProgress = true;

			worker.DoWork += delegate(object sender, DoWorkEventArgs e) {
				try {
					#region interface
					if (InterfaceChanged) {
						string strTmpUShowDose = "00";
						if (dose) {
							strTmpUShowDose = "01";
						}
						// Display flags go to addresses 71 to 76 as 01 for on and 00 for off, the
						// same bytes LoadFromInstrument reads back.
						WriteMemory(71, strTmpUShowDose);  //Show Dose Setting
						worker.ReportProgress(1);

						string strTmpUShowEstDose = "00";
						if (estDose) {
							strTmpUShowEstDose = "01";
						}
						WriteMemory(72, strTmpUShowEstDose);  //Show Est Dose Setting
						worker.ReportProgress(1);

						string strTmpUShowExposure = "00";
						if (exp) {
							strTmpUShowExposure = "01";
						}
						WriteMemory(73, strTmpUShowExposure);  //Show Exposure Setting
						worker.ReportProgress(1);

						string strTmpUShowEstExpo = "00";
						if (estExp) {
							strTmpUShowEstExpo = "01";
						}
						WriteMemory(74, strTmpUShowEstExpo);  //Show Est Exposure Setting
						worker.ReportProgress(1);

						string strTmpULAE = "00";
						if (lae) {
							strTmpULAE = "01";
						}
						WriteMemory(75, strTmpULAE);  //Show LAE Setting
						worker.ReportProgress(1);

						string strTmpUShowCalibration = "00";
						if (cal) {
							strTmpUShowCalibration = "01";
						}
						WriteMemory(76, strTmpUShowCalibration);  //Show Calibration Setting
						worker.ReportProgress(1);

						// The date format takes two bytes: 77 holds the order (01 day first) and
						// 78 the separator. Index 0, and any index not listed, takes the default
						// branch: day first with a stroke.
						int nTmpUDate = dateFormat;
						switch(nTmpUDate) {
							case 1:
								this.instrument.WriteMemory(77, "00");
								this.instrument.WriteMemory(78, "2F");//"/"
								break;
							case 2:
								this.instrument.WriteMemory(77, "01");
								this.instrument.WriteMemory(78, "2D");//"-"
								break;
							case 3:
								this.instrument.WriteMemory(77, "00");
								this.instrument.WriteMemory(78, "2D");//"-"
								break;
							default:
								this.instrument.WriteMemory(77, "01");
								this.instrument.WriteMemory(78, "2F");//"/"
								break;
						}

						InterfaceChanged = false;
					}
					#endregion

					#region integrating
					if (IntegratingChanged) {
						// Each integrator value is written as its list place plus one in two hex
						// digits. For example, threshold index 2 (85) becomes 03 at address 86.
						// The addresses fall in the blocks read from 81 and 86.
						WriteMemory(81, (critTime + 1).ToString("X2"));
						worker.ReportProgress(1);

						WriteMemory(82, (critLevel + 1).ToString("X2"));
						worker.ReportProgress(1);

						WriteMemory(86, (tr + 1).ToString("X2"));
						worker.ReportProgress(1);

						WriteMemory(87, (tw + 1).ToString("X2"));
						worker.ReportProgress(1);

						WriteMemory(88, (exchange + 1).ToString("X2"));
						worker.ReportProgress(1);


						IntegratingChanged = false;
					}
					#endregion

					#region storing
					if (StorageChanged) {
						// Peak weighting goes to address 91 as place plus one, so the only entry,
						// C, writes 01.
						WriteMemory(91, (peak + 1).ToString("X2"));
						worker.ReportProgress(1);

						StorageChanged = false;
					}
					#endregion
				}
				catch (TimeoutException toex) {
					ErrorPopup(toex);
				}
				catch (System.Runtime.Remoting.RemotingException re) {
					ErrorPopup(re);
				}
				catch (System.Net.WebException we) {
					ErrorPopup(we);
				}
				catch (System.Net.Sockets.SocketException se) {
					ErrorPopup(se);
				}
			};

			worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) {
				// ProgressPercentage carries the step size, here always 1, rather than a
				// percentage.
				proStatus.Value = proStatus.Value + e.ProgressPercentage;
			};

			worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
				this.Cursor = Cursors.Arrow;
				proStatus.Visibility = Visibility.Hidden;
				lblStatus.Content = "";
				gridMain.IsEnabled = true;
			};

			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Splits data into two-character pairs and writes each to the next address: 0301 at 81
		/// writes 03 to 81 and 01 to 82. A trailing odd character is not written, and an empty
		/// string writes nothing.
		/// </summary>
		private void WriteMemory(int address, string data) {
			int ctr = 0;
			while (data.Length >= 2) {
				instrument.WriteMemory(address + ctr, data.Substring(0, 2));

				data = data.Substring(2);
				ctr++;
			}
		}

		/// <summary>
		/// OK restarts the whole save on the UI thread through the dispatcher, since
		/// SaveToInstrument reads controls. Cancel leaves whatever was written before the error.
		/// </summary>
		private void ErrorPopup(Exception ex) {
			System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(LanleLia.Squid.Languages.Language.ErrorSavingSettings, "CR:800C", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Error);
			if (result == System.Windows.Forms.DialogResult.OK) {
				Dispatcher.Invoke(new Action(SaveToInstrument));
			}
		}
		#endregion

		/// <summary>
		/// Reads nothing from the instrument and only adds timeOffset to the PC time. For example,
		/// PC 10:00:00 with an offset of +5 s shows 10:00:05.
		/// </summary>
		public override void Update() {
			DateTime time = DateTime.Now;
			time = time.Add(timeOffset);
			txtTime.Text = time.ToString();
		}

		/// <summary>
		/// Clears the memory of the instrument after confirmation.
		/// </summary>
		private void btnClearMemory_Click(object sender, RoutedEventArgs e) {
			// Button2 makes No the default, so pressing Enter does not clear the memory.
			System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(LanleLia.Squid.Languages.Language.ClearMemoryPrompt, "AnalyzerPlus", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button2);
			if (result == System.Windows.Forms.DialogResult.Yes) {
				instrument.ClearMemory();

				System.Windows.Forms.MessageBox.Show(LanleLia.Squid.Languages.Language.MemoryCleared + ".", "AnalyzerPlus", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
			}
		}

		/// <summary>
		/// Recomputes timeOffset as instrument clock minus PC clock; exceptions from ReadRTC pass
		/// to the caller.
		/// </summary>
		private void GetClock() {
			DateTime rtc = instrument.ReadRTC();
			timeOffset = rtc.Subtract(Convert.ToDateTime(DateTime.Now));
		}

		/// <summary>
		/// Index 5 is the custom entry, the only one whose values the user may edit.
		/// </summary>
		private void cmbQuickSetting_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (cmbQuickSetting.SelectedIndex == 5) {
				grpUserA.IsEnabled = true;
			}
			else {
				grpUserA.IsEnabled = false;
			}

			Integrator settings = (Integrator)cmbQuickSetting.SelectedItem;

			// Exchange rate and time weighting are matched by name against string entries;
			// threshold and level are matched by int value.
			cmbIntExchangeA.SelectedItem = settings.exchangeRate.ToString();
			cmbIntTWA.SelectedItem = settings.timeWeighting.ToString();
			cmbIntThresholdA.SelectedItem = (int)settings.threshold;
			// criterionTime is in seconds: 28800 (8 hours) selects index 0. Any other value, such
			// as the custom entry's -1, leaves the current selection.
			switch (settings.criterionTime) {
				case (8 * 60 * 60):
					cmbIntCritTimeA.SelectedIndex = 0;
					break;
				case (12 * 60 * 60):
					cmbIntCritTimeA.SelectedIndex = 1;
					break;
				case (16 * 60 * 60):
					cmbIntCritTimeA.SelectedIndex = 2;
					break;
				case (18 * 60 * 60):
					cmbIntCritTimeA.SelectedIndex = 3;
					break;
			}
			cmbIntCritLevelA.SelectedItem = (int)settings.criterionLevel;

			// Marks the integrator as changed; loading clears this again after it selects a quick
			// setting.
			IntegratingChanged = true;
		}

		private void btnSetRTC_Click(object sender, RoutedEventArgs e) {
			try {
				// Sets the clock one second ahead of the PC time, then reads it back so timeOffset
				// reflects what the instrument now holds. A timeout is logged and the old offset
				// kept.
				instrument.SetRTC(DateTime.Now.AddSeconds(1));

				GetClock();
			}
			catch (TimeoutException toex) {
				ErrorLogger.Exception(toex, LOUPE_ERROR_CATEGORY);
			}
		}

		private void btnClearMemory_Click_1(object sender, RoutedEventArgs e) {
			// Unlike btnClearMemory_Click, this shows no message after clearing, and it logs
			// communication errors instead of letting them leave the handler.
			System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(LanleLia.Squid.Languages.Language.ClearMemoryPrompt, LanleLia.Squid.Languages.Language.AnalyzerPlus, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button2);
			if (result == System.Windows.Forms.DialogResult.Yes) {
				try {
					instrument.ClearMemory();
				}
				catch (TimeoutException toex) {
					ErrorLogger.Exception(toex, LOUPE_ERROR_CATEGORY);
				}
				catch (System.Runtime.Remoting.RemotingException re) {
					ErrorLogger.Exception(re, LOUPE_ERROR_CATEGORY);
				}
				catch (System.Net.WebException we) {
					ErrorLogger.Exception(we, LOUPE_ERROR_CATEGORY);
				}
				catch (System.Net.Sockets.SocketException se) {
					ErrorLogger.Exception(se, LOUPE_ERROR_CATEGORY);
				}
			}
		}
	}
}
