using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LanleLia.GUILibrary
{
    /// <summary>
    /// Shows a colour as a swatch; a click on it opens a palette to pick another one from.
    /// </summary>
    public partial class ColourPickerControl : UserControl
    {
        /// <summary>
        /// Register the Colour DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ColourProperty
            = DependencyProperty.Register(
                "Colour",
                typeof(Color),
                typeof(ColourPickerControl),
                new FrameworkPropertyMetadata(Colors.Red, OnColourChanged));

        public ColourPickerControl()
        {
            InitializeComponent();
            this.swatch.Background = new SolidColorBrush(this.Colour);
        }

        /// <summary>
        /// Gets/sets the colour picked
        /// </summary>
        public Color Colour
        {
            get
            {
                return (Color)GetValue(ColourProperty);
            }
            set
            {
                SetValue(ColourProperty, value);
            }
        }

        private static void OnColourChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColourPickerControl picker = (ColourPickerControl)d;
            picker.swatch.Background = new SolidColorBrush((Color)e.NewValue);
        }

        private void Colours_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Each swatch of the palette is a Border with a SolidColorBrush background.
            Border b = e.Source as Border;
            if (b != null && b.Background is SolidColorBrush)
            {
                this.Colour = ((SolidColorBrush)b.Background).Color;
                this.popColours.IsOpen = false;
            }
        }
    }
}
