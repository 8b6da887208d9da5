/*
 * Edits one HearingDefender record in a dialog and saves it to the Defender table. When editing,
 * the text boxes are filled from the record, and each TextChanged handler copies its box back into
 * the shared defender field. The ten APV boxes are parsed as Single. The save button turns that
 * field into an UPDATE keyed on the Manufacturer and Name captured at construction, or into an
 * INSERT when no key was captured. Only a successful save sets DialogResult to true, which tells
 * the caller it can read Defender. The static Delete removes a row by the same two columns and
 * needs no window instance.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

using LanleLia.Goldfish.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for Defenders.xaml
    /// </summary>
    public partial class Defenders : Window
    {
        /// <summary>
        /// Working record shared by every TextChanged handler and the save step. The Defender
        /// property hands it back to the caller.
        /// </summary>
        private HearingDefender defender;
        /// <summary>
        /// Key of the stored row when editing; stays null for a new entry, which tells the save
        /// step there is no old row to update.
        /// </summary>
        private String originalName;
        /// <summary>
        /// Other half of the stored key, captured together with originalName. Both must be non-null
        /// for the save step to choose UPDATE.
        /// </summary>
        private String originalManufacturer;
        /// <summary>
        /// Supplied by the caller and opened only while saving.
        /// </summary>
        private DBConnection connection;

        /// <summary>
        /// Constructor for a new entry. The original key fields stay null, so saving inserts a row.
        /// </summary>
        public Defenders(DBConnection connection)
        {
            this.connection = connection;
            defender = new HearingDefender();
            InitializeComponent();

            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = LanleLia.Squid.Languages.Language.Defenders;
        }

        /// <summary>
        /// Edit constructor. Chaining to the first constructor runs InitializeComponent, so the
        /// text boxes exist before they are filled below.
        /// </summary>
        public Defenders(HearingDefender def, DBConnection connection)
            : this(connection)
        {
            // The record is replaced before the boxes are filled. Any TextChanged handler raised
            // by the assignments below therefore writes into def, not into the blank record made
            // by the other constructor.
            defender = def;
            // The key is taken from the record before any box is touched, so later typing in
            // Manufacturer or Name cannot change the WHERE values of the UPDATE.
            originalManufacturer = defender.Manufacturer;
            originalName = defender.Name;

            txtManufacturer.Text = defender.Manufacturer;
            txtProduct.Text = defender.Name;
            txtType.Text = defender.Type;
            txtApproval.Text = defender.Approval;
            txtNotes.Text = defender.Notes;
            // Appending "" formats the float with the current culture, which is the same culture
            // Single.Parse uses in the handlers, so the text parses back to the same value. For
            // example, 25.5 shows as "25,5" under a German culture and reads back as 25.5.
            txt31.Text = defender.Apv31 + "";
            txt63.Text = defender.Apv63 + "";
            txt125.Text = defender.Apv125 + "";
            txt250.Text = defender.Apv250 + "";
            txt500.Text = defender.Apv500 + "";
            txt1k.Text = defender.Apv1000 + "";
            txt2k.Text = defender.Apv2000 + "";
            txt4k.Text = defender.Apv4000 + "";
            txt8k.Text = defender.Apv8000 + "";
            txt16k.Text = defender.Apv16000 + "";
        }

        /// <summary>
        /// Intended to be read after DialogResult is true. It holds what the handlers last parsed,
        /// which is not necessarily the exact text in each box.
        /// </summary>
        public HearingDefender Defender
        {
            get
            {
                return defender;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Saves by updating the row under the original Manufacturer and Name with the current
        /// values, or inserting them for a new entry. This lets a rename replace the old row instead of leaving a copy.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A DBException from Open or Execute is caught at the end of this method, leaving
                // the dialog open with no result.
                connection.Open();
                // Both parts of the key must be known, and that is only true in edit mode.
                // Favourite is always written as 0, also when an existing entry is saved again.
                DBCommand com;
                if (originalName != null && originalManufacturer != null)
                {
                    com = new DBCommand("UPDATE Defender SET Manufacturer = @Manufacturer, Name = @Name, Type = @Type, Approval = @Approval, Notes = @Notes, APV31 = @APV31, APV63 = @APV63, APV125 = @APV125, APV250 = @APV250, APV500 = @APV500, APV1000 = @APV1000, APV2000 = @APV2000, APV4000 = @APV4000, APV8000 = @APV8000, APV16000 = @APV16000, Favourite = 0 WHERE Manufacturer = @OriginalManufacturer AND Name = @OriginalName");
                }
                else
                {
                    com = new DBCommand("INSERT INTO Defender (Manufacturer, Name, Type, Approval, Notes, APV31, APV63, APV125, APV250, APV500, APV1000, APV2000, APV4000, APV8000, APV16000, Favourite) VALUES (@Manufacturer, @Name, @Type, @Approval, @Notes, @APV31, @APV63, @APV125, @APV250, @APV500, @APV1000, @APV2000, @APV4000, @APV8000, @APV16000, 0)");
                }

                // Values come from defender, not from the text boxes. A numeric box holding
                // unparsable text therefore saves the last value that did parse.
                com.AddParameter("@Manufacturer", defender.Manufacturer);
                com.AddParameter("@Name", defender.Name);
                com.AddParameter("@Type", defender.Type);
                com.AddParameter("@Approval", defender.Approval);
                com.AddParameter("@Notes", defender.Notes);
                com.AddParameter("@APV31", defender.Apv31);
                com.AddParameter("@APV63", defender.Apv63);
                com.AddParameter("@APV125", defender.Apv125);
                com.AddParameter("@APV250", defender.Apv250);
                com.AddParameter("@APV500", defender.Apv500);
                com.AddParameter("@APV1000", defender.Apv1000);
                com.AddParameter("@APV2000", defender.Apv2000);
                com.AddParameter("@APV4000", defender.Apv4000);
                com.AddParameter("@APV8000", defender.Apv8000);
                com.AddParameter("@APV16000", defender.Apv16000);
                // Same test as the branch above, so the two key parameters are added exactly when
                // the UPDATE text refers to them. An edited record whose stored Name or
                // Manufacturer was null takes the INSERT path instead.
                if (originalName != null && originalManufacturer != null)
                {
                    com.AddParameter("@OriginalManufacturer", originalManufacturer);
                    com.AddParameter("@OriginalName", originalName);
                }

                connection.Execute(com);

                connection.Close();

                // Reached only when the command succeeds; after a DBException the dialog stays
                // open and no result is set.
                DialogResult = true;
            }
            catch (DBException)
            { }
        }

        /// <summary>
        /// Setting DialogResult is allowed only when the window was opened with ShowDialog. The
        /// false value tells the caller that nothing was saved.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// The text-field handlers copy the box text as it is, including an empty string.
        /// </summary>
        private void txtManufacturer_TextChanged(object sender, TextChangedEventArgs e)
        {
            defender.Manufacturer = txtManufacturer.Text;
        }

        private void txtProduct_TextChanged(object sender, TextChangedEventArgs e)
        {
            defender.Name = txtProduct.Text;
        }

        private void txtType_TextChanged(object sender, TextChangedEventArgs e)
        {
            defender.Type = txtType.Text;
        }

        private void txtApproval_TextChanged(object sender, TextChangedEventArgs e)
        {
            defender.Approval = txtApproval.Text;
        }

        private void txtNotes_TextChanged(object sender, TextChangedEventArgs e)
        {
            defender.Notes = txtNotes.Text;
        }

        /// <summary>
        /// Text that fails to parse, such as a box cleared to "" all at once, raises
        /// FormatException, which is ignored, so the field keeps its last good value. For example,
        /// selecting "20" and deleting it leaves Apv31 at 20 until a new number is typed. The nine
        /// handlers below follow the same pattern.
        /// </summary>
        private void txt31_TextChanged(object sender, TextChangedEventArgs e)
        {
            try 
            {
                defender.Apv31 = Single.Parse(txt31.Text);
            }
            catch (FormatException)
            { }
        }

        private void txt63_TextChanged(object sender, TextChangedEventArgs e)
        {
            try 
            {
                defender.Apv63 = Single.Parse(txt63.Text);
            }
            catch (FormatException)
            { }
        }

        private void txt125_TextChanged(object sender, TextChangedEventArgs e)
        {
            try 
            {
                defender.Apv125 = Single.Parse(txt125.Text);
            }
            catch (FormatException)
            { }
        }

        private void txt250_TextChanged(object sender, TextChangedEventArgs e)
        {
            try 
            {
                defender.Apv250 = Single.Parse(txt250.Text);
            }
            catch (FormatException)
            { }
        }

        private void txt500_TextChanged(object sender, TextChangedEventArgs e)
        {
            try 
            {
                defender.Apv500 = Single.Parse(txt500.Text);
            }
            catch (FormatException)
            { }
        }

        private void txt1k_TextChanged(object sender, TextChangedEventArgs e)
        {
            try 
            {
                defender.Apv1000 = Single.Parse(txt1k.Text);
            }
            catch (FormatException)
            { }
        }

        private void txt2k_TextChanged(object sender, TextChangedEventArgs e)
        {
            try 
            {
                defender.Apv2000 = Single.Parse(txt2k.Text);
            }
            catch (FormatException)
            { }
        }

        private void txt4k_TextChanged(object sender, TextChangedEventArgs e)
        {
            try 
            {
                defender.Apv4000 = Single.Parse(txt4k.Text);
            }
            catch (FormatException)
            { }
        }

        private void txt8k_TextChanged(object sender, TextChangedEventArgs e)
        {
            try 
            {
                defender.Apv8000 = Single.Parse(txt8k.Text);
            }
            catch (FormatException)
            { }
        }

        private void txt16k_TextChanged(object sender, TextChangedEventArgs e)
        {
            try 
            {
                defender.Apv16000 = Single.Parse(txt16k.Text);
            }
            catch (FormatException)
            { }
        }

        /// <summary>
        /// Removes the row that matches both key columns of the given record. A DBException is
        /// swallowed, so the caller cannot tell whether a row was removed. The passed connection is
        /// closed and disposed whether or not the delete succeeds.
        /// </summary>
        internal static void Delete(HearingDefender hearingDefender, DBConnection connection)
        {
            try
            {
                connection.Open();
                DBCommand command = new DBCommand("DELETE FROM Defender WHERE Manufacturer = @Manufacturer AND Name = @Name");

                command.AddParameter("@Name", hearingDefender.Name);
                command.AddParameter("@Manufacturer", hearingDefender.Manufacturer);

                connection.Execute(command);
            }
            catch (DBException)
            { }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }
    }
}
