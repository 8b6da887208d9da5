/*
 * Shows a dialog that creates or edits a Project, including its parent project, and stores it in
 * the main database. The name and notes text boxes and the parent combo box write straight into
 * the held Project, so an edited Project changes live, and Cancel copies the old values back from
 * a backup taken at construction. OK rejects a blank name, then SaveToDatabase runs an INSERT or
 * UPDATE and sets saved only on success; a new Project gets its database ID and joins the core
 * after the insert. Three checks keep a project from being its own parent: the combo list omits
 * it, the selection handler rejects a matching ID, and the save writes NULL for a self-reference.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanleLia.Squid.Database;
using System.Windows.Controls.Primitives;
using LanleLia.GUILibrary;
using LanleLia.Squid;
using LanleLia.Squid.Resources;
using LanleLia.Squid.Languages;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for EditProject.xaml
    /// </summary>
    public partial class EditProject : Window
    {
        private LanleLia.Goldfish.GoldfishCore core;
        /// <summary>
        /// true if creating new project, false if editing existing.
        /// </summary>
        private bool create;
        /// <summary>
        /// The Project the controls write into; in edit mode this is the caller's own object.
        /// </summary>
        private LanleLia.Goldfish.Data.Project project;
        /// <summary>
        /// Copy of the edited Project's values, taken only in edit mode and read only by Cancel in
        /// that mode.
        /// </summary>
        private LanleLia.Goldfish.Data.Project backup;
        /// <summary>
        /// Shows the blank-name error beside txtName; each OK click clears it first.
        /// </summary>
        private ErrorProvider ep;     
        /// <summary>
        /// Set by SaveToDatabase once the record has been stored.
        /// </summary>
        private bool saved;
        /// <summary>
        /// Gives the caller the created or edited Project after the dialog closes.
        /// </summary>
        public LanleLia.Goldfish.Data.Project Project
        {
            get { return project; }
        }
        /// <summary>
        /// Builds the window for a new Project with no parent; the remove image becomes the content
        /// of the make-top-level button.
        /// </summary>
        public EditProject(LanleLia.Goldfish.GoldfishCore core)
        {
            InitializeComponent();
            this.core = core;
            create = true;
            project = new LanleLia.Goldfish.Data.Project();
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            Image i = new Image();
            i.Source = new BitmapImage(new Uri(ImageManager.GetPath("remove")));
            btnTopLevel.Content = i;
            this.Title = LanleLia.Squid.Languages.Language.Project;
            btnOK.Content = LanleLia.Squid.Languages.Language.OK;
            btnCancel.Content = LanleLia.Squid.Languages.Language.Cancel;
            lblName.Content = LanleLia.Squid.Languages.Language.Name;
            lblSubProject.Content = LanleLia.Squid.Languages.Language.SubProjectOf;
            lblNotes.Content = LanleLia.Squid.Languages.Language.Notes;
            btnTopLevel.ToolTip = LanleLia.Squid.Languages.Language.MakeTopLevel;
            btnPicture.Content = LanleLia.Squid.Languages.Language.ChangePicture;
            imgPicture.ToolTip = LanleLia.Squid.Languages.Language.ClickToEnlarge;
            ep = new ErrorProvider();
        }
        /// <summary>
        /// Edit mode runs the full setup above, then swaps in the caller's Project and keeps a copy
        /// of its values, parent included, for Cancel.
        /// </summary>
        public EditProject(LanleLia.Goldfish.GoldfishCore core, LanleLia.Goldfish.Data.Project project)
            : this(core)
        {
            create = false;
            this.project = project;
            backup = new LanleLia.Goldfish.Data.Project(project);
        }
        /// <summary>
        /// Neither calls InitializeComponent nor chains to the window setup, so no controls or
        /// ErrorProvider exist. A non-empty name is inserted at once; an empty name saves nothing.
        /// </summary>
        public EditProject(LanleLia.Goldfish.GoldfishCore core, string projectName)
        {
            this.core = core;
            create = true;
            project = new LanleLia.Goldfish.Data.Project();
            project.Name = projectName;
            if (projectName.Length > 0)
            {
                SaveToDatabase();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing this project from a copy of core.Projects keeps it out of the parent
            // choices without changing the core's own list.
            List<LanleLia.Goldfish.Data.Project> comboList = new List<LanleLia.Goldfish.Data.Project>(core.Projects);
            comboList.Remove(project);
            cmbParent.ItemsSource = comboList;
            txtName.Text = project.Name;
            txtNotes.Text = project.Notes;
            // Selecting the current parent raises cmbParent_SelectionChanged, which writes the
            // same parent back; a null parent leaves the combo empty.
            cmbParent.SelectedItem = project.Parent;
            imgPicture.Source = project.PictureThumbnail;
            txtName.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            ep.ClearAll();
            // Trimming makes a name of only spaces count as blank.
            if (txtName.Text.Trim().Length <= 0)
            {
                ep.DisplayError(txtName, LanleLia.Squid.Languages.Language.Input_NotBlank);
                return;
            }
            
            // Database errors are caught in SaveToDatabase; the dialog stays open when the save
            // fails.
            SaveToDatabase();
            // A swallowed DBException leaves saved unset, so the dialog stays open with no message
            // shown.
            if (!saved)
            {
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
            // The connection is closed and disposed in finally on success and failure alike; only
            // DBException is caught, and any other exception propagates after finally runs.
            DBConnection db=core.MainDatabase;
            try
            {
                DBCommand sql = new DBCommand();
                if (create)
                {
                    sql.CommandText = "INSERT INTO Project (Name, ParentProject, Notes, Picture) VALUES (@Name, @ParentProject, @Notes, @Picture)";
                }
                else
                {
                    sql.CommandText = "UPDATE Project SET Name = @Name, ParentProject = @ParentProject, Notes = @Notes, Picture = @Picture WHERE ID = @ID";
                    // Only the UPDATE needs the row key; an INSERT gets its ID from the database.
                    sql.AddParameter("@ID", project.Id);
                }
                sql.AddParameter("@Name", project.Name);
                sql.AddParameter("@Notes", project.Notes);
                // A null Parent and a Parent equal to the project itself both become a NULL
                // ParentProject column. Otherwise the parent's Id is stored, taken from the Parent
                // object rather than from ParentId.
                if (project.Parent==null || project.Parent == project)
                {//backup check above
                    sql.AddParameter("@ParentProject", null);
                }
                else
                {
                    sql.AddParameter("@ParentProject", project.Parent.Id);
                }
                sql.AddParameter("@Picture", project.Picture);
                db.Open();
                db.Execute(sql);
                if (create)
                {
                    // @@IDENTITY gives the last identity value produced on this connection, so it
                    // must run on the same open connection straight after the INSERT.
                    DBCommand sqlCommand = new DBCommand("SELECT @@IDENTITY");
                    DBReader reader = db.ExecuteReader(sqlCommand);
                    reader.Read();
                    project.Id = reader.GetInt(0);
                    core.AddProject(project);
                }
                // Reached only after the statement and, for an insert, the ID lookup and
                // AddProject have succeeded.
                saved = true;
            }
            catch (DBException)
            {
                //connection already error checked. EG no insert permission
            }
            finally
            {
                db.Close();
                db.Dispose();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Parent and ParentId are restored together so the two stay in step.
            if (!create)
            {
                project.Name = backup.Name;
                project.Notes = backup.Notes;
                project.ParentId = backup.ParentId;
                project.Parent = backup.Parent;
                project.Picture = backup.Picture;
            }
            DialogResult = false;
            Close();
        }

        private void txtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            project.Name = txtName.Text;
        }

        private void txtNotes_TextChanged(object sender, TextChangedEventArgs e)
        {
            project.Notes = txtNotes.Text;
        }

        private void cmbParent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as the one set by btnTopLevel_Click or by the self-parent
            // branch below, is ignored, so clearing the combo does not re-enter either branch.
            if (cmbParent.SelectedItem!=null && cmbParent.SelectedItem is LanleLia.Goldfish.Data.Project)
            {
                LanleLia.Goldfish.Data.Project parent=(LanleLia.Goldfish.Data.Project)cmbParent.SelectedItem;
                
                // Matches by Id rather than by reference: when editing project 7, picking any
                // entry whose Id is 7 resets it to top level instead.
                if (parent.Id == project.Id)
                {
                    cmbParent.SelectedItem = null;
                    // ParentId 0 is paired with a null Parent wherever this dialog clears the
                    // parent.
                    project.ParentId = 0;
                    project.Parent = null;
                } 
                else
                {
                    project.ParentId = parent.Id;
                    project.Parent = parent;
                }
            }
        }
        private void btnTopLevel_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection raises SelectionChanged, which ignores a null item, so the
            // parent fields are cleared directly here.
            cmbParent.SelectedItem = null;
            project.ParentId = 0;
            project.Parent = null;
        }

        private void btnPicture_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = LanleLia.Squid.Languages.Language.SaveImageFilter;
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // Read errors are swallowed and the old Picture bytes stay.
                    // UnauthorizedAccessException is caught separately because it is not an
                    // IOException.
                    project.Picture = System.IO.File.ReadAllBytes(dlg.FileName);
                }
                catch (System.IO.IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                // Runs after a failed read too, so the thumbnail always matches the current
                // Picture.
                imgPicture.Source = project.PictureThumbnail;
            }
        }
        private void imgPicture_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Shows the full-size picture at the mouse position. It closes on a click outside
            // because StaysOpen is false, and on a click on the image through the MouseUp handler.
            Popup p = new Popup();
            p.Placement = PlacementMode.MousePoint;
            p.StaysOpen = false;
            Image img = new Image();
            img.Source = project.PictureFull;
            img.MouseUp += new MouseButtonEventHandler(delegate(object s, MouseButtonEventArgs e1) { p.IsOpen = false; });
            StackPanel panel = new StackPanel();
            panel.Background = Brushes.White;
            panel.Children.Add(img);
            p.Child = panel;
            p.IsOpen = true;
        }
    }
}
