using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using LanleLia.Data;
using System.Windows.Media;

namespace LanleLia.Squid.Client
{
	/// <summary>
	/// Interaction logic form choosing a graph marker
	/// </summary>
	public partial class MarkerLabelDialog : Window
	{
		IList<Marker> markers;

		/// <summary>
		/// Constructor
		/// </summary>
		public MarkerLabelDialog()
		{
			this.InitializeComponent();

			this.Icon = BitmapFrame.Create(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("window")));
			this.Title = Languages.Language.AddMarker;

			this.textBlock1.Text = Languages.Language.MarkersDialogDesciption;
			this.button1.Content = Languages.Language.OK;
			this.cmbExistingMarker.IsEnabled = false;
		}
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="BaseColor">Colour used for the mark</param>
		public MarkerLabelDialog(System.Drawing.Color BaseColor) : this()
		{
			// Transparent counts as "no base colour", so the picker keeps its own default instead
			// of being set to an invisible colour.
			if (BaseColor != System.Drawing.Color.Transparent)
			{
				// System.Drawing and WPF colours are different types, so each ARGB channel is
				// copied across one by one.
				this.Colour = Color.FromArgb(BaseColor.A, BaseColor.R, BaseColor.G, BaseColor.B);
			}
		}

		///<summary>
		/// Constructor
		/// </summary>
		/// <param name="markers">List of existing markers to select from</param>
		/// <param name="BaseColor">Colour used for the mark</param>
		public MarkerLabelDialog(IList<Marker> markers, System.Drawing.Color BaseColor)
			: this (BaseColor)
		{
			// markers must not be null, because Count is read straight away. An empty list leaves
			// the combo box disabled and with no items.
			this.markers = markers;
			if (markers.Count > 0)
			{
				this.cmbExistingMarker.IsEnabled = true;
				this.cmbExistingMarker.ItemsSource = markers;
			}
		}

		/// <summary>
		/// Text of the label
		/// </summary>
		public string Label
		{
			get { return this.txtLabel.Text; }
			set { this.txtLabel.Text = value; }
		}
		/// <summary>
		/// Colour of the marker
		/// </summary>
		public System.Windows.Media.Color Colour
		{
			get { return this.colourPicker.Colour; }
			set { this.colourPicker.Colour = value; }
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		}

		private void button1_Click(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult closes the dialog and makes ShowDialog return true. Cancelling
			// or closing the window leaves the result false.
			this.DialogResult = true;
		}

		private void cmbExistingMarker_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The dialog is filled from the chosen marker, which overwrites any label or colour
			// typed in earlier. The user can still edit both before pressing OK.
			if (this.cmbExistingMarker.SelectedItem != null &&
				this.cmbExistingMarker.SelectedItem is Marker)
			{
				Marker m = this.cmbExistingMarker.SelectedItem as Marker;
				this.txtLabel.Text = m.Name;
				this.colourPicker.Colour = m.Colour;
			}
		}

		private void uniformGrid1_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// A colour was chosen
			Border b = e.Source as Border;
			if (b != null)
			{
				// This assumes every Border in the grid has a SolidColorBrush background. Any
				// other brush type would make this cast throw.
				this.colourPicker.Colour = ((SolidColorBrush)b.Background).Color;
			}
		}
	}
}
