/*
 * Reads one page of historian process values for an OData request and reports how to fetch the
 * next page. GetValues turns the request parameters into namespace query arguments, then starts or
 * resumes a history query through a proxy and session id that every instance shares. It pulls rows
 * with MoveNext until the batch size is filled or the rows run out. Paging state travels in a
 * serialized skip token returned in the response headers: while a token is issued the query stays
 * open, and it is ended only when no token comes back. The parse helpers throw on unknown
 * retrieval modes, quality rules and interpolation types.
 */
using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElleLix.Historian.OData.Repositories
{
    public class ProcessValueRepository : IProcessValueRepository
    {
        /// <summary>
        /// Used by the overload without a token, so that call is cancelled after 30 seconds of
        /// reading rows.
        /// </summary>
        private const int DefaultTimeoutInMs = 30000;
        /// <summary>
        /// Batch size used when the request's Top is 0; it is also the threshold above which a
        /// user's top still gets a skip token.
        /// </summary>
        private const int DefaultTop = 5000;

        /// <summary>
        /// Shared by all instances and created once in the static constructor, so every query goes
        /// through the same proxy.
        /// </summary>
        private static RetrievalProxy RetrievalProxy;
        /// <summary>
        /// Generated once when the type loads and passed to every HistoryQuery, so all instances
        /// use the same session id.
        /// </summary>
        private static readonly string SessionId = Guid.NewGuid().ToString();

        static ProcessValueRepository()
        {
            RetrievalProxy = new RetrievalProxy(".", string.Empty, string.Empty, false);
        }

        private bool _disposed;
        /// <summary>
        /// Id of the last started query, copied after StartQuery; it stays Guid.Empty until
        /// GetValues has run.
        /// </summary>
        private Guid queryId = Guid.Empty;

        internal RepositoryFactory RepositoryFactory { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ProcessValueRepository()
        {
            Dispose(false);
        }

        public Guid GetQueryId()
        {
            return this.queryId;
        }

        /// <summary>
        /// Wraps the cancellable overload with a 30-second timeout. The source can be disposed on
        /// return because the overload does all its reading synchronously and hands back an already
        /// completed task.
        /// </summary>
        public Task<RepositoryResponse<ProcessValue>> GetValues(HistorianQueryParameter queryParam, IDictionary<string, object> skipToken)
        {
            using (var cts = new CancellationTokenSource())
            {
                cts.CancelAfter(DefaultTimeoutInMs);
                return this.GetValues(cts.Token, queryParam, skipToken);
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. Example: with a token SkipRows of 5000
        /// and a Skip of 0, reading starts at row 5000, and after a full page of 5000 values the
        /// next token carries SkipRows 10000.
        /// </summary>
        public Task<RepositoryResponse<ProcessValue>> GetValues(CancellationToken cancellationToken, HistorianQueryParameter queryParam, IDictionary<string, object> skipToken)
        {
            LazyHistoryQueryAccessError queryError = null;
            Stopwatch watch = new Stopwatch();
            var stopWatchGetValue = new Stopwatch();

            var stopWatchSetTagNames = new Stopwatch();
            var stopWatchSetSkipToken = new Stopwatch();
            var stopWatchStartQuery = new Stopwatch();

            List<ProcessValue> pValues = new List<ProcessValue>();

            HistoryQuery query;
            NameValueCollection responseHeaders = new NameValueCollection();
            watch.Start();

            try
            {

                HistorianRetrievalMode queryRetrievalMode = ValidateRetrievalMode(queryParam);
                // Rows already consumed: the token's SkipRows plus the request's own Skip.
                uint skipRows = ParseSkipToken(skipToken) + (uint)queryParam.Skip;

                // StartTime and EndTime must have values, because reading Value on an empty
                // nullable throws. A Top of 0 means DefaultTop, and an empty Option becomes
                // AUTOSUMMARYDATA.
                var nmspaceHistoryQueryArgs = new NamespaceHistoryQueryArgs()
                {
                    StartDateTime = queryParam.StartTime.Value.UtcDateTime,
                    EndDateTime = queryParam.EndTime.Value.UtcDateTime,
                    RetrievalMode = queryRetrievalMode,
                    Resolution = (ulong)queryParam.Resolution,
                    ValueDeadband = Convert.ToSingle(queryParam.ValueDeadband),
                    TimeDeadband = (uint)queryParam.TimeDeadband,
                    DataVersion = Helper.ConvertToHistorianDataVersion(queryParam.Version),
                    BatchSize = (uint)(queryParam.Top == 0 ? DefaultTop : queryParam.Top),
                    Option = string.IsNullOrWhiteSpace(queryParam.Option) ? "AUTOSUMMARYDATA" : queryParam.Option,
                    SkipRows = skipRows,
                    QualityRule = ConvertToHistorianQualityRule(queryParam.QualityRule),
                };

                SetInterpolationType(queryParam, nmspaceHistoryQueryArgs);

                stopWatchSetTagNames.Start();
                foreach (string fullyQualifiedTagName in queryParam.FullyQualifiedTagNames)
                {
                    nmspaceHistoryQueryArgs.TagNames.Add(fullyQualifiedTagName);
                }

                stopWatchSetTagNames.Stop();

                stopWatchSetSkipToken.Start();

                // A parsable QueryId string in the token is passed on to HistoryQuery; a missing,
                // non-string or unparsable one leaves qid as Guid.Empty.
                Guid qid = Guid.Empty;
                if (skipToken != null && skipToken.ContainsKey("QueryId"))
                {
                    Guid.TryParse(skipToken["QueryId"] as string, out qid);
                }
                
                query = new HistoryQuery(RetrievalProxy, SessionId, qid);
                stopWatchSetSkipToken.Stop();

                stopWatchStartQuery.Start();
                // queryError receives the failure detail when StartQuery returns false; the query
                // id is copied afterwards so GetQueryId reflects this call.
                bool hasMoreRows = query.StartQuery(nmspaceHistoryQueryArgs, out queryError);
                this.queryId = query.QueryId;
                stopWatchStartQuery.Stop();

                bool violationOccurred = false;

                uint pvBatchSize = 0;

                try
                {
                    // No rows at start: these four error codes give an empty page rather than a
                    // failure, while any other outcome, including a null error, goes to the helper
                    // that throws.
                    if (!hasMoreRows)
                    {
                        if (queryError != null && (queryError.Error.ErrorCode == HistorianAccessError.ErrorValue.NoData ||
                                                    queryError.Error.ErrorCode == HistorianAccessError.ErrorValue.QueryLimitExceeded ||
                                                    queryError.Error.ErrorCode == HistorianAccessError.ErrorValue.InvalidQueryId ||
                                                    queryError.Error.ErrorCode == HistorianAccessError.ErrorValue.QueryIdMoreInfo))
                        {
                            return Task.FromResult<RepositoryResponse<ProcessValue>>(new RepositoryResponse<ProcessValue>(
                                pValues, pValues.Count, responseHeaders));
                        }
                        else
                        {
                            Helper.ThrowQueryErrorException("ProcessValue StartQuery", queryError,
                              Helper.LogNamespaceHistoryQueryArgs(nmspaceHistoryQueryArgs), Helper.IsArgumentError(queryError));
                        }

                        // Reached only if the helper returns without throwing.
                        return Task.FromResult<RepositoryResponse<ProcessValue>>(new RepositoryResponse<ProcessValue>(
                            pValues, pValues.Count, responseHeaders));
                    }

                    do
                    {
                        // Cancellation is checked before every row, so a timeout surfaces as
                        // OperationCanceledException between rows.
                        cancellationToken.ThrowIfCancellationRequested();
                        stopWatchGetValue.Start();
                        hasMoreRows = query.MoveNext(out queryError);
                        stopWatchGetValue.Stop();
                        if (!hasMoreRows || queryError != null && queryError.Error.ErrorCode == HistorianAccessError.ErrorValue.NoData)
                        {
                            break;
                        }

                        if (query.QueryResult != null)
                        {
                            // Rows flagged as license violations are dropped and recorded only in
                            // the header flag. They do not count toward the batch, so the loop
                            // keeps reading to fill it.
                            if (query.QueryResult.QualityDetail == (uint)HistorianQualityType.LicenseViolation)
                            {
                                violationOccurred = true;
                            }
                            else
                            {
                                var historyQueryResult = query.QueryResult;
                                // NaN values and a string value of NULL in any letter case become
                                // nulls, and the timestamp is the result's end time.
                                var pValue = new ProcessValue()
                                {
                                    FullyQualifiedName = historyQueryResult.TagName,
                                    Value = double.IsNaN(historyQueryResult.Value) ? (double?)null : historyQueryResult.Value,
                                    StringValue = string.Compare(historyQueryResult.StringValue, "NULL", true) == 0 ? null : historyQueryResult.StringValue,
                                    DateTime = historyQueryResult.EndDateTime,
                                    OpcQuality = (int)historyQueryResult.OpcQuality,
                                    Quality = (int)historyQueryResult.Quality,
                                    QualityDetail = Convert.ToInt32(historyQueryResult.QualityDetail),
                                };
                                // The counter only rises here, so the loop ends after BatchSize
                                // kept values, for example 5000 by default.
                                pvBatchSize++;
                                pValues.Add(pValue);
                            }
                        }

                    } while (pvBatchSize < nmspaceHistoryQueryArgs.BatchSize);

                    // After the loop, only NoData, QueryLimitExceeded and Success count as normal
                    // ends; any other error throws.
                    if (queryError != null && queryError.Error.ErrorCode != HistorianAccessError.ErrorValue.NoData
                        && queryError.Error.ErrorCode != HistorianAccessError.ErrorValue.QueryLimitExceeded
                        && queryError.Error.ErrorCode != HistorianAccessError.ErrorValue.Success)
                    {
                        Helper.ThrowQueryErrorException("ProcessValue MoveNext", queryError, Helper.LogNamespaceHistoryQueryArgs(nmspaceHistoryQueryArgs), false);
                    }
                }
                finally
                {
                    // Runs on the early return and on exceptions too. A skip token is offered
                    // unless the user asked for a top of at most DefaultTop. BuildSkipToken still
                    // returns empty when no values were read or the query has no id.
                    string nextSkipToken = string.Empty;
                    if (queryParam.UserQueryOptions.ContainsKey("top") == false || Convert.ToInt32(queryParam.UserQueryOptions["top"]) > DefaultTop)
                    {
                        nextSkipToken = BuildSkipToken(pValues, queryParam, query.QueryId, "0", skipRows + pvBatchSize);
                        responseHeaders.Add("SkipToken", nextSkipToken);
                    }
                    responseHeaders.Add("LicenseViolation", violationOccurred.ToString());

                    // With no token, no later call can resume this query, so it is ended here;
                    // QueryLimitExceeded and NoData from EndQuery are tolerated.
                    if (string.IsNullOrWhiteSpace(nextSkipToken))
                    {
                        if (!query.EndQuery(out queryError) && queryError != null &&
                            queryError.Error.ErrorCode != HistorianAccessError.ErrorValue.QueryLimitExceeded &&
                            queryError.Error.ErrorCode != HistorianAccessError.ErrorValue.NoData)
                        {
                            Helper.ThrowQueryErrorException("ProcessValue EndQuery", queryError,
                                Helper.LogNamespaceHistoryQueryArgs(nmspaceHistoryQueryArgs), false);
                        }
                    }
                }
            }
            finally
            {
                watch.Stop();
            }

            return Task.FromResult<RepositoryResponse<ProcessValue>>(new RepositoryResponse<ProcessValue>(pValues, pValues.Count, responseHeaders));
        }

        public Task<bool> WriteValueStreamAsync(Stream stream)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only marks the instance disposed; nothing else is released, and the proxy is static and
        /// outlives instances.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// Returns 0 for a null or empty token or one without SkipRows. Convert.ToUInt32 throws if
        /// the stored value is negative or not numeric.
        /// </summary>
        private static uint ParseSkipToken(IDictionary<string, object> skipToken)
        {
            if (skipToken != null && skipToken.Count > 0 && skipToken.ContainsKey("SkipRows"))
            {
                return Convert.ToUInt32(skipToken["SkipRows"]);
            }

            return 0;
        }

        /// <summary>
        /// Parses case-insensitively into ODataRetrievalMode, then casts by numeric value, so the
        /// two enums must keep matching underlying values. Enum.TryParse also accepts numeric
        /// strings.
        /// </summary>
        private static HistorianRetrievalMode ValidateRetrievalMode(HistorianQueryParameter queryParam)
        {
            ODataRetrievalMode parsedMode;
            if (!Enum.TryParse(queryParam.RetrievalMode, true, out parsedMode))
            {
                throw new Exception("Invalid Retrieval Mode" + queryParam.RetrievalMode);
            }

            return (HistorianRetrievalMode)parsedMode;
        }

        /// <summary>
        /// The token holds the last value's tag name and round-trip timestamp, the whole request as
        /// JSON, the query id, the instance, and the row offset to resume from. Its SkipRows is
        /// what ParseSkipToken reads on the next call.
        /// </summary>
        private string BuildSkipToken(IEnumerable<ProcessValue> processValues, HistorianQueryParameter queryParam, Guid qid, string retrievalInstance, uint skipRows)
        {
            var lastProcessValue = processValues.LastOrDefault();
            if (lastProcessValue != null && qid != Guid.Empty)
            {
                var skipToken = new SkipToken
                {
                    FQN = lastProcessValue.FullyQualifiedName,
                    EndDateTime = lastProcessValue.DateTime.ToString("o"),
                    QueryParams = JsonConvert.SerializeObject(queryParam),
                    QueryId = qid.ToString(),
                    InstanceId = retrievalInstance,
                    SkipRows = skipRows
                };

                return JsonConvert.SerializeObject(skipToken);
            }

            return string.Empty;
        }

        /// <summary>
        /// Case-insensitive; an unknown or null rule throws ArgumentException with the resource
        /// message.
        /// </summary>
        private static HistorianQualityRule ConvertToHistorianQualityRule(string qualityRule)
        {
            HistorianQualityRule qualityRuleType;
            if (!Enum.TryParse(qualityRule, true, out qualityRuleType))
            {
                throw new ArgumentException(string.Format(Properties.Resources.INVALIDQUALITYRULE, qualityRule));
            }

            return qualityRuleType;
        }

        /// <summary>
        /// An empty interpolation type leaves the arguments' default untouched, and an unknown one
        /// throws.
        /// </summary>
        private static void SetInterpolationType(HistorianQueryParameter queryParam, NamespaceHistoryQueryArgs queryArgs)
        {
            if (string.IsNullOrWhiteSpace(queryParam.InterpolationType))
            {
                return;
            }

            HistorianInterpolationType historianInterpolationType;
            if (!Enum.TryParse(queryParam.InterpolationType, true, out historianInterpolationType))
            {
                throw new ArgumentException(string.Format(Properties.Resources.INVALIDINTERPOLATIONTYPE, queryParam.InterpolationType));
            }

            queryArgs.InterpolationType = historianInterpolationType;
        }
    }
}
