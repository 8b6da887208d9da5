/*
 * A WPF user control that shows one connected instrument as a row in the main window's instrument
 * list, with a context menu and buttons for configuring and downloading, plus start/stop and
 * calibrate buttons for the NoisePen layout. The IsSelected setter resizes the row and shows or
 * hides its buttons, then calls SetImages. SetImages picks icons from the instrument's SubType
 * and, for "Model_26" SubTypes, sets the start/stop button from CurrentStatus and starts a polling
 * thread once. Start, stop and calibrate run on BackgroundWorker threads and update controls when
 * they complete or through Dispatcher.Invoke. When the instrument raises Disconnected, the polling
 * thread is aborted and the row asks the main window to remove it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using LanleLia.Squid;
using LanleLia.Squid.Instrument;
using LanleLia.Goldfish.Instrument;
using LanleLia.GUILibrary;
using LanleLia.Squid.Resources;
using System.Threading;
using LanleLia.Squid.Languages;
using System.Windows.Threading;

namespace LanleLia.Goldfish.Client
{
	public partial class InstrumentBullet : UserControl, IComparable
	{
		/// <summary>
		/// Passed to the plugin settings factory, the configure window, the download window and
		/// Disconnect; set once by the constructor.
		/// </summary>
		GoldfishCore core;
		SLM instrument;
		Main mainWindow;
		/// <summary>
		/// Holds the InstrumentSettings plugins that DoConfigure searches by instrument Type.
		/// </summary>
		GoldfishPluginLoader plugins;
        /// <summary>
        /// Backing value of IsSelected. It starts false, so the SetImages call in the constructor
        /// always picks the small bullet icon.
        /// </summary>
        bool selected;
        /// <summary>
        /// Runs NoisePenStatus. SetImages creates it at most once, and only for "Model_26"
        /// SubTypes, so it stays null for other instruments; instrument_Disconnected checks for
        /// that before calling Abort.
        /// </summary>
        System.Threading.Thread NosiePenStatusThread;

        /// <summary>
        /// Gets the instrument representing this control
        /// </summary>
        public SLM Instrument
        {
            get
            {
                return instrument;
            }
        }

        #region IsSelected Property
        /// <summary>
        /// Gets or sets whether this instrument bullet is the currently selected instrument in the instrument list
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return selected;
            }
            set
            {
                // Stored before the layout branches because SetImages, called at the end, reads
                // IsSelected to decide on the "_large" bullet icon.
                selected = value;

                // The branches test Type, while the start/stop setup in SetImages tests SubType.
                // This collapsed NoisePenCDC row is 50 high and hides the bullet icon. The serial
                // and type text get a left margin of -50 so they move into the space the hidden
                // icon leaves.
                if (instrument.Type == "NoisePenCDC" && !selected)
                {
                    this.Height = 50;
                    bdrDownload.Visibility = Visibility.Hidden;
                    bdrConfigure.Visibility = Visibility.Hidden;

                    imgBullet.Visibility = Visibility.Hidden;
                    txtSerialNum.Margin = new Thickness(-50, txtSerialNum.Margin.Top, txtSerialNum.Margin.Right, txtSerialNum.Margin.Bottom);
                    txtType.Margin = new Thickness(-50, txtType.Margin.Top, txtType.Margin.Right, txtType.Margin.Bottom);
                }
                else if (instrument.Type == "NoisePenCDC" && selected)
                {
                    // The expanded NoisePenCDC row is 125 high and also shows the calibrate and
                    // start/stop labels. The left margins go back to 0 so the text sits beside the
                    // icon again.
                    this.Height = 125;

                    txtConfigure.Visibility = Visibility.Visible; 
                    txtDownload.Visibility = Visibility.Visible;
                    txtCal.Visibility = Visibility.Visible;
                    txtStartStop.Visibility = Visibility.Visible;
                    
                    bdrDownload.Visibility = Visibility.Visible;
                    bdrConfigure.Visibility = Visibility.Visible;

                    imgBullet.Visibility = Visibility.Visible;
                    txtSerialNum.Margin = new Thickness(0, txtSerialNum.Margin.Top, txtSerialNum.Margin.Right, txtSerialNum.Margin.Bottom);
                    txtType.Margin = new Thickness(0, txtType.Margin.Top, txtType.Margin.Right, txtType.Margin.Bottom);
                }

                else if (selected)
                {
                    // Other instruments expand only to 80. The upper wrap panel is hidden and the
                    // lower panel's bottom margin is set to 2.
                    this.Height = 80;

                    txtConfigure.Visibility = Visibility.Visible;
                    txtDownload.Visibility = Visibility.Visible;

                    wrpPanelUpper.Visibility = Visibility.Hidden;
                    wrpPanelLower.Margin = new Thickness(wrpPanelLower.Margin.Left, wrpPanelLower.Margin.Top, wrpPanelLower.Margin.Right, 2);
                    bdrDownload.Visibility = Visibility.Visible;
                    bdrConfigure.Visibility = Visibility.Visible;

                    imgBullet.Visibility = Visibility.Visible;
                    txtSerialNum.Margin = new Thickness(0, txtSerialNum.Margin.Top, txtSerialNum.Margin.Right, txtSerialNum.Margin.Bottom);
                    txtType.Margin = new Thickness(0, txtType.Margin.Top, txtType.Margin.Right, txtType.Margin.Bottom);
                }
                else
                {
                    // The collapsed layout for all other types, identical to the collapsed
                    // NoisePenCDC branch.
                    this.Height = 50;

                    bdrDownload.Visibility = Visibility.Hidden;
                    bdrConfigure.Visibility = Visibility.Hidden;

                    imgBullet.Visibility = Visibility.Hidden;
                    txtSerialNum.Margin = new Thickness(-50, txtSerialNum.Margin.Top, txtSerialNum.Margin.Right, txtSerialNum.Margin.Bottom);
                    txtType.Margin = new Thickness(-50, txtType.Margin.Top, txtType.Margin.Right, txtType.Margin.Bottom);


                }

                // Reloads the icons so the bullet switches between its normal and "_large" image.
                SetImages();
            }
        }
        MenuItem mnuFirmwareUpdate = new MenuItem();
        MenuItem mnuSetRecovery = new MenuItem();
        /// <summary>
        /// Subscribes to Disconnected, which Close undoes, then fills in labels and images and
        /// builds the context menu. SetImages runs here, so a "Model_26" instrument starts its
        /// status thread during construction.
        /// </summary>
        public InstrumentBullet(Main mainWindow,GoldfishCore core, SLM instrument, GoldfishPluginLoader plugins)
		{
			InitializeComponent();
			this.core = core;
			this.instrument = instrument;
			this.mainWindow = mainWindow;
			this.plugins = plugins;
            instrument.Disconnected += new EventHandler(instrument_Disconnected);
            
            //Do Language translation here...
            txtConfigure.Text = LanleLia.Squid.Languages.Language.Configure;
            bdrConfigure.ToolTip = LanleLia.Squid.Languages.Language.Configure;
            txtDownload.Text = LanleLia.Squid.Languages.Language.Download;
            bdrDownload.ToolTip = LanleLia.Squid.Languages.Language.Download;
                        
            txtCal.ToolTip = "Calibrate Instrument";

            txtStartStop.ToolTip = "Start Measurement";

            // Replace changes every "PM" in the SubType, so "PM3" is shown as "Model3". That
            // branch puts the serial number straight after the label. Other SubTypes have
            // underscores turned into spaces, so "Model_26" becomes "Model 26", and get ": "
            // before the serial.
            if (instrument.SubType.StartsWith("PM"))
            {
                txtType.Text = instrument.SubType.Replace("PM", "Model");
                txtSerialNum.Text = LanleLia.Squid.Languages.Language.SerialNumber + instrument.SerialNumber;
            }
            else
            {
                txtType.Text = instrument.SubType.Replace("_", " ");
                txtSerialNum.Text = LanleLia.Squid.Languages.Language.SerialNumber+ ": " + instrument.SerialNumber;
            }
			SetImages();

            // An instrument with no supported measurement types has nothing to download. The
            // download button is hidden here, and the Download menu entry is skipped below.
            if (instrument.SupportedMeasurementTypes.Length==0)
            {
                bdrDownload.Visibility = System.Windows.Visibility.Hidden;
            }

            // Menu order is Configure, Download when there are measurement types, the wizard only
            // for Type "CR:100", a separator, Reconnect when allowed, then Disconnect.
            ContextMenu = new ContextMenu();

            MenuItem mnuConfigure = new MenuItem();
            mnuConfigure.Header = LanleLia.Squid.Languages.Language.Configure;
            mnuConfigure.Click += new RoutedEventHandler(mnuConfigure_Click);
            mnuConfigure.Loaded+=new RoutedEventHandler(mnuConfigure_Loaded);
            ContextMenu.Items.Add(mnuConfigure);

            if (instrument.SupportedMeasurementTypes.Length>0)
            {
                MenuItem mnuDownload = new MenuItem();
                mnuDownload.Header = LanleLia.Squid.Languages.Language.Download;
                mnuDownload.Click += new RoutedEventHandler(mnuDownload_Click);
                ContextMenu.Items.Add(mnuDownload);
            }


            try
            {
                SLM.Status stats;
                stats = instrument.CurrentStatus;
            }
            catch (NotSupportedException ex)
            { }
            if (instrument.Type == "CR:100")
            {
                MenuItem mnuNIW = new MenuItem();
                mnuNIW.Header = LanleLia.Squid.Languages.Language.NewInstrumentWizard;
                mnuNIW.Click += new RoutedEventHandler(mnuNIW_Click);
                ContextMenu.Items.Add(mnuNIW);
            }
            
            ContextMenu.Items.Add(new Separator());
           
            // Major and minor are tested separately: 2.2 and 2.5 qualify, while 3.1 does not
            // because its minor part is below 2.
            if (instrument.ConnectionType== "USB2" &&
                instrument.FirmwareVersion.Major >= 2 && instrument.FirmwareVersion.Minor >= 2)
            {
                MenuItem mnuReconnect = new MenuItem();
                mnuReconnect.Header = LanleLia.Squid.Languages.Language.Reconnect;
                mnuReconnect.Click += new RoutedEventHandler(mnuReconnect_Click);
                ContextMenu.Items.Add(mnuReconnect);
            }

            MenuItem mnuDisconnect = new MenuItem();
            mnuDisconnect.Header = LanleLia.Squid.Languages.Language.Disconnect;
            mnuDisconnect.Click += new RoutedEventHandler(mnuDisconnect_Click);
            ContextMenu.Items.Add(mnuDisconnect);

            // Hovering swaps in the animated download icon; leaving restores the still icon that
            // SetImages also sets.
            bdrDownload.MouseEnter += borderDownload_MouseEnter;
            bdrDownload.MouseLeave += borderDownload_MouseLeave;
        }

        private void borderDownload_MouseEnter(object sender, MouseEventArgs e)
        {
            imgDownload.Source = new BitmapImage(new Uri(ImageManager.GetPath("data_download_animation")));
        }
        private void borderDownload_MouseLeave(object sender, MouseEventArgs e)
        {
            imgDownload.Source = new BitmapImage(new Uri(ImageManager.GetPath("data_download")));
        }

        /// <summary>
        /// Aborts the polling thread before Close so that it stops reading status from an
        /// instrument whose row is being removed.
        /// </summary>
        private void instrument_Disconnected(object sender, EventArgs e)
        {
            if (NosiePenStatusThread != null)
            {
                NosiePenStatusThread.Abort();
            }
            Close();
        }

        /// <summary>
        /// Unlike instrument_Disconnected, this does not touch the status thread.
        /// </summary>
        internal void Close()
        {
            // A new delegate for the same target and method compares equal to the subscribed one,
            // so this removes the earlier subscription.
            instrument.Disconnected -= new EventHandler(instrument_Disconnected);
            mainWindow.RemoveInstrument(this);
        }

        /// <summary>
        /// Prefixes are tested in order: "Model_4" or "Model 4" gives "nova", "Model_26" gives
        /// "noisepen", "22" gives "reader", "PM" gives "quantifier", and anything else gives
        /// "instruments".
        /// </summary>
        private void SetImages()
        {
            Uri zImageUri;

            string sImage = "instruments";

            string sz=instrument.SubType;

            if (sz.StartsWith("Model_4")||sz.StartsWith("Model 4"))
            {
                sImage = "nova"; 
            }
            else if (sz.StartsWith("Model_26"))
            {
                sImage = "noisepen";
            }
            else if (sz.StartsWith("22"))
            {
                sImage = "reader";
            }
            else if (sz.StartsWith("PM"))
            {
                sImage = "quantifier";
            }
            // A selected "Model_26" row uses "noisepen_large" only if ImageManager has that image;
            // otherwise it keeps "noisepen".
            if (IsSelected)
                if (ImageManager.Exists(sImage + "_large"))
                    sImage += "_large";
          
            zImageUri = new Uri( ImageManager.GetPath(sImage));
            imgBullet.Source = new BitmapImage(zImageUri);

            // The button icons are reset on every call, including start/stop to "start". The
            // "Model_26" block below then overrides start/stop from the live status.
            zImageUri = new Uri(ImageManager.GetPath("config"));
			imgConfigure.Source = new BitmapImage(zImageUri);

            zImageUri = new Uri(ImageManager.GetPath("data_download"));
			imgDownload.Source = new BitmapImage(zImageUri);

            zImageUri = new Uri(ImageManager.GetPath("start"));
            imgStartStop.Source = new BitmapImage(zImageUri);

            zImageUri = new Uri(ImageManager.GetPath("calibrate"));
            imgCalibrate.Source = new BitmapImage(zImageUri);

                // An Idle status shows the Stop label and any other status shows Start. The click
                // handlers use the same mapping: Idle calls DoStopMeasurement, anything else calls
                // DoStartMeasurement.
                if (sz.StartsWith("Model_26"))
            {
                //Configure the Noisepen Start/Stop button

                //check the noisepen status
                if (instrument.CurrentStatus == SLM.Status.Idle)
                    {
                        setStopMeasure();
                    }
                    else
                    {
                        setStartMeasure();
                    }
                // SetImages runs on every IsSelected change, and this null check keeps those calls
                // from starting a second polling thread.
                if (NosiePenStatusThread == null)
                {
                    NosiePenStatusThread = new Thread(new ThreadStart(NoisePenStatus));
                    NosiePenStatusThread.Name = "Check NoisePen Status";
                    NosiePenStatusThread.Start();
                }
            }

        }

		void mnuReconnect_Click(object sender, RoutedEventArgs e)
		{
			// Calls Reset with false on the instrument; only offered for USB2 with the firmware
			// condition above.
			instrument.Reset(false);
		}

		void mnuNIW_Click(object sender, RoutedEventArgs e)
		{
			NewInstrumentWizard.ShowWizard(this.mainWindow, instrument);
		}

  
        /// <summary>
        /// Does nothing when a software update is required. Otherwise it uses the first plugin
        /// whose Type matches the instrument's Type. With no match, no window opens and no message
        /// is shown.
        /// </summary>
        private void DoConfigure()
        {
            if (!instrument.SoftwareUpdateRequired)
            {
                InstrumentSettings zInstrumentConfigure = null;
                foreach (InstrumentSettings isettings in plugins.InstrumentSettingsPlugins)
                {
                    if (instrument.Type == isettings.Type)
                    {
                        zInstrumentConfigure = isettings.Create(core, instrument);
                        break;
                    }
                }
                if (zInstrumentConfigure!=null)
                    InstrumentConfigure.ShowWindow(core, instrument, zInstrumentConfigure);
            }
        }
        private void DoDownload()
        {
            // The download window is refused while a measurement is running or paused.
            if (!instrument.IsRunning && !instrument.IsPaused)
            {
                Download.ShowWindow(mainWindow, core, instrument);
            }
            else
            {
                MessageBox.Show("Can't download while making a measurement");
            }
        }

        void mnuConfigure_Click(object sender, RoutedEventArgs e)
        {
            DoConfigure();
        }

		void mnuConfigure_Loaded(object sender, RoutedEventArgs e)
		{

		}

		void SetDefault_Click(object sender, RoutedEventArgs e)
		{
			//send "SETDEFAULT\r"
            string serialNum = "PQ1001";
			instrument.Connection.Send("SETDEFAULT\r");
			instrument.SerialNumber = serialNum;
		}

		void mnuFirmwareUpdate_Click(object sender, RoutedEventArgs e)
		{
			instrument.Connection.Send("BOOTLOADER\r");
		}

		void mnuDownload_Click(object sender, RoutedEventArgs e)
		{
			DoDownload();
		}

		void mnuDisconnect_Click(object sender, RoutedEventArgs e)
		{
			// Disconnection is handed to the core; this handler does not remove the row itself.
			core.Disconnect(instrument);
		}

 
          
        /// <summary>
        /// Setting Handled stops this click from reaching handlers on parent elements.
        /// </summary>
        private void txtStartStop_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (instrument.CurrentStatus == SLM.Status.Idle)
            {
                DoStopMeasurement();
            }
            else
            {
                DoStartMeasurement();
            }
            e.Handled = true;
        }

        private void txtCal_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DoCalibration();
            e.Handled = true;
        }

        private void bdrStartStop_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (instrument.CurrentStatus == SLM.Status.Idle)
            {
                DoStopMeasurement();
            }
            else 
            {
                DoStartMeasurement();
            }
            e.Handled = true;
        }

        private void bdrCal_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DoCalibration();
            e.Handled = true;
        }

        private void txtConfigure_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DoConfigure();
            e.Handled = true;
        }

        private void bdrConfigure_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The border version selects and expands the row before configuring; the label version
            // at 409 does not change the selection.
            IsSelected = true;
            DoConfigure();
            e.Handled = true;
        }

        private void txtDownload_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DoDownload();
            e.Handled = true;
        }

        private void bdrDownload_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            IsSelected = true;
            DoDownload();
            e.Handled = true;
        }






        #endregion

        /// <summary>
        /// Any click that reaches the row body selects it, and the IsSelected setter redoes the
        /// layout.
        /// </summary>
        private void bdrMain_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            IsSelected = true;
        }

        private void imgBullet_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the bullet icon sends the "IDENTIFY\r" command over the instrument
            // connection.
            instrument.Connection.Send("IDENTIFY\r");
            //Identify the instrument
        }

        /// <summary>
        /// Refuses with an error box when Memory.Free is 0. The worker calls StartMeasurement only
        /// if the status is not Idle. Timeout and communication errors are swallowed, so the
        /// completed handler still runs and shows the real status.
        /// </summary>
        private void DoStartMeasurement()
        {
            if (instrument.Memory.Free != 0)
            {
                BackgroundWorker zBoxWorker = new BackgroundWorker();

                zBoxWorker.DoWork += (sender, e) =>
                {
                    if (instrument.CurrentStatus != SLM.Status.Idle)
                        try
                        {
                            instrument.StartMeasurement();
                        }
                        catch (TimeoutException)
                        {
                        }
                        catch (LanleLia.Squid.Communication.CommunicationException)
                        {
                        }

                };
                // A BackgroundWorker created on the UI thread raises this on the UI thread. Any
                // status other than Idle or Busy leaves the button unchanged.
                zBoxWorker.RunWorkerCompleted += (sender, e) =>
                {
                    if (instrument.CurrentStatus == SLM.Status.Idle)
                    {
                        setStopMeasure();
                        // setDisabledStopMeasure must run after setStopMeasure or setStartMeasure,
                        // because both re-enable the button. It stays disabled until the polling
                        // thread next calls one of them.
                        setDisabledStopMeasure();
                    }
                    else if (instrument.CurrentStatus == SLM.Status.Busy)
                    {
                        setStartMeasure();
                        setDisabledStopMeasure();
                    }
                };
                zBoxWorker.RunWorkerAsync();
            }
            else
            {
                MessageBox.Show(Application.Current.MainWindow, "Memory Full", "Contoso NoisePen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Mirrors DoStartMeasurement. StopMeasurement is called only when the status is not Busy,
        /// and there is no memory check.
        /// </summary>
        private void DoStopMeasurement()
        {
            BackgroundWorker zBoxWorker = new BackgroundWorker();

            zBoxWorker.DoWork += (sender, e) =>
            {
                if (instrument.CurrentStatus != SLM.Status.Busy)
                    try
                    {
                        instrument.StopMeasurement();
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (LanleLia.Squid.Communication.CommunicationException)
                    {
                    }

            };
            zBoxWorker.RunWorkerCompleted += (sender, e) =>
            {
                if (instrument.CurrentStatus == SLM.Status.Idle)
                {
                    setStopMeasure();
                    setDisabledStopMeasure();
                }
                else if (instrument.CurrentStatus == SLM.Status.Busy)
                {
                    setStartMeasure();
                    setDisabledStopMeasure();
                }
            };
            zBoxWorker.RunWorkerAsync();
            
        }

        /// <summary>
        /// Runs only when neither paused nor running, and disables all four buttons until the
        /// worker completes. The popup is closed in a finally block so it goes away even if
        /// Calibrate throws. If Calibrate throws, zCalibrationData stays "" and an empty error box
        /// follows.
        /// </summary>
        private void DoCalibration()
        {
            if (!instrument.IsPaused && !instrument.IsRunning)
            {
                bdrCal.IsEnabled = false;
                bdrConfigure.IsEnabled = false;
                bdrDownload.IsEnabled = false;
  
                bdrStartStop.IsEnabled = false;

                String zCalibrationData="";
                ProgressPopup progressPopUp = new ProgressPopup("Calibrating NoisePen");
                progressPopUp.Status = "Calibrating NoisePen";
                BackgroundWorker zBoxWorker = new BackgroundWorker();


                zBoxWorker.DoWork += delegate(object sender, DoWorkEventArgs e)
                {
                    try
                    {
                        zCalibrationData = instrument.Calibrate();
                    }
                    finally
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            progressPopUp.Close();
                        }));
                    }
                };
                zBoxWorker.RunWorkerCompleted += (sender, e) =>
                {
                    bdrCal.IsEnabled = true;
                    bdrConfigure.IsEnabled = true;
                    bdrDownload.IsEnabled = true;
                    bdrStartStop.IsEnabled = true;

                    // The message icon depends only on whether the returned text contains
                    // "Calibration Successful"; any other text is shown as an error.
                    if (zCalibrationData.Contains("Calibration Successful"))
                        MessageBox.Show(Application.Current.MainWindow, zCalibrationData, "Contoso NoisePen", MessageBoxButton.OK, MessageBoxImage.Information);
                    else
                        MessageBox.Show(Application.Current.MainWindow, zCalibrationData, "Contoso NoisePen", MessageBoxButton.OK, MessageBoxImage.Error);

                };
                zBoxWorker.RunWorkerAsync();
                // ShowDialog runs after RunWorkerAsync and blocks here. Its nested message loop
                // processes the worker's Dispatcher.Invoke that closes the popup, and the
                // completed handler.
                progressPopUp.ShowDialog();
            }
            else
            {
                MessageBox.Show(Application.Current.MainWindow, "Cannot calibrate whilst measuring", "Contoso NoisePen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Disables the context menu and the configure and download buttons when a software update
        /// is required; DoConfigure checks the same flag.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (instrument.SoftwareUpdateRequired)
            {
                this.ContextMenu.IsEnabled = false;
                bdrConfigure.IsEnabled = false;
                bdrDownload.IsEnabled = false;
                
            }
        }
        /// <summary>
        /// Label "Start" is shown for any status other than Idle. Re-enabling the button here is
        /// what ends the disabled state set after a start or stop.
        /// </summary>
        private void setStartMeasure()
        {
            //Start oK to be Start again and button enabled
            txtStartStop.ToolTip = "Start Measurement";
            txtStartStop.Text = "Start";
            imgStartStop.Source = new BitmapImage(new Uri(ImageManager.GetPath("start")));
            bdrStartStop.IsEnabled = true;

        }
        /// <summary>
        /// Shown when the status is Idle. It also re-enables the button.
        /// </summary>
        private void setStopMeasure()
        {
            //Start stop to be Stop 
            txtStartStop.ToolTip = "Stop Measurement";
            txtStartStop.Text = "Stop";
            imgStartStop.Source = new BitmapImage(new Uri(ImageManager.GetPath("stop")));
            bdrStartStop.IsEnabled = true;
        }
        /// <summary>
        /// Sets to disable mode used when we need ask for the status...
        /// </summary>
        private void setDisabledStopMeasure()
        {
            //Start stop to disable
            bdrStartStop.IsEnabled = false;
           
        }

        /// <summary>
        /// Loops with no exit condition on its own thread, so it stops only when aborted or when a
        /// call in it throws. An unchanged status gives about one pass per second. A change since
        /// the last pass adds a 2 s wait before the update, so that pass takes about 3 s.
        /// Dispatcher.Invoke blocks until the UI thread has applied the label.
        /// </summary>
        public void NoisePenStatus()
        {
            SLM.Status statusNow= instrument.CurrentStatus;
            while (true)
            {
                if (statusNow != instrument.CurrentStatus)
                { Thread.Sleep(2000); }
                if (instrument.CurrentStatus == SLM.Status.Idle)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        setStopMeasure();
                    }));
                }

                else if (instrument.CurrentStatus == SLM.Status.Busy)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        setStartMeasure();
                    }));
                }
                statusNow = instrument.CurrentStatus;
                Thread.Sleep(1000);
            }

        }

        #region IComparable Members

        /// <summary>
        /// Sorts by Type, then SerialNumber, using string comparison, so serials "A10" and "A2"
        /// order as "A10" first. Any object that is not an InstrumentBullet compares as -1.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            if (obj is InstrumentBullet)
            {
                int result= instrument.Type.CompareTo(((InstrumentBullet)obj).instrument.Type);
				if (result == 0)
					return instrument.SerialNumber.CompareTo(((InstrumentBullet)obj).instrument.SerialNumber);
				else
					return result;
            }
			else
				return -1;
        }

        #endregion
    }
}
