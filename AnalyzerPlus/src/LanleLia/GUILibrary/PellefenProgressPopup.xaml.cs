using System;
using System.Windows;

namespace LanleLia.GUILibrary
{
	/// <summary>
	/// Displays a progress bar for long-running operations
	/// </summary>
	public partial class PellefenProgressPopup : Window
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="caption">Caption of the window</param>
		public PellefenProgressPopup(string caption)
		{
			// InitializeComponent must run first, because proStatus and lblStatus are null until
			// the XAML has been loaded.
			this.InitializeComponent();
			this.Title = caption;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Uses Aero-themed glass, if available
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			// Glass can only be applied once the window handle exists, which is why this waits for
			// OnSourceInitialized and not the constructor.
			LanleLia.Goldfish.Client.GlassHelper.AllGlass(this);
		}

		/// <summary>
		/// Progress (0-100)
		/// </summary>
		public int Progress
		{
			// The bar's Maximum is 100 in XAML, so the value read back lies in 0-100.
			// Convert.ToInt32 rounds a fractional value to the nearest integer rather than
			// truncating it.
			get { return Convert.ToInt32(this.proStatus.Value); }
			set { this.proStatus.Value = value; }
		}
		/// <summary>
		/// Whether the progress bar should be indeterminate or not
		/// </summary>
		public bool IsIndeterminate
		{
			get { return this.proStatus.IsIndeterminate; }
			set { this.proStatus.IsIndeterminate = value; }
		}
		/// <summary>
		/// Current operation
		/// </summary>
		public string Status
		{
			get { return this.lblStatus.Text; }
			set { this.lblStatus.Text = value; }
		}
		/// <summary>
		/// Title
		/// </summary>
		public string Caption
		{
			get { return this.Title; }
			set { this.Title = value; }
		}
	}
}
