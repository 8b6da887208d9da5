/*
 * Lets the user change a measurement's person, place and project. Each of three combo boxes lists
 * the core's entries with a blank entry first and starts on the measurement's current value. The
 * create buttons open a modal editor, rebuild that combo from the core and select whatever the
 * editor produced. On Update the three selections go to updateDetails. It writes one UPDATE per
 * non-null choice and then copies all three choices onto the in-memory measurement.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Goldfish.Client;
using LanleLia.Squid.Database;
using LanleLia.Squid;

namespace Analyzer.Organisation
{
    /// <summary>
    /// Interaction logic for EditMeasurementDetails.xaml
    /// </summary>
    public partial class EditMeasurementDetails : Window
    {

        GoldfishCore core;
        GoldfishMeasurement measurement;

        /// <summary>
        /// Edit details of a measurement
        /// </summary>
        /// <param name="core">Core of the system</param>
        /// <param name="measurement">Measurement to edit</param>
        public EditMeasurementDetails(GoldfishCore core, GoldfishMeasurement measurement)
        {
            InitializeComponent();

            this.Icon = BitmapFrame.Create(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("window")));

            this.core = core;
            this.measurement = measurement;

            // Each combo gets its own new list from GetList, so the blank entry sits at index 0
            // and the core's collections are not modified.
            this.cmbPerson.ItemsSource = GetList(core.People, Person.BLANK);
            this.cmbPlace.ItemsSource = GetList(core.Places, Place.BLANK);
            this.cmbProject.ItemsSource = GetList(core.Projects, Project.BLANK);
            this.cmbProject.SelectedItem = measurement.Project;
            this.cmbPerson.SelectedItem = measurement.Person;            
            this.cmbPlace.SelectedItem = measurement.Place;
            this.imgCreatePerson.Source = new BitmapImage(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("create_people")));
            this.imgCreatePlace.Source = new BitmapImage(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("create_places")));
            this.imgCreateProject.Source = new BitmapImage(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("create_project")));
        }

        /// <summary>
        /// Returns a new list holding toAdd and then every item of list; for places [P1, P2] and
        /// Place.BLANK it gives [BLANK, P1, P2].
        /// </summary>
        private List<Object> GetList(IList<Object> list, Object toAdd)
        {
            List<Object> set = new List<Object>();
            set.Add(toAdd);
            set.AddRange(list);
            return set;
        }

        private void btnCreateProject_Click(object sender, RoutedEventArgs e)
        {
            EditProject temporaryProject = new EditProject(core);
            // ShowDialog blocks until the editor closes, so the list is rebuilt only after any new
            // project has reached core.Projects.
            temporaryProject.ShowDialog();
            this.cmbProject.ItemsSource = GetList(core.Projects, Project.BLANK);
            // Selects the editor's Project; this depends on that object being one of the items in
            // the rebuilt list.
            this.cmbProject.SelectedItem = temporaryProject.Project;
        }

        private void btnCreatePlace_Click(object sender, RoutedEventArgs e)
        {
            EditPlace temporaryPlace = new EditPlace(core);
            temporaryPlace.ShowDialog();
            this.cmbPlace.ItemsSource = GetList(core.Places, Place.BLANK);
            this.cmbPlace.SelectedItem = temporaryPlace.Place;
        }

        private void btnCreatePerson_Click(object sender, RoutedEventArgs e)
        {
            EditPerson temporaryPerson = new EditPerson(core);
            temporaryPerson.ShowDialog();
            this.cmbPerson.ItemsSource = GetList(core.People, Person.BLANK);
            this.cmbPerson.SelectedItem = temporaryPerson.Person;
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            Person person = (Person)this.cmbPerson.SelectedItem;
            Place place = (Place)this.cmbPlace.SelectedItem;
            Project project = (Project)this.cmbProject.SelectedItem;
            // The selections are read at click time; a combo with nothing selected passes null,
            // which updateDetails skips in the database but still assigns to the measurement in
            // memory.
            updateDetails(this.measurement, person, place, project);
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            ToolBar toolBar = sender as ToolBar;

            // "OverflowGrid" is the part of the standard WPF ToolBar template that holds the
            // overflow button; collapsing it hides that button, and a template without it is left
            // unchanged.
            var overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;

            if (overflowGrid != null)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Update details of a measurement with provided Person, Place, Project
        /// </summary>
        /// <param name="measurement">Measurement</param>
        /// <param name="newPerson">Person to add to measurement</param>
        /// <param name="newPlace">Place to add to measurement</param>
        /// <param name="newProject">Project to add to measurement</param>
        internal void updateDetails(GoldfishMeasurement measurement, Person newPerson, Place newPlace, Project newProject)
        {
            DBConnection connection = core.MainDatabase;
            try
            {
                // Each field is written in its own UPDATE only when a value was chosen, so a null
                // choice leaves that database column as it was.
                if (newPerson != null)
                {
                    DBCommand command = new DBCommand();
                    command.CommandText = "UPDATE Measurement SET Person = @Person WHERE ID = @ID";
                    command.AddParameter("@ID", measurement.Id);
                    command.AddParameter("@Person", newPerson.Id);
                    connection.Open();
                    connection.Execute(command);
                }
                if (newPlace != null)
                {
                    DBCommand command = new DBCommand();
                    command.CommandText = "UPDATE Measurement SET Place = @Place WHERE ID = @ID";
                    command.AddParameter("@ID", measurement.Id);
                    command.AddParameter("@Place", newPlace.Id);
                    connection.Open();
                    connection.Execute(command);
                }
                if (newProject != null)
                {
                    DBCommand command = new DBCommand();
                    command.CommandText = "UPDATE Measurement SET Project = @Project WHERE ID = @ID";
                    command.AddParameter("@ID", measurement.Id);
                    command.AddParameter("@Project", newProject.Id);
                    connection.Open();
                    connection.Execute(command);
                }
            }
            catch (DBException exp)
            {
                // Database errors are only logged; no message is shown and the dialog closes as
                // usual after this returns.
                LanleLia.ErrorReporter.ErrorLogger.Exception(exp);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }

            // These assignments run after the try block whether or not the writes succeeded, and
            // they copy nulls as well, so memory always holds exactly the three values passed in.
            measurement.Person = newPerson;
            measurement.Place = newPlace;
            measurement.Project = newProject;
        }

    }
}
