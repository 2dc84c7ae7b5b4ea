using ElleLix.Historian.Repositories;

namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// Event summaries, which the on-premise plug-in does not serve.
    /// </summary>
    public class EventSummaryRepository : IEventSummaryRepository
    {
    }
}
