/*
 * Shows a dialog that creates or edits a Place record and writes it to the main database. The text
 * boxes copy each change straight into the held Place as the user types, so a Place passed in for
 * editing changes live, and Cancel restores it from a copy taken at construction. OK rejects a
 * blank name, then SaveToDatabase runs an INSERT or UPDATE. A new Place gets its database ID and
 * is registered with the core only after a successful insert. A third constructor skips the window
 * setup and saves a named Place at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanleLia.Squid.Database;
using System.Windows.Controls.Primitives;
using LanleLia.GUILibrary;
using LanleLia.Squid;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for EditPlace.xaml
    /// </summary>
    public partial class EditPlace : Window
    {
        private LanleLia.Goldfish.GoldfishCore core;
        /// <summary>
        /// true if creating new place, false if editing existing.
        /// </summary>
        private bool create;
        /// <summary>
        /// The Place the text boxes write into; in edit mode this is the caller's own object, not a
        /// copy.
        /// </summary>
        private LanleLia.Goldfish.Data.Place place;
        /// <summary>
        /// Copy of the edited Place's values, taken only in edit mode; it stays null when creating,
        /// which is why Cancel reads it only when create is false.
        /// </summary>
        private LanleLia.Goldfish.Data.Place backup;
        /// <summary>
        /// Shows the blank-name error beside txtName; every OK click clears it first.
        /// </summary>
        private ErrorProvider ep;     
        /// <summary>
        /// Message of the last database error raised by SaveToDatabase, or null if it succeeded.
        /// </summary>
        private string saveError;
        /// <summary>
        /// Gives the caller the created or edited Place after the dialog closes; after a Cancel in
        /// edit mode its fields hold their values from construction again.
        /// </summary>
        public LanleLia.Goldfish.Data.Place Place
        {
            get { return place; }
        }
        /// <summary>
        /// Sets up the window for a new, blank Place; the edit constructor chains here for the icon
        /// and labels.
        /// </summary>
        public EditPlace(LanleLia.Goldfish.GoldfishCore core)
        {
            InitializeComponent();
            this.core = core;
            create = true;
            place = new LanleLia.Goldfish.Data.Place();
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = LanleLia.Squid.Languages.Language.Place;
            btnOK.Content = LanleLia.Squid.Languages.Language.OK;
            btnCancel.Content = LanleLia.Squid.Languages.Language.Cancel;
            lblBuilding.Content = LanleLia.Squid.Languages.Language.Building;
            lblName.Content = LanleLia.Squid.Languages.Language.Name;
            lblSite.Content = LanleLia.Squid.Languages.Language.Site;
            lblNotes.Content = LanleLia.Squid.Languages.Language.Notes;
            btnPicture.Content = LanleLia.Squid.Languages.Language.ChangePicture;
            imgPicture.ToolTip = LanleLia.Squid.Languages.Language.ClickToEnlarge;
            ep = new ErrorProvider();
        }
        /// <summary>
        /// Edit mode runs the full setup above first, then swaps in the caller's Place and copies
        /// its values for Cancel.
        /// </summary>
        public EditPlace(LanleLia.Goldfish.GoldfishCore core, LanleLia.Goldfish.Data.Place place)
            : this(core)
        {
            create = false;
            this.place = place;
            backup = new LanleLia.Goldfish.Data.Place(place);
        }
        /// <summary>
        /// Neither calls InitializeComponent nor chains to the window setup, so no controls, labels
        /// or ErrorProvider are created. A non-empty name is inserted at once; an empty name saves
        /// nothing.
        /// </summary>
        public EditPlace(LanleLia.Goldfish.GoldfishCore core, string placeName)
        {
            this.core = core;
            create = true;
            place = new LanleLia.Goldfish.Data.Place();
            place.Name = placeName;
            if (placeName.Length>0)
            {
                SaveToDatabase();
            }
        }

        /// <summary>
        /// Filling the text boxes raises their TextChanged handlers, which write the same values
        /// back into place.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtName.Text = place.Name;
            txtBuilding.Text = place.Building;
            txtSite.Text = place.Site;
            txtNotes.Text = place.Notes;
            imgPicture.Source = place.PictureThumbnail;
            txtName.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            ep.ClearAll();
            // Trimming means a name of only spaces, such as "   ", counts as blank and keeps the
            // dialog open.
            if (txtName.Text.Trim().Length <= 0)
            {
                ep.DisplayError(txtName, LanleLia.Squid.Languages.Language.Input_NotBlank);
                return;
            }
            
            // A DBException inside SaveToDatabase is recorded in saveError, and the dialog then
            // stays open instead of closing with true.
            saveError = null;
            // saveError is cleared just above, so only a failure in this call stops the dialog
            // from closing.
            SaveToDatabase();
            if (saveError != null)
            {
                MessageBox.Show(this, saveError, this.Title);
                return;
            }
            DialogResult = true;
            Close();
        }
        /// <summary>
        /// Save to the DB - Insert or Update depending if we are creating or not.
        /// </summary>
        private void SaveToDatabase()
        {
            // The connection from core.MainDatabase is closed and disposed in the finally block
            // whatever the outcome.
            DBConnection db=core.MainDatabase;
            // Only DBException is caught below; any other exception still closes the connection in
            // finally and then propagates to the caller.
            try
            {
                DBCommand sql = new DBCommand();
                if (create)
                {
                    sql.CommandText = "INSERT INTO Place (Name, Building, Site, Picture, Notes) VALUES (@Name, @Building, @Site, @Picture, @Notes)";
                }
                else
                {
                    sql.CommandText = "UPDATE Place SET Name = @Name, Building = @Building, Site = @Site, Picture = @Picture, Notes = @Notes WHERE ID = @ID";
                    // Only the UPDATE needs the row key; an INSERT leaves the ID for the database
                    // to assign.
                    sql.AddParameter("@ID", place.Id);
                }
                sql.AddParameter("@Name", place.Name);
                sql.AddParameter("@Building", place.Building);
                sql.AddParameter("@Site", place.Site);
                sql.AddParameter("@Picture", place.Picture);
                sql.AddParameter("@Notes", place.Notes);
                db.Open();
                db.Execute(sql);
                if (create)
                {
                    // @@IDENTITY returns the last identity value produced on this connection, so
                    // it must run on the same open connection, right after the INSERT and before
                    // finally closes it.
                    DBCommand sqlCommand = new DBCommand("SELECT @@IDENTITY");
                    DBReader reader = db.ExecuteReader(sqlCommand);
                    reader.Read();
                    place.Id = reader.GetInt(0);
                    // The new Place reaches the core's list only once it has an ID; a failed
                    // insert leaves it unregistered.
                    core.AddPlace(place);
                }
            }
            catch (DBException ex)
            {
                //connection already error checked. EG no insert permission
                saveError = ex.Message;
            }
            finally
            {
                db.Close();
                db.Dispose();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // In create mode there is nothing to restore: the new Place was never added to the
            // core, so it is simply dropped.
            if (!create)
            {
                place.Name = backup.Name;
                place.Building = backup.Building;
                place.Site = backup.Site;
                place.Notes = backup.Notes;
                place.Picture = backup.Picture;
            }
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Each TextChanged handler writes straight into place, so place mirrors the text boxes
        /// while the dialog is open.
        /// </summary>
        private void txtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            place.Name = txtName.Text;
        }

        private void txtBuilding_TextChanged(object sender, TextChangedEventArgs e)
        {
            place.Building = txtBuilding.Text;
        }

        private void txtSite_TextChanged(object sender, TextChangedEventArgs e)
        {
            place.Site = txtSite.Text;
        }

        private void txtNotes_TextChanged(object sender, TextChangedEventArgs e)
        {
            place.Notes = txtNotes.Text;
        }

        private void btnPicture_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms file dialog, so its result is compared with the Forms
            // DialogResult enum, not the WPF one.
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = LanleLia.Squid.Languages.Language.SaveImageFilter;
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // Read errors are swallowed and the previous Picture bytes stay.
                    // UnauthorizedAccessException needs its own catch because it is not an
                    // IOException.
                    place.Picture = System.IO.File.ReadAllBytes(dlg.FileName);
                }
                catch (System.IO.IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                // Runs even after a failed read, so the thumbnail shows whatever Picture now
                // holds.
                imgPicture.Source = place.PictureThumbnail;
            }
        }

        private void imgPicture_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Shows the full-size picture at the mouse position. StaysOpen false closes it on a
            // click outside, and the MouseUp handler closes it on a click on the image.
            Popup p = new Popup();
            p.Placement = PlacementMode.MousePoint;
            p.StaysOpen = false;
            Image img = new Image();
            img.Source = place.PictureFull;
            img.MouseUp += new MouseButtonEventHandler(delegate(object s, MouseButtonEventArgs e1) { p.IsOpen = false; });
            StackPanel panel = new StackPanel();
            panel.Background = Brushes.White;
            panel.Children.Add(img);
            p.Child = panel;
            p.IsOpen = true;
        }
    }
}
