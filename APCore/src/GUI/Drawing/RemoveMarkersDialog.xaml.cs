/*
 * A dialog that lists the given markers as unchecked check-box items, each tagged with its marker
 * object. Pressing Remove hands every checked marker to the caller's delegate, which does the
 * actual removal, and then closes the window. Cancel closes without calling it. The first
 * constructor shows each marker's start date and time and sets a window icon; the second shows
 * names only.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using LanleLia.Data;
using LanleLia.Squid.Resources;
using LanleLia.Goldfish.Client;
using LanleLia.Squid.Languages;

namespace LanleLia.GUI.Drawing
{
	/// <summary>
	/// Interaction logic for RemoveMarkersDialog.xaml
	/// </summary>
	public partial class RemoveMarkersDialog : Window
	{
		#region Delegates

		/// <summary>
		/// Supplied by the caller; the dialog never edits the marker list itself.
		/// </summary>
		public delegate void RemoveMethod(Marker marker);

		#endregion

		private RemoveMethod _remove;
		private System.DateTime _startDate;
		private IList<Marker> _markers;

		public RemoveMarkersDialog(IList<Marker> markers, RemoveMethod method, System.DateTime startDate)
		{
			InitializeComponent();
			_remove = method;
			_startDate = startDate;
			_markers = markers;
			List<CheckedListBoxItem> items = new List<CheckedListBoxItem>();
			foreach (Marker marker in markers)
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.Append(marker.Name);
				sb.Append(" - ");
				// The label reads as name, " - ", short date, then long time, in the current
				// culture's formats.
				sb.Append(marker.Start.ToShortDateString());
				sb.Append(" ");
				sb.Append(marker.Start.ToLongTimeString());
				CheckedListBoxItem itm = new CheckedListBoxItem(false, sb.ToString());
				itm.Tag = marker;
				items.Add(itm);
			}
			lstMarkers.ItemsSource = items;

			this.Icon = BitmapFrame.Create(new System.Uri(ImageManager.GetPath("window")));
			this.Title = LanleLia.Squid.Languages.Language.RemoveMarker;
			btnRemove.Content = LanleLia.Squid.Languages.Language.Remove;
			btnCancel.Content = LanleLia.Squid.Languages.Language.Cancel;
		}

		public RemoveMarkersDialog(IList<Marker> markers, RemoveMethod method)
		{
			InitializeComponent();
			_remove = method;
			_markers = markers;
			// Left as the default DateTime value, since this constructor takes no start date.
			_startDate = new System.DateTime();
			List<CheckedListBoxItem> items = new List<CheckedListBoxItem>();
			foreach (Marker marker in markers)
			{
				CheckedListBoxItem itm = new CheckedListBoxItem(false, marker.Name);
				itm.Tag = marker;
				items.Add(itm);
			}
			lstMarkers.ItemsSource = items;

			this.Title = LanleLia.Squid.Languages.Language.RemoveMarker;
			btnRemove.Content = LanleLia.Squid.Languages.Language.Remove;
			btnCancel.Content = LanleLia.Squid.Languages.Language.Cancel;
		}

		protected override void OnSourceInitialized(System.EventArgs e)
		{
			base.OnSourceInitialized(e);
			// Called here because the window's native handle only exists from this point.
			GlassHelper.AllGlass(this);
		}

		private void btnRemove_Click(object sender, RoutedEventArgs e)
		{
			foreach (CheckedListBoxItem item in lstMarkers.ItemsSource)
			{
				if (item.IsChecked)
				{
					foreach (Marker mrkr in _markers)
					{
						// Matches by reference, so a marker instance listed twice in _markers is
						// passed to the delegate twice.
						if ((object)mrkr == item.Tag)
						{
							_remove(mrkr);
						}
					}
				}
			}
			Close();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{

		}
	}
}
