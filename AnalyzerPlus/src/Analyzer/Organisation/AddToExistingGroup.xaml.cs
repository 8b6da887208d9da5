/*
 * Adds every measurement in a given list to one group the user picks from a combo box. The combo
 * is filled with the core's groups, with a blank entry first. On Add, a GroupLink row is written
 * for each measurement not already in the group, all on one opened connection, and the
 * measurement's in-memory group list is updated to match. The dialog closes after success or
 * Cancel, and stays open when the selection is not a group or the database fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Squid;
using LanleLia.Squid.Database;

namespace Analyzer.Organisation
{
    /// <summary>
    /// Interaction logic for AddToExistingGroup.xaml
    /// </summary>
    public partial class AddToExistingGroup : Window
    {


        GoldfishCore core;
        List<GoldfishMeasurement> measurementList;

        /// <summary>
        /// Add multiple meausrements to an existing group
        /// </summary>
        /// <param name="measurementList">List of measurements to add</param>
        /// <param name="core">Core to the system</param>
        public AddToExistingGroup(GoldfishCore core, List<GoldfishMeasurement> measurementList)
        {
            InitializeComponent();
            this.core = core;
            this.measurementList = measurementList;

            this.Icon = BitmapFrame.Create(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("window")));

            DBConnection connection = core.MainDatabase;
            // The list is built fresh from core.Groups, so groups created elsewhere before the
            // dialog opened appear here.
            this.cmbExistingGroups.ItemsSource = GetList(core.Groups, Project.BLANK);
        }

        /// <summary>
        /// Builds a new list with toAdd at index 0 followed by the items of list, leaving list
        /// itself untouched; for groups [A, B] it returns [BLANK, A, B].
        /// </summary>
        private List<Object> GetList(IList<Object> list, Object toAdd)
        {
            List<Object> set = new List<Object>();
            set.Add(toAdd);
            set.AddRange(list);
            return set;
        }

        /// <summary>
        /// Update measurement's group(s)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A selected item that is not a Group makes this cast throw InvalidCastException,
                // which the outer catch swallows, so the click does nothing; with no selection the
                // cast yields null and the index check below skips the work.
                Group temporaryGroup = (Group)this.cmbExistingGroups.SelectedItem;
                if (cmbExistingGroups.SelectedIndex != -1)
                {
                    DBCommand command = new DBCommand();
                    DBConnection connection = core.MainDatabase;
                    try
                    {
                        connection.Open();

                        foreach (GoldfishMeasurement item in measurementList)
                        {
                            // Measurements already holding the group are skipped, so repeating the
                            // same add writes no duplicate link rows.
                            if (!item.Groups.Contains(temporaryGroup))
                            {
                                command = new DBCommand();
                                command.CommandText = "INSERT INTO GroupLink (GroupID, Measurement) VALUES (@GroupID, @Measurement)";
                                command.AddParameter("@GroupID", temporaryGroup.Id);
                                command.AddParameter("@Measurement", item.Id);
                                connection.Execute(command);
                                // The in-memory list is updated only after that measurement's
                                // insert has run, so memory follows the rows actually written up
                                // to any failure.
                                item.Groups.Add(temporaryGroup);
                            }
                        }
                        // The finally block also closes and disposes; a database error keeps the
                        // dialog open.
                        connection.Close();

                    }
                    catch (DBException)
                    {
                        connection.Close();                    
                        MessageBox.Show("The measurements could not be added to the group.");
                        return;
                    }
                    finally
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                    // Reached only on success, because the catch returns before this point.
                    this.Close();
                }
            }
            catch (InvalidCastException)
            {
                // do nothing
            }
            
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    } 
}
