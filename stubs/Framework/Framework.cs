// Stand-in for the historian framework's interfaces and OData controllers: repositories, factories, tasks, caches and controller bases.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using ElleLix.Historian.Models;
using ElleLix.Historian.Query;

namespace ElleLix.Historian.Repositories
{
    public interface IRepository<T> : IDisposable
    {
        IEnumerable<T> GetAll(string filter = null, string skipToken = null);
        IEnumerable<T> GetAll(CancellationToken cancellationToken, string filter = null, string skipToken = null);
        Task<bool> CreateAsync(T entity);
        Task<bool> UpdateAsync(T entity);
        Task<bool> DeleteAsync(T entity);
        Task<bool> CreateRepositoryAsync();
        Task<bool> MergeAsync(string partitionKey, string rowKey, Dictionary<string, object> propertyValues);
    }

    public interface ITagRepository : IRepository<Tag>
    {
        RepositoryResponse<Tag> GetAllTags(TagRepositoryRequest request);
        Task<int> GetTagCountAsync(string filter = null);
        Task<Tag> GetTagByFullyQualifiedNameAsync(string fullyQualifiedName, bool includeExtendedProperties = false);
    }

    public interface ITagGroupRepository : IRepository<TagGroup>
    {
        Task<TagGroup> GetTagGroupByIdAsync(string tagGroupId);
    }

    public interface ISystemParameterRepository : IRepository<SystemParameter>
    {
        Task<SystemParameter> GetSystemParameterByNameAsync(string systemParameterName);
    }

    public interface ITagExtendedPropertiesRepository
    {
        Task<IEnumerable<TagExtendedProperty>> GetTenantTagExtendedPropertiesAsync();
    }

    public interface IProcessValueRepository : IDisposable
    {
        Task<RepositoryResponse<ProcessValue>> GetValues(HistorianQueryParameter queryParam, IDictionary<string, object> skipToken);
    }

    public interface ISummaryRepository : IDisposable
    {
        Task<RepositoryResponse<Summary>> GetValues(SummaryQueryParameter queryParam);
    }

    public interface IAnalogSummaryRepository : IDisposable
    {
        Task<RepositoryResponse<AnalogSummary>> GetValues(SummaryQueryParameter queryParam, IDictionary<string, object> skipToken = null);
    }

    public interface IStateSummaryRepository : IDisposable
    {
        Task<RepositoryResponse<StateSummary>> GetValues(SummaryQueryParameter queryParam, IDictionary<string, object> skipToken = null);
    }

    public interface ISearchServiceRepository : IDisposable
    {
        Task<RepositoryResponse<TagSuggest>> GetSuggestDocuments(TagSuggestQueryParameters queryParam);
        Task<RepositoryResponse<TagSearch>> GetSearchDocuments(TagSearchQueryParameters queryParam);
    }

    public interface ICommentRepository
    {
        Task<CommentResponse> UpsertAsync(IEnumerable<Comment> comments, CancellationToken cancellationToken);
        Task<CommentResponse> DeleteCommentsAsync(IEnumerable<string> ids, CancellationToken cancellationToken);
        Task<Comment> GetCommentByIdAsync(string id, CancellationToken cancellationToken);
        Task<int> GetCommentCountAsync(CancellationToken cancellationToken = default(CancellationToken));
        Task<RepositoryResponse<Comment>> GetComments(CommentQueryParameter query);
    }

    public interface IContentRepository
    {
        Task<ContentResponse> DeleteAsync(IEnumerable<string> urls, CancellationToken cancellationToken);
        Task<RepositoryResponse<Content>> GetContentsAsync(ContentQueryParameter query);
        Task<ContentResponse> UpsertAsync(Content contentData, CancellationToken cancellationToken);
    }

    public interface IEventSummaryRepository { }
    public interface ITenantMetricsRepository { }
    public interface ITenantGroupRepository { }
    public interface ITenantRepository { }
    public interface ISubscriptionRepository { }
    public interface IDataSourceRepository { }
    public interface IDeletedTenantRepository { }
    public interface IDiagnosticsLogRepository { }
    public interface INewsRepository { }
    public interface IChartClickEventRepository { }
    public interface IClusterRepository { }
    public interface IDeleteTenantLogsRepository { }
    public interface IDataSubscriptionRepository { }
    public interface ISystemDetectorRepository { }
}

namespace ElleLix.Historian.Services
{
    public interface ISkipTokenCache
    {
        void StoreSkipToken(string skipTokenId, string value);
        string RetrieveSkipToken(string skipTokenId);
        void RemoveSkipToken(string skipTokenId);
    }
}

namespace ElleLix.Historian.Tasks
{
    public class TenantResolver { }
    public class AsyncTenantResolver { }
    public class ProvisionTenant { }
    public class ProvisionTenantGroup { }
    public class DeleteTenant { }
    public class ProvisionCluster { }
}

namespace ElleLix.Historian.Tasks.DataSource
{
    public class RegisterDataSource { }
    public class DeleteDataSource { }
}

namespace ElleLix.Historian.Tasks.DataSubscription
{
    public class RegisterDataSubscription { }
    public class DeleteDataSubscription { }
}

namespace ElleLix.Historian.Tasks.SystemParameter
{
    public class ProvisionSystemParameter { }
}

namespace ElleLix.Historian.Models
{
    using ElleLix.Historian.Tasks;
    using ElleLix.Historian.Tasks.DataSource;
    using ElleLix.Historian.Tasks.DataSubscription;
    using ElleLix.Historian.Tasks.SystemParameter;

    public interface ITaskFactory
    {
        TenantResolver GetTenant { get; }
        AsyncTenantResolver GetTenantAsync { get; }
        ProvisionTenant GetProvisionTenantTask(Tenant tenant);
        RegisterDataSource GetRegisterDataSourceTask(IPrincipal principal, DataSource dataSource);
        Task<RegisterDataSource> GetRegisterDataSourceTaskAsync(IPrincipal principal, DataSource dataSource);
        ProvisionTenantGroup GetProvisionTenantGroupTask(TenantGroup tenantGroup);
        ProvisionSystemParameter GetProvisionSystemParameterTask(SystemParameter tenant);
        DeleteTenant GetDeleteTenantTask(IPrincipal principal, Tenant tenant);
        ProvisionCluster GetProvisionClusterTask(Cluster cluster);
        Task<RegisterDataSubscription> GetRegisterDataSubscriptionTaskAsync(IPrincipal principal, DataSubscription dataSubscription);
        Task<DeleteDataSource> GetDeleteDataSourceTaskAsync(IPrincipal principal, string dataSourceName);
        Task<DeleteDataSubscription> GetDeleteDataSubscriptionTaskAsync(IPrincipal principal, string dataSubscriptionId);
    }
}

namespace ElleLix.Historian.Controllers
{
    using ElleLix.Historian.Repositories;
    using ElleLix.Historian.Services;

    public interface ICacheFactory
    {
        ISkipTokenCache GetSkipTokenCache();
    }

    public interface IRepositoryFactory
    {
        void RefreshConnection();
        Task<ITenantMetricsRepository> GetTenantMetricsRepositoryAsync(IPrincipal principal);
        ITenantGroupRepository GetTenantGroupRepository();
        ITenantRepository GetTenantRepository();
        ISubscriptionRepository GetSubscriptionRepository();
        Task<IDataSourceRepository> GetDataSourceRepositoryAsync(IPrincipal principal);
        Task<IDataSourceRepository> GetDataSourceRepositoryByDataSourceIdAsync(Guid dataSourceId);
        Task<IDeletedTenantRepository> GetDeletedTenantRepositoryAsync(IPrincipal principal);
        Task<ITagGroupRepository> GetTagGroupRepositoryAsync(IPrincipal principal);
        Task<ITagRepository> GetTagRepositoryAsync(IPrincipal principal);
        Task<IProcessValueRepository> GetProcessValueRepositoryAsync(IPrincipal principal);
        Task<ISummaryRepository> GetSummaryRepositoryAsync(IPrincipal principal);
        Task<IAnalogSummaryRepository> GetAnalogSummaryRepositoryAsync(IPrincipal principal);
        Task<IStateSummaryRepository> GetStateSummaryRepositoryAsync(IPrincipal principal);
        Task<ISystemParameterRepository> GetSystemParameterRepositoryAsync(IPrincipal principal, int port = -1);
        Task<ISearchServiceRepository> GetSearchServiceRepositoryAsync(IPrincipal principal);
        Task<IDiagnosticsLogRepository> GetDiagnosticLogRepositoryAsync();
        Task<ITagExtendedPropertiesRepository> GetTagExtendedPropertiesRepositoryAsync(IPrincipal principal);
        ISystemParameterRepository GetSystemParameterRepository();
        Task<INewsRepository> GetNewsRepositoryAsync();
        Task<IChartClickEventRepository> GetChartClickEventRepositoryAsync();
        Task<IChartClickEventRepository> GetChartClickEventRepositoryAsync(IPrincipal principal);
        Task<INewsRepository> GetNewsRepositoryAsync(IPrincipal principal);
        IClusterRepository GetClusterRepository();
        Task<IDeleteTenantLogsRepository> GetDeleteTenantLogsRepositoryAsync();
        IDataSubscriptionRepository GetDataSubscriptionRepository();
        Task<ICommentRepository> GetCommentRepositoryAsync(IPrincipal principal);
        Task<IDataSubscriptionRepository> GetDataSubscriptionRepositoryAsync();
        Task<ISystemDetectorRepository> GetSystemDetectorRepositoryAsync(IPrincipal principal);
        Task<IContentRepository> GetContentRepositoryAsync(IPrincipal principal);
        Task<IEventSummaryRepository> GetEventSummaryRepositoryAsync();
    }
}

namespace Owin
{
    public interface IAppBuilder { }
}

namespace System.Web.Http.OData.Builder
{
    // Stand-in for the OData V1 (Microsoft.AspNet.WebApi.OData) model builder: keeps the entity sets registered on it.
    public class ODataConventionModelBuilder
    {
        /// <summary>
        /// Here EntitySets maps each set name to its entity type, so callers can read .Keys; in
        /// ASP.NET Web API OData the builder's EntitySets is a sequence of EntitySetConfiguration
        /// objects.
        /// </summary>
        public Dictionary<string, Type> EntitySets { get; } = new Dictionary<string, Type>();

        /// <summary>
        /// Only records the name and type and returns nothing, unlike the library's
        /// EntitySet&lt;T&gt;, which returns an EntitySetConfiguration&lt;T&gt; and adds the entity
        /// type to the model; this builder also builds no EDM model.
        /// </summary>
        public void EntitySet<TEntityType>(string name) where TEntityType : class
        {
            EntitySets[name] = typeof(TEntityType);
        }
    }
}

namespace ElleLix.Historian.OData
{
    using ElleLix.Historian.Controllers;

    public abstract class ODataControllerBase
    {
        public static IRepositoryFactory RepositoryFactory { get; private set; }
        public static ITaskFactory TaskFactory { get; private set; }
        public static ICacheFactory CacheFactory { get; private set; }
        public static bool IsOnPremise { get; set; }

        public static void Initialize(IRepositoryFactory repositoryFactory, ITaskFactory taskFactory, ICacheFactory cacheFactory, object storageFactory, object logger)
        {
            RepositoryFactory = repositoryFactory;
            TaskFactory = taskFactory;
            CacheFactory = cacheFactory;
        }
    }
}

namespace ElleLix.Historian.OData.V1
{
    using Builder = System.Web.Http.OData.Builder.ODataConventionModelBuilder;

    public class ProcessValuesController : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<ProcessValue>("ProcessValues"); }
    public class SummaryController : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<Summary>("Summary"); }
    public class AnalogSummaryController : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<AnalogSummary>("AnalogSummary"); }
    public class StateSummaryController : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<StateSummary>("StateSummary"); }
    public class TagPropertiesController : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<TagExtendedProperty>("TagProperties"); }
    public class TagPropertyValuesController : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<TagExtendedProperty>("TagPropertyValues"); }
    public class TagGroupsController : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<TagGroup>("TagGroups"); }
    public class TagsController : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<Tag>("Tags"); }
    public class TagSearchController : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<TagSearch>("TagSearch"); }
    public class TagSuggestController : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<TagSuggest>("TagSuggest"); }
    public class SystemParametersController : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<SystemParameter>("SystemParameters"); }
}

namespace ElleLix.Historian.ODataV2
{
    using ElleLix.Historian.Controllers;

    public abstract class ODataControllerBase
    {
        public static IRepositoryFactory RepositoryFactory { get; private set; }
        public static ITaskFactory TaskFactory { get; private set; }
        public static ICacheFactory CacheFactory { get; private set; }
        public static bool IsOnPremise { get; set; }

        public static void Initialize(IRepositoryFactory repositoryFactory, ITaskFactory taskFactory, ICacheFactory cacheFactory, object storageFactory)
        {
            RepositoryFactory = repositoryFactory;
            TaskFactory = taskFactory;
            CacheFactory = cacheFactory;
        }
    }
}

namespace ElleLix.Historian.ODataV2.V2
{
    using Builder = Microsoft.AspNet.OData.Builder.ODataConventionModelBuilder;

    public class ProcessValuesV2Controller : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<ProcessValue>("ProcessValues"); }
    public class AnalogSummaryV2Controller : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<AnalogSummary>("AnalogSummary"); }
    public class StateSummaryV2Controller : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<StateSummary>("StateSummary"); }
    public class TagPropertiesV2Controller : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<TagExtendedProperty>("TagProperties"); }
    public class TagPropertyValuesV2Controller : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<TagExtendedProperty>("TagPropertyValues"); }
    public class TagGroupsV2Controller : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<TagGroup>("TagGroups"); }
    public class TagsV2Controller : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<Tag>("Tags"); }
    public class TagSearchV2Controller : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<TagSearch>("TagSearch"); }
    public class TagSuggestV2Controller : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<TagSuggest>("TagSuggest"); }
    public class SystemParametersV2Controller : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<SystemParameter>("SystemParameters"); }
    public class CommentsV2Controller : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<Comment>("Comments"); }
    public class ContentsV2Controller : ODataControllerBase { public static void ConfigureEntity(Builder builder) => builder.EntitySet<Content>("Contents"); }
}
