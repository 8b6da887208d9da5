using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using LanleLia.Data;
using LanleLia.GUI;
using LanleLia.Squid;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Database;
using Xunit;
using Language = LanleLia.Squid.Languages.Language;

namespace LanleLia.Tests
{
    /// <summary>
    /// The time-history graph as GraphUI and the reports drive it: drawing into a bitmap, zoom and
    /// pan, the tooltip statistics, the CSV export, and the audio snippet strip.
    /// </summary>
    public class GraphTests
    {
        private static readonly DateTime START = new DateTime(2024, 3, 1, 10, 0, 0);

        /// <summary>A core with unopened connections; the graph calculates with Core.CurrentCore.</summary>
        private class TestCore : Core
        {
            public TestCore() : base(1)
            {
                dataDBConn = new DBConnection("");
                settingsDBConn = new DBConnection("");
            }
        }

        private static TimeHistorySeries Series(string label, Color colour, params float[] values)
        {
            bool leq = label.EndsWith("eq");
            TimeHistorySeries series = new TimeHistorySeries(label, GraphLineStyle.Stepped, 1, colour,
                leq ? GraphApproximationType.Leq | GraphApproximationType.Max : GraphApproximationType.Max,
                leq ? GraphRecalculationType.Leq : GraphRecalculationType.MinMax, null);
            series.AddBlock(START, 1, values.ToList());
            return series;
        }

        /// <summary>The row of the reddest pixel in a column of the plot area.</summary>
        private static int ReddestRow(Bitmap bitmap, Graph graph, int x)
        {
            int best = -1, score = int.MinValue;
            for (int y = graph.GraphAreaTop; y < graph.GraphAreaBottom; y++)
            {
                Color c = bitmap.GetPixel(x, y);
                if (c.R - (c.G + c.B) / 2 > score)
                {
                    score = c.R - (c.G + c.B) / 2;
                    best = y;
                }
            }
            return best;
        }

        [Fact]
        public void DrawsTheSeriesWhereItsValuesPutItAndTheMarkers()
        {
            // 100 s at 1 Hz: 60 dB, then 100 dB; an overload (no colour) and a green user marker.
            float[] values = Enumerable.Repeat(60f, 50).Concat(Enumerable.Repeat(100f, 50)).ToArray();
            using (Graph graph = new Graph(500, 300))
            {
                graph.ShowGridStrips = false;
                graph.ShowUserMarkers = true;
                graph.AxisScaling = Graph.AxisScalingMode.Manual;
                graph.MinimumLevel = 40;
                graph.MaximumLevel = 120;
                graph.Series.Add(Series("LAFMax", Color.Red, values));
                graph.Markers.Add(new Marker(START.AddSeconds(10), START.AddSeconds(20), "Overload", Marker.Type.Data, Marker.SubType.Overload));
                graph.Markers.Add(new Marker(START.AddSeconds(70), START.AddSeconds(80), "Truck", Color.FromArgb(255, 0, 200, 0), Marker.Type.User));

                using (Bitmap bitmap = graph.DrawBitmap())
                {
                    Assert.Equal(START, graph.ViewStartTime);
                    Assert.Equal(START.AddSeconds(100), graph.ViewEndTime);
                    float pxPerDb = graph.GraphAreaHeight / 80f;
                    int x30 = graph.GraphAreaLeft + graph.TimeToPosition(START, START.AddSeconds(30));
                    int x90 = graph.GraphAreaLeft + graph.TimeToPosition(START, START.AddSeconds(90));
                    Assert.InRange(ReddestRow(bitmap, graph, x30), graph.GraphAreaTop + 60 * pxPerDb - 1, graph.GraphAreaTop + 60 * pxPerDb + 1);
                    Assert.InRange(ReddestRow(bitmap, graph, x90), graph.GraphAreaTop + 20 * pxPerDb - 1, graph.GraphAreaTop + 20 * pxPerDb + 1);

                    // The overload marker is shaded slate grey, the user marker in its own colour.
                    int yFree = graph.GraphAreaTop + 10;
                    Color overload = bitmap.GetPixel(graph.GraphAreaLeft + graph.TimeToPosition(START, START.AddSeconds(15)), yFree);
                    Assert.NotEqual(Color.White.ToArgb(), overload.ToArgb());
                    Assert.True(overload.B > overload.R);
                    Color user = bitmap.GetPixel(graph.GraphAreaLeft + graph.TimeToPosition(START, START.AddSeconds(75)), yFree);
                    Assert.Equal(Color.FromArgb(0, 200, 0).ToArgb(), user.ToArgb());
                    Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(graph.GraphAreaLeft + graph.TimeToPosition(START, START.AddSeconds(40)), yFree).ToArgb());
                }
            }
        }

        [Fact]
        public void ZoomAndPanMoveTheView()
        {
            using (Graph graph = new Graph(500, 300))
            {
                graph.Series.Add(Series("LAFMax", Color.Red, Enumerable.Repeat(70f, 3600).ToArray()));
                graph.DrawBitmap().Dispose();

                graph.Zoom = 4;
                Assert.Equal(900, graph.ViewWidth, 3);
                graph.Pan = 600;
                Assert.Equal(START.AddSeconds(600), graph.ViewStartTime);
                Assert.Equal(START.AddSeconds(1500), graph.ViewEndTime);
                // Panning past the end keeps the width and stops at the data end.
                graph.Pan = 3500;
                Assert.Equal(START.AddSeconds(3600), graph.ViewEndTime);
                Assert.Equal(START.AddSeconds(2700), graph.ViewStartTime);
                graph.ShiftPrevious();
                Assert.Equal(START.AddSeconds(600), graph.ViewStartTime);
                // Zooming about a point keeps that point at the same fraction of the view.
                graph.ZoomPoint(8, START.AddSeconds(825));
                Assert.Equal(START.AddSeconds(712.5), graph.ViewStartTime);
                Assert.Equal(START.AddSeconds(1162.5), graph.ViewEndTime);
            }
        }

        [Fact]
        public void HoverAndSelectionStatistics()
        {
            // LAF: 80 dB once in every 5 s, 50 dB otherwise; LAeq at 70 dB then 80 dB.
            TimeHistorySeries laf = Series("LAF", Color.Red, Enumerable.Range(0, 60).Select(i => i % 5 == 0 ? 80f : 50f).ToArray());
            TimeHistorySeries laeq = Series("LAeq", Color.Blue, Enumerable.Repeat(70f, 30).Concat(Enumerable.Repeat(80f, 30)).ToArray());
            OverallSeries takt = new OverallSeries("LAFT5eq", GraphLineStyle.Overall, 1, Color.Green);
            takt.SetValue(0);
            Marker marker = new Marker(START, START.AddSeconds(59), "Period", Color.Blue, Marker.Type.User);

            using (TestCore core = new TestCore())
            {
                Core.CurrentCore = core;
                bool overlap = false, warning;
                IList<AcousticValue> values = Graph.GetMarkerSummaryValues(marker, new SeriesBase[] { laeq, takt }, 0, ref overlap, out warning,
                    new Dictionary<string, TimeHistorySeries> { { "LAF", laf } });

                // Leq of 30 s at 70 and 30 s at 80 is 77.4; TaktMax-5 is the Leq of the 5 s maxima.
                Assert.Equal(77.4, Convert.ToDouble(values[0].Value), 1);
                Assert.Equal("LAFT5eq", values[1].Name);
                Assert.Equal(80, Convert.ToDouble(values[1].Value), 1);
                Assert.False(overlap);

                // The reports' short forms hold no time history to recalculate TaktMax from, so
                // that series adds nothing.
                Assert.Equal(new[] { "LAeq" }, Graph.GetMarkerSummaryValues(marker, new SeriesBase[] { laeq, takt }, 0, ref overlap).Select(v => v.Name));
                Assert.Equal(new[] { "LAeq" }, Graph.GetMarkerGroupSummaryValues(new List<Marker> { marker }, new SeriesBase[] { laeq, takt }, false, 0, ref overlap).Select(v => v.Name));

                // Overlapping markers are summed once as one period; the caller's markers keep their ends.
                Marker first = new Marker(START, START.AddSeconds(30), "First", Color.Blue, Marker.Type.User);
                Marker second = new Marker(START.AddSeconds(20), START.AddSeconds(59), "Second", Color.Blue, Marker.Type.User);
                Assert.Equal(77.4, Convert.ToDouble(Graph.GetMarkerGroupSummaryValues(new List<Marker> { first, second }, new SeriesBase[] { laeq }, false, 0, ref overlap)[0].Value), 1);
                Assert.Equal(START.AddSeconds(30), first.End);
            }

            // A selection over the LAF series gives its maximum.
            bool err = false;
            Assert.Equal(80f, Graph.GetRecalculatedValue(laf, START.AddSeconds(3), START.AddSeconds(12), 0, ref err));

            // A TWA series holds the running TWA from its start: 10 s at 80 dB, then 10 s at 90 dB.
            // A selection of the last ten seconds gives the TWA of those alone.
            TimeHistorySeries twa = new TimeHistorySeries("TWA", GraphLineStyle.Stepped, 1, Color.Red, GraphApproximationType.Max, GraphRecalculationType.MinMax, null);
            double energy = 0;
            twa.AddBlock(START, 1, Enumerable.Range(0, 20).Select(i => CalcHelper.Calc_TWAFromEnergy(new[] { energy += Math.Pow(2, (i < 10 ? 80 : 90) / 3.0) }, new[] { i + 1.0 }, null)).ToList());
            Assert.Equal(CalcHelper.Calc_TWAFromEnergy(new[] { 10 * Math.Pow(2, 30) }, new[] { 10.0 }, null), Graph.GetRecalculatedValue(twa, START.AddSeconds(10), START.AddSeconds(19), 0, ref err).Value, 1);

            // Hovering over a thinned block: the value stands for ApproxCombineCount samples, so the
            // "to" time lies that many sample periods on.
            using (Graph graph = new Graph(200, 200))
            {
                TimeHistorySeries fast = new TimeHistorySeries("LAeq", GraphLineStyle.Stepped, 1, Color.Red, GraphApproximationType.Leq, GraphRecalculationType.Leq, null);
                fast.AddBlock(START, 10, Enumerable.Repeat(65f, 6000).ToList());
                graph.Series.Add(fast);
                graph.DrawBitmap().Dispose();
                DateTime end;
                bool isMax, isApprox;
                float? value = graph.GetApproximateValue(fast, START.AddSeconds(100), out end, out isMax, out isApprox, ref err);
                TimeHistoryBlock block = fast.Blocks[0];
                Assert.True(isApprox);
                Assert.Equal(65f, value.Value, 3);
                Assert.Equal(START.AddSeconds(100 + block.ApproxCombineCount / 10.0), end);
            }
        }

        [Fact]
        public void ExportsTheVisibleTimeHistoryToCsv()
        {
            // LAeq has 5 s, LAFMax only the first 4, at twice LAeq's rate; an overload covers second 1.
            TimeHistorySeries max = new TimeHistorySeries("LAFMax", GraphLineStyle.Stepped, 1, Color.Blue, GraphApproximationType.Max, GraphRecalculationType.MinMax, null);
            max.AddBlock(START, 2, new List<float> { 70, 71, 72, 73, 74, 75, 76, 77 });
            List<SeriesBase> series = new List<SeriesBase> { Series("LAeq", Color.Red, 60, 61, 62, 63, 64), max };
            List<Marker> markers = new List<Marker> { new Marker(START.AddSeconds(1), START.AddSeconds(1), "", Marker.Type.Data, Marker.SubType.Overload) };
            string file = Path.Combine(Path.GetTempPath(), "graphtests-export.csv");

            ExportHelper.WriteTimeHistoryFile(file, ExportHelper.GetTimeHistoryExportData(series, markers, START, START.AddSeconds(5)));

            string[] lines = File.ReadAllLines(file);
            File.Delete(file);
            Assert.Equal(string.Join(",", Language.Date, Language.Time, "LAeq", "LAFMax", Language.Status) + ",", lines[0]);
            Assert.Equal(10, lines.Length);
            Assert.Equal(new[] { "61", "72", Language.Overload }, lines[3].Split(',').Skip(2).Take(3));
            // Rows where only one series has a value have an empty cell for the other, and Status
            // stays in its own column.
            Assert.Equal(new[] { "", "71", "", "" }, lines[2].Split(',').Skip(2));
            Assert.Equal(new[] { "64", "", "", "" }, lines[9].Split(',').Skip(2));

            // Where the decimal separator is a comma, levels and seconds keep a point, so each
            // stays in its own column.
            TimeHistorySeries half = new TimeHistorySeries("LAFMax", GraphLineStyle.Stepped, 1, Color.Blue, GraphApproximationType.Max, GraphRecalculationType.MinMax, null);
            half.AddBlock(START, 2, new List<float> { 70, 70.5f });
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                ExportHelper.WriteTimeHistoryFile(file, ExportHelper.GetTimeHistoryExportData(new List<SeriesBase> { half }, markers, START, START.AddSeconds(1)));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            lines = File.ReadAllLines(file);
            File.Delete(file);
            Assert.Equal(new[] { "10:00:00.5", "70.5", "", "" }, lines[2].Split(',').Skip(1));
        }

        [Fact]
        public void SnippetStripPlacesTheSnippets()
        {
            // A 20 s recording at 1 kHz, silent for 10 s and then loud, and a snippet not yet
            // downloaded.
            string folder = Path.Combine(Path.GetTempPath(), "graphtests-audio");
            Directory.CreateDirectory(folder);
            using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(folder, "a.wav"))))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + 40000); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(1000); w.Write(2000); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(40000);
                for (int i = 0; i < 20000; i++)
                    w.Write((short)(i < 10000 ? 0 : (i % 2 == 0 ? 20000 : -20000)));
            }
            AudioSnippet first = new AudioSnippet { StartTime = START, EndTime = START.AddSeconds(20), FileName = "a.wav" };
            AudioSnippet second = new AudioSnippet { StartTime = START.AddSeconds(60), EndTime = START.AddSeconds(100), FileName = "b.wav", NotDownloaded = true };

            using (SnippetGraph strip = new SnippetGraph(420, 60))
            {
                Assert.True(strip.SetSnippets(new[] { first, second }, new LanleLia.Audio.AudioManager(folder)));
                Directory.Delete(folder, true);
                using (Bitmap bitmap = strip.DrawBitmap())
                {
                    Assert.Equal(START, strip.ViewStartTime);
                    Assert.Equal(START.AddSeconds(100), strip.ViewEndTime);
                    // The envelope is thin over the silence and fills the strip over the sound.
                    int y = strip.GraphAreaTop + strip.GraphAreaHeight / 4;
                    Func<int, int> at = s => bitmap.GetPixel(strip.GraphAreaLeft + strip.TimeToPosition(START, START.AddSeconds(s)), y).ToArgb();
                    Assert.Equal(Color.White.ToArgb(), at(5));
                    Assert.NotEqual(Color.White.ToArgb(), at(15));
                }

                int previous = -1;
                double x80 = strip.GraphAreaLeft + strip.TimeToPosition(START, START.AddSeconds(80));
                Assert.Equal(1, strip.FindNearestSnippet(new System.Windows.Point(x80, 10), -1, ref previous));
                // A click there jumps to that time, to within one pixel.
                Assert.InRange((strip.GetJumpTime(new System.Windows.Point(x80, 10)) - START.AddSeconds(80)).TotalSeconds, -strip.SamplesPerPixel, strip.SamplesPerPixel);
                Assert.Equal(new[] { first }, strip.GetSnippetsFromDate(START.AddSeconds(5), START.AddSeconds(30)));
                Assert.Equal(new[] { 0 }, strip.GetAvailableSnippetsIndexFromDate(START, START.AddSeconds(100)));
            }
        }
    }
}
