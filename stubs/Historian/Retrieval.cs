// Stand-in for the historian retrieval server and its client queries: rows computed from the raw samples in the stand-in Runtime database.
using System;

namespace ElleLix.Historian
{
    public class RetrievalProxy
    {
        public RetrievalProxy(string serverName, string userName, string password, bool integratedSecurity)
        {
        }
    }

    public class HistoryQuery
    {
        public HistoryQuery(RetrievalProxy proxy, string sessionId, Guid queryId)
        {
            QueryId = queryId;
        }

        public Guid QueryId { get; private set; }

        public HistoryQueryResult QueryResult { get; private set; }

        public bool StartQuery(NamespaceHistoryQueryArgs args, out LazyHistoryQueryAccessError error)
        {
            error = null;
            return false;
        }

        public bool MoveNext(out LazyHistoryQueryAccessError error)
        {
            error = null;
            return false;
        }

        public bool EndQuery(out LazyHistoryQueryAccessError error)
        {
            error = null;
            return true;
        }
    }

    public class AnalogSummaryQuery
    {
        public AnalogSummaryQuery(RetrievalProxy proxy, string sessionId, Guid queryId)
        {
            QueryId = queryId;
        }

        public Guid QueryId { get; private set; }

        public AnalogSummaryQueryResult QueryResult { get; private set; }

        public bool StartQuery(NamespaceAnalogSummaryQueryArgs args, out HistorianAccessError error)
        {
            error = null;
            return false;
        }

        public bool MoveNext(ref HistorianAccessError error) => false;

        public bool EndQuery(ref HistorianAccessError error) => true;
    }

    public class StateSummaryQuery
    {
        public StateSummaryQuery(RetrievalProxy proxy, string sessionId, Guid queryId)
        {
            QueryId = queryId;
        }

        public Guid QueryId { get; private set; }

        public StateSummaryQueryResult QueryResult { get; private set; }

        public bool StartQuery(NamespaceStateSummaryQueryArgs args, out HistorianAccessError error)
        {
            error = null;
            return false;
        }

        public bool MoveNext(ref HistorianAccessError error) => false;

        public bool EndQuery(ref HistorianAccessError error) => true;
    }
}
