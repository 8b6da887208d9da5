/*
 * Watches an instrument connection, lists the measurements the device holds, and turns them into
 * Measurement records. Listing runs on thread-pool workers and hands its results to
 * core.StoreMeasurements. Over USB2 it reads the device's drive through ProcessDirectory. Over
 * TCP/IP, DownloadOverview fetches up to two overview files per call, and ListMoreMeasurements
 * continues from moreMeasNumber. Both routes also add a Calibration record built from the
 * settings' cal chunk. The TCP/IP route refills the core's CurrentDownloadExtraInfo, keyed by
 * SequenceNum. ProcessDirectory checks the overview files against the SPL directory; on a mismatch
 * it calls itself again, either with overviewError set or after resetting the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using LanleLia.Goldfish.Stream;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Instrument;
using LanleLia.Squid.Data;
using LanleLia.Audio;
using LanleLia.Extra;
using LanleLia.ErrorReporter;
using System.Windows;
using LanleLia.Squid.Languages;
using Language = LanleLia.Squid.Languages.Language;
using System.Threading;
using Gibraltar.Agent;
using LanleLia.Squid;

namespace LanleLia.Goldfish.Instrument
{
    public partial class CR100 : SLM
    {
        /// <summary>
        /// Blocks the calling thread and loops for as long as checkConnection stays true, testing
        /// the connection once per pass according to its Type. A pass of any other type only sleeps
        /// the final second.
        /// </summary>
        public void CheckConnection()
        {
            while (checkConnection)
            {
                if (connection.Type == "USB2")
                {
                    // Nothing happens while core is null, so a lost connection then goes
                    // unreported.
                    if (!connection.IsConnected && core != null)
                        core.Disconnect(this);
                }
                else if (connection.Type == "TCP/IP")
                {
                    if (!connection.IsConnected && core != null)
                        core.Disconnect(this);

                    // While a file transfer is in progress, sends an "IDN?" query on every pass. A
                    // CommunicationException from the send is swallowed so the loop keeps running.
                    if (fileTransfer == FileTransferState.InProgress)
                    {
                        try
                        {
                            connection.Send("IDN?\r\n");
                        }
                        catch (CommunicationException)
                        { }
                    }

                    // TCP/IP passes sleep 5 s here and 1 s at the end, so each check is about 6 s
                    // apart.
                    System.Threading.Thread.Sleep(5000);
                }
                else if (connection.Type == "RS232")
                {
                    // The counter rises by one per pass and is only cleared here after a
                    // disconnect. Starting from 0, it reaches 6 after six passes, and the seventh
                    // pass (about 7 s) sees 6 > 5 and disconnects. With core null the counter
                    // stays above 5 and is never cleared.
                    if (RS232TimeoutCounter > 5)
                    {
                        if (core != null)
                        {
                            core.Disconnect(this);
                            RS232TimeoutCounter = 0;
                        }
                    }
                    else
                        RS232TimeoutCounter++;
                }

                System.Threading.Thread.Sleep(1000);
            }
        }

        public override void CancelCommand()
        {
            // Only raises the cancelDownload flag; no running work is stopped from here.
            cancelDownload = true;
        }

        protected override void CleanUp()
        { }

        public override float[] GetRecentTimeHistory(string name, int length)
        {
            // The name is ignored and the result is all zeros of the requested length. A negative
            // length makes the array creation throw OverflowException.
            float[] ret = new float[length];
            return ret;
        }

        public override SLM[] ListInstruments(Core core, Connection[] connectionPlugins)
        {
            List<SLM> list = new List<SLM>();

            // Only USB2 plugins are searched, and each device string they list yields one
            // instrument created on a new connection to that device.
            foreach (Connection connectionPlugin in connectionPlugins)
            {
                if (connectionPlugin.Type == "USB2")
                {
                    foreach (string dev in connectionPlugin.ListDevices())
                        list.Add((SLM)Create(connectionPlugin.Create(new ConnectionInfo(dev)), core));
                }
            }
            
            return list.ToArray();
        }

        public override void ListMeasurements()
        {
            // Each branch queues its work on the thread pool and returns at once, so results
            // arrive later through core.StoreMeasurements. Other connection types do nothing.
            if (connection.Type == "USB2")
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(
                delegate(object o)
                {
                    // The connection's DeviceName is used as the root path of the device's drive.
                    Measurement[] loadedMeasurements = ProcessDirectory(connection.GetConnInfo().DeviceName);
                    Log.Information("Nova", "Nova Measurement Numbers", "Measurements on Nova: "+loadedMeasurements.Length);
                    core.StoreMeasurements(loadedMeasurements);
                    // The empty result is still stored before the message is shown, and this
                    // worker waits until the user closes the box.
                    if (loadedMeasurements.Length == 0)
                        ShowNoMeasurements();
                }));
                return;
            }
            else if (connection.Type == "TCP/IP")
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(
                delegate(object o)
                {
                    // Passing -1 makes DownloadOverview start from the newest order number in the
                    // settings. The result replaces moreMeasurements, which ListMoreMeasurements
                    // later extends.
                    moreMeasurements = DownloadOverview(-1);
                    ((GoldfishCore)core).CurrentDownloadExtraInfo.Clear();

                    // Only rows with TableName "Measurement" contribute extra info, keyed by their
                    // SequenceNum cast to int.
                    foreach (Measurement measOld in moreMeasurements)
                    {
                        if (measOld.TableName == "Measurement")
                        {
                            ((GoldfishCore)core).CurrentDownloadExtraInfo.Add((int)measOld.GetMeasurementValue("SequenceNum"), measOld.ParameterData);
                        }
                    }

                    core.StoreMeasurements(moreMeasurements);                    
                }));
                return;
            }
        }

        /// <summary>
        /// Tells the user on the UI thread that the drive holds no measurements. Kept apart from
        /// the listing so that the listing itself needs no window.
        /// </summary>
        private static void ShowNoMeasurements()
        {
            // Dispatcher.Invoke runs the delegate synchronously on the UI thread, and
            // MessageBox.Show is modal, so the calling worker blocks until the box is dismissed.
            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Action)delegate
            {
                MessageBox.Show(Application.Current.MainWindow, "No measurements on device", "Contoso Nova", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            });
        }

        public override void ListMoreMeasurements()
        {
            if (connection.Type == "TCP/IP")
            {
                // Requires an earlier TCP/IP ListMeasurements; without one there is nothing to
                // extend and the call does nothing.
                if (moreMeasurements == null)
                    return;

                ThreadPool.QueueUserWorkItem(new WaitCallback(
                delegate(object o)
                {
                    // Drops the "FakeMoreMeasurement" placeholder before appending the next batch;
                    // the new batch carries a fresh placeholder if older files still remain.
                    List<Measurement> measurements = new List<Measurement>(moreMeasurements.Length);
                    foreach (Measurement measOld in moreMeasurements)
                        if (measOld.TableName != "FakeMoreMeasurement")
                            measurements.Add(measOld);
                    
                    // moreMeasNumber was already lowered by the previous DownloadOverview, so this
                    // fetches the next older pair of files.
                    measurements.AddRange(DownloadOverview(moreMeasNumber));
                    moreMeasurements = measurements.ToArray();

                    ((GoldfishCore)core).CurrentDownloadExtraInfo.Clear();

                    // The extra info is rebuilt from the full combined list, not just from the new
                    // batch.
                    foreach (Measurement measOld in moreMeasurements)
                    {
                        if (measOld.TableName == "Measurement")
                        {
                            ((GoldfishCore)core).CurrentDownloadExtraInfo.Add((int)measOld.GetMeasurementValue("SequenceNum"), measOld.ParameterData);
                        }
                    }

                    core.StoreMeasurements(moreMeasurements);
                }));                
            }
        }

        /// <summary>
        /// Downloads up to numFilesToDownload "OVER" files, counting down from order number mmn (-1
        /// means the newest), caches each on disk and parses it into records. It then adds a
        /// Calibration record and, when older files remain, a placeholder row. It leaves
        /// moreMeasNumber ready for the next call.
        /// </summary>
        private Measurement[] DownloadOverview(int mmn)
        {
            moreMeasNumber = mmn;
            List<Measurement> ret = new List<Measurement>();
            this.statusMessage = Language.FetchingMeasurementList_;
            InvokeStatusChanged(this);

            // Cache folder per serial number; CreateDirectory does nothing if the folder already
            // exists.
            string path = CACHE_PATH + this.SerialNumber + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(path);

            try
            {
                // The settings arrive as hex text from GetSettings and are parsed from an
                // in-memory copy.
                SettingsStream s = new SettingsStream(new System.IO.MemoryStream(Converter.HexToBytes(GetSettings("setting")), true));
                uint newest = 0;
                uint oldest = 0;
                uint newest2 = 0;
                // All three numbers come from entry 5 of FATSequenceInfo. Without a "fat" chunk
                // they stay 0.
                if (s.Chunks.ContainsKey("fat"))
                {
                    FatAChunk fat = (FatAChunk)s.Chunks["fat"];
                    // newest is passed to every DownloadFile call and used in each cache file
                    // name, while the loop variable walks the order numbers starting at newest2.
                    newest = fat.FATSequenceInfo[5].NewestSequenceNb;
                    oldest = fat.FATSequenceInfo[5].OldestOrderNb;
                    newest2 = fat.FATSequenceInfo[5].NewestOrderNb;
                }
                int numFilesToDownload = 2;
                if (moreMeasNumber == -1)
                    moreMeasNumber = (int)newest2;

                
                // A CommunicationException ends the file loop early, but the calibration record
                // and the placeholder test below still run.
                try
                {                    
                    int count = 0;
                    // Stops once two files have been tried or the oldest order number is passed.
                    // For example, with moreMeasNumber 10 and oldest 3 it tries 10 and 9, and 8
                    // fails the test 8 > 10 - 2. With oldest 10, only 10 is tried.
                    for (uint sequenceNumber = (uint)moreMeasNumber; ((int)sequenceNumber) > (moreMeasNumber - numFilesToDownload) && sequenceNumber >= oldest; sequenceNumber--)
                    {
                        // The callback reads count as it is when called, so the percentage
                        // combines finished files with the current file's progress. For example,
                        // progress 0.5 while count is 1 gives (1 + 0.5) / 2 * 100 = "75.0".
                        ProgressDelegate d = delegate(float progress)
                        {
                            statusMessage = String.Format(Language.FetchingMeasurementListPercent, Math.Round(((float)(count + progress) / (float)numFilesToDownload) * 100, 1).ToString("0.0"));
                            this.InvokeStatusChanged(this);
                        };

                        List<byte> data;
                        // A transfer that does not return OK writes and parses nothing, yet still
                        // advances count and the percentage.
                        if (this.DownloadFile("OVER", newest, sequenceNumber, out data, d) == FileTransferState.OK)
                        {
                            string path2 = path + @"Overview " + newest + " " + sequenceNumber + ".dat";
                            byte[] dataArray = new byte[data.Count];
                            data.CopyTo(dataArray, 0);
                            File.WriteAllBytes(path2, dataArray);

                            // Only the file at the newest order number goes through
                            // OverviewStream.RestoreHeader before it is parsed.
                            if (sequenceNumber == newest2)
                                OverviewStream.RestoreHeader(path2);

                            ProcessOverviewFile(ret, path2);
                        }

                        count++;
                        statusMessage = String.Format(Language.FetchingMeasurementListPercent, Math.Round((float)count / (float)numFilesToDownload * 100, 1).ToString("0.0"));
                        this.InvokeStatusChanged(this);
                    }
                }
                catch (CommunicationException)
                { }

                // The Calibration record is appended after all overview records. Its Offset is
                // calGain converted by GainToOffset, and its Level is rounded to 2 decimals.
                if (s.Chunks.ContainsKey("cal"))
                {
                    CalAChunk cal = (CalAChunk)s.Chunks["cal"];

                    Measurement calM = new Measurement();
                    calM.TableName = "Calibration";
                    calM.AddMeasurementValue("Instrument", this.SerialNumber);
                    calM.AddMeasurementValue("Time", cal.LastUserCalibration);
                    calM.AddMeasurementValue("LastFactoryCal", cal.LastFactoryCalibration);
                    calM.AddValue(new AcousticValue("Level", Math.Round(cal.expectedCalLevel, 2), "dB"));
                    calM.AddValue(new AcousticValue("Offset", GainToOffset(cal.calGain), "dB"));
                    ret.Add(calM);
                }

                s.Close();
                s.Dispose();

                // If the next pair would still reach the oldest file, lowers moreMeasNumber by 2
                // and appends the placeholder. For example, 10 with oldest 3 gives 8 >= 3, so
                // moreMeasNumber becomes 8. With oldest 9, 8 < 9, so no placeholder is added.
                if ((moreMeasNumber - numFilesToDownload) >= oldest)
                {
                    moreMeasNumber -= numFilesToDownload;
                    ret.Add(new Measurement() { TableName = "FakeMoreMeasurement" });
                }
            }
            catch (Exception exc)
            {
                // Any failure is logged, and the records gathered so far are still returned.
                ErrorLogger.Exception(exc);
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Builds records from the device drive mounted at path. Without an SPL folder it returns
        /// an empty array, with no Calibration record either.
        /// </summary>
        private Measurement[] ProcessDirectory(string path)
        {
            List<Measurement> ret = new List<Measurement>();

            string overview = path + Path.DirectorySeparatorChar + "OVER";
            string dir = path + Path.DirectorySeparatorChar + "SPL";
            string dirLeq = path + Path.DirectorySeparatorChar + "LEQ";
            string dirPeak = path + Path.DirectorySeparatorChar + "PEAK";
            string dirLeqPeak = path + Path.DirectorySeparatorChar + "LEQPEAK";
            string dirOctave = path + Path.DirectorySeparatorChar + "OCT";
            string dirAudio = path + Path.DirectorySeparatorChar + "RECORD";

            if (!Directory.Exists(dir))
                return ret.ToArray();

            this.statusMessage = Language.FetchingMeasurementList_;
            InvokeStatusChanged(this);
            
            // The overview route is used only while overviewError is false. Nothing in this method
            // clears that flag, so once it is set every later call on this instance takes the
            // per-type route below.
            if (Directory.Exists(overview) && !overviewError)
            {
                try
                {
                    // overview download is available
                    List<int> names1;
                    // FindSequences groups the files and, through the out list, gives one number
                    // per group at the same index.
                    List<List<string>> fileGroups = FindSequences(Directory.GetFiles(overview, "*.dat"), out names1);

                    // Exactly one "[Busy]" .fil file is copied into the cache, has its header
                    // restored, and is added as an extra group. Its number is the digits after '('
                    // up to the next space, so a name containing "(42 " gives 42. A name without
                    // '(' makes IndexOf throw ArgumentOutOfRangeException, which the outer
                    // ArgumentException handler logs.
                    string[] busyDom = Directory.GetFiles(overview, "[Busy]*.fil");
                    if (busyDom.Length == 1)
                    {
                        string path2 = CACHE_PATH + this.SerialNumber + Path.DirectorySeparatorChar;
                        Directory.CreateDirectory(path2);

                        string path3 = path2 + "overview_busy.dat";
                        RetryCopy(busyDom[0], path3);
                        OverviewStream.RestoreHeader(path3);

                        fileGroups.Add(new List<string>(new string[] { path3 }));
                        string fileName = Path.GetFileNameWithoutExtension(busyDom[0]);
                        int begin = fileName.IndexOf('(');
                        int end = fileName.IndexOf(' ', begin);
                        int name = Int32.Parse(fileName.Substring(begin + 1, end-(begin+1)));
                        names1.Add(name);
                    }

                    List<int> names;
                    // Despite the names, oldest ends as the largest SPL number and newest as the
                    // smallest. With no SPL files they stay at int.MinValue and int.MaxValue.
                    FindSequences(Directory.GetFiles(dir, "*.dat"), out names);
                    int newest = int.MaxValue;
                    int oldest = int.MinValue;
                    for (int i = 0; i < names.Count; i++)
                    {
                        if (names[i] > oldest)
                            oldest = names[i];
                        if (names[i] < newest)
                            newest = names[i];
                    }

                    List<int> newestComparison = new List<int>();

                    // An ArgumentException while opening or reading a file stops the collection
                    // here, and the checks below run on whatever numbers were gathered.
                    try
                    {
                        for (int j = 0; j < fileGroups.Count; j++)
                        {
                            for (int i = 0; i < fileGroups[j].Count; i++)
                            {
                                OverviewStream sOver = RetryOpen<OverviewStream>(fileGroups[j][i]);
                                sOver.Close();
                                sOver.Dispose();

                                // Collects every OvrAChunk sequence number in file order. A
                                // sequence with duration 0 marks the overview unusable, and the
                                // method starts over on the per-type route.
                                foreach (object chunk in sOver.Content)
                                {
                                    if (chunk is OvrAChunk)
                                    {
                                        newestComparison.Add((int)((OvrAChunk)chunk).Sequence.sequenceNumber);
                                        if (((OvrAChunk)chunk).Sequence.duration == 0)
                                        {
                                            overviewError = true;
                                            return ProcessDirectory(path);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (ArgumentException)
                    { }
                    // Consecutive numbers may rise by at most 1. For example, 4, 5, 7 fails at 7 -
                    // 5 = 2 and switches to the per-type route. A value of 0 skips the comparison
                    // for the entry after it.
                    int start = 0;
                    int newest1 = int.MaxValue;
                    int oldest1 = int.MinValue;
                    for (int i = 0; i < newestComparison.Count; i++)
                    {
                        if (start != 0 && newestComparison[i] - start > 1)
                        {
                            overviewError = true;
                            return ProcessDirectory(path);
                        }
                        start = newestComparison[i];
                        if (newestComparison[i] > oldest1)
                            oldest1 = newestComparison[i];
                        if (newestComparison[i] < newest1)
                            newest1 = newestComparison[i];
                    }
                    // The overview range must equal the SPL range. For example, SPL 3..12 against
                    // overview 3..11 has 12 > 11, so the device is reset, the worker waits 10 s,
                    // and the whole method runs again. An overview reaching beyond the SPL range
                    // instead sets overviewError.
                    if (newest != newest1 || oldest != oldest1)
                    {
                        if (oldest > oldest1)
                        {
                            Reset(false);
                            Thread.Sleep(10000);
                            return ProcessDirectory(path);
                        }
                        else
                        {
                            overviewError = true;
                            return ProcessDirectory(path);
                        }
                    }


                    // numFiles counts files across all groups. The progress below divides the
                    // group index j by this total.
                    int numFiles = 0;
                    for (int j = 0; j < fileGroups.Count; j++)
                    {
                        numFiles += fileGroups[j].Count;
                    }

                    for (int j = 0; j < fileGroups.Count; j++)
                    {
                        for (int i = 0; i < fileGroups[j].Count; i++)
                        {
                            // overview download included
                            ProcessOverviewFile(ret, fileGroups[j][i]);
                            statusMessage = String.Format(Language.FetchingMeasurementListPercent, Math.Round(((float)j / (float)numFiles) * 100, 1).ToString("0.0"));
                            this.InvokeStatusChanged(this);
                        }
                    }
                }
                catch (IOException exc)
                {
                    ErrorLogger.Exception(exc, "DOWNLOAD BUG");
                }
                catch (ArgumentException exc)
                {
                    ErrorLogger.Exception(exc, "DOWNLOAD BUG");
                }
            }
            else
            {
                try
                {

                    List<int> names;
                    // Each optional type folder is searched only if it exists. An absent folder
                    // leaves its names and groups null, and that type is skipped for every
                    // measurement.
                    List<List<string>> fileGroups = FindSequences(Directory.GetFiles(dir, "*.dat"), out names);
                    List<int> namesLeq = null;
                    List<int> namesPeak = null;
                    List<int> namesOct = null;
                    List<int> namesAud = null;
                    List<int> namesLeqPeak = null;
                    

                    List<List<string>> fileGroupsLeq = null;
                    List<List<string>> fileGroupsPeak = null;
                    List<List<string>> fileGroupsLeqPeak = null;
                    List<List<string>> fileGroupsOct = null;
                    List<List<string>> fileGroupsAud = null;
                    

                    if (Directory.Exists(dirLeq))
                        fileGroupsLeq = FindSequences(Directory.GetFiles(dirLeq, "*.dat"), out namesLeq);

                    if (Directory.Exists(dirPeak))
                        fileGroupsPeak = FindSequences(Directory.GetFiles(dirPeak, "*.dat"), out namesPeak);

                    if (Directory.Exists(dirLeqPeak))
                        fileGroupsLeqPeak = FindSequences(Directory.GetFiles(dirLeqPeak, "*.dat"), out namesLeqPeak);

                    if (Directory.Exists(dirOctave))
                        fileGroupsOct = FindSequences(Directory.GetFiles(dirOctave, "*.dat"), out namesOct);

                    if (Directory.Exists(dirAudio))
                        fileGroupsAud = FindSequences(Directory.GetFiles(dirAudio, "*.wav"), out namesAud);

                    // check list for bug with null record in sequence
                    CheckForZeroDurationBug(fileGroups, fileGroupsLeqPeak, fileGroupsLeq, fileGroupsPeak, fileGroupsOct);

                    // One pass per SPL group. type starts as "Basic" and may become "Octave",
                    // "Audio" or "OctaveAudio", with "VT" appended.
                    for (int i = 0; i < fileGroups.Count; i++)
                    {
                        // simple download
                        string type = "Basic";
                        if (fileGroups[i].Count == 0)
                            continue;

                        // get details from newest
                        SPLStream s = RetryOpen<SPLStream>(fileGroups[i][fileGroups[i].Count - 1]);
                        // Start time, duration, and the "cal" and "spo" chunks are always taken
                        // from the SPL file. The "ln ", "ln2" and "lno" chunks are optional and
                        // stay null when absent.
                        DateTime timestamp = s.Sequence.StartTime;
                        int duration = (int)s.Sequence.duration;

                        CalAChunk cal = (CalAChunk)s.Chunks["cal"];
                        SpOAChunk sp = (SpOAChunk)s.Chunks["spo"];
                        LnOAChunk ln = null;
                        LnAChunk ln2 = null;
                        LnAChunk lnA = null;
                        PosAChunk pos = s.GPS;
                        LqOAChunk lq = null;
                        PkOAChunk pko = null;
                        IntUserA ct = null;
                        IntUserA lt = null;
                        OcOAChunk oct = null;
                        Oc3AChunk oc31 = null;

                        if (s.Chunks.ContainsKey("ln "))
                            ln2 = (LnAChunk)s.Chunks["ln "];
                        if (s.Chunks.ContainsKey("ln2"))
                            lnA = (LnAChunk)s.Chunks["ln2"];
                        if (s.Chunks.ContainsKey("lno"))
                            ln = (LnOAChunk)s.Chunks["lno"];
                        

                        s.Close();
                        s.Dispose();

                        // When a LEQPEAK folder exists it alone supplies lq, ct, lt and pko, and
                        // the LEQ and PEAK folders are ignored. Files are matched by sequence
                        // number through IndexOf.
                        if (namesLeqPeak != null)
                        {
                            int index = namesLeqPeak.IndexOf(names[i]);
                            if (index >= 0)
                            {
                                try
                                {

                                    // An empty matching group skips this whole measurement, so no
                                    // record and no progress update is produced for it.
                                    if (fileGroupsLeqPeak[index].Count == 0)
                                        continue;
                                    LEQPeakStream sLeqPeak = RetryOpen<LEQPeakStream>(fileGroupsLeqPeak[index][fileGroupsLeqPeak[index].Count - 1]);
                                    lq = (LqOAChunk)sLeqPeak.Chunks["lqo"];
                                    ct = (IntUserA)sLeqPeak.Chunks["it2"];
                                    lt = (IntUserA)sLeqPeak.Chunks["it3"];
                                    pko = (PkOAChunk)sLeqPeak.Chunks["pko"];
                                    
                                    sLeqPeak.Close();
                                    sLeqPeak.Dispose();
                                }
                                catch (IOException exc)
                                {
                                    ErrorLogger.Exception(exc);
                                }
                            }
                            else
                                ErrorLogger.Information("CR100", "ProcessDirectory", "DOWNLOAD BUG: missing leqpeak");
                        }
                        else
                        {
                            // Without LEQPEAK, LEQ supplies lq, ct and lt and PEAK supplies pko,
                            // each optional and matched by the same number.
                            if (namesLeq != null)
                            {
                                int index = namesLeq.IndexOf(names[i]);
                                if (index >= 0)
                                {
                                    try
                                    {
                                        if (fileGroupsLeq[index].Count == 0)
                                            continue;
                                        LEQStream sLeq = RetryOpen<LEQStream>(fileGroupsLeq[index][fileGroupsLeq[index].Count - 1]);
                                        lq = (LqOAChunk)sLeq.Chunks["lqo"];
                                        ct = (IntUserA)sLeq.Chunks["it2"];
                                        lt = (IntUserA)sLeq.Chunks["it3"];

                                        sLeq.Close();
                                        sLeq.Dispose();
                                    }
                                    catch (IOException exc)
                                    {
                                        ErrorLogger.Exception(exc);
                                    }
                                }
                                else
                                    ErrorLogger.Information("CR100", "ProcessDirectory", "DOWNLOAD BUG: missing leqpeak");
                            }

                            if (namesPeak != null)
                            {
                                int index = namesPeak.IndexOf(names[i]);
                                if (index >= 0)
                                {
                                    try
                                    {
                                        if (fileGroupsPeak[index].Count == 0)
                                            continue;
                                        PeakStream sPeak = RetryOpen<PeakStream>(fileGroupsPeak[index][fileGroupsPeak[index].Count - 1]);
                                        pko = (PkOAChunk)sPeak.Chunks["pko"];

                                        sPeak.Close();
                                        sPeak.Dispose();
                                    }
                                    catch (IOException exc)
                                    {
                                        ErrorLogger.Exception(exc, "DOWNLOAD BUG: missing peak");
                                    }
                                }
                            }
                        }

                        if (namesOct != null)
                        {
                            int index = namesOct.IndexOf(names[i]);
                            if (index >= 0)
                            {
                                try
                                {
                                    // type becomes "Octave" as soon as a matching group exists,
                                    // even before its file is opened.
                                    type = "Octave";
                                    if (fileGroupsOct[index].Count == 0)
                                        continue;
                                    OctaveStream sOct = RetryOpen<OctaveStream>(fileGroupsOct[index][fileGroupsOct[index].Count - 1]);
                                    oct = (OcOAChunk)sOct.Chunks["oco"];
                                    
                                    sOct.Close();
                                    sOct.Dispose();

                                    // "oc3" is optional and stays null when the octave file lacks
                                    // it.
                                    if (sOct.Chunks.ContainsKey("oc3"))
                                        oc31 = (Oc3AChunk)sOct.Chunks["oc3"];
                                }
                                catch (IOException exc)
                                {
                                    ErrorLogger.Exception(exc, "DOWNLOAD BUG: missing octaves");
                                }
                            }
                        }

                        if (namesAud != null)
                        {
                            int index = namesAud.IndexOf(names[i]);
                            if (index >= 0)
                            {
                                try
                                {
                                    bool voiceTag = false;
                                    bool audio = false;
                                    // Scans the audio files in order until one is tagged as
                                    // measurement audio and has data. A voice tag counts only if
                                    // it is seen before that file, because of the break.
                                    for (int j = 0; j < fileGroupsAud[index].Count; j++)
                                    {
                                        GFWaveStream wave = RetryOpen<GFWaveStream>(fileGroupsAud[index][j]); 
                                        if (wave.Chunks.ContainsKey("tag"))
                                        {
                                            TagAChunk t = (TagAChunk)wave.Chunks["tag"];
                                            if (t.IsVoiceTag)
                                                voiceTag = true;
                                            else if (t.IsMeasurementAudio && wave.Length > 0)
                                            {
                                                audio = true;
                                                wave.Close();
                                                wave.Dispose();
                                                break;
                                            }
                                        }
                                        wave.Close();
                                        wave.Dispose();
                                    }

                                    // Example: an octave measurement with audio and an earlier
                                    // voice tag ends as "OctaveAudioVT", while a voice tag alone
                                    // gives "BasicVT".
                                    if (audio)
                                    {
                                        if (type == "Octave")
                                            type += "Audio";
                                        else
                                            type = "Audio";
                                    }
                                    if (voiceTag)
                                    {
                                        type += "VT";
                                    }
                                }
                                catch (IOException exc)
                                {
                                    ErrorLogger.Exception(exc, "DOWNLOAD BUG: missing audio");
                                }
                            }
                        }

                        // Hands every gathered chunk to ProcessChunks, which adds this
                        // measurement's records to ret. Chunks absent from the device are passed
                        // as null.
                        ProcessChunks(ret, type, timestamp, duration, names[i], 0, cal, sp, ln, ln2, lnA, null, pos, null, lq, pko, ct, lt, oct, oc31, null);

                        // Progress is i over the group count, so four groups show 0.0, 25.0, 50.0
                        // and 75.0.
                        statusMessage = String.Format(Language.FetchingMeasurementListPercent, Math.Round(((float)(i) / (float)fileGroups.Count) * 100, 1).ToString("0.0"));
                        this.InvokeStatusChanged(this);
                    }
                }
                catch (IOException exc)
                {
                    ErrorLogger.Exception(exc, "DOWNLOAD BUG");
                }
                catch (ArgumentException exc)
                {
                    ErrorLogger.Exception(exc, "DOWNLOAD BUG");
                }
            }

            try
            {
                // Both routes end here. The "setting" file on the drive adds the same Calibration
                // record as DownloadOverview. IO and argument errors are ignored, so the list is
                // still returned without it.
                SettingsStream s = new SettingsStream(path + Path.DirectorySeparatorChar + "setting", FileAccess.Read);

                if (s.Chunks.ContainsKey("cal"))
                {
                    CalAChunk cal = (CalAChunk)s.Chunks["cal"];

                    Measurement calM = new Measurement();
                    calM.TableName = "Calibration";
                    calM.AddMeasurementValue("Instrument", this.SerialNumber);
                    calM.AddMeasurementValue("Time", cal.LastUserCalibration);
                    calM.AddMeasurementValue("LastFactoryCal", cal.LastFactoryCalibration);
                    calM.AddValue(new AcousticValue("Level", Math.Round(cal.expectedCalLevel, 2), "dB"));
                    calM.AddValue(new AcousticValue("Offset", GainToOffset(cal.calGain), "dB"));
                    ret.Add(calM);
                }

                s.Close();
                s.Dispose();
            }
            catch (IOException)
            { }
            catch (ArgumentException)
            { }

            return ret.ToArray();  
            
        }



    }
}
