using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LanleLia.Data;
using LanleLia.Goldfish.Data;
using LanleLia.Squid;
using LanleLia.Squid.Database;
using LanleLia.Squid.Instrument;
using SquidData = LanleLia.Squid.Data;

namespace LanleLia.Goldfish
{
    /// <summary>
    /// The core of the desktop client: the main database chosen in the settings (measurements and
    /// the organisation records: people, places, projects, groups, instruments), the settings
    /// database (hearing protectors, reports) and the audit database, the plugins, the search for
    /// connected instruments and the queue that stores what instruments download.
    /// </summary>
    public class GoldfishCore : Core
    {
        /// <summary>
        /// The per-user data folder (settings.xml, settings.goldfish, data.piapd); ends with a
        /// separator.
        /// </summary>
        public static readonly string MAIN_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Sample Vendor" + Path.DirectorySeparatorChar + "AnalyzerPlus" + Path.DirectorySeparatorChar;
        public static readonly string DEFAULT_AUDIO_PATH = MAIN_PATH + "Audio" + Path.DirectorySeparatorChar;
        public static readonly string TRIGGER_TEMPLATE_PATH = MAIN_PATH + "Triggers" + Path.DirectorySeparatorChar;
        public const string SETTINGS_DB_FILE = "settings.goldfish";
        public const string AUDIT_DB_FILE = "audit.piapd";

        /// <summary>
        /// A-weighting per octave band as a table row, for the hearing-protector assessment.
        /// </summary>
        public static readonly DefenderResult A_WEIGHTING = new DefenderResult("A",
            (float)OctaveHelperA(0), (float)OctaveHelperA(1), (float)OctaveHelperA(2), (float)OctaveHelperA(3), (float)OctaveHelperA(4),
            (float)OctaveHelperA(5), (float)OctaveHelperA(6), (float)OctaveHelperA(7), (float)OctaveHelperA(8), (float)OctaveHelperA(9));

        private static double OctaveHelperA(int band)
        {
            return SquidData.Calculation.OctaveHelper.A_WEIGHTING[band];
        }

        public delegate void StoringCompleteHandler(string type);

        public event EventHandler StoreMeasurementCalled;
        public event EventHandler StoreTimeHistoryCalled;
        public event EventHandler StoreAudioCalled;
        public event EventHandler StoreVoiceTagCalled;
        public event StoringCompleteHandler StoringComplete;

        private Settings settings;
        private int currentDatabase;
        private string auditDBFile;
        /// <summary>
        /// The GoldfishPluginLoader, made when first asked for (its settings pages are WPF types).
        /// </summary>
        private PluginLoader goldfishPlugins;
        private CommsAPI instrumentSearch;
        private Person[] people = new Person[0];
        private Place[] places = new Place[0];
        private Project[] projects = new Project[0];
        private Group[] groups = new Group[0];
        private Dictionary<string, GoldfishInstrument> instruments = new Dictionary<string, GoldfishInstrument>();
        private List<SquidData.Measurement> currentDownload = new List<SquidData.Measurement>();
        private Dictionary<int, int> currentDownloadIdList = new Dictionary<int, int>();
        private Dictionary<int, string> currentDownloadExtraInfo = new Dictionary<int, string>();
        private readonly object cacheLock = new object();

        /// <summary>
        /// Opens the first enabled database of the settings that exists, the settings database and
        /// the audit database in MAIN_PATH, loads the plugins and the organisation records and
        /// starts looking for instruments. Throws DBException("PACK") when the database must be
        /// packed first, and CoreException when no database can be used.
        /// </summary>
        public GoldfishCore(Settings settings)
            : base(FindDatabase(settings))
        {
            this.settings = settings;
            currentDatabase = FindDatabase(settings);
            string settingsFile = MAIN_PATH + SETTINGS_DB_FILE;
            auditDBFile = MAIN_PATH + AUDIT_DB_FILE;
            CopyStarterDatabase(settingsFile);
            CopyStarterDatabase(auditDBFile);
            OpenDatabases(settings.Databases[currentDatabase].Path, settingsFile);
            QuickReload();
        }

        /// <summary>
        /// Loads the plugins (instruments, connections, import/export, settings pages) and starts
        /// looking for connected instruments, once.
        /// </summary>
        private void LoadGoldfishPlugins()
        {
            lock (cacheLock)
            {
                if (goldfishPlugins == null)
                {
                    GoldfishPluginLoader loader = new GoldfishPluginLoader();
                    LoadPlugins(loader);
                    goldfishPlugins = loader;
                    instrumentSearch = new CommsAPI(this, loader, NoiseSystem.Actual);
                }
            }
        }

        /// <summary>
        /// A starter database shipped beside the program is copied into MAIN_PATH when missing there.
        /// </summary>
        private static void CopyStarterDatabase(string file)
        {
            string starter = AppDomain.CurrentDomain.BaseDirectory + Path.GetFileName(file);
            if (!File.Exists(file) && File.Exists(starter))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.Copy(starter, file);
            }
        }

        /// <summary>
        /// The index of the first enabled database of the settings that exists and opens; one that
        /// does not open is passed over as a missing one is, but a "PACK" DBException surfaces
        /// here, before Core starts its storage thread.
        /// </summary>
        private static int FindDatabase(Settings settings)
        {
            DatabaseInfo[] databases = settings.Databases ?? new DatabaseInfo[0];
            for (int i = 0; i < databases.Length; i++)
            {
                if (Usable(databases[i]))
                {
                    DBConnection test = new DBConnection(databases[i].Path);
                    try
                    {
                        test.Open();
                    }
                    catch (DBException e)
                    {
                        if (e.Message == "PACK")
                        {
                            throw;
                        }
                        continue;
                    }
                    finally
                    {
                        test.Close();
                        test.Dispose();
                    }
                    return i;
                }
            }
            throw new CoreException("No valid database found.");
        }

        /// <summary>
        /// An enabled database whose file is there: FindDatabase tries to open each such.
        /// </summary>
        private static bool Usable(DatabaseInfo database)
        {
            return database != null && database.Enabled && database.Path != null && File.Exists(database.Path);
        }

        #region Settings and databases
        public Settings Settings { get { return settings; } }

        public int CurrentDatabase { get { return currentDatabase; } }

        /// <summary>
        /// The plugins; the first call loads them and starts the instrument search.
        /// </summary>
        public GoldfishPluginLoader Plugins
        {
            get
            {
                LoadGoldfishPlugins();
                return (GoldfishPluginLoader)goldfishPlugins;
            }
        }

        /// <summary>
        /// A connection of its own to the audit database; the caller disposes it.
        /// </summary>
        public DBConnection AuditStoreDatabase { get { return new DBConnection(auditDBFile); } }

        public override string AudioPath
        {
            get
            {
                string path = settings.AudioPath;
                if (string.IsNullOrEmpty(path))
                {
                    path = DEFAULT_AUDIO_PATH;
                }
                if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    path += Path.DirectorySeparatorChar;
                }
                return path;
            }
        }

        public int? AudioDevice { get { return settings.AudioDevice; } }

        public float? SpeakerCalibration { get { return settings.SpeakerCalibration; } }

        /// <summary>
        /// Opens the databases of the settings again (after they changed or were packed).
        /// </summary>
        public void Reload()
        {
            currentDatabase = FindDatabase(settings);
            ReopenMain(settings.Databases[currentDatabase].Path);
        }

        /// <summary>
        /// Opens another database file, such as a downloaded sample database.
        /// </summary>
        public void Reload(string filename)
        {
            DBConnection test = new DBConnection(filename);
            try
            {
                test.Open();
            }
            finally
            {
                test.Close();
                test.Dispose();
            }
            ReopenMain(filename);
        }

        private void ReopenMain(string file)
        {
            if (dataDBConn != null)
            {
                dataDBConn.Dispose();
            }
            dataDBConn = new DBConnection(file);
            QuickReload();
        }

        /// <summary>
        /// Reads people, places, projects, groups and instruments again from the main database.
        /// </summary>
        public void QuickReload()
        {
            // The base's list too: Core.AvailableInstruments, Connect and Restart read it.
            LoadInstruments();
            List<Person> newPeople = new List<Person>();
            List<Place> newPlaces = new List<Place>();
            List<Project> newProjects = new List<Project>();
            List<Group> newGroups = new List<Group>();
            Dictionary<string, GoldfishInstrument> newInstruments = new Dictionary<string, GoldfishInstrument>();
            DBConnection connection = MainDatabaseReadOnly;
            try
            {
                connection.Open();
                DBReader r = connection.ExecuteReader(new DBCommand("SELECT ID, Identifier, FirstNames, LastName, Department, Notes, Picture FROM Person"));
                while (r.Read())
                {
                    newPeople.Add(new Person(r.GetInt(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r[6] as byte[]));
                }
                Close(r);
                r = connection.ExecuteReader(new DBCommand("SELECT ID, Name, Building, Site, Picture, Notes FROM Place"));
                while (r.Read())
                {
                    newPlaces.Add(new Place(r.GetInt(0), r.GetString(1), r.GetString(2), r.GetString(3), r[4] as byte[], r.GetString(5)));
                }
                Close(r);
                r = connection.ExecuteReader(new DBCommand("SELECT ID, Name, Notes, ParentProject, Picture FROM Project"));
                while (r.Read())
                {
                    newProjects.Add(new Project(r.GetInt(0), r.GetString(1), r.GetString(2), GoldfishMeasurement.ToInt(r[3]), r[4] as byte[]));
                }
                Close(r);
                r = connection.ExecuteReader(new DBCommand("SELECT ID, Name, Notes FROM GroupTab"));
                while (r.Read())
                {
                    newGroups.Add(new Group(r.GetInt(0), r.GetString(1), r.GetString(2)));
                }
                Close(r);
                // Instruments registered, then any serial only seen on a measurement.
                r = connection.ExecuteReader(new DBCommand("SELECT Serial, Type, Extra FROM Instrument WHERE Serial IS NOT NULL"));
                while (r.Read())
                {
                    string serial = r.GetString(0);
                    if (!newInstruments.ContainsKey(serial))
                    {
                        newInstruments.Add(serial, new GoldfishInstrument(serial, r.GetString(1), false, r.GetString(2)));
                    }
                }
                Close(r);
                r = connection.ExecuteReader(new DBCommand("SELECT DISTINCT Instrument FROM Measurement WHERE Instrument IS NOT NULL"));
                while (r.Read())
                {
                    string serial = r.GetString(0);
                    if (!newInstruments.ContainsKey(serial))
                    {
                        newInstruments.Add(serial, new GoldfishInstrument(serial, null, false, null));
                    }
                }
                Close(r);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            foreach (Project project in newProjects)
            {
                project.Parent = newProjects.Find(delegate (Project p) { return p.Id == project.ParentId && project.ParentId != 0; });
            }
            newPeople.Sort();
            newPlaces.Sort();
            newProjects.Sort();
            newGroups.Sort();
            lock (cacheLock)
            {
                people = newPeople.ToArray();
                places = newPlaces.ToArray();
                projects = newProjects.ToArray();
                groups = newGroups.ToArray();
                instruments = newInstruments;
            }
        }

        private static void Close(DBReader reader)
        {
            reader.Close();
            reader.Dispose();
        }
        #endregion

        #region Organisation
        public Person[] People { get { lock (cacheLock) { return people; } } }

        public Place[] Places { get { lock (cacheLock) { return places; } } }

        public Project[] Projects { get { lock (cacheLock) { return projects; } } }

        public Group[] Groups { get { lock (cacheLock) { return groups; } } }

        public IEnumerable<GoldfishInstrument> AllInstruments
        {
            get
            {
                List<GoldfishInstrument> list = new List<GoldfishInstrument>(AllInstrumentsDict.Values);
                list.Sort(delegate (GoldfishInstrument a, GoldfishInstrument b) { return string.Compare(a.serial, b.serial, StringComparison.Ordinal); });
                return list;
            }
        }

        public Dictionary<string, GoldfishInstrument> AllInstrumentsDict { get { lock (cacheLock) { return instruments; } } }

        /// <summary>
        /// Adds a person already stored in the database to the list.
        /// </summary>
        public void AddPerson(Person person)
        {
            lock (cacheLock) { people = Added(people, person); }
        }

        public void AddPlace(Place place)
        {
            lock (cacheLock) { places = Added(places, place); }
        }

        public void AddProject(Project project)
        {
            lock (cacheLock)
            {
                project.Parent = Array.Find(projects, delegate (Project p) { return p.Id == project.ParentId && project.ParentId != 0; });
                projects = Added(projects, project);
            }
        }

        /// <summary>
        /// Adds a group to the list, replacing the entry of the same id (a renamed group).
        /// </summary>
        public void AddGroup(Group group)
        {
            lock (cacheLock) { groups = Added(groups, group); }
        }

        private static T[] Added<T>(T[] list, T item)
        {
            List<T> result = new List<T>(list);
            result.RemoveAll(delegate (T existing) { return ReferenceEquals(existing, item) || existing.Equals(item); });
            result.Add(item);
            result.Sort();
            return result.ToArray();
        }

        private static T[] Removed<T>(T[] list, T item)
        {
            List<T> result = new List<T>(list);
            result.Remove(item);
            return result.ToArray();
        }

        /// <summary>
        /// Deletes the person; measurements of that person keep no person.
        /// </summary>
        public void RemovePerson(Person person)
        {
            Execute(Command("UPDATE Measurement SET Person = NULL WHERE Person = @ID", "@ID", person.Id),
                Command("DELETE FROM Person WHERE ID = @ID", "@ID", person.Id));
            lock (cacheLock) { people = Removed(people, person); }
        }

        public void RemovePlace(Place place)
        {
            Execute(Command("UPDATE Measurement SET Place = NULL WHERE Place = @ID", "@ID", place.Id),
                Command("DELETE FROM Place WHERE ID = @ID", "@ID", place.Id));
            lock (cacheLock) { places = Removed(places, place); }
        }

        /// <summary>
        /// Deletes the project; its sub-projects move up to its parent.
        /// </summary>
        public void RemoveProject(Project project)
        {
            DBCommand parent = Command("UPDATE Project SET ParentProject = @Parent WHERE ParentProject = @ID", "@ID", project.Id);
            parent.AddParameter("@Parent", project.ParentId);
            Execute(Command("UPDATE Measurement SET Project = NULL WHERE Project = @ID", "@ID", project.Id), parent,
                Command("DELETE FROM Project WHERE ID = @ID", "@ID", project.Id));
            QuickReload();
        }

        /// <summary>
        /// Deletes the group and its links; the measurements stay.
        /// </summary>
        public void RemoveGroup(Group group)
        {
            Execute(Command("DELETE FROM GroupLink WHERE GroupID = @ID", "@ID", group.Id),
                Command("DELETE FROM GroupTab WHERE ID = @ID", "@ID", group.Id));
            lock (cacheLock) { groups = Removed(groups, group); }
        }

        /// <summary>
        /// Deletes the instrument's record; its measurements stay.
        /// </summary>
        public void RemoveInstrument(GoldfishInstrument instrument)
        {
            Execute(Command("DELETE FROM Instrument WHERE Serial = @Serial", "@Serial", instrument.serial));
            lock (cacheLock)
            {
                Dictionary<string, GoldfishInstrument> copy = new Dictionary<string, GoldfishInstrument>(instruments);
                copy.Remove(instrument.serial);
                instruments = copy;
            }
        }

        /// <summary>
        /// Registers an instrument by serial number, or updates its type and CPU id.
        /// </summary>
        public void AddInstrument(string serial, string type, string cpuId)
        {
            DBConnection connection = MainDatabase;
            try
            {
                connection.Open();
                DBCommand find = Command("SELECT ID FROM Instrument WHERE Serial = @Serial", "@Serial", serial);
                DBReader r = connection.ExecuteReader(find);
                bool exists = r.Read();
                Close(r);
                DBCommand command = new DBCommand(exists ? "UPDATE Instrument SET Type = @Type, Extra = @Extra WHERE Serial = @Serial" : "INSERT INTO Instrument (Serial, Type, Extra) VALUES (@Serial, @Type, @Extra)");
                command.AddParameter("@Serial", serial);
                command.AddParameter("@Type", type);
                command.AddParameter("@Extra", cpuId);
                connection.Execute(command);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            lock (cacheLock)
            {
                Dictionary<string, GoldfishInstrument> copy = new Dictionary<string, GoldfishInstrument>(instruments);
                copy[serial] = new GoldfishInstrument(serial, type, false, cpuId);
                instruments = copy;
            }
        }

        /// <summary>
        /// The id of the place of that name, stored first when there is none.
        /// </summary>
        public int FindCreatePlace(string name)
        {
            foreach (Place place in Places)
            {
                if (place.Name == name)
                {
                    return place.Id;
                }
            }
            Place created = new Place(0, name, null, null, null, "");
            DBConnection connection = MainDatabase;
            try
            {
                connection.Open();
                connection.Execute(Command("INSERT INTO Place (Name, Notes) VALUES (@Name, '')", "@Name", name));
                DBReader r = connection.ExecuteReader(new DBCommand("SELECT @@IDENTITY"));
                r.Read();
                created.Id = Convert.ToInt32(r[0]);
                Close(r);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            AddPlace(created);
            return created.Id;
        }

        public Group FindGroup(int id)
        {
            return Array.Find(Groups, delegate (Group g) { return g.Id == id; });
        }

        /// <summary>
        /// The id of the group of that name, or -1.
        /// </summary>
        public int GetGroupID(string name)
        {
            DBConnection connection = MainDatabaseReadOnly;
            try
            {
                connection.Open();
                DBReader r = connection.ExecuteReader(Command("SELECT ID FROM GroupTab WHERE Name = @Name", "@Name", name));
                int id = r.Read() ? r.GetInt(0) : -1;
                Close(r);
                return id;
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Keeps the group's links (measurement id, instrument, start time) in a file in
        /// MAIN_PATH\groups before they change; the previous backup becomes .bak.
        /// </summary>
        public void CopyAndBackupGroup(Group group)
        {
            string folder = MAIN_PATH + "groups" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            string file = folder + group.LinkFile;
            if (File.Exists(file))
            {
                File.Copy(file, file + ".bak", true);
            }
            StringBuilder links = new StringBuilder();
            foreach (GoldfishMeasurement m in ReadMeasurements(Command(MEASUREMENT_COLUMNS + NOT_DELETED + IN_GROUP, "@Group", group.Id)))
            {
                links.AppendLine(m.Id + ";" + m.Instrument + ";" + m.StartTime.ToString("o"));
            }
            File.WriteAllText(file, links.ToString());
        }

        public Project[] LoadProjects(Project parent)
        {
            return Array.FindAll(Projects, delegate (Project p) { return p.ParentId == parent.Id && p.Id != parent.Id; });
        }
        #endregion

        #region Measurements
        private const string MEASUREMENT_COLUMNS = "SELECT ID, Name, Type, StartTime, EndTime, Instrument, Instrument2, Notes, Favourite, Person, Place, Project FROM Measurement WHERE ";
        private const string NOT_DELETED = "(Deleted IS NULL OR Deleted = 0)";
        private const string IN_GROUP = " AND ID IN (SELECT Measurement FROM GroupLink WHERE GroupID = @Group)";
        private const string UNGROUPED = " AND ID NOT IN (SELECT Measurement FROM GroupLink)";

        /// <summary>
        /// Runs a measurement query and builds the measurements with their organisation records
        /// and groups.
        /// </summary>
        private List<GoldfishMeasurement> ReadMeasurements(DBCommand command)
        {
            List<GoldfishMeasurement> list = new List<GoldfishMeasurement>();
            Dictionary<int, GoldfishMeasurement> byId = new Dictionary<int, GoldfishMeasurement>();
            DBConnection connection = MainDatabaseReadOnly;
            try
            {
                connection.Open();
                DBReader r = connection.ExecuteReader(command);
                while (r.Read())
                {
                    GoldfishMeasurement m = new GoldfishMeasurement();
                    int person = GoldfishMeasurement.ToInt(r[9]), place = GoldfishMeasurement.ToInt(r[10]), project = GoldfishMeasurement.ToInt(r[11]);
                    m.ReadSummary(r.GetInt(0), r.GetString(1), r.GetString(2), r.GetDateTime(3), r.GetDateTime(4), r.GetString(5), r.GetString(6),
                        r.GetString(7), GoldfishMeasurement.ToInt(r[8]) != 0,
                        Array.Find(People, delegate (Person p) { return p.Id == person; }),
                        Array.Find(Places, delegate (Place p) { return p.Id == place; }),
                        Array.Find(Projects, delegate (Project p) { return p.Id == project; }));
                    list.Add(m);
                    byId[m.Id] = m;
                }
                Close(r);
                if (byId.Count > 0)
                {
                    r = connection.ExecuteReader(new DBCommand("SELECT GroupID, Measurement FROM GroupLink"));
                    while (r.Read())
                    {
                        GoldfishMeasurement m;
                        Group g = FindGroup(GoldfishMeasurement.ToInt(r[0]));
                        if (g != null && byId.TryGetValue(GoldfishMeasurement.ToInt(r[1]), out m) && !m.Groups.Contains(g))
                        {
                            m.Groups.Add(g);
                        }
                    }
                    Close(r);
                }
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            list.Sort(delegate (GoldfishMeasurement a, GoldfishMeasurement b) { return a.StartTime.CompareTo(b.StartTime); });
            return list;
        }

        private static DBCommand Command(string sql, string name, object value)
        {
            DBCommand command = new DBCommand(sql);
            command.AddParameter(name, value);
            return command;
        }

        private void Execute(params DBCommand[] commands)
        {
            DBConnection connection = MainDatabase;
            try
            {
                connection.Open();
                foreach (DBCommand command in commands)
                {
                    connection.Execute(command);
                }
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }

        private static GroupedMeasurement[] InGroup(List<GoldfishMeasurement> measurements, Group group)
        {
            return measurements.ConvertAll(delegate (GoldfishMeasurement m) { return new GroupedMeasurement(m, group); }).ToArray();
        }

        /// <summary>
        /// The measurement of that id, or null (also when it is in the recycle bin).
        /// </summary>
        public GoldfishMeasurement LoadMeasurement(int id)
        {
            List<GoldfishMeasurement> found = ReadMeasurements(Command(MEASUREMENT_COLUMNS + NOT_DELETED + " AND ID = @ID", "@ID", id));
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// The measurement the instrument started at that time, or null.
        /// </summary>
        public GoldfishMeasurement LoadMeasurement(string instrument, DateTime start)
        {
            DBCommand command = Command(MEASUREMENT_COLUMNS + NOT_DELETED + " AND Instrument = @Instrument AND StartTime = @Start", "@Instrument", instrument);
            command.AddParameter("@Start", start);
            List<GoldfishMeasurement> found = ReadMeasurements(command);
            return found.Count > 0 ? found[0] : null;
        }

        public GroupedMeasurement[] LoadMeasurements(Group group)
        {
            return InGroup(ReadMeasurements(Command(MEASUREMENT_COLUMNS + NOT_DELETED + IN_GROUP, "@Group", group.Id)), group);
        }

        public GroupedMeasurement[] LoadMeasurements(Group group, string instrument)
        {
            return LoadMeasurements(group, "Instrument", instrument);
        }

        public GroupedMeasurement[] LoadMeasurements(Group group, Person person)
        {
            return LoadMeasurements(group, "Person", person.Id);
        }

        public GroupedMeasurement[] LoadMeasurements(Group group, Place place)
        {
            return LoadMeasurements(group, "Place", place.Id);
        }

        public GroupedMeasurement[] LoadMeasurements(Group group, Project project)
        {
            return LoadMeasurements(group, "Project", project.Id);
        }

        private GroupedMeasurement[] LoadMeasurements(Group group, string column, object value)
        {
            DBCommand command = Command(MEASUREMENT_COLUMNS + NOT_DELETED + IN_GROUP + " AND " + column + " = @Value", "@Group", group.Id);
            command.AddParameter("@Value", value);
            return InGroup(ReadMeasurements(command), group);
        }

        public GoldfishMeasurement[] LoadMeasurementsUngrouped(string instrument)
        {
            return ReadMeasurements(Command(MEASUREMENT_COLUMNS + NOT_DELETED + UNGROUPED + " AND Instrument = @Value", "@Value", instrument)).ToArray();
        }

        public GoldfishMeasurement[] LoadMeasurementsUngrouped(Person person)
        {
            return ReadMeasurements(Command(MEASUREMENT_COLUMNS + NOT_DELETED + UNGROUPED + " AND Person = @Value", "@Value", person.Id)).ToArray();
        }

        public GoldfishMeasurement[] LoadMeasurementsUngrouped(Place place)
        {
            return ReadMeasurements(Command(MEASUREMENT_COLUMNS + NOT_DELETED + UNGROUPED + " AND Place = @Value", "@Value", place.Id)).ToArray();
        }

        public GoldfishMeasurement[] LoadMeasurementsUngrouped(Project project)
        {
            return ReadMeasurements(Command(MEASUREMENT_COLUMNS + NOT_DELETED + UNGROUPED + " AND Project = @Value", "@Value", project.Id)).ToArray();
        }

        public Group[] LoadGroups(string instrument)
        {
            return LoadGroups("Instrument", instrument);
        }

        public Group[] LoadGroups(Person person)
        {
            return LoadGroups("Person", person.Id);
        }

        public Group[] LoadGroups(Place place)
        {
            return LoadGroups("Place", place.Id);
        }

        public Group[] LoadGroups(Project project)
        {
            return LoadGroups("Project", project.Id);
        }

        /// <summary>
        /// The groups holding at least one measurement with that column value.
        /// </summary>
        private Group[] LoadGroups(string column, object value)
        {
            List<Group> found = new List<Group>();
            DBConnection connection = MainDatabaseReadOnly;
            try
            {
                connection.Open();
                DBReader r = connection.ExecuteReader(Command("SELECT DISTINCT GroupID FROM GroupLink WHERE Measurement IN (SELECT ID FROM Measurement WHERE " + NOT_DELETED + " AND " + column + " = @Value)", "@Value", value));
                while (r.Read())
                {
                    Group g = FindGroup(GoldfishMeasurement.ToInt(r[0]));
                    if (g != null)
                    {
                        found.Add(g);
                    }
                }
                Close(r);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            found.Sort();
            return found.ToArray();
        }

        /// <summary>
        /// Measurements whose name, notes or instrument contain the text, in any case.
        /// </summary>
        public GoldfishMeasurement[] LoadMeasurementsSearch(string text)
        {
            DBCommand command = Command(MEASUREMENT_COLUMNS + NOT_DELETED + " AND (UPPER(Name) LIKE @Text OR UPPER(Notes) LIKE @Text OR UPPER(Instrument) LIKE @Text)", "@Text", "%" + (text ?? "").ToUpperInvariant() + "%");
            return ReadMeasurements(command).ToArray();
        }

        /// <summary>
        /// The measurements in the recycle bin.
        /// </summary>
        public GoldfishMeasurement[] GetDeletedMeasurements()
        {
            return ReadMeasurements(new DBCommand(MEASUREMENT_COLUMNS + "Deleted = 1")).ToArray();
        }

        /// <summary>
        /// Moves the measurement into the recycle bin (delete true) or back out of it (false).
        /// </summary>
        public void DeleteMeasurement(GoldfishMeasurement measurement, bool delete)
        {
            DBCommand command = Command("UPDATE Measurement SET Deleted = @Deleted WHERE ID = @ID", "@ID", measurement.Id);
            command.AddParameter("@Deleted", delete);
            Execute(command);
            // New arrays, so a tree showing the old ones under its people, places, projects or
            // groups is filled again without the measurement.
            lock (cacheLock)
            {
                people = (Person[])people.Clone();
                places = (Place[])places.Clone();
                projects = (Project[])projects.Clone();
                groups = (Group[])groups.Clone();
            }
        }

        public void SetPreviewImage(GoldfishMeasurement measurement, byte[] image)
        {
            DBCommand command = Command("UPDATE Measurement SET Preview = @Preview WHERE ID = @ID", "@ID", measurement.Id);
            command.AddParameter("@Preview", image);
            Execute(command);
            measurement.SetPreview(image);
        }

        /// <summary>
        /// The markers stored with the measurement (THAudioMarker rows, which the client writes
        /// back); the instruments' own (TimeHistoryMarker) are read by instrument.
        /// </summary>
        internal List<Marker> LoadMarkers(GoldfishMeasurement measurement)
        {
            List<Marker> markers = new List<Marker>();
            ReadMarkers(Command("SELECT ID, StartTime, EndTime, Type, Name, Label, Exclude FROM THAudioMarker WHERE Measurement = @ID", "@ID", measurement.Id), markers);
            return markers;
        }

        /// <summary>
        /// The markers of an instrument (by database id) between two times, for SquidMeasurement.
        /// </summary>
        public void LoadMarkers(int instrument, ref IList<Marker> markers, DateTime start, DateTime end)
        {
            DBCommand command = Command("SELECT ID, StartTime, EndTime, Type, Name, Label, 0 FROM TimeHistoryMarker WHERE Instrument = @Instrument AND StartTime < @End AND EndTime > @Start", "@Instrument", instrument);
            command.AddParameter("@Start", start);
            command.AddParameter("@End", end);
            ReadMarkers(command, markers);
        }

        /// <summary>
        /// Adds the markers the query selects from the main database.
        /// </summary>
        private void ReadMarkers(DBCommand command, ICollection<Marker> markers)
        {
            DBConnection connection = MainDatabaseReadOnly;
            try
            {
                connection.Open();
                DBReader r = connection.ExecuteReader(command);
                while (r.Read())
                {
                    markers.Add(ReadMarker(r));
                }
                Close(r);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }

        private static Marker ReadMarker(DBReader r)
        {
            Marker marker = new Marker();
            marker.ID = r.GetInt(0);
            marker.Start = r.GetDateTime(1);
            marker.End = r.GetDateTime(2);
            string type = r.GetString(3);
            try
            {
                marker.StoredTypeString = type;
            }
            catch (ArgumentException)
            {
                // Types written by imports ("LeqFile") are kept as other markers.
                marker.MarkerType = Marker.Type.Other;
            }
            marker.Name = r.GetString(4) ?? r.GetString(5);
            marker.Exclude = !(r[6] is DBNull) && Convert.ToBoolean(r[6]);
            return marker;
        }

        /// <summary>
        /// The calibrations stored between two times, oldest first.
        /// </summary>
        public Calibration[] LoadCalibrations(DateTime from, DateTime to)
        {
            List<Calibration> list = new List<Calibration>();
            DBConnection connection = MainDatabaseReadOnly;
            try
            {
                connection.Open();
                DBCommand command = Command("SELECT ID, [Time], Instrument, Notes, Place FROM Calibration WHERE [Time] BETWEEN @From AND @To ORDER BY [Time]", "@From", from);
                command.AddParameter("@To", to);
                DBReader r = connection.ExecuteReader(command);
                Dictionary<int, Calibration> byId = new Dictionary<int, Calibration>();
                while (r.Read())
                {
                    int place = GoldfishMeasurement.ToInt(r[4]);
                    Calibration c = new Calibration();
                    c.Id = r.GetInt(0);
                    c.Time = r.GetDateTime(1);
                    c.Instrument = r.GetString(2);
                    c.Notes = r.GetString(3);
                    c.Place = Array.Find(Places, delegate (Place p) { return p.Id == place; });
                    list.Add(c);
                    byId[c.Id] = c;
                }
                Close(r);
                r = connection.ExecuteReader(new DBCommand("SELECT Measurement, Name, Value FROM CalibrationValue WHERE Name = 'Level' OR Name = 'Offset'"));
                while (r.Read())
                {
                    Calibration c;
                    if (byId.TryGetValue(GoldfishMeasurement.ToInt(r[0]), out c))
                    {
                        float value = ValueHelper.ToSingle(new SquidData.AcousticValue(r.GetString(1), Convert.ToString(r[2], LanleLia.Extra.Converter.INTERNAL_CULTURE), ""));
                        if (r.GetString(1) == "Level")
                        {
                            c.Level = value;
                        }
                        else
                        {
                            c.Offset = value;
                        }
                    }
                }
                Close(r);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            return list.ToArray();
        }
        #endregion

        #region Hearing protectors
        /// <summary>
        /// The hearing protectors of the settings database.
        /// </summary>
        public List<HearingDefender> LoadHearingDefenders()
        {
            List<HearingDefender> list = new List<HearingDefender>();
            DBConnection connection = SettingsDatabase;
            try
            {
                connection.Open();
                DBReader r = connection.ExecuteReader(new DBCommand("SELECT Manufacturer, Name, Type, Approval, Notes, APV31, APV63, APV125, APV250, APV500, APV1000, APV2000, APV4000, APV8000, APV16000, Favourite FROM Defender"));
                while (r.Read())
                {
                    HearingDefender d = new HearingDefender();
                    d.Manufacturer = r.GetString(0);
                    d.Name = r.GetString(1);
                    d.Type = r.GetString(2);
                    d.Approval = r.GetString(3);
                    d.Notes = r.GetString(4);
                    d.Apv31 = GoldfishMeasurement.ToFloat(r[5]);
                    d.Apv63 = GoldfishMeasurement.ToFloat(r[6]);
                    d.Apv125 = GoldfishMeasurement.ToFloat(r[7]);
                    d.Apv250 = GoldfishMeasurement.ToFloat(r[8]);
                    d.Apv500 = GoldfishMeasurement.ToFloat(r[9]);
                    d.Apv1000 = GoldfishMeasurement.ToFloat(r[10]);
                    d.Apv2000 = GoldfishMeasurement.ToFloat(r[11]);
                    d.Apv4000 = GoldfishMeasurement.ToFloat(r[12]);
                    d.Apv8000 = GoldfishMeasurement.ToFloat(r[13]);
                    d.Apv16000 = GoldfishMeasurement.ToFloat(r[14]);
                    d.Favourite = GoldfishMeasurement.ToInt(r[15]) != 0;
                    list.Add(d);
                }
                Close(r);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            return list;
        }

        /// <summary>
        /// The octave-band method: each protector's assumed level is the A-weighted energy sum of
        /// the measured band levels less its protection (HearingDefender.GetResult). Bands measured
        /// as 999 (no value) are left out. plus4dB adds 4 dB to the measured levels first, the
        /// margin for a protector whose fit is uncertain.
        /// </summary>
        public static void CalculateAssumedLevels(List<HearingDefender> defenders, DefenderResult measured, bool plus4dB)
        {
            float add = plus4dB ? 4 : 0;
            float[] m = new float[] { measured.f31, measured.f63, measured.f125, measured.f250, measured.f500, measured.f1, measured.f2, measured.f4, measured.f8, measured.f16 };
            foreach (HearingDefender defender in defenders)
            {
                DefenderResult at = defender.GetResult(new DefenderResult(measured.RowName, m[0] + add, m[1] + add, m[2] + add, m[3] + add, m[4] + add, m[5] + add, m[6] + add, m[7] + add, m[8] + add, m[9] + add));
                float[] r = new float[] { at.f31, at.f63, at.f125, at.f250, at.f500, at.f1, at.f2, at.f4, at.f8, at.f16 };
                double energy = 0;
                for (int i = 0; i < r.Length; i++)
                {
                    if (m[i] != 999 && !float.IsNaN(m[i]))
                    {
                        energy += Math.Pow(10, r[i] / 10.0);
                    }
                }
                defender.AssumedLevel = energy > 0 ? (float)Math.Round(10 * Math.Log10(energy), 1) : 0;
            }
        }
        #endregion

        #region Time histories and audio
        /// <summary>
        /// The names of the broadband time histories stored for the measurement; samplesPerSecond
        /// from their storage rate.
        /// </summary>
        public List<string> GetAvailableTimeHistory(MeasurementBase measurement, out double samplesPerSecond)
        {
            string leqt1, leqt2;
            return new List<string>(GetAvailableTimeHistory(measurement, out samplesPerSecond, out leqt1, out leqt2));
        }

        /// <summary>
        /// "octave" and "thirdoctave" when such time histories are stored for the measurement (the
        /// names the time-history view tests, "thirdoctave" first).
        /// </summary>
        public IEnumerable<string> GetAvailableOctaveTimeHistory(GoldfishMeasurement measurement)
        {
            List<string> found = new List<string>();
            float rate;
            string parameterData;
            if (GetOctaveTimeHistory(measurement, out rate, out parameterData) != null)
            {
                found.Add("octave");
            }
            if (GetThirdOctaveTimeHistory(measurement, out rate, out parameterData) != null)
            {
                found.Add("thirdoctave");
            }
            return found;
        }

        /// <summary>
        /// The stored octave time history (10 bands a sample), or null; samplesPerSecond from the
        /// stored milliseconds between samples, as the graphs, reports and calculations use it.
        /// </summary>
        public byte[] GetOctaveTimeHistory(GoldfishMeasurement measurement, out float samplesPerSecond, out string parameterData)
        {
            byte[] data = null;
            samplesPerSecond = 1f;
            parameterData = "octave";
            DBConnection connection = MainDatabaseReadOnly;
            try
            {
                connection.Open();
                DBCommand command = Command("SELECT Data, ParameterData, StorageRate FROM TimeHistory WHERE Instrument = @Instrument AND ABS(DATEDIFF(second, StartTime, @Start)) < 5 AND ABS(DATEDIFF(second, EndTime, @End)) < 5 AND ParameterData LIKE @Param", "@Instrument", measurement.Instrument);
                command.AddParameter("@Start", measurement.StartTime);
                command.AddParameter("@End", measurement.EndTime);
                command.AddParameter("@Param", "octave%");
                DBReader r = connection.ExecuteReader(command);
                if (r.Read())
                {
                    data = r[0] as byte[];
                    parameterData = r.GetString(1);
                    float rate = GoldfishMeasurement.ToFloat(r[2]);
                    if (rate > 0)
                    {
                        samplesPerSecond = 1000f / rate;
                    }
                }
                Close(r);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            return data;
        }

        /// <summary>
        /// The stored third-octave time history, or null; storageInterval in milliseconds.
        /// </summary>
        public byte[] GetThirdOctaveTimeHistory(GoldfishMeasurement measurement, out float storageInterval, out string parameterData)
        {
            double samplesPerSecond;
            byte[] data = GetThirdOctaveTimeHistory((MeasurementBase)measurement, out samplesPerSecond, out parameterData);
            storageInterval = (float)(1000.0 / samplesPerSecond);
            return data;
        }

        /// <summary>
        /// The audio snippets stored for the measurement, in time order.
        /// </summary>
        public AudioSnippet[] GetAudioSnippets(GoldfishMeasurement measurement)
        {
            List<AudioSnippet> snippets = new List<AudioSnippet>();
            DBConnection connection = MainDatabaseReadOnly;
            try
            {
                connection.Open();
                DBReader r = connection.ExecuteReader(Command("SELECT ID, StartTime, EndTime, Filename, Thumbnail FROM Audio WHERE Measurement = @ID ORDER BY StartTime", "@ID", measurement.Id));
                while (r.Read())
                {
                    AudioSnippet snippet = new AudioSnippet();
                    snippet.Id = r.GetInt(0);
                    snippet.StartTime = r.GetDateTime(1);
                    snippet.EndTime = r.GetDateTime(2);
                    snippet.FileName = r.GetString(3);
                    byte[] thumbnail = r[4] as byte[];
                    if (thumbnail != null && thumbnail.Length > 0)
                    {
                        // Stored serialised; the binder reads whatever type name was recorded.
                        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                        formatter.Binder = new LanleLia.Goldfish.Audio.AudioThumbnail.DeserializationBinder();
                        snippet.Thumbnail = (LanleLia.Goldfish.Audio.AudioThumbnail)formatter.Deserialize(new MemoryStream(thumbnail));
                    }
                    snippets.Add(snippet);
                }
                Close(r);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            return snippets.ToArray();
        }

        /// <summary>
        /// Takes the overload flag (+256) off levels and returns the overloaded stretches as markers.
        /// </summary>
        public static List<Marker> CheckOverload(ref IList<float> levels, DateTime start, double samplesPerSecond)
        {
            List<Marker> markers = new List<Marker>();
            List<float> cleaned = new List<float>();
            Marker open = null;
            foreach (float level in levels)
            {
                float value = level;
                NewTHOverloadTest(cleaned, markers, ref open, false, ref value, start, samplesPerSecond);
                cleaned.Add(value);
            }
            if (open != null)
            {
                open.End = start.AddSeconds((cleaned.Count - 1) / samplesPerSecond);
                open.MarkerType = Marker.Type.Data;
                markers.Add(open);
            }
            levels = cleaned;
            return markers;
        }
        #endregion

        #region Instruments and storing
        /// <summary>
        /// The instruments the search has connected (none before the plugins are loaded).
        /// </summary>
        public SLM[] ConnectedInstrumentsList { get { return instrumentSearch == null ? new SLM[0] : instrumentSearch.ConnectedInstrumentsList; } }

        public void PauseInstrumentSearch()
        {
            if (instrumentSearch != null)
            {
                instrumentSearch.Pause();
            }
        }

        public void RestartInstrumentSearch()
        {
            if (instrumentSearch != null)
            {
                instrumentSearch.Resume();
            }
        }

        /// <summary>
        /// Not in this build: no file holds the AFP library wizard that this opens. Its one caller, the CR100
        /// settings page's btnAFPLibrary_Click, is wired to no button, so no job reaches it.
        /// </summary>
        public void ShowAFPLibrary(SLM instrument)
        {
            throw new NotSupportedException("The AFP library is not part of this build.");
        }

        /// <summary>
        /// Not in this build: no file holds the cloud service that this updates. Its one caller, the CR100
        /// settings page's button2_Click, is wired to no button, so no job reaches it.
        /// </summary>
        public void UpdateOptimusCloud()
        {
            throw new NotSupportedException("The cloud update is not part of this build.");
        }

        /// <summary>
        /// Also drops the instrument from the search's list, so the next search can add it again.
        /// </summary>
        public override void Disconnect(SLM instrument)
        {
            instrument.Disconnect();
            if (instrumentSearch != null)
            {
                instrumentSearch.connectedInstruments.Remove(instrument);
            }
        }

        /// <summary>
        /// The measurement list an instrument offered for download.
        /// </summary>
        public List<SquidData.Measurement> CurrentDownload { get { return currentDownload; } }

        /// <summary>
        /// Sequence number of each measurement stored from the current download → its database id.
        /// </summary>
        public Dictionary<int, int> CurrentDownloadIdList { get { return currentDownloadIdList; } }

        /// <summary>
        /// Per sequence number, the ';'-separated extra data the instrument listed with it.
        /// </summary>
        public Dictionary<int, string> CurrentDownloadExtraInfo { get { return currentDownloadExtraInfo; } }

        /// <summary>
        /// A measurement list (a batch with "Measurement" rows, which the instruments send among
        /// their "Calibration" rows): its calibrations are queued for the storage thread at once,
        /// and the rest becomes the current download, offered through StoreMeasurementCalled.
        /// The one empty Measurement (no table) that a reader with nothing on it sends, a batch
        /// holding only calibrations and an empty batch are empty lists. Anything else is queued for the storage thread, after telling the download window
        /// what arrived.
        /// </summary>
        public override void StoreMeasurements(SquidData.Measurement[] measurements)
        {
            if (Array.TrueForAll(measurements, m => m.TableName == "Calibration") || Array.Exists(measurements, m => m.TableName == "Measurement" || m.TableName == null))
            {
                // A calibration that the list repeats for several measurements is stored once.
                List<SquidData.Measurement> calibrations = new List<SquidData.Measurement>();
                foreach (SquidData.Measurement m in measurements)
                {
                    if (m.TableName == "Calibration" && !calibrations.Exists(c => Equals(c.GetMeasurementValue("Time"), m.GetMeasurementValue("Time")) && Equals(c.GetMeasurementValue("Instrument"), m.GetMeasurementValue("Instrument"))))
                    {
                        calibrations.Add(m);
                    }
                }
                if (calibrations.Count > 0)
                {
                    lock (measurementStorageQueue)
                    {
                        measurementStorageQueue.Enqueue(calibrations.ToArray());
                    }
                }
                currentDownload = new List<SquidData.Measurement>(Array.FindAll(measurements, m => m.TableName != "Calibration" && m.TableName != null));
                Raise(StoreMeasurementCalled);
                return;
            }
            // The first row names what arrived; the RC110 gives a series' markers before it, so
            // the time histories go first.
            List<SquidData.Measurement> batch = new List<SquidData.Measurement>(Array.FindAll(measurements, m => m.TableName == "TimeHistory"));
            batch.AddRange(Array.FindAll(measurements, m => m.TableName != "TimeHistory"));
            string type = batch.Count > 0 ? batch[0].TableName : null;
            lock (measurementStorageQueue)
            {
                measurementStorageQueue.Enqueue(batch.ToArray());
            }
            if (type == "TimeHistory")
            {
                Raise(StoreTimeHistoryCalled);
            }
            else if (type == "Audio")
            {
                Raise(StoreAudioCalled);
            }
            else if (type == "VoiceTag")
            {
                Raise(StoreVoiceTagCalled);
            }
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Stores the chosen measurements at once and records their ids by sequence number, so
        /// what arrives for them later can be linked.
        /// </summary>
        public void StoreMeasurementsNow(SquidData.Measurement[] measurements)
        {
            DBConnection connection = MainDatabase;
            int[] ids;
            try
            {
                ids = SquidData.Measurement.Store(connection, measurements, this, true);
            }
            finally
            {
                connection.Dispose();
            }
            currentDownloadIdList.Clear();
            for (int i = 0; ids != null && i < ids.Length && i < measurements.Length; i++)
            {
                object sequence = measurements[i].GetMeasurementValue("SequenceNum");
                currentDownloadIdList[sequence == null ? i : Convert.ToInt32(sequence)] = ids[i];
            }
            QuickReload();
            StoringCompleteHandler handler = StoringComplete;
            if (handler != null)
            {
                handler("Measurement");
            }
        }

        /// <summary>
        /// Stores queued batches one at a time and tells StoringComplete the table of each.
        /// </summary>
        protected override void RunStoreMeasurements()
        {
            while (true)
            {
                SquidData.Measurement[] batch = null;
                lock (measurementStorageQueue)
                {
                    if (measurementStorageQueue.Count > 0)
                    {
                        batch = measurementStorageQueue.Dequeue();
                    }
                }
                if (batch == null)
                {
                    System.Threading.Thread.Sleep(200);
                    continue;
                }
                try
                {
                    LinkToDownload(batch);
                    DBConnection connection = MainDatabase;
                    // Stored as StoreMeasurementsNow stores: the rows name their instrument by
                    // serial, not by a database id.
                    SquidData.Measurement.Store(connection, batch, this, true);
                    connection.Dispose();
                }
                catch (Exception ex)
                {
                    LanleLia.ErrorReporter.ErrorLogger.Exception(ex, "store measurements thread");
                }
                StoringCompleteHandler handler = StoringComplete;
                if (handler != null)
                {
                    handler(batch.Length > 0 ? batch[0].TableName : "");
                }
            }
        }

        /// <summary>
        /// What arrives for a stored download (time history, markers, audio) names its measurement
        /// by sequence number, or not at all. Each row gets the instrument and the database id of
        /// the downloaded measurement it belongs to, by which the time-history queries, the audio
        /// snippets and the exports find it.
        /// </summary>
        private void LinkToDownload(SquidData.Measurement[] batch)
        {
            foreach (SquidData.Measurement row in batch)
            {
                object sequence = row.GetMeasurementValue("Measurement");
                object start = row.GetMeasurementValue("StartTime");
                SquidData.Measurement listed = row.GetMeasurementValue("Instrument") == null ? FindListed(sequence, start) : null;
                object listedSequence = listed == null ? null : listed.GetMeasurementValue("SequenceNum");
                int id;
                if (listedSequence != null && currentDownloadIdList.TryGetValue(Convert.ToInt32(listedSequence), out id))
                {
                    row.AddMeasurementValue("Instrument", listed.GetMeasurementValue("Instrument"));
                    // A measurement kept out as stored before (id 0) leaves its rows to the
                    // duplicate check, which then compares them by instrument, time and name.
                    row.SetMeasurementValue("Measurement", id == 0 ? null : (object)id);
                    if (sequence == null && id != 0)
                    {
                        row.AddMeasurementValue("Measurement", id);
                    }
                }
            }
        }

        /// <summary>
        /// The downloaded measurement with that sequence number; without one, the measurement
        /// starting within 5 seconds of the given start, else the one running at that time.
        /// </summary>
        private SquidData.Measurement FindListed(object sequence, object start)
        {
            SquidData.Measurement running = null;
            foreach (SquidData.Measurement listed in currentDownload)
            {
                object listedSequence = listed.GetMeasurementValue("SequenceNum");
                object listedStart = listed.GetMeasurementValue("StartTime");
                object listedEnd = listed.GetMeasurementValue("EndTime");
                if (sequence != null)
                {
                    if (listedSequence != null && Convert.ToInt32(listedSequence) == Convert.ToInt32(sequence))
                    {
                        return listed;
                    }
                }
                else if (start is DateTime && listedStart is DateTime)
                {
                    if (Math.Abs(((DateTime)start - (DateTime)listedStart).TotalSeconds) < 5)
                    {
                        return listed;
                    }
                    if (running == null && listedEnd is DateTime && (DateTime)start > (DateTime)listedStart && (DateTime)start < (DateTime)listedEnd)
                    {
                        running = listed;
                    }
                }
            }
            return running;
        }

        public override void Dispose(bool disposing)
        {
            if (disposing && instrumentSearch != null)
            {
                instrumentSearch.Stop();
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// The code printed in a report's footer that leads back to the measurement it shows:
        /// the instrument's serial, the measurement's database id and its start time.
        /// </summary>
        public string GetTrackingCode(GoldfishMeasurement measurement)
        {
            if (measurement == null)
            {
                return "";
            }
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}-{1}-{2:yyyyMMddHHmmss}",
                measurement.Instrument, measurement.Id, measurement.StartTime);
        }
    }
}
