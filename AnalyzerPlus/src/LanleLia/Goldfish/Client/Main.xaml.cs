/*
 * Main application window that binds a GoldfishCore database session to a WPF and RadTreeView user
 * interface: a tree of stored measurements sorted by person, place, project, instrument or group,
 * a strip of closable tabs holding measurement and group controls, and a sidebar of connected
 * instruments. Load must run before the window is used, because it stores the core, plugins and
 * FormStateStore that nearly every later handler reads. After Window_Loaded, one-shot timers
 * reopen the tabs listed in the saved state, then fill the sort box and start a one-second poll
 * that reconciles currentConnectedInsts with the core's connected instruments. Tree branches are
 * filled lazily by BackgroundWorkers, while renames, group removals, deletions and imports go
 * through the core or parameterised SQL and then rebind the tree. On closing, the open measurement
 * and group ids, window geometry, decimal setting and tree width are written back to the state
 * store before the process exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Analyzer;
using LanleLia.AutoUpdate;
using LanleLia.ErrorReporter;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Goldfish.Data.ImportExport;
using LanleLia.GUILibrary;
using LanleLia.Squid;
using LanleLia.Squid.Database;
using LanleLia.Squid.Extra;
using LanleLia.Squid.Instrument;
using LanleLia.Squid.Resources;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using BindingGroup = System.Windows.Data.BindingGroup;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using DataFormat = System.Windows.DataFormat;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using Label = System.Windows.Controls.Label;
using Languages = LanleLia.Squid.Languages;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Mouse = System.Windows.Input.Mouse;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using RadioButton = System.Windows.Controls.RadioButton;
using RichTextBox = System.Windows.Controls.RichTextBox;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using Size = System.Windows.Size;
using Timer = System.Timers.Timer;
using ToolTip = System.Windows.Controls.ToolTip;

namespace LanleLia.Goldfish.Client {
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main : Window {

        /// <summary>
        /// Set once by the static constructor at the end of the class to the core's main path
        /// followed by a Links folder and a directory separator; being internal and static, it can
        /// be read anywhere in the assembly without a Main instance.
        /// </summary>
        internal static readonly string LINK_PATH;
        /// <summary>
        /// Full download address of the sample measurement file, formed by appending the file name
        /// to the update server address; GetSampleData downloads from it and the failure message in
        /// wcsample_DownloadFileCompleted shows it to the user.
        /// </summary>
        private static readonly string SAMPLE_DATA = UpdateChecker.ServerAddress + "APSampleData.apmf";


        /// <summary>
        /// Session core handed in by Load; tree binding, searches, deletions, renames and the
        /// instrument poll all query it, so those handlers assume Load has already run.
        /// </summary>
        private GoldfishCore core;
        /// <summary>
        /// Plugin loader from Load, passed on to each InstrumentBullet created for a newly seen
        /// instrument.
        /// </summary>
        private GoldfishPluginLoader plugins;
        private bool firstRun;
        /// <summary>
        /// Persisted key/value window state: LoadPreviousState and loadPrevious_Elapsed read it,
        /// Window_Closing writes to it and then calls Save.
        /// </summary>
        private FormStateStore formState;
        /// <summary>
        /// Repeating one-second instrument poll created in LoadComplete; timer_Elapsed stops it
        /// while the UI-thread update runs and starts it again afterwards.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Set true at the end of loadPrevious_Elapsed; loadComplete_Elapsed keeps restarting its
        /// own timer until it sees true, so the sort box and instrument poll are set up only after
        /// the saved tabs have been reopened.
        /// </summary>
        private bool loadComplete;
        /// <summary>
        /// Measurements that currently have a tab: OpenMeasurement checks it to avoid a second tab
        /// for the same measurement, TabItem_Closed removes entries, and Window_Closing saves their
        /// ids for the next start.
        /// </summary>
        private List<GoldfishMeasurement> openMeasurements;
        /// <summary>
        /// Groups that currently have a tab, kept the same way as openMeasurements: OpenGroup
        /// checks it, TabItem_Closed removes entries and Window_Closing saves their ids.
        /// </summary>
        private List<Group> openGroups;
        /// <summary>
        /// Instruments already seen by UpdateInstrumentList, matched by serial number; an
        /// instrument whose serial is not in here is treated as newly connected, and entries whose
        /// serial vanishes from the core's list are dropped.
        /// </summary>
        private List<SLM> currentConnectedInsts;
        
        /// <summary>
        /// Backing field for Show2DecimalPlaces; true makes ShowDecimalPlaces round to two places,
        /// false to one, and the default of true holds until a saved value is read.
        /// </summary>
        private bool show2decimalplaces = true;
        /// <summary>
        /// Adorner layer above gridMain that hosts the tutorial tooltip currently on screen.
        /// </summary>
        public AdornerLayer adornerLayer;
        /// <summary>
        /// Tutorial tooltip adorner currently shown; NextClicked and ExitClicked remove it before
        /// showing the next step or ending the tutorial.
        /// </summary>
        public AdornerToolTip myAdorner;
        /// <summary>
        /// Index in toolTipList of the tutorial step on screen; reset to 0 when the tutorial starts
        /// and advanced by NextClicked.
        /// </summary>
        private int toolTipListIndex;
        /// <summary>
        /// Progress window of a running database pack; Pack keeps pumping the dispatcher until
        /// database_PackComplete closes it and sets this field back to null.
        /// </summary>
        private ProgressPopup progPopup;
        /// <summary>
        /// Temporary file the sample data is downloaded into; wcsample_DownloadFileCompleted
        /// imports from this path.
        /// </summary>
        private string tempSampleFile;
        /// <summary>
        /// False while the tutorial runs; the gridMain preview mouse handlers then mark mouse
        /// events handled so the controls under the tooltips cannot be used.
        /// </summary>
        private bool gridClickable = true;
        /// <summary>
        /// Ordered steps of the getting-started tutorial; emptied when the tutorial ends, either by
        /// Next past the last step or by Exit.
        /// </summary>
        private List<TutorialTooltip> toolTipList = new List<TutorialTooltip>();
        /// <summary>
        /// Flipped each time the recycle bin tooltip closes, so the text built on the next hover
        /// alternates between the drag hint and the click hint.
        /// </summary>
        private bool toolTipTextChange;
        

        /// <summary>
        /// Carrier object for a tree-loading BackgroundWorker: the tree item to fill goes in, the
        /// loaded children come back in results, and DoWork hands the same object back as the
        /// worker result so the completion handler has both.
        /// </summary>
        private class BackgroundLoadData {
            public RadTreeViewItem item;
            public IEnumerable results;
        }

        /// <summary>
        /// Builds the window and sets the version text, search watermark and images; an exception
        /// there is shown in a message box instead of being thrown, and the drag handlers below are
        /// attached either way.
        /// </summary>
        public Main() {
            try {
                InitializeComponent();
            // Shows the version of the entry assembly, that is of the executable that started the
            // process.
            txtverasionNumber.Text = Assembly.GetEntryAssembly().GetName().Version.ToString();

            // Ready some stuff
            this.currentConnectedInsts = new List<SLM>();
            this.txtSearch.WatermarkContent = Languages.Language.Search + "...";
            this.imgTabWatermark.Source = new BitmapImage(new Uri(ImageManager.GetPath("watermark")));
            this.imgRecycleBin.Source = new BitmapImage(new Uri(ImageManager.GetPath("recycle_bin")));
            }
            catch(Exception ex) {
                // Shows the inner exception when there is one, otherwise the exception itself, and
                // lets construction carry on.
                MessageBox.Show((ex.InnerException ?? ex).ToString(), "AnalyzerPlus", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // Ready drag drop actions
            DragDropManager.AddDragInitializeHandler(this.treeView, OnDragInitialized);
            // The final true registers the handler even for drop events that inner elements have
            // already marked handled.
            DragDropManager.AddPreviewDropHandler(this.treeView, this.OnElementTreeViewPreviewDrop, true);
            // A drop onto the recycle bin button deletes what is selected in the tree, through the
            // same prompts as the context menu's Delete.
            DragDropManager.AddPreviewDropHandler(this.btnRecycleBin, this.OnElementPreviewDrop, true);
        }

        #region drag n' drop

        /// <summary>
        /// Runs as the tree creates each item container: makes every container draggable, and turns
        /// off load-on-demand for measurement leaves so they do not show an expander or start a
        /// background load.
        /// </summary>
        private void treeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e) {
            e.PreparedItem.SetValue(DragDropManager.AllowDragProperty, true);
            e.PreparedItem.SetValue(DragDropManager.AllowCapturedDragProperty, true);
            RadTreeViewItem item = e.PreparedItem;
            if (item.Item is GoldfishMeasurement) {
                item.IsLoadOnDemandEnabled = false;
            }
       }

        /// <summary>
        /// Builds the drag payload from the data context of the element where the drag began; a
        /// payload is prepared only when the tree's selected item is a measurement, group,
        /// instrument or project, and the four blocks differ only in that type test.
        /// </summary>
        private void OnDragInitialized(object sender, DragInitializeEventArgs e) {
            if(this.treeView.SelectedItem is GoldfishMeasurement) {
                e.AllowedEffects = DragDropEffects.All;
                object item = ((FrameworkElement)e.OriginalSource).DataContext;
                e.DragVisual = new DragVisual() { Content = item };
                DataObject data = new DataObject();
                data.SetText(item.ToString());
                // The item's text is stored both as plain text and under the DragData format that
                // the preview drop handlers read back.
                data.SetData("DragData", item.ToString());
                e.Data = data;
            }
            if(this.treeView.SelectedItem is Group) {
                e.AllowedEffects = DragDropEffects.All;
                object item = ((FrameworkElement)e.OriginalSource).DataContext;
                e.DragVisual = new DragVisual() { Content = item };
                DataObject data = new DataObject();
                data.SetText(item.ToString());
                data.SetData("DragData", item.ToString());
                e.Data = data;
            }
            if(this.treeView.SelectedItem is GoldfishInstrument) {
                e.AllowedEffects = DragDropEffects.All;
                object item = ((FrameworkElement)e.OriginalSource).DataContext;
                e.DragVisual = new DragVisual() { Content = item };
                DataObject data = new DataObject();
                data.SetText(item.ToString());
                data.SetData("DragData", item.ToString());
                e.Data = data;
            }
            if(this.treeView.SelectedItem is Project) {
                e.AllowedEffects = DragDropEffects.All;
                object item = ((FrameworkElement)e.OriginalSource).DataContext;
                e.DragVisual = new DragVisual() { Content = item };
                DataObject data = new DataObject();
                data.SetText(item.ToString());
                data.SetData("DragData", item.ToString());
                e.Data = data;
            }
        }

        /// <summary>
        /// The drop itself only triggers deleteMeasurementsFromTree, which works from the tree
        /// selection; marking the event handled stops further drop processing.
        /// </summary>
        private void OnElementPreviewDrop(object sender, DragEventArgs e) {
            object data = (e.Data as DataObject).GetData("DragData");
            this.deleteMeasurementsFromTree();
            e.Handled = true;
        }
        /// <summary>
        /// Marking tree drops handled keeps the tree's own drop handling from moving or reordering
        /// anything.
        /// </summary>
        private void OnElementTreeViewPreviewDrop(object sender, DragEventArgs e) {
            object data = (e.Data as DataObject).GetData("DragData");
            e.Handled = true;
        }
        #endregion
        #region Window Stuff

        /// <summary>
        /// Must be called before the window is used: stores the session objects, sets localised
        /// menu captions, creates the tab tracking lists and the instrument bullet list, builds the
        /// tree context menu and finally restores the saved window geometry.
        /// </summary>
        internal void Load(GoldfishCore core, FormStateStore formState, Settings settings, GoldfishPluginLoader plugins, bool firstRun) {
            this.core = core;
            this.formState = formState;
            this.plugins = plugins;
            this.firstRun = firstRun;

            this.mnuFile.Header = Languages.Language.File;
            this.mnuOpen.Header = Languages.Language.Open + "…";
            this.mnuExit.Header = Languages.Language.Exit;
            this.mnuSelectDatabase.Header = Languages.Language.SelectDatabase + "…";
            this.mnuTools.Header = Languages.Language.Tools;
            this.mnuImportMeasurements.Header = Languages.Language.ImportMeasurements + "…";
            this.mnuExportMeasurements.Header = Languages.Language.ExportMeasurements + "…";
            this.mnuHelp.Header = Languages.Language.Help;
            this.mnuDownloadSampleData.Header = Languages.Language.DownloadSampleData;
            this.mnuCheckForUpdates.Header = Languages.Language.CheckForUpdates;
            this.mnuAbout.Header = Languages.Language.About + "…";
            this.lblInstruments.Content = Languages.Language.Instruments;
            this.lblSortBy.Content = Languages.Language.SortBy;
            // These lists must exist before the load timers fire, because reopening saved tabs
            // adds to them and Window_Closing reads them.
            this.openMeasurements = new List<GoldfishMeasurement>();
            this.openGroups = new List<Group>();

            // A List<object> is used as ItemsSource so UpdateInstrumentList and RemoveInstrument
            // can cast it back, edit it in place and then refresh lstInstruments.Items.
            this.lstInstruments.ItemsSource = new List<object>();

            this.treeView.ContextMenu = CreateTreeMenu();

            this.LoadPreviousState();
        }

        /// <summary>
        /// Closing the main window ends the whole process with exit code 0, so no other window or
        /// foreground thread keeps it running.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e) {
            ErrorLogger.Information("Main Application", "Exit", "Exiting program");
            Environment.Exit(0);
        }
        /// <summary>
        /// Order matters here: start any error upload, stop the poll, close each tab's control,
        /// dispose the core, then persist session state; a NullReferenceException anywhere in the
        /// block, for example before LoadComplete has created the timer, skips the remaining
        /// saving.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            try {
            ErrorLogger.UploadIfHasErrors();
            this.timer.Stop();

            // Each open tab's control saves what it holds (markers, hearing protector), as closing its tab does.
            foreach(TabItem item in this.tabControl.Items) {
                if(item.Content is MeasurementControl) {
                    ((MeasurementControl)item.Content).Close();
                } else if(item.Content is GroupControl) {
                    ((GroupControl)item.Content).Close();
                }
            }

            // Dispose of the core
            if(this.core != null) {
                try {
                // The core is disposed before the id lists below are built; after this point only
                // the Id values already held in memory are read.
                core.Dispose();
                }
                catch (NullReferenceException) {

                }
            }

            // Ids are joined with a trailing comma, e.g. measurements 5 and 12 give "5,12,";
            // loadPrevious_Elapsed splits with RemoveEmptyEntries, so the trailing comma produces
            // no empty id.
            StringBuilder ids = new StringBuilder();
            foreach (GoldfishMeasurement measurement in openMeasurements) {
                ids.Append(measurement.Id);
                ids.Append(',');
            }
            formState.State["OpenMeasurements"] = ids.ToString();

            ids = new StringBuilder();
            foreach (Group group in openGroups) {
                ids.Append(group.Id);
                ids.Append(',');
            }
            formState.State["OpenGroups"] = ids.ToString();

            // Save window size and position
            formState.State["WindowState"] = this.WindowState.ToString();
            // Bounds are saved only in the normal state; when maximized the previous normal bounds
            // stay in the store, and LoadPreviousState applies them before maximizing again.
            if(this.WindowState == WindowState.Normal) {
                this.formState.State["Top"] = this.Top.ToString();
                this.formState.State["Left"] = this.Left.ToString();
                this.formState.State["Width"] = this.Width.ToString();
                this.formState.State["Height"] = this.Height.ToString();
            }

            this.formState.State["Show2DecimalPlaces"] = this.Show2DecimalPlaces.ToString();
            // Tree column width is saved as whole units truncated by the int cast, e.g. 312.7 is
            // stored as 312, under the key that LoadPreviousState reads back.
            this.formState.State["TreeWidth2"] = ((int)gridMain.ColumnDefinitions[0].ActualWidth).ToString();

            this.formState.Save();
            }
            catch (NullReferenceException) {

            }

            // Blocks the UI thread in 100 ms steps until the error upload started above has
            // finished, so Window_Closed does not exit the process in the middle of it.
            while(ErrorLogger.SendingErrors) {
                // Wait for it
                Thread.Sleep(100);
            }
        }
        /// <summary>
        /// Two one-shot timers: after 1.5 s the saved tabs are reopened, and after 1 s
        /// loadComplete_Elapsed starts checking, restarting itself each second until that reopening
        /// has set loadComplete.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Load saved measurements
            System.Timers.Timer loadTimer = new System.Timers.Timer(1500);
            loadTimer.Elapsed += new ElapsedEventHandler(loadPrevious_Elapsed);
            loadTimer.AutoReset = false;
            loadTimer.Start();

            System.Timers.Timer loadCompleteTimer = new System.Timers.Timer(1000);
            loadCompleteTimer.Elapsed += new ElapsedEventHandler(this.loadComplete_Elapsed);
            loadCompleteTimer.AutoReset = false;
            loadCompleteTimer.Start();
        }
        
        /// <summary>
        /// Reads the saved state and restores window bounds, decimal setting and tree width;
        /// missing keys or values that cannot be parsed are swallowed, so a fresh or damaged store
        /// leaves the defaults in place.
        /// </summary>
        private void LoadPreviousState() {
            formState.Load();

            // Window position
            try {
                // Manual placement lets the Top and Left values set below take effect instead of
                // the startup location.
                this.WindowStartupLocation = WindowStartupLocation.Manual;

                // Both branches restore the saved normal bounds; the else branch also maximizes,
                // so restoring the window later returns to those bounds. A missing WindowState key
                // throws KeyNotFoundException and leaves the default placement.
                if(formState.State["WindowState"] == WindowState.Normal.ToString()) {
                    this.Top = Double.Parse(formState.State["Top"]);
                    this.Left = Double.Parse(formState.State["Left"]);
                    this.Width = Double.Parse(formState.State["Width"]);
                    this.Height = Double.Parse(formState.State["Height"]);
                } else {
                    this.Top = Double.Parse(formState.State["Top"]);
                    this.Left = Double.Parse(formState.State["Left"]);
                    this.Width = Double.Parse(formState.State["Width"]);
                    this.Height = Double.Parse(formState.State["Height"]);
                    this.WindowState = WindowState.Maximized;
                }
            } catch(KeyNotFoundException) {
            } catch(ArgumentException) {
            } catch(FormatException) {
            }

            // decimal places
            if(formState.State.ContainsKey("Show2DecimalPlaces")) {
                try {
                    // bool.Parse accepts the True or False text written by Window_Closing;
                    // anything else throws FormatException and the default of two places stays.
                    this.Show2DecimalPlaces = bool.Parse(formState.State["Show2DecimalPlaces"]);
                } catch(ArgumentException) {
                } catch(FormatException) {
                }
            }

            // Tree width
            if(formState.State.ContainsKey("TreeWidth2")) {
                try {
                    // Restores the tree column to a fixed width; a negative saved value makes
                    // GridLength throw ArgumentException, which is ignored.
                    gridMain.ColumnDefinitions[0].Width = new GridLength(int.Parse(formState.State["TreeWidth2"]));
                } catch(ArgumentException) {
                } catch(FormatException) {
                }
            }
        }
        
        /// <summary>
        /// Reopens the measurement and group tabs listed in the saved state. It is called from
        /// timer threads, both at startup and by RefreshAfterDBChange, so it first re-invokes
        /// itself on the UI thread.
        /// </summary>
        private void loadPrevious_Elapsed(object sender, ElapsedEventArgs e) {
            // Make sure this is dispatched (ie called on in the UI thread)
            if(!this.CheckAccess()) {
               
                ElapsedEventHandler fn = new ElapsedEventHandler(this.loadPrevious_Elapsed);
                // Dispatcher.Invoke blocks the timer thread until the UI-thread call has finished,
                // after which this call simply returns.
                this.Dispatcher.Invoke(fn, new object[] { sender, e });
                return;
            }

            // The timer is one-shot, so stopping and disposing it just releases it; sender is
            // still the timer on the re-invoked call because the original arguments are passed
            // through.
            if(sender is Timer) {
                ((Timer)sender).Stop();
                ((Timer)sender).Dispose();
            }

            Mouse.SetCursor(System.Windows.Input.Cursors.Wait);

            // Saved measurements
            if(this.formState.State.ContainsKey("OpenMeasurements")) {
                // For example "5,12," splits into "5" and "12"; each is opened without switching
                // to its tab or showing the busy cursor, and an id that fails to parse or load is
                // logged and the loop continues.
                string[] ids = this.formState.State["OpenMeasurements"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                int i = 1;

                foreach(string id in ids) {
                    try {
                        int measurementId = int.Parse(id);
                        // The private int overload loads by id from the core and opens nothing
                        // when the id no longer has a measurement.
                        this.OpenMeasurement(measurementId, false, false);
                    } catch(FormatException ex) {
                        ErrorLogger.Exception(ex);
                    } catch(System.Exception ex) {
                        ErrorLogger.Exception(ex);
                    }

                    i++;
                }
            }

            // Open Groups
            if(this.formState.State.ContainsKey("OpenGroups")) {
                string[] ids = this.formState.State["OpenGroups"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach(string id in ids) {
                    try {
                        int groupID = int.Parse(id);
                        // Any exception from the lookup or from opening the tab is logged below
                        // and the next id is tried.
                        Group group = core.FindGroup(groupID);

                        this.OpenGroup(group);
                    } catch(FormatException fex) {
                        ErrorLogger.Exception(fex);
                    } catch(System.Exception aex) {
                        ErrorLogger.Exception(aex);
                    }
                }
            }

            // Select first tab 
            if(this.tabControl.Items.Count > 0) {
                // OpenGroup selects each group tab it opens, so this moves the selection back to
                // the first restored tab.
                this.tabControl.SelectedIndex = 0;
            }
            Mouse.SetCursor(System.Windows.Input.Cursors.Arrow);
            // Lets loadComplete_Elapsed know the saved tabs are back, so LoadComplete can run.
            this.loadComplete = true;
        }

        /// <summary>
        /// Runs on a timer thread once a second: when reopening has finished it runs LoadComplete
        /// on the UI thread, otherwise it restarts its one-shot timer to check again a second
        /// later.
        /// </summary>
        private void loadComplete_Elapsed(object sender, ElapsedEventArgs e) {
            ((Timer)sender).Stop();

            if(this.loadComplete) {
                // Go to the UI thread
                InvokeVoidMethod load = new InvokeVoidMethod(this.LoadComplete);
                // Synchronous invoke; the timer is stopped and not restarted on this path, so
                // LoadComplete runs once per window.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, load);
            } else {
                ((Timer)sender).Start();
            }
        }

        /// <summary>
        /// Parameterless signature used to marshal LoadComplete and UpdateInstrumentList onto the
        /// dispatcher.
        /// </summary>
        private delegate void InvokeVoidMethod();

        /// <summary>
        /// Final startup stage on the UI thread: fills the sort box, starts the instrument poll and
        /// queues a background firmware download.
        /// </summary>
        private void LoadComplete() {
            // Sort by
            var person = new ComboBoxItem();
            person.Content = Languages.Language.Person;
            this.comboSortBy.Items.Add(person);

            var place = new ComboBoxItem();
            place.Content = Languages.Language.Places;
            this.comboSortBy.Items.Add(place);

            var project = new ComboBoxItem();
            project.Content = Languages.Language.Project;
            this.comboSortBy.Items.Add(project);       

            var instrument = new ComboBoxItem();
            instrument.Content = Languages.Language.Instrument;
            this.comboSortBy.Items.Add(instrument);

            var group = new ComboBoxItem();
            group.Content = Languages.Language.Group;
            this.comboSortBy.Items.Add(group);

            // Index 3 is the instrument sort; setting it raises the sort box's selection change,
            // whose handler fills the tree for the first time.
            this.comboSortBy.SelectedIndex = 3;

            // Ok go 
            this.timer = new Timer(1000);
            this.timer.AutoReset = true;
            this.timer.Elapsed += new ElapsedEventHandler(this.timer_Elapsed);
            this.timer.Start();

            // Try to download firmware in an orderly fashion
            ThreadPool.QueueUserWorkItem((state => {
                try {
                    PellefenFirmwareUpdater.Download();
                } catch(Exception) {

                }
            }));
        }

        /// <summary>
        /// Shows the About dialog modally over the main window, without its own taskbar entry.
        /// </summary>
        private void MenuHelpAbout_Click(object sender, RoutedEventArgs e) {
            About about = new About(core, 0);
            about.Owner = Application.Current.MainWindow;
            about.ShowInTaskbar = false;
            about.ShowDialog();
        }
        #endregion Window Stuff

        #region Menus
        /// <summary>
        /// Starts the tutorial: closes the tabs, opens one fixed sample measurement looked up by
        /// instrument name and start time, builds the list of tooltip steps and shows the first
        /// one. Without that measurement in the current database it asks the user to download the
        /// sample data and stops.
        /// </summary>
        private void mnuGettingStarted_Click(object sender, RoutedEventArgs e) {

            // Open tabs are closed as the user closes them, so their controls save what they hold.
            this.CloseAll();
            // Clearing after CloseAll also drops tabs that are not ClosableTabItems, so
            // tabControl.Items[0] below is the tutorial measurement.
            openMeasurements.Clear();
            openGroups.Clear();
            tabControl.Items.Clear();
            // Looked up by instrument and start time, the same key the internal OpenMeasurement
            // overload takes; null means the sample is not in the current database.
            GoldfishMeasurement tutorialMeasurement = core.LoadMeasurement("PN1126", new DateTime(2010, 01, 27, 21, 54, 59));
            if (tutorialMeasurement != null){
                // Opened with view set, so its tab becomes the selected tab at index 0.
                this.OpenMeasurement(tutorialMeasurement, true, true);
                tabControl.SelectedIndex = 0;  
            }
            else{
                System.Windows.MessageBox.Show("In order to use the getting started tutorial system you must first download the sample data", "Download Sample Data", MessageBoxButton.OK);
                return;
            }
            
            toolTipListIndex = 0;
            // The tab is refreshed and the thread paused before the tooltip list is built, so the
            // new MeasurementControl exists and has been laid out when its sub-controls are
            // referenced below.
            tabControl.Refresh();
            Thread.Sleep(500);
            // Create tooltips
            TutorialTooltip welcomeTip = new TutorialTooltip("Welcome to AnalyzerPlus", "This software is used for both analysis and reporting" + Environment.NewLine + "of data collected via your sound level meters.");
            this.toolTipList.Add(welcomeTip);
            TutorialTooltip measurementsTip = new TutorialTooltip("Measurements", "This Section is where your measurements are stored", (Control)this.treeView, TutorialTooltip.WindowPosition.Top, TutorialTooltip.ActionBefore.None, TutorialTooltip.ActionAfter.None);
            this.toolTipList.Add(measurementsTip);
            TutorialTooltip instrumentsTip = new TutorialTooltip("Instruments", "This Section is where your connected instruments are shown", (Control)lstInstruments, TutorialTooltip.WindowPosition.Right, TutorialTooltip.ActionBefore.None, TutorialTooltip.ActionAfter.None);
            this.toolTipList.Add(instrumentsTip);
            // Each step carries an action to run before it is shown, such as switching the inner
            // tab or opening the view combo, and one to run after Next, both interpreted in
            // NextClicked.
            TutorialTooltip summaryTip = new TutorialTooltip("Measurement Summary", "This is the Summary tab, all the overall data for the measurement is shown here", (Control)((MeasurementControl)((ClosableTabItem)tabControl.Items[0]).Content).tabSummary, TutorialTooltip.WindowPosition.Right, TutorialTooltip.ActionBefore.SwitchToSummaryTab, TutorialTooltip.ActionAfter.None);
            this.toolTipList.Add(summaryTip);
            TutorialTooltip ComboToolTip = new TutorialTooltip("Combo box", "This is the view combo box", (Control)((MeasurementControl)((ClosableTabItem)tabControl.Items[0]).Content).cmbView, TutorialTooltip.WindowPosition.Right, TutorialTooltip.ActionBefore.OpenComboBox, TutorialTooltip.ActionAfter.EnableComboBox);
            this.toolTipList.Add(ComboToolTip);
            // ChangeComboBox opens the view combo and also advances its selection by one, so the
            // user sees a different view being chosen.
            TutorialTooltip comboChangeTip = new TutorialTooltip("Combo box", "Changing this value will give you different values", (Control)((MeasurementControl)((ClosableTabItem)tabControl.Items[0]).Content).cmbView, TutorialTooltip.WindowPosition.Right, TutorialTooltip.ActionBefore.ChangeComboBox, TutorialTooltip.ActionAfter.EnableComboBox);
            this.toolTipList.Add(comboChangeTip);
            TutorialTooltip timeHistoryTip = new TutorialTooltip("Measurement Time History", "This is the Time History tab, all the time history data for the measurement is shown here", (Control)((MeasurementControl)((ClosableTabItem)tabControl.Items[0]).Content).tabTimeHistory, TutorialTooltip.WindowPosition.Right, TutorialTooltip.ActionBefore.SwitchToTimeHistoryTab, TutorialTooltip.ActionAfter.None);
            this.toolTipList.Add(timeHistoryTip);
            TutorialTooltip octaveTip = new TutorialTooltip("Octave Bands", "This is the Octave Band tab, this is where the measurement data can be viewed split into 1:1 octaves", (Control)((MeasurementControl)((ClosableTabItem)tabControl.Items[0]).Content).tabOctave, TutorialTooltip.WindowPosition.Right, TutorialTooltip.ActionBefore.SwitchToOctaveTab, TutorialTooltip.ActionAfter.None);
            this.toolTipList.Add(octaveTip);
            TutorialTooltip hearingDefendersTip = new TutorialTooltip("Hearing Defenders", "This is the Hearing Defenders tab, this is where you are able to compare the effect of hearing defenders on the measurements sound levels", (Control)((MeasurementControl)((ClosableTabItem)tabControl.Items[0]).Content).tabHearingDefenders, TutorialTooltip.WindowPosition.Right, TutorialTooltip.ActionBefore.SwitchToHearingDefendersTab, TutorialTooltip.ActionAfter.None);
            this.toolTipList.Add(hearingDefendersTip);
            TutorialTooltip reportsTip = new TutorialTooltip("Reports", "This is the Reports tab, this is where you are able to save and print your reports for your measurements", (Control)((MeasurementControl)((ClosableTabItem)tabControl.Items[0]).Content).tabReports, TutorialTooltip.WindowPosition.Right, TutorialTooltip.ActionBefore.SwitchToReportsTab, TutorialTooltip.ActionAfter.None);
            this.toolTipList.Add(reportsTip);

            //setup adorner layer
            this.gridClickable = false;
            this.adornerLayer = AdornerLayer.GetAdornerLayer(this.gridMain);
            // The first step is added with no offsets; later steps are positioned from their
            // Location in NextClicked.
            this.myAdorner = new AdornerToolTip(this.gridMain, toolTipList[0]);
            this.adornerLayer.Add(this.myAdorner);

            // Handlers are attached to the step on screen and detached when it leaves, so only the
            // visible step drives NextClicked and ExitClicked.
            this.toolTipList[this.toolTipListIndex].NextClicked += new TutorialTooltip.NextHandler(NextClicked);
            this.toolTipList[this.toolTipListIndex].ExitClicked += new TutorialTooltip.ExitHandler(ExitClicked);
        }

        /// <summary>
        /// After next is clicked, remove the old tooltip and if it exists, create the next one
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void NextClicked(object sender, EventArgs e)
        {
            // Runs the finished step's after-action first, while toolTipListIndex still points at
            // it; EnableComboBox undoes the disabling done by the OpenComboBox and ChangeComboBox
            // before-actions.
            switch (toolTipList[toolTipListIndex].Actionafter)
            {
                case TutorialTooltip.ActionAfter.EnableComboBox:
                    ((MeasurementControl)((ClosableTabItem)tabControl.SelectedItem).Content).cmbView.IsEnabled = true;
                    break;
                case TutorialTooltip.ActionAfter.None:
                    break;
                default:
                    break;
            }

            // The old adorner is removed and its step's handlers detached before the index moves
            // on.
            adornerLayer.Remove(myAdorner);
            this.toolTipList[this.toolTipListIndex].NextClicked -= new TutorialTooltip.NextHandler(NextClicked);
            this.toolTipList[this.toolTipListIndex].ExitClicked -= new TutorialTooltip.ExitHandler(ExitClicked);

            // A highlighted step registered a brush name in HighlightObject; unregistering it lets
            // the same control be highlighted by a later step without a duplicate-name error from
            // RegisterName.
            if (toolTipList[toolTipListIndex].hasColorBrush)
            {
                this.UnregisterName("BorderBrush" + toolTipList[toolTipListIndex].Control.Name);
            }
            // e.g. after step 3 of 10 the index becomes 4; once it equals the list count the
            // tutorial ends below.
            toolTipListIndex++;

            if (toolTipListIndex < toolTipList.Count)
            {
                Storyboard stb;
                // Before-actions select the MeasurementControl's inner tab by index: 0 summary, 1
                // time history, 2 octave, 3 hearing defenders, 4 reports, matching the tooltip
                // texts built in mnuGettingStarted_Click.
                switch (toolTipList[toolTipListIndex].Actionbefore)
                {
                    case TutorialTooltip.ActionBefore.SwitchToSummaryTab:
                        ((MeasurementControl)((ClosableTabItem)tabControl.SelectedItem).Content).tabMain.SelectedIndex = 0;
                        break;
                    case TutorialTooltip.ActionBefore.SwitchToTimeHistoryTab:
                        ((MeasurementControl)((ClosableTabItem)tabControl.SelectedItem).Content).tabMain.SelectedIndex = 1;
                        break;
                    case TutorialTooltip.ActionBefore.SwitchToOctaveTab:
                        ((MeasurementControl)((ClosableTabItem)tabControl.SelectedItem).Content).tabMain.SelectedIndex = 2;
                        break;
                    case TutorialTooltip.ActionBefore.SwitchToHearingDefendersTab:
                        ((MeasurementControl)((ClosableTabItem)tabControl.SelectedItem).Content).tabMain.SelectedIndex = 3;
                        break;
                    case TutorialTooltip.ActionBefore.SwitchToReportsTab:
                        ((MeasurementControl)((ClosableTabItem)tabControl.SelectedItem).Content).tabMain.SelectedIndex = 4;
                        break;
                    // The combo is disabled while open so the user cannot change it during this
                    // step; the step's after-action enables it again.
                    case TutorialTooltip.ActionBefore.OpenComboBox:
                        ((MeasurementControl)((ClosableTabItem)tabControl.SelectedItem).Content).cmbView.IsEnabled = false;
                        ((MeasurementControl)((ClosableTabItem)tabControl.SelectedItem).Content).cmbView.IsDropDownOpen = true;
                        break;
                    case TutorialTooltip.ActionBefore.ChangeComboBox:
                        ((MeasurementControl)((ClosableTabItem)tabControl.SelectedItem).Content).cmbView.IsEnabled = false;
                        ((MeasurementControl)((ClosableTabItem)tabControl.SelectedItem).Content).cmbView.IsDropDownOpen = true;
                        ((MeasurementControl)((ClosableTabItem)tabControl.SelectedItem).Content).cmbView.SelectedIndex++;
                        break;
                    case TutorialTooltip.ActionBefore.None:
                        break;
                    default:
                        break;
                }
                // Highlights the step's control with an animation that starts at once, using this
                // window as the namescope that resolves the registered brush name.
                if (toolTipList[toolTipListIndex].Control != null)
                {
                    stb = new Storyboard();
                    stb.Children.Add(HighlightObject(toolTipList[toolTipListIndex].Control, new TimeSpan(0, 0, 0)));
                    stb.Begin(this);
                }

                this.toolTipList[this.toolTipListIndex].NextClicked += new TutorialTooltip.NextHandler(NextClicked);
                this.toolTipList[this.toolTipListIndex].ExitClicked += new TutorialTooltip.ExitHandler(ExitClicked);

                adornerLayer = AdornerLayer.GetAdornerLayer(this.gridMain);
                myAdorner = new AdornerToolTip(this.gridMain, toolTipList[toolTipListIndex]);

                // Location is treated as a screen point; subtracting gridMain's screen origin
                // turns it into an offset inside the grid, e.g. Location (600, 400) with the grid
                // at (100, 150) gives offsets 500 and 250.
                Point windowPoint = this.gridMain.PointToScreen(new Point(0, 0));

                myAdorner.OffsetX = toolTipList[toolTipListIndex].Location.X - windowPoint.X;
                myAdorner.OffsetY = toolTipList[toolTipListIndex].Location.Y - windowPoint.Y;

                adornerLayer.Add(myAdorner);

                // Returning here keeps the list; the lines below run only after the last step.
                return;
            }
            // After the last step the list is emptied and gridMain accepts mouse input again.
            toolTipList.Clear();
            gridClickable = true;
        }

        /// <summary>
        /// Ends the tutorial at the current step: removes its adorner, detaches its handlers, frees
        /// its highlight name and re-enables the grid.
        /// </summary>
        private void ExitClicked(object sender, EventArgs e)
        {
            adornerLayer.Remove(myAdorner);
            this.toolTipList[this.toolTipListIndex].NextClicked -= new TutorialTooltip.NextHandler(NextClicked);
            this.toolTipList[this.toolTipListIndex].ExitClicked -= new TutorialTooltip.ExitHandler(ExitClicked);

            if (toolTipList[toolTipListIndex].hasColorBrush)
            {
                this.UnregisterName("BorderBrush" + toolTipList[toolTipListIndex].Control.Name);
            }
            toolTipList.Clear();
            gridClickable = true;
        }

        /// <summary>
        /// Gives the control a new gray border brush two units thick, registers the brush under
        /// BorderBrush plus the control's name, and returns an animation that targets it by that
        /// name. Each two-second fade from gray to green auto-reverses, and RepeatBehavior(2) plays
        /// that twice, so about eight seconds in all.
        /// </summary>
        private ColorAnimation HighlightObject(Control highlightObject, TimeSpan beginTime)
        {
            SolidColorBrush brush;
            TimeSpan duration = TimeSpan.FromSeconds(2);
            brush = new SolidColorBrush();
            brush.Color = Colors.Gray;
            highlightObject.BorderBrush = brush;
            string name = "BorderBrush" + highlightObject.Name;
            // The name must stay unique in the window's namescope until NextClicked or ExitClicked
            // unregisters it.
            RegisterName(name, highlightObject.BorderBrush);
            highlightObject.BorderThickness = new Thickness(2);

            ColorAnimation anim = new ColorAnimation(Colors.Gray, Colors.Green, duration);
            anim.AutoReverse = true;
            anim.BeginTime = beginTime;
            // An acceleration ratio of 0.6 makes the first 60 percent of each fade speed up
            // instead of changing colour at a steady rate.
            anim.AccelerationRatio = 0.6;
            anim.RepeatBehavior = new RepeatBehavior(2);
            anim.AutoReverse = true;
            Storyboard.SetTargetName(anim, name);
            Storyboard.SetTargetProperty(anim, new PropertyPath(SolidColorBrush.ColorProperty));
            return anim;
        }
        /// <summary>
        /// Opens the error report flow; the menu item is visible only when Ctrl was held as the
        /// Help menu opened.
        /// </summary>
        private void mnuError_Click(object sender, RoutedEventArgs e) {
            ErrorReport.ReportError();
        }
        private void mnuGlossay_Click(object sender, RoutedEventArgs e) {
            Glossary glossary = new Glossary();
            glossary.Owner = Application.Current.MainWindow;
            glossary.ShowInTaskbar = false;
            glossary.ShowDialog();
        }
        private void mnuExit_Click(object sender, RoutedEventArgs e) {
            // Closing runs Window_Closing (saves the session, disposes the core) and Window_Closed (exits).
            this.Close();
        }

        #endregion Menus

        #region Update Instrument List Stuff

        /// <summary>
        /// Stop, synchronous invoke, start: the next tick is measured from the end of this update,
        /// so a slow update, for example one showing a modal dialog, does not have further ticks
        /// queued behind it.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e) {
            this.timer.Stop();
            // Go to the UI thread
            InvokeVoidMethod doUpdate = new InvokeVoidMethod(this.UpdateInstrumentList);
            this.Dispatcher.Invoke(DispatcherPriority.Normal, doUpdate);
      
            this.timer.Start();
        }

        /// <summary>
        /// Reconciles the instrument sidebar with core.ConnectedInstrumentsList. Serials not seen
        /// before get a bullet, the new-instrument wizard or a download prompt, and a background
        /// flash; remembered serials no longer reported are dropped from currentConnectedInsts. A
        /// NullReferenceException abandons the tick silently.
        /// </summary>
        private void UpdateInstrumentList() {
            try {
                // Instrument bullets
                SLM[] items = core.ConnectedInstrumentsList;
                // The bullet list is the List<object> created in Load; it is edited in place and
                // shown by refreshing lstInstruments.Items.
                List<object> bullets = (List<object>)this.lstInstruments.ItemsSource;

                if(items.Length != 0) {

                    bool added = false;
                    bool firstNew = false;
                    Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
                    
                    foreach(SLM instrument in items) {
                        // See if we don't have any work to do
                        if(instrument.SubType == "BOOT" || instrument.SubType == "UPGRADER" || instrument.SubType == "------") {
                            if (instrument.ConnectionType == "USB2") //If connected via USB
                            {
                                bool isfilepresent;
                                // The constructor reports through isfilepresent whether a firmware
                                // file is available; without one no prompt is shown.
                                UpdateFirmware UpdateFirmware = new UpdateFirmware(core, instrument, out isfilepresent);

                                if (isfilepresent == true)
                                {
                                    if (MessageBox.Show(Languages.Language.FirmwareSettingsCorruptPrompt, "AnalyzerPlus", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.OK)
                                    {
                                        UpdateFirmware.ShowDialog();
                                        return;
                                    }
                                }
                                break;
                            }
                        }

                        // Keep track of how many instruemnts we have of each model
                        if(!dictionary.ContainsKey(instrument.ConnectionType)) {
                            dictionary.Add(instrument.ConnectionType, new List<string>());
                        }
                        dictionary[instrument.ConnectionType].Add(instrument.SerialNumber);

                        bool found = false;

                        // Get a list of all items
                        object[] items2 = new object[bullets.Count];
                        bullets.CopyTo(items2, 0);

                        // See if we've already seen this instrument and if so ignore it, we are going to check if instrument was already connected
                        foreach(SLM i2 in currentConnectedInsts) {
                            if(i2.SerialNumber == instrument.SerialNumber) {
                                found = true;
                                break;
                            }
                        }

                        if(!found) {
                            this.currentConnectedInsts.Add(instrument);

                            // Ask if it is a new instrument or a fails boot and we need to set up one
                            if (instrument.FirstRun && instrument.SerialNumber != "00000000" && instrument.SerialNumber != "000000" ) {
                                NewInstrumentWizard.ShowWizard(this, instrument);
                            }
                            else {
                                DoDownloadTask();
                            }

                            added = true;
                            firstNew = true;

                            // The bootloader device gets a firmware install dialog instead of a
                            // sidebar bullet; it has already been added to currentConnectedInsts,
                            // so the dialog is not shown again while it stays connected.
                            if(instrument.SerialNumber != "NoisePenBootloader") {           
                                InstrumentBullet bullet = new InstrumentBullet(this, core, instrument, plugins);
                                bullets.Add(bullet);
                                // List<object>.Sort orders the bullets with their own comparison,
                                // so the sidebar order does not depend on connection order.
                                bullets.Sort();
                                lstInstruments.Items.Refresh();
                            } else {
                                FirmwareInstall bootupdate = new FirmwareInstall(instrument);
                            
                                bootupdate.ShowDialog();
                            }

                            // Draw attention if update
                            if(instrument.SoftwareUpdateRequired) {
                                System.Windows.Forms.MessageBox.Show(Languages.Language.SoftwareUpdateRequired, Languages.Language.AnalyzerPlus, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                            } else {
                                // Start listening for updates
                                instrument.UpdateFirmware -= new EventHandler(this.item_UpdateFirmware);
                                instrument.UpdateFirmware += new EventHandler(this.item_UpdateFirmware);
                            }
                        }
                    }

                    // Runs once per tick if any instrument was new: re-sort, refresh, move the
                    // selection to the first bullet and flash the panel background.
                    if(added) {
                        bullets.Sort();
                        lstInstruments.Items.Refresh();

                        int selection = 0;

                        if(bullets.Count >= 1 && bullets[0] is InstrumentBullet) {
                            for(selection = 0; selection <= bullets.Count; selection++) {
                                lstInstruments.SelectedIndex = selection;
                            }
                            // Ending on index 0 leaves the first bullet marked selected by
                            // lstInstruments_SelectionChanged.
                            lstInstruments.SelectedIndex = 0;
                        }

                        if(firstNew) {
                            // Flashes the instrument panel brush from white smoke to light blue: a
                            // one-second fade, auto-reversed, three times, about six seconds in
                            // all.
                            ColorAnimation anim = new ColorAnimation(Colors.WhiteSmoke, Color.FromRgb(0xb5, 0xde, 0xfc), new Duration(TimeSpan.FromSeconds(1)));
                            anim.RepeatBehavior = new RepeatBehavior(3);
                            anim.AutoReverse = true;
                            this.BrushInstruments.BeginAnimation(SolidColorBrush.ColorProperty, anim);
                        }
                    }
                }

                // See if any instruments have been removed
                List<SLM> remove = new List<SLM>();
                // This runs after the additions above, so a swap of instrument A for B within one
                // tick first grows the list to [A, B]; then 1 < 2 holds and A, missing from the
                // core's list, is removed. Bullets are not touched here; RemoveInstrument handles
                // those.
                if(items.Length < currentConnectedInsts.Count) {
                    foreach(SLM oldParticipant in currentConnectedInsts) {
                        bool found = false;
                        foreach(SLM currentParticipant in items) {
                            if(currentParticipant.SerialNumber == oldParticipant.SerialNumber) {
                                found = true;
                                break;
                            }
                        }
                        if(!found) {
                            remove.Add(oldParticipant);
                        }
                    }
                }
                // Removals are applied after the scan because changing currentConnectedInsts
                // inside its own foreach would throw.
                foreach(SLM instrument in remove) {
                    currentConnectedInsts.Remove(instrument);
                }
            } catch (NullReferenceException) {
            }
        }

        /// <summary>
        /// Removes a bullet from the sidebar; when called off the UI thread it marshals itself
        /// there first, then removes, re-sorts and refreshes.
        /// </summary>
        internal void RemoveInstrument(object bullet) {
            if(!this.CheckAccess()) {
                this.Dispatcher.Invoke(new Action<object>(this.RemoveInstrument), bullet);
                return;
            }

            List<object> bullets = (List<object>)lstInstruments.ItemsSource;
            bullets.Remove(bullet);
            bullets.Sort();
            lstInstruments.Items.Refresh();
        }

        #endregion Update Instrument List Stuff

        #region TreeView Stuff

        private void comboSortBy_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            UpdateTreeView();
        }

        /// <summary>
        /// Rebinds the tree to the core collection for the selected sort index. Header items left
        /// in Items by a search are cleared first, along with the search box, since Items cannot be
        /// filled by hand while ItemsSource is set. An index outside 0 to 4, such as the -1 set
        /// during a search, leaves the tree as it is.
        /// </summary>
        public void UpdateTreeView() {
            if(this.treeView.ItemsSource == null && this.treeView.Items.Count > 0) {
                this.treeView.Items.Clear();
                this.txtSearch.Clear();
            }

            switch(comboSortBy.SelectedIndex) {
                case 0:
                    this.treeView.ItemsSource = core.People;
                    break;
                case 1:
                    this.treeView.ItemsSource = core.Places;
                    break;
                case 2:
                    this.treeView.ItemsSource = core.Projects;
                    break;
                case 3:
                    this.treeView.ItemsSource = core.AllInstruments;
                    break;
                case 4:
                    this.treeView.ItemsSource = core.Groups;
                    break;
            }
        }
        /// <summary>
        /// A measurement opens or focuses its tab, a group is expanded and opened as a group tab,
        /// and any other node toggles its expansion.
        /// </summary>
        private void treeView_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            RadTreeView tree = sender as RadTreeView;
            if(tree != null) {
                if(tree.SelectedItem is GoldfishMeasurement) {
                    GoldfishMeasurement measurement = (GoldfishMeasurement)tree.SelectedItem;
                    this.OpenMeasurement(measurement, true, true);
                } else if(tree.SelectedItem is Group) {
                    tree.SelectedContainer.IsExpanded = true;
                    Group group = (Group)tree.SelectedItem;
                    this.OpenGroup(group);
                } else if(tree.SelectedContainer != null) {
                    tree.SelectedContainer.IsExpanded = !tree.SelectedContainer.IsExpanded;
                }
            }
        }

        /// <summary>
        /// Writes a changed name to the Measurement table by id and refreshes the tree; OldName
        /// holds the last saved name, so an unchanged name skips the database. A DBException is
        /// swallowed and OldName is still updated.
        /// </summary>
        public void RenameMeasurement(GoldfishMeasurement measurement) {
            if(measurement.OldName != measurement.Name) {
                DBConnection conn = core.MainDatabase;
                try {
                    DBCommand command = new DBCommand();
                    // The new name is bound as the @Name parameter value, so quotes or other SQL
                    // characters in it are stored as text.
                    command.CommandText = "UPDATE Measurement SET Name = @Name WHERE ID = @ID";
                    command.AddParameter("@ID", measurement.Id);
                    command.AddParameter("@Name", measurement.Name);
                    conn.Open();
                    conn.Execute(command);

                } catch(DBException) {

                } finally {
                    // The connection from core.MainDatabase is closed and disposed here whether
                    // the update succeeded or not.
                    conn.Close();
                    conn.Dispose();
                }

                measurement.OldName = measurement.Name;
                // Besides rebinding the tree, this reruns the saved-tab reopening after half a
                // second.
                RefreshAfterDBChange();
            }
        }

        /// <summary>
        /// Same pattern as RenameMeasurement, against the GroupTab table.
        /// </summary>
        public void RenameGroup(Group group) {
            if(group.OldName != group.Name) {
                DBConnection conn = core.MainDatabase;
                try {
                    DBCommand command = new DBCommand();
                    command.CommandText = "UPDATE GroupTab SET Name = @Name WHERE ID = @ID";
                    command.AddParameter("@ID", group.Id);
                    command.AddParameter("@Name", group.Name);
                    conn.Open();
                    conn.Execute(command);

                } catch(DBException) {

                } finally {
                    conn.Close();
                    conn.Dispose();
                }

                group.OldName = group.Name;
                RefreshAfterDBChange();
            }
        }

        /// <summary>
        /// Opens a measurement in a new closable tab, or, with view set, focuses its existing tab.
        /// It is added to openMeasurements before the dispatcher is pumped below, so a second call
        /// arriving during that pump already finds it and adds no second tab.
        /// </summary>
        public void OpenMeasurement(GoldfishMeasurement measurement, bool view, bool showBusy) {

            if(this.openMeasurements.Contains(measurement)) {
                if (view){
                    GoToTab(measurement);
                }
            } else {
                if(showBusy) {
                    Mouse.SetCursor(System.Windows.Input.Cursors.Wait);
                }

                this.openMeasurements.Add(measurement);
                ClosableTabItem item = new ClosableTabItem();
                item.Header = measurement;
                // Header holds the measurement object itself; the measurementTabHeader template
                // renders it, and CloseDeletedMeasurement finds tabs by comparing against this
                // reference.
                item.HeaderTemplate = (DataTemplate)this.Resources["measurementTabHeader"];
                item.Style = (Style)this.TryFindResource("ClosableTabStyleMeas");

                MeasurementControl control = new MeasurementControl(this, measurement, core);
                item.Content = control;

                // TabItem_Closed later closes the control and removes the entry from
                // openMeasurements.
                item.Closed += new RoutedEventHandler(TabItem_Closed);

                // Force UI update
                Application.Current.MainWindow.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate { }));
                this.tabControl.Items.Add(item);

                if(view) {
                    // The new tab is last, e.g. with three tabs open it lands at index 3 and
                    // becomes the selected tab.
                    this.tabControl.SelectedIndex = this.tabControl.Items.Count - 1;
                }
            }
        }

        /// <summary>
        /// Overload for grouped measurements: it adds a new tab without the Contains check of the
        /// GoldfishMeasurement overload; adding it to openMeasurements relies on GroupedMeasurement
        /// being a GoldfishMeasurement.
        /// </summary>
        public void OpenMeasurement(GroupedMeasurement measurement, bool view, bool showBusy) {
            if(showBusy) {
                Mouse.SetCursor(System.Windows.Input.Cursors.Wait);
            }

            this.openMeasurements.Add(measurement);
            ClosableTabItem item = new ClosableTabItem();
            item.Header = measurement;
            item.HeaderTemplate = (DataTemplate)this.Resources["measurementTabHeader"];
            item.Style = (Style)this.TryFindResource("ClosableTabStyleMeas");

            MeasurementControl control = new MeasurementControl(this, measurement, core);
            item.Content = control;

            item.Closed += new RoutedEventHandler(TabItem_Closed);

            // Force UI update
            Application.Current.MainWindow.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate { }));
            this.tabControl.Items.Add(item);

            if(view) {
                this.tabControl.SelectedIndex = this.tabControl.Items.Count - 1;
            }

        }

        /// <summary>
        /// Focuses each tab whose MeasurementControl holds a measurement that ExactEquals the given
        /// one, which selects that tab; tabs holding other content fail the cast and are passed
        /// over by the empty catch.
        /// </summary>
        private void GoToTab(GoldfishMeasurement measurement)
        {
            string smeasurement = measurement.ToString();
            foreach (TabItem item in this.tabControl.Items)
            {
                try
                {
                    if (((MeasurementControl)item.Content).Measurement.ExactEquals(measurement))
                    {
                        item.Focus();
                    }
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Same search for group tabs, comparing with Equals; a measurement tab fails the
        /// GroupControl cast, and each such failure is logged before moving on.
        /// </summary>
        private void GoToTab(Group group)
        {
            string sGroup = group.ToString();
            foreach (TabItem item in this.tabControl.Items)
            {
                try
                {
                    if (((GroupControl)item.Content).Group.Equals(group))
                    {
                        item.Focus();
                    }
                }
                catch (Exception ex) {
                    ErrorLogger.Exception(ex);
                }
            }
        }


        /// <summary>
        /// Loads by database id; when no measurement has that id the core returns null and nothing
        /// opens.
        /// </summary>
        private void OpenMeasurement(int id, bool view, bool showBusy)
        {
            GoldfishMeasurement measurement = core.LoadMeasurement(id);
            if (measurement != null)
            {
                this.OpenMeasurement(measurement, view, showBusy);
            }
        }

        /// <summary>
        /// Opens by instrument name and start time from elsewhere in the assembly, switching to the
        /// new tab without the busy cursor.
        /// </summary>
        internal void OpenMeasurement(string instrument, DateTime startTime) {
            GoldfishMeasurement measurement = core.LoadMeasurement(instrument, startTime);
            if(measurement != null) {
                this.OpenMeasurement(measurement, true, false);
            }
        }
        
        /// <summary>
        /// Opens a group in a new tab and selects it, or focuses its existing tab; the wait cursor
        /// is shown around the work.
        /// </summary>
        private void OpenGroup(Group group) {
            Mouse.SetCursor(System.Windows.Input.Cursors.Wait);
            if(!openGroups.Contains(group)) {

                openGroups.Add(group);
                ClosableTabItem item = new ClosableTabItem();
                item.Header = group;
                item.HeaderTemplate = (DataTemplate)this.Resources["groupTabHeader"];
                item.Style = (Style)this.TryFindResource("ClosableTabStyleMeas");

                GroupControl control = new GroupControl(this, group, core);
                item.Content = control;

                item.Closed += new RoutedEventHandler(TabItem_Closed);

                // Force UI update
                Application.Current.MainWindow.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate { }));
                this.tabControl.Items.Add(item);
                this.tabControl.SelectedIndex = this.tabControl.Items.Count - 1;
            } else {
                GoToTab(group);
            }
            Mouse.SetCursor(System.Windows.Input.Cursors.Arrow);
        }

        /// <summary>
        /// Opens a multi-selection; more than ten items first asks for confirmation with Cancel as
        /// the default button, using the tree's selected-item count in the message. Measurements
        /// and groups are opened, other node types are passed over.
        /// </summary>
        private void OpenMeasurements(object[] items) {
            if(items.Length > 10 && MessageBox.Show(String.Format(Languages.Language.OpenXMeasurementsPopup, this.treeView.SelectedItems.Count), this.Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Cancel) {
                return;
            }

            Mouse.SetCursor(System.Windows.Input.Cursors.Wait);

            for(int i = 0; i < items.Length; i++) {
                if (items[i] is GoldfishMeasurement)
                {
                    this.OpenMeasurement((GoldfishMeasurement)items[i], true, false);
                    // Pumps the dispatcher after each measurement so the tabs appear one at a time
                    // during a long batch.
                    Application.Current.MainWindow.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate { }));
                
                }
                else if (items[i] is Group)
                {
                    // The menu offers "Open Groups" when only groups are selected.
                    this.OpenGroup((Group)items[i]);
                }
            }

            Mouse.SetCursor(System.Windows.Input.Cursors.Arrow);
        }

        /// <summary>
        /// Detaches itself, closes the hosted control and removes it from the open list, by
        /// ExactEquals for measurements and by == for groups, so it is not saved for the next
        /// start. If the selected index then equals the last index, selection moves to the first
        /// tab.
        /// </summary>
        private void TabItem_Closed(object sender, RoutedEventArgs e) {
            ClosableTabItem item = (ClosableTabItem)sender;
            item.Closed -= new RoutedEventHandler(TabItem_Closed);
            if(item.Content is MeasurementControl) {
                MeasurementControl control = (MeasurementControl)item.Content;
                control.Close();
                GoldfishMeasurement m = control.Measurement;
                this.openMeasurements.RemoveAll(gm => {
                    return m.ExactEquals(gm);
                });
            } else if(item.Content is GroupControl) {
                GroupControl control = (GroupControl)item.Content;
                control.Close();
                Group m = control.Group;
                this.openGroups.RemoveAll(g => {
                    return m == g;
                });
            }

            // e.g. with four tabs and the last one selected, index 3 equals Count - 1 and the
            // selection moves to index 0.
            if(this.tabControl.SelectedIndex == this.tabControl.Items.Count - 1) {
                this.tabControl.SelectedIndex = 0;
            }
        }
        #endregion

        #region Instrument List Stuff

        /// <summary>
        /// Keeps InstrumentBullet.IsSelected in step with the list: clears it on each bullet, then
        /// sets it on the selected one and disables its border for 300 ms.
        /// </summary>
        private void lstInstruments_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            foreach(object item in lstInstruments.ItemsSource) {
                if(item is InstrumentBullet) {
                    ((InstrumentBullet)item).IsSelected = false;
                }
            }

            if(lstInstruments.SelectedItem != null && lstInstruments.SelectedItem is InstrumentBullet) {
                ((InstrumentBullet)lstInstruments.SelectedItem).IsSelected = true;
                //Disable the button after it is used so people dont open too many settings windows
                ((InstrumentBullet)lstInstruments.SelectedItem).bdrMain.IsEnabled = false;
                Thread.Sleep(300);
                ((InstrumentBullet)lstInstruments.SelectedItem).bdrMain.IsEnabled = true;
            }
        }

        #endregion

        #region Search Stuff

        /// <summary>
        /// Enter or Return in the search box runs the same search as the button.
        /// </summary>
        private void txtSearch_KeyUp(object sender, KeyEventArgs e) {
            if(e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Enter) {
                btnSearch_Click(sender, e);
            }
        }

        /// <summary>
        /// Case-insensitive substring search: the text and each field are upper-cased with the
        /// invariant culture, e.g. "lab" matches a place whose building is "Main Lab". An empty box
        /// returns to the instrument sort; otherwise the tree is unbound and rebuilt from one
        /// header item per category with at least one match, each bound to its hits.
        /// </summary>
        private void btnSearch_Click(object sender, RoutedEventArgs e) {
            string text = this.txtSearch.Text.ToUpperInvariant();

            if(text.Length == 0) {
                // A search sets the index to -1, so going back to 3 raises a selection change and
                // UpdateTreeView clears the search headers.
                comboSortBy.SelectedIndex = 3;

            } else {
                // ItemsSource must be null before Items can be cleared and filled by hand.
                this.treeView.ItemsSource = null;
                this.treeView.Items.Clear();
                // -1 shows no sort while results are displayed; UpdateTreeView's switch has no
                // case for it, so the hand-built headers stay.
                comboSortBy.SelectedIndex = -1;

                // Places
                List<Place> places = new List<Place>();
                foreach(Place p in core.Places) {
                    // Each of these fields is upper-cased directly, so a null field throws here;
                    // the search expects them to be non-null strings.
                    if(p.Name.ToUpperInvariant().Contains(text) || p.Building.ToUpperInvariant().Contains(text) || p.Site.ToUpperInvariant().Contains(text) || p.Notes.ToUpperInvariant().Contains(text)) {
                        places.Add(p);
                    }
                }

                if(places.Count > 0) {
                    RadTreeViewItem placeHeader = new RadTreeViewItem();
                    placeHeader.Header = Languages.Language.Places;
                    // Result headers use the tree's container style selector resource, so hits are
                    // styled by the same selector as in the sorted views.
                    placeHeader.ItemContainerStyleSelector = (StyleSelector)this.Resources["treeContainerStyleSelector"];
                    placeHeader.DefaultImageSrc = ImageManager.GetPath("places");
                    placeHeader.IsExpanded = true;

                    placeHeader.ItemsSource = places;
                    this.treeView.Items.Add(placeHeader);
                }

                // People
                List<Person> people = new List<Person>();
                foreach(Person p in core.People) {
                    if(p.Identifier.ToUpperInvariant().Contains(text) || p.FullName.ToUpperInvariant().Contains(text) || p.Department.ToUpperInvariant().Contains(text) || p.Notes.ToUpperInvariant().Contains(text)) {
                        people.Add(p);
                    }
                }

                if(people.Count > 0) {
                    RadTreeViewItem personHeader = new RadTreeViewItem();
                    personHeader.Header = Languages.Language.People;
                    personHeader.ItemContainerStyleSelector = (StyleSelector)this.Resources["treeContainerStyleSelector"];
                    personHeader.DefaultImageSrc = ImageManager.GetPath("people");
                    personHeader.IsExpanded = true;

                    personHeader.ItemsSource = people;
                    this.treeView.Items.Add(personHeader);
                }

                // Projects
                List<Project> projects = new List<Project>();
                foreach(Project p in core.Projects) {
                    if(p.Name.ToUpperInvariant().Contains(text) || p.Notes.ToUpperInvariant().Contains(text)) {
                        projects.Add(p);
                    }
                }

                if(projects.Count > 0) {
                    RadTreeViewItem projHeader = new RadTreeViewItem();
                    projHeader.Header = Languages.Language.Projects;
                    projHeader.ItemContainerStyleSelector = (StyleSelector)this.Resources["treeContainerStyleSelector"];
                    projHeader.DefaultImageSrc = ImageManager.GetPath("projects");
                    projHeader.IsExpanded = true;

                    projHeader.ItemsSource = projects;
                    this.treeView.Items.Add(projHeader);
                }

                // Groups
                List<Group> groups = new List<Group>();
                foreach(Group g in core.Groups) {
                    if(g.Name.ToUpperInvariant().Contains(text) || g.Notes.ToUpperInvariant().Contains(text)) {
                        groups.Add(g);
                    }
                }

                if(groups.Count > 0) {
                    RadTreeViewItem GroupHeader = new RadTreeViewItem();
                    GroupHeader.Header = Languages.Language.Groups;
                    GroupHeader.ItemContainerStyleSelector = (StyleSelector)this.Resources["treeContainerStyleSelector"];
                    GroupHeader.DefaultImageSrc = ImageManager.GetPath("group");
                    GroupHeader.IsExpanded = true;

                    GroupHeader.ItemsSource = groups;
                    this.treeView.Items.Add(GroupHeader);
                }

                // Instruments
                List<GoldfishInstrument> instruments = new List<GoldfishInstrument>();
                foreach(GoldfishInstrument i in core.AllInstruments) {
                    // Instruments are matched on their serial only.
                    if(i.serial.ToUpperInvariant().Contains(text)) {
                        instruments.Add(i);
                    }
                }

                if(instruments.Count > 0) {
                    RadTreeViewItem instruHeader = new RadTreeViewItem();
                    instruHeader.Header = Languages.Language.Instruments;
                    // Instrument hits use a different container style resource from the other
                    // categories.
                    instruHeader.ItemContainerStyleSelector = (StyleSelector)this.Resources["instrumentTreeCSS"];
                    instruHeader.DefaultImageSrc = ImageManager.GetPath("instruments");
                    instruHeader.IsExpanded = true;

                    instruHeader.ItemsSource = instruments;
                    this.treeView.Items.Add(instruHeader);
                }

                // Measurements
                List<GoldfishMeasurement> measurements = new List<GoldfishMeasurement>();
                // Measurement matching is left to the core's search query, given the upper-cased
                // text.
                measurements.AddRange(core.LoadMeasurementsSearch(text));

                if(measurements.Count > 0) {
                    RadTreeViewItem measureHeader = new RadTreeViewItem();
                    measureHeader.Header = Languages.Language.Measurements;
                    measureHeader.ItemContainerStyleSelector = (StyleSelector)this.Resources["treeContainerStyleSelector"];
                    measureHeader.DefaultImageSrc = ImageManager.GetPath("all_measurements");
                    measureHeader.IsExpanded = true;
                    measureHeader.ItemsSource = measurements;
                    this.treeView.Items.Add(measureHeader);
                }
            }
        }
        #endregion

        /// <summary>
        /// Starts a BackgroundWorker that fills the expanding tree item off the UI thread; doWork
        /// decides which core queries run, and bwTreeLoad_RunWorkerCompleted binds the results back
        /// on the UI thread.
        /// </summary>
        private void StartTreeLoad(RadRoutedEventArgs e, DoWorkEventHandler doWork) {
            RadTreeViewItem item = e.OriginalSource as RadTreeViewItem;
            if(item != null) {
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += doWork;
                bw.RunWorkerCompleted += this.bwTreeLoad_RunWorkerCompleted;
                bw.RunWorkerAsync(new BackgroundLoadData() { item = item });
            } else {
                item.IsLoadOnDemandEnabled = false;
            }
        }

        /// <summary>
        /// Chooses a loader for the expanding node: a top-level group, as in the group sort, loads
        /// its measurements directly, while a group nested under a person, place, project or
        /// instrument uses its parent's loader, which fetches the group's measurements filtered by
        /// that parent.
        /// </summary>
        private void treeView_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            RadTreeViewItem item = e.OriginalSource as RadTreeViewItem;
            if(item.Item is Group && item.ParentItem == null) {
                this.StartTreeLoad(e, bwTreeLoad_Groups_DoWork);
            } else {
                if(item.Item is Group) {
                    // Only the type test moves to the parent; StartTreeLoad takes the item from
                    // e.OriginalSource, so the worker still receives the group node.
                    item = item.ParentItem;
                }
                if(item.Item is Person) {
                    this.StartTreeLoad(e, bwTreeLoad_People_DoWork);
                } else if(item.Item is Place) {
                    this.StartTreeLoad(e, bwTreeLoad_Places_DoWork);
                } else if(item.Item is Project) {
                    this.StartTreeLoad(e, bwTreeLoad_Projects_DoWork);
                }
                else if (item.Item is GoldfishInstrument)
                {
                    this.StartTreeLoad(e, bwTreeLoad_Instruments_DoWork);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread, where the results can be bound to the item; a loader that matched
        /// none of its cases leaves results null, so the node is bound to nothing.
        /// </summary>
        private void bwTreeLoad_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            RadTreeViewItem item = ((BackgroundLoadData)e.Result).item;
            item.ItemsSource = ((BackgroundLoadData)e.Result).results;
            item.IsLoadOnDemandEnabled = false;
            item.IsLoadOnDemandEnabled = true;
        }

        /// <summary>
        /// Instrument node: its groups followed by its measurements outside any group, both queried
        /// by the instrument's text. Group under an instrument: that group's measurements for the
        /// parent instrument.
        /// </summary>
        private void bwTreeLoad_Instruments_DoWork(object sender, DoWorkEventArgs e) {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            // The argument object is returned as the result, so the completion handler receives
            // both the item and the results filled in below.
            e.Result = e.Argument;

            if(item.Item is GoldfishInstrument) {
                ArrayList results = new ArrayList();
                results.AddRange(core.LoadGroups(item.Item.ToString()));
                results.AddRange(core.LoadMeasurementsUngrouped(item.Item.ToString()));
                ((BackgroundLoadData)e.Argument).results = results;

            } else if (item.Item is Group && item.ParentItem != null)
            {
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((Group)item.Item, item.ParentItem.Item.ToString());
            }
        }

        /// <summary>
        /// Project node: sub-projects, then groups, then ungrouped measurements, in that order in
        /// one combined list. Group under a project: that group's measurements for the project.
        /// </summary>
        private void bwTreeLoad_Projects_DoWork(object sender, DoWorkEventArgs e) {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            if(item.Item is Project) {
                ArrayList results = new ArrayList();
                results.AddRange(core.LoadProjects((Project)item.Item));
                results.AddRange(core.LoadGroups((Project)item.Item));
                results.AddRange(core.LoadMeasurementsUngrouped((Project)item.Item));
                ((BackgroundLoadData)e.Argument).results = results;
            } else if(item.Item is Group && item.ParentItem != null && item.ParentItem.Item is Project) {
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((Group)item.Item, (Project)item.ParentItem.Item);
            }
        }

        /// <summary>
        /// Top-level group node: all of the group's measurements, without a parent filter.
        /// </summary>
        private void bwTreeLoad_Groups_DoWork(object sender, DoWorkEventArgs e) {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            if(item.Item is Group) {
                ArrayList results = new ArrayList();
                results.AddRange(core.LoadMeasurements((Group)item.Item));
                ((BackgroundLoadData)e.Argument).results = results;
            }
        }

        /// <summary>
        /// Place node: its groups, then its ungrouped measurements. Group under a place: that
        /// group's measurements for the place.
        /// </summary>
        private void bwTreeLoad_Places_DoWork(object sender, DoWorkEventArgs e) {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            if(item.Item is Place) {
                ArrayList results = new ArrayList();
                results.AddRange(core.LoadGroups((Place)item.Item));
                results.AddRange(core.LoadMeasurementsUngrouped((Place)item.Item));
                ((BackgroundLoadData)e.Argument).results = results;
            } else if(item.Item is Group && item.ParentItem != null && item.ParentItem.Item is Place) {
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((Group)item.Item, (Place)item.ParentItem.Item);
            }
        }

        /// <summary>
        /// Person node: their groups, then their ungrouped measurements. Group under a person: that
        /// group's measurements for the person.
        /// </summary>
        private void bwTreeLoad_People_DoWork(object sender, DoWorkEventArgs e) {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            if(item.Item is Person) {
                ArrayList results = new ArrayList();
                results.AddRange(core.LoadGroups((Person)item.Item));
                results.AddRange(core.LoadMeasurementsUngrouped((Person)item.Item));
                ((BackgroundLoadData)e.Argument).results = results;
            } else if(item.Item is Group && item.ParentItem != null && item.ParentItem.Item is Person) {
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((Group)item.Item, (Person)item.ParentItem.Item);
            }
        }

        public void DoDownloadTask() {
            SLM[] items = core.ConnectedInstrumentsList;

            if(items.Length == -1 && items[0].SupportedMeasurementTypes.Length > 0) {
                Download.ShowWindow(this, core, items[0]);
                return;
            }
        }
        #region download sample data
        /// <summary>
        /// Dispatches on the upper-cased extension: a .apmf file is imported into the current
        /// database, a .piapd file becomes the database after the open tabs are closed, and the
        /// tree and saved tabs are then refreshed.
        /// </summary>
        private void mnuOpen_Click(object sender, RoutedEventArgs e) {

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = "piapd";
            dlg.FileName = "data.piapd";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.Filter = "Analyzer Plus Databases|*.piapd|Analyzer Plus Measurement File|*.apmf";

            if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                string file = dlg.FileName;

                if(Path.GetExtension(file).ToUpperInvariant() == ".APMF") {
                    this.DoAPMFImport(file);
                } else if(Path.GetExtension(file).ToUpperInvariant() == ".PIAPD") {
                    this.CloseAll();
                    this.OpenDatabaseFile(file);
                    this.RefreshAfterDBChange();
                }
            }
        }

        /// <summary>
        /// Reloads the core from the chosen file; when the reload fails with the pack message, the
        /// file is packed with a progress popup and reloaded once. Any other DBException is
        /// swallowed.
        /// </summary>
        private void OpenDatabaseFile(string filename) {
            try {
                core.Reload(filename);
            } catch(DBException dbex) {
                if(dbex.Message == "PACK") {
                    this.Pack(filename);
                    core.Reload(filename);
                }
            }
        }

        /// <summary>
        /// A menu item carrying an SLM in its Tag opens the download window for that instrument.
        /// </summary>
        private void mi_Click(object sender, RoutedEventArgs e) {
            if (sender is MenuItem)
            {
                MenuItem item = (MenuItem)sender;
                if (item.Tag != null && item.Tag is SLM)
                {
                    Download.ShowWindow(this, core, (SLM)item.Tag);    
                }
            }
        }

        private void mnuSelectDatabase_Click(object sender, RoutedEventArgs e) {
            Databases databases = new Databases(core, this);
            databases.Owner = Application.Current.MainWindow;
            databases.ShowInTaskbar = false;
            databases.ShowDialog();
        }
        
        /// <summary>
        /// Runs after a database is chosen: closes the tabs, writes the core settings to
        /// settings.xml in the main path, reloads the core, packing first if needed, and refreshes
        /// the tree. An I/O or access error while writing the settings is ignored and the switch
        /// goes ahead.
        /// </summary>
        internal void ChangeDatabases() {
            this.CloseAll();

            try {
                System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(Settings));
                StreamWriter fs = new StreamWriter(GoldfishCore.MAIN_PATH + "settings.xml");
                ser.Serialize(fs, core.Settings);
                fs.Close();
                fs.Dispose();
                
            } catch(System.IO.IOException) {
            } catch(System.UnauthorizedAccessException) {
            }

            try {
                core.Reload();
            } catch(DBException dbex) {
                if(dbex.Message == "PACK") {
                    // The file to pack is the settings entry at the core's current database index.
                    this.Pack(core.Settings.Databases[core.CurrentDatabase].Path);
                    core.Reload();
                }
            }

            RefreshAfterDBChange();
        }

        private delegate void PackStatusCallback(string status, int progress);
        private delegate void PackCompleteCallback(object sender, EventArgs e);
        /// <summary>
        /// Clears pooled connections, then packs the file through a separate connection with a
        /// progress popup. The call does not return until database_PackComplete sets progPopup to
        /// null, pumping the dispatcher meanwhile so status events can update the popup.
        /// </summary>
        private void Pack(string databaseFile) {
            DBConnection.ClearAllPools();
            DBConnection backup = new DBConnection(databaseFile);
            this.progPopup = new ProgressPopup(Languages.Language.PackDatabase);
            this.progPopup.Status = Languages.Language.Backup;
            backup.PackStatus += new DBConnection.PackStatusEventHandler(database_PackStatus);
            backup.PackComplete += new EventHandler(database_PackComplete);
            backup.Pack();
            // Nested dispatcher pump: the empty Background-priority invoke lets queued status and
            // completion callbacks run, then the thread sleeps 1 ms before checking again.
            while(progPopup != null) {
                Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate { }));
                Thread.Sleep(1);
            }
        }
        /// <summary>
        /// May be raised off the UI thread, so it marshals itself there; closing the popup and
        /// nulling progPopup ends the wait loop in Pack.
        /// </summary>
        private void database_PackComplete(object sender, EventArgs e) {
            if(!Dispatcher.CheckAccess()) {
                PackCompleteCallback cb = new PackCompleteCallback(this.database_PackComplete);
                this.Dispatcher.Invoke(cb, new object[] { sender, e });
                return;
            }
            this.progPopup.Close();
            this.progPopup = null;
        }

        /// <summary>
        /// Marshals to the UI thread when needed, then copies progress and status text into the
        /// popup.
        /// </summary>
        private void database_PackStatus(string status, int progress) {
            if(!this.Dispatcher.CheckAccess()) {
                PackStatusCallback cb = new PackStatusCallback(this.database_PackStatus);
                this.Dispatcher.Invoke(cb, new object[] { status, progress });
                return;
            }

            this.progPopup.Progress = progress;
            this.progPopup.Status = status;
        }
        /// <summary>
        /// Closes every ClosableTabItem; they are gathered into a separate list first, so
        /// tabControl.Items is not being enumerated while closing raises TabItem_Closed.
        /// </summary>
        private void CloseAll() {
            this.tabControl.SelectedIndex = 0;

            List<ClosableTabItem> closeList = new List<ClosableTabItem>();

            foreach(TabItem item in this.tabControl.Items) {
                if(item is ClosableTabItem) {
                    closeList.Add((ClosableTabItem)item);
                }
            }
            foreach(ClosableTabItem item in closeList) {
                item.Close();
            }
        }
        
        /// <summary>
        /// Rebinds the tree, then after 500 ms reruns loadPrevious_Elapsed on a new one-shot timer
        /// to reopen the saved tabs.
        /// </summary>
        private void RefreshAfterDBChange() {
            this.UpdateTreeView();

            // Try to load previous again
            System.Timers.Timer loadTimer = new System.Timers.Timer(500);
            loadTimer.Elapsed += new ElapsedEventHandler(loadPrevious_Elapsed);
            loadTimer.AutoReset = false;
            loadTimer.Start();
        }

        private void mnuDownloadSampleData_Click(object sender, RoutedEventArgs e) {
            GetSampleData();
        }

        /// <summary>
        /// Shows an indeterminate popup (progress -1) and downloads the sample file asynchronously
        /// to a temporary path; the popup rides along as user state so the completion handler can
        /// close it.
        /// </summary>
        private void GetSampleData() {
            ProgressPopup popup = new ProgressPopup(Languages.Language.AnalyzerPlus);
            popup.Status = Languages.Language.Downloading;
            popup.Progress = -1;
            popup.Owner = Application.Current.MainWindow;
            popup.Show();

            // GetTempFileName creates an empty file and the .apmf suffix is appended, e.g.
            // tmp1A2B.tmp becomes tmp1A2B.tmp.apmf, giving the import the measurement-file
            // extension.
            this.tempSampleFile = System.IO.Path.GetTempFileName() + ".apmf";
            WebClient wc = new WebClient();
            wc.DownloadFileCompleted += this.wcsample_DownloadFileCompleted;
            wc.DownloadFileAsync(new Uri(Main.SAMPLE_DATA), this.tempSampleFile, popup);
        }

        /// <summary>
        /// Runs when the download ends: closes the popup, disposes the client, then either reports
        /// the failure with the download address or imports the file.
        /// </summary>
        private void wcsample_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e) {
            ((ProgressPopup)e.UserState).Close();
            ((WebClient)sender).Dispose();
            if (e.Cancelled || e.Error != null) {
                MessageBox.Show(Languages.Language.SampleDownloadError + "\n" + Main.SAMPLE_DATA, Languages.Language.AnalyzerPlus, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            this.DoAPMFImport(this.tempSampleFile);
        }

        #endregion

        /// <summary>
        /// Shows the modal Import dialog for an existing file, then quick-reloads the core, rebinds
        /// the tree and reactivates the main window; a missing file does nothing.
        /// </summary>
        private void DoAPMFImport(string filename) {
            if(File.Exists(filename)) {
                new Import(core, filename) { Owner = Application.Current.MainWindow }.ShowDialog();
                core.QuickReload();
                this.UpdateTreeView();
                Application.Current.MainWindow.Activate();
            }
        }
        
        /// <summary>
        /// Converts the chosen file to XML in the temp folder, imports that XML into the core, then
        /// quick-reloads and rebinds the tree.
        /// </summary>
        private void mnuImportdBLinkMeasurements_Click(object sender, RoutedEventArgs e) {

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ".crdbm"; // Default file extension
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                
                // the last download's output goes first, so a failed conversion imports nothing
                File.Delete(Path.GetTempPath() + "\\dbOutput.xml");
                DBLink.Convert(dlg.FileName, Path.GetTempPath() + "\\dbOutput.xml");

                // Import Converted XML File
                DBLink.Import(core, Path.GetTempPath() + "\\dbOutput.xml", true);

                core.QuickReload();

                this.UpdateTreeView(); //Refresh The grid
            }
        }

        private void mnuImportMeasurements_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ".apmf"; // Default file extension
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.Filter = "AnalyzerPlus Measurement Files|*.apmf"; // Filter files by extension

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.DoAPMFImport(dlg.FileName);
            }
        }

        /// <summary>
        /// Exports the measurements selected in the tree, the same way the context menu's Export
        /// does.
        /// </summary>
        private void mnuExportMeasurements_Click(object sender, RoutedEventArgs e) {

            TreeMenu_Export(sender, e);
            
           
        }

        /// <summary>
        /// Enables Export when at least one selected tree item is a measurement. The calculator is
        /// disabled for a group tab or a measurement whose LCeq is zero or below, and enabled for
        /// other measurements and for any other selected tab content.
        /// </summary>
        private void mnuTools_SubmenuOpened(object sender, RoutedEventArgs e) {

            bool expEnabled = false;
            bool calEnabled = false;

            if (treeView != null && treeView.SelectedItems.Count > 0 && treeView.SelectedItem != null)
            {
                List<GoldfishMeasurement> goldMeasures = new List<GoldfishMeasurement>();
                foreach (object item in treeView.SelectedItems)
                {
                    if (item is GoldfishMeasurement)
                    {
                        goldMeasures.Add((GoldfishMeasurement)item);
                    }
                }
                if (goldMeasures.Count != 0)
                {
                    expEnabled = true;
                }
            }
            if (tabControl.SelectedItem != null) { 
            ClosableTabItem ctI = (ClosableTabItem)tabControl.SelectedItem;

                if (ctI.Content is GroupControl){
                 calEnabled = false;
            }
                else if (ctI.Content is MeasurementControl){
                    if ((((MeasurementControl)ctI.Content).Measurement.LCeq <= 0)){
                        calEnabled = false;
                }
                else{
                        calEnabled = true;
                    }
                }
                else{
                calEnabled = true;
            }
                }
            mnuCalculator.IsEnabled = calEnabled;
            mnuExportMeasurements.IsEnabled = expEnabled;
        }

        /// <summary>
        /// Holding either Ctrl key while opening Help reveals the error report item; otherwise it
        /// is collapsed.
        /// </summary>
        private void mnuHelp_SubmenuOpened(object sender, System.Windows.RoutedEventArgs e)
        {
            if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
            {
                mnuError.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                mnuError.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        #region Tree Menu

        /// <summary>
        /// Refreshes the tree's item views so changed item text is redrawn.
        /// </summary>
        internal void RefreshMeasurementLists() {
            this.treeView.Items.Refresh();
        }

        /// <summary>
        /// Builds the tree context menu; TreeMenu_Opened addresses its entries by index, so this
        /// order is fixed: 0 open, 1 edit, 2 separator, 3 export, 4 delete, 5 create group, 6 add
        /// to existing group, 7 remove from group.
        /// </summary>
        private ContextMenu CreateTreeMenu() {
            ContextMenu ret = new ContextMenu();
            ret.Opened += new RoutedEventHandler(this.TreeMenu_Opened);
            //Open
            MenuItem item1 = new MenuItem();
            item1.Header = Languages.Language.OpenMeasurement;
            item1.Click += new RoutedEventHandler(this.TreeMenu_OpenMeasurement);
            ret.Items.Add(item1);
            //Edit
            MenuItem item4 = new MenuItem();
            item4.Header = Languages.Language.Edit;
            item4.Click += new RoutedEventHandler(this.TreeMenu_Edit);
            ret.Items.Add(item4);

            // Index 2 is this separator, which is why the Opened handler never touches index 2.
            ret.Items.Add(new Separator());
            //Export
            MenuItem item2 = new MenuItem();
            item2.Header = Languages.Language.Export;
            item2.Click += new RoutedEventHandler(this.TreeMenu_Export);
            Image imgE = new Image();
            imgE.Width = 16;
            imgE.Height = 16;
            imgE.Source = new BitmapImage(new Uri(ImageManager.GetPath("export")));
            item2.Icon = imgE;
            ret.Items.Add(item2);
            //Remove
            MenuItem item3 = new MenuItem();
            item3.Header = Languages.Language.Delete;
            item3.Click += new RoutedEventHandler(this.TreeMenu_Delete);
            Image imgD = new Image();
            imgD.Width = 16;
            imgD.Height = 16;
            imgD.Source = new BitmapImage(new Uri(ImageManager.GetPath("remove")));
            item3.Icon = imgD;
            ret.Items.Add(item3);
            //Group
            MenuItem item5 = new MenuItem();
            item5.Header = Languages.Language.CreateGroupFromSelected;
            item5.Click += new RoutedEventHandler(this.TreeMenu_CreateGroup);
            ret.Items.Add(item5);
            //Add to Existing Group
            MenuItem item6 = new MenuItem();
            item6.Header = "Add to Existing Group";
            item6.Click += new RoutedEventHandler(this.TreeMenu_AddToExistingGroup);
            ret.Items.Add(item6);
            //Remove from Group
            MenuItem item7 = new MenuItem();
            item7.Header = Languages.Language.RemoveFromGroup;
            item7.Click += new RoutedEventHandler(this.TreeMenu_RemoveFromGroup);
            ret.Items.Add(item7);

            return ret;
        }


        /// <summary>
        /// Enables and relabels menu entries for the current selection, in three cases: several
        /// items, exactly one item by its type, or no selection.
        /// </summary>
        private void TreeMenu_Opened(object sender, RoutedEventArgs e) {
            if(this.treeView == null) {
                return;
            }
            

            if(sender != null && sender is ContextMenu) {
                ContextMenu contextMenu = (ContextMenu)sender;
                //If multiple Are selected
                if(this.treeView.SelectedItems.Count > 1) {
                    // openable means every selected item is a measurement and groupOpenable that
                    // every one is a group; with a mix both stay false and Open, Export and Delete
                    // are disabled.
                    bool openable = true;
                    bool groupOpenable = true;
                    foreach(object item in this.treeView.SelectedItems) {
                        if(!(item is GoldfishMeasurement)) {
                            openable = false;
                            break;
                        }
                    }
                    foreach (object item in this.treeView.SelectedItems)
                    {
                        if (!(item is Group))
                        {
                            groupOpenable = false;
                            break;
                        }
                    }

                    

                    ((MenuItem)contextMenu.Items[0]).IsEnabled = openable | groupOpenable;
                    // For several groups the singular OpenGroup text has an s appended; several
                    // measurements use the plural OpenMeasurements text.
                    if (groupOpenable) //are multiple selected groups
                    {
                        ((MenuItem)contextMenu.Items[0]).Header = Languages.Language.OpenGroup +"s";
                    }
                    else if (openable) //are multiple selected Measures
                    {
                        ((MenuItem)contextMenu.Items[0]).Header = Languages.Language.OpenMeasurements;
                    }


                    ((MenuItem)contextMenu.Items[1]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[3]).IsEnabled = (openable|groupOpenable) ? true : false; // When you select multiple and 1 of them is a Group or measuurement enable export
                        ((MenuItem)contextMenu.Items[4]).IsEnabled = (openable|groupOpenable) ? true : false; // When you select multiple and 1 or more is a measurement or group enable remove
                    ((MenuItem)contextMenu.Items[5]).IsEnabled = true;
                    ((MenuItem)contextMenu.Items[6]).IsEnabled = true;
                    // Measurements shown under a group can be taken out of it.
                    bool grouped = openable;
                    // grouped starts as openable, so the cast below is reached only when every
                    // selected item is a measurement; one measurement with no Group turns it
                    // false, e.g. two grouped and one ungrouped disables Remove from group.
                    foreach (object item in this.treeView.SelectedItems)
                    {
                        if (grouped && ((GoldfishMeasurement)item).Group == null)
                        {
                            grouped = false;
                        }
                    }
                    ((MenuItem)contextMenu.Items[7]).IsEnabled = grouped;
                    return;
                }
                //if Only ONE item is selected
                if(this.treeView.SelectedItems.Count == 1) {
                    if(this.treeView.SelectedItem is GoldfishMeasurement) {
                        ((MenuItem)contextMenu.Items[0]).Header = Languages.Language.OpenMeasurement;
                        ((MenuItem)contextMenu.Items[0]).IsEnabled = true;

                        ((MenuItem)contextMenu.Items[1]).IsEnabled = false;
                        ((MenuItem)contextMenu.Items[3]).IsEnabled = true;
                        ((MenuItem)contextMenu.Items[4]).IsEnabled = true;
                        ((MenuItem)contextMenu.Items[5]).IsEnabled = true;
                        ((MenuItem)contextMenu.Items[6]).IsEnabled = true;
                        ((MenuItem)contextMenu.Items[7]).IsEnabled = ((GoldfishMeasurement)this.treeView.SelectedItem).Group != null;
                        // Add to existing group needs at least one group in the core, but stays
                        // enabled when the sort box shows the group sort.
                        if (core.Groups.Length == 0) {
                            ((MenuItem)contextMenu.Items[6]).IsEnabled = false;
                        }
                        else {
                            ((MenuItem)contextMenu.Items[6]).IsEnabled = true;
                        }
                        // SelectionBoxItem is the content of the chosen sort entry, i.e. the
                        // localised Group text added in LoadComplete.
                        if (this.comboSortBy.SelectionBoxItem.Equals(Languages.Language.Group)){
                            ((MenuItem)contextMenu.Items[6]).IsEnabled = true;
                        }
                        return;
                    } else if(this.treeView.SelectedItem is Person ||
                                this.treeView.SelectedItem is Place ||
                        this.treeView.SelectedItem is Project) {
                        ((MenuItem)contextMenu.Items[0]).IsEnabled = false;
                        ((MenuItem)contextMenu.Items[0]).Header = Languages.Language.OpenMeasurement;
                        ((MenuItem)contextMenu.Items[1]).IsEnabled = true;
                        ((MenuItem)contextMenu.Items[3]).IsEnabled = false;
                        ((MenuItem)contextMenu.Items[4]).IsEnabled = true;
                        ((MenuItem)contextMenu.Items[5]).IsEnabled = true;
                        ((MenuItem)contextMenu.Items[6]).IsEnabled = false;
                        ((MenuItem)contextMenu.Items[7]).IsEnabled = false;

                        // Person, place and project nodes can be edited, deleted and grouped, but
                        // not opened or exported.
                        return;
                    } else if (this.treeView.SelectedItem is Group) {
                        ((MenuItem)contextMenu.Items[0]).IsEnabled = false;
                        ((MenuItem)contextMenu.Items[0]).Header = Languages.Language.OpenMeasurement;
                        ((MenuItem)contextMenu.Items[1]).IsEnabled = true;
                        ((MenuItem)contextMenu.Items[3]).IsEnabled = false;
                        ((MenuItem)contextMenu.Items[4]).IsEnabled = true;
                        ((MenuItem)contextMenu.Items[5]).IsEnabled = false;
                        ((MenuItem)contextMenu.Items[6]).IsEnabled = false;
                        ((MenuItem)contextMenu.Items[7]).IsEnabled = false;
                        // A single group can be edited and deleted; opening it from here, export
                        // and the grouping entries are disabled.
                        return;
                    }
                    ((MenuItem)contextMenu.Items[0]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[0]).Header = Languages.Language.OpenMeasurement;
                    ((MenuItem)contextMenu.Items[1]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[3]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[4]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[5]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[6]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[7]).IsEnabled = false;
                    // Any other single node type, such as an instrument or a search header, gets
                    // every entry disabled.
                    return;
                } else {
                    ((MenuItem)contextMenu.Items[0]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[1]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[3]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[4]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[5]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[6]).IsEnabled = false;
                    ((MenuItem)contextMenu.Items[7]).IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Copies the selection into an array and hands it to OpenMeasurements.
        /// </summary>
        private void TreeMenu_OpenMeasurement(object sender, RoutedEventArgs e) {
            if(this.treeView != null && this.treeView.SelectedItems.Count > 0) {
                object[] items = new object[this.treeView.SelectedItems.Count];
                this.treeView.SelectedItems.CopyTo(items, 0);
                this.OpenMeasurements(items);
            }
        }

        /// <summary>
        /// Opens the edit dialog that matches the selected person, place or project. For a group it
        /// opens the CreateGroup dialog with the group's text and the measurements among the
        /// selection, then quick-reloads, rebinds and clears the selection. Other types throw
        /// ArgumentNullException.
        /// </summary>
        private void TreeMenu_Edit(object sender, RoutedEventArgs e) {
            if(this.treeView != null && this.treeView.SelectedItems.Count > 0) {
                object loadedForm = new object();
                loadedForm = (object)this.treeView.SelectedItem;


                if (loadedForm is Person){
                    EditPerson editPerson = new EditPerson(core, (Person)loadedForm);
                    editPerson.ShowDialog();
                    
                }
                else if (loadedForm is Place){
                    EditPlace editPlace = new EditPlace(core, (Place)loadedForm);
                    editPlace.ShowDialog();
                }
                else if (loadedForm is Project){
                    EditProject editProject = new EditProject(core, (Project)loadedForm);
                    editProject.ShowDialog();
                }
                else if (loadedForm is Group){
                    

                   
                    if (this.treeView != null && this.treeView.SelectedItems.Count > 0){ 
                                object selectedObj = this.treeView.SelectedItem;
                string gName = selectedObj.ToString();
                 List<GoldfishMeasurement> goldMeasures = new List<GoldfishMeasurement>();
                            foreach (object item in this.treeView.SelectedItems){
                                if (item is GoldfishMeasurement){
                                    goldMeasures.Add((GoldfishMeasurement)item);
                    }
                }
                Analyzer.Organisation.CreateGroup createGroup = new Analyzer.Organisation.CreateGroup(goldMeasures, core, true, gName);
                createGroup.ShowDialog();
                core.QuickReload();
                    UpdateTreeView();  
                    this.treeView.SelectedItems.Clear();
                }
    }
                else {
                    throw new ArgumentNullException();
                }
                    this.treeView.Items.Refresh();
            }
        }

        /// <summary>
        /// Collects the selected measurements and shows the Export dialog for them; with none among
        /// the selection it returns without a dialog.
        /// </summary>
        private void TreeMenu_Export(object sender, RoutedEventArgs e) {
            if(this.treeView != null && this.treeView.SelectedItems.Count > 0) {
                List<GoldfishMeasurement> goldMeasures = new List<GoldfishMeasurement>();
                foreach (object item in this.treeView.SelectedItems){
                    if (item is GoldfishMeasurement){
                        goldMeasures.Add((GoldfishMeasurement)item);
                    }
                }
                if (goldMeasures.Count != 0){
                    Export export = new Export(core, goldMeasures.ToArray());
                    export.Owner = Application.Current.MainWindow;
                    export.ShowInTaskbar = false;
                    export.ShowDialog();
                }
                else{
                    return;
                }
            }
        }


        /// <summary>
        /// Asks with a singular or plural prompt, deletes each measurement through the core, closes
        /// their open tabs and rebinds the tree; an empty array returns without asking.
        /// </summary>
        internal void DeleteMeasurements(GoldfishMeasurement[] measurements) {
            if(measurements.Length == 0) {
                return;
            }
            string delMes = "";
            if (measurements.Length > 1) {
                delMes = Languages.Language.DeleteMeasurements;
            }
            else {
                delMes = Languages.Language.DeleteMeasurement;
            }

            DialogResult result = MessageBox.Show(delMes, Languages.Language.Delete, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if(result == System.Windows.Forms.DialogResult.Yes) {
                foreach(GoldfishMeasurement measurement in measurements) {
                    core.DeleteMeasurement(measurement, true);
                }
                this.CloseDeletedMeasurement(measurements);
                this.UpdateTreeView();
            }
        }

        private void TreeMenu_Delete(object sender, RoutedEventArgs e) {
            this.deleteMeasurementsFromTree();
        }


        /// <summary>
        /// Deletes according to the tree selection, then sets the recycle bin icon from the core's
        /// deleted list. With several items each group gets its own confirmation and is removed at
        /// once, and the measurements are deleted together after one prompt; with one item the
        /// prompt and core call depend on its type.
        /// </summary>
        private void deleteMeasurementsFromTree() {
            if(this.treeView != null && this.treeView.SelectedItems.Count > 1) {
                List<GoldfishMeasurement> measurementsToDelete = new List<GoldfishMeasurement>();
                foreach(object item in this.treeView.SelectedItems) {
                    if(item is GoldfishMeasurement) {
                        measurementsToDelete.Add((GoldfishMeasurement)item);
                    }
                    if (item is Group && MessageBox.Show(Languages.Language.RemoveGroup, Languages.Language.Delete, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes) {
                        core.RemoveGroup((Group)item);

                    }
                }
                // The tree is rebound after the group removals and before the measurement
                // container is looked up below.
                this.UpdateTreeView();     
                if (measurementsToDelete.Count > 0)
                {
                        string parentItem = null;
                        //Try to save the selected parent just before deleting the item
                        try {
                            // The full path of the first measurement's container is kept so its
                            // branch can be expanded again after DeleteMeasurements rebinds the
                            // tree.
                            RadTreeViewItem container = treeView.ContainerFromItemRecursive(measurementsToDelete[0]);
                            parentItem = container.FullPath;
                        }
                        catch (NullReferenceException ) { //ItemsSource = null)
                            //ignore we cant save the parent if its null
                        }
                        catch (Exception) {
                            //last ditch effort to catch all exceptions
                        }


                    this.DeleteMeasurements(measurementsToDelete.ToArray());
                    if (parentItem != null)
                    this.ExpandTreeByPath(this.treeView, parentItem);
                }

            } else if(this.treeView != null && this.treeView.SelectedItems.Count == 1) { //ONLY ONE ITEM SELECTED
                if(this.treeView.SelectedItem is GoldfishMeasurement) {
                    try {
                        // Path is read before deleting, while the selected container still exists,
                        // and used afterwards to expand the branch again.
                        string parentItem = this.treeView.SelectedContainer.FullPath;
                        this.DeleteMeasurements(new GoldfishMeasurement[] { (GoldfishMeasurement)this.treeView.SelectedItem });
                        this.ExpandTreeByPath(this.treeView, parentItem);
                    } catch (ArgumentNullException ex) {
                        ErrorLogger.Exception(ex, "User Right Clicked blank menu and selected delete");
                        
                    }
                } else if(this.treeView.SelectedItem is GoldfishInstrument) {
                    GoldfishInstrument gInst = (GoldfishInstrument)this.treeView.SelectedItem;
                    // An instrument is removed only when it has no ungrouped measurements and the
                    // user confirms; the core is then fully reloaded before the tree is rebound.
                    if((core.LoadMeasurementsUngrouped(gInst.ToString()).Length == 0) &&  MessageBox.Show(Languages.Language.DeleteInstrument, Languages.Language.Delete, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes) {
                        core.RemoveInstrument((GoldfishInstrument)this.treeView.SelectedItem);
                        core.Reload();
                        this.UpdateTreeView();
                    }
                } else if(this.treeView.SelectedItem is Person) {
                    if(MessageBox.Show(Languages.Language.DeletePerson, Languages.Language.Delete, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes) {
                        core.RemovePerson((Person)this.treeView.SelectedItem);
                        this.UpdateTreeView();
                    }
                } else if(this.treeView.SelectedItem is Place) {
                    if(MessageBox.Show(Languages.Language.DeletePlace, Languages.Language.Delete, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes) {
                        core.RemovePlace((Place)this.treeView.SelectedItem);
                        this.UpdateTreeView();
                    }
                } else if(this.treeView.SelectedItem is Project) {
                    if(MessageBox.Show(Languages.Language.DeleteProject, Languages.Language.Delete, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes) {
                        core.RemoveProject((Project)this.treeView.SelectedItem);
                        this.UpdateTreeView();
                    }
                } else if(this.treeView.SelectedItem is Group) {
                    if(MessageBox.Show(Languages.Language.RemoveGroup, Languages.Language.Delete, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes) {
                        core.RemoveGroup((Group)this.treeView.SelectedItem);
                        this.UpdateTreeView();
                    }

                }
            }

            //Change the recycle bin icon depending whether anything is in it
            if (core.GetDeletedMeasurements().Length != 0) {
                this.imgRecycleBin.Source = new BitmapImage(new Uri(ImageManager.GetPath("recycle_bin_full")));
            }
            else {
                this.imgRecycleBin.Source = new BitmapImage(new Uri(ImageManager.GetPath("recycle_bin")));
            }
        }

        /// <summary>
        /// Passes the selected measurements to the CreateGroup dialog, then quick-reloads the core,
        /// rebinds the tree and clears the selection.
        /// </summary>
        private void TreeMenu_CreateGroup(object sender, RoutedEventArgs e) {
            if(this.treeView != null && this.treeView.SelectedItems.Count > 0) {
                List<GoldfishMeasurement> itemsAsM = new List<GoldfishMeasurement>();
                foreach(object item in this.treeView.SelectedItems) {
                    if(item is GoldfishMeasurement) {
                        itemsAsM.Add((GoldfishMeasurement)item);
                    }
                }
                Analyzer.Organisation.CreateGroup createGroup = new Analyzer.Organisation.CreateGroup(itemsAsM, core, false);
                createGroup.ShowDialog();
                core.QuickReload();
                UpdateTreeView();
                this.treeView.SelectedItems.Clear();
            }
            

        }
        
        /// <summary>
        /// Passes the selected measurements to the AddToExistingGroup dialog, then quick-reloads
        /// the core, rebinds the tree and clears the selection.
        /// </summary>
        private void TreeMenu_AddToExistingGroup(object sender, RoutedEventArgs e) {
            if(this.treeView != null && this.treeView.SelectedItems.Count > 0) {
                List<GoldfishMeasurement> itemsAsM = new List<GoldfishMeasurement>();
                foreach(object item in this.treeView.SelectedItems) {
                    if(item is GoldfishMeasurement) {
                        itemsAsM.Add((GoldfishMeasurement)item);
                    }
                }
                Analyzer.Organisation.AddToExistingGroup addToGroup = new Analyzer.Organisation.AddToExistingGroup(core, itemsAsM);
                addToGroup.ShowDialog();
                core.QuickReload();
                UpdateTreeView();
                this.treeView.SelectedItems.Clear();
            }
        }
        //The group being removed from must be the expended one.
        private void TreeMenu_RemoveFromGroup(object sender, RoutedEventArgs e) {
            if(MessageBox.Show("Are you sure you want to remove these measurements from the group?", "AnalyzerPlus", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.OK) {
                
                object containerItem = new object();
                Group containerGroup = new Group();
                object selectedObj = this.treeView.SelectedItem;
                GoldfishMeasurement firstMeasurement = new GoldfishMeasurement();


                if(this.treeView != null && this.treeView.SelectedItems.Count > 0) {

                    List<GoldfishMeasurement> selectedMeasurementForRemoval = new List<GoldfishMeasurement>();

                    foreach (object item in this.treeView.SelectedItems)
                    {
                        if (item is GoldfishMeasurement)
                        {
                            selectedMeasurementForRemoval.Add((GoldfishMeasurement)item);
                            firstMeasurement = (GoldfishMeasurement)item;
                        }
                    }
                    this.RemoveFromGroup(selectedMeasurementForRemoval, firstMeasurement.Group);
                }
                this.treeView.Items.Refresh();
                core.QuickReload();
            }
        }

        /// <summary>
        /// Backs the group up through the core, then on one open connection deletes each
        /// measurement's GroupLink row for this group and drops the group from its in-memory Groups
        /// list. The in-memory removal precedes the delete, and a DBException stops the loop and is
        /// swallowed, leaving earlier rows removed.
        /// </summary>
        internal void RemoveFromGroup(IList<GoldfishMeasurement> measurements, Group group) {

            // Make a local backup of the current grouping of measurements
            core.CopyAndBackupGroup(group);
            DBConnection conn = core.MainDatabase;
            try {
                conn.Open();

                foreach(GoldfishMeasurement measurement in measurements) {
                    DBCommand command = new DBCommand();
                    command.CommandText = "DELETE FROM GroupLink WHERE Measurement = @Measurement AND GroupID = @GroupID";
                    command.AddParameter("@Measurement", measurement.Id);
                    command.AddParameter("@GroupID", group.Id);

                    measurement.Groups.Remove(group);
                    conn.Execute(command);
                }
            } catch(DBException) {

            } finally {
                conn.Close();
                conn.Dispose();
            }
        }
        /// <summary>
        /// Expands the tree by path.
        ///
        /// Start from root and drill down expanding each item along the way.
        /// This needs to be called after loading subtrees because of RadTreeViews need to have a container for expansion
        /// </summary>
        /// <param name="tree">The tree.</param>
        /// <param name="path">The path.</param>
        private void ExpandTreeByPath(RadTreeView tree, string path)
        {
            // Recursion expands ancestors first: with separator /, path A/B/C expands A, then A/B,
            // then A/B/C, so each level has a container before the next is expanded.
            if (path.Contains(tree.PathSeparator)){
                int lastSepIndex = path.LastIndexOf(tree.PathSeparator);
                string subPath = path.Substring(0, lastSepIndex);
                //drill down
                ExpandTreeByPath(tree, subPath);
            }
            
            //expand cur path
            tree.ExpandItemByPath(path);
        }

        /// <summary>
        /// For each deleted measurement, closes the first tab whose Header is that same object;
        /// Header is typed object, so == compares references.
        /// </summary>
        private void CloseDeletedMeasurement(GoldfishMeasurement[] measurements) {
            foreach(GoldfishMeasurement measurement in measurements) {
                foreach(TabItem tabItem in this.tabControl.Items) {
                    if(tabItem is ClosableTabItem && tabItem.Header == measurement) {
                        ((ClosableTabItem)tabItem).Close();
                        // Breaking right after the close leaves the loop before tabControl.Items
                        // can change under it.
                        break;
                    }
                }
            }
        }

        #endregion
        
        #region Update Stuff

        /// <summary>
        /// Raised by an instrument that wants a firmware update: refuses with a warning while more
        /// than one instrument is connected, otherwise shows the update dialog when a firmware file
        /// is available.
        /// </summary>
        private void item_UpdateFirmware(object sender, EventArgs e) {
            if(core.ConnectedInstrumentsList.Length > 1) {
                System.Windows.Forms.MessageBox.Show(Languages.Language.DisconnectOtherDuringUpdate, "AnalyzerPlus", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            bool isfilepresent;
            UpdateFirmware uf = new UpdateFirmware(core, (SLM)sender, out isfilepresent);
            if (isfilepresent == true){
                uf.ShowDialog();
            }
        }

        /// <summary>
        /// Rounds a value for display, e.g. 85.456 gives 85.46 with two places or 85.5 with one;
        /// Math.Round rounds exact midpoints to even.
        /// </summary>
        public float ShowDecimalPlaces(float number) {
            if(Show2DecimalPlaces) {
                return (float)Math.Round(number, 2);
            }
            return (float)Math.Round(number, 1);
        }
        #endregion

        #region AnalyzerPlus decimal to 1/2 DP

        /// <summary>
        /// Persisted as True or False text by Window_Closing and read back by LoadPreviousState.
        /// </summary>
        public bool Show2DecimalPlaces
        {
            get { return this.show2decimalplaces; }
            set { this.show2decimalplaces = value; }
        }

        #endregion

        private void mnuCalculator_Click(object sender, RoutedEventArgs e)
        {

            // The casts assume the selected tab is a ClosableTabItem holding a MeasurementControl,
            // whose measurement the calculator is opened for.
            Calculator calculator = new Calculator(core, ((MeasurementControl)((ClosableTabItem)tabControl.SelectedItem).Content).Measurement);
            calculator.Owner = Application.Current.MainWindow;
            calculator.ShowInTaskbar = false;
            calculator.ShowDialog();

        }

        private void mnuRecycleBin_Click(object sender, RoutedEventArgs e)
        {
            this.showRecycleBin();
        }

        /// <summary>
        /// Shows the deleted-measurements list modally, then sets the bin icon to full or empty
        /// from what the core still holds as deleted.
        /// </summary>
        private void showRecycleBin()
        {
            DeletedList deletedList = new DeletedList(core, this);
            deletedList.Owner = Application.Current.MainWindow;
            deletedList.ShowInTaskbar = false;
            deletedList.ShowDialog();

            //Change the recycle bin icon depending whether anything is in it
            if (core.GetDeletedMeasurements().Length != 0)
            {
                this.imgRecycleBin.Source = new BitmapImage(new Uri(ImageManager.GetPath("recycle_bin_full")));
            }
            else
            {
                this.imgRecycleBin.Source = new BitmapImage(new Uri(ImageManager.GetPath("recycle_bin")));
            }
        }

        private void treeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Pauses audio in each measurement tab, other than the selected one, whose AudioPlayBack
        /// is set, so playback stops once its tab is left.
        /// </summary>
        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            object childMC = e.Source;
            foreach (ClosableTabItem item in this.tabControl.Items)
            {
                if (item.Content is MeasurementControl)
                {
                    if (tabControl.SelectedItem != item)
                    {
                        MeasurementControl child = (MeasurementControl)item.Content;
                        if (child.AudioPlayBack != null) //If the child is playing
                        {
                            child.PauseAudio(); //Pause the Audio

                        }


                    }

                }
            }
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void mnuHelp_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnRecycleBin_Click(object sender, RoutedEventArgs e)
        {
            this.showRecycleBin();
        }

        /// <summary>
        /// Builds a fresh tooltip on each mouse move and picks its text from toolTipTextChange,
        /// which the closing handler flips, so successive hovers alternate between the drag hint
        /// and the click hint.
        /// </summary>
        private void btnRecycleBin_MouseMove(object sender, MouseEventArgs e)
        {
            
            ToolTip toolTip = new ToolTip();
           
            this.btnRecycleBin.ToolTip = toolTip;
            if (this.toolTipTextChange == true)
            {
                toolTip.Content = "Drag measurements here to" + System.Environment.NewLine + "add them to recycle bin";
            }
            else
            {
                toolTip.Content = "Click to open recycle bin";
            }
            this.btnRecycleBin.ToolTip = toolTip;
        }

        private void btnRecycleBin_ToolTipClosing(object sender, ToolTipEventArgs e)
        {
            this.toolTipTextChange = !toolTipTextChange;
        }

        private void gridMain_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // While the tutorial runs, marking the preview event handled stops mouse presses
            // reaching controls inside gridMain; the tooltip adorners sit in the adorner layer
            // outside gridMain, so their buttons still get clicks.
            if (this.gridClickable == false)
            {
                e.Handled = true;
            }
        }

        private void gridMain_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.gridClickable == false)
            {
                e.Handled = true;
            }
        }

        private void gridMain_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.gridClickable == false)
            {
                e.Handled = true;
            }
        }

        private void gridMain_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (this.gridClickable == false)
            {
                e.Handled = true;
            }
        }


        /// <summary>
        /// Checks for updates.
        /// </summary>
        /// <returns>True if the user wants to install the updated version</returns>
        public static bool CheckForUpdates() {
            // Sends a HEAD request for the version file, downloads it into an Updates folder under
            // the user's application data, parses its text as a Version and compares it with the
            // executing assembly's version. Returns true only when the remote version is newer and
            // the user answers Yes; network errors and other exceptions are logged and give false.
            try {
                string remotePath = UpdateChecker.ServerAddress + "AnaylzerPlusVersion.pi";
                string localDir = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Example Acoustics"), "Updates");
                string localInstallerName = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Example Acoustics"), "Updates"), "AnalyzerPlusInstaller.exe");
                string localFilePath = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Example Acoustics"), "Updates"), "VersionCheckFile.PI");
                // CreateDirectory also creates any missing parent folders of the Updates path.
                if(!Directory.Exists(localDir)) {
                    Directory.CreateDirectory(localDir);
                }

                //Check the server can be found/responds
                try {
                    WebRequest request = WebRequest.Create(remotePath);
                    // HEAD checks that the server answers without transferring the file; a
                    // WebException, including one for an error status, ends the check with false.
                    request.Method = "HEAD";
                    WebResponse responce = request.GetResponse();
                    responce.Close();
                }catch (System.Net.WebException e) {
                    ErrorLogger.Exception(e);
                    return false;
                }


                //Download the file
                try {
                using (WebClient ftpClient = new WebClient()) {
                    ftpClient.DownloadFile(remotePath, localFilePath);
                }
                }catch(System.Net.WebException e) {
                    ErrorLogger.Exception(e);
                    return false;
                }



                Version apVer;
                string hedder = File.ReadAllText(localFilePath);
                // Version compares component by component, so a remote minor number of 10 is newer
                // than a current 9 even though it would sort lower as text; text that does not
                // parse skips the prompt and the method returns false.
                if(Version.TryParse(hedder, out apVer)) {
                    Version current = Assembly.GetExecutingAssembly().GetName().Version;

                    if(apVer > current) {
                        MessageBoxResult update = System.Windows.MessageBox.Show(Languages.Language.UpdateAvailble, Languages.Language.Update, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if(update == MessageBoxResult.Yes) {
                            return true;
                        }
                    }
                }
            } catch(Exception e) {
                ErrorLogger.Exception(e);
            }

            return false;
        }

        private void mnuCheckForUpdates_Click(object sender, RoutedEventArgs e) {
            // Installation will delete *.exe.config and Toolkits, so need to close...
            if(Main.CheckForUpdates()) {
                // If the user accepts, the main window hides and the installer download dialog
                // runs modally on the UI thread.
                this.Dispatcher.Invoke(new Action(delegate() {
                    this.Hide();
                    new Analyzer.DownloadInstaller().ShowDialog();
                }));
            }
        }

        /// <summary>
        /// Runs before the first use of Main and fixes LINK_PATH as the core's main path, then
        /// Links, then a directory separator.
        /// </summary>
        static Main() {
            string str = GoldfishCore.MAIN_PATH;
            string str2 = "Links";
            LINK_PATH = str + str2 + Path.DirectorySeparatorChar;
        }
    }
}
