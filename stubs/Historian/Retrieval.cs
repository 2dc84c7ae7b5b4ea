// Stand-in for the historian retrieval server and its client queries: rows computed from the raw samples in the stand-in Runtime database.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;

namespace ElleLix.Historian
{
    public class RetrievalProxy
    {
        public RetrievalProxy(string serverName, string userName, string password, bool integratedSecurity)
        {
            ServerName = serverName;
        }

        internal string ServerName { get; }
    }

    public class HistoryQuery
    {
        private static readonly QueryErrors Errors = new QueryErrors(HistorianAccessError.ErrorValue.NoData, HistorianAccessError.ErrorValue.NoTagFound, HistorianAccessError.ErrorValue.InvalidQueryId);

        private readonly RunningQuery<HistoryQueryResult> rows;

        public HistoryQuery(RetrievalProxy proxy, string sessionId, Guid queryId)
        {
            rows = new RunningQuery<HistoryQueryResult>(proxy, Errors, queryId);
        }

        public Guid QueryId => rows.QueryId;

        public HistoryQueryResult QueryResult => rows.Current;

        public bool StartQuery(NamespaceHistoryQueryArgs args, out LazyHistoryQueryAccessError error)
        {
            HistorianAccessError failure = rows.Start(args.SkipRows, args.BatchSize, () => RetrievalServer.History(args));
            error = failure == null ? null : new LazyHistoryQueryAccessError { Error = failure };
            return failure == null;
        }

        public bool MoveNext(out LazyHistoryQueryAccessError error)
        {
            error = null;
            return rows.MoveNext();
        }

        public bool EndQuery(out LazyHistoryQueryAccessError error)
        {
            error = null;
            return rows.End();
        }
    }

    public class AnalogSummaryQuery
    {
        private static readonly QueryErrors Errors = new QueryErrors(HistorianAccessError.ErrorValue.NoData, HistorianAccessError.ErrorValue.NoTagFound, HistorianAccessError.ErrorValue.NoDataExists);

        private readonly RunningQuery<AnalogSummaryQueryResult> rows;

        public AnalogSummaryQuery(RetrievalProxy proxy, string sessionId, Guid queryId)
        {
            rows = new RunningQuery<AnalogSummaryQueryResult>(proxy, Errors, queryId);
        }

        public Guid QueryId => rows.QueryId;

        public AnalogSummaryQueryResult QueryResult => rows.Current;

        public bool StartQuery(NamespaceAnalogSummaryQueryArgs args, out HistorianAccessError error)
        {
            error = rows.Start(args.SkipRows, args.BatchSize, () => RetrievalServer.AnalogSummary(args));
            return error == null;
        }

        public bool MoveNext(ref HistorianAccessError error) => rows.MoveNext();

        public bool EndQuery(ref HistorianAccessError error) => rows.End();
    }

    public class StateSummaryQuery
    {
        private static readonly QueryErrors Errors = new QueryErrors(HistorianAccessError.ErrorValue.Historian_Server_No_Data, HistorianAccessError.ErrorValue.Historian_Server_No_Valid_Data, HistorianAccessError.ErrorValue.Historian_Server_No_Data);

        private readonly RunningQuery<StateSummaryQueryResult> rows;

        public StateSummaryQuery(RetrievalProxy proxy, string sessionId, Guid queryId)
        {
            rows = new RunningQuery<StateSummaryQueryResult>(proxy, Errors, queryId);
        }

        public Guid QueryId => rows.QueryId;

        public StateSummaryQueryResult QueryResult => rows.Current;

        public bool StartQuery(NamespaceStateSummaryQueryArgs args, out HistorianAccessError error)
        {
            error = rows.Start(args.SkipRows, args.BatchSize, () => RetrievalServer.StateSummary(args));
            return error == null;
        }

        public bool MoveNext(ref HistorianAccessError error) => rows.MoveNext();

        public bool EndQuery(ref HistorianAccessError error) => rows.End();
    }

    /// <summary>
    /// The error each kind of query answers with: no rows to give, a tag the server does not know, a query id that is finished or unknown.
    /// </summary>
    internal sealed class QueryErrors
    {
        internal QueryErrors(HistorianAccessError.ErrorValue noData, HistorianAccessError.ErrorValue noTag, HistorianAccessError.ErrorValue finished)
        {
            NoData = noData;
            NoTag = noTag;
            Finished = finished;
        }

        internal HistorianAccessError.ErrorValue NoData { get; }
        internal HistorianAccessError.ErrorValue NoTag { get; }
        internal HistorianAccessError.ErrorValue Finished { get; }
    }

    /// <summary>
    /// A query's rows on the server: computed once when the query starts, kept under its query id until it ends, so that
    /// a later page (SkipRows, BatchSize) resumes the same fixed-order row list.
    /// </summary>
    internal sealed class RunningQuery<T> where T : class
    {
        private static readonly Dictionary<Guid, List<T>> Running = new Dictionary<Guid, List<T>>();

        private readonly RetrievalProxy proxy;
        private readonly QueryErrors errors;
        private List<T> rows;
        private int position;
        private int end;

        internal RunningQuery(RetrievalProxy proxy, QueryErrors errors, Guid queryId)
        {
            this.proxy = proxy;
            this.errors = errors;
            QueryId = queryId;
        }

        internal Guid QueryId { get; private set; }

        internal T Current { get; private set; }

        internal HistorianAccessError Start(uint skipRows, uint batchSize, Func<List<T>> compute)
        {
            if (QueryId == Guid.Empty)
            {
                try
                {
                    rows = compute();
                }
                catch (KeyNotFoundException ex)
                {
                    return Error(errors.NoTag, ex.Message);
                }

                QueryId = Guid.NewGuid();
                lock (Running)
                {
                    Running[QueryId] = rows;
                }
            }
            else
            {
                lock (Running)
                {
                    if (!Running.TryGetValue(QueryId, out rows))
                    {
                        return Error(errors.Finished, "The query " + QueryId + " is finished or unknown.");
                    }
                }
            }

            position = (int)Math.Min(skipRows, (uint)rows.Count) - 1;
            end = (int)Math.Min((long)rows.Count, batchSize == 0 ? rows.Count : (long)skipRows + batchSize);
            return position + 1 < end ? null : Error(errors.NoData, "No data for the query.");
        }

        internal bool MoveNext()
        {
            Current = position + 1 < end ? rows[++position] : null;
            return Current != null;
        }

        internal bool End()
        {
            lock (Running)
            {
                Running.Remove(QueryId);
            }

            return true;
        }

        private HistorianAccessError Error(HistorianAccessError.ErrorValue code, string description)
        {
            return new HistorianAccessError { ErrorCode = code, ErrorType = HistorianAccessError.ErrorTypeValue.Custom, ServerName = proxy.ServerName, ErrorDescription = description };
        }
    }

    /// <summary>
    /// A stored raw sample.
    /// </summary>
    internal sealed class Sample
    {
        internal DateTime Time { get; set; }
        internal double? Value { get; set; }
        internal string Text { get; set; }
        internal int Quality { get; set; }
    }

    /// <summary>
    /// A tag and its samples from the last one before the query's start to the first one after its end.
    /// </summary>
    internal sealed class StoredTag
    {
        internal string Name { get; set; }
        internal HistorianDataType DataType { get; set; }
        internal HistorianInterpolationType Interpolation { get; set; }
        internal List<Sample> Samples { get; } = new List<Sample>();

        internal bool IsString => DataType == HistorianDataType.StringType || DataType == HistorianDataType.WideStringType;

        /// <summary>
        /// The sample's state: its text for a string tag, else its value (null when it has none).
        /// </summary>
        internal object StateOf(Sample sample) => IsString ? sample.Text : (object)sample.Value;

        /// <summary>
        /// The index of the last sample at or before the time, -1 when there is none.
        /// </summary>
        internal int IndexAt(DateTime time)
        {
            int low = 0, high = Samples.Count - 1, found = -1;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                if (Samples[middle].Time <= time)
                {
                    found = middle;
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            return found;
        }

        /// <summary>
        /// Interpolated values are linear for numeric tags whose interpolation (asked for, else the tag's, else linear for
        /// real numbers and stair-step for the rest) is Linear.
        /// </summary>
        internal bool IsLinear(HistorianInterpolationType asked)
        {
            HistorianInterpolationType type = asked == HistorianInterpolationType.useSystemDefault ? Interpolation : asked;
            if (type == HistorianInterpolationType.useSystemDefault)
            {
                type = DataType == HistorianDataType.Real4Type || DataType == HistorianDataType.Real8Type ? HistorianInterpolationType.Linear : HistorianInterpolationType.StairStep;
            }

            return !IsString && type == HistorianInterpolationType.Linear;
        }
    }

    /// <summary>
    /// One stretch of time a tag held one state: from the sample that entered it to the sample that left it.
    /// </summary>
    internal sealed class StateRun
    {
        internal object State { get; set; }
        internal DateTime Start { get; set; }
        internal DateTime End { get; set; } = DateTime.MaxValue;
        internal uint Quality { get; set; }
    }

    /// <summary>
    /// The retrieval server's work: the rows of each query computed from the stored samples.
    /// </summary>
    internal static class RetrievalServer
    {
        private const uint Good = 192;
        private const uint Uncertain = 64;
        private const uint Bad = 0;

        /// <summary>
        /// Full: every stored sample; Delta: the samples whose value differs from the last one given; Cyclic: the last value
        /// at or before each cycle boundary; Interpolated: linear between the neighbours at each boundary.
        /// </summary>
        internal static List<HistoryQueryResult> History(NamespaceHistoryQueryArgs args)
        {
            var rows = new List<HistoryQueryResult>();
            foreach (StoredTag tag in Load(args.TagNames, args.StartDateTime, args.EndDateTime))
            {
                if (args.RetrievalMode == HistorianRetrievalMode.Full || args.RetrievalMode == HistorianRetrievalMode.Delta)
                {
                    Sample given = null;
                    foreach (Sample sample in tag.Samples.Where(s => s.Time >= args.StartDateTime && s.Time <= args.EndDateTime))
                    {
                        if (args.RetrievalMode == HistorianRetrievalMode.Full || given == null || !Equals(tag.StateOf(given), tag.StateOf(sample)))
                        {
                            rows.Add(HistoryRow(tag, sample.Time, sample, sample.Value));
                            given = sample;
                        }
                    }

                    continue;
                }

                bool linear = args.RetrievalMode == HistorianRetrievalMode.Interpolated && tag.IsLinear(args.InterpolationType);
                foreach (DateTime time in Boundaries(args.StartDateTime, args.EndDateTime, args.Resolution))
                {
                    int index = tag.IndexAt(time);
                    Sample before = index < 0 ? null : tag.Samples[index];
                    Sample after = index + 1 < tag.Samples.Count ? tag.Samples[index + 1] : null;
                    double? value = before?.Value;
                    if (linear && value != null && after?.Value != null && before.Time < time)
                    {
                        value += (after.Value - value) * (time - before.Time).Ticks / (after.Time - before.Time).Ticks;
                    }

                    rows.Add(HistoryRow(tag, time, before, value));
                }
            }

            return rows;
        }

        /// <summary>
        /// One row per tag and cycle. The tag's value holds from each sample to the next; the value held at the cycle's start
        /// counts as the cycle's first value. Average, standard deviation and integral (value x seconds) are time-weighted over
        /// the time a value is known; PercentGood is the part of the cycle with a good value.
        /// </summary>
        internal static List<AnalogSummaryQueryResult> AnalogSummary(NamespaceAnalogSummaryQueryArgs args)
        {
            var rows = new List<AnalogSummaryQueryResult>();
            List<StoredTag> sliceBy = Load(args.SliceByTagNames, args.StartDateTime, args.EndDateTime);
            foreach (StoredTag tag in Load(args.TagNames, args.StartDateTime, args.EndDateTime))
            {
                foreach (Tuple<DateTime, DateTime> cycle in Cycles(args.StartDateTime, args.EndDateTime, args.Resolution))
                {
                    rows.Add(AnalogRow(tag, cycle.Item1, cycle.Item2, sliceBy));
                }
            }

            return rows;
        }

        /// <summary>
        /// One row per tag, cycle and state held in the cycle (ordered by state; at most MaxStates). Times are in milliseconds;
        /// the split figures take every stretch of the state cut at the cycle's bounds, the contained ones only the stretches
        /// that began and ended inside the cycle.
        /// </summary>
        internal static List<StateSummaryQueryResult> StateSummary(NamespaceStateSummaryQueryArgs args)
        {
            var rows = new List<StateSummaryQueryResult>();
            var order = Comparer<object>.Create((a, b) => a is double x ? x.CompareTo((double)b) : string.CompareOrdinal((string)a, (string)b));
            foreach (StoredTag tag in Load(args.TagNames, args.StartDateTime, args.EndDateTime))
            {
                List<StateRun> runs = Runs(tag);
                foreach (Tuple<DateTime, DateTime> cycle in Cycles(args.StartDateTime, args.EndDateTime, args.Resolution))
                {
                    var states = runs.Where(r => r.Start < cycle.Item2 && r.End > cycle.Item1).GroupBy(r => r.State).OrderBy(g => g.Key, order);
                    foreach (var state in states.Take(args.MaxStates == 0 ? int.MaxValue : (int)args.MaxStates))
                    {
                        rows.Add(StateRow(tag, cycle.Item1, cycle.Item2, state.ToList()));
                    }
                }
            }

            return rows;
        }

        private static HistoryQueryResult HistoryRow(StoredTag tag, DateTime time, Sample sample, double? value)
        {
            uint quality = sample == null ? Bad : (uint)sample.Quality;
            uint kind = QualityKind(quality);
            return new HistoryQueryResult
            {
                TagName = tag.Name,
                Value = tag.IsString || value == null ? double.NaN : value.Value,
                StringValue = tag.IsString && sample?.Text != null ? sample.Text : "NULL",
                EndDateTime = time,
                OpcQuality = quality,
                Quality = kind == Good ? 0u : kind == Uncertain ? 16u : 1u,
                QualityDetail = kind,
            };
        }

        private static AnalogSummaryQueryResult AnalogRow(StoredTag tag, DateTime start, DateTime end, List<StoredTag> sliceBy)
        {
            var points = new List<Tuple<DateTime, double, double>>();
            double good = 0;
            for (int i = Math.Max(tag.IndexAt(start), 0); i < tag.Samples.Count && tag.Samples[i].Time < end; i++)
            {
                Sample sample = tag.Samples[i];
                DateTime from = sample.Time < start ? start : sample.Time;
                DateTime to = i + 1 < tag.Samples.Count && tag.Samples[i + 1].Time < end ? tag.Samples[i + 1].Time : end;
                if (tag.IsString || sample.Value == null)
                {
                    continue;
                }

                points.Add(Tuple.Create(from, sample.Value.Value, (to - from).TotalSeconds));
                good += QualityKind((uint)sample.Quality) == Good ? (to - from).TotalSeconds : 0;
            }

            double known = points.Sum(p => p.Item3);
            double integral = points.Sum(p => p.Item2 * p.Item3);
            double average = known > 0 ? integral / known : double.NaN;
            double percentGood = good / (end - start).TotalSeconds * 100;
            var first = points.FirstOrDefault();
            var last = points.LastOrDefault();
            var minimum = points.OrderBy(p => p.Item2).FirstOrDefault();
            var maximum = points.OrderByDescending(p => p.Item2).FirstOrDefault();
            uint quality = percentGood >= 100 ? Good : known > 0 ? Uncertain : Bad;
            return new AnalogSummaryQueryResult
            {
                TagName = tag.Name,
                StartDateTime = start,
                EndDateTime = end,
                OpcQuality = quality,
                QualityDetail = quality,
                PercentGood = percentGood,
                First = first?.Item2 ?? double.NaN,
                FirstDateTime = first?.Item1 ?? start,
                Last = last?.Item2 ?? double.NaN,
                LastDateTime = last?.Item1 ?? start,
                Minimum = minimum?.Item2 ?? double.NaN,
                MinimumDateTime = minimum?.Item1 ?? start,
                Maximum = maximum?.Item2 ?? double.NaN,
                MaximumDateTime = maximum?.Item1 ?? start,
                Average = average,
                StdDev = known > 0 ? Math.Sqrt(points.Sum(p => (p.Item2 - average) * (p.Item2 - average) * p.Item3) / known) : double.NaN,
                Integral = integral,
                ValueCount = (uint)points.Count,
                States = sliceBy.Select(s => Tuple.Create(s.Name, s.IndexAt(start) < 0 ? null : s.StateOf(s.Samples[s.IndexAt(start)]))).ToList(),
            };
        }

        private static StateSummaryQueryResult StateRow(StoredTag tag, DateTime start, DateTime end, List<StateRun> runs)
        {
            double cycle = (end - start).TotalMilliseconds;
            List<double> split = runs.Select(r => ((r.End < end ? r.End : end) - (r.Start > start ? r.Start : start)).TotalMilliseconds).ToList();
            List<double> contained = runs.Where(r => r.Start >= start && r.End <= end).Select(r => (r.End - r.Start).TotalMilliseconds).ToList();
            object state = runs[0].State;
            uint quality = runs.Min(r => r.Quality);
            return new StateSummaryQueryResult
            {
                TagName = tag.Name,
                StartDateTime = start,
                EndDateTime = end,
                LastDateTime = runs[runs.Count - 1].Start > start ? runs[runs.Count - 1].Start : start,
                OpcQuality = quality,
                QualityDetail = quality,
                Value = state is double number ? number : double.NaN,
                StringValue = state as string,
                StateCount = (uint)split.Count,
                StateTimeTotal = split.Sum(),
                StateTimeMinimum = split.Min(),
                StateTimeMaximum = split.Max(),
                StateTimeAverage = split.Average(),
                StateTimePercent = split.Sum() / cycle * 100,
                ContainedStateCount = (uint)contained.Count,
                StateTimeTotalContained = contained.Sum(),
                StateTimeMinimumContained = contained.Count == 0 ? 0 : contained.Min(),
                StateTimeMaximumContained = contained.Count == 0 ? 0 : contained.Max(),
                StateTimeAverageContained = contained.Count == 0 ? 0 : contained.Average(),
                StateTimePercentContained = contained.Sum() / cycle * 100,
            };
        }

        /// <summary>
        /// The stretches of the tag's states: consecutive samples of one state make one stretch; a sample without a value
        /// ends a stretch and begins none.
        /// </summary>
        private static List<StateRun> Runs(StoredTag tag)
        {
            var runs = new List<StateRun>();
            StateRun current = null;
            foreach (Sample sample in tag.Samples)
            {
                object state = tag.StateOf(sample);
                if (current != null && Equals(current.State, state))
                {
                    current.Quality = Math.Min(current.Quality, QualityKind((uint)sample.Quality));
                    continue;
                }

                if (current != null)
                {
                    current.End = sample.Time;
                }

                current = state == null ? null : new StateRun { State = state, Start = sample.Time, Quality = QualityKind((uint)sample.Quality) };
                if (current != null)
                {
                    runs.Add(current);
                }
            }

            return runs;
        }

        /// <summary>
        /// The OPC quality's kind: good (192), uncertain (64) or bad (0).
        /// </summary>
        private static uint QualityKind(uint opcQuality)
        {
            uint kind = opcQuality & 0xC0;
            return kind == Good || kind == Uncertain ? kind : Bad;
        }

        /// <summary>
        /// The cycle boundaries: every Resolution ms from the start up to the end; with Resolution 0, the start and the end.
        /// </summary>
        private static IEnumerable<DateTime> Boundaries(DateTime start, DateTime end, ulong resolution)
        {
            long step = resolution == 0 ? Math.Max((end - start).Ticks, 1) : (long)resolution * TimeSpan.TicksPerMillisecond;
            for (DateTime time = start; time <= end; time = time.AddTicks(step))
            {
                yield return time;
            }
        }

        /// <summary>
        /// The cycles: Resolution ms each from the start, the last one cut at the end; with Resolution 0, one cycle over the whole range.
        /// </summary>
        private static IEnumerable<Tuple<DateTime, DateTime>> Cycles(DateTime start, DateTime end, ulong resolution)
        {
            long step = resolution == 0 ? (end - start).Ticks : (long)resolution * TimeSpan.TicksPerMillisecond;
            for (DateTime time = start; time < end; time = time.AddTicks(step))
            {
                yield return Tuple.Create(time, time.AddTicks(step) < end ? time.AddTicks(step) : end);
            }
        }

        /// <summary>
        /// Reads the tags from the Tag table (a name it lacks is an unknown tag) and their samples from the History table.
        /// </summary>
        private static List<StoredTag> Load(StringCollection names, DateTime start, DateTime end)
        {
            var tags = new List<StoredTag>();
            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["Runtime"].ConnectionString))
            {
                connection.Open();
                foreach (string name in names)
                {
                    var tag = new StoredTag { Name = name };
                    using (var command = new SqlCommand("SELECT DataType, InterpolationType FROM Tag WHERE TagName = @TagName", connection))
                    {
                        command.Parameters.AddWithValue("@TagName", name);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.Read())
                            {
                                throw new KeyNotFoundException("Tag '" + name + "' was not found.");
                            }

                            tag.DataType = (HistorianDataType)Enum.Parse(typeof(HistorianDataType), reader.GetString(0), true);
                            HistorianInterpolationType interpolation;
                            tag.Interpolation = Enum.TryParse(reader.GetString(1), true, out interpolation) ? interpolation : HistorianInterpolationType.useSystemDefault;
                        }
                    }

                    using (var command = new SqlCommand(
                        "SELECT DateTime, Value, StringValue, Quality FROM History WHERE TagName = @TagName" +
                        " AND DateTime >= IFNULL((SELECT MAX(DateTime) FROM History WHERE TagName = @TagName AND DateTime < @Start), @Start)" +
                        " AND DateTime <= IFNULL((SELECT MIN(DateTime) FROM History WHERE TagName = @TagName AND DateTime > @End), @End)" +
                        " ORDER BY DateTime, rowid", connection))
                    {
                        command.Parameters.AddWithValue("@TagName", name);
                        command.Parameters.AddWithValue("@Start", start);
                        command.Parameters.AddWithValue("@End", end);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                tag.Samples.Add(new Sample
                                {
                                    Time = reader.GetDateTime(0),
                                    Value = reader.IsDBNull(1) ? (double?)null : reader.GetDouble(1),
                                    Text = reader.IsDBNull(2) ? null : reader.GetString(2),
                                    Quality = reader.GetInt32(3),
                                });
                            }
                        }
                    }

                    tags.Add(tag);
                }
            }

            return tags;
        }
    }
}
