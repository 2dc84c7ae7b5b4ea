using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;
using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Analog = ElleLix.Historian.Models.AnalogStatistics;
using State = ElleLix.Historian.Models.StateStatistics;

namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// Provides analog and state summary functionality from a historian.
    ///
    /// This Repository returns the following two kinds of statistics.
    /// 1. Analog statistics relevant to analog tags like average, standard deviation, integral, time first, time last,
    ///    min, time min, max, time max, number of values, and input quality percent good
    /// 2. State statistics for state tags like state average, state count, state maximum, state minimum, state total,
    ///    state time split, state time contained, string text of value, and value.
    /// </summary>
    public class SummaryRepository : ISummaryRepository, IDisposable
    {
        /// <summary>
        /// Reference to an instance of the Retrieval Proxy
        /// </summary>
        private static RetrievalProxy RetrievalProxy;

        /// <summary>
        /// The session identifier used for historian queries.
        /// </summary>
        private static readonly string SessionId;

        /// <summary>
        /// Used to detect whether the class has been disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Initializes the static members of the <see cref="SummaryRepository"/> class.
        /// </summary>
        static SummaryRepository()
        {
            // One session id per process. It is used only when a query brings none of its own.
            SessionId = Guid.NewGuid().ToString();
            // A single proxy is shared by every instance and by both the analog and state queries.
            RetrievalProxy = new RetrievalProxy(".", string.Empty, string.Empty, false);
        }

        /// <summary>
        /// Gets or sets the repository factory.
        /// </summary>
        /// <value>The repository factory.</value>
        internal RepositoryFactory RepositoryFactory { get; set; }

        #region ISummaryRepository Implementation

        /// <summary>
        /// Gets summary values
        /// </summary>
        /// <param name="queryParam">Query parameter passed by caller</param>
        /// <returns>Task containing repository object</returns>
        public Task<RepositoryResponse<Summary>> GetValues(SummaryQueryParameter queryParam)
        {
            // The summary queries finish before this call returns, so disposing the source
            // afterwards leaves no pending work holding the token.
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                cancellationTokenSource.CancelAfter(30000);
                return GetValues(cancellationTokenSource.Token, queryParam);
            }
        }

        /// <summary>
        /// Gets the summary values.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="queryParam">The query parameter.</param>
        /// <returns><see cref="Task"/> containing <see cref="RepositoryResponse{T}"/> object</returns>
        public Task<RepositoryResponse<Summary>> GetValues(CancellationToken cancellationToken, SummaryQueryParameter queryParam)
        {
            List<Summary> results = new List<Summary>();
            NameValueCollection responseHeaders = new NameValueCollection();
            // Rejects any mode but Cyclic before any arguments are built, so the builders' Cyclic
            // fallback only ever stands in for a blank mode.
            Helper.ValidateSummaryRetrievalMode(queryParam);

            // StartTime and EndTime are required; .Value throws InvalidOperationException when
            // either is null.
            DateTime startDateTimeUtc = queryParam.StartTime.Value.UtcDateTime;
            DateTime endDateTimeUtc = queryParam.EndTime.Value.UtcDateTime;

            var analogArgs =
                CreateNamespaceAnalogSummaryQueryArgs(queryParam, startDateTimeUtc, endDateTimeUtc);
            var stateArgs =
                CreateNamespaceStateSummaryQueryArgs(queryParam, startDateTimeUtc, endDateTimeUtc);

            // Both queries get the same tag list. Analog and state results for one tag and one
            // period then share a key and can be merged.
            foreach (var tagName in queryParam.FullyQualifiedTagNames)
            {
                analogArgs.TagNames.Add(tagName);
                stateArgs.TagNames.Add(tagName);
            }

            var sessionId = string.IsNullOrWhiteSpace(queryParam.SessionId) ? SessionId : queryParam.SessionId;
            // Each helper runs its query to the end before returning a completed task. The analog
            // query therefore finishes before the state query starts, and the Waits below return
            // at once. Query errors are thrown directly from these calls, not wrapped in an
            // AggregateException.
            var analogStatisticsTask = GetAnalogStatistics(analogArgs, sessionId, queryParam.IsEvaluateAnalogSummary);
            var stateStatisticsTask = GetStateStatistics(stateArgs, sessionId, queryParam.IsEvaluateStateSummary);

            analogStatisticsTask.Wait();
            stateStatisticsTask.Wait();

            var analogSummaryValues = analogStatisticsTask.Result;
            var stateSummaryValues = stateStatisticsTask.Result;

            // Summaries are grouped by tag name. Each list holds one summary per period for that
            // tag.
            Dictionary<string, List<Summary>> combinedSummaryValues =
                MergeSummaryResult(analogSummaryValues.Item1, stateSummaryValues.Item1);

            foreach (var fullyQualifiedName in combinedSummaryValues.Keys)
            {
                // Cancellation is checked only while copying results, after both queries have
                // finished. It cuts the result short without throwing.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                foreach (var value in combinedSummaryValues[fullyQualifiedName])
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    results.Add(value);
                }
            }

            // The header is "True" when either query met a row flagged MaximumTagCountExceeded.
            bool isLicenseViolation = analogSummaryValues.Item2 || stateSummaryValues.Item2;
            responseHeaders.Add("LicenseViolation", isLicenseViolation.ToString());
            return Task.FromResult(new RepositoryResponse<Summary>(results, results.Count, responseHeaders));
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="SummaryRepository" /> class.
        /// </summary>
        ~SummaryRepository()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes SummaryRepository object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion 

        #region Protected Implementation
        /// <summary>
        /// Dispose API
        /// </summary>
        /// <param name="disposing">Boolean to determine whether to release unmanaged resources</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }
        #endregion

        #region Private Implementation
        /// <summary>
        /// Merge Analog and State Summary Values together
        /// </summary>
        /// <param name="analogSummaryValues">Dictionary containing Analog Statistics</param>
        /// <param name="stateSummaryValues">Dictionary containing State Statistics</param>
        /// <returns>Merged Summary Values</returns>
        private Dictionary<string, List<Summary>> MergeSummaryResult(Dictionary<string, Summary> analogSummaryValues, Dictionary<string, Summary> stateSummaryValues)
        {
            Dictionary<string, List<Summary>> mergedSummary = new Dictionary<string, List<Summary>>();
            // Union keeps the keys of its first sequence first, so the dictionary with more
            // entries decides the order of the output. A key present in both appears once.
            IEnumerable<string> combinedKeys = stateSummaryValues.Keys.Union(analogSummaryValues.Keys);

            if (analogSummaryValues.Count > stateSummaryValues.Count)
            {
                combinedKeys = analogSummaryValues.Keys.Union(stateSummaryValues.Keys);
            }
            foreach (var key in combinedKeys)
            {
                Summary mergedValue;
                // When a tag and period have both kinds of result, the analog summary is kept and
                // the state lists are copied onto it. This changes the analog Summary object in
                // place.
                if (analogSummaryValues.ContainsKey(key))
                {
                    mergedValue = analogSummaryValues[key];
                    if (stateSummaryValues.ContainsKey(key))
                    {
                        mergedValue.Split = stateSummaryValues[key].Split;
                        mergedValue.Contained = stateSummaryValues[key].Contained;
                    }
                }
                else
                {
                    // Reached only for keys found in the state results alone.
                    mergedValue = stateSummaryValues[key];
                }

                // Several periods of one tag share a list, in the order their keys came from the
                // union.
                if (!mergedSummary.ContainsKey(mergedValue.FullyQualifiedName))
                {
                    mergedSummary.Add(mergedValue.FullyQualifiedName, new List<Summary>());
                }

                List<Summary> summary = mergedSummary[mergedValue.FullyQualifiedName];
                summary.Add(mergedValue);
                mergedSummary[mergedValue.FullyQualifiedName] = summary;
            }

            return mergedSummary;
        }

        /// <summary>
        /// Create <see cref="NamespaceAnalogSummaryQueryArgs"/> from the Query Parameters
        /// </summary>
        /// <param name="queryParam"><see cref="QueryParameter"/> object containing query criteria</param>
        /// <param name="startDateTime">The start date time.</param>
        /// <param name="endDateTime">The end date time.</param>
        /// <returns> <see cref="NamespaceAnalogSummaryQueryArgs"/></returns>
        private NamespaceAnalogSummaryQueryArgs CreateNamespaceAnalogSummaryQueryArgs(SummaryQueryParameter queryParam, DateTime startDateTime, DateTime endDateTime)
        {
            var queryArgs = new NamespaceAnalogSummaryQueryArgs();
            queryArgs.DataVersion = Helper.ConvertToHistorianDataVersion(queryParam.Version);
            ODataRetrievalMode genericRetrievalMode;
            // An unparsable mode falls back to Cyclic, the only mode that
            // ValidateSummaryRetrievalMode lets through.
            queryArgs.RetrievalMode = Enum.TryParse(queryParam.RetrievalMode, true, out genericRetrievalMode) ? (HistorianRetrievalMode)genericRetrievalMode : HistorianRetrievalMode.Cyclic;
            queryArgs.EndDateTime = endDateTime;
            queryArgs.StartDateTime = startDateTime;
            queryArgs.Resolution = (ulong)queryParam.Resolution;
            // A Top of 0 means a batch of 5000 rows.
            queryArgs.BatchSize = queryParam.Top == 0 ? 5000u : (uint)queryParam.Top;
            // AUTOSUMMARYDATA is used whenever the caller gives no option.
            queryArgs.Option = string.IsNullOrWhiteSpace(queryParam.Option) ? "AUTOSUMMARYDATA" : queryParam.Option;

            return queryArgs;
        }

        /// <summary>
        /// Create <see cref="NamespaceStateSummaryQueryArgs"/> from the Query Parameters
        /// </summary>
        /// <param name="queryParam"><see cref="QueryParameter"/> object containing query criteria</param>
        /// <param name="startDateTime">The start date time.</param>
        /// <param name="endDateTime">The end date time.</param>
        /// <returns> <see cref="NamespaceStateSummaryQueryArgs"/></returns>
        private NamespaceStateSummaryQueryArgs CreateNamespaceStateSummaryQueryArgs(SummaryQueryParameter queryParam, DateTime startDateTime, DateTime endDateTime)
        {
            var queryArgs = new NamespaceStateSummaryQueryArgs();
            queryArgs.DataVersion = Helper.ConvertToHistorianDataVersion(queryParam.Version);
            ODataRetrievalMode genericRetrievalMode;
            queryArgs.RetrievalMode = Enum.TryParse(queryParam.RetrievalMode, true, out genericRetrievalMode) ? (HistorianRetrievalMode)genericRetrievalMode : HistorianRetrievalMode.Cyclic;
            queryArgs.EndDateTime = endDateTime;
            queryArgs.StartDateTime = startDateTime;
            queryArgs.Resolution = (ulong)queryParam.Resolution;
            // This limit is fixed and is not taken from the query parameters.
            queryArgs.MaxStates = 100;
            // A Top of 0 means a batch of 5000 rows. For state queries the batch counts result
            // rows, and one period can have several rows.
            queryArgs.BatchSize = queryParam.Top == 0 ? 5000u : (uint)queryParam.Top;

            return queryArgs;
        }

        /// <summary>
        /// Gets the analog statistics
        /// </summary>
        /// <param name="queryArgs">QueryArgs to call Retrieval Proxy with.</param>
        /// <param name="sessionId">SessionId to use for historian calls.</param>
        /// <param name="isEvaluate">Flag which indicates whether to evaluate analog statistics. If this Flag is set to false empty dictionary will be returned.</param>
        /// <returns><see cref="Dictionary{TKey, TValue}"/> containing analog summary statistics.</returns>
        private Task<Tuple<Dictionary<string, Summary>, bool>> GetAnalogStatistics(NamespaceAnalogSummaryQueryArgs queryArgs, string sessionId, bool isEvaluate)
        {
            HistorianAccessError error = null;
            var analogStatistics = new Dictionary<string, Summary>();
            // Skipping the query yields an empty dictionary and no license violation, so the merge
            // uses only the other kind of result.
            if (!isEvaluate)
            {
                return Task.FromResult(Tuple.Create(analogStatistics, false));
            }

            bool isLicenseViolation = false;
            AnalogSummaryQuery query = new AnalogSummaryQuery(RetrievalProxy, sessionId, Guid.Empty);
            try
            {
                if (!query.StartQuery(queryArgs, out error))
                {
                    // Offline, unreachable, no data and no valid data give an empty result instead
                    // of an error. A failure with no error object throws.
                    if (error == null ||
                        ((error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_Connected_Offline) &&
                         (error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_Unable_To_Connect) &&
                         (error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Data) &&
                         (error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Valid_Data)))
                    {
                        Helper.ThrowQueryErrorException("AnalogSummary StartQuery", error, Helper.LogNamespaceAnalogSummaryQueryArgs(queryArgs), Helper.IsArgumentError(error));
                    }
                }
                else
                {
                    int queryResultCount = 0;
                    do
                    {
                        if (!query.MoveNext(ref error))
                        {
                            break;
                        }

                        if (query.QueryResult != null)
                        {
                            // Flagged rows are left out and only raise the license flag. The
                            // continue goes to the loop condition, so these rows do not count
                            // toward the batch.
                            if (query.QueryResult.QualityDetail == QualityDetail.MaximumTagCountExceeded)
                            {
                                isLicenseViolation = true;
                                continue;
                            }

                            if (query.QueryResult != null)
                            {
                                // The key is tag name plus start time. A second row with the same
                                // tag and start time makes Dictionary.Add throw ArgumentException.
                                analogStatistics.Add(GetKey(query.QueryResult.TagName, query.QueryResult.StartDateTime.ToFileTime()), FromAnalogStatisticsResult(query.QueryResult));
                                queryResultCount++;
                            }
                        }
                    }
                    while (queryResultCount < queryArgs.BatchSize);

                    // The error left by the last MoveNext is checked here; end-of-data codes are
                    // not failures.
                    if (error != null && error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Valid_Data && error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Data)
                    {
                        Helper.ThrowQueryErrorException("AnalogSummary MoveNext", error, Helper.LogNamespaceAnalogSummaryQueryArgs(queryArgs), false);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The query is closed on every path, including after a throw. The error EndQuery
                // reports is not checked.
                query.EndQuery(ref error);
            }

            return Task.FromResult(Tuple.Create(analogStatistics, isLicenseViolation));
        }

        /// <summary>
        /// Gets the state statistics
        /// </summary>
        /// <param name="namespaceStateSummaryQueryArgs">QueryArgs to call Retrieval Proxy with.</param>
        /// <param name="sessionId">SessionId to use for historian calls.</param>
        /// <param name="isEvaluate">Flag which indicates whether to evaluate state statistics. If this Flag is set to false empty dictionary will be returned.</param>
        private Task<Tuple<Dictionary<string, Summary>, bool>> GetStateStatistics(NamespaceStateSummaryQueryArgs namespaceStateSummaryQueryArgs, string sessionId, bool isEvaluate)
        {
            HistorianAccessError error = null;
            var stateStatistics = new Dictionary<string, Summary>();
            if (!isEvaluate)
            {
                return Task.FromResult(Tuple.Create(stateStatistics, false));
            }

            bool isLicenseViolation = false;
            StateSummaryQuery query = new StateSummaryQuery(RetrievalProxy, sessionId, Guid.Empty);
            try
            {
                if (!query.StartQuery(namespaceStateSummaryQueryArgs, out error))
                {
                    if (error == null ||
                        ((error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_Connected_Offline) &&
                         (error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_Unable_To_Connect) &&
                         (error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Data) &&
                         (error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Valid_Data)))
                    {
                        Helper.ThrowQueryErrorException("StateSummary StartQuery", error, Helper.LogNamespaceStateSummaryQueryArgs(namespaceStateSummaryQueryArgs), Helper.IsArgumentError(error));
                    }
                }
                else
                {
                    int queryResultCount = 0;
                    do
                    {
                        // The loop ends when MoveNext reports no more rows or when the batch count
                        // is reached.
                        if (!query.MoveNext(ref error))
                        {
                            break;
                        }

                        if (query.QueryResult != null)
                        {
                            // Flagged rows are left out and only raise the license flag. The
                            // continue goes to the loop condition, so these rows do not count
                            // toward the batch.
                            if (query.QueryResult.QualityDetail == QualityDetail.MaximumTagCountExceeded)
                            {
                                isLicenseViolation = true;
                                continue;
                            }

                            if (query.QueryResult != null)
                            {
                                // Several rows, one per state, can share a tag and period; they
                                // are collected into a single summary.
                                BuildStateStatistics(query.QueryResult, stateStatistics);
                                queryResultCount++;
                            }
                        }
                    }
                    while (queryResultCount < namespaceStateSummaryQueryArgs.BatchSize);

                    // The error left by the last MoveNext is checked here; end-of-data codes are
                    // not failures.
                    if (error != null && error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Valid_Data && error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Data)
                    {
                        Helper.ThrowQueryErrorException("StateSummary MoveNext", error, Helper.LogNamespaceStateSummaryQueryArgs(namespaceStateSummaryQueryArgs), false);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The query is closed on every path, including after a throw. The error EndQuery
                // reports is not checked.
                query.EndQuery(ref error);
            }

            return Task.FromResult(Tuple.Create(stateStatistics, isLicenseViolation));
        }

        /// <summary>
        /// Builds the state statistics
        /// </summary>
        /// <param name="stateSummaryQueryResult">The state summary query result</param>
        /// <param name="summaryDictionary">The state summary dictionary</param>
        private void BuildStateStatistics(StateSummaryQueryResult stateSummaryQueryResult, Dictionary<string, Summary> summaryDictionary)
        {
            // Built the same way as the analog key, so the merge pairs state and analog results
            // for the same tag and start time.
            string stateKeyName = this.GetKey(stateSummaryQueryResult.TagName, stateSummaryQueryResult.StartDateTime.ToFileTime());
            // The first row of a period creates its summary. Later rows only add to its lists.
            if (!summaryDictionary.ContainsKey(stateKeyName))
            {
                summaryDictionary.Add(
                    stateKeyName,
                    new Summary
                    {
                        EndDateTime = stateSummaryQueryResult.EndDateTime,
                        StartDateTime = stateSummaryQueryResult.StartDateTime,
                        FullyQualifiedName = stateSummaryQueryResult.TagName,
                        OpcQuality = (int)stateSummaryQueryResult.OpcQuality,
                        Split = new List<StateStatistics>(),
                        Contained = new List<StateStatistics>()
                    });
            }

            // Every row adds one entry to Split and one to Contained, so the two lists stay the
            // same length and in the same state order.
            List<StateStatistics> splitList = summaryDictionary[stateKeyName].Split as List<StateStatistics>;
            splitList?.Add(CreateSplitStateStatistics(stateSummaryQueryResult));

            List<StateStatistics> containedList = summaryDictionary[stateKeyName].Contained as List<StateStatistics>;
            containedList?.Add(CreateContainedStateStatistics(stateSummaryQueryResult));
        }

        /// <summary>
        /// Create a contained State Statistics object.
        /// </summary>
        /// <param name="stateSummaryQueryResult">The State summary QueryResult object</param>
        private StateStatistics CreateContainedStateStatistics(StateSummaryQueryResult stateSummaryQueryResult)
        {
            // Holds the statistics for state occurrences contained in the period;
            // CreateSplitStateStatistics takes the split figures from the same row.
            return new StateStatistics
            {
                Average = stateSummaryQueryResult.StateTimeAverageContained,
                Count = stateSummaryQueryResult.ContainedStateCount,
                Maximum = stateSummaryQueryResult.StateTimeMaximumContained,
                Minimum = stateSummaryQueryResult.StateTimeMinimumContained,
                Percent = stateSummaryQueryResult.StateTimePercentContained,
                Text = stateSummaryQueryResult.StringValue,
                Total = stateSummaryQueryResult.StateTimeTotalContained,
                Value = stateSummaryQueryResult.Value,
                LastDateTime = stateSummaryQueryResult.LastDateTime
            };
        }

        /// <summary>
        /// Create a split State Statistics object.
        /// </summary>
        /// <param name="stateSummaryQueryResult">The summary query result</param>
        private static StateStatistics CreateSplitStateStatistics(StateSummaryQueryResult stateSummaryQueryResult)
        {
            return new StateStatistics
            {
                Average = stateSummaryQueryResult.StateTimeAverage,
                Count = stateSummaryQueryResult.StateCount,
                Maximum = stateSummaryQueryResult.StateTimeMaximum,
                Minimum = stateSummaryQueryResult.StateTimeMinimum,
                Percent = stateSummaryQueryResult.StateTimePercent,
                Text = stateSummaryQueryResult.StringValue,
                Total = stateSummaryQueryResult.StateTimeTotal,
                Value = stateSummaryQueryResult.Value,
                LastDateTime = stateSummaryQueryResult.LastDateTime
            };
        }

        /// <summary>
        /// Get a key using tag name and fileStartTime.
        /// </summary>
        /// <param name="tagName">Tag Name</param>
        /// <param name="fileStartTime">File Start Time</param>
        /// <returns>Key.</returns>
        private string GetKey(string tagName, long fileStartTime)
        {
            // ToFileTime turns the start time into 100-nanosecond ticks since 1601 UTC. For
            // example, tag "T1" with file time 133000000000000000 gives "T1:133000000000000000". A
            // tag name that contains ':' still works, because the time is always the last part.
            return tagName + ":" + fileStartTime.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Creates a <see cref="Summary"/> object from <see cref="AnalogSummaryQueryResult"/> result.
        /// </summary>
        /// <param name="analogSummaryQueryResult">Analog Summary as Query Result</param>
        /// <returns><see cref="Summary"/></returns>
        private static Summary FromAnalogStatisticsResult(AnalogSummaryQueryResult analogSummaryQueryResult)
        {
            Analog analog =
                new Analog
                {
                    First = analogSummaryQueryResult.First,
                    FirstDateTime = analogSummaryQueryResult.FirstDateTime,

                    Last = analogSummaryQueryResult.Last,
                    LastDateTime = analogSummaryQueryResult.LastDateTime,

                    Maximum = analogSummaryQueryResult.Maximum,
                    MaxDateTime = analogSummaryQueryResult.MaximumDateTime,

                    Minimum = analogSummaryQueryResult.Minimum,
                    MinDateTime = analogSummaryQueryResult.MinimumDateTime,

                    Average = analogSummaryQueryResult.Average,
                    StdDev = analogSummaryQueryResult.StdDev,
                    Integral = analogSummaryQueryResult.Integral,

                    Count = analogSummaryQueryResult.ValueCount,
                };

            // Split and Contained stay unset here. The merge fills them when the state query
            // returned the same tag and period.
            return new Summary
            {
                StartDateTime = analogSummaryQueryResult.StartDateTime,
                EndDateTime = analogSummaryQueryResult.EndDateTime,
                OpcQuality = (int)analogSummaryQueryResult.OpcQuality,
                PercentGood = analogSummaryQueryResult.PercentGood,
                Analog = analog,
                FullyQualifiedName = analogSummaryQueryResult.TagName
            };
        }

        #endregion
    }
}
