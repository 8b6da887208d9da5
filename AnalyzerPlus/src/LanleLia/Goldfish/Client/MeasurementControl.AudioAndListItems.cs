/*
 * Plays a measurement's recorded audio snippets from this control and keeps a play clock, the
 * snippet graph and the main time history marker in step with it. The snippet graph raises play,
 * pause, stop, volume, snippet and pan events, and their handlers share the fields position,
 * startPlayTime, audioStop and audioPaused. Playback time comes from the wall clock: startPlayTime
 * is set so that DateTime.Now minus it equals the position within the measurement. Two
 * System.Timers timers stop themselves on each tick and are restarted only while playing. One
 * advances position, moves the markers and asks UpdateAudioPlaying to start the snippet under the
 * current time or to finish at the end; the other switches the graph between play, pause and stop
 * states. The file also declares plain data holders for list rows and report generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using LanleLia;
using LanleLia.Data;
using LanleLia.GUI;
using LanleLia.GUI.Drawing;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Client.Helper;
using LanleLia.Squid.Report;

using NAudio.Wave;
using MethodInvoker = System.Windows.Forms.MethodInvoker;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for MeasurementControl.xaml
    /// </summary>
    /// 
    public partial class MeasurementControl : UserControl
    {


        ///////////////////////Audio///////////////////////////      
        private void graphAudioSnippets_PlayAudioClicked()
        {

            // Any NullReferenceException in the body is swallowed, so a missing graph or playback
            // object ends the click at the failing step.
            try
            {

                audioPaused = false;
                // A running advance timer means playback is already under way, so a second click
                // returns here.
                if (audioPlayTimer.Enabled)
                    return;
                // From a stop, playback begins at the measurement start or at the selected
                // snippet; otherwise it resumes from a pause at the frozen position.
                if (audioStop)
                {

                    if (graphAudioSnippets.SelectedSnippetIndex == -1)
                    {
                        startPlayTime = DateTime.Now;
                        position = new TimeSpan(0, 0, 0, 0, 0);
                    }
                    else
                    {

                        // Offset of the selected snippet from the measurement start; a snippet
                        // starting 90 s in gives 00:01:30, and startPlayTime becomes now minus 90
                        // s so the clock reads 90 s.
                        position = AudioPlayBack.Snippets[graphAudioSnippets.SelectedSnippetIndex].StartTime.Subtract(Measurement.StartTime);
                        startPlayTime = DateTime.Now.Subtract(position);
                    }

                }
                else //Not already at a stop
                {
                    // Position did not advance while paused because the timer was stopped, so
                    // shifting startPlayTime back by it resumes the clock where it left off.
                    startPlayTime = DateTime.Now.Subtract(position);
                    audioPlayTimer.Start();
                    audioUiPlayTimer.Start();
                    if ((AudioPlayBack.AudioState() == PlaybackState.Paused))
                    {
                        // A false result from Play ends playback through StopAudio, which restores
                        // the stop state.
                        if (AudioPlayBack.Play() == false)
                        {
                            StopAudio();  // audio corrupted in some way
                            return;
                        }
                    }

                }
                
                // Cleared so the next click takes the resume branch instead of restarting from the
                // beginning.
                audioStop = false;
                
                //For redrawing time marker
                graphAudioSnippets.JumpTime = new DateTime(0);
                graphAudioSnippets.Running = true;
                // Stopping and starting again restarts the timer's interval after the selected
                // snippet is handed to the main graph.
                audioPlayTimer.Stop();

                graphMainTimeHistory.SelectedSnippet = AudioPlayBack.LastSelectedSnippet;
                audioPlayTimer.Start();
                audioUiPlayTimer.Start();
            }
            catch (NullReferenceException)
            {
            }

        }

        /// <summary>
        /// Runs on a timer thread, so UI work goes through Dispatcher.Invoke. Each tick stops the
        /// timer, and it is restarted at the end only if UpdateAudioPlaying returns true and
        /// playback is not stopped, so ticks never overlap.
        /// </summary>
        private void audioPlayTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (audioPlayTimer == null)
                return;
            audioPlayTimer.Stop();
            // While paused the timer stays stopped, so position freezes until a play click
            // restarts it.
            if (audioPaused)
                return;
            try
            {

                if (AudioPlayBack.AudioState() != PlaybackState.Paused)
                {
                    // Wall-clock position; a startPlayTime 12 s ago gives 00:00:12.
                    position = DateTime.Now.Subtract(startPlayTime);
                }

                //Jump to a bit of time earlier if snippets are stored before start of file in time
                this.Dispatcher.Invoke((MethodInvoker) delegate
                {
                    Jump();
                    // Recomputed after Jump so the markers below use the clock as it stands once
                    // Jump has run.
                    position = DateTime.Now.Subtract(startPlayTime);
                });

                
                //For redrawing the time markers
                if (position == new TimeSpan(0, 0, 0, 0, 0))
                {

                    // A zero position puts both markers at the measurement start.
                    graphMainTimeHistory.PlayMarker = measurement.StartTime;
                    graphAudioSnippets.PlayMarker = measurement.StartTime;

                }
                else if (AudioPlayBack.AudioState() != PlaybackState.Paused)
                {
                    // The main graph marker moves only once the time history has loaded; the
                    // snippet marker always moves.
                    if (timeHistoryLoaded == true)
                    {
                        graphMainTimeHistory.PlayMarker = measurement.StartTime.AddSeconds(position.TotalSeconds);
                    }
                    graphAudioSnippets.PlayMarker = measurement.StartTime.AddSeconds(position.TotalSeconds);
                }


                // Checked on the UI thread; a false result, at the end of the file or with no
                // playback, leaves the timer stopped and so ends the tick loop.
                this.Dispatcher.Invoke((MethodInvoker)delegate
                {
                    //Query whether we've reached a snippet point or finished the file
                    if (UpdateAudioPlaying())
                    {
                        if (audioStop == false)
                        {
                            audioPlayTimer.Start();
                        }
                    }
                });
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Drives button state only. It restarts itself only while neither paused nor stopped, so
        /// after a pause or stop it sets the matching state once and stays idle until play starts
        /// it again.
        /// </summary>
        private void UiUpdateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A null timer is treated as stopped.
            if (audioUiPlayTimer == null)
            {
                this.Dispatcher.Invoke((MethodInvoker)delegate
                {
                    //Update the ui
                    graphAudioSnippets.UpdateToStopState();
                });
                return;
            }
            try
            {
                audioUiPlayTimer.Stop();
                if (audioPaused)
                {
                    this.Dispatcher.Invoke((MethodInvoker)delegate
                    {
                        graphAudioSnippets.UpdateToPauseState();
                    }); 
                    return;
                }
                Object tab = null;
                this.Dispatcher.Invoke((MethodInvoker)delegate
                {
                    tab = tabMain.SelectedItem;
                }); 

                if (!audioStop)
                {
                    try
                    {
                        // An ObjectDisposedException from restarting a disposed timer is ignored,
                        // leaving the UI unchanged for this tick.
                        audioUiPlayTimer.Start();
                        this.Dispatcher.Invoke((MethodInvoker)delegate
                        {
                            //Update the ui
                            graphAudioSnippets.UpdateToPlayState();
                        }); 
                    }

                    catch (System.ObjectDisposedException)
                    {
                    }

                }
                else
                {
                    this.Dispatcher.Invoke((MethodInvoker)delegate
                    {
                        //Update the ui
                        graphAudioSnippets.UpdateToStopState();
                    }); 
                }
            }
            catch (NullReferenceException)
            {
            }

        }

        /// <summary>
        /// Returns whether the advance timer should keep ticking. It acts only when the player has
        /// stopped, that is between snippets or after one has ended.
        /// </summary>
        bool UpdateAudioPlaying()
        {
            if (AudioPlayBack == null)
                return false;

            if (AudioPlayBack.AudioState() == PlaybackState.Stopped)
            {
                //Detect end of file
                if (measurement.StartTime.AddSeconds(position.TotalSeconds).Ticks > measurement.EndTime.Ticks)
                {
                    // Start plus position is past the measurement end, so everything is reset to
                    // zero with no snippet selected and the next play click begins from the stop
                    // branch.
                    audioPlayTimer.Stop();
                    AudioPlayBack.Stop();

                    graphAudioSnippets.PlayMarker = measurement.StartTime;
                    graphMainTimeHistory.PlayMarker = measurement.StartTime;
                    graphAudioSnippets.Running = false;
                    position=new TimeSpan(0, 0, 0, 0);         //Returning to start now that we've stopped
                    audioStop = true;                   //Set stop state for next play command
                    graphAudioSnippets.SelectedSnippetIndex = -1;
                    return false;
                }


                //Go through all the snippets until we find the rght one
                for (int i = 0; i < AudioPlayBack.Snippets.Count(); i++)
                {
                    // Picks the first downloaded snippet that started before the current time and
                    // ends more than one second after it. At 30 s a snippet spanning 20–35 s
                    // plays, but one ending at 30.5 s is skipped.
                    if (AudioPlayBack.Snippets[i].StartTime.Ticks < measurement.StartTime.AddSeconds(position.TotalSeconds).Ticks)
                        if (AudioPlayBack.Snippets[i].EndTime.Ticks > measurement.StartTime.AddSeconds(position.TotalSeconds+1).Ticks)
                            if (AudioPlayBack.Snippets[i].IsDownloaded == true)
                            {
                                graphAudioSnippets.SelectedSnippetIndex = i;
                                PlayAudio(graphAudioSnippets.SelectedSnippetIndex);
                                return true;
                            }
                }
            }
            // Either audio is still playing or no snippet covers the current time, so the timer
            // keeps running and the clock moves on through the gap.
            return true;
        }

        /// <summary>
        /// Plain row object with Type, Value and an IsHighest flag, used as a list item.
        /// </summary>
        public class SimpleListItem
        {
            string type;

            public string Type
            {
                get { return this.type; }
                set { this.type = value; }
            }
            string value;

            public string Value
            {
                get { return this.value; }
                set { this.value = value; }
            }
            bool isHighest;

            public bool IsHighest
            {
                get { return this.isHighest; }
                set { this.isHighest = value; }
            }
        }
        /// <summary>
        /// Stops the timer and player, disposes the player and closes the audio manager, then
        /// resets markers, position, graph range and flags so the next play starts from the stop
        /// branch. All steps share one try, so a NullReferenceException at any step skips every
        /// step after it.
        /// </summary>
        internal void StopAudio()
        {
            try
            {
                audioPlayTimer.Stop();
                AudioPlayBack.Stop();
                AudioPlayBack.Dispose();
                audioManager.Close();

                // Markers go to DateTime.MinValue here, whereas the end-of-file path in
                // UpdateAudioPlaying parks them at the measurement start.
                graphAudioSnippets.PlayMarker = DateTime.MinValue;
                graphMainTimeHistory.PlayMarker = DateTime.MinValue;
                position = new TimeSpan(0, 0, 0, 0);

                // Resets the snippet graph's time range to the whole measurement.
                graphAudioSnippets.DataTimeSet(measurement.StartTime, measurement.EndTime);

                graphAudioSnippets.Running = false;
                audioStop = true;
                audioPaused = false;
                graphAudioSnippets.SelectedSnippetIndex = -1;
            }
            catch (NullReferenceException)
            {
            }
        }
        void graphAudioSnippets_StopAudioClicked()
        {

            StopAudio();
        }

        /// <summary>
        /// Extends the row with A and C string values, an IsTone flag and separate highest and tone
        /// flags for those values.
        /// </summary>
        public class OctaveListItem : SimpleListItem
        {
            string a;

            public string A
            {
                get { return this.a; }
                set { this.a = value; }
            }
            string c;

            public string C
            {
                get { return this.c; }
                set { this.c = value; }
            }
            bool isTone;

            public bool IsTone
            {
                get { return this.isTone; }
                set { this.isTone = value; }
            }

            public bool IsHighestA { get; set; }

            public bool IsToneA { get; set; }

            public bool IsHighestC { get; set; }
        }

        /// <summary>
        /// Sets audioPaused, which both timers check: the UI timer shows the pause state once and
        /// stops, and a later play click resumes through the non-stop branch.
        /// </summary>
        public void PauseAudio()
        {
            AudioPlayBack.Pause();
            audioPlayTimer.Stop();
            audioPaused = true;
        }

        void graphAudioSnippets_PauseAudioClicked()
        {
            PauseAudio();
        }
        private void graphAudioSnippets_VolChanged(int i)
        {
            try
            {
                // The value goes straight to the player and the graph; no range check is made
                // here.
                AudioPlayBack.Volume = i;
                graphAudioSnippets.SetVol(i);
            }
            catch (NullReferenceException)
            {
            }
        }
        private void graphAudioSnippets_SnippetClicked(AudioSnippet snippet)
        {
            // Matches by == against the playback's list; a snippet not in it leaves the selection
            // unchanged. Selecting does not start audio, it only sets where the next play from a
            // stop begins.
            for (int i = 0; i < AudioPlayBack.Snippets.Count(); i++)
            {
                if (AudioPlayBack.Snippets[i] == snippet)
                {
                    graphAudioSnippets.SelectedSnippetIndex = i;
                    return;
                }
            }
        }

        void graphAudioSnippets_Pan(bool panning)
        {
            // Passes the pan flag to the graph unchanged.
            graphAudioSnippets.MousePan = panning;
        }

        //Object used to hold output locations and info for the report background worker
        public class ReportData
        {
            //Saves items to be deleted (i.e. images) after the report is generated
            public List<string> temporaryFiles { get; set; }

            public string customLogo { get; set; }

            //Whether the report is already being generated
            public bool generatingNow { get; set; }

            //Whether the report is finished generating and is ready to be previewed/saved
            public bool readyToUse { get; set; }

            public string reportTemp { get; set; }

            public string reportSaveFile { get; set; }

            public ViewReport preview { get; set; }

        }

        public partial class ReportWizardData
        {
            /// <summary>
            /// Public fields, not properties, holding the report and a quick-report string for the
            /// wizard.
            /// </summary>
            public GoldfishReport report;
            public string quickReport;
        }


    }
}
