// Stand-in for TeeChart's bar style (Steema TeeChart is not served).
namespace Steema.TeeChart.Styles
{
    /// <summary>
    /// How bar series at the same position share it: side by side, or stacked one on another.
    /// </summary>
    public enum MultiBars
    {
        Side,
        Stacked
    }

    /// <summary>
    /// A series drawn as one bar per point.
    /// </summary>
    public class Bar : Series
    {
        /// <summary>
        /// Stacked bars of the same group are drawn on top of each other.
        /// </summary>
        public int StackGroup { get; set; }

        public MultiBars MultiBar { get; set; }
    }
}
