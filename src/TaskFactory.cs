/*
 * Implements ITaskFactory with members that each return null, so callers get no resolver, tenant
 * or data-source task from this factory and must handle null.
 */
using ElleLix.Historian.Tasks;
using ElleLix.Historian.Tasks.DataSource;
using System.Security.Principal;
using System.Threading.Tasks;

namespace ElleLix.Historian.OData
{
   using ElleLix.Historian.Models;
   using ElleLix.Historian.Tasks.DataSubscription;
   using ElleLix.Historian.Tasks.SystemParameter;

   public class TaskFactory : ITaskFactory
   {
      private readonly RepositoryFactory repositoryFactory;

      /// <summary>
      /// provisionNewTenant is accepted but not stored.
      /// </summary>
      public TaskFactory(RepositoryFactory repositoryFactory, bool provisionNewTenant = false)
      {
         this.repositoryFactory = repositoryFactory;
      }

      /// <summary>
      /// Both resolver properties return null on every access.
      /// </summary>
      public TenantResolver GetTenant => null;

      public AsyncTenantResolver GetTenantAsync => null;

      public ProvisionTenant GetProvisionTenantTask(Tenant tenant)
      {
         return null;
      }

      public RegisterDataSource GetRegisterDataSourceTask(IPrincipal principal, DataSource dataSource)
      {
         return null;
      }

      /// <summary>
      /// Returns null rather than a Task, so awaiting the result directly throws
      /// NullReferenceException. The same holds for every Task-returning member below.
      /// </summary>
      public Task<RegisterDataSource> GetRegisterDataSourceTaskAsync(IPrincipal principal, DataSource dataSource)
      {
         return null;
      }

      public ProvisionTenantGroup GetProvisionTenantGroupTask(TenantGroup tenantGroup)
      {
         return null;
      }

      public ProvisionSystemParameter GetProvisionSystemParameterTask(SystemParameter tenant)
      {
         return null;
      }

      public DeleteTenant GetDeleteTenantTask(IPrincipal principal, Tenant tenant)
      {
         return null;
      }

      public ProvisionCluster GetProvisionClusterTask(Cluster cluster)
      {
         return null;
      }

      public Task<RegisterDataSubscription> GetRegisterDataSubscriptionTaskAsync(IPrincipal principal, DataSubscription dataSubscription)
      {
         return null;
      }

      public Task<DeleteDataSource> GetDeleteDataSourceTaskAsync(IPrincipal principal, string dataSourceName)
      {
         return null;
      }

      public Task<DeleteDataSubscription> GetDeleteDataSubscriptionTaskAsync(IPrincipal principal, string dataSubscriptionId)
      {
         return null;
      }
   }
}
