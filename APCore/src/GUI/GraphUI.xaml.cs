/*
 * Hosts a `Graph` object inside a WPF user control and turns mouse and context-menu input into
 * calls on that object. Each view change follows the same path: the graph is modified, `Draw`
 * copies its bitmap into `imgGraph`, and the play-marker visual is moved to fit the new view. A
 * left drag in the plot area sizes the `selection` rectangle and shows a summary. A left drag in
 * the strip above the plot area moves a single user marker. The middle button pans and the wheel
 * zooms. The Loaded handler decides menu visibility from the mode flags and from which events have
 * subscribers, so handlers and flags must be set before the control loads. A one-shot timer,
 * restarted on every mouse move, shows a hover tooltip about half a second after the mouse stops.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using LanleLia.Data;
using LanleLia.Extra;
using LanleLia.GUI.Drawing;
using LanleLia.Squid.Resources;
using LanleLia.GUILibrary.Utils.Export;
using LanleLia.Squid.Data;
using LanleLia.Squid.Languages;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;

namespace LanleLia.GUI
{
	public partial class GraphUI : UserControl, IDisposable
	{
        //-- Attributes --

        #region Constants
        public const int MARKER_DETECT_TOLERANCE = 3;
        #endregion

        #region Private
        /// <summary>
        /// The single graph model behind the control. It holds the series, markers, annotations,
        /// view range and drawing. Nearly every property here forwards to it, and `internal` lets
        /// other types in the assembly reach it directly.
        /// </summary>
        internal Graph graph;

        /// <summary>
        /// One tooltip is reused for hover values, selection summaries and marker summaries. It is
        /// closed on wheel, mouse press, mouse release, lost focus and dispose, so it never
        /// outlives the gesture that opened it.
        /// </summary>
        private ToolTip tip;
        /// <summary>
        /// A `System.Threading.Timer` that starts disarmed. `MouseMove` re-arms it as a 500 ms
        /// one-shot, so its callback runs on a pool thread and has to marshal back to the UI
        /// thread.
        /// </summary>
        private Timer tmrMessage;
        /// <summary>
        /// True from a middle-button press until its release. `MouseMove` pans only while it is
        /// set, and the `PlayMarker` setter skips auto-centring while it is set, so playback does
        /// not pull the view away during a drag.
        /// </summary>
        private bool mousePan = false;

        /// <summary>
        /// Current playback time. A default `DateTime` is used as the reset value by the
        /// constructor and by `Clear`.
        /// </summary>
        private DateTime playMarker;

        /// <summary>
        /// The user marker being dragged. It is set on a left press in the marker strip only when
        /// exactly one user marker lies within tolerance. `MouseMove` moves it, and `MouseUp`
        /// commits the change and clears it.
        /// </summary>
        private Marker movingMarker = null;
        /// <summary>
        /// Snapshot of the grabbed marker with its pre-drag start and end. `MouseUp` reports it as
        /// removed, because by then `movingMarker` itself has already been moved.
        /// </summary>
        private Marker movingMarkerOriginal = null;

        /// <summary>
        /// Set at the very end of the Loaded handler. Until then the `PlayMarker` setter only
        /// stores the time and does not centre or refresh anything.
        /// </summary>
        private bool loaded;

        /// <summary>
        /// Last pointer position recorded by `MouseMove` or `MouseUp`. It is the reference point
        /// for middle-drag panning and the source copied into `contextMenuMousePosition`.
        /// </summary>
        private Point lastMousePosition;
        /// <summary>
        /// Pointer position frozen when the context menu opens. Commands such as Centre, Remove and
        /// Mark point therefore act where the user right-clicked, not where the mouse is when the
        /// item is chosen.
        /// </summary>
        private Point contextMenuMousePosition;
        /// <summary>
        /// X coordinate, in control space and clamped to the plot area, where the left drag began.
        /// It is the fixed edge of the selection rectangle while the other edge follows the mouse.
        /// </summary>
        private double selectionAnchor;

        /// <summary>
        /// View range as it stood after the previous `Draw`. `InvokeZoomPanChanged` compares
        /// against these two values so `ZoomPanChanged` fires only when the visible range actually
        /// moved.
        /// </summary>
        private DateTime prevStart;
        private DateTime prevEnd;
        #endregion

        #region Public
        /// <summary>
        /// When true, the hover tooltip in the plot area drops its time line (the text becomes
        /// empty) but still lists series values and marker summaries.
        /// </summary>
        public bool RemoveTimeFromMarkerTooltip { get; set; }
        #endregion 

        //-- Events --
        #region Events
        public event EventHandler ZoomPanChanged;
        /// <summary>
        /// The Mark and Mark Point commands only raise `MarkerCreated` and do not add the new
        /// marker to `Markers` themselves. Marker dragging, the Mark items and the Remove item are
        /// all disabled or hidden unless the matching events have subscribers.
        /// </summary>
        public event MarkerCreatedEventHandler MarkerCreated;
        public event MarkerRemovedEventHandler MarkerRemoved;
        /// <summary>
        /// The Go To menu item is collapsed at load when nothing subscribes.
        /// </summary>
        public event EventHandler GotoClicked;
        /// <summary>
        /// Receives the current view start and end, not the selection.
        /// </summary>
        public event GenerateReportEventHandler GenerateReport;
        public event CreateEventEventHandler CreateEvent;
        public event GotoFrequencyClickedHandler GotoFrequencyClicked;
        /// <summary>
        /// When nothing subscribes, the Export menu command falls back to
        /// `ExportHelper.ExportTimeHistory` on the graph.
        /// </summary>
        public event EventHandler ExportClicked;
        /// <summary>
        /// Raised with the current `mousePan` value: true on middle-button press and false on
        /// release.
        /// </summary>
        public event PanEventHandler PanEvent;
        /// <summary>
        /// Receives either the single pre-drag snapshot, after a marker drag, or every user marker
        /// hit by a Remove command.
        /// </summary>
        public delegate void MarkerRemovedEventHandler( IList<Marker> selectedMarkers );
        public delegate void PanEventHandler( bool panning );
        public delegate void MarkerCreatedEventHandler( Marker marker );
        public delegate void GenerateReportEventHandler( DateTime start, DateTime end );
        public delegate void CreateEventEventHandler( DateTime start, DateTime end );
        public delegate void GotoFrequencyClickedHandler();
        /// <summary>
        /// Matches the `TimerCallback` shape so `tmrMessage_Tick` can re-invoke itself through the
        /// `Dispatcher` with the same state object.
        /// </summary>
        public delegate void TickDelegate( object state );
        #endregion

        //-- Constructors --

        public GraphUI()
        {
            // Must run first, because the menu fields assigned below are created from the XAML.
            InitializeComponent();

            // Created before any property can be read, since `Markers`, `Series` and the view
            // properties all forward to it.
            graph = new Graph();
            playMarker = new DateTime();
            ExtraRecalculationData = new Dictionary<string, TimeHistorySeries>();

            // Marker tops are enabled. The mouse handlers treat any press or hover above
            // `GraphAreaTop` as a hit on this marker strip.
            graph.ShowMarkerTops = true;

            RemoveTimeFromMarkerTooltip = false;

            this.tip = new ToolTip();
            this.tip.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;

            // Due time and period of `Infinite` create the timer stopped. Only `MouseMove` starts
            // it, and only for one shot.
            this.tmrMessage = new Timer( tmrMessage_Tick, null, Timeout.Infinite, Timeout.Infinite );

            // Defaults to allowing export. The flag is read only in the Loaded handler, so a host
            // must change it before load.
            this.AllowDataExport = true;

            // Localised headers and icons are applied in order. If `ImageManager` throws
            // `DirectoryNotFoundException` partway through, the remaining assignments are skipped
            // silently and those items keep whatever the XAML gave them.
            try
            {
                this.menuZoom.Header = LanleLia.Squid.Languages.Language.Zoom;
                this.menuZoom.Icon = new Image { Width = 16, Source = new BitmapImage( new Uri( ImageManager.GetPath( "zoom" ) ) ) };
                this.menuMark.Header = LanleLia.Squid.Languages.Language.Mark;
                this.menuMark.Icon = new Image { Width = 16, Source = new BitmapImage( new Uri( ImageManager.GetPath( "mark" ) ) ) };
                this.menuCreateEvent.Header = LanleLia.Squid.Languages.Language.CreateEvent;
                this.menuZoomPrevious.Header = LanleLia.Squid.Languages.Language.ZoomPrevious;
                this.menuZoomAll.Header = LanleLia.Squid.Languages.Language.ZoomAll;
                this.menuZoomAll.Icon = new Image { Width = 16, Source = new BitmapImage( new Uri( ImageManager.GetPath( "zoomall" ) ) ) };
                this.menuCentre.Header = LanleLia.Squid.Languages.Language.Centre;
                this.menuGoto.Header = LanleLia.Squid.Languages.Language.GotoTime;
                this.submenuZoom.Header = LanleLia.Squid.Languages.Language.Zoom;
                this.menuZoom1Minute.Header = LanleLia.Squid.Languages.Language.Minute;
                this.menuZoomMinute.Header = LanleLia.Squid.Languages.Language._10Minutes;
                this.menuZoomHour.Header = LanleLia.Squid.Languages.Language.Hour;
                this.menuZoomDay.Header = LanleLia.Squid.Languages.Language.Day;
                this.menuZoomWeek.Header = LanleLia.Squid.Languages.Language.Week;
                this.menuZoomFull.Header = LanleLia.Squid.Languages.Language.All;
                this.menuMarkPeriod.Header = LanleLia.Squid.Languages.Language.Mark;
                this.menuMarkPeriod.Icon = new Image { Width = 16, Source = new BitmapImage( new Uri( ImageManager.GetPath( "mark" ) ) ) };
                this.menuRemove.Header = LanleLia.Squid.Languages.Language.RemoveMarker;
                this.menuRemove.Icon = new Image { Width = 16, Source = new BitmapImage( new Uri( ImageManager.GetPath( "remove_mark" ) ) ) };
                this.menuMarkList.Header = LanleLia.Squid.Languages.Language.MarkersList;
                // The ellipsis marks items that open a dialog: view settings and annotations.
                this.mnuViewSettings.Header = LanleLia.Squid.Languages.Language.ViewSettings + "…";
                this.menuAnnotations.Header = LanleLia.Squid.Languages.Language.Annotations + "…";
                this.menuGotoOctave.Header = LanleLia.Squid.Languages.Language.GotoFreqView;
                this.menuSave.Header = LanleLia.Squid.Languages.Language.SaveImage;
                this.menuSave.Icon = new Image { Width = 16, Source = new BitmapImage( new Uri( ImageManager.GetPath( "saveimagetofile" ) ) ) };
                this.menuExport.Header = LanleLia.Squid.Languages.Language.ExportToCSV;
                this.menuExport.Icon = new Image { Width = 16, Source = new BitmapImage( new Uri( ImageManager.GetPath( "savetocsv" ) ) ) };
                this.menuReport.Header = LanleLia.Squid.Languages.Language.GenerateReport;
                this.menuReport.Icon = new Image { Width = 16, Source = new BitmapImage( new Uri( ImageManager.GetPath( "report" ) ) ) };
            }
            catch( DirectoryNotFoundException )
            {
            }
        }

        //-- Properties --

        #region Public

        public bool AdvancedMode { get; set; }
        /// <summary>
        /// Read only in the Loaded handler. When true, the marking, event, remove, marker-list,
        /// export and report items stay collapsed.
        /// </summary>
        public bool SimpleMode { get; set; }
        /// <summary>
        /// Also read only at load for menu visibility: it hides the day and week zoom presets and
        /// shows Go To Frequency View. It is passed to the `SaveImage` dialog as well.
        /// </summary>
        public bool APMode { get; set; }

	    /// <summary>
	    /// Extra series keyed by string, handed to `Graph.GetMarkerSummaryValues` when marker
	    /// summaries are built for tooltips.
	    /// </summary>
	    public Dictionary<string, TimeHistorySeries> ExtraRecalculationData { get; set; }

        public bool AllowDataExport { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Exposes the graph's own list instead of a copy. Changes through it show up at the next
        /// `Draw`, and the mouse handlers remove from it directly.
        /// </summary>
        public List<Marker> Markers
        {
            get { return graph.Markers; }
            set
            {
                graph.Markers = value;
            }
        }

        public ObservableCollection<SeriesBase> Series
        {
            get { return graph.Series; }
        }

        public List<Annotation> Annotations
        {
            get { return graph.Annotations; }
            set { graph.Annotations = value; }
        }

        public DateTime DataStartTime
        {
            get { return this.graph.DataStartTime; }
        }

        public DateTime DataEndTime
        {
            get { return this.graph.DataEndTime; }
        }

        /// <summary>
        /// Setting it redraws immediately. Middle-drag panning adds a sample offset to it on every
        /// mouse move.
        /// </summary>
        public double Pan
        {
            get { return graph.Pan; }
            set
            {
                graph.Pan = value;
                Draw();
            }
        }

        /// <summary>
        /// Setting it redraws immediately. The zoom preset menu items assign it directly.
        /// </summary>
        public double Zoom
        {
            get { return graph.Zoom; }
            set
            {
                graph.Zoom = value;
                Draw();
            }
        }

        /// <summary>
        /// Upper bound passed to `Graph.GetNewZoomLevel` on the mouse wheel.
        /// </summary>
        public double MaxZoom
        {
            get { return graph.MaxZoom; }
        }

        public DateTime ViewStartTime
        {
            get { return graph.ViewStartTime; }
        }

        public DateTime ViewEndTime
        {
            get { return graph.ViewEndTime; }
        }

        public AudioSnippet SelectedSnippet
        {
            get;
            set;
        }

        /// <summary>
        /// Before load only the value is stored. After load, the view is re-centred on the new time
        /// when it falls outside the view and no middle-button pan is in progress. The play visual
        /// is then repositioned in every case.
        /// </summary>
        public DateTime PlayMarker
        {
            get
            {
                return playMarker;
            }
            set
            {
                playMarker = value;

                if ( loaded )
                {
                    if ( !mousePan && LanleLia.GUI.Drawing.SnippetGraphUI.CheckPlayMarkerOutsideView( playMarker, graph, SelectedSnippet ) )
                    {
                        // The current time is outside the current view, so centre the graph to show the time.
                        graph.Centre( playMarker );
                        // `Dispatcher.Invoke` runs `Draw` on the UI thread. When the setter is
                        // already on that thread, the call runs synchronously.
                        this.Dispatcher.Invoke( new Action( Draw ) );
                    }

                    // Runs even when no re-centring happened, so the play line tracks the time
                    // within the current view.
                    LanleLia.GUI.Drawing.SnippetGraphUI.RefreshPlayMarker( playMarker, play, graph );
                }
            }
        }

        public bool ShowEventMarkers
        {
            get { return graph.ShowEventMarkers; }
            set { graph.ShowEventMarkers = value; }
        }

        public bool ShowUserMarkers
        {
            get { return graph.ShowUserMarkers; }
            set { graph.ShowUserMarkers = value; }
        }

        public bool ShowFlightMarkers
        {
            get { return graph.ShowFlightMarkers; }
            set { graph.ShowFlightMarkers = value; }
        }

        public bool ShowTriggerMarkers
        {
            get { return graph.ShowTriggerMarkers; }
            set { graph.ShowTriggerMarkers = value; }
        }

        public bool ShowAudioMarkers
        {
            get { return graph.ShowAudioMarkers; }
            set { graph.ShowAudioMarkers = value; }
        }

        public bool ShowLegend
        {
            get { return graph.ShowLegend; }
            set { graph.ShowLegend = value; }
        }

        public bool ShowElapsedTime
        {
            get { return graph.ShowElapsedTime; }
            set { graph.ShowElapsedTime = value; }
        }

        public IComparer<string> SeriesComparer
        {
            get { return graph.SeriesComparer; }
            set { graph.SeriesComparer = value; }
        }

        public IEnumerable<SeriesBase> SortedSeries
        {
            get { return graph.SortedSeries; }
        }

        public int GraphAreaLeft
        {
            get { return graph.GraphAreaLeft; }
        }

        /// <summary>
        /// Write-only pass-through to the graph; nothing here reads it back.
        /// </summary>
        public bool LinkCloseBlocks
        {
            set { graph.LinkCloseBlocks = value; }
        }

        public bool IsApproximating
        {
            get { return graph.IsApproximating; }
        }

        #endregion

        //-- Methods --

        #region Event Invokes

        private void InvokeZoomPanChanged()
        {
            // `Draw` calls this before it stores the new range, so the comparison is with the
            // previous frame. For example, a wheel zoom that moves the start from 10:00 to 10:05
            // fires the event, while a resize that keeps the same start and end does not.
            if ( prevStart != graph.ViewStartTime || prevEnd != graph.ViewEndTime )
            {
                if ( ZoomPanChanged != null )
                {
                    ZoomPanChanged( this, EventArgs.Empty );
                }
            }
        }

        private void InvokeMarkerCreated( Marker marker )
        {
            if ( MarkerCreated != null )
            {
                MarkerCreated( marker );
            }
        }

        private void InvokeMarkerRemoved( IList<Marker> selectedMarkers )
        {
            if ( MarkerRemoved != null )
            {
                MarkerRemoved( selectedMarkers );
            }
        }

        private void InvokeGotoClicked()
        {
            if ( GotoClicked != null )
            {
                GotoClicked( this, EventArgs.Empty );
            }
        }

        private void InvokeGenerateReport( DateTime start, DateTime end )
        {
            if ( GenerateReport != null )
            {
                GenerateReport( start, end );
            }
        }

        private void InvokeCreateEvent( DateTime start, DateTime end )
        {
            if ( CreateEvent != null )
            {
                CreateEvent( start, end );
            }
        }

        private void InvokeGotoFreqencyClicked()
        {
            if ( GotoFrequencyClicked != null )
            {
                GotoFrequencyClicked();
            }
        }

        #endregion

        /// <summary>
        /// Resets the graph, the pan reference point and the play time, but does not redraw.
        /// Callers need a `Draw` to see the empty graph.
        /// </summary>
        public void Clear()
        {
            graph.Clear();

            lastMousePosition = new Point( 0, 0 );

            playMarker = new DateTime();
        }

        /// <summary>
        /// Hides the selection first, because its pixel span no longer matches the view once the
        /// graph is redrawn. Zero width or height (before layout, or collapsed) returns without
        /// drawing or raising `ZoomPanChanged`.
        /// </summary>
        public void Draw()
        {
            this.selection.Visibility = Visibility.Hidden;

            if ( this.ActualWidth == 0 || this.ActualHeight == 0 )
            {
                return;
            }

            // Graph size follows the control's actual size, truncated to whole pixels.
            graph.Width = (int) this.ActualWidth;
            graph.Height = (int) this.ActualHeight;

			imgGraph.Source = graph.DrawBitmapSource();

            // The event is raised before `prevStart` and `prevEnd` are updated. Reversing these
            // steps would make the comparison always see an unchanged range.
            InvokeZoomPanChanged();

            prevStart = graph.ViewStartTime;
            prevEnd = graph.ViewEndTime;
        }

        /// <summary>
        /// The public view changers all follow the same order: change the graph, redraw, then move
        /// the play visual into the new pixel space. Skipping the refresh leaves the play line at
        /// its old x position.
        /// </summary>
        public void Centre( DateTime time )
        {
            graph.Centre( time );

            Draw();

            LanleLia.GUI.Drawing.SnippetGraphUI.RefreshPlayMarker( playMarker, play, graph );
        }

        public void ZoomAndCentre( double zoom, DateTime time )
        {
            graph.ZoomAndCentre( zoom, time );

            Draw();

            LanleLia.GUI.Drawing.SnippetGraphUI.RefreshPlayMarker( playMarker, play, graph );
        }

        public void ZoomPoint( double zoom, DateTime time )
        {
            graph.ZoomPoint( zoom, time );

            Draw();

            LanleLia.GUI.Drawing.SnippetGraphUI.RefreshPlayMarker( this.playMarker, play, graph );
        }

        /// <summary>
        /// `start`, `end` and the `space` flag are passed to `graph.Shift` unchanged.
        /// </summary>
        public void Shift( DateTime start, DateTime end, bool space )
        {
            graph.Shift( start, end, space );

            Draw();

            LanleLia.GUI.Drawing.SnippetGraphUI.RefreshPlayMarker( playMarker, play, graph );
        }

        #region Events

        /// <summary>
        /// All optional items are first collapsed, then shown per mode, then collapsed again when
        /// their event has no subscriber, so the subscriber check wins. For example, with
        /// `SimpleMode` false and no `MarkerCreated` handler, Mark and Mark Point stay hidden.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            //set correct context menu options visibility
            this.menuMark.Visibility = Visibility.Collapsed;
            this.menuCreateEvent.Visibility = Visibility.Collapsed;
            this.menuZoomDay.Visibility = Visibility.Collapsed;
            this.menuZoomWeek.Visibility = Visibility.Collapsed;
            this.separatorMark.Visibility = Visibility.Collapsed;
            this.menuMarkPeriod.Visibility = Visibility.Collapsed;
            this.menuRemove.Visibility = Visibility.Collapsed;
            this.menuMarkList.Visibility = Visibility.Collapsed;
            this.menuGotoOctave.Visibility = Visibility.Collapsed;
            this.menuExport.Visibility = Visibility.Collapsed;
            this.menuReport.Visibility = Visibility.Collapsed;

            //we dont want any context menu options in simple mode
            if ( !this.SimpleMode )
            {
                this.menuMark.Visibility = Visibility.Visible;
                this.menuCreateEvent.Visibility = Visibility.Visible;
            }
            if ( !APMode )
            {
                this.menuZoomDay.Visibility = Visibility.Visible;
                this.menuZoomWeek.Visibility = Visibility.Visible;
            }
            if ( !this.SimpleMode )
            {
                this.separatorMark.Visibility = Visibility.Visible;
                this.menuMarkPeriod.Visibility = Visibility.Visible;
                this.menuRemove.Visibility = Visibility.Visible;
                this.menuMarkList.Visibility = Visibility.Visible;
            }
            if ( APMode )
            {
                this.menuGotoOctave.Visibility = Visibility.Visible;
            }
            if ( !SimpleMode )
            {
                if ( AllowDataExport )
                {
                    this.menuExport.Visibility = Visibility.Visible;
                }

                this.menuReport.Visibility = Visibility.Visible;
            }

            if ( CreateEvent == null )
            {
                this.menuCreateEvent.Visibility = Visibility.Collapsed;
            }
            if ( GenerateReport == null )
            {
                this.menuReport.Visibility = Visibility.Collapsed;
            }
            if ( GotoClicked == null )
            {
                this.menuGoto.Visibility = Visibility.Collapsed;
            }
            if ( MarkerCreated == null )
            {
                this.menuMark.Visibility = Visibility.Collapsed;
            }
            if ( MarkerCreated == null )
            {
                this.menuMarkPeriod.Visibility = Visibility.Collapsed;
            }
            if ( MarkerRemoved == null )
            {
                this.menuRemove.Visibility = Visibility.Collapsed;
            }
            if ( GotoFrequencyClicked == null )
            {
                this.menuGotoOctave.Visibility = Visibility.Collapsed;
            }

            this.menuExport.IsEnabled = true;
            this.menuSave.IsEnabled = true;
            // Marker items are enabled only in advanced mode. Each time the menu opens,
            // `contextMenu_Opened` resets Remove and the marker list again from the marker count.
            this.menuMark.IsEnabled = AdvancedMode;
            this.menuMarkPeriod.IsEnabled = AdvancedMode;
            this.menuRemove.IsEnabled = AdvancedMode;
            this.menuMarkList.IsEnabled = AdvancedMode;

            // Set last, so `PlayMarker` cannot redraw while the menu setup above is still running.
            loaded = true;
        }

        /// <summary>
        /// Releases the graph and the timer and closes any open tooltip. `UserControl_LostFocus`
        /// swallows `ObjectDisposedException` for a timer that is already disposed.
        /// </summary>
        public void Dispose()
        {
            graph.Dispose();
            tmrMessage.Dispose();
            tip.IsOpen = false;
        }

        /// <summary>
        /// A `DataModifiedException` from the graph during a resize is swallowed, and that frame is
        /// simply not drawn.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                Draw();
            }
            catch ( DataModifiedException )
            {
            }
        }

        /// <summary>
        /// Closes the tooltip and disarms the timer, so a pending tick cannot reopen it after focus
        /// leaves. An already disposed timer is ignored.
        /// </summary>
        private void UserControl_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                tip.IsOpen = false;
                tmrMessage.Change( Timeout.Infinite, Timeout.Infinite );
            }
            catch ( ObjectDisposedException )
            {
            }
        }

        private void menuGotoOctave_Click( object sender, RoutedEventArgs e )
        {
            InvokeGotoFreqencyClicked();
        }

        #region Context Menu

        /// <summary>
        /// Freezes the right-click position for the menu commands, then rebuilds the marker list
        /// from scratch on every open. Remove and the list are enabled only in advanced mode with a
        /// non-empty `Markers` list.
        /// </summary>
        private void contextMenu_Opened( object sender, RoutedEventArgs e )
        {
            contextMenuMousePosition = lastMousePosition;

            //fill menu with user markers
            this.menuMarkList.Items.Clear();
            if ( AdvancedMode && Markers.Count > 0 )
            {
                this.menuRemove.IsEnabled = true;
                this.menuMarkList.IsEnabled = true;

                // We want to sort the markers before display
                List<Marker> orderedMarkers = new List<Marker>();

                // Only user markers are listed. They are copied out so sorting does not reorder
                // the graph's own list.
                for ( int i = 0; i < this.Markers.Count; i++ )
                {
                    if ( this.Markers[i].MarkerType == Marker.Type.User )
                    {
                        orderedMarkers.Add( this.Markers[i] );
                    }
                }

                // Sorted by start time, so the numbers in the item text follow time order.
                orderedMarkers.Sort( ( m1, m2 ) => m1.Start.CompareTo( m2.Start ) );

                // The date is shown only when the data spans more than one calendar day. For
                // example, data from 23:00 to 01:00 the next day has different dates, so each item
                // includes its date.
                bool moreThanOneDay = DataStartTime.Date != DataEndTime.Date;
                int count = 0;
                for ( int i = 0; i < orderedMarkers.Count; i++ )
                {
                    if ( orderedMarkers[i].MarkerType == Marker.Type.User )
                    {
                        count++;
                        // The icon is a 16×16 white square holding an inner border filled with the
                        // marker's colour.
                        Border b = new Border();
                        b.Width = 16;
                        b.Height = 16;
                        b.Background = Brushes.White;

						Color color = orderedMarkers[i].Colour;

                        Border b2 = new Border();
                        b2.BorderThickness = new Thickness( 1 );
                        b2.Background = new SolidColorBrush( color );
                        b2.BorderBrush = new SolidColorBrush( color + color );

                        b.Child = b2;

                        // Item text is "n - name - [date ]time", numbered from 1 in start order,
                        // for example "2 - Label - 10:15:30".
                        StringBuilder text = new StringBuilder();

                        text.Append( count.ToString() );
                        text.Append( " - " );
                        text.Append( orderedMarkers[i].Name );
                        text.Append( " - " );
                        if ( moreThanOneDay )
                        {
                            text.Append( orderedMarkers[i].Start.ToShortDateString() );
                            text.Append( " " );
                        }
                        text.Append( orderedMarkers[i].Start.ToLongTimeString() );
                        MenuItem mi = new MenuItem();
                        // The marker travels in `Tag` so `mi_Click` can recover its range without
                        // a lookup.
                        mi.Tag = orderedMarkers[i];
                        mi.Header = text.ToString();
                        mi.Click += mi_Click;
                        mi.Icon = b;
                        this.menuMarkList.Items.Add( mi );
                    }
                }
            }
            else
            {
                this.menuRemove.IsEnabled = false;
                this.menuMarkList.IsEnabled =
                false;
            }
        }

        /// <summary>
        /// Moves the view onto the chosen marker's start-to-end range with the `space` flag set,
        /// then redraws.
        /// </summary>
        private void mi_Click( object sender, RoutedEventArgs e )
        {
            DateTime start = ( ( Marker ) ( ( MenuItem ) sender ).Tag ).Start;
            DateTime end = ( ( Marker ) ( ( MenuItem ) sender ).Tag ).End;
            graph.Shift( start, end, true );
            Draw();
        }

        /// <summary>
        /// Uses the whole visible range, not the selection rectangle.
        /// </summary>
        private void menuCreateEvent_Click( object sender, RoutedEventArgs e )
        {
            DateTime start = ViewStartTime;
            DateTime end = ViewEndTime;
            CreateEvent( start, end );
        }

        /// <summary>
        /// Also sends the whole visible range to report subscribers.
        /// </summary>
        private void menuReport_Click( object sender, RoutedEventArgs e )
        {
            DateTime start = ViewStartTime;
            DateTime end = ViewEndTime;
            InvokeGenerateReport( start, end );
        }

        /// <summary>
        /// A subscriber takes over export entirely; otherwise the built-in exporter runs on the
        /// graph. Running out of memory is reported in a message box instead of escaping the
        /// handler.
        /// </summary>
        private void menuExport_Click( object sender, RoutedEventArgs e )
        {
            try
            {
                if ( ExportClicked != null )
                {
                    ExportClicked( this, EventArgs.Empty );
                }
                else
                {
                    ExportHelper.ExportTimeHistory( graph );
                }
            }
            catch ( OutOfMemoryException )
            {
                System.Windows.Forms.MessageBox.Show( LanleLia.Squid.Languages.Language.ExportFailedMeasurementTooLong, LanleLia.Squid.Languages.Language.Export, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error );
            }
        }

        #endregion

        #region Mouse

        /// <summary>
        /// Closes the tooltip and hides the selection, since zooming invalidates both. A zero delta
        /// does nothing. Otherwise the new level comes from `Graph.GetNewZoomLevel`, and the time
        /// under the pointer is the point passed to `ZoomPoint`.
        /// </summary>
        private void UserControl_MouseWheel( object sender, MouseWheelEventArgs e )
        {
            selection.Visibility = Visibility.Hidden;

            tip.IsOpen = false;

            if ( e.Delta == 0 )
            {
                return;
            }

            double newZoomLevel = Graph.GetNewZoomLevel( Zoom, MaxZoom, graph.DataLength, e.Delta );

            // Pointer x is made relative to the plot area's left edge before conversion to a time.
            int position = (int) e.GetPosition( this ).X - graph.GraphAreaLeft;
            DateTime time = graph.PositionToTime( graph.ViewStartTime, position );

            ZoomPoint( newZoomLevel, time );
        }

        /// <summary>
        /// Three exclusive left/middle behaviours: drag a grabbed marker, stretch the selection, or
        /// pan with the middle button. The first two return early, so they neither re-arm the
        /// tooltip timer nor update `lastMousePosition`.
        /// </summary>
        private void UserControl_MouseMove( object sender, MouseEventArgs e )
        {
            if ( e.LeftButton == MouseButtonState.Pressed )
            {
                if ( movingMarker != null )
                {
                    int position = (int) e.GetPosition( this ).X - graph.GraphAreaLeft;
                    DateTime time = graph.PositionToTime( graph.ViewStartTime, position );

                    // The duration is kept while the start follows the pointer. For example, a
                    // marker from 10:00:00 to 10:00:30 dropped at 10:02:00 ends at 10:02:30.
                    double length = movingMarker.Duration.TotalSeconds;

                    movingMarker.Start = time;
                    movingMarker.End = time.AddSeconds( length );

                    // Redraws on every move, so the marker is drawn at its new position while
                    // dragging.
                    this.Draw();
                    return;
                }
                else if ( e.GetPosition( this ).Y >= graph.GraphAreaTop )
                {
                    if ( this.selection.Visibility == Visibility.Visible )
                    {
                        // Disarms the tooltip timer so no hover tooltip appears during the drag.
                        this.tmrMessage.Change( Timeout.Infinite, Timeout.Infinite );

                        double x = e.GetPosition( this ).X;

                        // Clamping keeps the rectangle inside the plot area even when the pointer
                        // leaves it.
                        if ( x < graph.GraphAreaLeft )
                        {
                            x = graph.GraphAreaLeft;
                        }
                        if ( x > graph.GraphAreaRight )
                        {
                            x = graph.GraphAreaRight;
                        }

                        double width = x - this.selectionAnchor;

                        // Dragging left of the press point flips the rectangle: the width
                        // becomes positive and the margin sits that far left of the press point.
                        if ( width < 0 )
                        {
                            this.selection.Width = Math.Abs( width );
                            this.selection.Margin = new Thickness( this.selectionAnchor - this.selection.Width, this.selection.Margin.Top, 0, 0 );
                        }
                        else
                        {
                            this.selection.Width = width;
                            this.selection.Margin = new Thickness( this.selectionAnchor, this.selection.Margin.Top, 0, 0 );
                        }
                        return;
                    }
                }
            }
            else if ( e.MiddleButton == MouseButtonState.Pressed && mousePan )
            {
                // Both pixel positions are converted to sample offsets and truncated before
                // subtracting. For example, with 2 samples per pixel, a move from 100 to 110 gives
                // 200 − 220 = −20, so `Pan` drops by 20 and the setter redraws.
                double prevPos = lastMousePosition.X - graph.GraphAreaLeft;
                double currentPos = e.GetPosition( this ).X - graph.GraphAreaLeft;

                int on1 = (int) ( prevPos * this.graph.SamplesPerPixel );
                int on2 = (int) ( currentPos * this.graph.SamplesPerPixel );

                int shift = on1 - on2;

                this.Pan += shift;
            }

            // The 500 ms single shot restarts only when the pointer really moved, so the tooltip
            // appears once the mouse rests.
            if ( this.lastMousePosition != e.GetPosition( this ) )
            {
                this.tmrMessage.Change( 500, Timeout.Infinite );
            }

            lastMousePosition = e.GetPosition( this );
        }

        /// <summary>
        /// Left press either grabs a marker (above `GraphAreaTop`) or starts a selection (plot
        /// area). Middle press starts panning.
        /// </summary>
        private void UserControl_MouseDown( object sender, MouseButtonEventArgs e )
        {
            this.tip.IsOpen = false;

            if ( e.ChangedButton == MouseButton.Left )
            {
                this.selection.Visibility = Visibility.Hidden;

                if ( e.GetPosition( this ).Y < graph.GraphAreaTop ) // user clicked in features area
                {
                    // Marker dragging requires both handlers, because committing a drag raises
                    // both a removed and a created event.
                    if ( this.MarkerCreated != null && this.MarkerRemoved != null )
                    {
                        Point mp = e.GetPosition( this );
                        int position = (int) mp.X - graph.GraphAreaLeft;

                        // The hit window is ±`MARKER_DETECT_TOLERANCE` seconds (3 s) around the
                        // time under the pointer, compared with the marker's start only.
                        DateTime timeDown = graph.PositionToTime( graph.ViewStartTime, position ).AddSeconds( -MARKER_DETECT_TOLERANCE );
                        DateTime timeUp = graph.PositionToTime( graph.ViewStartTime, position ).AddSeconds( MARKER_DETECT_TOLERANCE );

                        int count = 0;

                        foreach ( Marker m in Markers )
                        {
                            if ( m.Start >= timeDown && m.Start <= timeUp && m.MarkerType == Marker.Type.User )
                            {
                                movingMarker = m;
                                count++;
                            }
                        }

                        // Zero hits, or several overlapping hits, leave nothing grabbed. With two
                        // markers inside the window, neither can be dragged.
                        if ( count != 1 )
                        {
                            movingMarker = null;
                        }
                        else
                        {
                            // Snapshot taken before any move, so `MouseUp` can report the original
                            // range as removed.
                            this.movingMarkerOriginal = new Marker( movingMarker.Start, movingMarker.End, movingMarker.Name, movingMarker.Colour, movingMarker.MarkerType );
                        }
                    }
                }
                else
                {
                    Point mp = e.GetPosition( this );
                    double x = mp.X;

                    // prevent user dragging outside graph and detect limit
                    if ( x < graph.GraphAreaLeft )
                    {
                        x = graph.GraphAreaLeft;
                    }
                    if ( x > graph.GraphAreaRight )
                    {
                        x = graph.GraphAreaRight;
                    }

                    selection.Margin = new Thickness( x, graph.GraphAreaTop + 1, 0, 0 );
                    selectionAnchor = x;
                    selection.Width = 0;
                    selection.Height = graph.GraphAreaHeight - 1;
                    selection.Visibility = Visibility.Visible;
                }
            }
            else if ( e.ChangedButton == MouseButton.Middle )
            {
                this.selection.Visibility = Visibility.Hidden;

                // Pan mode begins, subscribers are told, and the cursor changes; `MouseMove` does
                // the actual panning.
                mousePan = true;
                InvokePan();
                this.Cursor = Cursors.ScrollWE;
            }
        }

        private void UserControl_MouseUp( object sender, MouseButtonEventArgs e )
        {
            // Updated on every release so the next pan or context menu starts from here.
            lastMousePosition = e.GetPosition( this );
            tip.IsOpen = false;

            if ( e.ChangedButton == MouseButton.Left )
            {
                // Commit order is: report the snapshot as removed, drop the moved object from
                // `Markers`, then report a copy of it as created. Listeners see the old range go
                // and the new range arrive.
                if ( this.movingMarker != null )
                {
                    this.InvokeMarkerRemoved( new Marker[] { movingMarkerOriginal } );
                    this.Markers.Remove( this.movingMarker );
                    this.InvokeMarkerCreated( new Marker( movingMarker ) );

                    this.movingMarker = null;
                    this.Draw();
                }
                else if ( e.GetPosition( this ).Y >= graph.GraphAreaTop ) // user clicked in graph area
                {
                    // A release outside the plot area's horizontal bounds leaves the rectangle as
                    // `MouseMove` last sized it, without a summary tooltip.
                    if ( e.GetPosition( this ).X <= graph.GraphAreaRight && e.GetPosition( this ).X >= graph.GraphAreaLeft )
                    {
                        if ( this.selection.Visibility == Visibility.Visible )   // check selection visible
                        {
                            double dragWidth = e.GetPosition( this ).X - this.selectionAnchor;

                            // A click with no drag hides the selection instead of leaving a
                            // zero-width rectangle.
                            if ( dragWidth == 0 )
                            {
                                this.selection.Visibility = Visibility.Hidden;
                            }
                            else
                            {
                                if ( dragWidth < 0 )
                                {
                                    this.selection.Width = Math.Abs( dragWidth );
                                    this.selection.Margin = new Thickness( this.selectionAnchor - this.selection.Width, this.selection.Margin.Top, 0, 0 );
                                }
                                else
                                {
                                    this.selection.Width = dragWidth;
                                    this.selection.Margin = new Thickness( this.selectionAnchor, this.selection.Margin.Top, 0, 0 );
                                }

                                // The end adds one pixel to the width. For example, with
                                // `Margin.Left` 150, `GraphAreaLeft` 50 and width 40, the offsets
                                // are 100 and 141.
                                DateTime start = graph.PositionToTime( graph.ViewStartTime, (int) this.selection.Margin.Left - graph.GraphAreaLeft );
                                DateTime end = graph.PositionToTime( graph.ViewStartTime, (int) this.selection.Margin.Left + ( int ) ( this.selection.Width + 1 ) - graph.GraphAreaLeft );

                                // The summary is shown only when both ends lie strictly inside the
                                // view and differ. Otherwise the selection stays visible with no
                                // tooltip.
                                if ( start > graph.ViewStartTime && start < graph.ViewEndTime && end > graph.ViewStartTime && end < graph.ViewEndTime && start != end )
                                {
                                    string text = LanleLia.Squid.Languages.Language.Time_ + start.ToShortDateString();

                                    text += " " + Converter.TimeSpanToString( start.TimeOfDay, 1, true );
                                    text += " " + LanleLia.Squid.Languages.Language.ToTime + " " + end.ToShortDateString();
                                    text += " " + Converter.TimeSpanToString( end.TimeOfDay, 1, true );

                                    bool highlightRecalculation = false;

                                    List<SeriesBase> seriesList = new List<SeriesBase>();
                                    List<AcousticValue> items = new List<AcousticValue>();

                                    // Only time-history series take part. Each gets a value
                                    // recalculated over the selected span, and series whose value
                                    // is null are left out.
                                    foreach ( SeriesBase serie in this.SortedSeries )
                                    {
                                        if ( serie is TimeHistorySeries )
                                        {
                                            float? value = Graph.GetRecalculatedValue( ( TimeHistorySeries ) serie, start, end, 0f, ref highlightRecalculation );

                                            if ( value != null )
                                            {
                                                // "dB" is stripped from the label because the unit
                                                // is passed separately. For example, "Leq dB"
                                                // becomes "Leq".
                                                AcousticValue pValue = new AcousticValue( serie.Label.Replace( "dB", "" ).Trim(), value.Value, LanleLia.Squid.Languages.Language.dB );

                                                items.Add( pValue );
                                                seriesList.Add( serie );
                                            }
                                        }
                                    }

                                    // No marker list is passed for a selection summary.
                                    tip.Content = new GraphToolTip( text, seriesList, items, null, highlightRecalculation );
                                    tip.IsOpen = true;
                                }
                            }
                        }
                    }
                }
            }
            else if ( e.ChangedButton == MouseButton.Middle )
            {
                selection.Visibility = Visibility.Hidden;

                mousePan = false;
                InvokePan();
                this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Timer callbacks arrive on a pool thread. This one re-invokes itself synchronously on the
        /// UI thread and returns, so everything below runs on the UI thread.
        /// </summary>
        private void tmrMessage_Tick( object state )
        {
            if ( !this.CheckAccess() )
            {
                TickDelegate d = new TickDelegate( tmrMessage_Tick );
                this.Dispatcher.Invoke( d, state );
                return;
            }

            // Any previous tooltip is closed first, so each tick either shows fresh content or
            // nothing.
            tip.IsOpen = false;

            // No hover tooltip while a selection is shown, the context menu is open, or the
            // pointer has left the control.
            if ( selection.Visibility == Visibility.Visible || imgGraph.ContextMenu.IsOpen )
            {
                return;
            }

            if ( !this.IsMouseOver )
            {
                return;
            }
            
            Point p = Mouse.GetPosition( this );

            // The plot area and the marker strip are separate rectangles. The strip starts at
            // `DrawAreaTop` and is `MarkerTopHeight` tall.
            Rect area = new Rect( graph.GraphAreaLeft, graph.GraphAreaTop, graph.GraphAreaWidth, graph.GraphAreaHeight );
            Rect featuresArea = new Rect( graph.GraphAreaLeft, graph.DrawAreaTop, graph.GraphAreaWidth, graph.MarkerTopHeight );

            if ( area.Contains( p ) )
            {
                int point = ( int ) p.X - graph.GraphAreaLeft;

                try
                {
                    // `toTime` starts equal to the hover time and is widened only when an
                    // approximated value reports where its sample ends.
                    DateTime time = graph.PositionToTime( ViewStartTime, point );
                    DateTime toTime = time;

                    bool highlightRecalculation = false;
                    
                    IList<SeriesBase> seriesList = new List<SeriesBase>();
                    List<AcousticValue> items = new List<AcousticValue>();
                    bool approximationUsed = false;

                    foreach ( SeriesBase serie in SortedSeries )
                    {
                        DateTime approxSampleEnd;
                        bool lastSampleApproximation;
                        bool approx;

                        // Returns the value at the hover time plus three flags: where an
                        // approximated sample ends, whether the last sample was used, and whether
                        // an approximation happened.
                        float? value = graph.GetApproximateValue( serie, time, out approxSampleEnd, out lastSampleApproximation, out approx, ref highlightRecalculation );

                        if ( value != null )
                        {
                            string left = serie.Label.Replace( "dB", "" ).Trim();
                            string right = "";

                            // An approximated value is tagged "R" and may move `toTime`, unless
                            // its end is `MinValue`. If several series approximate, the last one
                            // sets `toTime`.
                            if ( approx )
                            {
                                approximationUsed = true;

                                if ( approxSampleEnd != DateTime.MinValue )
                                {
                                    toTime = approxSampleEnd;
                                }

                                right = "R";

                            }

                            // Checked after the approximation branch, so "M" replaces "R" when
                            // both apply.
                            if ( lastSampleApproximation )
                            {
                                right = "M";
                            }


                            AcousticValue pValue;

                            // The four-argument constructor is used only when a tag was set.
                            if ( right.Length > 0 )
                            {
                                pValue = new AcousticValue( left, value.Value, LanleLia.Squid.Languages.Language.dB, right );
                            }
                            else
                            {
                                pValue = new AcousticValue( left, value.Value, LanleLia.Squid.Languages.Language.dB );
                            }

                            items.Add( pValue );
                            seriesList.Add( serie );
                        }
                    }

                    string text = LanleLia.Squid.Languages.Language.Time_ + time.ToShortDateString();

                    text += " " + Converter.TimeSpanToString( time.TimeOfDay, 1, true );
                    
                    // A range is written only when at least one series used an approximation;
                    // otherwise a single time is shown.
                    if ( approximationUsed )
                    {
                        text += " " + LanleLia.Squid.Languages.Language.ToTime + " " + toTime.ToShortDateString();
                        text += " " + Converter.TimeSpanToString( toTime.TimeOfDay, 1, true );
                    }


                    List<MarkerToolTip> markerSummaries = new List<MarkerToolTip>();

                    // Five times are sampled at pixel offsets −2 to +2, so a marker counts as
                    // under the pointer when its span covers any of them. This gives thin point
                    // markers a few pixels of slack.
                    DateTime position = this.graph.PositionToTime( this.graph.ViewStartTime, point );
                    DateTime before = this.graph.PositionToTime( this.graph.ViewStartTime, point - 1 );
                    DateTime after = this.graph.PositionToTime( this.graph.ViewStartTime, point + 1 );
                    DateTime before2 = this.graph.PositionToTime( this.graph.ViewStartTime, point - 2 );
                    DateTime after2 = this.graph.PositionToTime( this.graph.ViewStartTime, point + 2 );

                    foreach ( Marker m in Markers )
                    {
                        // Data and Other markers always qualify. The other types qualify only when
                        // their Show flag is on.
                        if ( m.MarkerType == Marker.Type.Data || m.MarkerType == Marker.Type.Other ||
                            ( m.MarkerType == Marker.Type.Event && ShowEventMarkers ) ||
                            ( m.MarkerType == Marker.Type.User && ShowUserMarkers ) ||
                            ( m.MarkerType == Marker.Type.Flight && ShowFlightMarkers ) ||
                            ( m.MarkerType == Marker.Type.Trigger && ShowTriggerMarkers ) ||
                            ( m.MarkerType == Marker.Type.Audio && ShowAudioMarkers ) )
                        {
                            if ( ( m.Start <= position && m.End >= position ) ||
                                ( m.Start <= before && m.End >= before ) ||
                                ( m.Start <= after && m.End >= after ) ||
                                ( m.Start <= before2 && m.End >= before2 ) ||
                                ( m.Start <= after2 && m.End >= after2 ) )
                            {
                                StringBuilder markerTime = new StringBuilder();
                                // Start only for point markers; "start to end" for ranges.
                                markerTime.Append( m.Start.ToString() );

                                if ( m.End != m.Start )
                                {
                                    markerTime.Append( " " + LanleLia.Squid.Languages.Language.ToTime + " " );
                                    markerTime.Append( m.End.ToString() );
                                }

                                bool recalculated;
                                // Summary values come from the visible series and the extra
                                // recalculation data, and they can set the shared
                                // `highlightRecalculation` flag.
                                markerSummaries.Add( new MarkerToolTip( m.Colour, m.Name, m.Description, markerTime.ToString(), this.SortedSeries.ToList(),
                                    Graph.GetMarkerSummaryValues( m, this.SortedSeries, this.graph.DataEmptyValue, ref highlightRecalculation, out recalculated, this.ExtraRecalculationData ) ) );
                            }
                        }
                    }

                    if ( RemoveTimeFromMarkerTooltip )
                    {
                        text = "";
                    }

                    tip.Content = new GraphToolTip( text, seriesList, items, markerSummaries, highlightRecalculation );
                    tip.IsOpen = true;
                }
                catch ( ArgumentOutOfRangeException )
                {
                }
                catch ( IndexOutOfRangeException )
                {
                }
                catch ( NullReferenceException )
                {
                }
            }
            else if ( featuresArea.Contains( p ) )
            {
                int point = ( int ) p.X - graph.GraphAreaLeft;
                try
                {
                    DateTime beginRange = this.graph.PositionToTime( this.graph.ViewStartTime, point ).AddSeconds( -MARKER_DETECT_TOLERANCE );
                    DateTime endRange = this.graph.PositionToTime( this.graph.ViewStartTime, point ).AddSeconds( MARKER_DETECT_TOLERANCE );

                    bool highlightRecalculation = false;
                    List<MarkerToolTip> items = new List<MarkerToolTip>();

                    foreach ( Marker m in Markers )
                    {
                        if ( m.MarkerType == Marker.Type.User && ShowUserMarkers && m.Start >= beginRange && m.Start <= endRange )
                        {
                            StringBuilder markerTime = new StringBuilder();
                            markerTime.Append( m.Start.ToString() );

                            if ( m.End != m.Start )
                            {
                                markerTime.Append( " " + LanleLia.Squid.Languages.Language.ToTime + " " );
                                markerTime.Append( m.End.ToString() );
                            }

                            bool recalculated;
                            items.Add( new MarkerToolTip( m.Colour, m.Name, m.Description, markerTime.ToString(), 
                                SortedSeries.ToList(), Graph.GetMarkerSummaryValues( m, this.SortedSeries, this.graph.DataEmptyValue,
                                ref highlightRecalculation, out recalculated, this.ExtraRecalculationData ) ) );
                        }
                    }

                    // Only marker summaries are passed here, with no time text or series values.
                    // The tooltip opens even if no marker matched.
                    tip.Content = new GraphToolTip( null, null, null, items, highlightRecalculation );
                    tip.IsOpen = true;
                }
                catch ( ArgumentOutOfRangeException )
                {
                }
                catch ( IndexOutOfRangeException )
                {
                }
                catch ( NullReferenceException )
                {
                }
            }
        }

        #endregion

        #region Menu

        /// <summary>
        /// Selection pixels are converted to seconds from the view start using `SamplesPerPixel`,
        /// with truncation. For example, with `Margin.Left` 150, `GraphAreaLeft` 50, width 40 and 2
        /// samples per pixel, the new view is view start +200 s to +280 s.
        /// </summary>
        private void menuZoom_Click( object sender, RoutedEventArgs e )
        {
            int startGraphPos = (int) selection.Margin.Left - graph.GraphAreaLeft;
            int endGraphPos = startGraphPos + (int) selection.Width;

            int startDataPos = (int) ( startGraphPos * graph.SamplesPerPixel );
            int endDataPos = (int) ( endGraphPos * graph.SamplesPerPixel );

            DateTime start = ViewStartTime.AddSeconds( startDataPos );
            DateTime end = ViewStartTime.AddSeconds( endDataPos );

            Shift( start, end, false );
            Draw();
        }

        /// <summary>
        /// Uses the same pixel-to-seconds conversion as zoom. If both ends truncate to the same
        /// second, for example a zero-width selection, no marker is created.
        /// </summary>
        private void menuMark_Click( object sender, RoutedEventArgs e )
        {
            int startGraphPos = (int) selection.Margin.Left - graph.GraphAreaLeft;
            int endGraphPos = startGraphPos + (int) selection.Width;

            int startDataPos = (int) ( startGraphPos * graph.SamplesPerPixel );
            int endDataPos = (int) ( endGraphPos * graph.SamplesPerPixel );

            if ( startDataPos == endDataPos )
            {
                return;
            }

            DateTime start = ViewStartTime.AddSeconds( startDataPos );
            DateTime end = ViewStartTime.AddSeconds( endDataPos );

            // The new marker gets the localised default label, a transparent colour and the User
            // type. It is only announced, not added to `Markers` here.
            this.InvokeMarkerCreated( new Marker( start, end, LanleLia.Squid.Languages.Language.Label, System.Drawing.Color.Transparent, Marker.Type.User ) );
            Draw();
        }

        /// <summary>
        /// Uses the right-click position. Clicks on or outside the plot area's edges (offset ≤ 0 or
        /// ≥ width) do nothing.
        /// </summary>
        private void menuCentre_Click( object sender, RoutedEventArgs e )
        {
            int position = (int) contextMenuMousePosition.X - graph.GraphAreaLeft;
            
            if ( position > 0 && position < graph.GraphAreaWidth )
            {
                int seconds = (int) ( position * graph.SamplesPerPixel );

                Centre( graph.ViewStartTime.AddSeconds( seconds ) );
                Draw();
            }
        }

        /// <summary>
        /// In the plot area, user markers whose span widened by 3 s on each side covers the clicked
        /// time are selected. In the marker strip, user markers whose start lies within ±3 s are
        /// selected. Matches are only announced through `MarkerRemoved`, never removed from
        /// `Markers` here.
        /// </summary>
        private void menuRemove_Click( object sender, RoutedEventArgs e )
        {
            Point point = contextMenuMousePosition;
            
            Rect area = new Rect( graph.GraphAreaLeft, graph.GraphAreaTop, graph.GraphAreaWidth, graph.GraphAreaHeight );
            Rect featuresArea = new Rect( graph.GraphAreaLeft, graph.DrawAreaTop, graph.GraphAreaWidth, graph.MarkerTopHeight );

            List<Marker> selectedMarkers = new List<Marker>();

            int position = ( int ) point.X - graph.GraphAreaLeft;

            if ( area.Contains( point ) )
            {
                DateTime target = graph.PositionToTime( graph.ViewStartTime, position );

                foreach ( Marker m in Markers )
                {
                    if ( m.Start.AddSeconds( -MARKER_DETECT_TOLERANCE ) <= target )
                    {
                        if ( m.End.AddSeconds( MARKER_DETECT_TOLERANCE ) >= target )
                        {
                            if ( m.MarkerType == Marker.Type.User )
                            {
                                selectedMarkers.Add( m );
                            }
                        }
                    }
                }
            }
            else if ( featuresArea.Contains( point ) )
            {
                DateTime beginRange = graph.PositionToTime( graph.ViewStartTime, position ).AddSeconds( -MARKER_DETECT_TOLERANCE );
                DateTime endRange = graph.PositionToTime( graph.ViewStartTime, position ).AddSeconds( MARKER_DETECT_TOLERANCE );

                foreach ( Marker m in Markers )
                {
                    if ( m.Start >= beginRange && m.Start <= endRange && m.MarkerType == Marker.Type.User )
                    {
                        selectedMarkers.Add( m );
                    }
                }
            }

            // The event is skipped when nothing matched, but the graph is redrawn either way.
            if ( selectedMarkers.Count > 0 )
            {
                this.InvokeMarkerRemoved( selectedMarkers.ToArray() );
            }

            Draw();
        }

        /// <summary>
        /// Steps back to the previous view and redraws.
        /// </summary>
        private void menuZoomPrevious_Click( object sender, RoutedEventArgs e )
        {
            graph.ShiftPrevious();
            Draw();
        }

        /// <summary>
        /// Creates a point marker (start equals end) at the right-click time. Right-clicks outside
        /// the plot area, including the marker strip, create nothing.
        /// </summary>
        private void menuMarkPeriod_Click( object sender, RoutedEventArgs e )
        {
            Point point = contextMenuMousePosition;
            Rect area = new Rect( graph.GraphAreaLeft, graph.GraphAreaTop, graph.GraphAreaWidth, graph.GraphAreaHeight );

            int position = (int) point.X - graph.GraphAreaLeft;

            if ( area.Contains( point ) )
            {
                DateTime time = graph.PositionToTime( graph.ViewStartTime, position );

                // To create a point marker set start and end to the same
                this.InvokeMarkerCreated( new Marker( time, time, LanleLia.Squid.Languages.Language.Label, System.Drawing.Color.Transparent, Marker.Type.User ) );
                Draw();
            }
        }

        //zoom screen to 1 2 3 hrs... whole recording
        private void menuZoom1Minute_Click( object sender, RoutedEventArgs e )
        {
            Zoom = graph.DataLength / 60d;
        }

        private void menuZoomMinute_Click( object sender, RoutedEventArgs e )
        {
            Zoom = graph.DataLength / 600d;
        }

        private void menuZoomHour_Click( object sender, RoutedEventArgs e )
        {
            Zoom = graph.DataLength / 3600d;
        }

        private void menuZoomDay_Click( object sender, RoutedEventArgs e )
        {
            Zoom = graph.DataLength / 86400d;
        }

        private void menuZoomWeek_Click( object sender, RoutedEventArgs e )
        {
            Zoom = graph.DataLength / 604800d;
        }

        private void menuZoomFull_Click( object sender, RoutedEventArgs e )
        {
            Zoom = 1;
        }

        private void menuGoto_Click( object sender, RoutedEventArgs e )
        {
            InvokeGotoClicked();
        }

        /// <summary>
        /// Opens the image-saving dialog modally on the same graph, passing `APMode` along.
        /// </summary>
        private void menuSave_Click( object sender, RoutedEventArgs e )
        {
            LanleLia.Squid.GUI.SaveImage window = new LanleLia.Squid.GUI.SaveImage( graph, APMode );
            window.ShowDialog();
        }

        /// <summary>
        /// The settings dialog receives the control itself, not just the graph.
        /// </summary>
        private void menuViewSettings_Click( object sender, RoutedEventArgs e )
        {
            GraphSettings window = new GraphSettings( this );
            window.ShowDialog();
        }

        /// <summary>
        /// Switches the graph to manual axis scaling with the given bounds but does not redraw, so
        /// callers must call `Draw` to see the change.
        /// </summary>
        public void OverrideAxis( float min, float max )
        {
            graph.AxisScaling = Graph.AxisScalingMode.Manual;
            graph.MinimumLevel = min;
            graph.MaximumLevel = max;
        }

        #endregion

        #endregion

        public System.Drawing.Color GetNextPalletteColour()
        {
            return graph.GetNextPalletteColour();
        }

        /// <summary>
        /// Adds to the graph without redrawing.
        /// </summary>
        public void AddSeries( string label, DateTime start, IList<float> data, double storageRate )
        {
            graph.AddSeries( label, start, data, storageRate );
        }

        /// <summary>
        /// Public so other code can re-send the current pan state; it always sends the live
        /// `mousePan` value.
        /// </summary>
        public void InvokePan()
        {
            if ( PanEvent != null )
            {
                PanEvent( this.mousePan );
            }
        }

        /// <summary>
        /// Maps the scroll bar onto `Pan`: the maximum is the data span in seconds minus the view
        /// width. For example, 3600 s of data with a 600-wide view gives a maximum of 3000, a
        /// viewport of 600 and a large change of 600.
        /// </summary>
        public static void SetupScrollBar( System.Windows.Controls.Primitives.ScrollBar scrollBar, Graph graph )
        {
            scrollBar.Maximum = graph.DataEndTime.Subtract( graph.DataStartTime ).TotalSeconds - graph.ViewWidth;
            scrollBar.LargeChange = graph.ViewWidth;
            scrollBar.SmallChange = graph.XAxisInterval;
            scrollBar.ViewportSize = graph.ViewWidth;
            scrollBar.Value = graph.Pan;
        }

        /// <summary>
        /// Instance shortcut that applies the static setup to this control's graph.
        /// </summary>
        public void SetupScrollBar( System.Windows.Controls.Primitives.ScrollBar scrollbar )
        {
            GraphUI.SetupScrollBar( scrollbar, graph );
        }

        /// <summary>
        /// The annotations dialog is modal and receives the control itself.
        /// </summary>
        private void menuAnnotations_Click( object sender, RoutedEventArgs e )
        {
            Annotations window = new Annotations( this );
            window.ShowDialog();
        }
    }
}
