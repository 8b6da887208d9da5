using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LanleLia.GUILibrary
{
	/// <summary>
	/// A TabItem with a close button in its header. Closing removes the tab from its TabControl
	/// and raises <see cref="Closed"/>.
	/// </summary>
	[TemplatePart(Name = "PART_Close", Type = typeof(ButtonBase))]
	public class ClosableTabItem : TabItem
	{
		/// <summary>
		/// Raised on the tab after it has been removed from its TabControl.
		/// </summary>
		public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent(
			"Closed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ClosableTabItem));

		/// <summary>
		/// Points the default style key at this type, so the tab takes the template with the
		/// close button from Themes/Generic.xaml.
		/// </summary>
		static ClosableTabItem()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
				typeof(ClosableTabItem),
				new FrameworkPropertyMetadata(typeof(ClosableTabItem)));
		}

		/// <summary>
		/// Occurs when the tab has been closed
		/// </summary>
		public event RoutedEventHandler Closed
		{
			add { AddHandler(ClosedEvent, value); }
			remove { RemoveHandler(ClosedEvent, value); }
		}

		/// <summary>
		/// Wires the close button of the template, if it has one.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			ButtonBase part = GetTemplateChild("PART_Close") as ButtonBase;
			if (part != null)
			{
				part.Click += CloseButton_Click;
			}
		}

		/// <summary>
		/// Removes the tab from the TabControl that holds it and raises Closed.
		/// </summary>
		public void Close()
		{
			ItemsControl owner = ItemsControl.ItemsControlFromItemContainer(this);
			if (owner != null)
			{
				owner.Items.Remove(this);
			}

			RaiseEvent(new RoutedEventArgs(ClosedEvent, this));
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			Close();
		}
	}
}
