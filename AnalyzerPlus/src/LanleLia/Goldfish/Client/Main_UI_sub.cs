/*
 * Runs the program's start-up behind a splash window and also holds the About window, a busy
 * overlay and a duration formatter. Splash does its work on a BackgroundWorker. It loads or
 * creates the settings, waits at least two seconds, and creates Main on the UI thread. It then
 * checks for updates and builds GoldfishCore, recovering from a PACK request by packing databases
 * and from a database CoreException by offering the database dialog. Main.Load runs through the
 * dispatcher, and Main is shown when the worker completes. Fields such as settings, core,
 * mainWindow and progPopup are shared between the worker thread and the UI thread, and the worker
 * reports its steps as progress values 1 to 6.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Serialization;
using LanleLia.GUILibrary;
using LanleLia.Squid;
using LanleLia.Squid.Database;
using LanleLia.Squid.Extra;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;
using Telerik.Windows.Controls;

namespace LanleLia.Goldfish.Client
{
	public partial class Splash : System.Windows.Window
	{
		 /// <summary>
		 /// Null until bw_DoWork constructs it; About receives an already-built core through its
		 /// constructor.
		 /// </summary>
		 GoldfishCore core;

        /// <summary>
        /// Filled by LoadSettings on the worker thread; the PACK recovery and the database dialog
        /// both change it in place before the core is built again or the settings are saved.
        /// </summary>
        Settings settings = null;
        /// <summary>
        /// True only when LoadSettings found no settings file and wrote defaults; it is handed to
        /// Main.Load.
        /// </summary>
        private bool firstRun = false; 

        Main mainWindow;
        FormStateStore formState;
        BackgroundWorker bw;
        /// <summary>
        /// Created on the UI thread by Pack and set back to null by database_PackComplete; Pack
        /// polls it from the worker thread to learn that packing has finished.
        /// </summary>
        PellefenProgressPopup progPopup = null;
        /// <summary>
        /// Matches Main.Load so that the call and its five arguments can be passed through the main
        /// window's dispatcher.
        /// </summary>
        delegate void LoadMainWindow(GoldfishCore core, FormStateStore formState, Settings settings, GoldfishPluginLoader plugins, bool firstRun);
        
        public Splash()
        {
            InitializeComponent();

            // The highest value DoWork reports is 6 (Ready); step 5 is never reported, so the bar
            // goes from 4 straight to 6.
            Progress.Maximum = 6;
            Label.Text = LanleLia.Squid.Languages.Language.LoadingSettings;

            bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += bw_DoWork;
            bw.ProgressChanged += bw_ProgressChanged;
            bw.RunWorkerCompleted += bw_RunWorkerCompleted;

            // Centres the window on the primary screen from its design size; for example, a
            // 1080-high screen and a 300-high window give Top = 390.
            Top = (SystemParameters.PrimaryScreenHeight - this.Height) / 2;
            Left = (SystemParameters.PrimaryScreenWidth - this.Width) / 2;
        }

        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Example: if loading the settings takes 350 ms, the worker sleeps another 1650 ms, so
            // the splash is visible for at least two seconds.
            DateTime start = DateTime.Now;
            firstRun = LoadSettings();
            double elapsedMs = DateTime.Now.Subtract(start).TotalMilliseconds;
            
            // minimum wait time of 2 seconds
            if (elapsedMs < 2000)
            {
                Thread.Sleep(2000 - (int)elapsedMs);
            }
            #region Check for updates 
            // Main is a WPF window and must be created on the UI thread; making it
            // Application.Current.MainWindow before the splash closes keeps the application alive
            // when the splash goes away.
            this.Dispatcher.Invoke(new System.Action(() =>
                {
                    mainWindow = new Main();
                    Application.Current.MainWindow = mainWindow;
                }
            ));
            bw.ReportProgress(2, LanleLia.Squid.Languages.Language.CheckForUpdates);

            // When an update is found, the splash is hidden and the installer dialog is shown
            // modally; start-up continues only after that dialog closes.
            if (Main.CheckForUpdates())
            {
                this.Dispatcher.Invoke(new System.Action(() =>
                {
                    this.Hide();

                    Analyzer.DownloadInstaller download = new Analyzer.DownloadInstaller();
                    download.ShowDialog();
                }
                ));
            }
            #endregion

            // start core
            bw.ReportProgress(3, LanleLia.Squid.Languages.Language.StartingCore);
           
            try
            {
               core = new GoldfishCore(settings);
            }
            catch (DBException ex)
            {
                // A DBException whose message is exactly "PACK" means the database must be
                // compacted before the core can start. Any other DBException leaves DoWork and
                // reaches RunWorkerCompleted as e.Error.
                if (ex.Message == "PACK")
                {
                    // A lone disabled database is enabled first, so the loop below has a candidate
                    // to pack.
                    if (settings.Databases.Length == 1 && !settings.Databases[0].Enabled)
                        settings.Databases[0].Enabled = true;
                    // Only the first database that is enabled, exists on disk and is not read-only
                    // is packed; the break skips the rest.
                    for (int i = 0; i < settings.Databases.Length; i++)
                    {
                        FileInfo bf = new FileInfo(settings.Databases[i].Path);
                        if (settings.Databases[i].Enabled && bf.Exists && !bf.IsReadOnly)
                        {
                            Pack(settings.Databases[i].Path);
                            break;
                        }
                    }
                    // The settings.goldfish store is then packed too, and the core is built a
                    // second time; if this attempt throws, the exception leaves DoWork and reaches
                    // RunWorkerCompleted.
                    Pack(GoldfishCore.MAIN_PATH + "settings.goldfish");
						core = new GoldfishCore(settings);
                }
                else
                    throw;

            }
            catch (Squid.CoreException ex)
            {
                
                // A core error whose message mentions "database" always ends the program here,
                // whether or not the user edits the list; other core errors propagate.
                if (ex.Message.Contains("database"))
                {
                    if (System.Windows.Forms.MessageBox.Show("AnalyzerPlus is unable to find a valid database.\nDo you wish to change the settings?", "Database not found!", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
                    {
                        // The Databases dialog needs the UI thread; the list it returns replaces
                        // settings.Databases.
                        this.Dispatcher.Invoke(new System.Action(() =>
                        {
                            Databases dbs = new Databases(settings.Databases);
                            dbs.ShowDialog();
                            settings.Databases = dbs.DatabaseList.ToArray();
                        }));

                        // save changes to settings
                        try
                        {

                            // IO and access errors while saving are swallowed, so the message
                            // below still appears and the program exits either way.
                            XmlSerializer s = new XmlSerializer(typeof(Settings));
                            StreamWriter wr = new StreamWriter(GoldfishCore.MAIN_PATH + "settings.xml");
                            s.Serialize(wr, settings);
                            wr.Close();
                            wr.Dispose();

                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }

                        System.Windows.Forms.MessageBox.Show("Database settings changed. Please restart AnalyzerPlus.", "AnalyzerPlus", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    }

                    // close application
                    Environment.Exit(0);
                }
                else
                    throw;
            }

            // load measurements
            bw.ReportProgress(4, LanleLia.Squid.Languages.Language.LoadingMeasurements);
            Thread.Sleep(100);

            ErrorReporter.ErrorLogger.UploadLoupeFile(false," "," "," ");
            // Keyed by the name and main folder; Main.Load receives it to keep the window's saved
            // form state.
            formState = new FormStateStore("AnalyzerPlus_Main", GoldfishCore.MAIN_PATH);
            LoadMainWindow loadMainWinDel = new LoadMainWindow(mainWindow.Load);
            // BeginInvoke(...).Wait() blocks the worker until Main.Load has finished on the UI
            // thread, so Ready is reported only after the main window is loaded.
            mainWindow.Dispatcher.BeginInvoke(loadMainWinDel, core, formState, settings, core.Plugins, firstRun).Wait();

            bw.ReportProgress(6, LanleLia.Squid.Languages.Language.Ready);
        }

        /// <summary>
        /// Runs on the worker thread and blocks it: it clears connection pools so no pooled
        /// connection holds the file, shows the popup on the UI thread, and starts the pack. It
        /// then polls every second until database_PackComplete has set progPopup to null.
        /// </summary>
        void Pack(string databaseFile)
        {
            DBConnection.ClearAllPools();
            DBConnection db = new DBConnection(databaseFile);
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                progPopup = new PellefenProgressPopup(LanleLia.Squid.Languages.Language.PackDatabase);
                progPopup.Status = LanleLia.Squid.Languages.Language.Backup;
            }));
            db.PackStatus += new DBConnection.PackStatusEventHandler(database_PackStatus);
            db.PackComplete += new EventHandler(database_PackComplete);
            db.Pack();
            while (progPopup != null)
                Thread.Sleep(1000);
        }

        #region Pack

        delegate void PackCompleteCallback(object sender, EventArgs e);
        /// <summary>
        /// When raised off the UI thread it calls itself again through the dispatcher; on the UI
        /// thread it closes the popup and clears the field that Pack is waiting on.
        /// </summary>
        void database_PackComplete(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                PackCompleteCallback cb = database_PackComplete;
                Dispatcher.Invoke(cb, sender, e);
                return;
            }

            progPopup.Close();
            progPopup = null;
        }


        delegate void PackStatusCallback(string status, int progress);
        /// <summary>
        /// Uses the same marshalling as database_PackComplete, then copies the pack's progress and
        /// status text into the popup.
        /// </summary>
        void database_PackStatus(string status, int progress)
        {
            if (!Dispatcher.CheckAccess())
            {
                PackStatusCallback cb = database_PackStatus;
                Dispatcher.Invoke(cb, status, progress);
                return;
            }

            progPopup.Progress = progress;
            progPopup.Status = status;
        }
        #endregion



        /// <summary>
        /// Raised on the UI thread because RunWorkerAsync is called from there; UserState always
        /// carries a Language string in the calls shown.
        /// </summary>
        void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Progress.Value = e.ProgressPercentage;
            Label.Text = e.UserState.ToString();
            // An Invoke on the dispatcher's own thread at Loaded priority lets higher-priority
            // work, including rendering, run first, so the new bar value and text are drawn before
            // returning.
            Dispatcher.Invoke(new System.Action(() => { }), DispatcherPriority.Loaded);
        }

        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A start-up that failed shows no half-loaded main window: the error goes on to
            // Program.Main, which logs it and offers the error report.
            if (e.Error != null)
            {
                // Capture(...).Throw() rethrows the worker's exception with its original stack
                // trace.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.Error).Throw();
            }
            mainWindow.Show();
            Close();
        }

        /// <summary>
        /// Returns true only when the settings file or folder could not be opened. In that case it
        /// creates the folder, writes default settings and copies the bundled data file. A file
        /// that cannot be deserialized gives defaults without counting as a first run.
        /// </summary>
        bool LoadSettings()
        {
            bool isFirstRun = false;
            try
            {
                XmlSerializer s = new XmlSerializer(typeof(Settings));
                StreamReader r = new StreamReader(GoldfishCore.MAIN_PATH + "settings.xml");
                settings = (Settings)s.Deserialize(r);
                r.Close();
                r.Dispose();

                // A culture name that is not recognised throws an ArgumentException, which is
                // ignored, so the thread keeps its current culture.
                if (settings.Language != null && settings.Language.Length > 0)
                {
                    try
                    {
                        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.GetCultureInfo(settings.Language);
                        Thread.CurrentThread.CurrentCulture = culture;
                        Thread.CurrentThread.CurrentUICulture = culture;
                        LanleLia.Squid.Languages.Language.Culture = culture;
                        LanleLia.Squid.Languages.Language.Culture = culture;
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // A settings file that cannot be read is logged and left as it is; this start
                // uses the default settings, as a first run does.
                ErrorReporter.ErrorLogger.Exception(ex);
                settings = new Settings(new LanleLia.Data.DatabaseInfo(GoldfishCore.MAIN_PATH + "data.piapd"), null, GoldfishCore.DEFAULT_AUDIO_PATH, GoldfishCore.TRIGGER_TEMPLATE_PATH, true);
            }
            catch (Exception ex)
            {
                // FileNotFoundException and DirectoryNotFoundException both derive from
                // IOException, so the first test alone decides this branch.
                if (ex is IOException || ex is FileNotFoundException || ex is DirectoryNotFoundException)
                {
                    isFirstRun = true;

                    Directory.CreateDirectory(GoldfishCore.MAIN_PATH);
                    settings = new Settings(new LanleLia.Data.DatabaseInfo(GoldfishCore.MAIN_PATH + "data.piapd"), null, GoldfishCore.DEFAULT_AUDIO_PATH, GoldfishCore.TRIGGER_TEMPLATE_PATH, true);
                    try
                    {
                        XmlSerializer s = new XmlSerializer(typeof(Settings));
                        StreamWriter wr = new StreamWriter(GoldfishCore.MAIN_PATH + "settings.xml");
                        s.Serialize(wr, settings);
                        wr.Close();
                        wr.Dispose();
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }

                    #region Copy Backup Database File
                    // The bundled data.piapd is taken from the folder of the entry assembly and
                    // copied only when the main folder has no copy yet.
                    String fileNameAppPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                    String fileNameAppFilePath = fileNameAppPath + Path.DirectorySeparatorChar + "data.piapd";
                    if (!File.Exists(GoldfishCore.MAIN_PATH + "data.piapd"))
                        File.Copy(fileNameAppFilePath, GoldfishCore.MAIN_PATH + "data.piapd");
                    #endregion
                }
            }

            return isFirstRun;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var random = new Random();
            // The background path comes from ImageManager and is loaded as an absolute URI.
            string background = ImageManager.GetPath("splash");
            imgBackground.Source = new BitmapImage(new Uri(background));

            Version.Text = "v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            lblCopyright.Text = "© Copyright 2018 Sample Vendor Company";

            // Step 1 is shown directly on the UI thread before the worker starts, since the
            // worker's first report is step 2.
            bw_ProgressChanged(null, new ProgressChangedEventArgs(1, LanleLia.Squid.Languages.Language.LoadingSettings));
          
            bw.RunWorkerAsync();
        }
    }

    public partial class About : System.Windows.Window
    {
        GoldfishCore core;
        public About(GoldfishCore core, int showTab)
        {
            this.InitializeComponent();
            this.core = core;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The icon, title, images and modules label are filled at load time from ImageManager
            // and Language.
            this.Icon = BitmapFrame.Create(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("window")));

            this.Title =LanleLia.Squid.Languages.Language.AboutAndSupportInformation;

            BitmapImage bitmap = new BitmapImage(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("analyzerplus")));
            image1.Source = bitmap;

            bitmap = new BitmapImage(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("logo")));
            image2.Source = bitmap;

            this.label4.Content = LanleLia.Squid.Languages.Language.Modules_;

            try
            {
                // Any failure while listing modules is logged, and the window stays open with an
                // empty list.
                this.ListModules();
            }
            catch (Exception ex)
            {
                LanleLia.ErrorReporter.ErrorLogger.Exception(ex);
            }
        }

        /// <summary>
        /// Builds "Name, Version" strings for every .exe and .dll in the start-up folder by loading
        /// each with Assembly.LoadFrom, skipping files that throw one of the three caught
        /// exceptions. It then appends plugin entries from core.Plugins.AssemblyList. A plugin
        /// entry is skipped only if the same exact string is already present.
        /// </summary>
        private void ListModules()
        {
            List<string> names = new List<string>();

            /* allow for plugins being not loaded */
            List<String> files = new List<String>(Directory.GetFiles(System.Windows.Forms.Application.StartupPath, "*.exe"));
            files.AddRange(Directory.GetFiles(System.Windows.Forms.Application.StartupPath, "*.dll"));

            foreach (String file in files)
            {
                try
                {
                    System.Reflection.AssemblyName assemblyName = System.Reflection.Assembly.LoadFrom(file).GetName();
                    names.Add(assemblyName.Name + ", " + assemblyName.Version);
                }
                catch (System.Reflection.ReflectionTypeLoadException)
                {
                }
                catch (IOException)
                {
                }
                catch (BadImageFormatException)
                {
                }
            }

            /* ... AND loaded plugins */
            foreach (string asm in new List<string>(core.Plugins.AssemblyList))
            {
                try
                {
                    if (!names.Contains(asm))
                    {
                        names.Add(asm);
                    }
                }
                catch (System.Reflection.ReflectionTypeLoadException)
                {

                }
                catch (IOException)
                {

                }
                catch (BadImageFormatException)
                {

                }
            }

            // Order shown: executables from the folder, then libraries, then plugin entries that
            // were not already listed.
            lstModules.ItemsSource = names;
        }

        private void Frame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // ignore all exceptions
            e.Handled = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }

        private void navigate_WebPage(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the page with the system's default handler; a Win32Exception from a
                // missing handler is ignored, and the click is then left unhandled.
                Process.Start("http://www.vendor.example");
                e.Handled = true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }
    }

    /// <summary>
    /// Overlays the adorned element with a single BusyAdornerControl. The control is sized from the
    /// element's ActualHeight and ActualWidth at construction time, so the element should already
    /// be laid out.
    /// </summary>
    public class BusyAdorner : Adorner
    {
        private BusyAdornerControl elementToShow;
        public BusyAdornerControl ElementToShow
        {
            get { return elementToShow; }
            set { elementToShow = value; }
        }

        public BusyAdorner(UIElement element)
            : base(element)
        {
            elementToShow = new BusyAdornerControl();
            elementToShow.Height = ((FrameworkElement)element).ActualHeight;
            elementToShow.Width = ((FrameworkElement)element).ActualWidth;
            elementToShow.HorizontalAlignment = HorizontalAlignment.Left;
            elementToShow.VerticalAlignment = VerticalAlignment.Top;
            AddVisualChild(elementToShow);
        }

        /// <summary>
        /// Measures the child with the given constraint and claims all of it; ArrangeOverride then
        /// stretches the child over the final size.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            elementToShow.Measure(constraint);
            return constraint;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            elementToShow.Arrange(new Rect(finalSize));
            return finalSize;

        }
        /// <summary>
        /// The index is ignored because VisualChildrenCount is fixed at 1.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return elementToShow;
        }

        protected override int VisualChildrenCount
        {
            get { return 1 ; }
        }
    }

    public partial class BusyAdornerControl : UserControl
    {
        public BusyAdornerControl()
		{
			InitializeComponent();
            // Both labels stay hidden until SetProgress or SetCUDA gives them something to show.
            lblPercent.Visibility = Visibility.Hidden;
            lblCUDA.Visibility = Visibility.Hidden;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }


        delegate void SetProgressDelegate(int percent);
        /// <summary>
        /// Callable from any thread: off the label's thread it re-invokes itself through the
        /// label's dispatcher. A value of 42 shows "42%", while 0 or any negative value hides the
        /// label.
        /// </summary>
        public void SetProgress(int percent)
        {
            if (lblPercent.CheckAccess())
            {
                if (percent > 0)
                {
                    lblPercent.Visibility = Visibility.Visible;
                    lblPercent.Text = percent.ToString() + "%";
                }
                else
                    lblPercent.Visibility = Visibility.Hidden;

            }
            else
            {
                SetProgressDelegate del = new SetProgressDelegate(SetProgress);
                lblPercent.Dispatcher.Invoke( del,percent);
            }
        }

        delegate void SetCUDADelegate(string message);
        /// <summary>
        /// Same thread handling as SetProgress; a non-empty message is shown, and an empty one
        /// hides the label.
        /// </summary>
        public void SetCUDA(string message)
        {
            if (lblCUDA.CheckAccess())
            {
                if (message.Length > 0)
                {
                    lblCUDA.Visibility = Visibility.Visible;
                    lblCUDA.Text = message;
                }
                else
                    lblCUDA.Visibility = Visibility.Hidden;

            }
            else
            {
                SetCUDADelegate del = new SetCUDADelegate(SetCUDA);
                lblCUDA.Dispatcher.Invoke(del, message);
            }
        }
    }

	internal static class DisplayHelper
	{
		/// <summary>
		/// Converts a TimeSpan to a human-readable representation.
		/// </summary>
		public static string TimeSpanToString(TimeSpan timeSpan)
		{

			// A zero span is formatted as zero seconds rather than as an empty string.
			if (timeSpan.TotalSeconds == 0)
				return string.Format(Language.XSeconds, timeSpan.Seconds);

			StringBuilder builder = new StringBuilder();
			// From 48 hours up, days and the remaining hours are shown; for example, 2 days 5 h 3
			// min gives days 2, hours 5, minutes 3. Below that, whole total hours are used, so 1
			// day 3 h 10 min gives hours 27, minutes 10.
			if (timeSpan.TotalHours >= 48)
			{
				builder.Append(string.Format(Language.XDays, timeSpan.Days));
				builder.Append(" ");
				if (timeSpan.Hours > 0)
				{
					builder.Append(string.Format(Language.XHours, timeSpan.Hours));
					builder.Append(" ");
				}
			}
			else if (timeSpan.Hours > 0 || timeSpan.Days > 0)
			{
				builder.Append(string.Format(Language.XHours, (int)timeSpan.TotalHours));
				builder.Append(" ");
			}
			// Minutes and seconds use the remainder fields; every part except seconds is followed
			// by a space, so a span with no seconds part ends with a space.
			if (timeSpan.Minutes > 0)
			{
				builder.Append(string.Format(Language.XMinutes, timeSpan.Minutes));
				builder.Append(" ");
			}
			// Only whole seconds count, so a span of half a second produces an empty string.
			if (timeSpan.Seconds > 0)
			{
				builder.Append(string.Format(Language.XSeconds, timeSpan.Seconds));
			}
			return builder.ToString();
		}
	}
}
