/*
 * Renders a timeline of audio snippets and coloured markers into a GDI+ bitmap, and keeps a
 * zoomable, pannable view window over the time range the snippets cover. SetSnippets copies the
 * list and derives the data start and end from it. When thumbnails are on, it also reads each
 * downloaded snippet's audio through the AudioManager and stores a coarse amplitude envelope on
 * the snippet. The navigation members route through Shift, which rejects windows outside the data
 * and remembers the previous window. DrawBitmap maps times to pixels through the current view, and
 * the export and hit-test methods reuse that same mapping.
 */
using LanleLia.Audio;
using LanleLia.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Drawing2D = System.Drawing.Drawing2D;

namespace LanleLia.GUI {
	public class SnippetGraph : IDisposable {

		/// <summary>
		/// Frees a GDI handle; DrawBitmapSource needs it because the HBITMAP made by GetHbitmap is
		/// not reclaimed by the garbage collector.
		/// </summary>
		[DllImport("gdi32.dll")]
		public static extern bool DeleteObject(IntPtr hObject);

		#region Private Constants
		/// <summary>
		/// Used in three roles: the stride passed to ReadIntsQuick, the divisor of the sample rate
		/// giving the thumbnail group size, and the full-scale level in DrawBitmap. The scale
		/// factor maps a full-scale sample to 100, so a value of 100 reaches the plot edge.
		/// </summary>
		private const int SKIP = 100;

		private const int TOP_OFFSET = 0;
		private const int BOTTOM_OFFSET = 0;
		/// <summary>
		/// With the default width of 400, the plot spans x 5 to 395.
		/// </summary>
		private const int LEFT_OFFSET = 5;
		private const int RIGHT_OFFSET = 5;

		private const int MARKER_TOPAREA_HEIGHT = 10;


		/// <summary>
		/// A rate of 1 turns "samples per pixel" into seconds per pixel and makes MaxZoom the data
		/// length in seconds.
		/// </summary>
		public const float REFERENCE_SAMPLE_RATE = 1.0f;
		#endregion

		#region Private Member Variables
		/// <summary>
		/// The window that was current before the last accepted Shift, restored by ShiftPrevious.
		/// </summary>
		private DateTime previousStartTime;
		private DateTime previousEndTime;

		private Pen axisPen;
		private Pen valuePen;
		private Brush valueBrush;
		private Pen fakeValuePen;
		private Brush fakeValueBrush;

		/// <summary>
		/// One brush per marker colour, created on first use and disposed in Dispose.
		/// </summary>
		private Dictionary<Color, Brush> markerBrushes;
		private Brush markerBrush;
		private Pen markerTopPen;
		#endregion

		#region Public Properties - Public Methods
		public int Width { get; set; }
		public int Height { get; set; }
		public List<AudioSnippet> Snippets { get; private set; }
		public List<Marker> Markers { get; set; }

		public DateTime DataStartTime { get; private set; }
		public DateTime DataEndTime { get; private set; }

		public DateTime ViewStartTime { get; private set; }
		public DateTime ViewEndTime { get; private set; }

		public bool UseThumbnails { get; set; }
		public bool ShowMarkerTops { get; set; }
		public bool ShowEventMarkers { get; set; }
		public bool ShowUserMarkers { get; set; }
		public bool ShowFlightMarkers { get; set; }
		public bool ShowTriggerMarkers { get; set; }

		public double ViewWidth {
			get { return ViewEndTime.Subtract(ViewStartTime).TotalSeconds; }
		}

		public double DataLength {
			get { return DataEndTime.Subtract(DataStartTime).TotalSeconds; }
		}

		/// <summary>
		/// Example: a 100 s view at Width 400 gives GraphAreaWidth 390, so about 0.256 s per pixel.
		/// </summary>
		public double SamplesPerPixel {
			get {
				return GetSamplesPerPixel(REFERENCE_SAMPLE_RATE);
			}
		}

		public int DrawAreaLeft {
			get { return LEFT_OFFSET; }
		}
		public int DrawAreaTop {
			get { return TOP_OFFSET; }
		}
		public int DrawAreaWidth {
			get { return this.Width - LEFT_OFFSET - RIGHT_OFFSET; }
		}
		public int DrawAreaHeight {
			get { return this.Height; }
		}
		public int DrawAreaRight {
			get { return this.DrawAreaLeft + this.DrawAreaWidth; }
		}
		public int DrawAreaBottom {
			get { return this.DrawAreaTop + this.DrawAreaHeight; }
		}

		/// <summary>
		/// The strip for marker tops is taken from the top of the draw area. With Height 300 and
		/// tops shown, the graph area starts at y 10 and is 290 high.
		/// </summary>
		public int MarkerTopHeight {
			get {
				if(ShowMarkerTops) {
					return SnippetGraph.MARKER_TOPAREA_HEIGHT;
				} else {
					return 0;
				}
			}
		}

		public int GraphAreaLeft {
			get { return this.DrawAreaLeft; }
		}
		public int GraphAreaTop {
			get { return this.DrawAreaTop + this.MarkerTopHeight; }
		}
		public int GraphAreaWidth {
			get { return this.DrawAreaWidth; }
		}
		public int GraphAreaHeight {
			get { return this.DrawAreaHeight - this.MarkerTopHeight; }
		}
		public int GraphAreaRight {
			get { return this.GraphAreaLeft + this.GraphAreaWidth; }
		}
		public int GraphAreaBottom {
			get { return this.GraphAreaTop + this.GraphAreaHeight; }
		}

		/// <summary>
		/// Clear leaves all four times at default(DateTime), which DrawBitmap reads as an unset
		/// view.
		/// </summary>
		public SnippetGraph() {
			this.Snippets = new List<AudioSnippet>();
			this.Markers = new List<Marker>();

			this.axisPen = new Pen(Color.Green);
			this.valuePen = new Pen(Color.Black, 2f);
			this.valueBrush = new Drawing2D.HatchBrush(Drawing2D.HatchStyle.Wave, Color.FromArgb(9, 99, 18), Color.LightGreen);
			this.fakeValuePen = new Pen(Color.DarkBlue, 2f);
			this.fakeValueBrush = new SolidBrush(Color.LightBlue);

			this.markerBrushes = new Dictionary<Color, Brush>();
			this.markerBrush = new SolidBrush(Color.FromArgb(80, Color.SlateGray));
			this.markerTopPen = new Pen(Color.DarkSlateGray, 2f);
			this.markerTopPen.LineJoin = Drawing2D.LineJoin.Round;

			this.Width = 400;
			this.Height = 300;

			this.UseThumbnails = true;
			this.ShowMarkerTops = false;
			this.ShowEventMarkers = false;
			this.ShowUserMarkers = true;
			this.ShowFlightMarkers = false;
			this.ShowTriggerMarkers = true;

			this.Clear();
		}

		public SnippetGraph(int width, int height) : this() {
			this.Width = width;
			this.Height = height;
		}

		/// <summary>
		/// Markers are kept. default(DateTime) equals DateTime.MinValue, so the next DrawBitmap
		/// adopts the data range.
		/// </summary>
		public void Clear() {
			this.Snippets.Clear();

			this.DataStartTime = new DateTime();
			this.DataEndTime = new DateTime();

			this.ViewStartTime = new DateTime();
			this.ViewEndTime = new DateTime();

			this.previousStartTime = this.ViewStartTime;
			this.previousEndTime = this.ViewEndTime;
		}

		/// <summary>
		/// Returns true only when at least one thumbnail was newly computed. Passing the list
		/// already held returns false and does nothing; passing null leaves Snippets empty and
		/// returns false.
		/// </summary>
		public bool SetSnippets(IList<AudioSnippet> value, AudioManager manager) {
			// Reference comparison only: a different list with the same items is processed again.
			if(this.Snippets == value) {
				return false;
			} else if(value == null) {
				this.Snippets = new List<AudioSnippet>();
				return false;
			}

			// Copied so later edits to the caller's list don't change the graph. The data range is
			// recomputed next, but the view is left as it was.
			this.Snippets = new List<AudioSnippet>(value);

			bool areasChanged = false;
			this.CalculateStartEndTimes();
			if(this.UseThumbnails) {
				// An IOException or DivideByZeroException abandons the remaining snippets without
				// reaching manager.Close. The result still reports thumbnails computed before it.
				try {
					manager.Open();
					foreach(AudioSnippet snippet in this.Snippets) {
						// Snippets flagged NotDownloaded, or not found by the manager, keep
						// whatever ThumbnailValues they already had.
						if(!snippet.NotDownloaded && manager.Exists(snippet)) {

							// An existing thumbnail is reused unless the snippet isn't cached or
							// its format is unknown.
							bool calculateApproximation = (!snippet.IsCached || snippet.BitsPerSample <= 0 || snippet.SampleRate <= 0);
							if(calculateApproximation) {
								int[] values;
								int windowWidth;
								int maxValue;
								double scaleFactor;

								int dimension;
								int[] thumbnailValues;

								// The stream is disposed before processing; only the format and
								// the values read are kept.
								using(WaveStream stream = manager.GetStream<WaveStream>(snippet, false)) {
									snippet.BitsPerSample = stream.BitsPerSample;
									snippet.SampleRate = stream.SampleRate;
									// The count is the total sample count: for 16-bit audio,
									// 1,000,000 bytes gives 500,000. windowWidth is SampleRate /
									// SKIP, e.g. 44100 gives 441. Below 100 Hz it becomes 0, and
									// the grouping step then divides by zero.
									values = stream.ReadIntsQuick((int)(stream.Length / (stream.BitsPerSample / 8)), SnippetGraph.SKIP);
									windowWidth = (int)(stream.SampleRate / SnippetGraph.SKIP);
								}

								// Fades the first and last windowWidth values with cosine
								// half-windows so the envelope tapers at both ends. Data shorter
								// than two windows is left alone so the fades can't overlap.
								if(values.Length > windowWidth * 2) {
									for(int i = 0; i < windowWidth; i++) {
										values[i] = (int)(values[i] * AudioTools.HalfWindow(HalfWindowType.FirstHalfCosine, (double)i, (double)windowWidth));
									}
									for(int i = values.Length - windowWidth; i < values.Length; i++) {
										values[i] = (int)(values[i] * AudioTools.HalfWindow(HalfWindowType.SecondHalfCosine, (double)(i - (values.Length - windowWidth)), (double)windowWidth));
									}
								}

								// maxValue is 33,554,431 for 32-bit and 65,535 otherwise. For
								// 65,535 the scaleFactor is about 0.3906, so a peak of 16,384
								// gives sqrt 128, i.e. 50.
								if(snippet.BitsPerSample == 32) {
									maxValue = (int)(Math.Pow(2, 26) / 2d) - 1;
								} else {
									maxValue = (int)(Math.Pow(2, 17) / 2d) - 1;
								}

								scaleFactor = 100d / Math.Sqrt(maxValue);

								dimension = windowWidth;
								// Each consecutive group of windowWidth values becomes one
								// thumbnail value.
								this.CalculateApproximation(values, dimension, scaleFactor, out thumbnailValues);
								snippet.ThumbnailValues = thumbnailValues;

								// With IsCached and the format set, later SetSnippets calls skip
								// this snippet.
								snippet.IsCached = true;
								areasChanged = true;
							}
						}
					}
					manager.Close();
				} catch(IOException) {
				} catch(DivideByZeroException) {
				}
			}
			return areasChanged;
		}
		public Bitmap DrawBitmap() {
			// An unset view falls back to the whole data range.
			if(this.ViewStartTime == DateTime.MinValue || this.ViewEndTime == DateTime.MinValue) {
				this.ViewStartTime = this.DataStartTime;
				this.ViewEndTime = this.DataEndTime;
			}

			// yScale gives half the graph height per 100 units: with a graph height of 300 it is
			// 1.5.
			float maxLevel = SKIP;

			float xScale = (float)this.GetPixelsPerSample(REFERENCE_SAMPLE_RATE);
			float yScale = (float)this.GraphAreaHeight / (maxLevel * 2.0f);


			Bitmap bmpTemp = new Bitmap(this.Width, this.Height);
			Graphics gfx = Graphics.FromImage(bmpTemp);

			// Bkg
			gfx.Clear(Color.White);
			gfx.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
			gfx.FillRectangle(Brushes.White, this.GraphAreaLeft, this.GraphAreaTop, this.GraphAreaWidth, this.GraphAreaHeight);

			// A zero-width view returns the blank bitmap before any time-to-pixel mapping.
			// SamplesPerPixel would be 0, and Convert.ToInt32 throws on an infinite or NaN
			// quotient.
			if(this.ViewStartTime == this.ViewEndTime) {
				gfx.Dispose();
				return bmpTemp;
			}

			// Markers
			this.DrawMarkers(gfx);

			// Waveform
			if(this.UseThumbnails) {
				for(int i = 0; i < this.Snippets.Count; i++) {
					// The overlap test is inclusive. A snippet starting before the view gets a
					// negative startPos and is drawn partly off the left edge.
					if(this.Snippets[i].EndTime >= this.ViewStartTime && this.Snippets[i].StartTime <= this.ViewEndTime) {
						int startPos = this.TimeToPosition(this.ViewStartTime, this.Snippets[i].StartTime);

						if(this.Snippets[i].ThumbnailValues != null) {
							this.DrawLineOrArea(this.Snippets[i].ThumbnailValues, SKIP, gfx, xScale, yScale, startPos, this.Snippets[i].NotDownloaded);
							// The outline spans first to last value: 61 values at 2 px per second
							// give 120 px.
							float thumbnailWidth = (this.Snippets[i].ThumbnailValues.Length - 1f) * xScale;
							gfx.DrawRoundedRectangle(Pens.DimGray, startPos + this.GraphAreaLeft, this.GraphAreaTop, thumbnailWidth, this.GraphAreaHeight - 1, 5);
						}
					}
				}
			} else {
				for(int i = 0; i < this.Snippets.Count; i++) {
					if(this.Snippets[i].EndTime >= this.ViewStartTime && this.Snippets[i].StartTime <= this.ViewEndTime) {
						int startPos = TimeToPosition(this.ViewStartTime, this.Snippets[i].StartTime);

						Pen pen = this.valuePen;
						Brush brush = this.valueBrush;
						if(this.Snippets[i].NotDownloaded) {
							pen = this.fakeValuePen;
							brush = this.fakeValueBrush;
						}

						// The block is as wide as the duration in pixels. It is moved to x 1 if it
						// starts left of the plot, trimmed at the right edge, never narrower than
						// 1 px, and inset 4 px top and bottom.
						float width = (float)(this.Snippets[i].Duration.TotalSeconds) * xScale;

						float xPos = (float)(startPos);
						if(xPos <= 0f) {
							xPos = 1f;
						}
						if(xPos + width >= this.GraphAreaWidth) {
							width = this.GraphAreaWidth - xPos - 1f;
						}
						if(width < 1f) {
							width = 1f;
						}

						gfx.FillRectangle(brush, this.GraphAreaLeft + xPos, this.GraphAreaTop + 4, width, this.GraphAreaHeight - 1 - 8);
						gfx.DrawRectangle(pen, this.GraphAreaLeft + xPos, this.GraphAreaTop + 4, width, this.GraphAreaHeight - 1 - 8);
					}
				}
			}

			gfx.Dispose();
			return bmpTemp;
		}

		private void DrawMarkers(Graphics gfx) {
			if(this.Markers != null && this.Markers.Count > 0) {
				foreach(Marker marker in this.Markers) {
					// These are bitmap x positions. With left 5 and right 395: a marker from -20
					// to 100 becomes 5 to 100; 300 to 450 becomes 300 to 395; -20 to 450 becomes 5
					// to 395; 400 to 450 is skipped.
					int startPos = this.TimeToPosition(this.ViewStartTime, marker.Start) + this.GraphAreaLeft;
					int endPos = this.TimeToPosition(this.ViewStartTime, marker.End) + this.GraphAreaLeft;
					if(startPos < this.GraphAreaLeft || endPos > this.GraphAreaRight) {
						if(startPos <= this.GraphAreaLeft && endPos >= this.GraphAreaLeft && endPos <= this.GraphAreaRight) {
							startPos = this.GraphAreaLeft;
						} else if(startPos >= this.GraphAreaLeft && startPos <= this.GraphAreaRight && endPos >= this.GraphAreaRight) {
							endPos = this.GraphAreaRight;
						} else if(startPos <= this.GraphAreaLeft && endPos >= this.GraphAreaRight) {
							startPos = this.GraphAreaLeft;
							endPos = this.GraphAreaRight;
						} else {
							continue;
						}
					}

					// Data and Other markers are always drawn; the other types each depend on
					// their Show flag.
					bool drawMarker =
						marker.MarkerType == Marker.Type.Data || marker.MarkerType == Marker.Type.Other ||
						(marker.MarkerType == Marker.Type.Event && this.ShowEventMarkers) ||
						(marker.MarkerType == Marker.Type.User && this.ShowUserMarkers) ||
						(marker.MarkerType == Marker.Type.Flight && this.ShowFlightMarkers) ||
						(marker.MarkerType == Marker.Type.Trigger && this.ShowTriggerMarkers);
					if(drawMarker) {
						// The +1 keeps a zero-length marker 1 px wide.
						Rectangle rect = new Rectangle(
							startPos, this.GraphAreaTop,
							endPos - startPos + 1, this.GraphAreaHeight);

						Brush brush;
						// A marker made without a colour (all four channels 0) uses the translucent
						// slate brush.
						if(marker.Colour == default(Colour)) {
							brush = this.markerBrush;
						} else {
							// Converted to Color and fetched from the per-colour brush cache.
							brush = this.GetMarkerBrush((Color)marker.Colour);
						}
						gfx.FillRectangle(brush, rect);

						// Tops are drawn only for User markers starting after the view start, so
						// the marker's left edge is visible. The pentagon spans the marker strip
						// and points down to rect.X at the graph top.
						if(this.ShowMarkerTops && marker.MarkerType == Marker.Type.User && marker.Start > this.ViewStartTime) {
							Point[] markerTop = new Point[5];
							markerTop[0] = new Point(rect.X - 3, this.DrawAreaTop);
							markerTop[1] = new Point(rect.X + 4, this.DrawAreaTop);
							markerTop[2] = new Point(rect.X + 4, this.DrawAreaTop + 6);
							markerTop[3] = new Point(rect.X, this.GraphAreaTop);
							markerTop[4] = new Point(rect.X - 3, this.DrawAreaTop + 6);

							gfx.DrawPolygon(this.markerTopPen, markerTop);
							// The white fill underneath keeps translucent brushes from showing the
							// outline through.
							gfx.FillPolygon(Brushes.White, markerTop);
							gfx.FillPolygon(brush, markerTop);
						}
					}
				}
			}
		}

		/// <summary>
		/// Each value d gives an upper point at (maxLevel−d)·yScale and a lower point at
		/// (maxLevel+d)·yScale, symmetric about the middle. Each point is pushed 2 px outward and
		/// then held at least 5 px inside the graph. With yScale 1.5, top 0 and d 50, the points
		/// are 73 and 227.
		/// </summary>
		private void DrawLineOrArea(int[] data, int maxLevel, Graphics gfx, float xScale, float yScale, int startPos, bool notDownloaded) {
			if(data.Length == 0) {
				return;
			}

			Pen pen = this.valuePen;
			Brush brush = this.valueBrush;
			if(notDownloaded) {
				pen = this.fakeValuePen;
				brush = this.fakeValueBrush;
			}

			PointF[] graphPoints = new PointF[data.Length];
			PointF[] fillPoints = new PointF[data.Length];
			try {
				for(int i = 0; i < data.Length; i++) {
					float x = startPos + (i * xScale) + this.GraphAreaLeft;
					float yMinus = (float)(maxLevel - data[i]) * yScale + this.GraphAreaTop - 2f;
					float yPlus = (float)(maxLevel + data[i]) * yScale + this.GraphAreaTop + 2f;
					if(yMinus < this.GraphAreaTop + 5) {
						yMinus = this.GraphAreaTop + 5;
					}
					if(yPlus > this.GraphAreaBottom - 5) {
						yPlus = this.GraphAreaBottom - 5;
					}
					graphPoints[i] = new PointF(x, yMinus);
					// Lower points are stored reversed, so the path runs left to right along the
					// top and back along the bottom, closing into one band.
					fillPoints[data.Length - 1 - i] = new PointF(x, yPlus);
				}
			} catch(OverflowException) {
			}

			Drawing2D.GraphicsPath path = new Drawing2D.GraphicsPath();
			// A curve needs two points, so a single value becomes a vertical line.
			if(graphPoints.Length == 1) {
				path.AddLine(graphPoints[0], fillPoints[0]);
			} else {
				path.AddCurve(graphPoints);
				path.AddCurve(fillPoints);
			}
			path.CloseFigure();

			gfx.FillPath(brush, path);
			gfx.DrawPath(pen, path);
		}

		/// <summary>
		/// Splits data into consecutive groups of samplesPerPixel; the last group may be shorter.
		/// Each group yields sqrt(largest magnitude) × scaleFactor, and the square root compresses
		/// loud peaks. A samplesPerPixel of 0 throws DivideByZeroException when sizing the list.
		/// </summary>
		private void CalculateApproximation(int[] data, int samplesPerPixel, double scaleFactor, out int[] resValue) {
			List<int> temp = new List<int>(data.Length / samplesPerPixel + 1);
			for(int i = 0; i < data.Length;) {
				int maxValue = Int32.MinValue;
				int minValue = Int32.MaxValue;
				for(int j = 0; j < samplesPerPixel && i < data.Length; i++, j++) {
					if(data[i] > maxValue) {
						maxValue = data[i];
					}
					if(data[i] < minValue) {
						minValue = data[i];
					}
				}
				int absMax = Math.Max(Math.Abs(maxValue), Math.Abs(minValue));
				temp.Add((int)(Math.Sqrt(absMax) * scaleFactor));
			}

            // Only the first value is damped, and only above 80: 100 becomes 75.
            if (temp.Count > 0 && temp[0] > 80)
            {
                temp[0] = (int)(temp[0] * 0.75f);
            }
			resValue = temp.ToArray();
		}

		#endregion

		#region Audio Fragment Methods
		/// <summary>
		/// Takes the earliest start and latest end over all snippets. An empty list leaves both at
		/// default, which the rest of the class treats as unset.
		/// </summary>
		private void CalculateStartEndTimes() {
			this.DataStartTime = this.DataEndTime = new DateTime();

			DateTime tempStart = DateTime.MaxValue;
			DateTime tempEnd = DateTime.MinValue;

			foreach(AudioSnippet fragment in this.Snippets) {
				if(fragment.StartTime < tempStart) {
					tempStart = fragment.StartTime;
				}
				if(fragment.EndTime > tempEnd) {
					tempEnd = fragment.EndTime;
				}
			}

			if(tempStart != DateTime.MaxValue && tempEnd != DateTime.MinValue) {
				this.DataStartTime = tempStart;
				this.DataEndTime = tempEnd;
			}
		}
		#endregion

		#region Navigation Methods
		/// <summary>
		/// Padding adds 10% of the current view width, not the requested one: a 50 s view adds 5 s
		/// on each side. Windows lying wholly outside the data, or with end ≤ start, are ignored.
		/// Partial overlap is accepted without clamping.
		/// </summary>
		public void Shift(DateTime start, DateTime end, bool space) {
			// space:
			if(space) {
				double secondsToAdd = this.ViewWidth * 0.1;
				start = start.AddSeconds(-secondsToAdd);
				end = end.AddSeconds(secondsToAdd);
			}

			if(start > this.DataEndTime || (end < this.DataStartTime) || (end <= start)) {
				return;
			}

			// Because ShiftPrevious also goes through here, repeated calls toggle between the last
			// two windows.
			this.previousStartTime = this.ViewStartTime;
			this.previousEndTime = this.ViewEndTime;

			this.ViewStartTime = start;
			this.ViewEndTime = end;
		}
		public void ShiftPrevious() {
			this.Shift(this.previousStartTime, this.previousEndTime, false);
		}
		public void Centre(DateTime time) {
			if(time < this.DataStartTime || time > this.DataEndTime) {
				return;
			}
			// Keeps the width centred on time, plus ViewWidth % 2 on the end. A 10 s view gives
			// t−5 to t+5; an 11 s view gives t−5.5 to t+6.5. A time outside the data is ignored.
			DateTime start = time.AddSeconds(-this.ViewWidth / 2d);
			DateTime end = time.AddSeconds(this.ViewWidth / 2d + (this.ViewWidth % 2d));
			this.Shift(start, end, false);
		}
		public void ZoomAndCentre(double zoom, DateTime time) {
			// Centring first at the old width means Zoom then shrinks about that new middle.
			this.Centre(time);
			this.Zoom = zoom;
		}
		/// <summary>
		/// Keeps time at the same fraction of the view. With a 0–100 s view, time 25 and nextWidth
		/// 50, widthDelta is 50. It is split 25:75, so the new view is 12.5–62.5 and 25 still sits
		/// at 25%.
		/// </summary>
		public void ZoomPoint(double zoom, DateTime time) {
			if(zoom < 1d) {
				zoom = 1d;
			}
			double nextWidth = this.DataEndTime.Subtract(this.DataStartTime).TotalSeconds / zoom;
			double widthDelta = this.ViewWidth - nextWidth;

			double left = time.Subtract(this.ViewStartTime).TotalSeconds;
			double right = this.ViewEndTime.Subtract(time).TotalSeconds;

			// Both weights set to 1 split the change evenly.
			if(left <= 0d || right <= 0d) {
				// Snap to the middle if we are too close to edge.
				left = 1d;
				right = 1d;
			}

			double viewStartDiff = this.ViewStartTime.Subtract(this.DataStartTime).TotalSeconds;
			double viewEndDiff = this.ViewEndTime.Subtract(this.DataStartTime).TotalSeconds;

			DateTime newStart = this.DataStartTime;
			DateTime newEnd = this.DataEndTime;
			// If AddSeconds throws, whatever was assigned so far is used; the starting values are
			// the full data range.
			try {
				newStart = this.DataStartTime.AddSeconds(viewStartDiff + widthDelta * (left / (left + right)));
				newEnd = this.DataStartTime.AddSeconds(viewEndDiff - widthDelta * (right / (left + right)));

				// Order matters. A width larger than the data, or a start past the data, shows
				// everything; otherwise an overrun end or an early start is aligned to that edge
				// at nextWidth.
				if(this.DataStartTime.AddSeconds(nextWidth) > this.DataEndTime) {
					newStart = this.DataStartTime;
					newEnd = this.DataEndTime;
				} else if(this.DataEndTime < newStart) {
					newStart = this.DataStartTime;
					newEnd = this.DataEndTime;
				} else if(newEnd > this.DataEndTime) {
					newStart = this.DataEndTime.AddSeconds(-nextWidth);
					newEnd = this.DataEndTime;
				} else if(newStart < this.DataStartTime) {
					newStart = this.DataStartTime;
					newEnd = this.DataStartTime.AddSeconds(nextWidth);
				}
			} catch(ArgumentOutOfRangeException) {
			}
			this.Shift(newStart, newEnd, false);
		}
		/// <summary>
		/// Pan is the offset in seconds from data start to view start. The setter keeps the view
		/// width and aligns to the data end on overrun: with data 0–100, width 30 and Pan = 80, the
		/// view becomes 70–100.
		/// </summary>
		public double Pan {
			get { return this.ViewStartTime.Subtract(this.DataStartTime).TotalSeconds; }
			set {
				if(value < 0d || this.DataStartTime == default(DateTime) || this.DataEndTime == default(DateTime)) {
					return;
				}

				DateTime start = this.DataStartTime.AddSeconds(value);
				DateTime end = start.AddSeconds(this.ViewWidth);
				if(end > this.DataEndTime) {
					start = this.DataEndTime.AddSeconds(-this.ViewWidth);
					end = this.DataEndTime;
				}

				this.Shift(start, end, false);
			}
		}
		/// <summary>
		/// Zoom is data length over view width: 100 s of data in a 25 s view gives 4.
		/// </summary>
		public double Zoom {
			get {
				try {
					return this.DataLength / this.ViewWidth;
				} catch(OverflowException) {
					return 1d;
				} catch(ArithmeticException) {
					return 1d;
				}
			}
			set {
				if(value < 1d) {
					value = 1d;
				}

				this.previousStartTime = this.ViewStartTime;
				this.previousEndTime = this.ViewEndTime;

				try {
					double nextWidth = this.DataLength / value;
					double widthDelta = this.ViewWidth - nextWidth;
					if(widthDelta == 0d) {
						nextWidth += 1d; // Compressed to maximum zoom range (about entire file). Allow zoom while in max zoom.
					}

					DateTime start, end;
					// Example: with data 0–100 and view 20–60, Zoom = 5 gives nextWidth 20 and
					// delta 20, so the view becomes 30–50 with the same centre. Zoom = 1 falls
					// into the first case and shows 0–100.
					if(this.DataStartTime.AddSeconds(nextWidth) > this.DataEndTime) {
						start = this.DataStartTime;
						end = this.DataEndTime;
					} else if(this.ViewStartTime.AddSeconds(nextWidth) > this.DataEndTime) {
						start = this.DataEndTime.AddSeconds(-nextWidth);
						end = this.DataEndTime;
					} else if(this.ViewStartTime.AddSeconds(widthDelta / 2d) < this.DataStartTime) {
						start = this.DataStartTime;
						end = this.DataStartTime.AddSeconds(nextWidth);
					} else if(this.ViewStartTime.AddSeconds((widthDelta / 2d) + nextWidth) > this.DataEndTime) {
						start = this.DataEndTime.AddSeconds(-nextWidth);
						end = this.DataEndTime;
					} else {
						start = this.ViewStartTime.AddSeconds(widthDelta / 2d);
						end = start.AddSeconds(nextWidth);
					}

					// A window of at least 1 s keeps Shift from rejecting it.
					if(end <= start) {
						end = start.AddSeconds(1d);
					}
					this.Shift(start, end, false);
				} catch(OverflowException) {
				}
			}
		}
		public double MaxZoom {
			get {
				return this.DataLength / SnippetGraph.REFERENCE_SAMPLE_RATE; //(full zoom shows 1 sample)
			}
		}

		/// <summary>
		/// Sets the bounds without checking their order or touching the view; the next SetSnippets
		/// overwrites them.
		/// </summary>
		public void DataTimeSet(DateTime s, DateTime e) {
			this.DataStartTime = s;
			this.DataEndTime = e;
		}
		#endregion

		#region IDisposable Members
		/// <summary>
		/// Bitmaps and streams returned by the draw methods belong to the caller and aren't
		/// disposed here.
		/// </summary>
		public void Dispose() {
			foreach(Brush brush in this.markerBrushes.Values) {
				brush.Dispose();
			}

			axisPen.Dispose();
			valuePen.Dispose();
			valueBrush.Dispose();
			fakeValuePen.Dispose();
			fakeValueBrush.Dispose();
			markerBrush.Dispose();
			markerTopPen.Dispose();
		}
		#endregion

		/// <summary>
		/// GetHbitmap makes a GDI copy, and CreateBitmapSourceFromHBitmap copies its pixels, so the
		/// handle can be deleted at once. Freeze makes the result read-only and usable from other
		/// threads.
		/// </summary>
		public System.Windows.Media.Imaging.BitmapSource DrawBitmapSource() {
			using(Bitmap bmpTemp = this.DrawBitmap()) {
				IntPtr hBitmap = bmpTemp.GetHbitmap();
				System.Windows.Media.Imaging.BitmapSource bmSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap,
					IntPtr.Zero,
					System.Windows.Int32Rect.Empty,
					System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

				bmSource.Freeze();
				DeleteObject(hBitmap);

				return bmSource;
			}
		}
		public MemoryStream DrawTo() {
			return this.DrawTo(System.Drawing.Imaging.ImageFormat.Png);
		}
		/// <summary>
		/// After Save the stream's position is at its end, and the caller owns it. The overloads
		/// below use WriteTo, which writes the whole buffer regardless of position.
		/// </summary>
		public MemoryStream DrawTo(System.Drawing.Imaging.ImageFormat format) {
			using(Image graph = this.DrawBitmap()) {
				MemoryStream result = new MemoryStream();
				graph.Save(result, format);
				return result;
			}
		}
		public void DrawTo(Stream output) {
			this.DrawTo(output, System.Drawing.Imaging.ImageFormat.Png);
		}
		public void DrawTo(Stream output, System.Drawing.Imaging.ImageFormat format) {
			using(MemoryStream png = this.DrawTo(format)) {
				png.WriteTo(output);
			}
		}
		public void DrawTo(string fileName) {
			this.DrawTo(fileName, System.Drawing.Imaging.ImageFormat.Png);
		}
		public void DrawTo(string fileName, System.Drawing.Imaging.ImageFormat format) {
			using(MemoryStream png = this.DrawTo(format)) {
				using(FileStream stream = File.Create(fileName)) {
					png.WriteTo(stream);
				}
			}
		}

		/// <summary>
		/// Works in three passes: first downloaded snippets under point.X, then not-downloaded
		/// ones, then the snippet whose padded span puts the point closest to an edge. Otherwise it
		/// returns -1. The incoming selection is only copied into previousSelected, and only when
		/// it isn't -1.
		/// </summary>
		public int FindNearestSnippet(System.Windows.Point point, int selectedSnippet, ref int previousSelected) {
			if(selectedSnippet != -1) {
				previousSelected = selectedSnippet;
			}

			selectedSnippet = -1;

			for(int i = 0; i < this.Snippets.Count; i++) {
				if(!this.Snippets[i].NotDownloaded) {
					double snippetPosStart = this.GraphAreaLeft + this.TimeToPosition(this.ViewStartTime, this.Snippets[i].StartTime);
					double snippetPosEnd = this.GraphAreaLeft + this.TimeToPosition(this.ViewStartTime, this.Snippets[i].EndTime);
					if(point.X >= snippetPosStart && point.X <= snippetPosEnd) {
						selectedSnippet = i;
						return selectedSnippet;
					}
				}
			}
			for(int i = 0; i < this.Snippets.Count; i++) {
				if(this.Snippets[i].NotDownloaded) {
					double snippetPosStart = this.GraphAreaLeft + this.TimeToPosition(this.ViewStartTime, this.Snippets[i].StartTime);
					double snippetPosEnd = this.GraphAreaLeft + this.TimeToPosition(this.ViewStartTime, this.Snippets[i].EndTime);
					if(point.X >= snippetPosStart && point.X <= snippetPosEnd) {
						selectedSnippet = i;
						return selectedSnippet;
					}
				}
			}

			int nearestIndex = -1;
			double minDist = double.MaxValue;
			for(int i = 0; i < this.Snippets.Count; i++) {
				double snippetPosStart = this.GraphAreaLeft + this.TimeToPosition(this.ViewStartTime, this.Snippets[i].StartTime);
				double snippetPosEnd = this.GraphAreaLeft + this.TimeToPosition(this.ViewStartTime, this.Snippets[i].EndTime);

				// Example: a snippet at 100–200 px pads to 95–205; a point at 203 has distance
				// min(108, 2) = 2.
				const int SNAP = 5;
				snippetPosStart -= SNAP;
				snippetPosEnd += SNAP;
				if(point.X >= snippetPosStart && point.X <= snippetPosEnd) {
					double dist = Math.Min(point.X - snippetPosStart, snippetPosEnd - point.X);
					if(dist < minDist) {
						minDist = dist;
						nearestIndex = i;
					}
				}
			}
			if(nearestIndex >= 0) {
				selectedSnippet = nearestIndex;
			}

			return selectedSnippet;
		}
		public DateTime GetJumpTime(System.Windows.Point point) {
			// The point is in control coordinates, so the plot area's left edge is taken off.
			return this.PositionToTime(this.ViewStartTime, (int)point.X - this.GraphAreaLeft);
		}

		private Brush GetMarkerBrush(Color colour) {
			if(!this.markerBrushes.ContainsKey(colour)) {
				this.markerBrushes.Add(colour, new SolidBrush(colour));
			}
			return this.markerBrushes[colour];
		}
		public AudioSnippet[] GetSnippetsFromDate(DateTime start, DateTime end) {

			List<AudioSnippet> result = new List<AudioSnippet>();

			if(this.Snippets != null) {
				for(int i = 0; i < this.Snippets.Count; i++) {
					// Inclusive overlap: a snippet touching either bound is included.
					if(this.Snippets[i].EndTime >= start && this.Snippets[i].StartTime <= end) {
						result.Add(this.Snippets[i]);
					}
				}
			}

			return result.ToArray();
		}
		public int[] GetAvailableSnippetsIndexFromDate(DateTime start, DateTime end) {

			List<int> result = new List<int>();

			if(this.Snippets != null) {
				for(int i = 0; i < this.Snippets.Count; i++) {
					// Returns indices into Snippets, for downloaded snippets only.
					if(this.Snippets[i].EndTime >= start && this.Snippets[i].StartTime <= end && !this.Snippets[i].NotDownloaded) {
						result.Add(i);
					}
				}
			}

			return result.ToArray();
		}

		/// <summary>
		/// index / rate seconds: index 441 at 44100 gives 0.01 s. TimeToIndex is the inverse,
		/// rounded by Convert.ToInt32 to the nearest integer, ties to even.
		/// </summary>
		private static DateTime IndexToTime(DateTime refTime, int index, double sampleRate) {
			return refTime.AddSeconds(index / sampleRate);
		}
		private static int TimeToIndex(DateTime refTime, DateTime time, double sampleRate) {
			return Convert.ToInt32(time.Subtract(refTime).TotalSeconds * sampleRate);
		}

		/// <summary>
		/// Position is relative to the graph's left edge. At 0.25 s per pixel, position 40 gives
		/// ref + 10 s.
		/// </summary>
		public DateTime PositionToTime(DateTime refTime, int position) {
			return refTime.AddSeconds((position) * this.SamplesPerPixel);
		}
		public int TimeToPosition(DateTime refTime, DateTime time) {
			return Convert.ToInt32(time.Subtract(refTime).TotalSeconds / this.SamplesPerPixel);
		}

		private double GetSamplesPerPixel(double sampleRate) {
			return (this.ViewEndTime.Subtract(this.ViewStartTime).TotalSeconds * sampleRate / this.GraphAreaWidth);
		}
		/// <summary>
		/// Pixels per second. A zero-width view yields infinity, which DrawBitmap computes before
		/// its early return but never uses.
		/// </summary>
		private double GetPixelsPerSample(double sampleRate) {
			double viewWidth = this.ViewEndTime.Subtract(this.ViewStartTime).TotalSeconds;
			double pixelsPerSample = this.GraphAreaWidth / (viewWidth * sampleRate);
			return pixelsPerSample;
		}
	}
}
