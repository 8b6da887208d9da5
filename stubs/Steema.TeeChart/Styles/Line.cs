// Stand-in for TeeChart's line style (Steema TeeChart is not served).
namespace Steema.TeeChart.Styles
{
    /// <summary>
    /// A series drawn as a line through its points.
    /// </summary>
    public class Line : Series
    {
    }
}
