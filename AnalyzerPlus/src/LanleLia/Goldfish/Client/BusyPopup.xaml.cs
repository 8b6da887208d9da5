/*
 * Shows a busy overlay over a parent window while work runs, using a popup built on its own STA
 * thread with its own dispatcher. Show stores the parent, resets progress, subscribes to the
 * parent's activation events and starts a thread that waits half a second and then opens the
 * popup, unless Hide has already run. The static fields are shared by the caller's thread and the
 * popup thread, and calls from other threads are sent through the popup's dispatcher once
 * popupDisplayed is set. Hide needs an earlier Show, because it unsubscribes from the parent that
 * Show stored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Threading;
using System.Windows.Threading;

namespace LanleLia.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for BusyPopup.xaml
	/// </summary>
	public partial class BusyPopup : UserControl
	{
		/// <summary>
		/// Volatile because both the caller's thread and the popup thread read and write these.
		/// </summary>
		private static volatile Popup popup;
		private static volatile bool abortEarly;
		private static volatile bool popupDisplayed;
		private static Window parent;

		/// <summary>
		/// Progress reported before the popup exists is kept here and handed to the new BusyPopup
		/// when it is built.
		/// </summary>
		private static int currentMeas;
		private static int totalMeas;

		/// <summary>
		/// Show a busy popup on top of the given window
		/// </summary>
		public static void Show(string message, Window parentWindow)
		{
			parent = parentWindow;

			// Create the popup
			abortEarly = false;
			currentMeas = 0;
			totalMeas = 0;
			// Geometry is read here on the parent's own thread, since the popup thread cannot
			// touch the parent; a window at (100, 50) sized 800x600 gives a popup at (110, 80)
			// sized 780x560.
			double left = parent.Left + 10;
			double top = parent.Top + 30;
			double width = parent.ActualWidth - 20;
			double height = parent.ActualHeight - 40;

			parent.Deactivated += new EventHandler(parent_Deactivated);
			parent.Activated += new EventHandler(parent_Activated);

			Thread BusyThread = new Thread(new ParameterizedThreadStart(
					// Start busy display
				s =>
				{
					System.Threading.Thread.Sleep(500);	// Wait half a second before displaying to give progress report a chance to cancel
					if (abortEarly)
					{
						return;
					}

					popup = new Popup();
					BusyPopup wip = new BusyPopup(message);
					wip.SetProgressNow(currentMeas, totalMeas);
					popup.Child = wip;
					popup.AllowsTransparency = true;
					popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Absolute;
					popup.HorizontalOffset = left;
					popup.VerticalOffset = top;
					popup.Width = width;
					popup.Height = height;
					popup.Closed += new EventHandler(popup_Closed);
					// A Hide that arrives while the popup is being built sets abortEarly, so the
					// popup is dropped here instead of opened.
					if (abortEarly)
					{
						popup.Closed -= new EventHandler(popup_Closed);
						popup = null;
						return;
					}
					popupDisplayed = true;
					popup.IsOpen = true;
					// Blocks and pumps this thread's messages until popup_Closed shuts the
					// dispatcher down, then clears the shared state.
					System.Windows.Threading.Dispatcher.Run();
					popupDisplayed = false;
					popup.Closed -= new EventHandler(popup_Closed);
					popup = null;
				}
			));
			BusyThread.Name = "Busy Popup";
			// WPF elements need an STA thread; as a background thread it does not keep the process
			// alive.
			BusyThread.SetApartmentState(ApartmentState.STA);
			BusyThread.IsBackground = true;
			BusyThread.Start();
		}

		private static void popup_Closed(object sender, EventArgs e)
		{
			Popup p = sender as Popup;
			if (p != null)
			{
				// Ending the popup's dispatcher makes Dispatcher.Run return on the popup thread,
				// which then exits.
				p.Dispatcher.InvokeShutdown();
			}
		}

		private static void parent_Activated(object sender, EventArgs e)
		{
			// main window is Activated; show busy popup
			try
			{
				if (popup != null)
				{
					// A call from the parent's thread is re-sent to the popup's dispatcher; any
					// exception is swallowed.
					if (!popup.CheckAccess() && popupDisplayed)
					{
						EventHandler d = new EventHandler(parent_Activated);
						popup.Dispatcher.Invoke(d, sender, e);
						return;
					}
					popup.Child.Visibility = Visibility.Visible;
				}
			}
			catch (Exception)
			{
			}
		}

		private static void parent_Deactivated(object sender, EventArgs e)
		{
			// main window is Deactivated; hide busy popup
			try
			{
				if (popup != null)
				{
					if (!popup.CheckAccess() && popupDisplayed)
					{
						EventHandler d = new EventHandler(parent_Deactivated);
						popup.Dispatcher.Invoke(d, sender, e);
						return;
					}
					popup.Child.Visibility = Visibility.Hidden;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Hide the busy popup
		/// </summary>
		public static void Hide()
		{
			// Set first, so a thread still in its half-second wait returns without opening
			// anything.
			abortEarly = true;
			if (popup != null && popupDisplayed)
			{
				// HidePopup runs on the popup's thread; setting IsOpen to false raises Closed,
				// which ends that thread's dispatcher.
				HidePopupDelegate d = HidePopup;
				popup.Dispatcher.Invoke(d);
			}
			parent.Deactivated -= new EventHandler(parent_Deactivated);
			parent.Activated -= new EventHandler(parent_Activated);
		}

		delegate void HidePopupDelegate();

		private static void HidePopup()
		{
			if (popup != null)
			{
				popup.IsOpen = false;
			}
		}

		delegate void SetProgressDelegate(int current, int total);
		delegate void SetStateDelegate(bool generatingThumbnails);

		/// <summary>
		/// Update the progress report
		/// </summary>
		internal static void SetProgress(int current, int total)
		{
			// Without a popup, the values are stored for when it gets built.
			if (popup != null)
			{
				if (!popup.CheckAccess())
				{
					// Once the popup is shown, the call is re-sent to its thread; before that, the
					// values are only stored.
					if (popupDisplayed)
					{
						SetProgressDelegate d = SetProgress;
						popup.Dispatcher.Invoke(d, current, total);
					}
					else
					{
						currentMeas = current;
						totalMeas = total;
					}
					return;
				}

				// Graph rebuilding popup
				BusyPopup w = popup.Child as BusyPopup;
				w.SetProgressNow(current, total);
			}
			else
			{
				currentMeas = current;
				totalMeas = total;
			}
		}

		/// <summary>
		/// Update the state (e.g. document in memory or graph rebuilding)
		/// </summary>
		internal static void SetState(bool generatingThumbnails)
		{
			try
			{
				if (popup != null)
				{
					if (!popup.CheckAccess() && popupDisplayed)
					{
						SetStateDelegate d = SetState;
						popup.Dispatcher.Invoke(d, generatingThumbnails);
						return;
					}

					// Graph rebuilding popup
					BusyPopup w = popup.Child as BusyPopup;
					w.SetStateNow(generatingThumbnails);
				}
			}
			catch (Exception)	// dodge InvalidOperationExceptions and ModalExceptions if the popup is closed before being initialised
			{
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public BusyPopup(string message)
		{
			InitializeComponent();
			this.textBlock1.Text = message;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
		}

		private void SetProgressNow(int current, int total)
		{
		}

		private void SetStateNow(bool generatingThumbnails)
		{
			// If called from another thread, it re-invokes itself on the label's dispatcher.
			if (this.lblAudio.CheckAccess())
			{
				if (generatingThumbnails)
				{
					this.lblAudio.Visibility = System.Windows.Visibility.Visible;
				}
				else
				{
					this.lblAudio.Visibility = System.Windows.Visibility.Collapsed;
				}
			}
			else
			{
				SetStateDelegate d = SetStateNow;
				this.lblAudio.Dispatcher.Invoke(d, generatingThumbnails);
			}
		}
	}
}
