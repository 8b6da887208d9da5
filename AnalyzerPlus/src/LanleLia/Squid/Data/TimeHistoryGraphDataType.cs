using System;

using System.Windows.Media;

namespace LanleLia.Squid.Data
{
	/// <summary>
	/// Encapsulates a data type for the time history graph
	/// </summary>
	internal class TimeHistoryGraphDataType
	{
		/// <summary>
		/// Internal code for the data type
		/// </summary>
		public string DataType { get; set; }
		/// <summary>
		/// Name that is actually shown on the LanleLia.Squid.Client.TimeHistoryGraph graph
		/// </summary>
		public string DisplayName { get; set; }
		/// <summary>
		/// Colour of the data points on the LanleLia.Squid.Client.TimeHistoryGraph graph
		/// </summary>
		public Color Colour { get; set; }
		/// <summary>
		/// Flags whether there is time history data available for this data type
		/// </summary>
		public bool HasTimeHistory { get; set; }
		/// <summary>
		/// Flags whether there is overall data available for this data type
		/// </summary>
		public bool HasOverall { get; set; }
		/// <summary>
		/// Flags whether to show time history data for this data type
		/// </summary>
		public bool ShowTimeHistory { get; set; }
		/// <summary>
		/// Flags whether to show overall data for this data type
		/// </summary>
		public bool ShowOverall { get; set; }

		/// <summary>
		/// Flags whether the data values are approximate
		/// </summary>
		public bool IsApproximate { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="type">Code for the data type</param>
		/// <param name="display">Display name for the data type</param>
		/// <param name="timeHist">Whether time history data exists for this item</param>
		/// <param name="overall">Whether overall data exists for this item</param>
		public TimeHistoryGraphDataType(string type, string display, bool timeHist, bool overall)
		{
			this.DataType = type;
			this.DisplayName = display;
			this.HasTimeHistory = timeHist;
			this.HasOverall = overall;
			// Black is the default colour until a caller assigns Colour. The Show flags start
			// false, so nothing is displayed until they are set.
			this.Colour = Colors.Black;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="type">Code for the data type</param>
		/// <param name="timeHist">Whether time history data exists for this item</param>
		/// <param name="overall">Whether overall data exists for this item</param>
		public TimeHistoryGraphDataType(string type, bool timeHist, bool overall)
			: this(type, type, timeHist, overall)
		{
		}
	}
}
