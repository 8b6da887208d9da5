using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;

using LanleLia.Squid.Languages;
using LanleLia.Audio;
using LanleLia.Data;

namespace LanleLia.GUI.Drawing {
    public partial class SnippetGraphUI : UserControl, IDisposable {

        /// <summary>
        /// Owns the data range, view window, snippets and markers; most properties of this control
        /// forward to it, and Draw renders it into imgGraph.
        /// </summary>
        private SnippetGraph graph;
        /// <summary>
        /// Zero-based index into graph.Snippets, with -1 meaning no selection. Shift clears it to
        /// -1 when not running, so code that shifts the view to a snippet saves the index first and
        /// restores it afterwards.
        /// </summary>
        private int selectedSnippet = -1;

        /// <summary>
        /// When true, a middle-button drag pans the view and the PlayMarker setter stops recentring
        /// the view on the marker. This control only reads it; the host sets it through MousePan.
        /// </summary>
        bool mousePan;
        /// <summary>
        /// Time chosen by the last click on the graph, or the start of the snippet reached with
        /// Prev/Next; hosts read it through JumpTime.
        /// </summary>
        DateTime jumpTime;
        DateTime playMarker;
        DateTime playMarkerStart;
        DateTime playMarkerEnd;

        /// <summary>
        /// Set by the Loaded handler. Until then the PlayMarker setter only stores the value and
        /// touches no visuals.
        /// </summary>
        bool loaded;
        /// <summary>
        /// Pointer position relative to gridGraphArea at the previous move or release. The
        /// middle-drag pan measures its step from this point.
        /// </summary>
        Point lastMousePosition;
        /// <summary>
        /// While true, zoom, pan and shift calls keep the selected snippet instead of clearing it,
        /// and a click does not move the view to the clicked snippet.
        /// </summary>
        bool running;
        /// <summary>
        /// Stored by SetSnippets and opened only while a snippet is being exported.
        /// </summary>
        AudioManager manager;

        // Zoom/pan changed event
        DateTime prevStart;
        /// <summary>
        /// View window recorded at the end of the last successful Draw. InvokeZoomPanChanged
        /// compares against it to detect a change.
        /// </summary>
        DateTime prevEnd;
        /// <summary>
        /// Re-entrancy guard. A ZoomPanChanged handler may set Zoom or Pan, which calls Draw again;
        /// the nested call then skips raising the event.
        /// </summary>
        bool alreadyUpdated;

        public SnippetGraphUI() {
            InitializeComponent();

            // The graph must exist before ShowSnippetButtons runs below, because that method reads
            // Snippets from it.
            graph = new SnippetGraph();
            // A default DateTime equals DateTime.MinValue, which RefreshPlayMarker and
            // CheckPlayMarkerOutsideView treat as no marker at all.
            playMarker = new DateTime();

            // Localisation data
            menuExport.Header = LanleLia.Squid.Languages.Language.ExportAudio;
            menuSnippetList.Header = LanleLia.Squid.Languages.Language.SnippetList;
            menuDownload.Header = LanleLia.Squid.Languages.Language.Download;

            btnPrev.ToolTip = LanleLia.Squid.Languages.Language.PreviousSnippet;
            btnNext.ToolTip = LanleLia.Squid.Languages.Language.NextSnippet;
            btnStop.ToolTip = LanleLia.Squid.Languages.Language.Stop1;
            btnPlay.ToolTip = LanleLia.Squid.Languages.Language.Play;
            btnPause.ToolTip = LanleLia.Squid.Languages.Language.Pause;

            sldVolume.ToolTip = LanleLia.Squid.Languages.Language.Volume;
            // Two-section custom format: the first section covers positive values and zero, the
            // second covers negatives. For example 3.4 shows "+3 dB", 0 shows "+0 dB" and -6 shows
            // "-6 dB".
            txtVol.Text = Math.Round(sldVolume.Value).ToString("+0 dB;-0 dB");
            
            // Set before ShowSnippetButtons so the Prev/Next enabled state is evaluated in the
            // first pass.
            ShowNavigationButtons = true;

            ShowSnippetButtons();
        }

        #region Properties

        public bool MousePan {
            get { return mousePan; }
            set { mousePan = value; }
        }

        public bool Running {
            set {
                running = value;
            }
        }

        /// <summary>
        /// Hands the new range to the graph, then resets the time label to zero elapsed over the
        /// total length. Three formats are chosen by the length: 2 days 3 hours gives "0.00:00:00 /
        /// 2.03:00:00", 90 minutes gives "00:00:00 / 01:30:00", and 45:30 gives "00:00 / 45:30".
        /// </summary>
        public void DataTimeSet(DateTime s, DateTime e) {
            graph.DataTimeSet(s, e);

            // TimeSpan "hh" is only the hours component, so spans of a day or more need the "d."
            // day part or the whole days would drop out of the text.
            if ((DataEndTime.Subtract(DataStartTime)).TotalDays >= 1) {
                txtTime.Text = "0." + "00:00:00" + " / " +
                    (DataEndTime - DataStartTime).ToString("d'.'hh':'mm':'ss");
            } else if ((DataEndTime.Subtract(DataStartTime)).TotalHours >= 1) {
                txtTime.Text = "00:00:00" + " / " +
                    (DataEndTime - DataStartTime).ToString("hh':'mm':'ss");
            } else {
                txtTime.Text = "00:00" + " / " +
                    (DataEndTime - DataStartTime).ToString("mm':'ss");
            }
        }

        public DateTime JumpTime {
            get { return jumpTime; }
            set { jumpTime = value; }
        }

        public List<AudioSnippet> Snippets {
            get { return graph.Snippets; }
        }

        /// <summary>
        /// Keeps the manager for a later export and returns the graph's own result unchanged. It
        /// neither redraws nor resets the selected index.
        /// </summary>
        public bool SetSnippets(IList<AudioSnippet> value, AudioManager manager) {
            this.manager = manager;
            return graph.SetSnippets(value, manager);
        }

        public List<Marker> Markers {
            get { return graph.Markers; }
            set { graph.Markers = value; }
        }

        public DateTime DataStartTime {
            get { return graph.DataStartTime; }
        }

        public DateTime DataEndTime {
            get { return graph.DataEndTime; }
        }

        /// <summary>
        /// Every assignment redraws at once, so each middle-drag mouse move causes one full redraw.
        /// </summary>
        public double Pan {
            get { return graph.Pan; }
            set {
                graph.Pan = value;
                Draw();
            }
        }

        /// <summary>
        /// Like Pan, each assignment redraws immediately and may raise ZoomPanChanged through Draw.
        /// </summary>
        public double Zoom {
            get { return graph.Zoom; }
            set { 
                graph.Zoom = value;
                Draw();
            }
        }

        public double MaxZoom {
            get { return graph.MaxZoom; }
        }

        public DateTime ViewStartTime {
            get { return graph.ViewStartTime; }
        }

        public DateTime ViewEndTime {
            get { return graph.ViewEndTime; }
        }

        /// <summary>
        /// Stores the playback position. After Loaded, it may recentre the view, moves the marker
        /// rectangle, and updates the Prev button and time label. The UI updates go through
        /// Dispatcher.Invoke, which blocks the caller until they have run on the UI thread.
        /// </summary>
        public DateTime PlayMarker {
            get { return playMarker; }
            set {
                playMarker = value;

                if (loaded) {
                    // Recentring happens only while the user is not mouse-panning, so a drag is
                    // not fought by playback. The view is redrawn only when the marker lies
                    // outside it.
                    if (!mousePan && CheckPlayMarkerOutsideView(playMarker, graph, SelectedSnippet)) {
                        graph.Centre(playMarker);
                        this.Dispatcher.Invoke(new Action(Draw), new object[] { });
                    }

                    RefreshPlayMarker(playMarker, play, graph);

                    this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate {
                        // Once the marker has passed the end of the selected snippet, Prev is
                        // enabled. btnPrev_Click then restarts that same snippet instead of
                        // stepping back to the previous one.
                        if (selectedSnippet != -1) {
                            if (playMarker > Snippets[selectedSnippet].EndTime) {
                                btnPrev.IsEnabled = true;
                            }
                        }

                        // Uses the same three formats as DataTimeSet, now with elapsed time. For
                        // example, a marker 1:05:10 into 2 hours of data shows "01:05:10 /
                        // 02:00:00".
                        if ((DataEndTime.Subtract(DataStartTime)).TotalDays >= 1) {
                            txtTime.Text = playMarker.Subtract(DataStartTime).ToString("d'.'hh':'mm':'ss") + " / " +
                                (DataEndTime - DataStartTime).ToString("d'.'hh':'mm':'ss");
                        } else if ((DataEndTime.Subtract(DataStartTime)).TotalHours >= 1) {
                            txtTime.Text = playMarker.Subtract(DataStartTime).ToString("hh':'mm':'ss") + " / " +
                                (DataEndTime - DataStartTime).ToString("hh':'mm':'ss");
                        } else {
                            txtTime.Text = playMarker.Subtract(DataStartTime).ToString("mm':'ss") + " / " +
                                (DataEndTime - DataStartTime).ToString("mm':'ss");
                        }
                    });
                }

            }
        }

        /// <summary>
        /// Returns null for -1 and for any index outside the current list, for example after
        /// SetSnippets supplies fewer snippets.
        /// </summary>
        public AudioSnippet SelectedSnippet {
            get {
                if (selectedSnippet < 0 || selectedSnippet >= graph.Snippets.Count) {
                    return null;
                } else {
                    return graph.Snippets[selectedSnippet];
                }
            }
        }

        public bool UseThumbnails {
            get { return graph.UseThumbnails; }
            set { graph.UseThumbnails = value; }
        }
        
        /// <summary>
        /// When false, ShowSnippetButtons still shows or hides Prev/Next but leaves their IsEnabled
        /// values as they were.
        /// </summary>
        public bool ShowNavigationButtons { get; set; }

        /// <summary>
        /// Setting the index through this property refreshes the buttons. Several handlers write
        /// the field directly and refresh the buttons separately.
        /// </summary>
        public int SelectedSnippetIndex {
            get { return selectedSnippet; }
            set {
                selectedSnippet = value;
                ShowSnippetButtons();
            }
        }

        #endregion 

        /// <summary>
        /// Resets the graph, the pan reference point and the marker to MinValue, which hides the
        /// marker on the next refresh. It neither redraws nor resets the selected index.
        /// </summary>
        public void Clear() {
            graph.Clear();
            lastMousePosition = new Point(0, 0);
            playMarker = new DateTime();
        }

        public void SetPlayMarkerLimits(DateTime start, DateTime end) {
            playMarkerStart = start;
            playMarkerEnd = end;
        }

        /// <summary>
        /// Sizes column 0 so that it plus the graph's own left inset equals width. For example, a
        /// width of 120 with GraphAreaLeft 40 gives an 80-pixel column.
        /// </summary>
        public void SetLeftMarginWidth(double width) {
            double w = width - graph.GraphAreaLeft;
            gridMain.ColumnDefinitions[0].Width = new GridLength(w);
        }

        /// <summary>
        /// Renders the graph at the grid area's current pixel size. Any pending selection rectangle
        /// is hidden. Nothing is drawn while the control has zero width or height.
        /// </summary>
        public void Draw() {
            try {
                selection.Visibility = Visibility.Hidden;

                if (this.ActualWidth == 0 || this.ActualHeight == 0) {
                    return;
                }

                graph.Width = (int)gridGraphArea.ActualWidth;
                graph.Height = (int)gridGraphArea.ActualHeight;

                imgGraph.Source = graph.DrawBitmapSource();

                // Must run before prevStart and prevEnd are overwritten, because the comparison
                // uses the window from the previous draw.
                InvokeZoomPanChanged();
                prevStart = graph.ViewStartTime;
                prevEnd = graph.ViewEndTime;
            } catch (ArgumentException) {
                return;
            }
        }

        /// <summary>
        /// Releases only the graph; the audio manager is not disposed here.
        /// </summary>
        public void Dispose() {
            graph.Dispose();
        }

        #region Event handlers

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            loaded = true;
        }

        /// <summary>
        /// Redraws at the new size; Draw itself returns early while the size is still zero.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e) {
            Draw();
        }

        #endregion

        /// <summary>
        /// Exports the selected snippet to a WAV file. It does nothing when no valid snippet is
        /// selected or the snippet is not downloaded yet.
        /// </summary>
        private void menuExport_Click(object sender, RoutedEventArgs e) {
            if (selectedSnippet < 0 || selectedSnippet >= graph.Snippets.Count) {
                return;
            }

            AudioSnippet snippet = graph.Snippets[this.selectedSnippet];
            if (snippet == null || snippet.NotDownloaded) {
                return;
            }

            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.InitialDirectory = ExportHelper.LastExportDirectory;
            saveFileDialog.Filter = "Audio files (*.wav)|*.wav";

            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                try {
                    // The WinForms SaveFileDialog asks before overwriting by default, so a file
                    // that exists here has already been confirmed for replacement.
                    if (System.IO.File.Exists(saveFileDialog.FileName)) {
                        System.IO.File.Delete(saveFileDialog.FileName);
                    }

                    // The manager is opened only for the export. If an IO or access error occurs,
                    // Close is skipped and the error is shown to the user in a message.
                    manager.Open();
                    manager.Export(snippet, saveFileDialog.FileName);
                    manager.Close();

                    // Reached only after a successful export, so a failed export leaves the
                    // remembered folder unchanged.
                    ExportHelper.LastExportDirectory = System.IO.Path.GetDirectoryName(saveFileDialog.FileName);
                } catch (System.IO.IOException ex) {
                    MessageBox.Show(ex.Message);
                } catch (UnauthorizedAccessException ex) {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Only raises DownloadClicked with the selected snippet; the download itself is left to
        /// the event's handlers.
        /// </summary>
        private void menuDownload_Click(object sender, RoutedEventArgs e) {
            if (selectedSnippet < 0 || selectedSnippet >= graph.Snippets.Count) {
                return;
            }
            InvokeDownloadClicked(graph.Snippets[this.selectedSnippet]);
        }

        /// <summary>
        /// Rebuilds the menu each time it opens. Download replaces Export for a snippet that is not
        /// downloaded, Export is disabled with no selection, and the snippet list is regenerated
        /// from the current snippets.
        /// </summary>
        private void contextMenu_Opened(object sender, RoutedEventArgs e) {
            if (selectedSnippet != -1 && (SelectedSnippet.NotDownloaded)) {
                menuExport.Visibility = Visibility.Hidden;
                menuDownload.Visibility = Visibility.Visible;
            } else {
                menuExport.Visibility = Visibility.Visible;
                menuDownload.Visibility = Visibility.Hidden;
                menuExport.IsEnabled = !(selectedSnippet == -1);
            }

            menuSnippetList.Items.Clear();

            // Dates are added only when the data spans more than one calendar day. A label then
            // reads like "2 - <date> <time> - <date> <time>", otherwise "2 - <time> - <time>", in
            // the current culture's formats.
            bool showDate = (DataStartTime.Date != DataEndTime.Date);
            if (graph.Snippets.Count > 0) {
                menuSnippetList.IsEnabled = true;
                for (int i = 0; i < graph.Snippets.Count; i++) {
                    // Build the snippet's name 
                    // Use start date and end date if they are different
                    StringBuilder snippetName = new StringBuilder();
                    snippetName.Append((i + 1).ToString());
                    snippetName.Append(" - ");

                    if (showDate) {
                       snippetName.Append(graph.Snippets[i].StartTime.ToShortDateString());
                       snippetName.Append(" ");
                    }
                    snippetName.Append(graph.Snippets[i].StartTime.ToLongTimeString());
                    snippetName.Append(" - ");

                    if (showDate) {
                        snippetName.Append(graph.Snippets[i].EndTime.ToShortDateString());
                        snippetName.Append(" ");
                    }
                    snippetName.Append(graph.Snippets[i].EndTime.ToLongTimeString());
                    
                    // Add MenuItem with name
                    MenuItem tmpStripItem = new MenuItem();
                    // The Tag holds the zero-based index, while the label numbers items from 1.
                    tmpStripItem.Tag = i;
                    tmpStripItem.Header = snippetName.ToString();
                    // Items are cleared on each opening, so every build attaches handlers only to
                    // fresh items.
                    tmpStripItem.Click += new RoutedEventHandler(tmpStripItem_Click);
                    menuSnippetList.Items.Add(tmpStripItem);
                }
            } else {
                menuSnippetList.IsEnabled = false;
            }
        }

        /// <summary>
        /// Selects the chosen snippet, fits the view to its start and end times, and raises
        /// SnippetClicked. The index is saved and restored around Shift, which clears it when not
        /// running.
        /// </summary>
        void tmpStripItem_Click(object sender, RoutedEventArgs e) {
            selectedSnippet = (int)((sender as MenuItem).Tag);

            int i = selectedSnippet;
            Shift(SelectedSnippet.StartTime, SelectedSnippet.EndTime, false);
            Draw();

            selectedSnippet = i;
            InvokeSnippetClicked();
        }

        /// <summary>
        /// Raised on middle-button press and again on release, each time with the current MousePan
        /// value.
        /// </summary>
        public delegate void PanEventHandler(bool panning);
        public event PanEventHandler PanEvent;

        public delegate void SnippetClickedEventHandler(AudioSnippet snippet);
        public event SnippetClickedEventHandler SnippetClicked;

        public void InvokePan() {
            if (PanEvent != null) {
                PanEvent.Invoke(mousePan);
            }
        }

        /// <summary>
        /// Refreshes the buttons before notifying; the handler receives null when nothing is
        /// selected.
        /// </summary>
        public void InvokeSnippetClicked() {
            ShowSnippetButtons();

            if (SnippetClicked != null) {
                SnippetClicked(SelectedSnippet);
            }
        }

        /// <summary>
        /// Hides the selection and download overlays, then shows Prev/Next and the download overlay
        /// according to the snippet count and the selection.
        /// </summary>
        void ShowSnippetButtons() {
            selection.Visibility = Visibility.Hidden;
            gridDownload.Visibility = Visibility.Hidden;

            // With fewer than two snippets, Prev/Next are hidden and the download overlay stays
            // hidden even for an undownloaded snippet.
            if (Snippets.Count < 2) {
                btnPrev.Visibility = Visibility.Hidden;
                btnNext.Visibility = Visibility.Hidden;
            } else {
                btnPrev.Visibility = Visibility.Visible;
                btnNext.Visibility = Visibility.Visible;

                if (SelectedSnippet != null && SelectedSnippet.NotDownloaded) {
                    gridDownload.Visibility = Visibility.Visible;
                }
                if (ShowNavigationButtons) {
                    // With 3 snippets: index 0 disables Prev and enables Next, index 2 does the
                    // reverse, and -1 disables Prev and enables Next.
                    if (selectedSnippet > 0) {
                        btnPrev.IsEnabled = true;
                    } else {
                        btnPrev.IsEnabled = false;
                    }
                    if (selectedSnippet < (Snippets.Count - 1)) {
                        btnNext.IsEnabled = true;
                    } else {
                        btnNext.IsEnabled = false;
                    }
                }

            }

        }

        #region Audio Player

        public delegate void AudioClickedEventHandler();
        public delegate void StepClickedEventHandler();
        /// <summary>
        /// The int passed is the slider value truncated toward zero.
        /// </summary>
        public delegate void VolumeChangeddEventHandler(int i);

        public event AudioClickedEventHandler PlayAudioClicked;
        public event AudioClickedEventHandler StopAudioClicked;
        public event AudioClickedEventHandler PauseAudioClicked;
        public event VolumeChangeddEventHandler VolChanged;

        /// <summary>
        /// Invoke Play
        /// </summary>
        private void InvokePlayAudioClicked() {
            if (this.PlayAudioClicked != null) // If Invocation List != Null
            {
                PlayAudioClicked();
            }
        }

        /// <summary>
        /// Invoke Volume
        /// </summary>
        /// <param name="i"></param>
        private void InvokeVolChanged(int i) {
            if (this.VolChanged != null) {
                VolChanged(i);
            }
        }

        private void InvokeStopAudioClicked() {
            if (this.StopAudioClicked != null) // If Invocation List != Null
            {
                StopAudioClicked();
            }
        }

        private void InvokePauseAudioClicked() {
            if (this.PauseAudioClicked != null) // If Invocation List != Null
            {
                PauseAudioClicked();
            }
        }



        #endregion Audio Player
        /// <summary>
        /// Raised from the context menu's Download item with the selected snippet.
        /// </summary>
        public event SnippetClickedEventHandler DownloadClicked;

        private void InvokeDownloadClicked(AudioSnippet snippet) {
            if (this.DownloadClicked != null) // If Invocation List != Null
            {
                DownloadClicked(snippet);
            }
        }
        #region Zoom/Pan

        /// <summary>
        /// Centres the view on time, redraws, moves the marker and refreshes the buttons. When not
        /// running, the selection is cleared first through the property so the buttons follow.
        /// ZoomAndCentre, ZoomPoint and Shift below follow the same steps around their graph calls.
        /// </summary>
        public void Centre(DateTime time) {
            if (!running) {
                SelectedSnippetIndex = -1;
            }

            graph.Centre(time);
            Draw();
            RefreshPlayMarker(playMarker, play, graph);
            ShowSnippetButtons();
        }

        public void ZoomAndCentre(double zoom, DateTime time) {
            if (!running) {
                SelectedSnippetIndex = -1;
            }

            graph.ZoomAndCentre(zoom, time);
            Draw();
            RefreshPlayMarker(playMarker, play, graph);
            ShowSnippetButtons();
        }

        public void ZoomPoint(double zoom, DateTime time) {
            if (!running) {
                SelectedSnippetIndex = -1;
            }

            graph.ZoomPoint(zoom, time);
            Draw();
            RefreshPlayMarker(playMarker, play, graph);
            ShowSnippetButtons();
        }

        /// <summary>
        /// Fits the view to start and end; space is passed through to the graph unchanged.
        /// </summary>
        public void Shift(DateTime start, DateTime end, bool space) {

            if (!running) {
                SelectedSnippetIndex = -1;
            }

            graph.Shift(start, end, space);
            Draw();
            RefreshPlayMarker(playMarker, play, graph);
            ShowSnippetButtons();
        }

        /// <summary>
        /// Zooms around the time under the pointer. The pointer X is made relative to the plotting
        /// area, turned into a time from the view start, and passed to ZoomPoint with the new
        /// level. A zero wheel delta is ignored.
        /// </summary>
        private void UserControl_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) {
            selection.Visibility = Visibility.Hidden;
            if (e.Delta == 0) {
                return;
            }

            double newZoom = Graph.GetNewZoomLevel(this.Zoom, MaxZoom, graph.DataLength, e.Delta);
            int x = (int)e.GetPosition(gridGraphArea).X - graph.GraphAreaLeft;
            DateTime time = graph.PositionToTime(graph.ViewStartTime, x);
            ZoomPoint(newZoom, time);
        }

        /// <summary>
        /// A left drag resizes the selection rectangle, and a middle drag pans when MousePan is on.
        /// </summary>
        private void UserControl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {

            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) {
                if (selection.Visibility == Visibility.Visible) {
                    // Update selection
                    double x = (e.GetPosition(gridGraphArea).X - selection.Margin.Left);
                    // A negative x means the pointer is left of the rectangle's left edge, so the
                    // rectangle's left edge moves to the pointer. For example, left 200 with the
                    // pointer at 150 gives width 50 at left 150.
                    if (x < 0) {
                        selection.Width = Math.Abs(x);
                        selection.Margin = new Thickness(selection.Margin.Left - selection.Width, selection.Margin.Top, 0, 0);
                    } else {
                        selection.Width = x;
                    }
                    return;
                }
            } else if (e.MiddleButton == System.Windows.Input.MouseButtonState.Pressed && mousePan) {
                // Pan
                double x1 = (lastMousePosition.X - graph.GraphAreaLeft);
                double x2 = (e.GetPosition(gridGraphArea).X - graph.GraphAreaLeft);

                int i1 = (int)(x1 * graph.SamplesPerPixel);
                int i2 = (int)(x2 * graph.SamplesPerPixel);
                int diff = i1 - i2;
                
                Pan += diff;
            }

            // The early return during a selection drag skips this update; MouseUp records the
            // position instead.
            lastMousePosition = e.GetPosition(gridGraphArea);
        }

        /// <summary>
        /// A left press starts a zero-width selection at the pointer, spanning the plotting area
        /// just below its top line. A middle press raises PanEvent and shows the horizontal scroll
        /// cursor.
        /// </summary>
        private void UserControl_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {

            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) {
                selection.Visibility = Visibility.Hidden;
                selection.Margin = new Thickness(e.GetPosition(gridGraphArea).X, graph.GraphAreaTop + 1, 0, 0);
                selection.Width = 0;
                selection.Height = graph.GraphAreaHeight - 1;
                selection.Visibility = Visibility.Visible;
            } else if (e.ChangedButton == System.Windows.Input.MouseButton.Middle) {
                selection.Visibility = Visibility.Hidden;
                InvokePan();
                Cursor = System.Windows.Input.Cursors.ScrollWE;
            }
        }

        /// <summary>
        /// Releasing the left button either keeps the dragged selection or, for a click with no
        /// movement, selects the nearest snippet. Releasing the middle button ends the pan cursor.
        /// </summary>
        private void UserControl_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            lastMousePosition = e.GetPosition(gridGraphArea);

            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) {
                double diff = e.GetPosition(gridGraphArea).X - selection.Margin.Left;
                if (diff == 0) { // check so that if the mouse is pressed on the right border
                    selection.Visibility = Visibility.Hidden; // we just go here instead
                }

                if (selection.Visibility == Visibility.Visible) {
                    // Release selection
                    if (diff < 0) {
                        selection.Width = Math.Abs(diff);
                        selection.Margin = new Thickness(selection.Margin.Left - selection.Width, selection.Margin.Top, 0, 0);
                    } else {
                        selection.Width = diff;
                    }
                    return;
                } else { // Snippets Handling
                    // FindNearestSnippet is given the current selection and returns the new index,
                    // filling previousSelected through ref.
                    int previousSelected = -1;

                    selectedSnippet = graph.FindNearestSnippet(e.GetPosition(gridGraphArea), selectedSnippet, ref previousSelected);
                    ShowSnippetButtons();

                    // The jump time is taken from the click position whether or not playback is
                    // running.
                    jumpTime = graph.GetJumpTime(e.GetPosition(gridGraphArea));
                    // While running, the view stays put and only the selection and the buttons
                    // change.
                    if (!running) {
                        UpdateSelectedView(previousSelected);
                    }
                }
            } else if (e.ChangedButton == System.Windows.Input.MouseButton.Middle) {
                // Raises PanEvent again so listeners see the end of the drag, then restores the
                // arrow cursor.
                selection.Visibility = Visibility.Hidden;
                InvokePan();
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Fits the view to the selected snippet, or just redraws when none is selected. It then
        /// restores the index that Shift may have cleared and notifies listeners.
        /// </summary>
        public void UpdateSelectedView(int previousSelected) {
            int i = selectedSnippet;

            if (selectedSnippet != -1) {
                Shift(SelectedSnippet.StartTime, SelectedSnippet.EndTime, false);
            }
            Draw();

            selectedSnippet = i;
            InvokeSnippetClicked();
            ShowSnippetButtons();
        }

        public event EventHandler ZoomPanChanged;

        /// <summary>
        /// The event is raised only when the view window differs from the last recorded draw and at
        /// least one handler is attached.
        /// </summary>
        private void InvokeZoomPanChanged() {
            if (alreadyUpdated) {
                return;
            }
            if (prevStart != graph.ViewStartTime || prevEnd != graph.ViewEndTime) {
                if (ZoomPanChanged != null) {
                    alreadyUpdated = true;
                    ZoomPanChanged.Invoke(this, EventArgs.Empty);
                    alreadyUpdated = false;
                }
            }
        }

        #endregion

        /// <summary>
        /// Turns the selection rectangle into a time range and fits the view to it. For example, a
        /// left edge of 140 with GraphAreaLeft 40 and width 50 gives pixels 100 to 150. With
        /// SamplesPerPixel 2 that is 200 to 300, added as seconds to the view start.
        /// </summary>
        private void menuZoom_Click(object sender, RoutedEventArgs e) {
            int selectionLeft = (int)selection.Margin.Left - graph.GraphAreaLeft;
            int selectionRight = selectionLeft + (int)selection.Width;

            int start = (int)(selectionLeft * graph.SamplesPerPixel);
            int end = (int)(selectionRight * graph.SamplesPerPixel);

            DateTime startTime = ViewStartTime.AddSeconds(start);
            DateTime endTime = ViewStartTime.AddSeconds(end);
            Shift(startTime, endTime, false);
            Draw();
        }

        /// <summary>
        /// If the marker is at or before the end of the selected snippet, this steps to the
        /// previous snippet, or does nothing on the first one. If the marker is past the end, it
        /// stays on the same snippet, so playback restarts from that snippet's start.
        /// </summary>
        private void btnPrev_Click(object sender, RoutedEventArgs e) {

            if (selectedSnippet >= 0) {
                if (PlayMarker <= graph.Snippets[selectedSnippet].EndTime) {
                    if (selectedSnippet > 0) {
                        selectedSnippet--;
                    } else {
                        return;
                    }
                }
                int i = selectedSnippet;
                Draw();
                selectedSnippet = i;

                // PlayAudioClicked is raised here before JumpTime is updated to the snippet start
                // just below.
                InvokePlayAudioClicked();
                jumpTime = SelectedSnippet.StartTime;
                InvokeSnippetClicked();
            }
        }

        /// <summary>
        /// Steps forward unless the last snippet is selected; from -1 it moves to the first
        /// snippet. With no snippets, Count - 1 is -1 and equals the empty selection, so nothing
        /// happens.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e) {
            if (selectedSnippet != Snippets.Count - 1) {
                selectedSnippet++;
                int i = selectedSnippet;
                Draw();
                selectedSnippet = i;

                InvokePlayAudioClicked();
                jumpTime = SelectedSnippet.StartTime;
                InvokeSnippetClicked();
            }
        }

        /// <summary>
        /// The Play, Stop and Pause handlers update the button states before raising their events.
        /// </summary>
        private void btnPlay_Click(object sender, RoutedEventArgs e) {
            UpdateToPlayState();
            InvokePlayAudioClicked();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e) {
            UpdateToStopState();
            InvokeStopAudioClicked();
        }

        private void btnPause_Click(object sender, RoutedEventArgs e) {
            UpdateToPauseState();
            InvokePauseAudioClicked();
        }

        /// <summary>
        /// Each Update*State method enables only the buttons that make sense next. Paused allows
        /// Play and Stop, stopped allows only Play, and playing allows Pause and Stop.
        /// </summary>
        public void UpdateToPauseState() {
            btnPause.IsEnabled = false;
            btnStop.IsEnabled = true;
            btnPlay.IsEnabled = true;
        }

        public void UpdateToStopState() {
            btnPause.IsEnabled = false;
            btnStop.IsEnabled = false;
            btnPlay.IsEnabled = true;
        }

        public void UpdateToPlayState() {
            btnPause.IsEnabled = true;
            btnStop.IsEnabled = true;
            btnPlay.IsEnabled = false;
        }

        /// <summary>
        /// Listeners receive the truncated value while the label shows the rounded one. For
        /// example, -3.7 sends -3 but displays "-4 dB".
        /// </summary>
        private void sldVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            InvokeVolChanged((int)sldVolume.Value);
            txtVol.Text = Math.Round(sldVolume.Value).ToString("+0 dB;-0 dB");
        }

        /// <summary>
        /// Assigning an equal value is skipped, so VolChanged is raised only through an actual
        /// slider change.
        /// </summary>
        public void SetVol(int i) {
            if (sldVolume.Value != i) {
                sldVolume.Value = i;
            }
        }

        public int GetVol() {
            return (int)sldVolume.Value;
        }

        /// <summary>
        /// Moves the index directly, with no button refresh or range check. SelectedSnippet returns
        /// null once the index leaves the list.
        /// </summary>
        public void IncrementSnippetPlaying() {
            selectedSnippet++;
        }

        public void DecrementSnippetPlaying() {
            selectedSnippet--;
        }

        #region Static

        /// <summary>
        /// Both overloads read the same geometry from a Graph or a SnippetGraph and delegate to the
        /// general version.
        /// </summary>
        public static void RefreshPlayMarker(DateTime playMarker, Rectangle play, Graph graph) {
            RefreshPlayMarker(playMarker, play, graph.ViewStartTime, graph.ViewEndTime, graph.DataStartTime, graph.GraphAreaWidth, graph.ViewWidth, graph.GraphAreaLeft, graph.GraphAreaTop, graph.GraphAreaHeight);
        }

        public static void RefreshPlayMarker(DateTime playMarker, Rectangle play, SnippetGraph graph) {
            RefreshPlayMarker(playMarker, play, graph.ViewStartTime, graph.ViewEndTime, graph.DataStartTime, graph.GraphAreaWidth, graph.ViewWidth, graph.GraphAreaLeft, graph.GraphAreaTop, graph.GraphAreaHeight);
        }

        /// <summary>
        /// Places the marker rectangle inside the view, or hides it when the marker is unset or
        /// outside the view. In both cases the work runs on the rectangle's dispatcher.
        /// </summary>
        public static void RefreshPlayMarker(DateTime playMarker, Rectangle play,
                                             DateTime viewStartTime, DateTime viewEndTime, DateTime dataStartTime, int graphAreaWidth, double viewWidth, int graphAreaLeft, int graphAreaTop, int graphAreaHeight) {
            if (playMarker != DateTime.MinValue
               && (viewStartTime <= playMarker)
               && (playMarker <= viewEndTime)) {

                play.Dispatcher.Invoke(new Action(() => {
                    // The offset in seconds from the view start is scaled by graphAreaWidth /
                    // viewWidth. For example, width 800 over 400 gives 2, and a marker 150 s after
                    // data start with the view starting at 100 s sits at left + 100.
                    float pixelsPerSeconds = (float)graphAreaWidth / (float)viewWidth;

                    var mm = viewStartTime.Subtract(dataStartTime).TotalSeconds;
                    var pp = playMarker.Subtract(dataStartTime).TotalSeconds;

                    play.Margin = new Thickness(graphAreaLeft + (pp - mm) * pixelsPerSeconds, graphAreaTop, 0, 0);
                    play.Height = graphAreaHeight;
                    play.Visibility = Visibility.Visible;
                }), new object[] { });
            } else {
             
                // An InvalidOperationException while hiding is ignored, leaving the rectangle as
                // it was.
                try {
                    play.Dispatcher.Invoke(new Action(() => {
                        play.Visibility = Visibility.Hidden;
                    }), new object[] { });
                } catch (System.InvalidOperationException) {
                }
               
            }
        }

        /// <summary>
        /// The two public overloads pass the view window of either graph type to the shared check.
        /// </summary>
        public static bool CheckPlayMarkerOutsideView(DateTime playMarker, Graph graph, AudioSnippet selected) {
            return CheckPlayMarkerOutsideView(playMarker, graph.ViewStartTime, graph.ViewEndTime, selected);
        }

        public static bool CheckPlayMarkerOutsideView(DateTime playMarker, SnippetGraph graph, AudioSnippet selected) {
            return CheckPlayMarkerOutsideView(playMarker, graph.ViewStartTime, graph.ViewEndTime, selected);
        }

        /// <summary>
        /// An unset marker (MinValue) never counts as outside. Otherwise the result is true only
        /// when the marker is strictly before the view start or after the view end.
        /// </summary>
        static bool CheckPlayMarkerOutsideView(DateTime playMarker, DateTime viewStartTime, DateTime viewEndTime, AudioSnippet selected) {

            if (playMarker == DateTime.MinValue) {
                return false;
            }

            if (playMarker < viewStartTime || playMarker > viewEndTime) {
                return true;
            }

            return false;
        }
        
        #endregion
    }
}
