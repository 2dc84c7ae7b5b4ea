/*
 * Retrieves state summary statistics from the Historian for a set of fully qualified tag names
 * over a time range, using one RetrievalProxy shared by every instance. GetValues turns the query
 * parameters and any skip token into NamespaceStateSummaryQueryArgs. GetStateSummary then starts a
 * StateSummaryQuery, reads rows until the batch size is reached or the results end, and maps each
 * row to a StateSummary model. Paging state goes back in response headers as a SkipToken built
 * from the query id and the rows consumed, and a later call reads the query id back out of it.
 */
using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// Serves state summary rows in batches. Each response carries paging and license headers.
    /// </summary>
    public class StateSummaryRepository : IStateSummaryRepository
    {
        #region Private Fields
        /// <summary>
        /// The retrieval proxy meets the need to support Historian retrieval scenario
        /// </summary>
        private static RetrievalProxy RetrievalProxy; // NOSONAR
        /// <summary>
        /// Generated once per type load. It is the session id for every query that does not supply
        /// its own.
        /// </summary>
        private static readonly string SessionId = Guid.NewGuid().ToString();
        private bool _disposed = false;

        #endregion Private Fields

        internal RepositoryFactory RepositoryFactory { get; set; }

        static StateSummaryRepository()
        {
            // Creates the single retrieval proxy once, in the static constructor, before any
            // instance is used.
            RetrievalProxy = new RetrievalProxy(".", string.Empty, string.Empty, false);
        }

        #region Public Methods

        /// <summary>
        /// Gets the specified tags' values from target namespace.
        /// </summary>
        /// <param name="queryParam">The query param.</param>
        /// <param name="skipToken">The skip token.</param>
        /// <returns></returns>
        public Task<RepositoryResponse<ElleLix.Historian.Models.StateSummary>> GetValues(SummaryQueryParameter queryParam, IDictionary<string, object> skipToken = null)
        {
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
            {
                // The other overload does all of its work synchronously and returns a completed
                // task, so the 30 second timeout covers the whole retrieval before this source is
                // disposed.
                cancellationTokenSource.CancelAfter(30000);

                return GetValues(cancellationTokenSource.Token, queryParam, skipToken);
            }
        }

        /// <summary>
        /// Gets the specified tags' values from target namespace.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="queryParam">The query param.</param>
        /// <param name="skipToken">The skip token.</param>
        /// <returns></returns>
        public Task<RepositoryResponse<ElleLix.Historian.Models.StateSummary>> GetValues(CancellationToken cancellationToken, SummaryQueryParameter queryParam, IDictionary<string, object> skipToken = null)
        {
            Helper.ValidateSummaryRetrievalMode(queryParam);

            // The total rows to skip add the offset from the skip token to the caller's Skip. For
            // example, a token offset of 5000 plus Skip 10 gives 5010.
            uint skipRowsFromSkipToken = Helper.GetSkipRowsFromSkiptoken(skipToken);
            uint skipRows = skipRowsFromSkipToken + (uint)queryParam.Skip;

            // Both StartTime and EndTime must have values, because Nullable.Value throws
            // otherwise. They are converted to UTC before being given to the query.
            DateTime startDateTime = queryParam.StartTime.Value.UtcDateTime;
            DateTime endDateTime = queryParam.EndTime.Value.UtcDateTime;

            var queryArgs = CreateNamespaceStateSummaryQueryArgs(queryParam, startDateTime, endDateTime);

            queryArgs.SkipRows = skipRows;

            foreach (string fullyQualifiedTagName in queryParam.FullyQualifiedTagNames)
            {
                queryArgs.TagNames.Add(fullyQualifiedTagName);
            }

            // A caller-supplied session id takes precedence over the process-wide one.
            string sessionId = string.IsNullOrWhiteSpace(queryParam.SessionId) ? SessionId : queryParam.SessionId;

            return Task.FromResult(GetStateSummary(queryArgs, sessionId, queryParam, skipRows, skipToken, cancellationToken));
        }

        #endregion Public Methods

        #region Dispose

        ~StateSummaryRepository()
        {
            // Finalizer calls Dispose(false)  
            Dispose(false);
        }

        // Public implementation of Dispose pattern callable by consumers.  
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern.  
        protected virtual void Dispose(bool disposing)
        {
            // Guards against running the disposal logic more than once, for example from Dispose
            // followed by the finalizer.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        #endregion Dispose

        #region Private Methods

        /// <summary>
        /// Creates the namespace state summary query arguments.
        /// </summary>
        /// <param name="queryParam">The query param.</param>
        /// <param name="startDateTime">The start date time.</param>
        /// <param name="endDateTime">The end date time.</param>
        /// <returns></returns>
        private NamespaceStateSummaryQueryArgs CreateNamespaceStateSummaryQueryArgs(SummaryQueryParameter queryParam, DateTime startDateTime, DateTime endDateTime)
        {
            NamespaceStateSummaryQueryArgs args = new NamespaceStateSummaryQueryArgs();

            args.DataVersion = Helper.ConvertToHistorianDataVersion(queryParam.Version);
            ODataRetrievalMode mode;
            // The mode name is parsed case-insensitively and cast by numeric value to
            // HistorianRetrievalMode. Unrecognised names fall back to Cyclic.
            args.RetrievalMode = Enum.TryParse(queryParam.RetrievalMode, true, out mode) ? (HistorianRetrievalMode)mode : HistorianRetrievalMode.Cyclic;
            args.EndDateTime = endDateTime;
            args.StartDateTime = startDateTime;
            args.Resolution = (ulong)queryParam.Resolution;
            args.MaxStates = 100;
            // A Top of 0 means the default batch of 5000 rows. Otherwise Top caps the rows read
            // per call, for example Top 200 gives a batch of 200.
            args.BatchSize = (uint)(queryParam.Top == 0 ? 5000 : queryParam.Top);

            return args;
        }

        /// <summary>
        /// Gets the raw or processed data.
        /// </summary>
        /// <param name="queryArgs">The query arguments.</param>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="queryParam">The query param.</param>
        /// <param name="skipRows">The skip rows.</param>
        /// <param name="skipToken">The skip token.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        private RepositoryResponse<ElleLix.Historian.Models.StateSummary> GetStateSummary(NamespaceStateSummaryQueryArgs queryArgs, string sessionId, SummaryQueryParameter queryParam, uint skipRows, IDictionary<string, object> skipToken, CancellationToken cancellationToken)
        {
            HistorianAccessError error = null;
            List<ElleLix.Historian.Models.StateSummary> values = new List<ElleLix.Historian.Models.StateSummary>();
            Guid queryId = Guid.Empty;
            // Resuming from a skip token reuses its QueryId. A missing or unparsable id leaves
            // Guid.Empty.
            if (skipToken != null && skipToken.ContainsKey("QueryId"))
            {
                Guid.TryParse(skipToken["QueryId"] as string, out queryId);
            }
            StateSummaryQuery qry = new StateSummaryQuery(RetrievalProxy, sessionId, queryId);

            NameValueCollection responseHeaders = new NameValueCollection();
            uint fetchedRowsCount = 0;
            bool licenseViolation = false;
            try
            {
                if (!qry.StartQuery(queryArgs, out error))
                {
                    // No-data, offline and unable-to-connect errors are not thrown. The call then
                    // returns an empty list with the usual headers. Any other failure, or a
                    // failure with no error object, throws.
                    if (error == null || (error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Data && 
                                            error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Valid_Data && 
                                            error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_Connected_Offline &&
                                            error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_Unable_To_Connect))
                    {
                        Helper.ThrowQueryErrorException("StateSummary StartQuery", error, Helper.LogNamespaceStateSummaryQueryArgs(queryArgs), Helper.IsArgumentError(error)); // NOSONAR
                    }
                }
                else
                {
                    do
                    {
                        // Cancellation is checked before each row, so the 30 second timeout from
                        // the first overload can end the read loop partway through.
                        cancellationToken.ThrowIfCancellationRequested();
                        // MoveNext returning false ends the results early. Its error is examined
                        // after the loop.
                        if (!qry.MoveNext(ref error))
                        {
                            break;
                        }

                        if (qry.QueryResult != null && qry.QueryResult.QualityDetail != 33 /*SQL NULL*/ && qry.QueryResult != null)
                        {
                            // Only accepted rows count toward BatchSize, so skipped rows do not
                            // shorten the batch.
                            values.Add(FromStateStatisticsResult(qry.QueryResult));
                            fetchedRowsCount++;
                        }
                    } while(fetchedRowsCount < queryArgs.BatchSize);

                    // End-of-data errors after reading are normal. Any other error from MoveNext
                    // is raised.
                    if (error != null && error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Valid_Data && error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Data)
                    {
                        Helper.ThrowQueryErrorException("StateSummary MoveNext", error, Helper.LogNamespaceStateSummaryQueryArgs(queryArgs), false);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                string skipTokenString = string.Empty;
                // A SkipToken is issued unless the caller's own top option is 5000 or less. The
                // token records the last row, the query id, and the rows consumed, which is
                // skipRows plus the rows fetched in this call.
                if (!queryParam.UserQueryOptions.ContainsKey("top") || Convert.ToInt32(queryParam.UserQueryOptions["top"]) > 5000)
                {
                    skipTokenString = Helper.BuildSkipToken(values.LastOrDefault(), queryParam, qry.QueryId, "0", skipRows + fetchedRowsCount);
                    responseHeaders.Add("SkipToken", skipTokenString);
                }
                
                responseHeaders.Add("LicenseViolation", licenseViolation.ToString());

                // EndQuery runs only when no skip token string was produced, so a paged query is
                // not ended here. An exception thrown from this finally block replaces any
                // exception already propagating from the try.
                if (string.IsNullOrWhiteSpace(skipTokenString) && !qry.EndQuery(ref error) && error != null && error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Valid_Data && error.ErrorCode != HistorianAccessError.ErrorValue.Historian_Server_No_Data)
                {
                    Helper.ThrowQueryErrorException("StateSummary EndQuery", error, Helper.LogNamespaceStateSummaryQueryArgs(queryArgs), false);
                }
            }
           return new RepositoryResponse<ElleLix.Historian.Models.StateSummary>(values, values.Count, responseHeaders);
        }

        /// <summary>
        /// Convert StateStatisticsResult object to StateSummary object
        /// </summary>
        /// <param name="stateSummaryQueryResult"></param>
        /// <returns></returns>
        private ElleLix.Historian.Models.StateSummary FromStateStatisticsResult(StateSummaryQueryResult stateSummaryQueryResult)
        {
            // Copies each statistic field by field. The OPC quality and the two state counts are
            // cast to the model's int and long types.
            return new ElleLix.Historian.Models.StateSummary
            {
                EndDateTime = stateSummaryQueryResult.EndDateTime,
                StartDateTime = stateSummaryQueryResult.StartDateTime,
                FQN = stateSummaryQueryResult.TagName,
                OpcQuality = (int)stateSummaryQueryResult.OpcQuality,
                Average = stateSummaryQueryResult.StateTimeAverage,
                AverageContained = stateSummaryQueryResult.StateTimeAverageContained,
                Count = (long)stateSummaryQueryResult.StateCount,
                CountContained = (long)stateSummaryQueryResult.ContainedStateCount,
                LastDateTime = stateSummaryQueryResult.LastDateTime,
                Maximum = stateSummaryQueryResult.StateTimeMaximum,
                MaximumContained = stateSummaryQueryResult.StateTimeMaximumContained,
                Minimum = stateSummaryQueryResult.StateTimeMinimum,
                MinimumContained = stateSummaryQueryResult.StateTimeMinimumContained,
                Percent = stateSummaryQueryResult.StateTimePercent,
                PercentContained = stateSummaryQueryResult.StateTimePercentContained,
                Text = stateSummaryQueryResult.StringValue,
                Total = stateSummaryQueryResult.StateTimeTotal,
                TotalContained = stateSummaryQueryResult.StateTimeTotalContained,
                Value = stateSummaryQueryResult.Value
            };
        }

        #endregion Private Methods
    }
}
