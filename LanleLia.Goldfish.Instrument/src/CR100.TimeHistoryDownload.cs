/*
 * Copies or downloads the time-history data files for a set of measurement numbers from a CR100
 * into a local cache folder named after the serial number, then passes them to
 * ProcessTimeHistoryFiles. Over USB2, the device's SPL, LEQ, PEAK, LEQPEAK and OCT folders are
 * scanned and grouped by FindSequences. The files are counted and then copied with RetryCopy. Over
 * TCP/IP, octave counts are read from the core's CurrentDownloadExtraInfo, and each SPL, LEQPEAK
 * and OCT file is requested by block and offset through DownloadFile. Both paths report progress
 * by setting statusMessage and calling InvokeStatusChanged, and any other connection type does
 * nothing.
 */
using System;
using System.Collections.Generic;
using LanleLia.Squid.Instrument;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Languages;
using LanleLia.Squid;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Windows;
using System.Xml.XPath;
using System.Security.Cryptography;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace LanleLia.Goldfish.Instrument
{
    /// <summary>
    /// A class representing a CR100 type instrument
    /// </summary>
    public partial class CR100 : SLM
    {
        /// <summary>
        /// Gets time history by download
        /// </summary>
        /// <param name="measurementNumbers">The log numbers</param>
        private void DownloadTimeHistory(int[] measurementNumbers)
        {
            // Checked before any status is reported, so a cancelled download returns without ever
            // showing the starting or done messages.
            if (cancelDownload)
                return;

            // The connection type string picks the strategy; a value that matches neither branch
            // falls through and the method ends silently.
            if (connection.Type == "USB2")
            {
                statusMessage = Language.StartingDownload;
                InvokeStatusChanged(this);

                // The USB device name is used as the root of a file path, and the five data-type
                // folders are built directly under it.
                string deviceName = (connection.GetConnInfo() as UsbConnectionInformation).DeviceName;
                string splFolder = deviceName + Path.DirectorySeparatorChar + "SPL";
                string leqFolder = deviceName + Path.DirectorySeparatorChar + "LEQ";
                string peakFolder = deviceName + Path.DirectorySeparatorChar + "PEAK";
                string leqPeakFolder = deviceName + Path.DirectorySeparatorChar + "LEQPEAK";
                string octFolder = deviceName + Path.DirectorySeparatorChar + "OCT";

                // These stay null when a folder is absent, and every later null check then skips
                // that data type. For each type, the number list and file-group list are used in
                // parallel: the group at the index of a measurement number in the number list
                // holds that measurement's files.
                List<int> splNumbers = null, leqNumbers = null, peakNumbers = null, leqPeakNumbers = null, OCTNumbers = null;
                List<List<string>> splFiles = null, leqFiles = null, peakFiles = null, leqPeakFiles = null, octFiles = null;

                if (Directory.Exists(splFolder))
                    splFiles = FindSequences(Directory.GetFiles(splFolder, "*.dat"), out splNumbers);

                if (Directory.Exists(leqFolder))
                    leqFiles = FindSequences(Directory.GetFiles(leqFolder, "*.dat"), out leqNumbers);

                if (Directory.Exists(peakFolder))
                    peakFiles = FindSequences(Directory.GetFiles(peakFolder, "*.dat"), out peakNumbers);

                if (Directory.Exists(leqPeakFolder))
                    leqPeakFiles = FindSequences(Directory.GetFiles(leqPeakFolder, "*.dat"), out leqPeakNumbers);

                if (Directory.Exists(octFolder))
                    octFiles = FindSequences(Directory.GetFiles(octFolder, "*.dat"), out OCTNumbers);

                // This counting pass runs before any copy so the percentage has a fixed
                // denominator; for example, one measurement with 3 SPL files and 2 OCT files gives
                // 5, and after 2 copies the status shows 40.0.
                int totalFiles = 0;
                foreach (int measNum in measurementNumbers)
                {
                    if (splNumbers != null)
                    {
                        int index = splNumbers.IndexOf(measNum);

                        if (index >= 0)
                            totalFiles += splFiles[index].Count;
                    }

                    // When a LEQPEAK folder exists, the LEQ and PEAK folders are ignored; the copy
                    // loop below uses the same rule, and it must stay in step with this one or the
                    // percentage will not match the files copied.
                    if (leqPeakNumbers != null)
                    {
                        int index = leqPeakNumbers.IndexOf(measNum);

                        if (index >= 0)
                            totalFiles += leqPeakFiles[index].Count;
                    }
                    else
                    {
                        if (leqNumbers != null)
                        {
                            int index = leqNumbers.IndexOf(measNum);

                            if (index >= 0)
                                totalFiles += leqFiles[index].Count;
                        }

                        if (peakNumbers != null)
                        {
                            int index = peakNumbers.IndexOf(measNum);

                            if (index >= 0)
                                totalFiles += peakFiles[index].Count;
                        }
                    }

                    if (OCTNumbers != null)
                    {
                        int index = OCTNumbers.IndexOf(measNum);

                        if (index >= 0)
                            totalFiles += octFiles[index].Count;
                    }
                }

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                int numCopied = 0;
                // Files land in CACHE_PATH plus the serial number; CreateDirectory leaves an
                // existing folder as it is.
                string cacheFolder = CACHE_PATH + this.SerialNumber + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(cacheFolder);

                foreach (int measNum in measurementNumbers)
                {
                    if (splNumbers != null)
                    {
                        int index = splNumbers.IndexOf(measNum);

                        if (index >= 0)
                        {
                            for (int i = 0; i < splFiles[index].Count; i++)
                            {
                                // Only the file name is kept, so files from all five device
                                // folders end up side by side in one cache folder.
                                string filename = cacheFolder + Path.GetFileName(splFiles[index][i]);

                                RetryCopy(splFiles[index][i], filename);

                                // The list entry is replaced in place with the cache path, so
                                // ProcessTimeHistoryFiles reads the local copies rather than the
                                // device files.
                                splFiles[index][i] = filename;

                                // Cancellation is checked after each copy; returning here skips
                                // processing and the Done message, and the file just copied is
                                // left in the cache.
                                if (cancelDownload)
                                    return;

                                ++numCopied;

                                // Percentage is copied divided by total, times 100, rounded to one
                                // decimal; for example, 1 of 3 gives 33.3. totalFiles is at least
                                // 1 here because this line is reached only for a file that was
                                // counted.
                                statusMessage = string.Format(Language.DownloadingTimeHistoryPercent, Math.Round(((float)numCopied / (float)totalFiles) * 100f, 1).ToString("0.0"));
                                InvokeStatusChanged(this);
                            }
                        }
                    }

                    // Same LEQPEAK-over-LEQ/PEAK precedence as in the counting pass.
                    if (leqPeakNumbers != null)
                    {
                        int index = leqPeakNumbers.IndexOf(measNum);

                        if (index >= 0)
                        {
                            for (int i = 0; i < leqPeakFiles[index].Count; i++)
                            {
                                string filename = cacheFolder + Path.GetFileName(leqPeakFiles[index][i]);

                                RetryCopy(leqPeakFiles[index][i], filename);

                                leqPeakFiles[index][i] = filename;

                                if (cancelDownload)
                                    return;

                                ++numCopied;

                                statusMessage = string.Format(Language.DownloadingTimeHistoryPercent, Math.Round(((float)numCopied / (float)totalFiles) * 100f, 1).ToString("0.0"));
                                InvokeStatusChanged(this);
                            }
                        }
                    }
                    else
                    {
                        // Reached only when there is no LEQPEAK folder; LEQ and PEAK files are
                        // then copied separately.
                        if (leqNumbers != null)
                        {
                            int index = leqNumbers.IndexOf(measNum);

                            if (index >= 0)
                            {
                                for (int i = 0; i < leqFiles[index].Count; i++)
                                {
                                    string filename = cacheFolder + Path.GetFileName(leqFiles[index][i]);

                                    RetryCopy(leqFiles[index][i], filename);

                                    leqFiles[index][i] = filename;

                                    if (cancelDownload)
                                        return;

                                    ++numCopied;

                                    statusMessage = string.Format(Language.DownloadingTimeHistoryPercent, Math.Round(((float)numCopied / (float)totalFiles) * 100f, 1).ToString("0.0"));
                                    InvokeStatusChanged(this);
                                }
                            }
                        }

                        if (peakNumbers != null)
                        {
                            int index = peakNumbers.IndexOf(measNum);

                            if (index >= 0)
                            {
                                for (int i = 0; i < peakFiles[index].Count; i++)
                                {
                                    string filename = cacheFolder + Path.GetFileName(peakFiles[index][i]);

                                    RetryCopy(peakFiles[index][i], filename);

                                    peakFiles[index][i] = filename;

                                    if (cancelDownload)
                                        return;

                                    ++numCopied;

                                    statusMessage = string.Format(Language.DownloadingTimeHistoryPercent, Math.Round(((float)numCopied / (float)totalFiles) * 100f, 1).ToString("0.0"));
                                    InvokeStatusChanged(this);
                                }
                            }
                        }
                    }

                    // OCT files are copied independently of the SPL and LEQ/PEAK choice.
                    if (OCTNumbers != null)
                    {
                        int index = OCTNumbers.IndexOf(measNum);

                        if (index >= 0)
                        {
                            for (int i = 0; i < octFiles[index].Count; i++)
                            {
                                string filename = cacheFolder + Path.GetFileName(octFiles[index][i]);

                                RetryCopy(octFiles[index][i], filename);

                                octFiles[index][i] = filename;

                                if (cancelDownload)
                                    return;

                                ++numCopied;

                                statusMessage = string.Format(Language.DownloadingTimeHistoryPercent, Math.Round(((float)numCopied / (float)totalFiles) * 100f, 1).ToString("0.0"));
                                InvokeStatusChanged(this);
                            }
                        }
                    }
                }

                // Timings are written only to the console.
                stopWatch.Stop();
                Console.WriteLine("Download Time: " + stopWatch.Elapsed.ToString());
                stopWatch.Reset();

                stopWatch.Start();
                // All five number/file pairs are passed on; pairs for missing folders are still
                // null.
                ProcessTimeHistoryFiles(measurementNumbers, totalFiles, splNumbers, splFiles, leqPeakNumbers, leqPeakFiles,
                    leqNumbers, leqFiles, peakNumbers, peakFiles, OCTNumbers, octFiles);
                stopWatch.Stop();
                Console.WriteLine("Processing Time: " + stopWatch.Elapsed.ToString());

                statusMessage = Language.Done;
                InvokeStatusChanged(this);
            }
            else if (connection.Type == "TCP/IP")
            {
                statusMessage = Language.StartingDownload;
                InvokeStatusChanged(this);

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                // Unlike the USB path, these lists start empty rather than null, and only SPL,
                // LEQPEAK and OCT are fetched.
                List<int> splNumbers = new List<int>(), leqPeakNumbers = new List<int>(), OCTNumbers = new List<int>();
                List<List<string>> splFiles = new List<List<string>>(), leqPeakFiles = new List<List<string>>(), octFiles = new List<List<string>>();
                int measCount = 0;

                int progress = 0;

                string cacheFolder = CACHE_PATH + this.SerialNumber + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(cacheFolder);

                Dictionary<int, int> splOctaveCount = new Dictionary<int, int>();
                Dictionary<int, int> leqPeakOctaveCount = new Dictionary<int, int>();
                Dictionary<int, int> OCTOctaveCount = new Dictionary<int, int>();

                foreach (int measNum in measurementNumbers)
                {
                    int splOctaveNum = 0, leqPeakOctaveNum = 0, OCTOctaveNum = 0;
                    // The extra info is split on semicolons, and tokens starting with OS, OL and
                    // OO give the octave counts for SPL, LEQPEAK and OCT; a missing token leaves
                    // 0. For example, "OS2;OO1" gives 2, 0 and 1. A token whose remainder is not
                    // an integer makes int.Parse throw.
                    foreach (string s in (core as GoldfishCore).CurrentDownloadExtraInfo[measNum].Split(';'))
                    {
                        if (s.StartsWith("OS"))
                            splOctaveNum = int.Parse(s.Substring(2));
                        else if (s.StartsWith("OL"))
                            leqPeakOctaveNum = int.Parse(s.Substring(2));
                        else if (s.StartsWith("OO"))
                            OCTOctaveNum = int.Parse(s.Substring(2));
                    }

                    // Each type is expected to have its count plus one files, one at offset 0 and
                    // then one per octave; with the example above this adds 3 + 1 + 2 = 6 to
                    // measCount.
                    measCount += splOctaveNum + 1 + (leqPeakOctaveNum + 1) + (OCTOctaveNum + 1);

                    // Dictionary.Add throws if the same measurement number appears twice in
                    // measurementNumbers.
                    splOctaveCount.Add(measNum, splOctaveNum);
                    leqPeakOctaveCount.Add(measNum, leqPeakOctaveNum);
                    OCTOctaveCount.Add(measNum, OCTOctaveNum);
                }

                // Called by DownloadFile with a value p that is added to the count of finished
                // files before dividing by measCount. For example, progress 2, p 0.5 and measCount
                // 6 gives 41.7.
                ProgressDelegate progressDownload = (float p) =>
                {
                    statusMessage = string.Format(Language.DownloadingTimeHistoryPercent,
                        Math.Round((float)((progress + p) / measCount) * 100f, 1).ToString("0.0"));
                    InvokeStatusChanged(this);
                };

                // Each data type has its own try block, so a CommunicationException stops the rest
                // of that type's measurements, while the next type is still attempted. The
                // measurement being fetched when the exception occurs is not added to the lists.
                try
                {
                    foreach (int measNum in measurementNumbers)
                    {
                        List<string> localFilenames = new List<string>();
                        bool goodNum = true;
                        uint blockNum = (uint)measNum;
                        uint offsetNum = 0;

                        // Offsets are requested from 0 upward until the offset passes the octave
                        // count or the instrument reports NotFound. Any other state leaves the
                        // offset unchanged, so the same file is requested again.
                        while (goodNum)
                        {
                            List<byte> file;

                            FileTransferState state = DownloadFile("SPL", blockNum, offsetNum, out file, progressDownload);

                            if (state == FileTransferState.OK)
                            {
                                // Cache names follow "SPL <block> <offset>.dat", for example "SPL
                                // 7 0.dat" for measurement 7, offset 0.
                                string filename = cacheFolder + "SPL " + blockNum + " " + offsetNum + ".dat";

                                // The received List<byte> is copied into an array for
                                // File.WriteAllBytes, which replaces any file of the same name.
                                byte[] fileArray = new byte[file.Count];
                                file.CopyTo(fileArray, 0);

                                File.WriteAllBytes(filename, fileArray);

                                localFilenames.Add(filename);
                                ++offsetNum;

                                // With an octave count of 2, offsets 0, 1 and 2 are downloaded;
                                // after the third the offset becomes 3, which exceeds 2 and ends
                                // the loop.
                                if (offsetNum > splOctaveCount[measNum])
                                    goodNum = false;
                            }
                            else if (state == FileTransferState.NotFound)
                                goodNum = false;

                            // Progress counts every attempt, including NotFound, so a measurement
                            // without a given type still moves the percentage forward.
                            ++progress;

                            statusMessage = string.Format(Language.DownloadingTimeHistoryPercent, Math.Round((float)((float)progress / (float)measCount) * 100f, 1).ToString("0.0"));
                            InvokeStatusChanged(this);
                        }

                        // The file list is added even when empty, for example when offset 0 was
                        // NotFound, so the measurement number is still recorded for this type.
                        splFiles.Add(localFilenames);
                        splNumbers.Add((int)blockNum);
                    }
                }
                catch (CommunicationException)
                {
                }

                try
                {
                    foreach (int measNum in measurementNumbers)
                    {
                        List<string> localFilenames = new List<string>();
                        bool goodNum = true;
                        uint blockNum = (uint)measNum;
                        uint offsetNum = 0;

                        while (goodNum)
                        {
                            List<byte> file;

                            // Same offset loop as SPL, bounded by the OL count.
                            FileTransferState state = DownloadFile("LEQPEAK", blockNum, offsetNum, out file, progressDownload);

                            if (state == FileTransferState.OK)
                            {
                                string filename = cacheFolder + "LEQPEAK " + blockNum + " " + offsetNum + ".dat";

                                byte[] fileArray = new byte[file.Count];
                                file.CopyTo(fileArray, 0);

                                File.WriteAllBytes(filename, fileArray);

                                localFilenames.Add(filename);
                                ++offsetNum;

                                // Stops after offset leqPeakOctaveCount, that is, after count plus
                                // one files.
                                if (offsetNum > leqPeakOctaveCount[measNum])
                                    goodNum = false;
                            }
                            else if (state == FileTransferState.NotFound)
                                goodNum = false;

                            ++progress;

                            statusMessage = string.Format(Language.DownloadingTimeHistoryPercent, Math.Round((float)((float)progress / (float)measCount) * 100f, 1).ToString("0.0"));
                            InvokeStatusChanged(this);
                        }

                        leqPeakFiles.Add(localFilenames);
                        leqPeakNumbers.Add((int)blockNum);
                    }
                }
                catch (CommunicationException)
                {
                }

                try
                {
                    foreach (int measNum in measurementNumbers)
                    {
                        List<string> localFilenames = new List<string>();
                        bool goodNum = true;
                        uint blockNum = (uint)measNum;
                        uint offsetNum = 0;

                        while (goodNum)
                        {
                            List<byte> file;

                            // Same offset loop again for octave data, bounded by the OO count.
                            FileTransferState state = DownloadFile("OCT", blockNum, offsetNum, out file, progressDownload);

                            if (state == FileTransferState.OK)
                            {
                                string filename = cacheFolder + "OCT " + blockNum + " " + offsetNum + ".dat";

                                byte[] fileArray = new byte[file.Count];
                                file.CopyTo(fileArray, 0);

                                File.WriteAllBytes(filename, fileArray);

                                localFilenames.Add(filename);
                                ++offsetNum;

                                // Stops after offset OCTOctaveCount, matching the count plus one
                                // files assumed in measCount.
                                if (offsetNum > OCTOctaveCount[measNum])
                                    goodNum = false;
                            }
                            else if (state == FileTransferState.NotFound)
                                goodNum = false;

                            ++progress;

                            statusMessage = string.Format(Language.DownloadingTimeHistoryPercent, Math.Round((float)((float)progress / (float)measCount) * 100f, 1).ToString("0.0"));
                            InvokeStatusChanged(this);
                        }

                        octFiles.Add(localFilenames);
                        // Stores the block number, which is the measurement number cast to uint,
                        // so it can be looked up by IndexOf later.
                        OCTNumbers.Add((int)blockNum);
                    }
                }
                catch (CommunicationException)
                {
                }

                stopWatch.Stop();
                Console.WriteLine("Download Time: " + stopWatch.Elapsed.ToString());
                stopWatch.Reset();

                stopWatch.Start();

                {
                    // The total is recounted from the files actually written, because measCount is
                    // only the expected number and aborted or missing downloads make the real
                    // count smaller.
                    int totalFiles = 0;
                    foreach (int measNum in measurementNumbers)
                    {
                        int index = splNumbers.IndexOf(measNum);

                        if (index >= 0)
                            totalFiles += splFiles[index].Count;

                        index = leqPeakNumbers.IndexOf(measNum);
                        if (index >= 0)
                            totalFiles += leqPeakFiles[index].Count;

                        index = OCTNumbers.IndexOf(measNum);
                        if (index >= 0)
                            totalFiles += octFiles[index].Count;
                    }

                    // The LEQ and PEAK pairs are passed as null because this path fetches only
                    // combined LEQPEAK data.
                    ProcessTimeHistoryFiles(measurementNumbers, totalFiles, splNumbers, splFiles,
                        leqPeakNumbers, leqPeakFiles, null, null, null, null, OCTNumbers, octFiles);
                }
                
                stopWatch.Stop();
                Console.WriteLine("Processing Time: " + stopWatch.Elapsed.ToString());

                // Done is reported even if a CommunicationException cut a data type short, since
                // those exceptions are caught and ignored above.
                statusMessage = Language.Done;
                InvokeStatusChanged(this);
            }
        }
    }
}
