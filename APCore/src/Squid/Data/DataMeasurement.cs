/*
 * Holds one measurement record and writes it to a database. The record has named column values, a
 * semicolon-joined parameter string and named acoustic child values. Store puts the main row in
 * its table and the child values in the table of the same name with "Value" appended, all in one
 * transaction, after reading back the new identity. QuickStore does the same inserts without a
 * transaction, and Update rewrites an existing row by ID. The static batch Store first builds a
 * key string for each existing row in the batch's time range. It then stores only measurements
 * whose key is absent, reporting progress and day changes through Core. MeasurementValue is the
 * name/value pair used for the column values.
 */
namespace LanleLia.Squid.Data
{
	#region Using directives

	using LanleLia.Extra;
	using LanleLia.Goldfish.Data;
	using LanleLia.Localisation;
	using LanleLia.Squid;
	using LanleLia.Squid.Database;
	using LanleLia.Squid.Languages;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.Contracts;
	using System.Linq;
	using System.Text;

	#endregion

	/// <summary>
	/// A class to represent a measurement.
	/// </summary>
	public class Measurement
	{
		#region Variables

		private List<MeasurementValue> mValues;
		/// <summary>
		/// Child values keyed by Name: AddValue skips a name already present and AddRange refuses
		/// one.
		/// </summary>
		private List<AcousticValue> values;

		private const int defaultCapacity = 10;
		private string tableName;
		private int instrumentID;
		private string parameterData;
		private int measurementID;
		private string typeName;

		#endregion

		public Measurement()
			: base()
		{
			this.mValues = new List<MeasurementValue>( defaultCapacity );
			this.values = new List<AcousticValue>( defaultCapacity );
			// -1 marks no instrument. Store then requires the table to be "Flight", and QuickStore
			// and the duplicate key leave the Instrument column out.
			this.instrumentID = -1;
			this.parameterData = null;
		}

		public int MeasurementID
		{
			get
			{
				return this.measurementID;
			}
			set
			{
				this.measurementID = value;
			}
		}

		public string TableName
		{
			get
			{
				return this.tableName;
			}
			set
			{
				// An empty name is ignored and the previous name stays; a null value throws at the
				// Length check.
				if ( value.Length > 0 )
				{
					this.tableName = value;
				}
			}
		}

		[System.Runtime.Serialization.DataMember()]
		public String TypeName 
		{
			get { return this.typeName; }
			set
			{
				if (value == null) throw new ArgumentNullException("value");
				this.typeName = value;
			}
		}
		
		public int InstrumentID
		{
			get
			{
				return this.instrumentID;
			}
			set
			{
				this.instrumentID = value;
			}
		}

		public string ParameterData
		{
			get
			{
				return this.parameterData;
			}
			set
			{
				this.parameterData = value;
			}
		}

		public string this[int index]
		{
			get
			{
				// Splits on every call, so "a;b;c" with index 1 gives "b". An index past the end
				// throws, as does a null parameterData.
				return this.parameterData.Split( ';' )[index];
			}
		}

		public int Count()
		{
			// An empty string still counts as 1, because Split returns one empty element.
			return this.parameterData.Split( ';' ).Length;
		}

		public void AddParameter( string pdata )
		{
			// Joins with ';' so the indexer and Count see each parameter as one part; adding "x"
			// then "y" gives "x;y". A pdata that itself holds ';' becomes several parts.
			if ( this.parameterData != null && this.parameterData.Length > 0 )
			{
				this.parameterData += ( ";" + pdata );
			}
			else
			{
				this.parameterData = pdata;
			}
		}

		public void AddMeasurementValue( string name, object value )
		{
			MeasurementValue mv = new MeasurementValue( name, value );

			this.mValues.Add( mv );
		}
		public void SetMeasurementValue( string name, object value )
		{
			// Only the first value with a matching name changes, and a null value removes it.
			// Returning straight after the removal keeps the foreach from continuing over the
			// changed list. When no name matches, nothing is added.
			foreach ( MeasurementValue mv in this.mValues )
			{
				if ( mv.Name == name )
				{
					if ( value == null )
					{
						this.mValues.Remove( mv );
					}
					else
					{
						mv.Value = value;
					}

					return;
				}
			}
		}

		public object GetMeasurementValue( string name )
		{
			// The first match wins. Null comes back both when the name is missing and when its
			// value is null.
			foreach ( MeasurementValue mv in this.mValues )
			{
				if ( mv.Name == name )
				{
					return mv.Value;
				}
			}

			return null;
		}

		public void AddValue( string name, string value, string units )
		{
			AcousticValue val = new AcousticValue( name, value, units );

			this.AddValue( val );
		}

		public void AddValue( AcousticValue val )
		{
			// A later value with an existing name is dropped silently and the first one is kept.
			if ( this.values.Find( av1 => av1.Name == val.Name ) == null )
			{
				this.values.Add( val );
			}
		}

		public void AddRange( IList<AcousticValue> list )
		{
			if (list == null) throw new ArgumentNullException("list");

			// Every item is checked before any is added, so a failure leaves values unchanged.
			// Names repeated within the list itself are not compared with each other.
			foreach (AcousticValue item in list)
			{
				if (item == null)
				{
					throw new ArgumentException("List contains null items");
				}

				if( this.values.Find( av => av.Name == item.Name ) != null )
				{
					throw new ArgumentException( "List contains items that already exist." );
				}
			}

			this.values.AddRange( list );
		}

		public AcousticValue GetValue( string name )
		{

			foreach ( AcousticValue av in this.values )
			{
				if ( av.Name == name )
				{
					return av;
				}
			}

			return null;
		}

		/// <summary>
		/// Inserts the main row, reads its identity into MeasurementID, inserts each child value,
		/// and writes a TimeHistorySegment value to its own table last, all in one transaction.
		/// When alreadyOpen is true the connection is neither opened nor closed here. Returns false
		/// after a rollback when any insert affects a row count other than one. Exceptions roll
		/// back and are rethrown.
		/// </summary>
		public bool Store( DBConnection dbConn, bool alreadyOpen )
		{
			bool isFlight = false;

			if ( this.TableName.Length == 0 )
			{
				throw new ArgumentException( "TableName not set" );
			}

			// Only "Flight" rows go without an Instrument column; every other table needs
			// InstrumentID set.
			if ( this.TableName != "Flight" && this.InstrumentID == -1 )
			{
				throw new ArgumentException( "InstrumentID not set" );
			}

			if ( this.TableName == "Flight" )
			{
				isFlight = true;
			}

			DBTransaction trans = null;

			try
			{
				if ( !alreadyOpen )
				{
					dbConn.Open();
				}

				trans = dbConn.BeginTransaction();
				DBCommand cmd = new DBCommand();
				AcousticValue tHVal = null;

				// Each column adds "Name," and "@Name,". The trailing comma is either trimmed for
				// Flight or followed by the Instrument column.
				string fields = "";
				string values = "";

				foreach ( MeasurementValue mv in this.mValues )
				{
					fields += ( mv.Name + "," );
					values += ( "@" + mv.Name + "," );
				}

				if ( this.parameterData != null && this.parameterData.Length > 0 )
				{
					fields += "ParameterData,";
					values += "@ParameterData,";
				}

				foreach ( MeasurementValue mv in this.mValues )
				{
					cmd.AddParameter( "@" + mv.Name, mv.Value );
				}

				if ( !isFlight )
				{
					cmd.AddParameter( "@InstrumentID", this.InstrumentID );
				}

				// Added even when ParameterData is not in the column list, in which case the SQL
				// does not use it.
				cmd.AddParameter( "@ParameterData", this.ParameterData );

				if ( isFlight )
				{
					// For example, fields "Time,Leq," becomes "Time,Leq", giving INSERT INTO
					// Flight (Time,Leq) VALUES (@Time,@Leq). With no column values and no
					// parameter data both strings are empty, and Substring(0, -1) throws.
					fields = fields.Substring( 0, fields.Length - 1 );
					values = values.Substring( 0, values.Length - 1 );
					cmd.CommandText = "INSERT INTO " + this.TableName + " (" + fields + ")";
					cmd.CommandText += ( " VALUES (" + values + ")" );
				}
				else
				{
					// The trailing comma from the lists joins on to Instrument, as in (Time,
					// Instrument) VALUES (@Time, @InstrumentID).
					cmd.CommandText = "INSERT INTO " + this.TableName + " (" + fields + " Instrument)";
					cmd.CommandText += ( " VALUES (" + values + " @InstrumentID)" );
				}

				if ( dbConn.Execute( cmd, trans ) != 1 )
				{
					trans.Rollback();
					return false;
				}

				// The new row's identity is read for every row: the caller gets it as
				// MeasurementID, and child values need it as their Measurement key.
				DBCommand getIdentity = new DBCommand( "SELECT @@IDENTITY" );
				// The identity is read inside the same transaction, so it refers to the insert
				// just made.
				DBReader reader = dbConn.ExecuteReader( getIdentity, trans );
				reader.Read();
				this.measurementID = reader.GetInt( 0 );
				reader.Close();

				if ( this.values.Count > 0 )
				{
					foreach ( AcousticValue av in this.values )
					{
						// Held back and written after the other values, into TimeHistorySegment
						// rather than the Value table, keyed by Event.
						if ( av.Name == "TimeHistorySegment" )
						{
							tHVal = av;
							continue;
						}

						DBCommand cmd1 = new DBCommand();
						cmd1.CommandText = "INSERT INTO " + this.TableName +
							"Value (Name, Value, Units, ParameterData, Measurement) VALUES (@Name, @Value, @Units, @ParameterData, @Measurement)";
						cmd1.AddParameter( "@Name", av.Name );
						cmd1.AddParameter( "@Value", av.Value );
						cmd1.AddParameter( "@Units", av.Units );
						cmd1.AddParameter( "@ParameterData", av.ParameterData );
						cmd1.AddParameter( "@Measurement", this.measurementID );

						if ( dbConn.Execute( cmd1, trans ) != 1 )
						{
							trans.Rollback();
							return false;
						}
					}
				}

				if ( tHVal != null )
				{
					DBCommand cmd2 = new DBCommand();
					cmd2.CommandText = "INSERT INTO TimeHistorySegment (Name, Units, ParameterData, Data, Event) " +
						"VALUES (@Name, @Units, @ParameterData, @Data, @Event)";
					// The stored name is always "Leq", not the value's own name. The value must be
					// a string for the cast; Converter.StringToBytes turns it into the Data bytes.
					cmd2.AddParameter( "@Name", "Leq" );
					cmd2.AddParameter( "@Units", tHVal.Units );
					cmd2.AddParameter( "@ParameterData", tHVal.ParameterData );
					cmd2.AddParameter( "@Data", Converter.StringToBytes( (string)tHVal.Value ) );
					cmd2.AddParameter( "@Event", this.measurementID );

					if ( dbConn.Execute( cmd2, trans ) != 1 )
					{
						trans.Rollback();
						return false;
					}
				}

				trans.Commit();

				return true;
			}
			catch ( Exception )
			{
				if ( trans != null )
				{
					// Rollback changes.
					// Use try-catch to make sure the correct exception gets thrown.
					try
					{
						trans.Rollback();
					}
					catch ( Exception )
					{
					}
				}

				throw;
			}
			finally
			{
				// Only a connection this method opened is closed and disposed; the transaction is
				// disposed in every case where one was begun.
				if ( dbConn != null && !alreadyOpen )
				{
					dbConn.Close();
					DBConnection.Dispose( dbConn );
				}
				if ( trans != null )
				{
					trans.Dispose();
				}
			}
		}

		/// <summary>
		/// Runs the batch store with isAP false and discards the returned IDs.
		/// </summary>
		public static void Store( DBConnection connection, IList<Measurement> measurements, Core core )
		{
			Store( connection, measurements, core, false );
		}

		/// <summary>
		/// Returns one entry per measurement, in order: the new ID, or 0 for a measurement skipped
		/// as a duplicate. An empty list gives null. The connection is opened here and closed in
		/// finally, and each item is stored with alreadyOpen true so it stays open across the
		/// batch.
		/// </summary>
		public static int[] Store( DBConnection connection, IList<Measurement> measurements, Core core, bool isAP )
		{
			if ( measurements.Count <= 0 )
			{
				return null;
			}

			try
			{
				connection.Open();
				core.InvokeStorageStatusChanged( Language.CheckingForDuplicates, -1 );

				// Check whether measurement is a dosebadge
				bool isDoseBadge = false;
				bool hasStart = false;
				bool hasEnd = false;
				bool hasClass = false;
				bool hasInstrument = false;
				bool hasMeasurement = false;
				// Only the first measurement's column names are scanned, and the flags from it set
				// the key shape and table for the whole batch. A Type of "doseBadge" stops the
				// scan and turns duplicate checking off.
				foreach ( MeasurementValue mv in measurements[0].mValues )
				{
					if ( mv.Name == "StartTime" )
					{
						hasStart = true;
					}
					else if ( mv.Name == "EndTime" )
					{
						hasEnd = true;
					}
					else if ( mv.Name == "Class" )
					{
						hasClass = true;
					}
					else if ( mv.Name == "Instrument" )
					{
						hasInstrument = true;
					}
					else if ( mv.Name == "Measurement" )
					{
						hasMeasurement = true;
					}
					else if ( mv.Name == "Type" && (string)mv.Value == "doseBadge" )
					{
						isDoseBadge = true;
						break;
					}
				}

				string tableName = measurements[0].TableName;

				List<String> existing = new List<String>();

				if ( !isDoseBadge )
				{
					// min starts at now and max at DateTime.MinValue, so each time seen widens the
					// range; times 09:00 and 11:00 give @Start 09:00 and @End 11:00. With no
					// matching time values the range runs from now to MinValue.
					DateTime min = DateTime.Now, max = new DateTime();

					// Find range of dates for measurements
					foreach ( Measurement m in measurements )
					{
						foreach ( MeasurementValue mv in m.mValues )
						{
							if ( hasEnd )
							{
								// With EndTime present, min comes from StartTime values and max
								// from EndTime values.
								if ( mv.Name == "StartTime" && (DateTime)mv.Value < min )
								{
									min = (DateTime)mv.Value;
								}
								else if ( mv.Name == "EndTime" && (DateTime)mv.Value > max )
								{
									max = (DateTime)mv.Value;
								}
							}
							else
							{
								// Without EndTime both ends come from one column: StartTime if
								// present, else Time.
								string timeStr = "Time";

								if ( hasStart )
								{
									timeStr = "StartTime";
								}

								if ( mv.Name == timeStr && (DateTime)mv.Value < min )
								{
									min = (DateTime)mv.Value;
								}
								if ( mv.Name == timeStr && (DateTime)mv.Value > max )
								{
									max = (DateTime)mv.Value;
								}
							}
						}
					}

					string selectFields, timeSQL;

					// A row overlapping the range at either end counts. The selected columns must
					// match, in name and order, what MeasurementExists appends, or the keys never
					// compare equal.
					if ( hasStart & hasEnd )
					{
						selectFields = "StartTime,EndTime";
						timeSQL = "(StartTime BETWEEN @Start AND @End OR EndTime BETWEEN @Start AND @End)";
					}
					else if ( hasStart )
					{
						selectFields = "StartTime";
						timeSQL = "StartTime BETWEEN @Start AND @End";
					}
					else
					{
						selectFields = "[Time]";
						timeSQL = "[Time] BETWEEN @Start AND @End";
					}

					if ( hasClass )
					{
						selectFields += ",Class";
					}

					// Instrument goes first in the select list, matching MeasurementExists, which
					// appends it before the times.
					if ( hasInstrument || measurements[0].InstrumentID != -1 )
					{
						selectFields = "Instrument," + selectFields;
					}

					// HACK to maintain use in DirectChart with DirectDatabase
					if ( !isAP && measurements[0].InstrumentID != -1 )
					{
						// Outside AP mode, with an instrument set, the search is narrowed to that
						// instrument's rows.
						timeSQL = "Instrument = @InstrumentID AND " + timeSQL;
					}

					if ( isAP && tableName == "TimeHistory" )
					{
						selectFields += ",Name";
					}

					if ( isAP && hasMeasurement )
					{
						selectFields += ",Measurement";
					}

					// Check for duplicates and don't store duplicate measurements.

					DBCommand checkCmd = new DBCommand();
					checkCmd.CommandText = "SELECT " + selectFields + " FROM " + tableName +
						" WHERE " + timeSQL;
					checkCmd.AddParameter( "@Start", min );
					checkCmd.AddParameter( "@End", max );

					// HACK to maintain use in DirectChart with DirectDatabase
					if ( !isAP && measurements[0].InstrumentID != -1 )
					{
						checkCmd.AddParameter( "@InstrumentID", measurements[0].InstrumentID );
					}

					// Get all the existing dictionary measurements measurements.
					using ( DBReader reader = connection.ExecuteReader( checkCmd ) )
					{
						while ( reader.Read() )
						{
							StringBuilder existingID = new StringBuilder();

							// Each row becomes column name followed by text value, such as
							// "Instrument3StartTime" plus the time text. This must equal the key
							// from MeasurementExists, so the reader's GetString and
							// DateTime.ToString must produce the same text.
							for ( int x = 0; x < reader.ColumnCount; x++ )
							{
								existingID.Append( reader.GetName( x ) );
								existingID.Append( reader.GetString( x ) );
							}

							existing.Add( existingID.ToString() );
						}
					}
				}

				// Store the measurement, check for duplicates if there are time concerns.
				DateTime lastIndex = new DateTime();
				int i = 0;

				String measurementString = tableName;

				// The "Measurement" table is shown under the localised name for "Environment" in
				// the progress title.
				if ( tableName == "Measurement" )
				{
					measurementString = "Environment";
				}

				string title = String.Format( Language.StoringMeasurements, measurements.Count.ToString() + " " + StringManager.GetString( measurementString ) );

				List<int> ids = new List<int>( measurements.Count );

				foreach ( Measurement m in measurements )
				{
					// Percent complete before storing item i; item 5 of 20 reports 25.
					core.InvokeStorageStatusChanged( title, (int)( (float)i / (float)measurements.Count * 100.0f ) );

					// Dose badges are stored without a duplicate check.
					if ( isDoseBadge || !MeasurementExists( m, existing, isAP ) )
					{
						if ( isAP )
						{
							// AP mode uses QuickStore without a transaction. setMeasurementID true
							// makes it read back the identity, so MeasurementID is filled for ids.
							m.QuickStore( connection, true );
						}
						else
						{
							m.Store( connection, true );
						}

						ids.Add( m.MeasurementID );

						DateTime day = m.GetTime().Date;

						// The index is updated only when the day differs from the previously
						// stored item's day. Three items on one day followed by one on the next
						// give two calls.
						if ( lastIndex != day )
						{
							lastIndex = day;
							core.UpdateMeasurementIndex( m.InstrumentID, m.TableName, day );
						}
					}
					else
					{
						ids.Add( 0 );
					}

					i++;
				}

				core.InvokeStorageStatusChanged( "", 0 );

				return ids.ToArray();
			}
			finally
			{
				connection.Close();
			}
		}
        
		// Work out whether we're checking for duplicates based on 1 or 2 elements to a value/speeds up checking.
		private static bool MeasurementExists( Measurement item, List<String> existing, bool isAP )
		{
			// Builds the same name-plus-value key that the batch Store makes from each existing
			// row, then looks it up in existing.
			bool hasStart = false;
			bool hasEnd = false;
			bool hasClass = false;
			bool hasInstrument = false;
			bool hasMeasurement = false;

			foreach ( MeasurementValue mv in item.mValues )
			{
				if ( mv.Name == "StartTime" )
				{
					hasStart = true;
				}
				else if ( mv.Name == "EndTime" )
				{
					hasEnd = true;
				}
				else if ( mv.Name == "Class" )
				{
					hasClass = true;
				}
				else if ( mv.Name == "Instrument" )
				{
					hasInstrument = true;
				}
				else if ( mv.Name == "Measurement" )
				{
					hasMeasurement = true;
				}
			}

			StringBuilder id = new StringBuilder();

			// In AP mode the Instrument column value is used; otherwise the InstrumentID property
			// is used when it is set.
			if ( isAP && hasInstrument )
			{
				id.Append( "Instrument" );
				id.Append( item.GetMeasurementValue( "Instrument" ) );
			}
			else if ( item.instrumentID != -1 )
			{
				id.Append( "Instrument" );
				id.Append( item.InstrumentID );
			}

			if ( hasStart )
			{
				id.Append( "StartTime" );
				// FindIndex returns the first StartTime; DateTime.ToString formats with the
				// current culture.
				id.Append( ( (DateTime)item.mValues[item.mValues.FindIndex( PredStartTime )].Value ).ToString() );

				if ( hasEnd )
				{
					id.Append( "EndTime" );
					id.Append( ( (DateTime)item.mValues[item.mValues.FindIndex( PredEndTime )].Value ).ToString() );
				}
			}
			else
			{
				id.Append( "Time" );
				// Without StartTime a Time value must exist; otherwise FindIndex gives -1 and the
				// indexer throws ArgumentOutOfRangeException.
				id.Append( ( (DateTime)item.mValues[item.mValues.FindIndex( PredTime )].Value ).ToString() );
			}

			if ( hasClass )
			{
				id.Append( "Class" );
				id.Append( item.mValues[item.mValues.FindIndex( PredClass )].Value );
			}

			if ( isAP && item.tableName == "TimeHistory" )
			{
				id.Append( "Name" );
				id.Append( item.GetMeasurementValue( "Name" ) );
			}

			if ( isAP && hasMeasurement )
			{
				id.Append( "Measurement" );
				id.Append( item.GetMeasurementValue( "Measurement" ) );
			}

			// Exact ordinal string match, scanning the whole list on each call.
			return existing.Contains( id.ToString() );
		}

		private static bool PredTime( MeasurementValue mv )
		{
			return mv.Name == "Time";
		}

		private static bool PredStartTime( MeasurementValue mv )
		{
			return mv.Name == "StartTime";
		}

		private static bool PredEndTime( MeasurementValue mv )
		{
			return mv.Name == "EndTime";
		}

		private static bool PredClass( MeasurementValue mv )
		{
			return mv.Name == "Class";
		}

		/// <summary>
		/// Inserts without a transaction and without opening or closing the connection. The
		/// identity is read when there are child values or setMeasurementID is true, since the
		/// children need it as their Measurement key. Unlike Store, TimeHistorySegment is not
		/// handled separately, and a false return can leave earlier rows written.
		/// </summary>
		public bool QuickStore( DBConnection dbConn, bool setMeasurementID )
		{
			if ( this.TableName.Length == 0 )
			{
				throw new ArgumentException( "TableName not set" );
			}

			DBCommand cmd = new DBCommand();

			string fields = "";
			string values = "";

			foreach ( MeasurementValue mv in this.mValues )
			{
				fields += ( mv.Name + "," );
				values += ( "@" + mv.Name + "," );
			}

			if ( this.parameterData != null && this.parameterData.Length > 0 )
			{
				fields += "ParameterData,";
				values += "@ParameterData,";
			}

			if ( this.InstrumentID == -1 )
			{
				// Remove drops the trailing comma when there is no Instrument column to follow it.
				cmd.CommandText = "INSERT INTO " + this.TableName + " (" + fields.Remove( fields.Length - 1, 1 ) + ")";
				cmd.CommandText += ( " VALUES (" + values.Remove( values.Length - 1, 1 ) + ")" );
			}
			else
			{
				cmd.CommandText = "INSERT INTO " + this.TableName + " (" + fields + " Instrument)";
				cmd.CommandText += ( " VALUES (" + values + " @InstrumentID)" );
				cmd.AddParameter( "@InstrumentID", this.InstrumentID );
			}

			foreach ( MeasurementValue mv in this.mValues )
			{
				cmd.AddParameter( "@" + mv.Name, mv.Value );
			}

			cmd.AddParameter( "@ParameterData", this.ParameterData );

			if ( dbConn.Execute( cmd ) != 1 )
			{
				return false;
			}

			// The identity is read when either condition holds; the non-short-circuit | evaluates
			// both sides.
			if ( this.values.Count > 0 | setMeasurementID )
			{
				DBCommand getIdentity = new DBCommand( "SELECT @@IDENTITY" );
				DBReader reader = dbConn.ExecuteReader( getIdentity );
				reader.Read();
				this.measurementID = reader.GetInt( 0 );
				reader.Close();

				foreach ( AcousticValue av in this.values )
				{
					DBCommand cmd1 = new DBCommand();
					cmd1.CommandText = "INSERT INTO " + this.TableName +
						"Value (Name, Value, Units, ParameterData, Measurement) VALUES (@Name, @Value, @Units, @ParameterData, @Measurement)";
					cmd1.AddParameter( "@Name", av.Name );

					// Support algin.avl files.
					if ( Single.IsNaN( ValueHelper.ToSingle( av ) ) )
					{
						cmd1.AddParameter( "@Value", av.Value );
					}
					else
					{
						cmd1.AddParameter( "@Value", ValueHelper.ToSingle( av ).ToString( Converter.INTERNAL_CULTURE ) );
					}

					cmd1.AddParameter( "@Units", av.Units );
					cmd1.AddParameter( "@ParameterData", av.ParameterData );
					cmd1.AddParameter( "@Measurement", this.measurementID );

					if ( dbConn.Execute( cmd1 ) != 1 )
					{
						return false;
					}
				}
			}

			return true;
		}

		public bool QuickStore( DBConnection dbConn )
		{
			return this.QuickStore( dbConn, false );
		}

		public bool Load( DBConnection db )
		{
			return false;
		}

		/// <summary>
		/// Sets MeasurementID to id, updates the row whose ID matches, then updates each child
		/// value by Measurement and Name. Returns false when any statement affects a row count
		/// other than one, such as a child value with no stored row. There is no transaction, so
		/// earlier updates stay.
		/// </summary>
		public bool Update( int id, DBConnection dbConnection )
		{
			if ( this.TableName.Length == 0 )
			{
				throw new ArgumentException( "TableName not set" );
			}

			this.measurementID = id;

			DBCommand cmd = new DBCommand();

			string fields = "";

			foreach ( MeasurementValue mv in this.mValues )
			{
				fields += ( mv.Name + "=@" + mv.Name + "," );
			}

			if ( this.parameterData != null && this.parameterData.Length > 0 )
			{
				fields += "ParameterData=@ParameterData,";
			}

			// Columns Time and Leq give "UPDATE T SET Time=@Time,Leq=@Leq WHERE ID=@Measurement".
			cmd.CommandText = "UPDATE " + this.TableName + " SET " + fields.Remove( fields.Length - 1, 1 ) + " WHERE ID=@Measurement";

			foreach ( MeasurementValue mv in this.mValues )
			{
				cmd.AddParameter( "@" + mv.Name, mv.Value );
			}

			cmd.AddParameter( "@ParameterData", this.ParameterData );
			cmd.AddParameter( "@Measurement", this.measurementID );

			if ( dbConnection.Execute( cmd ) != 1 )
			{
				return false;
			}

			if ( this.values.Count > 0 )
			{
				foreach ( AcousticValue av in this.values )
				{
					DBCommand cmd1 = new DBCommand();
					cmd1.CommandText = "UPDATE " + this.TableName +
						"Value SET Value=@Value, Units=@Units, ParameterData=@ParameterData WHERE Measurement=@Measurement AND Name=@Name";
					cmd1.AddParameter( "@Name", av.Name );
					cmd1.AddParameter( "@Value", av.Value );
					cmd1.AddParameter( "@Units", av.Units );
					cmd1.AddParameter( "@ParameterData", av.ParameterData );
					cmd1.AddParameter( "@Measurement", this.measurementID );

					if ( dbConnection.Execute( cmd1 ) != 1 )
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Returns the first Time, StartTime or Date value that holds a DateTime, in list order, or
		/// default(DateTime) when there is none. The batch Store uses its Date part for index
		/// updates.
		/// </summary>
		public DateTime GetTime()
		{
			DateTime time = new DateTime();

			foreach ( MeasurementValue mv in this.mValues )
			{
				if ( mv.Name == "Time" || mv.Name == "StartTime" || mv.Name == "Date" )
				{
					if ( mv.Value is DateTime )
					{
						time = (DateTime)mv.Value;
						break;
					}
				}
			}

			return time;
		}
	}


	/// <summary>
	/// A structure to hold measurement values.
	/// </summary>
	public class MeasurementValue
	{
		#region Variables

		private string name;
		private object value;

		#endregion



		/// <summary>
		/// Creates a value holding only a name, with its value null.
		/// </summary>
		public MeasurementValue( string name )
		{
			this.name = name;
			this.value = null;
		}

		public MeasurementValue( string name, object value )
		{
			this.name = name;
			this.value = value;
		}



		#region Property Accessors

		internal string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		internal object Value
		{
			get
			{
				return this.value;
			}
			set
			{
				this.value = value;
			}
		}

		#endregion

		public override bool Equals( object obj )
		{
			if ( obj == null || !( obj is MeasurementValue ) )
			{
				return false;
			}

			MeasurementValue m = (MeasurementValue)obj;

			return ( this.name == m.name && this.value == m.value );
		}

		public override int GetHashCode()
		{
			return this.name.GetHashCode() ^ this.value.GetHashCode();
		}

		public static bool operator ==( MeasurementValue mv1, MeasurementValue mv2 )
		{
			return mv1.Equals( mv2 );
		}

		public static bool operator !=( MeasurementValue mv1, MeasurementValue mv2 )
		{
			return !mv1.Equals( mv2 );
		}

		#region ToString

		public override string ToString()
		{
			// Name "Leq" with value 65.2 gives "Leq: 65.2"; a null value gives "Leq: ".
			string result = Name + @": " + Value;

			Contract.Ensures( result != null );

			return result;
		}

		#endregion
	}
}
