/*
 * Imports semicolon-separated measurement exports into the main database: broadband readings,
 * octave and third-octave band spectra, and calibration checks, each with its own fixed column
 * layout. Every import runs in two phases. First the file is read into a list of field arrays,
 * with an optional header line dropped and short continuation lines folded back into the previous
 * record. Each array is then mapped to a Measurement whose named values carry a unit, and a row is
 * dropped only on a FormatException. The kept rows are stored afterwards over one opened
 * connection with QuickStore, and the broadband import also runs LeqImport for a matching .leq
 * file once its measurement is stored.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LanleLia.Extra;
using LanleLia.Squid.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Extra;

namespace LanleLia.Goldfish.Data
{
	public class DeafDefier
    {
        /// <summary>
        /// Pairs a parsed broadband measurement with the path of its .leq file; leqFile stays null
        /// when no such file exists, which tells the store loop to skip LeqImport for that row.
        /// </summary>
        private class BroadMeasAndLeqFile
        {
            public Measurement measurement;
            public string leqFile;
        }

        /// <summary>
        /// Maps columns 0 to 32 of each record, and skip drops the first line of the file. If the
        /// file does not exist, nothing is parsed, but the database connection is still opened and
        /// closed.
        /// </summary>
        public static void ImportBroadband(GoldfishCore core, string filename, bool skip)
        {
            List<BroadMeasAndLeqFile> measurements = new List<BroadMeasAndLeqFile>();

            if (File.Exists(filename))
            {
                StreamReader sr = File.OpenText(filename);
                List<string[]> cvsLines = new List<string[]>();
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
					string[] parts = line.Split(';');
					// skip is a local copy of the argument, so clearing it here means only the
					// very first line is dropped, even if it is a one-field continuation line.
					if (skip)
					{
						skip = false;
						continue;
					}

                    // A line with one or two fields continues the previous record. A note holding
                    // a line break splits across lines, so the text is appended to that record's
                    // last field with the break restored. A record is read from columns 0 to 32, so
                    // any line with at least 33 fields starts one.
                    if (parts.Length == 1 || parts.Length == 2)
                    {
                        // A continuation line needs a record before it: if the first kept line has
                        // one or two fields, cvsLines is empty and this index throws
                        // ArgumentOutOfRangeException out of the import.
                        string[] aggregate = cvsLines[cvsLines.Count - 1];
                        // Only the first field of the continuation line is kept; a second field
                        // after a semicolon is discarded.
                        aggregate[aggregate.Length - 1] += Environment.NewLine + parts[0];
                    }
                    else if (parts.Length >= 33)
                    {
                        cvsLines.Add(parts);
                    }
                }
                // Second pass: only arrays with at least 33 fields reach here, because lines of 3
                // to 32 fields matched neither branch above and were discarded. Each array is read
                // by fixed column index.
                foreach (string[] parts in cvsLines)
                {
                   

                    BroadMeasAndLeqFile bleqFile = new BroadMeasAndLeqFile();
                    Measurement m= new Measurement();
                    m.TableName = "Measurement";
                    m.AddMeasurementValue("Type", "Basic");
                    bool abort = false;
                    try
                    {
                        // Start is the date in column 0 plus the time of day in column 1, both
                        // parsed with the current culture, and column 2 is the duration. A time of
                        // 14:30:00 with a duration of 00:15:00 gives an end at 14:45:00. A bad
                        // value here or in the recalibration date drops the row before any place
                        // or instrument is created.
                        DateTime time = DateTime.Parse(Trim(parts[0])).Add(TimeSpan.Parse(Trim(parts[1])));
                        m.AddMeasurementValue("StartTime", time);
                        m.AddMeasurementValue("EndTime", time.Add(TimeSpan.Parse(Trim(parts[2]))));
                        m.AddMeasurementValue("RecalDue", DateTime.Parse(Trim(parts[26])));
                        m.AddMeasurementValue("Instrument", Trim(parts[27]));
                        m.AddMeasurementValue("Notes", Trim(parts[32]));
                        string position= Trim(parts[31]);
                        if (position.Length > 0)
                            m.AddMeasurementValue("Place", core.FindCreatePlace(position));

                        // Response speed letter used in level names: a one-character cell is taken
                        // as it is, Fast and Slow in any case map to F and S, and anything else
                        // keeps the default F.
                        string speed = "F";
                        string s = Trim(parts[22]);
                        if (s.Length==1)
                            speed = s;
                        else if (s.ToUpper() == "FAST")
                            speed = "F";
                        else if (s.ToUpper() == "SLOW")
                            speed = "S";
                        // The weighting letter from column 23 is spliced into the names, so
                        // weighting A with speed S gives LAeq and LASMax.
                        string wtype = Trim(parts[23]);
                        m.AddValue("LEPd", Trim(parts[3]), "dB");
                        m.AddValue("L" + wtype + "eq", Trim(parts[4]), "dB");

                        m.AddValue("L" + wtype + speed + "Max", Trim(parts[5]), "dB");
						m.AddValue("Peak", Trim(parts[6]), "dB");
						m.AddValue("LAE", Trim(parts[7]), "dB");
						// Five statistical levels sit at columns 10, 12, 14, 16 and 18, each
						// followed by its percentage. With weighting A, speed F and a percentage
						// cell of 90, the value is stored as LAF90. A percentage that Converter
						// cannot read throws ConversionException, which skips just that pair.
						for (int i = 10; i <= 18; i+=2)
						{
							try
							{
								m.AddValue("L" + wtype + speed + Converter.StringToFloat(Trim(parts[i+1])), Trim(parts[i]), "dB");
							}
							catch (ConversionException)
							{ }
						}
                        m.AddValue("Lmin", Trim(parts[20]), "dB");
                        // Only the text before the first space is kept, so a cell of 30-130 dB
                        // stores 30-130.
                        m.AddValue("Range", Trim(parts[25]).Split(' ')[0], "dB");
                        // Overload is written only when the cell reads true in any case; otherwise
                        // the measurement has no Overload value at all.
                        if (Trim(parts[24]).ToUpper()=="TRUE")
                            m.AddValue("Overload", "True", "dB");
                        // The .leq file is looked for in the input file's folder and named after
                        // the start time formatted as ddMMyy HHmmss, so a start at 14:30:05 gives
                        // a name ending in 143005.leq. The path is only recorded here; the file is
                        // imported after the measurement is stored.
                        string fn = Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar + time.ToString("ddMMyy HHmmss") + ".leq";
                        if (File.Exists(fn))
                            bleqFile.leqFile = fn;

                        // Registers the instrument from column 27, with column 28 as second
                        // argument; the other imports pass Unknown there.
                        core.AddInstrument(Trim(parts[27]), Trim(parts[28]), null);
                    }
                    catch (FormatException)
                    {
                        abort = true;
                        continue;
                    }
                    if (!abort)
                    {
                        bleqFile.measurement = m;
                       measurements.Add(bleqFile); 
                    }
                }
                sr.Close();
                sr.Dispose();
            }

            // The store phase runs even when the file was missing or every row was dropped, in
            // which case the connection is just opened and closed.
            DBConnection conn = core.MainDatabase;
            conn.Open();
            foreach (BroadMeasAndLeqFile bleqFile in measurements)
            {
                bleqFile.measurement.QuickStore(conn, true);
                // The id is read after QuickStore and passed to LeqImport together with the same
                // open connection, so the .leq data is written against the row just stored.
                int mid = bleqFile.measurement.MeasurementID;
                if (bleqFile.leqFile != null)
                {
                    // LeqImport is configured through this property table before DoImport, and
                    // Instrument is passed as -1.
                    Hashtable props = new Hashtable();
                    props.Add("Instrument", -1);
                    props.Add("FileName", bleqFile.leqFile);
                    props.Add("Database", conn);
                    props.Add("MeasurementId", mid);
                    LeqImport leqImport = new LeqImport();
                    leqImport.SetupImport(props);
                    leqImport.DoImport();
                }
            }
            conn.Close();
            conn.Dispose();
        }

        /// <summary>
        /// Octave-band layout: column 0 is the duration, and columns 1 to 30 hold ten bands as
        /// level, time and overload triples. Columns 31 to 39 hold the A, C and Z weighted triples,
        /// followed by range at 42, recalibration date 43, instrument 44, date 45, time 46, place
        /// 47 and notes 48.
        /// </summary>
        public static void ImportOctave(GoldfishCore core, string filename, bool skip)
        {
            List<Measurement> measurements = new List<Measurement>();

            if (File.Exists(filename))
            {
                StreamReader sr = File.OpenText(filename);
                List<string[]> cvsLines = new List<string[]>();
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    string[] parts = line.Split(';');
                    if (skip)
                    {
                        skip = false;
                        continue;
                    }
                    if (parts.Length == 1 || parts.Length == 2)
                    {
                        string[] aggregate = cvsLines[cvsLines.Count - 1];
                        aggregate[aggregate.Length - 1] += Environment.NewLine + parts[0];
                    }
                    else
                    {
                        // Unlike the broadband import, every line with three or more fields starts
                        // a record here, whatever its length.
                        cvsLines.Add(parts);
                    }
                }
                foreach (string[] parts in cvsLines)
                {
                    Measurement m = new Measurement();
                    m.TableName = "Measurement";
                    m.AddMeasurementValue("Type", "Octave");
                    bool abort = false;
                    // Only FormatException is caught: a record with fewer than 49 fields throws
                    // IndexOutOfRangeException, which ends the whole import before anything is
                    // stored.
                    try
                    {
                        DateTime time = DateTime.Parse(Trim(parts[45])).Add(TimeSpan.Parse(Trim(parts[46])));
                        m.AddMeasurementValue("StartTime", time);
                        m.AddMeasurementValue("EndTime", time.Add(TimeSpan.Parse(Trim(parts[0]))));
                        m.AddMeasurementValue("RecalDue", DateTime.Parse(Trim(parts[43])));
                        m.AddMeasurementValue("Instrument", Trim(parts[44]));
                        m.AddMeasurementValue("Notes", Trim(parts[48]));
                        string position= Trim(parts[47]);
                        if (position.Length > 0)
                            m.AddMeasurementValue("Place", core.FindCreatePlace(position));

                        StringBuilder sb= new StringBuilder();
                        // Columns 1, 4, … 28 give the ten band levels. They are joined with
                        // semicolons, and the trailing separator is cut by shortening the builder
                        // by one, so the i-th value lines up with the i-th label in the value
                        // name.
                        for (int i = 1; i <= 28; i+=3)
                        {
                            sb.Append(Trim(parts[i]));
                            sb.Append(';');
                        }
                        sb.Length = sb.Length - 1;
                        m.AddValue("31Hz;63Hz;125Hz;250Hz;500Hz;1KHz;2KHz;4KHz;8KHz;16KHz", sb.ToString(), "dB");
                        sb = new StringBuilder();
                        // The same walk shifted by one column picks up each band's time, and the
                        // next loop, shifted by two, picks up its overload flag.
                        for (int i = 2; i <= 29; i+=3)
                        {
                            sb.Append(Trim(parts[i]));
                            sb.Append(';');
                        }
                        sb.Length = sb.Length - 1;
                        m.AddValue("31Time;63Time;125Time;250Time;500Time;1Time;2Time;4Time;8Time;16Time", sb.ToString(), "s");
                        sb = new StringBuilder();
                        for (int i = 3; i <= 30; i += 3)
                        {
                            sb.Append(Trim(parts[i]));
                            sb.Append(';');
                        }
                        sb.Length = sb.Length - 1;
                        m.AddValue("31OL;63OL;125OL;250OL;500OL;1OL;2OL;4OL;8OL;16OL", sb.ToString(), "");
                        // Each weighting occupies three columns, so A, C and Z start at 31, 34 and
                        // 37, with their time and overload one and two columns later.
                        m.AddValue("LAeq;LCeq;LZeq", Trim(parts[31]) + ";" + Trim(parts[34]) + ";" + Trim(parts[37]), "dB");
                        m.AddValue("LAeqTime;LCeqTime;LZeqTime", Trim(parts[32]) + ";" + Trim(parts[35]) + ";" + Trim(parts[38]), "s");
                        m.AddValue("LAeqOL;LCeqOL;LZeqOL", Trim(parts[33]) + ";" + Trim(parts[36]) + ";" + Trim(parts[39]), "");
                        m.AddValue("Range", Trim(parts[42]).Split(' ')[0], "dB");
                        core.AddInstrument(Trim(parts[44]), "Unknown", null);
                    }
                    catch (FormatException)
                    {
                        abort = true;
                        continue;
                    }
                    if (!abort)
                        measurements.Add(m);
                }
                sr.Close();
                sr.Dispose();
            }
            DBConnection conn = core.MainDatabase;
            conn.Open();
            foreach (Measurement m in measurements)
            {
                m.QuickStore(conn, true);
            }
            conn.Close();
            conn.Dispose();
        }

        /// <summary>
        /// Third-octave layout: 31 bands from 20Hz to 20KHz as triples, the first 17 in columns 1
        /// to 51 and the other 14 in 52 to 93, with each group stored as its own semicolon-joined
        /// value. The A, C and Z triples follow at 94 to 102, then range 103, recalibration date
        /// 104, instrument 105, date 106, time 107, place 108 and notes 109. The stored Type is the
        /// same Octave value that ImportOctave writes.
        /// </summary>
        public static void ImportThirdOctave(GoldfishCore core, string filename, bool skip)
        {
            List<Measurement> measurements = new List<Measurement>();

            if (File.Exists(filename))
            {
                StreamReader sr = File.OpenText(filename);
                List<string[]> cvsLines = new List<string[]>();
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    string[] parts = line.Split(';');

					if (skip)
					{
						skip = false;
						continue;
					}

					if (parts.Length == 1 || parts.Length == 2)
                    {
                        string[] aggregate = cvsLines[cvsLines.Count - 1];
                        aggregate[aggregate.Length - 1] += Environment.NewLine + parts[0];
                    }
                    else
                    {
                        cvsLines.Add(parts);
                    }
                }
                foreach (string[] parts in cvsLines)
                {
                    Measurement m = new Measurement();
                    m.TableName = "Measurement";
                    m.AddMeasurementValue("Type", "Octave");
                    bool abort = false;
                    // A record needs at least 110 fields; a shorter one throws
                    // IndexOutOfRangeException, which is not caught and ends the import before
                    // anything is stored.
                    try
                    {
                        DateTime time = DateTime.Parse(Trim(parts[106])).Add(TimeSpan.Parse(Trim(parts[107])));
                        m.AddMeasurementValue("StartTime", time);
                        m.AddMeasurementValue("EndTime", time.Add(TimeSpan.Parse(Trim(parts[0]))));
                        m.AddMeasurementValue("RecalDue", DateTime.Parse(Trim(parts[104])));
                        m.AddMeasurementValue("Instrument", Trim(parts[105]));
                        m.AddMeasurementValue("Notes", Trim(parts[109]));
                        string position= Trim(parts[108]);
                        if (position.Length > 0)
                            m.AddMeasurementValue("Place", core.FindCreatePlace(position));

                        StringBuilder sb = new StringBuilder();
                        // i runs 1, 4, … 49, which is 17 steps, matching the 17 labels from 20Hz
                        // to 800Hz.
                        for (int i = 1; i <= 49; i += 3)
                        {
                            sb.Append(Trim(parts[i]));
                            sb.Append(';');
                        }
                        sb.Length = sb.Length - 1;
						StringBuilder sc = new StringBuilder();
						// i runs from 52 to 91, 14 steps for 1KHz to 20KHz. At 70 and 76, the 4KHz
						// and 6.3KHz bands, the level is taken from the following column, and the
						// time loop below takes their time from the preceding one, so these two
						// triples are read as time, level, overload.
						for (int i = 52; i <= 91; i += 3)
						{
							if (i == 70 || i == 76)
								sc.Append(Trim(parts[i + 1]));
							else
								sc.Append(Trim(parts[i]));
							sc.Append(';');
						}
						sc.Length = sc.Length - 1;
						m.AddValue("20Hz;25Hz;31Hz;40Hz;50Hz;63Hz;80Hz;100Hz;125Hz;160Hz;200Hz;250Hz;315Hz;400Hz;500Hz;630Hz;800Hz", sb.ToString(), "dB");
						m.AddValue("1KHz;1.25KHz;1.6KHz;2KHz;2.5KHz;3.15KHz;4KHz;5KHz;6.3KHz;8KHz;10KHz;12.5KHz;16KHz;20KHz", sc.ToString(), "dB");
                        sb = new StringBuilder();
                        for (int i = 2; i <= 50; i += 3)
                        {
                            sb.Append(Trim(parts[i]));
                            sb.Append(';');
                        }
                        sb.Length = sb.Length - 1;

						sc = new StringBuilder();
						for (int i = 53; i <= 92; i += 3)
						{
							if (i == 71 || i == 77)
								sc.Append(Trim(parts[i-1]));
							else
								sc.Append(Trim(parts[i]));
							sc.Append(';');
						}
						sc.Length = sc.Length - 1;
						m.AddValue("20Time;25Time;31Time;40Time;50Time;63Time;80Time;100Time;125Time;160Time;200Time;250Time;315Time;400Time;500Time;630Time;800Time", sb.ToString(), "s");
						m.AddValue("1Time;1.25Time;1.6Time;2Time;2.5Time;3.15Time;4Time;5Time;6.3Time;8Time;10Time;12.5Time;16Time;20Time", sc.ToString(), "s");

						
						sb = new StringBuilder();
						for (int i = 3; i <= 51; i += 3)
						{
							sb.Append(Trim(parts[i]));
							sb.Append(';');
						}
						sb.Length = sb.Length - 1;
						sc = new StringBuilder();
						// Overload flags are read from their usual column for every band,
						// including 4KHz and 6.3KHz.
						for (int i = 54; i <= 93; i += 3)
						{
							sc.Append(Trim(parts[i]));
							sc.Append(';');
						}
						sc.Length = sc.Length - 1;
						m.AddValue("20OL;25OL;31OL;40OL;50OL;63OL;80OL;100OL;125OL;160OL;200OL;250OL;315OL;400OL;500OL;630OL;800OL", sb.ToString(), "");
						m.AddValue("1OL;1.25OL;1.6OL;2OL;2.5OL;3.15OL;4OL;5OL;6.3OL;8OL;10OL;12.5OL;16OL;20OL", sc.ToString(), "");
						// The weighted triples start at 94, 97 and 100, with time and overload one
						// and two columns after each.
						m.AddValue("LAeq;LCeq;LZeq", Trim(parts[94]) + ";" + Trim(parts[97]) + ";" + Trim(parts[100]), "dB");
                        m.AddValue("LAeqTime;LCeqTime;LZeqTime", Trim(parts[95]) + ";" + Trim(parts[98]) + ";" + Trim(parts[101]), "s");
                        m.AddValue("LAeqOL;LCeqOL;LZeqOL", Trim(parts[96]) + ";" + Trim(parts[99]) + ";" + Trim(parts[102]), "");
                        m.AddValue("Range", Trim(parts[103]).Split(' ')[0], "dB");
                        core.AddInstrument(Trim(parts[105]), "Unknown", null);
                    }
                    catch (FormatException)
                    {
                        abort = true;
                        continue;
                    }
                    if (!abort)
                        measurements.Add(m);
                }
                sr.Close();
                sr.Dispose();
            }
            DBConnection conn = core.MainDatabase;
            conn.Open();
            foreach (Measurement m in measurements)
            {
                m.QuickStore(conn, true);
            }
            conn.Close();
            conn.Dispose();
        }

        /// <summary>
        /// Calibration layout, stored in the Calibration table without a Type: recalibration date
        /// in column 0, instrument 1, level 2, offset 3, date 4, time of day 5, place 6 and notes
        /// 7. The record has a single Time instead of a start and end.
        /// </summary>
        public static void ImportCalibrations(GoldfishCore core, string filename, bool skip)
        {
            List<Measurement> measurements = new List<Measurement>();

            if (File.Exists(filename))
            {
                StreamReader sr = File.OpenText(filename);
                List<string[]> cvsLines = new List<string[]>();
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    string[] parts = line.Split(';');
                    if (skip)
                    {
                        skip = false;
                        continue;
                    }
                    if (parts.Length == 1 || parts.Length == 2)
                    {
                        string[] aggregate = cvsLines[cvsLines.Count - 1];
                        aggregate[aggregate.Length - 1] += Environment.NewLine + parts[0];
                    }
                    else
                    {
                        cvsLines.Add(parts);
                    }
                }
                foreach (string[] parts in cvsLines)
                {
                    Measurement m = new Measurement();
                    m.TableName = "Calibration";
                    bool abort = false;
                    try
                    {
                        // The date, time and recalibration date are parsed first, so a row with a
                        // bad value in any of them is dropped before a place or instrument is
                        // created.
                        DateTime time = DateTime.Parse(Trim(parts[4])).Add(TimeSpan.Parse(Trim(parts[5])));
                        m.AddMeasurementValue("Time", time);
                        m.AddMeasurementValue("RecalDue", DateTime.Parse(Trim(parts[0])));
                        m.AddMeasurementValue("Instrument", Trim(parts[1]));
                        m.AddMeasurementValue("Notes", Trim(parts[7]));
                        string position = Trim(parts[6]);
                        if (position.Length > 0)
                            m.AddMeasurementValue("Place", core.FindCreatePlace(position));
                        m.AddValue("Level", Trim(parts[2]), "dB");
                        m.AddValue("Offset", Trim(parts[3]), "dB");

                        core.AddInstrument(Trim(parts[1]), "Unknown", null);
                    }
                    catch (FormatException)
                    {
                        abort = true;
                        continue;
                    }
                    if (!abort)
                        measurements.Add(m);
                }
                sr.Close();
                sr.Dispose();
            }
            DBConnection conn = core.MainDatabase;
            conn.Open();
            foreach (Measurement m in measurements)
            {
                m.QuickStore(conn, true);
            }
            conn.Close();
            conn.Dispose();
        }

        /// <summary>
        /// Strips any run of double or single quotes from both ends, then the surrounding
        /// whitespace, so "12.5" in quotes becomes 12.5.
        /// </summary>
        private static string Trim(string value)
        {
            return value.Trim('\"', '\'').Trim();
        }

    }
}
