/*
 * Imports measurement rows from a downloaded file in two steps. An external converter first writes
 * XML, which is then deserialized into DATAPACKET rows. Each row becomes a measurement with
 * optional calibration, cursor-marker and time-history records. SetupImport must supply the core
 * and file name before DoImport runs the convert-then-import sequence on a thread-pool thread and
 * then invokes the callback. Import either stores everything in the core's main database, linking
 * time histories to the new measurement ids, or returns it all as one list linked by sequence
 * numbers. In both modes calibrations are de-duplicated by time and stored first, because
 * measurements then look them up by time and instrument.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using MathNet.Numerics.Random;
using MathNet.Numerics.Distributions;
using LanleLia.Extra;
using LanleLia.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;

using System.Xml.Serialization;
using LanleLia.ErrorReporter;
using LanleLia.Goldfish.Extra;
using LanleLia.Betta.Data.Calculation;

namespace LanleLia.Goldfish.Data.ImportExport
{
	public class DBLink
	{
		private const string LOGGER_CATEGORY_ERROR = "Error.DBLink";

		/// <summary>
		/// Built from the local application data folder plus two fixed subfolders, and it ends in a
		/// separator, so DoImport can append a bare file name to it.
		/// </summary>
		public static readonly string CACHE_PATH = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + 
			Path.DirectorySeparatorChar + "Contoso Acoustics" + 
			Path.DirectorySeparatorChar + "doseBadge" + Path.DirectorySeparatorChar;	

		#region DataImport

		private GoldfishCore core;
		private string fileName;
		
		public DBLink()
		{
		}

		/// <summary>
		/// Reading this getter always throws NotSupportedException, as does Status; completion is
		/// signalled only through the callback passed to DoImport.
		/// </summary>
		public int Progress {
			get { 
				throw new NotSupportedException();
			}
		}
		public string Status {
			get {
				throw new NotSupportedException();
			}
		}
		
		public string Name {
			get {
				return "dBLink3";	
			}
		}
		public string FileExtension {
			get {
				return "crdbm";	
			}
		}
		/// <summary>
		/// Lists the dictionary keys that SetupImport reads.
		/// </summary>
		public string[] ImportProperties {
			get {
				return new string[] {"Core", "FileName"};
			}
		}
		
		/// <summary>
		/// Must run before DoImport, which uses the two fields set here. The values are cast
		/// directly, so a key holding a value of another type throws InvalidCastException.
		/// </summary>
		public void SetupImport(IDictionary properties) 
		{
			core = (GoldfishCore) properties["Core"];
			fileName = (string) properties["FileName"];
		}
		/// <summary>
		/// Returns at once and does the work on a thread-pool thread. The callback is invoked on
		/// that thread whether the conversion and import succeeded or threw, because the empty
		/// catch absorbs every exception.
		/// </summary>
		public void DoImport(Action callback)
		{			
			ThreadPool.QueueUserWorkItem((a) => 
         		{
				try {
					string convertedFile = CACHE_PATH + "converted.xml";
					Directory.CreateDirectory(CACHE_PATH);
					// Removing the previous output first means a converter that writes nothing
					// leaves no file, and Import then fails with an IOException rather than
					// reading old data. File.Delete does not throw when the file is absent.
					File.Delete(convertedFile);
					Convert(fileName, convertedFile);
					// storeNow is true, so rows go straight into the main database and the null
					// return value is not needed.
					Import(core, convertedFile, true);
				} catch (Exception ) {				
             			}
				callback.Invoke();
			});
		}
		

		/// <summary>
		/// Parses a settings string split on colons and spaces: index 0 is criterion level, 1
		/// criterion time, 2 threshold, 5 exchange rate (up to its bracket) and 6 time weighting
		/// (brackets stripped). Any format or argument error falls back to ISO_LAEQ.
		/// </summary>
		private static Integrator GetIntegratorObject(string settings)
		{					
			try {
				// Fields are overwritten from the settings string one at a time. An exchange-rate
				// token other than the three Q forms leaves whatever exchange rate the constructor
				// set.
				Integrator integrator = new Integrator(Integrator.ISO_LAEQ);

				string[] parts = settings.Split(new[] {':',' '}, StringSplitOptions.RemoveEmptyEntries);
				integrator.criterionLevel = float.Parse(parts[0], Converter.INTERNAL_CULTURE);
				integrator.criterionTime = int.Parse(parts[1], Converter.INTERNAL_CULTURE);
				integrator.threshold = float.Parse(parts[2], Converter.INTERNAL_CULTURE);
				
				// For parts[5] such as 'Q=5(x)', everything before the first bracket is kept,
				// giving 'Q=5'.
				string exch = parts[5].Split('(')[0];
					
				if (exch == "Q=3" || exch == "Q3")
					integrator.exchangeRate = ExchangeRate.Q3;
				else if (exch == "Q=4" || exch == "Q4")
					integrator.exchangeRate = ExchangeRate.Q4;
				else if (exch == "Q=5" || exch == "Q5")
					integrator.exchangeRate = ExchangeRate.Q5;

				// Enum.Parse matches the bracket-free token against TimeWeighting member names
				// case-sensitively; an unknown name throws ArgumentException, which leads to the
				// ISO_LAEQ fallback below.
				string twg = parts[6].Replace("(","").Replace(")","");
				integrator.timeWeighting = (TimeWeighting) Enum.Parse(typeof(TimeWeighting), twg);

				Integrator.CheckPredefinedIntegrators(integrator);

				return integrator;
			} catch (FormatException ) {
			} catch (ArgumentException ) {
			}
			// Reached only after a FormatException or ArgumentException; other exceptions, such as
			// an index error from too few parts, propagate to the caller.
			return Integrator.ISO_LAEQ;
		}
		/// <summary>
		/// Reads the XML at filename and builds one record set per row. InvalidOperationException,
		/// which includes XML deserialization errors, and IOException are logged and end the import
		/// with a null result.
		/// </summary>
		public static IList<Measurement> Import(GoldfishCore core, string filename, bool storeNow) 
		{
			XmlSerializer serializer = new XmlSerializer(typeof(DATAPACKET));
			int loadCount = 0;
			
			try {								
				StreamReader reader = new StreamReader(filename);
				DATAPACKET o = (DATAPACKET) serializer.Deserialize(reader);
			
				List<DoseBadgeDataHelper.DoseBadgeMeasurement> dbmlist = new List<DoseBadgeDataHelper.DoseBadgeMeasurement>();
				
				// Each row has its own try, so an ArgumentException or FormatException anywhere in
				// a row skips that whole row while the remaining rows still load.
				foreach (DATAPACKETROW row in o.ROWDATA) {
					try {
						//Extract Measurement data into local variables (or to be stored directly in a measurement object later)
						List<Measurement> timeHistoryList = new List<Measurement>();
						
						string badgeModel = "Model 22";
						string readerModel = "22-R";
						
						// Rows flagged is112AData switch both instrument model strings here, and
						// further down they replace both integrators with the fixed MSHA pair.
						if (row.is112AData == "TRUE") {
							badgeModel = "CR:112A";
							readerModel = "RC:112A";
						}
						
						loadCount++;
							
						DateTime measTime = DateTime.Parse(row.MeasTime, Converter.INTERNAL_CULTURE);
							
						// RunTime is read as hours:minutes:seconds. For example '02:30:15' gives 2
						// h 30 min 15 s, and EndTime is the start time plus that span.
						string[] rt = row.RunTime.Split(new[] {':'});
						int hrs = int.Parse(rt[0]);
						int mins = int.Parse(rt[1]);
						int secs = int.Parse(rt[2]);
						TimeSpan runTime = new TimeSpan(hrs, mins, secs);

						bool sameIntegration = false;

						DateTime endTime = measTime.Add(runTime);

						BasicMeasurement measurement = new BasicMeasurement
	                                                    {
	                                                            TableName = "Measurement"
	                                                    };
	                    measurement.AddMeasurementValue("Name", row.read_order.ToString());
	                    measurement.AddMeasurementValue("StartTime", measTime);
	                    measurement.AddMeasurementValue("EndTime", endTime);
	                    measurement.AddMeasurementValue("Type", "doseBadge");
	                    // The badge's last factory calibration is stored as the date one year
	                    // before BadgeRecal, with the time of day dropped; the calibration records
	                    // below reuse this value.
	                    DateTime lastCal = DateTime.Parse(row.BadgeRecal, Converter.INTERNAL_CULTURE);
	                    lastCal = lastCal.AddYears(-1);
				 		measurement.AddMeasurementValue("LastFactoryCal", lastCal.Date);
	                    measurement.AddMeasurementValue("Instrument", row.badge);
	                    measurement.AddMeasurementValue("Instrument2", row.reader);
	                    measurement.AddMeasurementValue("Notes", row.notes);
	                    measurement.AddMeasurementValue("LastUsed", DateTime.Now);
						// Flags are appended with semicolons, so a row with both overload and low
						// battery set ends up as 'NoOL;DLFinalised;Overload;LowBattery'.
						measurement.ParameterData = "NoOL;DLFinalised";
						if (row.overload == "TRUE")
	                        measurement.ParameterData += ";Overload";
	                    if (row.lowbatt == "TRUE")
	                        measurement.ParameterData += ";LowBattery";
						
						//Extract the integration data from the old doseBadge files...
						Integrator integrator = IntegratorHelper.FromdBLink(row.settings);
						Integrator integrator2 = IntegratorHelper.FromdBLink(row.settings2);
						
						// sameIntegration is decided from the helper's parses of the two settings
						// strings, before those parses are replaced below. When it is true, every
						// channel-2 value is left out.
						if (integrator == integrator2)
							sameIntegration = true;
						
						// The integrators used from here on come either from the fixed MSHA pair
						// or from GetIntegratorObject, which falls back to ISO_LAEQ on bad
						// settings.
						if (row.is112AData == "TRUE") {
							integrator = Integrator.MSHA_HC;
							integrator2 = Integrator.MSHA_PEL;
						} else {
							integrator = GetIntegratorObject(row.settings);
							integrator2 = GetIntegratorObject(row.settings2);
						}
						
						// peakName stays LCPeak unless the weighting is 'dB(L)'. It also names the
						// peak time history even when no peak value is added here.
						string peakName = "LCPeak";
						if (row.peak == "TRUE") {
							if (row.peakWtg == "dB(C)")
								peakName = "LCPeak";
							else if (row.peakWtg == "dB(L)")
								peakName = "LLinPeak";
							
							measurement.AddValue(new AcousticValue(peakName, row.peak_level, "dB"));
						}
						
						if (row.leqSpecified) {
							AcousticValue leq = new AcousticValue("LAeq", row.leq, "dB");
							// A level from an Lavg-type integrator is renamed Lavg1, so the stored
							// name follows the integrator rather than the row field.
							if (integrator.IsLavgIntegrator)
								leq.Name = "Lavg1";
		
							leq.ParameterData = integrator.ToDBParamData();							
							measurement.AddValue(leq);
						}
						if (row.lavgSpecified) {
							AcousticValue lavg1 = new AcousticValue("Lavg1", row.lavg, "dB");
							lavg1.ParameterData = integrator.ToDBParamData();
							measurement.AddValue(lavg1);
						}
						if (row.lepdSpecified) {
							measurement.AddValue(new AcousticValue("LEPd", row.lepd, "dB"));
						}
						if (row.twaSpecified) {
							measurement.AddValue(new AcousticValue("TWA1", row.twa, "dB"));
						}
						if (row.selSpecified) {
							measurement.AddValue(new AcousticValue("LAE", row.sel, "dB"));
						}
						if (row.expSpecified) {
							measurement.AddValue(new AcousticValue("Exposure1", row.exp, "Pa2h"));
						}
						// Dose arrives as a string and is stored unparsed; dose5 below feeds the
						// same Dose1 and EstDose1 names.
						if (row.dose != null && row.dose.Length > 0)
							measurement.AddValue(new AcousticValue("Dose1", row.dose, "%"));

						if (row.est_doseSpecified) {
							try {
								float dose = row.est_dose;
								// Estimates above 100000 are replaced by a projection: dose times
								// criterionTime divided by run seconds, rounded up. For example,
								// dose '50' with criterionTime 28800 and a 3-hour run (10800 s)
								// gives 133.33, which is stored as 134.
								if (dose > 100000) {
									dose = float.Parse(row.dose, Converter.INTERNAL_CULTURE) * integrator.criterionTime / (float) runTime.TotalSeconds;
									dose = (float) Math.Ceiling(dose);
								}
								
								measurement.AddValue(new AcousticValue("EstDose1", dose, "%"));
							} catch (FormatException) {						
							}
						} else if (row.dose != null && row.dose.Length > 0) {
							// Uses the same projection when no estimate was recorded. Unlike the
							// branch above, a dose string that fails to parse here reaches the row
							// handler, and the whole row is dropped. A zero run time gives an
							// infinite estimate, because the division is in float.
							float edose = float.Parse(row.dose, Converter.INTERNAL_CULTURE) * integrator.criterionTime / (float) runTime.TotalSeconds;
							edose = (float) Math.Ceiling(edose);
							measurement.AddValue(new AcousticValue("EstDose1", edose, "%"));						
						}

						if (row.dose5 != null && row.dose5.Length > 0)
							measurement.AddValue(new AcousticValue("Dose1", row.dose5, "%"));

						if (row.est_dose5Specified) {
							try {
								float dose = row.est_dose5;
								if (dose > 100000) {
									dose = float.Parse(row.dose5, Converter.INTERNAL_CULTURE) * integrator.criterionTime / (float) runTime.TotalSeconds;
									dose = (float) Math.Ceiling(dose);
								}

								measurement.AddValue(new AcousticValue("EstDose1", dose, "%"));
							} catch (FormatException) {						
							}
						} else if (row.dose5 != null && row.dose5.Length > 0) {
							float edose = float.Parse(row.dose5, Converter.INTERNAL_CULTURE) * integrator.criterionTime / (float) runTime.TotalSeconds;
							edose = (float) Math.Ceiling(edose);
							measurement.AddValue(new AcousticValue("EstDose1", edose, "%"));						
						}

						// Exposure uses the float row.exp directly, so the 100000 check and the
						// projection need no parsing.
						if (row.est_Exp1Specified) {
							float exp = row.est_Exp1;
							if (exp > 100000) {
								exp = row.exp * integrator.criterionTime / (float) runTime.TotalSeconds;
								exp = (float) Math.Ceiling(exp);
							}
							measurement.AddValue(new AcousticValue("EstExposure1", exp, "Pa2h"));
						} else if (row.expSpecified) {
							float expEst = row.exp * integrator.criterionTime / (float) runTime.TotalSeconds;
							expEst = (float) Math.Ceiling(expEst);
							measurement.AddValue(new AcousticValue("EstExposure1", expEst, "Pa2h"));
						}
						
						// Channel 2 mirrors channel 1 but projects with integrator2's criterion
						// time.
						if (!sameIntegration) {		
							if (row.leq2Specified) {
								AcousticValue leq2 = new AcousticValue("LAeq2", row.leq2, "dB");
								if (integrator2.IsLavgIntegrator)
									leq2.Name = "Lavg2";
								leq2.ParameterData = integrator2.ToDBParamData();
								measurement.AddValue(leq2);
							}
							if (row.lavg2Specified) {
								AcousticValue lavg2 = new AcousticValue("Lavg2", row.lavg2, "dB");
								lavg2.ParameterData = integrator2.ToDBParamData();
								measurement.AddValue(lavg2);
							}
							if (row.lepd2Specified) {
								measurement.AddValue(new AcousticValue("LEPd2", row.lepd2, "dB"));
							}
							if (row.twa2Specified) {
								measurement.AddValue(new AcousticValue("TWA2", row.twa2, "dB"));
							}
							if (row.sel2Specified) {
								measurement.AddValue(new AcousticValue("LAE2", row.sel2, "dB"));
							}
							if (row.exp2Specified) {
								measurement.AddValue(new AcousticValue("Exposure2", row.exp2, "Pa2h"));
							}
							if (row.dose2 != null && row.dose2.Length > 0)
								measurement.AddValue(new AcousticValue("Dose2", row.dose2, "%"));

							if (row.dose52 != null && row.dose52.Length > 0)
								measurement.AddValue(new AcousticValue("Dose2", row.dose52, "%"));
							
							// Unlike the other estimates, est_dose2 is a string, so its presence
							// is tested by length and the value is parsed here.
							if (row.est_dose2 != null && row.est_dose2.Length > 0) {
								try {
									float dose = float.Parse(row.est_dose2, Converter.INTERNAL_CULTURE);
									if (dose > 100000) {
										dose = float.Parse(row.dose2, Converter.INTERNAL_CULTURE) * integrator2.criterionTime / (float) runTime.TotalSeconds;
										dose = (float) Math.Ceiling(dose);
									}

									measurement.AddValue(new AcousticValue("EstDose2", dose, "%"));
								} catch (FormatException) {						
								}
							}

							if (row.est_dose52Specified) {										
								try {
									float dose = row.est_dose52;
									if (dose > 100000) {
										dose = float.Parse(row.dose52, Converter.INTERNAL_CULTURE) * integrator2.criterionTime / (float) runTime.TotalSeconds;
										dose = (float) Math.Ceiling(dose);
									}

									measurement.AddValue(new AcousticValue("EstDose2", dose, "%"));
								} catch (FormatException) {						
								}
							}
													
							if (row.est_Exp2Specified) {
								float exp = row.est_Exp2;
								if (exp > 100000) {
									exp = row.exp2 * integrator2.criterionTime / (float) runTime.TotalSeconds;
									exp = (float) Math.Ceiling(exp);
								}
								measurement.AddValue(new AcousticValue("EstExposure2", exp, "Pa2h"));
							}
						}
													
						// Stored as the string 'True' or 'False' from bool.ToString, with an empty
						// unit.
						if (row.max115Exceeded == "TRUE")
							measurement.AddValue(new AcousticValue("LAFMax115Exceeded", true.ToString(), ""));
						else
							measurement.AddValue(new AcousticValue("LAFMax115Exceeded", false.ToString(), ""));

						// ResetTime is parsed and written back with the internal culture, so the
						// stored string always has that culture's default format.
						measurement.AddValue(new AcousticValue("ResetTime", DateTime.Parse(row.ResetTime, Converter.INTERNAL_CULTURE).ToString(Converter.INTERNAL_CULTURE), ""));
						// Follows the same one-year-back rule as the badge, but is stored as a
						// formatted string value rather than a measurement field.
						DateTime readerLastCal = DateTime.Parse(row.ReaderRecal, Converter.INTERNAL_CULTURE);
						readerLastCal = readerLastCal.AddYears(-1);
						readerLastCal = readerLastCal.Date;
						measurement.AddValue(new AcousticValue("ReaderLastFactoryCal", readerLastCal.ToString(Converter.INTERNAL_CULTURE), ""));


			
						DoseBadgeDataHelper.DoseBadgeMeasurement dbm = new DoseBadgeDataHelper.DoseBadgeMeasurement();
						dbm.measurement = measurement;
						
						// A calibration record is built only when its time is present; a bad time
						// drops just this record, not the row.
						if (row.Cal1Time != null && row.Cal1Time.Length > 0) {
							try {
								Measurement cal1 = new Measurement
                                                        {
                                                            TableName = "Calibration"
                                                        };
		                        cal1.AddMeasurementValue("Time", DateTime.Parse(row.Cal1Time, Converter.INTERNAL_CULTURE));
		                        cal1.AddMeasurementValue("Instrument", row.badge);

								cal1.AddMeasurementValue("LastFactoryCal", lastCal.Date);
								cal1.AddValue(new AcousticValue("Offset", row.cal1_offset, "dB"));
								// The reference level is fixed at 114 dB; only the offset comes
								// from the row.
								cal1.AddValue(new AcousticValue("Level", 114, "dB"));

		                        dbm.cal1 = cal1;
		                        
							} catch (FormatException ) {				
							}
						}
						
						// The second calibration also requires cal2_offsetSpecified.
						if (row.cal2_offsetSpecified && row.Cal2Time != null && row.Cal2Time.Length > 0) {
							try {
								Measurement cal2 = new Measurement
                                                        {
                                                            TableName = "Calibration"
                                                        };
		                        cal2.AddMeasurementValue("Time", DateTime.Parse(row.Cal2Time, Converter.INTERNAL_CULTURE));
		                        cal2.AddMeasurementValue("Instrument", row.badge);							

								cal2.AddMeasurementValue("LastFactoryCal", lastCal.Date);
								cal2.AddValue(new AcousticValue("Offset", row.cal2_offset, "dB"));
								cal2.AddValue(new AcousticValue("Level", 114, "dB"));
		                        dbm.cal2 = cal2;
		
							} catch (FormatException ) {				
							}
						}
						
						if (row.cursor1Time != null && row.cursor2Time != null) {
							try {
								// Substring(9, 8) takes the eight characters after the first nine,
								// parses them as a time of day and adds it to the start date. A
								// string shorter than 17 characters throws
								// ArgumentOutOfRangeException, which is an ArgumentException, so
								// the whole row is skipped.
								DateTime time1 = measTime.Date.Add(TimeSpan.Parse(row.cursor1Time.Substring(9,8)));
								DateTime time2 = measTime.Date.Add(TimeSpan.Parse(row.cursor2Time.Substring(9,8)));
								
								// Cursors are clamped into the measured span before they are
								// compared with its ends.
								if (time1 < measTime)
									time1 = measTime;
								if (time2 > endTime)
									time2 = endTime;
								
								TimeSpan diff = time1.Subtract(measTime);
								bool coversWholeMeasurement = false;
								
								// No marker is made when both cursors lie strictly within 60 s of
								// the ends. For a run from 08:00:00 to 16:00:00, cursors at
								// 08:00:30 and 15:59:45 count as covering the whole measurement.
								if (diff.TotalSeconds < 60 && diff.TotalSeconds > -60) {
									diff = time2.Subtract(endTime);
									if (diff.TotalSeconds > -60 && diff.TotalSeconds < 60) {
										coversWholeMeasurement = true;
									}
								}
								
								if (!coversWholeMeasurement) {
                                                             Measurement cursorMarker = new Measurement
                                                                                        {
                                                                                            TableName = "THAudioMarker"
                                                                                        };
                                                             cursorMarker.AddMeasurementValue("StartTime", time1);
                                                             cursorMarker.AddMeasurementValue("EndTime", time2);
		                            // The marker's Type field is the stored type string of a user
		                            // marker over the same span, tinted blue at alpha 80.
		                            cursorMarker.AddMeasurementValue("Type", new Marker(time1, time2, null, (Colour) System.Drawing.Color.FromArgb(80, System.Drawing.Color.Blue), Marker.Type.User).StoredTypeString);
		                            cursorMarker.AddMeasurementValue("Label", "Cursor");
		                            cursorMarker.AddMeasurementValue("Exclude", false);
		                            timeHistoryList.Add(cursorMarker);
								}
							} catch (FormatException ) {				
							}
						}
						
						// Channel 1 receives the swap flag and channel 2 never does. The peak
						// channel gets peakName and no integrators. All three append into
						// timeHistoryList alongside any cursor marker.
						if (row.hasTimeHistory == "TRUE") {
							bool swappedIntegration = badgeModel == "CR:110A" && integrator.exchangeRate == ExchangeRate.Q5;
								
							DoseBadgeDataHelper.TimeHistory(row.TimeHistoryCh1, timeHistoryList, null, integrator, integrator2, swappedIntegration, row.peak_level);
							DoseBadgeDataHelper.TimeHistory(row.TimeHistoryCh2, timeHistoryList, null, integrator, integrator2, false, row.peak_level);
							DoseBadgeDataHelper.TimeHistory(row.TimeHistoryPeak, timeHistoryList, peakName, null, null, false, row.peak_level);
						}
						
						dbm.timeHistory = timeHistoryList; 
						
						dbmlist.Add(dbm);
						
						// Reached only when nothing in the row threw, so instruments are
						// registered only for rows that loaded.
						core.AddInstrument(row.badge, badgeModel, null);
						core.AddInstrument(row.reader, readerModel, null);
					} catch (ArgumentException ) {
					} catch (FormatException ) {						
					}					
				}
				reader.Close();
				reader.Dispose();
				
				if (storeNow) {
					DBConnection connection = core.MainDatabase;
                         
		             // AddCal drops nulls and any calibration whose time is already listed, so
		             // rows sharing a calibration time produce one stored record.
		             List<Measurement> calList = new List<Measurement>();

		             // store cals separately
		             foreach(DoseBadgeDataHelper.DoseBadgeMeasurement dbm in dbmlist) 
	             	{
	                 	AddCal(dbm.cal1, calList);
	                 	AddCal(dbm.cal2, calList);
	             	}
		             Measurement.Store(connection, calList, core, true);

                         //Find range of time going into this.
		             DateTime start = DateTime.Now;
		             // The range starts inverted, from now back to DateTime.MinValue, and each
		             // calibration time widens it. With no calibrations, the inverted range is
		             // passed on unchanged.
		             DateTime end = new DateTime();
                         //search list for start/end date

                      foreach (Measurement cal in calList)
		             {
	             	
		                 DateTime time = cal.GetTime();
		                 if (time < start)
                                  start = time;
		                 if (time > end)
		                     end = time;
		             }
		             // FindCal below matches these by exact time and instrument.
		             List<Calibration> calibrations = new List<Calibration>(core.LoadCalibrations(start, end));

                      // The connection is opened once for all measurement and time-history stores
                      // and closed after the loop.
                      connection.Open();
		             foreach(DoseBadgeDataHelper.DoseBadgeMeasurement dbm in dbmlist) 
		             {
		                 //check for this measurement's calibrations in the database
		                 Calibration calib = FindCal(calibrations, dbm.cal1);
		                 if (calib != null)
		                     dbm.measurement.AddMeasurementValue("CalibrationBefore", calib.Id);
		                 calib = FindCal(calibrations, dbm.cal2);
		                 if (calib != null)
		                     dbm.measurement.AddMeasurementValue("CalibrationAfter", calib.Id);

		                 //store this measurement
		                 dbm.measurement.QuickStore(connection, true);

		                 // Read after QuickStore and written into each time-history record as its
		                 // Measurement link, so a measurement must be stored before its history.
		                 int newId = dbm.measurement.MeasurementID;
		                 //store this measurement's time history, associating each time history with the measurement
		                 foreach (Measurement m in dbm.timeHistory) 
		                 {
		                     m.AddMeasurementValue("Measurement", newId);
		                     m.QuickStore(connection);
     	                 }

		             }
		             connection.Close();
					connection.Dispose();
				} else {
					//return the list instead!
					
                         List<Measurement> retList = new List<Measurement>();
		             // Calibrations lead the returned list, and they are still stored in the main
		             // database so that the lookup below can find them.
		             List<Measurement> calList    = new List<Measurement>();
		
		             // store cals separately
		             foreach(DoseBadgeDataHelper.DoseBadgeMeasurement dbm in dbmlist) 
		             {
		                 AddCal(dbm.cal1, calList);
		                 AddCal(dbm.cal2, calList);
		             }
		             retList.AddRange(calList);
	
		             Measurement.Store(core.MainDatabase, calList, core, true);
		
		             //Find range of time going into this.
		
		             DateTime start = DateTime.Now;
		             DateTime end = new DateTime();
		             //search list for start/end date

		             foreach (Measurement cal in calList)
		             {
		                 DateTime time = cal.GetTime();
		                 if (time < start)
                                  start = time;
		                 if (time > end)
		                     end = time;
		             }
		             List<Calibration> calibrations = new List<Calibration>(core.LoadCalibrations(start, end));
				
		             // Without database ids, measurements are numbered from 1 in row order, and
		             // time-history records carry that number as their Measurement link. With two
		             // measurements the list reads: calibrations, measurement 1, its history,
		             // measurement 2, its history.
		             int i = 1;
		             foreach(DoseBadgeDataHelper.DoseBadgeMeasurement dbm in dbmlist) 
		             {
		                 //check for this measurement's calibrations in the database
		                 Calibration calib = FindCal(calibrations, dbm.cal1);
		                 if (calib != null)
		                     dbm.measurement.AddMeasurementValue("CalibrationBefore", calib.Id);
		                 calib = FindCal(calibrations, dbm.cal2);
		                 if (calib != null)
		                     dbm.measurement.AddMeasurementValue("CalibrationAfter", calib.Id);

						dbm.measurement.AddMeasurementValue("SequenceNum", i);

						retList.Add(dbm.measurement);

		                 foreach (Measurement m in dbm.timeHistory) 
		                 {
		                     m.AddMeasurementValue("Measurement", i);
     	                 }
				
	                 	retList.AddRange(dbm.timeHistory);
				
		                i++;
		             }
                         return retList;
				}
			} catch (InvalidOperationException ex) {
				ErrorLogger.Exception(ex);
			} catch (IOException ex) {
				ErrorLogger.Exception(ex);
			}
			// Reached both after a store with storeNow set and after a logged error, so only the
			// list branch returns a value.
			return null;
		}

		/// <summary>
		/// Duplicates are judged by Time alone, whatever the instrument; both values must be
		/// DateTime or the cast throws.
		/// </summary>
		private static void AddCal(Measurement item, List<Measurement> tempList)
        {
            if (item != null && !tempList.Exists(m => (DateTime)item.GetMeasurementValue("Time") == (DateTime)m.GetMeasurementValue("Time")))
                tempList.Add(item);
        }

		/// <summary>
		/// Returns null only for a null cal. When nothing matches, it returns a new Calibration, so
		/// the caller still writes that object's Id.
		/// </summary>
		private static Calibration FindCal(List<Calibration> calList, Measurement cal) 
        {
            if (cal != null)
                return calList.Find(m => (DateTime)cal.GetMeasurementValue("Time") == m.Time &&
                    (string)cal.GetMeasurementValue("Instrument") == m.Instrument) ?? new Calibration();
            return null;
        }
		
		/// <summary>
		/// Runs the converter executable from the application's startup folder, passing both paths
		/// quoted as its two arguments, and blocks until it exits; Import then reads the XML it
		/// writes.
		/// </summary>
		public static void Convert(string downloadFileName, string xmlFileName)
		{
			ProcessStartInfo si = new ProcessStartInfo
                              {
                                      FileName = System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar + "doseBadgeConverter.exe",
                                      Arguments = "\"" + downloadFileName + "\" " + "\"" + xmlFileName + "\"",
                                      CreateNoWindow = true,
                                      RedirectStandardOutput = true,
                                      UseShellExecute = false
                              };
			
			Process p = Process.Start(si);
			p.WaitForExit();
			string msg = p.StandardOutput.ReadLine();
			p.StandardOutput.ReadLine();
		}

		#endregion
	}

}
