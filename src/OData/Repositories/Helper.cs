using System;
using System.Collections.Generic;
using ElleLix.Historian.Models;

namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// Shared work of the retrieval repositories: arguments, errors and skip tokens.
    /// </summary>
    internal static class Helper
    {
        internal static HistorianDataVersion ConvertToHistorianDataVersion(string version)
        {
            return HistorianDataVersion.Latest;
        }

        internal static void ThrowQueryErrorException(string operation, LazyHistoryQueryAccessError error, string queryArgs, bool isArgumentError)
        {
            ThrowQueryErrorException(operation, error?.Error, queryArgs, isArgumentError);
        }

        internal static void ThrowQueryErrorException(string operation, HistorianAccessError error, string queryArgs, bool isArgumentError)
        {
            throw new InvalidOperationException(operation);
        }

        internal static bool IsArgumentError(LazyHistoryQueryAccessError error)
        {
            return IsArgumentError(error?.Error);
        }

        internal static bool IsArgumentError(HistorianAccessError error)
        {
            return false;
        }

        internal static string LogNamespaceHistoryQueryArgs(NamespaceHistoryQueryArgs args)
        {
            return string.Empty;
        }

        internal static string LogNamespaceAnalogSummaryQueryArgs(NamespaceAnalogSummaryQueryArgs args)
        {
            return string.Empty;
        }

        internal static string LogNamespaceStateSummaryQueryArgs(NamespaceStateSummaryQueryArgs args)
        {
            return string.Empty;
        }

        internal static void ValidateSummaryRetrievalMode(SummaryQueryParameter queryParam)
        {
        }

        internal static uint GetSkipRowsFromSkiptoken(IDictionary<string, object> skipToken)
        {
            return 0;
        }

        internal static string BuildSkipToken(AnalogSummary last, SummaryQueryParameter queryParam, Guid queryId, string instanceId, uint skipRows)
        {
            return string.Empty;
        }

        internal static string BuildSkipToken(StateSummary last, SummaryQueryParameter queryParam, Guid queryId, string instanceId, uint skipRows)
        {
            return string.Empty;
        }
    }
}
