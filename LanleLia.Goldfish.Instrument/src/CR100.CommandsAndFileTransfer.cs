/*
 * Parses the instrument's text replies to status queries into fields, and runs a block-by-block
 * file transfer over the same connection. GetInfo, GetInfo2 and GetIdn send a query, then
 * sleep-poll until the matching Process method sets a field, or until 15 s pass. DownloadFile and
 * UploadFile set fileTransfer to InProgress, send FILE commands, and block in FileWait. Meanwhile
 * the reply handlers check each reply against the shared transaction counter, request the next
 * block, and end the transfer through CleanupDownload. The block list, block number and size,
 * stored request fields and BinaryMode are shared by all of these steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using LanleLia.Extra;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Data;
using LanleLia.Squid.Instrument;

using LanleLia.Goldfish.Data;
using LanleLia.Goldfish.Stream;

namespace LanleLia.Goldfish.Instrument
{
    public partial class CR100 : SLM
    {
        #region Private Variables

        /// <summary>
        /// Receives the share of the file transferred so far, computed in ProcessFileDownload2 as
        /// bytes received over the expected length; when that length is only the 0x8000 fallback,
        /// the value can pass 1.
        /// </summary>
        public delegate void ProgressDelegate(float progress);

        #endregion
        #region Private Methods

        private void ProcessInfo(String data)
        {
            // Replies must be longer than their five-character prefix; shorter ones are ignored
            // and instrumentInfo keeps its value.
            if (data.Length <= 5) return;

            data = data.Remove(0, 5);
            try {
                // Runs of spaces collapse; only tokens 0, 2, 7 and 8 are read, so a reply needs at
                // least nine tokens, or the index throws and the reply is dropped.
                var dataValues = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var info = new Info();
                info.vBatt = int.Parse(dataValues[0]);
                info.preampTemp = int.Parse(dataValues[2]);
                info.vIn = int.Parse(dataValues[7]);
                info.vExt = int.Parse(dataValues[8]);
                // Set only after every field has parsed, so GetInfo's wait ends only on a complete
                // reply; any failure leaves instrumentInfo untouched and the catches below swallow
                // it.
                instrumentInfo = info;
            }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentException) { }
            catch (FormatException) { }
        }

        /// <summary>
        /// Holds the four integers of an INFO reply and turns them into a BatteryState.
        /// </summary>
        private class Info
        {
            public int vBatt;
            public int preampTemp;
            public int vIn;
            public int vExt;
            internal BatteryState GetBatteryState()
            {
                // Level is a piecewise linear map of vBatt with integer division, and the segments
                // meet at their ends: 4200 gives 10, 4500 gives 30, 5000 gives 75, 5200 gives 87.
                // For example 5100 gives 75 + 100 * 10 / 166 = 75 + 6 = 81, and 5600 gives 87 +
                // 4000 / 310 = 99. Above 5600 it is 100; at or below 4000 it stays 0.
                int level = 0;
                if (vBatt > 5600)
                    level = 100;
                else if (vBatt > 5200)
                    level = 87 + (vBatt - 5200) * 10 / 310;
                else if (vBatt > 5000)
                    level = 75 + (vBatt - 5000) * 10 / 166;
                else if (vBatt > 4500)
                    level = 30 + (vBatt - 4500) * 10 / 111;
                else if (vBatt > 4200)
                    level = 10 + (vBatt - 4200) * 10 / 150;
                else if (vBatt > 4000)
                    level = (vBatt - 4000) * 10 / 200;
                
                // At or above 11000, vIn means external power without charging; above vBatt but
                // below 11000 it means external and charging; otherwise internal battery. With
                // vBatt 5000, vIn 6000 reports charging while 12000 does not.
                BatteryState.PowerSource source = BatteryState.PowerSource.InternalBattery;
                bool charging = false;
                if (vIn >= 11000)
                    source = BatteryState.PowerSource.ExternalPower;
                else if (vIn > vBatt)
                {
                    source = BatteryState.PowerSource.ExternalPower;
                    charging = true;
                }

                // The reported voltage is vIn divided by 1000, so 12000 becomes 12.0.
                return new BatteryState(level, (float) vIn / 1000.0f, charging, source);
            }
        }

        private void ProcessInfo2(String data)
        {
            // Same prefix rule as ProcessInfo, with a six-character prefix; instrumentInfo2 is
            // left alone on short replies.
            if (data.Length <= 6) return;

            data = data.Remove(0, 6);
            try
            {
                // Needs eight tokens; measCount, signal strength and connection type are integers,
                // the rest floating point.
                var dataValues = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var info = new Info2();
                info.measCount = int.Parse(dataValues[0]);
                // float.Parse and double.Parse here use Converter.INTERNAL_CULTURE, as the
                // live-data parse does.
                info.memoryFree = float.Parse(dataValues[1], Converter.INTERNAL_CULTURE);
                info.audioFree = float.Parse(dataValues[2], Converter.INTERNAL_CULTURE);
                info.modemSignalStrength = int.Parse(dataValues[3]);
                info.modemConnType = int.Parse(dataValues[4]);
                info.hdop = float.Parse(dataValues[5], Converter.INTERNAL_CULTURE);
                info.latitude = double.Parse(dataValues[6], Converter.INTERNAL_CULTURE);
                info.longitude = double.Parse(dataValues[7], Converter.INTERNAL_CULTURE);
                // As in ProcessInfo, the field is set only after all eight values parse, which is
                // what ends GetInfo2's wait.
                instrumentInfo2 = info;
            }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentException) { }
            catch (FormatException) { }
        }

        /// <summary>
        /// Holds the eight values of an INFO2 reply; only the modem fields are turned into a state
        /// object here.
        /// </summary>
        private class Info2
        {
            public int measCount;
            public float memoryFree;
            public float audioFree;
            public int modemSignalStrength;
            public int modemConnType;
            public float hdop;
            public double latitude;
            public double longitude;
            internal ModemState GetModemState()
            {
                string connType = "";
                switch (modemConnType)
                {
                    case 0:
                        connType = "GPRS";
                        break;
                    case 1:
                        connType = "EGPRS";
                        break;
                    case 2:
                        connType = "WCDMA";
                        break;
                    case 3:
                        connType = "UMTS";
                        break;
                    default:
                        connType = "UNKNOWN";
                        break;
                }
                int signalStrength = 0;
                // A raw value of 99 reports 0; any other is scaled so that 31 maps to 100 and then
                // truncated. For example 15 gives 15 / 31 * 100 = 48.4, stored as 48; values above
                // 31 give more than 100.
                if (modemSignalStrength != 99)
                    signalStrength=(int) (((float) modemSignalStrength / 31.0f) * 100.0f);
                return new ModemState(connType, signalStrength);
            }
        }

        private void ProcessIdn(String data)
        {
            // Four-character prefix; shorter replies leave the identity fields unchanged.
            if (data.Length <= 4) return;

            data = data.Remove(0, 4);
            try
            {
                // Tokens are subtype, serial number and firmware version. The first two are
                // assigned before the version is parsed, so a bad version string still updates
                // them while firmwareVersion stays null and GetIdn keeps waiting.
                var dataValues = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                subType = dataValues[0];
                serialNumber = dataValues[1];
                // Version needs two to four dot-separated numeric parts, such as 1.2.3; other text
                // throws and is swallowed below.
                firmwareVersion = new Version(dataValues[2]);
            }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentException) { }
            catch (FormatException) { }
        }

        private void ProcessLiveData(String data)
        {
            // After the five-character prefix come three forms. STOPPED turns live mode off.
            // RUNNING with channel names rebuilds livedata. Any other line is a row of values
            // written into livedata by position, so it only lines up with the channels of the last
            // RUNNING header.
            if (data.Length <= 5) return;

            data = data.Remove(0, 5);
            if (data.StartsWith("STOPPED"))
            {
                liveEnabled = false;
            }
            else if (data.StartsWith("RUNNING"))
            {
                livedata.Clear();
                String[] values = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Token 0 is the RUNNING word itself, so channel names start at token 1; each gets
                // an AcousticValue in the order that value rows use.
                for (int i = 1; i < values.Length; i++)
                {
                    String rawName = values[i];
                    String name = "";
                    // OCT plus a number names an octave band by its stored index; 3OCT names a
                    // third-octave band, with a 3 appended to the name. A suffix that is not a
                    // number keeps the raw token as the name.
                    if (rawName.StartsWith("OCT"))
                    {
                        try
                        {
                            name = GoldfishMeasurement.GetBandName_Storage(int.Parse(rawName.Substring(3)));
                        }
                        catch (FormatException)
                        {
                            name = rawName;
                        }
                    }
                    else if (rawName.StartsWith("3OCT"))
                    {
                        try
                        {
                            name = GoldfishMeasurement.GetBandNameThird_Storage(int.Parse(rawName.Substring(4))) + "3";
                        }
                        catch (FormatException)
                        {
                            name = rawName;
                        }
                    }
                    else
                    {
                        bool categoryMatch = false;
                        foreach (LiveDataType type in SupportedLiveDataTypes)
                        {
                            // Overall channels (the Sequence and Seconds types; bands came as OCT
                            // above) are matched ignoring case, and the stored name takes the
                            // casing of the supported type.
                            if ((type.category == LiveDataCategory.Sequence || type.category == LiveDataCategory.Seconds) && rawName.ToUpperInvariant() == type.type.ToUpperInvariant())
                            {
                                name = type.type;
                                categoryMatch = true;
                                break;
                            }
                        }
                        // Names matching no supported type are kept exactly as sent.
                        if (!categoryMatch)
                            name = rawName;
                    }
                    // Each channel starts at 0 dB until the next value row arrives.
                    livedata.Add(new AcousticValue(name, 0, "dB"));
                }
            }
            else {
                try
                {
                    // A row holds one number per channel, then the run duration, then a flag token
                    // read character by character. For "45.2 50.1 12 FFT", channels 0 and 1 get
                    // 45.2 and 50.1, the duration is 12, and the third flag T sets Running.
                    String[] values = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    char[] decoration = values[values.Length - 1].ToCharArray();

                    for (int i = 0; i < (values.Length - 2); i++)
                    {
                        try
                        {
                            float val = float.Parse(values[i], Converter.INTERNAL_CULTURE);
                            // A T in flag position 0 adds 1000 to every channel of the row and a T
                            // in position 1 adds 2000, so TT adds 3000.
                            if (decoration[0] == 'T')
                                val += 1000.0f;
                            if (decoration[1] == 'T')
                                val += 2000.0f;
                            livedata[i].Value = val;
                        }
                        catch (FormatException)
                        {
                            // Only this channel becomes NaN; the rest of the row is still applied.
                            livedata[i].Value = float.NaN;
                        }
                    }
                    try
                    {
                        float val = float.Parse(values[values.Length - 2], Converter.INTERNAL_CULTURE);
                        // With a third flag character, status comes from it. With only two, a
                        // positive duration means Running and 0 or less means Stopped.
                        if (decoration.Length >= 3)
                        {
                            if (decoration[2] == 'T')
                                currentStatus = Status.Running;
                            else
                                currentStatus = Status.Stopped;
                        }
                        else
                        {
                            if (val > 0)
                                currentStatus = Status.Running;
                            else
                                currentStatus = Status.Stopped;
                        }
                        _runDuration = val;
                    }
                    catch (FormatException)
                    {
                        // An unparsable duration becomes NaN, and status keeps its old value
                        // because the exception skips the status branch.
                        _runDuration = float.NaN;
                    }
                    // Listeners are told once per row, after channels and status are set. An empty
                    // row, or a flag token too short for the positions read, throws
                    // IndexOutOfRangeException into the catch below, and no notification is sent.
                    InvokeLevelChanged(this);
                }
                catch (IndexOutOfRangeException) { }
            }
        }

        private void ProcessMeasure(String data)
        {
            // Eight-character prefix; text other than STOPPED or RUNNING leaves the status as it
            // was.
            if (data.Length <= 8) return;

            data = data.Remove(0, 8);
            if (data.StartsWith("STOPPED"))
            {
                currentStatus = Status.Stopped;
            }
            else if (data.StartsWith("RUNNING"))
            {
                currentStatus = Status.Running;
            }
        }

        private void ProcessClock(String data)
        {
            if (data.Length <= 6) return;

            data = data.Remove(0, 6);
            try
            {
                // The "s" pattern is the sortable yyyy-MM-ddTHH:mm:ss form, so a reply with a
                // zone, fraction or other layout is rejected and currentTime keeps its previous
                // value.
                currentTime = DateTime.ParseExact(data, "s", null);
            }
            catch (ArgumentException) { }
            catch (FormatException) { }
        }

        private void GetInfo()
        {
            // No query is sent while a file transfer is in progress; instrumentInfo then keeps its
            // previous value.
            if (fileTransfer == FileTransferState.InProgress) return;
            // Cleared first so the loop can tell a new reply from an old one; ProcessInfo sets it
            // once a full reply parses.
            instrumentInfo = null;
            try
            {
                connection.Send("INFO?\r\n");
                int wait = 0;
                // Polls every 100 ms and gives up after 15000 ms, that is 150 polls. The timeout
                // is caught below, so callers get a null instrumentInfo rather than an exception.
                // The reply must be handled on another thread, since this one only sleeps.
                while (instrumentInfo == null)
                {
                    Thread.Sleep(100);
                    wait += 100;
                    if (wait >= 15000)
                        throw new TimeoutException();
                }
            }
            catch (TimeoutException) { }
        }

        private void GetInfo2()
        {
            // Same pattern as GetInfo, waiting up to 15 s for ProcessInfo2 to set instrumentInfo2.
            if (fileTransfer == FileTransferState.InProgress) return;
            instrumentInfo2 = null;
            try
            {
                connection.Send("INFO2?\r\n");
                int wait = 0;
                while (instrumentInfo2 == null)
                {
                    Thread.Sleep(100);
                    wait += 100;
                    if (wait >= 15000)
                        throw new TimeoutException();
                }
            }
            catch (TimeoutException) { }
        }

        private void GetIdn()
        {
            // Unlike GetInfo and GetInfo2, this does not check for a running file transfer; on
            // timeout firmwareVersion stays null.
            firmwareVersion = null;
            try
            {
                connection.Send("IDN?\r\n");
                int wait = 0;
                while (firmwareVersion == null)
                {
                    Thread.Sleep(100);
                    wait += 100;
                    if (wait >= 15000)
                        throw new TimeoutException();
                }
            }
            catch (TimeoutException) { }
        }

        #endregion
        #region Public Methods

        public override void StopCommunication()
        {
            connection.DataReceived -= ProcessData;
        }

        public override void StartCommunication()
        {
            // Each call adds one subscription, so calling it twice without StopCommunication would
            // hand every event to ProcessData twice.
            connection.DataReceived += ProcessData;
        }
        public override string ToString()
        {
            return Name;
        }

        #region Simple Commands

        #region File transfer

        /// <summary>
        /// InProgress is the only state FileWait waits on. Handlers leave it through
        /// CleanupDownload, or by setting OK after an accepted open or find.
        /// </summary>
        private enum FileTransferState { InProgress, NotFound, Error, OK }
        private struct DownloadTask
        {
            public String type;
            public int[] measurements;
            public int[] subNumbers;
        }

        private FileTransferState DownloadFile(string type, UInt32 sequenceNum, UInt32 orderNum, out List<Byte> data, ProgressDelegate progress)
        {
            // Up to three tries, and only a try ending in Error is retried, so NotFound or OK
            // stops the loop. Each try opens the file, waits for the reply, then downloads from
            // block 0 while ProcessFileDownload1 and ProcessFileDownload2 fetch block after block.
            // On OK the blocks are joined; on NotFound, data stays null; a final Error throws, and
            // every exception leaves as CommunicationException.
            data = null;
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    fileTransfer = FileTransferState.InProgress;
                    FileOpen(type, sequenceNum, orderNum);
                    FileWait();

                    if (fileTransfer == FileTransferState.OK)
                    {
                        fileTransfer = FileTransferState.InProgress;
                        // For SETTING and OVER no length is read, so their downloads run until the
                        // instrument answers EOF. For other types ProcessFileDownload2 stops as
                        // soon as the blocks received cover the length read from block 0.
                        fileSupportsQuickQuit = (fileOpenType != "SETTING" && fileOpenType!="OVER");
                        // 0 means the length is not yet known; ProcessFileDownload2 fills it from
                        // block 0 for the types it can read.
                        fileLength = 0;
                        fileProgress = progress;
                        FileDownload(0, FileBlockSize(fileOpenType));
                        FileWait();
                    }

                    if (fileTransfer != FileTransferState.Error)
                        break;
                }

                if (fileTransfer == FileTransferState.OK)
                {
                    data = new List<Byte>();
                    if (fileTransferBlockList.Count > 0)
                    {
                        foreach (byte[] block in fileTransferBlockList)
                        {
                            data.AddRange(block);
                        }
                    }
                }
                else if (fileTransfer == FileTransferState.Error)
                {
                    throw new Exception();                    
                }
                // Cleared after use so the next transfer starts with an empty list.
                fileTransferBlockList.Clear();

                return fileTransfer;
            }
            catch (Exception e)
            {
                throw new CommunicationException("error downloading file", e);
            }
        }

        private void FileWait()
        {
            // Every reply handler resets downloadWaitCounter, so the 10000 ms limit counts time
            // since the last reply, not the whole transfer. A long download can take any time as
            // long as each reply comes within 10 s. On timeout CleanupDownload sets Error, which
            // ends the loop.
            downloadWaitCounter = 0;
            while (fileTransfer == FileTransferState.InProgress)
            {
                System.Threading.Thread.Sleep(10);
                downloadWaitCounter += 10;
                if (downloadWaitCounter >= 10000)
                    CleanupDownload(FileTransferState.Error);                
            }
        }

        private FileTransferState UploadFile(string type, byte[] data)
        {
            // Only SETTING uploads are handled; other types throw before anything is sent, outside
            // the try, so that exception is not wrapped.
            if (type != "SETTING")
                throw new NotImplementedException();
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    fileTransfer = FileTransferState.InProgress;
                    FileOpen(type, 0, 0);
                    FileWait();

                    if (fileTransfer == FileTransferState.OK)
                    {
                        fileTransferBlockList.Clear();
                        // Data is cut into FileBlockSize blocks, 0x800 = 2048 bytes for SETTING,
                        // so 4096 bytes make two blocks. The length must be a multiple of the
                        // block size: a shorter last block reads past the end, throws, and
                        // surfaces as CommunicationException.
                        UInt32 blockSize = FileBlockSize(fileOpenType);
                        int ix = 0;
                        while (ix < data.Length)
                        {
                            byte[] block = new byte[blockSize];
                            for (int j = 0; j < blockSize; j++)
                            {
                                block[j] = data[ix+j];
                            }
                            fileTransferBlockList.Add(block);
                            ix += (int) blockSize;
                        }
                        fileTransfer = FileTransferState.InProgress;
                        // Only block 0 is sent here; ProcessFileUpload sends each next block after
                        // the instrument confirms the previous one.
                        FileUpload(0, blockSize);
                        FileWait();
                    }

                    if (fileTransfer != FileTransferState.Error)
                        break;
                }

                if (fileTransfer == FileTransferState.Error)
                {
                    throw new Exception();
                }
                fileTransferBlockList.Clear();

                return fileTransfer;
            }
            catch (Exception e)
            {
                throw new CommunicationException("error uploading file", e);
            }
        }       

        private void FileOpen(string fileType, UInt32 seqNo, UInt32 ordNo)
        {
            // The counter is raised before every command because each reply must echo the latest
            // value; handlers treat an older one as Error.
            fileTransactionCounter++;
            // The counter is 8 hex digits, the type left-aligned in 12 characters, then sequence
            // and order as 8 hex digits each. Counter 1, type SPL, sequence 5, order 0 gives FILE
            // OPEN00000001SPL         0000000500000000.
            string cmd = string.Format("FILE OPEN{0:X8}{1,-12}{2:X8}{3:X8}\r\n", fileTransactionCounter, fileType, seqNo, ordNo);
            connection.Send(cmd);

            // Stored so ProcessFileOpen can check the reply against them and ResendFileOpen can
            // repeat the request.
            fileOpenType = fileType;
            fileOpenSeqNo = seqNo;
            fileOpenOrdNo = ordNo;
         
            fileTransferBlockList = new List<byte[]>();
        }

        /// <summary>
        /// Same framing as FileOpen, with a time field in place of sequence and order. The found
        /// time, sequence and order are zeroed until ProcessFileFind fills them from a RDY reply.
        /// </summary>
        private void FileFind(string fileType, UInt32 time)
        {
            fileTransactionCounter++;
            string cmd = string.Format("FILE FIND{0:X8}{1,-12}{2:X8}\r\n", fileTransactionCounter, fileType, time);
            connection.Send(cmd);  
            
            fileFindType = fileType;
            fileFindTime = time;
            fileFindFoundTime = 0;
            fileFindSeqNo = 0;
            fileFindOrdNo = 0;            
        }

        private void FileDownload(UInt32 blockNumber, UInt32 blockSize)
        {
            fileTransactionCounter++;
            // BinaryMode stays on from this request until CleanupDownload turns it off at the end
            // of the transfer.
            connection.BinaryMode = true;
            string cmd = string.Format("FILE DOWNLOAD{0:X8}{1:X8}{2:X8}\r\n", fileTransactionCounter, blockNumber, blockSize);
            connection.Send(cmd);
            fileTransferBlockNo = blockNumber;
            fileTransferBlockSize = blockSize;
            // downloadBlock collects the reply chunks for this block in ProcessFileDownload1.
            downloadBlock = "";
        }

        private void FileUpload(UInt32 blockNumber, UInt32 blockSize)
        {
            fileTransactionCounter++;
            connection.BinaryMode = true;
            // The header ends in |[, followed by the raw block bytes, then ] and CRLF;
            // fileTransferBlockList must already hold the block at blockNumber.
            string cmd = string.Format("FILE UPLOAD{0:X8}{1:X8}{2:X8}|[", fileTransactionCounter, blockNumber, blockSize);
            connection.Send(cmd);
            connection.Send(fileTransferBlockList[(int)blockNumber]);
            connection.Send("]\r\n");
            fileTransferBlockNo = blockNumber;
            fileTransferBlockSize = blockSize;
        }

        private static uint FileBlockSize(string type)
        {
            // These five types use 0x4000 = 16384 bytes per block; any other type, SETTING
            // included, uses 0x800 = 2048.
            return (type == "OVER" || type == "SPL" || type == "LEQPEAK" || type == "OCT" || type == "RECORD") ? 0x4000u : 0x800u;
        }

        private void ResendFileOpen()
        {
            // Used on a BSY reply: repeats the stored request with a fresh counter, so only the
            // reply to this resend is accepted, and drops any blocks collected so far.
            fileTransactionCounter++;
            string cmd = string.Format("FILE OPEN{0:X8}{1,-12}{2:X8}{3:X8}\r\n", fileTransactionCounter, fileOpenType, fileOpenSeqNo, fileOpenOrdNo);
            connection.Send(cmd);            
            fileTransferBlockList = new List<byte[]>();
        }

        private void ResendFileFind()
        {
            fileTransactionCounter++;
            string cmd = string.Format("FILE FIND{0:X8}{1,-12}{2:X8}\r\n", fileTransactionCounter, fileFindType, fileFindTime);
            connection.Send(cmd);
        }

        private void ResendFileDownload()
        {
            // Asks again for the same block number and size and empties downloadBlock, so chunks
            // of the busy reply do not mix into the next one.
            fileTransactionCounter++;
            connection.BinaryMode = true;
            string cmd = string.Format("FILE DOWNLOAD{0:X8}{1:X8}{2:X8}\r\n", fileTransactionCounter, fileTransferBlockNo, fileTransferBlockSize);
            connection.Send(cmd);
            downloadBlock = "";
        }

        private void ResendFileUpload()
        {
            fileTransactionCounter++;
            connection.BinaryMode = true;
            // The resend carries the header, the block data and its framing, as FileUpload does.
            string cmd = string.Format("FILE UPLOAD{0:X8}{1:X8}{2:X8}|[", fileTransactionCounter, fileTransferBlockNo, fileTransferBlockSize);
            connection.Send(cmd);
            connection.Send(fileTransferBlockList[(int)fileTransferBlockNo]);
            connection.Send("]\r\n");
        }

        private void CleanupDownload(FileTransferState state)
        {
            // Ends a transfer in the given state and clears the stored request fields. Blocks are
            // dropped here only on Error; on OK they stay for DownloadFile to join.
            fileTransfer = state;
            fileOpenType = "";
            fileOpenSeqNo = 0;
            fileOpenOrdNo = 0;
            fileTransferBlockNo = 0;
            fileTransferBlockSize = 0;
            fileFindType = "";
            fileFindTime = 0;
            downloadBlock = "";
            if (state == FileTransferState.Error)
            {
                fileTransferBlockList.Clear();
            }
            // BinaryMode is left off whatever the outcome.
            connection.BinaryMode = false;
        }

        private void ProcessFileOpen(String data)
        {
            // The reply is FILE OPEN (9 characters), one skipped character, the 8-digit counter,
            // then the status word. Any reply counts as activity for FileWait's timeout.
            downloadWaitCounter = 0;
            data = data.Substring(9);
            if (Convert.ToUInt32(data.Substring(1, 8), 16) != fileTransactionCounter)
            {
                CleanupDownload(FileTransferState.Error);
                return;
            }
            data = data.Substring(9);
            if (data.StartsWith("RDY"))
            {
                // After RDY come a 12-character type at offset 4, then time, sequence and order as
                // 8 hex digits at offsets 16, 24 and 32.
                string type = data.Substring(4, 12).Trim().ToUpperInvariant();
                UInt32 time = Convert.ToUInt32(data.Substring(16, 8), 16);
                UInt32 seqNo = Convert.ToUInt32(data.Substring(24, 8), 16);
                UInt32 ordNo = Convert.ToUInt32(data.Substring(32, 8), 16);

                // The echoed type, sequence and order must match the request. An OVER request
                // answered as BUSY and a RECORD request answered as VOICE TAG are accepted. RECORD
                // answered as NO TAG means NotFound; any other mismatch is Error.
                if (fileOpenType != type || fileOpenSeqNo != seqNo || fileOpenOrdNo != ordNo)
                {
                    bool accepted = (fileOpenType == "OVER" && type == "BUSY") || (fileOpenType == "RECORD" && type == "VOICE TAG");
                    if (!accepted)
                    {
                        if (fileOpenType == "RECORD" && type == "NO TAG")
                            CleanupDownload(FileTransferState.NotFound);
                        else
                            CleanupDownload(FileTransferState.Error);
                        return;
                    }
                }
                fileTransfer = FileTransferState.OK;
            }
            else if (data.StartsWith("BSY"))
            {
                // The state stays InProgress, so FileWait keeps waiting for the reply to the
                // resend.
                ResendFileOpen();
            }
            else if (data.StartsWith("NEG"))
            {
                CleanupDownload(FileTransferState.NotFound);
            }
            else
            {
                CleanupDownload(FileTransferState.Error);
            }
        }

        private void ProcessFileFind(String data)
        {
            // Same layout and checks as ProcessFileOpen, plus the echoed request time at offset
            // 40, which is compared in place of sequence and order. The found time, sequence and
            // order at offsets 16, 24 and 32 are stored on success.
            downloadWaitCounter = 0;
            data = data.Substring(9);
            if (Convert.ToUInt32(data.Substring(1, 8), 16) != fileTransactionCounter)
            {
                CleanupDownload(FileTransferState.Error);
                return;
            }
            data = data.Substring(9);
            if (data.StartsWith("RDY"))
            {
                string type = data.Substring(4, 12).Trim().ToUpperInvariant();
                UInt32 foundTime = Convert.ToUInt32(data.Substring(16, 8), 16);
                UInt32 seqNo = Convert.ToUInt32(data.Substring(24, 8), 16);
                UInt32 ordNo = Convert.ToUInt32(data.Substring(32, 8), 16);
                UInt32 time = Convert.ToUInt32(data.Substring(40, 8), 16);

                if (fileFindType != type || fileFindTime != time)
                {
                    bool accepted = (fileFindType == "OVER" && type == "BUSY") || (fileFindType == "RECORD" && type == "VOICE TAG");
                    if (!accepted)
                    {
                        if (fileFindType == "RECORD" && type == "NO TAG")
                            CleanupDownload(FileTransferState.NotFound);
                        else
                            CleanupDownload(FileTransferState.Error);
                        return;
                    }
                }
                fileFindFoundTime = foundTime;
                fileFindSeqNo = seqNo;
                fileFindOrdNo = ordNo;
                fileTransfer = FileTransferState.OK;
            }
            else if (data.StartsWith("BSY"))
            {
                ResendFileFind();
            }
            else if (data.StartsWith("NEG"))
            {
                CleanupDownload(FileTransferState.NotFound);
            }
            else
            {
                CleanupDownload(FileTransferState.Error);
            }
        }

        private void ProcessFileDownload1(String data)
        {
            // A block reply can arrive in pieces, so chunks are appended until at least the
            // 52-character header is present. After FILE DOWNLOAD (13 characters), a skipped
            // character and the 8-digit counter comes the status word.
            downloadBlock += data;
            downloadWaitCounter = 0;
            if (downloadBlock.Length < 52) return;
            
            String newData = downloadBlock.Substring(13);
            if (Convert.ToUInt32(newData.Substring(1, 8), 16) != fileTransactionCounter)
            {
                CleanupDownload(FileTransferState.Error);
                return;
            }
            newData = newData.Substring(9);
            if (newData.StartsWith("RDY"))
            {
                // A RDY reply is complete at 52 header characters plus the payload; a 0x4000 block
                // needs 16436 characters. Until then the method returns and waits for more chunks.
                if (downloadBlock.Length == (fileTransferBlockSize + 52))
                {
                    ProcessFileDownload2(downloadBlock);
                    downloadBlock = "";
                    return;
                }
            }
            else if (newData.StartsWith("BSY"))
            {
                ResendFileDownload();
            }
            else if (newData.StartsWith("EOF"))
            {
                // EOF means there is no block at that number, and the transfer ends OK with the
                // blocks already collected; this is how SETTING and OVER downloads end.
                CleanupDownload(FileTransferState.OK);
            }
            else
            {
                CleanupDownload(FileTransferState.Error);
            }
        }

        private void ProcessFileDownload2(String data)
        {
            // Offset 22 (13 + 9) starts at the status word, so block number, size and checksum sit
            // at offsets 4, 12 and 20 and the payload starts at 30; 22 + 30 = 52, the header
            // length ProcessFileDownload1 waits for.
            data = data.Substring(22);

            UInt32 blockNumber = Convert.ToUInt32(data.Substring(4, 8), 16);
            UInt32 blockSize = Convert.ToUInt32(data.Substring(12, 8), 16);
            UInt32 checksum = Convert.ToUInt32(data.Substring(20, 8), 16);

            if (blockNumber != fileTransferBlockNo || blockSize != fileTransferBlockSize)
            {
                CleanupDownload(FileTransferState.Error);
                return;
            }

            // A checksum mismatch ends the transfer as Error, and DownloadFile may then retry from
            // a new open.
            byte[] subset = Converter.StringToBytes(data.Substring(30, (int)fileTransferBlockSize));
            if (FileChecksum(subset) != checksum)
            {
                CleanupDownload(FileTransferState.Error);
                return;
            }

            fileTransferBlockList.Add(subset);
            if (fileSupportsQuickQuit)
            {
                // For SPL, LEQPEAK, OCT and RECORD, block 0 yields the file length, read from a
                // stream over that block; for other quick-quit types fileLength stays 0.
                if (blockNumber == 0 && fileLength == 0){
                    if (fileOpenType == "SPL") {
                        fileLength = (uint) GFWaveStream.GetLength<SPLStream>(new MemoryStream(subset, false));
                    } else if (fileOpenType == "LEQPEAK") {
                        fileLength = (uint) GFWaveStream.GetLength<LEQPeakStream>(new MemoryStream(subset, false));
                    } else if (fileOpenType == "OCT") {
                        fileLength = (uint) GFWaveStream.GetLength<OctaveStream>(new MemoryStream(subset, false));
                    } else if (fileOpenType == "RECORD"){
                        fileLength = (uint) GFWaveStream.GetLength<GFWaveStream>(new MemoryStream(subset, false));
                    }
                }
                // With 16384-byte blocks and a length of 20000, block 0 gives 16384 < 20000, so
                // the next block is fetched; block 1 gives 32768 >= 20000, so the download ends OK
                // without asking for block 2. A fileLength still 0 ends it after block 0.
                if (fileLength <= fileTransferBlockSize * (fileTransferBlockNo+1))
                {                    
                    CleanupDownload(FileTransferState.OK);
                    return;
                }
            }

            if (fileProgress != null)
            {
                // With no known length, 0x8000 = 32768 is kept as the length for the rest of the
                // transfer. With 2048-byte blocks, block 0 reports 0.0625 and block 15 reports 1.
                if (fileLength == 0)
                    fileLength = 0x8000;
                fileProgress((float)(fileTransferBlockSize * (fileTransferBlockNo+1)) / (float)fileLength);
            }

            // Continues the chain; each reply asks for one more block until EOF, a stop above, or
            // an error.
            FileDownload(fileTransferBlockNo + 1, fileTransferBlockSize);
        }

        private void ProcessFileUpload(string data)
        {
            // The reply is FILE UPLOAD (11 characters), a skipped character, the counter, then the
            // status. RDY echoes block number, size and a checksum that must equal FileChecksum of
            // the block sent.
            downloadWaitCounter = 0;
            string newData = data.Substring(11);
            if (Convert.ToUInt32(newData.Substring(1, 8), 16) != fileTransactionCounter)
            {
                CleanupDownload(FileTransferState.Error);
                return;
            }

            newData = newData.Substring(9);
            if (newData.StartsWith("RDY"))
            {
                UInt32 blockNumber = Convert.ToUInt32(newData.Substring(4, 8), 16);
                UInt32 blockSize = Convert.ToUInt32(newData.Substring(12, 8), 16);
                UInt32 checksum = Convert.ToUInt32(newData.Substring(20, 8), 16);
                if (blockNumber != fileTransferBlockNo || blockSize != fileTransferBlockSize)
                {
                    CleanupDownload(FileTransferState.Error);
                    return;
                }

                if (FileChecksum(fileTransferBlockList[(int)blockNumber]) != checksum)
                {
                    CleanupDownload(FileTransferState.Error);
                    return;
                }

                fileTransferBlockNo++;
                // With two blocks, the reply to block 1 raises the number to 2, equal to the
                // count, so nothing more is sent.
                if (fileTransferBlockNo >= fileTransferBlockList.Count)
                {
                    CleanupDownload(FileTransferState.OK);
                    return;
                }

                FileUpload(fileTransferBlockNo, fileTransferBlockSize);
            }
            else if (newData.StartsWith("BSY"))
            {
                // The current block is sent again with a new counter.
                ResendFileUpload();
            }
            else if (newData.StartsWith("EOF"))
            {
                CleanupDownload(FileTransferState.OK);
            }
            else
            {
                CleanupDownload(FileTransferState.Error);
            }
        }

        private static UInt32 FileChecksum(byte[] data)
        {
            // Sums the data as little-endian 32-bit words, so bytes 01 02 03 04 form 0x04030201;
            // in the default unchecked context the sum wraps past 0xFFFFFFFF. The length must be a
            // multiple of 4, as 2048- and 16384-byte blocks are; otherwise the reads at i + 1 to i
            // + 3 go past the end.
            UInt32 checksum = 0;
            for (UInt32 i = 0; i < data.Length; i += 4)
            {
                UInt32 word = data[i];
                word += ((UInt32)data[i + 1]) << 8;
                word += ((UInt32)data[i + 2]) << 16;
                word += ((UInt32)data[i + 3]) << 24;
                checksum += word;
            }
            return checksum;
        }

        #endregion

        #endregion

        #endregion

        #region Unsupported MIM calls

        public override void MeasurementRestart()
        {
            // Callers should check SupportsMeasurementRestart, which is false, before calling
            // this.
            throw new NotImplementedException();
        }

        public override bool SupportsMeasurementRestart
        {
            get { return false; }
        }

        public override void ForceStatusUpdate()
        {
            // Not supported: status is instead updated as ProcessLiveData and ProcessMeasure
            // handle replies.
            throw new NotImplementedException();
        }


        #endregion
    }
}
