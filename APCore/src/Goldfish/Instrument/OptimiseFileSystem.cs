/*
 * Splits an instrument's card into 1022 quota units among six recording partitions and works out
 * how long each can record. Either constructor fills parallel per-partition arrays in FileType
 * order and marks partitions Used from capability flags and firmware version. It then snaps each
 * used file size to whole clusters through GetPhysicalFileSize and back through
 * GetOptimizedUserFileSize, and sets sample sizes and rates. A duration is files per quota times
 * seconds per file. OptimiseTime hands out spare units one at a time, and the rate setters re-run
 * UpdateDataRates so later duration queries see the new rates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanleLia.Squid.Instrument;
using LanleLia.Goldfish.Stream;

namespace LanleLia.Goldfish.Instrument
{
    public class OptimiseFileSystem
    {
        /// <summary>
        /// A cluster is 32 sectors of 512 bytes, or 16 KB; file sizes are held in KB and rounded up
        /// to whole clusters.
        /// </summary>
        private const int SECTORS_PER_CLUSTER = 32;
        private const int BYTES_PER_SECTOR = 512;
        private const int BYTES_PER_KB = 1024;

        /// <summary>
        /// Units shared out by OptimiseTime; GetFilesPerQuota treats one unit as about 1/1024 of
        /// the card's clusters.
        /// </summary>
        public const int TOTAL_QUOTAS = 1022;

        /// <summary>
        /// Partition names; the index of each name is its index in every parallel array below.
        /// </summary>
        internal string[] FileType;

        /// <summary>
        /// Each partition's share of the card in quota units; OptimiseTime replaces the whole
        /// array.
        /// </summary>
        private ushort[] Quota;
        /// <summary>
        /// Usable KB per file; the constructors overwrite each used entry with the largest size
        /// that fits its physical size.
        /// </summary>
        internal ushort[] UserFileSize;
        /// <summary>
        /// KB a file takes on the card once headers are added and it is rounded up to whole
        /// clusters; zero for unused partitions.
        /// </summary>
        internal ushort[] PhysicalFileSize;

        private ushort[] HeaderSize;
        private ushort[] MinWriteSizeInSectors;
        private UInt32 CFSizeInSectors;

        /// <summary>
        /// Partitions the instrument records, set from capabilities; this class never sets entries
        /// past index 5.
        /// </summary>
        public bool[] Used;
        /// <summary>
        /// Bytes per record and records per second, refreshed by UpdateDataRates; their product is
        /// the byte rate used by GetSecondsPerFile.
        /// </summary>
        internal ushort[] SampleSize;
        internal float[] SampleRate;

        /// <summary>
        /// Each of these setters re-runs UpdateDataRates so the per-partition rates follow the new
        /// value.
        /// </summary>
        public float TimeHistoryRate
        {
            get { return timeHistoryRate; }
            set { timeHistoryRate = value; UpdateDataRates(); }
        }
        public AudioQuality AudioQuality
        {
            get { return audioQuality; }
            set { audioQuality = value; UpdateDataRates(); }
        }
        public int TimedMeasurementDuration
        {
            get { return timedMeasurementDuration; }
            set { timedMeasurementDuration = value; UpdateDataRates(); }
        }
        /// <summary>
        /// Returns a copy in which any named partition with a zero quota reads as 1; Quota itself
        /// is unchanged, and indexes past the six names are copied as they are.
        /// </summary>
        public ushort[] GetQuota
        {
            get
            {
                ushort[] q = new ushort[this.Quota.Length];
                this.Quota.CopyTo(q, 0);

                for (int i = 0; i < this.FileType.Length; i++)
                {
                    if (this.FileType[i] != null && this.FileType[i].Length > 0 && q[i] == 0)
                    {
                        q[i] = 1;
                    }
                }
                return q;
            }
        }
        /// <summary>
        /// The wave partition's quota, at index 0.
        /// </summary>
        public ushort AudioQuota
        {
            get { return this.Quota[0]; }
            set { this.Quota[0] = value; }
        }
        /// <summary>
        /// Returns the array itself, so a caller's writes change this object's file sizes.
        /// </summary>
        public ushort[] GetFileSize
        {
            get { return this.UserFileSize; }            
        }
        /// <summary>
        /// True for firmware above 2.4; Version gives 2.4 no build number, so 2.4.0 and 2.4.1 also
        /// compare greater.
        /// </summary>
        public bool NewFileSystem
        {
            get { return version > new Version(2, 4); }
        }
        private float timeHistoryRate;
        private AudioQuality audioQuality;
        private int timedMeasurementDuration;

        private CapAChunk capa;
        private string boardRevision;
        private Version version;

        /// <summary>
        /// Takes sizes and quotas from the sys chunk, capabilities from cap, board revision and
        /// firmware from id, and the storage interval from rec.
        /// </summary>
        public OptimiseFileSystem(SettingsStream settings)
        {
            SysCChunk sysC = (SysCChunk)settings.Chunks["sys"];
            this.capa = (CapAChunk)settings.Chunks["cap"];
            IdAChunk id = (IdAChunk)settings.Chunks["id"];
            this.boardRevision = id.boardRevision;
            this.version = id.FirmwareVersion;

            // The order here fixes every partition index; GetPartitionIndex looks names up, but
            // AudioQuota uses 0 and TimedMeasurementsCount uses 5 directly.
            this.FileType = new string[6] { "Wave", "SPL", "LeqPeak", "Octave", "Octave3", "Overview" };

            this.HeaderSize = sysC.fsHeaderSizeInBytes;
            this.MinWriteSizeInSectors = sysC.fsDataWriteSizeInSectors;
            SampleSize = sysC.fsTimeHistoryRecordSizeInBytes;
            Quota = sysC.fsPartitionSize;
            UserFileSize = sysC.fsFileSize;
            CFSizeInSectors = sysC.fsTotalSize;

            SampleRate = new float[8];
            PhysicalFileSize = new ushort[8];
            Used = new bool[8];
            for (int i = 0; i < FileType.Length; i++)
            {
                switch (FileType[i])
                {
                    case "Wave":
                        // Wave is used when either voice tag or audio recording is supported.
                        Used[i] = ((capa.basic & CapBasicModes.VoiceTag) == CapBasicModes.VoiceTag) || ((capa.basic & CapBasicModes.Audio) == CapBasicModes.Audio);
                        break;
                    case "SPL":
                        Used[i] = true;
                        break;
                    case "LeqPeak":
                        Used[i] = (capa.basic & CapBasicModes.Integrating) == CapBasicModes.Integrating;
                        break;
                    case "Octave":
                        // Octave and third octave exclude each other: with both bits set, only
                        // Octave3 is used.
                        if ((capa.octave & CapOctaveModes.Octave) == CapOctaveModes.Octave && (capa.octave & CapOctaveModes.ThirdOctave) != CapOctaveModes.ThirdOctave)
                            Used[i] = true;
                        else
                            Used[i] = false;
                        break;
                    case "Octave3":
                        Used[i] = (capa.octave & CapOctaveModes.ThirdOctave) == CapOctaveModes.ThirdOctave;
                        break;
                    case "Overview":
                        Used[i] = NewFileSystem;
                        break;
                    default:
                        Used[i] = false;
                        break;
                }
            }
            // The physical size rounds the user size up to whole clusters, then the user size
            // grows to fill that space. On the new file system a 5625 KB wave file needs 11254
            // sectors, which rounds up to 352 clusters: 5632 KB physical and 5630 KB usable.
            for (int i = 0; i < FileType.Length; i++)
            {
                if (Used[i])
                {
                    PhysicalFileSize[i] = GetPhysicalFileSize(FileType[i] == "Wave", NewFileSystem, UserFileSize[i], HeaderSize[i], MinWriteSizeInSectors[i]);
                    UserFileSize[i] = GetOptimizedUserFileSize(FileType[i] == "Wave", NewFileSystem, PhysicalFileSize[i], HeaderSize[i], MinWriteSizeInSectors[i]);
                }
            }
            RecAChunk rec = (RecAChunk)settings.Chunks["rec"];
            // An interval of 125 gives 8 records per second; an interval of zero gives infinity
            // through float division.
            timeHistoryRate = 1000f / rec.StorageInterval;
            UpdateDataRates();
        }
        /// <summary>
        /// Same setup from explicit values, except that Wave is marked used whatever the capability
        /// bits say.
        /// </summary>
        public OptimiseFileSystem(ushort[] headerSize, ushort[] minWrite, ushort[] samplesize, ushort[] quota, ushort[] fileSize, UInt32 totalSize, float timeHistoryRate, AudioQuality audio, string boardRevision, CapAChunk capabilities, Version version)
        {
            this.capa = capabilities;
            this.boardRevision = boardRevision;
            this.version = version;

            this.FileType = new string[6] { "Wave", "SPL", "LeqPeak", "Octave", "Octave3", "Overview" };

            this.HeaderSize = headerSize;
            this.MinWriteSizeInSectors = minWrite;
            this.SampleSize = samplesize;
            this.Quota = quota;
            this.UserFileSize = fileSize;
            this.CFSizeInSectors = totalSize;

            SampleRate = new float[8];
            PhysicalFileSize = new ushort[8];
            Used = new bool[8];
            for (int i = 0; i < FileType.Length; i++)
            {
                switch (FileType[i])
                {
                    case "Wave":
                        Used[i] = true;
                        break;
                    case "SPL":
                        Used[i] = true;
                        break;
                    case "LeqPeak":
                        Used[i] = (capa.basic & CapBasicModes.Integrating) == CapBasicModes.Integrating;
                        break;
                    case "Octave":
                        if ((capa.octave & CapOctaveModes.Octave) == CapOctaveModes.Octave && (capa.octave & CapOctaveModes.ThirdOctave) != CapOctaveModes.ThirdOctave)
                            Used[i] = true;
                        else
                            Used[i] = false;
                        break;
                    case "Octave3":
                        Used[i] = (capa.octave & CapOctaveModes.ThirdOctave) == CapOctaveModes.ThirdOctave;
                        break;
                    case "Overview":
                        Used[i] = version > new Version(2, 4);
                        break;
                    default:
                        Used[i] = false;
                        break;
                }
            }
            for (int i = 0; i < FileType.Length; i++)
            {
                if (Used[i])
                {
                    PhysicalFileSize[i] = GetPhysicalFileSize(FileType[i] == "Wave", NewFileSystem, UserFileSize[i], HeaderSize[i], MinWriteSizeInSectors[i]);
                    UserFileSize[i] = GetOptimizedUserFileSize(FileType[i] == "Wave", NewFileSystem, PhysicalFileSize[i], HeaderSize[i], MinWriteSizeInSectors[i]);
                }
            }
            // Set through the fields, not the properties, so UpdateDataRates runs only once,
            // below.
            this.timeHistoryRate = timeHistoryRate;
            this.audioQuality = audio;
            UpdateDataRates();
        }

        /// <summary>
        /// Wave records are fixed at 4 bytes at 48000 per second; SPL and LeqPeak follow the time
        /// history rate, and both octave types are capped at 16 per second. Overview takes the
        /// default, so its size and rate become zero. SampleSize is written only for Wave and
        /// Overview; other sizes keep the values they were given.
        /// </summary>
        private void UpdateDataRates()
        {
            for (int i = 0; i < FileType.Length; i++)
            {
                switch (FileType[i])
                {
                    case "Wave":
                        SampleSize[i] = 4;
                        SampleRate[i] = 48000f;
                        break;
                    case "SPL":
                        SampleRate[i] = timeHistoryRate;
                        break;
                    case "LeqPeak":
                        SampleRate[i] = timeHistoryRate;
                        break;
                    case "Octave":
                        SampleRate[i] = (float)Math.Min(timeHistoryRate, 16);
                        break;
                    case "Octave3":
                        SampleRate[i] = (float)Math.Min(timeHistoryRate, 16);
                        break;
                    default:
                        SampleSize[i] = 0;
                        SampleRate[i] = 0f;
                        break;
                }
            }
        }
        /// <summary>
        /// Example: a 5625 KB wave file is 5,760,000 bytes, and at 4 × 48000 = 192000 bytes per
        /// second it lasts 30 seconds. A zero byte rate gives infinity.
        /// </summary>
        internal float GetSecondsPerFile(ushort sampleSize, float sampleRate, ushort userFileSize)
        {
            float bytesPerSecond = sampleSize * sampleRate;
            return userFileSize * BYTES_PER_KB / bytesPerSecond;
        }
        internal int GetFilesPerQuota(ushort Quota, ushort physicalFileSize)
        {
            // Example with 16,777,216 sectors: 524,288 clusters, minus 128, divided by 128 is
            // 4095, then 4094 after the decrement.
            UInt32 totalClusters = (CFSizeInSectors / SECTORS_PER_CLUSTER - 128) / 128;
            totalClusters--;

            UInt32 clustersForQuotas;
            // Below 0x400000 clusters, the product with a quota of up to 1022 still fits in 32
            // bits. Above it, the count is divided by 8 first and the shift is cut by 3, so both
            // branches take about quota/1024 of the clusters.
            if (totalClusters >= 0x400000)
            {
                UInt32 tmpquota = (UInt32)(totalClusters / 8);
                clustersForQuotas = (UInt32)(Quota * tmpquota) >> 7;
            }
            else
            {
                // With 4094 clusters and quota 100: 409,400 >> 10 = 399.
                clustersForQuotas = (UInt32)(Quota * totalClusters) >> 10;
            }
            // Account for proper rounding by subtracting one quota before we divide by file size
            UInt32 totalFiles = (UInt32)(clustersForQuotas * 128 * SECTORS_PER_CLUSTER * 2);
            if (totalFiles > 0) totalFiles--;
            // Continuing: 399 × 8192 = 3,268,608, less 1; a 32 KB file gives 64 << 1 = 128, plus 1
            // = 129; 3,268,607 / 129 = 25,338 files.
            UInt32 clustersPerFile = (UInt32)((physicalFileSize * BYTES_PER_KB) / BYTES_PER_SECTOR) << 1;
            clustersPerFile++;

            return (int)(totalFiles / clustersPerFile);
        }
        public TimeSpan CalculatePartitionDuration(int partition)
        {
            return CalculatePartitionDuration(partition, Quota[partition]);
        }
        private TimeSpan CalculatePartitionDuration(int partition, ushort quota)
        {
            int filesPerQuota = GetFilesPerQuota(quota, PhysicalFileSize[partition]);
            float secondsPerFile = GetSecondsPerFile(this.SampleSize[partition], this.SampleRate[partition], this.UserFileSize[partition]);
            // A zero rate makes seconds per file infinite, so such a partition, Overview among
            // them, reports zero duration.
            if (float.IsInfinity(secondsPerFile)) secondsPerFile = 0;
            return TimeSpan.FromSeconds(filesPerQuota * secondsPerFile);
        }
        /// <summary>
        /// Returns KB on the card. Wave files add fixed sectors: 4 on the new file system, header
        /// sectors plus 1 on the old. Other files round data down to whole write blocks and add a
        /// header segment (new), or add one write block plus header bytes (old). Each result is
        /// rounded up to whole 32-sector clusters.
        /// </summary>
        private ushort GetPhysicalFileSize(bool wavefile, bool newFileSystem, ushort userFileSize, ushort headerSize, ushort minWriteSizeInSectors)
        {
            if (userFileSize == 0) return 0;

            if (newFileSystem)
            {
                if (wavefile)
                {
                    return (ushort)((Math.Ceiling((float)((userFileSize * BYTES_PER_KB / BYTES_PER_SECTOR + 2 + 1 + 1)) / SECTORS_PER_CLUSTER) * SECTORS_PER_CLUSTER * BYTES_PER_SECTOR) / BYTES_PER_KB);
                }
                else
                {
                    // Example with an 8-sector minimum write and 29 KB: 58 sectors floor to 56,
                    // plus 12 header sectors is 68, which rounds up to 3 clusters, or 48 KB. A
                    // zero minimum write throws DivideByZeroException.
                    int headerSegment = 2 + minWriteSizeInSectors + 2;
                    return (ushort)((Math.Ceiling((float)((userFileSize * BYTES_PER_KB / BYTES_PER_SECTOR / minWriteSizeInSectors) * minWriteSizeInSectors + headerSegment) / SECTORS_PER_CLUSTER) * SECTORS_PER_CLUSTER * BYTES_PER_SECTOR) / BYTES_PER_KB);
                }
            }
            else
            {
                if (wavefile)
                {
                    return (ushort)((Math.Ceiling((float)((userFileSize * BYTES_PER_KB / BYTES_PER_SECTOR + headerSize / BYTES_PER_SECTOR + 1)) / SECTORS_PER_CLUSTER) * SECTORS_PER_CLUSTER * BYTES_PER_SECTOR) / BYTES_PER_KB);
                }
                else
                {
                    // Header bytes reserved: 2048 for a 1024-byte header, 1536 for a 512-byte one,
                    // and none for any other size.
                    int headerSegment = 0;
                    if (headerSize == 1024)
                    {
                        headerSegment = 1024 * 2;
                    }
                    else if (headerSize == 512)
                    {
                        headerSegment = 512 * 3;
                    }
                    return (ushort)((Math.Ceiling((float)(minWriteSizeInSectors + (userFileSize * BYTES_PER_KB + headerSegment) / BYTES_PER_SECTOR) / SECTORS_PER_CLUSTER) * SECTORS_PER_CLUSTER * BYTES_PER_SECTOR) / BYTES_PER_KB);
                }
            }
        }
        /// <summary>
        /// The reverse step: the KB left once header sectors are taken from the physical size,
        /// floored to whole write blocks for non-wave files.
        /// </summary>
        private ushort GetOptimizedUserFileSize(bool waveFile, bool newFileSystem, ushort physicalFileSize, ushort headerSize, ushort minWriteSizeInSectors)
        {
            if (physicalFileSize == 0)
                return 0;
            if (newFileSystem)
            {
                if (waveFile)
                {
                    return (ushort)(((physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR) - (3 + 1)) * (BYTES_PER_SECTOR / 1024f));
                }
                else
                {
                    // Continuing the 48 KB example: 96 sectors minus 12 is 84; integer division by
                    // 8 floors that to 80 before Ceiling sees it, giving 40 KB.
                    return (ushort)Math.Ceiling(((physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR) - (2 + minWriteSizeInSectors + 2)) / minWriteSizeInSectors * minWriteSizeInSectors * (BYTES_PER_SECTOR / 1024f));
                }
            }
            else
            {
                if (waveFile)
                {
                    return (ushort)(((physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR) - (headerSize / BYTES_PER_SECTOR + 1)) * BYTES_PER_SECTOR / BYTES_PER_KB);
                }
                else
                {
                    // Here the header takes three header sizes in sectors plus one write block
                    // before flooring to whole blocks.
                    return (ushort)Math.Ceiling(((physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR) - (3 * headerSize / BYTES_PER_SECTOR + minWriteSizeInSectors)) / minWriteSizeInSectors * minWriteSizeInSectors * ((float)BYTES_PER_SECTOR / BYTES_PER_KB));
                }
            }
        }
        public void OptimiseTime()
        {
            OptimiseTime(false);
        }
        /// <summary>
        /// Wave keeps its quota, raised to at least 10. Each spare unit then goes to Overview while
        /// its entries cannot cover the smallest instrument partition's file count. Otherwise it
        /// goes to the used non-wave, non-overview partition with the shortest duration.
        /// </summary>
        public void OptimiseTime(bool lockOverview)
        {
            int waveIndex = GetPartitionIndex("Wave");
            int overviewIndex = GetPartitionIndex("Overview");
            ushort[] optimisedQuota = PrepareQuotasForOptimisation(lockOverview);
            if (optimisedQuota[waveIndex] < 10) optimisedQuota[waveIndex] = 10;
            int quotasLeft = TOTAL_QUOTAS;
            // If the starting quotas already sum to 1022 or more, the loop below does not run and
            // they are kept.
            foreach (int q in optimisedQuota)
            {
                quotasLeft -= q;
            }

            // The first used partition other than Wave and Overview wins by default; Wave is the
            // fallback when there is none.
            int instrumentPartitionIndex = -1;
            for (int i=0;i<Used.Length;i++)
            {
                if (Used[i])
                {
                    if (this.FileType[i] != "Wave" && this.FileType[i] != "Overview")
                    {
                        instrumentPartitionIndex = i;
                        break;
                    }
                }
            }
            if (instrumentPartitionIndex == -1 && waveIndex != -1) instrumentPartitionIndex = waveIndex;

            int overviewPerMeasurement = 0;
            // Entries one overview file is sure to hold; fixed for the whole loop, because file
            // sizes do not change in it.
            if (Used[overviewIndex]) overviewPerMeasurement = GetMinOverviewMeasEntryPerFile();

            while (quotasLeft > 0)
            {
                if (Used[overviewIndex])
                {
                    int[] filesPerPartition = new int[this.Used.Length];
                    int minFilesInInstrumentPartition = 0;
                    for (int i = 0; i < filesPerPartition.Length; i++)
                    {
                        if (Used[i])
                        {
                            filesPerPartition[i] = GetFilesPerQuota(optimisedQuota[i], PhysicalFileSize[i]);
                            if (i != waveIndex && i != overviewIndex)
                            {
                                if (minFilesInInstrumentPartition == 0)
                                {
                                    minFilesInInstrumentPartition = filesPerPartition[i];
                                }
                                else if (filesPerPartition[i] < minFilesInInstrumentPartition)
                                {
                                    minFilesInInstrumentPartition = filesPerPartition[i];
                                }
                            }
                        }
                    }

                    // Example: 5 entries per file times 30 overview files is 150, fewer than an
                    // instrument partition's 200 files, so Overview takes this unit.
                    if (overviewPerMeasurement * filesPerPartition[overviewIndex] < minFilesInInstrumentPartition)
                    {
                        optimisedQuota[overviewIndex] += 1;
                        quotasLeft--;
                        continue;
                    }
                }

                TimeSpan[] durationPerPartition = new TimeSpan[optimisedQuota.Length];

                int shortestPartitionIndex = instrumentPartitionIndex;

                for (int i = 0; i < Used.Length; i++)
                {
                    if (Used[i])
                    {
                        if (this.FileType[i] != "Wave" && this.FileType[i] != "Overview")
                        {
                            durationPerPartition[i] = CalculatePartitionDuration(i, optimisedQuota[i]);
                        }
                    }
                }
                for (int i = 0; i < durationPerPartition.Length; i++)
                {
                    if (Used[i])
                    {
                        if (this.FileType[i] != "Wave" && this.FileType[i] != "Overview")
                        {
                            // The strict comparison keeps the earlier index on ties.
                            if (durationPerPartition[i] < durationPerPartition[shortestPartitionIndex])
                                shortestPartitionIndex = i;
                        }
                    }
                }
                optimisedQuota[shortestPartitionIndex] += 1;
                quotasLeft--;
            }
            // Assigns the new array; the array Quota held before is left unchanged.
            this.Quota = optimisedQuota;
            // Runs after the assignment because it writes into Quota.
            FixOctaveAndThird();
        }
        public int GetMinOverviewMeasEntryPerFile()
        {
            int overviewIndex = GetPartitionIndex("Overview");
            // Overview data sectors, as in GetOptimizedUserFileSize, are counted in write blocks
            // and then halved. With 48 KB and 8-sector writes: 96 minus 12 is 84 sectors, 10
            // blocks, 5 entries. The maximum below is blocks minus one, 9.
            return (int)(((float)((PhysicalFileSize[overviewIndex] * BYTES_PER_KB / BYTES_PER_SECTOR) - (2 + MinWriteSizeInSectors[overviewIndex] + 2)) / (float)MinWriteSizeInSectors[overviewIndex] * MinWriteSizeInSectors[overviewIndex])) / MinWriteSizeInSectors[overviewIndex] / 2;
        }
        public int GetMaxOverviewMeasEntryPerFile()
        {
            int overviewIndex = GetPartitionIndex("Overview");
            return (int)(((float)((PhysicalFileSize[overviewIndex] * BYTES_PER_KB / BYTES_PER_SECTOR) - (2 + MinWriteSizeInSectors[overviewIndex] + 2)) / (float)MinWriteSizeInSectors[overviewIndex] * MinWriteSizeInSectors[overviewIndex])) / MinWriteSizeInSectors[overviewIndex] - 1;
        }
        /// <summary>
        /// Entries across a partition of the given quota: files per quota times entries per file.
        /// </summary>
        public int GetMinOverviewMeasEntryInPartition(ushort quota)
        {
            int overviewIndex = GetPartitionIndex("Overview");
            int minOverviewEntriesPerFile = GetMinOverviewMeasEntryPerFile();
            return GetFilesPerQuota(quota, PhysicalFileSize[overviewIndex]) * minOverviewEntriesPerFile;
        }
        public int GetMaxOverviewMeasEntryInPartition(ushort quota)
        {
            int overviewIndex = GetPartitionIndex("Overview");
            int maxOverviewEntriesPerFile = GetMaxOverviewMeasEntryPerFile();
            return GetFilesPerQuota(quota, PhysicalFileSize[overviewIndex]) * maxOverviewEntriesPerFile;
        }
        
        /// <summary>
        /// Returns the last index with a matching name, or 0 (the wave index) when no name matches.
        /// </summary>
        public int GetPartitionIndex(string name)
        {
            int waveIndex = 0;
            for (int i = 0; i < this.FileType.Length; i++)
            {
                if (this.FileType[i] == name)
                {
                    waveIndex = i;
                }
            }
            return waveIndex;
        }
        /// <summary>
        /// Copies the quota of whichever octave partition is used into the unused one, so both
        /// slots hold the same value; only the first used one found is handled.
        /// </summary>
        private void FixOctaveAndThird()
        {
            for (int i = 0; i < FileType.Length; i++)
            {
                if (FileType[i] == "Octave3" && Used[i])
                {
                    for (int j = 0; j < FileType.Length; j++)
                    {
                        if (FileType[j] == "Octave" && !Used[j])
                        {
                            Quota[j] = Quota[i];
                            break;
                        }
                    }
                    break;
                }
                else if (FileType[i] == "Octave" && Used[i])
                {
                    for (int j = 0; j < FileType.Length; j++)
                    {
                        if (FileType[j] == "Octave3" && !Used[j])
                        {
                            Quota[j] = Quota[i];
                            break;
                        }
                    }
                    break;
                }
            }
        }

        public void OptimiseTimedMeasurements()
        {
            OptimiseTime();
        }

        /// <summary>
        /// Files per quota over the files one measurement needs, rounded up. Example: 600 s at
        /// 371.2 s per file needs 2 files, so 100 files give 50. The overview partition returns 0.
        /// </summary>
        internal float CalculateNumberOfTimedMeasurements(int partition, ushort quota)
        {
            if (FileType[partition] != "Overview")
            {
                int filesPerQuota = GetFilesPerQuota(quota, PhysicalFileSize[partition]);
                double secondsPerFile = GetSecondsPerFile(this.SampleSize[partition], this.SampleRate[partition], this.UserFileSize[partition]);

                // A zero duration gives zero files per measurement, so the float division returns
                // infinity.
                int filesPerTimedMeasurement = (int)(Math.Ceiling((float)timedMeasurementDuration / secondsPerFile));

                return ((float)filesPerQuota / (float)filesPerTimedMeasurement);
            }
            return 0;
        }

        public float TimedMeasurementsCount
        {
            get
            {
                float minMeasurements = -1; // wave file can support unlimited timed measurements

                // Starting at 1 skips Wave, and 5 is the Overview index, so the result is the
                // smallest count over used instrument partitions, or -1 when none qualifies. Used
                // is false past index 5, which ends the test before FileType, with six entries, is
                // indexed.
                for (int i = 1; i < this.Quota.Length; i++)
                {
                    if (i != 5 && Used[i] && this.UserFileSize[i] > 0 && this.Quota[i] > 0 && this.FileType[i] != null && this.FileType[i].Length > 0)
                    {
                        float temp = CalculateNumberOfTimedMeasurements(i, this.Quota[i]);
                        if (temp < minMeasurements || minMeasurements == -1)
                        {
                            minMeasurements = temp;
                        }
                    }
                }
                return minMeasurements;
            }
        }

        private ushort[] PrepareQuotasForOptimisation()
        {
            return this.PrepareQuotasForOptimisation(false);
        }
        /// <summary>
        /// Wave keeps its current quota, as does Overview when locked; other used partitions start
        /// at 1 and unused ones at 0.
        /// </summary>
        private ushort[] PrepareQuotasForOptimisation(bool lockOverview)
        {
            ushort[] q = new ushort[this.Quota.Length];
            for (int i = 0; i < q.Length; i++)
            {
                if (Used[i])
                {
                    if (this.FileType[i] == "Wave")
                    {
                        q[i] = this.Quota[i];
                    }
                    else if (this.FileType[i] == "Overview" & lockOverview)
                    {
                        q[i] = this.Quota[i];
                    }
                    else
                    {
                        q[i] = 1;
                    }
                }
                else
                {
                    q[i] = 0;
                }
            }
            return q;
        }

        /// <summary>
        /// Replaces only the user sizes; PhysicalFileSize is not recomputed here.
        /// </summary>
        public void OptimiseFileSize()
        {
            this.UserFileSize = OptimiseFileSize(this.capa, this.boardRevision);
        }
        /// <summary>
        /// Default KB per partition by index. The wave size depends on audio or voice tag support
        /// and, for voice tag, on the board revision; any other revision keeps 5625.
        /// </summary>
        internal static ushort[] OptimiseFileSize(CapAChunk capa, string boardRevision)
        {
            ushort[] userFileSize = new ushort[8];
            userFileSize[0] = 5625;
            userFileSize[1] = 29;
            userFileSize[2] = 44;
            userFileSize[3] = 60;
            userFileSize[4] = 180;
            userFileSize[5] = 29;
            userFileSize[6] = 0;
            userFileSize[7] = 0;
            if ((capa.basic & LanleLia.Goldfish.Stream.CapBasicModes.Audio) == LanleLia.Goldfish.Stream.CapBasicModes.Audio)
            {
                userFileSize[0] = 5625;
            }
            else if ((capa.basic & LanleLia.Goldfish.Stream.CapBasicModes.VoiceTag) == LanleLia.Goldfish.Stream.CapBasicModes.VoiceTag)
            {
                if (boardRevision == "A142J1G")
                {
                    userFileSize[0] = 974;
                }
                else if (boardRevision == "A142J1E")
                {
                    userFileSize[0] = 2894;
                }
            }
            return userFileSize;
        }

        public void OptimiseWave()
        {
            int waveIndex = GetPartitionIndex("Wave");
            this.Quota[waveIndex] = OptimiseWave(this.capa);
        }
        /// <summary>
        /// Wave quota units out of 1022, set by capabilities. With audio, fewer units when octave
        /// analysis also needs space. With voice tag, the count depends on octave and integrating
        /// support. Otherwise 10, the same floor OptimiseTime applies.
        /// </summary>
        internal static ushort OptimiseWave(CapAChunk capa)
        {
            if ((capa.basic & CapBasicModes.Audio) == CapBasicModes.Audio)
            {
                // Wave file optimizations
                if ((capa.octave & CapOctaveModes.ThirdOctave) == CapOctaveModes.ThirdOctave)
                    return 750;
                else if ((capa.octave & CapOctaveModes.Octave) == CapOctaveModes.Octave)
                    return 875;
                else
                    return 935;
            }
            else if ((capa.basic & LanleLia.Goldfish.Stream.CapBasicModes.VoiceTag) == LanleLia.Goldfish.Stream.CapBasicModes.VoiceTag)
            {
                // Wave file optimizations
                if ((capa.octave & CapOctaveModes.Octave) == CapOctaveModes.Octave)
                    return 875;
                else if ((capa.basic & CapBasicModes.Integrating) == CapBasicModes.Integrating)
                    return 941;
                else
                    return 987;
            }
            else
            {
                return 10;
            }
        }
    }
}
