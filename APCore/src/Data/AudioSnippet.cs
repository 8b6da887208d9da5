using System;
using System.Collections.Generic;
using LanleLia.Goldfish.Audio;
using System.Diagnostics.Contracts;
using LanleLia.Audio;
using System.IO;
using LanleLia.Goldfish.Stream;

namespace LanleLia.Data
{
    /// <summary>
    /// Class that contains info about a single Audio Snippet
    /// </summary>
    [Serializable]
    public class AudioSnippet: IComparable
    {
        private int id;
        private DateTime startTime;
        private DateTime endTime;
        private String fileName;
        private AudioThumbnail thumbnail;
        private bool isCached;
        private bool notDownloaded;

        /// <summary>
        /// The database ID of the snippet.
        /// </summary>
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// The time the audio snippet starts.
        /// </summary>
        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        /// <summary>
        /// The time the audio snippet ends.
        /// </summary>
        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        /// <summary>
        /// The duration of the audio snippet.
        /// </summary>
        public TimeSpan Duration
        {
            get { return EndTime.Subtract(StartTime); }
        }

        /// <summary>
        /// The filename where the audio snippet is stored.
        /// </summary>
        public String FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        /// <summary>
        /// An array of values (ranging from 0-100) that make a thumbnail
        /// of the audio snippet.
        /// </summary>
        public int[] ThumbnailValues
        {
            // Reads and writes through the current thumbnail object, so replacing Thumbnail also
            // replaces these values.
            get { return thumbnail.value; }
            set { thumbnail.value = value; }
        }

        /// <summary>
        /// The audio thumbnail.
        /// </summary>
        public AudioThumbnail Thumbnail
        {
            get { return thumbnail; }
            set { thumbnail = value; }
        }

        /// <summary>
        /// The bitrate of the audio snippet.
        /// </summary>
        public int BitsPerSample { get; set; }

        /// <summary>
        /// The sample rate of the audio snippet.
        /// </summary>
        public int SampleRate { get; set; }

        /// <summary>
        /// If the audio snippet is cached on the local drive.
        /// </summary>
        public bool IsCached
        {
            get { return isCached; }
            set { isCached = value; }
        }

        /// <summary>
        /// If the snippet needs to be downloaded
        /// </summary>
        public bool NotDownloaded
        {
            get { return notDownloaded; }
            set { notDownloaded = value; }
        }

        /// <summary>
        /// If it is downloaded.
        /// </summary>
        public bool IsDownloaded
        {
            // Always the inverse of NotDownloaded; it has no storage of its own.
            get { return !NotDownloaded; }
        }

        /// <summary>
        /// Construct a new empty audio snippet.
        /// </summary>
        public AudioSnippet()
        {
            // Starts with a thumbnail so ThumbnailValues can be used on a new snippet.
            thumbnail = new AudioThumbnail();
        }

        /// <summary>
        /// Returns the snippet as a string
        /// </summary>
        /// <returns>The snippet as a string</returns>
        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);
            String t = startTime.ToLongTimeString() + " - " + endTime.ToLongTimeString();
            return t;
        }

        /// <summary>
        /// Checks if two audio snippets are equal.
        /// </summary>
        /// <param name="obj">The object to compare with</param>
        /// <returns>true if they are equal; false otherwise.</returns>
        public override bool Equals(object obj)
        {
            // Equality uses the times and the file name only; Id, caching and thumbnail are
            // ignored.
            AudioSnippet other = obj as AudioSnippet;
            return other != null && startTime.Equals(other.startTime) && endTime.Equals(other.endTime) && String.Equals(fileName, other.fileName);
        }

        /// <summary>
        /// Gets the object's hash code. To make it random, 
        /// merge some hashcodes together with the bitwise
        /// 'OR' operator.
        /// </summary>
        /// <returns>The object's hash code</returns>
        public override int GetHashCode()
        {
            return startTime.GetHashCode() | endTime.GetHashCode() | fileName.GetHashCode();
        }

        /// <summary>
        /// Create a dummy thumbnail for this snippet.
        /// </summary>
        public void CreateFakeThumbnail(int samplesPerPixel)
        {
            // Truncates the seconds to an int before dividing, e.g. 95.7 s with 10 per pixel gives
            // 95 / 10 = 9 pixels. Zero samplesPerPixel throws DivideByZeroException.
            int pixels = (int)endTime.Subtract(startTime).TotalSeconds / samplesPerPixel;

            this.thumbnail.value = new int[pixels];
            for (int i = 0; i < pixels; i++)
            {
                // Scales the cosine window to the 0-100 range that ThumbnailValues uses.
                this.thumbnail.value[i] = (int)(100.0 * AudioTools.Window(WindowType.Cosine, i, pixels));
            }
        }

        /// <summary>
        /// Since we implement IComparable, then we can sort by audio snippet.
        /// For example, List&lt;AudioSnippet&gt; list;  list.Sort() will then sort the list in this order.
        /// </summary>
        /// <param name="obj">The AudioSnippet to compare with</param>
        /// <returns>a negative integer, zero, or a positive integer as this object is less than, equal to, or greater than the specified object.</returns>
        public int CompareTo(object obj)
        {
            if (obj is AudioSnippet)
            {
                // Orders only by start time, so snippets that start together compare as equal even
                // when Equals is false.
                return startTime.CompareTo(((AudioSnippet)obj).startTime);
            }
            else
            {
                throw new InvalidOperationException("Must compare with an AudioSnippet");
            }
        }

        /// <summary>
        /// Join a list of audio snippets into one audio file.
        /// </summary>
        /// <param name="snippets">The list of snippets</param>
        /// <param name="files">A map of snippets to their cached locations. Usually snippet.FileName, but can be a file to a cached version.</param>
        /// <param name="earliest">The earliest DateTime of the joined files</param>
        /// <param name="latest">The latest DateTime of the joined files</param>
        /// <returns>The file name of the join locations. Ensure you delete it when done.</returns>
        public static string JoinAudioSnippets(IList<AudioSnippet> snippets, IDictionary<AudioSnippet, String> files, out DateTime earliest, out DateTime latest)
        {
            //sort the snippets
            List<AudioSnippet> sortedSnippets = new List<AudioSnippet>(snippets);
            // Sorts a copy, so the caller's list keeps its order.
            sortedSnippets.Sort(delegate(AudioSnippet a, AudioSnippet b)
            {
                return a.StartTime.CompareTo(b.StartTime);
            });

            //create a cached file that we will read and write to

            String path = System.IO.Path.GetTempPath() + "CurrentEvent.wav"; //temp file
            // The snippets are sorted by start time. An empty list throws here, before any file is
            // created.
            earliest = sortedSnippets[0].StartTime;
            // Seeds the running end time with the first snippet, so the first loop pass gets a
            // zero offset and is written straight after the header.
            latest = sortedSnippets[0].EndTime;

            //Get the format from one of the snippets
            GFWaveStream formatStream = GFWaveStream.OpenRead(files[snippets[0]]);
            WaveStream.FormatChunk format = formatStream.FMTChunk; //keep this format for future use
            formatStream.Close();

            //create the stream for writing
            long writePos = 0;
            byte[] buffer = new byte[1024 * 1024]; //1MB

            //open the writer stream
            /* This is a custom 'wave' file. We use the standard wave format, however Windows Media Player (14-10-2013) could not play these wave files correctly.
             * 1) It displays the correct total time at the start of the file. However, it loads and displays missing snippets with a fade effect (as it is loading), which it shouldn't
             * 2) Because it has already loaded the audio, triming the current track is problemmatic because it doesn't seem to take into account the missing snippets.
             *    It doesn't seem to update the total time, so if you trim the last audio bit, VLC will usually freeze and have a nervous break down.
             * To add to these issues, audacity can still open the wave file correctly.
             * 
             * This is probably due to the method of writing. WMP doesn't like having the wave length in the Chunk change, even though the actual file is still OK
             * (in the sense that it can still open, but without enough data at the end and that makes other progs nervous (like VLC and WMP)).
             * Therefore instead of writing the correct file size at the end, we allocate it early.
             */
            GFWaveStream waveFileStream = new GFWaveStream() { AllowCheckBackupHeaders = false };
            // FileMode.Create truncates any earlier join at this fixed temp path, so only one
            // joined file exists at a time, and the caller must delete it when done.
            waveFileStream.Open(File.Open(path, FileMode.Create));
            waveFileStream.FMTChunk = format;
            waveFileStream.Flush();

            foreach (AudioSnippet s in sortedSnippets)
            {
                GFWaveStream fileStream = GFWaveStream.OpenRead(files[s]);

                //find the location to write this snippet
                int offset = (int)(s.StartTime.Subtract(latest).TotalSeconds * fileStream.SampleRate * fileStream.BytesPerSample);
                if (offset > 0)
                {
                    writePos += offset;
                    // Extends the file over the gap before seeking, so the gap is part of the
                    // declared length rather than data that is missing at the end.
                    waveFileStream.SetLength(writePos);//This doesn't take time because wave files can be sparsely populated on NTFS
                    waveFileStream.Seek(offset, SeekOrigin.Current);
                }

                //write data
                int read = fileStream.Read(buffer, 0, buffer.Length);
                while (read > 0)
                {
                    waveFileStream.Write(buffer, 0, read);

                    read = fileStream.Read(buffer, 0, buffer.Length);
                }
                // Advances by the source stream's length, which keeps writePos in step with the
                // bytes just copied.
                writePos += fileStream.Length;

                //clean up
                fileStream.Close();

                //Allocate space early on in the file so that it gets there. These could also be pre-allocated at the start, but this allows for
                //direct-to-disk on the fly writing/testing.
                waveFileStream.SetLength(writePos);
                waveFileStream.Flush();

                // The next snippet's gap is measured from this snippet's end, not from its start.
                latest = s.EndTime;
            }

            //set the length so that the wave file is written correctly
            waveFileStream.SetLength(writePos);
            waveFileStream.Flush();
            waveFileStream.Close();
            return path;
        }
    }
}//namespace
