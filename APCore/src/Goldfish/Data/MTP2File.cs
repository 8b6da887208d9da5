/*
 * Moves measurements between the database and one compressed package file, in both directions. The
 * package is a gzip stream that holds an 8-byte length, then that many bytes of XML, then the raw
 * bytes of each audio file one after another. Export selects rows for the chosen measurements and
 * their related records, writes each row as an element named after its table, and compresses the
 * length, the XML and the audio files. Import decompresses the XML to a temporary file, inserts
 * each row, and keeps dictionaries from old IDs to newly assigned IDs so that later rows point at
 * the new records; this only works because related rows come before the rows that refer to them.
 * Import and export both run on the thread pool: a caller must first call the matching Setup
 * method, can poll Progress and Status, and is told through the callback when the work has
 * finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using LanleLia.Data.ImportExport;
using LanleLia.Squid.Database;
using LanleLia.Squid.Data.ImportExport;
using LanleLia.Squid.Languages;

namespace LanleLia.Goldfish.Data {
    /// <summary>
    /// Implements both the import and the export interface, so one instance holds the settings for
    /// whichever direction is set up. The fields below are shared by the worker methods, and no
    /// locking is used.
    /// </summary>
    public class MTP2File : IDataImport, IDataExport {
        /// <summary>
        /// Path of the package file; the Setup methods set it, and import reads from it while
        /// export creates it.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Database that export reads from and import writes to; each operation opens it and closes
        /// it again.
        /// </summary>
        private DBConnection connection;
        /// <summary>
        /// The measurements chosen for export; every Write method derives its rows from this array,
        /// and import does not use it.
        /// </summary>
        private GoldfishMeasurement[] measurements;
        /// <summary>
        /// Export option; when false, no GroupTab or GroupLink elements are written.
        /// </summary>
        private bool includeGroups;
        /// <summary>
        /// Export option; when false, no Person, Place or Project rows are written.
        /// </summary>
        private bool includeOrg;
        /// <summary>
        /// Export option; when false, no Audio rows are written and no audio bytes follow the XML.
        /// </summary>
        private bool includeAudio;
        /// <summary>
        /// Text that the worker thread updates during an operation so a caller can show it while
        /// polling.
        /// </summary>
        private string status = "";
        /// <summary>
        /// Rough percentage set at fixed steps, not measured from the data: import sets 20, 50, 60
        /// and 80, and export sets 0 up to 100.
        /// </summary>
        private int progress;
        
        /// <summary>
        /// Directory prefix for audio files. It is joined to file names by plain string
        /// concatenation, so it needs a trailing separator.
        /// </summary>
        private string audioPath;
        
        #region constructor
        /// <summary>
        /// Turns on all three export options by default, so SetupExport only has to pass the
        /// options it wants to turn off.
        /// </summary>
        public MTP2File() {
            includeGroups = true;
            includeOrg = true;
            includeAudio = true;
        }
        #endregion        
        

        
        #region IDataImport Members
        /// <summary>
        /// Display name of the format.
        /// </summary>
        public string Name {
            get {
                return "Measurement Transfer Package (MTP)";
            }
        }
        /// <summary>
        /// Keys that SetupImport reads; AudioPath is needed only if the package holds audio.
        /// </summary>
        public string[] ImportProperties {
            get { return new string[] {"FileName", "Database", "AudioPath"}; }
        }
        /// <summary>
        /// Extension used for package files, without the dot.
        /// </summary>
        public string FileExtension {
            get { return "mtp"; }
        }
        /// <summary>
        /// Progress of the running operation, as set by the worker thread.
        /// </summary>
        public int Progress {
            get { return progress; }
        }
        /// <summary>
        /// Status text of the running operation, as set by the worker thread.
        /// </summary>
        public string Status {
            get { return status; }
        }
        /// <summary>
        /// Copies each property only when it has the expected type and leaves the field unchanged
        /// otherwise. It returns normally only when a file name and a connection are set, which may
        /// include values left over from an earlier call; in every other case it throws
        /// ArgumentNullException.
        /// </summary>
        public void SetupImport(IDictionary properties) {
            try {
                if (properties["FileName"] is string) {
                    fileName = properties["FileName"] as string;
                }
                if (properties["Database"] is DBConnection) {
                    connection = properties["Database"] as DBConnection;
                }
                if (properties["AudioPath"] is string) {
                    audioPath = properties["AudioPath"] as string;
                }
                
                if (fileName != null && connection != null) {
                    return;
                }
            } catch (InvalidCastException) {
            }
            throw new ArgumentNullException("required parameter not set");
        }
        /// <summary>
        /// Returns at once and does the import on a pool thread. Parse, IO, database and
        /// missing-key errors are swallowed, and the callback runs in every case, so the caller
        /// cannot tell success from failure through this method.
        /// </summary>
        public void DoImport(ImportExportCallback callback) {
            // All state lives in locals and fields of this instance, so two imports on one
            // instance at the same time would share connection, progress and status.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(delegate {
                try {
                    // decompress from gzip to temp file
                    string tempFile = Path.GetTempFileName();
                    // This one decompressing stream stays open for the whole import: the XML is
                    // taken from it first, and the audio files are read from the same position
                    // later.
                    GZipStream gz =
                        new GZipStream(File.OpenRead(fileName), CompressionMode.Decompress, false);
                    
                    // the first eight bytes hold the length of the XML part, audio files follow it
                    byte[] lenBuf = new byte[8];
                    // Reads the length prefix that DoExport writes with BitConverter.GetBytes on a
                    // long; ToInt64 turns it back into the byte count of the XML part.
                    gz.Read(lenBuf, 0, lenBuf.Length);
                    long xmlLen = BitConverter.ToInt64(lenBuf, 0);

                    FileStream fstream = File.Create(tempFile);
                    // Copies exactly xmlLen bytes, so the stream stops at the first audio byte and
                    // the XML parser never sees audio data.
                    CopyFromGZip(gz, xmlLen,  fstream);
                    fstream.Close();
                    fstream.Dispose();

                    // parse xml
                    XmlTextReader xml = new XmlTextReader(File.OpenRead(tempFile));
                    // Turns off resolving external resources, so the reader only reads the
                    // temporary file.
                    xml.XmlResolver = null;
                    // Each dictionary maps an ID from the source database to the ID the same row
                    // receives here. Calibrations, groups, people, places and projects are filled
                    // when their rows are read; ids holds measurements.
                    Dictionary<int, int> calIds = new Dictionary<int, int>();
                    // Old group ID to a list of old measurement IDs, built from GroupLink elements
                    // so that ReadMeasurement can find a measurement's group.
                    Dictionary<int, List<int>> groupLinks = new Dictionary<int, List<int>>();
                    Dictionary<int, int> groupIds = new Dictionary<int, int>();
                    Dictionary<int, int> personIds = new Dictionary<int, int>();
                    Dictionary<int, int> placeIds = new Dictionary<int, int>();
                    Dictionary<int, int> projectIds = new Dictionary<int, int>();
                    Dictionary<int, int> ids = new Dictionary<int, int>();
                    // Audio file name to byte length, filled while the XML is parsed; the bytes
                    // are copied only after parsing, because they come after the XML in the
                    // stream.
                    Dictionary<string, long> audioFiles = new Dictionary<string, long>();
                    // Every Read method below runs its commands on this open connection, including
                    // SELECT @@IDENTITY, which gives the last identity value generated on it.
                    connection.Open();

                    // The second Read is expected to move onto the root element; anything else
                    // raises FormatException, which the outer catch swallows.
                    xml.Read();  // <?xml version="1.0" encoding="UTF-8">
                    xml.Read();

                    if (xml.Name != "AnalyzerPlusAPMF") 
                        throw new FormatException("Not an AnalyzerPlus APMF file");
                    
                    // Set on the root's end element, so the loop stops there and does not read on
                    // to the end of the file.
                    bool complete = false;
                    // Each case hands a ReadSubtree reader to a helper. Closing that reader, which
                    // every helper does, moves this reader to the element's end tag, and the next
                    // Read goes on to the following sibling.
                    while (xml.Read()) {
                        switch (xml.NodeType) {
                            case XmlNodeType.Element:
                                switch (xml.Name) {
                                    // The element order in the file matters: a Measurement can be
                                    // mapped only to groups, people, places, projects and
                                    // calibrations that were read before it, and value rows only
                                    // to measurements read before them.
                                    case "Instrument":
                                        ReadInstrument(xml.ReadSubtree());
                                        break;
                                    case "GroupTab":
                                        ReadTable(xml.ReadSubtree(), groupIds);
                                        break;
                                    case "GroupLink":
                                        ReadGroupLink(xml.ReadSubtree(), groupLinks);
                                        break;
                                    case "Person":
                                        ReadTable(xml.ReadSubtree(), personIds);
                                        break;
                                    case "Place":
                                        ReadTable(xml.ReadSubtree(), placeIds);
                                        break;
                                    case "Project":
                                        ReadTable(xml.ReadSubtree(), projectIds);
                                        break;
                                    case "Calibration":
                                        ReadTable(xml.ReadSubtree(), calIds);
                                        // Progress and status are set after the element has been
                                        // handled, so they describe the kind of element that was
                                        // just imported.
                                        progress = 20;
                                        status = string.Format(Language.Importing_, Language.Calibrations);
                                        break;
                                    case "CalibrationValue":
                                        ReadValueTable(xml.ReadSubtree(), calIds);
                                        break;
                                    case "Measurement":
                                        // Every lookup is passed in so the measurement row can be
                                        // inserted with new foreign keys, and the measurement's
                                        // own old-to-new mapping is added to ids.
                                        ReadMeasurement(xml.ReadSubtree(), ids, groupIds, calIds, personIds, placeIds,
                                        projectIds, groupLinks);
                                        progress = 50;
                                        status = string.Format(Language.Importing_, Language.Measurements);
                                        break;
                                    case "MeasurementValue":
                                        ReadValueTable(xml.ReadSubtree(), ids);
                                        break;
                                    case "TimeHistory":
                                        ReadValueTable(xml.ReadSubtree(), ids);
                                        progress = 60;
                                        status = string.Format(Language.Importing_, Language.TimeHistory);
                                        break;
                                    case "THAudioMarker":
                                        ReadValueTable(xml.ReadSubtree(), ids);
                                        break;
                                    // An Audio row is inserted right away, but its file bytes are
                                    // only recorded here, by name and length, for the copy after
                                    // parsing.
                                    case "Audio":
                                        string waveFile;
                                        long waveLength;
                                        ReadAudio(xml.ReadSubtree(), ids, out waveFile, out waveLength);
                                        // Several Audio rows can name the same file; Add then
                                        // throws ArgumentException, which is ignored, so each file
                                        // is listed once. Export appends each distinct path only
                                        // once as well.
                                        try {
                                            audioFiles.Add(waveFile, waveLength);
                                        } catch (ArgumentException) {
                                        }
                                        break;
                                }
                                break;
                            case XmlNodeType.EndElement:
                                // Names are compared without a namespace, so only an end tag named
                                // AnalyzerPlusAPMF completes the parse.
                                if (xml.Name == "AnalyzerPlusAPMF") {
                                    complete = true;
                                }
                                break;
                        }
                        if (complete) {
                            break;
                        }
                    }
                    // The connection is closed here and again in finally; the audio copy below
                    // needs only the streams.
                    xml.Close();
                    connection.Close();

                    // The gzip stream is still placed just after the XML part, so each file's
                    // bytes are read in turn from the current position.
                    if (audioFiles.Count > 0) {
                        progress = 80;
                        status = string.Format(Language.Importing_, Language.Audio);

                        // Each file takes exactly its recorded length from the stream, so any
                        // difference between a recorded length and the bytes stored would move
                        // every later file. A file with length 0 is created empty.
                        foreach (KeyValuePair<string, long> pair in audioFiles) {

                            long length = pair.Value;

                            // Only the file's name part is kept and joined to audioPath, so the
                            // directory stored in the package has no effect on where the file is
                            // written, and an existing file is overwritten.
                            FileStream f =
                                new FileStream(audioPath + Path.GetFileName(pair.Key), FileMode.Create, FileAccess.Write);
                            // Reads from the position where the XML part, or the previous file,
                            // ended.
                            CopyFromGZip(gz, length, f);

                            f.Close();
                            f.Dispose();
                        }

                    }

                    // A file that has been read but not copied out, for example from an Audio row
                    // that raised an exception, is skipped when the stream is closed.
                    gz.Close();
                    gz.Dispose();
                    
                    // Failure to delete the temporary XML copy is ignored and does not affect the
                    // result of the import.
                    try {
                        File.Delete(tempFile);
                    } catch (ArgumentException) {
                    } catch (IOException) {
                        
                    }
                } catch (InvalidDataException) {
                    
                } catch (IOException) {
                    
                } catch (UnauthorizedAccessException) {
                    
                } catch (FormatException) {
                    // not an APMF file, or a value that does not parse
                } catch (XmlException) {
                } catch (KeyNotFoundException) {
                    // a value row whose measurement is not in the file
                } catch (DBException) {
                } finally {
                    // Runs on success and on each caught exception. Exceptions of other types are
                    // not caught, so they leave this delegate after the close and the callback is
                    // not called.
                    connection.Close();
                }

                // callback also when the import failed
                callback();
            }));
        }
        /// <summary>
        /// Reads only the XML part of the package and returns name, start, end and instrument for
        /// each Measurement element, without touching the database. IO and gzip errors give a
        /// shorter or empty list; FormatException and XmlException are not caught and reach the
        /// caller.
        /// </summary>
        public List<MeasurementPreview> ReadPreviewInfo() {
            List<MeasurementPreview> measurements = new List<MeasurementPreview>();
            try {
                // decompress from gzip to temp file
                string tempFile = Path.GetTempFileName();
                // Opens the package file the same way DoImport does, but reads only the length
                // prefix and the XML; the audio part is never read.
                GZipStream gz =
                    new GZipStream(File.OpenRead(fileName), CompressionMode.Decompress, false);
                
                // the first eight bytes hold the length of the XML part, audio files follow it
                byte[] lenBuf = new byte[8];
                // Same 8-byte length prefix as in DoImport; only this many bytes are copied to the
                // temporary file.
                gz.Read(lenBuf, 0, lenBuf.Length);
                long xmlLen = BitConverter.ToInt64(lenBuf, 0);
                
                // The XML is parsed from a temporary copy rather than from the gzip stream.
                FileStream fstream = File.Create(tempFile);
                CopyFromGZip(gz, xmlLen, fstream);
                fstream.Close();
                fstream.Dispose();
                
                // parse xml
                XmlTextReader xml = new XmlTextReader(File.OpenRead(tempFile));
                // External resources are not resolved, as in DoImport.
                xml.XmlResolver = null;

                xml.Read();  // <?xml version="1.0" encoding="UTF-8">
                xml.Read();

                // Raised when the root element is not the expected one; it is not caught in this
                // method.
                if (xml.Name != "AnalyzerPlusAPMF") 
                    throw new FormatException("Not an AnalyzerPlus APMF file");
                
                bool complete = false;
                // Reads the first child of the root before the loop, because the loop tests the
                // current node first and only reads at its end.
                xml.Read();
                // Skip and ReadSubtree move the reader themselves, so this loop reads the next
                // node only in the step at its end and not at its top.
                while (true) {
                    switch (xml.NodeType) {
                        case XmlNodeType.Element:
                            switch (xml.Name) {
                                case "Instrument":
                                case "GroupTab":
                                case "GroupLink":
                                case "Person":
                                case "Place":
                                case "Project":
                                case "Calibration":
                                case "CalibrationValue":
                                case "MeasurementValue":
                                case "TimeHistory":
                                case "THAudioMarker":
                                case "Audio":
                                    // Skip moves to the next sibling, so the loop must not call
                                    // Read again before testing that sibling.
                                    xml.Skip();
                                    // continue returns to the switch with the new current node; a
                                    // break here would reach the Read at the end of the loop and
                                    // jump past one sibling. For example, after skipping a
                                    // MeasurementValue, a Measurement that follows it directly is
                                    // still seen.
                                    continue;
                                case "Measurement":
                                    // After the subtree reader is closed, the main reader is on
                                    // the Measurement end tag, and the Read at the end of the loop
                                    // moves past it.
                                    measurements.Add(PreviewMeasurement(xml.ReadSubtree()));
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (xml.Name == "AnalyzerPlusAPMF") {
                                complete = true;
                            }
                            break;
                    }
                    // Stops on the root end tag or at the end of the data; other nodes such as
                    // whitespace or end tags just lead to the next Read.
                    if (complete || !xml.Read()) {
                        break;
                    }
                }
                // The file handle opened for the temporary file is released here, before the file
                // is deleted.
                xml.Close();

                try {
                    File.Delete(tempFile);
                } catch (ArgumentException) {
                } catch (IOException) {
                    
                }
            } catch (InvalidDataException) {
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
            // Measurements read before an IO or gzip error are still returned.
            return measurements;
        }
        /// <summary>
        /// Remembers the name of the last element it entered and gives the next text node to the
        /// matching field. Dates are parsed with the reader's xs:dateTime rules, so a text that
        /// does not parse throws and the exception leaves this method.
        /// </summary>
        private MeasurementPreview PreviewMeasurement(XmlReader xml) {
            // Moves onto the Measurement element itself; only its child elements are of interest.
            xml.Read();

            MeasurementPreview preview = new MeasurementPreview();
            string name = "";
            // Children other than the four named below are read but ignored, so one complete
            // measurement row can be previewed without knowing its other columns.
            while (xml.Read()) {
                switch (xml.NodeType) {
                    case XmlNodeType.Element:
                        name = xml.Name;
                        break;
                    case XmlNodeType.Text:
                        if (name == "Name") {
                            preview.Name = xml.ReadContentAsString();
                        } else if (name == "StartTime") {
                            preview.Start = xml.ReadContentAsDateTime();
                        } else if (name == "EndTime") {
                            preview.End = xml.ReadContentAsDateTime();
                        } else if (name == "Instrument") {
                            preview.Instrument = xml.ReadContentAsString();
                        }
                        break;
                }
            }
            // Closing the subtree reader moves the outer reader to the Measurement end tag.
            xml.Close();
            return preview;
        }
        /// <summary>
        /// Copies at most totalLength bytes from gz to fs2 and leaves gz positioned exactly after
        /// them, so it can be called again for the next part. It stops early if the stream ends.
        /// </summary>
        private static void CopyFromGZip(GZipStream gz, long totalLength, FileStream fs2) {
            // The buffer bounds each read, so a large part is copied in pieces.
            byte[] cfgBuffer = new byte[0x100000]; // 1 MB
            int result = 0;
            long xmlLength = 0;
            int bytes;
            do {
                // Asks only for what is still owed. For totalLength 2,621,440 the requests are
                // 1,048,576, then 1,048,576, then 524,288; the next pass computes 0 and leaves the
                // loop.
                bytes = (int)Math.Min(cfgBuffer.Length, totalLength - xmlLength); 
                if (bytes == 0)
                {
                    break;
                }
                // A GZipStream may return fewer bytes than asked for, which is why only result,
                // not bytes, is written and added to the count.
                result = gz.Read(cfgBuffer, 0, bytes);
                if (result == 0)
                    break;
                
                fs2.Write(cfgBuffer, 0, result);
                // Counts bytes copied, not only XML bytes, since this method also copies the audio
                // files.
                xmlLength += result;
            } while ((result > 0) && (bytes > 0));
        }

        /// <summary>
        /// Collects Serial and Type from an Instrument element and inserts that instrument only
        /// when no row with the same serial exists. Database errors are ignored, so a failed insert
        /// does not stop the import.
        /// </summary>
        private void ReadInstrument(XmlReader xml) {
            // ignore all elements other than Serial and Type

            xml.Read();
            // Stay null when the element lacks them, and are then passed on as null parameters.
            string serial = null;
            string type = null;

            string name = "";
            // Text goes to the variable named by the last element entered; all other children are
            // ignored.
            while (xml.Read()) {
                switch (xml.NodeType) {
                    case XmlNodeType.Element:
                        name = xml.Name;
                        break;
                    case XmlNodeType.Text:
                        switch (name) {
                            case "Serial":
                                serial = xml.ReadContentAsString();
                                break;
                            case "Type":
                                type = xml.ReadContentAsString();
                                break;
                        }
                        break;
                }
            }
            xml.Close();

            // The instrument is identified only by its serial, so an existing row keeps its own
            // Type even if the package has a different one.
            try {
                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT * FROM Instrument WHERE Serial = @Serial";
                cmd.AddParameter("@Serial", serial);
                DBReader reader = connection.ExecuteReader(cmd);

                // Runs the insert while the reader from the SELECT is still open.
                if (!reader.HasRows()) {
                    cmd = new DBCommand();
                    cmd.CommandText = "INSERT INTO Instrument (Serial, Type)";
                    cmd.CommandText += " VALUES (@Serial, @Type)";
                    cmd.AddParameter("@Serial", serial);
                    cmd.AddParameter("@Type", type);
                    connection.Execute(cmd);
                }
                reader.Close();
                reader.Dispose();
            } catch (DBException) { }
        }

        /// <summary>
        /// Turns one row element into an INSERT on the table named by the element, and records the
        /// new ID in idLookup under the old ID. Person, Place and Project rows that match an
        /// existing row are mapped to that row instead of being inserted. Used for GroupTab,
        /// Person, Place, Project and Calibration.
        /// </summary>
        private void ReadTable(XmlReader xml, Dictionary<int, int> idLookup) {
            // ignore unique id

            xml.Read();
            // After the first Read the subtree reader is on the row element, whose name is used
            // directly as the table name in the SQL text.
            string table = xml.Name;

            // Comma-separated column names and their matching parameter names, built in the same
            // order so each column lines up with its value.
            string columns = "";
            string values = "";
            DBCommand cmd = new DBCommand();

            string name = "";
            int id = 0;

            // Each child element is one column, and its text, converted by column name, becomes
            // the parameter of the same name.
            while (xml.Read()) {
                switch (xml.NodeType) {
                    case XmlNodeType.Element:
                        name = xml.Name;
                        // Empty elements such as <Notes/> are left out of the insert, so the
                        // database default or null applies; export writes null column values that
                        // way. ID is left out because the target assigns a new one.
                        if (name != "ID" && !xml.IsEmptyElement) {
                            columns += name + ",";
                            values += "@" + name + ",";
                        }
                        break;
                    case XmlNodeType.Text:
                        if (name == "ID") {
                            // The old ID is kept only as the key for idLookup.
                            id = xml.ReadContentAsInt();
                        } else if (name == "Time" || name == "StartTime" || name == "EndTime"
                                   || name == "LastFactoryCal") {
                            // These columns are parsed as xs:dateTime, so a text that does not
                            // parse throws FormatException, which DoImport catches, ending the
                            // import.
                            cmd.AddParameter("@" + name, xml.ReadContentAsDateTime());
                        } else if (name == "Picture") {
                            // Binary columns are decoded by MTPFile.ReadBinary, the counterpart of
                            // the MTPFile.WriteBinary call used on export.
                            MTPFile.ReadBinary(xml, cmd, name);
                        } else if (name == "Favourite") {
                            cmd.AddParameter("@" + name, xml.ReadContentAsBoolean());
                        } else if (name == "ParentProject") {
                            // the parent came earlier in the file: its id in this database
                            int parent = xml.ReadContentAsInt();
                            // Only Project rows carry this column; idLookup is then the project
                            // lookup. A parent that was not mapped becomes null rather than an old
                            // ID that may belong to another row here.
                            cmd.AddParameter("@" + name, idLookup.ContainsKey(parent) ? (object)idLookup[parent] : null);
                        } else {
                            // Everything else is passed as the reader's content object, which for
                            // this reader without a schema is the element text.
                            cmd.AddParameter("@" + name, xml.ReadContentAsObject());
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // An element with start and end tags but no text, such as <Notes></Notes>,
                        // gives an EndElement with no parameter yet; it is then inserted as an
                        // empty string.
                        if (!cmd.Parameters.Contains("@" + name)) {
                            cmd.AddParameter("@" + name, "");
                        }
                        break;
                }
            }
            xml.Close();

            // When a matching row is found, its existing ID is mapped and no insert is done, so
            // repeated imports do not duplicate people, places or projects.
            bool alreadyExists = false;
            // need to consider duplication for org things

            if (table == "Person") {
                // The query reuses the insert's parameter collection, so @Identifier, @FirstNames
                // and @LastName take the values just read from the file.
                try {
                    DBCommand personOrg = new DBCommand();
                    personOrg.CommandText =
                        "SELECT ID FROM Person WHERE Identifier = @Identifier AND FirstNames = @FirstNames AND LastName = @LastName";
                    // The parameters are shared, not copied, so this lookup uses the same values
                    // that the insert would use.
                    personOrg.Parameters = cmd.Parameters;
                    DBReader reader = connection.ExecuteReader(personOrg);
                    // The first match wins. If idLookup already has this old ID, Add throws
                    // ArgumentException before alreadyExists is set, and the row is inserted
                    // instead.
                    if (reader.HasRows() && reader.Read()) {
                        idLookup.Add(id, reader.GetInt(0));
                        alreadyExists = true;
                    }
                } catch (DBException) {
                } catch (ArgumentException) {
                }
            } else if (table == "Place") {
                try {
                    DBCommand placeOrg = new DBCommand();
                    placeOrg.CommandText =
                        "SELECT ID FROM Place WHERE Name = @Name AND Building = @Building AND Site = @Site";
                    placeOrg.Parameters = cmd.Parameters;
                    DBReader reader = connection.ExecuteReader(placeOrg);
                    if (reader.HasRows() && reader.Read()) {
                        idLookup.Add(id, reader.GetInt(0));
                        alreadyExists = true;
                    }
                } catch (DBException) {
                } catch (ArgumentException) {
                }

            } else if (table == "Project") {
                try {
                    DBCommand projectOrg = new DBCommand();
                    projectOrg.CommandText = "SELECT ID FROM Project WHERE Name = @Name";
                    projectOrg.Parameters = cmd.Parameters;
                    DBReader reader = connection.ExecuteReader(projectOrg);
                    if (reader.HasRows() && reader.Read()) {
                        idLookup.Add(id, reader.GetInt(0));
                        alreadyExists = true;
                    }
                } catch (DBException) {
                } catch (ArgumentException) {
                }

            }
            
            // Example: children ID=7, Name=Lab and <Building/> give "INSERT INTO Place (Name)
            // VALUES (@Name)"; after the insert, old ID 7 maps to the new identity.
            if (alreadyExists == false) {
                cmd.CommandText = "INSERT INTO " + table + " ("
                                  + columns.TrimEnd(new char[] {','}) + ")";
                cmd.CommandText += " VALUES (" + values.TrimEnd(new char[] {','}) + ")";
                try {
                    connection.Execute(cmd);
                } catch (DBException) {
                }

                // Rows without an ID, or with ID 0, are inserted but not mapped, so nothing can
                // refer to them later; this also means no lookup ever has key 0.
                if (idLookup != null && id != 0) {
                    try {
                        // Reads the identity value generated last on this connection, which is the
                        // row just inserted if that insert succeeded.
                        DBCommand lastId = new DBCommand("SELECT @@IDENTITY");
                        DBReader idReader = connection.ExecuteReader(lastId);
                        idReader.Read();
                        int newId = idReader.GetInt(0); // ID = long
                        idReader.Close();
                        // If the old ID is already a key, Add throws ArgumentException and the
                        // first mapping is kept.
                        idLookup.Add(id, newId);
                    } catch (DBException) {
                    } catch (ArgumentException) {
                    }
                }
            }
        }

        /// <summary>
        /// Records which old measurement IDs belong to an old group ID. No database row is written
        /// here; ReadMeasurement uses the list for measurements whose own element has no GroupID.
        /// </summary>
        private void ReadGroupLink(XmlReader xml, Dictionary<int, List<int>> groupLinks) {
            xml.Read();
            string name = "";
            int groupId = 0, measId = 0;
            while (xml.Read()) {
                switch (xml.NodeType) {
                    case XmlNodeType.Element:
                        name = xml.Name;
                        break;
                    case XmlNodeType.Text:
                        if (name == "GroupID") {
                            groupId = xml.ReadContentAsInt();
                        } else if (name == "Measurement") {
                            measId = xml.ReadContentAsInt();
                        }
                        break;
                }
            }
            xml.Close();

            // creates id -> list of links
            if (groupLinks != null && groupId != 0 && measId != 0) {
                // Creates the list the first time a group ID appears; later links to the same
                // group are appended, duplicates included.
                if (!groupLinks.ContainsKey(groupId)) {
                    groupLinks.Add(groupId, new List<int>());
                }
                groupLinks[groupId].Add(measId);
            }
        }

        /// <summary>
        /// Inserts one measurement row with its foreign keys moved to new IDs, maps its old ID to
        /// the new one in idLookup, and adds one GroupLink row when a group can be found. An insert
        /// that fails returns at once, so the measurement stays unmapped and its value rows are
        /// dropped later.
        /// </summary>
        private void ReadMeasurement(XmlReader xml, Dictionary<int, int> idLookup, 
            Dictionary<int, int> groupIdLookup, Dictionary<int, int> calIdLookup, Dictionary<int, int> personIdLookup,
            Dictionary<int, int> placeIdLookup, Dictionary<int, int> projectIdLookup, Dictionary<int, List<int>> groupLinks) {
            // ignore unique id
            xml.Read();
            // The element name gives the table name for the insert, as in ReadTable.
            string table = xml.Name;

            string columns = "";
            string values = "";
            DBCommand cmd = new DBCommand();

            string name = "";
            int id = 0, groupId = 0;

            // Old IDs of related rows, kept back from the parameters and added after the loop as
            // new IDs from the lookups; 0 means not given.
            int preCalId = 0, postCalId = 0, personId = 0, placeId = 0, projectId = 0;

            while (xml.Read()) {
                switch (xml.NodeType) {
                    case XmlNodeType.Element:
                        name = xml.Name;
                        // GroupID is left out of the columns because group membership is stored as
                        // a separate GroupLink row.
                        if (name != "ID" && name != "GroupID" && !xml.IsEmptyElement) {
                            columns += name + ",";
                            values += "@" + name + ",";
                        }
                        break;
                    case XmlNodeType.Text:
                        if (name == "ID") {
                            id = xml.ReadContentAsInt(); // previous id in previous database
                        } else if (name == "GroupID") {
                            groupId = xml.ReadContentAsInt();
                        } else if (name == "Person") {
                            personId = xml.ReadContentAsInt();
                        } else if (name == "Place") {
                            placeId = xml.ReadContentAsInt();
                        } else if (name == "Project") {
                            projectId = xml.ReadContentAsInt();
                        } else if (name == "CalibrationBefore") {
                            preCalId = xml.ReadContentAsInt();
                        } else if (name == "CalibrationAfter") {
                            postCalId = xml.ReadContentAsInt();
                        } else if (name == "LastUsed") {
                            // The value in the file is ignored; imported measurements get the time
                            // of the import.
                            cmd.AddParameter("@" + name, DateTime.Now);
                        } else if (name == "StartTime" || name == "EndTime" || name == "LastFactoryCal") {
                            cmd.AddParameter("@" + name, xml.ReadContentAsDateTime());
                        } else if (name == "Picture" || name == "Preview" || name =="VoiceTag") {
                            // Binary columns are decoded by MTPFile.ReadBinary; export writes
                            // Preview as an empty element, so it is normally left out before this
                            // point.
                            MTPFile.ReadBinary(xml, cmd, name);
                        } else if (name == "Favourite" || name == "Deleted") {
                            cmd.AddParameter("@" + name, xml.ReadContentAsBoolean());
                        } else {
                            // The remaining columns are passed as the reader's content, which for
                            // this reader is the element text.
                            cmd.AddParameter("@" + name, xml.ReadContentAsObject());
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // An element with no text gets an empty-string parameter so that its
                        // column in the insert has a value.
                        if (!cmd.Parameters.Contains("@" + name)) {
                            cmd.AddParameter("@" + name, "");
                        }
                        break;
                }
            }
            xml.Close();

            // insert into measurement table
            cmd.CommandText = "INSERT INTO " + table + " ("
                              + columns.TrimEnd(new char[] {','}) + ")";
            // The column list still names Person, Place, Project and the two calibration columns,
            // so their parameters are added next.
            cmd.CommandText += " VALUES (" + values.TrimEnd(new char[] {','}) + ")";
            // Each foreign key is the new ID from the matching lookup, or null when the old ID was
            // 0 or its row was not imported. For example, CalibrationBefore 12 gives
            // calIdLookup[12] if calibration 12 was read earlier.
            if (preCalId != 0 && calIdLookup.ContainsKey(preCalId)) {
                cmd.AddParameter("@CalibrationBefore", calIdLookup[preCalId]);
            } else {
                cmd.AddParameter("@CalibrationBefore", null);
            }
            if (postCalId != 0 && calIdLookup.ContainsKey(postCalId)) {
                cmd.AddParameter("@CalibrationAfter", calIdLookup[postCalId]);
            } else {
                cmd.AddParameter("@CalibrationAfter", null);
            }
            if (personId != 0 && personIdLookup.ContainsKey(personId)) {
                cmd.AddParameter("@Person", personIdLookup[personId]);
            } else {
                cmd.AddParameter("@Person", null);
            }
            if (placeId != 0 && placeIdLookup.ContainsKey(placeId)) {
                cmd.AddParameter("@Place", placeIdLookup[placeId]);
            } else {
                cmd.AddParameter("@Place", null);
            }
            if (projectId != 0 && projectIdLookup.ContainsKey(projectId)) {
                cmd.AddParameter("@Project", projectIdLookup[projectId]);
            } else {
                cmd.AddParameter("@Project", null);
            }

            // A failed insert leaves the measurement out of idLookup, so its value rows are
            // skipped later.
            try {
                connection.Execute(cmd);
            } catch (DBException) {
                // Nothing for this measurement is mapped or linked after a failed insert.
                return;
            }
            
            // get former id and map to new id, we will use it when create measurement value table
            int newId = 0;
            // The new ID is needed both for idLookup and for the group link below; it stays 0 if
            // the lookup fails.
            try {
                DBCommand lastId = new DBCommand("SELECT @@IDENTITY");
                DBReader reader = connection.ExecuteReader(lastId);
                reader.Read();
                newId = reader.GetInt(0);
                reader.Close();
                idLookup.Add(id, newId);
            } catch (DBException) {
            } catch (ArgumentException) {
            }

            // handle measurement to group
            // have groupID for measurement, otherwise search in all groupLinks
            if (groupId == 0) {
                // Uses the first group whose link list contains this measurement's old ID. Only
                // one GroupLink row is created per measurement, even if it belonged to several
                // groups.
                foreach (KeyValuePair<int,List<int>> pair in groupLinks) {
                    foreach (int measId in pair.Value) {
                        if (measId == id) {
                            groupId = pair.Key;
                            break;
                        }
                    }
                    if (groupId != 0)
                        break;
                }
            }

            // insert into group link table
            if (groupIdLookup.ContainsKey(groupId) && newId != 0) {
                // Old group ID 3 becomes groupIdLookup[3]; a group that was not imported fails the
                // ContainsKey test above, and no link is written.
                groupId = groupIdLookup[groupId];

                DBCommand group = new DBCommand();
                // Uses the new group ID and the new measurement ID.
                group.CommandText = "INSERT INTO GroupLink (GroupID, Measurement)";
                group.CommandText += " VALUES (@GroupId, @MeasId)";
                group.AddParameter("@GroupId", groupId);
                group.AddParameter("@MeasId", newId);
                try {
                    connection.Execute(group);
                } catch (DBException) { }
            }
        }

        /// <summary>
        /// Inserts one child row, such as a measurement value, time history, audio marker or
        /// calibration value, with its Measurement column set to the new ID of its parent.
        /// measLookup is ids for measurement tables and calIds for CalibrationValue, where the
        /// Measurement column holds a calibration ID. A row whose parent was not mapped is dropped
        /// without an error.
        /// </summary>
        private void ReadValueTable(XmlReader xml, Dictionary<int, int> measLookup) {
            // ignore unique id and measurement id

            xml.Read();
            // The table name is the element name, as in ReadTable.
            string table = xml.Name;

            string columns = "";
            string values = "";
            DBCommand cmd = new DBCommand();

            string name = "";
            int id = 0;
            while (xml.Read()) {
                switch (xml.NodeType) {
                    case XmlNodeType.Element:
                        name = xml.Name;
                        // Measurement is left out here and added at the end of the column list
                        // with its mapped value.
                        if (name != "Measurement" && name != "ID" && !xml.IsEmptyElement) {
                            columns += name + ",";
                            values += "@" + name + ",";
                        }
                        break;
                    case XmlNodeType.Text:
                        // The old parent ID, used only to look up the new one.
                        if (name == "Measurement") {
                            id = xml.ReadContentAsInt();
                        } else if (name == "ID") {
                            // the target database gives the row a new id
                        } else if (name == "Data") {
                            MTPFile.ReadBinary(xml, cmd, name);
                        } else if (name == "Exclude") {
                            cmd.AddParameter("@" + name, xml.ReadContentAsBoolean());
                        } else {
                            cmd.AddParameter("@" + name, xml.ReadContentAsObject());
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // Measurement is skipped because its parameter is added after the loop
                        // with the mapped ID.
                        if (!cmd.Parameters.Contains("@" + name) && name != "Measurement") {
                            cmd.AddParameter("@" + name, "");
                        }
                        break;
                }
            }
            xml.Close();

            // The column lists keep their trailing comma, so the Measurement column follows them
            // directly. For example, columns "Freq,Level," give "INSERT INTO MeasurementValue
            // (Freq,Level, Measurement) VALUES (@Freq,@Level, @Measurement)".
            cmd.CommandText = "INSERT INTO " + table + " (" + columns + " Measurement)";
            cmd.CommandText += " VALUES (" + values + " @Measurement)";
            // The row is dropped when the parent is missing from the file or its insert failed.
            if (!measLookup.ContainsKey(id)) {
                return;
            }
            // Gives the Measurement column the parent's new ID.
            cmd.AddParameter("@Measurement", measLookup[id]);

            try {
                connection.Execute(cmd);
            } catch (DBException) {
            }
        }
        /// <summary>
        /// Inserts one Audio row for an imported measurement and returns, through waveFile and
        /// waveLength, the file name and the byte length that DoImport needs to copy the audio
        /// data. Unlike ReadValueTable, it does not check the lookup first: measLookup[id] throws
        /// KeyNotFoundException for an unmapped measurement, which DoImport catches, ending the
        /// import before any audio is copied.
        /// </summary>
        private void ReadAudio(XmlReader xml, Dictionary<int, int> measLookup, out string waveFile, out long waveLength) {
            // ignore unique id and measurement id
            xml.Read();

            // Element name, used as the table name in the insert.
            string table = xml.Name;

            string columns = "";
            string values = "";
            DBCommand cmd = new DBCommand();

            string name = "";
            int id = 0;

            // An Audio element without a Filename returns a null name, and adding a null key in
            // DoImport would throw ArgumentNullException, which DoImport does not catch.
            waveFile = null;
            waveLength = 0;
            while (xml.Read()) {
                switch (xml.NodeType) {
                    case XmlNodeType.Element:
                        name = xml.Name;

                        if (name == "Measurement" || name == "ID") {
                            // skip
                        } else if (name == "Filename") {
                            // Export writes exactly one attribute, Length, on Filename; any other
                            // attribute layout leaves waveLength at 0.
                            if (xml.AttributeCount == 1) {
                                xml.MoveToFirstAttribute();
                                // read required "Length" attribute from Filename node
                                if (xml.Name == "Length") {
                                    // A Length that is not a number throws FormatException, which
                                    // DoImport catches, ending the import.
                                    waveLength = long.Parse(xml.Value);
                                }
                                // Returns from the attribute to the element so IsEmptyElement and
                                // the following Read work on the element again.
                                xml.MoveToElement();
                            }

                            // now continue with normal processing
                            if (!xml.IsEmptyElement) {
                                // Filename is inserted like any other column; its Length attribute
                                // is not a column.
                                columns += name + ",";
                                values += "@" + name + ",";
                            }
                        } else if (!xml.IsEmptyElement) {
                            columns += name + ",";
                            values += "@" + name + ",";
                        }
                        
                        break;
                    case XmlNodeType.Text:
                        if (name == "Measurement") {
                            id = xml.ReadContentAsInt();
                        } else if (name == "ID") {
                            // the target database gives the row a new id
                        } else if (name == "Filename") {
                            // The name is stored as it was exported, without audioPath; DoImport
                            // keeps only its file name part when it writes the file.
                            waveFile = xml.ReadContentAsString();
                            cmd.AddParameter("@" + name, waveFile);
                        } else {
                            cmd.AddParameter("@" + name, xml.ReadContentAsObject());
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (!cmd.Parameters.Contains("@" + name) && name != "Measurement") {
                            cmd.AddParameter("@" + name, "");
                        }
                        break;
                }
            }
            xml.Close();

            cmd.CommandText = "INSERT INTO " + table + " ("
                              + columns + " Measurement)";
            // Same trailing-comma layout as in ReadValueTable: the Measurement column follows the
            // last listed column directly.
            cmd.CommandText += " VALUES (" + values + " @Measurement)";
            // Adds the measurement's new ID as the Measurement value.
            cmd.AddParameter("@Measurement", measLookup[id]);

            try {
                connection.Execute(cmd);
            } catch (DBException) {
            }
        }
        #endregion
        
        #region IDataExport Members
        /// <summary>
        /// Keys that SetupExport reads; the three Include options default to true, and AudioPath is
        /// needed only when audio is included.
        /// </summary>
        public string[] ExportProperties {
            get { return new string[] {"FileName", "Database", "Measurements", "IncludeGroup", "IncludeOrg", "IncludeAudio", "AudioPath"}; }
        }
        /// <summary>
        /// Copies each property only when it has the expected type. It returns normally only when a
        /// file name, a measurement array and a connection are all set, and throws
        /// ArgumentNullException otherwise.
        /// </summary>
        public void SetupExport(IDictionary properties) {
            try {
                if (properties["FileName"] is string) {
                    fileName = properties["FileName"] as string;
                }
                if (properties["Database"] is DBConnection) {
                    connection = properties["Database"] as DBConnection;
                }
                if (properties["Measurements"] is GoldfishMeasurement[]) {
                    measurements = properties["Measurements"] as GoldfishMeasurement[];
                }
                if (properties["IncludeGroup"] is bool) {
                    includeGroups = (bool)(properties["IncludeGroup"]);
                }
                if (properties["IncludeOrg"] is bool) {
                    includeOrg = (bool)(properties["IncludeOrg"]);
                }
                if (properties["IncludeAudio"] is bool) {
                    includeAudio = (bool)(properties["IncludeAudio"]);
                }
                if (properties["AudioPath"] is string) {
                    audioPath = properties["AudioPath"] as string;
                }
                // An empty measurement array passes this check and gives a package with no
                // measurement rows.
                if (fileName != null && measurements != null && connection != null) {
                    return;
                }
            } catch (FormatException) {
            } catch (OverflowException) {
            }
            throw new ArgumentNullException("required parameter not set");
        }
        /// <summary>
        /// Returns at once and writes the package on a pool thread. Database errors inside the
        /// writers are ignored, and IO errors while compressing are ignored, so the callback runs
        /// even when the package is incomplete.
        /// </summary>
        public void DoExport(ImportExportCallback callback) {
            // The elements below are written in the order the import needs: rows that others refer
            // to come before the rows that refer to them.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                
                // output to xml document
                string tempFile = Path.GetTempFileName();
                // The XML is written to a temporary file first, because its length must be known
                // and written before the XML itself.
                XmlWriter xml = XmlWriter.Create(tempFile);
                xml.WriteStartDocument();
                xml.WriteStartElement("AnalyzerPlusAPMF");

                // The connection stays open for all writers and is closed after the last query.
                connection.Open();

                status = string.Format(Language.Exporting_, Language.Instruments);
                progress = 0;
                // Instruments go first; the import inserts missing instruments before any
                // measurement that uses them.
                WriteInstruments(xml);

                progress = 5;
                // Each group is followed by its GroupLink rows, so the import knows the links
                // before it reads the measurements.
                if (includeGroups) {
                    status = string.Format(Language.Exporting_, Language.Groups);
                    WriteGroups(xml);
                }

                // People, places and projects come before measurements so their old IDs are mapped
                // when measurements are inserted.
                if (includeOrg) {
                    status = string.Format(Language.Exporting_, Language.People);
                    WritePeople(xml);
                    status = string.Format(Language.Exporting_, Language.Places);
                    WritePlaces(xml);
                    status = string.Format(Language.Exporting_, Language.Projects);
                    WriteProjects(xml);
                }

                // Calibrations are always written, whatever the options, because measurements
                // refer to them.
                progress = 20;

                status = string.Format(Language.Exporting_, Language.Calibrations);
                // Calibration rows must come before measurements so CalibrationBefore and
                // CalibrationAfter can be mapped.
                WriteCalibrations(xml);

                progress = 30;
                status = string.Format(Language.Exporting_, Language.Measurements);
                // Returns the measurement IDs in array order; the remaining writers use them to
                // find child rows.
                List<int> measIds = WriteMeasurements(xml);

                progress = 60;
                status = string.Format(Language.Exporting_, Language.TimeHistory);
                // Time history and markers come after the measurement rows, because the import can
                // attach child rows only to measurements it has already mapped.
                WriteTimeHistory(xml, measIds);
                WriteMarkers(xml, measIds);

                // create unique list of audio file names
                List<string> audioFiles = new List<string>(); 

                // WriteAudio fills audioFiles with the full paths of audio files that exist, each
                // once; these are appended after the XML in that order.
                if (includeAudio) {
                    progress = 80;
                    status = string.Format(Language.Exporting_, Language.Audio);
                    WriteAudio(xml, measIds, audioFiles);
                }

                // All database work is done here; what follows only writes the XML end and copies
                // files.
                connection.Close();

                // Closes the root element whose end tag marks the end of parsing on import.
                xml.WriteEndElement();
                xml.WriteEndDocument();
                xml.Flush();
                xml.Close();


                // compress xml to gzip
                try {
                // File.Create replaces any existing package at this path.
                GZipStream gz =
                    new GZipStream(File.Create(fileName), CompressionMode.Compress, false);
                
                // the XML part is preceded by its length, audio files are appended after it
                FileStream fs = File.OpenRead(tempFile);
                // The length is a long, so GetBytes gives the 8 bytes that the import reads with
                // ToInt64.
                byte[] lenBuf= System.BitConverter.GetBytes(fs.Length);
                gz.Write(lenBuf, 0, lenBuf.Length);
                
                // Copies the whole XML file after the prefix; the import stops reading the XML
                // after exactly that many bytes.
                CopyToGZip(gz, fs);
                fs.Close();
                fs.Dispose();
                
                gz.Flush();
                
                
                // Files are appended with no separators or headers; the import knows where each
                // one ends only from the Length attributes written by WriteAudio.
                if (includeAudio && audioFiles.Count > 0) {
                    foreach (string f in audioFiles) {
                        FileStream fWav =
                            new FileStream(f, FileMode.Open, FileAccess.Read);
                        CopyToGZip(gz, fWav);
                        fWav.Close();
                        fWav.Dispose();
                    }
                }
                // Closing the gzip stream writes the end of the compressed data and closes the
                // package file with it.
                gz.Flush();
                gz.Close();
                gz.Dispose();
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }


                // Failure to delete the temporary XML is ignored.
                try {
                    File.Delete(tempFile);
                } 
                catch (ArgumentException) { } 
                catch (IOException) { }
                
                // Set even when compression failed, since those exceptions were swallowed above.
                progress = 100;
                status = Language.Complete;
                callback();
            });
        }

        /// <summary>
        /// Copies the rest of temp, from its current position to its end, into gz using 1 MB reads.
        /// </summary>
        private static void CopyToGZip(GZipStream gz, FileStream temp) {
            byte[] cfgBuffer = new byte[0x100000]; // 1 MB
            int result = 0;
            do {
                // A Read that returns 0 means the end of the file.
                result = temp.Read(cfgBuffer, 0, cfgBuffer.Length);
                if (result == 0) {
                    break;
                }
                gz.Write(cfgBuffer, 0, result);
            } while (result > 0);
        }

        #region class write methods
        /// <summary>
        /// Writes one Instrument element for each distinct serial among the exported measurements,
        /// with the Serial and Type columns as children. A serial not found in the database writes
        /// nothing.
        /// </summary>
        private void WriteInstruments(XmlWriter xml) {
            List<string> instruments = new List<string>();
            // List.Contains compares the strings, so each serial is queried once.
            foreach (GoldfishMeasurement meas in measurements) {
                if (!instruments.Contains(meas.Instrument)) {
                    instruments.Add(meas.Instrument);
                }
            }

            // The query selects only Serial and Type; ReadInstrument reads only those two on
            // import.
            foreach (string serial in instruments) {
                try {
                    DBCommand cmd = new DBCommand();
                    cmd.CommandText = "SELECT Serial, Type FROM Instrument WHERE Serial = @Instrument";
                    cmd.AddParameter("@Instrument", serial);
                    DBReader reader = connection.ExecuteReader(cmd);
                    // Only the first matching row is written, even if the serial appears more than
                    // once.
                    if (reader.Read()) {
                        xml.WriteStartElement("Instrument");
                        for (int i = 0; i < reader.ColumnCount; i++) {
                            xml.WriteStartElement(reader.GetName(i));
                            object item = reader[i];
                            if (item != null && !(item is DBNull)) {
                                xml.WriteValue(item);
                            }
                            xml.WriteEndElement();
                        }
                        xml.WriteEndElement();
                    }
                    reader.Close();
                    reader.Dispose();
                } catch (DBException) {
                }
            }
        }
        /// <summary>
        /// Writes each distinct group of the exported measurements once, followed directly by all
        /// of its GroupLink rows.
        /// </summary>
        private void WriteGroups(XmlWriter xml) {
            List<Group> tempGroups = new List<Group>(); // allow duplication
            foreach (GoldfishMeasurement meas in measurements) {
                if (meas.Groups != null && meas.Groups.Count > 0) {
                    tempGroups.AddRange(meas.Groups);
                }
            }
            // Duplicates are removed with List.Contains, which uses Group's equality, so two
            // different Group objects that are equal count once.
            List<Group> groups = new List<Group>(); // remove duplication
            foreach (Group group in tempGroups) {
                if (!groups.Contains(group)) {
                    groups.Add(group);
                }
            }

            // Writing each group's links right after its row keeps every link after the group it
            // belongs to.
            foreach (Group g in groups) {
                WriteRow(xml, g.Id, "GroupTab");
                // All links of the group are written, including links to measurements that are not
                // exported; on import those links never match a measurement and create nothing.
                WriteGroupLink(xml, g.Id);
            }
        }
        /// <summary>
        /// Writes every GroupLink row of one group, each column as a child element; null values
        /// give empty elements.
        /// </summary>
        private void WriteGroupLink(XmlWriter xml, int id) {
            try {
                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT * FROM GroupLink WHERE GroupID = @ID";
                cmd.AddParameter("@ID", id);
                DBReader reader = connection.ExecuteReader(cmd);
                // ReadGroupLink uses only the GroupID and Measurement children of each row.
                while (reader.Read()) {
                    xml.WriteStartElement("GroupLink");
                    for (int i = 0; i < reader.ColumnCount; i++) {
                        string columnName = reader.GetName(i);
                        xml.WriteStartElement(reader.GetName(i));
                        object item = reader[i];
                        if (item != null && !(item is DBNull)) {
                            xml.WriteValue(item);
                        }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                reader.Close();
                reader.Dispose();
            } catch (DBException) { }
        }

        /// <summary>
        /// Writes each distinct Person referred to by an exported measurement; measurements without
        /// a person are skipped.
        /// </summary>
        private void WritePeople(XmlWriter xml) {
            List<Person> people = new List<Person>();
            foreach (GoldfishMeasurement meas in measurements) {
                // Person's equality decides whether two measurements share one person row.
                if (meas.Person != null && !people.Contains(meas.Person)) {
                    people.Add(meas.Person);
                }
            }

            foreach (Person person in people) {
                WriteRow(xml, person.Id, "Person");
            }
        }
        /// <summary>
        /// Writes each distinct Place referred to by an exported measurement; measurements without
        /// a place are skipped.
        /// </summary>
        private void WritePlaces(XmlWriter xml) {
            List<Place> places = new List<Place>();
            foreach (GoldfishMeasurement meas in measurements) {
                if (meas.Place != null && !places.Contains(meas.Place)) {
                    places.Add(meas.Place);
                }
            }

            foreach (Place place in places) {
                WriteRow(xml, place.Id, "Place");
            }
        }
        /// <summary>
        /// Writes each distinct project of the exported measurements together with all of its
        /// ancestors, each ancestor before its descendants. This lets ReadTable map ParentProject
        /// to a new ID, which it can only do for a parent read earlier.
        /// </summary>
        private void WriteProjects(XmlWriter xml) {
            List<Project> projects = new List<Project>();
            foreach (GoldfishMeasurement meas in measurements) {
                if (meas.Project != null && !projects.Contains(meas.Project)) {
                    // The project is appended first, and then its missing ancestors are inserted
                    // in front of it.
                    projects.Add(meas.Project);
                    // also add parents, each before its child so the import knows its new id
                    RecursiveAddProject(projects, meas.Project);
                }
            }

            foreach (Project project in projects) {
                WriteRow(xml, project.Id, "Project");
            }
        }

        /// <summary>
        /// Inserts each missing ancestor directly before its child and then does the same for that
        /// ancestor. For example, child C with parent P and grandparent G: [C] becomes [P, C], then
        /// [G, P, C].
        /// </summary>
        private static void RecursiveAddProject(List<Project> projects, Project item) {
            if (item.Parent != null && !projects.Contains(item.Parent)) {
                // IndexOf finds the child at the position where it was just added or inserted, so
                // the parent goes directly in front of it.
                projects.Insert(projects.IndexOf(item), item.Parent);
                RecursiveAddProject(projects, item.Parent);
            }
        }

        /// <summary>
        /// Writes every distinct calibration referred to by an exported measurement, all
        /// Calibration rows first and then all CalibrationValue rows. On import each value row then
        /// finds its calibration in calIds.
        /// </summary>
        private void WriteCalibrations(XmlWriter xml) {
            List<int> alreadyUsedIds = new List<int>();
            foreach (GoldfishMeasurement meas in measurements) {
                // the calibration links come with the details, loaded here unless they are already
                meas.LoadDetails(connection.Copy(true));
                // 0 means no calibration; it is never written.
                if (meas.CalibrationBefore != 0 && !alreadyUsedIds.Contains(meas.CalibrationBefore)) {
                    alreadyUsedIds.Add(meas.CalibrationBefore);
                }
                if (meas.CalibrationAfter != 0 && !alreadyUsedIds.Contains(meas.CalibrationAfter)) {
                    alreadyUsedIds.Add(meas.CalibrationAfter);
                }
            }

            // written last as they refer to calibrations
            foreach (int id in alreadyUsedIds) {
                // Calibration rows are written one per ID, in the order the IDs were first seen.
                WriteRow(xml, id, "Calibration");
            }
            // CalibrationValue rows store the calibration ID in their Measurement column, which is
            // why WriteValueRows can be used here.
            foreach (int id in alreadyUsedIds) {
                WriteValueRows(xml, id, "CalibrationValue");
            }
        }
        
        /// <summary>
        /// Writes every measurement row, then the MeasurementValue rows of each measurement. It
        /// returns their IDs in the same order for the child tables written after them.
        /// </summary>
        private List<int> WriteMeasurements(XmlWriter xml) {
            List<int> measIds = new List<int>();
            foreach (GoldfishMeasurement meas in measurements) {
                measIds.Add(meas.Id);
                WriteRow(xml, meas.Id, "Measurement");
            }

            // Values follow all measurement rows, so on import each value row finds its parent
            // already mapped.
            foreach (int id in measIds) {
                WriteValueRows(xml, id, "MeasurementValue");
            }

            return measIds;
        }

        /// <summary>
        /// Writes all TimeHistory rows of the listed measurements.
        /// </summary>
        private void WriteTimeHistory(XmlWriter xml, List<int> measIds) {
            foreach (int id in measIds) {
                WriteValueRows(xml, id, "TimeHistory");
            }
        }

        /// <summary>
        /// Writes all THAudioMarker rows of the listed measurements.
        /// </summary>
        private void WriteMarkers(XmlWriter xml, List<int> measIds) {
            foreach (int id in measIds) {
                WriteValueRows(xml, id, "THAudioMarker");
            }
        }

        /// <summary>
        /// Writes the Audio rows of each measurement. It puts the size of each file on its Filename
        /// element and collects the distinct full paths of the files that exist for DoExport to
        /// append.
        /// </summary>
        private void WriteAudio(XmlWriter xml, List<int> measIds, List<string> audioFiles) {

            foreach (int id in measIds) {
                try{
                    DBCommand cmd = new DBCommand();
                    cmd.CommandText = "SELECT * FROM Audio WHERE Measurement = @ID";
                    cmd.AddParameter("@ID", id);
                    DBReader reader = connection.ExecuteReader(cmd);
                    while (reader.Read()) {
                        xml.WriteStartElement("Audio");
                        for (int i = 0; i < reader.ColumnCount; i++) {
                            string name = reader.GetName(i);
                            
                            // The Thumbnail column is not written, so the import leaves it at its
                            // database default.
                            if (name != "Thumbnail") {
                                xml.WriteStartElement(name);
                                object item = reader[i];

                                // The attribute has to be written right after the start tag and
                                // before the value, because an XmlWriter cannot add attributes
                                // once content has been written.
                                if (name == "Filename") {
                                    // The stored name is joined to audioPath by concatenation, as
                                    // on import.
                                    string curFilename = audioPath + item.ToString();

                                    // Only existing files are recorded for appending, and their
                                    // size goes in Length, which the import uses as the number of
                                    // bytes to read for that file.
                                    if (File.Exists(curFilename)) {
                                        FileInfo f = new FileInfo(curFilename);

                                        // measuring the length during export is the main reason we couldn't stream it on the fly
                                        xml.WriteAttributeString("Length", f.Length.ToString(CultureInfo.InvariantCulture));

                                        // A file named by several rows is appended only once, with
                                        // the same length written on each of its rows.
                                        if (!audioFiles.Contains(curFilename)) {
                                            audioFiles.Add(curFilename);
                                        }
                                    }
                                    else{
                                        // A missing file is written with length 0 and is not
                                        // appended, so the import reads no bytes for it.
                                        xml.WriteAttributeString("Length", "0");
                                    }
                                }

                                // Writes the stored file name as the element text, without
                                // audioPath.
                                if (item != null && !(item is DBNull)) {
                                    xml.WriteValue(item);
                                }
                                xml.WriteEndElement();
                            }
                        }
                        xml.WriteEndElement();
                    }
                    reader.Close();
                    reader.Dispose();
                } catch (DBException) { }
            }

        }

        /// <summary>
        /// Writes the single row with the given ID from tableName as an element named after the
        /// table, with one child per column. The table name is put into the SQL text, so callers
        /// pass fixed names. Null values become empty elements, which the import leaves out of its
        /// inserts.
        /// </summary>
        private void WriteRow(XmlWriter xml, int id, string tableName) {
            try {
                DBCommand cmd = new DBCommand();
                // Rows are selected by ID; a missing row writes nothing.
                cmd.CommandText = "SELECT * FROM " + tableName + " WHERE ID = @ID";
                cmd.AddParameter("@ID", id);
                DBReader reader = connection.ExecuteReader(cmd);
                // Only the first row is used; an ID that matches no row writes nothing.
                if (reader.Read()) {
                    xml.WriteStartElement(tableName);
                    for (int i = 0; i < reader.ColumnCount; i++) {
                        string columnName = reader.GetName(i);
                        xml.WriteStartElement(reader.GetName(i));

                        // The Preview column is written as an empty element for every table,
                        // including Measurement, so imported rows keep the database default for
                        // it.
                        if (columnName == "Preview") {
                            // omit from organizational data
                        } else if (columnName == "Picture" || columnName == "VoiceTag") {
                            // Picture and VoiceTag go through MTPFile.WriteBinary, and the Read
                            // methods decode them with MTPFile.ReadBinary.
                            MTPFile.WriteBinary(xml, reader, i);
                        } else {
                            object item = reader[i];
                            // A database null gives an empty element, such as <Notes />, which the
                            // import leaves out of its column list.
                            if (item != null && !(item is DBNull)) {
                                xml.WriteValue(item);
                            }
                        }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                reader.Close();
                reader.Dispose();
            } catch (DBException) {
            }
        }

        /// <summary>
        /// Writes every row of tableName whose Measurement column equals id, each as an element
        /// named after the table. Used for measurement child tables and for CalibrationValue, where
        /// that column holds a calibration ID.
        /// </summary>
        private void WriteValueRows(XmlWriter xml, int id, string tableName) {
            try {
                DBCommand cmd = new DBCommand();
                // Selects by the Measurement column, not by ID, so all child rows of one parent
                // are written together.
                cmd.CommandText = "SELECT * FROM " + tableName + " WHERE Measurement = @ID";
                cmd.AddParameter("@ID", id);
                DBReader reader = connection.ExecuteReader(cmd);
                // Each row's ID column is written too, but ReadValueTable ignores it and the
                // target database assigns a new one.
                while (reader.Read()) {
                    xml.WriteStartElement(tableName);
                    for (int i = 0; i < reader.ColumnCount; i++) {
                        string columnName = reader.GetName(i);
                        xml.WriteStartElement(columnName);

                        // Data is the only column that goes through MTPFile.WriteBinary, matching
                        // the Data case in ReadValueTable.
                        if (columnName == "Data") {
                            MTPFile.WriteBinary(xml, reader, i);
                        } else {
                            object item = reader[i];
                            if (item != null && !(item is DBNull)) {
                                xml.WriteValue(item);
                            }
                        }
                        
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                reader.Close();
                reader.Dispose();
            } catch (DBException) {
            }
        }
        #endregion
        #endregion
    }
}
