/*
 * Shows one step of a guided tutorial as a WPF user control with a title, description text and
 * Next/Exit buttons. The detailed constructor anchors the tip to a target control: it works out a
 * screen position beside that control and turns an arrow image toward it. The short constructor
 * builds a free-standing, movable tip with no anchor. Next or Exit sets DialogResult and then
 * raises NextClicked or ExitClicked, so a caller must attach handlers to both events before a
 * button is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanleLia.Squid.Resources;

namespace LanleLia.Goldfish.Client
{
    public partial class TutorialTooltip : System.Windows.Controls.UserControl
    {
        #region Global Variables................................................................................
        /// <summary>
        /// Screen coordinates set only by the anchored constructor; the short constructor leaves
        /// them at (0,0).
        /// </summary>
        private Point location;
        /// <summary>
        /// True only for tips built by the short constructor.
        /// </summary>
        private bool movable;
        /// <summary>
        /// True for anchored tips and false for free-standing ones.
        /// </summary>
        public bool hasColorBrush;
        #endregion
        #region Public Properties..............................................................................
        public Control Control { get; set; }
        public event NextHandler NextClicked;
        public event ExitHandler ExitClicked;

        public enum WindowPosition { Top, Bottom, Left, Right, None };
        public enum ActionBefore
        {
            SwitchToSummaryTab, SwitchToTimeHistoryTab, SwitchToOctaveTab,
            SwitchToHearingDefendersTab, SwitchToReportsTab, OpenComboBox,ChangeComboBox, None
        };
        public enum ActionAfter { EnableComboBox, None };
        public ActionBefore Actionbefore { get; set; }
        public ActionAfter Actionafter { get; set; }
        /// <summary>
        /// Null until a button is clicked, then true for Next and false for Exit.
        /// </summary>
        private System.Nullable<bool> dialogResult;     
        public System.Nullable<bool> DialogResult
        {
            get { return dialogResult; }
            set { dialogResult = value; }
        }
        public Point Location { get { return location; } set { location = value; } }

        #endregion
        #region Public Methods..................................................................................
        public TutorialTooltip(string title, string description, Control control,
            WindowPosition? position, ActionBefore actionBefore, ActionAfter actionAfter)
        {
            InitializeComponent();
            Actionbefore = actionBefore;
            Actionafter = actionAfter;
            Control = control;
            // The arrow starts as the "Up" image; only Top (180°) and Right (270°) rotate it.
            arrowImage.Source = new BitmapImage(new Uri(ImageManager.GetPath("Up")));
            Location = control.PointToScreen(new Point(Control.ActualWidth, 0));
            switch (position)
            {
                case WindowPosition.Top:
                    // Centers the tip horizontally over the control and places it one tip-height
                    // above it. For example, a control 200 wide and a tip 300 wide give x = 100 −
                    // 150 = −50.
                    Location = control.PointToScreen(new Point(Control.ActualWidth / 2 - Width / 2, 0 - Height));
                    arrowImage.Margin = new Thickness(0, 0, 94, 0);
                    arrowImage.RenderTransform = new RotateTransform(180);
                    break;
                case WindowPosition.Bottom:
                    // Centered below the control, with the unrotated up arrow pointing back at it.
                    Location = control.PointToScreen(new Point(Control.ActualWidth / 2 - Width / 2, Control.ActualHeight));
                    break;
                case WindowPosition.Left:
                    // Shifts left by the tip's own width, so its right edge meets the control's
                    // left edge.
                    Location = control.PointToScreen(new Point(0 - Width, 0));
                    break;
                case WindowPosition.Right:
                    Location = control.PointToScreen(new Point(Control.ActualWidth, 0));
                    arrowImage.RenderTransform = new RotateTransform(270);
                    break;
                case WindowPosition.None:
                    Location = control.PointToScreen(new Point(0, 0));
                    break;
                // A null position lands here: it is placed like Right, but the arrow is not
                // rotated.
                default:
                    Location = control.PointToScreen(new Point(Control.ActualWidth, 0));
                    break;
            }
            lblTitle.Content = title;
            txtBlockDescription.Text = description;
            movable = false;
            hasColorBrush = true;
        }

        public TutorialTooltip(string title, string description)
        {
            InitializeComponent();
            lblTitle.Content = title;
            txtBlockDescription.Text = description;
            movable = true;
            hasColorBrush = false;
        }
        #endregion
        #region Private Methods.................................................................................

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (!movable)
                    return;
            }
        }
        public delegate void NextHandler(object sender, EventArgs e);
        public delegate void ExitHandler(object sender, EventArgs e);
        /// <summary>
        /// Sets the result before raising the event so that handlers can read DialogResult.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            NextClicked(sender, e);
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            ExitClicked(sender, e);
        }

        #endregion

    }
}
