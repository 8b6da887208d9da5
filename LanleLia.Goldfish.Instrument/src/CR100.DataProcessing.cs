/*
 * Decodes traffic from a sound level meter, reads its stored settings and locates its measurements
 * so they can be queued for download. It also holds helpers that trim time histories, turn float
 * levels into scaled 16-bit values, build back-erase markers and retry file access. Text from the
 * connection is drained by ProcessData(Connection) and routed by prefix to the Process* handlers.
 * GetMeasurement checks that a requested measurement exists and matches the given times, then
 * hands it to GetMeasurements, which only queues a DownloadTask. Over TCP/IP the file commands
 * share the fileTransfer, fileTransferBlockList and fileFind* fields: each is set before a command
 * and read after FileWait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LanleLia.Squid.Communication;
using System.IO;
using System.Threading;
using LanleLia.Extra;
using LanleLia.Goldfish.Data;
using LanleLia.Goldfish.Stream;
using LanleLia.Data;
using LanleLia.Audio;
using LanleLia.Squid.Instrument;
using LanleLia.Squid;
using LanleLia.Squid.Data;
using LanleLia.ErrorReporter;
using System.Drawing.Imaging;


namespace LanleLia.Goldfish.Instrument
{
    public partial class CR100 : SLM
    {
        /// <summary>
        /// For every measurement, opens the last file in its list and removes that file if its
        /// sequence has a duration of 0. Only the last entry is checked, and at most one file is
        /// removed per list. The lists are changed in place. splSequences must not be null; the
        /// other four may be null, and each is then skipped.
        /// </summary>
        private static void CheckForZeroDurationBug(List<List<string>> splSequences, List<List<string>> leqPeakSequences, List<List<string>> leqSequences, List<List<string>> peakSequences, List<List<string>> octaveSequences)
        {
            for (int i = 0; i < splSequences.Count; i++)
            {
                // Any failure while opening or reading the last SPL file, including an empty inner
                // list, is swallowed, and that list is left as it was.
                try
                {
                    int end = splSequences[i].Count - 1;
                    using (SPLStream stream = new SPLStream(splSequences[i][end], FileAccess.Read))
                    {
                        if (stream.Sequence.duration == 0U)
                        {
                            splSequences[i].RemoveAt(splSequences[i].Count - 1);
                        }
                    }
                }
                catch (Exception)
                { }
            }

            if (leqPeakSequences != null)
            {
                for (int i = 0; i < leqPeakSequences.Count; i++)
                {
                    // A measurement without files of this kind has an empty list.
                    if (leqPeakSequences[i].Count == 0) continue;
                    int end = leqPeakSequences[i].Count - 1;
                    using (LEQPeakStream stream = new LEQPeakStream(leqPeakSequences[i][end], FileAccess.Read))
                    {
                        if (stream.Sequence.duration == 0U)
                        {
                            leqPeakSequences[i].RemoveAt(leqPeakSequences[i].Count - 1);
                        }
                    }
                }
            }

            if (leqSequences != null)
            {
                for (int i = 0; i < leqSequences.Count; i++)
                {
                    // A measurement without files of this kind has an empty list.
                    if (leqSequences[i].Count == 0) continue;
                    int end = leqSequences[i].Count - 1;
                    using (LEQStream stream = new LEQStream(leqSequences[i][end], FileAccess.Read))
                    {
                        if (stream.Sequence.duration == 0U)
                        {
                            leqSequences[i].RemoveAt(leqSequences[i].Count - 1);
                        }
                    }
                }
            }

            if (peakSequences != null)
            {
                for (int i = 0; i < peakSequences.Count; i++)
                {
                    // A measurement without files of this kind has an empty list.
                    if (peakSequences[i].Count == 0) continue;
                    int end = peakSequences[i].Count - 1;
                    using (PeakStream stream = new PeakStream(peakSequences[i][end], FileAccess.Read))
                    {
                        if (stream.Sequence.duration == 0U)
                        {
                            peakSequences[i].RemoveAt(peakSequences[i].Count - 1);
                        }
                    }
                }
            }

            if (octaveSequences != null)
            {
                for (int i = 0; i < octaveSequences.Count; i++)
                {
                    // A measurement without files of this kind has an empty list.
                    if (octaveSequences[i].Count == 0) continue;
                    int end = octaveSequences[i].Count - 1;
                    using (OctaveStream stream = new OctaveStream(octaveSequences[i][end], FileAccess.Read))
                    {
                        if (stream.Sequence.duration == 0U)
                        {
                            octaveSequences[i].RemoveAt(octaveSequences[i].Count - 1);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Closes the pending marker at end and moves it into markers, then sets the ref to null.
        /// When backErase is set, a BackErase marker of type Data is added first. That marker
        /// covers the backEraseTime seconds before the pending marker's start, and backErase is
        /// then cleared. If marker is null, nothing changes, and backErase stays set for the next
        /// call.
        /// </summary>
        private static void AddMarker(DateTime end, List<Marker> markers, int backEraseTime, ref Marker marker, ref bool backErase, DateTime measStart)
        {
            if (marker != null)
            {
                marker.End = end;
                if (backErase)
                {
                    // Example: a marker starting 30 s into the measurement with backEraseTime 20
                    // gives a span starting at 10 s. If the measurement started at 15 s, the start
                    // is clamped to 15 s.
                    DateTime backEraseStart = marker.Start.AddSeconds(-backEraseTime);
                    if (backEraseStart < measStart)
                    {
                        backEraseStart = measStart;
                    }
                    // The span is also kept from overlapping the last stored marker, but only when
                    // that marker is a User marker. If a User marker ended at 18 s, the start in
                    // the example moves to 18 s.
                    if (markers.Count > 0)
                    {
                        Marker previous = markers[markers.Count - 1];
                        if (previous.MarkerType == Marker.Type.User && backEraseStart < previous.End)
                        {
                            backEraseStart = previous.End;
                        }
                    }
                    // The back-erase marker goes in before the pending marker, so the list stays
                    // in start-time order.
                    markers.Add(new Marker(backEraseStart, marker.Start, LanleLia.Squid.Languages.Language.BackErase, Marker.Type.Data,
                        Marker.SubType.BackErase));
                    backErase = false;
                }
                markers.Add(marker);
                marker = null;
            }
        }

        /// <summary>
        /// Copies source over dest, making up to 12 attempts 5 s apart, so it can wait about a
        /// minute for the file to appear. A missing file or folder is retried without logging. Any
        /// other IOException is logged and then retried. Other exception types leave at once.
        /// </summary>
        private static void RetryCopy(string source, string dest)
        {
            for (int i = 0; i < 12; i++)
            {
                try
                {
                    File.Copy(source, dest, true);
                }
                catch (FileNotFoundException)
                {
                    Thread.Sleep(5000);
                    continue;
                }
                catch (DirectoryNotFoundException)
                {
                    Thread.Sleep(5000);
                    continue;
                }
                catch (IOException ioex)
                {
                    ErrorLogger.Exception(ioex, "usb bug, caught:");
                    Thread.Sleep(5000);
                    continue;
                }
                return;
            }
            // Reached only after all 12 attempts failed. The FileNotFoundException names the
            // source even when the real cause was a different IO error.
            throw new FileNotFoundException(source);
        }

        /// <summary>
        /// Opens fileName as a read-only sequential FileStream inside a new T, using the same 12
        /// tries at 5 s intervals as RetryCopy. On success the caller owns the returned stream and
        /// must dispose it.
        /// </summary>
        private static T RetryOpen<T>(string fileName) where T : GFWaveStream, new()
        {
            for (int i = 0; i < 12; i++)
            {
                // A fresh T is built for every attempt, so a failed Open never leaves state behind
                // for the next try.
                T result = new T();
                try
                {
                    result.Open(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 1024, FileOptions.SequentialScan));
                    return result;
                }
                catch (FileNotFoundException)
                {
                    Thread.Sleep(5000);
                }
                catch (DirectoryNotFoundException)
                {
                    Thread.Sleep(5000);
                }
                catch (IOException ioex)
                {
                    ErrorLogger.Exception(ioex, "usb bug, caught:");
                    Thread.Sleep(5000);
                }
                // The failed instance is disposed before the next attempt. Errors from Dispose are
                // ignored so that they don't end the retry loop.
                try
                {
                    result.Dispose();
                }
                catch (Exception)
                { }
            }
            throw new FileNotFoundException(fileName);
        }

        /// <summary>
        /// Keeps only the newest durationInSamples values by dropping from the front. Example: with
        /// 100 samples and a limit of 60, the first 40 are removed. A limit larger than the count
        /// leaves data unchanged.
        /// </summary>
        private void LimitTHDuration(List<float> data, int durationInSamples)
        {
            if (durationInSamples <= data.Count)
            {
                data.RemoveRange(0, data.Count - durationInSamples);
            }
        }

        /// <summary>
        /// Clears any pending cancel and queues a DownloadTask for whole measurements. Nothing is
        /// downloaded on the calling thread here.
        /// </summary>
        public override void GetMeasurements(int[] measurementNumbers, string type)
        {
            cancelDownload = false;
            DownloadTask dt = new DownloadTask();
            dt.type = type;
            dt.measurements = measurementNumbers;
            downloadTasks.Enqueue(dt);
        }

        /// <summary>
        /// Same as the overload above, for one measurement limited to the given sub-numbers. For
        /// Audio these are the file positions found by GetMeasurement.
        /// </summary>
        public override void GetMeasurements(int measurementNumber, int[] subNumbers, string type)
        {
            cancelDownload = false;
            DownloadTask dt = new DownloadTask();
            dt.type = type;
            dt.measurements = new int[] { measurementNumber };
            dt.subNumbers = subNumbers;
            downloadTasks.Enqueue(dt);
        }

        /// <summary>
        /// Returns true and queues a download only when the meter holds a measurement with this
        /// number whose stored times match the request. Time histories are checked on the SPL files
        /// and audio on the RECORD files. USB2 reads the meter's mounted drive, and TCP/IP asks the
        /// meter itself. Any other type or connection returns false.
        /// </summary>
        public override bool GetMeasurement(int measurementNumber, DateTime startTime, DateTime endTime, string type)
        {
            bool found = false;
            if (type == "TimeHistory")
            {
                if (connection.Type == "USB2")
                {
                    string deviceName = connection.GetConnInfo().DeviceName;
                    string folderName = deviceName + Path.DirectorySeparatorChar + "SPL";
                    List<int> measurementList = null;
                    List<List<string>> sequences = null;
                    if (Directory.Exists(folderName))
                    {
                        // FindSequences groups the file names by measurement. measurementList[k]
                        // is the measurement number for sequences[k], so the same index is used
                        // for both.
                        sequences = FindSequences(Directory.GetFiles(folderName, "*.dat"), out measurementList);
                    }
                    if (measurementList != null)
                    {
                        int index = measurementList.IndexOf(measurementNumber);
                        if (index >= 0)
                        {
                            // Only the last file of the sequence is read, because its header
                            // carries the total duration.
                            using (SPLStream stream = new SPLStream(sequences[index][sequences[index].Count - 1],
                                FileAccess.Read))
                            {
                                if (stream.Sequence.sequenceNumber == measurementNumber
                                    && stream.Sequence.StartTime == startTime)
                                {
                                    // The match is exact: the start plus the duration in whole
                                    // seconds must equal endTime to the tick.
                                    if (stream.Sequence.StartTime.AddSeconds(stream.Sequence.duration) == endTime)
                                    {
                                        found = true;
                                    }
                                }
                                stream.Close();
                                stream.Dispose();
                            }
                        }
                    }
                    if (found)
                    {
                        GetMeasurements(new int[] { measurementNumber }, type);
                    }
                }
                else if (connection.Type == "TCP/IP")
                {
                    List<byte> data;
                    // Downloads the SPL file for sub-number 0. Unlike USB2, only the number and
                    // start time are compared here; endTime is not checked.
                    if (DownloadFile("SPL", (uint)measurementNumber, 0U, out data, null) == FileTransferState.OK)
                    {
                        using (SPLStream stream = new SPLStream(new MemoryStream(data.ToArray())))
                        {
                            if (stream.Sequence.sequenceNumber == measurementNumber
                                && stream.Sequence.StartTime == startTime)
                            {
                                found = true;
                            }
                            stream.Close();
                            stream.Dispose();
                        }
                        if (found)
                        {
                            GetMeasurements(new int[] { measurementNumber }, type);
                        }
                    }

                }
            }
            else if (type == "Audio")
            {
                if (connection.Type == "USB2")
                {
                    string deviceName = connection.GetConnInfo().DeviceName;
                    string folderName = deviceName + Path.DirectorySeparatorChar + "RECORD";
                    List<int> measurementList = null;
                    List<List<string>> sequences = null;
                    if (Directory.Exists(folderName))
                    {
                        // Audio recordings are .wav files in the RECORD folder.
                        sequences = FindSequences(Directory.GetFiles(folderName, "*.wav"), out measurementList);
                    }
                    int subNumber = 0;
                    if (measurementList != null)
                    {
                        int index = measurementList.IndexOf(measurementNumber);
                        if (index >= 0)
                        {
                            // Takes the first file in the sequence whose span, widened by 3 s
                            // before its start, contains startTime. Example: a file starting at
                            // 100 s that lasts 20 s matches any startTime from 97 s to 120 s.
                            for (int i = 0; i < sequences[index].Count; i++)
                            {
                                using (GFWaveStream stream = new GFWaveStream(sequences[index][i], FileAccess.Read))
                                {
                                    if (stream.Sequence.sequenceNumber == measurementNumber)
                                    {
                                        if (stream.Sequence.StartTime.AddSeconds(-3) <= startTime)
                                        {
                                            if (stream.Sequence.StartTime.AddSeconds(stream.Sequence.duration) >=
                                                startTime)
                                            {
                                                found = true;
                                                // The sub-number is the file's position in the
                                                // grouped list, not a number read from the file.
                                                subNumber = i;
                                                break;
                                            }
                                        }
                                    }
                                    stream.Close();
                                    stream.Dispose();
                                }
                            }
                        }
                    }
                    if (found)
                    {
                        GetMeasurements(measurementNumber, new int[] { subNumber }, type);
                    }
                }
                else if (connection.Type == "TCP/IP")
                {
                    // FileFind takes the start time as whole seconds since 1970-01-01; for
                    // example, 00:01:00 on that day is sent as 60. The meter's reply fills
                    // fileFindSeqNo, fileFindOrdNo and fileFindFoundTime.
                    fileTransfer = FileTransferState.InProgress;
                    FileFind("RECORD", (uint) startTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                    FileWait();
                    DateTime foundTime = new  DateTime( 1970,1,1).AddSeconds(fileFindFoundTime);
                    // The recording the meter found must belong to this measurement and must start
                    // at most 30 s before startTime and not after it.
                    if (fileTransfer == FileTransferState.OK 
                        && fileFindSeqNo == measurementNumber
                        && foundTime <= startTime
                        && foundTime.AddSeconds(30) >= startTime)
                    {
                        // group sequence

                        List<int> subNumbers = new List<int>();

                        // From the found file, successive file numbers are read until a file fails
                        // to open, doesn't match or ends the recording.
                        uint sequenceNumber = fileFindOrdNo;
                        bool reading = true;
                        while (reading)
                        {
                            List<byte> data = null;

                            fileTransfer = FileTransferState.InProgress;
                            FileOpen("RECORD", (uint)measurementNumber, sequenceNumber);
                            FileWait();
                            if (fileTransfer == FileTransferState.OK)
                            {
                                fileTransfer = FileTransferState.InProgress;
                                // Only the first 2048 bytes of each file are fetched, which is
                                // enough to read the header and the tag chunk without downloading
                                // the audio.
                                fileSupportsQuickQuit = true;
                                fileLength = 2048;
                                fileProgress = null;
                                FileDownload(0, 2048);
                                FileWait();
                            }

                            if (fileTransfer == FileTransferState.OK)
                            {
                                data = new List<byte>();
                                if (fileTransferBlockList.Count > 0)
                                {
                                    foreach (var block in fileTransferBlockList)
                                    {
                                        data.AddRange(block);
                                    }
                                }
                            }

                            // The block list is shared by all transfers, so it is cleared after
                            // each file; otherwise the next file's bytes would be appended to this
                            // one's.
                            fileTransferBlockList.Clear();

                            if (fileTransfer == FileTransferState.OK)
                            {
                                using (GFWaveStream stream = new GFWaveStream(new MemoryStream(data.ToArray())))
                                {
                                    // A file counts only if it has the right measurement number, a
                                    // non-zero length and a tag chunk. Any other file ends the
                                    // scan without being added.
                                    if (stream.Sequence.sequenceNumber == measurementNumber && stream.Length > 0 && stream.Chunks.ContainsKey("tag"))
                                    {
                                        subNumbers.Add((int) sequenceNumber);
                                        found = true;
                                        sequenceNumber++;

                                        TagAChunk tag = (TagAChunk) stream.Chunks["tag"];
                                        // A file tagged as measurement audio that does not
                                        // continue closes the group. Example: starting at 5, if
                                        // file 7 is such a file, subNumbers becomes 5, 6, 7.
                                        if (tag.IsMeasurementAudio && !tag.Continues)
                                        {
                                            reading = false;
                                        }
                                    }
                                    else
                                    {
                                        reading = false;
                                    }
                                    stream.Close();
                                    stream.Dispose();
                                }
                            }
                            else
                            {
                                reading = false;
                            }
                        }
                        if (found)
                        {
                            GetMeasurements(measurementNumber, subNumbers.ToArray(), type);
                        }

                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Turns raw little-block bytes, 4 per float, into 2 bytes per value, so the output is half
        /// the input length. Each value is scaled the same way as in TimeHistoryToBytes.
        /// </summary>
        private static byte[] OctaveTimeHistoryToBytes(List<byte> data, bool checkOverload)
        {
            byte[] bytes = new byte[data.Count / 2];
            byte[] four = new byte[4];
            float val;
            // Output index i/2 advances by 2 for every 4 input bytes. Example: input bytes 8 to 11
            // become output bytes 4 and 5.
            for (int i = 0; i < data.Count; i+=4)
            {
                four[0] = data[i];
                four[1] = data[i + 1];
                four[2] = data[i + 2];
                four[3] = data[i + 3];
                val = BitConverter.ToSingle(four, 0);
                if (checkOverload)
                {
                    // With checkOverload, a negative value is stored as its magnitude plus 256, so
                    // these values end up above the normal range. Example: -3.5 becomes 259.5 and
                    // is stored as 25950.
                    if (val < 0)
                    {
                        val = -val + 256;
                    }
                }
                else
                {
                    // Without checkOverload, levels are offset by 50 so that values down to -50
                    // stay non-negative. Example: 40.25 becomes 90.25 and is stored as 9025.
                    val += 50;
                }
                // The cast to UInt16 truncates the fraction of val*100. The two bytes follow the
                // machine's byte order, as BitConverter does.
                byte[] bb = BitConverter.GetBytes((UInt16) (val*100));
                bytes[i/2] = bb[0];
                bytes[i / 2 + 1] = bb[1];
            }
            return bytes;
        }

        /// <summary>
        /// Does the same per-value conversion as OctaveTimeHistoryToBytes, but for floats already
        /// decoded. Each float yields 2 output bytes.
        /// </summary>
        private static byte[] TimeHistoryToBytes(List<float> data, bool checkOverload)
        {
            byte[] bytes = new byte[data.Count * 2];
            float val;
            for (int i = 0; i < data.Count; i++)
            {
                val = data[i];
                if (checkOverload)
                {
                    if (val < 0)
                    {
                        val = -val + 256;
                    }
                }
                else
                {
                    val += 50;
                }
                byte[] bb = BitConverter.GetBytes((UInt16)(val * 100));
                bytes[i * 2] = bb[0];
                bytes[i * 2 + 1] = bb[1];
            }
            return bytes;
        }

        /// <summary>
        /// Always false for this meter.
        /// </summary>
        public override bool SupportsMeasurementStatus
        {
            get { return false; }
        }

        public override Status CurrentStatus
        {
            get
            {
                return currentStatus;
            }
            set
            {
                // Running sends the start command, Stopped the stop command. Timeouts are ignored
                // and currentStatus is not changed here: the meter's replies change it.
                switch (value)
                {
                    case Status.Running:
                        try
                        {
                            connection.Send("MEASURE START\r\n");
                        }
                        catch (TimeoutException)
                        {
                        }
                        break;
                    case Status.Stopped:
                        try
                        {
                            connection.Send("MEASURE STOP\r\n");
                        }
                        catch (TimeoutException)
                        {
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        

        /// <summary>
        /// Reads the meter's identity and capabilities after connecting, then reports Done. The
        /// order matters: identity and serial come before the CPU id and capabilities, and the
        /// cache entry and live data depend on the noise system known at that point.
        /// </summary>
        private void GetConfiguration()
        {
            statusMessage = LanleLia.Squid.Languages.Language.CheckingInstrumentConfiguration;
            InvokeStatusChanged(this);

            // The pauses give the meter time to settle and then to answer IDN? before GetIdn reads
            // the result.
            Thread.Sleep(1000);

            connection.Send("IDN?\r\n");
            Thread.Sleep(3000);

            GetIdn();
            // Live data is turned off while the configuration is read. It is turned back on only
            // for the Integrating noise system.
            EnableLiveData(false);

            // When IDN gave no serial, a USB2 meter's serial and subtype are read from the setting
            // file at the root of its drive. A read error leaves them null.
            if (serialNumber == null)
            {
                if (connection.Type == "USB2")
                {
                    try
                    {
                        using (SettingsStream s = new SettingsStream(new FileStream(connection.GetConnInfo().DeviceName + "setting", FileMode.Open, FileAccess.Read, FileShare.Read, 1024, FileOptions.SequentialScan)))
                        {
                            serialNumber = s.Instrument.serial;
                            subType = ((SysAChunk)s.Chunks["sys"]).typeName;
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }

            string cpuId = GetCpuId();

            // GetCapabilities runs after the identity step because its checks depend on
            // firmwareVersion.
            GetCapabilities();

            // AddInstrumentToCache does nothing unless both the serial number and the subtype are
            // known.
            if (CurrentNoiseSystem == NoiseSystem.Preline)
            {
                AddInstrumentToCache(cpuId);
            }
            
            if (CurrentNoiseSystem == NoiseSystem.Integrating)
            {
                EnableLiveData(true);
            }

            statusMessage = LanleLia.Squid.Languages.Language.Done;
            InvokeStatusChanged(this);

            // Cleans the serial number's cache folder in the background. Files created before
            // midnight five days back are deleted: if today is day D, the cutoff is the start of
            // day D−5. A file that can't be deleted is skipped, and any other error, such as a
            // missing folder, ends the cleanup silently.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    DateTime dt = DateTime.Now.Date.AddDays(-5);
                    foreach (string file in Directory.GetFiles(CACHE_PATH + SerialNumber + Path.DirectorySeparatorChar))
                    {
                        if (File.GetCreationTime(file) < dt)
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch (IOException)
                            {
                            }
                            catch (UnauthorizedAccessException)
                            {
                            }
                            catch (ArgumentException)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                { }
            });
        }

        /// <summary>
        /// Returns the CPU id from the USB2 setting file. It returns null over other connections,
        /// when the file can't be read, or when the stored instrument chunk is not an IdBChunk.
        /// </summary>
        private string GetCpuId()
        {
            string result = null;

            if (connection.Type == "USB2")
            {
                try
                {
                    using (SettingsStream s = new SettingsStream(new FileStream(connection.GetConnInfo().DeviceName + "setting", FileMode.Open, FileAccess.Read, FileShare.Read, 1024, FileOptions.SequentialScan)))
                    {
                        result = ((IdBChunk)s.Instrument).CpuId;
                    }
                }
                catch (IOException)
                {
                }
                catch (InvalidCastException)
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the setting data from the mounted file (USB2) or as hex text from the meter
        /// (TCP/IP). From it, the method fills description, narrows supportedMeasurementTypes and
        /// appends to supportedLiveData. IO and argument errors are ignored and leave the lists as
        /// they were.
        /// </summary>
        private void GetCapabilities()
        {
            try
            {
                SettingsStream s = null;
                if (connection.Type == "USB2")
                {
                    s = new SettingsStream(new FileStream(connection.GetConnInfo().DeviceName + "setting", FileMode.Open, FileAccess.Read, FileShare.Read, 1024, FileOptions.SequentialScan));
                }
                else if (connection.Type == "TCP/IP")
                {
                    // An empty or null reply leaves s null, so nothing is changed.
                    string ascii = GetSettings("setting");
                    if (ascii != null && ascii.Length > 0)
                    {
                        s = new SettingsStream(new MemoryStream(Converter.HexToBytes(ascii)));
                    }
                }

                if (s != null)
                {
                    description = ((SysAChunk)s.Chunks["sys"]).description;

                    if (s.Chunks.ContainsKey("cap"))
                    {
                        CapAChunk capstate = ((CapAChunk)s.Chunks["cap"]);
                        // Bit 16 clear removes Audio from the supported types.
                        if (((int)capstate.basic & 16) != 16)
                        {
                            List<string> types = new List<string>(supportedMeasurementTypes);
                            types.Remove("Audio");
                            supportedMeasurementTypes = types.ToArray();
                        }
                        // Bit 4 clear removes every measurement type. This check runs after the
                        // Audio one, so bit 4 wins whatever bit 16 says.
                        if (((int)capstate.basic & 4) != 4)
                        {
                            supportedMeasurementTypes = new string[] { };
                        }
                        if (((int)capstate.basic & 1) == 1)
                        {
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LAF" });
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LCF" });
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LZF" });
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LAS" });
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LCS" });
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LZS" });
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LAI" });
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LCI" });
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LZI" });
                        }
                        if (((int)capstate.basic & 2) == 2)
                        {
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LAeq" });
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LCeq" });
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LZeq" });
                            // LAPeak and LAeqI are offered only from firmware 2.3 on.
                            if (firmwareVersion >= new Version(2, 3))
                            {
                                supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LAPeak" });
                            }
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LCPeak" });
                            supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Sequence, type = "LZPeak" });
                            if (firmwareVersion >= new Version(2, 3))
                            {
                                supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Seconds, type = "LAeqI" });
                            }
                            
                        }
                        // Octave bit 1 adds one live value per storage octave band. Bit 2 adds the
                        // third-octave bands under the Millesconds category.
                        if (((int)capstate.octave & 1) == 1)
                        {
                            foreach (string label in GoldfishMeasurement.GetOctaveBands_Storage())
                            {
                                supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Octave, type = label });
                            }
                        }
                        if (((int)capstate.octave & 2) == 2)
                        {
                            foreach (string label in GoldfishMeasurement.GetThirdOctaveBands_Storage())
                            {
                                supportedLiveData.Add(new LiveDataType { category = LiveDataCategory.Millesconds, type = label });
                            }
                        }
                    }

                    s.Close();
                    s.Dispose();
                }
            }
            catch (IOException)
            {
            }
            catch (ArgumentException)
            {
            }

        }

        /// <summary>
        /// Registers the meter with the core's instrument list. Missing or empty identity values
        /// skip the registration.
        /// </summary>
        private void AddInstrumentToCache(string cpuId)
        {
            if (SerialNumber == null || SubType == null || SerialNumber == "" || SubType == "")
            {
                return;
            }
            ((GoldfishCore)core).AddInstrument(SerialNumber, SubType, cpuId);
        }


        /// <summary>
        /// Drains every pending chunk from the connection. Binary data is passed on whole. Text is
        /// split on CR and LF, so a "\r\n" pair leaves an empty piece between them, which is
        /// dropped.
        /// </summary>
        private void ProcessData(Connection sender)
        {
            while (sender.HasData)
            {
                string data = sender.GetData();
                if (sender.BinaryMode)
                {
                    ProcessData(data);
                }
                else
                {
                    foreach (string line in data.Split(new char[] {'\r', '\n'}))
                    {
                        if (line.Length > 0)
                        {
                            ProcessData(line);
                        }
                    }
                }
            }
            // An RS232 timeout counter is reset after data has been drained.
            if (sender.Type == "RS232")
            {
                RS232TimeoutCounter = 0;
            }
        }

        /// <summary>
        /// Dispatches one message by its leading keyword. The first matching prefix wins, so the
        /// order of the tests matters. An exception from a handler is logged and swallowed, so a
        /// bad message does not stop the drain loop in the caller.
        /// </summary>
        private void ProcessData(string data)
        {
            try
            {
                if (data.StartsWith("IDN"))
                {
                    ProcessIdn(data);
                }
                else if (data.StartsWith("LIVE"))
                {
                    ProcessLiveData(data);
                }
                else if (data.StartsWith("INFO2"))
                {
                    ProcessInfo2(data);
                }
                else if (data.StartsWith("INFO"))
                {
                    ProcessInfo(data);
                }
                else if (data.StartsWith("MEASURE"))
                {
                    ProcessMeasure(data);
                }
                else if (data.StartsWith("FILE OPEN"))
                {
                    ProcessFileOpen(data);
                }
                else if (data.StartsWith("FILE FIND"))
                {
                    ProcessFileFind(data);
                }
                else if (data.StartsWith("FILE DOWNLOAD") || downloadBlock.Length > 0)
                {
                    ProcessFileDownload1(data);
                }
                else if (data.StartsWith("FILE UPLOAD"))
                {
                    ProcessFileUpload(data);
                }
                else if (data.StartsWith("CLOCK"))
                {
                    ProcessClock(data);
                }
                else if (data.StartsWith("PRECAL"))
                {
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Exception(ex, "error processing comms");
            }
        }
    }
}
