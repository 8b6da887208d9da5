using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using LanleLia.Data;
using Lang = LanleLia.Squid.Languages.Language;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// File → Select Database: the database files the program may open, in order; the core opens
    /// the first one that is enabled and exists. Files can be added, removed, enabled and disabled.
    /// </summary>
    public partial class Databases : Window
    {
        private readonly GoldfishCore core;
        private readonly Main main;
        private readonly ObservableCollection<DatabaseInfo> shown;
        private List<DatabaseInfo> databaseList;

        /// <summary>
        /// Edits the databases of a running core; OK writes them to its settings and reloads it.
        /// </summary>
        public Databases(GoldfishCore core, Main main)
            : this(core.Settings.Databases)
        {
            this.core = core;
            this.main = main;
        }

        /// <summary>
        /// Edits a list of databases before a core runs; OK leaves the result in DatabaseList.
        /// </summary>
        public Databases(DatabaseInfo[] list)
        {
            InitializeComponent();
            databaseList = new List<DatabaseInfo>(list ?? new DatabaseInfo[0]);
            shown = new ObservableCollection<DatabaseInfo>();
            foreach (DatabaseInfo info in databaseList)
            {
                // Copies, so that Cancel leaves the given entries as they were.
                DatabaseInfo copy = new DatabaseInfo(info.Path);
                copy.Enabled = info.Enabled;
                shown.Add(copy);
            }
            lstDatabases.ItemsSource = shown;

            Title = Lang.SelectDatabase;
            colEnabled.Header = Lang.Enabled;
            colPath.Header = Lang.File;
            btnAdd.Content = Lang.Add + "...";
            btnRemove.Content = Lang.Remove;
            btnOK.Content = Lang.OK;
            btnCancel.Content = Lang.Cancel;
        }

        /// <summary>
        /// The databases, as chosen when OK was pressed, otherwise as given.
        /// </summary>
        public List<DatabaseInfo> DatabaseList
        {
            get { return databaseList; }
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Filter = "AnalyzerPlus Database (*.piapd)|*.piapd";
            dialog.InitialDirectory = GoldfishCore.MAIN_PATH;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                foreach (DatabaseInfo info in shown)
                {
                    if (string.Equals(info.Path, dialog.FileName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        lstDatabases.SelectedItem = info;
                        return;
                    }
                }
                DatabaseInfo added = new DatabaseInfo(dialog.FileName);
                added.Enabled = true;
                // A database that is added is the one wanted: it goes first.
                shown.Insert(0, added);
                lstDatabases.SelectedItem = added;
            }
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            DatabaseInfo selected = lstDatabases.SelectedItem as DatabaseInfo;
            if (selected != null)
            {
                shown.Remove(selected);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            databaseList = new List<DatabaseInfo>(shown);
            DialogResult = true;
            if (core != null)
            {
                core.Settings.Databases = databaseList.ToArray();
                main.ChangeDatabases();
            }
        }
    }
}
