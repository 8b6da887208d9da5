/*
 * Edits a Person in a WPF dialog and writes it to core.MainDatabase. One constructor prepares a
 * blank person for insertion, one also sets its first names and, for a non-empty name, inserts it
 * at once, and one edits an existing person against a backup copy. Each text box writes straight
 * into the person as it changes, so the object always holds the live edits; Cancel copies the
 * backup fields back, and OK validates the first name, runs SaveToDatabase and closes only if
 * saveFailed stays false. A created person gets its database ID after the insert and is then
 * passed to core.AddPerson.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanleLia.GUILibrary;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Resources;
using LanleLia.Squid.Languages;

namespace LanleLia.Goldfish.Client
{
    public partial class EditPerson : Window
    {
        private GoldfishCore core;
        /// <summary>
        /// True until the constructor that takes an existing Person clears it; it chooses INSERT or
        /// UPDATE in SaveToDatabase and decides whether Cancel restores from backup.
        /// </summary>
        private bool create;
        private Person person;
        /// <summary>
        /// Copy taken only when editing an existing person; it stays null in create mode, and
        /// btnCancel_Click reads it only when create is false.
        /// </summary>
        private Person backup;
        /// <summary>
        /// Set by SaveToDatabase when a DBException is caught, and read by btnOK_Click right after
        /// that call to decide whether to close.
        /// </summary>
        private bool saveFailed;

        /// <summary>
        /// The person being edited; for a created person its Id is filled in once the insert
        /// succeeds.
        /// </summary>
        public Person Person
        {
            get
            {
                return person;
            }
        }

        private LanleLia.GUILibrary.ErrorProvider ep;

        public EditPerson(GoldfishCore core)
            : base()
        {
            InitializeComponent();

            this.core = core;
            this.create = true;

            person = new Person();

            this.Icon = BitmapFrame.Create(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("window")));
            this.Title = LanleLia.Squid.Languages.Language.Person;
            btnOK.Content = LanleLia.Squid.Languages.Language.OK;
            btnCancel.Content = LanleLia.Squid.Languages.Language.Cancel;
            lblId.Content = LanleLia.Squid.Languages.Language.IDNumber;
            lblLname.Content = LanleLia.Squid.Languages.Language.LastName;
            lblFname.Content = LanleLia.Squid.Languages.Language.FirstNames;
            lblDepartment.Content = LanleLia.Squid.Languages.Language.Department;
            lblNotes.Content = LanleLia.Squid.Languages.Language.Notes;
            btnPicture.Content = LanleLia.Squid.Languages.Language.ChangePicture;
            imgPicture.ToolTip = LanleLia.Squid.Languages.Language.ClickToEnlarge;
            ep = new LanleLia.GUILibrary.ErrorProvider();
        }

        /// <summary>
        /// Chains to the create constructor for the window setup and stores the person at once, but
        /// only when personName is not empty.
        /// </summary>
        public EditPerson(GoldfishCore core, string personName)
            : this(core)
        {
            person.FirstNames = personName;
            // Length throws on a null personName; an empty name leaves the person unsaved until OK
            // is pressed.
            if (personName.Length > 0)
            {
                SaveToDatabase();
            }
        }

        public EditPerson(GoldfishCore core, Person person)
            : this(core)
        {
            this.create = false;
            this.person = person;
            // Snapshot of the values on entry, which Cancel uses to undo the live edits made by
            // the TextChanged handlers.
            backup = new Person(person);
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Assigning Text raises the TextChanged handlers, which write the same values back
            // into person, so loading leaves it unchanged.
            txtID.Text = person.Identifier;
            txtFirstNames.Text = person.FirstNames;
            txtLastName.Text = person.LastName;
            txtDepartment.Text = person.Department;
            txtNotes.Text = person.Notes;
            imgPicture.Source = person.PictureThumbnail;


            txtID.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Removes errors from any earlier attempt, so only the current validation result is
            // shown.
            ep.ClearAll();

            // Trim makes a first name of only spaces count as blank, but FirstNames keeps the
            // untrimmed text.
            if (txtFirstNames.Text.Trim().Length <= 0)
            {
                ep.DisplayError(txtFirstNames, LanleLia.Squid.Languages.Language.Input_NotBlank);
            }
            else
            {
                // The dialog stays open when SaveToDatabase reported an error.
                SaveToDatabase();
                if (saveFailed)
                {
                    return;
                }
                this.DialogResult = true;
                this.Close();
            }
        }

        private void SaveToDatabase()
        {
            DBConnection conn = core.MainDatabase;
            saveFailed = false;
            try
            {
                DBCommand cmd = new DBCommand();
                if (create)
                {
                    cmd.CommandText = "INSERT INTO Person (Identifier, FirstNames, LastName, Department, Notes, Picture) VALUES (@Identifier, @FirstNames, @LastName, @Department, @Notes, @Picture)";
                }
                else
                {
                    cmd.CommandText = "UPDATE Person SET Identifier = @Identifier, FirstNames = @FirstNames, LastName = @LastName, Department = @Department, Notes = @Notes, Picture = @Picture WHERE ID = @ID";
                    // Only UPDATE needs @ID; for an insert the database assigns it.
                    cmd.AddParameter("@ID", person.Id);
                }
                cmd.AddParameter("@Identifier", person.Identifier);
                cmd.AddParameter("@FirstNames", person.FirstNames);
                cmd.AddParameter("@LastName", person.LastName);
                cmd.AddParameter("@Department", person.Department);
                cmd.AddParameter("@Notes", person.Notes);
                cmd.AddParameter("@Picture", person.Picture);

                // The connection is opened only after the command is built, and finally closes and
                // disposes it whether or not the command succeeds.
                conn.Open();
                conn.Execute(cmd);
                if (create)
                {
                    // Reads back the identity value produced by the INSERT; it must run on the
                    // same connection while it is still open, before finally closes it.
                    DBCommand idcmd = new DBCommand("SELECT @@IDENTITY");
                    DBReader reader = conn.ExecuteReader(idcmd);
                    reader.Read();
                    person.Id = reader.GetInt(0);
                    // Only a newly created person, now carrying its database Id, is passed to
                    // core.AddPerson.
                    core.AddPerson(person);
                }
            }
            catch (DBException)
            {
                // Any DBException is reported as the unique-identifier message next to the ID box,
                // whatever its cause.
                saveFailed = true;
                ep.DisplayError(txtID, LanleLia.Squid.Languages.Language.Input_UniqueIdentifier);
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }
        }

        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // In create mode nothing is restored, and the typed values stay on the Person object
            // that callers can read through Person.
            if (!create)
            {
                person.Identifier = backup.Identifier;
                person.FirstNames = backup.FirstNames;
                person.LastName = backup.LastName;
                person.Department = backup.Department;
                person.Notes = backup.Notes;
                person.Picture = backup.Picture;
            }

            this.DialogResult = false;
            this.Close();
        }

        private void txtID_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each TextChanged handler writes straight into person, which is why Cancel has to
            // restore from backup.
            person.Identifier = txtID.Text;
        }

        private void txtFirstNames_TextChanged(object sender, TextChangedEventArgs e)
        {
            person.FirstNames = txtFirstNames.Text;
        }

        private void txtLastName_TextChanged(object sender, TextChangedEventArgs e)
        {
            person.LastName = txtLastName.Text;
        }

        private void txtDepartment_TextChanged(object sender, TextChangedEventArgs e)
        {
            person.Department = txtDepartment.Text;
        }

        private void txtNotes_TextChanged(object sender, TextChangedEventArgs e)
        {
            person.Notes = txtNotes.Text;
        }

        private void btnPicture_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenFileDialog open = new OpenFileDialog();
            open.Filter = LanleLia.Squid.Languages.Language.SaveImageFilter;
            // The dialog opens in the user's Personal folder.
            open.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (open.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // A file that cannot be read leaves person.Picture unchanged; both exception
                    // types are swallowed without a message.
                    person.Picture = File.ReadAllBytes(open.FileName);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                // The thumbnail is refreshed even when reading failed; in that case it shows the
                // existing picture again.
                imgPicture.Source = person.PictureThumbnail;
            }
        }

        private void imgPicture_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Shows the full-size picture in a popup at the mouse position; StaysOpen false closes
            // it on a click outside, and the MouseUp handler closes it on a click on the image
            // itself.
            Popup p = new Popup();
            p.Placement = PlacementMode.MousePoint;
            p.StaysOpen = false;

            System.Windows.Controls.Image img = new System.Windows.Controls.Image();
            img.Source = person.PictureFull;
            img.MouseUp +=
                (s, e1) =>
                {
                    p.IsOpen = false;
                };

            // The white panel gives the popup an opaque background behind the image.
            StackPanel grid = new StackPanel();
            grid.Background = System.Windows.Media.Brushes.White;
            grid.Children.Add(img);
            p.Child = grid;

            p.IsOpen = true;
        }
    }
}
