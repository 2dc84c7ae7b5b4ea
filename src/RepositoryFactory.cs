/*
 * Supplies repository instances to the OData controllers for the on-premise setup. Methods for
 * tags, tag groups, process values, summaries, system parameters, search, extended properties,
 * comments, contents and event summaries construct a new repository on each call, while the
 * remaining methods return null or a task of null. Async methods wrap their result in an already
 * completed Task, so no work is deferred, and awaiting a null-returning one yields null.
 */
using ElleLix.Historian.Controllers;
using System;
using System.Security.Principal;
using System.Threading.Tasks;
using ElleLix.Historian.OData.Repositories;
using ElleLix.Historian.Repositories;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Most repositories built here get RepositoryFactory set to this instance, so each keeps a
    /// reference back to the factory that made it.
    /// </summary>
    public class RepositoryFactory : IRepositoryFactory
    {
        /// <summary>
        /// Has an empty body, so a call to refresh has no effect and raises no error.
        /// </summary>
        public void RefreshConnection()
        {
        }

        public Task<ITenantMetricsRepository> GetTenantMetricsRepositoryAsync(
            IPrincipal principal)
        {
            // Callers receive a completed task whose result is null, not a faulted task, so they
            // must null-check the value after awaiting.
            return Task.FromResult<ITenantMetricsRepository>(null);
        }

        public ITenantGroupRepository GetTenantGroupRepository()
        {
            return null;
        }

        public ITenantRepository GetTenantRepository()
        {
            return null;
        }

        public ISubscriptionRepository GetSubscriptionRepository()
        {
            return null;
        }

        public Task<IDataSourceRepository> GetDataSourceRepositoryAsync(IPrincipal principal)
        {
            return Task.FromResult<IDataSourceRepository>(null);
        }

        public Task<IDataSourceRepository> GetDataSourceRepositoryByDataSourceIdAsync(Guid dataSourceId)
        {
            return Task.FromResult<IDataSourceRepository>(null);
        }

        public Task<IDeletedTenantRepository> GetDeletedTenantRepositoryAsync(
            IPrincipal principal)
        {
            return Task.FromResult<IDeletedTenantRepository>(null);
        }

        public Task<ITagGroupRepository> GetTagGroupRepositoryAsync(IPrincipal principal)
        {
            // A new repository is made on each call, even for the same principal, and the
            // principal argument is not passed into it.
            return Task.FromResult<ITagGroupRepository>(new TagGroupRepository { RepositoryFactory = this });
        }

        public Task<ITagRepository> GetTagRepositoryAsync(IPrincipal principal)
        {
            return Task.FromResult<ITagRepository>(new TagRepository { RepositoryFactory = this });
        }

        public Task<IProcessValueRepository> GetProcessValueRepositoryAsync(IPrincipal principal)
        {
            return Task.FromResult<IProcessValueRepository>(new ProcessValueRepository { RepositoryFactory = this });
        }

        public Task<ISummaryRepository> GetSummaryRepositoryAsync(IPrincipal principal)
        {
            return Task.FromResult<ISummaryRepository>(new SummaryRepository { RepositoryFactory = this });
        }

        public Task<IAnalogSummaryRepository> GetAnalogSummaryRepositoryAsync(IPrincipal principal)
        {
            return Task.FromResult<IAnalogSummaryRepository>(new AnalogSummaryRepository { RepositoryFactory = this });
        }

        public Task<IStateSummaryRepository> GetStateSummaryRepositoryAsync(IPrincipal principal)
        {
            return Task.FromResult<IStateSummaryRepository>(new StateSummaryRepository { RepositoryFactory = this });
        }

        /// <summary>
        /// The port defaults to -1 and goes straight to the constructor; for example,
        /// GetSystemParameterRepositoryAsync(p) builds SystemParameterRepository(-1), while passing
        /// 8080 builds it with 8080.
        /// </summary>
        public Task<ISystemParameterRepository> GetSystemParameterRepositoryAsync(IPrincipal principal, int port = -1)
        {
            return Task.FromResult<ISystemParameterRepository>(new SystemParameterRepository(port)
            { RepositoryFactory = this });
        }

        public Task<ISearchServiceRepository> GetSearchServiceRepositoryAsync(IPrincipal principal)
        {
            return Task.FromResult<ISearchServiceRepository>(new SearchServiceRepository { RepositoryFactory = this });
        }

        public Task<IDiagnosticsLogRepository> GetDiagnosticLogRepositoryAsync()
        {
            return Task.FromResult<IDiagnosticsLogRepository>(null);
        }

        public Task<ITagExtendedPropertiesRepository> GetTagExtendedPropertiesRepositoryAsync(IPrincipal principal)
        {
            return Task.FromResult<ITagExtendedPropertiesRepository>(new TagExtendedPropertiesRepository()
            { RepositoryFactory = this });
        }

        /// <summary>
        /// Unlike the async overload above, this synchronous form returns null rather than a
        /// repository.
        /// </summary>
        public ISystemParameterRepository GetSystemParameterRepository()
        {
            return null;
        }

        public Task<INewsRepository> GetNewsRepositoryAsync()
        {
            return Task.FromResult<INewsRepository>(null);
        }

        public Task<IChartClickEventRepository> GetChartClickEventRepositoryAsync()
        {
            return Task.FromResult<IChartClickEventRepository>(null);
        }

        /// <summary>
        /// Both chart click overloads, with and without a principal, return a null result; the same
        /// holds for the two news overloads.
        /// </summary>
        public Task<IChartClickEventRepository> GetChartClickEventRepositoryAsync(IPrincipal principal)
        {
            return Task.FromResult<IChartClickEventRepository>(null);
        }

        public Task<INewsRepository> GetNewsRepositoryAsync(IPrincipal principal)
        {
            return Task.FromResult<INewsRepository>(null);
        }

        public IClusterRepository GetClusterRepository()
        {
            return null;
        }

        public Task<IDeleteTenantLogsRepository> GetDeleteTenantLogsRepositoryAsync()
        {
            return Task.FromResult<IDeleteTenantLogsRepository>(null);
        }

        public IDataSubscriptionRepository GetDataSubscriptionRepository()
        {
            return null;
        }

        public Task<ICommentRepository> GetCommentRepositoryAsync(IPrincipal principal)
        {
            // The comment repository receives the principal through its constructor as well as the
            // back-reference, so each instance is tied to the caller it was created for.
            return Task.FromResult<ICommentRepository>(new CommentRepository(principal) { RepositoryFactory = this });
        }

        public Task<IDataSubscriptionRepository> GetDataSubscriptionRepositoryAsync()
        {
            return Task.FromResult<IDataSubscriptionRepository>(null);
        }

        public Task<ISystemDetectorRepository> GetSystemDetectorRepositoryAsync(IPrincipal principal)
        {
            return Task.FromResult<ISystemDetectorRepository>(null);
        }

        public Task<IContentRepository> GetContentRepositoryAsync(IPrincipal principal)
        {
            // Built from the principal alone; no RepositoryFactory property is assigned here.
            return Task.FromResult<IContentRepository>(new ContentsRepository(principal));
        }

        public Task<IEventSummaryRepository> GetEventSummaryRepositoryAsync()
        {
            // Takes no principal and builds a new event summary repository with its parameterless
            // constructor, without assigning RepositoryFactory.
            return Task.FromResult<IEventSummaryRepository>(new EventSummaryRepository());
        }
    }
}
