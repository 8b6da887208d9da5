/*
 * Moves one instrument's settings and its records for a time range between the database and a
 * GZip-compressed XML package, in either direction. For export, SetupExport stores the instrument
 * ID, file name, range and connection. DoExport then writes the instrument, then each table in
 * five-day query windows, then value rows and time-history segments for the collected parent IDs
 * in spans of 1000 IDs. For import, SetupImport stores the file and connection, and DoImport
 * streams the package, sending each element by name to a reader that builds a parameterised INSERT
 * from its child elements. The instrument field and per-type ID lookups carry new database IDs
 * from parent rows to the rows read after them, so parents must come before their value rows in
 * the file.
 */
using LanleLia.Data.ImportExport;
using LanleLia.Squid.Database;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.Remoting;
using System.Threading;
using System.Xml;

namespace LanleLia.Squid.Data.ImportExport {
	/// <summary>
	/// Represents a Measurement Transfer Package (.mtp) file.
	/// This data file contains the contents (settings and recorded data) of an instrument
	/// subset to a defined time period to be transfered.
	/// This file is a GZip compressed XML document in the form:
	/// <?xml version="1.0" encoding="utf-8"?>
	/// <NoiseHubMTP>
	///   <Instrument>
	///     <Name></Name>
	///     ... (contents of an instrument record and iconnection) ...
	///   </Instrument>
	///   <Alarm>
	///     <Time></Time>
	///     ... (contents of an alarm record) ...
	///   </Alarm>
	///   ... (other tables) ...
	/// </NoiseHubMTP>
	/// Alarm Alert
	/// Calibration & CalibrationValue
	/// Command
	/// Measurement & MeasurementValue
	/// Event & EventValue & TimeHistorySegment
	/// Flight & FlightValue
	/// Weather
	/// TimeHistory & TimeHistoryMarker
	/// </summary>
	public class MTPFile : IDataImport, IDataExport {
		/// <summary>
		/// Database ID of the instrument. SetupExport sets it for export, or ReadInstrument sets it
		/// during import, and ReadTable then binds it to the Instrument column of every imported
		/// row.
		/// </summary>
		private int instrument;
		private string fileName;
		/// <summary>
		/// DoImport and DoExport both open, close and dispose this connection, so one setup serves
		/// one run.
		/// </summary>
		private DBConnection connection;
		/// <summary>
		/// Export range; a value still at DateTime.MinValue counts as not set in SetupExport.
		/// </summary>
		private DateTime start, end;

		public MTPFile() {

		}

		public string Name {
			get { return "Measurement Transfer Package (MTP)"; }
		}

		public string FileExtension {
			get { return "mtp"; }
		}

		/// <summary>
		/// Progress and Status are not tracked; completion is reported only through the callback
		/// given to DoImport or DoExport.
		/// </summary>
		public int Progress {
			get { throw new NotSupportedException(); }
		}

		public string Status {
			get { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Keys that SetupImport reads from its property dictionary.
		/// </summary>
		public string[] ImportProperties {
			get {
				return new string[] { "FileName", "Database" };
			}
		}

		/// <summary>
		/// Takes FileName as a string and Database as a DBConnection, ignoring values of other
		/// types; if either field is still null afterwards it throws ArgumentNullException. Fields
		/// set by an earlier call stay set, so a later call can pass with fewer keys.
		/// </summary>
		public void SetupImport(IDictionary properties) {
			try {
				if(properties["FileName"] is string) { fileName = (string)properties["FileName"]; }
				if(properties["Database"] is DBConnection) { connection = (DBConnection)properties["Database"]; }
				if(fileName != null && connection != null) { return; }
			} catch(InvalidCastException) { }
			throw new ArgumentNullException("required parameter not set");
		}

		/// <summary>
		/// Returns at once and does the work on a thread-pool thread; the callback runs on that
		/// thread when the import ends, including when the root check fails.
		/// </summary>
		public void DoImport(ImportExportCallback callback) {
			ThreadPool.QueueUserWorkItem(delegate {
				GZipStream gzip = new GZipStream(System.IO.File.OpenRead(fileName), CompressionMode.Decompress);
				XmlTextReader reader = new XmlTextReader(gzip);
				// With no resolver, the reader fetches no external resources named in the
				// document.
				reader.XmlResolver = null;
				// Each lookup maps a row ID written in the file to the identity of the row
				// inserted for it. ReadTable fills them for Calibration, Event, Measurement and
				// Flight, and the value and segment readers use them to point child rows at the
				// new parents.
				Dictionary<int, int> calibrationLookup = new Dictionary<int, int>();
				Dictionary<int, int> eventLookup = new Dictionary<int, int>();
				Dictionary<int, int> measurementLookup = new Dictionary<int, int>();
				Dictionary<int, int> flightLookup = new Dictionary<int, int>();

				// The root is expected to be the second node read; if it is not named NoiseHubMTP,
				// nothing is imported and the callback still runs.
				reader.Read();	// <?xml version="1.0" encoding="utf-8" ?>
				reader.Read();	// <NoiseHubMTP>
				if(reader.Name != "NoiseHubMTP") {
					// not a noisehub mtp file
					reader.Close();
					gzip.Close();
					gzip.Dispose();
					callback();
					return;
				}
				// A DBException ends the whole import without notice; the finally block still
				// closes and disposes the connection.
				try {
					connection.Open();
					// Element names not in the switch are passed over, and reading carries on into
					// their children.
					while(reader.Read()) {
						switch(reader.NodeType) {
							case XmlNodeType.Element:
								switch(reader.Name) {
									// ReadSubtree limits each handler to the current element;
									// closing that reader leaves the outer reader on the element's
									// end tag, so the next Read moves to the following sibling.
									case "Instrument": { ReadInstrument(reader.ReadSubtree()); } break;
									case "Alarm": { ReadTable(reader.ReadSubtree(), null); } break;
									case "Alert": { ReadTable(reader.ReadSubtree(), null); } break;
									case "Calibration": { ReadTable(reader.ReadSubtree(), calibrationLookup); } break;
									case "Command": { ReadTable(reader.ReadSubtree(), null); } break;
									// Events get the flight lookup as a second map so their Flight
									// column points at the newly inserted Flight row; this needs
									// the Flight elements earlier in the file, as DoExport writes
									// them.
									case "Event": { ReadTable(reader.ReadSubtree(), eventLookup, flightLookup); } break;
									case "Measurement": { ReadTable(reader.ReadSubtree(), measurementLookup); } break;
									case "Flight": { ReadTable(reader.ReadSubtree(), flightLookup); } break;
									case "Weather": { ReadTable(reader.ReadSubtree(), null); } break;
									case "TimeHistory": { ReadTable(reader.ReadSubtree(), null); } break;
									case "TimeHistoryMarker": { ReadTable(reader.ReadSubtree(), null); } break;

									// Value rows look up their parent in the map filled by the
									// parent table, so a value row whose parent was not yet read
									// finds no entry.
									case "CalibrationValue": { ReadValueTable(reader.ReadSubtree(), calibrationLookup); } break;
									case "EventValue": { ReadValueTable(reader.ReadSubtree(), eventLookup); } break;
									case "MeasurementValue": { ReadValueTable(reader.ReadSubtree(), measurementLookup); } break;
									case "FlightValue": { ReadValueTable(reader.ReadSubtree(), flightLookup); } break;
									
									// Segments hang off events, so they use the event lookup.
									case "TimeHistorySegment": { ReadTHSegmentTable(reader.ReadSubtree(), eventLookup); } break;
								}
								break;
						}
					}
				} catch(DBException) {
				} finally {
					connection.Close();
					DBConnection.Dispose(connection);
				}
				reader.Close();
				gzip.Close();
				gzip.Dispose();
				callback();
			});
		}

		/// <summary>
		/// Collects the text of each child element into locals keyed by element name and ignores
		/// unknown names. It then looks for an instrument with the same Serial: if one exists, its
		/// ID is reused and nothing is written; otherwise new Instrument and IConnection rows are
		/// inserted. Either way the result lands in the instrument field that later rows use.
		/// </summary>
		private void ReadInstrument(XmlReader xml) {
			xml.Read(); // <Instrument>
			string name = null;
			// Elements that are missing or empty leave these defaults: null for name, serial,
			// idChar, extra and the types; empty strings, zero or false for the rest.
			decimal longitude = default(decimal), latitude = default(decimal);
			string ct = null, efi = null;
			string serial = null, idChar = null, extra = null, group = "";
			string comPort = "";
			int baudRate = 0;
			string parity = "";
			int dataBits = 0;
			string stopBits = "", handshake = "";
			string tNum = "", ip = "", mac = "";
			int nPort = 0;
			string dName = "";
			bool auto = false, idle = false;
			string latestName = "";

			while(xml.Read()) {
				switch(xml.NodeType) {
					case XmlNodeType.Element: {
						// The last start tag decides which field the next text node fills; each
						// child holds plain text only.
						latestName = xml.Name;
						break;
					}
					case XmlNodeType.Text: {
						switch(latestName) {
							case "Name": { name = xml.ReadContentAsString(); } break;
							case "Longitude": { longitude = xml.ReadContentAsDecimal(); } break;
							case "Latitude": { latitude = xml.ReadContentAsDecimal(); } break;
							// IType fills the Instrument table's Type and Type fills IConnection's
							// Type, matching the IType alias that WriteInstrument uses to tell the
							// two apart.
							case "IType": { efi = xml.ReadContentAsString(); } break;
							case "Serial": { serial = xml.ReadContentAsString(); } break;
							case "IDChar": { idChar = xml.ReadContentAsString(); } break;
							case "Extra": { extra = xml.ReadContentAsString(); } break;
							case "Group": { group = xml.ReadContentAsString(); } break;
							case "Type": { ct = xml.ReadContentAsString(); } break;
							case "COMPort": { comPort = xml.ReadContentAsString(); } break;
							case "BaudRate": { baudRate = xml.ReadContentAsInt(); } break;
							case "Parity": { parity = xml.ReadContentAsString(); } break;
							case "DataBits": { dataBits = xml.ReadContentAsInt(); } break;
							case "StopBits": { stopBits = xml.ReadContentAsString(); } break;
							case "Handshake": { handshake = xml.ReadContentAsString(); } break;
							case "TelephoneNumber": { tNum = xml.ReadContentAsString(); } break;
							case "IPAddress": { ip = xml.ReadContentAsString(); } break;
							case "MACAddress": { mac = xml.ReadContentAsString(); } break;
							case "PortNumber": { nPort = xml.ReadContentAsInt(); } break;
							case "DeviceName": { dName = xml.ReadContentAsString(); } break;
							case "AutoReconnect": { auto = xml.ReadContentAsBoolean(); } break;
							case "IdleDisconnect": { idle = xml.ReadContentAsBoolean(); } break;
						}
						break;
					}
				}
			}
			xml.Close();

			try {
				DBCommand command = new DBCommand();
				//check for the instrument record, so we don't overwrite
				command.CommandText = "SELECT ID FROM Instrument WHERE Serial = @Serial";
				command.AddParameter("@Serial", serial);
				DBReader r = connection.ExecuteReader(command);
				// With several matching serials, the first row returned gives the ID.
				if(r.HasRows()) {
					r.Read();
					instrument = r.GetInt(0);
					r.Close();
					r.Dispose();
				} else {
					r.Close();
					r.Dispose();
					command = new DBCommand();
					command.CommandText = "INSERT INTO Instrument (IDChar, Name, Type, Serial, Latitude, Longitude, Extra, [Group])";
					command.CommandText += " VALUES (@IDChar, @Name, @Type, @Serial, @Latitude, @Longitude, @Extra, @Group)";
					command.AddParameter("@IDChar", idChar);
					command.AddParameter("@Name", name);
					command.AddParameter("@Type", efi);
					command.AddParameter("@Serial", serial);
					command.AddParameter("@Latitude", latitude);
					command.AddParameter("@Longitude", longitude);
					command.AddParameter("@Extra", extra);
					command.AddParameter("@Group", group);
					connection.Execute(command);

					command = new DBCommand();
					// @@IDENTITY returns the last identity value made on this connection, here the
					// new Instrument row, so it must run before the IConnection insert.
					command.CommandText = "SELECT @@IDENTITY";
					r = connection.ExecuteReader(command);
					if(r.HasRows()) {
						r.Read();
						instrument = r.GetInt(0);
					}
					r.Close();
					r.Dispose();

					command = new DBCommand();
					command.CommandText = "INSERT INTO IConnection (Type, COMPort, BaudRate, Parity, DataBits, StopBits, Handshake, TelephoneNumber, IPAddress, MACAddress, PortNumber, DeviceName, Instrument, AutoReconnect, IdleDisconnect) VALUES (@Type, @COMPort, @BaudRate, @Parity, @DataBits, @StopBits, @Handshake, @TelephoneNumber, @IPAddress, @MACAddress, @PortNumber, @DeviceName, @Instrument, @AutoReconnect, @IdleDisconnect);";
					command.AddParameter("@Type", ct);
					command.AddParameter("@COMPort", comPort);
					command.AddParameter("@BaudRate", baudRate);
					command.AddParameter("@Parity", parity);
					command.AddParameter("@DataBits", dataBits);
					command.AddParameter("@StopBits", stopBits);
					command.AddParameter("@Handshake", handshake);
					command.AddParameter("@TelephoneNumber", tNum);
					command.AddParameter("@IPAddress", ip);
					command.AddParameter("@MACAddress", mac);
					command.AddParameter("@PortNumber", nPort);
					command.AddParameter("@DeviceName", dName);
					// The new instrument ID links the connection row to its instrument.
					command.AddParameter("@Instrument", instrument);
					command.AddParameter("@AutoReconnect", auto);
					command.AddParameter("@IdleDisconnect", idle);
					connection.Execute(command);
				}
			} catch(DBException) { }
		}

		/// <summary>
		/// Form for tables whose rows carry no Flight reference to remap.
		/// </summary>
		private void ReadTable(XmlReader xml, Dictionary<int, int> idLookup) { ReadTable(xml, idLookup, null); }

		private void ReadTable(XmlReader xml, Dictionary<int, int> idLookup, Dictionary<int, int> idLookup2) {
			string table;
			string names, vars;
			DBCommand command = new DBCommand();
			string name = "";
			// ID of the row in the file; 0 means none was given, and then no mapping is recorded.
			int calId = 0;
			// Flight ID from the file, kept to be replaced by its new ID through idLookup2.
			int flight = 0;

			xml.Read(); // <table>
			// The table name is the row element's own name, which DoImport has already matched
			// against its list of known tables.
			table = xml.Name;
			names = "";
			vars = "";

			while(xml.Read()) {
				switch(xml.NodeType) {
					case XmlNodeType.Element: {
						name = xml.Name;
						// Self-closing elements add no column, so the database supplies that
						// column's value; names that fail IsSafeName are left out of the column
						// list as well.
						if(name != "ID" && !xml.IsEmptyElement && IsSafeName(name)) {
							names += name + ",";
							vars += "@" + name + ",";
						}
						break;
					}
					case XmlNodeType.Text: {
						if(name == "ID") {
							calId = xml.ReadContentAsInt();
						} else if(name == "Flight") {
							// The Flight text is not bound here, so it can be replaced by the
							// mapped ID further down.
							flight = xml.ReadContentAsInt();
						} else if(name == "Time" || name == "StartTime" || name == "EndTime") {
							// Time columns are parsed as DateTime and flag columns as bool; other
							// text is bound as read, without a schema type.
							command.AddParameter("@" + name, xml.ReadContentAsDateTime());
						} else if(name == "Data") {
							// Data holds base64 content that may be large, so it is decoded in
							// pieces by ReadBinary.
							ReadBinary(xml, command, name);
						} else if(name == "Exclude" || name == "Generated") {
							command.AddParameter("@" + name, xml.ReadContentAsBoolean());
						} else {
							command.AddParameter("@" + name, xml.ReadContentAsObject());
						}
						break;
					}
					case XmlNodeType.EndElement: {
						// An element written with start and end tags but no text still gets a
						// parameter, bound to an empty string.
						if(!command.Parameters.Contains("@" + name)) {
							command.AddParameter("@" + name, "");
						}
						break;
					}
				}
			}
			xml.Close();
			command.CommandText = "INSERT INTO " + table + " (" + names + " Instrument)";
			command.CommandText += " VALUES (" + vars + " @InstrumentID)";
			// Flight rows have no Instrument column, as in export where the Flight query is not
			// filtered by instrument; for example "(Time,Name, Instrument)" becomes "(Time,Name)".
			if(table == "Flight") {
				command.CommandText = command.CommandText.Replace(", Instrument", "");
				command.CommandText = command.CommandText.Replace(", @InstrumentID", "");
			}
			command.AddParameter("@InstrumentID", instrument);
			if(idLookup2 != null && flight != 0 && idLookup2.ContainsKey(flight)) { command.AddParameter("@Flight", idLookup2[flight]); }
			bool inserted = false;
			try {
				connection.Execute(command);
				inserted = true;
			} catch(DBException) { }
			// The new identity is read only after a successful insert, when the caller passed a
			// lookup and the row had an ID. Dictionary.Add throws ArgumentException on a repeated
			// file ID, so the first mapping for that ID is kept.
			if(inserted && idLookup != null && calId != 0) {
				try {
					DBCommand idCommand = new DBCommand("SELECT @@IDENTITY");
					DBReader r = connection.ExecuteReader(idCommand);
					r.Read();
					int id = r.GetInt(0);
					r.Close();
					idLookup.Add(calId, id);
				} catch(DBException) { } catch(ArgumentException) { }
			}
		}

		private void ReadValueTable(XmlReader xml, Dictionary<int, int> idLookup) {
			string table;
			string names, vars;
			DBCommand command = new DBCommand();
			string name = "";
			int terminal = 0;

			xml.Read(); // <table>
			table = xml.Name;
			names = "";
			vars = "";

			while(xml.Read()) {
				switch(xml.NodeType) {
					case XmlNodeType.Element: {
						name = xml.Name;
						if(name != "Measurement" && !xml.IsEmptyElement && IsSafeName(name)) {
							names += name + ",";
							vars += "@" + name + ",";
						}
						break;
					}
					case XmlNodeType.Text: {
						if(name == "Measurement") {
							terminal = xml.ReadContentAsInt();
						} else {
							command.AddParameter("@" + name, xml.ReadContentAsObject());
						}
						break;
					}
					case XmlNodeType.EndElement: {
						// Measurement is left out of the empty-string filler so that only the
						// mapped ID can be bound to it.
						if(!command.Parameters.Contains("@" + name) && name != "Measurement") {
							command.AddParameter("@" + name, "");
						}
						break;
					}
				}
			}
			xml.Close();
			command.CommandText = "INSERT INTO " + table + " (" + names + " Measurement)";
			command.CommandText += " VALUES (" + vars + " @Measurement)";
			if(idLookup.ContainsKey(terminal)) command.AddParameter("@Measurement", idLookup[terminal]);
			try {
				connection.Execute(command);
			} catch(DBException) { }
		}

		/// <summary>
		/// Inserts one time-history segment under its event. A segment whose event ID is not in the
		/// lookup is not inserted at all, and its Data is decoded through ReadBinary like table
		/// rows.
		/// </summary>
		private void ReadTHSegmentTable(XmlReader xml, Dictionary<int, int> idLookup) {
			string table;
			string names, vars;
			DBCommand command = new DBCommand();
			string name = "";
			int terminal = 0;

			xml.Read(); // <table>
			table = xml.Name;
			names = "";
			vars = "";

			while(xml.Read()) {
				switch(xml.NodeType) {
					case XmlNodeType.Element: {
						name = xml.Name;
						if(name != "Event" && !xml.IsEmptyElement && IsSafeName(name)) {
							names += name + ",";
							vars += "@" + name + ",";
						}
						break;
					}
					case XmlNodeType.Text: {
						if(name == "Event") {
							terminal = xml.ReadContentAsInt();
						} else if(name == "Data") {
							ReadBinary(xml, command, name);
						} else {
							command.AddParameter("@" + name, xml.ReadContentAsObject());
						}
						break;
					}
					case XmlNodeType.EndElement: {
						if(!command.Parameters.Contains("@" + name)) {
							command.AddParameter("@" + name, "");
						}
						break;
					}
				}
			}
			xml.Close();
			command.CommandText = "INSERT INTO " + table + " (" + names + " Event)";
			command.CommandText += " VALUES (" + vars + " @Event)";
			if(!idLookup.ContainsKey(terminal)) { return; }
			command.AddParameter("@Event", idLookup[terminal]);
			try {
				connection.Execute(command);
			} catch(DBException) { }
		}

		/// <summary>
		/// Keys that SetupExport reads; Instrument, Start and End may be given as strings and are
		/// parsed.
		/// </summary>
		public string[] ExportProperties {
			get {
				return new string[] { "Instrument", "FileName", "Database", "Start", "End" };
			}
		}

		public bool Complete {
			get { throw new NotSupportedException(); }
		}

		public int CmdLineImportMaxArguments {
			get { throw new NotSupportedException(); }
		}

		public int CmdLineExportMaxArguments {
			get { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Parse failures (FormatException, OverflowException) and any required value left unset
		/// (instrument 0, a null name or connection, a date at MinValue) all end in
		/// ArgumentNullException.
		/// </summary>
		public void SetupExport(IDictionary properties) {
			try {
				if(properties["Instrument"] is int) { instrument = (int)properties["Instrument"]; } else if(properties["Instrument"] is string) { instrument = int.Parse((string)properties["Instrument"]); }
				if(properties["FileName"] is string) { fileName = (string)properties["FileName"]; }
				if(properties["Start"] is DateTime) { start = (DateTime)properties["Start"]; } else if(properties["Start"] is string) { start = DateTime.Parse((string)properties["Start"]); }
				if(properties["End"] is DateTime) { end = (DateTime)properties["End"]; } else if(properties["End"] is string) { end = DateTime.Parse((string)properties["End"]); }
				if(properties["Database"] is DBConnection) { connection = (DBConnection)properties["Database"]; }
				if(instrument != 0 && fileName != null && start != DateTime.MinValue && end != DateTime.MinValue && connection != null) { return; }
			} catch(FormatException) {
			} catch(OverflowException) {
			}
			throw new ArgumentNullException("required parameter not set");
		}

		/// <summary>
		/// Define the export process.
		/// </summary>
		/// <param name="callback"></param>
		public void DoExport(ImportExportCallback callback) {
			// The root element is opened before the database work, so even when a query fails the
			// file is closed off as a valid package.
			ThreadPool.QueueUserWorkItem(delegate {
				// create the file
				GZipStream gzip = new GZipStream(System.IO.File.Create(fileName), CompressionMode.Compress);
				XmlWriter xml = XmlWriter.Create(gzip);
				xml.WriteStartDocument();
				xml.WriteStartElement("NoiseHubMTP");

				try {
					// write the contents
					connection.Open();
					// Flight is written before Event and each type's value rows follow that type's
					// own rows, the order the import lookups need.
					WriteInstrument(xml);
					try {
						WriteTable("Alarm", xml);
						WriteTable("Alert", xml);
						WriteTable("Calibration", xml);
						WriteTable("Command", xml);
						WriteTable("Measurement", xml);
						WriteTable("Flight", xml);
						WriteTable("Event", xml);
						WriteTable("Weather", xml);
						WriteTable("TimeHistory", xml);
						WriteTable("TimeHistoryMarker", xml);
					} catch(RemotingException) {
						System.Windows.Forms.MessageBox.Show("Export failed, too much data");
					}
				} catch(DBException) {
				} finally {
					connection.Close();
					DBConnection.Dispose(connection);
				}
				xml.WriteEndElement();	// NoiseHubMTP
				xml.WriteEndDocument();
				xml.Flush();
				xml.Close();
				// XmlWriter.Create with default settings leaves the underlying stream open, so the
				// GZip stream is flushed and closed separately to finish the compressed file.
				gzip.Flush();
				gzip.Close();
				gzip.Dispose();
				callback();
			});
		}

		/// <summary>
		/// Joins Instrument with its IConnection row and writes the first match as one element per
		/// column, named after the column, so each name is one that ReadInstrument's switch
		/// expects. A null column becomes an empty element, which leaves that field at its import
		/// default.
		/// </summary>
		private void WriteInstrument(XmlWriter xml) {
			try {
				DBCommand command = new DBCommand();
				// get only the necessary columns
				command.CommandText = "SELECT Name, Longitude, Latitude, IConnection.Type, COMPort, BaudRate, Parity, DataBits, StopBits, Handshake, TelephoneNumber, IPAddress, MACAddress, PortNumber, DeviceName, Instrument.Type as IType, Serial, IDChar, Extra, AutoReconnect, IdleDisconnect, [Group] FROM Instrument, IConnection WHERE Instrument.ID = IConnection.Instrument AND Instrument.ID = @Instrument";
				command.AddParameter("@Instrument", instrument);
				DBReader instrumentReader = connection.ExecuteReader(command);
				if(instrumentReader.Read()) {
					xml.WriteStartElement("Instrument");
					for(int i = 0; i < instrumentReader.ColumnCount; i++) {
						xml.WriteStartElement(instrumentReader.GetName(i));
						object value = instrumentReader[i];
						if(value != null && !(value is DBNull)) { xml.WriteValue(value); }
						xml.WriteEndElement();
					}
					xml.WriteEndElement();
				}
				instrumentReader.Close();
				instrumentReader.Dispose();
			} catch(DBException) { }
		}

		private void WriteTable(string type, XmlWriter xml) {
			string time = "Time";
			// Tables that store a range use StartTime as their filter column; the rest use Time.
			if(type == "Event" || type == "Measurement" || type == "Weather" || type == "TimeHistory" || type == "TimeHistoryMarker") { time = "StartTime"; }
			bool needsIdList = false;
			// Only these types export their row IDs, the parents of value rows and of time-history
			// segments.
			if(type == "Calibration" || type == "Event" || type == "Measurement" || type == "Flight") { needsIdList = true; }
			List<int> idList = new List<int>();
			DateTime cStart = start, cEnd = end;
			// only query 5 days at a time to prevent over burdening the database
			if(cEnd.Subtract(cStart).TotalDays > 5) { cEnd = cStart.AddDays(5); } else { cEnd = end; }
			// A range whose start is not before its end writes nothing.
			while(cStart < cEnd) {
				WriteTable(type, xml, cStart, cEnd.AddSeconds(-1), time, needsIdList, idList);
				cStart = cEnd;
				if(cStart < end) { if(end.Subtract(cStart).TotalDays > 5) { cEnd = cStart.AddDays(5); } else { cEnd = end; } }
			}
			// The value table name is the type plus "Value", for example EventValue.
			if(needsIdList && idList.Count > 0) { WriteValueTable(type + "Value", xml, idList); }
			if(needsIdList && type == "Event" && idList.Count > 0) { WriteTHSegment(xml, idList); }
		}

		/// <summary>
		/// Writes every row of one window as an element named after the table. The ID column is
		/// written only for types whose IDs are collected, and the Instrument column is never
		/// written, since import binds its own instrument.
		/// </summary>
		private void WriteTable(string type, XmlWriter xml, DateTime start, DateTime end, string time, bool needsIdList, List<int> idList) {
			try {
				DBCommand command = new DBCommand();
				command.CommandText = "SELECT * FROM " + type + " WHERE (" + time + " BETWEEN @Start AND @End)";
				if(type != "Flight") {
					command.CommandText += " AND Instrument = @Instrument";
				}
				command.AddParameter("@Start", start);
				command.AddParameter("@End", end);
				command.AddParameter("@Instrument", instrument);
				DBRemoteReader alarms = DBConnection.ExecuteRemoteReader(connection, command, null);
				string[] names = null;
				while(alarms.Read()) {
					if(names == null) { names = new string[alarms.ColumnCount]; }
					xml.WriteStartElement(type);
					for(int i = 0; i < alarms.ColumnCount; i++) {
						names[i] = alarms.GetName(i);
						if(names[i] == "ID") {
							if(!needsIdList) { continue; }
							idList.Add(alarms.GetInt(i));
						} else if(names[i] == "Instrument") {
							continue;
						}
						xml.WriteStartElement(names[i]);
						object value = alarms[i];
						// A value that XmlWriter cannot convert leaves an empty element instead of
						// ending the export.
						if(value != null && !(value is DBNull)) { try { xml.WriteValue(value); } catch(ArgumentException) { } }
						xml.WriteEndElement();
					}
					xml.WriteEndElement();
				}
			} catch(DBException) { }
		}

		/// <summary>
		/// Splits the span from the lowest to the highest collected ID into queries of at most 1000
		/// IDs. For IDs 5 and 2300, maxId becomes 2301 and the spans are [5,1005), [1005,2005) and
		/// [2005,2301).
		/// </summary>
		private void WriteValueTable(string table, XmlWriter xml, List<int> idList) {
			// since id lists can grow too large in size, break them up into chunks to query
			int minId = int.MaxValue;
			int maxId = 0;
			foreach(int id in idList) {
				if(id > maxId) { maxId = id; }
				if(id < minId) { minId = id; }
			}
			maxId += 1;
			int start = minId;
			int end = maxId;
			if(maxId - start > 1000) { end = start + 1000; }
			while(start < maxId) {
				WriteValueTable(table, xml, idList, start, end);
				start = end;
				if(start < maxId) { if(maxId - start > 1000) { end = start + 1000; } else { end = maxId; } }
			}
		}

		/// <summary>
		/// Queries one ID span and keeps only rows whose parent is in idList, dropping rows from
		/// other instruments or outside the time range. The parent is always written under
		/// Measurement, which ReadValueTable expects for every value table.
		/// </summary>
		private void WriteValueTable(string table, XmlWriter xml, List<int> idList, int minId, int maxId) {
			try {
				DBCommand command = new DBCommand();
				command.CommandText = "SELECT Name, Value, Units, ParameterData, Measurement FROM " + table;
				command.CommandText += " WHERE Measurement >= @MinMeasID AND Measurement < @MaxMeasID";
				command.AddParameter("@MinMeasID", minId);
				command.AddParameter("@MaxMeasID", maxId);
				DBRemoteReader v = DBConnection.ExecuteRemoteReader(connection, command, null);
				while(v.Read()) {
					if(idList.Contains(v.GetInt(4))) {
						xml.WriteStartElement(table);
						xml.WriteElementString("Name", v.GetString(0));
						xml.WriteElementString("Value", v.GetString(1));
						xml.WriteElementString("Units", v.GetString(2));
						xml.WriteElementString("ParameterData", v.GetString(3));
						xml.WriteElementString("Measurement", v.GetInt(4).ToString());
						xml.WriteEndElement();
					}
				}
			} catch(DBException) { }
		}

		/// <summary>
		/// Same span splitting as WriteValueTable, over event IDs.
		/// </summary>
		private void WriteTHSegment(XmlWriter xml, List<int> idList) {
			// since id lists can grow too large in size, break them up into chunks to query
			int minId = int.MaxValue;
			int maxId = 0;
			foreach(int id in idList) {
				if(id > maxId) { maxId = id; }
				if(id < minId) { minId = id; }
			}
			maxId += 1;
			int start = minId;
			int end = maxId;
			if(maxId - start > 1000) { end = start + 1000; }
			while(start < maxId) {
				WriteTHSegment(xml, idList, start, end);
				start = end;
				if(start < maxId) { if(maxId - start > 1000) { end = start + 1000; } else { end = maxId; } }
			}
		}

		/// <summary>
		/// Writes the segments of events in one ID span. Data is written with WriteValue, and
		/// import reads it back as base64 through ReadBinary.
		/// </summary>
		private void WriteTHSegment(XmlWriter xml, List<int> idList, int minId, int maxId) {
			try {
				DBCommand command = new DBCommand();
				command.CommandText = "SELECT Name, Units, ParameterData, Data, Event FROM TimeHistorySegment";
				command.CommandText += " WHERE Event >= @MinMeasID AND Event < @MaxMeasID";
				command.AddParameter("@MinMeasID", minId);
				command.AddParameter("@MaxMeasID", maxId);
				DBRemoteReader v = DBConnection.ExecuteRemoteReader(connection, command, null);
				while(v.Read()) {
					if(idList.Contains(v.GetInt(4))) {
						xml.WriteStartElement("TimeHistorySegment");
						xml.WriteElementString("Name", v.GetString(0));
						xml.WriteElementString("Units", v.GetString(1));
						xml.WriteElementString("ParameterData", v.GetString(2));
						xml.WriteElementString("Event", v.GetInt(4).ToString());
						xml.WriteStartElement("Data");
						xml.WriteValue(v[3]);
						xml.WriteEndElement();
						xml.WriteEndElement();
					}
				}
			} catch(DBException) { }
		}

		/// <summary>
		/// True only if each character is a letter, digit or underscore; an empty name also passes.
		/// </summary>
		private static bool IsSafeName(string name) {
			foreach(char ch in name) {
				if(!char.IsLetterOrDigit(ch) && ch != '_') { return false; }
			}
			return true;
		}

		/// <summary>
		/// Decodes base64 content into 1 MB buffers, keeping a copy of each full one, and ends at
		/// the first short read. For 2.5 MB of data there are two full segments and read is 0.5 MB,
		/// giving one 2.5 MB array; exactly 1 MB gives one segment and a final read of 0. The
		/// joined array is bound as the parameter named after the element.
		/// </summary>
		public static void ReadBinary(XmlReader xml, DBCommand command, string name) {
			List<byte[]> segments = new List<byte[]>();
			byte[] data = new byte[1024 * 1024 * 1];
			int read = 0;
			do {
				read = xml.ReadContentAsBase64(data, 0, data.Length);
				if(read < data.Length) { break; }
				byte[] newData = new byte[data.Length];
				data.CopyTo(newData, 0);
				segments.Add(newData);
			} while(read == data.Length);
			byte[] full = new byte[(data.Length * segments.Count) + read];
			for(int i = 0; i < segments.Count; i++) {
				Array.Copy(segments[i], 0, full, segments[i].Length * i, segments[i].Length);
				segments[i] = null;
			}
			Array.Copy(data, 0, full, data.Length * segments.Count, read);
			data = null;
			command.AddParameter("@" + name, full);
			full = null;
		}

		/// <summary>
		/// Streams a binary column into base64 in 1 MB pieces, moving the GetBytes offset forward
		/// by each count read until a read returns 0.
		/// </summary>
		public static void WriteBinary(XmlWriter xml, DBReader reader, int column) {
			// a NULL column is written as an empty element, which the readers leave out
			if(reader[column] is DBNull) { return; }
			byte[] segment = new byte[1024 * 1024];
			int read = 0;
			long start = 0;
			do {
				read = (int)reader.GetBytes(column, start, segment, 0, segment.Length);
				if(read == 0) { break; }
				xml.WriteBase64(segment, 0, read);
				start += read;
			} while(read > 0);
		}
	}
}
