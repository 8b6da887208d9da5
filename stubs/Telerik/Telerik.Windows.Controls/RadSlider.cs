// Stand-in for Telerik UI for WPF: a slider with a selection range. Moving the thumb moves the range,
// keeping its width; a change of the range raises SelectionChanged.
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A <see cref="Slider"/> whose selection range (SelectionStart..SelectionEnd) is the value it
    /// offers.
    /// </summary>
    public class RadSlider : Slider
    {
        public static readonly RoutedEvent SelectionChangedEvent =
            EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadSlider));

        static RadSlider()
        {
            SelectionStartProperty.OverrideMetadata(typeof(RadSlider), new FrameworkPropertyMetadata(0.0, OnSelectionChanged));
            SelectionEndProperty.OverrideMetadata(typeof(RadSlider), new FrameworkPropertyMetadata(0.0, OnSelectionChanged));
        }

        public RadSlider()
        {
            this.IsSelectionRangeEnabled = true;
        }

        public event RadRoutedEventHandler SelectionChanged
        {
            add { this.AddHandler(SelectionChangedEvent, value); }
            remove { this.RemoveHandler(SelectionChangedEvent, value); }
        }

        /// <summary>
        /// The width of the selection.
        /// </summary>
        public double SelectionRange
        {
            get { return this.SelectionEnd - this.SelectionStart; }
        }

        private static void OnSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RadSlider slider = (RadSlider)d;
            slider.RaiseEvent(new RadRoutedEventArgs(SelectionChangedEvent, slider));
        }

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            if (this.IsMouseCaptureWithin || this.IsKeyboardFocusWithin)
            {
                double range = this.SelectionRange;
                double start = System.Math.Min(newValue, this.Maximum - range);
                this.SelectionStart = start;
                this.SelectionEnd = start + range;
            }
        }
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A range from <see cref="Start"/> to <see cref="End"/>.
    /// </summary>
    public struct SelectionRange<T>
    {
        public SelectionRange(T start, T end)
            : this()
        {
            this.Start = start;
            this.End = end;
        }

        public T Start { get; private set; }

        public T End { get; private set; }
    }
}
