/*
 * Saves a picture of a given visual element to an image file. On load the window fills a list of
 * four size presets, with the custom one at CustomIndex, and writes the element's on-screen size
 * into the width and height fields. Choosing a preset enables those fields only for the custom
 * entry. Save works out the size from the preset, clamps it, asks for a file name, renders the
 * element stretched onto a white bitmap of that size, and encodes it in the format the file's
 * extension names.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LanleLia.GUILibrary.Utils.Export
{
    /// <summary>
    /// Asks for an image size and a file, then saves a picture of a visual element (a chart, a
    /// grid) to that file.
    /// </summary>
    public partial class SaveVisualToImage : Window
    {
        /// <summary>
        /// Position of the Custom entry in cmbSize; the entries are added in a fixed order on load,
        /// so this must match that order.
        /// </summary>
        private const int CustomIndex = 3;

        /// <summary>
        /// The element the picture is taken of
        /// </summary>
        private Visual visual;

        public SaveVisualToImage(Visual visual)
        {
            this.InitializeComponent();
            this.visual = visual;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = LanleLia.Squid.Languages.Language.SaveImage;
            this.lblSize.Content = LanleLia.Squid.Languages.Language.Size;
            this.lblWidth.Content = LanleLia.Squid.Languages.Language.Width;
            this.lblHeight.Content = LanleLia.Squid.Languages.Language.Height;
            this.btnSave.Content = LanleLia.Squid.Languages.Language.Save;
            this.btnCancel.Content = LanleLia.Squid.Languages.Language.Cancel;

            // The same presets as the graph's Save image window: on screen, large, small, custom.
            this.cmbSize.Items.Add(LanleLia.Squid.Languages.Language.OnScreen);
            this.cmbSize.Items.Add(LanleLia.Squid.Languages.Language.Large + " (1400 x 800)");
            this.cmbSize.Items.Add(LanleLia.Squid.Languages.Language.Small + " (600 x 400)");
            this.cmbSize.Items.Add(LanleLia.Squid.Languages.Language.Custom);
            this.cmbSize.SelectedIndex = 0;

            // Rounds the on-screen size up, so 812.4 x 300 becomes 813 and 300. Switching to
            // custom then starts from the element's own size.
            Size size = OnScreenSize();
            this.txtWidth.Text = ((int)Math.Ceiling(size.Width)).ToString();
            this.txtHeight.Text = ((int)Math.Ceiling(size.Height)).ToString();
        }

        private void cmbSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the custom preset lets the width and height be typed in.
            bool custom = this.cmbSize.SelectedIndex == CustomIndex;
            this.txtWidth.IsEnabled = custom;
            this.txtHeight.IsEnabled = custom;
            this.lblWidth.IsEnabled = custom;
            this.lblHeight.IsEnabled = custom;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The on-screen size is the default and is kept for index 0, the on-screen preset.
            Size size = OnScreenSize();
            int width = (int)Math.Ceiling(size.Width);
            int height = (int)Math.Ceiling(size.Height);

            switch (this.cmbSize.SelectedIndex)
            {
                case 1:
                    width = 1400;
                    height = 800;
                    break;

                case 2:
                    width = 600;
                    height = 400;
                    break;

                case CustomIndex:
                    // A field that does not parse keeps the on-screen size.
                    int typed;
                    if (int.TryParse(this.txtWidth.Text, out typed))
                    {
                        width = typed;
                    }
                    if (int.TryParse(this.txtHeight.Text, out typed))
                    {
                        height = typed;
                    }
                    break;
            }

            // Each side is clamped to 50..5000 pixels, whatever the preset or the typed value. For
            // example, a typed width of 20 or a negative width becomes 50, and 9000 becomes 5000.
            width = Math.Min(Math.Max(width, 50), 5000);
            height = Math.Min(Math.Max(height, 50), 5000);

            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = LanleLia.Squid.Languages.Language.SaveImageFilter;
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dialog.FileName = LanleLia.Squid.Languages.Language.SaveImageName;
            dialog.AddExtension = true;
            dialog.DefaultExt = ".png";

            // ShowDialog returns a nullable bool, and only a confirmed file name is written.
            // Setting DialogResult then closes this window; cancelling the file dialog leaves it
            // open.
            if (dialog.ShowDialog(this) == true)
            {
                // AddExtension with DefaultExt adds .png to a name typed without an extension, so
                // such a name is saved as PNG.
                BitmapEncoder encoder = CreateEncoder(dialog.FileName);
                encoder.Frames.Add(BitmapFrame.Create(Render(width, height)));
                using (FileStream stream = File.Create(dialog.FileName))
                {
                    encoder.Save(stream);
                }

                this.DialogResult = true;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The size the element has on the screen.
        /// </summary>
        private Size OnScreenSize()
        {
            FrameworkElement element = this.visual as FrameworkElement;
            // A laid-out element gives its actual size. An element that is not a FrameworkElement
            // or has no size yet falls back to the bounds of what it draws, and to 50 x 50 if it
            // draws nothing.
            if (element != null && element.ActualWidth > 0 && element.ActualHeight > 0)
            {
                return new Size(element.ActualWidth, element.ActualHeight);
            }

            Rect bounds = VisualTreeHelper.GetDescendantBounds(this.visual);
            return bounds.IsEmpty ? new Size(50, 50) : bounds.Size;
        }

        /// <summary>
        /// Draws the element, stretched to the given size, on a white background.
        /// </summary>
        private BitmapSource Render(int width, int height)
        {
            // Painting white first gives transparent parts of the element a white background in
            // the saved image, also in formats without an alpha channel.
            Rect area = new Rect(0, 0, width, height);
            DrawingVisual drawing = new DrawingVisual();
            using (DrawingContext context = drawing.RenderOpen())
            {
                context.DrawRectangle(Brushes.White, null, area);
                VisualBrush brush = new VisualBrush(this.visual);
                // Fill stretches the element to the target size without keeping its aspect ratio.
                // For example, an 813 x 300 element saved at 600 x 400 is narrowed and made
                // taller.
                brush.Stretch = Stretch.Fill;
                context.DrawRectangle(brush, null, area);
            }

            // At 96 dpi one device-independent unit is one pixel, so the bitmap has exactly width
            // x height pixels.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawing);
            return bitmap;
        }

        /// <summary>
        /// Picks the image format from the file's extension; PNG where it names none known.
        /// </summary>
        private static BitmapEncoder CreateEncoder(string fileName)
        {
            // The extension is compared in lower case, so .JPG and .jpg both give JPEG; any other
            // or missing extension falls to PNG.
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return new JpegBitmapEncoder();
                case ".bmp":
                    return new BmpBitmapEncoder();
                case ".gif":
                    return new GifBitmapEncoder();
                case ".tif":
                case ".tiff":
                    return new TiffBitmapEncoder();
                default:
                    return new PngBitmapEncoder();
            }
        }
    }
}
