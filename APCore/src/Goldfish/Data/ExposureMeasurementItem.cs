/*
 * Models one time slice of a noise-exposure schedule, backed by a measurement. In daily mode items
 * are chained through Previous and Next, so moving one item's Start or End also moves the
 * neighbour's matching edge and keeps the slices back to back. The item's level and its length in
 * seconds feed Lex, the 8-hour exposure level, and FracExposure derives from Lex. TotalExposure
 * combines a list of items into one figure. Setters raise PropertyChanged so that bound views
 * refresh the derived values.
 */
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telerik.Windows.Controls;

namespace LanleLia.Goldfish.Data
{
    public class ExposureMeasurementItem : IComparable, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by all instances and incremented in the constructor, so each item gets a rising
        /// number that CompareTo uses to break ties.
        /// </summary>
        private static int maxNumber = 0;
        private int number;
        private double start = 0;
        private double end = 0;
        private int min = 0;
        private int max;
        private GoldfishMeasurement measurement;
        /// <summary>
        /// These neighbour links are only followed by the Start and End setters while daily is
        /// true.
        /// </summary>
        private ExposureMeasurementItem previous;
        private ExposureMeasurementItem next;
        private bool daily;
        private bool useAssumedLevel = false;
        public bool UseAssumedLevel
        {
            get { return useAssumedLevel; }
            set { 
                // A change here can switch Level to the defender's assumed level, so Lex and
                // FracExposure are announced too.
                useAssumedLevel = value;
                InvokePropertyChanged("Lex");
                InvokePropertyChanged("FracExposure");
            }
        }

        public bool Daily
        {
            get { return daily; }
            set { daily = value; }
        }

        private string dataType = "LAeq";
        public string DataType
        {
            get { return dataType; } 
            set { 
                dataType = value;
                InvokePropertyChanged("Lex");
                InvokePropertyChanged("FracExposure");
            }
        }

        public GoldfishMeasurement Measurement
        {
            get { return measurement; }
            set { measurement = value; }
        }

        public string SelectedDefender
        {
            // Returns an empty string when the measurement has no selected defender.
            get { return measurement.SelectedDefender == null ? "" :  (measurement.SelectedDefender.Manufacturer + " " + measurement.SelectedDefender.Name); }
        }

        public ExposureMeasurementItem Previous
        {
            get { return previous; }
            set { previous = value; }
        }

        public ExposureMeasurementItem Next
        {
            get { return next; }
            set { next = value; }
        }

        /// <summary>
        /// Duration in seconds property
        /// </summary>
        public TimeSpan Duration
        {
            // Truncates to whole seconds, so an end minus start of 90.7 gives 90 s.
            get { return new TimeSpan(0,0,(int)(end-start)); }
            // Keeps Start and moves End.
            set { End = value.TotalSeconds + Start; }
        }

        /// <summary>
        /// The duration in seconds, as the exposure sliders set it.
        /// </summary>
        public double DurationSeconds
        {
            get { return End - Start; }
            set { End = value + Start; }
        }

        public double Start
        {
            get { return start; }
            set
            {
                // The early return ends the neighbour ping-pong. Setting Previous.End sets
                // Previous.Next.Start back to the same value, and that call stops here.
                if (start == value)
                    return;
                start = value;

                if (daily) // In case of daily we need to adjust the date according to the Start and End fields
                {
                    if (Previous != null)
                        Previous.End = value;
                    // Pulls End up so the duration never goes negative. For example, start 500
                    // against end 400 sets End to 500.
                    if (End < Start)
                        End = Start;
                }
                
                InvokePropertyChanged("Start");
                InvokePropertyChanged("Duration");
                InvokePropertyChanged("DurationSeconds");
                InvokePropertyChanged("Lex");
                InvokePropertyChanged("FracExposure");
            }
        }

        public double End
        {
            get { return end; }
            set
            {
                // Like the Start setter, this equality check stops the recursion with Next.
                if (end == value)
                    return;
                end = value;
                if (daily) // In case of daily we need to adjust the date according to the Start and End fields
                {
                    if (Next != null)
                        Next.Start = value;
                    if (Start > End)
                        Start = End;
                }
                
                InvokePropertyChanged("End");
                InvokePropertyChanged("Duration");
                InvokePropertyChanged("DurationSeconds");
                InvokePropertyChanged("Lex");
                InvokePropertyChanged("FracExposure");
            }
        }

        public SelectionRange<double> SliderValue
        {
            get { return new SelectionRange<double>(Start, End); }
            set
            {
                // Ranges with a bound of exactly 1 or with zero width are ignored. Start is
                // applied before End, so in daily mode End may briefly be pulled up to the new
                // Start.
                if (value.Start != 1 && value.End != 1 && value.Start != value.End)
                {
                    Start = value.Start;
                    End = value.End;
                }   
            }
        }
        
        public int Minimum
        {
            get { return min; }
            set { min = value; }
        }

        public int Maximum
        {
            get { return max; }
            set { max = value;
                // Lowering Maximum below End clamps End, which in daily mode also moves
                // Next.Start.
                if (End > Maximum)
                    End = Maximum;
            }
        }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="measurement"></param>
        public ExposureMeasurementItem(GoldfishMeasurement measurement)
        {
            this.measurement = measurement;
            this.daily = true;
            this.number = ++maxNumber;
        }
        /// <summary>
        /// inicialization of this measurement item 
        /// after this it will have its starting and ending time
        /// </summary>
        public void Init()
        {
            // The old length is taken before Start moves so it can be kept. For example, start 100
            // and end 400 with previous.End at 250 give start 250 and end 550.
            double dur = this.End - this.Start;

            if (daily)
            {

                if (previous == null)
                    this.Start = 0;
                else
                    this.Start = previous.End;
            }
            else
            {
                this.Start = 0;
            }

            // An item with no length yet gets the whole measurement span, EndTime minus StartTime,
            // in seconds.
            if  (this.End == 0 || dur <= 0)
                this.End = this.Start + measurement.EndTime.Subtract(measurement.StartTime).TotalSeconds;
            else
                this.End = this.Start + dur;
            
            // Maximum defaults to 0, so it must be set before Init, or End is clamped to 0.
            if (End > Maximum)
                End = Maximum;
        }

        internal float Level
        {
            // The level is picked in order: the defender's assumed level if that flag is set and a
            // defender exists, then the value named by dataType, then the measurement's LAeq.
            get 
            {
                if (UseAssumedLevel && measurement.SelectedDefender != null)
                    return measurement.SelectedDefender.AssumedLevel;

                AcousticValue v = measurement.GetValue(dataType);
                if (v != null)
                    return ValueHelper.ToSingle(v);

                return measurement.LAeq;
            }
        }

        public double Lex
        {
            get
            {
                Integrator integrator = Integrator.ISO_LAEQ;

                // Lavg1 and Lavg2 use the measurement's custom integrators when they are present.
                // Every other type uses the ISO LAeq integrator.
                if (dataType == "Lavg1" && measurement.CustomIntegrator1 != null)
                    integrator = measurement.CustomIntegrator1;
                else if (dataType == "Lavg2" && measurement.CustomIntegrator2 != null)
                    integrator = measurement.CustomIntegrator2;

                // The duration is cut to whole seconds before it goes to Calc_Lepd.
                return Math.Round(GoldfishMeasurement.Calc_Lepd(Level, (int)(End - Start),integrator), 2); 
            }
        }

        public double FracExposure
        {
            get
            {
                // Lex is already the 8-hour level, so the fraction is its energy against the 85 dB
                // reference: Lex = 85 gives 1.0.
                return Math.Round(Math.Pow(10, 0.1 * (Lex - 85)), 3);
            }
        }
        /// <summary>
        /// Returns total Exposure of a given set of items. If daily is set only diary excopsures a taken into concern.
        /// </summary>
        /// <param name="daily">
        /// Should represent daily Exposures
        /// </param>
        /// <param name="items">
        /// Exposures gathered from a MeasurementReport
        /// </param>
        /// <returns>
        /// Total Exposure
        /// </returns>
        public static double TotalExposure(bool daily, IList<ExposureMeasurementItem> items)
        {
            // A null list gives 0. An empty list, or one where every Level is NaN, gives negative
            // infinity from Log10(0).
            if (items == null)
                return 0;

            if (daily)
            {
                // Daily mode sums duration times energy and normalises to 28800 s, which is 8
                // hours. For example, one item at 94 dB for 3600 s gives 94 + 10·log10(1/8), about
                // 84.97.
                double fraction = 0;
                foreach (ExposureMeasurementItem item in items)
                {
                    // Items whose Level is NaN are skipped.
                    if (!float.IsNaN(item.Level))
                        fraction += item.Duration.TotalSeconds * Math.Pow(10, 0.1 * item.Level);
                }

                return Math.Round(10 * Math.Log10(fraction * (1f / 28800)), 2);
            }
            else
            {
                // Non-daily mode adds the energy of each item's Lex and scales by 0.2, the energy
                // mean over five. For example, five items at 85 give 85.
                double fraction = 0;
                foreach (ExposureMeasurementItem item in items)
                {
                    if (!float.IsNaN(item.Level))
                        fraction += Math.Pow(10, 0.1 * item.Lex);
                }

                return Math.Round(10 * Math.Log10(fraction * 0.2f), 2);
            }

        }

        #region IComparable Members

        public int CompareTo(object obj)
        {
            if (obj is ExposureMeasurementItem)
            {
                // Items sort by measurement Time, then by construction number.
                int time = measurement.Time.CompareTo(((ExposureMeasurementItem)obj).measurement.Time);
                if (time == 0)
                    time = number.CompareTo(((ExposureMeasurementItem)obj).number); // Items measured at the same time are numbered thus.
                return time;
            }
            else
                throw new ArgumentException("Object is not an ExposureMeasuremntItem");
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void InvokePropertyChanged(string name)
        {
            // The event is raised only when there are subscribers.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Passes through to the measurement's Instrument.
        /// </summary>
        public string instrument { get { return this.measurement.Instrument; }}
    }
}
