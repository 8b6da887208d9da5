// Stand-in for TeeChart's axes, their titles and labels (Steema TeeChart is not served).
namespace Steema.TeeChart
{
    /// <summary>
    /// The chart's left (value) and bottom (X) axes.
    /// </summary>
    public class Axes
    {
        private readonly Axis bottom = new Axis();
        private readonly Axis left = new Axis();

        public Axis Bottom
        {
            get { return bottom; }
        }

        public Axis Left
        {
            get { return left; }
        }
    }

    /// <summary>
    /// One axis: its title and how its labels are written.
    /// </summary>
    public class Axis
    {
        private readonly AxisTitle title = new AxisTitle();
        private readonly AxisLabels labels = new AxisLabels();

        public AxisTitle Title
        {
            get { return title; }
        }

        public AxisLabels Labels
        {
            get { return labels; }
        }
    }

    public class AxisTitle
    {
        public string Text { get; set; }
    }

    public class AxisLabels
    {
        private string dateTimeFormat = "g";

        /// <summary>
        /// Format of the labels of date and time values.
        /// </summary>
        public string DateTimeFormat
        {
            get { return dateTimeFormat; }
            set { dateTimeFormat = value; }
        }

        /// <summary>
        /// True: date and time labels sit at the points' own times; false: at even steps.
        /// </summary>
        public bool ExactDateTime { get; set; }
    }

    /// <summary>
    /// The box listing the series by title and colour.
    /// </summary>
    public class Legend
    {
        private bool visible = true;

        public bool Visible
        {
            get { return visible; }
            set { visible = value; }
        }
    }
}
