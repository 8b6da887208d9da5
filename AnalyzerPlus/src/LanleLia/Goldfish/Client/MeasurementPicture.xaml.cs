/*
 * Lets the user attach one photo to a measurement and store it in the database. On load the window
 * keeps a copy of the current picture bytes. A background search lists JPEG files under the
 * AnalyzerPlus pictures folder whose EXIF creation time lies near the measurement, sorted by time
 * and scored by closeness. Choosing a listed photo, or browsing for any file, reads it and shrinks
 * it to at most 1000 pixels on its longer side. The result goes into measurement.Picture. Save
 * writes those bytes to the Measurement row, while Cancel puts the saved copy back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Drawing.Imaging;
using LanleLia.Data;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Extra;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for MeasurementPicture.xaml
    /// </summary>
    public partial class MeasurementPicture : Window
    {
        /// <summary>
        /// Pairs a photo path with its EXIF data and orders photos by EXIF creation time. CompareTo
        /// casts its argument, so comparing with any other type throws InvalidCastException, and
        /// passing null throws NullReferenceException.
        /// </summary>
        public class ImageWithScore : IComparable
        {
            private string fileName;
            private ExifData exif;
            private int score;
            public string FileName
            {
                get { return fileName; }
            }
            public ExifData Exif
            {
                get { return exif; }
            }
            public int Score
            {
                get { return score; }
                set { score = value; }
            }
            /// <summary>
            /// Gives text only for scores 1 to 99. A score of 0 (outside the scoring range) and a
            /// score of 100 (taken during the measurement) both show as an empty string.
            /// </summary>
            public string ScoreString 
            {
                get
                {
                    if (score > 0 && score < 100)
                        return score.ToString();
                    return "";
                }
            }
            public ImageWithScore(string f, ExifData e)
            {
                fileName = f;
                exif = e;
            }

            public int CompareTo(object obj)
            {
                return exif.CreationTime.CompareTo(((ImageWithScore)obj).exif.CreationTime);
            }
        }

        /// <summary>
        /// Resolves to the user's My Pictures folder plus "AnalyzerPlus" with a trailing separator.
        /// The search below walks this folder and all its subfolders.
        /// </summary>
        private static readonly string PHOTOS_PATH = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) +
                        Path.DirectorySeparatorChar + "AnalyzerPlus" + Path.DirectorySeparatorChar;
        private const int maxOffsetScore = 300; // Score falls from 100 to 0 over this many seconds away.
        /// <summary>
        /// This is 1800 seconds, or 30 minutes. Photos taken between 300 and 1800 seconds outside
        /// the measurement are still listed, with score 0.
        /// </summary>
        private const int maxOffset = maxOffsetScore * 6; // Pictures further away than this are ignored.
        
        private LanleLia.Goldfish.GoldfishCore core;
        private LanleLia.Goldfish.Data.GoldfishMeasurement measurement;

        /// <summary>
        /// Holds the picture bytes as they were when the window loaded. Cancel restores them,
        /// because each selection overwrites measurement.Picture straight away.
        /// </summary>
        byte[] backup;

        /// <summary>
        /// Bound to lstPhotos, so it is only changed on the UI thread, through Dispatcher.Invoke in
        /// bw_DoWork.
        /// </summary>
        ObservableCollection<ImageWithScore> images;

        public MeasurementPicture(LanleLia.Goldfish.GoldfishCore core, LanleLia.Goldfish.Data.GoldfishMeasurement measurement)
        {
            InitializeComponent();
            this.core = core;
            this.measurement = measurement;

            images = new ObservableCollection<ImageWithScore>();
            lstPhotos.ItemsSource = images;

            Title = LanleLia.Squid.Languages.Language.Picture;
            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            btnCancel.Content = LanleLia.Squid.Languages.Language.Cancel;
            btnFind.Content = LanleLia.Squid.Languages.Language.FindPictures;
            btnSave.Content = LanleLia.Squid.Languages.Language.AttachSelectedPicture;
            lblNotFound.Text = LanleLia.Squid.Languages.Language.NoPicturesFound;
            btnBrowse.Content = LanleLia.Squid.Languages.Language.BrowseForPicture;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This copy must be taken before any selection, since lstPhotos_SelectionChanged
            // replaces Picture in place.
            backup = ((GoldfishMeasurement)measurement).Picture;
            imgPicture.Source = ((GoldfishMeasurement)measurement).PictureFull;
            // Check if photo directory exists.
            if (!Directory.Exists(PHOTOS_PATH))
                Directory.CreateDirectory(PHOTOS_PATH);
        }

        /// <summary>
        /// Starts the photo search on a BackgroundWorker so the window stays responsive. The wait
        /// cursor is reset in bw_RunWorkerCompleted, and the find button stays hidden afterwards.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            lstPhotos.Cursor = Cursors.Wait;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(bw_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            worker.RunWorkerAsync();
            btnFind.Visibility = Visibility.Hidden;
            lblNotFound.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Runs on the worker thread. It reads EXIF data from each candidate file, keeps those in
        /// the time window, and hands each one to the UI thread for insertion.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Search for files.
            List<string> files = new List<string>();
            // The search is recursive, and the two patterns cover both common JPEG extensions.
            files.AddRange(Directory.GetFiles(PHOTOS_PATH, "*.jpg", SearchOption.AllDirectories));
            files.AddRange(Directory.GetFiles(PHOTOS_PATH, "*.jpeg", SearchOption.AllDirectories));

            foreach (string file in files)
            {
                ExifData exif = ExifData.Extract(file);
                // Both bounds are inclusive. Example: for a measurement from 10:00:00 to 10:10:00,
                // a photo from 10:35:00 (1500 s after the end) is kept, but one from 10:41:00
                // (1860 s after) is skipped.
                if (exif.CreationTime >= ((MeasurementBase)measurement).StartTime.AddSeconds(-maxOffset) &&
                    exif.CreationTime <= ((MeasurementBase)measurement).EndTime.AddSeconds(maxOffset))
                {
                    var img = new ImageWithScore(file, exif);
                    img.Score = CalculateScore(exif);

                    // Find correct insert position, sort by creation time in ascending order.
                    int insertIndex = images.Count;
                    // Finds the first existing item that is strictly later. Photos with equal
                    // times therefore go after the ones already listed, and a photo later than all
                    // others goes at the end. Only this thread inserts, so the count read here
                    // stays valid until the Invoke.
                    for (int i = 0; i < images.Count; i++)
                    {
                        if (img.CompareTo(images[i]) < 0)
                        {
                            insertIndex = i;
                            break;
                        }
                    }

                    // Invoke blocks until the UI thread has inserted the item, because a
                    // collection bound to a ListBox must not change from another thread.
                    Dispatcher.Invoke((Action)delegate()
                    {
                        images.Insert(insertIndex, img);
                    });
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. It scrolls to the highest-scoring photo, and with ties the
        /// earliest one wins because of the strict comparison. It selects that photo only when the
        /// measurement has no picture yet, so an existing attachment is not replaced. Selecting it
        /// raises SelectionChanged, which loads the image.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            lstPhotos.Cursor = Cursors.Arrow;
            if (images.Count > 0)
            {
                // Find item with max score.
                ImageWithScore maxFound = null;
                foreach (ImageWithScore img in images)
                    if (maxFound == null || img.Score > maxFound.Score)
                        maxFound = img;
                lstPhotos.ScrollIntoView(maxFound);

                if (((GoldfishMeasurement)measurement).Picture == null || ((GoldfishMeasurement)measurement).Picture.Length == 0)
                    lstPhotos.SelectedItem = maxFound;
            }
            else
            {
                lblNotFound.Visibility = Visibility.Visible;
                btnBrowse.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns 100 inside the measurement. Outside it, the score falls linearly with the
        /// distance to the nearer of start or end, reaching 0 at 300 s. Example: a photo 120 s
        /// after the end gives (300 − 120) / 300 × 100 = 60. One 400 s before the start gives 0.
        /// </summary>
        private int CalculateScore(ExifData exif)
        {
            int score = 0;
            if (exif.CreationTime >= ((MeasurementBase)measurement).StartTime && exif.CreationTime <= ((MeasurementBase)measurement).EndTime)
            {
                // Perfect match!
                score = 100;
            }
            else
            {
                double startOffset = (exif.CreationTime - ((MeasurementBase)measurement).StartTime).TotalSeconds;
                double endOffset = (exif.CreationTime - ((MeasurementBase)measurement).EndTime).TotalSeconds;
                // Only one of these offsets is near zero for a photo outside the interval, so the
                // minimum is the distance to the nearest edge.
                double offset = Math.Min(Math.Abs(startOffset), Math.Abs(endOffset));
                // Score falls linearly with the offset.
                if (offset < maxOffsetScore)
                    score = (int)(((double)(maxOffsetScore - offset) / maxOffsetScore) * 100.0);
            }
            return score;
        }

        /// <summary>
        /// Loads the selected photo as the measurement picture. If reading or decoding throws one
        /// of the caught exceptions, Picture keeps its earlier value, yet the preview is refreshed
        /// and Save is still enabled.
        /// </summary>
        private void lstPhotos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstPhotos.SelectedItem != null)
            {
                // Load image, resize and update.
                try
                {
                    byte[] imageData = File.ReadAllBytes(((ImageWithScore)lstPhotos.SelectedItem).FileName);
                    // Image.FromStream throws ArgumentException for data that is not a valid
                    // image, which is one reason that exception is caught.
                    measurement.Picture = ResizeImage(imageData, 1000);
                }
                catch (IOException) { }
                catch (ArgumentException) { }
                catch (UnauthorizedAccessException) { }
                imgPicture.Source = measurement.PictureFull;
                btnSave.IsEnabled = true;
            }
            else
            {
                btnSave.IsEnabled = false;
            }
        }

        /// <summary>
        /// Scales the image so that its longer side is at most targetSize, keeping the aspect ratio
        /// and never enlarging, and returns JPEG bytes. Example: 4000×3000 at 1000 gives 1000×750,
        /// and 3000×4000 gives 750×1000. A square image takes the width branch. The stream is
        /// decoded twice, once here for the size and once below for drawing.
        /// </summary>
        public static byte[] ResizeImage(byte[] imageFile, int targetSize)
        {
            using (System.Drawing.Image original = System.Drawing.Image.FromStream(new System.IO.MemoryStream(imageFile)))
            {
                int targetH, targetW;
                if (original.Height > original.Width)
                {
                    if (original.Height > targetSize)
                    {
                        targetH = targetSize;
                        // Truncation can give 0 for a very thin image, for example 1×5000 gives
                        // width 0. The Bitmap constructor then throws ArgumentException, which
                        // both callers catch.
                        targetW = (int)(original.Width * ((float)targetSize / (float)original.Height));
                    }
                    else
                    {
                        targetH = original.Height;
                        targetW = original.Width;
                    }
                }
                else
                {
                    if (original.Width > targetSize)
                    {
                        targetW = targetSize;
                        targetH = (int)(original.Height * ((float)targetSize / (float)original.Width));
                    }
                    else
                    {
                        targetH = original.Height;
                        targetW = original.Width;
                    }
                }

                using (System.Drawing.Image imgPhoto = System.Drawing.Image.FromStream(new System.IO.MemoryStream(imageFile)))
                using (Bitmap bmPhoto = new Bitmap(targetW, targetH, PixelFormat.Format24bppRgb))
                {
                    // Output is always 24-bit RGB at 72 dpi, whatever the source format or
                    // resolution.
                    bmPhoto.SetResolution(72, 72);
                    using (Graphics grPhoto = Graphics.FromImage(bmPhoto))
                    {
                        grPhoto.SmoothingMode = SmoothingMode.AntiAlias;
                        grPhoto.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        grPhoto.PixelOffsetMode = PixelOffsetMode.HighQuality;

                        grPhoto.DrawImage(imgPhoto, new Rectangle(0, 0, targetW, targetH), 0, 0, original.Width, original.Height, GraphicsUnit.Pixel);

                        MemoryStream mm = new MemoryStream();
                        bmPhoto.Save(mm, ImageFormat.Jpeg);
                        return mm.GetBuffer();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the current picture bytes to the Measurement row with this measurement's ID,
        /// using parameters, then opens, uses, closes and disposes the connection taken from
        /// core.MainDatabase. DialogResult true reports success to the caller.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            DBCommand cmd = new DBCommand();
            cmd.CommandText = "UPDATE Measurement SET Picture = @Picture WHERE ID = @ID";
            cmd.AddParameter("@ID", measurement.Id);
            cmd.AddParameter("@Picture", measurement.Picture);
            DBConnection database = core.MainDatabase;
            database.Open();
            database.Execute(cmd);
            database.Close();
            database.Dispose();
            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Cancel path. Restoring the backup undoes any in-memory change made by selecting or
        /// browsing, since nothing was written to the database.
        /// </summary>
        private void button1_Click_1(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            ((GoldfishMeasurement)measurement).Picture = backup;
            this.Close();
        }

        /// <summary>
        /// Fallback when the search finds nothing, or for any file the user picks. The image goes
        /// through the same read, resize and preview steps as a list selection.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Browse for file.
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            ofd.Filter = LanleLia.Squid.Languages.Language.SaveImageFilter;
            // FilterIndex is one-based, so this preselects the third filter in the localized
            // filter string.
            ofd.FilterIndex = 3;
            ofd.DefaultExt = "jpg";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string file = ofd.FileName;
                // Load image, resize and update.
                try
                {
                    byte[] imageData = File.ReadAllBytes(file);
                    measurement.Picture = ResizeImage(imageData, 1000);
                }
                catch (IOException) { }
                catch (ArgumentException) { }
                catch (UnauthorizedAccessException) { }
                imgPicture.Source = measurement.PictureFull;
                btnSave.IsEnabled = true;
            }
        }
    }
}
