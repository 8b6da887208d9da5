/*
 * Reads a binary LEQ file and stores its sound level time history and its coded measurement
 * periods in the database. SetupImport must run first to set the instrument, file name and
 * connection, which DoImport then reads from fields. DoImport marshals the fixed-size global and
 * channel headers from the start of the file through ReadStruct, then splits one 16-bit word per
 * sample into a level and a 4-bit code. Changes in that code open and close marker records, and
 * SaveToDatabase writes the packed levels as one TimeHistory row followed by each marker. With a
 * callback, the whole import runs on a thread-pool thread.
 */
using System;
using System.IO;
using LanleLia.Squid.Database;
using System.Collections.Generic;
using LanleLia.Squid.Languages;
using System.Runtime.InteropServices;

namespace LanleLia.Squid.Data.ImportExport {
    /// <summary>
    /// Import driver for classic instrument LEQ files
    /// </summary>
    public class LeqFile : LanleLia.Data.ImportExport.IDataImport {
        /// <summary>
        /// Sequential with Pack = 1, so the marshalled layout has no padding and Marshal.SizeOf
        /// equals the stored header size: 576 bytes, counting each ByValTStr as one byte per char
        /// under the default ANSI char set. Field order must match the file byte for byte, because
        /// moving or resizing a field shifts every later one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct GlobalHeader {
            public ushort fileId;
            public ushort channelCount;
            public int headerLength;
            public int channelLength;
            public double leqDuration; // 1 / counts per second
            public int leqCount; // count
            public double time;
            public ushort codesCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public ushort[] codeNumbers;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public ushort[] codeTypes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public CodeNameStruct[] codeNames;
            public ushort groupCodesCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public ushort[] groupCodes1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public ushort[] groupCodes2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public ushort[] groupCodes3;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 60)]
            public string groupCodesNames;

            /// <summary>
            /// The header time is a count of seconds, possibly fractional, added to a fixed epoch.
            /// It is the base for every marker and time-history timestamp.
            /// </summary>
            public DateTime Time {
                get {
                    DateTime t = new DateTime(1308, 12, 30);
                    return t.AddSeconds(this.time);
                }
            }
        };

        /// <summary>
        /// Read straight after the global header. With Pack = 1 it marshals to 96 bytes (2 + 20 + 4
        /// + three shorts + 64), so sample data starts at byte 672.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ChannelHeader {
            public ushort channelId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string instrumentName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
            public string weighting;
            /// <summary>
            /// Added to each raw 11-bit level in DoImport before the level is stored.
            /// </summary>
            public short offset;
            public short minLeq;
            public short maxLeq;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            int[] not_used;
        };

        /// <summary>
        /// Wraps one 20-byte fixed name so that GlobalHeader can marshal an array of 16 of them.
        /// GetLabel indexes this array by code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct CodeNameStruct {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string name;
        }


        /// <summary>
        /// Set by SetupImport and required before DoImport. Values persist between SetupImport
        /// calls, so a property missing from a later dictionary keeps the earlier value.
        /// </summary>
        private int instrument;
        private string fileName;

        /// <summary>
        /// SaveToDatabase opens this around each store and closes it in finally.
        /// </summary>
        protected DBConnection connection;

        public LeqFile() {
        }

        #region IDataImport Members
        public string Name {
            get {
                return "LEQ";
            }
        }

        public string FileExtension {
            get {
                return "leq";
            }
        }

        /// <see cref="LanleLia.Data.ImportExport.IDataImport."/>
        public int Progress {
            get { throw new NotSupportedException(); }
        }


        /// <see cref="LanleLia.Data.ImportExport.IDataImport."/>
        public string Status {
            get { throw new NotSupportedException(); }
        }


        /// <see cref="LanleLia.Data.ImportExport.IDataImport."/>
        public string[] ImportProperties {
            get {
                return new string[] { "Instrument", "FileName", "Database" };
            }
        }


        /// <see cref="LanleLia.Data.ImportExport.IDataImport."/>
        public bool Complete {
            get { throw new NotImplementedException(); }
        }


        /// <see cref="LanleLia.Data.ImportExport.IDataImport."/>
        public int CmdLineImportMaxArguments {
            get { throw new NotImplementedException(); }
        }

        /// <see cref="LanleLia.Data.ImportExport.IDataImport."/>
        public virtual void SetupImport(System.Collections.IDictionary properties) {
            // Instrument may arrive as an int or as a numeric string. A string that fails to parse
            // or overflows int is reported with the same ArgumentNullException as a missing value,
            // so callers see one error type.
            try {
                if (properties["Instrument"] is int) {
                    instrument = (int)properties["Instrument"];
                } else if (properties["Instrument"] is string) {
                    instrument = int.Parse((string)properties["Instrument"]);
                }
                if (properties["FileName"] is string)
                    fileName = (string)properties["FileName"];
                if (properties["Database"] is DBConnection)
                    connection = (DBConnection)properties["Database"];

                // Instrument 0 counts as not set, so 0 can't be used as an instrument ID.
                if (instrument == 0 || fileName == null || connection == null)
                    throw new ArgumentNullException("required parameter not set");
            } catch (FormatException) {
                throw new ArgumentNullException("required parameter not set");
            } catch (OverflowException) {
                throw new ArgumentNullException("required parameter not set");
            }
        }


        /// <see cref="LanleLia.Data.ImportExport.IDataImport."/>
        public virtual void DoImport(LanleLia.Data.ImportExport.ImportExportCallback callback) {
            
            if (callback != null) {
                // With a callback, the import runs on a pool thread and the callback fires after
                // it returns. A file that is missing, short or has a bad count is logged, and the
                // callback fires then too.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object a) {
                    try {
                        this.DoImport();
                    } catch (IOException e) {
                        LanleLia.ErrorReporter.ErrorLogger.Exception(e, "error in leq import");
                    } catch (InvalidDataException e) {
                        LanleLia.ErrorReporter.ErrorLogger.Exception(e, "error in leq import");
                    }
                    callback();
                });
            } else {
                // Without a callback, the import runs on the caller's thread and every exception
                // reaches the caller.
                this.DoImport();
            }
        }

        public virtual void DoImport() {
            BinaryReader binFile = new BinaryReader(File.OpenRead(fileName));
            GlobalHeader file;

            file = default(GlobalHeader);
            // Reads exactly the marshalled header size. A short file returns fewer bytes, and
            // ReadStruct then throws EndOfStreamException, an IOException, which the callback path
            // logs.
            int structSize = Marshal.SizeOf(file);
            byte[] structData = binFile.ReadBytes(structSize);  // header 1
            file = (GlobalHeader)ReadStruct(structData, file.GetType());            

            ChannelHeader channelFile = default(ChannelHeader);
            int structSize2 = Marshal.SizeOf(channelFile);
            byte[] structData2 = binFile.ReadBytes(structSize2);  // headher 2
            channelFile = (ChannelHeader)ReadStruct(structData2, channelFile.GetType());


            byte currentCode;
            List<Measurement> markers = new List<Measurement>();
            Measurement lastMarker;
            // A negative count is rejected before it can size the sample array.
            if (file.leqCount < 0) {
                binFile.Close();
                throw new InvalidDataException("invalid level count in LEQ file header");
            }
            // Each sample takes two bytes, so the count is capped by what remains after the
            // headers. Example: leqCount 1000 with 1200 bytes left gives 600 samples.
            long availableValues = (binFile.BaseStream.Length - binFile.BaseStream.Position) / 2;
            int valueCount = file.leqCount;
            if (valueCount > availableValues) {
                valueCount = (int)Math.Max(0L, availableValues);
            }
            ushort[] timeHistoryValues = new ushort[valueCount];
            ushort value;
            currentCode = 0;
            // One Measurement is kept open at a time. It is filled on start, completed on end and
            // then replaced.
            lastMarker = new Measurement();
            for (int p = 0; p < valueCount; p++) {
                ushort numread;
                try {
                    numread = binFile.ReadUInt16();
                } catch (EndOfStreamException) {
                    break;
                }
                // The low 11 bits hold the level and bits 11 to 14 hold the code; the top bit is
                // ignored. Example: 0x0A64 gives level 612 and code 1.
                ushort code2 = (ushort)(numread & 0x7FF);
                byte code3 = (byte)((numread & 0x7800) >> 11);

                value = 0;
                try {
                    value = (ushort)(code2 + channelFile.offset);
                } catch (OverflowException) {
                }
                // These two raw values carry no level of their own. The previous sample's value is
                // repeated instead, or 0 for the first sample.
                if (code2 == 1947 || code2 == 1946) {
                    value = p > 0 ? timeHistoryValues[p - 1] : (ushort)0;
                }
                timeHistoryValues[p] = value;

                // Codes 0 and 15 mean no period is open, and 1 to 14 mean a period is open. A
                // change between two open codes, or between 0 and 15, matches neither branch. In
                // that case the current marker continues and keeps its first code and label.
                if (code3 != currentCode) {
                    if (((currentCode == 0) || (currentCode == 15)) && (code3 > 0 && code3 < 15)) {
                        // measurement start
                        lastMarker.TableName = "TimeHistoryMarker";
                        lastMarker.InstrumentID = instrument;
                        // Marker times are the sample index times the period, 1/leqDuration s.
                        lastMarker.AddMeasurementValue("StartTime", file.Time.AddSeconds(p * (1 / file.leqDuration)));
                        lastMarker.AddMeasurementValue("Type", "LeqFile");
                        // Recording the code is what later selects the end branch and the label.
                        // With leqDuration 8, a start at sample 40 lands 5 s after the header
                        // time.
                        currentCode = code3;
                    } else if ((currentCode > 0 && currentCode < 15) && (code3 == 0 || code3 == 15)) {
                        // measurement end
                        lastMarker.AddMeasurementValue("EndTime", file.Time.AddSeconds(p * (1 / file.leqDuration)));
                        // The label comes from the code that opened the period, not from the one
                        // that closed it.
                        lastMarker.AddMeasurementValue("Label", GetLabel(file, currentCode));
                        markers.Add(lastMarker);
                        // A fresh Measurement is needed because the finished one is now held in
                        // markers.
                        lastMarker = new Measurement();
                        currentCode = code3;
                    }
                }
            }

            // A period still open at the end of the data is closed at leqCount samples. That is
            // the header count, not the number of samples read, so it can lie past the data when
            // the file was short.
            if (currentCode > 0 && currentCode < 15) {
                // Example: leqCount 1000 and leqDuration 8 close the period 125 s after the header
                // time, even if only 600 samples were read.
                lastMarker.AddMeasurementValue("EndTime", file.Time.AddSeconds(file.leqCount * (1 / file.leqDuration)));
                lastMarker.AddMeasurementValue("Label", GetLabel(file, currentCode));
                markers.Add(lastMarker);
            }

            // The reader is closed before the database work, so the file is released before
            // storing starts.
            binFile.Close();

            // The time-history end also uses leqCount, so it matches an end-of-data marker rather
            // than the number of samples actually stored.
            SaveToDatabase(file.Time, file.Time.AddSeconds(file.leqCount * (1 / file.leqDuration)), channelFile.weighting, markers, timeHistoryValues);
        }

        protected virtual void SaveToDatabase(DateTime time, DateTime end, string channelWeighting, List<Measurement> markers, ushort[] timeHistory) {
            // Each level becomes two bytes in machine byte order via BitConverter, with sample i
            // at offsets 2i and 2i+1.
            byte[] timeHistoryData = new byte[timeHistory.Length * 2];
            for (int i = 0; i < timeHistory.Length; i++) {
                byte[] ba = BitConverter.GetBytes(timeHistory[i]);
                timeHistoryData[i * 2] = ba[0];
                timeHistoryData[i * 2 + 1] = ba[1];
            }

            try {
                // The time history is stored before the markers. A DBException at any point is
                // logged, skips the remaining stores and still closes the connection in finally;
                // other exceptions propagate after the close.
                connection.Open();
                Measurement m = new Measurement();
                m.TableName = "TimeHistory";
                m.InstrumentID = instrument;

                m.AddMeasurementValue("StartTime", time);
                m.AddMeasurementValue("EndTime", end);
                m.AddMeasurementValue("Data", timeHistoryData);
                m.AddMeasurementValue("Name", "Leq");
                // The unit text is dB followed by the channel weighting string, for example dBA
                // for a weighting of A.
                m.AddMeasurementValue("Units", "dB" + channelWeighting);
                m.ParameterData = "ushort*10";
                m.QuickStore(connection, true);
                foreach (Measurement marker in markers) {
                    marker.QuickStore(connection);
                }
            } catch (DBException e) {
                LanleLia.ErrorReporter.ErrorLogger.Exception(e, "error in leq import");
            } finally {
                connection.Close();
            }
        }

        /// <summary>
        /// Gets the label text for a marker
        /// </summary>
        /// <param name="header"></param>
        /// <param name="currentCode"></param>
        /// <returns></returns>
        private static string GetLabel(GlobalHeader header, byte currentCode) {
            // The index is the code, so codes 0 to 15 all fit the 16-entry name array. DoImport
            // only passes 1 to 14, and an empty name falls back to built-in text: code 5 becomes
            // "Code 5".
            string label = header.codeNames[currentCode].name;
            if (label == null || label.Length == 0) {
                switch (currentCode) {
                    case 0: label = "No Measurement"; break;
                    case 1: label = Language.ClockBack; break;
                    case 2: label = Language.Overload; break;
                    case 15: label = "Background"; break;
                    default: label = "Code " + ((byte)currentCode).ToString();  break;
                }

            }
            return label;
        }
        #endregion


        #region static methods

        /// <summary>
        /// Gets the Instrument name from an LEQ file
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static string GetInstrumentName(string fileName) {
            BinaryReader binFile = new BinaryReader(File.OpenRead(fileName));
            GlobalHeader file = default(GlobalHeader);
            int structSize = Marshal.SizeOf(file);
            byte[] structData = binFile.ReadBytes(structSize);  // header 1
            file = (GlobalHeader)ReadStruct(structData, file.GetType());
            ChannelHeader channelFile = new ChannelHeader();
            int structSize2 = Marshal.SizeOf(channelFile);
            byte[] structData2 = binFile.ReadBytes(structSize2);  // header 2
            channelFile = (ChannelHeader)ReadStruct(structData2, channelFile.GetType());
            
            binFile.Close();

            return channelFile.instrumentName;
        }

        /// <summary>
        /// Copies the byte buffer into unmanaged memory and calls PtrToStructure to build the
        /// struct. The memory is freed in finally even when marshalling throws, and any bytes
        /// beyond the struct size are ignored.
        /// </summary>
        private static object ReadStruct(byte[] data, Type structType) {
            int size = Marshal.SizeOf(structType);
            if (data == null || data.Length < size)
                throw new EndOfStreamException("LEQ file header is incomplete");
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try {
                Marshal.Copy(data, 0, ptr, size);

                object obj = Marshal.PtrToStructure(ptr, structType);
                return obj;
            } finally {
                Marshal.FreeHGlobal(ptr);
            }
        }
        #endregion

    }
}
