/*
 * Dialog for entering one user marker: a name, description, colour and a start and end date-time,
 * bounded by a given earliest start and latest end. The overloaded constructor fills the controls
 * from an existing marker, offers a list of existing markers to copy from, and sets the picker
 * limits and step size. Selection-change handlers keep the end from falling before the start and
 * clamp each time picker into its allowed window. The OK handler closes with DialogResult true
 * only when all four pickers hold values and start is not after end. The caller then reads Marker,
 * which builds a fresh Marker from the control values.
 */
using System;
using System.Diagnostics.Contracts;
using System.Windows;
using LanleLia.Data;
using LanleLia.GUILibrary;
using LanleLia.Goldfish.Client;
using System.Collections.Generic;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;

using System.Windows.Controls;

namespace LanleLia.GUI
{
    /// <summary>
    /// Interaction logic for MarkerDialog.xaml
    /// </summary>
    public partial class MarkerDialog : Window
    {
        /// <summary>
        /// Copied from the marker given to the overloaded constructor.
        /// radDatePicker1_SelectionChanged uses them to limit the end time picker on those two
        /// dates. With the parameterless constructor alone they keep DateTime's default value.
        /// </summary>
        DateTime start;
        DateTime end;

        public MarkerDialog()
        {
            InitializeComponent();

            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            this.Title = LanleLia.Squid.Languages.Language.AddMarker;

            this.grbChangeTime.Header = LanleLia.Squid.Languages.Language.AdjustMarkerTime;
            this.grbEnterMarkerDesc.Header = LanleLia.Squid.Languages.Language.EnterMarkerDescription;
            this.lblName.Content = LanleLia.Squid.Languages.Language.Name;
            this.expNewType.Header = LanleLia.Squid.Languages.Language.OrCreateNewMarkerType;
            this.txtExistingMarker.Text = LanleLia.Squid.Languages.Language.SelectExistingMarker;
            this.grbMarkerType.Header = LanleLia.Squid.Languages.Language.MarkerType;
            this.lblStart.Content = LanleLia.Squid.Languages.Language.StartTime;
            this.lblEnd.Content = LanleLia.Squid.Languages.Language.EndTime;
            this.btnOK.Content = LanleLia.Squid.Languages.Language.OK;
            this.btnCancel.Content = LanleLia.Squid.Languages.Language.Cancel;

            // Stays disabled unless the overloaded constructor receives a non-empty marker list.
            this.cmbExistingMarker.IsEnabled = false;
        }

        /// <summary>
        /// marker must be non-null because its fields are read directly. minStart and maxEnd bound
        /// the selectable dates and choose the time step, while marker's own Start and End set the
        /// initial selection.
        /// </summary>
        public MarkerDialog(IList<Marker> markers, Marker marker, DateTime minStart, DateTime maxEnd)
            : this()
        {
            //Select UI elements and window properties that are appropriate
            //depending on whether or not markers exist
            if (markers != null && markers.Count > 0)
            {
                this.cmbExistingMarker.IsEnabled = true;
                this.cmbExistingMarker.ItemsSource = markers;
            }
            else
            {
                // With nothing to pick from, the create-new section is opened and the name box
                // focused, so the user can type a new type straight away.
                this.expNewType.IsExpanded = true;
                this.txtName.Focus();

            }


            //Identify variables for use in the class
            start = marker.Start;
            end = marker.End;
            this.txtName.Text = marker.Name;
            this.txtDescription.Text = marker.Description;

            // The colour is copied only when name and description are both set and the colour is
            // not transparent. Otherwise the picker keeps its default colour.
            if (marker.Name != null && marker.Description != null && marker.Colour != (Colour)System.Drawing.Color.Transparent)
            {
                Colour c = (Colour)marker.Colour;
                this.colourPicker.Colour = c;

            }

            //Identify existing and earliest times
            this.radDatePicker.SelectedDate = start.Date;
            // Each date-time is split into a date part and a time-of-day part. The Marker getter
            // and the OK handler rebuild it as Date.Add(time).
            this.radTimePicker.SelectedTime = start.TimeOfDay;
            this.radDatePicker1.SelectedDate = end.Date;
            this.radTimePicker1.SelectedTime = end.TimeOfDay;

            //Min and Max selectable dates are the earliest start and latest end date
            this.radDatePicker.SelectableDateStart = minStart.Date;
            // Limits apply to whole days only. Times within the first and last day are limited
            // separately through each time picker's StartTime and EndTime.
            this.radDatePicker1.SelectableDateStart = minStart.Date;
            this.radDatePicker.SelectableDateEnd = maxEnd.Date;
            this.radDatePicker1.SelectableDateEnd = maxEnd.Date;



            // The time step depends on the length of the allowed range. For example, 09:00 to
            // 13:00 gives 4 hours, which falls into the 15-minute branch. Exactly 1 hour gives 5
            // minutes, and anything over 6 hours gives 30 minutes.
            TimeSpan diff = maxEnd.Subtract(minStart);
            if (diff.TotalHours <= 1)
            {
                this.radTimePicker.TimeInterval = new TimeSpan(0, 5, 0);
                this.radTimePicker1.TimeInterval = new TimeSpan(0, 5, 0);
            }
            else if (diff.TotalHours <= 6)
            {
                this.radTimePicker.TimeInterval = new TimeSpan(0, 15, 0);
                this.radTimePicker1.TimeInterval = new TimeSpan(0, 15, 0);
            }
            else
            {
                this.radTimePicker.TimeInterval = new TimeSpan(0, 30, 0);
                this.radTimePicker1.TimeInterval = new TimeSpan(0, 30, 0);
            }


            //if start and end values are on the same day then disable the date pickers

            if (minStart.Date == maxEnd.Date)
            {
                // When the whole range lies on one calendar day, there is no date to choose, so
                // only the times stay editable.
                this.radDatePicker.IsEnabled = false;
                this.radDatePicker1.IsEnabled = false;
            }
        }

        /// <summary>
        /// Builds a new Marker of type User on every read. SelectedDate.Value and
        /// SelectedTime.Value throw InvalidOperationException if a picker is empty. button1_Click
        /// only sets DialogResult true after checking all four pickers for null.
        /// </summary>
        public Marker Marker
        {
            get
            {
                // Copies all four ARGB channels, alpha included, into a System.Drawing.Color. That
                // value is converted back to Colour when it is assigned below.
                System.Drawing.Color colour = System.Drawing.Color.FromArgb(colourPicker.Colour.A, colourPicker.Colour.R, colourPicker.Colour.G, colourPicker.Colour.B);
                var m = new Marker()
                {
                    MarkerType = Marker.Type.User,
                    Start = this.radDatePicker.SelectedDate.Value.Add(this.radTimePicker.SelectedTime.Value),
                    End = this.radDatePicker1.SelectedDate.Value.Add(this.radTimePicker1.SelectedTime.Value),
                    Name = this.txtName.Text,
                    Description = this.txtDescription.Text
                };

                // Replaces a null description with an empty string, so the returned marker never
                // carries a null Description.
                if (m.Description == null)
                {
                    m.Description = "";
                }

                m.Colour = (Colour)colour;

                return m;
            }
        }


        protected override void OnSourceInitialized(EventArgs e)
        {
            Contract.Requires(e != null);
            base.OnSourceInitialized(e);
            // Runs in OnSourceInitialized, after the base call, because this is the point where
            // the window's native handle exists.
            GlassHelper.AllGlass(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The dialog stays open if any picker is empty or if the start is later than the end.
        /// Equal start and end, such as 10:00 to 10:00 on the same date, is accepted.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {


            if (this.radDatePicker.SelectedDate == null || this.radDatePicker1.SelectedDate == null || this.radTimePicker.SelectedTime == null || this.radTimePicker1.SelectedTime == null)
            { return; }

            //Ensure that the start date comes before the end date and the start time comes before the end time
            DateTime tempStart = this.radDatePicker.SelectedDate.Value.Add(this.radTimePicker.SelectedTime.Value);
            if (tempStart > this.radDatePicker1.SelectedDate.Value.Add(this.radTimePicker1.SelectedTime.Value))
            { return; }

            this.DialogResult = true;
            this.Close();

        }

        /// <summary>
        /// Picking an existing marker copies only its name and colour. The description and times
        /// are left as they are.
        /// </summary>
        private void cmbExistingMarker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.cmbExistingMarker.SelectedItem != null && this.cmbExistingMarker.SelectedItem is Marker)
            {
                Marker m = this.cmbExistingMarker.SelectedItem as Marker;
                this.txtName.Text = m.Name;
                this.colourPicker.Colour = m.Colour;
            }
        }

        /// <summary>
        /// Nullable DateTime comparison with &lt; is false when either side is null, so an empty
        /// start date never forces a reset. The end time picker's window is then set from the
        /// marker's original start and end, not from minStart and maxEnd. For example, with a
        /// marker from 10:00 to 14:00 on one day, choosing that day limits end times to
        /// 10:00–14:00. Any other day allows 00:00:00–23:59:59.
        /// </summary>
        private void radDatePicker1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                //make sure the end date is after the start date
                if (this.radDatePicker1.SelectedDate < this.radDatePicker.SelectedDate)
                {
                    this.radDatePicker1.SelectedDate = this.radDatePicker.SelectedDate;
                }
            }
            catch (NullReferenceException) { }

            if (this.radDatePicker1.SelectedDate == null)
            { return; }

            //if the data is on the start date then set the start time to the start time
            if (this.radDatePicker1.SelectedDate.Value.Date == start.Date)
            { this.radTimePicker1.StartTime = start.TimeOfDay; }
            else
            { this.radTimePicker1.StartTime = new TimeSpan(0, 0, 0); }

            if (this.radDatePicker1.SelectedDate.Value.Date == end.Date)
            { this.radTimePicker1.EndTime = end.TimeOfDay; }
            else
            { this.radTimePicker1.EndTime = new TimeSpan(23, 59, 59); }
        }

        /// <summary>
        /// On the same date, a start time later than the end time is pulled back to the end time.
        /// An empty date throws InvalidOperationException from .Value and an empty time throws
        /// NullReferenceException. Both are caught so the clamp below still runs.
        /// </summary>
        private void radTimePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //ensure the start time is before the end time
            try
            {
                if (this.radDatePicker.SelectedDate.Value.Date == this.radDatePicker1.SelectedDate.Value.Date)
                {
                    if (this.radTimePicker.SelectedTime > this.radTimePicker1.SelectedTime)
                    {
                        this.radTimePicker.SelectedTime = this.radTimePicker1.SelectedTime;
                    }
                }
            }
            catch (NullReferenceException) { }
            catch (System.InvalidOperationException) { }

            // The sender is clamped into its own StartTime–EndTime window. A value below StartTime
            // is raised to it, and one above EndTime is lowered to it.
            Telerik.Windows.Controls.RadTimePicker picker = sender as Telerik.Windows.Controls.RadTimePicker;
            if (picker.SelectedTime == null)
            { return; }
            if (picker.SelectedTime.Value < picker.StartTime)
            {
                picker.SelectedTime = picker.StartTime;
            }
            else if (picker.SelectedTime.Value > picker.EndTime)
            {
                picker.SelectedTime = picker.EndTime;
            }
        }

        /// <summary>
        /// Mirrors radTimePicker_SelectionChanged: on the same date, an end time earlier than the
        /// start time is raised to the start time, and then the sender is clamped into its own
        /// window.
        /// </summary>
        private void radTimePicker1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //ensure the end time is after the start time
            try
            {
                if (this.radDatePicker.SelectedDate.Value.Date == this.radDatePicker1.SelectedDate.Value.Date)
                {
                    if (this.radTimePicker1.SelectedTime < this.radTimePicker.SelectedTime)
                    {
                        this.radTimePicker1.SelectedTime = this.radTimePicker.SelectedTime;
                    }
                }
            }
            catch (NullReferenceException) { }
            catch (System.InvalidOperationException) { }

            Telerik.Windows.Controls.RadTimePicker picker = sender as Telerik.Windows.Controls.RadTimePicker;
            if (picker.SelectedTime == null)
            { return; }
            if (picker.SelectedTime.Value < picker.StartTime)
            {
                picker.SelectedTime = picker.StartTime;
            }
            else if (picker.SelectedTime.Value > picker.EndTime)
            {
                picker.SelectedTime = picker.EndTime;
            }
        }

        private void ClearColourBorders()
        {
            
        }



        /// <summary>
        /// Closing with DialogResult false tells the caller to ignore the Marker property.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
