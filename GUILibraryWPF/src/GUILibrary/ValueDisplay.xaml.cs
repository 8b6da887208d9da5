using System.Windows.Controls;

namespace LanleLia.GUILibrary
{
    /// <summary>
    /// One row of a value list: the name of a value on the left, the value with its unit on the
    /// right.
    /// </summary>
    public partial class ValueDisplay : UserControl
    {
        public ValueDisplay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets/sets the name shown for the value
        /// </summary>
        public string ValueName
        {
            get
            {
                return this.lblName.Text;
            }
            set
            {
                this.lblName.Text = value;
            }
        }

        /// <summary>
        /// Gets/sets the value text, units included
        /// </summary>
        public string Value
        {
            get
            {
                return this.lblValue.Text;
            }
            set
            {
                this.lblValue.Text = value;
            }
        }
    }
}
