using System;
using System.Linq;
using System.Text;
using System.Diagnostics.Contracts;

using NAudio.Wave;

namespace LanleLia.Audio
{
    /// <summary>
    /// A stream for amplified playback.
    /// </summary>
    public class AmplifyPlaybackStream : NAudio.Wave.WaveStream
    {
        long position;
        long playbackPosition;
        long length;
        /// <summary>
        /// Starts at 0, which makes playback silent until a factor is set.
        /// </summary>
        float scaleFactor;
        WaveStream sourceStream;

        public AmplifyPlaybackStream(WaveStream sourceStream)
        {
            this.SourceStream = sourceStream;
        }

        /// <summary>
        /// Gets or sets the source wave stream.
        /// </summary>
        public WaveStream SourceStream
        {
            get { return this.sourceStream; }
            set { this.sourceStream = value; }
        }

        /// <summary>
        /// Gets or sets the scale factor.
        /// </summary>
        public float ScaleFactor
        {
            get { return this.scaleFactor; }
            set { this.scaleFactor = value; }
        }
        
        /// <summary>
        /// Gets the full length.
        /// </summary>
        public override long Length
        {
            get 
            { 
                Contract.Ensures(Contract.Result<long>() >= 0); 
                return this.length; 
            }
        }
        /// <summary>
        /// Sets the playback length (use PlaybackPosition and PlaybackLength to isolate playback to a portion of the audio)
        /// </summary>
        public long PlaybackLength
        {
            set
            {
                // Length counts bytes from the playback start and limits how far Position can
                // advance.
                length = value;
            }
        }

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        public override long Position
        {
            get 
            {
                Contract.Ensures(Contract.Result<long>() >= 0); 
                return this.position; 
            }
            set
            {
                // Position is relative to the playback start, not to the source stream.
                Contract.Requires(value >= 0);
                this.position = value;
            }
        }

        /// <summary>
        /// Sets the playback position (use PlaybackPosition and PlaybackLength to isolate playback to a portion of the audio)
        /// </summary>
        public long PlaybackPosition
        {
            set
            {
                playbackPosition = value;
                // Moving the start rewinds the relative position so reads begin at the new start.
                position = 0;
            }
        }

        /// <summary>
        /// Gets the Waveform being used.
        /// </summary>
        public override WaveFormat WaveFormat
        {
            // Always reported as mono, at the source's rate and bit depth.
            get { return new WaveFormat(SourceStream.SampleRate, SourceStream.BitsPerSample, 1); }
        }

        /// <summary>
        /// Reads from the stream.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            Contract.Requires(buffer != null);
            Contract.Requires(offset >= 0);
            Contract.Requires(count >= 0);
            Contract.Requires(count <= (buffer.Length - offset)); //do not read outside buffer
            Contract.Ensures(Contract.Result<int>() >= 0);
            Contract.Ensures(Contract.Result<int>() <= count);

            // The source is seeked on every read, so other users of the source stream cannot
            // change where playback continues.
            SourceStream.Seek(playbackPosition + position, System.IO.SeekOrigin.Begin);

            int[] data = SourceStream.ReadInts(count / SourceStream.BytesPerSample, 0);

            int outOffset = offset;
            // Only 32-bit and 16-bit output are written; any other depth is written as 16-bit
            // samples.
            if (SourceStream.BitsPerSample == 32) //needs special handling because .net normalises to -1 to 1 on read
            {
                // The non-short-circuit & still checks both bounds, so writing stops at whichever
                // of data or buffer runs out first.
                for (int i = 0; i < data.Length & outOffset < offset + count; outOffset += 4, i++)
                {
                    byte[] interval = BitConverter.GetBytes((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, (double)data[i] * scaleFactor)));
                    buffer[outOffset] = interval[0];
                    buffer[outOffset + 1] = interval[1];
                    buffer[outOffset + 2] = interval[2];
                    buffer[outOffset + 3] = interval[3];
                }
            }
            else
            {
                for (int i = 0; i < data.Length & outOffset < offset + count; outOffset += 2, i++)
                {
                    // The value is clamped to the short range before the cast, so large scale
                    // factors clip instead of wrapping around.
                    byte[] interval = BitConverter.GetBytes((short)Math.Max(short.MinValue, Math.Min(short.MaxValue, data[i] * scaleFactor)));
                    buffer[outOffset] = interval[0];
                    buffer[outOffset + 1] = interval[1];
                }
            }

            int read = data.Length * SourceStream.BytesPerSample;
            // Near the end of the playback range the count is cut to the remaining bytes and the
            // rest of the buffer is zeroed.
            if ((this.length - position) < count)
            {
                read = (int)(this.length - position);
                if (read < 0)
                {
                    read = 0;
                }
                // The clear starts at offset + read, so only the unused part of the requested
                // slice is zeroed.
                Array.Clear(buffer, offset + read, count - read);
            }

            // Position advances by bytes reported, so a read clamped to 0 ends playback.
            position += read;
            return read;
        }
    }
}
