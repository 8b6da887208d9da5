// Stand-in for Telerik UI for WPF: a text box that shows a watermark while it is empty and unfocused.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A <see cref="TextBox"/> with <see cref="WatermarkContent"/>.
    /// </summary>
    public class RadWatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkContentProperty =
            DependencyProperty.Register("WatermarkContent", typeof(object), typeof(RadWatermarkTextBox), new PropertyMetadata(null, (d, e) => ((RadWatermarkTextBox)d).UpdateWatermark()));

        private WatermarkAdorner adorner;

        public RadWatermarkTextBox()
        {
            this.Loaded += (s, e) => this.UpdateWatermark();
            this.GotKeyboardFocus += (s, e) => this.UpdateWatermark();
            this.LostKeyboardFocus += (s, e) => this.UpdateWatermark();
        }

        public object WatermarkContent
        {
            get { return this.GetValue(WatermarkContentProperty); }
            set { this.SetValue(WatermarkContentProperty, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            this.UpdateWatermark();
        }

        private void UpdateWatermark()
        {
            if (this.adorner == null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
                if (layer == null)
                {
                    return;
                }
                this.adorner = new WatermarkAdorner(this);
                layer.Add(this.adorner);
            }
            this.adorner.InvalidateVisual();
        }

        /// <summary>
        /// Draws the watermark text over the empty text box.
        /// </summary>
        private class WatermarkAdorner : Adorner
        {
            public WatermarkAdorner(RadWatermarkTextBox box)
                : base(box)
            {
                this.IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                RadWatermarkTextBox box = (RadWatermarkTextBox)this.AdornedElement;
                if (box.WatermarkContent == null || box.Text.Length > 0 || box.IsKeyboardFocused)
                {
                    return;
                }
                // The content is drawn only as its ToString text in gray. Telerik's box presents
                // WatermarkContent as content, so an element set there shows as itself.
                FormattedText text = new FormattedText(box.WatermarkContent.ToString(), CultureInfo.CurrentCulture, box.FlowDirection,
                    new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch), box.FontSize, Brushes.Gray);
                drawingContext.DrawText(text, new Point(box.Padding.Left + box.BorderThickness.Left + 3, (box.ActualHeight - text.Height) / 2));
            }
        }
    }
}
