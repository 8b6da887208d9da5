/*
 * Renders time history and overall level series into a GDI+ bitmap and answers value queries for a
 * time window. Adding series to Series triggers a recount of the data's time span. DrawBitmap then
 * reduces dense blocks, fixes the level range, derives pixels-per-second and pixels-per-level
 * scales, and draws the grid, axes, markers, lines and annotations in that order. Shift, Pan, Zoom
 * and ZoomPoint move the view window inside the data span and keep one earlier window for
 * ShiftPrevious. Static helpers recalculate Leq, TWA or maximum values over marker periods, and
 * pens and brushes are cached per series or colour until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;
using LanleLia.Data;
using LanleLia.ErrorReporter;
using LanleLia.Extra;
using LanleLia.PeriodicCalculation;
using LanleLia.Squid;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Languages;
using Language = LanleLia.Squid.Languages.Language;

namespace LanleLia.GUI
{
    /// <summary>
    /// Graph class that can deal with both the Overall data and the per-second data
    /// Limits start and end points of the graph to the extremitites of data
    /// Handles drawing of the graph to any surface, including resampling and changing axes
    /// </summary>
    public class Graph : IDisposable
    {
        /// <summary>
        /// Width in pixels reserved left of the graph area for level labels and the legend when
        /// both are shown; YAxisWidth falls back to DEFAULT_XAXIS_HEIGHT (30) when the legend is
        /// hidden.
        /// </summary>
        private const int DEFAULT_YAXIS_WIDTH = 35;
        private const int DEFAULT_XAXIS_HEIGHT = 30;
        private const int LEGEND_WIDTH = 5;

        /// <summary>
        /// Defaults copied into the static line width properties by the static constructor;
        /// DEFAULT_LINE_WIDTH_OVERALL also sets the width of every annotation pen.
        /// </summary>
        public const float DEFAULT_LINE_WIDTH_OVERALL = 2f;
        public const float DEFAULT_LINE_WIDTH_TIMEHISTORY = 1f;
        public const float REFERENCE_SAMPLE_RATE = 1f;
        /// <summary>
        /// Gap tolerance handed to FillGaps when LinkCloseBlocks is on and to Overlaps in
        /// GetRecalculatedValue, so one value decides both which neighbouring blocks are joined and
        /// which count as overlapping.
        /// </summary>
        public const int MAX_BLOCK_GAP = 5;
        /// <summary>
        /// Static, so shared by all graphs; AddSeries reads LineWidthTimeHistory when it creates a
        /// series, so a change only reaches series added afterwards.
        /// </summary>
        public static float LineWidthOverall { get; set; }
        public static float LineWidthTimeHistory { get; set; }

        static Graph()
        {
            LineWidthOverall = DEFAULT_LINE_WIDTH_OVERALL;
            LineWidthTimeHistory = DEFAULT_LINE_WIDTH_TIMEHISTORY;
        }

        #region DLL Functions
        /// <summary>
        /// Frees the GDI bitmap handle that DrawBitmapSource obtains from Bitmap.GetHbitmap;
        /// disposing the Bitmap does not release that handle.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
        #endregion

        #region Properties
        public int Width { get; set; }
        public int Height { get; set; }
        public Font LabelFont { get; set; }
        public Font AxisFont { get; set; }
        public Font TitleFont { get; set; }
        public Font AnnotationFont { get; set; }

        /// <summary>
        /// Every change to this collection runs Series_CollectionChanged, which recomputes
        /// DataStartTime, DataEndTime and HighestSampleRate, so adding or removing series keeps the
        /// data span current.
        /// </summary>
        public ObservableCollection<SeriesBase> Series { get; private set; }
        /// <summary>
        /// DrawMarkers accepts a null list and then draws no markers.
        /// </summary>
        public List<Marker> Markers { get; set; }

        public List<Annotation> Annotations { get; set; }

        // These refer to the start and end times of all the data belonging to the graph, use for calculations only
        public DateTime DataStartTime { get; set; }
        public DateTime DataEndTime { get; set; }

        // These refer to the start and end time of the current display area
        public DateTime ViewStartTime { get; private set; }
        /// <summary>
        /// Apart from Clear and DrawBitmap's fallback to the data span when unset, these change
        /// only through Shift, which clamps them inside the data span.
        /// </summary>
        public DateTime ViewEndTime { get; private set; }

        /// <summary>
        /// Tick spacing in seconds chosen by the last DrawXAxis call; it stays stale until another
        /// bitmap is drawn.
        /// </summary>
        public double XAxisInterval { get; private set; }

        public bool ShowMarkerTops { get; set; }
        public bool ShowEventMarkers { get; set; }
        public bool ShowUserMarkers { get; set; }
        public bool ShowFlightMarkers { get; set; }
        public bool ShowTriggerMarkers { get; set; }
        public bool ShowAudioMarkers { get; set; }
        public bool ShowLastValue { get; set; }
        public bool ReverseTimeAxisLabels { get; set; }

        /// <summary>
        /// AutoView fits the level range to the samples visible in the view, AutoData to every
        /// sample of every block, and Manual keeps MaximumLevel and MinimumLevel as the caller set
        /// them.
        /// </summary>
        public enum AxisScalingMode { AutoView, AutoData, Manual }
        public Graph.AxisScalingMode AxisScaling { get; set; }

        /// <summary>
        /// Level range of the plot; CalculateMinMaxLevels overwrites both on every draw unless
        /// AxisScaling is Manual, rounding them outward to multiples of 10.
        /// </summary>
        public float MaximumLevel { get; set; }
        public float MinimumLevel { get; set; }

        /// <summary>
        /// When false, GenerateApproximateData clears each visible block's approximation, so every
        /// raw sample is drawn however many fall on one pixel.
        /// </summary>
        public bool ApproximationEnabled { get; set; }

        public bool ShowXAxis { get; set; }
        public bool ShowYAxis { get; set; }
        public bool ShowLegend { get; set; }
        public bool ShowGridStrips { get; set; }
        public bool ShowGrid { get; set; }
        /// <summary>
        /// Only changes the X axis caption; tick labels switch to elapsed time only when
        /// DataStartTime is unset.
        /// </summary>
        public bool ShowElapsedTime { get; set; }
        public string ExportTitle { get; set; }
        /// <summary>
        /// Joins blocks whose ends lie within a few pixels of each other: added series get overlaps
        /// removed and gaps filled, and DrawLineNormal and DrawLineStep may start a block from the
        /// previous block's last point.
        /// </summary>
        public bool LinkCloseBlocks { get; set; }
        /// <summary>
        /// Samples equal to this value count as missing: they break lines, are skipped as dots and
        /// are ignored when the level range is computed. It defaults to 0, so genuine zero levels
        /// are hidden too.
        /// </summary>
        public float DataEmptyValue { get; set; }

        /// <summary>
        /// Both spans are in seconds; ViewWidth is 0 before a view is set and DataLength is 0 when
        /// no block has data.
        /// </summary>
        public double ViewWidth { get { return ViewEndTime.Subtract(ViewStartTime).TotalSeconds; } }
        public double DataLength { get { return DataEndTime.Subtract(DataStartTime).TotalSeconds; } }

        /// <summary>
        /// At a 1 Hz rate this is seconds of view per pixel; TimeToPosition and PositionToTime
        /// convert through it.
        /// </summary>
        public double SamplesPerPixel { get { return GetSamplesPerPixel(1.0); } }

        /// <summary>
        /// Highest rate of any block with data; it is set only by Series_CollectionChanged and only
        /// ever raised there, so removing series or calling Clear does not lower it.
        /// </summary>
        public double HighestSampleRate { get; private set; }

        public IComparer<string> SeriesComparer { get; set; }
        /// <summary>
        /// Legend order: labels are compared with "dB" removed and trimmed, so "Leq dB" sorts as
        /// "Leq"; without a comparer the insertion order of Series is kept.
        /// </summary>
        public IEnumerable<SeriesBase> SortedSeries
        {
            get
            {
                if (SeriesComparer != null)
                {
                    return Series.OrderBy(x => x.Label.Replace("dB", "").Trim(), SeriesComparer);
                }
                else
                {
                    return Series;
                }
            }
        }

        /// <summary>
        /// True as soon as one time history block overlapping the view is showing reduced data,
        /// meaning drawn values stand for several samples each.
        /// </summary>
        public bool IsApproximating
        {
            get
            {
                foreach (SeriesBase series in Series)
                {
                    if (series is TimeHistorySeries)
                    {
                        if (((TimeHistorySeries)series).FindBlocks(ViewStartTime, ViewEndTime).Any(x => x.IsApproximating))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Layout uses nested rectangles: the draw area is the bitmap less a 5 px margin on each
        /// side, and the graph area is the draw area less the Y axis strip on the left, the X axis
        /// strip at the bottom and the marker top strip. With the default 400 by 300 size, axes and
        /// legend shown and no marker tops, the graph area is 355 by 260 px with its top-left
        /// corner at (40, 5).
        /// </summary>
        public int DrawAreaLeft { get { return LEFT_OFFSET; } }
        public int DrawAreaTop { get { return TOP_OFFSET; } }
        public int DrawAreaWidth { get { return Width - LEFT_OFFSET - RIGHT_OFFSET; } }
        public int DrawAreaHeight { get { return Height - TOP_OFFSET - BOTTOM_OFFSET; } }
        public int DrawAreaRight { get { return DrawAreaLeft + DrawAreaWidth; } }
        public int DrawAreaBottom { get { return DrawAreaTop + DrawAreaHeight; } }

        /// <summary>
        /// 35 px with a legend, 30 px without one, 0 when the Y axis is hidden.
        /// </summary>
        public int YAxisWidth { get { return ShowYAxis ? (ShowLegend ? DEFAULT_YAXIS_WIDTH : DEFAULT_XAXIS_HEIGHT) : 0; } }
        public int XAxisHeight { get { return ShowXAxis ? DEFAULT_XAXIS_HEIGHT : 0; } }

        /// <summary>
        /// 10 px strip above the graph area that holds the user marker flags drawn by DrawMarkers.
        /// </summary>
        public int MarkerTopHeight { get { return ShowMarkerTops ? MARKER_TOPAREA_HEIGHT : 0; } }

        public int GraphAreaLeft { get { return DrawAreaLeft + YAxisWidth; } }
        public int GraphAreaTop { get { return DrawAreaTop + MarkerTopHeight; } }
        public int GraphAreaWidth { get { return DrawAreaWidth - YAxisWidth; } }
        public int GraphAreaHeight { get { return DrawAreaHeight - XAxisHeight - MarkerTopHeight; } }
        public int GraphAreaRight { get { return GraphAreaLeft + GraphAreaWidth; } }
        public int GraphAreaBottom { get { return GraphAreaTop + GraphAreaHeight; } }

        // Offset from the edges of the actual surface image
        private const int TOP_OFFSET = 5;
        private const int BOTTOM_OFFSET = 5;
        private const int LEFT_OFFSET = 5;
        private const int RIGHT_OFFSET = 5;
        private const int MARKER_TOPAREA_HEIGHT = 10;
        #endregion

        #region Constructors / Init
        /// <summary>
        /// Sets a 400 by 300 px layout with axes, legend and grid strips shown and AutoView
        /// scaling, then builds the shared pens and brushes.
        /// </summary>
        public Graph()
        {
            this.Series = new ObservableCollection<SeriesBase>();
            this.Series.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(this.Series_CollectionChanged);
            this.DataEmptyValue = 0.0f;
            this.Width = 400;
            this.Height = 300;
            // Fonts use pixel units, so text keeps the same pixel size on the bitmap whatever the
            // device resolution.
            this.LabelFont = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel);
            this.AxisFont = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel);
            this.TitleFont = new Font("Segoe UI", 15f, FontStyle.Bold, GraphicsUnit.Pixel);
            this.AnnotationFont = new Font("Segoe UI", 13f, FontStyle.Bold, GraphicsUnit.Pixel);
            this.Markers = new List<Marker>();
            this.Annotations = new List<Annotation>();
            this.ShowMarkerTops = false;
            this.AxisScaling = AxisScalingMode.AutoView;
            this.ApproximationEnabled = true;
            this.ShowLastValue = false;
            this.ShowXAxis = true;
            this.ShowYAxis = true;
            this.ShowLegend = true;
            this.ShowGridStrips = true;
            this.ShowGrid = false;
            this.ShowEventMarkers = false;
            this.ShowUserMarkers = false;
            this.ShowFlightMarkers = false;
            // Trigger markers are the only filtered marker kind shown by default.
            this.ShowTriggerMarkers = true;
            this.ShowAudioMarkers = false;
            this.LinkCloseBlocks = false;

            // GetSeriesPen, GetSeriesBrush, GetMarkerBrush and GetAnnotationPen fill these caches
            // on first use, and Dispose releases their contents.
            valuePens = new Dictionary<SeriesBase, Pen>();
            labelBrushes = new Dictionary<SeriesBase, Brush>();
            markerBrushes = new Dictionary<Color, Brush>();
            annotationPens = new Dictionary<Color, Pen>();

            axisPen = new Pen(Color.Black);
            labelBrush = new SolidBrush(Color.Black);
            gridBrush = new SolidBrush(Color.FromArgb(243, 248, 255));
            gridPen = new Pen(Color.FromArgb(219, 223, 230), 2.0f);
            markerBrush = new SolidBrush(Color.FromArgb(80, Color.SlateGray));
            markerTopPen = new Pen(Color.DarkSlateGray, 2.0f);
            markerTopPen.LineJoin = LineJoin.Round;
            annotationBrush = new SolidBrush(Color.FromArgb(180, Color.White));
            annotationPen = new Pen(Color.Black, 1);
            annotationPen.LineJoin = LineJoin.Round;

            // Clear runs last, after the subscription to Series, so its Series.Clear already goes
            // through Series_CollectionChanged.
            this.Clear();
        }

        /// <summary>
        /// Width and Height are applied after the default constructor has run, replacing the 400 by
        /// 300 defaults.
        /// </summary>
        public Graph(int width, int height)
            : this()
        {
            this.Width = width;
            this.Height = height;
        }

        /// <summary>
        /// Empties Series, resets the data and view spans to default(DateTime), which equals
        /// DateTime.MinValue, sets the level range to 0 and makes the stored previous view equal to
        /// that empty view. Markers, annotations, HighestSampleRate and the palette position are
        /// kept.
        /// </summary>
        public void Clear()
        {
            this.Series.Clear();

            this.DataStartTime = new DateTime();
            this.DataEndTime = new DateTime();
            this.ViewStartTime = new DateTime();
            this.ViewEndTime = new DateTime();

            this.MaximumLevel = 0.0f;
            this.MinimumLevel = 0.0f;

            // With the previous view equal to the empty view, a later ShiftPrevious changes
            // nothing, since Shift rejects a window whose end is not after its start.
            this.previousStartTime = this.ViewStartTime;
            this.previousEndTime = this.ViewEndTime;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Lavg labels need an integrator, so this overload refuses them with an ArgumentException;
        /// every other label goes on with a null integrator.
        /// </summary>
        public void AddSeries(string label, DateTime start, IList<float> data, double sampleRate)
        {
            if (label.StartsWith("Lavg"))
            {
                throw new ArgumentException("Need to pass an integrator");
            }

            AddSeries(label, start, data, sampleRate, null);
        }

        /// <summary>
        /// Each call creates a new stepped TimeHistorySeries holding one block and takes the next
        /// palette colour, so adding the same label twice gives two separate series.
        /// </summary>
        public void AddSeries(string label, DateTime start, IList<float> data, double sampleRate, Integrator integrator)
        {
            // Could be LEQ, create series and add integrator so that it can calculate the LEQ from the MAX data
            if (label.EndsWith("Hz") || label.EndsWith("Hz3") || label.EndsWith("eq") || label.StartsWith("Lavg"))
            {
                // Labels ending in Hz, Hz3 or eq, or starting with Lavg, may be reduced by maximum
                // or Leq and are recalculated as Leq with the given integrator.
                TimeHistorySeries ts = new TimeHistorySeries(label, GraphLineStyle.Stepped, LineWidthTimeHistory, GetNextPalletteColour(), GraphApproximationType.Max | GraphApproximationType.Leq, GraphRecalculationType.Leq, integrator);
                ts.AddBlock(start, sampleRate, data);
                // Adding raises CollectionChanged, which recomputes DataStartTime, DataEndTime and
                // HighestSampleRate before this method returns.
                this.Series.Add(ts);
            }
            else
            {
                // Any other label is reduced by maximum only and recalculated as the largest
                // sample, without an integrator.
                TimeHistorySeries ts = new TimeHistorySeries(label, GraphLineStyle.Stepped, LineWidthTimeHistory, GetNextPalletteColour(), GraphApproximationType.Max, GraphRecalculationType.MinMax, null);
                ts.AddBlock(start, sampleRate, data);
                this.Series.Add(ts);
            }
        }

        /// <summary>
        /// Runs for every change to Series, including Clear and removals. Overlap removal and gap
        /// filling run only for additions with LinkCloseBlocks on, while the span and the highest
        /// sample rate are recomputed for any change.
        /// </summary>
        private void Series_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (LinkCloseBlocks && e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (object obj in e.NewItems)
                {
                    if (obj is TimeHistorySeries)
                    {
                        ((TimeHistorySeries)obj).RemoveOverlaps(); // just in case of any clocks going back
                        ((TimeHistorySeries)obj).FillGaps(MAX_BLOCK_GAP);
                    }
                }
            }

            // Runs after the overlap and gap handling, so the span covers the blocks as they stand
            // afterwards.
            this.CalculateStartEndTimes();

            // calculate the highest sample rate for performance reasons
            foreach (SeriesBase series in this.Series)
            {
                if (series is TimeHistorySeries)
                {
                    foreach (TimeHistoryBlock block in ((TimeHistorySeries)series).Blocks)
                    {
                        if (block.HasData)
                        {
                            // Blocks without data are skipped, so a series of empty blocks leaves
                            // the rate unchanged.
                            this.HighestSampleRate = Math.Max(this.HighestSampleRate, block.SampleRate);
                        }
                    }
                }
            }
        }
        #endregion

        #region Drawing Methods
        /// <summary>
        /// Draws the graph on the provided-surface with given height and width
        /// </summary>
        public Bitmap DrawBitmap()
        {
            // An unset view (MinValue start or end) falls back to the whole data span, so the
            // first draw shows all of it.
            if (this.ViewStartTime == DateTime.MinValue || this.ViewEndTime == DateTime.MinValue)
            {
                this.ViewStartTime = this.DataStartTime;
                this.ViewEndTime = this.DataEndTime;
            }

            // Approximation runs first because CalculateMinMaxLevels reads the same reduced values
            // through GetDrawingParameters, and both run before the scales are derived.
            this.GenerateApproximateData();

            this.CalculateMinMaxLevels();

            // Pixels per second of view. A zero-length view makes it infinite and a reversed view
            // makes it negative; the check below catches both.
            float wScale = (float)this.GetPixelsPerSample(1.0);
            // A flat or empty range, including the 0 to 0 that CalculateMinMaxLevels sets when no
            // value was found, is replaced by 40 to 120 so the height scale stays finite.
            if (this.MaximumLevel == this.MinimumLevel)
            {
                this.MaximumLevel = 120;
                this.MinimumLevel = 40;
            }

            // Pixels per level unit; with the default layout and the 40 to 120 range this is 260 /
            // 80 = 3.25 px per unit.
            float hScale = (float)GraphAreaHeight / (this.MaximumLevel - this.MinimumLevel);

            // create the surface bitmap
            Bitmap surface = new Bitmap(this.Width, this.Height);
            // The Graphics is disposed on every return path below, while the Bitmap goes to the
            // caller, who owns it.
            Graphics surfaceGraphics = Graphics.FromImage(surface);

            // clear background (surface and graph bgs are the same for now)
            surfaceGraphics.Clear(Color.White);

            surfaceGraphics.SmoothingMode = SmoothingMode.AntiAlias;
            surfaceGraphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            surfaceGraphics.FillRectangle(Brushes.White, this.GraphAreaLeft, this.GraphAreaTop, this.GraphAreaWidth, this.GraphAreaHeight);

            // return nothing if zero data or data error
            if(wScale < 0 || hScale < 0 || float.IsInfinity(wScale) || float.IsInfinity(hScale))
            {
                // A blank white bitmap of the requested size is returned instead of null, so
                // callers always get an image to show.
                surfaceGraphics.Dispose();
                return surface;
            }

            // draw grid
            if (this.ShowGrid)
            {
                try
                {
                    // Horizontal lines every 10 units: the line for i sits at level i + 10, so
                    // with a 40 to 120 range lines fall at 50, 60 … 120, the last on the top edge.
                    for (int i = (int)this.MinimumLevel; i < this.MaximumLevel; i += 10)
                    {
                        int y = this.GraphAreaTop + (int)(hScale * (this.MaximumLevel - i - 10));
                        surfaceGraphics.DrawLine(this.gridPen, this.GraphAreaLeft, y, this.GraphAreaRight, y);
                    }
                }
                catch (OverflowException) { }
            }
            else if (this.ShowGridStrips)
            {
                try
                {
                    // Shaded bands every 20 units, each 10 units tall with its top at level i +
                    // 10: with 40 to 120 the bands cover 40–50, 60–70, 80–90 and 100–110. An
                    // overflow from a degenerate scale only leaves the grid out.
                    for (int i = (int)this.MinimumLevel; i < this.MaximumLevel; i += 20)
                    {
                        int y = this.GraphAreaTop + (int)(hScale * (this.MaximumLevel - i - 10));
                        surfaceGraphics.FillRectangle(this.gridBrush, this.GraphAreaLeft + 1, (int)y, this.GraphAreaWidth - 2, (int)(hScale * 10));
                    }
                }
                catch (OverflowException) { }
            }

            // Checked after the grid, so a zero-length view still shows the background and grid
            // but no axes or data.
            if (this.ViewStartTime == this.ViewEndTime)
            {
                surfaceGraphics.Dispose();
                return surface;
            }


            // draw axes
            this.DrawYAxis(hScale, surfaceGraphics);
            // DrawYAxis also draws the legend in the left strip, and DrawXAxis stores the chosen
            // tick spacing in XAxisInterval.
            this.DrawXAxis(wScale, surfaceGraphics);

            // draw data
            try
            {
                // Markers are painted before the series, so their translucent rectangles lie
                // underneath the data lines.
                this.DrawMarkers(surfaceGraphics);

                foreach (SeriesBase series in this.Series)
                {
                    if (series is TimeHistorySeries)
                    {
                        TimeHistorySeries tSeries = (TimeHistorySeries)series;

                        // Only blocks found for the view are drawn, and GetDrawingParameters clips
                        // each one to the view.
                        foreach (TimeHistoryBlock block in tSeries.FindBlocks(this.ViewStartTime, this.ViewEndTime))
                        {
                            if (block.HasData)
                            {
                                // must be pass by reference parameter list for these 
                                int drawStartPosition; double tempXScale; GraphLineStyle lineStyle;
                                IList<float> data; int drawStartIndex; int samplesCount;
                                // Returns the x offset, the x scale of the data actually drawn,
                                // the line style (stepped becomes solid when approximating), the
                                // value list (raw or reduced) and the index range inside the view.
                                GetDrawingParameters(tSeries, block, out drawStartPosition, out tempXScale, out lineStyle,
                                                out data, out drawStartIndex, out samplesCount);

                                if (lineStyle == GraphLineStyle.Stepped)
                                {
                                    DrawLineStep(data, this.MaximumLevel, surfaceGraphics, (float)tempXScale, hScale,
                                            GetSeriesPen(tSeries), drawStartPosition, drawStartIndex, samplesCount);
                                }
                                else if (lineStyle == GraphLineStyle.SolidLine || tSeries.LineStyle == GraphLineStyle.DashLine)
                                {
                                    DrawLineNormal(data, this.MaximumLevel, surfaceGraphics, (float)tempXScale, hScale,
                                                GetSeriesPen(tSeries), drawStartPosition, drawStartIndex, samplesCount);
                                }
                                else if (lineStyle == GraphLineStyle.Dots)
                                {
                                    // Dots use the series brush and take their size from
                                    // LineThickness.
                                    DrawLineDots(data, this.MaximumLevel, surfaceGraphics, (float)tempXScale, hScale,
                                                GetSeriesBrush(tSeries), tSeries.LineThickness, drawStartPosition, drawStartIndex, samplesCount);
                                }
                            }
                        }

                        // The link point is reset after each series, so LinkCloseBlocks never
                        // joins the last block of one series to the first block of the next.
                        this.prevBlockLastX = 0;
                        this.prevBlockLastY = 0;
                    }
                }

                foreach (SeriesBase series in this.Series)
                {
                    if (series is OverallSeries)
                    {
                        OverallSeries oSeries = (OverallSeries)series;

                        // Each overall block is one level over a time span and is drawn as a
                        // horizontal segment made from two equal values.
                        foreach (OverallBlock block in oSeries.FindBlocks(this.ViewStartTime, this.ViewEndTime))
                        {
                            // must be pass by reference parameter list for these
                            int drawStartPosition; double tempXScale;
                            this.GetDrawingParameters(block, out drawStartPosition, out tempXScale);

                            // Two samples starting at index 0 draw one segment from
                            // drawStartPosition to drawStartPosition plus tempXScale, at the
                            // block's level.
                            this.DrawLineNormal(new float[] { block.Value, block.Value }, this.MaximumLevel, surfaceGraphics, (float)tempXScale,
                                                hScale, this.GetSeriesPen(oSeries), drawStartPosition, 0, 2);
                        }

                        this.prevBlockLastX = 0;
                        this.prevBlockLastY = 0;
                    }
                }

                //draw annotations
                foreach (Annotation annot in this.Annotations)
                {
                    // Only level annotations are drawn; disabled ones and other annotation kinds
                    // are passed over.
                    if (annot.IsEnabled)
                    {
                        if (annot is LevelAnnotation)
                        {
                            string label = annot.Label;
                            SizeF size = surfaceGraphics.MeasureString(label, this.AnnotationFont);
                            // Same mapping as the data: level 80 in a 40 to 120 range at 3.25 px
                            // per unit gives y = GraphAreaTop + 130.
                            int y = this.GraphAreaTop + (int)((this.MaximumLevel - ((LevelAnnotation)annot).Level) * hScale);

                            // Adds 4 px of padding to the measured text width for the label box.
                            size.Width += 4;

                            // The label box is right-aligned to the graph's right edge and sits
                            // directly above the annotation line.
                            GraphicsExtension.FillRoundedRectangle(surfaceGraphics, this.annotationBrush, this.GraphAreaRight - (int)size.Width, y - (int)size.Height, (int)size.Width, (int)size.Height, 3, RectangleEdgeFilter.BottomLeft | RectangleEdgeFilter.TopLeft);
                            GraphicsExtension.DrawRoundedRectangle(surfaceGraphics, this.annotationPen, this.GraphAreaRight - (int)size.Width, y - (int)size.Height, (int)size.Width, (int)size.Height, 3, RectangleEdgeFilter.BottomLeft | RectangleEdgeFilter.TopLeft);
                            // Far alignment with a point makes the text end at that point, 2 px
                            // inside the graph's right edge.
                            surfaceGraphics.DrawString(label, this.AnnotationFont, Brushes.Black, this.GraphAreaRight - 2, y - (int)size.Height, new StringFormat(StringFormat.GenericDefault) { Alignment = StringAlignment.Far });
                            surfaceGraphics.DrawLine(GetAnnotationPen((Color)annot.Colour), this.GraphAreaLeft, y, this.GraphAreaRight, y);
                        }
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                // .NET collection enumerators throw InvalidOperationException when the collection
                // changes during enumeration; the error is logged and rethrown as
                // DataModifiedException for the caller to handle.
                ErrorLogger.Exception(e, "draw");
                throw new DataModifiedException();
            }

            // Export sets ExportTitle. The title is drawn last, over everything, centred over the
            // graph area in a framed white box at the top of the bitmap that is 10 px wider and 4
            // px taller than the text.
            if (!string.IsNullOrEmpty(this.ExportTitle))
            {
                SizeF titleSize = surfaceGraphics.MeasureString(this.ExportTitle, TitleFont);
                int titleLeft = (int)(GraphAreaLeft + (GraphAreaWidth / 2 - titleSize.Width / 2));
                surfaceGraphics.FillRectangle(Brushes.White, titleLeft - 5, 0, (int)titleSize.Width + MARKER_TOPAREA_HEIGHT, (int)titleSize.Height + 4);
                surfaceGraphics.DrawRectangle(Pens.Black, titleLeft - 5, 0, (int)titleSize.Width + MARKER_TOPAREA_HEIGHT, (int)titleSize.Height + 4);
                surfaceGraphics.DrawString(this.ExportTitle, TitleFont, Brushes.Black, titleLeft, 2);
            }

            surfaceGraphics.Dispose();

            return surface;
        }

        /// <summary>
        /// Maps one time history block onto the current view. It returns the x start in pixels
        /// relative to GraphAreaLeft, the x scale of its samples, the line style, and the first
        /// index and count of the samples in view. DrawBitmap and CalculateMinMaxLevels both use
        /// it, so the level range follows exactly the drawn samples. Example: a 1 Hz block from
        /// 10:00:00 with 600 values and a view of 10:00:30–10:01:30 gives drawStartIndex 30,
        /// drawEndIndex 90 and samplesCount 61.
        /// </summary>
        private void GetDrawingParameters(TimeHistorySeries thSeries, TimeHistoryBlock block, out int drawStartPosition, out double tempXScale, out GraphLineStyle lineStyle,
                                          out IList<float> data, out int drawStartIndex, out int samplesCount)
        {
            // True when the block begins before the view start, meaning the visible part starts
            // partway into the block.
            bool startAfterView = block.StartTime < this.ViewStartTime;

            // Pixel offset of the block start from the view start; it is negative when the block
            // began earlier.
            int blockPos = TimeToPosition(this.ViewStartTime, block.StartTime);

            if (startAfterView)
            {
                // posDiff is the signed sample offset from view start to block start, multiplied
                // by SampleRateRatio and by pixels per second; drawStartPosition is blockPos less
                // this value.
                int posDiff = (int)(TimeToIndex(this.ViewStartTime, block.StartTime, block.SampleRate) * block.SampleRateRatio * this.GetPixelsPerSample(1));
                drawStartPosition = blockPos - posDiff;
            }
            else
            {
                drawStartPosition = blockPos;
            }

            // Pixels per sample at the block's own rate: a 3600 s view on 355 px gives a 10 Hz
            // block 355 / 36000 ≈ 0.0099 px per sample.
            tempXScale = GetPixelsPerSample(block.SampleRate);
            lineStyle = thSeries.LineStyle;
            data = block.Values;

            if (startAfterView)
            {
                // Samples from the block start to the view start, truncated toward zero.
                drawStartIndex = TimeToIndex(block.StartTime, this.ViewStartTime, block.SampleRate);
            }
            else
            {
                drawStartIndex = 0;
            }

            // The end index may lie beyond the block when the view extends past it; the clamping
            // below brings it back inside.
            int drawEndIndex = TimeToIndex(block.StartTime, this.ViewEndTime, block.SampleRate);

            if (block.IsApproximating)
            {
                // Reduced data holds one value per ApproximationRatio raw samples, so the indices
                // are divided by the ratio and the x step is multiplied by it.
                tempXScale = tempXScale * block.ApproximationRatio;
                if (lineStyle == GraphLineStyle.Stepped) { lineStyle = GraphLineStyle.SolidLine; }
                data = block.ApproxValues;
                if (startAfterView)
                {
                    drawStartIndex = (int)(drawStartIndex / block.ApproximationRatio);
                }
                drawEndIndex = (int)(drawEndIndex / block.ApproximationRatio);
            }

            // Clamping keeps the indices inside the chosen list. A start before the block becomes
            // 0, and an end past the block becomes its last index: a 60-value block with start 30
            // and end 90 gives samplesCount 30.
            drawStartIndex = Math.Min(Math.Max(drawStartIndex, 0), data.Count - 1);
            drawEndIndex = Math.Min(drawEndIndex, data.Count - 1);
            samplesCount = drawEndIndex - drawStartIndex + 1;

        }

        /// <summary>
        /// Static form used by GetRecalculatedValue: the same index clamping against the raw Values
        /// for any period, with no pixels or approximation. For a 1 Hz block from 12:00:00 and the
        /// period 12:00:10 to 12:00:19, drawStartIndex is 10 and sampleCount is 10, because the end
        /// index counts inclusively.
        /// </summary>
        public static void GetDrawingParameters(TimeHistoryBlock block, DateTime startTime, DateTime endTime, out int drawStartIndex, out int sampleCount)
        {
            
            if (block.StartTime < startTime)
            {
                drawStartIndex = TimeToIndex(block.StartTime, startTime, block.SampleRate);
            }
            else
            {
                drawStartIndex = 0;
            }

            int drawEndIndex = TimeToIndex(block.StartTime, endTime, block.SampleRate);

            drawStartIndex = Math.Min(Math.Max(drawStartIndex, 0), block.Values.Count - 1);
            drawEndIndex = Math.Min(drawEndIndex, block.Values.Count - 1);
            sampleCount = drawEndIndex - drawStartIndex + 1;

        }

        /// <summary>
        /// Fits an overall block to the view. The block is clipped to the view, and the pixel width
        /// of its visible span is returned as tempXScale.
        /// </summary>
        private void GetDrawingParameters(OverallBlock block, out int drawStartPosition, out double tempXScale)
        {
            DateTime start;
            if (block.StartTime < this.ViewStartTime)
            {
                drawStartPosition = 0;
                start = this.ViewStartTime;
            }
            else
            {
                drawStartPosition = TimeToPosition(this.ViewStartTime, block.StartTime);
                start = block.StartTime;
            }

            DateTime end = block.EndTime;
            if (block.EndTime > this.ViewEndTime)
            {
                end = this.ViewEndTime;
            }

            double seconds = end.Subtract(start).TotalSeconds;
            // One sample over the whole visible span makes pixels per sample equal to the span's
            // width: a 900 s span in a 3600 s view on 355 px gives 355 / (3600 / 900) = 88.75 px.
            double sampleRate = 1 / seconds; // this will just be below or above x pixels so we pass equal to x
            tempXScale = this.GetPixelsPerSample(sampleRate);
            // Capped at the graph width, so one segment never spans more than the plot.
            if (tempXScale > this.GraphAreaWidth)
            {
                tempXScale = this.GraphAreaWidth;
            }
        }

        /// <summary>
        /// Decides for each visible time history block whether to draw raw samples or reduced
        /// values, based on how many samples of the block's rate fall on one pixel. Example on a
        /// 355 px graph: a 1 Hz block in a one-day view has 86400 / 355 ≈ 243 samples per pixel and
        /// gets Max; in a one-hour view it has about 10.1 and gets Leq; in a five-minute view it
        /// has about 0.85 and is drawn raw.
        /// </summary>
        private void GenerateApproximateData()
        {
            try
            {
                foreach (SeriesBase series in this.Series)
                {
                    if (series is TimeHistorySeries)
                    {
                        foreach (TimeHistoryBlock block in ((TimeHistorySeries)series).FindBlocks(this.ViewStartTime, this.ViewEndTime))
                        {
                            if (block.HasData)
                            {
                                if (this.ApproximationEnabled)
                                {
                                    double samplesPerPixel = this.GetSamplesPerPixel(block.SampleRate);

                                    // Above 200 samples per pixel the block is asked for a Max
                                    // reduction, and from just over 1 up to 200 for a Leq
                                    // reduction, each time with the samplesPerPixel value passed
                                    // along.
                                    if (samplesPerPixel > 200)
                                    {
                                        block.CalculateApproximateValues(GraphApproximationType.Max, samplesPerPixel);
                                    }
                                    else if (samplesPerPixel > 1)
                                    {
                                        block.CalculateApproximateValues(GraphApproximationType.Leq, samplesPerPixel); // visually, Leq looks better!
                                    }
                                    else
                                    {
                                        block.CurrentApproximation = GraphApproximationType.None;
                                    }
                                }
                                else
                                {
                                    block.CurrentApproximation = GraphApproximationType.None;
                                }
                            }
                        }
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                // Logged with its context and rethrown as DataModifiedException when a collection
                // changes under enumeration, as in the drawing loop.
                ErrorLogger.Exception(e, "approx graph data");
                throw new DataModifiedException();
            }
        }

        /// <summary>
        /// Draws a polyline through the samples from drawStart, one segment per neighbouring pair.
        /// x advances by wScale per sample, and y is (maxLevel − level) × hScale below
        /// GraphAreaTop. It reads and updates prevBlockLastX/Y, the end point of the previous block
        /// drawn for the same series, which lets single samples and close blocks connect.
        /// </summary>
        private void DrawLineNormal(IList<float> data, float maxLevel, Graphics gfx, float wScale, float hScale, Pen valuePen, int drawPos, int drawStart, int samplesCount)
        {
            // Nothing is drawn for an empty range or a start past the list, and the link point
            // keeps its value.
            if (samplesCount == 0 || drawStart >= data.Count)
            {
                return;
            }

            float prevLevel = data[drawStart];
            float x1 = GraphAreaLeft + drawPos;
            float y1 = GraphAreaTop + (maxLevel - prevLevel) * hScale;

            // A single visible sample cannot make a segment on its own. If it lies more than 2 px
            // right of the previous block's end, a 1 px stub is drawn from x1 − 1 at the same
            // height; otherwise the sample is joined to the previous block's last point.
            if (samplesCount == 1)
            {
                if (prevLevel != this.DataEmptyValue)
                {
                    if (x1 > this.prevBlockLastX + 2)
                    {
                        this.prevBlockLastX = x1 - 1;
                        this.prevBlockLastY = y1;
                    }

                    // AnyYInGraph is true only if at least one end lies strictly inside the graph
                    // area; segments wholly above or below are skipped, and the others are clamped
                    // by CropY.
                    if (this.AnyYInGraph(this.prevBlockLastY, y1))
                    {
                        float y1Line = CropY(this.prevBlockLastY);
                        float y2Line = CropY(y1);

                        gfx.DrawLine(valuePen, (int)this.prevBlockLastX, (int)y1Line, (int)x1, (int)y2Line);
                    }
                }
            }
            else
            {
                // With LinkCloseBlocks, a block starting between 1 px left and 2 px right of the
                // previous block's end starts from that end point instead, closing the small gap;
                // prevBlockLastX > 0 excludes the first block after a reset.
                if (LinkCloseBlocks && prevLevel != this.DataEmptyValue && this.prevBlockLastX > 0
                    && x1 >= this.prevBlockLastX - 1 && x1 <= this.prevBlockLastX + 2)
                {
                    x1 = this.prevBlockLastX;
                    y1 = this.prevBlockLastY;
                }

                for (int i = drawStart + 1; i < drawStart + samplesCount; i++)
                {
                    float level = data[i];

                    float x2 = GraphAreaLeft + drawPos + (i - drawStart) * wScale;
                    float y2 = GraphAreaTop + (maxLevel - level) * hScale;

                    // A segment is skipped if either end holds DataEmptyValue, so gaps in the data
                    // stay gaps; only y is clamped here, never x.
                    if (prevLevel != this.DataEmptyValue && level != this.DataEmptyValue && this.AnyYInGraph(y1, y2))
                    {
                        float y1Line = CropY(y1);
                        float y2Line = CropY(y2);

                        gfx.DrawLine(valuePen, (int)x1, (int)y1Line, (int)x2, (int)y2Line);
                    }

                    prevLevel = level;
                    x1 = x2;
                    y1 = y2;
                }
            }

            // Kept for the next block of this series; DrawBitmap resets it to 0 between series.
            this.prevBlockLastX = x1;
            this.prevBlockLastY = y1;
        }

        /// <summary>
        /// Draws a filled circle for each non-missing sample whose y lies in the graph area, edges
        /// included. The bounding box starts size px left of and above the point and is 3 × the
        /// whole part of size across, so a LineThickness of 1 gives a 3 px dot. Unlike the line
        /// methods, it neither reads nor updates the link point.
        /// </summary>
        private void DrawLineDots(IList<float> data, float maxLevel, Graphics gfx, float wScale, float hScale, Brush valueBrush, float size, int drawPos, int drawStart, int samplesCount)
        {
            if (samplesCount == 0 || drawStart >= data.Count)
            {
                return;
            }

            for (int i = drawStart; i < drawStart + samplesCount; i++)
            {
                float level = data[i];

                float x1 = GraphAreaLeft + drawPos + (i - drawStart) * wScale;
                float y1 = GraphAreaTop + (maxLevel - level) * hScale;

                if (level != this.DataEmptyValue)
                {
                    if (this.IsYInGraph(y1))
                    {
                        gfx.FillEllipse(valueBrush, (int)(x1 - (size)), (int)(y1 - (size)), (int)size * 3, (int)size * 3);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a step line: each sample holds its level horizontally until the next sample's x,
        /// then a vertical riser goes to the next level. The last sample gets a horizontal run one
        /// sample wide, clipped at the right edge, and that end is stored as the link point for the
        /// next block.
        /// </summary>
        private void DrawLineStep(IList<float> data, float maxLevel, Graphics gfx, float wScale, float hScale, Pen valuePen, int drawPos, int drawStart, int samplesCount)
        {
            if (samplesCount == 0 || drawStart >= data.Count)
            {
                return;
            }

            // First point
            float prevLevel = data[drawStart];
            float x1 = GraphAreaLeft + drawPos;
            float y1 = GraphAreaTop + (maxLevel - prevLevel) * hScale;

            // With LinkCloseBlocks, a block starting between 1 px left and 2 px right of the
            // previous block's end gets a short connector from that end point to its own first
            // point.
            if (LinkCloseBlocks && prevLevel != this.DataEmptyValue && this.prevBlockLastX > 0
                && x1 >= this.prevBlockLastX - 1 && x1 <= this.prevBlockLastX + 2)
            {
                gfx.DrawLine(valuePen, (int)CropX(this.prevBlockLastX), (int)CropY(this.prevBlockLastY), (int)x1, (int)y1);
            }

            // Remaining points, drop one off the end as duplicates data there
            // the upper bound prevents drawing of data past the right edge
            for (int i = drawStart + 1; i < drawStart + samplesCount; i++)
            {
                float level = data[i];

                float x2 = GraphAreaLeft + drawPos + (i - drawStart) * wScale;
                float y2 = GraphAreaTop + (maxLevel - level) * hScale;

                // Both ends must hold data and at least one must lie strictly inside the graph.
                // The horizontal part is drawn only when its own level lies in the area (edges
                // included), while the vertical riser is clamped by CropY.
                if (prevLevel != this.DataEmptyValue && level != this.DataEmptyValue && this.AnyYInGraph(y1, y2))
                {
                    if (this.IsYInGraph(y1))
                    {
                        // CropX keeps the horizontal part between GraphAreaLeft and
                        // GraphAreaRight, so steps of a block starting left of the view stay out
                        // of the axis strip.
                        gfx.DrawLine(valuePen, (int)CropX(x1), (int)y1, (int)CropX(x2), (int)y1);
                    }

                    float y1Line = CropY(y1);
                    float y2Line = CropY(y2);

                    gfx.DrawLine(valuePen, (int)x2, (int)y1Line, (int)x2, (int)y2Line);
                }

                prevLevel = level;
                x1 = x2;
                y1 = y2;
            }

            // When the last level lies off the graph, no closing run is drawn and the raw end
            // point is stored instead.
            if (this.IsYInGraph(y1))
            {
                try
                {
                    // The run ends one sample width past the last point, clamped to
                    // GraphAreaRight: with wScale 5 and x1 at 200 it ends at 205.
                    float x = CropX(x1 + wScale);
                    gfx.DrawLine(valuePen, (int)CropX(x1), (int)y1, (int)x, (int)y1);
                    this.prevBlockLastX = x;
                    this.prevBlockLastY = y1;
                }
                catch (OverflowException) { }
            }
            else
            {
                this.prevBlockLastX = x1;
                this.prevBlockLastY = y1;
            }
        }

        /// <summary>
        /// Clamps y to the graph area, edges included; it is applied to segment ends once
        /// AnyYInGraph has shown part of the segment is visible.
        /// </summary>
        private float CropY(float y)
        {
            if (y < this.GraphAreaTop) return this.GraphAreaTop;
            else if (y > this.GraphAreaBottom) return this.GraphAreaBottom;
            else return y;
        }

        /// <summary>
        /// True only when every value lies in the graph area, edges included; with no arguments it
        /// returns true.
        /// </summary>
        private bool IsYInGraph(params float[] yValues)
        {
            foreach (float y in yValues)
            {
                if (y < this.GraphAreaTop || y > this.GraphAreaBottom)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when any value lies strictly inside the graph area; a value exactly on the top or
        /// bottom edge does not count, and no arguments give false.
        /// </summary>
        private bool AnyYInGraph(params float[] yValues)
        {
            foreach (float y in yValues)
            {
                if (y > this.GraphAreaTop && y < this.GraphAreaBottom)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Horizontal counterpart of CropY, clamping to GraphAreaLeft and GraphAreaRight.
        /// </summary>
        private float CropX(float x)
        {
            if (x < this.GraphAreaLeft) return this.GraphAreaLeft;
            else if (x > this.GraphAreaRight) return this.GraphAreaRight;
            else return x;
        }

        /// <summary>
        /// Paints each marker as a full-height rectangle between its start and end times, clipped
        /// to the graph area. Markers wholly outside the view, and markers of a kind whose Show
        /// flag is off, are skipped. Data and Other markers are always drawn.
        /// </summary>
        private void DrawMarkers(Graphics gfx)
        {
            if (this.Markers != null && this.Markers.Count > 0)
            {
                foreach (Marker mark in this.Markers)
                {
                    // Times become pixels from the view start through SamplesPerPixel, then are
                    // shifted by GraphAreaLeft.
                    int left = this.TimeToPosition(this.ViewStartTime, mark.Start) + GraphAreaLeft;
                    int right = this.TimeToPosition(this.ViewStartTime, mark.End) + GraphAreaLeft;

                    // Clipping with the default 40 to 395 px graph: a marker at −20 to 100 becomes
                    // 40 to 100, one at 300 to 500 becomes 300 to 395, one at −20 to 500 fills the
                    // graph, and one at 400 to 450 is skipped.
                    if (left < this.GraphAreaLeft || right > this.GraphAreaRight)
                    {
                        // left outside view, right inside view
                        if (left <= this.GraphAreaLeft && right >= this.GraphAreaLeft && right <= this.GraphAreaRight)
                        {
                            left = GraphAreaLeft;
                        }
                        // right outside view, left inside view
                        else if (left >= this.GraphAreaLeft && left <= this.GraphAreaRight && right >= this.GraphAreaRight)
                        {
                            right = this.GraphAreaRight;
                        }
                        // both outside
                        else if (left <= this.GraphAreaLeft && right >= this.GraphAreaRight)
                        {
                            left = this.GraphAreaLeft;
                            right = this.GraphAreaRight;
                        }
                        // entirely outside view
                        else
                        {
                            continue;
                        }
                    }

                    // dont draw
                    if (mark.MarkerType != Marker.Type.Data && mark.MarkerType != Marker.Type.Other)
                    {
                        // Event, User, Flight, Trigger and Audio markers each need their own Show
                        // flag, and any kind other than these, Data and Other is skipped.
                        if (!(mark.MarkerType == Marker.Type.Event && this.ShowEventMarkers ||
                            mark.MarkerType == Marker.Type.User && this.ShowUserMarkers ||
                            mark.MarkerType == Marker.Type.Flight && this.ShowFlightMarkers ||
                            mark.MarkerType == Marker.Type.Trigger && this.ShowTriggerMarkers ||
                            mark.MarkerType == Marker.Type.Audio && this.ShowAudioMarkers))
                        {
                            continue;
                        }
                    }

                    // The +1 keeps a marker whose start equals its end one pixel wide.
                    Rectangle rect = new Rectangle(left, this.GraphAreaTop, right - left + 1, this.GraphAreaHeight);

                    Brush brush;
                    // A marker made without a colour (all four channels 0) uses the shared
                    // translucent slate brush.
                    if (mark.Colour == default(Colour))
                    {
                        brush = markerBrush;
                    }
                    else
                    {
                        brush = GetMarkerBrush((Color)mark.Colour);
                    }

                    gfx.FillRectangle(brush, rect);
                    // The flag is drawn only for user markers that start after the view start, so
                    // a marker clipped at the left edge gets none. It is a 7 px wide five-point
                    // pennant that runs from the top of the draw area down to a point at the graph
                    // top.
                    if (this.ShowMarkerTops && mark.MarkerType == Marker.Type.User && mark.Start > this.ViewStartTime)
                    {
                        Point[] poly = new Point[5];
                        poly[0] = new Point(rect.X - 3, DrawAreaTop);
                        poly[1] = new Point(rect.X + 4, DrawAreaTop);
                        poly[2] = new Point(rect.X + 4, DrawAreaTop + 6);
                        poly[3] = new Point(rect.X, GraphAreaTop);
                        poly[4] = new Point(rect.X - 3, DrawAreaTop + 6);
                        gfx.DrawPolygon(markerTopPen, poly);
                        gfx.FillPolygon(Brushes.White, poly);
                        gfx.FillPolygon(brush, poly);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the X-axis in line with the given height
        /// </summary>
        private void DrawXAxis(float wScale, Graphics gfx)
        {
            if (!this.ShowXAxis)
            {
                return;
            }

            // Seconds from the data start to the view start. Ticks are placed relative to the view
            // start and labelled relative to the data start, so offset + i gives the label's time.
            double offset = this.ViewStartTime.Subtract(this.DataStartTime).TotalSeconds;

            double axisInterval;
            double axisOffset;
            AxisValue axisValue;
            // Picks a tick spacing that leaves at least 60 px between ticks, together with the
            // first tick's offset and the label formatter.
            this.CalculateXAxisScale(wScale, out axisInterval, out axisOffset, out axisValue);

            string timeOrElapsedLabel = Language.Time;
            if (this.ShowElapsedTime)
            {
                timeOrElapsedLabel = Language.ElapsedTime;
            }

            SizeF timeOrElapsedLabelSize = gfx.MeasureString(timeOrElapsedLabel, LabelFont);

            XAxisInterval = axisInterval;

            gfx.DrawLine(axisPen, this.GraphAreaLeft, this.GraphAreaBottom, this.GraphAreaRight, this.GraphAreaBottom);

            try
            {
                // Ticks run from axisOffset across the view: with a 30-minute spacing and a view
                // starting at 10:12:20 the offset is 1060 s, which puts the first tick at
                // 10:30:00.
                for (double i = axisOffset; i <= this.ViewWidth; i += axisInterval)
                {
                    string itemValue = axisValue(offset + i);
                    if (ReverseTimeAxisLabels)
                    {
                        // Reversed labels count back from the view end: the tick at i shows the
                        // time at ViewWidth − i, truncated to whole seconds.
                        itemValue = axisValue(offset + (int)(this.ViewWidth - i));
                    }

                    int pos = GraphAreaLeft + (int)(wScale * i);

                    gfx.DrawLine(axisPen, pos, this.GraphAreaBottom, pos, this.GraphAreaBottom + 5);
                    // Each label ends 5 px right of its tick.
                    gfx.DrawString(itemValue, this.AxisFont, labelBrush, pos - gfx.MeasureString(itemValue, this.AxisFont).Width + 5, GraphAreaBottom + 5);

                    if (this.ShowGrid)
                    {
                        // Vertical grid lines are left out for ticks on the left or right border.
                        if (pos > GraphAreaLeft && pos < this.GraphAreaRight)
                            gfx.DrawLine(gridPen, pos, GraphAreaTop, pos, this.GraphAreaBottom);
                    }
                }
            }
            catch (ArithmeticException) { }

            // With clock times, the view's start and end date-times are printed near the
            // bottom-left and bottom-right with the axis caption between them; elapsed-time data
            // gets only the caption, centred on the graph width.
            if (this.DataStartTime != DateTime.MinValue)
            {
                string viewStart = this.ViewStartTime.ToString();
                string viewEnd = this.ViewEndTime.ToString();
                SizeF viewStartSize = gfx.MeasureString(viewStart, LabelFont);
                SizeF viewEndSize = gfx.MeasureString(viewEnd, this.LabelFont);

                gfx.DrawString(viewStart, LabelFont, labelBrush, GraphAreaLeft, Height - timeOrElapsedLabelSize.Height);
                gfx.DrawString(viewEnd, LabelFont, labelBrush, this.DrawAreaWidth - viewEndSize.Width, Height - timeOrElapsedLabelSize.Height);
                float middleSpaceWidth = this.DrawAreaWidth - viewEndSize.Width - (GraphAreaLeft + viewStartSize.Width);
                gfx.DrawString(timeOrElapsedLabel, this.LabelFont, labelBrush, GraphAreaLeft + viewEndSize.Width + middleSpaceWidth / 2 - timeOrElapsedLabelSize.Width / 2, Height - timeOrElapsedLabelSize.Height);
            }
            else
            {
                gfx.DrawString(timeOrElapsedLabel, this.LabelFont, labelBrush, this.GraphAreaWidth / 2 - timeOrElapsedLabelSize.Width / 2, Height - timeOrElapsedLabelSize.Height);
            }
        }

        /// <summary>
        /// Draws the Y-axis in line with the given width
        /// </summary>
        private void DrawYAxis(float hScale, Graphics gfx)
        {
            // An infinite scale leaves out the axis and the legend.
            if (!this.ShowYAxis || float.IsInfinity(hScale))
            {
                return;
            }

            StringFormat sf = new StringFormat(StringFormatFlags.DirectionVertical);
            // Legend labels are first measured with vertical text direction, so their total length
            // can centre the legend in the left strip.
            Dictionary<SeriesBase, SizeF> seriesLabelWidths = new Dictionary<SeriesBase, SizeF>(this.Series.Count);
            foreach (SeriesBase s in this.SortedSeries)
            {
                seriesLabelWidths.Add(s, gfx.MeasureString(s.Label, this.LabelFont, new Point(0, 0), sf));
            }

            double axisInterval;
            double axisOffset;
            string units;
            AxisValue axisValue;
            this.CalculateYAxisScale(hScale, out axisInterval, out axisOffset, out units, out axisValue);

            gfx.DrawLine(axisPen, this.GraphAreaLeft, this.GraphAreaTop, this.GraphAreaLeft, this.GraphAreaBottom);

            try
            {
                // Ticks start at MinimumLevel and step by the chosen interval: with 40 to 120 at
                // 3.25 px per unit they fall at 40, 60, 80, 100 and 120.
                for (double level = this.MinimumLevel; level <= this.MaximumLevel; level += axisInterval)
                {
                    string itemValue = axisValue(level);
                    int pos = this.GraphAreaTop + (int)(hScale * (this.MaximumLevel - level));

                    gfx.DrawLine(axisPen, this.GraphAreaLeft - 5, pos, this.GraphAreaLeft, pos);
                    // Labels end at x = YAxisWidth and are raised 5 px relative to their tick.
                    gfx.DrawString(itemValue, AxisFont, labelBrush, YAxisWidth - gfx.MeasureString(itemValue, this.AxisFont).Width, pos - 5);
                }

                if (this.ShowLegend)
                {
                    // With vertical text the measured Height is the label's length along the axis,
                    // so the sum is the legend's total length before the 5 px gaps.
                    float totalHeight = seriesLabelWidths.Sum(x => x.Value.Height);
                    int yPos = (int)(this.GraphAreaHeight / 2 - totalHeight / 2);

                    // Labels are drawn at x 0 in their series colour, one below another, in the
                    // same sorted order as measured.
                    foreach (SeriesBase s in this.SortedSeries)
                    {
                        gfx.DrawString(s.Label, this.LabelFont, GetSeriesBrush(s), 0, yPos, sf);
                        yPos += (int)seriesLabelWidths[s].Height + 5;
                    }
                }
            }
            catch (ArithmeticException) { }
        }

        /// <summary>
        /// Walks a fixed ladder of spacings: 0.1 s, 1 s, 5 s, 10 s, 30 s, 1, 5, 10 and 30 min, then
        /// 1, 2, 4, 6, 12 and 24 h. It stops at the first spacing whose pixel width wScale ×
        /// interval reaches 60. Example: a 3600 s view on 355 px gives wScale ≈ 0.099, where 10 min
        /// is 59.2 px, too narrow, and 30 min is 177 px, so ticks are 30 minutes apart.
        /// </summary>
        private void CalculateXAxisScale(double wScale, out double axisInterval, out double axisOffset, out AxisValue axisValueCreator)
        {
            double neededPixelsBetweenItems = 60;

            axisOffset = 0;
            axisInterval = 0.1;

            // No start time means the axis is labelled as elapsed time from zero instead of clock
            // time.
            if (this.DataStartTime == DateTime.MinValue)
            {
                // elapsed time
                axisValueCreator = delegate(double val) { return LanleLia.Extra.Converter.TimeSpanToString(TimeSpan.FromSeconds(val), 1, true); }; // so it doesnt split it up and make 1m
            }
            else
            {
                axisValueCreator = delegate(double val) { DateTime pos = this.DataStartTime.AddSeconds(val); return pos.ToLongTimeString(); };
            }

            if (wScale * axisInterval < neededPixelsBetweenItems)
            {
                axisInterval = 1;
                // Each offset is the distance from the view start to the next whole multiple of
                // the spacing, so ticks land on round times: at 1 s, a view starting at .250 gets
                // its first tick 0.75 s in.
                axisOffset = axisInterval - this.ViewStartTime.Millisecond / 1000.0f;
                if (this.DataStartTime == DateTime.MinValue)
                {
                    axisValueCreator = delegate(double val)
                    {
                        // From 1 s upward, values are truncated to whole seconds before
                        // formatting.
                        TimeSpan pos = TimeSpan.FromSeconds((int)val);
                        return pos.ToString();
                    };
                }
                else
                {
                    axisValueCreator = delegate(double val) { DateTime pos = this.DataStartTime.AddSeconds((int)val); return pos.ToLongTimeString(); };
                }

                if (wScale * axisInterval < neededPixelsBetweenItems)
                {
                    axisInterval = 5;
                    axisOffset = axisInterval - this.ViewStartTime.Millisecond / 1000.0f - this.ViewStartTime.Second % 5;
                    if (wScale * axisInterval < neededPixelsBetweenItems)
                    {
                        axisInterval = 10;
                        axisOffset = axisInterval - this.ViewStartTime.Millisecond / 1000.0f - this.ViewStartTime.Second % 10;
                        if (wScale * axisInterval < neededPixelsBetweenItems)
                        {
                            axisInterval = 30;
                            axisOffset = axisInterval - this.ViewStartTime.Millisecond / 1000.0f - this.ViewStartTime.Second % 30;
                            if (wScale * axisInterval < neededPixelsBetweenItems)
                            {
                                axisInterval = 60;
                                axisOffset = axisInterval - this.ViewStartTime.Second;
                                if (wScale * axisInterval < neededPixelsBetweenItems)
                                {
                                    axisInterval = 60 * 5;
                                    axisOffset = axisInterval - this.ViewStartTime.Second - this.ViewStartTime.Minute % 5 * 60;
                                    if (wScale * axisInterval < neededPixelsBetweenItems)
                                    {
                                        axisInterval = 60 * 10;
                                        axisOffset = axisInterval - this.ViewStartTime.Second - this.ViewStartTime.Minute % 10 * 60;
                                        if (wScale * axisInterval < neededPixelsBetweenItems)
                                        {
                                            axisInterval = 60 * 30;
                                            axisOffset = axisInterval - this.ViewStartTime.Second - this.ViewStartTime.Minute % 30 * 60;
                                            if (wScale * axisInterval < neededPixelsBetweenItems)
                                            {
                                                axisInterval = 3600;
                                                axisOffset = axisInterval - (this.ViewStartTime.Minute * 60 + this.ViewStartTime.Second);
                                                if (wScale * axisInterval < neededPixelsBetweenItems)
                                                {
                                                    // The 2, 4, 6 and 12 hour steps keep the whole-hour
                                                    // offset set at the 1 hour step.
                                                    axisInterval = 3600 * 2;
                                                    if (wScale * axisInterval < neededPixelsBetweenItems)
                                                    {
                                                        axisInterval = 3600 * 4;
                                                        if (wScale * axisInterval < neededPixelsBetweenItems)
                                                        {
                                                            axisInterval = 3600 * 6;
                                                            if (wScale * axisInterval < neededPixelsBetweenItems)
                                                            {
                                                                axisInterval = 3600 * 12;
                                                                if (wScale * axisInterval < neededPixelsBetweenItems)
                                                                {
                                                                    // At a day per tick the labels show only the day
                                                                    // number, and the spacing keeps doubling until ticks
                                                                    // are at least 20 px apart.
                                                                    axisInterval = 3600 * 24;
                                                                    axisOffset = axisInterval - (this.ViewStartTime.Hour * 3600 + this.ViewStartTime.Minute * 60 + this.ViewStartTime.Second);
                                                                    if (this.DataStartTime == DateTime.MinValue)
                                                                    {
                                                                        axisValueCreator = delegate(double val)
                                                                        {
                                                                            TimeSpan time = TimeSpan.FromSeconds(val);
                                                                            return time.Days.ToString();
                                                                        };
                                                                    }
                                                                    else
                                                                    {
                                                                        axisValueCreator = delegate(double val)
                                                                        {
                                                                            DateTime pos = this.DataStartTime;
                                                                            pos = pos.AddSeconds(val);
                                                                            return pos.Day.ToString();
                                                                        };
                                                                    }
                                                                    while (wScale * axisInterval < 20)
                                                                    {
                                                                        axisInterval = axisInterval * 2;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same ladder idea for levels: spacings of 1, 2, 5 and 10, then steps of 10, until ticks
        /// are at least 40 px apart. At 3.25 px per unit, 10 gives 32.5 px and 20 gives 65 px, so
        /// 20 is chosen. A non-positive scale keeps spacing 1, and label and axisOffset come back
        /// empty and 0 in every case.
        /// </summary>
        private void CalculateYAxisScale(double wScale, out double axisInterval, out double axisOffset, out string label, out AxisValue axisValueCreator)
        {
            double neededPixelsBetweenItems = 40;
            axisInterval = 1;
            axisOffset = 0;
            label = "";
            // Levels are printed rounded to whole numbers.
            axisValueCreator = delegate(double val) { return val.ToString("0"); };

            if (wScale <= 0)
            {
                return;
            }

            if (wScale * axisInterval < neededPixelsBetweenItems)
            {
                axisInterval = 2;
                if (wScale * axisInterval < neededPixelsBetweenItems)
                {
                    axisInterval = 5;
                    if (wScale * axisInterval < neededPixelsBetweenItems)
                    {
                        axisInterval = 10;
                        while (wScale * axisInterval < neededPixelsBetweenItems)
                        {
                            axisInterval = axisInterval + 10;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets MinimumLevel and MaximumLevel for the draw unless scaling is Manual. It starts from
        /// int sentinels and widens them by every non-missing value in scope: visible time history
        /// samples for AutoView, all of them for AutoData, and every overall block in both modes.
        /// It then pads by 1 and rounds outward to tens. Example: values 47.3 to 93.6 become 46.3
        /// and 94.6, then 40 and 100.
        /// </summary>
        private void CalculateMinMaxLevels()
        {
            try
            {
                if (this.AxisScaling != AxisScalingMode.Manual)
                {
                    MaximumLevel = int.MinValue;
                    MinimumLevel = int.MaxValue;

                    if (this.AxisScaling == AxisScalingMode.AutoView)
                    {
                        // Any exception while scanning the view keeps the range found so far, and
                        // the sentinel check below handles a range that stayed empty.
                        try
                        {
                            foreach (SeriesBase series in this.Series)
                            {
                                if (series is TimeHistorySeries)
                                {
                                    TimeHistorySeries ts = (TimeHistorySeries)series;
                                    foreach (TimeHistoryBlock block in ts.FindBlocks(this.ViewStartTime, this.ViewEndTime))
                                    {
                                        if (block.HasData)
                                        {
                                            int drawStartPosition; double tempXScale; GraphLineStyle lineStyle;
                                            IList<float> data; int drawStartIndex; int samplesCount;
                                            // Going through the drawing parameters makes the range
                                            // cover exactly the visible index range, using the
                                            // reduced values when a block is approximating.
                                            this.GetDrawingParameters(ts, block, out drawStartPosition, out tempXScale, out lineStyle,
                                                                     out data, out drawStartIndex, out samplesCount);

                                            for (int i = drawStartIndex; i < drawStartIndex + samplesCount; i++)
                                            {
                                                float level = data[i];
                                                if (level != this.DataEmptyValue)
                                                {
                                                    this.MaximumLevel = Math.Max(this.MaximumLevel, level);
                                                    this.MinimumLevel = Math.Min(this.MinimumLevel, level);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        { }
                    }
                    else if (this.AxisScaling == AxisScalingMode.AutoData)
                    {
                        foreach (SeriesBase series in this.Series)
                        {
                            if (series is TimeHistorySeries)
                            {
                                TimeHistorySeries ts = (TimeHistorySeries)series;
                                foreach (TimeHistoryBlock block in ts.Blocks)
                                {
                                    if (block.HasData)
                                    {
                                        foreach (float level in block.Values)
                                        {
                                            if (level != this.DataEmptyValue)
                                            {
                                                this.MaximumLevel = Math.Max(this.MaximumLevel, level);
                                                this.MinimumLevel = Math.Min(this.MinimumLevel, level);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // do overall check constantly
                    foreach (SeriesBase series in this.Series)
                    {
                        if (series is OverallSeries)
                        {
                            foreach (OverallBlock block in ((OverallSeries)series).Blocks)
                            {
                                float level = block.Value;
                                if (level != this.DataEmptyValue)
                                {
                                    this.MaximumLevel = Math.Max(this.MaximumLevel, level);
                                    this.MinimumLevel = Math.Min(this.MinimumLevel, level);
                                }
                            }
                        }
                    }

                    // Untouched sentinels mean no value was found; 0 to 0 then makes DrawBitmap
                    // fall back to 40 to 120.
                    if (this.MinimumLevel == int.MaxValue || this.MaximumLevel == int.MinValue)
                    {
                        this.MinimumLevel = 0;
                        this.MaximumLevel = 0;
                    }
                    else
                    {
                        // With the pad, a minimum of exactly 40 becomes 39 and rounds down to 30,
                        // while a maximum of 90 becomes 91 and rounds up to 100.
                        this.MaximumLevel += 1;
                        this.MinimumLevel -= 1;
                        try
                        {
                            this.MaximumLevel = ((int)(this.MaximumLevel / 10.0f) + 1) * 10;
                            if (this.MinimumLevel < 0)
                            {
                                // Negative minima round away from zero: −3.2 becomes −4.2, then
                                // (int)(−0.42 − 1) = −1, giving −10.
                                this.MinimumLevel = (int)(this.MinimumLevel / 10.0f - 1) * 10;
                            }
                            else
                            {
                                this.MinimumLevel = (int)(this.MinimumLevel / 10.0f) * 10;
                            }
                        }
                        catch (ArithmeticException)
                        { }
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                ErrorLogger.Exception(e, "InvalidOperationException");
                throw new DataModifiedException();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Recomputes the data span from time history blocks that have data; overall series never
        /// widen it. With no such block both ends stay at default(DateTime), which other code reads
        /// as no data.
        /// </summary>
        private void CalculateStartEndTimes()
        {
            this.DataStartTime = new DateTime();
            this.DataEndTime = new DateTime();

            DateTime timeHistoryStart = DateTime.MaxValue;
            DateTime timeHistoryEnd = DateTime.MinValue;
            foreach (SeriesBase series in this.Series)
            {
                if (series is TimeHistorySeries)
                {
                    foreach (TimeHistoryBlock block in ((TimeHistorySeries)series).Blocks)
                    {
                        if (block.HasData)
                        {
                            if (block.StartTime < timeHistoryStart)
                            {
                                timeHistoryStart = block.StartTime;
                            }
                            if (block.EndTime > timeHistoryEnd)
                            {
                                timeHistoryEnd = block.EndTime;
                            }
                        }
                    }
                }
            }

            if (timeHistoryStart != DateTime.MaxValue && timeHistoryEnd != DateTime.MinValue)
            {
                this.DataStartTime = timeHistoryStart;
                this.DataEndTime = timeHistoryEnd;
            }
        }

        /// <summary>
        /// Gets a value from a time history series for a given period from its constituent blocks.
        /// </summary>
        /// <param name="series">The series containing all the data.</param>
        /// <param name="startTime">The start of the period for which to get the value.</param>
        /// <param name="endTime">The end of the period for which to get the value. This should be one sample before the end time e.g. the actual end time - 1 second.</param>
        /// <param name="emptyValue">The value that marks missing data.</param>
        /// <param name="overlapError">Set to true if blocks of the series overlap in the period.</param>
        /// <returns>The recalculated value, NaN if it is invalid, or null if it cannot be recalculated.</returns>
        public static float? GetRecalculatedValue(TimeHistorySeries series, DateTime startTime, DateTime endTime, float emptyValue, ref bool overlapError)
        {
            // Not Leq or Max based so invalidate it
            if (series.Label.Contains(","))
            {
                return null;
            }

            // A new play/pause to the same end time may start the timer from where it was clicked previously
            // In this case the start time will be greater than the end time, so it should be invalidated
            if (endTime < startTime)
            {
                return float.NaN;
            }

            // The blocks found for the period are compared pairwise, each pair within
            // MAX_BLOCK_GAP, and any overlap sets overlapError and gives null. Every ordered pair
            // is tested, so the work grows with the square of the block count.
            IList<TimeHistoryBlock> blocks = series.FindBlocks(startTime, endTime);

            // Check for overlapping blocks first
            if (blocks.Any())
            {
                bool found = false;
                foreach (TimeHistoryBlock block in blocks)
                {
                    foreach (TimeHistoryBlock b in blocks)
                    {
                        if (!object.ReferenceEquals(block, b))
                        {
                            if (block.Overlaps(b, MAX_BLOCK_GAP))
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found) { break; }
                }

                if (found)
                {
                    overlapError = true;
                    return null;
                }
            }

            // For Leq type calculations
            List<float> lavgs = new List<float>();
            List<float> durations = new List<float>();

            // For combining the LAVGs, each block is done seperately
            foreach (TimeHistoryBlock block in blocks)
            {
                // Each block contributes one value for its own part of the period, located by the
                // static GetDrawingParameters; blocks without data add nothing.
                if (block.HasData)
                {
                    int drawStartIndex; int sampleCount;
                    Graph.GetDrawingParameters(block, startTime, endTime, out drawStartIndex, out sampleCount);

                    try
                    {
                        // if its 1 sample, get that sample
                        if (sampleCount == 1)
                        {
                            // Returning here ends the whole calculation: as soon as any block's
                            // part of the period is one sample long, that sample is the result and
                            // later blocks are not read.
                            return block.Values[drawStartIndex];
                        }
                        else if (series.Label.StartsWith("TWA"))
                        {
                            // A TWA sample covers the block from its start up to and including
                            // that sample, so the period's energy is the energy up to its last
                            // sample less the energy before its first.
                            int endPos = drawStartIndex + sampleCount - 1;
                            // Example at 1 Hz: for drawStartIndex 10 and sampleCount 20, energy1
                            // uses sample 9 over 10 samples and energy2 uses sample 29 over 30
                            // samples, and the TWA is recomputed from their difference over 20 s.
                            // At drawStartIndex 0, sample 0 is used with a count of 0.
                            double energy1 = Squid.Data.Calculation.CalcHelper.ConvertTWAToEnergy(block.Values[Math.Max(drawStartIndex - 1, 0)], 1 / block.SampleRate, drawStartIndex, series.Integrator);
                            double energy2 = Squid.Data.Calculation.CalcHelper.ConvertTWAToEnergy(block.Values[endPos], 1 / block.SampleRate, endPos + 1, series.Integrator);
                            lavgs.Add(Squid.Data.Calculation.CalcHelper.Calc_TWAFromEnergy(new double[] { (energy2 - energy1) }, new double[] { sampleCount / block.SampleRate }, series.Integrator));
                        }
                        else if (series.SupportedRecalculation == GraphRecalculationType.Leq)
                        {
                            // The Leq of the block's part is stored next to its sample count,
                            // which goes with it when the parts are combined.
                            lavgs.Add(Converter.RecalculateLeq(block.Values, sampleCount, drawStartIndex, sampleCount, false, series.Integrator, emptyValue, float.NaN)[0]);
                            durations.Add(sampleCount);
                        }
                        else if (series.SupportedRecalculation == GraphRecalculationType.MinMax)
                        {
                            // Starting at 0 means a MinMax result is never below 0.
                            float max = 0;
                            for (int i = drawStartIndex; i < drawStartIndex + sampleCount; i++)
                            {
                                max = Math.Max(max, block.Values[i]);
                            }
                            lavgs.Add(max);
                        }
                    }
                    catch (ArgumentException e)
                    {
                        // A block whose calculation throws ArgumentException is logged and left
                        // out, and the other blocks still count.
                        ErrorLogger.Exception(e, "Graph.Info");
                    }
                }
            }

            // now combine the LAVGs
            try
            {
                // A TWA is reported only when exactly one block contributed; none or several give
                // NaN.
                if (series.Label.StartsWith("TWA"))
                {
                    if (lavgs.Count == 1)
                    {
                        return lavgs[0];
                    }
                    else
                    {
                        return float.NaN;
                    }
                }
                else if (series.SupportedRecalculation == GraphRecalculationType.Leq)
                {
                    // Leq series add to lavgs and durations together, so index i of each refers to
                    // the same block, and CombineLeq receives each Leq paired with its sample
                    // count.
                    List<Tuple<float, float>> samples = new List<Tuple<float, float>>();
                    for (int i = 0; i < lavgs.Count; i++)
                    {
                        samples.Add(new Tuple<float, float>(lavgs[i], durations[i]));
                    }
                    return Converter.CombineLeq(samples, series.Integrator, float.NaN, float.NaN);
                }
                else if (series.SupportedRecalculation == GraphRecalculationType.MinMax)
                {
                    float max = 0;
                    foreach (float d in lavgs)
                    {
                        max = Math.Max(max, d);
                    }
                    return max;
                }
            }
            catch (ArgumentException e)
            {
                ErrorLogger.Exception(e, "Graph.Info");
                return null;
            }

            // Not a known recalculation, or invalid
            return null;
        }

        /// <summary>
        /// Hover lookup: returns the value drawn at a time for one series, taken from the reduced
        /// list when the block is approximating. isMaximum then distinguishes a Max reduction from
        /// a Leq one, and endTime marks the end of the reduced group. More than one block at that
        /// time sets overlapError and gives null; no block, or a block without data, gives null and
        /// leaves overlapError untouched.
        /// </summary>
        public float? GetApproximateValue(SeriesBase series, DateTime time, out DateTime endTime, out bool isMaximum, out bool isApproximate, ref bool overlapError)
        {
            float? value = null;
            isMaximum = false;
            isApproximate = false;
            endTime = new DateTime();

            if (series is TimeHistorySeries)
            {
                IList<TimeHistoryBlock> blocks = ((TimeHistorySeries)series).FindBlocks(time);
                if (blocks.Count > 1)
                {
                    overlapError = true;
                    return null;
                }
                if (blocks.Count == 1 && blocks[0].HasData)
                {
                    TimeHistoryBlock block = blocks[0];
                    int index = TimeToIndex(block.StartTime, time, block.SampleRate); // mouse over pos

                    if (block.IsApproximating)
                    {
                        // With ApproximationRatio 2, raw index 45 maps to reduced index 22.
                        index = (int)(index / block.ApproximationRatio); // 45 = 45 / 2, etc, approx to actual index
                        value = block.ApproxValues[index];
                        isMaximum = (block.CurrentApproximation == GraphApproximationType.Max);
                        isApproximate = true;
                        // endTime is the hover time plus SampleRateRatio × ApproxCombineCount
                        // seconds.
                        endTime = time.AddSeconds(block.SampleRateRatio * block.ApproxCombineCount);
                    }
                    else
                    {
                        value = block.Values[index];
                    }
                }
            }
            else if (series is OverallSeries)
            {
                IList<OverallBlock> blocks = ((OverallSeries)series).FindBlocks(time);
                if (blocks.Count > 1)
                {
                    overlapError = true;
                    return null;
                }
                if (blocks.Count == 1)
                {
                    value = blocks[0].Value;
                }
            }

            return value;
        }

        /// <summary>
        /// Summarises one marker period for each series. Time history series add either a
        /// recalculated value rounded to 0.1 dB or a null entry. Other series add an entry only
        /// when their label is a TaktMax type and not an Ln type, so the result need not hold one
        /// entry per series. displayAccuracyWarning stays false in this overload.
        /// </summary>
        public static IList<AcousticValue> GetMarkerSummaryValues(Marker mark, IEnumerable<SeriesBase> series, float emptyValue, ref bool overlapError, out bool displayAccuracyWarning, Dictionary<string, TimeHistorySeries> extraRecalculationData)
        {
            displayAccuracyWarning = false;
            List<AcousticValue> values = new List<AcousticValue>();

            foreach (SeriesBase s in series)
            {
                if (s is TimeHistorySeries)
                {
                    float? singleValue = Graph.GetRecalculatedValue((TimeHistorySeries)s, mark.Start, mark.End, emptyValue, ref overlapError);
                    if (singleValue != null)
                    {
                        values.Add(new AcousticValue(s.Label.Replace("dB", "").Trim(), Math.Round(singleValue.Value, 1), Language.dB));
                    }
                    else
                    {
                        values.Add(null);
                    }
                }
                else
                {
                    try
                    {
                        if (!CalcHelper.IsLnType(s.Label) && CalcHelper.IsTaktMaxType(s.Label))
                        {
                            // Periods longer than 30 days get a null entry instead of a
                            // calculation.
                            if (mark.End.Subtract(mark.Start).TotalDays > 30)
                            {
                                values.Add(null);
                                continue;
                            }

                            // use calc class engine
                            Engine eng = new Engine(Squid.Core.CurrentCore);
                            int takt;
                            string type = CalcHelper.GetTaktMaxTypeAndTime(s.Label, out takt);
                            // Without the time history of the parsed type there is nothing to
                            // recalculate from, and the series adds nothing.
                            if (extraRecalculationData == null || !extraRecalculationData.ContainsKey(type))
                            {
                                continue;
                            }
                            Calculation cm = new Calculation();
                            cm.CalcType = CalculationType.TaktMax;
                            cm.DataType = type;
                            cm.TaktMaxTime = takt;
                            eng.Calculate(mark.Start, mark.Start, mark.End, PeriodType.Single, TimeSpan.Zero, null, MarkerUsage.Default, true, null, new Calculation[] { cm }, extraRecalculationData[type], null);
                            values.Add(new AcousticValue(s.Label.Replace("dB", "").Trim(), Math.Round((double)(eng.Results[0].GetValue(cm)), 1), Language.dB));
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // An InvalidOperationException from the engine adds a null entry for this
                        // series.
                        values.Add(null);
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Without extra recalculation data, TaktMax series over periods of up to 30 days add no
        /// entry.
        /// </summary>
        public static IList<AcousticValue> GetMarkerSummaryValues(Marker mark, IEnumerable<SeriesBase> series, float emptyValue, ref bool overlapError)
        {
            bool flag;
            return GetMarkerSummaryValues(mark, series, emptyValue, ref overlapError, out flag, null);
        }

        /// <summary>
        /// Short form that discards the accuracy warning and the summed duration.
        /// </summary>
        public static IList<AcousticValue> GetMarkerGroupSummaryValues(List<Marker> markers, IEnumerable<SeriesBase> series, bool allowExclude, float emptyValue, ref bool overlapError)
        {
            bool flag;
            double test;
            return GetMarkerGroupSummaryValues(markers, series, allowExclude, emptyValue, ref overlapError, out flag, null, out test);
        }

        /// <summary>
        /// Summarises a group of markers for each series. For time history series, overlapping
        /// markers are merged into distinct periods, each period is recalculated, and the results
        /// are combined. TWA gives a value only when one period produced it, Leq goes through
        /// CombineLeq over period durations, and MinMax takes the largest value. Other series go
        /// through the calculation engine for TaktMax and Ln types. duration adds up the seconds of
        /// every period with a value, over every time history series processed.
        /// </summary>
        public static IList<AcousticValue> GetMarkerGroupSummaryValues(List<Marker> markers, IEnumerable<SeriesBase> series, bool allowExclude, float emptyValue, ref bool overlapError, out bool displayAccuracyWarning, Dictionary<string, TimeHistorySeries> extraRecalculationData, out double duration)
        {
            duration = 0;
            displayAccuracyWarning = false;
            List<AcousticValue> values = new List<AcousticValue>();

            foreach (SeriesBase s in series)
            {
                if (s is TimeHistorySeries)
                {
                    TimeHistorySeries th = (TimeHistorySeries)s;

                    // Labels containing a comma are not recalculated and add no entry at all,
                    // whereas the single-marker summary adds null for them.
                    if (!th.Label.Contains(","))
                    {
                        float? singleValue = null;

                        List<float> enumerated = new List<float>();
                        List<float> durations = new List<float>();

                        // Need to make sure that if a marker is within another marker, but has a different end time, it is properly combined or excluded
                        // For example 01-59-59 - 02:05:07 combined with 02:00:00 - 02:05:10, also 12:00:00 - 12:05:05 etc
                        List<Marker> newMarkerList = new List<Marker>();

                        // Merging walks the markers in start order, skipping excluded ones when
                        // allowExclude is set. Example: 10:00–10:05, 10:03–10:08, 10:04–10:06 and
                        // 10:10–10:12 give 10:00–10:08 (the second extends the first and the third
                        // lies inside) and 10:10–10:12.
                        foreach (Marker mark in markers.OrderBy(x => x.Start))
                        {
                            if (!allowExclude || !mark.Exclude)
                            {
                                if (newMarkerList.Count == 0)
                                {
                                    newMarkerList.Add(new Marker(mark));
                                }
                                else
                                {
                                    Marker marker = newMarkerList.FirstOrDefault(x => x.Start <= mark.Start && x.End >= mark.End); // match within, do nothing e.g. add 01:59:59 - 02:05:07 with 02:00:00 - 02:05:10 already there
                                    if (marker == null)
                                    {
                                        // A marker that starts inside a kept period and ends at or
                                        // after that period's end extends it.
                                        marker = newMarkerList.FirstOrDefault(x => x.Start <= mark.Start && x.End >= mark.Start && x.End <= mark.End);
                                        if (marker != null)
                                        {
                                            // The list holds copies, so the caller's markers keep their ends.
                                            marker.End = mark.End; // if its 1 then 2, change end to 2 to fix, only changes by seconds not worried
                                        }
                                        else
                                        {
                                            newMarkerList.Add(new Marker(mark));
                                        }
                                    }
                                }
                            }
                        }

                        foreach (Marker m in newMarkerList)
                        {
                            // Each merged period is recalculated separately; overlapError is
                            // shared, so an overlap in one period sets it for the whole group.
                            singleValue = Graph.GetRecalculatedValue(((TimeHistorySeries)s), m.Start, m.End, emptyValue, ref overlapError);
                            if (singleValue != null)
                            {
                                enumerated.Add(singleValue.Value);
                                // The marker's Duration in seconds becomes the period's weight in
                                // the Leq combination and part of the returned duration.
                                durations.Add((float)m.Duration.TotalSeconds);
                            }
                        }

                        foreach (float f in durations)
                        {
                            duration += f;
                        }
                        // Single value means LAVG, TWA only
                        // will only be one marker as its not right to combine seperate TWAs
                        if (th.Label.StartsWith("TWA"))
                        {
                            if (enumerated.Count == 1)
                            {
                                singleValue = enumerated[0];
                            }
                            else
                            {
                                singleValue = float.NaN;
                            }
                        }

                        // Otherwise Leq series are combined by duration-weighted Leq, and max
                        // series by the largest period value.
                        else if (th.SupportedRecalculation == GraphRecalculationType.Leq)
                        {
                            // Pairs each period value with its duration in seconds for CombineLeq;
                            // with no periods the list is empty.
                            List<Tuple<float, float>> samples = new List<Tuple<float, float>>();
                            for (int i = 0; i < enumerated.Count; i++)
                            {
                                samples.Add(new Tuple<float, float>(enumerated[i], durations[i]));
                            }
                            singleValue = Converter.CombineLeq(samples, th.Integrator, float.NaN, float.NaN);
                        }
                        else if (th.SupportedRecalculation == GraphRecalculationType.MinMax)
                        {
                            // As in GetRecalculatedValue, the maximum starts at 0.
                            float max = 0;
                            foreach (float d in enumerated)
                            {
                                max = Math.Max(max, d);
                            }
                            singleValue = max;
                        }

                        if (singleValue != null)
                        {
                            values.Add(new AcousticValue(th.Label.Replace("dB", "").Trim(), Math.Round(singleValue.Value, 1), Language.dB));
                        }
                        else
                        {
                            values.Add(null);
                        }
                    }
                }
                else
                {
                    // Non time history series are handled only when their label is a TaktMax type;
                    // the group's span runs from the earliest start to the latest end of the
                    // markers kept.
                    if (CalcHelper.IsTaktMaxType(s.Label))
                    {
                        DateTime earliest = DateTime.MaxValue;
                        DateTime latest = DateTime.MinValue;
                        List<Marker> newMarkerList = new List<Marker>();

                        foreach (Marker mark in markers)
                        {
                            if (!allowExclude || !mark.Exclude)
                            {
                                newMarkerList.Add(mark);

                                if (mark.Start < earliest)
                                {
                                    earliest = mark.Start;
                                }
                                if (mark.End > latest)
                                {
                                    latest = mark.End;
                                }
                            }
                        }

                        TimeSpan tspan = latest.Subtract(earliest);
                        // A span longer than 30 days, or no markers left after exclusion, gives a
                        // null entry.
                        if (tspan.TotalDays > 30)
                        {
                            values.Add(null);
                        }
                        else if (newMarkerList.Count == 0)
                        {
                            values.Add(null);
                        }
                        else
                        {
                            try
                            {
                                // use calc class engine
                                Engine eng = new Engine(Squid.Core.CurrentCore);

                                Calculation cm = null;
                                string type = "";
                                // The Ln check comes first, so a label that is both an Ln and a
                                // TaktMax type is calculated as Ln.
                                if (CalcHelper.IsLnType(s.Label))
                                {
                                    float ln = CalcHelper.GetLnIndexAndType(s.Label, out type);
                                    cm = new Calculation();
                                    cm.CalcType = CalculationType.Ln;
                                    cm.DataType = type;
                                    cm.Ln = ln;
                                }
                                else if (CalcHelper.IsTaktMaxType(s.Label))
                                {
                                    int takt;
                                    type = CalcHelper.GetTaktMaxTypeAndTime(s.Label, out takt);
                                    cm = new Calculation();
                                    cm.CalcType = CalculationType.TaktMax;
                                    cm.DataType = type;
                                    cm.TaktMaxTime = takt;
                                }

                                // As in the single-marker summary, a series without the time
                                // history of its type adds nothing.
                                if (extraRecalculationData == null || !extraRecalculationData.ContainsKey(type))
                                {
                                    continue;
                                }

                                // The engine receives marker groups built by
                                // MarkerGroup.GetMarkerGroups from every marker passed in, along
                                // with the list of non-excluded markers, and runs one calculation
                                // from earliest to latest.
                                IList<Marker> newNewMarkerList = MarkerGroup.GetMarkerGroups(markers, true, true, true, false);
                                List<MarkerGroup> groups = new List<MarkerGroup>();
                                foreach (Marker m in newNewMarkerList)
                                {
                                    groups.Add(new MarkerGroup(m, null, TimeSpan.Zero, null));
                                }
                                eng.Calculate(earliest, earliest, latest, PeriodType.Single, TimeSpan.Zero, null, MarkerUsage.Custom, true, groups, new Calculation[] { cm }, extraRecalculationData[type], newMarkerList);
                                values.Add(new AcousticValue(s.Label.Replace("dB", "").Trim(), Math.Round((double)(eng.Results[0].GetValue(cm)), 1), Language.dB));

                                // Once any series raises the Ln accuracy warning, it stays raised
                                // for the rest of the loop.
                                if (!displayAccuracyWarning)
                                {
                                    displayAccuracyWarning = eng.Results[0].LnAccuracyWarning;
                                }
                            }
                            catch (InvalidOperationException)
                            {
                                values.Add(null);
                            }
                        }
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Builds text from the name, the description when it is not empty, and the start time,
        /// followed by the end time when the two differ.
        /// </summary>
        public string GetMarkerShortSummary(Marker mark)
        {
            StringBuilder summary = new StringBuilder();

            summary.AppendLine(mark.Name);
            if (mark.Description != null && mark.Description.Length > 0)
            {
                summary.AppendLine(mark.Description);
            }

            summary.Append(mark.Start);
            if (mark.End != mark.Start)
            {
                summary.Append(Language.ToTime);
                summary.Append(mark.End);
            }

            summary.AppendLine();

            return summary.ToString();
        }

        #endregion Private Methods

        #region Zoom Handling
        /// <summary>
        /// Moves the view to a new window. With space set, the window grows by 10% of the current
        /// view width on each side. It is then clamped to the data span, and a window that is
        /// empty, reversed or outside the data is ignored. At a data edge, clamping shrinks the
        /// window instead of sliding it.
        /// </summary>
        public void Shift(DateTime start, DateTime end, bool space)
        {
            if (space)
            {
                double spareSpace = this.ViewWidth * 0.1;
                start = start.AddSeconds(-spareSpace);
                end = end.AddSeconds(spareSpace);
            }
            if (start < this.DataStartTime)
            {
                start = this.DataStartTime;
            }
            if (end > this.DataEndTime)
            {
                end = this.DataEndTime;
            }

            if (start > this.DataEndTime || end < this.DataStartTime || end <= start)
            {
                return;
            }

            // The old view is stored for ShiftPrevious only when the shift succeeds.
            this.previousStartTime = this.ViewStartTime;
            this.previousEndTime = this.ViewEndTime;

            this.ViewStartTime = start;
            this.ViewEndTime = end;
        }

        /// <summary>
        /// Shift stores the current view before moving, so two calls in a row toggle back to the
        /// view they started from.
        /// </summary>
        public void ShiftPrevious()
        {
            this.Shift(this.previousStartTime, this.previousEndTime, false);
        }

        /// <summary>
        /// Re-centres the view on a time inside the data and keeps its width, except near the data
        /// edges, where Shift's clamping cuts off the side that would run past the data.
        /// </summary>
        public void Centre(DateTime time)
        {
            if (time < this.DataStartTime || time > this.DataEndTime)
            {
                return;
            }

            DateTime start = time.AddSeconds(-(this.ViewWidth / 2.0));
            // The % 2 term is the remainder of the width divided by 2 seconds, so a 61 s view gets
            // 30.5 s before the time and 31.5 s after it.
            DateTime end = time.AddSeconds((this.ViewWidth / 2.0) + this.ViewWidth % 2);

            this.Shift(start, end, false);
        }

        /// <summary>
        /// Centring happens first, so the zoom then shrinks or grows the view around the new
        /// centre.
        /// </summary>
        public void ZoomAndCentre(double zoom, DateTime time)
        {
            this.Centre(time);
            this.Zoom = zoom;
        }

        /// <summary>
        /// Zooms to a view of DataLength / zoom seconds while keeping the given time at the same
        /// fraction of the view. Example: with 3600 s of data fully shown, zoom 2 at 900 s gives a
        /// new length of 1800 s. The time sits at 25% of the view, so the new view is 450 to 2250
        /// s, where 900 s is again 25% in.
        /// </summary>
        public void ZoomPoint(double zoom, DateTime time)
        {
            if (zoom < 1)
                zoom = 1;
            double dataTotalLength = this.DataEndTime.Subtract(this.DataStartTime).TotalSeconds;
            double newViewLength = dataTotalLength / zoom;
            double difference = this.ViewWidth - newViewLength;

            double before = time.Subtract(this.ViewStartTime).TotalSeconds;
            double after = this.ViewEndTime.Subtract(time).TotalSeconds;

            // A time outside the current view is treated as its middle, so the zoom keeps the view
            // centre.
            if (before <= 0 || after <= 0)
            {
                before = 1;
                after = 1;
            }

            double currentStart = this.ViewStartTime.Subtract(this.DataStartTime).TotalSeconds;
            double currentEnd = this.ViewEndTime.Subtract(this.DataStartTime).TotalSeconds;
            DateTime newStart = new DateTime();
            DateTime newEnd = new DateTime();

            double secondsToStart = currentStart + difference * (before / (before + after));
            try
            {
                // A start at or before the data start stays at default(DateTime) here and is set
                // by the clamping below.
                if (secondsToStart > 0)
                {
                    newStart = this.DataStartTime.AddSeconds(secondsToStart);
                }

                secondsToStart = currentEnd - difference * (after / (before + after));
                if (secondsToStart > 0)
                {
                    newEnd = this.DataStartTime.AddSeconds(secondsToStart);
                }

                // A new length longer than the data shows the whole data; otherwise a window
                // spilling past either end is slid back inside at full length.
                if (this.DataStartTime.AddSeconds(newViewLength) > this.DataEndTime)
                {
                    newStart = this.DataStartTime;
                    newEnd = this.DataEndTime;
                }
                else
                {
                    if (newEnd > this.DataEndTime)
                    {
                        newStart = this.DataEndTime.AddSeconds(-newViewLength);
                        newEnd = this.DataEndTime;
                    }
                    else if (newStart < this.DataStartTime)
                    {
                        newStart = this.DataStartTime;
                        newEnd = this.DataStartTime.AddSeconds(newViewLength);
                    }
                }
            }
            catch (ArgumentOutOfRangeException e)
            {
                // On an ArgumentOutOfRangeException from the date arithmetic the error is logged
                // and the view is left unchanged.
                ErrorLogger.Exception(e, "Zooming before loaded");
                return;
            }

            this.Shift(newStart, newEnd, false);
        }

        /// <summary>
        /// Gets or sets the pan control (i.e. scroll) - set to seconds from start time
        /// </summary>
        public double Pan
        {
            // Seconds from the data start to the view start.
            get
            {
                return this.ViewStartTime.Subtract(this.DataStartTime).TotalSeconds;
            }

            set
            {
                // Negative values are ignored, and a value that would push the view past the data
                // end places the view against the end at its current width.
                if (value < 0)
                {
                    return;
                }

                DateTime start = this.DataStartTime.AddSeconds(value);
                DateTime end = start.AddSeconds(this.ViewWidth);

                if (end > this.DataEndTime)
                {
                    start = this.DataEndTime.AddSeconds(-this.ViewWidth);
                    end = this.DataEndTime;
                }

                this.Shift(start, end, false);
            }
        }

        /// <summary>
        /// Gets or sets the zoom control (a multiplier) - A multiplier of 1 makes the graph fit to the screen width, higher values zoom in.
        /// </summary>
        public double Zoom
        {
            get
            {
                // Ratio of data length to view width: 1 when all the data is shown, 4 when a
                // quarter of it is.
                try
                {
                    return this.DataLength / this.ViewWidth;
                }
                catch (OverflowException)
                {
                    return 1;
                }
                catch (ArithmeticException)
                {
                    return 1;
                }
            }

            set
            {
                // Values below 1 are raised to 1, which shows the whole data span.
                if (value < 1)
                {
                    value = 1;
                }

                this.previousStartTime = this.ViewStartTime;
                this.previousEndTime = this.ViewEndTime;

                try
                {
                    // Zooms around the current view centre, then slides the view back at the data
                    // edges. Example: 3600 s of data viewed at 1000–2800 s with zoom 4 gives a
                    // length of 900 s. Half of the 900 s difference is added to the start, so the
                    // view becomes 1450–2350 s with the same centre, 1900 s.
                    double newViewLength = this.DataLength / value;
                    double difference = this.ViewWidth - newViewLength;

                    // When the length would not change it is made one second longer, so the call
                    // still produces a different window.
                    if (difference == 0)
                    {
                        newViewLength++;
                    }

                    DateTime start, end;

                    if (this.DataStartTime.AddSeconds(newViewLength) > this.DataEndTime)
                    {
                        start = this.DataStartTime;
                        end = this.DataEndTime;
                    }
                    else
                    {
                        if (this.ViewStartTime.AddSeconds(newViewLength) > this.DataEndTime)
                        {
                            start = this.DataEndTime.AddSeconds(-newViewLength);
                            end = this.DataEndTime;
                        }
                        else if (this.ViewStartTime.AddSeconds(difference / 2) < this.DataStartTime)
                        {
                            start = this.DataStartTime;
                            end = this.DataStartTime.AddSeconds(newViewLength);
                        }
                        else if (this.ViewStartTime.AddSeconds((difference / 2) + newViewLength) > this.DataEndTime)
                        {
                            start = this.DataEndTime.AddSeconds(-newViewLength);
                            end = this.DataEndTime;
                        }
                        else
                        {
                            start = this.ViewStartTime.AddSeconds(difference / 2);
                            end = start.AddSeconds(newViewLength);
                        }
                    }

                    // A window without length is widened to one second, since Shift rejects
                    // windows whose end is not after their start.
                    if (end <= start)
                    {
                        end = start.AddSeconds(1);
                    }

                    this.Shift(start, end, false);
                }
                catch (OverflowException) { }
            }
        }

        /// <summary>
        /// Gets the maximum zoom level, i.e. where 1 pixel = 1 second
        /// </summary>
        public double MaxZoom { get { return this.DataLength / 1.0f; } }
        #endregion

        #region Resource Management
        /// <summary>
        /// Disposes every cached pen and brush and the shared ones created in the constructor.
        /// </summary>
        public void Dispose()
        {
            foreach (Pen p in valuePens.Values)
            {
                p.Dispose();
            }
            foreach (Brush b in labelBrushes.Values)
            {
                b.Dispose();
            }
            foreach (Brush b in markerBrushes.Values)
            {
                b.Dispose();
            }
            foreach(Pen p in annotationPens.Values)
            {
                p.Dispose();
            }

            axisPen.Dispose();
            labelBrush.Dispose();
            gridBrush.Dispose();
            gridPen.Dispose();
            markerBrush.Dispose();
            markerTopPen.Dispose();
            annotationBrush.Dispose();
            annotationPen.Dispose();
        }

        /// <summary>
        /// Converts a drawn bitmap for WPF. GetHbitmap creates a GDI handle,
        /// CreateBitmapSourceFromHBitmap copies it into a BitmapSource, Freeze makes that source
        /// usable from other threads, and DeleteObject then frees the handle. The GDI+ bitmap
        /// itself is disposed by the using block.
        /// </summary>
        public BitmapSource DrawBitmapSource()
        {
            using (Bitmap surface = this.DrawBitmap())
            {
                IntPtr hBitmap = surface.GetHbitmap();
                BitmapSource source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                DeleteObject(hBitmap);
                return source;
            }
        }

        /// <summary>
        /// Overloads without a format write PNG.
        /// </summary>
        public MemoryStream DrawTo()
        {
            return this.DrawTo(ImageFormat.Png);
        }

        /// <summary>
        /// The returned stream holds the encoded image, is positioned at its end after Save and
        /// belongs to the caller; the Stream and file overloads use WriteTo, which writes the whole
        /// buffer regardless of position.
        /// </summary>
        public MemoryStream DrawTo(ImageFormat format)
        {
            using (Image surface = this.DrawBitmap())
            {
                MemoryStream image = new MemoryStream();
                surface.Save(image, format);
                return image;
            }
        }

        public void DrawTo(Stream output)
        {
            this.DrawTo(output, ImageFormat.Png);
        }

        /// <summary>
        /// Encodes into memory first and then copies the whole buffer to output, which is neither
        /// closed nor rewound.
        /// </summary>
        public void DrawTo(Stream output, ImageFormat format)
        {
            using (MemoryStream image = this.DrawTo(format))
            {
                image.WriteTo(output);
            }
        }

        public void DrawTo(string fileName)
        {
            this.DrawTo(fileName, ImageFormat.Png);
        }

        /// <summary>
        /// File.Create overwrites an existing file of the same name.
        /// </summary>
        public void DrawTo(string fileName, ImageFormat format)
        {
            using (MemoryStream image = this.DrawTo(format))
            {
                using (FileStream output = File.Create(fileName))
                {
                    image.WriteTo(output);
                }
            }
        }

        /// <summary>
        /// Exports at the current size, without a title, with every marker kind shown.
        /// </summary>
        public void Export(string fileName)
        {
            this.Export(fileName, 0, 0, null, true, true, true, true, true);
        }

        /// <summary>
        /// Applies the export settings for one draw and then restores the earlier values: the
        /// title, marker kind flags, legend on, marker tops off and an optional size. The size is
        /// applied only when both width and height are positive.
        /// </summary>
        public void Export(string fileName, int width, int height, string title, bool events, bool flights, bool triggers, bool audio, bool markers)
        {
            // The export switches marker tops off and restores them, the other flags and the
            // size afterwards.
            bool su0 = this.ShowMarkerTops;
            this.ShowMarkerTops = false;
            bool su1 = this.ShowEventMarkers;
            bool su2 = this.ShowFlightMarkers;
            bool su3 = this.ShowTriggerMarkers;
            bool su4 = this.ShowAudioMarkers;
            bool su5 = this.ShowUserMarkers;
            bool su6 = this.ShowLegend;
            int height2 = Height;
            int width2 = Width;
            this.ExportTitle = title;
            this.ShowEventMarkers = events;
            this.ShowFlightMarkers = flights;
            this.ShowTriggerMarkers = triggers;
            this.ShowAudioMarkers = audio;
            this.ShowUserMarkers = markers;
            this.ShowLegend = true;
            ImageFormat format = ImageFormat.Png;
            // The format comes from the file extension, compared case-sensitively; anything
            // unmatched, upper-case extensions included, is saved as PNG.
            if (fileName.EndsWith(".jpg") || fileName.EndsWith(".jpeg"))
            {
                format = ImageFormat.Jpeg;
            }
            else if (fileName.EndsWith(".bmp"))
            {
                format = ImageFormat.Bmp;
            }
            else if (fileName.EndsWith(".tif") || fileName.EndsWith(".tiff"))
            {
                format = ImageFormat.Tiff;
            }
            else if (fileName.EndsWith(".gif"))
            {
                format = ImageFormat.Gif;
            }
            if (width > 0 && height > 0)
            {
                Height = height;
                Width = width;
            }
            this.DrawTo(fileName, format);
            this.ShowMarkerTops = su0;
            this.ShowEventMarkers = su1;
            this.ShowFlightMarkers = su2;
            this.ShowTriggerMarkers = su3;
            this.ShowAudioMarkers = su4;
            this.ShowUserMarkers = su5;
            this.ShowLegend = su6;
            this.ExportTitle = null;
            Width = width2;
            Height = height2;
        }

        /// <summary>
        /// Returns the next zoom on a logarithmic ladder from 1 to maxZoom in numSteps steps, where
        /// level k is maxZoom^(k/numSteps). A positive delta picks the first level more than 1%
        /// above the current zoom, otherwise the highest level more than 1% below it, both compared
        /// after rounding to two decimals. If no level qualifies, the zoom stays the same.
        /// </summary>
        public static double GetNewZoomLevel(double currentZoom, double maxZoom, double totalDuration, int delta)
        {
            double result = currentZoom;
            // default number of zoom steps for up to 1 day of data
            int numSteps = 30;
            if (totalDuration > 86400)
            {                
                // Longer data gets more steps: 10 days (864000 s) gives 30 × (1 + log10 10) = 60
                // steps.
                numSteps = (int)(30 * (1 + Math.Log10(totalDuration/86400)));                
            }            
            if (delta > 0)
            {
                for (int k = 0; k < numSteps; k++)
                {
                    // With maxZoom 3600 and 30 steps each level is about 1.31 times the previous
                    // one, so zooming in from 1 goes to about 1.31.
                    double testLevel = 1 * Math.Pow(10, (double)k / numSteps * (Math.Log10(maxZoom) - Math.Log10(1)));
                    if (Math.Round(testLevel, 2) / Math.Round(currentZoom, 2) > 1.01)
                    {
                        result = testLevel;
                        break;
                    }
                }
            }
            else
            {
                for (int k = numSteps; k >= 0; k--)
                {
                    double testLevel = 1 * Math.Pow(10, (double)k / numSteps * (Math.Log10(maxZoom) - Math.Log10(1)));
                    if (Math.Round(currentZoom, 2) / Math.Round(testLevel, 2) > 1.01)
                    {
                        result = testLevel;
                        break;
                    }
                }
            }
            return result;
        }
        #endregion

        #region Level, Annotation drawing
        /// <summary>
        /// Pens are cached per series object, so a series whose colour, thickness or style changes
        /// keeps the pen made on first use until Dispose.
        /// </summary>
        private Pen GetSeriesPen(SeriesBase series)
        {
            if (!this.valuePens.ContainsKey(series))
            {
                Pen p = new Pen(series.Colour, series.LineThickness);
                p.StartCap = LineCap.Square;
                p.EndCap = LineCap.Square;
                if (series.LineStyle == GraphLineStyle.DashLine)
                {
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    p.DashPattern = new float[] { 3, 3 };
                    p.DashCap = DashCap.Flat;
                }

                this.valuePens.Add(series, p);
            }
            return this.valuePens[series];
        }

        /// <summary>
        /// Brushes are likewise made once per series and serve dot series and legend labels.
        /// </summary>
        private Brush GetSeriesBrush(SeriesBase series)
        {
            if (!this.labelBrushes.ContainsKey(series))
            {
                this.labelBrushes.Add(series, new SolidBrush(series.Colour));
            }
            return this.labelBrushes[series];
        }

        /// <summary>
        /// Marker and annotation colours are cached by value, so markers sharing a colour share one
        /// brush.
        /// </summary>
        private Brush GetMarkerBrush(Color colour)
        {
            if (!this.markerBrushes.ContainsKey(colour))
            {
                this.markerBrushes.Add(colour, new SolidBrush(colour));
            }
            return this.markerBrushes[colour];
        }

        private Pen GetAnnotationPen(Color colour)
        {
            if (!this.annotationPens.ContainsKey(colour))
            {
                // Annotation lines always use the overall default width of 2 px.
                Pen p = new Pen(colour, DEFAULT_LINE_WIDTH_OVERALL);
                p.StartCap = LineCap.Square;
                p.EndCap = LineCap.Square;

                this.annotationPens.Add(colour, p);
            }
            return this.annotationPens[colour];
        }


        /// <summary>
        /// Increases for every colour taken and is not reset by Clear, so after a clear colours
        /// continue where they left off.
        /// </summary>
        private int nextPalletteIndex = 0;

        public Color GetNextPalletteColour()
        {
            // Colours repeat after the 12 palette entries: the 13th series gets DarkBlue again.
            return PALLETTE[nextPalletteIndex++ % PALLETTE.Length];
        }


        private static readonly Color[] PALLETTE = new Color[]
        {
            Color.DarkBlue,
            Color.DarkGreen,
            Color.DarkRed,
            Color.DarkOrange,
            Color.DarkCyan,
            Color.DarkOliveGreen,
            Color.DarkSlateBlue,
            Color.Red,
            Color.Green,
            Color.Blue,
            Color.Yellow,
            Color.Brown
        };

        /// <summary>
        /// The view that Shift and the Zoom setter store before a change, which ShiftPrevious
        /// restores.
        /// </summary>
        private DateTime previousStartTime;
        private DateTime previousEndTime;
        private Dictionary<SeriesBase, Pen> valuePens;
        private Dictionary<SeriesBase, Brush> labelBrushes;
        private Dictionary<Color, Brush> markerBrushes;
        private Dictionary<Color, Pen> annotationPens;
        private Pen axisPen;
        private Brush labelBrush;
        private Pen gridPen;
        private Brush gridBrush;
        private Pen markerTopPen;
        private Brush markerBrush;
        private Pen annotationPen;
        private Brush annotationBrush;
        /// <summary>
        /// End point of the last block drawn for the current series, in bitmap pixels; 0 marks no
        /// previous block, which the link checks test with &gt; 0.
        /// </summary>
        private float prevBlockLastX;
        private float prevBlockLastY;
        #endregion Level, Annotation drawing

        #region Utility Methods

        /// <summary>
        /// Inverse of TimeToPosition: the pixel offset times seconds per pixel, added to refTime.
        /// </summary>
        public DateTime PositionToTime(DateTime refTime, int position)
        {
            return LanleLia.Extra.Converter.AddSecondsAccurately(refTime, (double)position * this.SamplesPerPixel);
        }
        /// <summary>
        /// Truncates toward zero: with a 3600 s view on 355 px (about 10.14 s per pixel), a time 60
        /// s after refTime maps to 5 and one 5 s before it maps to 0.
        /// </summary>
        public int TimeToPosition(DateTime refTime, DateTime time)
        {
            return (int)(time.Subtract(refTime).TotalSeconds / this.SamplesPerPixel);
        }
        public static DateTime IndexToTime(DateTime refTime,  int index, double sampleRate)
        {
            return LanleLia.Extra.Converter.AddSecondsAccurately(refTime, (double)index / sampleRate);
        }
        /// <summary>
        /// Sample index of a time at a given rate, truncated toward zero: 2.59 s at 10 Hz is index
        /// 25, and times before refTime give negative indices.
        /// </summary>
        public static int TimeToIndex(DateTime refTime, DateTime time, double sampleRate)
        {
            return (int)((time.Subtract(refTime)).TotalSeconds * sampleRate);
        }

        /// <summary>
        /// Samples of the given rate that share one pixel over the current view; at rate 1 this is
        /// seconds per pixel.
        /// </summary>
        private double GetSamplesPerPixel(double sampleRate)
        {
            double totalSeconds = this.ViewEndTime.Subtract(this.ViewStartTime).TotalSeconds;
            double viewDataSize = totalSeconds * sampleRate;
            return viewDataSize / this.GraphAreaWidth;
        }

        /// <summary>
        /// Reciprocal of GetSamplesPerPixel; a zero-length view makes it positive infinity, which
        /// DrawBitmap checks for.
        /// </summary>
        private double GetPixelsPerSample(double sampleRate)
        {
            double totalSeconds = this.ViewEndTime.Subtract(this.ViewStartTime).TotalSeconds;
            double viewDataSize = totalSeconds * sampleRate;
            return this.GraphAreaWidth / viewDataSize;
        }

        /// <summary>
        /// Turns an axis value, seconds for the X axis or a level for the Y axis, into label text.
        /// </summary>
        delegate string AxisValue(double val);
        #endregion
    }
}
