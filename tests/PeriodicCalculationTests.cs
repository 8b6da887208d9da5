using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LanleLia.GUI;
using LanleLia.PeriodicCalculation;
using LanleLia.Squid;
using LanleLia.Squid.Database;
using Xunit;

namespace LanleLia.Tests
{
    /// <summary>
    /// Periodic statistics of PeriodicCalculation.Engine over a time history built here, as the
    /// graph asks for them.
    /// </summary>
    public class PeriodicCalculationTests
    {
        /// <summary>
        /// A core with unopened database connections, as the comms service's core has.
        /// </summary>
        private class TestCore : Core
        {
            public TestCore() : base(1)
            {
                dataDBConn = new DBConnection("");
                settingsDBConn = new DBConnection("");
            }
        }

        private static readonly DateTime START = new DateTime(2024, 3, 1, 10, 0, 0);

        /// <summary>
        /// 1 sample/s: 10:00-10:30 at 60 dB, nothing until 11:00, then 11:00-12:00 at 70 dB.
        /// </summary>
        private static TimeHistorySeries History()
        {
            TimeHistorySeries series = new TimeHistorySeries("LAeq", GraphLineStyle.Stepped, 1, Color.Black, GraphApproximationType.Leq, GraphRecalculationType.Leq, null);
            series.AddBlock(START, 1, Enumerable.Repeat(60f, 1800).ToList());
            series.AddBlock(START.AddHours(1), 1, Enumerable.Repeat(70f, 3600).ToList());
            return series;
        }

        private static Calculation Calc(CalculationType type, float ln = 0)
        {
            return new Calculation { DataType = "LAeq", CalcType = type, Ln = ln };
        }

        [Fact]
        public void HourlyStatisticsLeaveOutTheGapAndExcludedMarkers()
        {
            using (TestCore core = new TestCore())
            {
                Engine engine = new Engine(core);
                Calculation leq = Calc(CalculationType.Leq), max = Calc(CalculationType.Max), min = Calc(CalculationType.Min);
                Calculation l90 = Calc(CalculationType.Ln, 90), le = Calc(CalculationType.LE);

                engine.Calculate(START, START, START.AddHours(2), PeriodType.Repeat, TimeSpan.FromHours(1), null, MarkerUsage.None, false, null,
                    new[] { leq, max, min, l90, le }, History(), new List<LanleLia.Data.Marker>());

                Result[] r = engine.Results;
                Assert.Equal(2, r.Length);
                Assert.Equal(START.AddHours(1), r[0].EndTime);
                // The half hour without data counts neither in the levels nor in the duration.
                Assert.Equal(TimeSpan.FromMinutes(30), r[0].Duration);
                Assert.Equal(60f, r[0].GetValue(leq));
                Assert.Equal(60f, r[0].GetValue(min));
                Assert.Equal(60f, r[0].GetValue(l90));
                // LE = 60 + 10 log10(1800 s).
                Assert.Equal(92.6f, r[0].GetValue(le));
                Assert.Equal(70f, r[1].GetValue(max));
                Assert.Equal(TimeSpan.FromHours(1), r[1].Duration);
                Assert.Equal(105.6f, r[1].GetValue(le));

                // A user marker over 11:00-11:10 in a group set to exclude leaves out its ten minutes.
                LanleLia.Data.Marker lorry = new LanleLia.Data.Marker(START.AddHours(1), START.AddHours(1).AddMinutes(10), "Lorry", Color.Red, LanleLia.Data.Marker.Type.User, true);
                LanleLia.Data.MarkerGroup group = new LanleLia.Data.MarkerGroup(lorry, null, TimeSpan.Zero, null);
                group.Exclude = true;
                engine.Calculate(START, START, START.AddHours(2), PeriodType.Repeat, TimeSpan.FromHours(1), null, MarkerUsage.Custom, false, new[] { group },
                    new[] { leq }, History(), new[] { lorry });
                Assert.InRange(engine.Results[1].Duration.TotalSeconds, 2999, 3001);

                // Joined blocks, 60 dB to 10:30, then 80 dB for ten minutes and 70 dB to 11:30, from
                // 10:10 with a lorry over 11:20-11:40: the first block's ten minutes before the start
                // are skipped, and the second block keeps all its samples at their own times.
                TimeHistorySeries joined = new TimeHistorySeries("LAeq", GraphLineStyle.Stepped, 1, Color.Black, GraphApproximationType.Leq, GraphRecalculationType.Leq, null);
                joined.AddBlock(START, 1, Enumerable.Repeat(60f, 1800).ToList());
                joined.AddBlock(START.AddMinutes(30), 1, Enumerable.Repeat(80f, 600).Concat(Enumerable.Repeat(70f, 3000)).ToList());
                LanleLia.Data.Marker late = new LanleLia.Data.Marker(START.AddMinutes(80), START.AddMinutes(100), "Lorry", Color.Red, LanleLia.Data.Marker.Type.User, true);
                engine.Calculate(START.AddMinutes(10), START.AddMinutes(10), START.AddMinutes(90), PeriodType.Single, TimeSpan.Zero, null, MarkerUsage.Custom, false, new[] { group },
                    new[] { leq }, joined, new[] { late });
                Assert.InRange(engine.Results[0].Duration.TotalSeconds, 4199, 4201);
                Assert.Equal(73.1, engine.Results[0].GetValue(leq), 1);

                // Hourly periods counted from 9:30 begin at the start: two hours give two periods.
                engine.Calculate(START, START.AddMinutes(-30), START.AddHours(2), PeriodType.Repeat, TimeSpan.FromHours(1), null, MarkerUsage.None, false, null,
                    new[] { leq }, History(), new List<LanleLia.Data.Marker>());
                Assert.Equal(2, engine.Results.Length);
            }
        }
    }
}
