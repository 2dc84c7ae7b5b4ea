/*
 * Serves analog summary statistics for tags by running a query on a retrieval proxy shared by all
 * instances and reading the rows page by page. The GetValues overloads validate the request, build
 * query args (retrieval mode, time range, resolution, batch size, option, slice-by tags and tag
 * names) and pick a session id. GetAnalogSummary then starts the query, passing in any query id
 * from an earlier skip token, reads up to one batch of rows and converts each row to an
 * AnalogSummary. When a full 5000-row page is read and the caller's top allows more, the query is
 * left open. Its id and the next row offset go into a SkipToken response header, and the next call
 * resumes from it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;
using System.Collections.Specialized;

namespace ElleLix.Historian.OData.Repositories
{
    using ElleLix;

    /// <summary>
    /// Implements <see cref="IAnalogSummaryRepository"/>
    /// </summary>
    public class AnalogSummaryRepository : IAnalogSummaryRepository
    {
        #region Private Variable

        /// <summary>
        ///  The retrieval proxy
        /// </summary>
        private static RetrievalProxy RetrievalProxy;

        /// <summary>
        /// Session id used to query the Analog Summary data
        /// </summary>
        private static readonly string SessionId;

        #endregion

        #region Static constructor
        /// <summary>
        /// Runs once before the type is first used, so every instance shares one fallback session
        /// id and one retrieval proxy, and queries from all instances go through the same proxy
        /// object.
        /// </summary>
        static AnalogSummaryRepository()
        {
            SessionId = Guid.NewGuid().ToString();
            RetrievalProxy = new RetrievalProxy(".", string.Empty, string.Empty, false);
        }
        #endregion

        #region Private/Internal Fields

        /// <summary>
        /// Set by Dispose(bool) and only guards against repeated calls; the query path never reads
        /// it.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// The repository factory.
        /// </summary>
        internal RepositoryFactory RepositoryFactory { get; set; }

        #endregion

        #region Public/Protected Methods
        /// <summary>
        /// Return analog summary data
        /// </summary>
        /// <param name="queryParam">Query Parameter</param>
        /// <param name="skipToken">Skip Token of key value pair</param>
        /// <returns>Analog Summary Data with skipToken</returns>
        public Task<RepositoryResponse<AnalogSummary>> GetValues(SummaryQueryParameter queryParam, IDictionary<string, object> skipToken = null)
        {
            // GetAnalogSummary runs synchronously inside the other overload and the returned task
            // is already completed, so the whole read finishes before this using block disposes
            // the source; the 30000 ms limit is checked between rows in the read loop.
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                cancellationTokenSource.CancelAfter(30000);
                return this.GetValues(cancellationTokenSource.Token, queryParam, skipToken);
            }
        }

        /// <summary>
        /// Return analog summary data
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="queryParam">Query Parameter</param>
        /// <param name="skipToken">Skip Token of key value pair</param>
        /// <returns>Analog Summary Data with skipToken</returns>
        public Task<RepositoryResponse<AnalogSummary>> GetValues(CancellationToken cancellationToken, SummaryQueryParameter queryParam, IDictionary<string, object> skipToken = null)
        {
            Helper.ValidateSummaryRetrievalMode(queryParam);

            // The offset saved in an incoming skip token is added to the OData Skip; for example,
            // a token offset of 5000 plus Skip 10 gives 5010. Both the query args and the next
            // skip token are built from this total.
            uint skipRows = Helper.GetSkipRowsFromSkiptoken(skipToken) + (uint)queryParam.Skip;

            var startDateTime = queryParam.StartTime.Value.UtcDateTime;
            var endDateTime = queryParam.EndTime.Value.UtcDateTime;

            // Tag names are added afterwards because the builder fills only the mode, time,
            // resolution, batch, option and slice-by settings.
            NamespaceAnalogSummaryQueryArgs queryArgs = this.CreateNamespaceAnalogSummaryQueryArgs(queryParam, startDateTime, endDateTime);
            queryArgs.SkipRows = skipRows;

            foreach (var tagName in queryParam.FullyQualifiedTagNames)
            {
                queryArgs.TagNames.Add(tagName);
            }

            // A blank session id on the request falls back to the shared one created in the static
            // constructor.
            var sessionId = string.IsNullOrWhiteSpace(queryParam.SessionId) ? SessionId : queryParam.SessionId;

            return Task.FromResult(this.GetAnalogSummary(queryArgs, sessionId, queryParam, skipRows, skipToken, cancellationToken));
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~AnalogSummaryRepository()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Dispose method called automatically or manually
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Marks the repository as disposed
        /// </summary>
        /// <param name="disposing">Disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            this._disposed = true;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Prepares the Ellelix retrieval proxy library AnalogSummaryQueryArgs object given the parameters.
        /// </summary>
        /// <param name="queryParam">Summary Query parameters</param>
        /// <param name="startDateTime">Start DateTime</param>
        /// <param name="endDateTime">End DateTime</param>
        /// <returns>Returns NamespaceAnalogSummaryQueryArgs</returns>
        private NamespaceAnalogSummaryQueryArgs CreateNamespaceAnalogSummaryQueryArgs(SummaryQueryParameter queryParam,
            DateTime startDateTime, DateTime endDateTime)
        {
            var queryArgs = new NamespaceAnalogSummaryQueryArgs();

            queryArgs.DataVersion = Helper.ConvertToHistorianDataVersion(queryParam.Version);

            ODataRetrievalMode odataRetrievalMode;
            // Parsing against ODataRetrievalMode ignores case, and the result is cast by number to
            // HistorianRetrievalMode, so the two enums must agree by value; a null or unrecognised
            // mode becomes Cyclic.
            queryArgs.RetrievalMode = Enum.TryParse(queryParam.RetrievalMode, true, out odataRetrievalMode) ? (HistorianRetrievalMode)odataRetrievalMode : HistorianRetrievalMode.Cyclic;
            queryArgs.EndDateTime = endDateTime;
            queryArgs.StartDateTime = startDateTime;
            queryArgs.Resolution = (ulong)queryParam.Resolution;
            // Populating the BatchSize to Top or default one
            queryArgs.BatchSize = queryParam.Top == 0 ? (uint)5000 : (uint)queryParam.Top;

            // A blank option falls back to AUTOSUMMARYDATA.
            queryArgs.Option = string.IsNullOrWhiteSpace(queryParam.Option) ? "AUTOSUMMARYDATA" : queryParam.Option;

            // Slice-by tags are optional; a null or empty sequence leaves SliceByTagNames as
            // constructed.
            if (queryParam.SliceBy != null && queryParam.SliceBy.Count() > 0)
            {
                foreach (var sliceByTagName in queryParam.SliceBy)
                {
                    queryArgs.SliceByTagNames.Add(sliceByTagName);
                }
            }

            return queryArgs;
        }

        /// <summary>
        /// Gets the Analog Summary Data. Calls AnalogSummaryQuery and Reads the Results
        /// </summary>
        /// <param name="queryArgs">Query Args</param>
        /// <param name="sessionId">Session Id</param>
        /// <param name="queryParam">Query paramters from OData query</param>
        /// <param name="skipRows">No of Rows to skip</param>
        /// <param name="skipToken">Skiptoken</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Analog Summary Data</returns>
        private RepositoryResponse<AnalogSummary> GetAnalogSummary(
            NamespaceAnalogSummaryQueryArgs queryArgs,
            string sessionId,
            SummaryQueryParameter queryParam,
            uint skipRows,
            IDictionary<string, object> skipToken,
            CancellationToken cancellationToken)
        {
            HistorianAccessError error = null;
            List<AnalogSummary> result = new List<AnalogSummary>();
            Guid queryId = Guid.Empty;
            // A skip token from an earlier page carries the id of the query that was left open. A
            // missing or unparseable id leaves Guid.Empty, which is also what a first page passes.
            if (skipToken != null && skipToken.ContainsKey("QueryId"))
            {
                Guid.TryParse(skipToken["QueryId"] as string, out queryId);
            }

            var analogSummaryQuery = new AnalogSummaryQuery(RetrievalProxy, sessionId, queryId);

            var responseHeaders = new NameValueCollection();
            uint readCount = 0;
            bool isLicenseViolation = false;
            try
            {
                // When StartQuery fails, the codes NoData, NoDataExists, NoTagFound and NoRunTime
                // end the call with an empty result rather than an exception. A null error or any
                // other code throws, and is flagged as an argument error when
                // Helper.IsArgumentError says so.
                if (!analogSummaryQuery.StartQuery(queryArgs, out error))
                {
                    if (error == null ||
                        (error.ErrorCode != HistorianAccessError.ErrorValue.NoData) &&
                        (error.ErrorCode != HistorianAccessError.ErrorValue.NoDataExists) &&
                        (error.ErrorCode != HistorianAccessError.ErrorValue.NoTagFound) &&
                        (error.ErrorCode != HistorianAccessError.ErrorValue.NoRunTime))

                    {
                        Helper.ThrowQueryErrorException("AnalogSummary StartQuery", error,
                            Helper.LogNamespaceAnalogSummaryQueryArgs(queryArgs), Helper.IsArgumentError(error));
                    }
                }
                else
                {
                    // Each MoveNext reads one row, and the loop stops after BatchSize counted rows
                    // or when MoveNext returns false. Rows flagged MaximumTagCountExceeded are
                    // neither kept nor counted, only recorded as a license violation, so they do
                    // not use up the batch.
                    do
                    {
                        // Checked before each row, so a cancelled or timed-out token throws
                        // OperationCanceledException between rows; the finally block still runs.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!analogSummaryQuery.MoveNext(ref error))
                        {
                            break;
                        }

                        if (analogSummaryQuery.QueryResult != null)
                        {
                            if (analogSummaryQuery.QueryResult.QualityDetail == QualityDetail.MaximumTagCountExceeded)
                            {
                                isLicenseViolation = true;
                            }
                            else if (analogSummaryQuery.QueryResult != null)
                            {
                                result.Add(FromAnalogStatisticsResult(analogSummaryQuery.QueryResult));
                                readCount++;
                            }
                        }
                    }

                    while (readCount < queryArgs.BatchSize);

                    // MoveNext leaves its last error here. Running out of runtime data
                    // (NoRuntimeData, NoRunTime) is the normal end; any other code throws.
                    if ((error != null) && (error.ErrorCode != HistorianAccessError.ErrorValue.NoRuntimeData) && (error.ErrorCode != HistorianAccessError.ErrorValue.NoRunTime))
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
                // Runs on success and on exception alike, so the response headers are built and
                // the query end is decided on every path.
                string nextSkipToken = string.Empty;
                // A skip token is offered only when the user gave no top, or a top above 5000.
                // With a smaller top the caller asked for at most that many rows, and the query is
                // ended.
                if (!queryParam.UserQueryOptions.ContainsKey("top") || (Convert.ToInt32(queryParam.UserQueryOptions["top"]) > 5000))
                {
                    // Exactly 5000 rows read marks a full page that may have more behind it. The
                    // next offset is skipRows plus the rows read, so skipRows 5000 with 5000 rows
                    // read gives 10000.
                    bool isInSkipTokenMode = result.Count == 5000 || readCount == 5000;
                    if (isInSkipTokenMode)
                    {
                        nextSkipToken = Helper.BuildSkipToken(result.LastOrDefault(), queryParam, analogSummaryQuery.QueryId, "0", skipRows + readCount);
                        responseHeaders.Add("SkipToken", nextSkipToken);
                    }
                }

                // Always present, holding the text True or False.
                responseHeaders.Add("LicenseViolation", isLicenseViolation.ToString());

                // The query is ended only when no skip token was issued, because the open query is
                // what the next page resumes through the id in the token. EndQuery's end-of-data
                // codes are ignored in the same way as MoveNext's.
                if ((string.IsNullOrWhiteSpace(nextSkipToken)) && !analogSummaryQuery.EndQuery(ref error))
                {
                    if ((error != null) && (error.ErrorCode != HistorianAccessError.ErrorValue.NoRuntimeData) && (error.ErrorCode != HistorianAccessError.ErrorValue.NoRunTime))
                    {
                        Helper.ThrowQueryErrorException("AnalogSummary EndQuery", error, Helper.LogNamespaceAnalogSummaryQueryArgs(queryArgs), false);
                    }
                }
            }

            // The count is the size of this page, not a total across pages.
            return new RepositoryResponse<AnalogSummary>(result, result.Count, responseHeaders);
        }

        /// <summary>
        /// Gets the AnalogSummary from AnalogSummaryQueryResult
        /// </summary>
        /// <param name="analogSummaryQueryResult">the query result</param>
        /// <returns>Analog Summary</returns>
        private static AnalogSummary FromAnalogStatisticsResult(AnalogSummaryQueryResult analogSummaryQueryResult)
        {
            // Copies the statistics field by field; OpcQuality is cast to its int value and the
            // tag name becomes FQN.
            var result = new AnalogSummary()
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
                StartDateTime = analogSummaryQueryResult.StartDateTime,
                EndDateTime = analogSummaryQueryResult.EndDateTime,
                OpcQuality = (int)analogSummaryQueryResult.OpcQuality,
                PercentGood = analogSummaryQueryResult.PercentGood,
                FQN = analogSummaryQueryResult.TagName
            };

            // States is optional; when present, each tuple is added to DynamicProperties with
            // Item1 as the key and Item2 as the value.
            if (analogSummaryQueryResult.States != null)
            {
                foreach (var state in analogSummaryQueryResult.States)
                {
                    result.DynamicProperties.Add(state.Item1, state.Item2);
                }
            }

            return result;
        }
        #endregion
    }
}
