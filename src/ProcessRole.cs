/*
 * Wires up the on-premise OData endpoints in two parallel versions. Each configuration method
 * creates its own repository, task and cache factories, hands them to the matching controller base
 * class and marks it on-premise. It then asks each controller of that version to register its
 * entity with the given model builder. The two methods take different OData builder types and
 * share no factory instances. The V2 set adds comments and contents, while only V1 registers the
 * generic summary entity.
 */
using ElleLix.Historian.Controllers;
using ElleLix.Historian.ODataV2;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Owin;
using System.Web.Http;
using System.Web.Http.OData.Builder;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData.V1;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Sets up the OData entity models.
    /// </summary>
    public class ProcessRole
    {
        /// <summary>
        /// Registers the entities for the API.
        /// </summary>
        /// <param name="configuration">The configuration object.</param>
        /// <param name="modelBuilder">The model builder.</param>
        public static void Configuration(
            HttpConfiguration configuration,
            System.Web.Http.OData.Builder.ODataConventionModelBuilder modelBuilder, IAppBuilder appBuilder)
        {
            // Initialize the variables in the controller base class.
            RepositoryFactory repositoryFactory = new RepositoryFactory();
            // The task factory is built on the same repository factory instance that is handed to
            // the base class, so both reach repositories through one object.
            ITaskFactory taskFactory = new TaskFactory(repositoryFactory, false);
            ICacheFactory cacheFactory = new CacheFactory();
            ODataControllerBase.Initialize(
                repositoryFactory, taskFactory, cacheFactory, null, null);
            // Set after Initialize; this is a static on the V1 base class and is separate from the
            // V2 flag that ConfigurationV2 sets.
            ODataControllerBase.IsOnPremise = true;

            // Odata Version 1 controllers
            ProcessValuesController.ConfigureEntity(modelBuilder);
            SummaryController.ConfigureEntity(modelBuilder);
            AnalogSummaryController.ConfigureEntity(modelBuilder);
            StateSummaryController.ConfigureEntity(modelBuilder);
            TagPropertiesController.ConfigureEntity(modelBuilder);
            TagPropertyValuesController.ConfigureEntity(modelBuilder);
            TagGroupsController.ConfigureEntity(modelBuilder);
            TagsController.ConfigureEntity(modelBuilder);
            TagSearchController.ConfigureEntity(modelBuilder);
            TagSuggestController.ConfigureEntity(modelBuilder);
            SystemParametersController.ConfigureEntity(modelBuilder);
        }

        /// <summary>
        /// Mirrors Configuration for the V2 controllers, but takes a Microsoft.AspNet.OData model
        /// builder and initializes the V2 base class with one fewer argument.
        /// </summary>
        public static void ConfigurationV2(
            HttpConfiguration configuration,
            Microsoft.AspNet.OData.Builder.ODataConventionModelBuilder modelBuilder, IAppBuilder appBuilder)
        {
            // Initialize the variables in the controller base class.
            RepositoryFactory repositoryFactory = new RepositoryFactory();
            ITaskFactory taskFactory = new TaskFactory(
                repositoryFactory,
                false);
            ICacheFactory cacheFactory = new CacheFactory();
            // New factories are created here rather than reused from Configuration, so V1 and V2
            // controllers hold separate repository factory instances.
            ODataV2.ODataControllerBase.Initialize(
                repositoryFactory,
                taskFactory,
                cacheFactory,
                null);
            ODataV2.ODataControllerBase.IsOnPremise = true;

            // OData Module Version 2 controllers
            ODataV2.V2.ProcessValuesV2Controller.ConfigureEntity(
                 modelBuilder);

            ODataV2.V2.AnalogSummaryV2Controller.ConfigureEntity(
                 modelBuilder);

            ODataV2.V2.StateSummaryV2Controller.ConfigureEntity(
                 modelBuilder);

            ODataV2.V2.TagPropertiesV2Controller.ConfigureEntity(
                 modelBuilder);

            ODataV2.V2.TagPropertyValuesV2Controller.ConfigureEntity(
                 modelBuilder);

            ODataV2.V2.TagGroupsV2Controller.ConfigureEntity(
                modelBuilder);

            ODataV2.V2.TagsV2Controller.ConfigureEntity(
                modelBuilder);

            ODataV2.V2.TagSearchV2Controller.ConfigureEntity(
                modelBuilder);

            ODataV2.V2.TagSuggestV2Controller.ConfigureEntity(
                modelBuilder);

            ODataV2.V2.SystemParametersV2Controller.ConfigureEntity(
                modelBuilder);

            // Comments and contents are registered only for V2; their repositories are the ones
            // the factory builds from the request principal.
            ODataV2.V2.CommentsV2Controller.ConfigureEntity(
                modelBuilder);

            ODataV2.V2.ContentsV2Controller.ConfigureEntity(
                modelBuilder);
        }
    }
}
