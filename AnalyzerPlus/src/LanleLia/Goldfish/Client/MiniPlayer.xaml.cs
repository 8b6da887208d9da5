/*
 * Plays a mono PCM byte buffer in a small window. Show builds the window, which wraps the bytes in
 * a raw wave stream, and the Loaded handler opens a WaveOut output on the core's device and starts
 * playback. The player and a 100 ms timer share that stream: the timer copies the stream's current
 * time into the position slider, and Play, Pause and playback ending start or stop the timer.
 * Closing the window stops the output and disposes both the output and the stream.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using NAudio.Wave;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// A small player for a short mono PCM recording (a measurement's voice tag), played on the
    /// core's audio device.
    /// </summary>
    public partial class MiniPlayer : Window
    {
        private readonly GoldfishCore core;
        private readonly WaveStream stream;
        private WaveOut player;
        private readonly DispatcherTimer positionTimer;

        private MiniPlayer(byte[] pcm, int bitsPerSample, int sampleRate, GoldfishCore core)
        {
            InitializeComponent();
            this.core = core;
            // The bytes carry no header, so the format comes only from the arguments: one channel
            // at the given rate and sample size. For example, 8000 Hz at 16 bits reads 16000 bytes
            // per second.
            this.stream = new RawSourceWaveStream(new MemoryStream(pcm), new WaveFormat(sampleRate, bitsPerSample, 1));
            Title = LanleLia.Squid.Languages.Language.AudioNote;
            btnPlayPause.Content = LanleLia.Squid.Languages.Language.PlayPause;
            btnStop.Content = LanleLia.Squid.Languages.Language.Stop1;
            btnClose.Content = LanleLia.Squid.Languages.Language.Close;
            // The slider runs in seconds from zero to the recording's length, so the timer can
            // copy CurrentTime.TotalSeconds straight into it.
            sldPosition.Maximum = stream.TotalTime.TotalSeconds;
            positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            positionTimer.Tick += delegate { sldPosition.Value = stream.CurrentTime.TotalSeconds; };
        }

        /// <summary>
        /// Shows a player for the given mono PCM samples and starts playing them.
        /// </summary>
        public static void Show(byte[] pcm, int bitsPerSample, int sampleRate, GoldfishCore core)
        {
            // A missing or empty buffer shows no window at all.
            if (pcm == null || pcm.Length == 0)
            {
                return;
            }
            MiniPlayer window = new MiniPlayer(pcm, bitsPerSample, sampleRate, core);
            window.Owner = Application.Current.MainWindow;
            window.Show();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The output is set only here, so the button handlers check player for null; a
                // failure to open or initialise the device ends in the catch below, which closes
                // the window.
                player = new WaveOut(WaveCallbackInfo.NewWindow());
                // Without a device from the core, WaveOut keeps its default device number.
                if (core.AudioDevice != null)
                {
                    player.DeviceNumber = core.AudioDevice.Value;
                }
                player.Init(stream);
                // Playback that ends on its own also stops the slider timer.
                player.PlaybackStopped += delegate { positionTimer.Stop(); };
                Play();
            }
            catch (Exception ex)
            {
                LanleLia.ErrorReporter.ErrorLogger.Exception(ex);
                System.Windows.Forms.MessageBox.Show("Audio playback not supported by your sound card.");
                Close();
            }
        }

        private void Play()
        {
            // After playing to the end the position sits at the length; rewinding first lets Play
            // start over instead of stopping at once.
            if (stream.Position >= stream.Length)
            {
                stream.Position = 0;
            }
            player.Play();
            positionTimer.Start();
        }

        private void btnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (player == null)
            {
                return;
            }
            if (player.PlaybackState == PlaybackState.Playing)
            {
                player.Pause();
                positionTimer.Stop();
            }
            else
            {
                Play();
            }
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            if (player == null)
            {
                return;
            }
            player.Stop();
            // Rewinds so the next Play starts from the beginning, and the slider is set to zero
            // here rather than left for a timer tick.
            stream.Position = 0;
            sldPosition.Value = 0;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The timer stops first, so no tick reads the stream after it is disposed below.
            positionTimer.Stop();
            if (player != null)
            {
                player.Stop();
                player.Dispose();
            }
            stream.Dispose();
        }
    }
}
