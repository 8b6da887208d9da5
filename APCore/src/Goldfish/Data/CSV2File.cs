/*
 * Imports Person, Place or Project records from a delimited text file into the database through a
 * column-mapping dialog. SetupImport must run first: it stores the file name, connection and
 * record type that the other methods read. DoImport then uses that type to pick a list of target
 * headings, a recogniser that preselects a heading for each file column from its header text, and
 * a row importer. It hands all three to the ImportColumns dialog on a thread-pool thread. The row
 * importers read the file line by line, build one Measurement per data row from the chosen
 * column-to-heading map, and load Picture cells as file bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanleLia.Data.ImportExport;
using LanleLia.Squid.Database;
using LanleLia.Squid.Data;
using Gui=LanleLia.Squid.GUI;
using LanleLia.Squid.Languages;
using System.Windows.Forms;
using Threading = System.Threading;

namespace LanleLia.Goldfish.Data
{
    public class CSV2File : IDataImport
    {
        /// <summary>
        /// Set by SetupImport and read later by DoImport and the row importers; a value stays in
        /// place until a later SetupImport call supplies a new one of the right type.
        /// </summary>
        private string filename;
        private DBConnection connection;
        /// <summary>
        /// Picks the record kind in DoImport; only "Person", "Place" and "Project" lead to a
        /// dialog, and the comparison is case-sensitive.
        /// </summary>
        private String type;

        public CSV2File()
		{
		}

        /// <summary>
        /// Progress, Status, Complete and CmdLineImportMaxArguments all throw
        /// NotSupportedException, so callers of this importer must not read them.
        /// </summary>
        public int Progress { get { throw new System.NotSupportedException(); } }
        public string Status { get { throw new System.NotSupportedException(); } }

        public string Name
        {
            get { return "Comma Seperated Text (CSV)"; }
        }
        public string FileExtension
        {
            get { return "csv"; }
        }
        /// <summary>
        /// These are the keys SetupImport reads from its dictionary, and each needs a value of the
        /// type that method checks for.
        /// </summary>
        public string[] ImportProperties
        {
            get { return new string[] { "FileName", "Database", "Type" }; }
        }
        public bool Complete
        {
            get { throw new System.NotSupportedException(); }
        }

        public int CmdLineImportMaxArguments
        {
            get { throw new System.NotSupportedException(); }
        }

        
        /// <summary>
        /// Each property whose value has the expected type is copied into its field; a value of
        /// another type, or null, is ignored and leaves the earlier field value in place. A caught
        /// FormatException or OverflowException also falls through to the ArgumentNullException at
        /// the end.
        /// </summary>
        public void SetupImport(System.Collections.IDictionary properties)
        {
            try
            {
                if (properties["FileName"] is string)
                {
                    filename = (string)properties["FileName"];
                }
                if (properties["Database"] is DBConnection)
                {
                    connection = (DBConnection)properties["Database"];
                }
                if (properties["Type"] is string)
                {
                    type = (string)properties["Type"];
                }
                // This return is the only way out without an exception: a call that supplies
                // FileName and Database but no Type throws, unless an earlier call already set
                // Type.
                if (filename != null && connection != null && type != null)
                {
                    return;
                }
            }
            catch (System.FormatException)
            {
            }
            catch (System.OverflowException)
            {
            }
            throw new System.ArgumentNullException("required parameter not set");
        }



        public void DoImport(System.Action callback)
		{
            // The work is queued on the thread pool so the caller returns at once; the callback
            // runs only after the dialog closes, and not at all for an unknown type.
            Threading.ThreadPool.QueueUserWorkItem(a =>
                {
                    String[] headings;
                    Gui.ImportColumns.ColumnRecogniser recogniser;
                    Gui.ImportColumns.Importer import;
                    if (type == "Person") {
                        // Index 0 of each headings array is Language.Skip, and the SelectedIndex
                        // values set by the recognisers follow these positions, e.g. 3 selects
                        // "LastName" here.
                        headings = new String[] { Language.Skip, "Identifier", "FirstNames", "LastName", "Department", "Notes", "Picture" };
                        recogniser = RecogniseColumnsPerson;
                        import = ImportPerson;
                    }
                    else if (type == "Place") {
                        headings = new String[] { Language.Skip, "Name", "Building", "Site", "Notes", "Picture" };
                        recogniser = RecogniseColumnsPlace;
                        import = ImportPlace;
                    }
                    else if (type == "Project") {
                        headings = new String[] { Language.Skip, "Name", "Notes", "Picture" };
                        recogniser = RecogniseColumnsProject;
                        import = ImportProject;
    		        }
                    else {
                        return;
                    }
                    // ShowDialog blocks this pool thread until the dialog closes, which is why the
                    // callback is invoked after it.
                    new Gui.ImportColumns(filename, headings, connection, recogniser, import).ShowDialog();
                    callback.Invoke();
                });
        }



        #region Import: Person

        /// <summary>
        /// Row 0 of the panel holds each column's heading ComboBox and row 1 a ListBox whose first
        /// item is read as the header text. That text is uppercased, so matching ignores case, and
        /// the tests run in order with the first substring hit winning.
        /// </summary>
        private void RecogniseColumnsPerson(TableLayoutPanel pnlData)
		{
		    //recognise the columns
			for(int i = 0; i < pnlData.ColumnCount; i++)
			{
				ComboBox cboMeasurementType = (ComboBox)pnlData.GetControlFromPosition(i, 0);
				string value = ((ListBox)pnlData.GetControlFromPosition(i, 1)).Items[0].ToString().ToUpper();

				// The LASTNAME/SURNAME test must precede the NAME test, because a header
				// "LastName" contains "NAME" and would otherwise map to FirstNames (2); a header
				// such as "PersonID" matches "ID" and maps to Identifier (1).
				if(value.IndexOf("IDENTIFIER")>=0 || value.IndexOf("ID")>=0 || value.IndexOf("NUMBER")>=0)
					cboMeasurementType.SelectedIndex = 1;
				else if(value.IndexOf("LASTNAME")>=0 || value.IndexOf("SURNAME")>=0)
					cboMeasurementType.SelectedIndex = 3;
				else if(value.IndexOf("FIRSTNAMES")>=0 || value.IndexOf("FIRSTNAME")>=0 || value.IndexOf("NAME")>=0)
					cboMeasurementType.SelectedIndex = 2;
				else if(value.IndexOf("DEPARTMENT")>=0 || value.IndexOf("JOB")>=0)
					cboMeasurementType.SelectedIndex = 4;
				else if(value.IndexOf("NOTES")>=0 || value.IndexOf("DESCRIPTION")>=0)
					cboMeasurementType.SelectedIndex = 5;
                else if (value.IndexOf("PICTURE") >= 0 || value.IndexOf("IMAGE") >= 0 || value.IndexOf("PHOTO") >= 0)
                    cboMeasurementType.SelectedIndex = 6;
				else
					cboMeasurementType.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// When skip is true the first line is treated as a header and dropped. Every other line
		/// becomes one Person Measurement whose values are keyed by the heading names in columns,
		/// which maps file column index to heading. A missing file yields an empty array.
		/// </summary>
		private bool ImportPerson(Dictionary<int, string> columns, out Measurement[] people, bool skip, char separator)
		{
		    List<Measurement> measurements = new List<Measurement>();
			bool failure = false;
						
			
			if(File.Exists(filename))
			{
				StreamReader file = File.OpenText(filename);
				
				while(!file.EndOfStream)
				{
					// Fields are split on the separator character alone; surrounding quotes and
					// whitespace are removed per field afterwards by Trim.
					string[] row = file.ReadLine().Split(separator);
					
                    // skip is a parameter copy, so clearing it drops just the first line read by
                    // this call.
                    if (skip == true)
						skip = false;
					else
					{
					    Measurement person = new Measurement();
						person.TableName = "Person";
						

						//0 = skip
						//1 = Identifier
						//2 = FirstNames
						//3 = LastName
						//4 = Department
						//5 = Notes
						//6 = Picture
						
						for(int i = 0; i < row.Length; i++)
						{
							// Columns without an entry in the map add nothing, and a short row
							// leaves later headings unset: with map {0:"Identifier", 2:"LastName"}
							// the row "7,x" gives only Identifier "7".
							if(columns.ContainsKey(i)==true)
							{
								string key = columns[i];
                                string value = Trim(row[i]);

                                // A Picture cell is taken as a path and the file's bytes are
                                // stored if it exists; a missing file, or an IO, permission or
                                // path-format error, leaves the value out while the row is still
                                // added.
                                if (key == "Picture")
                                {
                                    try
                                    {
                                        if (File.Exists(value))
                                        {
                                            byte[] pictureData = File.ReadAllBytes(value);
                                            person.AddMeasurementValue(key, pictureData);
                                        }
                                    }
                                    catch (IOException)
                                    {
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        //file permissions again?
                                    }
                                    catch (ArgumentException)
                                    {
                                        //invalid filename?
                                    }                                 
                                }
                                else
                                    person.AddMeasurementValue(key, value);
                            }
						}
						// The row is added even when no mapped column produced a value.
						measurements.Add(person);
					}
				}
				file.Close();
				file.Dispose();
			}
			
			people = measurements.ToArray();
			return failure;
		}
        #endregion

        #region Import: Place

        /// <summary>
        /// Uses the same matching scheme as the Person recogniser but with Place headings; NAME is
        /// tested first, so a header "BuildingName" maps to Name (1), not Building (2).
        /// </summary>
        private void RecogniseColumnsPlace(TableLayoutPanel pnlData)
		{		    
		    //recognise the columns
			for(int i = 0; i < pnlData.ColumnCount; i++)
			{
				ComboBox cboMeasurementType = (ComboBox)pnlData.GetControlFromPosition(i, 0);
				string value = ((ListBox)pnlData.GetControlFromPosition(i, 1)).Items[0].ToString().ToUpper();
				
				if(value.IndexOf("NAME")>=0 || value.IndexOf("PLACE")>=0)
					cboMeasurementType.SelectedIndex = 1;
				else if(value.IndexOf("BUILDING")>=0 || value.IndexOf("DEPARTMENT")>=0)
					cboMeasurementType.SelectedIndex = 2;
				else if(value.IndexOf("SITE")>=0 || value.IndexOf("LOCATION")>=0)
					cboMeasurementType.SelectedIndex = 3;
				else if(value.IndexOf("NOTES")>=0 || value.IndexOf("DESCRIPTION")>=0)
					cboMeasurementType.SelectedIndex = 4;
                else if (value.IndexOf("PICTURE") >= 0 || value.IndexOf("IMAGE") >= 0 || value.IndexOf("PHOTO") >= 0)
                    cboMeasurementType.SelectedIndex = 5;
                else
                    cboMeasurementType.SelectedIndex = 0;
			}
		}
		
		/// <summary>
		/// Reads the file and handles Picture cells exactly as ImportPerson does, but produces
		/// Measurements with TableName "Place".
		/// </summary>
		private bool ImportPlace(Dictionary<int, string> columns, out Measurement[] places, bool skip, char separator)
		{
		    List<Measurement> measurements = new List<Measurement>();
			bool failure = false;
						
			
			if(File.Exists(filename)==true)
			{
				StreamReader file = File.OpenText(filename);
				
				while(file.EndOfStream==false)
				{
					string[] row = file.ReadLine().Split(separator);
					
					if(skip==true)
						skip = false;
					else
					{
					    Measurement place = new Measurement();
						place.TableName = "Place";
						
						//0 = skip
						//1 = Name
						//2 = Building
						//3 = Site
						//4 = Notes
                        //5 = picture
						
						for(int i = 0; i < row.Length; i++)
						{
							if(columns.ContainsKey(i)==true)
							{
								string key = columns[i];
								string value = Trim(row[i]);

                                if (key == "Picture")
                                {
                                    try
                                    {
                                        if (File.Exists(value))
                                        {
                                            byte[] pictureData = File.ReadAllBytes(value);
                                            place.AddMeasurementValue(key, pictureData);
                                        }
                                    }
                                    catch (IOException)
                                    {
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        //file permissions again?
                                    }
                                    catch (ArgumentException)
                                    {
                                        //invalid filename?
                                    }
                                }
                                else
								    place.AddMeasurementValue(key, value);
							}
						}
						measurements.Add(place);
					}
				}
				file.Close();
				file.Dispose();
			}
			
			places = measurements.ToArray();
			return failure;
		}
        #endregion

        #region Import: Project

        /// <summary>
        /// Project headers containing NAME or TITLE map to Name (1), and any header with none of
        /// the listed words maps to skip (0).
        /// </summary>
        private void RecogniseColumnsProject(TableLayoutPanel pnlData)
		{		    
		    //recognise the columns
			for(int i = 0; i < pnlData.ColumnCount; i++)
			{
				ComboBox cboMeasurementType = (ComboBox)pnlData.GetControlFromPosition(i, 0);
				string value = ((ListBox)pnlData.GetControlFromPosition(i, 1)).Items[0].ToString().ToUpper();
				
				if(value.IndexOf("NAME")>=0 || value.IndexOf("TITLE")>=0)
					cboMeasurementType.SelectedIndex = 1;
				else if(value.IndexOf("NOTES")>=0 || value.IndexOf("DESCRIPTION")>=0)
					cboMeasurementType.SelectedIndex = 2;
                else if (value.IndexOf("PICTURE") >= 0 || value.IndexOf("IMAGE") >= 0 || value.IndexOf("PHOTO") >= 0)
                    cboMeasurementType.SelectedIndex = 3;
                else
                    cboMeasurementType.SelectedIndex = 0;
			}
		}
		
		/// <summary>
		/// Reads the file and handles Picture cells exactly as ImportPerson does, but produces
		/// Measurements with TableName "Project".
		/// </summary>
		private bool ImportProject(Dictionary<int, string> columns, out Measurement[] projects, bool skip, char separator)
		{
		    List<Measurement> measurements = new List<Measurement>();
			bool failure = false;
						
			
			if(File.Exists(filename))
			{
				StreamReader file = File.OpenText(filename);
				
				while(file.EndOfStream==false)
				{
					string[] row = file.ReadLine().Split(separator);
					
					if(skip==true)
						skip = false;
					else
					{
					    Measurement project = new Measurement();
						project.TableName = "Project";
						
						//0 = skip
						//1 = Name
						//2 = Notes
                        //3 = picture
						
						for(int i = 0; i < row.Length; i++)
						{
							if(columns.ContainsKey(i)==true)
							{
								string key = columns[i];
                                string value = Trim(row[i]);

                                if (key == "Picture")
                                {
                                    try
                                    {
                                        if (File.Exists(value))
                                        {
                                            byte[] pictureData = File.ReadAllBytes(value);
                                            project.AddMeasurementValue(key, pictureData);
                                        }
                                    }
                                    catch (IOException)
                                    {
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        //file permissions again?
                                    }
                                    catch (ArgumentException)
                                    {
                                        //invalid filename?
                                    }
                                }
                                else
                                    project.AddMeasurementValue(key, value);
							}
						}
						measurements.Add(project);
					}
				}
				file.Close();
				file.Dispose();
			}

			projects = measurements.ToArray();
			return failure;
		}
        #endregion

	    /// <summary>
	    /// Quote characters of either kind are stripped from both ends first, then whitespace. A
	    /// cell holding " Smith " inside double quotes therefore becomes Smith, while 'O'Neil'
	    /// becomes O'Neil because only the outer quotes go.
	    /// </summary>
	    private string Trim(string value)
	    {
            return value.Trim('"', '\'').Trim();
	    }



        /// <summary>
        /// The IDataImport form: the same import as DoImport(Action).
        /// </summary>
        public void DoImport(LanleLia.Data.ImportExport.ImportExportCallback callback)
        {
            // Wrapping the callback in an Action means it runs on the pool thread once the dialog
            // closes, just as in DoImport(Action).
            DoImport(new Action(callback));
        }
    }
}
