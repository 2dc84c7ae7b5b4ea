using ElleLix.Historian.Controllers;
using ElleLix.Historian.OData.Caches;
using ElleLix.Historian.Services;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Hands the host the caches the plug-in keeps.
    /// </summary>
    public class CacheFactory : ICacheFactory
    {
        /// <summary>
        /// One cache instance lives per factory, so every caller of GetSkipTokenCache on this
        /// factory shares the same skip tokens.
        /// </summary>
        private readonly ISkipTokenCache skipTokenCache = new SkipTokenCache();

        /// <summary>
        /// Gets the skip token cache.
        /// </summary>
        /// <returns>The skip token cache.</returns>
        public ISkipTokenCache GetSkipTokenCache()
        {
            return skipTokenCache;
        }
    }
}
