using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElleLix.Historian.Models;
using Newtonsoft.Json;

namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// Shared work of the retrieval repositories: arguments, errors and skip tokens.
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// Gives the data version a query asks for: Latest when none is given.
        /// </summary>
        /// <param name="version">The version's name.</param>
        /// <returns>The historian data version.</returns>
        internal static HistorianDataVersion ConvertToHistorianDataVersion(string version)
        {
            // A missing or blank version means the latest data.
            if (string.IsNullOrWhiteSpace(version))
            {
                return HistorianDataVersion.Latest;
            }

            HistorianDataVersion dataVersion;
            // TryParse also accepts numeric strings, so "99" parses to the value 99 even when no
            // member has it; IsDefined turns such values away. A version that fails either test
            // throws ArgumentException.
            if (!Enum.TryParse(version, true, out dataVersion) || !Enum.IsDefined(typeof(HistorianDataVersion), dataVersion))
            {
                throw new ArgumentException(string.Format(Properties.Resources.InvalidDataVersion, version));
            }

            return dataVersion;
        }

        /// <summary>
        /// Unwraps the lazy error. A null wrapper passes on as a null error, which the message
        /// shows as "no error given".
        /// </summary>
        internal static void ThrowQueryErrorException(string operation, LazyHistoryQueryAccessError error, string queryArgs, bool isArgumentError)
        {
            ThrowQueryErrorException(operation, error?.Error, queryArgs, isArgumentError);
        }

        /// <summary>
        /// Throws the error a historian query answered with: an ArgumentException when the caller's arguments caused it.
        /// </summary>
        /// <param name="operation">The query and the call that failed.</param>
        /// <param name="error">The historian's error, null when it gave none.</param>
        /// <param name="queryArgs">The query's arguments as logged.</param>
        /// <param name="isArgumentError">Whether the arguments caused the error.</param>
        internal static void ThrowQueryErrorException(string operation, HistorianAccessError error, string queryArgs, bool isArgumentError)
        {
            // Gives a message such as "ProcessValue StartQuery failed: no error given | QueryArgs:
            // StartDateTime: ...". The invariant culture keeps it the same on every server locale.
            string message = string.Format(CultureInfo.InvariantCulture, "{0} failed: {1} | QueryArgs: {2}",
                operation, error == null ? "no error given" : error.GetFormattedString(), queryArgs);
            // Callers can tell a bad request (ArgumentException) from a historian failure
            // (InvalidOperationException) by the exception type.
            if (isArgumentError)
            {
                throw new ArgumentException(message);
            }

            throw new InvalidOperationException(message);
        }

        internal static bool IsArgumentError(LazyHistoryQueryAccessError error)
        {
            return IsArgumentError(error?.Error);
        }

        /// <summary>
        /// Tells whether the caller's arguments caused the error: a tag the historian does not know.
        /// </summary>
        /// <param name="error">The historian's error, or null.</param>
        /// <returns>True for an argument error.</returns>
        internal static bool IsArgumentError(HistorianAccessError error)
        {
            // Only NoTagFound counts as the caller's fault. A null error is never an argument
            // error.
            return error != null && error.IsCustomError(HistorianAccessError.ErrorValue.NoTagFound);
        }

        internal static string LogNamespaceHistoryQueryArgs(NamespaceHistoryQueryArgs args)
        {
            // Times use the round-trip "o" format and tag names are joined by bare commas, so the
            // logged arguments can be compared line by line across calls.
            return string.Format(CultureInfo.InvariantCulture,
                "StartDateTime: {0:o}, EndDateTime: {1:o}, RetrievalMode: {2}, Resolution: {3}, ValueDeadband: {4}, TimeDeadband: {5}, DataVersion: {6}, BatchSize: {7}, Option: {8}, SkipRows: {9}, QualityRule: {10}, InterpolationType: {11}, TagNames: {12}",
                args.StartDateTime, args.EndDateTime, args.RetrievalMode, args.Resolution, args.ValueDeadband, args.TimeDeadband, args.DataVersion,
                args.BatchSize, args.Option, args.SkipRows, args.QualityRule, args.InterpolationType, string.Join(",", args.TagNames.Cast<string>()));
        }

        internal static string LogNamespaceAnalogSummaryQueryArgs(NamespaceAnalogSummaryQueryArgs args)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "StartDateTime: {0:o}, EndDateTime: {1:o}, RetrievalMode: {2}, Resolution: {3}, DataVersion: {4}, BatchSize: {5}, Option: {6}, SkipRows: {7}, TagNames: {8}, SliceByTagNames: {9}",
                args.StartDateTime, args.EndDateTime, args.RetrievalMode, args.Resolution, args.DataVersion, args.BatchSize, args.Option, args.SkipRows,
                string.Join(",", args.TagNames.Cast<string>()), string.Join(",", args.SliceByTagNames.Cast<string>()));
        }

        internal static string LogNamespaceStateSummaryQueryArgs(NamespaceStateSummaryQueryArgs args)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "StartDateTime: {0:o}, EndDateTime: {1:o}, RetrievalMode: {2}, Resolution: {3}, DataVersion: {4}, BatchSize: {5}, SkipRows: {6}, MaxStates: {7}, TagNames: {8}",
                args.StartDateTime, args.EndDateTime, args.RetrievalMode, args.Resolution, args.DataVersion, args.BatchSize, args.SkipRows, args.MaxStates,
                string.Join(",", args.TagNames.Cast<string>()));
        }

        /// <summary>
        /// Summaries are computed per cycle: the retrieval mode, when given, must be Cyclic.
        /// </summary>
        /// <param name="queryParam">The summary query's parameters.</param>
        internal static void ValidateSummaryRetrievalMode(SummaryQueryParameter queryParam)
        {
            ODataRetrievalMode mode;
            // A blank mode passes; the summary argument builders then fall back to Cyclic.
            // Matching ignores case, so "cyclic" is accepted.
            if (!string.IsNullOrWhiteSpace(queryParam.RetrievalMode)
                && (!Enum.TryParse(queryParam.RetrievalMode, true, out mode) || mode != ODataRetrievalMode.Cyclic))
            {
                throw new ArgumentException("Invalid Retrieval Mode for a summary: " + queryParam.RetrievalMode + " (only Cyclic is supported)");
            }
        }

        internal static uint GetSkipRowsFromSkiptoken(IDictionary<string, object> skipToken)
        {
            // A token without SkipRows means starting at row 0. Convert.ToUInt32 throws on a
            // negative or non-numeric value.
            if (skipToken != null && skipToken.ContainsKey("SkipRows"))
            {
                return Convert.ToUInt32(skipToken["SkipRows"]);
            }

            return 0;
        }

        internal static string BuildSkipToken(AnalogSummary last, SummaryQueryParameter queryParam, Guid queryId, string instanceId, uint skipRows)
        {
            // No last summary means nothing to resume from, so the token is empty and no further
            // page is offered.
            return last == null ? string.Empty : BuildSkipToken(last.FQN, last.EndDateTime, queryParam, queryId, instanceId, skipRows);
        }

        internal static string BuildSkipToken(StateSummary last, SummaryQueryParameter queryParam, Guid queryId, string instanceId, uint skipRows)
        {
            return last == null ? string.Empty : BuildSkipToken(last.FQN, last.EndDateTime, queryParam, queryId, instanceId, skipRows);
        }

        /// <summary>
        /// Builds the skip token that lets the next page resume the query: its id and the rows read so far.
        /// Empty when there is no query to resume.
        /// </summary>
        private static string BuildSkipToken(string fqn, DateTime endDateTime, SummaryQueryParameter queryParam, Guid queryId, string instanceId, uint skipRows)
        {
            // Guid.Empty means the historian holds no open query to continue, so no token is
            // issued.
            if (queryId == Guid.Empty)
            {
                return string.Empty;
            }

            // QueryParams is itself a JSON string inside the token, and EndDateTime uses the
            // round-trip "o" format so it parses back to the same instant.
            return JsonConvert.SerializeObject(new SkipToken
            {
                FQN = fqn,
                EndDateTime = endDateTime.ToString("o"),
                QueryParams = JsonConvert.SerializeObject(queryParam),
                QueryId = queryId.ToString(),
                InstanceId = instanceId,
                SkipRows = skipRows
            });
        }
    }
}
