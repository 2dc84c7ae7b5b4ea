/*
 * Checks that configuring the plug-in, which TestHost's static constructor does once, gives the V1
 * and V2 controller bases the same factory types and the on-premise flag. It also checks that both
 * OData models get their entity sets, and that the skip-token cache and the tenant
 * extended-property repository behave as the controllers would see them.
 */
using System.Linq;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData.Caches;
using Xunit;

namespace ElleLix.Historian.OData.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConfigurationHandsTheFactoriesToBothControllerBasesAndRegistersEveryEntitySet()
        {
            Assert.IsType<RepositoryFactory>(TestHost.Factory);
            Assert.IsType<TaskFactory>(ODataControllerBase.TaskFactory);
            Assert.IsType<CacheFactory>(ODataControllerBase.CacheFactory);
            Assert.True(ODataControllerBase.IsOnPremise);
            Assert.IsType<RepositoryFactory>(ODataV2.ODataControllerBase.RepositoryFactory);
            Assert.IsType<TaskFactory>(ODataV2.ODataControllerBase.TaskFactory);
            Assert.IsType<CacheFactory>(ODataV2.ODataControllerBase.CacheFactory);
            Assert.True(ODataV2.ODataControllerBase.IsOnPremise);
            // The V1 builder's EntitySets has a Count property, but V2's is only an enumerable,
            // hence LINQ Count() and the System.Linq import; V2 is expected to hold one more set
            // than V1, including Contents.
            Assert.Equal(11, TestHost.V1.EntitySets.Count);
            Assert.Equal(12, TestHost.V2.EntitySets.Count());
            Assert.Contains(TestHost.V2.EntitySets, e => e.Name == "Contents");
        }

        [Fact]
        public void SkipTokenCacheStoresGivesBackAndRemovesTokens()
        {
            var cache = ODataControllerBase.CacheFactory.GetSkipTokenCache();
            Assert.IsType<SkipTokenCache>(cache);
            cache.StoreSkipToken("a", "token");
            Assert.Equal("token", cache.RetrieveSkipToken("a"));
            // An unknown key and a removed key both give an empty string, not null or an
            // exception.
            Assert.Equal(string.Empty, cache.RetrieveSkipToken("unknown"));
            cache.RemoveSkipToken("a");
            Assert.Equal(string.Empty, cache.RetrieveSkipToken("a"));
        }

        [Fact]
        public void TagPropertiesListsTheReadOnlySourceProperty()
        {
            // Each .Result blocks on a task; the tenant is expected to expose exactly one
            // property, Source, typed String and read-only.
            var properties = TestHost.Factory.GetTagExtendedPropertiesRepositoryAsync(TestHost.As("alice")).Result.GetTenantTagExtendedPropertiesAsync().Result;
            TagExtendedProperty property = Assert.Single(properties);
            Assert.Equal("Source", property.PropertyName);
            Assert.True(property.ReadOnly);
            Assert.Equal("String", property.Type);
        }
    }
}
