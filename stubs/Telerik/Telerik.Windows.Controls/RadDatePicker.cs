// Stand-in for Telerik UI for WPF: date and time pickers. The date picker is the WPF DatePicker; the
// time picker is a combo box of the times from StartTime to EndTime, TimeInterval apart.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A <see cref="DatePicker"/> limited to SelectableDateStart..SelectableDateEnd that raises
    /// SelectionChanged when its date changes.
    /// </summary>
    public class RadDatePicker : DatePicker
    {
        public static readonly DependencyProperty SelectableDateStartProperty =
            DependencyProperty.Register("SelectableDateStart", typeof(DateTime?), typeof(RadDatePicker),
                new PropertyMetadata(null, (d, e) => ((RadDatePicker)d).DisplayDateStart = (DateTime?)e.NewValue));

        public static readonly DependencyProperty SelectableDateEndProperty =
            DependencyProperty.Register("SelectableDateEnd", typeof(DateTime?), typeof(RadDatePicker),
                new PropertyMetadata(null, (d, e) => ((RadDatePicker)d).DisplayDateEnd = (DateTime?)e.NewValue));

        public static readonly RoutedEvent SelectionChangedEvent =
            EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(RadDatePicker));

        public event SelectionChangedEventHandler SelectionChanged
        {
            add { this.AddHandler(SelectionChangedEvent, value); }
            remove { this.RemoveHandler(SelectionChangedEvent, value); }
        }

        public DateTime? SelectableDateStart
        {
            get { return (DateTime?)this.GetValue(SelectableDateStartProperty); }
            set { this.SetValue(SelectableDateStartProperty, value); }
        }

        public DateTime? SelectableDateEnd
        {
            get { return (DateTime?)this.GetValue(SelectableDateEndProperty); }
            set { this.SetValue(SelectableDateEndProperty, value); }
        }

        protected override void OnSelectedDateChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectedDateChanged(e);
            this.RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, e.RemovedItems, e.AddedItems));
        }
    }

    /// <summary>
    /// A <see cref="ComboBox"/> of times; <see cref="SelectedTime"/> is the chosen one. A time set
    /// from code that is not on the list is added to it in order.
    /// </summary>
    public class RadTimePicker : ComboBox
    {
        public static readonly DependencyProperty SelectedTimeProperty =
            DependencyProperty.Register("SelectedTime", typeof(TimeSpan?), typeof(RadTimePicker),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadTimePicker)d).SelectTime((TimeSpan?)e.NewValue)));

        public static readonly DependencyProperty StartTimeProperty =
            DependencyProperty.Register("StartTime", typeof(TimeSpan), typeof(RadTimePicker), new PropertyMetadata(TimeSpan.Zero, OnRangeChanged));

        public static readonly DependencyProperty EndTimeProperty =
            DependencyProperty.Register("EndTime", typeof(TimeSpan), typeof(RadTimePicker), new PropertyMetadata(new TimeSpan(23, 59, 59), OnRangeChanged));

        public static readonly DependencyProperty TimeIntervalProperty =
            DependencyProperty.Register("TimeInterval", typeof(TimeSpan), typeof(RadTimePicker), new PropertyMetadata(TimeSpan.FromHours(1), OnRangeChanged));

        private bool rebuilding;

        /// <summary>
        /// The combo box is left non-editable, so a user can only pick a listed time. Telerik's
        /// RadTimePicker also accepts a time typed into its text box. Here an unlisted time can
        /// only come from code or a binding, which SelectTime then inserts into the list.
        /// </summary>
        public RadTimePicker()
        {
            this.ItemStringFormat = @"hh\:mm\:ss";
            this.RebuildTimes();
        }

        public TimeSpan? SelectedTime
        {
            get { return (TimeSpan?)this.GetValue(SelectedTimeProperty); }
            set { this.SetValue(SelectedTimeProperty, value); }
        }

        public TimeSpan StartTime
        {
            get { return (TimeSpan)this.GetValue(StartTimeProperty); }
            set { this.SetValue(StartTimeProperty, value); }
        }

        public TimeSpan EndTime
        {
            get { return (TimeSpan)this.GetValue(EndTimeProperty); }
            set { this.SetValue(EndTimeProperty, value); }
        }

        public TimeSpan TimeInterval
        {
            get { return (TimeSpan)this.GetValue(TimeIntervalProperty); }
            set { this.SetValue(TimeIntervalProperty, value); }
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RadTimePicker)d).RebuildTimes();
        }

        private void RebuildTimes()
        {
            this.rebuilding = true;
            this.Items.Clear();
            if (this.TimeInterval > TimeSpan.Zero)
            {
                for (TimeSpan t = this.StartTime; t <= this.EndTime; t += this.TimeInterval)
                {
                    this.Items.Add(t);
                }
            }
            this.rebuilding = false;
            this.SelectTime(this.SelectedTime);
        }

        private void SelectTime(TimeSpan? time)
        {
            if (!time.HasValue)
            {
                this.SelectedIndex = -1;
                return;
            }
            if (!this.Items.Contains(time.Value))
            {
                int index = 0;
                while (index < this.Items.Count && (TimeSpan)this.Items[index] < time.Value)
                {
                    index++;
                }
                this.Items.Insert(index, time.Value);
            }
            this.SelectedItem = time.Value;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            if (this.rebuilding)
            {
                return;
            }
            if (this.SelectedItem is TimeSpan)
            {
                this.SelectedTime = (TimeSpan)this.SelectedItem;
            }
            base.OnSelectionChanged(e);
        }
    }
}
