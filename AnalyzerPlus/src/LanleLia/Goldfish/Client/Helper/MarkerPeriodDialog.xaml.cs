/*
 * Lets the user choose a period that lies between two bounds. MinimumTime and MaximumTime store
 * the bounds, limit both date pickers to that date range, and preset the start pickers to the
 * lower bound and the end pickers to the upper bound. The selection handlers keep the start no
 * later than the end and clamp each time picker to the hours allowed on its chosen date.
 * Window_Loaded reads both bounds, so set both before the window loads. Start and End each join a
 * date with a time, and OK closes with DialogResult true only for a non-empty period.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;
using System.Windows.Media.Imaging;

namespace LanleLia.Goldfish.Client.Helper
{
    /// <summary>
    /// Interaction logic for MarkerPeriodDialog.xaml
    /// </summary>
    public partial class MarkerPeriodDialog : Window
    {
        /// <summary>
        /// These bounds come from MinimumTime and MaximumTime and stay at the DateTime default
        /// until those setters run; the handlers below compare the chosen dates against them.
        /// </summary>
        private DateTime startTime, endTime;

        public MarkerPeriodDialog()
        {
            InitializeComponent();
            this.Title = LanleLia.Squid.Languages.Language.MarkPeriod;
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            button1.Content = LanleLia.Squid.Languages.Language.OK;
            button2.Content = LanleLia.Squid.Languages.Language.Cancel;

            label1.Content = LanleLia.Squid.Languages.Language.Start;
            label2.Content = LanleLia.Squid.Languages.Language.End;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // When both bounds fall on the same day only the times can vary, so both date pickers
            // are locked.
            if (startTime.Date == endTime.Date)
            {
                this.radDatePicker.IsEnabled = false;
                this.radDatePicker1.IsEnabled = false;
            }

            // Timespan Interval
            TimeSpan interval = endTime.Subtract(startTime);
            // The time step grows with the span of the bounds: up to 1 hour gives 5-minute steps,
            // up to 6 hours gives 15, and anything longer gives 30; a 3-hour span, for example,
            // lists times every 15 minutes.
            if (interval.TotalHours <= 1)
            {
                this.radTimePicker.TimeInterval = new TimeSpan(0, 5, 0);
                this.radTimePicker1.TimeInterval = new TimeSpan(0, 5, 0);
            }
            else if(interval.TotalHours <= 6)
            {
                this.radTimePicker.TimeInterval = new TimeSpan(0, 15, 0);
                this.radTimePicker1.TimeInterval = new TimeSpan(0, 15, 0);
            }
            else
            {
                this.radTimePicker.TimeInterval = new TimeSpan(0, 30, 0);
                this.radTimePicker1.TimeInterval = new TimeSpan(0, 30, 0);
            }
        }

        #region "Property"

        public DateTime MinimumTime
        {
            set
            {
                startTime = value;
                // Both date pickers share this floor, so the end date cannot be picked before the
                // start bound either.
                radDatePicker.SelectableDateStart = startTime.Date;
                radDatePicker1.SelectableDateStart = startTime.Date;
                radDatePicker.SelectedDate = startTime.Date;
                this.radTimePicker.SelectedTime = startTime.TimeOfDay;                
            }
        }

        public DateTime MaximumTime
        {
            set
            {
                endTime = value;
                radDatePicker.SelectableDateEnd = endTime.Date;
                radDatePicker1.SelectableDateEnd = endTime.Date;
                radDatePicker1.SelectedDate = endTime.Date;
                this.radTimePicker1.SelectedTime = endTime.TimeOfDay;
            }
        }

        public DateTime Start
        {
            get
            {
                // Value throws if either picker is empty, so read Start only after checking that
                // both pickers have values, as button1_Click does.
                return radDatePicker.SelectedDate.Value.Add(radTimePicker.SelectedTime.Value);
            }

            set
            {
                radDatePicker.SelectedDate = value.Date;
                this.radTimePicker.SelectedTime = value.TimeOfDay;
            }
        }

        public DateTime End
        {
            get
            {
                return radDatePicker1.SelectedDate.Value.Add(radTimePicker1.SelectedTime.Value);
            }
            set
            {
                radDatePicker1.SelectedDate = value.Date;
                this.radTimePicker1.SelectedTime = value.TimeOfDay;
            }
        }

        #endregion "Property"

        #region "Button Events"

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // OK does nothing unless the start is strictly before the end, so an empty period
            // cannot be accepted. An empty date or time keeps the dialog open as well.
            if (!radDatePicker.SelectedDate.HasValue || !radDatePicker1.SelectedDate.HasValue || !radTimePicker.SelectedTime.HasValue || !radTimePicker1.SelectedTime.HasValue)
            {
                return;
            }
            if (this.Start >= this.End)
            {
                return;
            }

            DialogResult = true;
            Close();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // This reports false to a caller waiting on ShowDialog.
            DialogResult = false;
            Close();
        }

        #endregion "Button Events"

        #region "DatePicker Events"

        private void radDatePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // A start date later than the end date is pulled back to the end date; a lifted
                // comparison against an empty date is false, so nothing moves in that case.
                if (radDatePicker.SelectedDate > radDatePicker1.SelectedDate)
                {
                    radDatePicker.SelectedDate = radDatePicker1.SelectedDate;
                }
            }
            catch (NullReferenceException) { }

            if (!radDatePicker.SelectedDate.HasValue)
            {
                return;
            }
            // On the first day of the bounds, the start time cannot go before the lower bound's
            // time; on any other day it opens at midnight.
            if (radDatePicker.SelectedDate.Value.Date == startTime.Date)
            {
                radTimePicker.StartTime = startTime.TimeOfDay;
            }
            else
            {
                radTimePicker.StartTime = new TimeSpan(0, 0, 0);
            }
           
            // In the same way, on the last day the time stops at the upper bound's time, and
            // otherwise at 23:59:59; with bounds of 10:00 on day 1 and 14:00 on day 2, picking day
            // 2 allows 00:00 to 14:00.
            if (radDatePicker.SelectedDate.Value.Date == endTime.Date)
            {
                radTimePicker.EndTime = endTime.TimeOfDay;
            }
            else
            {
                radTimePicker.EndTime = new TimeSpan(23, 59, 59);
            }
        }

        private void radDatePicker1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // This mirrors the start-date rule: an end date earlier than the start date is
                // raised to the start date.
                if (radDatePicker1.SelectedDate < radDatePicker.SelectedDate)
                {
                    radDatePicker1.SelectedDate = radDatePicker.SelectedDate;
                }
            }
            catch (NullReferenceException) { }

            if (!radDatePicker1.SelectedDate.HasValue)
            {
                return;
            }
            if (radDatePicker1.SelectedDate.Value.Date == startTime.Date)
            {
                radTimePicker1.StartTime = startTime.TimeOfDay;
            }
            else
            {
                radTimePicker1.StartTime = new TimeSpan(0, 0, 0);
            }
            
            if (radDatePicker1.SelectedDate.Value.Date == endTime.Date)
            {
                radTimePicker1.EndTime = endTime.TimeOfDay;
            }
            else
            {
                radTimePicker1.EndTime = new TimeSpan(23, 59, 59);
            }
        }

        #endregion "DatePicker Events"

        #region "TimePicker Events"

        private void radTimePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // On a single-day period the start time may not pass the end time and is lowered
                // to it; Value throws InvalidOperationException when either date is empty, which
                // is handled by the catch below.
                if (radDatePicker.SelectedDate.Value.Date == radDatePicker1.SelectedDate.Value.Date)
                {
                    if (radTimePicker1.SelectedTime < radTimePicker.SelectedTime)
                    {
                        radTimePicker.SelectedTime = radTimePicker1.SelectedTime;
                    }
                }

                RadTimePicker tp = sender as RadTimePicker;
                // Next, the time is clamped into the StartTime to EndTime window that the date
                // handler set for this picker.
                if (tp.SelectedTime.Value < tp.StartTime)
                {
                    tp.SelectedTime = tp.StartTime;
                }
                else if (tp.SelectedTime.Value > tp.EndTime)
                {
                    tp.SelectedTime = tp.EndTime;
                }
            }
            catch (NullReferenceException) { }
            catch (InvalidOperationException)
            {
                // An empty date or time reaches this point through Value, and the start picker is
                // reset to its earliest allowed time.
                radTimePicker.SelectedTime = radTimePicker.StartTime;
            }
        }

        private void radTimePicker1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // On a single-day period the end time is raised to the start time, the reverse of
                // the start-time rule.
                if (radDatePicker.SelectedDate.Value.Date == radDatePicker1.SelectedDate.Value.Date)
                {
                    if (radTimePicker1.SelectedTime < radTimePicker.SelectedTime)
                    {
                        radTimePicker1.SelectedTime = radTimePicker.SelectedTime;
                    }
                }

                RadTimePicker tp = sender as RadTimePicker;
                if (tp.SelectedTime.Value < tp.StartTime)
                {
                    tp.SelectedTime = tp.StartTime;
                }
                else if (tp.SelectedTime.Value > tp.EndTime)
                {
                    tp.SelectedTime = tp.EndTime;
                }
            }
            catch (NullReferenceException) { }
            catch (InvalidOperationException)
            {
                // Here the end picker falls back to its latest allowed time instead.
                radTimePicker1.SelectedTime = radTimePicker1.EndTime;
            }
        }

        #endregion "TimePicker Events"
    }
}
