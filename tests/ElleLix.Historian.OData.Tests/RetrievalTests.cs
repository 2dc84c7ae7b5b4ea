/*
 * Runs process-value, summary, analog-summary and state-summary queries against four R4 tags. The
 * repositories come from TestHost.Factory for the user alice, and the static constructor stores
 * the tag data once for the class. Query and Summary build parameter objects whose windows begin
 * at Start. East restates a time at +02:00 so tests can show that results stay in UTC. Token turns
 * a page's SkipToken header back into the dictionary that the next GetValues call takes. Paging
 * tests keep feeding each token back until it comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData.Repositories;
using Newtonsoft.Json;
using Xunit;

namespace ElleLix.Historian.OData.Tests
{
    public class RetrievalTests
    {
        /// <summary>
        /// Every default window starts here, at midnight UTC, and the seeded samples lie around the
        /// hour that follows.
        /// </summary>
        private static readonly DateTimeOffset Start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// R4Flow.PV gets a sample at 23:55 that windows starting at Start leave out, one stored
        /// with quality 64 at 00:20, and a null with quality 0 at 00:50. R4Mode is already Auto
        /// from 23:00, so cyclic and state queries have a state at 00:00.
        /// </summary>
        static RetrievalTests()
        {
            TestHost.Sql(@"INSERT INTO Tag (TagName, DataType) VALUES ('R4Flow.PV', 'Real8Type'), ('R4Mode', 'StringType'), ('R4Pump.State', 'DiscreteType'), ('R4Page.PV', 'Real8Type');
                INSERT INTO History (TagName, DateTime, Value, StringValue, Quality) VALUES
                ('R4Flow.PV', '2025-12-31T23:55:00Z', 5, NULL, 192), ('R4Flow.PV', '2026-01-01T00:00:00Z', 10, NULL, 192),
                ('R4Flow.PV', '2026-01-01T00:05:00Z', 20, NULL, 192), ('R4Flow.PV', '2026-01-01T00:12:00Z', 20, NULL, 192),
                ('R4Flow.PV', '2026-01-01T00:20:00Z', 15, NULL, 64), ('R4Flow.PV', '2026-01-01T00:35:00Z', 30, NULL, 192),
                ('R4Flow.PV', '2026-01-01T00:50:00Z', NULL, NULL, 0), ('R4Flow.PV', '2026-01-01T00:55:00Z', 40, NULL, 192),
                ('R4Mode', '2025-12-31T23:00:00Z', NULL, 'Auto', 192), ('R4Mode', '2026-01-01T00:15:00Z', NULL, 'Manual', 192),
                ('R4Mode', '2026-01-01T00:25:00Z', NULL, 'Auto', 192), ('R4Mode', '2026-01-01T00:45:00Z', NULL, 'Off', 192),
                ('R4Pump.State', '2026-01-01T00:00:00Z', 0, NULL, 192), ('R4Pump.State', '2026-01-01T00:02:00Z', 1, NULL, 192),
                ('R4Pump.State', '2026-01-01T00:04:00Z', 0, NULL, 192), ('R4Pump.State', '2026-01-01T00:13:00Z', 1, NULL, 192),
                ('R4Pump.State', '2026-01-01T00:16:00Z', 0, NULL, 192),
                ('R4Page.PV', '2026-01-01T00:00:00Z', 1, NULL, 192), ('R4Page.PV', '2026-01-01T00:10:00Z', 2, NULL, 192),
                ('R4Page.PV', '2026-01-01T00:20:00Z', 3, NULL, 192), ('R4Page.PV', '2026-01-01T00:30:00Z', 4, NULL, 192),
                ('R4Page.PV', '2026-01-01T00:40:00Z', 5, NULL, 192);");
        }

        [Fact]
        public void ProcessValuesGiveNumericAndStringTagsInEachMode()
        {
            // Full gives the raw samples inside the hour, tag by tag in the order asked. That is
            // seven for R4Flow.PV and three for R4Mode, ten in all; the string tag's rows have a
            // null Value.
            List<ProcessValue> full = Values(Query("Full", "R4Flow.PV", "R4Mode")).Items.ToList();
            Assert.Equal(10, full.Count);
            Assert.Equal(new double?[] { 10, 20, 20, 15, 30, null, 40, null, null, null }, full.Select(v => v.Value));
            Assert.Equal(new[] { "Manual", "Auto", "Off" }, full.Skip(7).Select(v => v.StringValue));
            Assert.Null(full[0].StringValue);
            // full[3] is the 00:20 sample stored with quality 64, and full[5] is the 00:50 null
            // stored with quality 0. These asserts fix how each stored code is reported through
            // OpcQuality, Quality and QualityDetail.
            Assert.Equal(new[] { 64, 16, 64 }, new[] { full[3].OpcQuality, full[3].Quality, full[3].QualityDetail });
            Assert.Equal(new[] { 0, 1 }, new[] { full[5].OpcQuality, full[5].Quality });
            Assert.Equal("2026-01-01T00:12:00.0000000Z", full[2].DateTime.ToString("o"));

            // The same instants given at +02:00 must select the same seven samples, so the window
            // bounds are compared as instants, not as local clock times.
            var east = Query("Full", "R4Flow.PV");
            east.StartTime = East(east.StartTime);
            east.EndTime = East(east.EndTime);
            Assert.Equal(new double?[] { 10, 20, 20, 15, 30, null, 40 }, Values(east).Items.Select(v => v.Value));

            // Delta drops the 00:12 sample because it repeats the previous value 20; the null at
            // 00:50 still counts as a change.
            Assert.Equal(new double?[] { 10, 20, 15, 30, null, 40 }, Values(Query("Delta", "R4Flow.PV")).Items.Select(v => v.Value));
            // A 900000 ms (15 min) resolution gives five boundaries, 00:00 through 01:00
            // inclusive. Each boundary takes the last state at or before it: Auto from 23:00,
            // Manual at 00:15, Auto from 00:25 at 00:30, Off at 00:45, and still Off at 01:00.
            Assert.Equal(new[] { "Auto", "Manual", "Auto", "Off", "Off" }, Values(Query("Cyclic", "R4Mode")).Items.Select(v => v.StringValue));
            // 00:15 lies 3 of 8 minutes from 20 (at 00:12) to 15 (at 00:20), so 20 − 5 × 3/8 =
            // 18.125. 00:30 gives 15 + 15 × 10/15 = 25. At 00:45 the next sample is null, so 30 is
            // held, and 01:00 takes 40.
            Assert.Equal(new double?[] { 10, 18.125, 25, 30, 40 }, Values(Query("Interpolated", "R4Flow.PV")).Items.Select(v => v.Value));
            var stairStep = Query("Interpolated", "R4Flow.PV");
            // StairStep holds the last sample at each boundary instead: 20 from 00:12 at 00:15,
            // and 15 from 00:20 at 00:30.
            stairStep.InterpolationType = "StairStep";
            Assert.Equal(new double?[] { 10, 20, 15, 30, 40 }, Values(stairStep).Items.Select(v => v.Value));
        }

        [Fact]
        public void ProcessValuePagesResumeTheirQueryUntilItEnds()
        {
            var query = Query("Full", "R4Page.PV");
            // With Top 2, the five stored samples take three pages, and a fourth call finds
            // nothing.
            query.Top = 2;
            var first = Values(query);
            Assert.Equal(new double?[] { 1, 2 }, first.Items.Select(v => v.Value));

            // A sample stored after the query started does not shift its later pages.
            TestHost.Sql("INSERT INTO History (TagName, DateTime, Value) VALUES ('R4Page.PV', '2026-01-01T00:05:00Z', 99)");
            var second = Values(query, Token(first));
            Assert.Equal(new double?[] { 3, 4 }, second.Items.Select(v => v.Value));
            var third = Values(query, Token(second));
            Assert.Equal(new double?[] { 5 }, third.Items.Select(v => v.Value));
            var last = Values(query, Token(third));
            Assert.Empty(last.Items);
            // The call that runs out returns no SkipToken (null or empty), which is how a caller
            // knows to stop.
            Assert.True(string.IsNullOrEmpty(last.Headers["SkipToken"]));

            // The query has ended: its token gives nothing more.
            Assert.Empty(Values(query, Token(third)).Items);
        }

        [Fact]
        public void ProcessValuesRejectWhatCannotBeQueriedAndGiveNothingWithoutData()
        {
            // Assert.Throws matches the exact type, so an unknown mode must raise plain Exception.
            // Values reads GetValues through Result, where a faulted task would surface as
            // AggregateException, so these errors must be thrown by GetValues itself.
            Assert.Throws<Exception>(() => Values(Query("Fulll", "R4Flow.PV")));
            var noRule = Query("Full", "R4Flow.PV");
            noRule.QualityRule = null;
            Assert.Throws<ArgumentException>(() => Values(noRule));
            noRule.QualityRule = "Best";
            Assert.Equal("Invalid quality rule 'Best'.", Assert.Throws<ArgumentException>(() => Values(noRule)).Message);
            var interpolation = Query("Interpolated", "R4Flow.PV");
            interpolation.InterpolationType = "Cubic";
            Assert.Equal("Invalid interpolation type 'Cubic'.", Assert.Throws<ArgumentException>(() => Values(interpolation)).Message);
            var version = Query("Full", "R4Flow.PV");
            version.Version = "Newest";
            Assert.Equal("Invalid data version 'Newest'.", Assert.Throws<ArgumentException>(() => Values(version)).Message);
            var noStart = Query("Full", "R4Flow.PV");
            noStart.StartTime = null;
            // A missing StartTime gives InvalidOperationException, not ArgumentException.
            Assert.Throws<InvalidOperationException>(() => Values(noStart));
            // One unknown tag among known ones fails the whole request, and the message carries
            // the formatted HistorianAccessError.
            Assert.Contains("ErrorCodeStr:NoTagFound", Assert.Throws<ArgumentException>(() => Values(Query("Full", "R4Flow.PV", "R4Unknown"))).Message);

            var later = Query("Full", "R4Flow.PV");
            // A window with no stored samples gives an empty page, not an error.
            later.StartTime = Start.AddMonths(1);
            later.EndTime = Start.AddMonths(2);
            Assert.Empty(Values(later).Items);
        }

        [Fact]
        public void SummaryMergesAnalogAndStateStatisticsPerTagAndCycle()
        {
            var repository = TestHost.Factory.GetSummaryRepositoryAsync(TestHost.As("alice")).Result;
            // A 600000 ms resolution over 30 minutes gives three ten-minute cycles for each of the
            // two tags: six rows, each carrying analog and state statistics when both flags are
            // set.
            var query = Summary(600000, 30, "R4Pump.State", "R4Flow.PV");
            query.IsEvaluateAnalogSummary = true;
            query.IsEvaluateStateSummary = true;
            List<Summary> rows = repository.GetValues(query).Result.Items.ToList();

            Assert.Equal(6, rows.Count);
            Summary pump = rows.Single(r => r.FullyQualifiedName == "R4Pump.State" && r.StartDateTime == Start.UtcDateTime);
            // In 00:00–00:10 the pump is 0 for 2 min, 1 for 2 min and 0 for 6 min. That gives a
            // time-weighted average of 2/10 = 0.2, StdDev sqrt(0.2 × 0.8) = 0.4, an integral of 1
            // × 120 s = 120, and a count of three samples.
            Assert.Equal(new double[] { 0.2, 0.4, 120, 3 }, new[] { pump.Analog.Average, pump.Analog.StdDev, pump.Analog.Integral, pump.Analog.Count });
            Assert.Equal(new[] { 2L, 1L }, pump.Split.Select(s => s.Count));
            // State 0 occurs twice for 2 + 6 = 8 min (480000 ms) and state 1 once for 120000 ms.
            // Contained counts only spans that begin and end inside the cycle, 00:00–00:02 and
            // 00:02–00:04, each 20 % of ten minutes.
            Assert.Equal(new[] { 480000.0, 120000.0 }, pump.Split.Select(s => s.Total));
            Assert.Equal(new[] { 1L, 1L }, pump.Contained.Select(s => s.Count));
            Assert.Equal(new[] { 20.0, 20.0 }, pump.Contained.Select(s => s.Percent));

            // With analog evaluation off, every row loses its Analog block. R4Flow.PV holds 20
            // through all of 00:10–00:20, so its only state covers 100 %.
            query.IsEvaluateAnalogSummary = false;
            rows = repository.GetValues(query).Result.Items.ToList();
            Assert.All(rows, r => Assert.Null(r.Analog));
            Assert.Equal(new[] { 100.0 }, rows.Single(r => r.FullyQualifiedName == "R4Flow.PV" && r.StartDateTime == Start.UtcDateTime.AddMinutes(10)).Split.Select(s => s.Percent));

            // A cycle with no state before the pump's first sample keeps its analog row beside the next cycle's states.
            var early = Summary(600000, 10, "R4Pump.State");
            // The window 23:50–00:10 is given at +02:00, and the rows still report UTC start
            // times.
            early.StartTime = East(Start.AddMinutes(-10));
            early.EndTime = East(early.EndTime);
            early.Top = 1;
            early.IsEvaluateAnalogSummary = true;
            early.IsEvaluateStateSummary = true;
            rows = repository.GetValues(early).Result.Items.OrderBy(r => r.StartDateTime).ToList();
            Assert.Equal(new[] { Start.UtcDateTime.AddMinutes(-10), Start.UtcDateTime }, rows.Select(r => r.StartDateTime));
            Assert.Equal(new[] { true, false }, rows.Select(r => r.Analog != null));
            var unknown = Summary(600000, 10, "R4Unknown");
            unknown.IsEvaluateAnalogSummary = true;
            // This repository throws NoTagFound for an unknown tag, whereas the analog-summary
            // repository below answers with an empty page.
            Assert.Contains("ErrorCodeStr:NoTagFound", Assert.Throws<ArgumentException>(() => repository.GetValues(unknown).Result).Message);
        }

        [Fact]
        public void AnalogSummaryGivesCycleStatisticsSliceByValuesAndPagesFullPages()
        {
            var repository = TestHost.Factory.GetAnalogSummaryRepositoryAsync(TestHost.As("alice")).Result;
            // Two 30-minute cycles for R4Flow.PV, with R4Mode and R4Pump.State as slice tags.
            var query = Summary(1800000, 60, "R4Flow.PV");
            query.SliceBy = new[] { "R4Mode", "R4Pump.State" };
            List<AnalogSummary> rows = repository.GetValues(query).Result.Items.ToList();

            Assert.Equal(2, rows.Count);
            AnalogSummary first = rows[0];
            // The first cycle has samples at 00:00, 00:05, 00:12 and 00:20. Its integral is 10×300
            // + 20×420 + 20×480 + 15×600 = 30000, so the average is 30000/1800 = 16.6667. The
            // quality-64 span 00:20–00:30 is a third of the cycle, leaving 66.6667 % good.
            Assert.Equal(new double[] { 10, 15, 10, 20, 30000, 4 }, new[] { first.First, first.Last, first.Minimum, first.Maximum, first.Integral, first.Count });
            Assert.Equal(new double[] { 0, 20, 0, 5 }, new[] { first.FirstDateTime, first.LastDateTime, first.MinDateTime, first.MaxDateTime }.Select(t => (t - Start.UtcDateTime).TotalMinutes));
            Assert.Equal(16.6667, first.Average, 4);
            Assert.Equal(66.6667, first.PercentGood, 4);
            Assert.Equal(64, first.OpcQuality);
            // The second cycle gives 15×300 + 30×900 + 40×300 = 43500 over the 1500 s that hold a
            // value. The null span 00:50–00:55 is left out, so the average is 29.
            Assert.Equal(29, rows[1].Average);
            // These are the values R4Mode and R4Pump.State hold at 00:30, the start of that cycle.
            Assert.Equal(new Dictionary<string, object> { ["R4Mode"] = "Auto", ["R4Pump.State"] = 0.0 }, rows[1].DynamicProperties);
            query.StartTime = East(query.StartTime);
            query.EndTime = East(query.EndTime);
            Assert.Equal(Start.UtcDateTime, repository.GetValues(query).Result.Items.First().StartDateTime);

            // One-second cycles over 5001 s give 5001 rows. Without Top a page holds 5000, so the
            // second page holds the last row and a null token.
            var paged = Summary(1000, 0, "R4Flow.PV");
            paged.EndTime = Start.AddSeconds(5001);
            var page = repository.GetValues(paged).Result;
            Assert.Equal(5000, page.Count);
            var rest = repository.GetValues(paged, Token(page)).Result;
            Assert.Equal(Start.UtcDateTime.AddSeconds(5000), Assert.Single(rest.Items).StartDateTime);
            Assert.Null(rest.Headers["SkipToken"]);

            query.RetrievalMode = "Delta";
            // Delta is rejected with ArgumentException, thrown before Result is read.
            Assert.Throws<ArgumentException>(() => repository.GetValues(query).Result);
            Assert.Empty(repository.GetValues(Summary(1800000, 60, "R4Unknown")).Result.Items);
        }

        [Fact]
        public void StateSummaryGivesEachStatePerCycleAndPages()
        {
            var repository = TestHost.Factory.GetStateSummaryRepositoryAsync(TestHost.As("alice")).Result;
            // Top 3 over seven rows gives pages of 3, 3 and 1, then an empty page that ends the
            // loop. Rows run tag by tag, then cycle by cycle, then state by state.
            var query = Summary(1800000, 60, "R4Mode", "R4Pump.State");
            query.Top = 3;
            var rows = new List<StateSummary>();
            var page = repository.GetValues(query).Result;
            for (int pages = 1; page.Count > 0; pages++)
            {
                Assert.Equal(pages < 3 ? 3 : 1, page.Count);
                rows.AddRange(page.Items);
                page = repository.GetValues(query, Token(page)).Result;
            }

            Assert.True(string.IsNullOrEmpty(page.Headers["SkipToken"]));
            Assert.Equal(new[] { "Auto", "Manual", "Auto", "Off" }, rows.Take(4).Select(r => r.Text));
            StateSummary auto = rows[0];
            // Auto in 00:00–00:30 spans 00:00–00:15 (continued from 23:00) and 00:25–00:30
            // (running on to 00:45). Neither span is contained; together they are 900000 + 300000
            // = 1200000 ms, an average of 600000.
            Assert.Equal(new double[] { 2, 0, 1200000, 300000, 900000, 600000 }, new[] { auto.Count, auto.CountContained, auto.Total, auto.Minimum, auto.Maximum, auto.Average });
            Assert.Equal("2026-01-01T00:25:00.0000000Z", auto.LastDateTime.ToString("o"));
            StateSummary manual = rows[1];
            // Manual, 00:15–00:25, lies wholly inside the cycle, so 600000 of 1800000 ms gives
            // 33.3333 % contained.
            Assert.Equal(new double[] { 1, 1, 600000, 600000 }, new[] { manual.Count, manual.CountContained, manual.Total, manual.TotalContained });
            Assert.Equal(33.3333, manual.PercentContained, 4);
            StateSummary pumpOff = rows[4];
            // Pump state 0 in the first cycle covers 00:00–00:02, 00:04–00:13 and 00:16–00:30,
            // which is 120000 + 540000 + 840000 = 1500000 ms. The first two spans are contained:
            // 660000 ms, averaging 330000.
            Assert.Equal(new double[] { 0, 3, 2, 1500000, 660000, 330000 }, new[] { pumpOff.Value, pumpOff.Count, pumpOff.CountContained, pumpOff.Total, pumpOff.TotalContained, pumpOff.AverageContained });
            // rows[6] is the pump's second cycle, where state 0 lasts the whole 30 minutes.
            Assert.Equal(100, rows[6].Percent);

            query.StartTime = East(query.StartTime);
            query.EndTime = East(query.EndTime);
            Assert.Equal(Start.UtcDateTime, repository.GetValues(query).Result.Items.First().StartDateTime);
        }

        [Fact]
        public void ProcessValuesAndSummariesStopWhenTheirTokenIsCancelled()
        {
            // The token is already cancelled. The casts reach the overloads that take a token, and
            // each call must throw OperationCanceledException itself, since an exception read
            // through Result would come out as AggregateException.
            var cancelled = new CancellationToken(true);
            var values = (ProcessValueRepository)TestHost.Factory.GetProcessValueRepositoryAsync(TestHost.As("alice")).Result;
            var analog = (AnalogSummaryRepository)TestHost.Factory.GetAnalogSummaryRepositoryAsync(TestHost.As("alice")).Result;
            var state = (StateSummaryRepository)TestHost.Factory.GetStateSummaryRepositoryAsync(TestHost.As("alice")).Result;

            Assert.Throws<OperationCanceledException>(() => values.GetValues(cancelled, Query("Full", "R4Flow.PV"), null).Result);
            Assert.Throws<OperationCanceledException>(() => analog.GetValues(cancelled, Summary(1800000, 60, "R4Flow.PV")).Result);
            Assert.Throws<OperationCanceledException>(() => state.GetValues(cancelled, Summary(1800000, 60, "R4Mode")).Result);
        }

        private static RepositoryResponse<ProcessValue> Values(HistorianQueryParameter query, IDictionary<string, object> skipToken = null)
        {
            return TestHost.Factory.GetProcessValueRepositoryAsync(TestHost.As("alice")).Result.GetValues(query, skipToken).Result;
        }

        private static HistorianQueryParameter Query(string mode, params string[] tags)
        {
            // One-hour window from Start with the Extended quality rule and a 900000 ms (15 min)
            // resolution; tests change single properties afterwards.
            return new HistorianQueryParameter { FullyQualifiedTagNames = tags, StartTime = Start, EndTime = Start.AddHours(1), RetrievalMode = mode, QualityRule = "Extended", Resolution = 900000 };
        }

        private static SummaryQueryParameter Summary(long resolution, int minutes, params string[] tags)
        {
            // Cyclic window of the given number of minutes from Start; the resolution is in
            // milliseconds.
            return new SummaryQueryParameter { FullyQualifiedTagNames = tags, StartTime = Start, EndTime = Start.AddMinutes(minutes), RetrievalMode = "Cyclic", Resolution = resolution };
        }

        /// <summary>
        /// The same time as the host receives it from a caller two hours east of UTC.
        /// </summary>
        private static DateTimeOffset East(DateTimeOffset? time) => time.Value.ToOffset(TimeSpan.FromHours(2));

        /// <summary>
        /// The skip token a page returned, as the host hands it back for the next page.
        /// </summary>
        private static IDictionary<string, object> Token<T>(RepositoryResponse<T> page)
        {
            // The header holds a JSON object, unlike the search scroll id, which the search tests
            // show is not JSON.
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(page.Headers["SkipToken"]);
        }
    }
}
