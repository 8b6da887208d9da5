using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using System.Runtime.Serialization;
using LanleLia.Squid.Data;

namespace LanleLia.Data
{
    /// <summary>
    /// Contains audio data as a measurement.
    /// </summary>
    /// <remarks>
    /// Audio data is stored as a file on disk (there is no way to show download progress 
    /// from e.g. a web service if we get it as a byte array).
    /// The bytes for the wave file is stored on a Blob as is.
    /// </remarks>
    [Serializable]
    [DataContract(Namespace = "")]
    public class AudioMeasurement : Measurement
    {
        DateTime start;
        DateTime end;
        string fileName;

        private AudioMeasurement()
        {
            // Every audio measurement is tagged "Audio", including ones built by deserialization
            // through this constructor.
            TypeName = "Audio"; //Static, but OK
        }

        /// <summary>
        /// Create an audio measurement.
        /// </summary>
        /// <param name="start">The start time of the measurement.</param>
        /// <param name="end">The end time of the measurement.</param>
        /// <param name="fileName">
        /// The path to the wave file that contains the audio. (Can be null unless 
        /// you use save to commit the changes. The file must exist for the audio to
        /// show up, and be playable, in the end.)
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// If the file name is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// If the file name is the empty string.
        /// </exception>
        public AudioMeasurement(DateTime start, DateTime end, String fileName) : this()
        {
            if (fileName == null) throw new ArgumentNullException("fileName");
            if (!(fileName != "")) throw new ArgumentException("Precondition failed: fileName != \"\"");
            this.start = start;
            this.end = end;
            this.fileName = fileName;
        }

        /// <summary>
        /// The start time of the audio measurement.
        /// </summary>
        [DataMember]
        public DateTime StartTime
        {
            get
            {
                return start;
            }
            // The setter stores a deserialized value in the field; the getter reads the field.
            private set
            {
                // Make DataMember settable (privately).
                start = value;
            }
        }

        /// <summary>
        /// The end time of the audio measurement.
        /// </summary>
        [DataMember]
        public DateTime EndTime
        {
            get
            {
                return end;
            }
            private set
            {
                // Make DataMember settable (privately).
                end = value;
            }
        }

        /// <summary>
        /// The filename of the waveform data.
        /// </summary>
        [DataMember]
        public String WaveFileName
        {
            get
            {
                return fileName;
            }
            private set
            {
                // Make DataMember settable (privately).
                fileName = value;
            }
        }

        /// <summary>
        /// Return the byte array of the underlying wave file.
        /// </summary>
        /// <returns>An array of bytes</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public byte[] GetWaveFileData() 
        {
            // Reads the whole file into memory, so its size limits what this can return.
            return File.ReadAllBytes(WaveFileName);
        }

        /// <summary>
        /// Delete the underlying wave file, e.g. in order to reclaim disk space.
        /// </summary>
        public void DeleteWaveFile()
        {
            // Any failure to delete is ignored, and the file may remain on disk after this call.
            try
            {
                File.Delete(WaveFileName);
            }
            catch (ArgumentException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Only swaps the path; the file itself is neither moved nor checked.
        /// </summary>
        internal void SetWaveFileName(String fileName)
        {
            if (fileName == null) throw new ArgumentNullException("fileName");
            if (!(fileName != "")) throw new ArgumentException("Precondition failed: fileName != \"\"");
            this.fileName = fileName;
        }
    }
}
