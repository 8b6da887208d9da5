/*
 * Creates a new named group with notes and links a list of measurements to it, or renames and
 * edits an existing group. The first constructor sets up create mode. The second constructor loads
 * the existing group's notes by its old name, fills the text boxes and relabels the button
 * "Update". On the button click the name must be non-blank, and then CreateGroupInDatabase picks
 * one of three paths. It inserts a new group and its links, updates the existing row, or refuses a
 * name already in use. Both writing paths also register the group with the core and close the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Data;
using LanleLia.Squid.Languages;
using LanleLia.Squid;
using LanleLia.Squid.Database;

namespace Analyzer.Organisation
{
    /// <summary>
    /// Interaction logic for CreateGroup.xaml
    /// </summary>
    public partial class CreateGroup : Window
    {
        GoldfishCore core;

        List<GoldfishMeasurement> measurementList;

        /// <summary>
        /// Chosen by the caller at construction and passed on to CreateGroupInDatabase; true means
        /// edit the group named previousGroupName instead of inserting a new one.
        /// </summary>
        private bool updateGroup;
        /// <summary>
        /// Set only by the second constructor, so it is null in create mode and the name-unchanged
        /// test in CreateGroupInDatabase is then never true.
        /// </summary>
        private string previousGroupName;

        LanleLia.GUILibrary.ErrorProvider ep;

        /// <summary>
        /// Create a new group for an array of measurements
        /// </summary>
        /// <param name="measurementList">List of measurements to add to a group</param>
        /// <param name="core">Core of the system</param>
        /// <param name="updateGroup">Update or not the group name</param>
        public CreateGroup(List<GoldfishMeasurement> measurementList, GoldfishCore core, bool updateGroup)
        {
            InitializeComponent();
            this.core = core;
            this.measurementList = measurementList;
            this.updateGroup = updateGroup;

            this.txtName.Focus();            

            this.ep = new LanleLia.GUILibrary.ErrorProvider();            
        }

        /// <summary>
        /// Create a new group for an array of measurements
        /// </summary>
        /// <param name="measurementList">List of measurements to add to a group</param>
        /// <param name="core">Core of the system</param>
        /// <param name="updateGroup">Update or not the group name</param>
        public CreateGroup(List<GoldfishMeasurement> measurementList, GoldfishCore core, bool updateGroup, string previousGroupName)
        {
            InitializeComponent();

            this.Icon = BitmapFrame.Create(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("window")));

            this.core = core;
            this.measurementList = measurementList;
            this.updateGroup = updateGroup;

            this.previousGroupName = previousGroupName;

            DBConnection connection = core.MainDatabase;
            // need to update the button
            this.BtnCreate.Content = "Update";

            try
            {
                connection.Open();

                DBCommand command = new DBCommand("SELECT Notes FROM GroupTab WHERE ID = @ID");
                // The group's ID is found through the core by its old name, and that ID is used to
                // read its stored notes.
                command.AddParameter("@ID", core.GetGroupID(previousGroupName));

                DBReader reader = connection.ExecuteReader(command);
                reader.Read();

                this.txtNotes.Text = reader.GetString(0);
                this.txtName.Text = previousGroupName;

                connection.Close();

            }
            catch (DBException)
            {
                // On a database error the text boxes stay empty and the dialog still opens in
                // update mode.
                connection.Close();                
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }

            this.ep = new LanleLia.GUILibrary.ErrorProvider();

        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Create a new group with provided name and notes. Add a list of measurements to group.
        /// </summary>
        /// <param name="updateName">True if updating a group name</param>
        private void CreateGroupInDatabase(Boolean updateName)
        {
            // show the handling for when measurementList == 0
            if (measurementList.Count < 1 && !updateName)
            {
                System.Windows.Forms.MessageBox.Show("No measurements selected in group", "AnalyzerPlus", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                this.Close();
                return;
            }

            Group group = new Group();
            group.Name = this.txtName.Text;
            group.Notes = this.txtNotes.Text;

            // Insert path, taken only in create mode and only when the core knows no group by this
            // name (GetGroupID returns -1).
            if (core.GetGroupID(group.Name) == -1 && !updateName)
            {
                DBCommand command = new DBCommand();
                DBConnection connection = core.MainDatabase;

                try
                {
                    connection.Open();

                    command.CommandText = "INSERT INTO GroupTab (Name, Notes) VALUES (@Name, @Notes)";
                    command.AddParameter("@Name", group.Name);
                    command.AddParameter("@Notes", group.Notes);
                    connection.Execute(command);

                    // Asked on the same open connection straight after the insert, so it yields
                    // the ID generated for the new GroupTab row, which the link rows below need.
                    DBCommand groupCommand = new DBCommand("SELECT @@IDENTITY");
                    DBReader reader = connection.ExecuteReader(groupCommand);
                    reader.Read();

                    group.Id = reader.GetInt(0);

                    foreach (GoldfishMeasurement item in measurementList)
                    {
                        // Skips measurements whose group list already contains this group, so no
                        // duplicate link rows are inserted.
                        if (!item.Groups.Contains(group))
                        {
                            command = new DBCommand();
                            command.CommandText = "INSERT INTO GroupLink (GroupID, Measurement) VALUES (@GroupID, @Measurement)";
                            command.AddParameter("@GroupID", group.Id);
                            command.AddParameter("@Measurement", item.Id);
                            connection.Execute(command);
                            item.Groups.Add(group);
                        }
                    }

                    // Adds the group to the core's in-memory list once its ID is known.
                    core.AddGroup(group);
                    connection.Close();

                }
                catch (DBException)
                {
                    System.Windows.Forms.MessageBox.Show("Group could not be saved to the database", "AnalyzerPlus", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                    connection.Close();                    
                    return;
                }
                finally
                {
                    connection.Close();
                    connection.Dispose();
                }

                // The dialog closes only after a successful insert; the catch above returns with
                // the dialog still open.
                this.Close();
                return;
            }
            else if ((updateName && core.GetGroupID(group.Name) == -1) || this.txtName.Text == this.previousGroupName)
            {
                DBCommand command = new DBCommand();
                DBConnection connection = core.MainDatabase;

                try
                {
                    connection.Open();

                    // The edited group takes the ID of the group it edits, looked up by the old name
                    // before the rename reaches the database, so it replaces that group in the
                    // core's list.
                    group.Id = core.GetGroupID(this.previousGroupName);
                    core.AddGroup(group);

                    command = new DBCommand();
                    // Writes the text box values directly, so the name and notes shown are what
                    // the row receives.
                    command.CommandText = "UPDATE GroupTab SET Name = @Name, Notes = @Notes WHERE ID = @ID";
                    command.AddParameter("@Name", this.txtName.Text);
                    command.AddParameter("@Notes", this.txtNotes.Text);
                    command.AddParameter("@ID", group.Id);

                    connection.Execute(command);

                    connection.Close();
                    

                }
                catch (DBException)
                {
                    System.Windows.Forms.MessageBox.Show("Group could not be updated in the database", "AnalyzerPlus", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                    connection.Close();                    
                    return;
                }
                finally
                {
                    connection.Close();
                    connection.Dispose();
                }

                this.Close();
                return;
            }
            else
            {
                // Reached when the name belongs to another group: the user is warned, the case is
                // logged, and the dialog stays open for a new name.
                System.Windows.Forms.MessageBox.Show("Group name already exists", "AnalyzerPlus", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                LanleLia.ErrorReporter.ErrorLogger.Information("Create Group", "Duplicate group", "Group name already exists so user should use another name");
            }

        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // Trim makes a name of only spaces count as blank; the error is shown beside the name
            // box and nothing is written.
            if (this.txtName.Text.Trim().Length <= 0)
            {
                ep.DisplayError(this.txtName, LanleLia.Squid.Languages.Language.Input_NotBlank);
                return;
            }
            else
            {
                // updateGroup, fixed at construction, decides whether this click inserts or
                // updates.
                CreateGroupInDatabase(updateGroup);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
