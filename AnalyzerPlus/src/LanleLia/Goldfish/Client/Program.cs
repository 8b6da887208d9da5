/*
 * Starts the client as a single instance, starts the error logger, shows a splash screen and then
 * runs the WPF application. Before any window exists, Main registers class-level routed-event
 * handlers. Through them, window loads and unloads and clicks, checks, selections and text input
 * on named controls become verbose log entries, each labelled with a context found by walking up
 * the element tree. Window loads and unloads also write +1 and -1 samples to two running-sum event
 * metrics, one overall and one per window. Exceptions that escape the application's run loop are
 * logged and shown in an error report dialog.
 */
using System;
using System.Windows;


namespace LanleLia.Goldfish.Client
{
    class Program
    {
        [System.Runtime.InteropServices.DllImport("Kernel32")]
        static extern bool AllocConsole();
        [System.Runtime.InteropServices.DllImport("Kernel32")]
        static extern bool AttachConsole(int pid);

        /// <summary>
        /// WPF needs the UI thread to be a single-threaded apartment; without this attribute,
        /// creating the splash screen or any window would throw.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            bool isnew;

            // Requests initial ownership of a machine-wide named mutex. isnew is false when
            // another process already created it, and then this process exits with code 0 before
            // doing anything else.
            System.Threading.Mutex mutex = new System.Threading.Mutex(true, "Acme_AnalyzerPlus_Running", out isnew);
            if (!isnew) {
                System.Environment.Exit(0);
            }


            // The logger is started before the first log call below and before any of the handlers
            // registered here can log.
            ErrorReporter.ErrorLogger.Start("AnalyzerPlus", "Application");
            ErrorReporter.ErrorLogger.Information("Loading", "Starting AnalyzerPlus", "Starting from program files");

            // A missing splash image or any other failure here is swallowed, so startup continues
            // without a splash. Show(true) lets WPF close the splash by itself once the
            // application has loaded.
            try {
                SplashScreen splash = new SplashScreen(Squid.Resources.ImageManager.GetPath("splash"));
                splash.Show(true);
            } catch (Exception) {
            }


            // The mutex must stay reachable for the whole run: if it were collected and its handle
            // closed, a second instance could start. It is also handed to the App below, which
            // keeps it referenced while Run executes.
            GC.KeepAlive(mutex);

            // Class handlers apply to every instance of the type and its subclasses, so
            // registering them here, before any window is created, covers all windows. The open
            // and close metrics rely on Loaded and Unloaded arriving in pairs.
            System.Windows.EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
            System.Windows.EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.UnloadedEvent, new RoutedEventHandler(OnWindowClosed));

            System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Button), System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnButtonClicked));
            // CheckBox derives from ToggleButton, so a check box click reaches this handler as
            // well as the Checked or Unchecked handler below.
            System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Primitives.ToggleButton), System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnToggleButtonClicked));
            System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.MenuItem), System.Windows.Controls.MenuItem.ClickEvent, new RoutedEventHandler(OnMenuItemClicked));

            System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.CheckBox), System.Windows.Controls.Primitives.ToggleButton.CheckedEvent, new RoutedEventHandler(OnCheckBoxChecked));
            System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.CheckBox), System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent, new RoutedEventHandler(OnCheckBoxUnchecked));
            // Selected is raised by the chosen item and bubbles to its ComboBox, whose class
            // handler gets the ComboBox as sender; for TabItem it fires on the tab being selected.
            System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ComboBox), System.Windows.Controls.Primitives.Selector.SelectedEvent, new RoutedEventHandler(OnComboxBoxSelected));
            System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TabItem), System.Windows.Controls.Primitives.Selector.SelectedEvent, new RoutedEventHandler(OnTabControlSelected));

            System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TextBox), UIElement.TextInputEvent, new RoutedEventHandler(OnTextBoxTextInput));

            // The App gets the mutex so the single-instance lock lives as long as the application;
            // InitializeComponent must run before Run to load the application's markup.
            App app = new App();
            app.mutex = mutex;
            app.InitializeComponent();
            // Run blocks until the application shuts down. An exception escaping it is logged
            // first and then shown modally, after which Main returns.
            try {
                app.Run();
            } catch (Exception ex) {
                ErrorReporter.ErrorLogger.Exception(ex);
                new ErrorReporter.ErrorReport().ShowDialog();
            }
        }

        /// <summary>
        /// Logs the loaded window, then adds one to both the overall open-window counter and this
        /// window's own counter.
        /// </summary>
        private static void OnWindowLoaded(object sender, RoutedEventArgs e) {
            ErrorReporter.ErrorLogger.Verbose("App.WindowLoaded", "Window Loaded", sender.ToString());
            RecordWindowOpened();
            RecordWindowInstanceOpen(sender);
        }

        private static void OnWindowClosed(object sender, RoutedEventArgs e) {
            ErrorReporter.ErrorLogger.Verbose("App.WindowClosed", "Window Closed", sender.ToString());
            RecordWindowClosed();
            RecordWindowInstanceClosed(sender);
        }

        /// <summary>
        /// Looks up the metric definition by its three names and, on first use, creates and
        /// registers it with one int value summarized as a running sum; Register takes def by ref
        /// so it can hand back the registered definition. The sample goes to the default instance
        /// (null name) with value 1. RecordWindowClosed writes -1 to the same metric, so the sum is
        /// the count of open windows: open two, close one gives 1 + 1 - 1 = 1.
        /// </summary>
        private static void RecordWindowOpened() {
            Gibraltar.Agent.Metrics.EventMetricDefinition def = null;
            if (!Gibraltar.Agent.Metrics.EventMetricDefinition.TryGetValue("AnalyzerPlus", "Windows", "Open", out def)) {
                def = new Gibraltar.Agent.Metrics.EventMetricDefinition("AnalyzerPlus", "Windows", "Open");
                def.AddValue("window", typeof(int), Gibraltar.Agent.Metrics.SummaryFunction.RunningSum, "Windows", "Windows Open.", "Total Number of Windows Opened.");
                Gibraltar.Agent.Metrics.EventMetricDefinition.Register(ref def);
            }

            Gibraltar.Agent.Metrics.EventMetricSample sample = Gibraltar.Agent.Metrics.EventMetric.Register(def, null).CreateSample();
            sample.SetValue("window", 1);
            sample.Write();
        }

        /// <summary>
        /// Same pattern as RecordWindowOpened with a separate definition, but the metric instance
        /// is named by sender.ToString(). Windows whose ToString text is equal therefore share one
        /// count.
        /// </summary>
        private static void RecordWindowInstanceOpen(Object sender) {
            Gibraltar.Agent.Metrics.EventMetricDefinition def = null;
            if (!Gibraltar.Agent.Metrics.EventMetricDefinition.TryGetValue("AnalyzerPlus", "Windows", "Instance Count", out def)) {
                def = new Gibraltar.Agent.Metrics.EventMetricDefinition("AnalyzerPlus", "Windows", "Instance Count");
                def.AddValue("count", typeof(int), Gibraltar.Agent.Metrics.SummaryFunction.RunningSum, "No. Times Opened", "", "");
                Gibraltar.Agent.Metrics.EventMetricDefinition.Register(ref def);
            }

            Gibraltar.Agent.Metrics.EventMetricSample sample = Gibraltar.Agent.Metrics.EventMetric.Register(def, sender.ToString()).CreateSample();
            sample.SetValue("count", 1);
            sample.Write();
        }

        /// <summary>
        /// Mirror of RecordWindowOpened writing -1. Whichever of the two runs first registers the
        /// definition, so both must keep identical names, value name, type and summary function.
        /// </summary>
        private static void RecordWindowClosed() {
            Gibraltar.Agent.Metrics.EventMetricDefinition def = null;
            if (!Gibraltar.Agent.Metrics.EventMetricDefinition.TryGetValue("AnalyzerPlus", "Windows", "Open", out def)) {
                def = new Gibraltar.Agent.Metrics.EventMetricDefinition("AnalyzerPlus", "Windows", "Open");
                def.AddValue("window", typeof(int), Gibraltar.Agent.Metrics.SummaryFunction.RunningSum, "Windows", "Windows Open.", "Total Number of Windows Opened.");
                Gibraltar.Agent.Metrics.EventMetricDefinition.Register(ref def);
            }

            Gibraltar.Agent.Metrics.EventMetricSample sample = Gibraltar.Agent.Metrics.EventMetric.Register(def, null).CreateSample();
            sample.SetValue("window", -1);
            sample.Write();
        }

        /// <summary>
        /// Mirror of RecordWindowInstanceOpen writing -1 to the instance named by the same sender
        /// text, so a window that opens and closes nets zero on its instance.
        /// </summary>
        private static void RecordWindowInstanceClosed(Object sender) {
            Gibraltar.Agent.Metrics.EventMetricDefinition def = null;
            if (!Gibraltar.Agent.Metrics.EventMetricDefinition.TryGetValue("AnalyzerPlus", "Windows", "Instance Count", out def)) {
                def = new Gibraltar.Agent.Metrics.EventMetricDefinition("AnalyzerPlus", "Windows", "Instance Count");
                def.AddValue("count", typeof(int), Gibraltar.Agent.Metrics.SummaryFunction.RunningSum, "No. Times Opened", "", "");
                Gibraltar.Agent.Metrics.EventMetricDefinition.Register(ref def);
            }

            Gibraltar.Agent.Metrics.EventMetricSample sample = Gibraltar.Agent.Metrics.EventMetric.Register(def, sender.ToString()).CreateSample();
            sample.SetValue("count", -1);
            sample.Write();
        }

        /// <summary>
        /// Only buttons with a non-empty Name are logged. When GetParentName finds a context it is
        /// prefixed to the name; otherwise the name is logged alone.
        /// </summary>
        private static void OnButtonClicked(object sender, RoutedEventArgs e) {
            if (sender is System.Windows.Controls.Button) {
                System.Windows.Controls.Button button = (System.Windows.Controls.Button)sender;
                if (button.Name != null && !button.Name.Equals("")) {
                    String cn = GetParentName(button);
                    if (cn == null) {
                        ErrorReporter.ErrorLogger.Verbose("App.ButtonClicked", "Button Clicked", button.Name);
                    } else {
                        ErrorReporter.ErrorLogger.Verbose("App.ButtonClicked", "Button Clicked", cn + " " + button.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Same as OnButtonClicked for toggle buttons; this also receives clicks on check boxes and
        /// other ToggleButton subclasses.
        /// </summary>
        private static void OnToggleButtonClicked(object sender, RoutedEventArgs e) {
            if (sender is System.Windows.Controls.Primitives.ToggleButton) {
                System.Windows.Controls.Primitives.ToggleButton button = (System.Windows.Controls.Primitives.ToggleButton)sender;
                if (button.Name != null && !button.Name.Equals("")) {
                    String cn = GetParentName(button);
                    if (cn == null) {
                        ErrorReporter.ErrorLogger.Verbose("App.ToggleButtonClicked", "Toggle Button Clicked", button.Name);
                    } else {
                        ErrorReporter.ErrorLogger.Verbose("App.ToggleButtonClicked", "Toggle Button Clicked", cn + " " + button.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Same logging pattern for named menu items, with the context again taken from
        /// GetParentName.
        /// </summary>
        private static void OnMenuItemClicked(object sender, RoutedEventArgs e) {
            if (sender is System.Windows.Controls.MenuItem) {
                System.Windows.Controls.MenuItem mi = (System.Windows.Controls.MenuItem)sender;
                if (mi.Name != null && !mi.Name.Equals("")) {
                    String cn = GetParentName(mi);
                    if (cn == null) {
                        ErrorReporter.ErrorLogger.Verbose("App.MenuItemClicked", "Menu Item Clicked", mi.Name);
                    } else {
                        ErrorReporter.ErrorLogger.Verbose("App.MenuItemClicked", "Menu Item Clicked", cn + " " + mi.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the click handlers, the context here is the nearest enclosing Window. The walk
        /// starts at the logical Parent and then follows visual parents, so a check box with no
        /// logical Parent, or no Window above it, is logged by name alone. The control name goes in
        /// the second argument and the fixed text in the third, the reverse of the click handlers.
        /// </summary>
        private static void OnCheckBoxChecked(object sender, RoutedEventArgs e) {
            if (sender is System.Windows.Controls.CheckBox) {
                System.Windows.Controls.CheckBox cb = (System.Windows.Controls.CheckBox)sender;
                if (cb.Name != null && !cb.Name.Equals("")) {
                    System.Windows.DependencyObject root = cb.Parent;
                    while (!(root is Window) && root != null) { root = System.Windows.Media.VisualTreeHelper.GetParent(root); }
                    if (root == null) {
                        ErrorReporter.ErrorLogger.Verbose("App.CheckBoxChecked", cb.Name, "Check Box Checked.");
                    } else {
                        ErrorReporter.ErrorLogger.Verbose("App.CheckBoxChecked", root.ToString() + " " + cb.Name, "Check Box Checked.");
                    }
                }
            }
        }

        /// <summary>
        /// Same walk and logging as OnCheckBoxChecked, for unchecking.
        /// </summary>
        private static void OnCheckBoxUnchecked(object sender, RoutedEventArgs e) {
            if (sender is System.Windows.Controls.CheckBox) {
                System.Windows.Controls.CheckBox cb = (System.Windows.Controls.CheckBox)sender;
                if (cb.Name != null && !cb.Name.Equals("")) {
                    System.Windows.DependencyObject root = cb.Parent;
                    while (!(root is Window) && root != null) { root = System.Windows.Media.VisualTreeHelper.GetParent(root); }
                    if (root == null) {
                        ErrorReporter.ErrorLogger.Verbose("App.CheckBoxUnchecked", cb.Name, "Check Box Unchecked.");
                    } else {
                        ErrorReporter.ErrorLogger.Verbose("App.CheckBoxUnchecked", root.ToString() + " " + cb.Name, "Check Box Unchecked.");
                    }
                }
            }
        }

        /// <summary>
        /// Same nearest-Window walk as the check box handlers; it logs that a selection happened,
        /// not which item was chosen.
        /// </summary>
        private static void OnComboxBoxSelected(object sender, RoutedEventArgs e) {
            if (sender is System.Windows.Controls.ComboBox) {
                System.Windows.Controls.ComboBox cb = (System.Windows.Controls.ComboBox)sender;
                if (cb.Name != null && !cb.Name.Equals("")) {
                    System.Windows.DependencyObject root = cb.Parent;
                    while (!(root is Window) && root != null) { root = System.Windows.Media.VisualTreeHelper.GetParent(root); }
                    if (root == null) {
                        ErrorReporter.ErrorLogger.Verbose("App.ComboxBoxSelected", cb.Name, "Combo Box Selected.");
                    } else {
                        ErrorReporter.ErrorLogger.Verbose("App.ComboxBoxSelected", root.ToString() + " " + cb.Name, "Combo Box Selected.");
                    }
                }
            }
        }

        /// <summary>
        /// The search starts at the tab's parent, so this tab's own name is never taken as the
        /// group name. A tab nested in another TabItem under a MeasurementControl reports the outer
        /// tab.
        /// </summary>
        private static void OnTabControlSelected(object sender, RoutedEventArgs e) {
            if (sender is System.Windows.Controls.TabItem) {
                System.Windows.Controls.TabItem tab = (System.Windows.Controls.TabItem)sender;
                if (tab.Name != null && !tab.Name.Equals("")) {
                    String cn = GetParentName(tab);
                    if (cn == null) {
                        ErrorReporter.ErrorLogger.Verbose("App.TabItemSelected", "Tab Selected", tab.Name);
                    } else {
                        ErrorReporter.ErrorLogger.Verbose("App.TabItemSelected", "Tab Selected", cn + " " + tab.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Logs one entry per text input event on a named text box, recording only the box name and
        /// its Window, never the text itself.
        /// </summary>
        private static void OnTextBoxTextInput(object sender, RoutedEventArgs e) {
            if (sender is System.Windows.Controls.TextBox) {
                System.Windows.Controls.TextBox tb = (System.Windows.Controls.TextBox)sender;
                if (tb.Name != null && !tb.Name.Equals("")) {
                    System.Windows.DependencyObject root = tb.Parent;
                    while (!(root is Window) && root != null) { root = System.Windows.Media.VisualTreeHelper.GetParent(root); }
                    if (root == null) {
                        ErrorReporter.ErrorLogger.Verbose("App.TextBoxTextInput", tb.Name, "Text Input.");
                    } else {
                        ErrorReporter.ErrorLogger.Verbose("App.TextBoxTextInput", root.ToString() + " " + tb.Name, "Text Input.");
                    }
                }
            }
        }

        /// <summary>
        /// Climbs logical parents while the current element is a FrameworkElement and returns the
        /// first context it reaches. A Window or Page gives its ToString text, a GroupControl gives
        /// "Group(x)", and a MeasurementControl gives "Measurement(x)" followed by the name of the
        /// last TabItem passed, if any. For a button in tab "Settings" inside a MeasurementControl
        /// whose Measurement is M, the result is "Measurement(M) Settings". It returns null if the
        /// chain ends first or reaches an element that is not a FrameworkElement.
        /// </summary>
        private static String GetParentName(System.Windows.DependencyObject item) {
            String GroupName = null;
            while ((item != null) && (item is System.Windows.FrameworkElement)) {
                item = ((System.Windows.FrameworkElement)item).Parent;
                if (item is Window) {
                    return item.ToString();
                } else if (item is System.Windows.Controls.Page) {
                    return item.ToString();
                } else if (item is System.Windows.Controls.TabItem) {
                    // Each TabItem passed overwrites the name, so with nested tabs the one nearest
                    // the MeasurementControl wins; the GroupControl branch ignores it.
                    GroupName = ((System.Windows.Controls.TabItem)item).Name;
                } else if (item is MeasurementControl) {
                    if (GroupName != null) {
                        return "Measurement(" + ((MeasurementControl)item).Measurement + ") " + GroupName;
                    }
                    return "Measurement(" + ((MeasurementControl)item).Measurement + ")";
                } else if (item is GroupControl) {
                    return "Group(" + ((GroupControl)item).Group + ")";
                }
            }
            return null;
        }
    }
}
