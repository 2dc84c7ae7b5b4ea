using System.Data.SqlClient;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Web.Http;
using ElleLix.Historian.Controllers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElleLix.Historian.OData.Tests
{
    /// <summary>
    /// Loads the plug-in as the web host does, on a new stand-in Runtime database.
    /// </summary>
    public static class TestHost
    {
        public static readonly System.Web.Http.OData.Builder.ODataConventionModelBuilder V1 = new System.Web.Http.OData.Builder.ODataConventionModelBuilder();

        public static readonly Microsoft.AspNet.OData.Builder.ODataConventionModelBuilder V2 = new Microsoft.AspNet.OData.Builder.ODataConventionModelBuilder();

        /// <summary>
        /// Runs once, before any member of this class is first used, so deleting the file here
        /// means each test run starts on a new database.
        /// </summary>
        static TestHost()
        {
            File.Delete("tests.db");
            ProcessRole.Configuration(new HttpConfiguration(), V1, null);
            ProcessRole.ConfigurationV2(new HttpConfiguration(), V2, null);
        }

        /// <summary>
        /// Reading this goes through the static constructor first, so the factory is only read
        /// after both configurations have run.
        /// </summary>
        public static IRepositoryFactory Factory => ODataControllerBase.RepositoryFactory;

        /// <summary>
        /// Makes the caller the given user, as the host does for each request.
        /// </summary>
        public static IPrincipal As(string user, bool administrator = false)
        {
            // An administrator gets only the "aaAdministrators" role; anyone else gets no roles.
            var principal = new GenericPrincipal(new GenericIdentity(user), administrator ? new[] { "aaAdministrators" } : new string[0]);
            // This stays set for later code on this thread until the next call.
            Thread.CurrentPrincipal = principal;
            return principal;
        }

        /// <summary>
        /// Runs SQL on the stand-in Runtime database, to put test data into it.
        /// </summary>
        public static void Sql(string sql)
        {
            using (var connection = new SqlConnection("Data Source=tests.db"))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
