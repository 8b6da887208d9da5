using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace LanleLia.GUILibrary
{
	/// <summary>
	/// A Button that, when clicked, invokes a dropdown
	/// </summary>
	[TemplatePart(Name = "PART_DropDown", Type = typeof(Button))]
	[ContentProperty("Items")]
	[DefaultProperty("Items")]
	public class WPFSplitButton : Button
	{
		/// <summary>
		/// Modes of the split button
		/// </summary>
		public enum SplitButtonMode
		{
			Split,
			Dropdown,
			Button
		}
		
		/// <summary>
		/// Points the default style key at this type, so the control takes its look from a theme
		/// style keyed to WPFSplitButton rather than the plain Button style.
		/// </summary>
		static WPFSplitButton()
		{
			// Inform the framework that generic button styles should
			// not apply to this control
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
				typeof(WPFSplitButton),
				new FrameworkPropertyMetadata(
					typeof(WPFSplitButton)));
		}
		
		/// <summary>
		/// Invoked whenever application code or internal processes (such as a rebuilding layout pass) call ApplyTemplate. 
		/// In simplest terms, this means the method is called just before a UI element displays in an application. 
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			ButtonBase part;

			// A template without a PART_DropDown button is allowed; then only Mode decides what a
			// click on the button does.
			if ((part = Template.FindName("PART_DropDown", this) as ButtonBase) != null)
			{
				// Dropdown_Click marks the event handled, so a click on the part opens the menu
				// without reaching Click handlers attached to the split button itself.
				part.Click += Dropdown_Click;
			}
		}
		
		/// <summary>
		/// Called on button click
		/// </summary>
		protected override void OnClick()
		{
			// Only Dropdown mode turns the whole button into a menu opener and suppresses Click;
			// Split and Button raise Click, and the template part still opens the menu.
			var invocationMode = Mode;
            if (invocationMode == SplitButtonMode.Dropdown)
			{
				OnDropdown();
			}
			else
			{
				base.OnClick();
			}
		}
		
		/// <summary>
		/// Gets items of the context menu
		/// </summary>
		public ItemCollection Items
		{
			get
			{
				// Creates the menu on first access, so items given as XAML content have a
				// collection to go into.
				EnsureContextMenuIsValid();
				return ContextMenu.Items;
			}
		}

		#region Properties
		
		/// <summary>
		/// Register the IsContextMenuOpenProperty DependencyProperty
		/// </summary>
		public static readonly DependencyProperty IsContextMenuOpenProperty
			= DependencyProperty.Register(
				"IsContextMenuOpen",
				typeof(bool),
				typeof(WPFSplitButton),
				new FrameworkPropertyMetadata(false, OnIsContextMenuOpenChanged));
		
		/// <summary>
		/// Property used for setting and getting context menu open state
		/// </summary>
		public bool IsContextMenuOpen
		{
			get
			{
				return (bool)GetValue(IsContextMenuOpenProperty);
			}
			set
			{
				SetValue(IsContextMenuOpenProperty, value);
			}
		}

		/// <summary>
		/// Register the mode property for the split-button
		/// </summary>
		public static readonly DependencyProperty ModeProperty
			= DependencyProperty.Register(
				"Mode",
				typeof(SplitButtonMode),
				typeof(WPFSplitButton),
				new FrameworkPropertyMetadata(SplitButtonMode.Split));

		/// <summary>
		/// Determines the placement of the split button and its contents
		/// </summary>
		public static readonly DependencyProperty PlacementProperty
			= ContextMenuService
				.PlacementProperty
				.AddOwner(typeof(WPFSplitButton), new FrameworkPropertyMetadata(
					PlacementMode.Bottom,
					OnPlacementChanged));

		/// <summary>
		/// Gets or sets the placement of the split buttons context
		/// </summary>
		public PlacementMode Placement
		{
			get
			{
				return (PlacementMode)GetValue(PlacementProperty);
			}
			set
			{
				SetValue(PlacementProperty, value);
			}
		}
		
		/// <summary>
		/// Determines the area relative to which the context menu is placed
		/// </summary>
		public static readonly DependencyProperty PlacementRectangleProperty
			= ContextMenuService
				.PlacementRectangleProperty
				.AddOwner(typeof(WPFSplitButton), new FrameworkPropertyMetadata(
					Rect.Empty,
					OnPlacementRectangleChanged));
		
		/// <summary>
		/// Gets or sets the area relative to which the context menu is placed
		/// </summary>
		public Rect PlacementRectangle
		{
			get
			{
				return (Rect)GetValue(PlacementRectangleProperty);
			}
			set
			{
				SetValue(PlacementRectangleProperty, value);
			}
		}

		/// <summary>
		/// Determines the position of the offset from its default position (which is defined by <see cref="Placement" />)
		/// </summary>
		public static readonly DependencyProperty HorizontalOffsetProperty
			= ContextMenuService
				.HorizontalOffsetProperty
				.AddOwner(typeof(WPFSplitButton), new FrameworkPropertyMetadata(
					0d,
					OnHorizontalOffsetChanged));
		
		/// <summary>
		/// Gets or sets the offset from its default position
		/// </summary>
		public double HorizontalOffset
		{
			get
			{
				return (double)GetValue(HorizontalOffsetProperty);
			}
			set
			{
				SetValue(HorizontalOffsetProperty, value);
			}
		}

		/// <summary>
		/// Determines the offset from its default position (which is defined by <see cref="Placement" />)
		/// </summary>
		public static readonly DependencyProperty VerticalOffsetProperty
			= ContextMenuService
				.VerticalOffsetProperty
				.AddOwner(typeof(WPFSplitButton), new FrameworkPropertyMetadata(
					0d,
					OnVerticalOffsetChanged));
		
		/// <summary>
		/// Gets or sets the offset from its default position
		/// </summary>
		public double VerticalOffset
		{
			get
			{
				return (double)GetValue(VerticalOffsetProperty);
			}
			set
			{
				SetValue(VerticalOffsetProperty, value);
			}
		}

		/// <summary>
		/// Gets or sets the display mode of the split-button
		/// </summary>
		public SplitButtonMode Mode
		{
			get
			{
				return (SplitButtonMode)GetValue(ModeProperty);
			}
			set
			{
				SetValue(ModeProperty, value);
			}
		}
		
		#endregion
		
		#region Event handlers
		
		private static void OnIsContextMenuOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// Keeps the menu's IsOpen in step with this property. The menu's Opened and Closed
			// handlers write this property back, so both sides change together.
			WPFSplitButton button = (WPFSplitButton)d;
			
			button.EnsureContextMenuIsValid();
			
			// An empty menu is never opened, even though the property keeps the value it was
			// given.
			if (!button.ContextMenu.HasItems)
			{
				return;
			}
			
			bool isOpen = (bool)e.NewValue;

			// Compares with the menu's current state, so the write-back from Opened or Closed does
			// not set IsOpen a second time.
			if (isOpen && !button.ContextMenu.IsOpen)
			{
				button.ContextMenu.IsOpen = true;
			}
			else if (!isOpen && button.ContextMenu.IsOpen)
			{
				button.ContextMenu.IsOpen = false;
			}
		}
		
		private static void OnPlacementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WPFSplitButton button = d as WPFSplitButton;
			
			if (button == null)
			{
				return;
			}
			
			button.EnsureContextMenuIsValid();
			button.ContextMenu.Placement = (PlacementMode)e.NewValue;
		}
		
		private static void OnPlacementRectangleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WPFSplitButton button = d as WPFSplitButton;
			
			if (button == null)
			{
				return;
			}
			
			button.EnsureContextMenuIsValid();
			button.ContextMenu.PlacementRectangle = (Rect)e.NewValue;
		}

		private static void OnHorizontalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WPFSplitButton button = d as WPFSplitButton;
			
			if (button == null)
			{
				return;
			}
			
			button.EnsureContextMenuIsValid();
			button.ContextMenu.HorizontalOffset = (double)e.NewValue;
		}
		
		private static void OnVerticalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WPFSplitButton button = d as WPFSplitButton;
			
			if (button == null)
			{
				return;
			}
			
			button.EnsureContextMenuIsValid();
			button.ContextMenu.VerticalOffset = (double)e.NewValue;
		}
		
		/// <summary>
		/// Only a menu created here gets the placement target and the Opened/Closed wiring. A
		/// ContextMenu assigned from outside is used as is, and IsContextMenuOpen does not follow
		/// it.
		/// </summary>
		private void EnsureContextMenuIsValid()
		{
			if (ContextMenu == null)
			{
				ContextMenu = new ContextMenu();
				ContextMenu.PlacementTarget = this;
				// Placement is copied because its default, Bottom, never raises the change
				// callback, while a ContextMenu defaults to MousePoint. The rectangle and offset
				// defaults already match the menu's own.
				ContextMenu.Placement = Placement;
				
				// Keeps the property true while the menu is open and false when it closes on its
				// own, for example after an outside click or a chosen item.
				ContextMenu.Opened += (sender, routedEventArgs) => IsContextMenuOpen = true;
				ContextMenu.Closed += (sender, routedEventArgs) => IsContextMenuOpen = false;
			}
		}
		
		private void OnDropdown()
		{
			EnsureContextMenuIsValid();
			
			if (!ContextMenu.HasItems)
			{
				return;
			}

			// Toggles: a second click on the dropdown closes a menu that is already open.
			ContextMenu.IsOpen = !IsContextMenuOpen;
		}
		
		private void Dropdown_Click(object sender, RoutedEventArgs e)
		{
			OnDropdown();
			e.Handled = true;
		}
		
		#endregion
	}
}
