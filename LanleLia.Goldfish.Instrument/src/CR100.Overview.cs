/*
 * Reads CR100 overview data and repairs lists of recorded stream files. FixRestartBug scans
 * grouped SPL, LEQ-peak, LEQ, peak and octave file paths and splits any group whose durations fall
 * back partway through. SplitSequence moves the two halves to the end of the list under offset
 * sequence numbers. ProcessOverviewFile walks an overview stream's items in order: settings chunks
 * fill shared local state, and each finished record chunk is passed with that state to
 * ProcessChunks, which adds to the caller's measurements list.
 */
using System;
using System.Collections.Generic;

using LanleLia.Goldfish.Stream;
using LanleLia.Squid.Data;
using LanleLia.Squid.Instrument;

namespace LanleLia.Goldfish.Instrument
{
    /// <summary>
    /// Instrument implementation for the CR100.
    /// </summary>
    public partial class CR100 : SLM
    {
        /// <summary>
        /// Each sequence list pairs by index with its number list; only splSequences must be
        /// non-null. The wave lists are not split by file: when an SPL group splits, the matching
        /// wave entry is duplicated so wave entries stay index-aligned with SPL entries.
        /// </summary>
        private void FixRestartBug(List<List<string>> splSequences, List<int> splSeqNums, List<List<string>> leqPeakSequences, List<int> leqPeakSeqNums, List<List<string>> leqSequences, List<int> leqSeqNums, List<List<string>> peakSequences, List<int> peakSeqNums, List<List<string>> octaveSequences, List<int> octaveSeqNums, List<List<string>> waveSequences, List<int> waveSeqNums)
        {
            for (int i = 0; i < splSequences.Count; i++)
            {
                // Largest duration seen so far in this group; durations such as 10, 20, 20, 5 keep
                // it at 20 until the 5, where the group splits at j = 3.
                uint firstDur = 0;
                for (int j = 0; j < splSequences[i].Count; j++)
                {
                    var splStream = RetryOpen<SPLStream>(splSequences[i][j]);
                    // The first file can never split, since a uint duration cannot be below the
                    // starting 0, so the first half is never empty. Equal durations neither raise
                    // the maximum nor split.
                    if (splStream.Sequence.duration > firstDur)
                    {
                        firstDur = splStream.Sequence.duration;
                    }
                    else if (splStream.Sequence.duration < firstDur)
                    {
                        // The original group leaves index i and its halves are appended at the
                        // end. Both halves are scanned again later in this loop.
                        SplitSequence(splSequences, splSeqNums, i, j);
                        if (waveSequences != null)
                        {
                            var waveparts = waveSequences[i];
                            waveSequences.RemoveAt(i);
                            // The same list reference is added twice, so both new wave entries
                            // share one list of files.
                            waveSequences.Add(waveparts);
                            waveSequences.Add(waveparts);
                            int waveNum = waveSeqNums[i];
                            waveSeqNums.RemoveAt(i);
                            // Same offsets as SplitSequence, so the duplicated wave numbers match
                            // the new SPL numbers.
                            waveSeqNums.Add(waveNum + 1000000);
                            waveSeqNums.Add(waveNum + 2000000);
                        }
                        // RemoveAt shifted the next group down into index i, so stepping back
                        // makes the loop's i++ visit it instead of skipping it.
                        i--;
                        break;
                    }
                    splStream.Close();
                    splStream.Dispose();
                }
            }
            // These groups are split on their own; nothing here keeps them aligned with the SPL or
            // wave lists.
            if (leqPeakSequences != null)
            {
                for (int i = 0; i < leqPeakSequences.Count; i++)
                {
                    uint firstDur = 0;
                    for (int j = 0; j < leqPeakSequences[i].Count; j++)
                    {
                        var leqPeakStream = RetryOpen<LEQPeakStream>(leqPeakSequences[i][j]);
                        if (leqPeakStream.Sequence.duration > firstDur)
                        {
                            firstDur = leqPeakStream.Sequence.duration;
                        }
                        else if (leqPeakStream.Sequence.duration < firstDur)
                        {
                            SplitSequence(leqPeakSequences, leqPeakSeqNums, i, j);
                            i--;
                            break;
                        }
                        leqPeakStream.Close();
                        leqPeakStream.Dispose();
                    }
                }
            }
            if (leqSequences != null)
            {
                for (int i = 0; i < leqSequences.Count; i++)
                {
                    uint firstDur = 0;
                    for (int j = 0; j < leqSequences[i].Count; j++)
                    {
                        var leqStream = RetryOpen<LEQStream>(leqSequences[i][j]);
                        if (leqStream.Sequence.duration > firstDur)
                        {
                            firstDur = leqStream.Sequence.duration;
                        }
                        else if (leqStream.Sequence.duration < firstDur)
                        {
                            SplitSequence(leqSequences, leqSeqNums, i, j);
                            i--;
                            break;
                        }
                        leqStream.Close();
                        leqStream.Dispose();
                    }
                }
            }
            if (peakSequences != null)
            {
                for (int i = 0; i < peakSequences.Count; i++)
                {
                    uint firstDur = 0;
                    for (int j = 0; j < peakSequences[i].Count; j++)
                    {
                        var peakStream = RetryOpen<PeakStream>(peakSequences[i][j]);
                        if (peakStream.Sequence.duration > firstDur)
                        {
                            firstDur = peakStream.Sequence.duration;
                        }
                        else if (peakStream.Sequence.duration < firstDur)
                        {
                            SplitSequence(peakSequences, peakSeqNums, i, j);
                            i--;
                            break;
                        }
                        peakStream.Close();
                        peakStream.Dispose();
                    }
                }
            }
            if (octaveSequences != null)
            {
                for (int i = 0; i < octaveSequences.Count; i++)
                {
                    uint firstDur = 0;
                    for (int j = 0; j < octaveSequences[i].Count; j++)
                    {
                        var octaveStream = RetryOpen<OctaveStream>(octaveSequences[i][j]);
                        if (octaveStream.Sequence.duration > firstDur)
                        {
                            firstDur = octaveStream.Sequence.duration;
                        }
                        else if (octaveStream.Sequence.duration < firstDur)
                        {
                            SplitSequence(octaveSequences, octaveSeqNums, i, j);
                            i--;
                            break;
                        }
                        octaveStream.Close();
                        octaveStream.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Splits group num before index subNum. Example: five files with subNum 3 gives [0..2] and
        /// [3..4], and sequence number 7 becomes 1000007 and 2000007. Both halves go to the end of
        /// both lists, so the two lists keep the same order and length.
        /// </summary>
        private void SplitSequence(List<List<string>> sequences, List<int> seqNums, int num, int subNum)
        {
            var list1 = new List<string>(subNum);
            var list2 = new List<string>(sequences[num].Count - subNum);
            for (int i = 0; i < sequences[num].Count; i++)
            {
                if (i < subNum)
                    list1.Add(sequences[num][i]);
                else
                    list2.Add(sequences[num][i]);
            }
            // Removing first and appending after means every later group moves down one index;
            // FixRestartBug's i-- depends on this.
            sequences.RemoveAt(num);
            sequences.Add(list1);
            sequences.Add(list2);
            int seqNum = seqNums[num];
            seqNums.RemoveAt(num);
            seqNums.Add(seqNum + 1000000);
            seqNums.Add(seqNum + 2000000);
        }

        /// <summary>
        /// Settings chunks must come before the record chunks they apply to. A later settings chunk
        /// replaces only the keys it contains; the others keep their earlier values.
        /// </summary>
        private void ProcessOverviewFile(List<Measurement> measurements, string file)
        {
            // The stream is closed and disposed at once, but its Content is read below, so that
            // content must already be loaded when RetryOpen returns.
            var stream = RetryOpen<OverviewStream>(file);
            stream.Close();
            stream.Dispose();

            CalAChunk cal = null;
            LnAChunk SO = null;
            LnAChunk SO2 = null;
            IntUserA spgL = null;
            IntUserA spgA = null;
            TonAChunk ton = null;
            // Content is cast to List<object>; items that are neither settings nor record chunks
            // are ignored.
            foreach (object item in (List<object>)stream.Content)
            {
                if (item is OvsAChunk)
                {
                    var ovs = (OvsAChunk)item;
                    if (ovs.Chunks.ContainsKey("cal"))
                        cal = (CalAChunk)ovs.Chunks["cal"];
                    if (ovs.Chunks.ContainsKey("ln "))
                        SO = (LnAChunk)ovs.Chunks["ln "];
                    if (ovs.Chunks.ContainsKey("ln2"))
                        SO2 = (LnAChunk)ovs.Chunks["ln2"];
                    if (ovs.Chunks.ContainsKey("it2"))
                        spgL = (IntUserA)ovs.Chunks["it2"];
                    if (ovs.Chunks.ContainsKey("it3"))
                        spgA = (IntUserA)ovs.Chunks["it3"];
                    if (ovs.Chunks.ContainsKey("ton"))
                        ton = (TonAChunk)ovs.Chunks["ton"];
                }
                else if (item is OvrAChunk)
                {
                    var ovr = (OvrAChunk)item;
                    // The type starts as Basic and can become Octave, Audio or OctaveAudio, with
                    // VT appended for a voice tag.
                    string type = "Basic";
                    int sequenceNumber = (int)ovr.Sequence.sequenceNumber;
                    DateTime time = ovr.Sequence.StartTime;
                    int duration = (int)ovr.Sequence.duration;
                    int measurementNumber = 0;
                    // Only SeqCChunk sequences carry a measurement number; any other kind leaves
                    // it at 0.
                    if ((object)ovr.Sequence is SeqCChunk)
                        measurementNumber = ((SeqCChunk)(object)ovr.Sequence).MeasurementNumber;
                    // spo is read without a key check, unlike every optional chunk below, so each
                    // record is expected to carry it.
                    var ovr2 = (SpOAChunk)ovr.Chunks["spo"];
                    LnOAChunk ovr3 = null;
                    PosAChunk ovr4 = null;
                    LqOAChunk ovr5 = null;
                    PkOAChunk ovr6 = null;
                    OcOAChunk ovr7 = null;
                    Oc3AChunk ovr8 = null;
                    SnsAChunk ovr9 = null;
                    OrdAChunk ordinal = null;
                    // A record with a tag is processed only when that tag reports the measurement
                    // finished. Records without a tag are always processed.
                    if (!ovr.Chunks.ContainsKey("tag") || ((TagAChunk)ovr.Chunks["tag"]).IsMeasurementFinished)
                    {
                        if (ovr.Chunks.ContainsKey("lno"))
                            ovr3 = (LnOAChunk)ovr.Chunks["lno"];
                        if (ovr.Chunks.ContainsKey("pos"))
                            ovr4 = (PosAChunk)ovr.Chunks["pos"];
                        if (ovr.Chunks.ContainsKey("sns"))
                            ovr9 = (SnsAChunk)ovr.Chunks["sns"];
                        if (ovr.Chunks.ContainsKey("lqo"))
                            ovr5 = (LqOAChunk)ovr.Chunks["lqo"];
                        if (ovr.Chunks.ContainsKey("pko"))
                            ovr6 = (PkOAChunk)ovr.Chunks["pko"];
                        if (ovr.Chunks.ContainsKey("oco"))
                        {
                            ovr7 = (OcOAChunk)ovr.Chunks["oco"];
                            // An oco chunk sets the type before the tag is checked, so the tag
                            // flags below can build on Octave.
                            type = "Octave";
                        }
                        if (ovr.Chunks.ContainsKey("tag"))
                        {
                            var tag = (TagAChunk)ovr.Chunks["tag"];
                            if (tag.IsMeasurementAudio)
                            {
                                // Audio replaces Basic but extends Octave. For example, oco plus
                                // the audio and voice flags gives OctaveAudioVT, while the audio
                                // flag alone gives Audio.
                                type = type == "Octave" ? (type + "Audio") : "Audio";
                            }
                            if (tag.IsVoiceTag)
                            {
                                type += "VT";
                            }
                        }
                        if (ovr.Chunks.ContainsKey("ord"))
                        {
                            ordinal = (OrdAChunk)ovr.Chunks["ord"];
                        }
                        // Settings chunks that have not appeared yet are passed as null, along
                        // with any record chunks this record lacks.
                        ProcessChunks(measurements, type, time, duration, sequenceNumber, measurementNumber, cal, ovr2, ovr3, SO, SO2, ton, ovr4, ovr9, ovr5, ovr6, spgL, spgA, ovr7, ovr8, ordinal);
                    }
                }
            }
        }
    }
}
