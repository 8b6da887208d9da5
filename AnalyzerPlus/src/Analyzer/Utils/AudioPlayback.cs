/*
 * Plays a GFWaveStream through an NAudio WaveOut player on the device chosen in the core. Each
 * fresh Play wraps the current stream in a new AmplifyPlaybackStream whose gain comes from the
 * core's speaker calibration when set, or else from the Volume setting in dB. SetDetails swaps in
 * a new source by stopping and disposing the old stream and player and creating a fresh player.
 * The playback stream is disposed on Stop and when playback ends by itself. Dispose releases the
 * source and the player.
 */
using System;
using LanleLia.Goldfish.Stream;
using NAudio.Wave;
using LanleLia.Audio;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Data;

namespace Analyzer.Utils
{
    /// <summary>
    /// A simple class used to play back audio
    /// </summary>
    public class AudioPlayback : IDisposable
    {
        private const string LOGGER_CATEGORY_ERROR = "Error.AudioPlayback";
        private GoldfishCore core;
        private IWavePlayer wavePlayer;
        private GFWaveStream wave;
        private NAudio.Wave.WaveStream stream;
        private int bitsPerSample;
        private int sampleRate;
        private double lengthSeconds;
        private int volume;
        /// <summary>
        /// Defaults to -1 and is set through StartPosition.
        /// </summary>
        private double startPos = -1;

        /// <summary>
        /// Get Last selected snippet
        /// </summary>
        public AudioSnippet LastSelectedSnippet { get; set; }

        /// <summary>
        /// Get array of snippets for the given measurement
        /// </summary>
        public AudioSnippet[] Snippets { get; set; }

        /// <summary>
        /// Create a new playback engine
        /// </summary>
        /// <param name="core"></param>
        public AudioPlayback(GoldfishCore core)
        {
            this.core = core;
            try
            {
                // NewWindow callbacks deliver the player's events through a hidden window message
                // loop, the WaveOut mode meant for use from a UI thread.
                WaveOut waveOut = new WaveOut(WaveCallbackInfo.NewWindow());
                if (core.AudioDevice != null)
                {
                    waveOut.DeviceNumber = core.AudioDevice.Value;
                }
                // Latency is in milliseconds, so about half a second of audio is buffered ahead.
                waveOut.DesiredLatency = 500;
                this.wavePlayer = waveOut;
                this.wavePlayer.PlaybackStopped += new EventHandler<StoppedEventArgs>(WavePlayer_PlaybackStopped);
            }
            catch (Exception exp)
            {
                // A failure leaves wavePlayer null, so later Pause calls will throw;
                // Play, Stop and AudioState check for null.
                LanleLia.ErrorReporter.ErrorLogger.Exception(exp);
                Console.WriteLine("Audio create error.");
                try
                {
                    System.Windows.Forms.MessageBox.Show("Audio playback not supported by your sound card.");
                }
                catch (Exception)
                { }
            }
            
        }

        /// <summary>
        /// A simple class used to play back audio
        /// </summary>
        /// <param name="audio"></param>
        public AudioPlayback(GFWaveStream audio, GoldfishCore core) : this(core)
        {
            this.wave = audio;
            this.bitsPerSample = this.wave.BitsPerSample;
            this.sampleRate = this.wave.SampleRate;
            // calculate length
            this.lengthSeconds = (double)this.wave.Length / wave.ByteRate;
        }

        /// <summary>
        /// Loads the measurement's audio snippets from the core into Snippets and returns false
        /// when there are none, whether the core returns null or an empty array.
        /// </summary>
        public bool SetUp(GoldfishMeasurement measurement)
        {
            this.Snippets = core.GetAudioSnippets(measurement);
            if (this.Snippets == null || this.Snippets.Length == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Set details of audio playback with a new stream
        /// </summary>
        /// <param name="audio"></param>
        public void SetDetails(GFWaveStream audio)
        {
            // Disposing the old player and creating a new one means the new source is never played
            // on a player already initialised with the previous stream.
            CleanUpCurrent();
            this.wave = audio;
            this.bitsPerSample = this.wave.BitsPerSample;
            this.sampleRate = this.wave.SampleRate;
            // calculate length
            this.lengthSeconds = (double)this.wave.Length / wave.ByteRate;
        }

        /// <summary>
        /// Clean up after the current settings)
        /// </summary>
        private void CleanUpCurrent()
        {
            this.Stop();
            if (this.wave != null)
            {
                this.wave.Dispose();
            }
            try
            {
                if (this.wavePlayer != null)
                {
                    this.wavePlayer.Dispose();
                }
            }
            catch (InvalidOperationException)
            { }


            try
            {
                WaveOut waveOut = new WaveOut(WaveCallbackInfo.NewWindow());
                if (core.AudioDevice != null)
                {
                    waveOut.DeviceNumber = core.AudioDevice.Value;
                }
                waveOut.DesiredLatency = 500;
                this.wavePlayer = waveOut;
                this.wavePlayer.PlaybackStopped += new EventHandler<StoppedEventArgs>(this.WavePlayer_PlaybackStopped);
            }
            catch (Exception exp)
            {
                LanleLia.ErrorReporter.ErrorLogger.Exception(exp);
                Console.WriteLine("Audio create error.");
            }

        }

        /// <summary>
        /// Disposes the playback stream when the player reports it has stopped, so a track that
        /// plays to its end releases its stream without a call to Stop.
        /// </summary>
        private void WavePlayer_PlaybackStopped(object sender, EventArgs e)
        {
            if (this.wavePlayer != null && this.wavePlayer.PlaybackState == PlaybackState.Stopped && this.stream != null)
            {
                this.stream.Dispose();
            }
        }

        /// <summary>
        /// Volume of playback (dB)
        /// </summary>
        public int Volume
        {
            get { return volume; }
            set
            {
                volume = value;
                if (this.wave != null && this.stream is AmplifyPlaybackStream)
                {
                    ((AmplifyPlaybackStream)stream).ScaleFactor = (float)Math.Pow(10, volume / 10.0F);
                }
            }
        }

        /// <summary>
        /// Start audio playback
        /// </summary>
        public Boolean Play()
        {
            // A paused player is resumed where it was; any other state falls through to build a
            // new stream from the start.
            if (this.wavePlayer != null && this.wavePlayer.PlaybackState == PlaybackState.Paused)
            {
                this.wavePlayer.Play();
                return true;
            }
            this.Stop();
            try
            {
                if (this.wave != null)
                {
                    this.stream = new AmplifyPlaybackStream(this.wave);
                    if (core.SpeakerCalibration != null)
                    {
                        // The calibration level in dB is 133.25 plus the microphone sensitivity
                        // minus 20·log10 of the calibration gain, and mStr turns it into an
                        // amplitude ratio with 10^(dB/20). For example, sensitivity -33.25 and
                        // gain 1 give 100 dB and an mStr of 100,000.
                        double calibration = (74.2 + 59.05 + this.wave.Calibration.micSensitivity - 2.0 * (10.0 * Math.Log10(this.wave.Calibration.calGain)));
                        double mStr = Math.Pow(10.0, calibration / 20.0);
                        double multiplier;

                        if (this.wave.BitsPerSample == 32)
                        {
                            multiplier = mStr;
                        }
                        else
                        {
                            multiplier = mStr * 0.0078125;
                        }

                        double scaleFactor = 1;

                        if (this.wave.BitsPerSample == 32)
                        {
                            // The scale is the largest positive sample value for the bit depth
                            // times the speaker calibration, divided by the multiplier. With the
                            // 100 dB example a 16-bit stream gets 32767 × calibration / 781.25,
                            // and a 32-bit stream gets 2147483647 × calibration / 100000. Other
                            // bit depths keep a factor of 1.
                            scaleFactor = ((float)(Math.Pow(2.0, 32 - 1) - 1) * core.SpeakerCalibration.Value) / multiplier;
                        }
                        else if (this.wave.BitsPerSample == 16)
                        {
                            scaleFactor = ((float)(Math.Pow(2.0, 16 - 1) - 1) * core.SpeakerCalibration.Value) / multiplier;
                        }


                        ((AmplifyPlaybackStream)this.stream).ScaleFactor = (float)scaleFactor;
                    }
                    else
                    {
                        ((AmplifyPlaybackStream)this.stream).ScaleFactor = (float)Math.Pow(10, volume / 10.0F);
                    }

                    ((AmplifyPlaybackStream)this.stream).PlaybackPosition = 0;
                    ((AmplifyPlaybackStream)this.stream).PlaybackLength = this.wave.Length;
                }
                else
                {
                    this.stream = new AmplifyPlaybackStream(this.wave);
                }
                this.wavePlayer.Init(this.stream);
                this.wavePlayer.Play();
            }
            catch (Exception exp)
            {
                // Any failure while building, initialising or starting playback is logged,
                // reported to the user and turned into a false return.
                LanleLia.ErrorReporter.ErrorLogger.Exception(exp, "audio playback error");
                System.Windows.MessageBox.Show("Audio playback not supported by your sound card.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pause the playback
        /// </summary>
        public void Pause()
        {
            // Unlike Play and Stop, this calls the player without a null check.
            this.wavePlayer.Pause();
        }

        /// <summary>
        /// Stop playback)
        /// </summary>
        public void Stop()
        {
            if (this.wavePlayer != null)
            {
                this.wavePlayer.Stop();
            }
            if (this.stream != null)
            {
                // The stream is disposed right away, so a later Play must build a new one; only
                // the player's paused state lets playback resume.
                this.stream.Dispose();
            }
        }

        /// <summary>
        /// Get or set the current playback position (seconds)
        /// </summary>
        public double Position
        {
            get
            {
                // Returns -1 while stopped, so callers can tell "not playing" from a real position
                // of 0.
                if (this.wavePlayer.PlaybackState != PlaybackState.Stopped)
                {
                    return stream.CurrentTime.TotalSeconds;
                }
                else
                {
                    return -1;
                }
            }
            set
            {
                if (this.wavePlayer.PlaybackState != PlaybackState.Stopped 
                    && value > 0 
                    && !value.Equals(Double.PositiveInfinity) 
                    && value != Double.NaN)
                {
                    // Seeks only while playing and only to positions above 0, rounded to whole
                    // seconds with halves going up: 2.5 goes to 3 s, 2.4 to 2 s.
                    stream.CurrentTime = new TimeSpan(0, 0, (int)Math.Round(value, 0, MidpointRounding.AwayFromZero));
                }
            }
        }

        /// <summary>
        /// Set the playback start position (seconds)
        /// </summary>
        public double StartPosition
        {
            set
            {
                this.startPos = value;
            }
        }

        /// <summary>
        /// Get the current playback position (seconds)
        /// </summary>
        public double LastPosition
        {
            get
            {
                // Unlike Position, this reads the stream whatever the player's state and returns
                // -1 only when no playback stream has been created yet.
                if (stream == null)
                    return -1;
                else
                {
                    return stream.CurrentTime.TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Get the complete track length (seconds)
        /// </summary>
        public double Length
        {
            get
            {
                // Stays 0 until a source is given through the second constructor or SetDetails.
                return this.lengthSeconds;
            }
        }

        /// <summary>
        /// Dispose of playback resources
        /// </summary>
        public void Dispose()
        {
            // Same teardown as CleanUpCurrent but no new player is made, so this object cannot
            // play again after this.
            this.Stop();
            if (this.wave != null)
            {
                this.wave.Dispose();
            }
            try
            {
                if (this.wavePlayer != null)
                {
                    this.wavePlayer.Dispose();
                }
            }
            catch (InvalidOperationException)
            { 
            }
        }

        public NAudio.Wave.PlaybackState AudioState()
        {
            // Reports Stopped when no player could be created, so callers can poll the state
            // without a null check.
            if (this.wavePlayer != null)
            {
                return this.wavePlayer.PlaybackState;
            }
            else
            {
                return NAudio.Wave.PlaybackState.Stopped;
            }
        }

        /// <summary>
        /// Get the maximum volume level (dBA)
        /// </summary>
        /// <param name="audio">Audio stream</param>
        /// <returns></returns>
        public static int GetMaxVolume(GFWaveStream audio)
        {
            // check that the stream is 32 bit
            if (audio.BitsPerSample == 32)
            {
                // These limits line up with Volume's 10^(dB/10) factor: 30 dB allows up to a 1000×
                // gain for 32-bit audio, and 10 dB a 10× gain for any other depth.
                return 30;
            }
            else
            {
                return 10;
            }
        }

        /// <summary>
        /// Get the maximum volume level (dBA)
        /// </summary>
        /// <param name="audio"></param>
        /// <returns></returns>
        public static int GetMaxVolume(AudioSnippet audio)
        {
            // check that the stream is 32 bit
            if (audio.BitsPerSample == 32)
            {
                // Same limits as the stream overload, taken from the snippet's bit depth.
                return 30;
            }
            else
            {
                return 10;
            }
        }
    }
}
