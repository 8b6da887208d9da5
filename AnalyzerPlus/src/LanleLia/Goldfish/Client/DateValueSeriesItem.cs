using System.Collections.ObjectModel;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// One series of a chart over time: its points in time order.
    /// </summary>
    public class DateValueSeriesItem : ObservableCollection<DateValuePointD>
    {
    }
}
