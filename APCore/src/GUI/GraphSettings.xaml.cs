/*
 * The constructor labels every control from the language resources and copies the graph's current
 * marker and elapsed-time flags into the check boxes. The limit boxes are filled only while the
 * axis is in manual scaling, so otherwise they open empty. btnOK_Click checks the limits before it
 * changes anything. It then writes the six flags, sets manual limits through OverrideAxis or
 * switches the axis to AutoView, and redraws before closing.
 */
using System;
using System.Globalization;
using System.Windows;

namespace LanleLia.GUI
{
    /// <summary>
    /// The graph's "View settings" dialog: which marker kinds are shown, elapsed time on the time
    /// axis, and fixed level axis limits (both empty: the axis follows the view again). OK applies
    /// the choices to the graph and redraws it.
    /// </summary>
    public partial class GraphSettings : Window
    {
        /// <summary>
        /// The graph view the dialog reads when it opens and writes back to on OK.
        /// </summary>
        private GraphUI graphUI;

        public GraphSettings(GraphUI graphUI)
        {
            InitializeComponent();
            this.graphUI = graphUI;

            this.Title = LanleLia.Squid.Languages.Language.ViewSettings;
            this.chkEventMarkers.Content = LanleLia.Squid.Languages.Language.ShowEventMarkers;
            this.chkUserMarkers.Content = LanleLia.Squid.Languages.Language.ShowUserMarkers;
            this.chkFlightMarkers.Content = LanleLia.Squid.Languages.Language.ShowFlightMarkers;
            this.chkTriggerMarkers.Content = LanleLia.Squid.Languages.Language.ShowTriggerMarkers;
            this.chkAudioMarkers.Content = LanleLia.Squid.Languages.Language.ShowAudioMarkers;
            this.chkElapsedTime.Content = LanleLia.Squid.Languages.Language.ElapsedTime;
            this.grpAxis.Header = LanleLia.Squid.Languages.Language.SetLevelAxisLimits;
            this.lblMin.Content = LanleLia.Squid.Languages.Language.Min;
            this.lblMax.Content = LanleLia.Squid.Languages.Language.Max;
            this.btnOK.Content = LanleLia.Squid.Languages.Language.OK;
            this.btnCancel.Content = LanleLia.Squid.Languages.Language.Cancel;

            this.chkEventMarkers.IsChecked = graphUI.ShowEventMarkers;
            this.chkUserMarkers.IsChecked = graphUI.ShowUserMarkers;
            this.chkFlightMarkers.IsChecked = graphUI.ShowFlightMarkers;
            this.chkTriggerMarkers.IsChecked = graphUI.ShowTriggerMarkers;
            this.chkAudioMarkers.IsChecked = graphUI.ShowAudioMarkers;
            this.chkElapsedTime.IsChecked = graphUI.ShowElapsedTime;

            // Because the boxes stay empty in any other scaling mode, pressing OK without typing
            // limits switches the axis to AutoView.
            if (graphUI.graph.AxisScaling == Graph.AxisScalingMode.Manual)
            {
                // Formatted in the current culture, the same culture btnOK_Click parses with, so
                // an unchanged value reads back as a number.
                this.txtMin.Text = graphUI.graph.MinimumLevel.ToString(CultureInfo.CurrentCulture);
                this.txtMax.Text = graphUI.graph.MaximumLevel.ToString(CultureInfo.CurrentCulture);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            float min, max;
            // The non-short-circuit & runs both parses, so min and max are both assigned; manual
            // is true only when both boxes hold numbers.
            bool manual = float.TryParse(this.txtMin.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out min) &
                          float.TryParse(this.txtMax.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out max);

            // Limits that are not two numbers with min below max are refused; the dialog stays
            // open. Two empty boxes give the automatic axis back.
            if (!manual && (this.txtMin.Text.Trim().Length > 0 || this.txtMax.Text.Trim().Length > 0) || manual && min >= max)
            {
                // Min 40 with max empty is refused, because one box is filled but manual is false.
                // Min 40 with max 30 is refused because min is not below max. Boxes holding only
                // spaces count as empty.
                this.txtMin.Focus();
                return;
            }

            // Flags are written only after the limits pass, so a refused OK changes nothing on the
            // graph.
            graphUI.ShowEventMarkers = this.chkEventMarkers.IsChecked == true;
            graphUI.ShowUserMarkers = this.chkUserMarkers.IsChecked == true;
            graphUI.ShowFlightMarkers = this.chkFlightMarkers.IsChecked == true;
            graphUI.ShowTriggerMarkers = this.chkTriggerMarkers.IsChecked == true;
            graphUI.ShowAudioMarkers = this.chkAudioMarkers.IsChecked == true;
            graphUI.ShowElapsedTime = this.chkElapsedTime.IsChecked == true;

            if (manual)
            {
                graphUI.OverrideAxis(min, max);
            }
            else
            {
                graphUI.graph.AxisScaling = Graph.AxisScalingMode.AutoView;
            }

            graphUI.Draw();
            // Setting DialogResult closes the window when it was opened with ShowDialog.
            this.DialogResult = true;
        }
    }
}
