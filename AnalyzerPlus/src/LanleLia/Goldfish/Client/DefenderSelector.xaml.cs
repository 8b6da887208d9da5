/*
 * Lets the user pick a hearing defender for one measurement and see how it changes the measured
 * octave-band levels. Load must run before anything else: it stores the core, measurement and
 * owning control, fetches the defender list, and builds the shared `measured` result from the
 * measurement's stored band levels. Every recalculation, the chart and the results grid read that
 * `measured` result. Choosing a row writes the choice back to the measurement; Close then persists
 * it to the main database before Dispose clears the fields. Adding, editing, deleting and
 * favouriting defenders go through the settings database, and the list is usually recalculated and
 * rebound afterwards.
 */
using System;
using System.Collections.Generic;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Database;
using System.Windows.Controls;
using LanleLia.GUI;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using System.Windows;
using LanleLia.Squid.Languages;

namespace LanleLia.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for DefenderSelector.xaml
	/// </summary>
	public partial class DefenderSelector : UserControl, IDisposable
	{
		/// <summary>
		/// Backing list for lstDefenders; add and delete change it in place and then call Rebind so
		/// the grid shows the change.
		/// </summary>
		private List<HearingDefender> defenders;
		private GoldfishCore core;
		private GoldfishMeasurement measurement;
		/// <summary>
		/// Measured levels for the ten octave bands, built in Load; used by every assumed-level
		/// calculation and by the chart.
		/// </summary>
		private DefenderResult measured;
        private MeasurementControl measControl;

        /// <summary>
        /// Gets the selected hearing defender.
        /// </summary>
        /// <value>The selected defender.</value>
        public HearingDefender SelectedDefender
        {
            get
            {
                // The `as` cast yields null when nothing is selected or the item is not a
                // HearingDefender.
                return lstDefenders.SelectedItem as HearingDefender;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [+4 db].
        /// </summary>
        /// <value><c>true</c> if [+4 db]; otherwise, <c>false</c>.</value>
	    public bool Plus4dB
	    {
	        get 
	        {
	            // IsChecked is a nullable bool, so the indeterminate state (null) is treated as
	            // unchecked.
	            if(chkPlus4.IsChecked != null) 
                    return (bool)chkPlus4.IsChecked;

	            return false;
	        }
	    }

        /// <summary>
        /// Initializes a new instance of the <see cref="DefenderSelector"/> class.
        /// </summary>
		public DefenderSelector()
		{
			// Column headers below are set by index, so the XAML grids must define at least seven
			// defender columns and one result column; column 0 of lstDefenders is left as declared
			// in XAML.
			InitializeComponent();

			//List
            ((Telerik.Windows.Controls.GridViewColumn)lstDefenders.Columns[1]).Header = LanleLia.Squid.Languages.Language.Manufacturer;
            ((Telerik.Windows.Controls.GridViewColumn)lstDefenders.Columns[2]).Header = LanleLia.Squid.Languages.Language.Product;
            ((Telerik.Windows.Controls.GridViewColumn)lstDefenders.Columns[3]).Header = LanleLia.Squid.Languages.Language.AssumedLevel;
            ((Telerik.Windows.Controls.GridViewColumn)lstDefenders.Columns[4]).Header = LanleLia.Squid.Languages.Language.Type;
            ((Telerik.Windows.Controls.GridViewColumn)lstDefenders.Columns[5]).Header = LanleLia.Squid.Languages.Language.Approval;
            ((Telerik.Windows.Controls.GridViewColumn)lstDefenders.Columns[6]).Header = LanleLia.Squid.Languages.Language.Notes;
            //Attenuation list
            ((Telerik.Windows.Controls.GridViewColumn)lstDefenderResults.Columns[0]).Header = LanleLia.Squid.Languages.Language.Frequency_Hz;
			//filter settings etc
            chkPlus4.Content = LanleLia.Squid.Languages.Language.Add4dBToAssumedLevel;
            chkFilterLevel.Content = LanleLia.Squid.Languages.Language.FilterAssumedLevelAbove;
            label3.Header = LanleLia.Squid.Languages.Language.SetLevelAxisLimits;
            btnGenerateReport.Content = LanleLia.Squid.Languages.Language.QuickReport;
            btnGenerateReport.IsEnabled = false;
            //Export
            mnuExportGraph.Header = LanleLia.Squid.Languages.Language.ExportGraph;
            mnuExportCalc.Header = LanleLia.Squid.Languages.Language.ExportTable;
            menuListExport.Header = LanleLia.Squid.Languages.Language.ExportTable;
            //Menu items
            menuDefenderAdd.Header = LanleLia.Squid.Languages.Language.Add;
            menuDefenderEdit.Header = LanleLia.Squid.Languages.Language.Edit;
            menuDefenderListReport.Header = LanleLia.Squid.Languages.Language.AllDefendersReport;
            menuDefenderReport.Header = LanleLia.Squid.Languages.Language.SelectedDefenderReport;

			//Chart
			chartDefenders.DefaultView.ChartArea.AxisX.Title = LanleLia.Squid.Languages.Language.Frequency_Hz;
			chartDefenders.DefaultView.ChartArea.AxisY.Title = LanleLia.Squid.Languages.Language.Level_dB;
			chartDefenders.DefaultView.ChartArea.AxisY.DefaultLabelFormat = "0";
			chartDefenders.DefaultView.ChartArea.EnableAnimations = false;
			chartDefenders.DefaultView.ChartLegend.Visibility = System.Windows.Visibility.Collapsed;

			chartDefenders.AnimationSettings.ItemDelay = TimeSpan.FromSeconds(0);
			
			// Two stacked bar series share each band. The light blue one stacks "Resultant"
			// (measured minus defender result), and the dark one stacks "Diff" (the defender
			// result) on top. The bar therefore reaches the measured level: measured 85.0 and
			// result 20.0 give segments 65.0 and 20.0.
			Telerik.Windows.Controls.Charting.SeriesMapping sm = new Telerik.Windows.Controls.Charting.SeriesMapping();
			sm.SeriesDefinition = new Telerik.Windows.Controls.Charting.StackedBarSeriesDefinition();
			((Telerik.Windows.Controls.Charting.BarSeriesDefinition)sm.SeriesDefinition).LabelSettings.LabelDisplayMode = Telerik.Windows.Controls.Charting.LabelDisplayMode.MidPoint;
			sm.SeriesDefinition.Appearance.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightBlue);
			sm.SeriesDefinition.Appearance.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightBlue);
			sm.SeriesDefinition.ItemLabelFormat = "0.0";
			Telerik.Windows.Controls.Charting.ItemMapping im = new Telerik.Windows.Controls.Charting.ItemMapping();
			im.DataPointMember = Telerik.Windows.Controls.Charting.DataPointMember.YValue;
			im.FieldName = "Resultant";
			sm.ItemMappings.Add(im);
			chartDefenders.SeriesMappings.Add(sm);

			sm = new Telerik.Windows.Controls.Charting.SeriesMapping();
			sm.SeriesDefinition = new Telerik.Windows.Controls.Charting.StackedBarSeriesDefinition();
			((Telerik.Windows.Controls.Charting.BarSeriesDefinition)sm.SeriesDefinition).LabelSettings.LabelDisplayMode = Telerik.Windows.Controls.Charting.LabelDisplayMode.MidPoint;
			sm.SeriesDefinition.Appearance.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 32, 48, 96));
			sm.SeriesDefinition.Appearance.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 32, 48, 96));
			sm.SeriesDefinition.ItemLabelFormat = "0.0";
			sm.SeriesDefinition.SeriesItemLabelStyle = Resources["SeriesItemLabelStyle"] as System.Windows.Style;
			im = new Telerik.Windows.Controls.Charting.ItemMapping();
			im.DataPointMember = Telerik.Windows.Controls.Charting.DataPointMember.YValue;
			im.FieldName = "Diff";
			sm.ItemMappings.Add(im);
			// The dark series takes its item label from the "Measured" field, not from its Y
			// value.
			im = new Telerik.Windows.Controls.Charting.ItemMapping();
			im.DataPointMember = Telerik.Windows.Controls.Charting.DataPointMember.YLabel;
			im.FieldName = "Measured";
			sm.ItemMappings.Add(im);
			chartDefenders.SeriesMappings.Add(sm);
            chartDefenders.Background = System.Windows.Media.Brushes.White;

			//Add tagged parent tabitem changed event
            TabControl tab = this.Parent as TabControl;
            if(tab != null) 
            {
               tab = tab.Parent as TabControl;
                if(tab != null) 
                   tab.SelectionChanged += new SelectionChangedEventHandler(parent_SelectionChanged);
            }
		}

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Reads measurement, so Load has to run before the control is loaded or this throws;
            // it restores the defender stored in the measurement as the grid selection.
            lstDefenders.SelectedItem = measurement.SelectedDefender;

            if(measurement.SelectedDefender != null)
            {
                lstDefenders.ScrollIntoView(measurement.SelectedDefender);
            }
        }

        /// <summary>
        /// Loads the defender control.
        /// </summary>
        /// <param name="core">The core.</param>
        /// <param name="measurement">The measurement.</param>
        /// <param name="measControl">The measurement control.</param>
		public void Load(GoldfishCore core, GoldfishMeasurement measurement, MeasurementControl measControl)
		{
            this.measControl = measControl;
            this.core = core;
            this.measurement = measurement;
            // LoadDefender receives the fresh list, presumably so the measurement can match its
            // stored defender against these instances before the grid binds to them.
            defenders = core.LoadHearingDefenders();
            measurement.LoadDefender(defenders);

            lstDefenders.ItemsSource = defenders;

            List<float> measured_dB = new List<float>();

            // Bands missing from the measurement details become 0. The constructor call below
            // indexes 0 to 9, so the storage band list must yield at least ten keys.
            foreach(string key in GoldfishMeasurement.GetOctaveBands_Storage())
            {
                if(measurement.Detail.ContainsKey(key))
                {
                    measured_dB.Add(ValueHelper.ToSingle(measurement.Detail[key]));
                }
                else
                {
                    measured_dB.Add(0);
                }
            }

            measured = new DefenderResult(LanleLia.Squid.Languages.Language.Measured, measured_dB[0], measured_dB[1], measured_dB[2], measured_dB[3], measured_dB[4], measured_dB[5], measured_dB[6], measured_dB[7], measured_dB[8], measured_dB[9]);

            // Axis maximum is the highest measured level, or 10 if none is higher, rounded down to
            // tens plus 10: a peak of 87.3 gives 80 + 10 = 90, a peak of exactly 90 gives 100, and
            // all levels below 10 give 20.
            float max = 10;

            foreach(float f in measured_dB)
            {
                if(f > max) max = f;
            }

            max = (int)(max/10)*10+10;

            txtAxisMax.Text = max.ToString();


            // The first calculation always leaves out the +4 dB option; later recalculations pass
            // the checkbox state.
            GoldfishCore.CalculateAssumedLevels(defenders, measured, false);

            // Ascending sort on AssumedLevel; the values must be computed first (line above) so
            // the initial order is meaningful.
            SortDescriptor sd = new SortDescriptor();
            sd.Member = "AssumedLevel";
            sd.SortDirection = System.ComponentModel.ListSortDirection.Ascending;
            lstDefenders.SortDescriptors.Add(sd);

            // Register the listener with the parent tab item.
            TabItem tab = this.measControl.Parent as TabItem;
            if(tab != null) tab.AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new SelectionChangedEventHandler(parent_SelectionChanged));
		}

        /// <summary>
        /// Recomputes assumed levels using the current +4 dB state and rebinds, so sorting and
        /// filtering see the new values.
        /// </summary>
        private void parent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GoldfishCore.CalculateAssumedLevels(defenders, measured, Plus4dB);
            lstDefenders.Rebind();
        }

		private void lstDefenders_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
		{
            if (lstDefenders.SelectedItem != null && lstDefenders.SelectedItem is HearingDefender)
            {
                HearingDefender d = (HearingDefender)lstDefenders.SelectedItem;
                // Stores the choice on the measurement, which UserControl_Loaded restores and
                // Close persists.
                measurement.SelectedDefender = d;
                DefenderResult realResult = d.GetResult(measured);

                // Results grid rows, in order: measured levels, the A-weighting row from the core,
                // the defender's protection values, and the defender's result for these
                // measurements.
                lstDefenderResults.Items.Clear();
                lstDefenderResults.Items.Add(measured);
                lstDefenderResults.Items.Add(GoldfishCore.A_WEIGHTING);
                lstDefenderResults.Items.Add(d.Protection);
                lstDefenderResults.Items.Add(realResult);

                // One entry per octave band, from 31.5 Hz to 16 kHz, each value rounded to one
                // decimal; the order must match the tick labels added below.
                var data = new[]{
                                        new{Resultant = Math.Round(measured.f31 - realResult.f31,1), Diff = Math.Round(realResult.f31,1),Measured=measured.Freq31},
                                        new{Resultant = Math.Round(measured.f63 - realResult.f63,1), Diff = Math.Round(realResult.f63,1),Measured=measured.Freq63},
                                        new{Resultant = Math.Round(measured.f125 - realResult.f125,1), Diff = Math.Round(realResult.f125,1),Measured=measured.Freq125},
                                        new{Resultant = Math.Round(measured.f250 - realResult.f250,1), Diff = Math.Round(realResult.f250,1),Measured=measured.Freq250},
                                        new{Resultant = Math.Round(measured.f500 - realResult.f500,1), Diff = Math.Round(realResult.f500,1),Measured=measured.Freq500},
                                        new{Resultant = Math.Round(measured.f1 - realResult.f1,1), Diff = Math.Round(realResult.f1,1),Measured=measured.Freq1},
                                        new{Resultant = Math.Round(measured.f2 - realResult.f2,1), Diff = Math.Round(realResult.f2,1),Measured=measured.Freq2},
                                        new{Resultant = Math.Round(measured.f4 - realResult.f4,1), Diff = Math.Round(realResult.f4,1),Measured=measured.Freq4},
                                        new{Resultant = Math.Round(measured.f8 - realResult.f8,1), Diff = Math.Round(realResult.f8,1),Measured=measured.Freq8},
                                        new{Resultant = Math.Round(measured.f16 - realResult.f16,1), Diff = Math.Round(realResult.f16,1),Measured=measured.Freq16}
                                    };

                chartDefenders.ItemsSource = data;

                var ticks = chartDefenders.DefaultView.ChartArea.AxisX.TickPoints;
                ticks.Clear();
                ticks.Add(new Telerik.Windows.Controls.Charting.TickPoint() { Label = "31.5" });
                ticks.Add(new Telerik.Windows.Controls.Charting.TickPoint() { Label = "63" });
                ticks.Add(new Telerik.Windows.Controls.Charting.TickPoint() { Label = "125" });
                ticks.Add(new Telerik.Windows.Controls.Charting.TickPoint() { Label = "250" });
                ticks.Add(new Telerik.Windows.Controls.Charting.TickPoint() { Label = "500" });
                ticks.Add(new Telerik.Windows.Controls.Charting.TickPoint() { Label = "1k" });
                ticks.Add(new Telerik.Windows.Controls.Charting.TickPoint() { Label = "2k" });
                ticks.Add(new Telerik.Windows.Controls.Charting.TickPoint() { Label = "4k" });
                ticks.Add(new Telerik.Windows.Controls.Charting.TickPoint() { Label = "8k" });
                ticks.Add(new Telerik.Windows.Controls.Charting.TickPoint() { Label = "16k" });
                // Fixed Y range taken from the axis text boxes; a box that does not parse leaves
                // that limit at its previous value.
                chartDefenders.DefaultView.ChartArea.AxisY.AutoRange = false;
                double axisMax, axisMin;
                if (double.TryParse(txtAxisMax.Text, out axisMax))
                {
                    chartDefenders.DefaultView.ChartArea.AxisY.MaxValue = Math.Round(axisMax);
                }
                if (double.TryParse(txtAxisMin.Text, out axisMin))
                {
                    chartDefenders.DefaultView.ChartArea.AxisY.MinValue = Math.Round(axisMin);
                }
                chartDefenders.DefaultView.ChartArea.AxisY.Step = 20;
                // The quick report is only enabled while a HearingDefender is selected.
                btnGenerateReport.IsEnabled = true;
            }
            else
            {
                btnGenerateReport.IsEnabled = false;
            }
		}

        private void menuDefenderAdd_Click(object sender, RoutedEventArgs e)
        {
            Defenders defenders = new Defenders(core.SettingsDatabase);

            // Only a confirmed dialog adds the new defender to the list; the levels are
            // recalculated and rebound either way, so the new entry gets an AssumedLevel and sorts
            // into place.
            if (defenders.ShowDialog() == true)
            {
                this.defenders.Add(defenders.Defender);
            }

            GoldfishCore.CalculateAssumedLevels(this.defenders, measured, Plus4dB);
            lstDefenders.Rebind();
        }

        private void menuDefenderEdit_Click(object sender, RoutedEventArgs e)
        {
            if (lstDefenders.SelectedItem != null)
            {
                // The dialog edits the selected defender instance, so recalculating and rebinding
                // after it closes picks up any changed values.
                Defenders defenders = new Defenders((HearingDefender)lstDefenders.SelectedItem, core.SettingsDatabase);
                defenders.ShowDialog();
                GoldfishCore.CalculateAssumedLevels(this.defenders, measured, Plus4dB);
                lstDefenders.Rebind();
            }
        }

        private void menuDefenderDelete_Click(object sender, RoutedEventArgs e)
        {
            if (lstDefenders.SelectedItem != null)
            {
                // Removes the defender from the bound list and from the settings database. Assumed
                // levels are not recalculated, because the other entries are unchanged.
                this.defenders.Remove((HearingDefender)lstDefenders.SelectedItem);
                LanleLia.Goldfish.Client.Defenders.Delete((HearingDefender)lstDefenders.SelectedItem, core.SettingsDatabase);
                lstDefenders.Rebind();
            }
        }

        private void chkPlus4_Click(object sender, RoutedEventArgs e)
        {
            GoldfishCore.CalculateAssumedLevels(defenders, measured, Plus4dB);
            lstDefenders.Rebind();
        }

        /// <summary>
        /// Defaults are 0 to 140. Both values are parsed inside one try, so if the maximum fails
        /// the minimum is not parsed either. For example, max "abc" with min "20" gives 0 to 140,
        /// while max "120" with min "x" gives 0 to 120.
        /// </summary>
        private void txtAxis_LostFocus(object sender, RoutedEventArgs e)
        {
            double mmin = 0;
            double mmax = 140;

            try
            {
                mmax = Math.Round(double.Parse(txtAxisMax.Text));
                mmin = Math.Round(double.Parse(txtAxisMin.Text));
            }
            catch (FormatException) { }
            catch (OverflowException) { }

            chartDefenders.DefaultView.ChartArea.AxisY.AutoRange = false;
            chartDefenders.DefaultView.ChartArea.AxisY.MaxValue = mmax;
            chartDefenders.DefaultView.ChartArea.AxisY.MinValue = mmin;
            chartDefenders.DefaultView.ChartArea.AxisY.Step = 20;
        }

        private void chkFilterLevel_Click(object sender, RoutedEventArgs e)
        {
            // Any parse failure leaves 0, and a limit of 0 or below clears the filter instead of
            // applying it.
            float lvlAbove = 0;
            try
            {
                lvlAbove = float.Parse(txtLvlAbove.Text);
            }
            catch (FormatException) { }
            catch (ArgumentException) { }
            catch (OverflowException) { }

            // IsChecked.Value assumes a two-state checkbox; an indeterminate (null) state would
            // throw here.
            if (chkFilterLevel.IsChecked.Value && lvlAbove > 0)
            {
                // Replaces any existing descriptors with one for the current value.
                lstDefenders.FilterDescriptors.Clear();
                // Keeps defenders whose AssumedLevel is at or below the typed limit, compared as
                // float. A limit of 80 keeps 78.5 and hides 82.
                FilterDescriptor fd = new FilterDescriptor("AssumedLevel", FilterOperator.IsLessThanOrEqualTo, lvlAbove, false, typeof(float));
                lstDefenders.FilterDescriptors.Add(fd);
            }
            else
            {
                lstDefenders.FilterDescriptors.Clear();
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGraph(chartDefenders);
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement)
            {
                // The sender's DataContext is the grid row's defender; rows with any other context
                // are ignored.
                HearingDefender defender = (sender as FrameworkElement).DataContext as HearingDefender;

                if (defender != null)
                {
                    // Opens the settings connection for a single update and closes it again. The
                    // row is matched by Manufacturer and Name, so any defenders sharing both get
                    // the same Favourite value.
                    DBConnection connection = core.SettingsDatabase;
                    connection.Open();
                    DBCommand command = new DBCommand("UPDATE Defender SET Favourite = @Favourite WHERE Manufacturer = @Manufacturer AND Name = @Name");
                    command.AddParameter("@Name", defender.Name);
                    command.AddParameter("@Manufacturer", defender.Manufacturer);
                    command.AddParameter("@Favourite", defender.Favourite);
                    connection.Execute(command);
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Same report as the "selected defender" menu item; the owning MeasurementControl builds
        /// it.
        /// </summary>
        private void btnGenerateReport_Click(object sender, RoutedEventArgs e)
        {
            measControl.ShowReport("Hearing Defender");
        }

        private void menuDefenderReport_Click(object sender, RoutedEventArgs e)
        {
            measControl.ShowReport("Hearing Defender");
        }

        private void menuDefenderListReport_Click(object sender, RoutedEventArgs e)
        {
            measControl.ShowReport("Hearing Defender List");
        }

        /// <summary>
        /// Enter runs the same logic as clicking the filter checkbox, so it applies or clears the
        /// filter according to the checkbox state.
        /// </summary>
        private void txtLvlAbove_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                chkFilterLevel_Click(sender, e);
            }
        }

        private void mnuExportCalc_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(lstDefenderResults);
        }
        
        private void menuListExport_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(lstDefenders);
        }

        /// <summary>
        /// The order matters: the selected defender is stored before Dispose sets measurement and
        /// core to null.
        /// </summary>
        public void Close()
        {
            measurement.StoreDefender(core.MainDatabase);
            Dispose();
        }

        /// <summary>
        /// Unsubscribes from the outer tab control found through the same parent walk as the
        /// constructor. After this every field is null, so any handler that still runs would throw
        /// a NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            TabControl tab = this.Parent as TabControl;
            if (tab != null)
            {
                tab = tab.Parent as TabControl;
                if (tab != null)
                    tab.SelectionChanged -= new SelectionChangedEventHandler(parent_SelectionChanged);
            }

            lstDefenderResults.Items.Clear();

            defenders = null;
            core = null;
            measurement = null;
            measured = null;
            measControl = null;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Clears the stored choice on the measurement first and then empties the grid selection,
        /// so nothing is restored or persisted for this measurement.
        /// </summary>
        private void menuDefenderDeselect_Click(object sender, RoutedEventArgs e)
        {
            measurement.SelectedDefender = null;
            lstDefenders.SelectedItems.Clear();
        }
	}
}
